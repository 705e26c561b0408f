// Stand-in for the host CAD program's tables, data links and data-link engine. A Cell linked to
// a DataLink is filled by the adapter that the providers registered with DataAdapterManager give
// for the link's adapter id; the host's own spreadsheet adapter (ClosedXML) is always there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using ClosedXML.Excel;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum UpdateOption { None = 0, SkipFormat = 0x20000, UpdateRowHeight = 0x40000, UpdateColumnWidth = 0x80000, AllowSourceUpdate = 0x100000, ForceFullSourceUpdate = 0x200000, OverwriteContentModifiedAfterUpdate = 0x400000, OverwriteFormatModifiedAfterUpdate = 0x800000, ForPreview = 0x1000000, IncludeXrefs = 0x2000000, SkipFormatAfterFirstUpdate = 0x4000000 }
    public enum UpdateDirection { SourceToData = 1, DataToSource = 2 }
    public enum UpdateAction { None = 0, DoNothing = 1, UpdateData = 2 }
    public enum PathOption { Unknown = 0, AbsolutePath = 1, RelativePath = 2, NoPath = 3, PathAndFile = 4 }
    [Flags]
    public enum DataLinkGetSourceContext { Unknown = 0, Etransmit = 1, XrefManager = 2, FileWatcher = 3, Other = 4, OrignalPath = 0x100 }
    public enum FormatOption { ForEditing = 1, ForExpression = 2, UseMaximumPrecision = 4, IgnoreMtextFormat = 8 }

    /// <summary>
    /// Data types of table values. Both name sets are used; each pair is the same value.
    /// </summary>
    public enum DataType
    {
        Unknown = 0,
        Long = 1, Int32 = 1,
        Double = 2,
        String = 4, CharString = 4,
        Date = 8,
        Point = 0x10, Point3d = 0x20, ObjectId = 0x40, Buffer = 0x80, ResultBuffer = 0x100, General = 0x200,
    }

    public class DataLink : DBObject
    {
        public string Name { get; set; } = "";
        public string DataAdapterId { get; set; } = "";
        public string ConnectionString { get; set; } = "";
        public bool IsValid => DataAdapterManager.GetDataAdapter(DataAdapterId)?.IsValid(this) == true;
        public bool IsWriteEnabled => true;
    }

    public class DataAdapterSourceFilesException : Runtime.Exception
    {
        public DataAdapterSourceFilesException(ErrorStatus status, ArrayList sourceFiles) : base(status) { }
    }

    /// <summary>A data-link adapter: makes and fills the linked data of a data link.</summary>
    public abstract class DataAdapter
    {
        public abstract string DataAdapterId { get; }
        public abstract string Description { get; }
        public abstract string Name { get; }
        public abstract bool IsValid(DataLink dataLink);
        public abstract LinkedData CreateDataObject(DataLink dataLink);
        public abstract void Update(DataLink dataLink, LinkedData data, UpdateDirection direction, UpdateOption option);
        public abstract ArrayList GetSourceFiles(DataLink dataLink, DataLinkGetSourceContext context);
        public abstract void RepathSourceFiles(DataLink dataLink, string basePath, PathOption option);
        public abstract void SourceFileModified(DataLink dataLink, string modifiedFile, out UpdateAction action);
    }

    public abstract class DataAdapterProvider
    {
        public abstract DataAdapter GetDataAdapter(string adapterId);
    }

    /// <summary>
    /// The host's own spreadsheet adapter: reads a range of a .xlsx file. Its connection string is
    /// "file!sheet!range", e.g. C:\x\parts.xlsx!Sheet1!A1:B4; without the range the sheet's used
    /// range, without the sheet the first sheet. Column names are the sheet's column letters.
    /// A link to it is added to the drawing's data-link dictionary (Database.DataLinkDictionaryId).
    /// </summary>
    public sealed class SpreadsheetDataAdapter : DataAdapter
    {
        public const string AdapterId = "Host.SpreadsheetDataAdapter";
        public override string DataAdapterId => AdapterId;
        public override string Description => "Spreadsheet (.xlsx) range";
        public override string Name => "Spreadsheet";

        static string[] Parts(DataLink link) => link.ConnectionString.Split('!');

        public override bool IsValid(DataLink dataLink) => File.Exists(Parts(dataLink)[0]);
        public override LinkedData CreateDataObject(DataLink dataLink) => new LinkedTableData();

        public override void Update(DataLink dataLink, LinkedData data, UpdateDirection direction, UpdateOption option)
        {
            if (direction != UpdateDirection.SourceToData)
                throw new Runtime.Exception(ErrorStatus.NotApplicable);
            string[] parts = Parts(dataLink);
            using (var book = new XLWorkbook(parts[0]))
            {
                IXLWorksheet sheet = parts.Length > 1 ? book.Worksheet(parts[1]) : book.Worksheet(1);
                IXLRange range = parts.Length > 2 ? sheet.Range(parts[2]) : sheet.RangeUsed();
                data.DeleteRow(0, data.NumberOfRows);
                data.DeleteColumn(0, data.NumberOfColumns);
                if (range == null)
                    return;
                data.AppendColumn(range.ColumnCount());
                data.AppendRow(range.RowCount());
                for (int c = 0; c < range.ColumnCount(); c++)
                {
                    (data as LinkedTableData)?.SetColumnName(c, range.Cell(1, c + 1).WorksheetColumn().ColumnLetter());
                    for (int r = 0; r < range.RowCount(); r++)
                    {
                        XLCellValue v = range.Cell(r + 1, c + 1).Value;
                        data.SetValue(r, c, v.IsNumber ? v.GetNumber() : v.IsBoolean ? v.GetBoolean() : v.IsDateTime ? v.GetDateTime()
                            : v.IsBlank ? null : (object)v.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
        }

        public override ArrayList GetSourceFiles(DataLink dataLink, DataLinkGetSourceContext context) => new ArrayList { Parts(dataLink)[0] };

        /// <summary>Nothing in the plug-in repaths a spreadsheet link.</summary>
        public override void RepathSourceFiles(DataLink dataLink, string basePath, PathOption option) => throw new NotSupportedException();

        public override void SourceFileModified(DataLink dataLink, string modifiedFile, out UpdateAction action) => action = UpdateAction.UpdateData;
    }

    /// <summary>
    /// The host's registry of data-link adapter providers: the host's own spreadsheet adapter
    /// answers its id; for any other id the registered providers are asked in turn.
    /// </summary>
    public static class DataAdapterManager
    {
        static readonly List<DataAdapterProvider> s_providers = new List<DataAdapterProvider>();
        static readonly SpreadsheetDataAdapter s_spreadsheet = new SpreadsheetDataAdapter();

        public static void RegisterAdapterProvider(DataAdapterProvider provider)
        {
            if (provider != null && !s_providers.Contains(provider))
                s_providers.Add(provider);
        }

        public static void UnregisterAdapterProvider(DataAdapterProvider provider) => s_providers.Remove(provider);

        /// <summary>The data-link engine: the link's adapter makes and fills the linked data.</summary>
        internal static LinkedData Read(ObjectId dataLinkId, ErrorStatus noLink, UpdateDirection direction, UpdateOption option)
        {
            var link = dataLinkId.Object as DataLink ?? throw new Runtime.Exception(noLink);
            DataAdapter adapter = GetDataAdapter(link.DataAdapterId) ?? throw new Runtime.Exception(ErrorStatus.DataLinkSourceNotFound);
            LinkedData data = adapter.CreateDataObject(link);
            adapter.Update(link, data, direction, option);
            return data;
        }

        public static DataAdapter GetDataAdapter(string adapterId)
        {
            if (adapterId == SpreadsheetDataAdapter.AdapterId)
                return s_spreadsheet;
            foreach (DataAdapterProvider provider in s_providers)
            {
                DataAdapter adapter = provider.GetDataAdapter(adapterId);
                if (adapter != null)
                    return adapter;
            }
            return null;
        }
    }

    public class LinkedData : DisposableWrapper
    {
        protected readonly List<List<object>> m_cells = new List<List<object>>();
        protected int m_columns;

        public int NumberOfRows => m_cells.Count;
        public int NumberOfColumns => m_columns;

        public void AppendRow(int count)
        {
            for (int i = 0; i < count; i++)
                m_cells.Add(new List<object>(new object[m_columns]));
        }

        public void AppendColumn(int count)
        {
            m_columns += count;
            foreach (var row in m_cells)
                row.AddRange(new object[count]);
        }

        public void DeleteRow(int index, int count) => m_cells.RemoveRange(index, count);

        public void DeleteColumn(int index, int count)
        {
            m_columns -= count;
            foreach (var row in m_cells)
                row.RemoveRange(index, count);
        }

        public void SetValue(int row, int column, object value) => m_cells[row][column] = value;
        public object GetValue(int row, int column) => m_cells[row][column];
        public object GetValue(int row, int column, int content, FormatOption option) => m_cells[row][column] ?? "";
    }

    public class LinkedTableData : LinkedData
    {
        readonly List<string> m_columnNames = new List<string>();

        public string GetColumnName(int column) => column < m_columnNames.Count ? m_columnNames[column] : "";

        /// <summary>Binds the link to a cell and, with update, reads the link's source into this data.</summary>
        public void SetDataLink(int row, int column, ObjectId dataLinkId, bool update)
        {
            if (!(dataLinkId.Object is DataLink))
                throw new Runtime.Exception(ErrorStatus.InvalidInput);
            if (!update)
                return;
            LinkedData source = DataAdapterManager.Read(dataLinkId, ErrorStatus.InvalidInput, UpdateDirection.SourceToData, UpdateOption.None);
            m_cells.Clear();
            m_columns = 0;
            AppendColumn(source.NumberOfColumns);
            AppendRow(source.NumberOfRows);
            for (int r = 0; r < source.NumberOfRows; r++)
                for (int c = 0; c < source.NumberOfColumns; c++)
                    SetValue(r, c, source.GetValue(r, c));
            m_columnNames.Clear();
            if (source is LinkedTableData table)
                m_columnNames.AddRange(table.m_columnNames);
        }

        protected internal void SetColumnName(int column, string name)
        {
            while (m_columnNames.Count <= column)
                m_columnNames.Add("");
            m_columnNames[column] = name;
        }
    }

    public class FormattedTableData : LinkedTableData { }

    public class TableContent : FormattedTableData { }

    public class Cell
    {
        readonly Table m_table;
        readonly int m_row, m_column;
        internal Cell(Table table, int row, int column) { m_table = table; m_row = row; m_column = column; }

        public object Value
        {
            get => m_table.m_values[m_row][m_column];
            set => m_table.m_values[m_row][m_column] = value;
        }
        public bool? IsLinked => !DataLink.IsNull;
        public ObjectId DataLink
        {
            get => m_table.m_links.TryGetValue(Tuple.Create(m_row, m_column), out var id) ? id : ObjectId.Null;
            set => m_table.m_links[Tuple.Create(m_row, m_column)] = value;
        }

        /// <summary>
        /// The host's data-link engine: the link's adapter makes and fills the linked data, which
        /// is written into the table from this cell on; the table is sized to fit it.
        /// </summary>
        public void UpdateDataLink(UpdateDirection direction, UpdateOption option)
        {
            LinkedData data = DataAdapterManager.Read(DataLink, ErrorStatus.DataLinkNotFound, direction, option);
            m_table.SetSize(m_row + data.NumberOfRows, m_column + data.NumberOfColumns);
            if (m_table.Database != null)
                m_table.Database.Dbmod = 1;
            for (int r = 0; r < data.NumberOfRows; r++)
                for (int c = 0; c < data.NumberOfColumns; c++)
                    m_table.m_values[m_row + r][m_column + c] = data.GetValue(r, c);
        }
    }

    public class CellRange
    {
        readonly Table m_table;
        internal CellRange(Table table) { m_table = table; }
        public Cell this[int row, int column] => new Cell(m_table, row, column);
    }

    public class RowsCollection
    {
        readonly Func<int> m_count;
        internal RowsCollection(Func<int> count) { m_count = count; }
        public int Count => m_count();
    }

    public class Table : BlockReference
    {
        internal readonly List<List<object>> m_values = new List<List<object>>();
        internal readonly Dictionary<Tuple<int, int>, ObjectId> m_links = new Dictionary<Tuple<int, int>, ObjectId>();
        int m_columns;

        public Table()
        {
            Rows = new RowsCollection(() => m_values.Count);
            Columns = new RowsCollection(() => m_columns);
            Cells = new CellRange(this);
        }

        public RowsCollection Rows { get; }
        public RowsCollection Columns { get; }
        public CellRange Cells { get; }

        public void SetSize(int rows, int columns)
        {
            while (m_values.Count > rows)
                m_values.RemoveAt(m_values.Count - 1);
            foreach (var row in m_values)
            {
                while (row.Count > columns) row.RemoveAt(row.Count - 1);
                while (row.Count < columns) row.Add(null);
            }
            while (m_values.Count < rows)
                m_values.Add(new List<object>(new object[columns]));
            m_columns = columns;
        }

        /// <summary>The stand-in draws nothing, so there is no regeneration to hold back.</summary>
        public void SuppressRegenerateTable(bool suppress) { }

        public ObjectIdCollection GetDataLink()
        {
            var ids = new ObjectIdCollection();
            foreach (ObjectId id in m_links.Values)
                if (!id.IsNull && !ids.Contains(id))
                    ids.Add(id);
            return ids;
        }
    }

    /// <summary>An object id that also names the xref block it was reached through.</summary>
    public class XrefObjectId
    {
        public XrefObjectId(ObjectId id) { }
        public XrefObjectId(ObjectId xrefBlockId, Handle handle) { }

        /// <summary>
        /// Reads one id from the front of the buffer: a 330 (the id, or the xref block) and, for an
        /// xref, a 5 (the handle inside it). The rest of the buffer is handed back, or null when
        /// nothing is left.
        /// </summary>
        public static XrefObjectId Deserialize(ResultBuffer buffer, ref ResultBuffer rest)
        {
            TypedValue[] values = buffer.AsArray();
            int used = 0;
            XrefObjectId result = null;
            if (values.Length > 0 && values[0].TypeCode == 330)
            {
                used = 1;
                var id = (ObjectId)values[0].Value;
                if (values.Length > 1 && values[1].TypeCode == 5)
                {
                    used = 2;
                    result = new XrefObjectId(id, new Handle(Convert.ToInt64(values[1].Value.ToString(), 16)));
                }
                else
                    result = new XrefObjectId(id);
            }
            else if (values.Length > 0)
                used = 1;
            rest = values.Length > used ? new ResultBuffer(new ArraySegment<TypedValue>(values, used, values.Length - used).ToArray()) : null;
            return result;
        }
    }
}
