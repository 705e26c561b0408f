/*
 * Loads and clears data-extraction settings stored in an AutoCAD table's extension dictionary as
 * three Xrecords: a header, a serialized template and an optional tracking list. Create opens the
 * table and reads the header (version, title, notification and dirty flags, checksum, and in later
 * versions more flags and a drawing fingerprint). It then reads the template bytes and the
 * tracking entries, whose layout depends on the header version, so the header must come first.
 * Tracking entries end up as XrefObjectId values in m_blockRecords, which are also rebuilt from
 * the template's tracking table whenever Template is assigned. IsDxTable checks the same entries
 * without keeping them, and ClearData removes all three.
 */
using System;
using System.Collections;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using System.Windows.Forms;
using System.Globalization;

namespace Autodesk.AutoCAD.DataExtraction
{
    public class DxTableWrapper
    {
        /// <summary>
        /// Bit flags: each single option is one bit and the All value ORs them, so dxReadAll is
        /// 1|2|4 = 7 and dxSaveAll is 1|2|4|8 = 15.
        /// </summary>
        private enum DxTableReadOptions {dxReadHeader=1, dxReadTemplate=2, dxReadTrackingTable=4, dxReadAll=dxReadHeader|dxReadTemplate|dxReadTrackingTable};
        private enum DxTableSaveOptions {dxSaveHeader=1, dxSaveTemplate=2, dxSaveTrackingTable=4, dxCalcChecksum=8, dxSaveAll=dxSaveHeader|dxSaveTemplate|dxSaveTrackingTable|dxCalcChecksum};
        /// <summary>
        /// Keys of the three Xrecords in the table's extension dictionary.
        /// </summary>
        static private readonly string m_sDictHeaderName = "ADSK_DXHEADER";
        static private readonly string m_sDictTemplateName = "ADSK_DXTEMPLATE";
        static private readonly string m_sDictTrackingTableName = "ADSK_DXTRACKING";
        static private readonly int m_nCurrentVersion = 7; //note 7 adds the XrefObjectId support

        /// <summary>
        /// Format version of the stored data; it starts at the current version and is replaced by
        /// the value read from the header.
        /// </summary>
        int m_nVersion;
        ObjectId m_tableId;
        Template m_template = new Template();
        /// <summary>
        /// Tracking entries as XrefObjectId values, each naming a block table record, optionally
        /// with a handle inside an xref.
        /// </summary>
        SetCollection m_blockRecords = new SetCollection();
        string m_strTitle;
        uint m_nCheckSum;
        bool m_bNotificationEnabled;
        bool m_bDirty;
        bool m_bNotificationActive = true;
        bool m_bAutoUpdate = true;
        string m_strDwgFingerprintGuid = "";

        protected DxTableWrapper(ObjectId tableId)
        {
            m_nVersion = m_nCurrentVersion;
            m_tableId = tableId;
        }

      	public static DxTableWrapper Create(ObjectId id)
		{
    		// An invalid id gives null. Otherwise the id must name a Table, because the direct
    		// cast throws for any other object and this overload catches nothing.
    		if( !DxUtil.IsValidObjectId(id) )
    			return null;

			using ( ReadOnlyTransaction tr = new ReadOnlyTransaction(HostApplicationServices.WorkingDatabase) )
				using( Table table = (Table)tr.GetObject(id) )
					return Create(table);
		}

       	public static DxTableWrapper Create(Table table)
		{
            DxTableWrapper tmp = new DxTableWrapper(table.ObjectId);
            // A table without an extension dictionary yields a wrapper with default settings and
            // an empty template, not null.
            if(table.ExtensionDictionary.IsNull)
                return tmp;
            try
            {
                using (ReadOnlyTransaction tr = new ReadOnlyTransaction(HostApplicationServices.WorkingDatabase))
                {
                    DBDictionary dict = tr.GetObject(table.ExtensionDictionary) as DBDictionary;
                    if(dict == null)
                        return null;

                    // Header and template are both required; the tracking Xrecord is optional.
                    if(!dict.Contains(m_sDictHeaderName) || !dict.Contains(m_sDictTemplateName))
                        return null;

                    ObjectId id = dict.GetAt(m_sDictHeaderName);
                    Xrecord rec = tr.GetObject(id) as Xrecord;
                    // The header is read before the tracking table because ReadDxTrackingTable
                    // picks its format from the version the header sets.
                    if(!tmp.ReadDxHeader(rec))
                        return null;

                    id = dict.GetAt(m_sDictTemplateName);
                    rec = tr.GetObject(id) as Xrecord;
                    if(!tmp.ReadDxTemplate(rec))
                        return null;

                    if(dict.Contains(m_sDictTrackingTableName))
                    {
                        id = dict.GetAt(m_sDictTrackingTableName);
                        rec = tr.GetObject(id) as Xrecord;
                        if(!tmp.ReadDxTrackingTable(rec))
                            return null;
                    }

                    return tmp;

                }
            }
            catch(Runtime.Exception)
            {}
            catch(System.Exception)
            {}
    		// Any exception while reading is swallowed and reported as null, the same as malformed
    		// data.
    		return null;
		}

