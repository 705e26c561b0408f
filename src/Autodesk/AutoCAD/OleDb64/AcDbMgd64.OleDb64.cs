using System;
using System.Collections.Generic;
using System.Data;
using Autodesk.AutoCAD.JsonSerializable;
using OleDb32 = Autodesk.AutoCAD.OleDb32;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using Handle = Autodesk.AutoCAD.DatabaseServices.Handle;

namespace Autodesk.AutoCAD.OleDb64
{
    public enum OleDbType
    {
        /// <summary>
        /// No value has been assigned to the OleDbParameter
        /// </summary>
        Empty = 0,
        /// <summary>
        /// 16-bit signed integer
        /// </summary>
        SmallInt = 2,
        /// <summary>
        /// 32-bit signed integer
        /// </summary>
        Integer = 3,
        /// <summary>
        /// Single-precision floating point
        /// </summary>
        Single = 4,
        /// <summary>
        /// Double-precision floating point
        /// </summary>
        Double = 5,
        /// <summary>
        /// Specifies a currency value ranging from -2^63 (or -
        /// 9,223,372,036,854,775,808) to 2^63-1 (or
        /// +9,223,372,036,854,775,807) with a fixed precision of
        /// 19 digits and a fixed scale of four.
        /// </summary>
        Currency = 6,
        /// <summary>
        /// Date data, stored as a double, whole part of which is the number of
        /// days since December 30, 1899 and fractional part of which is the fraction
        /// of the day.
        /// </summary>
        Date = 7,
        /// <summary>
        /// Null-terminated character string
        /// </summary>
        BSTR = 8,
        /// <summary>
        /// Pointer to an IDispatch interface on a COM object
        /// </summary>
        IDispatch = 9,
        /// <summary>
        /// 32-bit error code
        /// </summary>
        Error = 10,
        /// <summary>
        /// Boolean value
        /// </summary>
        Boolean = 11,
        /// <summary>
        /// OLE/COM Object
        /// </summary>
        Variant = 12,
        /// <summary>
        /// Pointer to IUnknown interface on a COM object
        /// </summary>
        IUnknown = 13,
        /// <summary>
        /// Precise numeric values from -2^63 (or -9,223,372,036,854,775,808)
        /// to 2^63-1 (or +9,223,372,036,854,775,807)
        /// </summary>
        Decimal = 14,
        /// <summary>
        /// 8-bit signed integer
        /// </summary>
        TinyInt = 16,
        /// <summary>
        /// 8-bit unsigned integer
        /// </summary>
        UnsignedTinyInt = 17,
        /// <summary>
        /// 16-bit unsigned integer
        /// </summary>
        UnsignedSmallInt = 18,
        /// <summary>
        /// 32-bit unsigned integer
        /// </summary>
        UnsignedInt = 19,
        /// <summary>
        /// 64-bit signed integer
        /// </summary>
        BigInt = 20,
        /// <summary>
        /// 64-bit unsigned integer
        /// </summary>
        UnsignedBigInt = 21,
        /// <summary>
        /// FILETIME structure (as defined in the Win32 header files)
        /// </summary>
        Filetime = 64,
        /// <summary>
        /// Globally unique identifier (GUID)
        /// </summary>
        Guid = 72,
        /// <summary>
        /// Binary data
        /// </summary>
        Binary = 128,
        /// <summary>
        /// Null-terminated character string
        /// </summary>
        Char = 129,
        /// <summary>
        /// Null-terminated Unicode character string
        /// </summary>
        WChar = 130,
        /// <summary>
        /// Fixed-precision and scale numeric value
        /// </summary>
        Numeric = 131,
        /// <summary>
        /// Database date (yyyymmdd)
        /// </summary>
        DBDate = 133,
        /// <summary>
        /// Database time(hhmmss)
        /// </summary>
        DBTime = 134,
        /// <summary>
        /// Database time stamp (yyyymmddhhmmss[.fffffffff])
        /// </summary>
        DBTimeStamp = 135,
        /// <summary>
        /// PROPVARIANT as defined in objbase.h
        /// </summary>
        PropVariant = 138,
        /// <summary>
        /// Numeric value
        /// </summary>
        VarNumeric = 139,
        /// <summary>
        /// Character string
        /// </summary>
        VarChar = 200,
        /// <summary>
        /// Long string value
        /// </summary>
        LongVarChar = 201,
        VarWChar = 202,
        LongVarWChar = 203,
        /// <summary>
        /// Binary value
        /// </summary>
        VarBinary = 204,
        /// <summary>
        /// Long binary value
        /// </summary>
        LongVarBinary = 205
    }


