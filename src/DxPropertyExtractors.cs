/*
 * Keeps property extractors keyed by their Name and gathers properties from one database object
 * through all of them. GetDxProperties runs InitExtract on each extractor, asks it for the wanted
 * names, and calls DoneExtract afterwards. JSON loading reads an "items" node, while writing JSON
 * is not supported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
	[Serializable]
	class DxPropertyExtractors : IDxPropertyExtractors, IEnumerable, IJsonSerializable
	{
		private Dictionary<string, IDxPropertyExtractor> m_items;

		public DxPropertyExtractors()
		{
			m_items = new Dictionary<string, IDxPropertyExtractor>();
		}

		public DxPropertyExtractors(int capacity)
		{
			m_items = new Dictionary<string, IDxPropertyExtractor>(capacity);
		}

		public void FromJsonNode(JsonNode jsonNode)
		{
			m_items = JsonHelper.DeserializeFromJson<Dictionary<string, IDxPropertyExtractor>>(jsonNode["items"]);
			if (m_items == null)
				m_items = new Dictionary<string, IDxPropertyExtractor>();
		}

		public JsonNode ToJsonNode()
		{
			throw new NotSupportedException();
		}

		#region IDxPropertyExtractors Members

		public IDxProperty[] GetDxProperties(DBObject dbobj)
		{
			return GetDxProperties(dbobj, null);
		}

		private bool FindStringInArray(string item, string[] items)
		{
			if (item == null || items == null)
				return false;
			for (int i = 0; i < items.Length; i++)
			{
				if (item == items[i])
					return true;
			}
			return false;
		}

		/// <summary>
		/// A null propnames means every name each extractor reports; otherwise only requested names
		/// that the extractor reports are used. Results follow dictionary order.
		/// </summary>
		public IDxProperty[] GetDxProperties(DBObject dbobj, string[] propnames)
		{
			bool all = (propnames == null);

			ArrayList elist = new ArrayList();
			foreach (IDxPropertyExtractor extractor in m_items.Values)
			{
				if (extractor.InitExtract(dbobj))
				{
					string[] specificNames = extractor.GetDxPropertyNames();
					if (all)
						propnames = specificNames;
					if (propnames == null || propnames.Length == 0)
					{
						// DoneExtract still runs before skipping, so the extractor's per-object
						// state is released.
						extractor.DoneExtract();
						continue;//no properties specified
					}
					//we can safely assume whatever propNames is currently referring
					//to is not empty and it is not null
					//0 length array and null array will have already been handled

					foreach (string propname in propnames)
					{
						// Names are compared with ordinal, case-sensitive string equality.
						if (!all && !FindStringInArray(propname, specificNames))
							continue;
						IDxProperty prop = extractor.GetDxProperty(propname);
						if (prop != null)
							elist.Add(prop);
					}
					extractor.DoneExtract();
				}
			}
			IDxProperty[] outarray = new IDxProperty[elist.Count];
			elist.CopyTo(outarray, 0);
			return outarray;
		}

		private string ExtractorToKey(IDxPropertyExtractor extractor)
		{
			if (extractor == null || extractor.Name == null || extractor.Name.Length <= 0)
				return "";
			return extractor.Name;
		}

		/// <summary>
		/// Extractors with a null or empty Name are ignored, and adding a second extractor with the
		/// same name replaces the first.
		/// </summary>
		public void Add(IDxPropertyExtractor extractor)
		{
			string key = ExtractorToKey(extractor);
			if (key.Length <= 0)
				return;
			m_items[key] = extractor;
		}

		public void Remove(IDxPropertyExtractor extractor)
		{
			string key = ExtractorToKey(extractor);
			if (key.Length <= 0)
				return;
			m_items.Remove(key);
		}

		public void Remove(string Name)
		{
			m_items.Remove(Name);
		}

		public bool Contains(IDxPropertyExtractor extractor)
		{
			string key = ExtractorToKey(extractor);
			return (key.Length <= 0) ? false : m_items.ContainsKey(key);
		}

		public bool Contains(string Name)
		{
			return (Name == null || Name.Length <= 0) ? false : m_items.ContainsKey(Name);
		}

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// Reading a missing name throws KeyNotFoundException. The setter does not check that the
		/// key matches the extractor's Name.
		/// </summary>
		public IDxPropertyExtractor this[string name]
		{
			get { return m_items[name]; }
			set { m_items[name] = value; }
		}
		/// <summary>
		/// Enumerates the extractors themselves, not their names.
		/// </summary>
		public System.Collections.IEnumerator GetEnumerator()
		{
			return m_items.Values.GetEnumerator();
		}


		#endregion

		#region ICollection Members

		public int Count
		{
			get
			{
				return m_items.Count;
			}
		}

		public void Clear()
		{
			m_items.Clear();
		}

		#endregion
	}//class
}
