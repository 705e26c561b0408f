/*
 * Exposes the attributes of a multileader's content block as per-instance properties. The provider
 * emits one descriptor per attribute definition tag, and each descriptor reads its value live from
 * the leader. Both sides reopen the leader's style and content block in a read-only transaction
 * and give up when the style's content type is not block content. Init registers one provider with
 * the type manager for MLeader, guarded by a static flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Autodesk.AutoCAD.DataExtraction
{
  class MLeaderBlockAttributePropertyProvider : IPropertyProvider
  {
    /// <summary>
    /// Returns an empty collection for null, for a leader with no content block id, for style
    /// content that is not a block, and for a block without attribute definitions. Other object
    /// types throw.
    /// </summary>
    public PropertyDescriptorCollection GetProperties(object instance)
    {
      if (instance == null)
      {
        return new PropertyDescriptorCollection(new PropertyDescriptor[] { });
      }

      if (!(instance is MLeader))
      {
        throw new ArgumentException("Instance is not an MLeader.");
      }
      MLeader ml = instance as MLeader;
      ObjectId blockId = ml.BlockContentId;
      if (blockId.IsNull) 
      { 
        return new PropertyDescriptorCollection(new PropertyDescriptor[] { });
      }

      using (ReadOnlyTransaction roTr = new ReadOnlyTransaction(ml.Database))
      {
        using (MLeaderStyle mLeaderStyle = (MLeaderStyle)roTr.GetObject(ml.MLeaderStyle))
        {
          if (mLeaderStyle.ContentType != ContentType.BlockContent)
          {
            return new PropertyDescriptorCollection(new PropertyDescriptor[] { });
          }
        }

        using (BlockTableRecord btr = (BlockTableRecord)roTr.GetObject(ml.BlockContentId))
        {
          if (btr.HasAttributeDefinitions)
          {
            List<PropertyDescriptor> props = new List<PropertyDescriptor>();
            // Every attribute definition is listed, constant or not. Tags are used as found,
            // without the suffixing the block reference provider applies.
            foreach (ObjectId attDefId in btr)
            {
              using (DBObject obj = roTr.GetObject(attDefId))
              {
                AttributeDefinition attDef = obj as AttributeDefinition;
                if (attDef == null)
                  continue;

                props.Add(new MLeaderBlockAttributePropertyDescriptor(attDef.Tag));
              }
            }

            return new PropertyDescriptorCollection(props.ToArray());
          }
          else
          {
            return new PropertyDescriptorCollection(new PropertyDescriptor[] { });
          }
        }
      }
    }

    static bool m_initialized = false;
    public static void Init()
    {
      if (m_initialized)
        return;

      TypeManager.Instance[typeof(MLeader)].AddPerInstancePropertyProvider(new MLeaderBlockAttributePropertyProvider());
      m_initialized = true;
    }
  }

  /// <summary>
  /// Named MLeaderAttribute. plus the tag, for example MLeaderAttribute.PARTNO, while DisplayName
  /// shows only PARTNO.
  /// </summary>
  class MLeaderBlockAttributePropertyDescriptor : PropertyDescriptorBase<MLeader, string>
  {
    private const string kKey = "MLeaderAttribute.";
    private string m_tag;

    public MLeaderBlockAttributePropertyDescriptor(string tagname)
      : this(tagname, new Attribute[] { })
    {
    }

    public MLeaderBlockAttributePropertyDescriptor(string tagname, Attribute[] att)
      : base(kKey + tagname, att)
    {
      m_tag = tagname;
    }

    /// <summary>
    /// Non-leaders yield null. The first definition whose tag equals m_tag by case-sensitive
    /// comparison supplies the value; no match gives null.
    /// </summary>
    public override object GetValue(object component)
    {
      if (!(component is MLeader))
      {
        return null;
      }

      try
      {
        MLeader ml = component as MLeader;
        using (ReadOnlyTransaction roTr = new ReadOnlyTransaction(ml.Database))
        {
          using (MLeaderStyle style = (MLeaderStyle)roTr.GetObject(ml.MLeaderStyle))
          {
            if (style.ContentType != ContentType.BlockContent)
              return null;
          }

          using (BlockTableRecord btr = (BlockTableRecord)roTr.GetObject(ml.BlockContentId))
          {
            if (!btr.HasAttributeDefinitions)
              return null;

            foreach (ObjectId attDefId in btr)
            {
              using (DBObject obj = roTr.GetObject(attDefId))
              {
                AttributeDefinition attDef = obj as AttributeDefinition;
                if (attDef == null)
                  continue;

                if (attDef.Tag == m_tag)
                {
                  // Multiline attributes return their MText contents, single-line ones their text
                  // string; the attribute made for the read is released after it.
                  using (AttributeReference attRefValue = ml.GetBlockAttribute(attDefId))
                    return attRefValue.IsMTextAttribute ? attRefValue.MTextAttribute.Contents : attRefValue.TextString;
                }
              }
            }
          }

          return null;
        }
      }
      catch (Exception)
      {
        // Any exception while opening objects or reading the attribute also yields null rather
        // than reaching the caller.
        return null;
      }
    }

    public override void SetValue(object component, object value)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    public override string DisplayName
    {
      get
      {
        return m_tag;
      }
    }

    /// <summary>
    /// Groups every multileader attribute under one localized category name.
    /// </summary>
    public override string Category
    {
      get
      {
        return LocalResources.GetString("AttributeCategoryName");
      }
    }
  }
}