        public Template Template
        {
            get
            {
                return m_template;
            }
            set
            {
                // Assigning a template also replaces m_blockRecords with ids rebuilt from that
                // template's tracking table.
                m_template = value;
                ReadObjectIdsFromTrackingTable();
            }
        }

        int Version
        {
            get
            {
                return m_nVersion;
            }
            set
            {
                m_nVersion = value;
            }
        }

        public ObjectId Table
        {
            get
            {
                return m_tableId;
            }
            set
            {
                m_tableId = value;
            }
        }

        string Title
        {
            get
            {
                return m_strTitle;
            }
            set
            {
                m_strTitle = value;
            }
        }

        uint CheckSum
        {
            get
            {
                return m_nCheckSum;
            }
            set
            {
                m_nCheckSum = value;
            }
        }

        bool IsNotificationEnabled
        {
            get
            {
                return m_bNotificationEnabled;
            }
            set
            {
                m_bNotificationEnabled = value;
            }
        }

        bool IsDirty
        {
            get
            {
                return m_bDirty;
            }
            set
            {
                m_bDirty = value;
            }
        }

        bool IsNotificationActive
        {
            get
            {
                return m_bNotificationActive;
            }
            set
            {
                m_bNotificationActive = value;
            }
        }

        bool AutoUpdate
        {
            get
            {
                return m_bAutoUpdate;
            }
            set
            {
                m_bAutoUpdate = value;
            }
        }

        string DwgFingerprintGuid
        {
            get
            {return m_strDwgFingerprintGuid;}
            set
            {m_strDwgFingerprintGuid = value;}
        }

        bool ReadDxHeader(Xrecord rec)
        {
            if(rec == null)
                return false;

            // Layout by position: [0] version (70), [1] title (1), [2] notification enabled (290),
            // [3] dirty (290), [4] checksum (90). Version 4 adds [5] notification active and [6]
            // auto update (both 290), and version 6 adds [7] drawing fingerprint (1). A wrong type
            // code or too few values gives false.
            TypedValue [] arVals = rec.Data.AsArray();
            if ( arVals.Length < 5			||
                 arVals[0].TypeCode != 70		||
                 arVals[1].TypeCode != 1        ||
                 arVals[2].TypeCode != 290      ||
                 arVals[3].TypeCode != 290      ||
                 arVals[4].TypeCode != 90)
            {
                return false;
            }
            CultureInfo cu = System.Globalization.CultureInfo.InvariantCulture;
            Version = Convert.ToInt16(arVals[0].Value, cu);
            Title = arVals[1].Value.ToString();
            IsNotificationEnabled = Convert.ToBoolean( arVals[2].Value, cu);
            IsDirty = Convert.ToBoolean(arVals[3].Value, cu);
            // The checksum is stored as a signed 32-bit value and converted to uint here.
            CheckSum = (uint)Convert.ToInt32(arVals[4].Value, cu);
            // Example: a version 5 header needs 7 values and stops after AutoUpdate, keeping the
            // empty default fingerprint.
            if(Version < 4)
                return true;
            if ( arVals.Length < 7			||
                 arVals[5].TypeCode != 290		||
                 arVals[6].TypeCode != 290 )
            {
                return false;
            }
            IsNotificationActive = Convert.ToBoolean(arVals[5].Value, cu);
            AutoUpdate = Convert.ToBoolean(arVals[6].Value, cu);

            if(Version < 6)
                return true;

            if ( arVals.Length < 8			||
                 arVals[7].TypeCode != 1)
            {
                return false;
            }
            DwgFingerprintGuid = arVals[7].Value.ToString();
            return true;
        }

