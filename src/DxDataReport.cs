/*
 * Builds a report over a drawing data set's extracted table. Update formats the extracted values,
 * wraps the rows into report items (one item per row, or one per group of rows whose RowHasher
 * hash codes match) and then sets each item's selection from the column value filters. The items
 * feed BuildChangeTrackingTable, which gives per-row details with key and handle data, and
 * BuildSummaryTable, which gives one row per selected item holding each column's common value or a
 * localized "Varies" text; BuildOutputDataSet puts these together. Update must run before any
 * member that reads m_items. Static helpers parse a sort expression and sort a table, numerically
 * when every string value parses as a number.
 */
using System;
using System.Collections;
using System.Data;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
	class DxDataReport
	{
		protected DrawingDataSet m_dds;
		/// <summary>
		/// When null, Update makes one item per row; otherwise rows with equal hash codes share one
		/// item.
		/// </summary>
		protected IHashCodeProvider m_rowHasher;
		/// <summary>
		/// Stays null until the first Update call, and Update rebuilds it on each later call.
		/// </summary>
		protected ArrayList m_items;
		/// <summary>
		/// Taken from the template once, in the constructor, and shared with every item through
		/// Columns.
		/// </summary>
		protected IDxColumns m_columns;

		public DxDataReport(DrawingDataSet dds)
		{
			m_dds = dds;
			m_columns = dds.Template.ExtractSettings.Columns;
		}

		protected virtual DxDataReportItem CreateReportItem(ArrayList rows, bool isSelected)
		{
			return new DxDataReportItem(this, rows, isSelected);
		}

		virtual public IHashCodeProvider RowHasher
		{
			get { return m_rowHasher; }
			set { m_rowHasher = value; }
		}

		public void Update()
		{
			DataTable dt = ApplyFormattingToExtractedData();
			if (dt == null)
				return;
			// Clearing drops the old items along with their selection states and cached summaries.
			if (m_items == null)
				m_items = new ArrayList();
			else
				m_items.Clear();
			if (m_rowHasher == null) // do not group rows
			{
				foreach (DataRow dr in dt.Rows)
				{
					ArrayList rows = new ArrayList(1);
					rows.Add(dr);
					m_items.Add(CreateReportItem(rows, false));
				}
			}
			else
			{
				// Grouping relies on the integer hash code alone, and group order follows
				// Hashtable enumeration rather than table order.
				ArrayList groups = GroupMatchingRows(dt, m_rowHasher);
				foreach (ArrayList rows in groups)
					m_items.Add(CreateReportItem(rows, false));
			}
			// Replaces the false passed to CreateReportItem with the result of the value filters.
			InitializeSelections();
		}

		/// <summary>
		/// Clone copies only the schema, so each row is rebuilt. Columns the template does not know
		/// are copied unchanged; known columns are formatted only when they have a formatter and
		/// carry every bit of PropertyFlags.Extract. The formatted value goes into a column that
		/// keeps its original data type.
		/// </summary>
		protected DataTable ApplyFormattingToExtractedData()
		{
			PropertyFlags flagsCommon = PropertyFlags.Extract;

			DataTable output_dt = m_dds.ExtractedDataTable.Clone();
			foreach (DataRow row in m_dds.ExtractedDataTable.Rows)
			{
				DataRow output_row = output_dt.NewRow();
				foreach (DataColumn dc in m_dds.ExtractedDataTable.Columns)
				{
					if (!Columns.Contains(dc.ColumnName))
					{
						output_row[dc.ColumnName] = row[dc];
						continue;
					}
					IDxColumn col = Columns[dc.ColumnName];
					if (col == null || col.ValueFormatter == null || ((flagsCommon & col.Flags) != flagsCommon))
					{
						output_row[col.ColumnName] = row[col.ColumnName];
						continue;
					}
					IDxValueFormatter formatter = col.ValueFormatter;
					output_row[col.ColumnName] = formatter.Format(row[col.ColumnName]);
				}
				output_dt.Rows.Add(output_row);
			}

			return output_dt;
		}

		/// <summary>
		/// Returns a new array on each call, so callers can't reorder m_items, but the items inside
		/// are the report's own objects. Needs Update to have run first.
		/// </summary>
		virtual public DxDataReportItem[] Items
		{
			get
			{
				DxDataReportItem[] items = new DxDataReportItem[m_items.Count];
				m_items.CopyTo(items);
				return items;
			}
		}

		virtual public IDxColumns Columns
		{
			get { return m_columns; }
		}

		/// <summary>
		/// A column matches only when it has every requested bit. For example, with UIEnabled |
		/// Extract, a column flagged only Extract is left out. Template order is kept.
		/// </summary>
		virtual public IDxColumns FindColumns(PropertyFlags flags)
		{
			DxColumns columns = new DxColumns(m_columns.Count);
			foreach (IDxColumn column in m_columns)
			{
				if ((column.Flags & flags) == flags)
					columns.Add(column);
			}
			return columns;
		}

		/// <summary>
		/// An item stays selected only if every row passes the filter of every Extract column; the
		/// first failure stops both loops. An item with no rows, or a report with no filters, stays
		/// selected.
		/// </summary>
		virtual public void InitializeSelections()
		{
			PropertyFlags flags = PropertyFlags.Extract;
			IDxColumns columns = FindColumns(flags);
			foreach (DxDataReportItem itm in Items)
			{
				bool isSelected = true;
				foreach (DataRow row in itm.Rows)
				{
					foreach (IDxColumn column in columns)
					{
						isSelected = ((column.ValueFilter == null) || column.ValueFilter.IsOk(row[column.ColumnName]));
						if (!isSelected)
							break;
					}
					if (!isSelected)
						break;
				}
				itm.IsSelected = isSelected;
			}
		}

		/// <summary>
		/// Builds a value-list filter from this column's values in the rows of currently selected
		/// items and replaces any earlier filter on that column. Call InitializeSelections
		/// afterwards for the new filter to change selections. It returns true in all cases.
		/// </summary>
		virtual public bool AddValueListFilter(string columnName)
		{
			DxValueListFilter filter = new DxValueListFilter();
			foreach (DxDataReportItem itm in m_items)
			{
				if (itm.IsSelected)
				{
					foreach (DataRow row in itm.Rows)
						filter.Add(row[columnName]);
				}
			}
			m_columns[columnName].ValueFilter = filter;
			return true;
		}

		virtual public DataSet BuildOutputDataSet(bool summaryOnly)
		{
			DataSet ds = new DataSet();

			// if not produce summary only and source is current drawing only
			// output the extracted data and the key table
			if (!summaryOnly && m_dds.Template.ExtractSettings.Drawings.CurrentDwgOnly)
			{
				DataTable detailsTable = BuildChangeTrackingTable(true);
				if (detailsTable != null)
				{
					detailsTable.TableName = "Details";
					DataTable keyTable = m_dds.KeyTable;
					DataTable keyTable_dt = keyTable.Clone();
					keyTable_dt.Rows.Clear();
					foreach (DataRow row in detailsTable.Rows)
					{
						// Each detail row keeps its key, so the matching key-table row is looked
						// up through the key table's primary key and copied, keeping both tables
						// in the same row order.
						int key = (int)row["AcDxKeyId"];
						DataRow keyRow = keyTable.Rows.Find(key);
						DataRow newRow = keyTable_dt.NewRow();
						newRow.ItemArray = keyRow.ItemArray.Clone() as object[];
						keyTable_dt.Rows.Add(newRow);
					}
					ds.Tables.Add(keyTable_dt);
					ds.Tables.Add(detailsTable);
				}
			}

			// The summary is added in every case and is limited to visible columns.
			DataTable summaryTable = BuildSummaryTable(true);
			summaryTable.TableName = "Summary";
			ds.Tables.Add(summaryTable);

			return ds;
		}

		virtual public DataTable BuildChangeTrackingTable()
		{
			return BuildChangeTrackingTable(false);
		}

		/// <summary>
		/// Returns null unless extraction has run on the current drawing only. The table starts
		/// with the key and handle columns, then adds each UIEnabled and Extract column that is not
		/// ReportOnly and exists in the extracted data, named by alias or by column name.
		/// </summary>
		virtual public DataTable BuildChangeTrackingTable(bool bForDisplay)
		{
			if ((m_dds == null) || !m_dds.Extracted || !m_dds.Template.ExtractSettings.Drawings.CurrentDwgOnly)
				return null;

			PropertyFlags columnFlags = PropertyFlags.UIEnabled | PropertyFlags.Extract;
			IDxColumns columns = FindColumns(columnFlags);

			DataTable changeTable = new DataTable();
			Type IntType = Type.GetType("System.Int32");
			DataColumn idColumn = changeTable.Columns.Add("AcDxKeyId", IntType);
			DataColumn handleColumn = changeTable.Columns.Add("AcDxHandleData");
			DataColumnCollection datasetColumns = m_dds.ExtractedDataTable.Columns;
			foreach (IDxColumn column in columns)
			{
				if (((column.Flags & PropertyFlags.ReportOnly) != PropertyFlags.ReportOnly) && datasetColumns.Contains(column.ColumnName))
				{
					DataColumn datasetColumn = datasetColumns[column.ColumnName];
					string colName = bForDisplay ? column.DisplayNameAlias : column.ColumnName;
					changeTable.Columns.Add(colName, datasetColumn.DataType);
				}
			}

			foreach (DxDataReportItem itm in m_items)
			{
				if (itm.IsSelected)
				{
					foreach (DataRow row in itm.Rows)
					{
						int key = (int)row["AcDxKeyId"];
						// Handle data comes from the key table, not from the extracted row.
						DataRow dr = m_dds.KeyTable.Rows.Find(key);
						DataRow newRow = changeTable.NewRow();
						newRow[idColumn] = dr[idColumn.ColumnName];
						newRow[handleColumn] = dr[handleColumn.ColumnName];
						bool select = true;
						// Filters are checked again per row, so a row inside a selected group that
						// fails any filter is dropped on its own.
						foreach (IDxColumn column in columns)
						{
							if ((column.Flags & PropertyFlags.ReportOnly) != PropertyFlags.ReportOnly)
							{
								object propValue = row[column.ColumnName];
								if ((column.ValueFilter != null) && !column.ValueFilter.IsOk(propValue))
								{
									select = false;
									break;
								}
								string colName = bForDisplay ? column.DisplayNameAlias : column.ColumnName;
								newRow[colName] = propValue;
							}
						}
						if (select)
							changeTable.Rows.Add(newRow);
					}
				}
			}
			return changeTable;
		}

		/// <summary>
		/// Uses UIEnabled and Selected columns, adding Visible when asked. ReportOnly columns
		/// become untyped string columns; others take their type from the extracted table; a column
		/// found in neither place is skipped.
		/// </summary>
		virtual public DataTable BuildSummaryTable(bool visibleColumnsOnly)
		{
			PropertyFlags columnFlags = PropertyFlags.UIEnabled | PropertyFlags.Selected;
			if (visibleColumnsOnly)
				columnFlags |= PropertyFlags.Visible;
			IDxColumn countColumn = GetCountColumn();
			IDxColumns columns = FindColumns(columnFlags);

			DataTable dt = m_dds.ExtractedDataTable;
			DataTable summaryTable = new DataTable();
			foreach (IDxColumn column in columns)
			{
				string displayName = column.DisplayNameAlias;
				DataColumn newColumn = null;
				if ((column.Flags & PropertyFlags.ReportOnly) == PropertyFlags.ReportOnly)
				{
					newColumn = summaryTable.Columns.Add(displayName);
				}
				else if (dt.Columns.Contains(column.ColumnName))
				{
					DataColumn dc = dt.Columns[column.ColumnName];
					newColumn = summaryTable.Columns.Add(displayName, dc.DataType);
				}
				if (newColumn != null)
					newColumn.ExtendedProperties[keyIDxColumn] = column;
			}

			// The count is only written when the count column is among the chosen columns.
			if (countColumn != null && !columns.Contains(countColumn.ColumnName))
				countColumn = null;

			foreach (DxDataReportItem itm in m_items)
			{
				if (itm.IsSelected)
				{
					DataRow dr = summaryTable.NewRow();
					if (countColumn != null)
					{
						// With a filter, the count is tested and stored as text. An item that
						// fails is marked unselected here, which also removes it from later
						// change-tracking tables.
						if (countColumn.ValueFilter != null)
						{
							string stringValue = itm.RowCount.ToString();
							if (countColumn.ValueFilter.IsOk(stringValue))
							{
								dr[countColumn.DisplayNameAlias] = stringValue;
							}
							else
							{
								itm.IsSelected = false;
								continue;
							}
						}
						else
							dr[countColumn.DisplayNameAlias] = itm.RowCount;
					}

					Hashtable summary = itm.GetSummary();
					// A row is kept only if at least one chosen column has a summary value; a
					// count on its own is not enough.
					bool includeRow = false;
					foreach (IDxColumn column in columns)
					{
						if (summary.Contains(column.ColumnName))
						{
							dr[column.DisplayNameAlias] = summary[column.ColumnName];
							includeRow = true;
						}
					}
					if (includeRow)
						summaryTable.Rows.Add(dr);
				}
			}

			// Summary columns are named by display alias, so the sort expression must name an
			// alias to take effect.
			string sortExpression = m_dds.Template.ExtractSettings.SortExpression;
			if ((sortExpression == null) || (sortExpression.Length == 0))
				return summaryTable;

			return SortDataTable(summaryTable, sortExpression);
		}

		/// <summary>
		/// For a string column whose every value parses as a double, adds a temporary double column
		/// to the same table and returns it, so "9" sorts before "10". If any value fails to parse,
		/// the original column is returned. The caller has to remove the added column.
		/// </summary>
		static protected DataColumn getSortColumn(DataColumn dc)
		{
			if (dc.DataType != typeof(System.String))
				return dc;
			DataTable dt = dc.Table;
			if ((dt == null) || (dt.Rows.Count == 0))
				return dc;
			double[] temps = new double[dt.Rows.Count];
			int i = 0;
			foreach (DataRow dr in dt.Rows)
			{
				string stringValue = dr[dc] as string;
				if (!DxRealFormatter.StringToDouble(stringValue, out temps[i++]))
					return dc;
			}
			// create a temporary column of type double to sort with
			DataColumn dc_temp = dt.Columns.Add("AcDx_temp_sort_column", typeof(double));
			i = 0;
			foreach (DataRow dr in dt.Rows)
				dr[dc_temp] = temps[i++];
			return dc_temp;
		}

		static public DataTable SortDataTable(DataTable dt, DataColumn dc, bool bAscending)
		{
			// getSortColumn runs before Clone, so any temporary column is present in both tables
			// at the same ordinal.
			DataColumn col = getSortColumn(dc);
			DataTable sortedTable = dt.Clone();
			sortedTable.Rows.Clear();
			DataView dv = new DataView(dt);

			// Brackets allow column names that contain spaces.
			string sortstring = string.Format("[{0}] {1}", col.ColumnName, bAscending ? "ASC" : "DESC");
			// Copies the stored IDxColumn onto each column of the sorted copy.
			foreach (DataColumn dColumn in sortedTable.Columns)
			{
				DataColumn col2 = dt.Columns[dColumn.ColumnName];
				if (col2.ExtendedProperties.Contains(keyIDxColumn))
					dColumn.ExtendedProperties[keyIDxColumn] = col2.ExtendedProperties[keyIDxColumn];
			}
			dv.Sort = sortstring;
			foreach (DataRowView drv in dv)
			{
				DataRow newRow = sortedTable.NewRow();
				// Values are copied by ordinal, which works because the sorted table is a clone
				// with the same schema.
				foreach (DataColumn dColumn in dt.Columns)
					newRow[dColumn.Ordinal] = drv.Row[dColumn.Ordinal];
				sortedTable.Rows.Add(newRow);
			}

			if (dc != col) // remove the temporary, sort column
			{
				int i = col.Ordinal;
				dt.Columns.RemoveAt(i);
				sortedTable.Columns.RemoveAt(i);
			}
			return sortedTable;
		}

		/// <summary>
		/// Returns the input table itself when the expression doesn't parse or names no existing
		/// column.
		/// </summary>
		static public DataTable SortDataTable(DataTable dt, string sortExpression)
		{
			string colName;
			int sortOrder;
			if (!parseSortExpression(sortExpression, out colName, out sortOrder))
				return dt;
			if (!dt.Columns.Contains(colName))
				return dt;
			DataColumn dc = dt.Columns[colName];
			return SortDataTable(dt, dc, sortOrder > 0);
		}

		/// <summary>
		/// For example, "[Count] DESC" gives Count and -1, and "Name" gives Name and 1. Suffixes
		/// match only in upper case with one leading space, and one bracket is stripped from each
		/// end. Returns false for a null, empty or blank name.
		/// </summary>
		static protected bool parseSortExpression(string sortExpression, out string colName, out int sortOrder)
		{
			colName = "";
			sortOrder = 1;
			string sortColumn = sortExpression; // copy
			if ((sortColumn == null) || (sortColumn.Length == 0))
				return false;

			// find sort order suffix
			if (sortColumn.EndsWith(" DESC", StringComparison.Ordinal))
			{
				sortColumn = sortColumn.Substring(0, sortColumn.Length - 5);
				sortOrder = -1;
			}
			else
			{
				sortOrder = 1;
				if (sortColumn.EndsWith(" ASC", StringComparison.Ordinal))
					sortColumn = sortColumn.Substring(0, sortColumn.Length - 4);
			}


			// remove leading and trailing pad spaces and square brackets
			sortColumn = sortColumn.Trim();
			if (sortColumn.StartsWith("[", StringComparison.Ordinal))
				sortColumn = sortColumn.Substring(1);
			if (sortColumn.EndsWith("]", StringComparison.Ordinal))
				sortColumn = sortColumn.Substring(0, sortColumn.Length - 1);
			colName = sortColumn.Trim();
			return (colName.Length > 0);
		}

		const string keyIDxColumn = "IDxColumn";

		public IDxColumn GetCountColumn()
		{
			string objectCountProperty = "AcDxProp_ObjectInstanceCount";
			if (Columns.Contains(objectCountProperty))
				return Columns[objectCountProperty];
			return null;
		}

		/// <summary>
		/// Null or empty rows give "", and a missing column gives null, which GetSummary skips. A
		/// single row returns its raw value, DBNull included. With several rows, values are
		/// compared by ordinal ToString, so 1 and "1" count as equal; if every value is DBNull, the
		/// result is null.
		/// </summary>
		static public object GetCommonValueOrVaries(ArrayList rows, string columnName)
		{
			if ((rows == null) || rows.Count == 0)
				return "";
			DataRow dr = rows[0] as DataRow;
			if (!dr.Table.Columns.Contains(columnName))
				return null;
			object baseValue = dr[columnName];
			if (rows.Count == 1)
				return baseValue;

			string Varies = LocalResources.GetString("Varies");
			foreach (DataRow row in rows)
			{
				object propValue = row[columnName];
				// trap DBNull.Value null reference exceptions in the subsequent ToString() calls
				if (baseValue is System.DBNull)
				{
					if (propValue is System.DBNull)
						continue;
					return Varies;
				}
				if (0 != String.Compare(baseValue.ToString(), propValue.ToString(), StringComparison.Ordinal))
					return Varies;
			}
			if (baseValue is System.DBNull)
				baseValue = null;
			return baseValue;
		}

		/// <summary>
		/// Removes duplicates without regard to case, using the lowercased ToString. The first
		/// occurrence is kept and order is preserved, so "Door" then "door" gives only "Door".
		/// </summary>
		static public ArrayList GetUniqueValuesInColumn(DataTable dt, object column)
		{
			DataColumn dc = null;
			if (column is DataColumn)
				dc = column as DataColumn;
			else if (column is string)
				dc = dt.Columns[column as string];

			Hashtable hm = new Hashtable(dt.Rows.Count);
			ArrayList values = new ArrayList(dt.Rows.Count);
			foreach (DataRow row in dt.Rows)
			{
				object val = row[dc];
				string key = val.ToString().ToLower();
				if (!hm.Contains(key))
				{
					hm[key] = val;
					values.Add(val);
				}
			}
			return values;
		}

		static public ArrayList GroupMatchingRows(DataTable dt, IHashCodeProvider rowHasher)
		{
			return GroupMatchingRows(dt.Rows, rowHasher);
		}

		static public ArrayList GroupMatchingRows(DataRowCollection datarows, IHashCodeProvider rowHasher)
		{
			ArrayList rows = new ArrayList(datarows.Count);
			for (int i = 0; i < datarows.Count; i++)
				rows.Add(datarows[i]);
			return GroupMatchingRows(rows, rowHasher);
		}

		/// <summary>
		/// Rows whose hash codes are equal land in one group, even when their values differ.
		/// </summary>
		static public ArrayList GroupMatchingRows(ArrayList rows, IHashCodeProvider rowHasher)
		{
			Hashtable ht = new Hashtable(rows.Count);
			foreach (DataRow row in rows)
			{
				int hashvalue = rowHasher.GetHashCode(row);
				ArrayList entries = ht[hashvalue] as ArrayList;
				if (entries == null)
					ht[hashvalue] = entries = new ArrayList();
				entries.Add(row);
			}
			ArrayList matches = new ArrayList(ht.Count);
			foreach (DictionaryEntry de in ht)
				matches.Add(de.Value as ArrayList);
			return matches;
		}

		/// <summary>
		/// Assemble a new DataTable using the types from the input columns
		/// </summary>
		/// <param name="rows">DataRows to be copied</param>
		/// <param name="columns">DataColumns or column name strings</param>
		static public DataTable AssembleDataTable(ArrayList rows, ArrayList columns)
		{
			if ((rows == null) || (rows.Count == 0) || (columns == null) || (columns.Count == 0))
				return null;
			DataTable result = new DataTable();
			foreach (object o in columns)
			{
				if (o is DataColumn)
				{
					DataColumn dc = o as DataColumn;
					result.Columns.Add(dc.ColumnName, dc.DataType);
				}
				else if (o is string)
					result.Columns.Add(o as string);
			}
			foreach (DataRow srcRow in rows)
			{
				DataRow newRow = result.NewRow();
				foreach (DataColumn dc in result.Columns)
					newRow[dc.ColumnName] = srcRow[dc.ColumnName];
				result.Rows.Add(newRow);
			}
			return result;
		}

		/// <summary>
		/// True only when UIEnabled, Extract and Selected are all set.
		/// </summary>
		static public bool IsSelected(PropertyFlags flags)
		{
			return ((flags & (PropertyFlags.UIEnabled | PropertyFlags.Extract | PropertyFlags.Selected)) == (PropertyFlags.UIEnabled | PropertyFlags.Extract | PropertyFlags.Selected));
		}

		static public bool IsBit(PropertyFlags mask, PropertyFlags test)
		{
			return ((mask & test) == test);
		}
	}

	class DxDataReportItem
	{
		protected DxDataReport m_report;
		/// <summary>
		/// The list passed in by the report, shared and not copied.
		/// </summary>
		protected ArrayList m_rows;
		protected bool m_isSelected;
		/// <summary>
		/// Built on the first GetSummary call and never rebuilt, so later changes to the rows are
		/// not reflected.
		/// </summary>
		protected Hashtable m_summary;

		public DxDataReportItem(DxDataReport report, ArrayList rows, bool isSelected)
		{
			m_report = report;
			m_rows = rows;
			m_isSelected = isSelected;
		}

		virtual public bool IsSelected
		{
			get { return m_isSelected; }
			set { m_isSelected = value; }
		}

		virtual public DataRow[] Rows
		{
			get
			{
				DataRow[] rows = new DataRow[m_rows.Count];
				m_rows.CopyTo(rows);
				return rows;
			}
		}

		virtual public int RowCount
		{
			get
			{
				if (m_rows == null)
					return 0;
				return m_rows.Count;
			}
		}

		/// <summary>
		/// Maps column names to the common value or "Varies" text, skipping ReportOnly columns and
		/// columns missing from the rows.
		/// </summary>
		virtual public Hashtable GetSummary()
		{
			if (m_summary != null)
				return m_summary;
			DataRow dr = m_rows[0] as DataRow;
			IDxColumns columns = m_report.Columns;
			m_summary = new Hashtable(columns.Count);
			foreach (IDxColumn column in columns)
			{
				if ((column.Flags & PropertyFlags.ReportOnly) != PropertyFlags.ReportOnly)
				{
					object obj = DxDataReport.GetCommonValueOrVaries(m_rows, column.ColumnName);
					if (obj != null)
						m_summary[column.ColumnName] = obj;
				}
			}
			return m_summary;
		}

		/// <summary>
		/// Report columns, in report order, that have a summary value for this item.
		/// </summary>
		virtual public IDxColumns Columns
		{
			get
			{
				Hashtable hash = GetSummary();
				IDxColumns columns = new DxColumns(hash.Count);
				foreach (IDxColumn column in m_report.Columns)
				{
					if (hash.Contains(column.ColumnName))
						columns.Add(column);
				}
				return columns;
			}
		}

		/// <summary>
		/// Applies the same all-bits match as the report's FindColumns, but only to columns present
		/// in this item's summary.
		/// </summary>
		virtual public IDxColumns FindColumns(PropertyFlags flags)
		{
			IDxColumns inputcolumns = Columns;
			IDxColumns columns = new DxColumns(inputcolumns.Count);
			foreach (IDxColumn column in inputcolumns)
			{
				if ((column.Flags & flags) == flags)
					columns.Add(column);
			}
			return columns;
		}
	}
}
