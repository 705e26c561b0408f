// Stand-in for the host CAD program's drawing database: an in-memory store of objects keyed by
// handle, its header values and summary information. Drawing files are read and written by
// DrawingFile (see there for the format).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Marked serializable as the template classes have fields of this type: Mono's binary formatter
    /// wants it even of a field that is null. A database itself is not written that way.
    /// </summary>
    [Serializable]
    public class Database : DisposableWrapper
    {
        readonly Dictionary<long, DBObject> m_objects = new Dictionary<long, DBObject>();
        long m_nextHandle = 1;
        /// <summary>Handles a drawing file gives its objects; new objects don't take them.</summary>
        internal HashSet<long> ReservedHandles { get; } = new HashSet<long>();

        public Database() : this(true, true) { }

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            var blockTable = new BlockTable();
            BlockTableId = Add(blockTable, ObjectId.Null);
            var namedObjects = new DBDictionary();
            NamedObjectsDictionaryId = Add(namedObjects, ObjectId.Null);
            TableStyleDictionaryId = Add(new DBDictionary(), NamedObjectsDictionaryId);
            namedObjects.SetAt("ACAD_TABLESTYLE", TableStyleDictionaryId);
            DataLinkDictionaryId = Add(new DBDictionary(), NamedObjectsDictionaryId);
            namedObjects.SetAt("ACAD_DATALINK", DataLinkDictionaryId);
            if (buildDefaultDrawing)
            {
                blockTable.Add(new BlockTableRecord { Name = SymbolUtilityServices.BlockModelSpaceName, IsLayout = true });
                blockTable.Add(new BlockTableRecord { Name = SymbolUtilityServices.BlockPaperSpaceName, IsLayout = true });
                var style = new TableStyle { Name = "Standard" };
                ((DBDictionary)TableStyleDictionaryId.Object).SetAt(style.Name, Add(style, TableStyleDictionaryId));
                Tablestyle = style.ObjectId;
            }
        }

        /// <summary>Adds an object to this database under a new handle (or the one it already holds).</summary>
        internal ObjectId Add(DBObject obj, ObjectId owner)
        {
            if (obj.m_handle == 0 || m_objects.ContainsKey(obj.m_handle))
            {
                while (m_objects.ContainsKey(m_nextHandle) || ReservedHandles.Contains(m_nextHandle))
                    m_nextHandle++;
                obj.m_handle = m_nextHandle++;
            }
            obj.m_database = this;
            obj.m_ownerId = owner;
            m_objects[obj.m_handle] = obj;
            return new ObjectId(obj);
        }

        internal IEnumerable<DBObject> Objects => m_objects.Values;

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (m_objects.TryGetValue(objHandle.Value, out var obj))
                return new ObjectId(obj);
            if (createIfNotFound)
                throw new Runtime.Exception(ErrorStatus.NotApplicable);
            throw new Runtime.Exception(ErrorStatus.UnknownHandle);
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId TableStyleDictionaryId { get; }
        public ObjectId DataLinkDictionaryId { get; }
        public ObjectId Tablestyle { get; set; }
        public ObjectId ModelSpaceId
        {
            get
            {
                var bt = (BlockTable)BlockTableId.Object;
                return bt.Has(SymbolUtilityServices.BlockModelSpaceName) ? bt[SymbolUtilityServices.BlockModelSpaceName] : ObjectId.Null;
            }
        }

        /// <summary>Throws when the drawing has no geographic location, as the host does.</summary>
        public ObjectId GeoDataObject => throw new Runtime.Exception(ErrorStatus.KeyNotFound);

        public string Filename { get; internal set; } = "";
        public string OriginalFileName { get; internal set; } = "";
        /// <summary>Identifies the drawing across copies and renames; kept in the drawing file.</summary>
        public string FingerprintGuid { get; set; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
        /// <summary>For the database of an xref, the same database: its objects come from there.</summary>
        internal Database OriginalDatabase => this;

        public DatabaseSummaryInfo SummaryInfo { get; set; } = new DatabaseSummaryInfo();
        public UnitsValue Insunits { get; set; } = UnitsValue.Inches;
        public int Lunits { get; set; } = 2;
        public int Luprec { get; set; } = 4;
        public int Aunits { get; set; }
        public int Auprec { get; set; }
        public byte LightingUnits { get; set; }
        public short DxEval { get; set; } = 12;
        public TimeSpan Tdindwg { get; set; }
        /// <summary>DBMOD: non-zero once the drawing was changed since it was read or saved.</summary>
        public short Dbmod { get; set; }

        public void ReadDwgFile(string fileName, FileShare mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName))
                throw new Runtime.Exception(ErrorStatus.FileNotFound);
            DrawingFile.Read(this, fileName);
            Filename = Path.GetFullPath(fileName);
            OriginalFileName = Filename;
        }

        public void SaveAs(string fileName, DwgVersion version)
        {
            DrawingFile.Write(this, fileName);
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>
        /// Loads the drawing of each xref block (its path absolute or relative to this drawing),
        /// with its own xrefs. The xref block then holds the xref's model space, and the xref's
        /// blocks show in this drawing as dependent blocks "XREF|NAME".
        /// </summary>
        public void ResolveXrefs(bool useThreadEngine, bool doNewOnly) => ResolveXrefs(new List<string>());

        void ResolveXrefs(List<string> loading)
        {
            loading.Add(Filename);
            foreach (ObjectId id in new ObjectIdCollection(((BlockTable)BlockTableId.Object).Cast<ObjectId>()))
            {
                var btr = (BlockTableRecord)id.Object;
                if (!btr.IsFromExternalReference || btr.XrefDatabase != null)
                    continue;
                string path = Path.Combine(Path.GetDirectoryName(Filename) ?? "", btr.PathName);
                if (!File.Exists(path) || loading.Contains(Path.GetFullPath(path)))
                    continue;
                var xref = new Database(false, true);
                xref.ReadDwgFile(path, FileShare.Read, true, null);
                xref.ResolveXrefs(loading);
                foreach (ObjectId xid in (BlockTable)xref.BlockTableId.Object)
                {
                    var xbtr = (BlockTableRecord)xid.Object;
                    if (xbtr.IsLayout || xbtr.IsAnonymous)
                        continue;
                    xbtr.Name = btr.Name + "|" + xbtr.Name;
                    ((BlockTable)BlockTableId.Object).AddDependent(xid);
                }
                btr.XrefDatabase = xref;
            }
            loading.Remove(Filename);
        }
    }

    public enum DwgVersion { Current = 0 }
}
