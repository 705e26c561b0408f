/*
 * Wraps a DataView so that list-style reads return rows in an order set by its own comparison.
 * Resort fills m_iList with base-view positions, drops the last one when the DxReport has a
 * subtotal row, and sorts the rest with Compare, which converts each cell to the type the report
 * declares for its column. The IList indexer maps a position through m_iList, rebuilding it first
 * if its length no longer fits the row count, and the enumerator reads through that indexer.
 * UpdateIndex reruns Resort whenever the base view re-indexes.
 */
using System;
using System.Data;
using System.Data.Common;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Autodesk.AutoCAD.DataExtraction
{
    public class TypeDataView : System.Data.DataView, System.Collections.IList
    {
        public TypeDataView(DataTable dt, DxReport rpt) : base(dt)
        {
            m_dxReport = rpt;
        }
        #region TypeDVEnumerator
        /// <summary>
        /// Walks positions 0 to Count-1 through the IList indexer, so rows come out in the custom
        /// order and a subtotal row, which has no entry in m_iList, comes last. Reset puts the
        /// position at -1, so Current is only valid after MoveNext first returns true.
        /// </summary>
        private class TypeDVEnumerator : IEnumerator
        {
            private int m_pos;
            private TypeDataView m_dv;
            public TypeDVEnumerator(TypeDataView dv)
            {
                m_dv = dv;
                Reset();
            }
            public bool MoveNext()
            {
                m_pos++;
                if (m_dv.Count > m_pos)
                    return true;
                else
                    return false;
            }
            public object Current
            {
                get
                {
                    return ((IList)m_dv)[m_pos];
                }
            }
            public void Reset()
            {
                m_pos = -1;
            }
        }
        #endregion
        #region locals

        private string m_strSort = string.Empty;
        /// <summary>
        /// When false, Resort does nothing and the indexer returns base rows for stale mappings
        /// instead of throwing.
        /// </summary>
        private bool m_bEnableResort = true;

        /// <summary>
        /// Sorted base-view positions: entry k is the base position shown at list position k. It
        /// holds Count entries, or Count-1 when the report has a subtotal row.
        /// </summary>
        private List<int> m_iList = new List<int>();
        private DataColumn[]? m_sortColumns;
        private ListSortDirection[]? m_sortDirs;
        private DxReport m_dxReport;

        #endregion
        #region constants
        /// <summary>
        /// Matches one sort clause: a bracketed name, which may contain spaces, or a run of
        /// non-whitespace, optionally followed by spaces and ASC or DESC in any case. Only the
        /// named groups ColName and Order are captured.
        /// </summary>
        private static Regex sSortRegex = new Regex(
                                                    "^((\\[(?<ColName>.+)\\])|(?<ColName>\\S+))" +
                                                    "([ ]+(?<Order>ASC|DESC))?$",
                                                    RegexOptions.IgnoreCase
                                                    | RegexOptions.ExplicitCapture);
        #endregion
        #region DataView overrides
        /// <summary>
        /// The copy is stored before the base view gets the expression, because Resort, reached
        /// through the UpdateIndex override, reads this property.
        /// </summary>
        public string Sort
        {
            get { return m_strSort; }
            set { m_strSort = value; base.Sort = value; }
        }
        public bool ResortEnabled
        {
            get { return m_bEnableResort; }
            set
            {
                m_bEnableResort = value;
            }
        }
        /// <summary>
        /// If m_iList's length no longer matches the row count, allowing for the subtotal row, it
        /// is rebuilt first. Positions inside m_iList are mapped; anything past it goes straight to
        /// the base view, which keeps the subtotal row last. For example, with Count 5 and a
        /// subtotal row, m_iList holds four sorted positions and index 4 returns base[4].
        /// </summary>
        object IList.this[int i]
        {
            get
            {
                if (m_dxReport.HasSubTotalRow)
                {
                    if (m_iList.Count != Count - 1)
                        Resort();
                }
                else
                {
                    if (m_iList.Count != Count)
                        Resort();
                }
                if (i < m_iList.Count)
                {
                    // A mapped position at or beyond Count means rows were removed after the last
                    // resort; with resorting off, the unmapped row is returned instead.
                    if (this.m_iList[i] >= Count)
                    {
                        if (m_bEnableResort)
                            throw new System.IndexOutOfRangeException("base[i] out of range");
                        else
                            return base[i]; // row hasn't been deleted to catch up to base
                    }
                    else
                        i = m_iList[i];
                }
                return base[i];
            }
            set
            {
                throw new NotImplementedException(
                                                  "IList.this[int i] prop set not implemented for TypeDataView");
            }
        }
        #endregion
        #region object overrides
        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return new TypeDVEnumerator(this);
        }
        /// <summary>
        /// provides enumeration
        /// </summary>
        /// <returns></returns>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return new TypeDVEnumerator(this);
        }
        #endregion
        #region custom sort
        /// <summary>
        /// sorting methods
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        protected int Compare(int x, int y)
        {
            // Compares two base-view positions key by key, returning at the first key that
            // differs. A cell is converted to int, double or string when the report column type
            // asks for it and the DataTable column holds another type; a failed conversion counts
            // as null. For example, string cells "10" and "9" in an Int32 report column become 10
            // and 9, so ascending puts 9 first, where string comparison would put "10" first.
            if (x == y)
                return 0;
            DataRowView _px = base[x];
            DataRowView _py = base[y];
            for (int _ii = 0; _ii < m_sortColumns.Length; _ii++)
            {
                DataColumn _dc = m_sortColumns[_ii];
                int _cno = m_dxReport.IndexOf(_dc.ColumnName);
                Type _t = null;
                switch (m_dxReport[_cno].FormatInfo.DataType)
                {
                    case Autodesk.AutoCAD.DatabaseServices.DataType.Int32:
                        _t = typeof(int);
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.DataType.Double:
                        _t = typeof(double);
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.DataType.CharString:
                        _t = typeof(string);
                        break;
                    default:
                        break;
                }
                // Direction multiplier: +1 for ascending, -1 for descending, applied to every
                // result below.
                int _d = (m_sortDirs[_ii] == ListSortDirection.Ascending
                            ? 1 : -1);
                object _o1 = _px.Row[_dc];
                object _o2 = _py.Row[_dc];
                if (_t != null)
                {
                    if (_t != _dc.DataType)
                    {
                        try
                        {
                            if (_o1 != System.DBNull.Value)
                                _o1 = Convert.ChangeType(_o1, _t);
                        }
                        catch
                        {
                            _o1 = System.DBNull.Value;
                        }
                        try
                        {
                            if (_o2 != System.DBNull.Value)
                                _o2 = Convert.ChangeType(_o2, _t);
                        }
                        catch
                        {
                            _o2 = System.DBNull.Value;
                        }
                    }
                }
                // When both converted values are null, the raw cells are compared instead, so
                // values that failed conversion still order among themselves.
                if (_o1 == System.DBNull.Value &&
                    _o2 == System.DBNull.Value)
                {
                    int _rv = CompareTwoObjects(_px.Row[_dc], _py.Row[_dc]);
                    if (_rv != 0)
                        return _d * _rv;
                }
                else if (_o1 != System.DBNull.Value &&
                         _o2 == System.DBNull.Value)
                {
                    // A non-null value sorts after a null one in ascending order and before it in
                    // descending order.
                    return _d;
                }
                else if (_o1 == System.DBNull.Value &&
                         _o2 != System.DBNull.Value)
                {
                    return -_d;
                }
                else
                {
                    int _rv = CompareTwoObjects(_o1, _o2);
                    if (_rv != 0)
                        return _d * _rv;
                }
            }
            return 0;
        }

        /// <summary>
        /// Orders DBNull before any value and compares the rest through IComparable. Values that
        /// are not comparable, or whose CompareTo throws, as with an int against a string, count as
        /// equal.
        /// </summary>
        protected int CompareTwoObjects(object obj1, object obj2)
        {
            try
            {
                if (obj1 != System.DBNull.Value &&
                    obj2 == System.DBNull.Value)
                    return 1;
                else if (obj1 == System.DBNull.Value &&
                         obj2 != System.DBNull.Value)
                    return -1;
                else if (obj1 == System.DBNull.Value &&
                         obj2 == System.DBNull.Value)
                    return 0;
                IComparable _i1 = obj1 as IComparable;
                IComparable _i2 = obj2 as IComparable;
                if ((_i1 == null) || (_i2 == null))
                    throw new System.Exception("not comparable!");
                return _i1.CompareTo(_i2);
            }
            catch (System.Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// The base index is rebuilt first so that Count reflects the current rows before Resort
        /// rebuilds the mapping.
        /// </summary>
        protected override void UpdateIndex(bool force)
        {
            base.UpdateIndex(force);
            Resort();
        }

        /// <summary>
        /// Rebuilds m_iList as 0 to Count-1, drops the last position when the report has a subtotal
        /// row, and sorts with Compare only when a sort expression is set. List.Sort is not stable,
        /// so rows equal on every key may change relative order between resorts.
        /// </summary>
        public void Resort()
        {
            if (!m_bEnableResort)
                return;
            if (Sort != "")
            {
                m_iList.Clear();
                for (int ii = 0; ii < Count; ii++)
                    m_iList.Add(ii);
                if (m_dxReport != null)
                {
                    if (m_dxReport.HasSubTotalRow)
                    {
                        if (m_iList.Count > 0)
                            m_iList.RemoveAt(m_iList.Count - 1);
                    }
                }
                m_sortColumns = ParseSortString(this.Table, this.Sort,
                                            out m_sortDirs, true);
                m_iList.Sort(new System.Comparison<int>(this.Compare));
            }
            else
            {
                m_iList.Clear();
                for (int ii = 0; ii < Count; ii++)
                    m_iList.Add(ii);
                if (m_dxReport != null)
                {
                    if (m_dxReport.HasSubTotalRow)
                    {
                        if (m_iList.Count > 0)
                            m_iList.RemoveAt(m_iList.Count - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Splits the expression on commas and matches each trimmed clause against sSortRegex. A
        /// name not found in the table is tried as a zero-based column index; a clause that does
        /// not match, or a missing name that is not a number, throws IndexOutOfRangeException. For
        /// example, "[Block Name] DESC, 2" yields Block Name descending and the third column
        /// ascending. A null or empty expression yields an empty array and null directions, which
        /// throws SystemException when rejectNoResult is true.
        /// </summary>
        internal static DataColumn[] ParseSortString(DataTable table, string sort, out ListSortDirection[] sortDirections, bool rejectNoResult)
        {
            DataColumn[] sortColumns = new DataColumn[0];
            sortDirections = null;

            ArrayList sortColumnList = null, sortDirList = null;
            if ((sort != null) && !sort.Equals(""))
            {
                sortColumnList = new ArrayList();
                sortDirList = new ArrayList();
                String[] sortClauses = sort.Trim().Split(new char[] { ',' });
                for (int ii = 0; ii < sortClauses.Length; ii++)
                {
                    string _s = sortClauses[ii].Trim();
                    Match _m = sSortRegex.Match(_s);
                    CaptureCollection _capCol = _m.Groups["ColName"].Captures;
                    if (_capCol.Count == 0)
                        throw new IndexOutOfRangeException("Could not find column: " + _s);
                    string _columnName = _capCol[0].Value;
                    DataColumn _dc = table.Columns[_columnName];
                    if (_dc == null)
                    {
                        try
                        {
                            _dc = table.Columns[int.Parse(_columnName)];
                        }
                        catch (FormatException)
                        {
                            throw new IndexOutOfRangeException("Cannot find column " + _columnName);
                        }
                    }
                    sortColumnList.Add(_dc);
                    _capCol = _m.Groups["Order"].Captures;
                    // A missing order word means ascending; the regex already limits it to ASC or
                    // DESC.
                    if ((_capCol.Count == 0) ||
                        (String.Compare(_capCol[0].Value, "ASC", StringComparison.OrdinalIgnoreCase) == 0))
                        sortDirList.Add(ListSortDirection.Ascending);
                    else
                        sortDirList.Add(ListSortDirection.Descending);
                }
                sortColumns = (DataColumn[])sortColumnList.ToArray(typeof(DataColumn));
                sortDirections = new ListSortDirection[sortDirList.Count];
                for (int ii = 0; ii < sortDirections.Length; ii++)
                {
                    sortDirections[ii] = (ListSortDirection)sortDirList[ii];
                }
            }

            if (rejectNoResult)
            {
                if (sortColumns == null)
                    throw new SystemException("sort expression result is null");
                if (sortColumns.Length == 0)
                    throw new SystemException("sort expression result is 0");
            }
            return sortColumns;
        }
        #endregion
    }
}