        bool ReadDxTemplate(Xrecord rec)
        {
            if(rec == null)
                return false;

            TypedValue [] arVals = rec.Data.AsArray();
            // Needs the size entry plus at least one chunk.
            if(arVals.Length <= 1)
                return false;
            if(arVals[0].TypeCode != 90) // dwg size == initial chunk == arVals[0]
                return false;
            // The size is the total template length in bytes. Each later entry must be a byte
            // array and is copied in at the running offset, so chunks of 127, 127 and 46 bytes
            // fill a 300-byte buffer at offsets 0, 127 and 254. Chunks that together exceed the
            // size make CopyTo throw.
            int size = (int)arVals[0].Value;
            Byte [] buff = new Byte [size];

            int i = 1;
            int nCopiedToBuffer = 0;
            for(; i < arVals.Length; ++i)
            {
                byte [] arBytes = (byte [])arVals[i].Value;

                arBytes.CopyTo(buff, nCopiedToBuffer);
                nCopiedToBuffer += arBytes.Length;
            }

            // Assigned to the field, not through the Template setter, so m_blockRecords is not
            // rebuilt from the template here.
            m_template = Template.FromByteArray(buff);

            return true;
        }

        bool ReadDxTrackingTable(Xrecord rec)
        {
            if(rec == null)
                return false;
            // Cleared first, so a false return leaves no tracking entries.
            m_blockRecords.Clear();
            ResultBuffer buff = rec.Data;
            if(buff == null)
                return false;

            // Before version 5 the entries are handles (code 5) of block references in the working
            // database, and they are mapped to their block table records.
            if(Version < 5)
            {
                Database db = HostApplicationServices.WorkingDatabase;
                if(db == null)
                    return false;

                ArrayList arRef = new ArrayList();

                foreach(TypedValue val in rec.Data )
                {
                    if(val.TypeCode != 5)//handle
                        continue;
                    ObjectId id = DxUtil.StringToObjectId(db, val.Value.ToString());
                    arRef.Add(id);
                }
                ConvertReferencesToRecords(db, arRef);

                return true;
            }

            // Versions 5 and 6 store object ids (code 330) directly; invalid ids are skipped.
            if(Version < 7)
            {
                foreach(TypedValue val in rec.Data)
                {
                    if(val.TypeCode != 330)
                        continue;
                    ObjectId id = (ObjectId)val.Value;
                    if(DxUtil.IsValidObjectId(id))
                        m_blockRecords.Add(new XrefObjectId(id));
                }

                return true;
            }

            // From version 7 on, each Deserialize call takes one XrefObjectId off the front of the
            // buffer and returns the remainder in rest. The loop ends only when the remainder
            // comes back null.
            ResultBuffer rest = new ResultBuffer();
            while(buff != null)
            {
                XrefObjectId id = XrefObjectId.Deserialize(buff, ref rest);
                buff = rest;
                m_blockRecords.Add(id);
            }

            return true;
        }


        void ReadObjectIdsFromTrackingTable()
        {
            m_blockRecords.Clear();

            // The source is the current template's tracking table; without one, or without a
            // working database, m_blockRecords stays empty.
            System.Data.DataTable dt = Template.ExtractSettings.TrackingTable;
            if(dt == null)
                return;
            Database db = HostApplicationServices.WorkingDatabase;
            if(db == null)
                return;
            ArrayList  arIds = new ArrayList();
            foreach(System.Data.DataRow row in dt.Rows)
            {
                // A row's handle cell may hold two space-separated handles and only the first is
                // used, so "1A3 2B4" resolves "1A3". Empty cells and handles that give no valid id
                // are skipped.
                string handle = row["AcDxHandleData"].ToString();
                //ignore the 2nd handle if is exists
                string[] arHandles = handle.Split(' ');
                handle = arHandles[0];
                if(handle.Length == 0)
                    continue;

                ObjectId id = DxUtil.StringToObjectId(db, handle);
                if(DxUtil.IsValidObjectId(id))
                    arIds.Add(id);
            }
            ConvertReferencesToRecords(db, arIds);
        }

        void ConvertReferencesToRecords(Database db, ArrayList refs)
        {
            m_blockRecords.Clear();
            try
            {
                using( ReadOnlyTransaction ta = new ReadOnlyTransaction(db))
                {
                    foreach(ObjectId id in refs)
                    {
                        if(!DxUtil.IsValidObjectId(id))
                            continue;
                        XrefObjectId xrefID;
                        // An id from another database is stored as the owning xref's block table
                        // record in db plus the id's own handle. A local id must open as a
                        // BlockReference and is stored as its block table record; anything else is
                        // skipped.
                        if(id.Database != db)
                        {
                            ObjectId b = DxUtil.GetOwnerXrefBtrId(id, db);
                            xrefID = new XrefObjectId(b, id.Handle);
                        }
                        else
                        {
                            BlockReference bref = ta.GetObject(id) as BlockReference;
                            if(bref == null)
                                continue;
                            ObjectId rec = bref.BlockTableRecord;
                            xrefID = new XrefObjectId(rec);
                        }

                        m_blockRecords.Add(xrefID);
                    }
                }
            }
            catch(Runtime.Exception e)
            {
                // AutoCAD runtime errors reach the caller. Any other exception ends the loop
                // silently, keeping the records added so far.
                throw e;
            }
            catch(System.Exception)
            {}
        }
        static public bool IsDxTable(ObjectId tableId)
		{
    		// Any failure, including an id that is not a Table, gives false rather than an
    		// exception.
    		if( !DxUtil.IsValidObjectId(tableId) )
    			return false;

            try
            {
                using ( ReadOnlyTransaction tr = new ReadOnlyTransaction(HostApplicationServices.WorkingDatabase) )
				using( Table table = tr.GetObject(tableId) as Table )
                {
                    if(table == null)
                        return false;
                    return IsDxTable(table);
                }
            }
            catch(System.Exception)
            {}
            return false;
        }
 