    public sealed class OleDbParameter
    {
        OleDb32.IOleDbParameter m_Self = null;
        internal OleDb32.IOleDbParameter GetOleDbParameter() => m_Self;
        internal OleDbParameter(OleDb32.IOleDbParameter Self) => m_Self = Self;

        public OleDbParameter(string paramString, OleDbType oleDbType)
            => m_Self = CJetDbMgr.GetJetDbMgr().CreateOleDbParameter(paramString, (int)oleDbType);

        public object Value { get => m_Self.Value; set => m_Self.Value = value; }

        public ParameterDirection Direction { get => (ParameterDirection)m_Self.Direction; set => m_Self.Direction = (int)value; }

    }

    public sealed class OleDbParameterCollection
    {
        OleDb32.IOleDbParameterCollection m_Self = null;
        internal OleDbParameterCollection(OleDb32.IOleDbParameterCollection Self) => m_Self = Self;

        public OleDbParameter Add(string parameterName, OleDbType oleDbType)
        {
            return new OleDbParameter(m_Self.Add(parameterName, (int)oleDbType));
        }

        public OleDbParameter Add(OleDbParameter value)
        {
            return new OleDbParameter(m_Self.AddParam(value.GetOleDbParameter()));
        }
    }

    public sealed class OleDbCommand: IDisposable
    {
        OleDb32.IOleDbCommand m_Self = null;
        internal OleDbCommand(OleDb32.IOleDbCommand Self) => m_Self = Self;
        public OleDbCommand(string cmdText, OleDbConnection connection)
            => m_Self = CJetDbMgr.GetJetDbMgr().CreateOleDbCommand(cmdText, connection.GetOleDbConnection());
        public string CommandText { get => m_Self.CommandText; set => m_Self.CommandText = value; }
    
        public CommandType CommandType { get => (CommandType)m_Self.CommandType; set => m_Self.CommandType = (int)value; }

        public int ExecuteNonQuery() => m_Self.ExecuteNonQuery();


        public void Dispose() => m_Self.Dispose();

        public OleDbParameterCollection Parameters { get => new OleDbParameterCollection(m_Self.Parameters); }
        public OleDbDataReader ExecuteReader() => new OleDbDataReader(m_Self.ExecuteReader());
    }

    public sealed class OleDbConnection : IDisposable
    {
        OleDb32.IOleDbConnection m_Self = null;
        internal OleDb32.IOleDbConnection GetOleDbConnection() => m_Self;
        public OleDbConnection() 
            => m_Self = CJetDbMgr.GetJetDbMgr().CreateOleDbConnection("");
        public OleDbConnection(string connectionString)
            => m_Self = CJetDbMgr.GetJetDbMgr().CreateOleDbConnection(connectionString);

        public void Open() => m_Self.Open();

        public void Close() => m_Self.Close();

        public void Dispose() => m_Self.Dispose();

        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions) => (DataTable)m_Self.GetOleDbSchemaTable(schema, restrictions);

        public OleDbCommand CreateCommand() => new OleDbCommand(m_Self.CreateCommand());

