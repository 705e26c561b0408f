/*
 * Keeps a set of object enumerators keyed by each item's hash code, loaded from JSON but not
 * writable back to it. Add and Remove both key on GetHashCode, so adding an item whose hash equals
 * a stored one's replaces that entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// Summary description for DxDwgObjectEnumerators.
	/// </summary>
	[Serializable()]
	partial class DxDwgObjectEnumerators : IDxDwgObjectEnumerators, IEnumerable, IJsonSerializable
	{
        Dictionary<int, IDxDwgObjectEnumerator> m_items = new Dictionary<int, IDxDwgObjectEnumerator>(5);

		public DxDwgObjectEnumerators()
        {
		}

        public void FromJsonNode(JsonNode jsonNode)
        {
            Dictionary<int, IDxDwgObjectEnumerator> items = JsonHelper.DeserializeFromJson<Dictionary<int, IDxDwgObjectEnumerator>>(jsonNode["m_items"]);
            // When deserialization yields null, the existing dictionary and its contents are kept.
            if (items != null)
            {
                m_items = items;
            }
        }

        public JsonNode ToJsonNode()
        {
            throw new NotSupportedException();
        }

        public void Add(IDxDwgObjectEnumerator item)
		{
			// Null items are ignored.
			if (item != null)
				m_items[item.GetHashCode()] = item;
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return m_items.Values.GetEnumerator();
		}

		public void Remove(IDxDwgObjectEnumerator item)
		{
			// Removal finds the item only if its hash code still matches the one it was added
			// under.
			if (item != null)
				m_items.Remove(item.GetHashCode());
		}

		public int Count 
		{
			get { return m_items.Count; } 
		}

		public void Clear()
		{
			m_items.Clear();
		}

	}
}
