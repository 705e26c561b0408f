/*
 * Supplies per-instance properties for block references: one descriptor per readable attribute
 * reference on the instance, and one per constant attribute definition in the block's definition
 * record. A single shared tag list runs through both loops, so every returned name is unique. Init
 * registers one provider with the type manager for BlockReference, and a static flag keeps later
 * calls from registering it again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using AttributeCollection = Autodesk.AutoCAD.DatabaseServices.AttributeCollection;

namespace Autodesk.AutoCAD.DataExtraction
{
  class BlockAttributePropertyProvider : IPropertyProvider
  {
    public PropertyDescriptorCollection GetProperties(object instance)
    {
      if (instance == null)
      {
        return new PropertyDescriptorCollection(new PropertyDescriptor[] { });
      }

      // Null yields an empty collection, but any other object that is not a block reference
      // throws.
      if (!(instance is BlockReference))
      {
        throw new ArgumentException("Instance is not a block reference.");
      }
      BlockReference br = instance as BlockReference;

      using (ReadOnlyTransaction roTr = new ReadOnlyTransaction(br.Database))
      {
        AttributeCollection ac = br.AttributeCollection;
        List<PropertyDescriptor> propertyDescriptors = new List<PropertyDescriptor>(ac.Count);
        List<string> tags = new List<string>(ac.Count);
        foreach (ObjectId obId in ac)
        {
          // Invalid or erased ids are skipped, as are objects that are not attribute references,
          // so the result can hold fewer entries than the collection's Count.
          if (!obId.IsValid || obId.IsErased || obId.IsEffectivelyErased)
            continue;

          AttributeReference attRef = roTr.GetObject(obId) as AttributeReference;
          if (attRef == null)
          {
            continue;
          }

          string tag = GenerateUniqueTagName(attRef.Tag, tags);
          propertyDescriptors.Add(new BlockAttributePropertyDescriptor(tag));
        }

        // Constant definitions are read from the block's definition record rather than from the
        // instance, and they use the same tag list, so a constant tag equal to an instance tag
        // gets a suffix.
        using (BlockTableRecord btr = (BlockTableRecord)roTr.GetObject(br.BlockTableRecord))
        {
          foreach (ObjectId attDefId in btr)
          {
            if (!attDefId.IsValid || attDefId.IsErased || attDefId.IsEffectivelyErased)
              continue;
            using (Entity ent = (Entity)roTr.GetObject(attDefId))
            {
              AttributeDefinition attDef = ent as AttributeDefinition;
              if ((attDef != null) && (attDef.Constant))
              {
                string tag = GenerateUniqueTagName(attDef.Tag, tags);
                propertyDescriptors.Add(new ConstBlockAttributePropertyDescriptor(tag));               
              }
            }
          }
        }

        return new PropertyDescriptorCollection(propertyDescriptors.ToArray());
      }
    }

    /// <summary>
    /// Adds and returns the first free name. With tags [A, A(1)] and base A, it tries A, then A(1),
    /// then settles on A(2), and records it in tags for later calls.
    /// </summary>
    internal static string GenerateUniqueTagName(string baseTag, List<string> tags)
    {
      string tag = baseTag;
      int counter = 1;
      while (tags.Contains(tag))
      {
        tag = string.Format("{0}({1})", baseTag, counter++);
      }

      tags.Add(tag);
      return tag;
    }

    static bool m_initialized = false;
    public static void Init()
    {
      if (m_initialized)
        return;

      TypeManager.Instance[typeof(BlockReference)].AddPerInstancePropertyProvider(new BlockAttributePropertyProvider());
      m_initialized = true;
    }
  }
}
