/*
 * Exposes each attribute of a block reference as a read-only string property that is looked up by
 * tag. GetValue opens a read-only transaction on the reference's database and walks its attribute
 * references in order. It passes each tag, together with one list shared across the loop, to
 * GenerateUniqueTagName and returns the text of the first attribute whose generated name equals
 * the stored tag. Because the list is shared, the order of the walk is part of the naming. The
 * constant variant repeats that naming over the attribute references first, then continues it over
 * the constant attribute definitions of the block table record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DataExtraction
{
    public class BlockAttributePropertyDescriptor
        : PropertyDescriptorBase<BlockReference, string>
    {
        /// <summary>
        /// Prefix for the base key, so a tag "PART" gives the key "BlockReferenceAttribute.PART".
        /// </summary>
        private static readonly string kKey = "BlockReferenceAttribute.";

        /// <summary>
        /// Compared against generated tag names rather than raw tags, and also returned as the
        /// display name.
        /// </summary>
        private string m_tag;

        public BlockAttributePropertyDescriptor(string tagname)
            : this (tagname, new Attribute[0])
        {
        }

        public BlockAttributePropertyDescriptor(string tagname, Attribute[] att)
            : base (kKey + tagname, att)
        {
            m_tag = tagname;
        }

        public override object GetValue(object component)
        {
            // A component that is not a block reference yields null rather than an exception.
            if (!(component is BlockReference)) 
                return null;

            BlockReference bref = component as BlockReference;

            using (ReadOnlyTransaction tr = new ReadOnlyTransaction(bref.Database))
            {
                AttributeCollection attcol = bref.AttributeCollection;
                // A new list is made on each call, so naming never carries over between references
                // or between calls.
                List<string> attnames = new List<string>(attcol.Count);

                foreach (ObjectId attrefid in attcol)
                {
                    AttributeReference attref = tr.GetObject(attrefid) as AttributeReference;
                    // Entries that do not open as attribute references are skipped and do not take
                    // part in naming.
                    if (attref == null)
                        continue;

                    // It is not clear if dynamic blocks do hide attributes but
                    // this check prevents dynamic attributes from showing up.
                    if (bref.IsDynamicBlock && !attref.Visible)
                        continue;
                            
                    // The generated name, not attref.Tag, is matched, so tags that repeat within
                    // one reference can still be told apart.
                    string tag = BlockAttributePropertyProvider.GenerateUniqueTagName(attref.Tag, attnames);
                    if (tag == m_tag)
                    {
                        // Multiline attributes return their MText contents, and single-line
                        // attributes return TextString.
                        return attref.IsMTextAttribute ? attref.MTextAttribute.Contents : attref.TextString;
                    }
                }
            }
            // Null when no attribute's generated name matches, including when the reference has no
            // attributes.
            return null;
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
        public override string Category
        {
            get
            {
                // Every attribute property shares one localized category, "AttributeCategoryName".
                return LocalResources.GetString("AttributeCategoryName");
            }
        }
    }

    /// <summary>
    /// Reads constant attribute definitions, which have no attribute reference on the block
    /// reference, from the block definition.
    /// </summary>
    internal class ConstBlockAttributePropertyDescriptor : BlockAttributePropertyDescriptor
    {
        public ConstBlockAttributePropertyDescriptor(string tagname)
            : this(tagname, new Attribute[0])
        {
        }

        public ConstBlockAttributePropertyDescriptor(string tagname, Attribute[] att)
            : base (tagname, att)
        {
        }

        public override object GetValue(object component)
        {
            if (!(component is BlockReference)) 
                return null;

            BlockReference bref = component as BlockReference;

            using (ReadOnlyTransaction tr = new ReadOnlyTransaction(bref.Database))
            {
                AttributeCollection attcol = bref.AttributeCollection;
                List<string> attnames = new List<string>(attcol.Count);

                foreach (ObjectId attrefid in attcol)
                {
                    // Invalid or erased ids are skipped before opening, so they neither fail nor
                    // feed names into the list.
                    if (!attrefid.IsValid || attrefid.IsErased || attrefid.IsEffectivelyErased)
                        continue;

                    AttributeReference attref = tr.GetObject(attrefid) as AttributeReference;
                    if (attref == null)
                        continue;

                    // The result is discarded; the call only runs the reference attributes through
                    // the same list before the constant definitions are named.
                    BlockAttributePropertyProvider.GenerateUniqueTagName(attref.Tag, attnames);
                }

                // Opens the block definition that the reference points to, so its entities can be
                // scanned for attribute definitions.
                using (BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bref.BlockTableRecord))
                {
                    foreach (ObjectId id in btr)
                    {
                        if (!id.IsValid || id.IsErased || id.IsEffectivelyErased)
                            continue;

                        using (Entity entity = (Entity)tr.GetObject(id))
                        {
                            AttributeDefinition attdef = entity as AttributeDefinition;
                            // Only constant definitions are matched here; non-constant ones are
                            // read through their attribute references by the base class.
                            if (attdef == null || !attdef.Constant)
                                continue;

                            string tag = BlockAttributePropertyProvider.GenerateUniqueTagName(attdef.Tag, attnames);
                            // DisplayName returns the stored tag, so this is the same comparison
                            // as in the base class.
                            if (DisplayName == tag)
                            {
                                return attdef.IsMTextAttributeDefinition ? attdef.MTextAttributeDefinition.Contents : attdef.TextString;
                            }
                        }
                    }
                }
            }

            return null;
        }
    }
}