        static public bool IsDxTable(Table table)
        {
    		// Needs a valid extension dictionary holding both header and template Xrecords, and a
    		// header that parses; the template itself is not read.
    		if( !DxUtil.IsValidObjectId(table.ExtensionDictionary) )
    			return false;
            try
            {
                using (ReadOnlyTransaction tr = new ReadOnlyTransaction(table.Database))
                {
                    DBDictionary dict = tr.GetObject(table.ExtensionDictionary) as DBDictionary;
                    if(dict == null)
                        return false;
                    if(!dict.Contains(m_sDictHeaderName) || !dict.Contains(m_sDictTemplateName))
                        return false;
                    DxTableWrapper tmp = new DxTableWrapper(table.ObjectId);

                    ObjectId id = dict.GetAt(m_sDictHeaderName);
                    Xrecord rec = tr.GetObject(id) as Xrecord;
                    if(!tmp.ReadDxHeader(rec))
                        return false;
                    // With notifications enabled and a fingerprint recorded, the table counts only
                    // if that fingerprint matches the one of the database the table lives in. An
                    // empty recorded fingerprint, as in headers older than version 6, skips the
                    // check.
                    if(tmp.IsNotificationEnabled && 
                       (tmp.DwgFingerprintGuid.Length != 0) && 
                       (tmp.DwgFingerprintGuid != table.Database.FingerprintGuid))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch(Runtime.Exception e)
            {
                // Only AutoCAD runtime exceptions are caught, and they are passed on to the
                // caller.
                throw e;
            }
        }

        public bool ClearData()
        {
            // A null, invalid or erased table id gives false without starting a transaction.
            if(m_tableId.IsNull || !m_tableId.IsValid || m_tableId.IsEffectivelyErased || m_tableId.IsErased)
                return false;

            try
            {
                Database db = m_tableId.Database;
                if(null == db )
                    return false;
                DatabaseServices.TransactionManager tm = db.TransactionManager;
                using(Transaction acTrans = tm.StartTransaction())
                {
                    // Opened for write even on a locked layer (last argument), but not when
                    // erased.
                    Table table = (Table)tm.GetObject(m_tableId, OpenMode.ForWrite, false, true);
                    // Returning here disposes the transaction without Commit, so nothing is
                    // changed.
                    if(table.ExtensionDictionary.IsNull)
                        return false;
                    using(DBDictionary dict = (DBDictionary)tm.GetObject(table.ExtensionDictionary, OpenMode.ForWrite))
                    {
                        // Each entry is removed only if present, so clearing a partly stored table
                        // still succeeds.
                        if(dict.Contains(m_sDictHeaderName))
                            dict.Remove(m_sDictHeaderName);

                        if(dict.Contains(m_sDictTemplateName))
                            dict.Remove(m_sDictTemplateName);

                        if(dict.Contains(m_sDictTrackingTableName))
                            dict.Remove(m_sDictTrackingTableName);
                    }
                    acTrans.Commit();
                    return true;

                }
            }
            catch(Runtime.Exception e )
            {
                // Runtime errors are rethrown; other exceptions fall through to a false result.
                throw e;
            }
            catch(System.Exception)
            {}
            return false;
        }

        static uint GetCheckSum(ObjectId tableId)
        {
    		// An invalid id gives 0 without opening anything. Otherwise the table is opened
    		// read-only and passed on, as null if the id does not name a Table.
    		if( !DxUtil.IsValidObjectId(tableId) )
    			return 0;

            using ( ReadOnlyTransaction tr = new ReadOnlyTransaction(HostApplicationServices.WorkingDatabase) )
				using( Table table = tr.GetObject(tableId) as Table )
					return GetCheckSum(table);
        }

        static uint GetCheckSum(Table table)
        {
            return 0;
        }
    }

}
