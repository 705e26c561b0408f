/*
 * Computes hash codes for DataRow objects so rows can be grouped by content. RowValueComparer
 * hashes the text of selected columns; it resolves its column list to ordinals once, from the
 * first row it sees, and reuses them afterwards. RowNullColumnComparer hashes which cells of a row
 * are DBNull, optionally prefixed by a RowValueComparer hash, so that rows group by both their
 * values and their null pattern.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
namespace Autodesk.AutoCAD.DataExtraction
{
    internal class RowValueComparer : IHashCodeProvider
    {
        public RowValueComparer() { }
        public int GetHashCode(object obj)
        {
            return GetHashCode(obj as DataRow);
        }
        public int GetHashCode(DataRow dr)
        {
            // Ordinals are cached after the first call, so every row hashed by one instance must
            // share the first row's column layout.
            if (m_columns == null)
            {
                m_columns = ColumnsToOrdinals(m_columnsToCompare, dr);
            }
            StringBuilder sb =
                new StringBuilder(m_columns.Length * 100);
            // Each value is followed by a tab, so cells 3 and "A" give "3\tA\t"; equal hashes
            // still do not prove equal rows.
            foreach (int col in m_columns)
            {
                sb.Append(dr[col].ToString() + "\t");
            }
            return sb.ToString().GetHashCode();
        }
        public RowValueComparer(ArrayList columnsToCompare)
        {
            m_columnsToCompare = columnsToCompare;
        }
        /// <summary>
        /// An int is looked up by position and may throw IndexOutOfRangeException, while a string
        /// is looked up by ColumnName and skipped if not found. A DataColumn contributes its own
        /// Ordinal. Any other specifier, including null, throws InvalidCastException.
        /// </summary>
        public static int[] ColumnsToOrdinals(ArrayList columns,
            DataRow dr)
        {
            ArrayList results =
                new ArrayList(columns.Count);
            // The columns can be DataColumns, Integers (ordinals) or 
            // strings (matching the ColumnName property)
            DataTable dt = dr.Table;
            foreach (object o in columns)
            {
                DataColumn dc;
                if (o is DataColumn)
                { dc = o as DataColumn; }
                else if (o is int)
                { dc = dt.Columns[(int)o]; }
                else
                {
                    string str = o as string;
                    if (str != null)
                    {
                        dc = dt.Columns[str];
                    }
                    else
                    { throw new InvalidCastException("Invalid column specifier"); }
                }
                if (dc != null)
                { results.Add(dc.Ordinal); }
            }
            int[] retVal = new int[results.Count];
            results.CopyTo(retVal);
            return retVal;
        }
        private ArrayList m_columnsToCompare;
        private int[] m_columns;
    }
    internal class RowNullColumnComparer : IHashCodeProvider
    {
        public RowNullColumnComparer(ArrayList valueMatchColumns)
        {
            if (valueMatchColumns != null)
            {
                m_valueMatcher = new RowValueComparer(valueMatchColumns);
            }
        }
        public int GetHashCode(object obj)
        {
            return GetHashCode(obj as DataRow);
        }

        public int GetHashCode(DataRow dr)
        {
            // Return a hash code based on the non-null pattern
            StringBuilder sb =
                new StringBuilder(m_valueMatcher != null ? m_valueMatcher.GetHashCode(dr).ToString() : "");
            // Adds one digit per column of the row's table, 1 for a value and 0 for DBNull, so
            // three columns with only the middle one empty give "101", placed after the value hash
            // text when a value matcher is used.
            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (dr[dc.Ordinal] is DBNull)
                {
                    sb.Append("0");
                }
                else
                {
                    sb.Append("1");
                }
            }
            return sb.ToString().GetHashCode();
        }
        private RowValueComparer m_valueMatcher;
    }
}
