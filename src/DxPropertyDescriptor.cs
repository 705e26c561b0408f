/*
 * Wraps a component-model PropertyDescriptor so it can be written to JSON and rebuilt later from
 * names alone. The constructor takes the component's assembly-qualified type name, the property
 * name, the value type and the display name from a live descriptor. FromJsonNode restores those
 * values and marks the display name and unit type as settled. InitPropertyDescriptor, or GetValue
 * from an instance, resolves the descriptor again when it is missing. DisplayName, UnitType and
 * Category are each worked out on first access and then cached behind their m_bInit flags.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using System.Text.Json.Nodes;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction {
    [Serializable]
    public class DxPropertyDescriptor : IDxPropertyDescriptor, IJsonSerializable {
        /// <summary>
        /// Filled with the assembly-qualified name, so Type.GetType can resolve it later from
        /// another assembly's context.
        /// </summary>
        protected string m_typeName;        // Type of the object (e.g. "Line")
        protected string m_propName;        // Property name ("Length")
        protected string m_displayName;     // Localized Display name
        protected UnitType m_unitType;      // UnitType


        // These ones don't serialize
        [NonSerialized]
        protected PropertyDescriptor m_pd;

        [NonSerialized]
        protected string m_categoryName;

        [NonSerialized]
        public const string GeneralCategory = "General";

        // Serialized, unlike its neighbours: de-serializing needs it to rebuild the property descriptor
        // even if the type is not loaded.
        private Type m_propValueType;

        // The value type's name as loaded, so a type that did not resolve is saved as it was read.
        [NonSerialized]
        private string m_propValueTypeName;

        /// <summary>
        /// Each flag is set on first access of its property so the lookup runs at most once;
        /// FromJsonNode presets two of them so that loaded values are kept.
        /// </summary>
        [NonSerialized]
        protected bool m_bInitUnitType;
        [NonSerialized]
        protected bool m_bInitDisplayName;
        [NonSerialized]
        protected bool m_bInitCategoryName;

        // Default empty constructor required for serialization
        public DxPropertyDescriptor() { }

        #region Constructors
        public DxPropertyDescriptor(PropertyDescriptor pd) {
            // A null descriptor is rejected because every field below is read from it.
            if ( pd == null )
                throw new ArgumentNullException();
            
            m_pd = pd;
            m_typeName = m_pd.ComponentType.AssemblyQualifiedName;

            // We need this once again in case we don't de-serialize but need the property descriptor
            // to get property name
            m_propName = GetKeyName(m_pd);

            // We store the type here. When de-serializing this will allow us to at least recontruct the property descriptor 
            // even if the type is not loaded (note: we do need to delay load the object, however)
            m_propValueType = m_pd.PropertyType;

            m_displayName = m_pd.DisplayName;

            // Default if nothing else is present or if we can't find a UnitTypeAttribute on the pd
            m_unitType = UnitType.Unitless;

            // Here m_pd is already set, so Init only resets the category to General.
            Init();
        }
        #endregion

        #region Json Serialization
        public virtual void FromJsonNode(JsonNode jsonNode) {
            // These keys must match those written by ToJsonNode.
            m_typeName = JsonHelper.DeserializeFromJson<string>(jsonNode["typeName"]);
            m_propName = JsonHelper.DeserializeFromJson<string>(jsonNode["propName"]);
            m_displayName = JsonHelper.DeserializeFromJson<string>(jsonNode["displayName"]);
            
            string typeStr = JsonHelper.DeserializeFromJson<string>(jsonNode["propValueType"]);
            // The raw name is kept because Type.GetType returns null for a type that is not
            // loaded, and ToJsonNode then writes this string back.
            m_propValueTypeName = typeStr;
            m_propValueType = Type.GetType( typeStr );
            m_unitType = JsonHelper.DeserializeFromJson<UnitType>(jsonNode["unitType"]);

            // Set flags so we don't try to update display name and unitType later
            m_bInitDisplayName = true;
            m_bInitUnitType = true;

            // Tries to resolve m_pd; it stays null when the component type cannot be loaded.
            Init();
        }

        public virtual JsonNode ToJsonNode() {
            return new JsonObject() {
                ["typeName"]      = JsonHelper.SerializeToJson(m_typeName),
                ["propName"]      = JsonHelper.SerializeToJson(m_propName),
                ["displayName"]   = JsonHelper.SerializeToJson(m_displayName),
                ["propValueType"] = JsonHelper.SerializeToJson(m_propValueType?.AssemblyQualifiedName ?? m_propValueTypeName),
                ["unitType"]      = JsonHelper.SerializeToJson(m_unitType ),
            };
        }
        #endregion
        #region Implementation 
        protected virtual void Init() {
            InitPropertyDescriptor();
            // Every Init resets the category to General; the Category getter replaces it later
            // from attributes.
            m_categoryName = GeneralCategory;
        }

        protected void InitPropertyDescriptor() {
            
            // Runs only while m_pd is missing and both names are known, so calling it repeatedly
            // is cheap.
            if ( (m_pd == null) && (m_typeName != null) && (m_propName != null) ) {
                Type type = Type.GetType(m_typeName);
                if ( type != null ) {
                    PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(type);
                    // The match is case-sensitive, and the result is null when the type has no
                    // such property.
                    m_pd = pdc.Find(m_propName, false);
                }
            }
        }
        #endregion

        #region Data
        public virtual String GlobalName {
            get {
                return m_propName;
            }
        }
        public virtual String DisplayName {
            get {
                if ( !m_bInitDisplayName ) {
                    m_bInitDisplayName = true;

                    // Requires m_pd when the flag is not preset. For a Line's Length the key is
                    // "Property.Autodesk.AutoCAD.DatabaseServices.Line.Length".
                    string localDisplayName = DxLocalizedNameHelper.GetLocalizedName("Property." + m_pd.ComponentType.FullName + "." + m_propName, m_pd.ComponentType);
                    // A null or empty localized name keeps the display name taken from the
                    // descriptor or from JSON.
                    if ( (localDisplayName != null) && (localDisplayName.Length > 0) ) {
                        m_displayName = localDisplayName;
                    }
                }

                return m_displayName;
            }
            set {
                m_displayName = value;
            }
        }

        public virtual Type PropertyType {
            get {
                // Null after loading when the stored value type could not be resolved.
                return m_propValueType;
            }
        }

        public virtual UnitType UnitType {
            get {
                if ( !m_bInitUnitType ){
                    m_bInitUnitType = true;

                    // Some properties need a hard coded override
                    if ( (m_pd.PropertyType == typeof(Point3d) ) ||
                         (m_pd.PropertyType == typeof(Point2d) ) ||
                         (m_pd.PropertyType == typeof(Vector3d)) ||
                         (m_pd.PropertyType == typeof(Vector2d)) ) {
                        m_unitType = UnitType.Distance;
                    } else if ( (m_pd.PropertyType == typeof(Scale2d)) ||
                                (m_pd.PropertyType == typeof(Scale3d)) ) {
                        m_unitType = UnitType.Unitless;
                    } else {
                        // Find appropriate attribute
                        foreach ( Attribute att in m_pd.Attributes ) {
                            if ( att is UnitTypeAttribute ) {
                                UnitTypeAttribute uta = att as UnitTypeAttribute;
                                m_unitType = uta.UnitType;
                                break;
                            }
                        }
                    }
                }
                return m_unitType;
            }
        }

        public virtual PropertyDescriptor PropertyDescriptor {
            get {
                // Resolves before returning, but the result can still be null.
                InitPropertyDescriptor();
                return m_pd;
            }
        }

        public virtual String Category {
            get {

                // Figure out the Category once, lazy evaluation style
                if ( !m_bInitCategoryName ){
                    // The flag is set before the lookup, so a failed lookup is not retried and
                    // General from Init remains.
                    m_bInitCategoryName = true;
                    InitPropertyDescriptor();

                    if ( m_pd != null ) {
                        // Start with the descriptor's category, then prefer a CategoryAttribute
                        // on the property or on its getter
                        m_categoryName = m_pd.Category;
                        PropertyInfo pi = m_pd.ComponentType.GetProperty(m_pd.Name);
                        if ( pi != null ) {
                            // Looks up CategoryAttribute on the property, including inherited
                            // ones; only the first attribute found is used.
                            Attribute[] attribs = (Attribute[])pi.GetCustomAttributes(typeof(CategoryAttribute), true);
                            foreach ( Attribute att in attribs ) {
                                CategoryAttribute ca = att as CategoryAttribute;
                                m_categoryName = ca.Category;
                                string localCategoryName = DxLocalizedNameHelper.GetLocalizedName("Category." + m_categoryName, m_pd.ComponentType);
                                if ( DxUtil.IsStringValid(localCategoryName) )
                                    m_categoryName = localCategoryName;
                                return m_categoryName;
                            }

                            // When the property has no category, the getter (name starting "get",
                            // for example get_Length) is checked in the same way.
                            foreach ( MethodInfo method in pi.GetAccessors() ) {
                                if ( method.Name.StartsWith("get", StringComparison.Ordinal) ) {

                                    attribs = (Attribute[])method.GetCustomAttributes(typeof(CategoryAttribute), true);
                                    foreach ( Attribute att in attribs ) {
                                        CategoryAttribute ca = att as CategoryAttribute;
                                        m_categoryName = ca.Category;
                                        string localCategoryName = DxLocalizedNameHelper.GetLocalizedName("Category." + m_categoryName, m_pd.ComponentType);
                                        if ( DxUtil.IsStringValid(localCategoryName) )
                                            m_categoryName = localCategoryName;
                                        return m_categoryName;
                                    }
                                }
                            }
                        }
                    }
                }

                return m_categoryName;
            }
        }
        #endregion

        #region Helpers
        static public string GetKeyName(PropertyDescriptor pd) {
            // The key is the bare property name, with no type prefix.
            return pd.Name;
        }
        #endregion

        #region Public Helpers
        public virtual object GetValue(object obj) {
            try {
                if ( (m_pd == null) && (m_typeName != null) && (m_propName != null) ) {
                    // Resolves from the instance rather than the stored type, which works even
                    // when Type.GetType could not load the type.
                    PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(obj);
                    m_pd = pdc.Find(m_propName, false);
                }

                // If we didn't find pd, game over
                if ( m_pd == null )
                    return null;

                return m_pd.GetValue(obj);
            } catch ( Exception ) {
                return null;
            }
        }
        #endregion

        #region Static Helpers
        internal static string GetGeneralCategoryDisplayName() {
            string displayName = DxLocalizedNameHelper.GetLocalizedName("Category.General", typeof(Entity));
            // Falls back to the literal "General" when no localized name is found.
            if ( (displayName == null) || (displayName.Length == 0) )
                return DxPropertyDescriptor.GeneralCategory;
            return displayName;
        }
        #endregion
    }
}
