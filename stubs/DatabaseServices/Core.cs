// Stand-in for the host CAD program's database core: handles, object ids, objects, databases,
// transactions and the host application services. Objects live in memory in their Database;
// an ObjectId refers to its object directly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
        /// <summary>Hexadecimal, upper case, as handles are shown and stored.</summary>
        public override string ToString() => Value.ToString("X");
    }

    /// <summary>Binary-serializable as the settings classes hold ids; the id is valid only in its session.</summary>
    [Serializable]
    public struct ObjectId : IEquatable<ObjectId>
    {
        [NonSerialized] readonly DBObject m_object;
        internal ObjectId(DBObject obj) { m_object = obj; }
        internal DBObject Object => m_object;

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => m_object == null;
        public bool IsValid => m_object != null;
        /// <summary>The stand-in never erases objects.</summary>
        public bool IsErased => false;
        public bool IsEffectivelyErased => false;
        public Handle Handle => m_object?.Handle ?? default(Handle);
        public Database Database => m_object?.Database;
        /// <summary>The database the object was read from; for xref content, the xref's own drawing.</summary>
        public Database OriginalDatabase => m_object?.Database?.OriginalDatabase;
        public RXClass ObjectClass => m_object == null ? null : RXObject.GetClass(m_object.GetType());

        public bool Equals(ObjectId other) => ReferenceEquals(m_object, other.m_object);
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => m_object == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(m_object);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + Handle.ToString() + ")";
    }

    /// <summary>Binary-serializable as the template classes hold a collection of ids.</summary>
    [Serializable]
    public class ObjectIdCollection : IEnumerable
    {
        readonly List<ObjectId> m_ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(IEnumerable<ObjectId> ids) { m_ids.AddRange(ids); }
        public int Count => m_ids.Count;
        public ObjectId this[int index] => m_ids[index];
        public int Add(ObjectId id) { m_ids.Add(id); return m_ids.Count - 1; }
        public void RemoveAt(int index) => m_ids.RemoveAt(index);
        public bool Contains(ObjectId id) => m_ids.Contains(id);
        public IEnumerator GetEnumerator() => m_ids.GetEnumerator();
    }

    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public abstract class DBObject : RXObject
    {
        internal Database m_database;
        internal long m_handle;
        internal ObjectId m_ownerId;

        public Database Database => m_database;
        public Handle Handle => new Handle(m_handle);
        public ObjectId ObjectId => m_database == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId Id => ObjectId;
        public ObjectId OwnerId => m_ownerId;
        public ObjectId ExtensionDictionary { get; internal set; }
    }

    public class Transaction : DisposableWrapper
    {
        internal Transaction() { }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull)
                throw new Runtime.Exception(ErrorStatus.NullObjectPointer);
            return id.Object;
        }

        /// <summary>
        /// Commit does nothing in this stub, because objects are changed in place; in AutoCAD it
        /// ends the transaction and keeps its changes, which disposing without Commit would undo.
        /// </summary>
        public void Commit() { }
    }

    public class TransactionManager
    {
        internal TransactionManager() { }
        public Transaction StartTransaction() => new Transaction();
        /// <summary>
        /// This works without a started transaction in this stub, whereas AutoCAD's
        /// TransactionManager.GetObject needs an active transaction and throws otherwise.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
            => new Transaction().GetObject(id, mode, openErased, forceOpenOnLockedLayer);
    }

    public class DatabaseSummaryInfo
    {
        public string Title { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Author { get; set; } = "";
        public string Keywords { get; set; } = "";
        public string Comments { get; set; } = "";
        public string HyperlinkBase { get; set; } = "";
        public string LastSavedBy { get; set; } = "";
        public string RevisionNumber { get; set; } = "";
        internal Dictionary<string, string> Custom { get; } = new Dictionary<string, string>();
        public IDictionaryEnumerator CustomProperties => new Hashtable(Custom).GetEnumerator();
    }

    public enum UnitsValue
    {
        Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6,
        Kilometers = 7, MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12,
        Microns = 13, Decimeters = 14, Dekameters = 15, Hectometers = 16, Gigameters = 17,
        Astronomical = 18, LightYears = 19, Parsecs = 20,
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
        public static HostApplicationServicesCurrent Current { get; } = new HostApplicationServicesCurrent();
    }

    /// <summary>The host's own services object (HostApplicationServices.Current).</summary>
    public class HostApplicationServicesCurrent
    {
        /// <summary>
        /// This stub uses a fixed product name, whereas AutoCAD gives the name of the running
        /// product.
        /// </summary>
        public string Product { get; set; } = "Host";
        public string RoamableRootFolder { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
    }

    public static class SymbolUtilityServices
    {
        public const string BlockModelSpaceName = "*Model_Space";
        public const string BlockPaperSpaceName = "*Paper_Space";
        public static bool IsBlockModelSpaceName(string name) => string.Equals(name, BlockModelSpaceName, StringComparison.OrdinalIgnoreCase);
        public static bool IsBlockPaperSpaceName(string name) => name != null && name.StartsWith(BlockPaperSpaceName, StringComparison.OrdinalIgnoreCase);
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
    }
}
