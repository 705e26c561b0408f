/*
 * Recognises tables filled by data extraction, meaning tables with a data link whose adapter id
 * names the extraction adapter. It also finds the extraction file that such a link points to. The
 * ObjectId overload wraps the Table check and turns erased objects, non-table ids and every
 * exception into false.
 */
using System;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DataExtraction
{
	public class DxTableWrapper2
	{
		protected ObjectId m_idTable;

		internal DxTableWrapper2(ObjectId idTable)
		{
			m_idTable = idTable;
		}

		public static bool IsDxTable(Table table)
		{
			Database db = table.Database;

			if (db == null)
				throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.CannotBeErasedByCaller);

			ObjectIdCollection idsDataLinks = table.GetDataLink();
			if (!DebugUtil.Verify(idsDataLinks != null))
				return false;

			using (ReadOnlyTransaction tr = new ReadOnlyTransaction(db))
			{
				foreach (ObjectId idLink in idsDataLinks)
				{
					// The first matching link returns true; IsValid is not checked here, unlike in
					// GetExtractionFilename.
					DBObject pObj = tr.GetObject(idLink);
					if (pObj is DataLink && (pObj as DataLink).DataAdapterId == "Autodesk.AutoCAD.DataExtraction.DxDataLinkAdapter")
						return true;
				}
			}

			return false;
		}

		public static bool IsDxTable(ObjectId id)
		{
			try
			{
				if (id.IsErased || id.IsEffectivelyErased)
					return false;

				Database db = id.Database;
				if (db == null)
					throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.CannotBeErasedByCaller);

				// For an id that is not a Table, the as cast gives null, IsDxTable then throws on
				// table.Database, and the catch below returns false.
				using (ReadOnlyTransaction tr = new ReadOnlyTransaction(db))
				using (Table table = tr.GetObject(id) as Table)
					return IsDxTable(table);
			}
			catch (System.Exception)
			{
				return false;
			}
		}

		internal string GetExtractionFilename()
		{
			try
			{
				if (!IsDxTable(m_idTable))
					return string.Empty;
			}
			catch (Autodesk.AutoCAD.Runtime.Exception)
			{
				return string.Empty;
			}
			
			Database db = m_idTable.Database;

			if (db == null)
				throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.CannotBeErasedByCaller);

			using (ReadOnlyTransaction tr = new ReadOnlyTransaction(db))
			using (Table pTable = tr.GetObject(m_idTable) as Table)
			{
				foreach (ObjectId id in pTable.GetDataLink())
				{
					// Check whether the data link is ours
					DataLink link = tr.GetObject(id) as DataLink;
					// Example: drawing C:\dwg\plan.dwg with connection string data\parts.dxe gives
					// C:\dwg\data\parts.dxe; with no valid matching link the method falls through
					// to string.Empty even though the table passed IsDxTable.
					if (link != null && link.IsValid && link.DataAdapterId == "Autodesk.AutoCAD.DataExtraction.DxDataLinkAdapter")
						// Connection strings are file names; a rooted one is returned as it is, a
						// relative one is resolved against the drawing's folder when it has one
						return System.IO.Path.IsPathRooted(link.ConnectionString) || string.IsNullOrEmpty(db.Filename) ? link.ConnectionString
							: System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(db.Filename), link.ConnectionString));
				}
			}

			return string.Empty;
		}
	}
}