        public ConnectionState State { get => (ConnectionState)m_Self.State; }
    }
}
#if OleDb64_AutoCADDotNetFramework
#pragma warning disable
#endif
namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Describes how the results should be output from the extraction process.
    /// </summary>
    [Flags]
    public enum DxOuputFlags
    {
        None = 0,
        /// <summary>
        /// Indicates that the results should be output to a file.
        /// </summary>
        File = 0x01,
        /// <summary>
        /// Indicates that the results should be output to an AutoCAD table object.
        /// </summary>
        Table = 0x02
    };

    /// <summary>
    /// Describes whether to extract drawing data from nested blocks, xrefed drawings
    /// and whether to extract data only from block definitions.
    /// </summary>
    [Flags]
    public enum ExtractFlags
    {
        None = 0,
        Nested = 0x01,
        Xref = 0x02,
        XrefDependent = 0x04,
        ModelSpaceOnly = 0x08,
        ExtractBlockOnly = 0x010
    };

    [Flags]
    internal enum ExportProgressEventType
    {
        BeginReadFile = 1,
        BeginExport = 2
    }    

    /// <summary>
    /// Kind of floating point value.
    /// </summary>
    [Flags]
    internal enum FloatType
    {
        None = 0,
        Distance = 0x100,
        Angle = 0x200,
        ScaleFactor = 0x400
    }

