/*
 * Enumerates block reference ObjectIds for extraction in one of two modes. In selected-objects
 * mode, it walks a fixed id list given to the constructor or rebuilt from JSON handles. Otherwise,
 * each Reset scans every block table record of the assigned database. Setting Database calls
 * Reset, and Current and MoveNext rely on that call (or an explicit Reset) because m_enumerator
 * starts null. In selected mode, setting Database keeps the id list and only replays it.
 */
using System;
using System.Collections;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.JsonSerializable;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// DxBlockReferenceEnumerator enumerates BlockReference entities for data extraction.
    /// </summary>
    [Serializable]
    internal class DxBlockReferenceEnumerator : IDxDwgObjectEnumerator, IEnumerator, IJsonSerializable
    {
        /// <summary>
        /// current database
        /// </summary>
        private Database m_db;
        /// <summary>
        /// In selected mode this holds the given ids; otherwise it is rebuilt on every Reset.
        /// </summary>
        private ObjectIdCollection m_ids;
        /// <summary>
        /// The walk over m_ids that Current and MoveNext delegate to; null until Reset runs.
        /// </summary>
        private IEnumerator m_enumerator;
        /// <summary>
        /// Controls whether Reset replays m_ids or rescans the database.
        /// </summary>
        private bool m_IsSelectedObjectsMode = false;

        public DxBlockReferenceEnumerator()
        {
        }

        public DxBlockReferenceEnumerator(ObjectIdCollection blockReferenceIds)
        {
            // A null list still means selected mode, with an empty list and so nothing to
            // enumerate.
            m_IsSelectedObjectsMode = true;
            if (blockReferenceIds != null)
                m_ids = blockReferenceIds;
            else
                m_ids = new ObjectIdCollection();
        }
        public void FromJsonNode(JsonNode jsonNode)
        {
            // Any earlier id list is dropped, so only the JSON content decides the mode and the
            // ids.
            m_IsSelectedObjectsMode = JsonHelper.DeserializeFromJson<bool>(jsonNode["selectedObjectsMode"]);
            m_ids = null;

            if (m_IsSelectedObjectsMode)
            {
                // Get selected Block Reference ObjectIds
                System.Collections.Generic.List<long> handles = JsonHelper.DeserializeFromJson<System.Collections.Generic.List<long>>(jsonNode["handles"]);
                if (handles == null)
                {
                    // With no handles stored, the enumerator falls back to scanning the whole
                    // database.
                    m_IsSelectedObjectsMode = false;
                    return;
                }

                m_ids = new ObjectIdCollection();
                foreach (long handleValue in handles)
                {
                    Handle itemHandle = new Handle(handleValue);
                    // Handles are resolved against the working database, not m_db, which may not
                    // be set yet.
                    Database db = HostApplicationServices.WorkingDatabase;
                    ObjectId objID = ObjectId.Null;
                    try
                    {
                        // Attempt to get valid objectId of respected handle
                        objID = db.GetObjectId(false, itemHandle, 0);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception e)
                    {
                        //if handle is invalid, swallow the exception else throw
                        if (e.ErrorStatus != ErrorStatus.InvalidIndex)
                            throw;
                    }

                    if (DxUtil.IsValidObjectId(objID))
                        m_ids.Add(objID);
                }
                // If no handle resolved to a valid id, the enumerator scans the database instead
                // of enumerating nothing.
                if (m_ids.Count == 0)
                    m_IsSelectedObjectsMode = false;
            }
        }

        public JsonNode ToJsonNode()
        {
            throw new NotSupportedException();
        }

        public bool IsSelectedObjectsMode
        {
            get
            {
                return m_IsSelectedObjectsMode;
            }
        }
        /// <summary>
        /// Also drops selected mode, but it runs only when that mode is already off.
        /// </summary>
        void cleanup()
        {
            m_db = null;
            m_ids = null;
            m_enumerator = null;
            m_IsSelectedObjectsMode = false;
        }

        public Database Database
        {
            get
            {
                return m_db;
            }
            set
            {
                // In selected mode the id list outlives a database change; otherwise all state is
                // cleared before the rescan.
                if (m_IsSelectedObjectsMode == false)
                    cleanup();
                m_db = value;
                // Reset fills the ids right away, so the enumerator is usable as soon as the
                // database is set.
                Reset();
            }
        }

        public Type[] ItemTypes
        {
            get
            {
                // A new one-element array on each read.
                return new Type[1] { typeof(BlockReference) };
            }
        }

        public object Current
        {
            // Throws if read before any Reset, since m_enumerator is still null then.
            get { return m_enumerator.Current; }
        }

        public bool MoveNext()
        {
            return m_enumerator.MoveNext();
        }

        public void Reset()
        {
            if (m_IsSelectedObjectsMode)
            {
                // The stored ids are replayed as they are, with no check that they belong to m_db.
                m_enumerator = m_ids.GetEnumerator();
                return;
            }
            // Get All Block Reference ObjectIds from the database
            m_ids = new ObjectIdCollection();
            // An empty enumerator is set first, so a null database or missing block table yields
            // nothing rather than leaving m_enumerator null or stale.
            m_enumerator = m_ids.GetEnumerator();

            if (m_db == null)
                return;

            using (ReadOnlyTransaction tr = new ReadOnlyTransaction(m_db))
            {
                // find only named and external block references
                BlockTable bt = tr.GetObject(m_db.BlockTableId) as BlockTable;
                if (bt == null)
                    return;

                foreach (ObjectId id in bt)
                {
                    BlockTableRecord btr = tr.GetObject(id) as BlockTableRecord;
                    if (btr == null)
                        continue;
                    // explicitly extract the block references from each btr
                    ObjectIdCollection ids = btr.GetBlockReferenceIds(true, true);

                    // Records with no references are skipped.
                    if (ids == null || ids.Count == 0)
                        continue;

                    // For an anonymous record, the first valid reference decides: if it is a
                    // dynamic block reference, every reference of the record is taken; otherwise
                    // the record is skipped. If there is no valid reference, the record is skipped
                    // as well.
                    if (btr.IsAnonymous)
                    {
                        bool dynamic = false;
                        foreach (ObjectId i in ids)
                        {
                            // only process dynamic blocks from anonymous block group
                            if (DxUtil.IsValidObjectId(i))
                            {
                                BlockReference tempBR = tr.GetObject(i) as BlockReference;
                                dynamic = tempBR != null && tempBR.IsDynamicBlock;
                                break;
                            }
                        }
                        if (dynamic == false)
                            continue;
                    }

                    foreach (ObjectId i in ids)
                    {
                        // Invalid ids are dropped one by one, so the enumerator yields only ids
                        // that pass DxUtil.IsValidObjectId.
                        if (DxUtil.IsValidObjectId(i))
                        {
                            m_ids.Add(i);
                        }
                    }
                }
                // now that we have all the Block Reference ObjectIds
                m_enumerator = m_ids.GetEnumerator();
            }
        }
    }
}
