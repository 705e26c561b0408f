/*
 * Reports the block name of a block reference under two property names, BlockName and BlockAlias.
 * Both carry the same value, but they get different flags. The name is the block table record name
 * with any prefix up to the last '|' removed. It is read once per object through a read-only
 * transaction and cached in m_btrName until DoneExtract clears it.
 */
using System;
using Autodesk.AutoCAD.JsonSerializable;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// DxBlockNamePropertyExtractor supports BlockName extraction
    /// </summary>
    [Serializable]
    internal class DxBlockNamePropertyExtractor : DxGeneralPropertyExtractor
    {
        /// <summary>
        /// Null means the name has not been read yet for the current object.
        /// </summary>
        protected string m_btrName;

        public DxBlockNamePropertyExtractor()
        {
        }

        public DxBlockNamePropertyExtractor(string name, Type declaringType, string methodInfoName)
            : base(name, declaringType, methodInfoName)
        {
        }

        // Actual extraction result for the current object
        public override IDxProperty GetDxProperty(string globalPropName)
        {
            // "BlockName" extraction is always on and selected
            PropertyFlags flags;
            // BlockName is always extracted and selected, while BlockAlias gets only the default
            // UI flags.
            if (globalPropName == DefaultPropertyExtractors.BlockName)
                flags = PropertyFlags.Extract | PropertyFlags.Selected;
            else
                flags = DefaultPropertyExtractors.DefaultPropertyFlags;

            // The display name and declaring type come from the base extractor, shared by both
            // property names.
            return new DxProperty(globalPropName, DisplayName, this, m_declaringType, flags, BtrName());
        }
        public override string[] GetDxPropertyNames()
        {
            return new string[] { DefaultPropertyExtractors.BlockName, DefaultPropertyExtractors.BlockAlias };
        }

        public override void DoneExtract()
        {
            // Clearing the cache before ending extraction means the next object has its own name
            // read again instead of reusing this one.
            m_btrName = null;
            base.DoneExtract();
        }

        protected string BtrName()
        {
            // With no current object there is no name, and nothing is cached.
            if (m_object == null)
                return null;
            if (m_btrName != null)
                return m_btrName;
            using (ReadOnlyTransaction tr = new ReadOnlyTransaction(m_object.Database))
            {
                // Objects other than block references produce null.
                if (!(m_object is BlockReference))
                    return null;
                BlockReference br = m_object as BlockReference;
                BlockTableRecord btr = null;
                // dynamic block group should always be the same based on mode
		        // Anonymous/NonAnonymous
            	if (br.IsDynamicBlock)
                {
                    // A dynamic block reference can point to an anonymous record, so its dynamic
                    // record is opened instead, and every variant reports the dynamic block's
                    // name.
                    btr = tr.GetObject(br.DynamicBlockTableRecord) as BlockTableRecord;
                }
                else
                {
                    btr = tr.GetObject(br.BlockTableRecord) as BlockTableRecord;
                }
                if (btr == null)
                    return null;
				
                // split block name based on '|'
                string btrName = btr.Name;
                // Example: XREF1|DOOR has its last '|' at index 5 and a length of 10, so
                // Substring(6, 4) gives DOOR. A name with no '|' is kept whole, and a name ending
                // in '|' yields an empty string.
                int indx = btrName.LastIndexOf('|');
                int len = btrName.Length;
                if (indx >= 0 && (indx + 1 <= len))
                    m_btrName = btrName.Substring(indx + 1, len - (indx + 1));
                else
                    m_btrName = btrName;
            }
            // Returns the cached name; a later call for the same object skips the transaction.
            return m_btrName;
        }
    }
}
