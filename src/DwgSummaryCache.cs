/*
 * Supplies drawing-file and summary-information values as read-only properties of DBObject, so
 * every object in one drawing reports the same values. Each descriptor checks the object in
 * GetValue and then asks DwgSummaryCache.GetInfo for the object's Database. The first request for
 * a Database reads the file system and SummaryInfo once into a DwgSummaryCacheItem, and later
 * requests reuse that item. GetInfo also creates one self-registering DwgCustomPropertyDescriptor
 * per custom property key seen in any cached drawing. Clear unregisters those descriptors and
 * empties both static dictionaries.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ComponentModel;

namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// Snapshot of one drawing's file and summary data, taken entirely in the constructor; nothing
	/// is re-read, so later changes to the file or SummaryInfo are not seen until
	/// DwgSummaryCache.Clear drops the item.
	/// </summary>
	internal class DwgSummaryCacheItem
	{
		string m_strFilename, m_strDirectory;
		DateTime m_dtAccess, m_dtCreate, m_dtWrite;
		long m_nSize;
		string m_strTitle, m_strSubject, m_strAuthor, m_strKeywords;
		string m_strComments, m_strHyperlinkBase, m_strLastSavedBy;
		string m_strRevisionNumber;
		double m_nTotalMinutes;
		/// <summary>
		/// Stays null when the drawing has no custom properties; GetCustomProperty allows for that,
		/// but anyone reading CustomProperties must check for null.
		/// </summary>
		Dictionary<string, string> m_customProps;

		public DwgSummaryCacheItem(Database db)
		{
			// Get files system information and store it

			System.IO.FileInfo info = new System.IO.FileInfo(DxUtil.GetDatabaseFilename(db));
			// When no file is found, name and directory stay null, the three times stay
			// DateTime.MinValue and the size stays 0, while the summary fields below are still
			// read.
			if (info != null && info.Exists)
			{
				m_strFilename = info.Name;
				m_strDirectory = info.DirectoryName;

				m_dtAccess = info.LastAccessTime;
				m_dtCreate = info.CreationTime;
				m_dtWrite = info.LastWriteTime;
				m_nSize = info.Length;
			}

			// Get drawing properties/properties and store them as well

			m_strTitle = db.SummaryInfo.Title;
			m_strSubject = db.SummaryInfo.Subject;
			m_strAuthor = db.SummaryInfo.Author;
			m_strKeywords = db.SummaryInfo.Keywords;

			m_strComments = db.SummaryInfo.Comments;
			m_strHyperlinkBase = db.SummaryInfo.HyperlinkBase;
			m_strLastSavedBy = db.SummaryInfo.LastSavedBy;

			m_strRevisionNumber = db.SummaryInfo.RevisionNumber;
			// TotalMinutes is fractional, e.g. an editing time of 1 h 30 min 30 s gives 90.5.
			m_nTotalMinutes = db.Tdindwg.TotalMinutes;

			// Keys and values are both stored as strings; a repeated key overwrites the earlier
			// value rather than throwing, because the indexer is used instead of Add.
			System.Collections.IDictionaryEnumerator pEnum = db.SummaryInfo.CustomProperties;
			while (pEnum.MoveNext() == true)
			{
				if (m_customProps == null)
					m_customProps = new Dictionary<string, string>();

				m_customProps[pEnum.Key.ToString()] = pEnum.Value.ToString();
			}
		}

		// Accessors

		public string GetCustomProperty(string key)
		{
			// A key absent from this drawing reads as string.Empty rather than null, so a column
			// created for another drawing's custom property shows blank here; keys are compared
			// case-sensitively.
			if (m_customProps != null && m_customProps.ContainsKey(key) == true)
				return m_customProps[key];
			return string.Empty;
		}

		public string Filename
		{
			get { return m_strFilename; }
		}

		public string Directory
		{
			get { return m_strDirectory; }
		}

		public DateTime AccessTime
		{
			get { return m_dtAccess; }
		}

		public DateTime CreationTime
		{
			get { return m_dtCreate; }
		}

		public DateTime WriteTime
		{
			get { return m_dtWrite; }
		}

		public long Filesize
		{
			get { return m_nSize; }
		}

		public string DwgTitle
		{
			get { return m_strTitle; }
		}

		public string DwgSubject
		{
			get { return m_strSubject; }
		}

		public string DwgAuthor
		{
			get { return m_strAuthor; }
		}

		public string DwgKeywords
		{
			get { return m_strKeywords; }
		}

		public string DwgComments
		{
			get { return m_strComments; }
		}

		public string DwgHyperlinkBase
		{
			get { return m_strHyperlinkBase; }
		}

		public string DwgLastSavedBy
		{
			get { return m_strLastSavedBy; }
		}

		public string DwgRevisionNumber
		{
			get { return m_strRevisionNumber; }
		}

		public double DwgTotalEditingTime
		{
			get { return m_nTotalMinutes; }
		}

		public Dictionary<string, string> CustomProperties
		{
			get { return m_customProps; }
		}
	}

	// This class acts as a simple cache so we can describe a row/header and not have to constantly go get the summary info over and over again
	internal class DwgSummaryCache
	{
		// Clear the summary cache (we will be in a new drawing)
		public static void Clear()
		{
			// Remove custom property desc
			ITypeDescriptor pTD = TypeManager.Instance[typeof(DBObject)];
			// Each descriptor registered itself in its constructor, so it is removed from the
			// DBObject type descriptor here; the dictionary is emptied only afterwards because
			// this loop reads it.
			foreach (DwgCustomPropertyDescriptor pDesc in m_customProperties.Values)
				pTD.RemoveProperty(pDesc);

			// Both dictionaries are cleared together, so a later GetInfo for a Database cached
			// earlier rebuilds its item and recreates descriptors for its keys.
			m_customProperties.Clear();
			m_cache.Clear();
		}

		// Gets the desired property
		public static DwgSummaryCacheItem GetInfo(Database db)
		{
			DwgSummaryCacheItem pItem = null;

			// Is the item already cached
			if (m_cache.TryGetValue(db, out pItem) == false)
			{
				// Make a new one and cache it
				pItem = new DwgSummaryCacheItem(db);
				// Add cannot meet a duplicate key because TryGetValue just returned false; caching
				// before creating descriptors means a repeat call for this Database returns at
				// once.
				m_cache.Add(db, pItem);

				// Create and maintain a global list of all our custom properties;
				// so that all header columns contain all properties even if they
				// aren't present in one of the drawings
				if (pItem.CustomProperties != null)
				{
					// Check each descriptor and make sure we have them stored
					foreach (string key in pItem.CustomProperties.Keys)
					{
						// Make/cache properties (no need for more than one
						if (m_customProperties.ContainsKey(key) == false)
							m_customProperties.Add(key, new DwgCustomPropertyDescriptor(key));
					}
				}
			}

			// Just return the item, pItem will have avalid
			// address if we found the item in the cache
			return pItem;
		}

		/// <summary>
		/// Entries leave only through Clear, so every Database passed to GetInfo stays referenced
		/// until then.
		/// </summary>
		protected static Dictionary<Database, DwgSummaryCacheItem> m_cache = new Dictionary<Database, DwgSummaryCacheItem>();
		/// <summary>
		/// One descriptor per distinct raw key across all cached drawings, e.g. drawings with keys
		/// {A, B} and {B, C} produce three descriptors.
		/// </summary>
		protected static Dictionary<string, DwgCustomPropertyDescriptor> m_customProperties = new Dictionary<string, DwgCustomPropertyDescriptor>();
	}

	#region Descriptors that gets the values and components

	// Base class for all our descriptors
	abstract class DwgSummaryPropertyDescriptorBase<T, TPropType> :
			PropertyDescriptorBase<DBObject, TPropType> where T : System.ComponentModel.PropertyDescriptor, new()
	{
		protected DwgSummaryPropertyDescriptorBase(string globalName, Attribute[] att) : base(globalName, att) { }

		/// <summary>
		/// Non-DBObject components and objects without a Database give null; the derived
		/// GetValueInternal methods cast and dereference with no checks of their own and rely on
		/// this guard.
		/// </summary>
		public override object GetValue(object component)
		{
			DBObject pDBObj = component as DBObject;

			// Skip if we don't have a valid object
			if (pDBObj == null || pDBObj.Database == null)
				return null;

			// Invoke the derived class and cache their value
			m_lastValue = GetValueInternal(component);
			return m_lastValue;
		}

		/// <summary>
		/// Values are read-only; any write throws.
		/// </summary>
		public override void SetValue(object component, object value)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		// Pure virtual
		protected abstract object GetValueInternal(object component);

		public override string DisplayName
		{
			// The global name, e.g. "AcDxDwgSummaryDwgTitle", is the localized resource key.
			get { return LocalResources.GetString(Name); }
		}

		public override string Category
		{
			// Same resource as DwgCustomPropertyDescriptor uses, so summary and custom properties
			// share one category.
			get { return LocalResources.GetString("Drawing.Category"); }
		}

		object m_lastValue;

		// Registers the descriptor once
		static bool m_initialized = false;
		/// <summary>
		/// Static fields of a generic class exist once per closed type, so each T has its own
		/// m_initialized and registers a single instance however often Init runs; new hides the
		/// same-named base member.
		/// </summary>
		public static new void Init()
		{
			// Skip if already initialized
			if (m_initialized == true)
				return;

			// Register our components
			ITypeDescriptor pTD = TypeManager.Instance[typeof(DBObject)];
			// The new() constraint on T lets this build the derived descriptor; the flag is set
			// only after AddProperty returns, so a throw leaves it false and a later Init tries
			// again.
			pTD.AddProperty(new T());

			m_initialized = true;
		}
	}

	// Add codes for all descriptors
	class DwgNamePropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgNamePropertyDescriptor, string>
	{
		public DwgNamePropertyDescriptor() : base("AcDxDwgSummaryDwgName", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			// The cast cannot give null here because GetValue already checked the component.
			return DwgSummaryCache.GetInfo((component as DBObject).Database).Filename;
		}
	}

	class DwgLocationPropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgLocationPropertyDescriptor, string>
	{
		public DwgLocationPropertyDescriptor() : base("AcDxDwgSummaryDwgLocation", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			return DwgSummaryCache.GetInfo((component as DBObject).Database).Directory;
		}
	}

	/// <summary>
	/// The long file length is returned as the declared int.
	/// </summary>
	class DwgSizePropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgSizePropertyDescriptor, int>
	{
		public DwgSizePropertyDescriptor() : base("AcDxDwgSummaryDwgSize", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			// Convert.ToInt32 throws OverflowException for lengths above 2,147,483,647 bytes; a
			// file that was not found gives 0.
			return Convert.ToInt32(DwgSummaryCache.GetInfo((component as DBObject).Database).Filesize);
		}
	}

	class DwgCreatedPropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgCreatedPropertyDescriptor, DateTime>
	{
		public DwgCreatedPropertyDescriptor() : base("AcDxDwgSummaryDwgCreated", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			// DateTime.MinValue when the file was not found, as for the modified and accessed
			// times below.
			return DwgSummaryCache.GetInfo((component as DBObject).Database).CreationTime;
		}
	}

	class DwgModifiedPropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgModifiedPropertyDescriptor, DateTime>
	{
		public DwgModifiedPropertyDescriptor() : base("AcDxDwgSummaryDwgModified", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			return DwgSummaryCache.GetInfo((component as DBObject).Database).WriteTime;
		}
	}

	class DwgAccessedPropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgAccessedPropertyDescriptor, DateTime>
	{
		public DwgAccessedPropertyDescriptor() : base("AcDxDwgSummaryDwgAccessed", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			return DwgSummaryCache.GetInfo((component as DBObject).Database).AccessTime;
		}
	}

	class DwgTitlePropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgTitlePropertyDescriptor, string>
	{
		public DwgTitlePropertyDescriptor() : base("AcDxDwgSummaryDwgTitle", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			return DwgSummaryCache.GetInfo((component as DBObject).Database).DwgTitle;
		}
	}

	class DwgSubjectPropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgSubjectPropertyDescriptor, string>
	{
		public DwgSubjectPropertyDescriptor() : base("AcDxDwgSummaryDwgSubject", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			return DwgSummaryCache.GetInfo((component as DBObject).Database).DwgSubject;
		}
	}

	class DwgAuthorPropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgAuthorPropertyDescriptor, string>
	{
		public DwgAuthorPropertyDescriptor() : base("AcDxDwgSummaryDwgAuthor", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			return DwgSummaryCache.GetInfo((component as DBObject).Database).DwgAuthor;
		}
	}

	class DwgKeywordsPropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgKeywordsPropertyDescriptor, string>
	{
		public DwgKeywordsPropertyDescriptor() : base("AcDxDwgSummaryDwgKeywords", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			return DwgSummaryCache.GetInfo((component as DBObject).Database).DwgKeywords;
		}
	}

	class DwgCommentsPropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgCommentsPropertyDescriptor, string>
	{
		public DwgCommentsPropertyDescriptor() : base("AcDxDwgSummaryDwgComments", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			return DwgSummaryCache.GetInfo((component as DBObject).Database).DwgComments;
		}
	}

	class DwgHyperlinkBasePropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgHyperlinkBasePropertyDescriptor, string>
	{
		public DwgHyperlinkBasePropertyDescriptor() : base("AcDxDwgSummaryDwgHyperLinkBase", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			return DwgSummaryCache.GetInfo((component as DBObject).Database).DwgHyperlinkBase;
		}
	}

	class DwgLastSavedByPropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgLastSavedByPropertyDescriptor, string>
	{
		public DwgLastSavedByPropertyDescriptor() : base("AcDxDwgSummaryDwgLastSavedBy", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			return DwgSummaryCache.GetInfo((component as DBObject).Database).DwgLastSavedBy;
		}
	}

	class DwgRevisionNumberPropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgRevisionNumberPropertyDescriptor, string>
	{
		public DwgRevisionNumberPropertyDescriptor() : base("AcDxDwgSummaryDwgRevisionNumber", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			return DwgSummaryCache.GetInfo((component as DBObject).Database).DwgRevisionNumber;
		}
	}

	/// <summary>
	/// The double count of minutes is returned as the declared int.
	/// </summary>
	class DwgTotalEditingTimePropertyDescriptor : DwgSummaryPropertyDescriptorBase<DwgTotalEditingTimePropertyDescriptor, int>
	{
		public DwgTotalEditingTimePropertyDescriptor() : base("AcDxDwgSummaryDwgTotalEditingTime", new Attribute[0]) { }

		protected override object GetValueInternal(object component)
		{
			// Convert.ToInt32 on a double rounds to the nearest integer with halves going to the
			// even value, so 90.5 minutes gives 90 and 91.5 gives 92.
			return Convert.ToInt32(DwgSummaryCache.GetInfo((component as DBObject).Database).DwgTotalEditingTime);
		}
	}

	/// <summary>
	/// Unlike the summary descriptors, one instance exists per custom key and each construction
	/// calls AddProperty, so DwgSummaryCache creates at most one per key.
	/// </summary>
	class DwgCustomPropertyDescriptor : PropertyDescriptorBase<DBObject, string>
	{
		public DwgCustomPropertyDescriptor(string propName) : this(propName, new Attribute[0]) { }

		/// <summary>
		/// The prefix turns a key such as "Client" into the name "CustomProperty.Client", keeping
		/// it apart from the fixed descriptor names; m_propName keeps the raw key for lookup and
		/// display.
		/// </summary>
		public DwgCustomPropertyDescriptor(string propName, Attribute[] att) : base(kKey + propName, att)
		{
			m_propName = propName;

			// Register our components
			ITypeDescriptor pTD = TypeManager.Instance[typeof(DBObject)];
			// DwgSummaryCache.Clear performs the matching RemoveProperty.
			pTD.AddProperty(this);
		}

		public override object GetValue(object component)
		{
			DBObject pDBObj = component as DBObject;

			// Skip if we don't have a valid object
			if (pDBObj == null || pDBObj.Database == null)
				return null;

			// Goes through the shared cache, so a drawing lacking this key yields string.Empty.
			return DwgSummaryCache.GetInfo(pDBObj.Database).GetCustomProperty(m_propName);
		}

		public override void SetValue(object component, object value)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override string DisplayName
		{
			// Shown unlocalized, exactly as the key appears in the drawing.
			get { return m_propName; }
		}

		public override string Category
		{
			get { return LocalResources.GetString("Drawing.Category"); }
		}

		string m_propName;
		const string kKey = "CustomProperty.";
	}

	#endregion Descriptors that gets the values and components
}
