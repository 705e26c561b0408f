// Stand-in for the host CAD program's symbol tables, block definitions and dictionaries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        readonly List<ObjectId> m_records = new List<ObjectId>();

        public ObjectId this[string name] => Has(name) ? Find(name) : throw new Runtime.Exception(ErrorStatus.KeyNotFound);

        public bool Has(string name) => !Find(name).IsNull;

        ObjectId Find(string name) => m_records.Find(id => string.Equals(((SymbolTableRecord)id.Object).Name, name, StringComparison.OrdinalIgnoreCase));

        public ObjectId Add(SymbolTableRecord record)
        {
            ObjectId id = Database.Add(record, ObjectId);
            m_records.Add(id);
            return id;
        }

        /// <summary>Lists a record of an xref's drawing here, as the host shows an xref's blocks.</summary>
        internal void AddDependent(ObjectId id) => m_records.Add(id);

        public IEnumerator GetEnumerator() => m_records.GetEnumerator();
    }

    public class BlockTable : SymbolTable { }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
        public bool IsDependent => Name.IndexOf('|') >= 0;
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        readonly List<ObjectId> m_entities = new List<ObjectId>();

        public bool IsAnonymous => Name.StartsWith("*", StringComparison.Ordinal) && !IsLayout;
        public bool IsLayout { get; set; }
        /// <summary>For a paper-space layout block: the layout's name.</summary>
        internal string LayoutName { get; set; }
        public bool IsDynamicBlock { get; set; }
        public bool IsFromExternalReference => PathName.Length > 0;
        /// <summary>For an xref, the path of its drawing file as written in the host drawing.</summary>
        public string PathName { get; set; } = "";
        internal Database XrefDatabase { get; set; }
        public Bitmap PreviewIcon { get; set; }
        public bool HasPreviewIcon => PreviewIcon != null;
        /// <summary>For an anonymous instance of a dynamic block: the block it was made from.</summary>
        internal ObjectId DynamicBlockId { get; set; }

        public bool HasAttributeDefinitions
        {
            get
            {
                foreach (ObjectId id in m_entities)
                    if (id.Object is AttributeDefinition)
                        return true;
                return false;
            }
        }

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = Database.Add(entity, ObjectId);
            m_entities.Add(id);
            return id;
        }

        /// <summary>The block's entities; for a loaded xref, the model space of its drawing.</summary>
        public IEnumerator GetEnumerator() =>
            XrefDatabase != null ? ((BlockTableRecord)XrefDatabase.ModelSpaceId.Object).GetEnumerator() : m_entities.GetEnumerator();

        /// <summary>
        /// Both arguments are ignored here and only references that point straight at this block
        /// are found, unlike the host, where directOnly false also returns references nested inside
        /// other blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var ids = new ObjectIdCollection();
            if (Database == null)
                return ids;
            foreach (DBObject obj in Database.Objects)
                if (obj is BlockReference br && br.BlockTableRecord == ObjectId)
                    ids.Add(br.ObjectId);
            return ids;
        }

        public Database GetXrefDatabase(bool incrementCounter) => XrefDatabase;

        /// <summary>
        /// Only the block-representation tag of an anonymous dynamic-block instance is produced
        /// here, and any other application gives null, while the host returns whatever extended
        /// data the record carries for that application.
        /// </summary>
        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            if (applicationName == "AcDbBlockRepBTag" && !DynamicBlockId.IsNull)
                return new ResultBuffer(new TypedValue(1001, applicationName), new TypedValue(1005, DynamicBlockId.Handle.ToString()));
            return null;
        }
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        readonly List<KeyValuePair<string, ObjectId>> m_entries = new List<KeyValuePair<string, ObjectId>>();

        public int Count => m_entries.Count;

        public bool Contains(string key) => m_entries.Exists(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public ObjectId GetAt(string key)
        {
            foreach (var e in m_entries)
                if (string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase))
                    return e.Value;
            throw new Runtime.Exception(ErrorStatus.KeyNotFound);
        }

        public ObjectId SetAt(string key, DBObject value)
        {
            ObjectId id = value.Database == null ? Database.Add(value, ObjectId) : value.ObjectId;
            return SetAt(key, id);
        }

        internal ObjectId SetAt(string key, ObjectId id)
        {
            m_entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            m_entries.Add(new KeyValuePair<string, ObjectId>(key, id));
            return id;
        }

        public void Remove(string key)
        {
            if (m_entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)) == 0)
                throw new Runtime.Exception(ErrorStatus.KeyNotFound);
        }

        /// <summary>
        /// Yields System.Collections.DictionaryEntry items, unlike the host's dictionary, which
        /// enumerates DBDictionaryEntry values, so a loop typed as DBDictionaryEntry fails against
        /// this stub.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach (var e in m_entries)
                yield return new DictionaryEntry(e.Key, e.Value);
        }
    }

    /// <summary>A group code and its value.</summary>
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : DisposableWrapper, IEnumerable
    {
        readonly List<TypedValue> m_values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { m_values.AddRange(values); }
        public void Add(TypedValue value) => m_values.Add(value);
        public TypedValue[] AsArray() => m_values.ToArray();
        public IEnumerator GetEnumerator() => m_values.GetEnumerator();
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public class TableStyle : DBObject
    {
        public string Name { get; set; } = "";
        public bool IsHeaderSuppressed { get; set; }
    }

    public class GeoLocationData : DBObject { }
}
