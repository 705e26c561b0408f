using System;
using System.Collections;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// Summary description for DxDrawingList.
	/// </summary>
	[Serializable()]
	partial class DxDrawingList : IDxDrawingList, IDxSet, IJsonSerializable, IEnumerable, ICollection
	{
		bool m_currentDwgOnly = false;
		private Hashtable m_items = new Hashtable();

		public DxDrawingList()
		{
		}

		public void FromJsonNode(JsonNode jsonNode)
		{
			m_currentDwgOnly = JsonHelper.DeserializeFromJson<bool>(jsonNode["m_currentDwgOnly"]);
			if (m_currentDwgOnly)
			{
				m_items = new Hashtable();
				return;
			}

			System.Collections.Generic.Dictionary<string, string> itemsDictionary = JsonHelper.DeserializeFromJson<System.Collections.Generic.Dictionary<string, string>>(jsonNode["m_items"]);
			// A missing m_items node in list mode passes a null dictionary into the Hashtable
			// constructor.
			m_items = new Hashtable(itemsDictionary);
		}

		public JsonNode ToJsonNode()
		{
			throw new NotSupportedException();
		}

		protected Autodesk.AutoCAD.DatabaseServices.Database curdb { get { return Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase; } }

		public DxDrawingList (DxDrawingList items)
		{
			
			if (items == null) return;

			this.m_currentDwgOnly = items.m_currentDwgOnly;
			// This is a shallow clone: the two lists have independent keys but share the Database
			// objects.
			this.m_items = items.m_items.Clone() as Hashtable;
		}



		// ICollection Overrides

		public void CopyTo(Array array, int index)
		{
			// In current-drawing mode one element, the working database, is written, even though
			// the array may expect file entries; with no working database nothing is written.
			if (m_currentDwgOnly)
			{
				if (curdb != null) array.SetValue(curdb, index); 
			}
			else
			{
				m_items.Values.CopyTo(array, index);
			}
		}

		public bool IsSynchronized
		{
			get
			{
				return false; 
			}
		}

		public object SyncRoot
		{
			get
			{
				return null;
			}
		}

		// Enhanced Methods
		public bool CurrentDwgOnly
		{
			get
			{
				return m_currentDwgOnly;
			}
			set
			{
				m_currentDwgOnly = value;
			}
		}

		public int Count
		{
			get
			{
				// In current-drawing mode, 1 when a working database exists and 0 without one, as
				// the enumerator yields.
				if (m_currentDwgOnly)
					return curdb != null ? 1 : 0;

				return m_items.Count;
			}
		}

		public void Clear()
		{
			// Clears the stored files but leaves CurrentDwgOnly as it was.
			m_items.Clear();
		}

		public IEnumerator GetEnumerator()
		{
			if (m_currentDwgOnly)
			{
				ArrayList al = new ArrayList();
				if (curdb != null) al.Add(curdb);

				return al.GetEnumerator();
			}
			
			return m_items.Values.GetEnumerator();
		}

		public bool Add(object item)
		{
			if (item is string)
				return Add(item as string);

			if (item is Autodesk.AutoCAD.DatabaseServices.Database)
				return Add(item as Autodesk.AutoCAD.DatabaseServices.Database);
		
			return false;
		}
		// helper used below to construct key strings from filename
		protected string GetKeyFromFileName(string filename)
		{
			// Keys are lowercased, so file names differing only in case collapse into one entry
			// and the last one added wins.
			if (filename == null || filename.Length == 0) return null;
			// it's a W2K weenie server but let's be nice anyway
			return filename.ToLower();
		}

		public bool Add(string filename)
		{
			if (m_currentDwgOnly)
				return false;

			string keyName = GetKeyFromFileName(filename);
			if (keyName == null)
				return false;

			// store filename
			m_items[keyName]  = filename;
			return true;
		}

		// used to add already loaded databases
		public bool Add(Autodesk.AutoCAD.DatabaseServices.Database db)
		{
			if (db == null) return false;

			// Adds are refused in current-drawing mode, so the stored list cannot grow while it is
			// ignored.
			if (m_currentDwgOnly) return false;

			string keyName = GetKeyFromFileName(db.Filename);
			if (keyName == null) return false;

			// store database object
			m_items[keyName] = db;
			return true;
		}

		// IDxSet overloads
		public bool Remove(object item)
		{
			if (item is string)
				return Remove(item as string);

			if (item is Autodesk.AutoCAD.DatabaseServices.Database)
				return Remove(item as Autodesk.AutoCAD.DatabaseServices.Database);
			
			return false;
		}

		public bool Remove(string filename)
		{
			if (m_currentDwgOnly) return false;

			string keyName = GetKeyFromFileName(filename);
			if (keyName == null) return false;

			// optimize a little
			if (!m_items.Contains(keyName))
				return false;

			m_items.Remove(keyName);
			return true;
		}

		public bool Remove(Autodesk.AutoCAD.DatabaseServices.Database db)
		{
			if (m_currentDwgOnly) return false;

			if (db == null) return false;
			// Removal goes by file name key, so it also removes a plain file-name entry for the
			// same path.
			return Remove(db.Filename);
		}
	
	}
}
