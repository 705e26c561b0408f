/*
 * Describes types whose properties can be extracted from drawings, and caches the resource
 * managers used to localize their names. A type descriptor starts from the type's static property
 * descriptors, can merge per-instance properties read from database entities, and keeps each one
 * in a map keyed by global name only if AddProperty accepts it. Acceptance rests on built-in
 * descriptor kinds, on include and exclude lists loaded lazily from support\dataextraction.xml
 * into static tables shared by all descriptors, and on Category attributes. Point, vector, scale
 * and MText properties are also split into sub-properties. The block reference subclass narrows
 * this to the references of one named block.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.ComponentModel;
using System.Reflection;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
  /// <summary>
  /// Static cache from assembly full name to resource manager, shared by every caller.
  /// </summary>
  class DxLocalizedNameHelper
  {
    public static System.Resources.ResourceManager GetAssemblyResourceManager(string assembly)
    {
      System.Resources.ResourceManager rm = null;
      m_resDict.TryGetValue(assembly, out rm);
      return rm;
    }

    public static void SetAssemblyResourceManager(string assembly, System.Resources.ResourceManager rm)
    {
      m_resDict[assembly] = rm;
    }

    /// <summary>
    /// On a cache miss, builds a manager from the given type and stores it under that type's
    /// assembly. Later types from the same assembly then reuse the first type's resource set.
    /// </summary>
    public static string GetLocalizedName(string name, Type t)
    {
      if (t == null)
      {
        throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);
      }
      System.Resources.ResourceManager rm = GetAssemblyResourceManager(t.Assembly.FullName);
      if (rm == null)
      {
        rm = new System.Resources.ResourceManager(t);
        m_resDict[t.Assembly.FullName] = rm;
      }
      return GetLocalizedName(name, rm);
    }

    /// <summary>
    /// Null or empty names and a null manager throw. A missing resource, or a missing resource set,
    /// yields an empty string instead.
    /// </summary>
    public static string GetLocalizedName(string name, System.Resources.ResourceManager rm)
    {
      if (name == null || name.Length == 0)
      {
        throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);
      }
      if (rm == null)
      {
        throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);
      }

      // Wrap this in a try/catch block because we don't want localization issues to
      // prevent us from generating the database
      try
      {
        return rm.GetString(name)?? string.Empty;
      }
      catch (System.Resources.MissingManifestResourceException)
      {
      }
      return string.Empty;
    }

    /// <summary>
    /// Looks up the key Class. plus the full name, for example
    /// Class.Autodesk.AutoCAD.DatabaseServices.Line, and falls back to the short name Line when the
    /// lookup gives an empty string.
    /// </summary>
    public static string GetLocalizedTypeName(Type type)
    {
      if (type == null)
      {
        return "";
      }
      string psLocalized = GetLocalizedName("Class." + type.FullName, type);

      // If the value is non-zero then return it
      if (psLocalized != null && psLocalized.Length > 0)
      {
        return psLocalized;
      }

      return type.Name;
    }

    /// <summary>
    /// Both core assemblies are mapped to one manager built from Entity, so names for types in
    /// either assembly come from the same resource set.
    /// </summary>
    public static void Init()
    {
      // Add managed resources for core assemblies
      System.Resources.ResourceManager ri =
            new System.Resources.ResourceManager(typeof(Autodesk.AutoCAD.DatabaseServices.Entity));
      SetAssemblyResourceManager(typeof(Autodesk.AutoCAD.DatabaseServices.Entity).Assembly.FullName, ri);
      SetAssemblyResourceManager(typeof(Autodesk.AutoCAD.EditorInput.Camera).Assembly.FullName, ri);
    }

    // This is a map between an assembly's FullName string and a ResourceManager
    // Used to access localized names for properties and types
    protected static Dictionary<string, System.Resources.ResourceManager>
      m_resDict = new Dictionary<string, System.Resources.ResourceManager>();
  };

  /// <summary>
  /// Instances are built from a Type or from JSON. The map, display name and in-use flag are per
  /// instance, while the exclusion tables and the load-failure flag below are static.
  /// </summary>
  [Serializable]
  public class DxTypeDescriptor : IDxTypeDescriptor, IJsonSerializable
  {
    protected Type m_type;
    /// <summary>
    /// Holds only accepted properties, keyed by GlobalName; AddProperty ignores a second descriptor
    /// with the same name.
    /// </summary>
    protected Dictionary<string, IDxPropertyDescriptor> m_props =
      new Dictionary<string, IDxPropertyDescriptor>();
    protected string m_displayName = "";
    protected bool m_inUse;

    /// <summary>
    /// Set once the XML file is missing or fails to parse. After that no read is attempted and the
    /// tables stay null, which turns off all include and exclude filtering.
    /// </summary>
    protected static bool m_bExclusionXmlLoadFailure;
    protected static Hashtable m_excludedTypeList;
    protected static Hashtable m_excludedPropertyList;
    protected static Hashtable m_excludedPropertyTypeList;
    protected static Hashtable m_includedPropertyTypeList;
    protected static Hashtable m_includedSubPropertyTypeList;

    public DxTypeDescriptor()
    {
    }

    /// <summary>
    /// Restores the four fields written by ToJsonNode. The type is resolved from its
    /// assembly-qualified name, and Type.GetType returns null when that assembly or type cannot be
    /// found.
    /// </summary>
    public virtual void FromJsonNode(JsonNode jsonNode)
    {
      var typename = jsonNode["type"].DeserializeFromJson<string>();
      this.m_type = Type.GetType(typename);
      this.m_props = jsonNode["props"].DeserializeFromJson<Dictionary<string, IDxPropertyDescriptor>>();
      this.m_displayName = jsonNode["displayName"].DeserializeFromJson<string>();
      this.m_inUse = jsonNode["inUse"].DeserializeFromJson<bool>();
    }

    public virtual JsonNode ToJsonNode()
    {
      return new JsonObject()
      {
        ["type"] = m_type.AssemblyQualifiedName.SerializeToJson(),
        ["props"] = m_props.SerializeToJson(),
        ["displayName"] = m_displayName.SerializeToJson(),
        ["inUse"] = m_inUse.SerializeToJson(),
      };
    }

    /// <summary>
    /// Static descriptors from TypeDescriptor.GetProperties pass through AddProperty's filtering
    /// before the display name is resolved.
    /// </summary>
    public DxTypeDescriptor(Type type)
    {
      m_type = type;
      PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(m_type);
      AddProperties(pdc);

      // Get the localized version of the type name and use whichever
      // one is non-zero
      //
      m_displayName = DxLocalizedNameHelper.GetLocalizedTypeName(m_type);
    }

    public IDxTypeDescriptor CreateCopy()
    {
      return CreateCopy(null);
    }

    /// <summary>
    /// MemberwiseClone shares the type, display name and in-use flag. Only the map is replaced, and
    /// the descriptor objects in it are shared with the source. A null list copies every entry;
    /// otherwise names absent from this map are skipped.
    /// </summary>
    public IDxTypeDescriptor CreateCopy(List<string> propGlobalNames)
    {
      // Clone the object
      DxTypeDescriptor copy = MemberwiseClone() as DxTypeDescriptor;

      // Clear the hashtable -- we'll be populating it later
      copy.m_props = new Dictionary<string, IDxPropertyDescriptor>();

      // Copy all the properties that are mapped to the
      // passed-in global names
      if (propGlobalNames == null)
      {
        foreach (var kv in m_props)
        {
            copy.m_props[kv.Key] = kv.Value;
        }
      }
      else
      {
        foreach (string global in propGlobalNames)
        {
          IDxPropertyDescriptor prop;
          if (m_props.TryGetValue(global, out prop))
          {
            copy.m_props[global] = prop;
          }
        }
      }

      return copy;
    }

    /// <summary>
    /// True only when the type manager holds a descriptor for this type that has per-instance
    /// providers, such as those registered for block references and multileaders.
    /// </summary>
    public virtual bool HasPerInstanceProperties
    {
      get
      {
        ITypeDescriptor td = TypeManager.Instance[m_type];
        return td?.HasPerInstancePropertyProviders ?? false;
      }
    }

    public bool IsInUse
    {
      get
      {
        return m_inUse;
      }

      set
      {
        m_inUse = value;
      }
    }

    /// <summary>
    /// Does nothing for types without per-instance providers. Otherwise it opens every entity that
    /// FindEntities returns for the type and merges each object's instance properties.
    /// </summary>
    public virtual void AddProperties(DatabaseWrapper dbw)
    {
      if (!HasPerInstanceProperties)
      {
        return;
      }

      ObjectIdCollection ids = dbw.FindEntities(m_type, true);
      foreach (ObjectId id in ids)
      {
        DBObject obj = dbw.ReadOnlyTransaction.GetObject(id);
        AddProperties(obj);
      }
    }

    /// <summary>
    /// Entries are filtered again by AddProperty against this descriptor's own type, so a property
    /// accepted by the other descriptor can still be dropped here.
    /// </summary>
    public virtual void AddProperties(IDxTypeDescriptor td)
    {
      foreach (var kv in td.PropertyMap)
      {
        // The property may already exist, but AddProperty
        // takes care of that
        AddProperty(kv.Value);
      }
    }

    /// <summary>
    /// Skips names already in the map before wrapping them, so an existing entry is never replaced.
    /// </summary>
    protected virtual void AddProperties(PropertyDescriptorCollection pdc)
    {
      // Don't add any properties that already exist
      foreach (PropertyDescriptor pd in pdc)
      {
        // If we don't already have the property then
        // create a property description and add it
        if (!m_props.ContainsKey(pd.Name))
        {
          AddProperty(new DxPropertyDescriptor(pd));
        }
      }
    }

    /// <summary>
    /// Throws for an object not of this type. The instance-level lookup can include properties that
    /// exist only on that object.
    /// </summary>
    public virtual void AddProperties(object obj)
    {
      if (!m_type.IsInstanceOfType(obj))
      {
        throw new ArgumentException("Wrong object type");
      }

      AddProperties(System.ComponentModel.TypeDescriptor.GetProperties(obj));
    }

    public virtual string GlobalName
    {
      get
      {
        return GetKeyName(m_type);
      }
    }

    public static string GetKeyName(Type type)
    {
      return type.FullName;
    }

    public virtual string DisplayName
    {
      get
      {
        return m_displayName;
      }

      set
      {
        m_displayName = value;
      }
    }

    public virtual Dictionary<string, IDxPropertyDescriptor> PropertyMap
    {
      get
      {
        return m_props;
      }
    }

    /// <summary>
    /// Returns a fresh array, so callers can change it without touching the map.
    /// </summary>
    public virtual IDxPropertyDescriptor[] Properties
    {
      get
      {
        IDxPropertyDescriptor[] props = new IDxPropertyDescriptor[m_props.Count];
        m_props.Values.CopyTo(props,0);
        return props;
      }
    }

    public IDxPropertyDescriptor GetProperty(string globalName)
    {
      if (!m_props.ContainsKey(globalName))
      {
        return null;
      }

      return m_props[globalName];
    }

    // This function attempts to read the dataextraction.xml file
    // to determine any block references that we don't want to
    // report block reference objects for
    //
    // This function is not thread-safe
    //
    private static void ReadExcludedListFromXml()
    {
      if (m_bExclusionXmlLoadFailure)
      {
        return;
      }

      ////////////////////////////////////////////////////////////
      //
      // Read the dataextraction.xml configuration file to get
      // a list of types that should not be reported as objects
      //
      string exclusionXmlName =
        Path.Combine(HostApplicationServices.Current.RoamableRootFolder,
                                                      "support\\dataextraction.xml");

      FileInfo fi = new FileInfo(exclusionXmlName);
      if (!fi.Exists)
      {
        m_bExclusionXmlLoadFailure = true;
        return;
      }

      // Create a new hashtable and XmlTextReader
      m_excludedTypeList = new Hashtable();
      m_excludedPropertyList = new Hashtable();
      m_excludedPropertyTypeList = new Hashtable();
      m_includedPropertyTypeList = new Hashtable();
      m_includedSubPropertyTypeList = new Hashtable();
      // XmlResolver is null, so the reader does not fetch external resources named in the file.
      XmlTextReader xmlReader = new XmlTextReader(exclusionXmlName);
      xmlReader.WhitespaceHandling = WhitespaceHandling.None;
      xmlReader.XmlResolver = null;

      try
      {
        // Read through the file, stopping at any
        // type or property element
        bool result = xmlReader.Read();
        while (result)
        {
          if (xmlReader.IsStartElement())
          {
            string data;
            switch (xmlReader.Name)
            {
            // ReadInnerXml already moves the reader past the element's end tag, so each case
            // continues without calling Read; calling Read as well would skip the next sibling.
            // The inner XML becomes the key verbatim, and repeated entries are stored once.
            case "Type":
              data = xmlReader.ReadInnerXml();
              if (!m_excludedTypeList.Contains(data))
              {
                m_excludedTypeList.Add(data, true);
              }
              continue;

            case "Property":
              data = xmlReader.ReadInnerXml();
              if (!m_excludedPropertyList.Contains(data))
              {
                m_excludedPropertyList.Add(data, true);
              }
              continue;

            case "PropertyTypeExclude":
              data = xmlReader.ReadInnerXml();
              if (!m_excludedPropertyTypeList.Contains(data))
              {
                m_excludedPropertyTypeList.Add(data, true);
              }
              continue;

            case "PropertyTypeInclude":
              data = xmlReader.ReadInnerXml();
              if (!m_includedPropertyTypeList.Contains(data))
              {
                m_includedPropertyTypeList.Add(data, true);
              }
              continue;

            case "SubPropertyTypeInclude":
              data = xmlReader.ReadInnerXml();
              if (!m_includedSubPropertyTypeList.Contains(data))
              {
                m_includedSubPropertyTypeList.Add(data, true);
              }
              continue;
            }
          }
          result = xmlReader.Read();
        }
      }
      catch (SystemException e)
      {
        // Reset all the lists so that we don't filter anything out
        m_excludedTypeList = null;
        // With the flag set, later checks see null tables and return false without rereading,
        // while the original exception still reaches the caller.
        m_excludedPropertyList = null;
        m_excludedPropertyTypeList = null;
        m_includedPropertyTypeList = null;
        m_includedSubPropertyTypeList = null;
        m_bExclusionXmlLoadFailure = true;

        // Finally, throw an exception reporting the
        // original exception
        throw e;
      }
      finally
      {
        xmlReader.Close();
      }
    }

    // Return true if a given display name corresponds to an excluded type
    public static bool IsExcludedType(string displayname)
    {
      // The first query triggers the load. Each Is... method checks its own table, but one load
      // fills all five.
      if (m_excludedTypeList == null)
      {
        ReadExcludedListFromXml();
      }

      if (m_excludedTypeList != null && m_excludedTypeList.Contains(displayname))
      {
        return true;
      }

      return false;
    }

    private bool IsExcludedProperty(string displayname)
    {
      if (m_excludedPropertyList == null)
      {
        ReadExcludedListFromXml();
      }

      if (m_excludedPropertyList != null && m_excludedPropertyList.Contains(displayname))
      {
        return true;
      }

      return false;
    }

    // Return true if the given property should be explicitly excluded
    // from the properties list
    private bool IsObjectPropExcluded(IDxPropertyDescriptor prop)
    {
      // Keys join the property's global name with a type name. For example,
      // Layer.Autodesk.AutoCAD.DatabaseServices.Entity is tried for the declaring type, then
      // Layer.Autodesk.AutoCAD.DatabaseServices.Line for the described type; either match excludes
      // the property.
      if (m_excludedPropertyTypeList == null)
      {
        ReadExcludedListFromXml();
      }

      if (m_excludedPropertyTypeList != null)
      {
        // Check if the prop's component type is in the exclusion list
        if (m_excludedPropertyTypeList.Contains(prop.GlobalName+"."+prop.PropertyDescriptor.ComponentType.FullName))
        {
          return true;
        }

        // Check if the object's type is in the exclusion list
        if (m_excludedPropertyTypeList.Contains(prop.GlobalName + "." + m_type.FullName))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Uses the same two key forms as the exclusion check, against the include table.
    /// </summary>
    private bool IsObjectPropIncluded(IDxPropertyDescriptor prop)
    {
      if (m_includedPropertyTypeList == null)
      {
        ReadExcludedListFromXml();
      }

      if (m_includedPropertyTypeList != null)
      {
        // Check if the prop's component type is in the inclusion list
        if (m_includedPropertyTypeList.Contains(prop.GlobalName + "." + prop.PropertyDescriptor.ComponentType.FullName))
        {
          return true;
        }

        // Check if the object's type is in the inclusion list
        if (m_includedPropertyTypeList.Contains(prop.GlobalName + "." + m_type.FullName))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Only sub-properties qualify, and their key starts from the parent's global name rather than
    /// their own.
    /// </summary>
    private bool IsObjectSubPropIncluded(IDxPropertyDescriptor prop)
    {
      if (m_includedSubPropertyTypeList == null)
      {
        ReadExcludedListFromXml();
      }

      DxSubPropertyDescriptor subProperty = prop as DxSubPropertyDescriptor;
      if (subProperty == null)
      {
        return false;
      }

      if (m_includedSubPropertyTypeList != null)
      {
        // Check if the prop's component type is in the inclusion list
        if (m_includedSubPropertyTypeList.Contains(subProperty.BaseGlobalName + "." + prop.PropertyDescriptor.ComponentType.FullName))
        {
          return true;
        }

        // Check if the object's type is in the inclusion list
        if (m_includedSubPropertyTypeList.Contains(subProperty.BaseGlobalName + "." + m_type.FullName))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Checks run in a fixed order. The listed descriptor kinds are always accepted, then XML
    /// includes, then sub-properties are rejected unless included, then XML excludes, then IntPtr
    /// and array types. Anything left needs a Category attribute on the descriptor or on the
    /// declaring property's getter.
    /// </summary>
    private bool IsValidExtractableProperty(IDxPropertyDescriptor prop)
    {
      PropertyDescriptor pd = prop.PropertyDescriptor;

      if (  pd is BlockAttributePropertyDescriptor
         || pd is MLeaderBlockAttributePropertyDescriptor
         || pd is DynamicBlockPropertyDescriptor
         || pd is ObjectTypeNamePropertyDescriptor
         || pd is ObjectTypeGlobalNamePropertyDescriptor
         || pd is EntityHyperlinkPropertyDescriptor
         || pd is DwgNamePropertyDescriptor
         || pd is DwgLocationPropertyDescriptor
         || pd is DwgSizePropertyDescriptor
         || pd is DwgCreatedPropertyDescriptor
         || pd is DwgModifiedPropertyDescriptor
         || pd is DwgAccessedPropertyDescriptor
         || pd is DwgTitlePropertyDescriptor
         || pd is DwgSubjectPropertyDescriptor
         || pd is DwgAuthorPropertyDescriptor
         || pd is DwgKeywordsPropertyDescriptor
         || pd is DwgCommentsPropertyDescriptor
         || pd is DwgHyperlinkBasePropertyDescriptor
         || pd is DwgLastSavedByPropertyDescriptor
         || pd is DwgRevisionNumberPropertyDescriptor
         || pd is DwgTotalEditingTimePropertyDescriptor
         || pd is DwgCustomPropertyDescriptor)
      {
        return true;
      }

      // See if we should explicitly include this object
      // property or subproperty
      if (IsObjectPropIncluded(prop) || IsObjectSubPropIncluded(prop))
        return true;

      if (prop is DxSubPropertyDescriptor)
        return false;

      // Exclude certain properties
      if (IsExcludedProperty(prop.GlobalName) || IsObjectPropExcluded(prop))
        return false;

      // Exclude read-only and SafeArray properties
      Type type = pd.PropertyType;
      if (type == typeof(IntPtr) ||                   // read-only
          type.IsSubclassOf(typeof(System.Array)))    // limited usefulness
        return false;

      // Every property we want to extract has the [Category] attribute
      foreach(var atti in pd.Attributes)
      {
        if (atti.GetType() == typeof(CategoryAttribute))
          return true;
      }

      // Get the declaring type's property of the given property's name
      PropertyInfo pi = pd.ComponentType.GetProperty(pd.Name);
      if (pi == null)
        return false;

      // Check if the get accessor contains the CategoryAttribute attribute
      // for this property
      foreach (MethodInfo mi in pi.GetAccessors())
      {
        // An ordinal prefix match picks the getter, and the attribute lookup includes inherited
        // attributes.
        if (mi.Name.StartsWith("get", StringComparison.Ordinal))
        {
          object[] atts =
            mi.GetCustomAttributes(typeof(CategoryAttribute), true);
          if (0 < atts.Length)
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Sub-properties are generated before the parent is validated, so X, Y, Z or Contents entries
    /// are still offered when the parent itself is rejected. Each one goes through this method and
    /// must pass the sub-property inclusion check.
    /// </summary>
    public virtual void AddProperty(IDxPropertyDescriptor prop)
    {
      if (m_props.ContainsKey(prop.GlobalName))
      {
        return;
      }

      // Add any sub properties first
      if (prop.PropertyType == typeof(Point3d) ||
          prop.PropertyType == typeof(Vector3d) ||
          prop.PropertyType == typeof(Point2d)  ||
          prop.PropertyType == typeof(Vector2d) ||
          prop.PropertyType == typeof(Scale2d)  ||
          prop.PropertyType == typeof(Scale3d))
      {
        AddGeomSubProperties(prop);
      }

      // For MTexts, create a property for reading the Contents
      if (prop.PropertyType == typeof(MText))
      {
        AddMTextSubProperties(prop);
      }

      // Don't actually add certain properties
      if (!IsValidExtractableProperty(prop))
      {
        return;
      }

      m_props[prop.GlobalName] = prop;
    }

    /// <summary>
    /// Null and unknown names are ignored.
    /// </summary>
    public virtual void RemoveProperty(IDxPropertyDescriptor prop)
    {
      if (prop == null)
      {
        return;
      }

      if (m_props.ContainsKey(prop.GlobalName))
      {
        m_props.Remove(prop.GlobalName);
      }
    }

    public virtual Type Type
    {
      get
      {
        return m_type;
      }
    }

    // Adds the properties to get access to each of the x, y and z sub-properties
    protected void AddGeomSubProperties(IDxPropertyDescriptor baseProp)
    {
      string baseName = baseProp.DisplayName;

      PropertyDescriptor basePD = baseProp.PropertyDescriptor;

      // Add sub properties
      PropertyDescriptor propX = null;
      PropertyDescriptor propY = null;
      PropertyDescriptor propZ = null;

      PropertyDescriptorCollection pdc = baseProp.PropertyDescriptor.GetChildProperties();
      propX = pdc.Find("X", false);
      if (propX != null)
      {

        AddProperty( new DxSubPropertyDescriptor(basePD, propX,
          string.Format(LocalResources.GetString("SubPropertyDisplayName.X"), baseName)));
      }

      propY = pdc.Find("Y", false);
      if (propY != null)
      {
        AddProperty( new DxSubPropertyDescriptor(basePD, propY,
          string.Format(LocalResources.GetString("SubPropertyDisplayName.Y"), baseName)));
      }

      propZ = pdc.Find("Z", false);
      if (propZ != null)
      {

        AddProperty( new DxSubPropertyDescriptor(basePD, propZ,
          string.Format(LocalResources.GetString("SubPropertyDisplayName.Z"), baseName)));
      }
    }

    /// <summary>
    /// The Contents child reuses the parent's display name unchanged.
    /// </summary>
    protected void AddMTextSubProperties(IDxPropertyDescriptor baseProp)
    {
      string baseName = baseProp.DisplayName;

      PropertyDescriptor basePD = baseProp.PropertyDescriptor;

      //Add Contents (contents without codes) sub property
      PropertyDescriptor contents = null;
      PropertyDescriptorCollection pdc = baseProp.PropertyDescriptor.GetChildProperties();
      contents = pdc.Find("Contents", false);
      if (contents != null)
      {
        AddProperty( new DxSubPropertyDescriptor(basePD, contents, baseName));
      }
    }
  }

  /// <summary>
  /// Narrows the BlockReference type to one block name. The display name and global key come from
  /// that name, and properties are gathered from that block's references.
  /// </summary>
  [Serializable]
  class BlockReferenceTypeDescriptor : DxTypeDescriptor
  {
    private string m_blockName;

    public BlockReferenceTypeDescriptor(string blockName) : base (typeof(BlockReference))
    {
      m_blockName = blockName;
      // For example, XREF1|DOOR displays as DOOR; the full name stays in m_blockName for keys and
      // lookups.
      if (m_blockName.Contains("|"))
      {
        // strip off OdaXref part and save pure name
        m_displayName = m_blockName.Substring(m_blockName.LastIndexOf('|')+1);
      }
      else
      {
        m_displayName = m_blockName;
      }
    }

    /// <summary>
    /// Leaves the block name null until FromJsonNode sets it.
    /// </summary>
    public BlockReferenceTypeDescriptor() : base()
    {
    }

    /// <summary>
    /// Adds the block name to the base JSON so FromJsonNode can restore the key.
    /// </summary>
    public override JsonNode ToJsonNode()
    {
      var json = base.ToJsonNode();
      json["blockName"] = m_blockName.SerializeToJson();
      return json;
    }


    public override void FromJsonNode(JsonNode jsonNode)
    {
      base.FromJsonNode(jsonNode);
      m_blockName = jsonNode["blockName"].DeserializeFromJson<string>();
    }


    public override string GlobalName
    {
      get
      {
        return GetKeyName(m_blockName);
      }
    }

    /// <summary>
    /// For example, DOOR gives BlockReferenceTypeDescriptor.DOOR. This differs from the
    /// BlockReference type's own key and keeps descriptors for different blocks apart.
    /// </summary>
    public static string GetKeyName(string blockName)
    {
      return "BlockReferenceTypeDescriptor." + blockName;
    }

    public string BlockName
    {
      get
      {
        return m_blockName;
      }
    }

    /// <summary>
    /// Unlike the base, this does not check for per-instance providers; every reference that
    /// FindBlockReferences returns is opened, merged and disposed.
    /// </summary>
    public override void AddProperties(DatabaseWrapper dbw)
    {
      ObjectIdCollection ids = dbw.FindBlockReferences(m_blockName);
      foreach (ObjectId id in ids)
      {
        using (DBObject obj = dbw.ReadOnlyTransaction.GetObject(id))
        {
          AddProperties(obj);
        }
      }
    }
  }
}
