using System;
using System.Collections;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.JsonSerializable;
using System.Text.Json.Nodes;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// This extractor is for AttributeReference data extraction
    /// </summary>
    [Serializable]
    internal class DxAttributePropertyExtractor : IDxPropertyExtractor, IJsonSerializable
    {
        [NonSerialized]
        private ObjectIdCollection m_objectids;   // atttribute ids
        [NonSerialized]
        private Hashtable m_attribs;              // Attribute global  name :  attribute value
        [NonSerialized]
        private Hashtable m_counts;               // usefult for duplicate tag names

        public DxAttributePropertyExtractor()
        {
        }
        /// <summary>
        /// Returns false for null, for types not derived from BlockReference, and for anything not
        /// castable to one; extraction is skipped in that case.
        /// </summary>
        public bool InitExtract(DBObject obj)
        {
            if (obj == null)
                return false;

            Type objType = obj.GetType();
            if (objType != InputType && !objType.IsSubclassOf(InputType))
            {
                return false;
            }

            BlockReference br = obj as BlockReference;
            if (br == null)
            {
                return false;
            }

            m_objectids = new ObjectIdCollection();
            ArrayList invisibleConstTags = new ArrayList(20);

            using (ReadOnlyTransaction tr = new ReadOnlyTransaction(br.Database))
            {
                // first get all visible attribute references on this block reference
                foreach (ObjectId id in br.AttributeCollection)
                {
                    AttributeReference ar = tr.GetObject(id) as AttributeReference;
                    if (ar == null)
                    {
                        continue;
                    }
                    // check for is br a dynamic block reference(one with multiple properties)
                    if (br.IsDynamicBlock && !ar.Visible)
                    {
                        continue;
                    }
                    // Only ids are gathered here; values are read lazily by GetNextAttrib.
                    m_objectids.Add(id);
                }
                // attribute references can be invisible due to
                // a) Visibility parameter failing or being set to false
                // b) Dynamic block reference loses visibility

                // next go thru the BlockDefinition and look for constant attributes
                ObjectId btrId = br.BlockTableRecord;
                // Constant attributes live only in the definition, not in AttributeCollection, so
                // they are read from the block's own record.
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId);
                if (btr != null)
                {
                    foreach (ObjectId id in btr)
                    {
                        if (!id.IsValid)
                        {
                            continue;
                        }
                        Entity ent = (Entity)tr.GetObject(id);
                        if (ent == null)
                            continue;
                        if (ent is AttributeDefinition)
                        {
                            AttributeDefinition ad = ent as AttributeDefinition;
                            if (ad.Constant == true)
                            {
                                AttribItem item;
                                // Tags are upper-cased, so tags that differ only by case count as
                                // duplicates.
                                item.tag = ad.Tag.ToUpper();
                                item.displayName = item.tag;
                                item.val = ad.TextString;
                                invisibleConstTags.Add(item);
                            }
                        }
                    }
                }
            }

            // now append name/attribs hash table with above attributes
            m_attribs = new Hashtable(m_objectids.Count + invisibleConstTags.Count);
            m_counts = new Hashtable(m_objectids.Count + invisibleConstTags.Count);

            // Constant attributes are entered first, so a reference attribute with the same tag
            // gets the next count. Two TAG entries get counts 0 and 1.
            for (int i = 0; i < invisibleConstTags.Count; i++)
            {
                AttribItem item = (AttribItem)invisibleConstTags[i];
                // we keep track of repeating attribute tags
                // by maintaining a counter
                int cnt = 0;
                if (m_counts[item.tag] != null)
                {
                    cnt = ((int)m_counts[item.tag]) + 1;
                }
                string globalName = Template.TagToGlobalName(item.tag, cnt);
                m_attribs[globalName] = item;
                m_counts[item.tag] = cnt;
            }
            return true;
        }

        public void DoneExtract()
        {
            m_objectids = null;
            m_attribs = null;
            m_counts = null;
        }
        public string Name
        {
            get { return DefaultPropertyExtractors.BlockAttributes; }
        }

        public Type InputType
        {
            get { return typeof(BlockReference); }
        }

        // Actual extraction result for the current block reference
        // Before calling just call InitExtract() once
        // Array of AttributeReference GlobalNames
        public string[] GetDxPropertyNames()
        {
            if (m_attribs == null)
                return null;

            // extract and append the next attribute info into hash table
            while (GetNextAttrib())
            {
            };

            // Reading all pending attributes first makes the key list complete. Keys come out in
            // Hashtable order, not drawing order.
            string[] globalPropNames = new string[m_attribs.Keys.Count];
            if (m_attribs.Keys.Count > 0)
            {
                m_attribs.Keys.CopyTo(globalPropNames, 0);
            }
            return globalPropNames;
        }

        // called by UI and report for each property of block reference
        public IDxProperty GetDxProperty(string globalPropName)
        {
            if (m_attribs == null)
                return null;
            if (globalPropName == null || globalPropName.Length == 0)
                return null;
            // Attributes are read one at a time only until the requested name appears, which
            // avoids reading the rest.
            do
            {
                if (m_attribs.Contains(globalPropName))
                {
                    AttribItem item = (AttribItem)m_attribs[globalPropName];
                    return new DxProperty(globalPropName, item.displayName, this, typeof(AttributeReference),
                        DefaultPropertyExtractors.DefaultPropertyFlags, item.val);
                }
            } while (GetNextAttrib());
            // the specified block reference doesn't have any atts with specified globalPropName
            // - it got added later
            return null;
        }

        // private function read attribute object here
        // Reads the next pending attribute reference of the current
        // block reference object and adds it to the hash table
        private bool GetNextAttrib()
        {
            if (m_objectids == null || m_objectids.Count == 0)
            {
                return false;
            }
            // retrieve last element of ids array and delete it
            int lastIndex = m_objectids.Count - 1;
            ObjectId objId = m_objectids[lastIndex];
            m_objectids.RemoveAt(lastIndex);

            using (ReadOnlyTransaction tr = new ReadOnlyTransaction(objId.Database))
            {
                DBObject obj = tr.GetObject(objId);
                if (obj == null)
                {
                    // Only an empty id list ends the reading loops, so an attribute that cannot be
                    // opened is passed over and the ids still pending are read.
                    return true;
                }
                AttributeReference ar = obj as AttributeReference;
                if (ar == null)
                {
                    Debug.Assert(false);
                    return false;
                }

                string upperCaseTag = ar.Tag.ToUpper();
                int cnt;
                // A count of 0 marks a tag's first occurrence and each repeat adds 1;
                // Template.TagToGlobalName makes the count part of the key, so repeats do not
                // overwrite.
                if (m_counts[upperCaseTag] == null)
                    // first occurrence of this tag
                    cnt = 0;
                else
                    cnt = (int)m_counts[upperCaseTag] + 1;

                // always use tag name if is not the first time encountered
                // as we can't rely on the indexes
                AttribItem item;
                item.tag = upperCaseTag;
                item.displayName = upperCaseTag;
                item.val = ar.TextString;

                string globalName = Template.TagToGlobalName(upperCaseTag, cnt);

                m_attribs[globalName] = item;
                m_counts[upperCaseTag] = cnt;
            }
            return true;
        }

        #region  IJsonSerializable
        struct AttribItem
        {
            public string tag;
            public string displayName;
            public string val;
        }

        public void FromJsonNode(JsonNode jsonNode)
        {

        }

        public JsonNode ToJsonNode()
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
