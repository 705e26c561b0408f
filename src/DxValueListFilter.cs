/*
 * Filters items against a set of values compared by lower-cased text, acting as an allow list when
 * ValuesAreOk is true and as a block list when it is false. Each value is keyed by its lower-cased
 * text and stored with its original text, and enumeration yields those original texts. The set and
 * the mode can be loaded from JSON, but writing JSON is not supported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json.Nodes;
namespace Autodesk.AutoCAD.DataExtraction
{
    using JsonSerializable = Autodesk.AutoCAD.JsonSerializable;
    [Serializable]
    internal class DxValueListFilter : IDxValueListFilter, IDxFilter, JsonSerializable.IJsonSerializable, IEnumerable
    {
        public DxValueListFilter()
        {
            m_dict = new Dictionary<string, string>();
        }
        public void FromJsonNode(JsonNode jsonNode)
        {
            m_dict = JsonSerializable.JsonHelper.DeserializeFromJson<Dictionary<string, string>>(jsonNode["dictionary"]);
            // A missing dictionary becomes an empty set, so later lookups never meet a null
            // dictionary.
            if (m_dict == null)
            {
                m_dict = new Dictionary<string, string>();
            }
            m_valuesAreOk = JsonSerializable.JsonHelper.DeserializeFromJson<bool>(jsonNode["valuesOk"]);
        }

        public JsonNode ToJsonNode()
        {
            throw new NotSupportedException();
        }
        public DxValueListFilter(int capacity)
        {
            m_dict = new Dictionary<string, string>(capacity);
        }
        public DxValueListFilter(ArrayList values)
        {
            m_dict = new Dictionary<string, string>(values.Count);
            foreach (object val in values)
            {
                this.Add(val);
            }
        }
        public virtual bool ValuesAreOk
        {
            get
            {
                return m_valuesAreOk;
            }
            set
            {
                m_valuesAreOk = value;
            }
        }
        /// <summary>
        /// ToLower uses the current culture; a null value throws here, so Add, Remove and Contains
        /// need non-null input.
        /// </summary>
        protected virtual string ValueToKey(Object val)
        {
            return val.ToString().ToLower();
        }
        public virtual IEnumerator GetEnumerator()
        {
            return m_dict.Values.GetEnumerator();
        }
        public virtual bool Contains(Object val)
        {
            return (m_dict.ContainsKey(ValueToKey(val)));
        }
        public virtual void Add(Object val)
        {
            // Adding "Door" and then "DOOR" leaves a single entry whose stored text is "DOOR".
            m_dict[ValueToKey(val)] = val.ToString();
        }
        public virtual void Remove(Object val)
        {
            m_dict.Remove(ValueToKey(val));
        }
        public virtual void Clear()
        {
            m_dict.Clear();
        }
        public virtual int Count
        {
            get { return m_dict.Count; }
        }
        /// <summary>
        /// With the set {"a"} and ValuesAreOk true, "A" passes and "b" fails; with ValuesAreOk
        /// false the results swap. Null fails in either mode.
        /// </summary>
        public virtual bool IsOk(Object item)
        {
            if (item == null) { return false; }
            string key = ValueToKey(item);
            bool hasKey = m_dict.ContainsKey(key);
            if (m_valuesAreOk)
            {
                return hasKey;
            }
            else
            {
                return !hasKey;
            }
        }
        protected Dictionary<string, string> m_dict;
        protected bool m_valuesAreOk = true;
    }
}
