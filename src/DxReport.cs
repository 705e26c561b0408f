using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Internal.Calculator;
using Autodesk.AutoCAD.JsonSerializable;
using System.Text.Json.Nodes;
using Exception = System.Exception;
using DataTable = System.Data.DataTable;
using DataColumn = System.Data.DataColumn;
using Group = System.Text.RegularExpressions.Group;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    ///  This is a managed implementation of the IDxReport interface.  It contains a set of columns,
    /// as well as methods to set and retrieve the data.
    /// </summary>

    ///       |     A      |  B      |  C     |
    ///       |Circle Radius | Cost   | PerLength|
    /// row1  | 1.00         |12.00   | 3.65     |
    /// row2  | 2.00         |12.00   | 4.01     |
    /// row3  | 1.00         |5.00    | 1.24     |
    /// row4  | 2.00         |5.00    | 1.24     |
    /// row5  | 17.00        |1800.0  | 12000.1  |

    [Serializable]
    public class DxReport : IDxReport, IList<IDxColumn2>, IJsonSerializable
    {
        /// <summary>
        /// Column event handlers are not part of the JSON, so every deserialized DxColumn2 is
        /// subscribed here again; without this, changing a combine mode would not re-aggregate or
        /// be validated.
        /// </summary>
        public void FromJsonNode(JsonNode jsonNode)
        {
            m_strSort = JsonHelper.DeserializeFromJson<string>(jsonNode["strSort"]);
            m_strFilter = JsonHelper.DeserializeFromJson<string>(jsonNode["strFilter"]);
            m_nCheckSum = JsonHelper.DeserializeFromJson<int>(jsonNode["nCheckSum"]);
            m_bGroupMatchingRows = JsonHelper.DeserializeFromJson<bool>(jsonNode["bGroupMatchingRows"]);
            m_ColLists = JsonHelper.DeserializeFromJson<List<IDxColumn2>>(jsonNode["ColLists"]);
            if (m_ColLists != null)
            {
                foreach (IDxColumn2 col in m_ColLists)
                {
                    DxColumn2 dxCol = col as DxColumn2;
                    if (DebugUtil.Verify(dxCol != null))
                    {
                        dxCol.CombineModeChanged += CmChanged_EventHandler;
                        dxCol.CombineModeChanging += CmChanging_EventHandler;
                    }
                }
            }
            m_bMultiSorted = JsonHelper.DeserializeFromJson<bool>(jsonNode["bMultiSorted"]);
            m_bInAggregateMode = JsonHelper.DeserializeFromJson<bool>(jsonNode["bInAggregateMode"]);
            m_MergeSettingList = JsonHelper.DeserializeFromJson<List<MergeSetting>>(jsonNode["MergeSettingList"]);
            // These types are applied in RawReportData when the table is rebuilt, but only if
            // their count equals the column count.
            m_colTypes = JsonHelper.DeserializeFromJson<List<Type>>(jsonNode["ColumnDataTypes"]);
            m_invalidColumnNames = JsonHelper.DeserializeFromJson<Dictionary<string, string>>(jsonNode["tblForInvalidGlobal"]);
            // The raw table is not restored from JSON; only the final table is. RawReportData
            // rebuilds an empty raw table from the columns on first access.
            m_finalTable = JsonHelper.DeserializeFromJson<DataTable>(jsonNode["reportTable"]);
        }
        /// <summary>
        /// Writes the persisted settings. Handlers, the raw table, the view and footers are not
        /// written.
        /// </summary>
        public JsonNode ToJsonNode()
        {
            JsonObject jsonNode = new JsonObject();
            jsonNode["strSort"] = JsonHelper.SerializeToJson(m_strSort);
            jsonNode["strFilter"] = JsonHelper.SerializeToJson(m_strFilter);
            jsonNode["nCheckSum"] = JsonHelper.SerializeToJson(m_nCheckSum);
            jsonNode["bGroupMatchingRows"] = JsonHelper.SerializeToJson(m_bGroupMatchingRows);
            jsonNode["ColLists"] = JsonHelper.SerializeToJson(m_ColLists);
            jsonNode["bMultiSorted"] = JsonHelper.SerializeToJson(m_bMultiSorted);
            jsonNode["bInAggregateMode"] = JsonHelper.SerializeToJson(m_bInAggregateMode);
            jsonNode["MergeSettingList"] = JsonHelper.SerializeToJson(m_MergeSettingList);
            // When data has been extracted, the column types are read again from the live raw
            // table in column order. This keeps m_colTypes index-aligned with m_ColLists for
            // RawReportData.
            if (HasExtracted())
            {
                m_colTypes.Clear();
                if (m_ColLists != null)
                {
                    foreach (IDxColumn2 col in this)
                    {
                        m_colTypes.Add(RawReportData.Columns[col.GlobalName].DataType);
                    }
                }
            }
            jsonNode["ColumnDataTypes"] = JsonHelper.SerializeToJson(m_colTypes);
            jsonNode["tblForInvalidGlobal"] = JsonHelper.SerializeToJson(m_invalidColumnNames);

            jsonNode["reportTable"] = JsonHelper.SerializeToJson(m_finalTable);
            return jsonNode;
        }

        /// <summary>
        /// Deep-copies the report for merge snapshots. Persistent mode is entered first, so the
        /// copy holds the unaggregated rows without footers.
        /// </summary>
        protected DxReport CreateCopy()
        {
            bool bTablePersistent = BeginDataTablePersistentOperation();

            DxReport copy = new DxReport();

            copy.m_strSort = m_strSort;
            copy.m_strFilter = m_strFilter;
            copy.m_nCheckSum = m_nCheckSum;
            copy.m_bGroupMatchingRows = m_bGroupMatchingRows;
            copy.m_bInAggregateMode = m_bInAggregateMode;
            // m_tblFooter has a value here: the begin call above sets it, or an earlier begin that
            // is still open set it.
            copy.m_tblFooter = (Hashtable)m_tblFooter.Clone();
            copy.m_bPersistOpBegined = m_bPersistOpBegined;
            copy.m_bMultiSorted = m_bMultiSorted;
            // The copy never carries merge settings. A snapshot cannot chain to other snapshots.
            copy.m_MergeSettingList = null;

            // The raw table is copied with its row states, so a later RejectChanges on the copy
            // behaves like one on the source.
            copy.m_rawReportTable = RawReportData.Copy();
            if (copy.m_rawReportTable != null)
                copy.m_rawReportView = new TypeDataView(copy.m_rawReportTable, this);
            else
                copy.m_rawReportView = null;

            if (m_finalTable != null)
                copy.m_finalTable = m_finalTable.Copy();

            copy.m_ColLists = new List<IDxColumn2>();
            foreach (IDxColumn2 col in m_ColLists)
            {
                DxColumn2 dcol = col as DxColumn2;
                if (DebugUtil.Verify(dcol != null, "Invalid DxColumn2"))
                    copy.m_ColLists.Add(dcol.CreateCopy());
            }
            // End the operation only if this call began it; an outer caller that began it will end
            // it.
            if (bTablePersistent)
                EndDataTablePersistentOperation();

            return copy;
        }


        /// <summary>
        /// Create a new instance of DxColumn2 type and register event handlers
        /// </summary>
        private DxColumn2 CreateDxColumn2()
        {
            DxColumn2 dxCol = new DxColumn2();
            dxCol.CombineModeChanged += CmChanged_EventHandler;
            dxCol.CombineModeChanging += CmChanging_EventHandler;
            return dxCol;
        }

        /// <summary>
        ///  Returns the index of subtotal row, it a hidden row, always the last row of final table dataview, -1 if subtotal row doesn't exist.
        /// </summary>
        public int SubTotalRowIndex
        {
            get
            {
                if (!HasSubTotalRow)
                    return -1;

                if (m_rawReportTable == null)
                    return -1;

                // The subtotal row is added through the view and sorts last, so it is the final
                // view row.
                return ReportView.Count - 1;
            }
        }
        /// <summary>
        /// Returns a flag indicating whether DxReport is in aggregate mode or not
        /// </summary>
        public bool InAggregateMode
        {
            get
            {
                return m_bInAggregateMode;
            }
        }
        /// <summary>
        /// Returns current MergeSetting.
        /// </summary>
        public MergeSetting CurrentMergeSetting
        {
            get
            {
                if (m_MergeSettingList == null)
                    return null;

                if (m_MergeSettingList.Count == 0)
                    return null;

                // Only the first setting is treated as current; later settings are applied on top
                // of it in PopulateDxReport.
                return m_MergeSettingList[0];
            }
        }

        /// <summary>
        /// Gets or sets a flag indicating whether the report will be multi-sorted.
        /// </summary>
        public bool MultiSorted
        {
            get { return m_bMultiSorted; }
            set { m_bMultiSorted = value; }
        }
        /// <summary>
        /// Gets or sets the sort string for managed DataView.
        /// </summary>
        public string SortSpecification
        {
            set
            {
                // The sort is cleared before it is set again so the view is rebuilt even if the
                // old and new strings match in value.
                m_strSort = value;
                if (String.Compare(m_strSort, ReportView.Sort, StringComparison.Ordinal) != 0)
                {
                    ReportView.Sort = "";
                    ReportView.Sort = m_strSort;
                }

            }
            get
            {
                return m_strSort;
            }
        }
        /// <summary>
        /// Gets or sets the row filter for managed DataView.
        /// </summary>
        public string FilterExpression
        {
            get
            {
                return m_strFilter;
            }
            set
            {
                m_strFilter = value;
            }
        }
        /// <summary>
        /// Return true if there is a SubTotal row.
        /// </summary>
        public bool HasSubTotalRow
        {
            get
            {
                foreach (IDxColumn2 dxcol in this)
                {
                    if (dxcol.SubTotalMode != DxSubTotalMode.None)
                        return true;
                }
                return false;
            }
        }
        /// <summary>
        /// The data table where raw internal data stored.
        /// </summary>
        public DataTable RawReportData
        {
            get
            {
                // Built lazily from the column list, with columns in list order. This happens
                // after JSON load, where the raw table is not restored.
                if (m_rawReportTable == null && Count > 0)
                {
                    CreateRawReportTable();
                    foreach (IDxColumn2 dxcol in this)
                    {
                        // create columns in this data table
                        DataColumn newCol = m_rawReportTable.Columns.Add(dxcol.GlobalName);
                        if (m_colTypes.Count == m_ColLists.Count)
                        {
                            newCol.DataType = m_colTypes[IndexOf(dxcol)];
                        }
                    }

                    // The new columns become the baseline so a later RejectChanges does not remove
                    // them.
                    m_rawReportTable.AcceptChanges();
                }
                return m_rawReportTable;
            }
        }
        /// <summary>
        /// Returns the final data table to populate AcDbTable.
        /// </summary>
        public DataTable ReportTable
        {
            get
            {
                return m_finalTable;
            }
            set
            {
                m_finalTable = value;
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating whether record with matching data should be grouped.
        /// </summary>
        public bool GroupMatchingRows
        {
            get
            {
                return m_bGroupMatchingRows;
            }
            set
            {
                m_bGroupMatchingRows = value;
            }
        }
        /// <summary>
        /// The unique identifier for columns in this report.
        /// </summary>
        public int Checksum
        {
            get { return m_nCheckSum; }
        }

        /// <summary>
        /// Gets or sets the diaplayed name of each objecttype.
        /// </summary>
        public Dictionary<string, string> ObjectDisplayPair
        {
            get
            {
                return m_objectDisplayPair;
            }
            set
            {
                m_objectDisplayPair = value;
            }
        }

        /// <summary>
        /// Returns the managed DataView of RawReportData;
        /// </summary>
        public TypeDataView ReportView => m_rawReportView;


        /// <summary>
        /// Maps original column names that failed validation to the generated names used in the raw
        /// table ("GlobalName1", "GlobalName2", ...).
        /// </summary>
        internal Dictionary<string, string> GlobalNameColumnNamePair
        {
            get
            {
                return m_invalidColumnNames;
            }
            set
            {
                m_invalidColumnNames = value;
            }
        }

        #region IList<IDxColumn2> Members
        /// <summary>
        /// Add a new DxReportColumnHelper to collection.
        /// </summary>
        /// <param name="value"> the DxReportColumnHelper to be added </param>
        public void Add(IDxColumn2 value)
        {
            // Columns are added only through report operations, which also create the matching raw
            // table column.
            throw new InvalidOperationException();
        }

        public void Clear()
        {
            m_ColLists.Clear();
        }

        public bool Contains(IDxColumn2 value)
        {
            return m_ColLists.Contains(value);
        }

        /// <summary>
        /// Get the index of the item in the collection.
        /// </summary>
        public int IndexOf(IDxColumn2 value)
        {
            return m_ColLists.IndexOf(value);
        }
        /// <summary>
        /// Get the index of the column whose global name is specified.
        /// </summary>
        public int IndexOf(string strGlobalName)
        {
            for (int i = 0; i < Count; i++)
            {
                if (String.Compare(this[i].GlobalName, strGlobalName, StringComparison.Ordinal) == 0)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Insert a new DxReportColumnHelper to collection.
        /// </summary>
        /// <param name="index">index to insert at</param>
        /// <param name="value"> the DxReportColumnHelper to be inserted </param>
        public void Insert(int index, IDxColumn2 value)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Remove the column from report.
        /// </summary>
        public bool Remove(IDxColumn2 value)
        {
            // Only formula columns can be removed this way; RemoveFormulaCol throws for any other
            // kind.
            return RemoveFormulaCol(IndexOf(value));
        }
        /// <summary>
        /// Remove the column at the specified index from report.
        /// </summary>
        public void RemoveAt(int index)
        {
            // This assumes the column hasn't been linked to dwg or table, which is true
            // at the point of calling.
            Remove(this[index]);
        }
        #endregion

        #region IEnumerable<IDxColumn2> Members

        IEnumerator<IDxColumn2> IEnumerable<IDxColumn2>.GetEnumerator()
        {
            return m_ColLists.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return m_ColLists.GetEnumerator();
        }

        #endregion

        #region ICollection Members

        public void CopyTo(IDxColumn2[] array, int arrayindex)
        {
            m_ColLists.CopyTo(array, arrayindex);
        }
        #endregion

        #region IList Members

        public IDxColumn2 this[int i]
        {
            get
            {
                return m_ColLists[i];
            }
            set
            {
                // Columns cannot be replaced by index; the raw table column and the handlers would
                // get out of step.
                throw new Exception();
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public int Count
        {
            get
            {
                return m_ColLists.Count;
            }
        }
        #endregion

        /// <summary>
        /// record the report's sorting and filter settings.
        /// </summary>
        string m_strSort = "";
        string m_strFilter = "";

        int m_nCheckSum;
        /// <summary>
        ///  This is a flag indicating whether columns with exactly same values will be grouped.
        /// </summary>
        /// <remarks> the column labled with "count" will record the number of members.</remarks>
        bool m_bGroupMatchingRows;
        /// <summary>
        /// This is static, so it is shared by all reports; the most recent InitTypePropertySet call
        /// wins for every instance.
        /// </summary>
        [NonSerialized]
        static List<IDxTypeDescriptor> m_selectedTypeAndProperties = new List<IDxTypeDescriptor>();

        /// <summary>
        /// Maps a property's GlobalName to its descriptor. SetFormatInfo and
        /// EvaluateExpressionValue use it for unit lookup, so it must be filled before columns are
        /// formatted.
        /// </summary>
        [NonSerialized]
        static Dictionary<string, IDxPropertyDescriptor> m_propNameDescriptor = new Dictionary<string, IDxPropertyDescriptor>();

        // a list that stores the column header information: datatype, on/off, unit, format
        List<IDxColumn2> m_ColLists = null;

        bool m_bMultiSorted = false;

        /// <summary>
        /// True by default, so BeginDataTablePersistentOperation first undoes aggregation with
        /// RejectChanges.
        /// </summary>
        bool m_bInAggregateMode = true;

        List<Type> m_colTypes = new List<Type>();

        Dictionary<string, string> m_invalidColumnNames = new Dictionary<string, string>();

        List<MergeSetting> m_MergeSettingList = new List<MergeSetting>();

        DataTable m_finalTable = null;

        /// <summary>
        /// Footers of columns for backup.
        /// </summary>
        [NonSerialized]
        Hashtable m_tblFooter = null;

        /// <summary>
        /// Guards against nesting: only the outermost Begin call returns true and is the only one
        /// expected to call End.
        /// </summary>
        [NonSerialized]
        bool m_bPersistOpBegined = false;

        [NonSerialized]
        DataTable m_rawReportTable = null;
        [NonSerialized]
        TypeDataView m_rawReportView = null;

        /// <summary>
        /// Record the mapping relationship.
        /// </summary>
        /// <remarks>Table contains 2 columns, the first is raw data names, the second is data names for display.
        /// </remarks>
        [NonSerialized]
        Dictionary<string, string> m_objectDisplayPair = new Dictionary<string, string>();

        /// <summary>
        /// Column names may not be display succussfully
        /// </summary>
        [NonSerialized]
        static char[] m_arInvalidChars = "<>/\":;?*|='".ToCharArray();

        /// <summary>
        /// The new line symbol added to formula string before evaluation.
        /// </summary>
        [NonSerialized]
        const string m_strAddForParse = "\n";
        /// <summary>
        /// Used by formula parsing to make life easier.
        /// </summary>
        [NonSerialized]
        const string m_strPatternGroupName = "1";

        #region Public Methods


        //----------------Initialization Methods---------------------//
        /// <summary>
        /// Default constructor
        /// </summary>
        public DxReport()
        {
        }


        /// <summary>
        /// Create Report from extracted data and selected type & properties.
        /// </summary>
        public DxReport(DataTable extractedData,
                List<IDxTypeDescriptor> selectedTypesAndProperties)
        {
            InitDxReport(extractedData, selectedTypesAndProperties);
        }


        /// <summary>
        /// Create a managed DxReport class using both extracted data and selected types.
        /// </summary>
        /// <param name="extractedData">The extracted data.</param>
        /// <param name="selectedTypesAndProperties">The list of selected types and properties.</param>
        private void InitDxReport(DataTable extractedData, List<IDxTypeDescriptor>
                                selectedTypesAndProperties)
        {

            // Both inputs are required; the type list fills the descriptor cache used when
            // formatting the columns.
            if (extractedData == null)
                throw new ArgumentNullException();
            if (selectedTypesAndProperties == null)
                throw new ArgumentNullException();

            // Init selected type and properties
            InitTypePropertySet(selectedTypesAndProperties);

            // Populate the report
            PopulateDxReport(extractedData);
        }

        /// <summary>
        /// Set the values of <see cref="m_selectedTypeAndProperties"/>
        /// and <see cref="m_propNameDescriptor"/> from the user-selected
        /// types and properties.
        /// </summary>
        /// <param name="selectedTypesAndProperties">
        /// The user-selected types and properties.
        /// </param>
        private void InitTypePropertySet(List<IDxTypeDescriptor> selectedTypesAndProperties)
        {


            // On null, the shared caches are left as they are rather than cleared, and the report
            // is populated without fresh descriptors.
            if (!DebugUtil.Verify(selectedTypesAndProperties != null))
            {
                // We shouldn't return null values for these, and it's pretty
                // hard to do anything meaningful in case they're null
                if (m_selectedTypeAndProperties == null)
                    m_selectedTypeAndProperties = new List<IDxTypeDescriptor>();

                if (m_propNameDescriptor == null)
                    m_propNameDescriptor = new Dictionary<string, IDxPropertyDescriptor>();

                return;
            }

            m_selectedTypeAndProperties = selectedTypesAndProperties;

            if (m_propNameDescriptor == null)
                m_propNameDescriptor = new Dictionary<string, IDxPropertyDescriptor>();
            else
                m_propNameDescriptor.Clear();

            // Cache type-->property relationships for quick data type and unit type lookup
            foreach (IDxTypeDescriptor dxType in m_selectedTypeAndProperties)
            {
                foreach (KeyValuePair<string, IDxPropertyDescriptor> t in dxType.PropertyMap)
                {
                    // If two types expose the same GlobalName, the later type's descriptor
                    // replaces the earlier one.
                    m_propNameDescriptor[t.Value.GlobalName] =
                       t.Value;
                }
            }
        }

        /// <summary>
        /// Create raw report table and TypeDataView.
        /// </summary>
        private void CreateRawReportTable()
        {
            m_rawReportTable = new DataTable();
            m_rawReportView = new TypeDataView(m_rawReportTable, this);
        }
        /// <summary>
        /// the first order to sort the report
        /// </summary>
        private void AutoSortReport()
        {
            if (SortSpecification == null || SortSpecification.Length == 0)
            {
                String strAcsend = " ASC";
                String strSort = ReportView.Sort;
                String strNewSortString = "";
                // Sort above ObjectType
                int iCountIndex = IndexOf("AcDxCount");
                int iObjectTypeIndex = IndexOf("AcDxObjectTypeName");

                if (iCountIndex >= 0 && !(this[iCountIndex].Flags & DxColumnFlags.Hidden)
                        .Equals(DxColumnFlags.Hidden))
                {
                    strNewSortString = "AcDxCount" + strAcsend;
                }
                else if (iObjectTypeIndex >= 0
                  && !(this[iObjectTypeIndex].Flags & DxColumnFlags.Hidden).Equals(DxColumnFlags.Hidden))
                {
                    strNewSortString = "AcDxObjectTypeName" + strAcsend;
                }
                else
                {
                    for (int i = 0; i < Count; i++)
                    {
                        if (!(this[i].Flags & DxColumnFlags.Hidden)
                                .Equals(DxColumnFlags.Hidden) &&
                                !(this[i].Flags & DxColumnFlags.InternalUse)
                                .Equals(DxColumnFlags.InternalUse))
                        {
                            strNewSortString = this[i].GlobalName + strAcsend;
                            break;
                        }
                    }
                }

                // Assigning Sort makes the view re-sort, so the assignment is skipped when the
                // string is unchanged.
                if (String.Compare(strSort, strNewSortString, StringComparison.Ordinal) != 0)
                {
                    ReportView.Sort = strNewSortString;
                }
            }
        }

        /// <summary>
        /// Convert System.Type to AcDb.DataType
        /// </summary>
        private DataType GetAcadDataType(Type t)
        {
            DataType returnType = DataType.Unknown;
            if (t == typeof(System.String))
                returnType = DataType.String;
            else if (t == typeof(System.Int16) ||
                t == typeof(System.Int32) ||
                t == typeof(System.Int32) ||
                t == typeof(System.UInt16) ||
                t == typeof(System.UInt32) ||
                t == typeof(System.UInt32) ||
                t == typeof(System.SByte) ||
                t == typeof(System.Byte) ||
                t == typeof(System.Byte)
               )
                returnType = DataType.Long;
            else if (t == typeof(System.DateTime))
                returnType = DataType.Date;
            else if (t == typeof(System.Single) ||
                       t == typeof(System.Double))
                returnType = DataType.Double;
            else
                returnType = DataType.Unknown;

            return returnType;
        }

        /// <summary>
        /// Set column's flag to internaluse if the column is hidden forever
        /// </summary>
        /// <param name="dxColumn"></param>
        private void SetFlagForInternalColumn(DxColumn2 dxColumn)
        {
            if (dxColumn.GlobalName == "AcDxHandleData"
                || dxColumn.GlobalName == "AcDxObjectTypeGlobalName")
            {
                dxColumn.Flags = DxColumnFlags.InternalUse;
            }
        }

        /// <summary>
        /// Do preparation for external link
        /// </summary>
        /// <param name="strKey"> the new key </param>
        private void PrepareForExternalLink(String strKey)
        {

            List<int> removeList = new List<int>();

            int nKeyColIndex = IndexOf(strKey);

            bool bCountExists = false;

            if (IsCountCol(nKeyColIndex))
                bCountExists = true;
            else if (IsFormulaCol(nKeyColIndex))
            {
                List<String> cols = ParseColNames(this[nKeyColIndex].Formula);
                // Assumes a count column exists; GetCountColIndex returning -1 would make this
                // index throw.
                if (cols.Contains(this[GetCountColIndex()].GlobalName) == true)
                    bCountExists = true;
            }

            // If Count column is involved, we have to aggregate rows.
            if (bCountExists && m_bInAggregateMode)
                HandleIdenticalRows(removeList, null);

        }

        /// <summary>
        /// Search through all rows, record identical rows and finally delete them.
        /// </summary>
        /// <param name="removelist">
        /// The list of indices of objects to be removed from the dataview, filled by
        /// this function.
        /// </param>
        /// <param name="sumdict">
        /// The list of subtotaled values, none if set to null.
        /// </param>

        private void HandleIdenticalRows(List<int> removelist,
                        Dictionary<string, Hashtable> sumdict)
        {
            int nCountIndex = GetCountColIndex();
            if (nCountIndex == -1)
                return;

            string countColName = this[nCountIndex].GlobalName;
            Hashtable HashCodes = new Hashtable(RawReportData.Rows.Count);
            for (int i = 0; i < RawReportData.Rows.Count; i++)
            {
                DataRow dr = RawReportData.Rows[i];
                // Identical rows give the same key because the hash skips count, sum, formula and
                // internal columns.
                string hash = GetRowHashCode(dr);

                if (!HashCodes.ContainsKey(hash))
                {
                    HashCodes[hash] = new List<int>();
                }
                else
                {
                    removelist.Add(i);
                }
                (HashCodes[hash] as List<int>).Add(i);

            }
            //Update the count column
            foreach (string hash in HashCodes.Keys)
            {
                List<int> identicalRows = HashCodes[hash] as List<int>;
                if (identicalRows == null || identicalRows.Count == 0)
                    continue;

                foreach (int i in identicalRows)
                {
                    RawReportData.Rows[i][countColName] = identicalRows.Count;
                }

                if (sumdict != null)
                {
                    Hashtable tblSum = new Hashtable();
                    // Each hash gets an entry, even a single row, so AggregateIdenticalRows can
                    // index sumdict for every surviving row. Single-row groups keep an empty table
                    // and their values are not overwritten.
                    sumdict.Add(hash, tblSum);
                    if (identicalRows.Count != 1)
                    {
                        foreach (int i in identicalRows)
                        {
                            AddOneRowToSum(tblSum, RawReportData.Rows[i]);
                        }
                    }
                }
            }

            // Formulas that read the count must be computed again now that counts exceed 1.
            UpdateFormualColsWithCount();
        }

        /// <summary>
        /// Adjust Report by extractted data when di
        /// </summary>
        /// <param name="rawTable"></param>
        private void RefreshReportUse(DataTable rawTable, bool bIsRawTable)
        {
            // Add columns to RawReportData.
            List<string> extraCols = new List<string>();
            List<string> redundantCols = new List<string>();


            DataTable dt = RawReportData;

            foreach (DataColumn col in rawTable.Columns)
            {
                if (dt.Columns[col.ColumnName] == null)
                    extraCols.Add(col.ColumnName);
            }
            // Foreach existing column, if it doesn't exist in refreshed data,
            foreach (DataColumn col in dt.Columns)
            {
                // handle only DxColumns - help won't have any corresponding raw col
                IDxColumn2 dxCol = this[IndexOf(col.ColumnName)];
                // Every raw table column must have a matching report column; this indexer throws
                // on -1 rather than returning null.
                if (dxCol == null)
                    throw new ArgumentException();

                if ((dxCol.Flags & DxColumnFlags.Count) == 0 &&
                    (dxCol.Flags & DxColumnFlags.Formula) == 0
                  && rawTable.Columns[col.ColumnName] == null)
                    redundantCols.Add(col.ColumnName);
            }

            // Enter persistent mode before changing columns so that aggregation is undone and
            // footers are removed first.
            bool bTablePersistent = BeginDataTablePersistentOperation();

            // Remove redundant columns from copyReport.
            foreach (string name in redundantCols)
            {
                int nIndex = IndexOf(name);
                IDxColumn2 col = this[nIndex];

                // This also removes the column from m_ColLists, so the Remove below finds nothing
                // more to remove.
                ValidateBeforeColDeleted(nIndex);

                m_ColLists.Remove(col);
            }
            // Rows are cleared before the type changes below, because a DataColumn's DataType
            // cannot change once the column holds data.
            dt.Rows.Clear();
            foreach (DataColumn col in rawTable.Columns)
            {
                DataColumn colToChange = dt.Columns[col.ColumnName];
                if (colToChange != null && colToChange.DataType != col.DataType)
                {
                    colToChange.DataType = col.DataType;
                    IDxColumn2 dxcol = this[IndexOf(col.ColumnName)];
                    if (dxcol != null)
                        SetFormatInfo(dxcol as DxColumn2, colToChange);
                }
            }
            foreach (string name in extraCols)
            {
                DataColumn newCol = rawTable.Columns[name];
                dt.Columns.Add(name, newCol.DataType).Caption = newCol.Caption;
                DxColumn2 newDxCol = CreateDxColumn2();
                if ((newCol.Caption != null) && (newCol.Caption.Length > 0))
                    newDxCol.DisplayName = newCol.Caption;
                else
                    newDxCol.DisplayName = name;

                newDxCol.GlobalName = name;
                SetFormatInfo(newDxCol, newCol);
                SetFlagForInternalColumn(newDxCol);
                m_ColLists.Add(newDxCol);
            }

            // Fill in the data from rawTable in dwg
            string strCountCol = String.Empty;
            int nCountColIndex = GetCountColIndex();
            if (nCountColIndex >= 0 && dt.Columns.IndexOf(this[nCountColIndex].GlobalName) >= 0)
            {
                strCountCol = this[nCountColIndex].GlobalName;
            }

            foreach (DataRow row in rawTable.Rows)
            {
                DataRow newrow = dt.NewRow();
                foreach (DataColumn col in rawTable.Columns)
                {
                    newrow[col.ColumnName] = row[col];
                }
                // automatically set count col to 1
                if (strCountCol != String.Empty)
                    newrow[strCountCol] = 1;
                dt.Rows.Add(newrow);
            }
            UpdateFormulaColumns();
            dt.AcceptChanges();
            if (bTablePersistent)
                EndDataTablePersistentOperation();
        }


        /// <summary>
        /// Update report data.
        /// </summary>
        private void RefreshReportUse(DxReport Report, bool bUpdateExternalLinkCols)
        {
            bool bRawTablePersist = Report.BeginDataTablePersistentOperation();
            // The second call returns false because the first already began the operation. Only
            // the first result can end it, and the End calls below undo them in reverse order.
            bool bReportTablePersist = Report.BeginDataTablePersistentOperation();

            if (bUpdateExternalLinkCols == true)
            {
                // Copy flags from Report to 'this' dxreport
                foreach (DxColumn2 col in Report)
                {
                    int x = IndexOf(col.GlobalName);
                    if (x >= 0)
                    {
                        this[x].Flags = col.Flags;
                        this[x].DisplayName = col.DisplayName;
                    }
                }
            }

            // This will add, remove and refresh normal columns
            RefreshReportUse(Report.RawReportData, false);

            if (bUpdateExternalLinkCols == true)
            {
                // This will update external link columns
                foreach (IDxColumn2 col in this)
                {
                    if ((col.Flags & DxColumnFlags.ExternalLinkCol)
                            == DxColumnFlags.ExternalLinkCol)
                    {
                        int nColIndex = Report.IndexOf(col.GlobalName);
                        // Assumes every external-link column also exists in Report; -1 would make
                        // this indexer throw.
                        col.DisplayName = Report[nColIndex].DisplayName;
                    }
                }
            }
            if (bReportTablePersist)
                Report.EndDataTablePersistentOperation();

            if (bRawTablePersist)
                Report.EndDataTablePersistentOperation();

        }
        /// <summary>
        /// Update report using persist operation.
        /// </summary>
        private void PopulateDxReport(DxReport report)
        {
            // Update for external link type of column
            bool bTablePersistent = report.BeginDataTablePersistentOperation();
            PopulateDxReport(report.RawReportData);
            if (bTablePersistent)
                report.EndDataTablePersistentOperation();

        }

        /// <summary>
        /// Re-evaluate formulae columns with count column.
        /// </summary>
        private void UpdateFormualColsWithCount()
        {
            foreach (IDxColumn2 dxCol in this)
            {
                if (IsFormulaCol(dxCol.GlobalName) == true
                    && RawReportData.Columns.IndexOf(dxCol.GlobalName) >= 0
                    && ParseColNames(dxCol.Formula).Contains("AcDxCount") == true)
                {
                    EvaluateFormulaCol(dxCol.GlobalName);
                }
            }
        }

        /// <summary>
        /// Re-evaluate formula columns with summed column.
        /// </summary>
        private void UpdateFormualColsWithSummedCol()
        {
            foreach (IDxColumn2 dxCol in this)
            {
                if (IsFormulaCol(dxCol.GlobalName)
                        && (RawReportData.Columns.IndexOf(dxCol.GlobalName) >= 0))
                {
                    List<String> cols = ParseColNames(dxCol.Formula);
                    bool bNeedUpdate = false;
                    foreach (String col in cols)
                    {
                        int index = IndexOf(col);
                        if (index >= 0)
                        {
                            if (this[index].CombineMode == DxCombineMode.Sum)
                            {
                                bNeedUpdate = true;
                                break;
                            }
                        }
                    }
                    if (bNeedUpdate)
                        EvaluateFormulaCol(dxCol.GlobalName);
                }
            }
        }

        /// <summary>
        /// Update formula columns for newly added normal columns.
        /// </summary>
        private void UpdateFormulaColumns()
        {
            // Update Formula columns
            bool bTablePersistent = BeginDataTablePersistentOperation();
            foreach (IDxColumn2 dxcol in this)
            {
                if ((dxcol.Flags & DxColumnFlags.Formula) == DxColumnFlags.Formula)
                    EvaluateFormulaCol(dxcol.GlobalName);
            }

            if (bTablePersistent)
                EndDataTablePersistentOperation();

        }


        /// <summary>
        /// get a new global name for new formula column
        /// </summary>
        /// <returns></returns>
        private String GetNewFormulaColName()
        {
            string strBase = "Formula_";
            for (int i = 0; ; i++)
            {
                String strNewName = String.Concat(strBase, i.ToString());
                if (IndexOf(strNewName) == -1)
                {
                    strBase = strNewName;
                    break;
                }
            }
            return strBase;
        }

        /// <summary>
        /// Always delete formula col, whose expression contains the column to be deleted,
        ///
        /// </summary>
        /// <param name="col"></param>
        private void RemoveRelatedColsForCol(IDxColumn2 col)
        {
            List<String> colsToDelete = new List<String>();
            foreach (IDxColumn2 dxcol in this)
            {
                if ((dxcol.Flags & DxColumnFlags.Formula) != 0)
                    colsToDelete.Add(dxcol.GlobalName);
            }
            foreach (String colToDelete in colsToDelete)
            {
                int nIndex = IndexOf(colToDelete);
                // An earlier nested removal may have removed this column already.
                if (nIndex < 0)
                    continue;
                String strExpr = this[nIndex].Formula;
                List<String> colsParsed = ParseColNames(strExpr);
                String globalName = col.GlobalName;
                if (colsParsed.IndexOf(globalName) >= 0)
                {
                    RemoveFormulaCol(IndexOf(colToDelete));
                }
            }
        }

        /// <summary>
        /// To ensure some relavant info is cleared before col is deleted from RawReportData
        /// </summary>
        /// <param name="nColIndex"></param>
        private void ValidateBeforeColDeleted(int nColIndex)
        {
            IDxColumn2 col = this[nColIndex];

            RemoveFooter(nColIndex);
            bool bTablePersistent = BeginDataTablePersistentOperation();
            RemoveFilter(nColIndex);
            RemoveRelatedColsForCol(col);
            RawReportData.Columns.Remove(col.GlobalName);

            String strGlobalName = col.GlobalName;
            // Drops "name ASC|DESC" from the sort so the view is not left sorting on a missing
            // column.
            SortSpecification = ReplaceColFromSortString(SortSpecification, strGlobalName, "");
            RawReportData.AcceptChanges();

            m_ColLists.Remove(col);

            if (bTablePersistent)
                EndDataTablePersistentOperation();
        }

        /// <summary>
        /// Remove Footer info, stored in the returned hashtable for refreshing.
        /// </summary>
        private Hashtable RemoveAllColumnsFooter()
        {
            Hashtable tbl = new Hashtable();
            foreach (IDxColumn2 dxcol in this)
            {
                if (dxcol.SubTotalMode != DxSubTotalMode.None)
                {
                    tbl[dxcol] = dxcol.SubTotalMode;
                    {
                        if (m_rawReportTable != null)
                            RemoveFooter(IndexOf(dxcol));
                    }

                }
            }
            return tbl;
        }

        /// <summary>
        /// Refresh all SubTotal rows.
        /// </summary>
        private void RefreshAllFooters(Hashtable tbl)
        {
            if (tbl.Count == 0)
                return;

            foreach (IDxColumn2 dxCol in this)
            {
                if (tbl.ContainsKey(dxCol))
                {
                    AddFooter(IndexOf(dxCol), (DxSubTotalMode)tbl[dxCol]);
                }
            }
        }
        /// <summary>
        /// Update all <code>DxReport</code>, save the selected columns but not duplicated between dxreports
        /// </summary>
        private void UpdateAllDxReports()
        {
            if (m_MergeSettingList == null)
                return;
            foreach (MergeSetting ms in m_MergeSettingList)
            {
                foreach (IDxColumn2 col in ms.Report)
                {
                    int nColIndex = IndexOf(col.GlobalName);
                    if (nColIndex >= 0 && (this[nColIndex].Flags & DxColumnFlags.ExternalLinkCol) == 0)
                        col.DisplayName = this[nColIndex].DisplayName;
                }

            }
        }

        /// <summary>
        /// Generate new DisplayName for new normal column
        /// </summary>
        /// <param name="strOldName"></param>
        /// <returns></returns>
        private string GetExternalNewColDispName(string strOldName)
        {

            String strNewName = strOldName;

            bool bConflickColName = false;

            foreach (IDxColumn2 dxCol in this)
            {
                if (String.Compare(dxCol.DisplayName, strNewName, StringComparison.Ordinal) == 0)
                {
                    bConflickColName = true;
                    break;
                }
            }
            if (bConflickColName == false)
            {
                return strNewName;
            }
            String strSuffix = LocalResources.GetString("ExternalColumnName.Suffix");
            strNewName = strOldName + strSuffix;
            int i = 2;
            for (; ; i++)
            {
                bConflickColName = false;
                foreach (IDxColumn2 dxCol in this)
                {
                    if (String.Compare(dxCol.DisplayName, strNewName,
                        StringComparison.Ordinal) == 0)
                    {
                        bConflickColName = true;
                        break;
                    }
                }
                if (bConflickColName == false)
                {
                    return strNewName;
                }
                strNewName = strOldName + i.ToString() + strSuffix;
            }
        }

        /// <summary>
        /// Help method for merge
        /// </summary>
        /// <param name="rows">Rows to be updated</param>
        /// <param name="ht">hash table: key is column name in external data source, value is raw report column name</param>
        /// <param name="strKey">keyName</param>
        /// <param name="ExtractedDt">raw report data</param>
        /// <param name="row">the source row in external data</param>
        /// <param name="ExternalDt">The external data source.</param>
        private void UpdateRows(DataRow[] rows, Hashtable ht, String strKey, DataTable ExtractedDt,
            DataTable ExternalDt, DataRow row)
        {
            foreach (DataRow dr in rows)
            {
                foreach (DataColumn col in ExternalDt.Columns)
                {
                    if (String.Compare(col.ColumnName, strKey, StringComparison.Ordinal) != 0)
                    {
                        String strColName = ht[col.ColumnName] as String;
                        Object obj = null;
                        try
                        {
                            // Each external value is converted to the type of the extracted
                            // column; a value that cannot be converted is stored as DBNull.
                            obj = Convert.ChangeType(row[col.ColumnName], ExtractedDt.Columns[strColName].DataType);
                        }
                        catch (Exception)
                        {
                            obj = DBNull.Value;
                        }
                        if (obj == null)
                        {
                            obj = DBNull.Value;
                        }
                        dr[strColName] = obj;
                    }
                }
            }
        }

        /// <summary>
        /// Core method for merge
        /// </summary>
        /// <param name="mergeSetting">mergeSetting , the merge setting the user configed</param>
        /// <returns>true if successful</returns>
        private bool MergeTable(MergeSetting mergeSetting)
        {

            DataTable dtCurrent = mergeSetting.MergingTable;
            if (dtCurrent == null)
            {
                mergeSetting.GenerateTable();
                dtCurrent = mergeSetting.MergingTable;
            }
            if (dtCurrent == null || dtCurrent.Rows.Count == 0)
                return false;

            List<string> cols = mergeSetting.AdditionalCols;
            String EDFKey = mergeSetting.ExtractedDataKey;
            String strKey = mergeSetting.ExternalDataKey;
            bool bCaseSensitive = mergeSetting.IsCaseSensitive;
            bool bTrimSpace = mergeSetting.IsTrimSpace;

            // Unmodified copies for the stored setting are taken before the external table's
            // columns and key are changed below.
            DataTable temp = dtCurrent.Copy();
            DxReport tempReport = CreateCopy();
            DataTable ExtractedDt = RawReportData;
            DataTable ExternalDt = dtCurrent;

            try
            {
                // Setting the primary key throws if the external key has duplicate or null values;
                // that is reported as a failed merge.
                ExternalDt.PrimaryKey = new DataColumn[] { ExternalDt.Columns[strKey] };
                if (ExtractedDt.Columns[EDFKey] == null)
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            List<string> reduList = new List<string>();

            // Remove redundant columns in merging data.
            foreach (DataColumn col in ExternalDt.Columns)
            {
                // Only the key and the columns listed in AdditionalCols are kept; every other
                // external column is removed.
                if (String.Compare(col.ColumnName, strKey, StringComparison.Ordinal) != 0)
                {
                    bool bKeep = true;
                    foreach (string name in cols)
                    {
                        if (String.Compare(name, col.ColumnName, StringComparison.Ordinal) == 0)
                        {
                            bKeep = false;
                            break;
                        }
                    }
                    if (bKeep)
                        reduList.Add(col.ColumnName);
                }
            }
            foreach (string name in reduList)
            {
                DataColumn col = ExternalDt.Columns[name];
                ExternalDt.Columns.Remove(col);
            }
            // if this report is case sensitive.
            ExternalDt.CaseSensitive = bCaseSensitive;

            // handle the key column
            String strName = EDFKey;
            String strNameChanged = "";
            // The external key column is renamed to the extracted key's name so both tables match
            // by that name. If the external table already has a column with that name, it is moved
            // aside to name+suffix, or name2+suffix and so on.
            if (String.Compare(strName, strKey, StringComparison.Ordinal) != 0)
            {
                if (ExternalDt.Columns[strName] != null)
                {
                    String strSuffix = LocalResources.GetString("ExternalColumnName.Suffix");
                    if (ExternalDt.Columns[strName + strSuffix] == null)
                        strNameChanged = strName + strSuffix;
                    else
                    {
                        int n = 2;
                        for (; ; n++)
                        {
                            if (ExternalDt.Columns[strName + n.ToString() + strSuffix] == null)
                            {
                                break;
                            }
                        }
                        strNameChanged = strName + n.ToString() + strSuffix;
                    }
                    ExternalDt.Columns[strName].ColumnName = strNameChanged;
                }
            }
            ExternalDt.Columns[strKey].ColumnName = strName;

            bool bTablePersistent = BeginDataTablePersistentOperation();
            PrepareForExternalLink(EDFKey);

            Hashtable ht = new Hashtable();

            foreach (DataColumn col in ExternalDt.Columns)
            {
                if (String.Compare(col.ColumnName, strName, StringComparison.Ordinal) == 0)
                {
                    ht[strName] = strName;
                }
                else
                {
                    String strNewColName = "";
                    // An empty name makes DataTable generate a unique name ("Column1", ...), which
                    // becomes the new column's GlobalName.
                    strNewColName = ExtractedDt.Columns.Add(strNewColName, col.DataType).ColumnName;
                    DxColumn2 newDxCol = CreateDxColumn2();
                    newDxCol.DisplayName = GetExternalNewColDispName(col.ColumnName);
                    newDxCol.GlobalName = strNewColName;
                    SetFormatInfo(newDxCol, col);
                    newDxCol.Flags = DxColumnFlags.ExternalLinkCol;
                    m_ColLists.Add(newDxCol);
                    ht[col.ColumnName] = strNewColName;
                }
            }
            int x = IndexOf(strName);
            this[x].Flags |= DxColumnFlags.ExternalLinkCol;
            // update data
            bool bFindTheRow = false;
            foreach (DataRow dr in ExternalDt.Rows)
            {
                // First pass: exact value matches. The formatted-text pass below runs only if no
                // external row matched at all.
                DataRow[] rows = GetMatchedRows(ExtractedDt, strName, strName, dr, bTrimSpace);
                if (rows != null && rows.Length != 0)
                {
                    bFindTheRow = true;
                    UpdateRows(rows, ht, strName, ExtractedDt, ExternalDt, dr);
                }
            }
            if (!bFindTheRow) // if not ,try format matching
            {
                foreach (DataRow dr in ExternalDt.Rows)
                {
                    DataRow[] rows = GetMatchedRowsWithFormat(ExtractedDt, strName, strName, dr, bTrimSpace, this[IndexOf(strName)] as DxColumn2);
                    if (rows != null && rows.Length != 0)
                    {
                        bFindTheRow = true;
                        UpdateRows(rows, ht, strName, ExtractedDt, ExternalDt, dr);
                    }

                }
            }
            // The merged values are accepted so that a RejectChanges in aggregate mode keeps them.
            ExtractedDt.AcceptChanges();

            if (bTablePersistent)
                EndDataTablePersistentOperation();

            // Restore the external table's original column names, because the same table is shown
            // to the caller as MergingTable.
            ExternalDt.Columns[strName].ColumnName = strKey;
            if (strNameChanged.Length != 0)
                ExternalDt.Columns[strNameChanged].ColumnName = strName;

            // Make the column name not changed
            if (cols.IndexOf(strKey) >= 0)
            {
                int nIndex = IndexOf(strName);
                this[nIndex].DisplayName = strKey;
            }

            if (m_MergeSettingList == null)
                m_MergeSettingList = new List<MergeSetting>();

            if (m_MergeSettingList != null)
            {
                MergeSetting setting = new MergeSetting();
                // The stored setting holds the pre-merge snapshot; RemovePreviousLink restores
                // from it.
                setting.Report = tempReport;
                setting.MergingTable = temp;
                setting.IsCaseSensitive = bCaseSensitive;
                setting.IsTrimSpace = bTrimSpace;
                setting.ExternalDataKey = strKey;
                setting.ExtractedDataKey = EDFKey;
                setting.AdditionalCols = cols;
                setting.UseTopRowAsColName = mergeSetting.UseTopRowAsColName;
                setting.DataLinkHandle = mergeSetting.DataLinkHandle;

                m_MergeSettingList.Add(setting);

            }
            return true;
        }

        private void Columns_CollectionChanged(object sender,
            System.ComponentModel.CollectionChangeEventArgs e)
        {
            DxColumn2 dxcol = CreateDxColumn2();

            DataColumn datacolumn = e.Element as DataColumn;
            dxcol.DisplayName = GetColDispName(datacolumn.ColumnName);
            dxcol.GlobalName = datacolumn.ColumnName;
            SetFormatInfo(dxcol, datacolumn);
            m_ColLists.Add(dxcol);
        }

        /// <summary>
        /// Pads the count name with spaces on both sides until no column shows it; for example
        /// "Count" becomes " Count ", then "  Count  ".
        /// </summary>
        private String GetCountColDispName()
        {
            String strCountCol = LocalResources.GetString("CountColumnName");
            for (; ; )
            {
                bool bContinue = false;
                foreach (IDxColumn2 dxcol in this)
                {
                    if (String.Compare(dxcol.DisplayName, strCountCol, StringComparison.Ordinal) == 0)
                    {
                        bContinue = true;
                        break;
                    }
                }
                if (bContinue == false)
                {
                    return strCountCol;
                }
                strCountCol = " " + strCountCol + " ";
            }
        }

        /// <summary>
        /// Setup persistent operation on data table so aggregation and sorting
        /// are not undone.
        /// </summary>
        private bool BeginDataTablePersistentOperation()
        {
            if (m_bPersistOpBegined)
                return false;

            DataTable dt = RawReportData;
            // Re-sorting is paused while rows are restored and changed.
            if (ReportView != null)
                ReportView.ResortEnabled = false;

            m_bPersistOpBegined = true;
            m_tblFooter = RemoveAllColumnsFooter();
            // When not aggregating, current edits are kept as the new baseline rather than undone.
            if (m_bInAggregateMode)
                RawReportData.RejectChanges();
            else
                RawReportData.AcceptChanges();
            return true;
        }

        /// <summary>
        /// Accepts the changes made during the operation, re-aggregates if aggregate mode is on and
        /// restores the footers. Re-sorting is enabled again last.
        /// </summary>
        private void EndDataTablePersistentOperation()
        {

            if (m_bPersistOpBegined)
                RawReportData.AcceptChanges();

            m_bPersistOpBegined = false;
            if (m_bInAggregateMode)
            {
                AggregateIdenticalRows();
            }
            RefreshAllFooters(m_tblFooter);

            if (ReportView != null)
                ReportView.ResortEnabled = true;

        }

        private static string EscapeSqlString(string s)
        {
            // Doubles single quotes for use inside a quoted DataTable.Select literal; for example
            // O'Neil becomes 'O''Neil'.
            return s.Replace("'", "''");
        }


        /// <summary>
        /// The first run builds the columns: "AcDxCount" comes first, then every extracted column.
        /// Later runs refresh the existing columns, then apply each merge setting again in order.
        /// </summary>
        public void PopulateDxReport(DataTable extractedData)
        {
            // Renames invalid or case-duplicate column names in extractedData itself before any
            // column is created from it.
            ValidateColumnNames(extractedData);
            if (m_ColLists == null || m_ColLists.Count == 0)
            {
                CreateRawReportTable();
                m_ColLists = new List<IDxColumn2>();
                String strCountName = "AcDxCount";
                DxColumn2 tempDxCol = CreateDxColumn2();
                tempDxCol.Flags = DxColumnFlags.Count;
                tempDxCol.GlobalName = strCountName;
                tempDxCol.DisplayName = GetCountColDispName();

                FormatInfo fi = tempDxCol.FormatInfo;
                fi.DataType = GetAcadDataType(typeof(int));

                tempDxCol.FormatInfo = fi;

                m_ColLists.Add(tempDxCol);

                DataColumn col = new DataColumn(strCountName, typeof(int));
                RawReportData.Columns.Add(col);

                DataTableReader dtReader = new DataTableReader(extractedData);
                // The count column already exists, so loaded rows leave it null until it is set to
                // 1 below.
                RawReportData.Load(dtReader);
                foreach (DataColumn datacol in extractedData.Columns)
                {
                    RawReportData.Columns[datacol.ColumnName].Caption =
                        datacol.Caption;
                }
                foreach (DataColumn datacol in RawReportData.Columns)
                {
                    if (String.Compare(datacol.ColumnName, strCountName,
                        StringComparison.Ordinal) != 0)
                    {
                        // create the DxReportColumHelper
                        tempDxCol = CreateDxColumn2();
                        if ((datacol.Caption != null) && (datacol.Caption.Length > 0))
                            tempDxCol.DisplayName = datacol.Caption;
                        else
                            tempDxCol.DisplayName = datacol.ColumnName;

                        tempDxCol.GlobalName = datacol.ColumnName;
                        SetFormatInfo(tempDxCol, datacol);
                        SetFlagForInternalColumn(tempDxCol);
                        m_ColLists.Add(tempDxCol);
                    }
                }

                // initialize the count with 1
                foreach (DataRow row in RawReportData.Rows)
                {
                    row[col] = 1;
                }
                // Count 1 with no aggregation becomes the baseline that
                // BeginDataTablePersistentOperation returns to.
                RawReportData.AcceptChanges();
            }
            else
            {
                // if a merge link already exists, operations will happen to the end dxreport
                DxReport dxreport;
                // With merges, the first setting's snapshot holds the pre-merge columns. The
                // refresh is applied to it, then each merge is replayed on top.
                if (m_MergeSettingList == null || (m_MergeSettingList.Count == 0))
                    dxreport = this;
                else
                    dxreport = m_MergeSettingList[0].Report;

                bool bTablePersistent = dxreport.BeginDataTablePersistentOperation();

                // Merge read raw data
                dxreport.RefreshReportUse(extractedData, true);
                if ((m_MergeSettingList != null) && (m_MergeSettingList.Count > 0))
                {
                    MergeSetting first = m_MergeSettingList[0];
                    // The snapshot is taken before MergeTable changes dxreport, so removing this
                    // link can restore it.
                    first.Report = dxreport.CreateCopy(); // IMP
                    if (dxreport.MergeTable(first) == true)
                    {
                        int k = 1;
                        while (m_MergeSettingList.Count > k)
                        {
                            MergeSetting newSetting = m_MergeSettingList[k++];
                            DxReport middleReport = newSetting.Report.CreateCopy(); // IMP
                            middleReport.PopulateDxReport(dxreport);
                            dxreport = middleReport;
                            newSetting.Report = dxreport.CreateCopy(); // IMP
                            if (!dxreport.MergeTable(newSetting))
                            {
                                // remove the flag for the mergesetting
                                int nIndex = dxreport.IndexOf(newSetting.ExtractedDataKey);
                                if (nIndex >= 0)
                                    dxreport[nIndex].Flags &= ~DxColumnFlags.ExternalLinkCol;
                                // remove all succeed mergesetting
                                m_MergeSettingList.RemoveRange(k - 1, m_MergeSettingList.Count - (k - 1));
                                break;
                            }
                        }
                    }
                    else
                    {
                        // remove the flag for the 1st mergesetting
                        int nIndex = dxreport.IndexOf(first.ExtractedDataKey);
                        if (nIndex >= 0)
                            dxreport[nIndex].Flags &= ~DxColumnFlags.ExternalLinkCol;

                        m_MergeSettingList.Clear();
                    }
                }

                // Refresh report from merged report - don't update external link cols again.
                if (this != dxreport)
                    RefreshReportUse(dxreport, false);
                else
                    UpdateFormulaColumns();

                if (bTablePersistent)
                    dxreport.EndDataTablePersistentOperation();

                // Aggregates this report too if an outer operation left persistent mode open.
                if (m_bPersistOpBegined)
                    EndDataTablePersistentOperation(); // Aggregate identical rows.
            }
        }

        /// <summary>
        /// Builds the output table: visible, non-internal columns in list order and view rows in
        /// sort order, with formats applied.
        /// </summary>
        public DataTable CreateTable()
        {

            // don't init the export data unless these is raw data
            if (RawReportData == null)
                return null;

            m_finalTable = new DataTable();
            //Do final sorting here
            ReportView.Resort();

            foreach (IDxColumn2 col in this)
            {
                if ((DxColumnFlags.InternalUse & col.Flags) != DxColumnFlags.InternalUse &&
                    (DxColumnFlags.Hidden & col.Flags) != DxColumnFlags.Hidden)
                {
                    DataColumn origCol =
                            RawReportData.Columns[col.GlobalName];
                    DataColumn newCol = m_finalTable.Columns.Add(origCol.ColumnName,
                        origCol.DataType);
                    newCol.Caption = col.DisplayName;
                    // A formatted column becomes string-typed, because ApplyFormat returns text
                    // that the original type might not accept.
                    if (DxUtil.IsStringValid(col.FormatInfo.Format))
                    {
                        // Set the dataType to String so that DataTable wouldn't generate exception 
                        // when we use string format
                        newCol.DataType = System.Type.GetType("System.String");
                    }

                }
            }

            foreach (DataRowView drv in ReportView)
            {
                if (drv.Row.RowState != DataRowState.Deleted)
                {
                    DataRow returnRow = m_finalTable.NewRow();
                    foreach (DataColumn col in m_finalTable.Columns)
                    {
                        int colIndex = IndexOf(col.ColumnName);
                        FormatInfo fi = this[colIndex].FormatInfo;
                        if (fi.Format == null || fi.Format.Length == 0)
                            returnRow[col.ColumnName] = drv.Row[col.ColumnName];
                        else
                        {
                            // we need to execute format string on returnRow
                            try
                            {
                                object val = drv.Row[col.ColumnName];
                                if (val == null || val == DBNull.Value)
                                {
                                    returnRow[col.ColumnName] = DBNull.Value;
                                }
                                else
                                {
                                    returnRow[col.ColumnName] = ApplyFormat(val, fi);
                                }
                             }
                            catch (Exception)
                            {
                                returnRow[col.ColumnName] = DBNull.Value;
                            }
                        }
                    }
                    m_finalTable.Rows.Add(returnRow);
                }
            }

            m_finalTable.AcceptChanges();


            return m_finalTable;
        }
   
        /// <summary>
        /// "%lu6" uses the drawing's current Lunits; "%lu3" and "%lu4" force unit modes 3 and 4.
        /// Any other format goes straight to ApplyAcValueFormat.
        /// </summary>
        public static string ApplyFormat( object obj, FormatInfo finfo)
        {
            if (finfo.Format.Contains("%lu6"))
            {                       // convert to Linear
                int nUnit = HostApplicationServices.WorkingDatabase.Lunits;
                return GetFormatValue(obj, finfo, nUnit);
            }
            else if (finfo.Format.Contains("%lu3"))      // Engineering
            {
                return GetFormatValue(obj, finfo, (int)DistanceUnitFormat.Engineering);
            }
            else if (finfo.Format.Contains("%lu4"))      // Architectural
            {
                return GetFormatValue(obj, finfo, (int)DistanceUnitFormat.Architectural);
            }
            else
                return Utils.ApplyAcValueFormat(obj,finfo.Format);
        }
        
        /// <summary>
        /// Core method for matching key, with flexible format.
        /// </summary>
        /// <param name="ExtractedDt">Data table from raw report.</param>
        /// <param name="strExtractedKey">Raw report primary key.</param>
        /// <param name="strExternalKey">External data source's primary key.</param>
        /// <param name="externalRow">External data source's primary key.</param>
        /// <param name="bTrimSpace">If true,trim space in matching procedure, default false.</param>
        /// <param name="dxcol">the <code>DxColumn2</code> which contains formate information</param>
        /// <returns>An array of DataRow, null or Length == 0 if fail.</returns>
        internal static DataRow[] GetMatchedRowsWithFormat(DataTable ExtractedDt, String strExtractedKey, String strExternalKey, DataRow externalRow, bool bTrimSpace, DxColumn2 dxcol)
        {
            bool bString = ExtractedDt.Columns[strExtractedKey].DataType == typeof(string);

            DataRow[] resultRows = null;
            Object obj = externalRow[strExternalKey];
            if (obj == null || DBNull.Value == obj)
                return resultRows;

            // Compares each extracted key formatted as text with the external value's text.
            // Trimmed comparison is used only for string keys with bTrimSpace set. Returns null
            // when the column has no format.
            if ((dxcol != null) && (dxcol.FormatInfo.Format != String.Empty))
            {
                List<DataRow> rows = new List<DataRow>();
                foreach (DataRow row in ExtractedDt.Rows)
                {
                    try
                    {
                        // This tests the external key column name on the extracted row; the merge
                        // passes the same name for both keys.
                        if (row[strExternalKey] == DBNull.Value)
                            continue;
                        String strMaybe = ApplyFormat(row[strExtractedKey], dxcol.FormatInfo);
                        if (strMaybe == null || strMaybe == "")
                            continue;
                        if (strMaybe == obj.ToString())
                        {
                            rows.Add(row);
                        }
                        else if (bString && bTrimSpace && (strMaybe.Trim() == obj.ToString().Trim()))
                        {
                            rows.Add(row);
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }
                resultRows = rows.ToArray();
            }
            return resultRows;
        }

        /// <summary>
        /// Core method for matching key.
        /// </summary>
        /// <param name="ExtractedDt">Data table from raw report.</param>
        /// <param name="strExtractedKey">Raw report primary key.</param>
        /// <param name="strExternalKey">External data source's primary key.</param>
        /// <param name="externalRow">External data source's primary key.</param>
        /// <param name="bTrimSpace">If true,trim space in matching procedure, default false.</param>
        /// <param name="dxcol">the <code>DxColumn2</code> which contains formate information</param>
        /// <returns>An array of DataRow, null or Length == 0 if fail.</returns>

        public static DataRow[] GetMatchedRows(DataTable ExtractedDt, String strExtractedKey, String strExternalKey, DataRow externalRow, bool bTrimSpace, DxColumn2 dxcol)
        {
            DataRow[] resultRows = GetMatchedRows(ExtractedDt, strExtractedKey, strExternalKey, externalRow, bTrimSpace);
            if (resultRows != null && resultRows.Length != 0)
                return resultRows;
            // no resultRows yet, try with formatting
            return GetMatchedRowsWithFormat(ExtractedDt, strExtractedKey, strExternalKey, externalRow, bTrimSpace, dxcol);
        }

        /// <summary>
        /// Exact match through DataTable.Select. The external value is converted to the extracted
        /// column's type and quoted; for example 5 against an Int32 column gives "[Key] = '5'". On
        /// conversion failure it returns null.
        /// </summary>
        public static DataRow[] GetMatchedRows(DataTable ExtractedDt, String strExtractedKey, String strExternalKey, DataRow externalRow, bool bTrimSpace)
        {
            DataRow[] resultRows = null;
            String strSelect = "";
            bool bString = ExtractedDt.Columns[strExtractedKey].DataType == typeof(string);
            Object obj = externalRow[strExternalKey];
            Object convertedObj = null;
            if (obj == null || DBNull.Value == obj)
                return resultRows;

            if (bString == false)
            {
                try
                {
                    convertedObj = Convert.ChangeType(obj,
                        ExtractedDt.Columns[strExtractedKey].DataType);
                    strSelect = String.Format("[{0}] = '{1}'",
                        strExtractedKey, EscapeSqlString(convertedObj.ToString()));
                }
                catch (Exception)
                {
                    return resultRows;
                }
            }
            else
                strSelect = String.Format("[{0}] = '{1}'",
                        strExtractedKey, EscapeSqlString(obj.ToString()));
            resultRows = ExtractedDt.Select(strSelect);

            if (resultRows == null || (resultRows.Length == 0))
            {
                // Trimmed retry, for string keys only: "trim([Key]) = 'A1'" also matches " A1 ".
                if (bTrimSpace && bString)
                {
                    strSelect = String.Format(@"trim([{0}]) = '{1}'", strExtractedKey,
                        EscapeSqlString(obj.ToString().Trim()));
                    resultRows = ExtractedDt.Select(strSelect);
                }
            }
            return resultRows;
        }

        /// <summary>
        /// Create a data table with random column name separately
        /// </summary>
        /// <returns> null if report doesn't extracted</returns>
        public DataTable CreateAcDbTable()
        {
            DataTable table = CreateTable();
            if (table != null)
            {

                // Change column names in final datatable using ordinal numbers (0, 1, 2, ...n).
                // This avoids the exception caused by invalid column names. The global names
                // stored in IDxColumn cannot be used as the names for data table columns, because
                // it's possible to get invalid strings in the names.
                // 
                // Moreover, AcDbTable doesn't allow global names that only differ in case. E.g.
                // having "Layer" and "layer" as global names will cause an exception as well. For
                // this reason we need to do a similar conversion for the column names in the
                // DataTable object returned from this function, and for this purpose we do the
                // same thing.

                List<String> newColumnNames = new List<string>();
                List<String> usedNonconsec = new List<string>();
                Random random = new Random();
                // Every current name and caption is reserved, so a random temporary name can never
                // collide with a caption assigned in the next loop.
                foreach (DataColumn col in table.Columns)
                {
                        newColumnNames.Add(col.ColumnName);

                        newColumnNames.Add(col.Caption);
                }

                foreach (DataColumn col in table.Columns)
                {
                    String strCurrName = random.Next().ToString();
                    while (newColumnNames.Contains(strCurrName) ||
                           usedNonconsec.Contains(strCurrName))
                    {
                        strCurrName = random.Next().ToString();
                    }
                    col.ColumnName = strCurrName;
                    usedNonconsec.Add(strCurrName);
                }


                foreach (DataColumn col in table.Columns)
                {
                    if (col.Caption != null && (string.Empty != col.Caption))
                    {
                        int capIdx = table.Columns.IndexOf(col.Caption);
                        int sufix = 1;
                        // The suffix is appended to the already-suffixed caption, so the numbers
                        // accumulate rather than replace each other.
                        while ((capIdx) >= 0)
                        {
                            col.Caption += sufix.ToString();
                            capIdx = table.Columns.IndexOf(col.Caption);
                            sufix++;
                        }
                        col.ColumnName = col.Caption;
                    }
                }

            }
            return table;
        }
        /// <summary>
        /// Create report from rawTable
        /// </summary>
        /// <param name="rawTable">the raw extractor report</param>
        /// <param name="selectedTypesAndProperties">the selected types from user</param>
        /// <returns>DataTable for AcDbTable</returns>
        public DataTable CreateReport(DataTable rawTable, List<IDxTypeDescriptor>
                                    selectedTypesAndProperties)
        {
            InitDxReport(rawTable, selectedTypesAndProperties);
            UpdateDxReport(m_objectDisplayPair, null);

            ReportView.RowFilter = FilterExpression;
            ReportView.Sort = SortSpecification;

            AutoSortReport();

            // check if there are any subtotal row, remove them and add them back in order to have a correct subtotal value
            Hashtable tbl = RemoveAllColumnsFooter();
            RefreshAllFooters(tbl);
            return CreateTable();
        }
        /// <summary>
        /// Change the name of DxColumn and the name of column in rawTable
        /// </summary>
        /// <param name="rawTable"></param>
        /// <param name="colName"></param>
        private void ChangeNameFor(DataTable rawTable, string colName)
        {
            DataColumn dcol = rawTable.Columns[colName];
            // reserve the invalid column name
            if (m_invalidColumnNames.ContainsKey(colName))
            {
                ChangeNameFor(rawTable, m_invalidColumnNames[colName]);
                if (dcol != null)
                    dcol.ColumnName = m_invalidColumnNames[colName];
            }
            else if (dcol != null)
            {
                string strBase = "GlobalName";
                int i = 1;
                string strGlobalName;
                do
                {
                    strGlobalName = strBase + (i++).ToString();
                }
                // N starts at 1 and skips names already mapped or present in the table.
                while (m_invalidColumnNames.ContainsValue(strGlobalName)
                        || rawTable.Columns[strGlobalName] != null);

                m_invalidColumnNames[colName] = strGlobalName;
                dcol.ColumnName = strGlobalName;
            }
        }
        /// <summary>
        /// Ensure all column names valid
        /// </summary>
        private void ValidateColumnNames(DataTable rawTable)
        {
            if (m_invalidColumnNames == null)
                m_invalidColumnNames = new Dictionary<string, string>();

            List<string> oldValues = new List<string>();
            foreach (DataColumn col in rawTable.Columns)
                oldValues.Add(col.ColumnName);

            // Any character other than ASCII letters, digits, "_" or "." forces a rename.
            Regex regex = new Regex(@"[^a-zA-Z_0-9.]");
            foreach (DataColumn col in rawTable.Columns)
            {
                //check special format
                if (regex.Match(col.ColumnName).Success)
                    ChangeNameFor(rawTable, col.ColumnName);
            }
            List<string> deletedKeys = new List<string>();
            // if the extractor try to convert a column name which has been
            // converted in last extraction(may be caused by saveas)
            foreach (string oldValue in m_invalidColumnNames.Keys)
            {
                if (!oldValues.Contains(oldValue))
                    deletedKeys.Add(oldValue);
            }
            foreach (string oldValue in deletedKeys)
            {
                if (regex.Match(oldValue).Success)
                    ChangeNameFor(rawTable, oldValue);
            }
            // delete useless record
            deletedKeys.Clear();
            foreach (string oldValue in m_invalidColumnNames.Keys)
            {
                deletedKeys.Add(oldValue);
            }
            foreach (string oldValue in deletedKeys)
            {
                // Mappings for columns missing from this extraction are dropped.
                if (!oldValues.Contains(oldValue))
                    m_invalidColumnNames.Remove(oldValue);
            }
            // check the column is repeat with any other,if Equals,we need to
            // change its name
            oldValues.Clear();
            foreach (DataColumn col in rawTable.Columns)
            {
                // Names that differ only in case are renamed, keeping the first; for example in
                // "Layer" and "LAYER", "LAYER" is renamed.
                string strBase = col.ColumnName.ToUpper();
                if (oldValues.Contains(strBase))
                    ChangeNameFor(rawTable, col.ColumnName);
                else
                    oldValues.Add(strBase);
            }
        }

        /// <summary>
        /// Set format for a dxcolumn
        /// </summary>
        private void SetFormatInfo(DxColumn2 dxColumn, DataColumn col)
        {
            FormatInfo fi = dxColumn.OriginalFormatInfo;
            SetFormatInfo(ref fi, col);
            dxColumn.OriginalFormatInfo = fi;

        }
        /// <summary>
        /// set format for a datacolumn
        /// </summary>
        private void SetFormatInfo(ref FormatInfo fi, DataColumn col)
        {
            fi.DataType = GetAcadDataType(col.DataType);
            IDxPropertyDescriptor idp;
            DxPropertyDescriptor dp = null;
            // if this datacolumn represent some property
            // we could get its unitType
            if (m_propNameDescriptor.TryGetValue(col.ColumnName, out idp))
            {
                dp = idp as DxPropertyDescriptor;
                if (dp != null)
                {
                    fi.UnitType = dp.UnitType;
                    fi.DataType = GetAcadDataType(dp.PropertyType);
                }
            }
            else
            {
                // if this datacolumn is external link column,we need to find
                // its source's information.
                if (this.GlobalNameColumnNamePair.ContainsValue(col.ColumnName))
                {
                    foreach (string strName in this.GlobalNameColumnNamePair.Keys)
                    {
                        if (this.GlobalNameColumnNamePair[strName] == col.ColumnName)
                        {
                            if (m_propNameDescriptor.TryGetValue(strName, out idp))
                            {
                                dp = idp as DxPropertyDescriptor;
                                if (dp != null)
                                {
                                    fi.UnitType = dp.UnitType;
                                    fi.DataType = GetAcadDataType(dp.PropertyType);
                                }
                            }
                            break;
                        }
                    }
                }
            }
            if (fi.DataType == DataType.Double)
            {
                if (dp != null)
                {
                    if ((dp.UnitType == UnitType.Angle)
                        || (dp.UnitType == UnitType.AngleNotTransformed))
                        fi.Format = "%au5";
                    else if ((dp.UnitType == UnitType.Area)
                      || (dp.UnitType == UnitType.Distance)
                      || (dp.UnitType == UnitType.Volume))
                        fi.Format = "%lu6";
                    else
                        fi.Format = "%lu2";
                }
                else
                    fi.Format = "%lu2";

            }
        }

        /// <summary>
        /// Call this function if displayName should be changed because of future extraction.
        /// </summary>
        /// <param name="objectDisplayPair">The displayed name pair of ObjectTypes.</param>
        /// <param name="propertyDisplayPair">The display name pair of each columns.</param>
        public void UpdateDxReport(Dictionary<string, string> objectDisplayPair, Dictionary<string, string> propertyDisplayPair)
        {
            // This member is used when selecting new Types, in which case objectDisplayPair should be null.
            String objActualName = "AcDxObjectTypeGlobalName";
            String objDispName = "AcDxObjectTypeName";

            if (objectDisplayPair != null && m_objectDisplayPair != objectDisplayPair)
            {
                foreach (string key in objectDisplayPair.Keys)
                {
                    m_objectDisplayPair[key] = objectDisplayPair[key];
                }
            }
            // nothing to do in both case
            if (((propertyDisplayPair == null) || (propertyDisplayPair.Count == 0))
                && ((objectDisplayPair == null) || (objectDisplayPair.Count == 0)))
                return;

            bool bTablePersistent = BeginDataTablePersistentOperation();

            // Update display names using pair given in propertyDisplayPair.
            if (propertyDisplayPair != null)
            {
                foreach (String strNewColumnName in propertyDisplayPair.Keys)
                {
                    // The ColumnName in RawReportData has been changed, so we need to
                    // find out the actual column name in RawReportData.
                    String strCurrentColumnName = m_invalidColumnNames.ContainsKey(strNewColumnName) ?
                              m_invalidColumnNames[strNewColumnName] : strNewColumnName;

                    int nColIndex = IndexOf(strCurrentColumnName);
                    if (nColIndex >= 0)
                    {
                        // validate display name if type is property
                        IDxColumn2 dxCol = this[nColIndex];
                        {
                            dxCol.DisplayName = GetColDispNameFor(propertyDisplayPair[strNewColumnName], dxCol.GlobalName);
                        }
                    }
                }
            }

            //Update the ObjectType Display Name
            if (objectDisplayPair != null)
            {
                // Update corresponding column in raw data table.
                foreach (DataRow row in RawReportData.Rows)
                {
                    // Assumes every row has a string object-type global name; a DBNull cell would
                    // make this cast throw.
                    if (objectDisplayPair.ContainsKey((string)row[objActualName]))
                        row[objDispName] = objectDisplayPair[(string)row[objActualName]];

                }
            }

            if (bTablePersistent)
                EndDataTablePersistentOperation();

        }
        /// <summary>
        /// Set the visibility of a column
        /// </summary>
        /// <param name="nColIndex"></param>
        public void HideColumn(Int32 nColIndex)
        {
            ColumnsVisible(nColIndex, false);
        }

        /// <summary>
        /// Set the visibility of a column
        /// </summary>
        /// <param name="nColIndex"></param>
        public void ShowColumn(Int32 nColIndex)
        {
            ColumnsVisible(nColIndex, true);
        }
        /// <summary>
        /// Index -1 applies to every non-internal column; a specific index throws for formula
        /// columns. The default sort is applied again afterwards, because it depends on visibility.
        /// </summary>
        private void ColumnsVisible(Int32 nColIndex, bool bShow)
        {
            if (nColIndex == -1)
            {
                foreach (IDxColumn2 dxCol in this)
                {
                    if (!((dxCol.Flags & DxColumnFlags.InternalUse) == DxColumnFlags.InternalUse))
                    {
                        // if want to show it
                        if (bShow == true)
                            dxCol.Flags = dxCol.Flags & ~DxColumnFlags.Hidden;
                        else
                            dxCol.Flags |= DxColumnFlags.Hidden;
                    }
                }
            }
            else
            {
                if (nColIndex < 0 && nColIndex >= Count)
                    throw new ArgumentException();

                IDxColumn2 dxCol = this[nColIndex];
                if ((dxCol.Flags & DxColumnFlags.Formula) != 0)
                    throw new ArgumentException();

                if (bShow == true)
                    dxCol.Flags = dxCol.Flags & ~DxColumnFlags.Hidden;
                else
                    dxCol.Flags |= DxColumnFlags.Hidden;
            }

            AutoSortReport();
        }

        /// <summary>
        /// Returns true if any column has been hidden.
        /// </summary>
        public bool HasHiddenCols
        {
            get
            {
                foreach (IDxColumn2 dxCol in this)
                {
                    if ((dxCol.Flags & DxColumnFlags.Hidden) != 0)
                        return true;
                }

                return false;


            }
        }

        /// <summary>
        /// Show all Columns
        /// </summary>
        public void ShowAllCols()
        {
            ColumnsVisible(-1, true);
        }

        /// <summary>
        /// Returns true if the column of Type t can be calculated
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public bool CanCalculate(Type t)
        {
            if (!t.IsPrimitive)
                return false;

            if (t == typeof(String) || t == typeof(IntPtr) || t == typeof(bool))
                return false;

            return true;
        }


        /// <summary>
        /// Replaces each whole-word column name with {0}, {1}, ... in the order of UniqueCols; for
        /// example with [A, B], "A*B+A" gives "\nA*B+A\n" and then "\n{0}*{1}+{0}\n". The names are
        /// used as regex text without escaping.
        /// </summary>
        private String GetFormatString(String strExpression,
                List<String> UniqueCols)
        {

            // Stop regex from swallowing delimiter.
            strExpression = m_strAddForParse + strExpression + m_strAddForParse;


            int nCounter = 0;
            foreach (String strCol in UniqueCols)
            {
                Regex regex = new Regex(@"\b" + strCol + @"\b");
                strExpression = regex.Replace(strExpression, "{" + nCounter++.ToString() + "}");
            }

            return strExpression;
        }

        /// <summary>
        /// Evaluate Expression using Calc Engine.
        /// </summary>

        private void EvaluateFormulaCol(String strColGlobal)
        {
            DataColumn dataCol = RawReportData.Columns[strColGlobal];
            IDxColumn2 dxCol = this[IndexOf(strColGlobal)];
            if (dataCol == null || dxCol == null || IsFormulaCol(strColGlobal) == false)
                throw new ArgumentException();


            List<String> cols = ParseColNames(dxCol.Formula);
            List<String> uniqueCols = new List<String>();

            foreach (String strCol in cols)
            {
                if (uniqueCols.Contains(strCol) == false)
                    uniqueCols.Add(strCol);
            }
            string strFormatString = GetFormatString(dxCol.Formula, uniqueCols);
            foreach (DataRow dr in RawReportData.Rows)
            {
                if ((dr.RowState & DataRowState.Deleted) == 0)
                {
                    double dbVal;
                    if (EvaluateExpressionValue(strColGlobal, uniqueCols,
                        strFormatString, RawReportData.Rows.IndexOf(dr), out dbVal))
                    {
                        dr[strColGlobal] = dbVal;
                    }
                    else
                    {
                        dr[strColGlobal] = DBNull.Value;
                    }
                }
            }
        }


        /// <summary>
        /// Insert formula col into the report.
        /// </summary>
        /// <param name="nColIndex">the index to be inserted.</param>
        /// <param name="strColName">the name displayed at first line.</param>
        /// <param name="strExpression">the expression of this column</param>
        /// <param name="strDisplayedExpression">the expression displayed at second line</param>
        public void InsertFormulaCol(Int32 nColIndex, String strColName,
            String strExpression, String strDisplayedExpression)
        {
            // Count is a valid index here, and appends the column at the end.
            if (nColIndex < 0 || nColIndex > Count)
            {
                throw new ArgumentException();
            }

            bool bTablePersistent = BeginDataTablePersistentOperation();

            String strGlobalName = GetNewFormulaColName();
            DxColumn2 dxCol = CreateDxColumn2();
            dxCol.Flags = DxColumnFlags.Formula;
            dxCol.GlobalName = strGlobalName;
            dxCol.DisplayName = strColName;

            dxCol.Formula = strExpression;
            dxCol.DisplayedFormula = strDisplayedExpression;
            // Formula results are always stored as double.
            DataColumn col = new DataColumn(strGlobalName, typeof(double));
            col.Caption = strColName;

            // add the col to dt
            RawReportData.Columns.Add(col);
            SetFormatInfo(dxCol, col);
            m_ColLists.Insert(nColIndex, dxCol);
            // Evaluated on unaggregated rows; End then aggregates and restores footers.
            EvaluateFormulaCol(strGlobalName);
            if (bTablePersistent)
                EndDataTablePersistentOperation();
        }
        /// <summary>
        /// Edit the formula column at nColIndex, the parameters same as InsertFormulaCol
        /// </summary>
        /// <param name="nColIndex"></param>
        /// <param name="strColName"></param>
        /// <param name="strExpression"></param>
        /// <param name="strDisplayedExpression"></param>
        public void EditFormulaCol(Int32 nColIndex, String strColName,
            String strExpression, String strDisplayedExpression)
        {
            if (nColIndex < 0 || nColIndex >= Count)
            {
                throw new ArgumentException();
            }

            bool bTablePersistent = BeginDataTablePersistentOperation();
            DxColumn2 dxCol = this[nColIndex] as DxColumn2;
            String strGlobalName = dxCol.GlobalName;
            dxCol.DisplayName = strColName;
            dxCol.Formula = strExpression;
            dxCol.DisplayedFormula = strDisplayedExpression;
            EvaluateFormulaCol(strGlobalName);

            if (bTablePersistent)
                EndDataTablePersistentOperation();
        }
        /// <summary>
        /// Generate the expression string from this object's value and measure unit
        /// </summary>
        /// <param name="objval"></param>
        /// <param name="unit"></param>
        /// <param name="strExp"></param>
        /// <returns></returns>
        public bool GetExpString(Object objval, UnitType unit, out string strExp)
        {
            strExp = null;
            if (!(objval is Double))
                return false;
            switch (unit)
            {
                case UnitType.Distance:
                case UnitType.Area:
                case UnitType.Volume:
                    int unitNumber = HostApplicationServices.WorkingDatabase.Lunits;
                    if (unitNumber != (int)DistanceUnitFormat.Engineering && unitNumber != (int)DistanceUnitFormat.Architectural)
                        return false; // all other situation is same to original representation

                    if (unit == UnitType.Distance)
                        strExp = String.Format(@"{0}""", objval);
                    else if (unit == UnitType.Area)
                        strExp = String.Format(@"({0}""*{1}"")", objval, 1);
                    else if (unit == UnitType.Volume)
                        strExp = String.Format(@"({0}""*{1}""*{1}"")", objval, 1);

                    return true;
                default:
                    return false;
            }

        }

        /// <summary>
        /// Get the formated value from this object's value, format & unit information
        /// </summary>
        /// <param name="objval"></param>
        /// <param name="finfo"></param>
        /// <param name="lunitnumber"></param>
        /// <returns></returns>
        public static string GetFormatValue(object objval, FormatInfo finfo, int lunitnumber)
        {
            try
            {
                if (objval is Double && (finfo.UnitType == UnitType.Area || finfo.UnitType == UnitType.Volume))
                {
                    if (lunitnumber == (int)DistanceUnitFormat.Engineering || lunitnumber == (int)DistanceUnitFormat.Architectural)
                    {
                        String s = "%lu2";
                        if (finfo.UnitType == UnitType.Area)
                            s = @"%lu2%qf1 " + LocalResources.GetString("SquareInch");
                        else if (finfo.UnitType == UnitType.Volume)
                            s = @"%lu2%qf1 " + LocalResources.GetString("CubicInch");


                        if ((finfo.Format).Contains("%lu6"))
                            finfo.Format = finfo.Format.Replace("%lu6", s);
                        else if ((finfo.Format).Contains("%lu3"))
                            finfo.Format = finfo.Format.Replace("%lu3", s);
                        else if ((finfo.Format).Contains("%lu4"))
                            finfo.Format = finfo.Format.Replace("%lu4", s);

                        return Utils.ApplyAcValueFormat(objval, finfo.Format);

                    }

                }
                return Utils.ApplyAcValueFormat(objval, finfo.Format);
            }
            catch (Exception e)
            {
                throw e;
            }
        }



        /// <summary>
        /// Returns true if the col at nIndex is a formula col.
        /// </summary>
        /// <param name="nColIndex"></param>
        /// <returns></returns>
        public bool IsFormulaCol(Int32 nColIndex)
        {
            if (nColIndex < 0 || nColIndex > Count - 1)
            {
                throw new ArgumentException();
            }
            if ((this[nColIndex].Flags & DxColumnFlags.Formula) != 0)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Returns true if the col at nIndex is a external link col.
        /// </summary>
        /// <param name="nColIndex"></param>
        /// <returns></returns>
        public bool IsExternalCol(Int32 nColIndex)
        {
            if (nColIndex < 0 || nColIndex > Count - 1)
            {
                throw new ArgumentException();
            }
            if ((this[nColIndex].Flags & DxColumnFlags.ExternalLinkCol) != 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns true if the col at nIndex is a external link col and its key is used as a column name
        /// </summary>
        /// <param name="nColIndex"></param>
        /// <returns></returns>
        public bool IsExternalKeyCol(Int32 nColIndex)
        {
            if (nColIndex < 0 || nColIndex > Count - 1)
            {
                throw new ArgumentException();
            }
            if ((m_MergeSettingList != null) && (m_MergeSettingList.Count > 0))
            {
                foreach (MergeSetting ms in m_MergeSettingList)
                {
                    if (IndexOf(ms.ExtractedDataKey) == nColIndex)
                        return true;

                }
            }
            return false;
        }


        /// <summary>
        /// Returns true if the col at nIndex is a count col
        /// </summary>
        /// <param name="nColIndex"></param>
        /// <returns></returns>
        public bool IsCountCol(Int32 nColIndex)
        {
            if (nColIndex < 0 || nColIndex > Count - 1)
            {
                throw new ArgumentException();
            }
            if ((this[nColIndex].Flags
                     & DxColumnFlags.Count) != 0)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Returns the col index whose Flags is count, -1 if no such column
        /// </summary>
        public Int32 GetCountColIndex()
        {
            Int32 nIndex = 0;
            foreach (IDxColumn2 col in this)
            {
                if ((col.Flags
                        & DxColumnFlags.Count) == DxColumnFlags.Count)
                    return nIndex;
                nIndex++;
            }
            return -1;
        }
        /// <summary>
        /// Returns true if the column with this GlobalName is Formula Col
        /// </summary>
        /// <param name="strColGlobalName"></param>
        /// <returns></returns>
        public bool IsFormulaCol(String strColGlobalName)
        {
            int nColIndex = IndexOf(strColGlobalName);
            return IsFormulaCol(nColIndex);
        }

        /// <summary>
        /// Compose regex pattern using all column names.
        /// </summary>
        private String ComposePattern()
        {
            // The pattern source string.
            String strPattern = "";

            foreach (IDxColumn2 dxCol in this)
            {
                if (strPattern.Length > 0)
                    strPattern += @"|";

                strPattern += @"(?<" + m_strPatternGroupName + @">" +
                        dxCol.GlobalName + @")[^a-zA-Z_0-9]";
            }

            if (strPattern.Length == 0)
                return strPattern;

            // We used to add "\b" to the begining of the pattern, which depends on cultrue 
            // setting's WordStyle pref.
            // The results (using Chinese PRC) : "abc" matches with "aabb", but "_Circle

            // Radius" doesn't match "_Circle Radius Ext", leading an invalid expression is 

            // returned.
            // 
            // Here we replaced that wordstyle dependent "\b" to "[^a-zA-Z_0-9]" 

            strPattern = @"[^a-zA-Z_0-9]" + strPattern;

            return strPattern;

        }

        /// <summary>
        /// Calculate formula.
        /// </summary>
        /// <param name="strColGlobal">the name of the column who stores results</param>
        /// <param name="uniqueCols">All cols involved, in which match with formula</param>
        /// <param name="strFormatString">the expression formated with {0} {1} {2}...</param>
        /// <param name="nRow">the data row number</param>
        /// <param name="retVal">The calulate result</param>
        /// <returns></returns>
        private bool EvaluateExpressionValue(String strColGlobal,
                        List<String> uniqueCols, String strFormatString, Int32 nRow, out double retVal)
        {
            retVal = 0.0;
            DataRow currRow = RawReportData.Rows[nRow];
            Object[] objarray = new Object[uniqueCols.Count];
            int n = 0;
            // replace {i} with string value rather than UnitType string
            foreach (string str in uniqueCols)
            {
                // The row value is used as-is unless it is a double with a distance, area or
                // volume descriptor.
                Object t = currRow[str];

                DxPropertyDescriptor dp = null;
                IDxPropertyDescriptor idp;
                if (m_propNameDescriptor.TryGetValue(str, out idp))
                    dp = idp as DxPropertyDescriptor;
                String strExp;
                if (dp != null && GetExpString(t, dp.UnitType, out strExp))
                {
                    t = strExp;
                }

                if (t == null || DBNull.Value == t)
                    return false;
                objarray[n++] = t;
            }

            // Format the string using the {}
            String strExpression = String.Format(strFormatString, objarray);
            CalcEngine engine = CalcEngine.GetEngine();
            CalcResult res = new CalcResult(new CalcValueType()
                                    { Type = ValueTypeEnum.Double });

            // Remove the delimiter(m_strAddForParse = newline),
            strExpression = strExpression.Trim(m_strAddForParse.ToCharArray());

            if (engine.EvaluateExpression(strExpression, null, res) == false)
                return false;

            //calc engine return int16,int32 as int64
            try
            {
                // The engine may report integers as Int64, so the result is converted rather than
                // cast.
                retVal = (Double)Convert.ChangeType(res.Result.R, typeof(double));
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parse the Formula for each column name match
        /// </summary>
        /// <param name="strExpression">the expression to be parsed</param>
        /// <returns>all match column names</returns>
        public List<String> ParseColNames(String strExpression)
        {
            // Stop regex from swallowing delimiter.
            strExpression = m_strAddForParse + strExpression + m_strAddForParse;

            // Compose regex using the name of each column.
            String strPattern = ComposePattern();

            // The unique matched column names
            List<String> cols = new List<String>();

            if (strPattern.Length == 0)
                return cols;

            Regex regex = new Regex(strPattern);
            // Find all column names
            for (Match match = regex.Match(strExpression); match.Success; match = match.NextMatch())
            {
                Group group = match.Groups[m_strPatternGroupName];
                cols.Add(group.Captures[0].Value);

            }

            return cols;
        }
        /// <summary>
        /// Remove the Formula Column from the DxReport
        /// </summary>
        /// <param name="nColIndex"></param>
        /// <returns></returns>
        public bool RemoveFormulaCol(Int32 nColIndex)
        {
            if (nColIndex < 0 || nColIndex > Count - 1)
            {
                throw new ArgumentException();
            }
            IDxColumn2 dxcol = this[nColIndex];
            if ((dxcol.Flags & DxColumnFlags.Formula) == 0)
            {
                throw new ArgumentException();
            }

            // Formulas that depend on this column are removed first, then the same column is
            // removed from each merge snapshot.
            ValidateBeforeColDeleted(nColIndex);

            if (m_MergeSettingList != null)
            {
                foreach (MergeSetting ms in m_MergeSettingList)
                {
                    int nIndex = ms.Report.IndexOf(dxcol.GlobalName);
                    if (nIndex >= 0)
                    {
                        ms.Report.RemoveFormulaCol(nIndex);
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Replace
        /// </summary>
        /// <param name="strSort"></param>
        /// <param name="strName"></param>
        /// <param name="strReplace"></param>
        /// <returns></returns>
        private static string ReplaceColFromSortString(string strSort,
                    string strName, string strReplace)
        {
            Regex sortRegex = new Regex(String.Format(@"\b{0} (ASC|DESC)\b",
                            strName));
            string str = sortRegex.Replace(strSort, strReplace);
            str = str.Replace(",,", ",");

            if (str != null && str.Length > 0)
            {
                if (str[0] == ',')
                    str = str.Remove(0, 1);
                if (str[str.Length - 1] == ',')
                    str = str.Remove(str.Length - 1, 1);
            }
            return str;

        }
        /// <summary>
        /// Used for generating sort string.
        /// </summary>
        /// <param name="strName"> The GlobalName of the Sort column.</param>
        /// <param name="bAcsend"> The Acsend order or Descend order.</param>
        public void UpdateSortString(string strName, bool bAcsend)
        {
            string strAcsend = strName + (bAcsend ? " ASC" : " DESC");
            string strDesend = strName + (!bAcsend ? " ASC" : " DESC");

            if (!MultiSorted)
                SortSpecification = strAcsend;
            else
            {
                if (SortSpecification.IndexOf(strAcsend, StringComparison.Ordinal) < 0)
                {
                    if (SortSpecification.IndexOf(strDesend, StringComparison.Ordinal) < 0)
                    {
                        if (SortSpecification.Length != 0)
                            strAcsend += ",";
                        SortSpecification = strAcsend + SortSpecification;
                    }
                    else
                    {
                        SortSpecification = ReplaceColFromSortString(SortSpecification, strName, strAcsend);
                    }
                }
                else
                {
                    SortSpecification = ReplaceColFromSortString(SortSpecification, strName, strDesend);
                }
            }
            ReportView.Sort = SortSpecification;
            ReportView.Resort();
        }
        /// <summary>
        /// Return all GlobalName of DisplayingFields
        /// </summary>
        /// <returns></returns>
        public Collection<String> GetDisplayingFieldsGlobalName()
        {
            Collection<string> retVal = new Collection<string>();

            foreach (IDxColumn2 dxcol in this)
            {
                string strGlobalName = dxcol.GlobalName;
                if (((dxcol.Flags & DxColumnFlags.InternalUse) == 0) && ((dxcol.Flags & DxColumnFlags.Hidden) == 0))
                {
                    retVal.Add(strGlobalName);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Return all DisplayName of DisplayingFields
        /// </summary>
        /// <returns></returns>
        public Collection<String> GetDisplayingFieldsDispName()
        {
            Collection<string> retVal = new Collection<string>();
            foreach (IDxColumn2 dxcol in this)
            {
                string strDispName = dxcol.DisplayName;
                if (((dxcol.Flags & DxColumnFlags.InternalUse) == 0) && ((dxcol.Flags & DxColumnFlags.Hidden) == 0))
                {
                    retVal.Add(strDispName);
                }
            }
            return retVal;
        }
        /// <summary>
        /// Return true if the dxcol could be combine in summary
        /// </summary>
        /// <param name="nColIndex"></param>
        /// <returns></returns>
        public bool CanCombineSum(Int32 nColIndex)
        {
            if (nColIndex < 0 || nColIndex > Count - 1)
            {
                // Only Long or Double columns can be summed, and the count column and merge keys
                // never can.
                throw new ArgumentException();
            }
            DataType datatype = GetAcadDataType(RawReportData.Columns[this[nColIndex].GlobalName].DataType);
            if ((datatype == DataType.Long || datatype == DataType.Double)
                && IsCountCol(nColIndex) == false
                && IsExternalKeyCol(nColIndex) == false)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Return true if the dxcol could be combine in summary
        /// </summary>
        /// <param name="strGlobalColName"></param>
        /// <returns></returns>
        public bool CanCombineSum(string strGlobalColName)
        {
            int nColIndex = IndexOf(strGlobalColName);
            return CanCombineSum(nColIndex);
        }
        /// <summary>
        /// Sorting the  m_ColLists the same with the name list
        /// </summary>
        /// <param name="list"></param>
        public void ChangeColumnPos(List<String> list)
        {
            if (list.Count != m_ColLists.Count)
                return;
            // we don't use index here
            // because the colList may be modified when calling IndexOf()
            int pos = 0;
            foreach (String strGlobalName in list)
            {
                int oldIndex = IndexOf(strGlobalName);
                IDxColumn2 dxcol = this[oldIndex];
                m_ColLists.Remove(dxcol);
                m_ColLists.Insert(pos++, dxcol);
            }
        }
        /// <summary>
        /// Add a filter for a column.
        /// </summary>
        /// <param name="strFilter">the filter string of a datacolumn,look as:"Column Name" = Value
        /// Exception: ArgumentException
        /// ArgumentNullException
        /// </param>
        public bool AddFilter(Int32 nColIndex, String strFilter)
        {
            if (nColIndex < 0 && nColIndex >= Count)
            {
                throw new ArgumentException();
            }
            if (strFilter == null || strFilter.Length == 0)
            {
                throw new ArgumentNullException();
            }
            bool bTablePersistent = BeginDataTablePersistentOperation();

            DxColumn2 col = this[nColIndex] as DxColumn2;
            String strOldFilter = col.Filter;
            String strOldSpecification = ReportView.RowFilter;
            col.Filter = strFilter;
            bool bSuccess = true;
            // If the combined filter does not parse, the view, the report's and the column's filter
            // go back to their previous values.
            try
            {
                IntegrateFilters();
                ReportView.RowFilter = m_strFilter;
            }
            catch (InvalidExpressionException)
            {
                ReportView.RowFilter = strOldSpecification;
                m_strFilter = strOldSpecification;
                // go back
                col.Filter = strOldFilter;
                bSuccess = false;
            }

            if (bTablePersistent)
                EndDataTablePersistentOperation();
            return bSuccess;
        }
        /// <summary>
        /// Remove filter at specific column.
        /// </summary>
        /// <param name="nColIndex">column index.</param>
        /// <exception cref="System.ArgumentException">If nColIndex is out of range.</exception>
        public void RemoveFilter(Int32 nColIndex)
        {
            if (nColIndex < 0 && nColIndex >= Count)
            {
                throw new ArgumentException();
            }
            bool bTablePersistent = BeginDataTablePersistentOperation();

            this[nColIndex].Filter = "";

            IntegrateFilters();

            ReportView.RowFilter = m_strFilter;

            if (bTablePersistent)
                EndDataTablePersistentOperation();
        }
        /// <summary>
        /// Join up all filter of columns.
        /// </summary>
        public void IntegrateFilters()
        {
            m_strFilter = "";
            foreach (IDxColumn2 col in this)
            {
                if (col.Filter.Length != 0)
                {
                    if (m_strFilter.Length != 0)
                        m_strFilter += " AND ";
                    m_strFilter += col.Filter;
                }
            }
            ReportView.RowFilter = m_strFilter;
        }
        /// <summary>
        /// if filter set returns true
        /// </summary>
        /// <returns>bool</returns>
        public bool HasFilters()
        {
            return (m_strFilter.Length != 0);
        }

        /// <summary>
        /// Clear all specifications of column filters and also clear up their own filter settings
        /// </summary>
        public void ResetAllFilters()
        {
            bool bTablePersistent = BeginDataTablePersistentOperation();

            m_strFilter = "";
            foreach (IDxColumn2 col in this)
            {
                col.Filter = "";
            }

            ReportView.RowFilter = m_strFilter;

            if (bTablePersistent)
                EndDataTablePersistentOperation();
        }
        /// <summary>
        /// Add a footer to the corret table or view
        /// </summary>
        /// <param name="nColIndex">
        /// the index of the column, which summary will use.
        /// </param>
        /// <param name="mode">
        /// the enumeration of how to record identity.
        /// </param>
        public void AddFooter(int nColIndex, DxSubTotalMode mode)
        {
            if (nColIndex < 0 && nColIndex >= Count)
            {
                throw new ArgumentException();
            }
            object objSub = null;
            Type t = RawReportData.Columns[this[nColIndex].GlobalName].DataType;
            switch (mode)
            {
                case DxSubTotalMode.Average:
                    int nCount = 0;
                    double dbSub = 0;
                    foreach (DataRowView row in ReportView)
                    {
                        if (row[this[nColIndex].GlobalName] != null
                                && row[this[nColIndex].GlobalName].ToString().Length > 0
                                && row.Row.RowState != DataRowState.Detached)
                        {
                            dbSub += (Double)Convert.ChangeType(
                                row[this[nColIndex].GlobalName], typeof(Double));
                            nCount++;
                        }
                    }
                    if (nCount == 0)
                        objSub = dbSub;
                    else
                        objSub = dbSub / nCount;
                    break;
                case DxSubTotalMode.Max:
                    double dbMax = Double.MinValue;
                    bool rowEnumerated = false;
                    foreach (DataRowView row in ReportView)
                    {
                        if (row[this[nColIndex].GlobalName] != null
                            && row[this[nColIndex].GlobalName].ToString().Length > 0
                            && row.Row.RowState != DataRowState.Detached)
                        {
                            rowEnumerated = true;
                            double dbValue = (Double)(Convert.ChangeType(
                                row[this[nColIndex].GlobalName], typeof(Double)));
                            if (dbMax < dbValue)
                                dbMax = dbValue;
                        }
                    }
                    if (!rowEnumerated)
                        dbMax = 0.0;
                    objSub = dbMax;
                    break;
                case DxSubTotalMode.Min:
                    rowEnumerated = false;
                    double dbMin = Double.MaxValue;
                    foreach (DataRowView row in ReportView)
                    {
                        if (row[this[nColIndex].GlobalName] != null
                            && row[this[nColIndex].GlobalName].ToString().Length > 0
                            && row.Row.RowState != DataRowState.Detached)
                        {
                            rowEnumerated = true;
                            double dbValue = (Double)(Convert.ChangeType(
                                row[this[nColIndex].GlobalName], typeof(Double)));
                            if (dbMin > dbValue)
                                dbMin = dbValue;
                        }
                    }
                    if (!rowEnumerated)
                        dbMin = 0.0;
                    objSub = dbMin;
                    break;
                case DxSubTotalMode.Sum:
                    dbSub = 0;
                    foreach (DataRowView row in ReportView)
                    {
                        if (row[this[nColIndex].GlobalName] != null
                            && row[this[nColIndex].GlobalName].ToString().Length > 0
                            && row.Row.RowState != DataRowState.Detached)
                            dbSub += (Double)Convert.ChangeType(
                                row[this[nColIndex].GlobalName], typeof(Double));
                    }
                    objSub = dbSub;
                    break;
                default:
                    throw new ArgumentException();
            }
            DataRowView drvNew = null;
            // Checked before this column's mode is set, so a new row is added only when no footer
            // exists yet.
            if (!HasSubTotalRow)
            {
                ReportView.AllowNew = true;
                drvNew = ReportView.AddNew();
            }
            else
                drvNew = ReportView[ReportView.Count - 1];

            // The edit is left open so the row stays a view-level pending row.
            drvNew.BeginEdit();
            drvNew[this[nColIndex].GlobalName] = Convert.ChangeType(objSub, t);
            this[nColIndex].SubTotalMode = mode;
        }
        /// <summary>
        /// Remove exsisting footer at a specific column.
        /// </summary>
        /// <param name="nColIndex">
        /// the index of column.
        /// </param>
        /// <exception cref= "System.ArgumentException">
        /// if nColIndex is out of range.
        /// </exception>
        public void RemoveFooter(int nColIndex)
        {
            if (nColIndex < 0 && nColIndex >= Count)
            {
                throw new ArgumentException();
            }
            if (this[nColIndex].SubTotalMode == DxSubTotalMode.None)
                return;
            this[nColIndex].SubTotalMode = DxSubTotalMode.None;

            if (ReportView.Count > 0)
            {
                // The cell is cleared in the shared subtotal row, and the row is deleted only when
                // no column still has a footer.
                ReportView[ReportView.Count - 1][this[nColIndex].GlobalName] = DBNull.Value;
                if (!HasSubTotalRow)
                    ReportView.Delete(ReportView.Count - 1);
            }
        }

        /// <summary>
        /// Remove the link generated by latest merge procedure.
        /// </summary>
        public void RemovePreviousLink()
        {
            RemovePreviousLink(true);
        }

        /// <summary>
        /// Remove the link generated by latest merge procedure.
        /// </summary>
        /// <param name="bAutoSort"></param>
        public void RemovePreviousLink(bool bAutoSort)
        {
            if (m_MergeSettingList == null)
                return;

            int nLastSettingIndex = m_MergeSettingList.Count - 1;

            if (nLastSettingIndex >= 0)
            {
                MergeSetting setting = m_MergeSettingList[nLastSettingIndex];
                DxReport newDxReport = setting.Report;
                RefreshReportUse(newDxReport, true);

                int nIndex = IndexOf(setting.ExtractedDataKey);
                this[nIndex].Flags &= ~DxColumnFlags.ExternalLinkCol;
                m_MergeSettingList.RemoveAt(nLastSettingIndex);
            }
            if (bAutoSort)
                AutoSortReport();
        }

        /// <summary>
        /// Remove the link and exec merge procedure with specific setting.
        /// </summary>
        /// <param name="mergeSetting">
        /// The MergeSetting object used in merging.
        /// </param>
        public void MergeTableRemovePrevious(MergeSetting mergeSetting)
        {
            if (m_MergeSettingList != null
             && m_MergeSettingList.Count > 0)
                RemovePreviousLink(false);
            MergeTable(mergeSetting);
            AutoSortReport();
        }

        /// <summary>
        /// Returns strName if no other column shows it; otherwise strName2, strName3 and so on. The
        /// column named by strColumnFor is ignored, so a column can keep its own name.
        /// </summary>
        public string GetColDispNameFor(string strName, string strColumnFor)
        {
            string strNewName = strName;
            int i = 2;
            while (true)
            {
                bool bConflickName = false;
                foreach (IDxColumn2 col in this)
                {
                    if ((String.Compare(col.DisplayName, strNewName, StringComparison.Ordinal) == 0)
                        && String.Compare(col.GlobalName, strColumnFor, StringComparison.Ordinal) != 0)
                    {
                        bConflickName = true;
                        break;
                    }

                }
                if (bConflickName == false)
                {
                    return strNewName;
                }
                else
                {
                    strNewName = strName + i.ToString();
                    i++;
                }
            }
        }

        /// <summary>
        /// Make sure that no columns and finder have the same name.
        /// </summary>
        /// <param name="strName">Column name which may be used.</param>
        /// <returns> A avalible column name based on strName.</returns>
        public string GetColDispName(string strName)
        {
            return GetColDispNameFor(strName, "");
        }
        /// <summary>
        /// Adds each combined column's value into tbl. Values that are null or not numeric are
        /// skipped.
        /// </summary>
        private void AddOneRowToSum(Hashtable tbl, DataRow row)
        {
            foreach (IDxColumn2 dxCol in this)
            {
                if (dxCol.CombineMode != DxCombineMode.Separate)
                {
                    double nVal = 0;
                    if (row[dxCol.GlobalName] != DBNull.Value)
                    {
                        try
                        {
                            nVal = (double)Convert.ChangeType(
                                                 row[dxCol.GlobalName],
                                         typeof(double));
                        }
                        catch
                        {
                            continue;
                        }

                        if (!tbl.ContainsKey(dxCol.GlobalName))
                            tbl[dxCol.GlobalName] = nVal;
                        else
                            tbl[dxCol.GlobalName] = (double)tbl[dxCol.GlobalName] + nVal;
                    }
                }
            }
        }
        /// <summary>
        /// Concatenates the grouping columns' text. Doubles are rounded to 4 places, so 1.00001 and
        /// 1.00004 group together. An empty value adds "\a" so it still takes up a position, and
        /// each value ends with "\0" so that neighbouring values cannot run into each other.
        /// </summary>
        private string GetRowHashCode(DataRow dr)
        {
            string val = "";
            for (int n = 0; n < m_ColLists.Count; n++)
            {
                IDxColumn2 dxCol = m_ColLists[n];
                if ((dxCol.Flags & DxColumnFlags.InternalUse) != DxColumnFlags.InternalUse
                    && (dxCol.Flags & DxColumnFlags.Count) != DxColumnFlags.Count
                    && (dxCol.CombineMode != DxCombineMode.Sum)
                    && (!IsFormulaCol(dxCol.GlobalName)))
                {
                    Type colType = dr[dxCol.GlobalName].GetType();
                    string sData = "";
                    if (colType == typeof(float) || colType == typeof(double))
                    {
                        sData = Math.Round(Convert.ToDouble(dr[dxCol.GlobalName]), 4).ToString();
                    }
                    else
                        sData = dr[dxCol.GlobalName].ToString();

                    val += (String.IsNullOrEmpty(sData) ? "\a" : sData) + "\0";
                }
            }
            return val;
        }

        /// <summary>
        /// Aggregate identical rows and do sum if required.
        /// </summary>
        public void AggregateIdenticalRows()
        {
            // No count column means no grouping.
            if (GetCountColIndex() == -1)
                return;
            // Returns to the unaggregated baseline first, so aggregating twice does not double the
            // sums.
            if (m_bInAggregateMode)
                UnAggregateIdenticalRows();

            Hashtable tblFooters = RemoveAllColumnsFooter();
            // Accepting before the deletes means the rows are only marked Deleted; RejectChanges
            // can restore them later.
            RawReportData.AcceptChanges();

            List<int> removelist = new List<int>();
            Dictionary<string, Hashtable> sumdict = new Dictionary<string, Hashtable>();

            HandleIdenticalRows(removelist, sumdict);

            RawReportData.AcceptChanges();
            // remove unneeded rows. 
            removelist.Sort();
            removelist.Reverse();
            foreach (Int32 i in removelist)
            {
                RawReportData.Rows[i].Delete();
            }

            // Update sum rows
            for (int i = 0; i < RawReportData.Rows.Count; i++)
            {
                DataRow dr = RawReportData.Rows[i];
                if ((dr.RowState & DataRowState.Deleted) != 0)
                    continue;
                string hash = GetRowHashCode(dr);
                // Every surviving row's hash was added to sumdict in HandleIdenticalRows.
                Hashtable tblSum = sumdict[hash];
                if (tblSum != null)
                {
                    foreach (string strGlobalName in tblSum.Keys)
                    {
                        try
                        {
                            dr[strGlobalName] = Convert.ChangeType(tblSum[strGlobalName],
                            RawReportData.Columns[strGlobalName].DataType);

                        }
                        catch
                        {
                        }
                    }
                }
            }

            UpdateFormualColsWithSummedCol();

            m_bInAggregateMode = true;

            RefreshAllFooters(tblFooters);
        }

        /// <summary>
        /// Remove sum and aggregation in Raw data.
        /// </summary>
        public void UnAggregateIdenticalRows()
        {
            if (m_bInAggregateMode)
            {
                Hashtable htFooters = RemoveAllColumnsFooter();
                // This undoes the deletions and sums made since the last AcceptChanges.
                RawReportData.RejectChanges();

                int nCountColIndex = GetCountColIndex();
                // ErrorStatus 335 is raised when there is no count column to reset.
                if (nCountColIndex < 0)
                    throw new Autodesk.AutoCAD.Runtime.Exception((ErrorStatus)335);

                string strCountColName = this[nCountColIndex].GlobalName;
                for (int i = 0; i < RawReportData.Rows.Count; i++)
                {
                    RawReportData.Rows[i][strCountColName] = 1;
                }

                UpdateFormualColsWithCount();
                RawReportData.AcceptChanges();
                m_bInAggregateMode = false;
                RefreshAllFooters(htFooters);
            }
        }

        /// <summary>
        /// Return the column name corresponds to the key in hashtable, formore information, see the comments to ValidateColumnNames.
        /// </summary>
        /// <returns> The actual column name in RawReportData, throws if not found.</returns>
        public string GetGlobalNameFromRawTableColName(string strName)
        {
            if (m_invalidColumnNames.ContainsKey(strName))
                return m_invalidColumnNames[strName];
            else if (IndexOf(strName) < 0)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);
            else
                return strName;
        }

        /// <summary>
        /// Get the real column name in RawRaportData by globalName, for more information, see the comments to ValidateColumnNames.
        /// </summary>
        /// <returns> The key in hashtable, throws if not found.</returns>
        public string GetRawTableColNameFromGlobalName(string strName)
        {

            if (m_invalidColumnNames.ContainsValue(strName))
            {
                foreach (string key in m_invalidColumnNames.Keys)
                {
                    if (m_invalidColumnNames[key] == strName)
                        return key;
                }
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);
            }
            else if (IndexOf(strName) < 0)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);
            else
                return strName;
        }

        /// <summary>
        /// Returns true if a report has be extracted.
        /// </summary>
        /// <returns></returns>
        public bool HasExtracted()
        {
            if (m_rawReportTable == null || m_rawReportTable.Columns.Count == 0)
                return false;

            return true;
        }
        /// <summary>
        ///  Returns the collection of cols which has been hidden.
        /// </summary>
        public List<IDxColumn2> GetHiddenCols()
        {
            List<IDxColumn2> dxcols = new List<IDxColumn2>();
            foreach (IDxColumn2 col in this)
            {
                if ((col.Flags & DxColumnFlags.Hidden) != 0)
                    dxcols.Add(col);

            }
            return dxcols;
        }
        /// <summary>
        ///  used for ttr, get the name column index, return the index.
        ///  Returns -1 if not found.
        /// </summary>
        public Int32 GetNameColIndex()
        {
            Int32 nIndex = 0;
            foreach (IDxColumn2 col in this)
            {
                if (col.GlobalName == "AcDxObjectTypeName")
                    return nIndex;
                nIndex++;

            }
            return -1;
        }
        /// <summary>
        ///  used for ttr, get the name column index, return the index.
        ///  Returns -1 if not found.
        /// </summary>
        public Int32 GetGlobalNameColIndex()
        {
            Int32 nIndex = 0;
            foreach (IDxColumn2 col in this)
            {
                if (col.GlobalName == "AcDxObjectTypeGlobalName")
                    return nIndex;
                nIndex++;

            }
            return -1;
        }
        /// <summary>
        /// Dispaly one column by its globalName.
        /// </summary>
        /// <param name="globalName"> the global name of column </param>
        public void ShowColumn(string globalName)
        {
            int index = IndexOf(globalName);
            ShowColumn(index);
        }
        /// <summary>
        /// Return the visible status of a column.
        /// </summary>
        /// <param name="globalName"> the global name of column </param>
        /// <returns>true if the column is visible</returns>
        public bool IsColumnVisible(string globalName)
        {
            int index = IndexOf(globalName);
            return IsColumnVisible(index);
        }
        /// <summary>
        /// Return the visible status of a column.
        /// Exception: ArgumentException
        /// </summary>
        /// <param name="nColIndex"> the index of column in report </param>
        /// <returns>true if the column is visible</returns>
        public bool IsColumnVisible(Int32 nColIndex)
        {
            if (nColIndex < 0 && nColIndex >= Count)
            {
                throw new ArgumentException();
            }
            return (!((this[nColIndex].Flags & DxColumnFlags.Hidden) == DxColumnFlags.Hidden))
                   && (!((this[nColIndex].Flags & DxColumnFlags.InternalUse) == DxColumnFlags.InternalUse));
        }
        /// <summary>
        /// Return invalid characters for column name in DataTable class
        /// </summary>
        /// <returns>array of chars</returns>
        public static char[] GetInvalidCharsForDispName()
        {
            return m_arInvalidChars;
        }

        /// <summary>
        /// used for CmChanging EventHandler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CmChanging_EventHandler(object sender, CombineModeChangingEventArgs e)
        {
            DxColumn2 dxcol = sender as DxColumn2;
            if (dxcol == null)
                throw new Exception();

            if (!CanCombineSum(dxcol.GlobalName))
            {
                e.Cancel = true;
                return;
            }
        }
        /// <summary>
        /// used for CmChanged EventHandler
        /// </summary>
        private void CmChanged_EventHandler(object sender, CombineModeChangedEventArgs e)
        {

            if (!m_bInAggregateMode)
                return;

            bool bNeedSetSortingFlag = false;
            if (ReportView.ResortEnabled)
            {
                ReportView.ResortEnabled = false;
                bNeedSetSortingFlag = true;
            }
            AggregateIdenticalRows();

            if (bNeedSetSortingFlag)
            {
                ReportView.ResortEnabled = true;
            }
        }
        #endregion

    }
}