#region interfaces

    public interface IDxValueFormatter : IJsonSerializable
    {
        object Format(object val);
    }

    interface IDxRealFormatter : IDxValueFormatter
    {
        object UnFormat(string val);
    }

    public enum DxSubTotalMode
    {
        None = 0,
        Sum,
        Average,
        Max,
        Min
    }

    public enum DxCombineMode
    {
        Separate = 0,
        Sum,
    }

    /// <summary>
    /// Describes how to treat a database table column.
    /// </summary>
    [Flags]
    public enum DxColumnFlags
    {
        None = 0x01,
        Hidden = 0x02,
        Formula = 0x04,
        Count = 0x08,
        InternalUse = 0x10,
        ExternalLinkCol = 0x20
    };

    public interface IDxColumn2 : IJsonSerializable
    {
        /// <summary>
        /// Gets the qualified name of the column.
        /// </summary>
        string GlobalName { get; }

        /// <summary>
        /// Gets or sets the column name that will be displayed in the results table.
        /// </summary>
        string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the formula to use to calculate this column's value for each row.
        /// </summary>
        string Formula { get; set; }

        /// <summary>
        /// Gets/Sets the filter to use to restrict the rows on which this column will be shown.
        /// </summary>
        string Filter { get; set; }

        /// <summary>
        /// Gets or sets the format that are applied to data displayed in this column.
        /// </summary>
        FormatInfo FormatInfo { get; set; }

        /// <summary>
        /// Gets/Sets the original format information that are applied to data displayed in this column.
        /// </summary>
        FormatInfo OriginalFormatInfo { get; set; }

        /// <summary>
        /// Gets or sets the (aggregation) operator applied to this column.
        /// </summary>
        DxSubTotalMode SubTotalMode { get; set; }

        /// <summary>
        /// Gets or sets column attributes.
        /// </summary>
        DxColumnFlags Flags { get; set; }

        /// <summary>
        /// Gets or sets the combine mode for multi-valued properties
        /// </summary>
        DxCombineMode CombineMode { get; set; }
    }

    /// <summary>
    /// Property flags.
    /// </summary>
    [Flags]
    public enum PropertyFlags
    {
        None                 = 0,
        UIEnabled            = 0x01,
        Extract              = 0x02,
        Selected             = 0x04,
        Visible              = 0x08,
        ReportOnly           = 0x10,
        FloatTypeDistance    = 0x100,
        FloatTypeAngle       = 0x200,
        FloatTypeScaleFactor = 0x400
    };


    public interface IDxProperty
    {
        /// <summary>
        /// Gets qualified name of the property
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets display name of the property
        /// </summary>
        string DisplayName { get; set; }

        /// <summary>
        /// Gets the data extractor instance that
        /// generates this property.
        /// </summary>
        IDxPropertyExtractor Extractor { get; }

        /// <summary>
        /// Gets the type on which this properties is defined.
        /// </summary>
        System.Type DeclaringType { get; }

        /// <summary>
        /// Gets value of the property
        /// </summary>
        object Value { get; }

        /// <summary>
        /// Creates a new column for this property.
        /// </summary>
        IDxColumn NewColumn();
    }

    public interface IDxPropertyDescriptor : IJsonSerializable
    {
        /// <summary>
        /// Gets global (qualified) name of a property
        /// </summary>
        string GlobalName { get; }

        /// <summary>
        /// Gets or sets display name of a property
        /// </summary>
        string DisplayName { get; set; }

        /// <summary>
        /// Gets the type of a property
        /// </summary>
        System.Type PropertyType { get; }

        /// <summary>
        /// Gets the PropertyDescriptor instance associated with this IDxPropertyDescriptor
        /// instance.
        /// </summary>
        System.ComponentModel.PropertyDescriptor PropertyDescriptor { get; }
        
        /// <summary>
        /// Gets the category
        /// </summary>
        string Category { get; }

        object GetValue(object obj);
    }

    public interface IDxTypeDescriptor: IJsonSerializable
    {
        /// <summary>
        /// Gets the global (qualified) name of a type.
        /// </summary>
        string GlobalName { get; }

        /// <summary>
        /// Gets or set the display name of a type.
        /// </summary>
        string DisplayName { get; set; }

        /// <summary>
        /// Gets list of all property descriptors associated with this object descriptor.
        /// </summary>
        IDxPropertyDescriptor[] Properties { get; }
        
        Dictionary<string, IDxPropertyDescriptor> PropertyMap { get; }

        /// <summary>
        /// Adds extractable properties associated with a database.
        /// </summary>
        void AddProperties(DatabaseWrapper dbw);

        /// <summary>
        /// Adds the given property
        /// </summary>
        void AddProperty(IDxPropertyDescriptor prop);

        /// <summary>
        /// Removes the given property
        /// NOTE: Users shouldn't call this method. This method can be used in extending Drawing Data Extractor.
        /// </summary>
        void RemoveProperty(IDxPropertyDescriptor prop);

        /// <summary>
        /// Gets whether some properties defined in this type use per-instance data
        /// to varying degree. This property can be used to optimize respose time for some AutoCAD
        /// commands.
        /// </summary>
        bool HasPerInstanceProperties { get; }

        /// <summary>
        /// Gets or sets whether this type is acutally used to extract data.
        /// </summary>
        bool IsInUse { get; set; }
                
        /// <summary>
        /// Gets the System.Type corresponding to this IDxTypeDescriptor object.
        /// </summary>
        System.Type Type { get; }

        /// <summary>
        /// Creates a copy of this IDxTypeDescriptor object.
        /// </summary>
        IDxTypeDescriptor CreateCopy(List<string> propGlobalNames);

        /// <summary>
        /// Creates a copy of this IDxTypeDescriptor object.
        /// </summary>
        IDxTypeDescriptor CreateCopy();
    }

    public interface IDxSet : IJsonSerializable, System.Collections.IEnumerable, System.Collections.ICollection
    {
        bool Add(object item);
        bool Remove(object item);
        void Clear();
    }

    public interface IDxFilter : IJsonSerializable
    {
        bool IsOk(object item);
    }

    interface IDxValueListFilter: IDxFilter, System.Collections.IEnumerable
    {
        /// <summary>
        /// Gets or sets whether specified values should be filtered in or out.
        /// </summary>
        bool ValuesAreOk { get; set; }

        bool Contains(object val);
        void Add(object val);
        void Remove(object val);
        void Clear();
        int Count { get; }
    }

    /// <summary>
    /// Defines interface for extractors that can enumerate over entities within a drawing.
    /// </summary>
    public interface IDxDrawingDataExtractor : IJsonSerializable
    {
        /// <summary>
        /// Gets/Sets the settings for the extractor.
        /// </summary>
        IDxDrawingDataExtractorSettings Settings { get; set; }

        /// <summary>
        /// Discovers types and their properties from this drawing and stores them in
        /// IDxDrawingDataExtractor.DscoveredTypesAndProperties collection.
        /// </summary>
        /// <param name="rootdir">root directory to prepend to non-rooted paths\</param>
        bool DiscoverTypesAndProperties(string rootdir);

        /// <summary>
        /// Extracts data from the associated drawing and stores them in
        /// a System.Data.DataTable.
        /// </summary>
        /// <param name="rootdir">root directory to prepend to non-rooted paths\</param>
        bool ExtractData(string rootdir);

        /// <summary>
        /// Gets the List of IDxTypeDescriptor objects discovered from drawings via a call to DiscoverTypesAndProperties.
        /// </summary>
        List<IDxTypeDescriptor> DiscoveredTypesAndProperties { get; }

        /// <summary>
        /// Gets the System.Data.DataTable containing the extracted data. 
        /// </summary>
        System.Data.DataTable ExtractedData { get; }

        event DxProgressHandler OnProgress;
        event DxErrorHandler OnError;
    }

    public interface IDxDrawingDataExtractorSettings : IJsonSerializable
    {
        /// <summary>
        /// Gets/Sets the list of files associated with this DrawingDataExtractor instance.
        /// </summary>
        IDxFileList DrawingList { get; set; }

        /// <summary>
        /// Gets/Sets the list of objects user selected.
        /// </summary>
        List<Handle> SelectedObjects { get; set; }

        /// <summary>
        /// Gets Dictionary that maps block names to associated images.
        /// The extraction process populates this map with information relvant to blocks processed
        /// this way no extra effort is needed to convert blocks to jpg format (if needed.)
        /// </summary>
        Dictionary<string, System.Drawing.Bitmap> BlockToImageMap { get; }

        /// <summary>
        /// Gets/Sets the list of types and their properties this extractor is instructed to handle.
        /// </summary>
        List<IDxTypeDescriptor> SelectedTypesAndProperties { get; set; }

        void SetSelectedTypesAndProperties(List<IDxTypeDescriptor> discoveredTypesAndProps,
                                           List<string> selectedTypeNames, List<string> selectedPropertyNames);
        /// <summary>
        /// Gets/Sets the extraction option.
        /// </summary>
        ExtractFlags ExtractFlags { get; set; }
    }

    [Flags]
    public enum DisplayOptions
    {
        None = 0,
        Block = 0x01,
        NonBlock = 0x02,
        BlockWithoutAttribute = 0x04,
        DisplayUsedTypesOnly = 0x08,
        IncludeCurrentDrawing = 0x10
    };


    public delegate void DxProgressHandler(object sender, DxProgressEventArgs ea);

    /// <summary>
    /// Describes how to export extracted data.
    /// </summary>
    public interface IDxOutputSettings : IJsonSerializable
    {
        DxOuputFlags OuputFlags { get; set; }

        string FileName { get; set; }

        AdoOutput.OutputType FileOutputType { get; set; }

        string TableStyleName { get; set; }

        ObjectId TableStyleId { get; set; }

        bool ManuallySetupTable { get; set; }

        string TableTitle { get; set; }

        string TitleCellStyle { get; set; }

        string HeaderCellStyle { get; set; }

        string DataCellStyle { get; set; }

        /// <summary>
        /// Gets or sets whether to exactly export header row.
        /// This option is only meaningful in Worksheet.
        /// </summary>
        bool UsePropertyNameAsColumnHeader { get; set; }
    }

    public delegate void DxErrorHandler(object sender, DxErrorEventArgs ea);

    /// <summary>
    /// Defines behavior of collection of IDxType instances.
    /// </summary>
    public interface IDxPropertyExtractors : System.Collections.IEnumerable, IJsonSerializable
    {
        IDxProperty[] GetDxProperties(DBObject dbobj);
        IDxProperty[] GetDxProperties(DBObject dbobj, string[] propnames);

        void Add(IDxPropertyExtractor extractor);
        void Remove(IDxPropertyExtractor extractor);
        void Remove(string name);
        bool Contains(IDxPropertyExtractor extractor);
        bool Contains(string name);
        IDxPropertyExtractor this[string name] { get; set; }
        int Count { get; }
        void Clear();
    }

    /// <summary>
    /// Defines behavior of DxProperty instances.
    /// </summary>
    public interface IDxPropertyExtractor : IJsonSerializable 
    {
        string Name { get; }
        System.Type InputType { get; }

        bool InitExtract(DBObject obj);
        string[] GetDxPropertyNames();
        IDxProperty GetDxProperty(string propname);
        void DoneExtract();
    }

    public interface IDxDwgObjectEnumerator: System.Collections.IEnumerator, IJsonSerializable
    {
        Database Database { get; set; }        
        System.Type[] ItemTypes { get; }
    }

    public interface IDxDwgObjectEnumerators : System.Collections.IEnumerable, IJsonSerializable
    {
        void Add(IDxDwgObjectEnumerator item);
        void Remove(IDxDwgObjectEnumerator item);
        int Count { get; }
        void Clear();
    }

    /// <summary>
    /// Describes the settings used to extract data.
    /// </summary>
    public interface IDxExtractSettings : IJsonSerializable
    {
        IDxDwgObjectEnumerators DwgObjectEnumerators { get; set; }

        IDxDrawingList Drawings { get; set; }

        IDxColumns Columns { get; set; }

        IDxPropertyExtractors Extractors { get; set; }

        ExtractFlags ExtractFlags { get; set; }

        IDxFilter RowFilter { get; set; }

        string SortExpression { get; set; }

        DataTable TrackingTable { get; set; }
    }

    /// <summary>
    /// Describes a saved data extraction.
    /// </summary>
    public interface IDxExtractionSettings : IJsonSerializable
    {
        string Filename { get; }

        Version Version { get; }

        DateTime Timestamp { get; }

        long Filesize { get; }

        IDxDrawingDataExtractor DrawingDataExtractor { get; }

        IDxReport Report { get; set; }

        IDxOutputSettings OutputSettings { get; set; }

        WizardSettings WizardSettings { get; }
    }

    internal delegate void CombineModeChangingEventHandler(object sender, CombineModeChangingEventArgs e);
    internal delegate void CombineModeChangedEventHandler(object sender, CombineModeChangedEventArgs e);
    
    public interface IDxColumn : IJsonSerializable
    {
        string DisplayName { get; set; }

        string DisplayNameAlias
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/sets the column name in the extraction results
        /// </summary>
        string ColumnName { get; }

        /// <summary>
        /// Gets global name of the extractor column originates.
        /// </summary>
        string ExtractorName { get; }

        /// <summary>
        /// Gets the type that declares this column.
        /// </summary>
        System.Type DeclaringType { get; }
        
        /// <summary>
        /// Gets/sets flags
        /// </summary>
        PropertyFlags Flags { get; set; }

        /// <summary>
        /// Gets/sets the filter that applies to the data.
        /// </summary>
        IDxFilter ValueFilter { get; set; }

        /// <summary>
        /// Gets/sets the value formatter.
        /// </summary>
        IDxValueFormatter ValueFormatter { get; set; }
    }

    /// <summary>
    /// Describes the columns of the output table.
    /// </summary>
    public interface IDxColumns : IJsonSerializable, System.Collections.IEnumerable
    {
        void Insert(int index, IDxColumn column);

        /// <summary>
        /// Adds a new column
        /// </summary>
        void Add(IDxColumn col);

        /// <summary>
        /// Removes the column specified
        /// </summary>
        void Remove(IDxColumn col);

        /// <summary>
        /// Removes the column by name
        /// </summary>
        void Remove(string name);

        /// <summary>
        /// Searches for the specified column and returns true if found.
        /// </summary>
        bool Contains(IDxColumn col);

        /// <summary>
        /// Searches for the specified column by name and returns true if found.
        /// </summary>
        bool Contains(string name);  

        /// <summary>
        /// Indexer to access a column by column name.
        /// </summary>
        IDxColumn this[string name] { get; set; }

        /// <summary>
        /// Gets the number of columns in the collection.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Deletes all columns in the collection.
        /// </summary>
        void Clear();
    }

    public interface IDxReport : IList<IDxColumn2>, IJsonSerializable
    {
        /// <summary>
        /// Gets/Sets sort specification. This is a string composed
        /// of comma-delimited part numbers.
        /// </summary>
        string SortSpecification { get; set; }

        /// <summary>
        /// Gets whether the report table has a subtotal row.
        /// </summary>
        bool HasSubTotalRow { get; }

        void PopulateDxReport(DataTable rawTable);

        /// <summary>
        /// Creates report and returns it as a DataTable.
        /// </summary>
        DataTable CreateReport(DataTable rawTable, List<IDxTypeDescriptor> selectedTypesAndProperties);

        /// <summary>
        /// Gets raw report data. It does not include formulas
        /// </summary>
        DataTable RawReportData { get; }

        DataTable ReportTable { get; }

        bool GroupMatchingRows { get; set; }
        int Checksum { get; }
    }

    public interface IDxDrawingList : IDxSet
    {
        bool CurrentDwgOnly { get; set; }
        bool Add(string item);
        bool Add(Database item);
        bool Remove(string item);
        bool Remove(Database item);
    }

    public interface IDxFileReference : IJsonSerializable
    {
        //this is the last time the file was modified
        DateTime LastWriteTime { get; set; }
        string Resolve(string target);
        bool Set(string target, string filename);
    }

    public interface IDxFolder : IJsonSerializable
    {
        System.Collections.Generic.IEnumerator<System.IO.FileInfo> GetEnumerator(string rootdir);

        /// <summary>
        /// Gets/Sets folder path, absolute or network-path.
        /// </summary>
        IDxFileReference Folder { get; }

        List<IDxFileReference> SelectedFiles { get; set; }
        List<IDxFileReference> UnSelectedFiles { get; set; }

        string WildcardPattern { get; set; }

        /// <summary>
        /// Gets/Sets whether to include file in sub folders
        /// </summary>
        bool IncludeSubFolders { get; set; }

        bool UsingWildcard { get; set; }

        /// <summary>
        /// Gets the flag so that when some file is selected, it is not checked
        /// as done in GetAllSelectedFiles(). Without this flag, the list of files would be changed.
        /// </summary>
        bool LiveFolder { get; set; }
    }

    public interface IDxFileList : IJsonSerializable
    {
        System.Collections.Generic.IEnumerator<System.IO.FileInfo> GetEnumerator(string rootdir);

        void AddFolder(IDxFolder folder);
        void RemoveFolder(IDxFolder folder);

        void AddFile(IDxFileReference fileref);
        void RemoveFile(IDxFileReference fileref);
        List<IDxFileReference> GetAllFiles(string rootdir);
        IDxFolder[] Folders { get; }
        IDxFileReference[] Files { get; }

        void AddXrefFile(IDxFileReference fileref);
        IDxFileReference[] XrefFiles { get; }
    }

#endregion
}
#if OleDb64_AutoCADDotNetFramework
#pragma warning restore
#endif
namespace Autodesk.AutoCAD.Internal {
    using System;

    internal static class BuildInfo {
        /// <summary>
        /// Acdb DLL name.
        /// </summary>
        public const string DllName_AcDb = "acdb26.dll";
    }
}
