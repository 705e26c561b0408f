/*
 * Keeps data extraction columns both keyed by column name and in order: each column sits in a name
 * dictionary and in a list, and both must hold the same objects. Adding or inserting through
 * either indexer goes through Add or Insert, which first drop any earlier column with the same
 * name, so names stay unique. Columns with a null or empty name are ignored. The columns can be
 * loaded from JSON, but writing JSON is not supported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json.Nodes;
namespace Autodesk.AutoCAD.DataExtraction
{
    using JsonSerializable = Autodesk.AutoCAD.JsonSerializable;
    [Serializable]
    internal class DxColumns : IDxColumns, JsonSerializable.IJsonSerializable, IEnumerable
    {
        public DxColumns()
        {
            m_dict = new Dictionary<string, IDxColumn>();
            m_values = new List<IDxColumn>();
        }
        public void FromJsonNode(JsonNode jsonNode)
        {
            m_dict = JsonSerializable.JsonHelper.DeserializeFromJson<Dictionary<string, IDxColumn>>(jsonNode["dictionary"]);
            m_values = JsonSerializable.JsonHelper.DeserializeFromJson<List<IDxColumn>>(jsonNode["values"]);
            // The list holds the dictionary's own objects, so a removal finds the column in both.
            m_values = m_values.ConvertAll(column => m_dict[ColumnToKey(column)]);
        }

        public JsonNode ToJsonNode()
        {
            throw new NotSupportedException();
        }
        public DxColumns(int capacity)
        {
            m_dict = new Dictionary<string, IDxColumn>(capacity);
            m_values = new List<IDxColumn>(capacity);
        }
        /// <summary>
        /// Maps a column to its dictionary key; a null column, or one with a null or empty name,
        /// becomes the empty string, which every caller treats as a reason to do nothing.
        /// </summary>
        private string ColumnToKey(IDxColumn column)
        {
            if ((column == null) ||
                ((column.ColumnName == null) ||
                 (column.ColumnName.Length == 0)))
            {
                return "";
            }
            return column.ColumnName;
        }
        public virtual void Insert(int index, IDxColumn column)
        {
            string key = ColumnToKey(column);

            if (key.Length == 0) { return; }
            // For list [A, B, C], Insert(3, B) first removes B, leaving [A, C], then inserts at
            // Min(3, 2) = 2, giving [A, C, B]; a negative index still throws from List.Insert.
            if (m_dict.ContainsKey(key))
            {
                Remove(key);
            }
            m_dict[key] = column;
            // The removal may have shortened the list, so an index at its old end is kept in range.
            m_values.Insert(Math.Min(index, m_values.Count), column);
        }
        public void Add(IDxColumn column)
        {
            string key = ColumnToKey(column);

            if (key.Length == 0) { return; }
            // A duplicate name replaces the old column and moves the new one to the end of the
            // order.
            if (m_dict.ContainsKey(key))
            {
                Remove(key);
            }
            m_dict[key] = column;
            m_values.Add(column);
        }
        public void Remove(IDxColumn column)
        {
            string key = ColumnToKey(column);

            if (key.Length == 0) { return; }
            Remove(key);
        }
        public void Remove(string columnName)
        {
            // A name not in the dictionary makes this indexer throw KeyNotFoundException, so
            // Remove(IDxColumn) with an unknown but non-empty name also throws.
            IDxColumn col = m_dict[columnName];
            m_values.Remove(col);
            m_dict.Remove(columnName);
        }
        /// <summary>
        /// Membership is decided by name alone, so a different column object with the same
        /// ColumnName counts as contained.
        /// </summary>
        public bool Contains(IDxColumn column)
        {
            string key = ColumnToKey(column);
            return ((key.Length > 0) && m_dict.ContainsKey(key));
        }
        public bool Contains(string name)
        {
            return ((name != null) && (name.Length > 0) && m_dict.ContainsKey(name));
        }
        public IDxColumn this[string name]
        {
            get { return m_dict[name]; }
            // The name given to the indexer is ignored: the column is stored under its own
            // ColumnName.
            set { Add(value); }
        }
        public IDxColumn this[int index]
        {
            get { return m_values[index]; }
            // Setting by position inserts and shifts later columns rather than overwriting the
            // column already there.
            set { Insert(index, value); }
        }
        public IEnumerator GetEnumerator()
        {
            return m_values.GetEnumerator();
        }
        public int Count
        {
            // Counts dictionary entries, which equal the list length as long as both are changed
            // together.
            get { return m_dict.Count; }
        }
        public void Clear()
        {
            m_dict.Clear();
            m_values.Clear();
        }
        protected Dictionary<string, IDxColumn> m_dict;
        protected List<IDxColumn> m_values;
    }
}
