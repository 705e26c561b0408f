/*
 * Holds a data extraction's output settings and its settings for merging external spreadsheet
 * data, and converts both to and from JSON nodes. DxOutputSettings keeps flags, the target file
 * name and type, and table and cell style names behind explicit IDxOutputSettings properties. On
 * load it changes an .xls file name to .xlsx and looks up the style name in the working drawing to
 * get a table style ObjectId. MergeSetting keeps the merge keys, options and the hex handle of a
 * DataLink. Its MergingTable property builds a DataTable of string columns from that link on first
 * read and caches it. Both classes read HostApplicationServices.WorkingDatabase, during
 * FromJsonNode or on first table read.
 */
#pragma warning disable CA1416

using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.PreferencesFiles;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Windows;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;
using Acap = Autodesk.AutoCAD.ApplicationServices.Core;
using Microsoft.Win32;
using AcDx;
using Autodesk.AutoCAD.Windows.Extensions;
using System.Linq;
using Autodesk.AutoCAD.Windows.Extensions.Data;
using System.Windows.Forms;
using Autodesk.Windows;
using Autodesk.AutoCAD.Internal;
using System.Text.Json.Nodes;
using static Autodesk.AutoCAD.DataExtraction.AdoHelper;
using Autodesk.AutoCAD.JsonSerializable;
using Autodesk.AutoCAD.Internal.Dc;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Output options for an extraction, read and written through the explicit IDxOutputSettings
    /// members and the JSON methods below.
    /// </summary>
    [Serializable()]
    public class DxOutputSettings : IDxOutputSettings, IJsonSerializable
    {
        private DxOuputFlags m_ouputFlags;

        private string m_fileName = "";
        private AdoOutput.OutputType m_fileOutputType = AdoOutput.OutputType.xlsx;
        private string m_tableStyleName = "";
        /// <summary>
        /// Not written by ToJsonNode: FromJsonNode rebuilds it from m_tableStyleName in the working
        /// drawing, so the id is only as durable as the name.
        /// </summary>
        private ObjectId m_tableStyleId = ObjectId.Null;

        private bool m_manuallySetupTable = false;
        private string m_tableTitle = "";
        private string m_titleCellStyle = "";
        private string m_headerCellStyle = "";
        private string m_dataCellStyle = "";
        private bool m_usePropertyNameAsColumnHeader = false;

        /// <summary>
        /// Reads every serialized field, then makes two adjustments: it renames legacy .xls files
        /// and resolves the style id, which needs the current working database.
        /// </summary>
        public void FromJsonNode(JsonNode jsonNode)
        {
            m_ouputFlags = jsonNode["ouputFlags"].DeserializeFromJson<DxOuputFlags>();
            m_fileName = jsonNode["fileName"].DeserializeFromJson<string>();
            // Only the extension changes, so "out.xls" becomes "out.xlsx". The output type is read
            // on its own from "fileOutputType" and is not changed here.
            if (m_fileName != null && Path.GetExtension(m_fileName).ToLower() == ".xls")
            {
                m_fileName = Path.ChangeExtension(m_fileName, ".xlsx");
            }
            m_fileOutputType = jsonNode["fileOutputType"].DeserializeFromJson<AdoOutput.OutputType>();
            m_tableStyleName = jsonNode["tableStyleName"].DeserializeFromJson<string>();

            //try to get the Table Style ID. If Table Style does not exist anymore (deleted by user),
            //then use Standard style instead.
            Database db = HostApplicationServices.WorkingDatabase;
            // Any failure in the lookup leads to the same fallback as a missing style, so a load
            // does not fail just because the style cannot be found.
            try
            {
                using (ReadOnlyTransaction tr = new ReadOnlyTransaction(db))
                {
                    using (DBDictionary tableStyleDictionary =
                        (DBDictionary)tr.GetObject(db.TableStyleDictionaryId))
                    {
                        if (tableStyleDictionary.Contains(m_tableStyleName))
                        {
                            m_tableStyleId = tableStyleDictionary.GetAt(m_tableStyleName);
                        }
                        else
                        {
                            // The style name is kept unchanged even though the id now points at
                            // the drawing's current table style.
                            m_tableStyleId = db.Tablestyle;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                m_tableStyleId = db.Tablestyle;
            }

            m_manuallySetupTable = jsonNode["manuallySetupTable"].DeserializeFromJson<bool>();
            m_tableTitle = jsonNode["tableTitle"].DeserializeFromJson<string>();
            m_titleCellStyle = jsonNode["titleCellStyle"].DeserializeFromJson<string>();
            m_headerCellStyle = jsonNode["headerCellStyle"].DeserializeFromJson<string>();
            m_dataCellStyle = jsonNode["dataCellStyle"].DeserializeFromJson<string>();
            m_usePropertyNameAsColumnHeader = jsonNode["usePropertyNameAsColumnHeader"].DeserializeFromJson<bool>();
        }

        /// <summary>
        /// Writes the same keys FromJsonNode reads, including the "ouputFlags" spelling, which must
        /// match on both sides. m_tableStyleId is left out, so a style id set without a matching
        /// TableStyleName is lost after a round trip.
        /// </summary>
        public JsonNode ToJsonNode()
        {
            return new JsonObject()
            {
                ["ouputFlags"] = m_ouputFlags.SerializeToJson(),
                ["fileName"] = m_fileName.SerializeToJson(),
                ["fileOutputType"] = m_fileOutputType.SerializeToJson(),
                ["tableStyleName"] = m_tableStyleName.SerializeToJson(),
                ["manuallySetupTable"] = m_manuallySetupTable.SerializeToJson(),
                ["tableTitle"] = m_tableTitle.SerializeToJson(),
                ["titleCellStyle"] = m_titleCellStyle.SerializeToJson(),
                ["headerCellStyle"] = m_headerCellStyle.SerializeToJson(),
                ["dataCellStyle"] = m_dataCellStyle.SerializeToJson(),
                ["usePropertyNameAsColumnHeader"] = m_usePropertyNameAsColumnHeader.SerializeToJson(),
            };
        }

        #region IDxOutputSettings Members

        /// <summary>
        /// These members are explicit interface implementations and are reachable only through an
        /// IDxOutputSettings reference. Each one reads or writes its backing field with no checks.
        /// </summary>
        DxOuputFlags IDxOutputSettings.OuputFlags
        {
            get
            {
                return m_ouputFlags;
            }
            set
            {
                m_ouputFlags = value;
            }
        }


        string IDxOutputSettings.FileName
        {
            get
            {
                return m_fileName;
            }
            set
            {
                m_fileName = value;
            }
        }

        AdoOutput.OutputType IDxOutputSettings.FileOutputType
        {
            get
            {
                return m_fileOutputType;
            }
            set
            {
                m_fileOutputType = value;
            }
        }

        string IDxOutputSettings.TableStyleName
        {
            get
            {
                return m_tableStyleName;
            }
            set
            {
                m_tableStyleName = value;
            }
        }

        /// <summary>
        /// Setting the id does not update TableStyleName. Only the name is persisted, so callers
        /// should keep the two in step.
        /// </summary>
        ObjectId IDxOutputSettings.TableStyleId
        {
            get
            {
                return m_tableStyleId;
            }
            set
            {
                m_tableStyleId = value;
            }
        }

        bool IDxOutputSettings.ManuallySetupTable
        {
            get
            {
                return m_manuallySetupTable;
            }

            set
            {
                m_manuallySetupTable = value;
            }
        }

        string IDxOutputSettings.TableTitle
        {
            get
            {
                return m_tableTitle;
            }
            set
            {
                m_tableTitle = value;
            }
        }

        string IDxOutputSettings.TitleCellStyle
        {
            get
            {
                return m_titleCellStyle;
            }
            set
            {
                m_titleCellStyle = value;
            }
        }

        string IDxOutputSettings.HeaderCellStyle
        {
            get
            {
                return m_headerCellStyle;
            }
            set
            {
                m_headerCellStyle = value;
            }
        }

        string IDxOutputSettings.DataCellStyle
        {
            get
            {
                return m_dataCellStyle;
            }
            set
            {
                m_dataCellStyle = value;
            }
        }

        bool IDxOutputSettings.UsePropertyNameAsColumnHeader
        {
            set
            {
                m_usePropertyNameAsColumnHeader = value;
            }
            get
            {
                return m_usePropertyNameAsColumnHeader;
            }
        }
        #endregion
    }

    /// <summary>
    /// Describes how extracted rows are matched to rows of a linked external table: key column
    /// names, extra columns to bring in, and matching options.
    /// </summary>
    [Serializable()]
    public class MergeSetting: IJsonSerializable
    {
        public DxReport Report;
        /// <summary>
        /// Cache behind MergingTable. It is not serialized and is rebuilt from DataLinkHandle when
        /// it is null.
        /// </summary>
        private DataTable m_mergeTable = null;
        public List<string> AdditionalCols;
        public string ExtractedDataKey;
        public string ExternalDataKey;
        public bool IsCaseSensitive;
        public bool IsTrimSpace;

        /// <summary>
        /// Handle of the DataLink object as hexadecimal text, for example "1A3" for handle 419.
        /// </summary>
        public string DataLinkHandle;
        public bool UseTopRowAsColName;

        public MergeSetting()
        {
        }
        //This is only for external table merging with Linked Excel data
        public void GenerateTable()
        {
            // With no handle there is nothing to load, and m_mergeTable stays null.
            if (DataLinkHandle == null || DataLinkHandle.Length == 0)
                return;
            // Parsing sits outside the try below, so non-hex text throws a FormatException to the
            // caller.
            long nHandle = Int64.Parse(DataLinkHandle, NumberStyles.AllowHexSpecifier);
            Handle hd = new Handle(nHandle);
            Database db = HostApplicationServices.WorkingDatabase;
            if (!Autodesk.AutoCAD.Internal.DebugUtil.Verify(null != db))
                return;
            try
            {
                // Passing false means a handle that is not in the drawing does not create an
                // entry. Any exception from here on is swallowed and leaves m_mergeTable null.
                ObjectId objLinkedData = db.GetObjectId(false, hd, 0);
                if (objLinkedData.IsNull || !objLinkedData.IsValid)
                    return;
                m_mergeTable = GenerateTable(objLinkedData, UseTopRowAsColName);
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Reads a linked data source into a new DataTable of string columns. It binds the link
        /// into a one-cell LinkedTableData, then reads that object's row and column counts, names
        /// and values. It returns null for an invalid id or no database, and an empty table if the
        /// link is invalid or has no rows.
        /// </summary>
        public static DataTable GenerateTable(ObjectId linkDataId, bool bTopRowAsColName)
        {
            if (linkDataId.IsNull || !linkDataId.IsValid)
                return null;
            DataTable dt = new DataTable();
            try
            {
                Database db = HostApplicationServices.WorkingDatabase;
                if (!Autodesk.AutoCAD.Internal.DebugUtil.Verify(null != db))
                    return null;
                using (ReadOnlyTransaction tr = new ReadOnlyTransaction(db))
                {
                    using (DataLink link = (DataLink)tr.GetObject(linkDataId))
                    {
                        if (link == null || !link.IsValid)
                            return dt;
                        using (LinkedTableData ltd = new LinkedTableData())
                        {
                            // A single cell is created so that cell (0,0) can carry the data link.
                            ltd.AppendColumn(1);
                            ltd.AppendRow(1);
                            ltd.SetDataLink(0, 0, linkDataId, true);
                            if (ltd.NumberOfRows <= 0)
                                return dt;
                            // With bTopRowAsColName, row 0 supplies the column names and is not
                            // copied as data.
                            int nSkipRows = 0;
                            if (bTopRowAsColName)
                                nSkipRows = 1;
                            for (int i = 0; i < ltd.NumberOfColumns; i++)
                            {
                                string strColumnName;
                                if (nSkipRows == 0)
                                    strColumnName = ltd.GetColumnName(i);
                                else
                                    strColumnName = ltd.GetValue(0, i, 0, FormatOption.IgnoreMtextFormat).ToString();
                                try
                                {
                                    // Characters that DxReport does not allow in display names are
                                    // removed from the column name. The caption keeps the original
                                    // text, so it can still be shown.
                                    char[] arrInvalidChars = DxReport.GetInvalidCharsForDispName();
                                    int index = strColumnName.IndexOfAny(arrInvalidChars);
                                    string strOrigColumn = strColumnName;
                                    if (index != -1)
                                    {
                                        foreach (char cInvalid in arrInvalidChars)
                                        {
                                            string str = cInvalid.ToString();
                                            strColumnName = strColumnName.Replace(str, "");
                                        }
                                    }
                                    DataColumn col = dt.Columns.Add(strColumnName, typeof(string));
                                    col.Caption = strOrigColumn;
                                }
                                catch (DuplicateNameException)
                                {
                                    // A duplicate name is added with an empty name, and DataTable
                                    // then assigns a default such as "Column1". The caption holds
                                    // the cleaned name, so two "Qty" headers both show "Qty".
                                    DataColumn col = dt.Columns.Add("", typeof(string));
                                    col.Caption = strColumnName;
                                }
                            }
                            // The loop starts after the header row when one is used. For 5 linked
                            // rows with a header row, 4 data rows are added.
                            for (int i = nSkipRows; i < ltd.NumberOfRows; i++)
                            {
                                DataRow dr = dt.NewRow();
                                for (int j = 0; j < ltd.NumberOfColumns; j++)
                                {
                                    // Columns are matched by position. This relies on one
                                    // DataTable column being added per linked column above.
                                    DataColumn col = dt.Columns[j];
                                    dr[col] = ltd.GetValue(i, j, 0, FormatOption.IgnoreMtextFormat);
                                }
                                dt.Rows.Add(dr);
                            }
                        }
                    }
                }
                // Marks every loaded row as unchanged, so later edits to the table can be told
                // apart from the loaded data.
                dt.AcceptChanges();
                return dt;
            }
            catch (Exception ex)
            {
                // A FileInternalErr from AutoCAD gives an empty table. Any other error goes back
                // to the caller.
                if (ex.ErrorStatus == ErrorStatus.FileInternalErr)
                    return new DataTable();
                else
                    throw ex;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Builds the table on first read when a handle is set. If that fails, the value stays null
        /// and the next read tries again. Setting a table replaces the cache directly.
        /// </summary>
        public System.Data.DataTable MergingTable
        {
            get
            {
                if (m_mergeTable == null)
                    GenerateTable();
                return m_mergeTable;
            }
            set
            {
                m_mergeTable = value;
            }
        }

        #region IJsonSerializable
        /// <summary>
        /// Reads the fields from the same keys that ToJsonNode writes. MergingTable is not read
        /// here; it is rebuilt later from DataLinkHandle.
        /// </summary>
        public void FromJsonNode(JsonNode jsonNode)
        {
            ExtractedDataKey = jsonNode["strExtractedDataKey"].DeserializeFromJson<string>();
            ExternalDataKey = jsonNode["strExternalDataKey"].DeserializeFromJson<string>();
            DataLinkHandle = jsonNode["strHandle"].DeserializeFromJson<string>();
            AdditionalCols = jsonNode["AdditionalCols"].DeserializeFromJson<List<string>>();
            // The stored flag has the opposite meaning: a stored true gives IsCaseSensitive false.
            IsCaseSensitive = !jsonNode["bCaseInSensitive"].DeserializeFromJson<bool>();
            UseTopRowAsColName = jsonNode["bTopRowAsColName"].DeserializeFromJson<bool>();
            IsTrimSpace = jsonNode["bTrimSpace"].DeserializeFromJson<bool>();
            // The report is stored as a nested node and rebuilt with its own deserializer.
            Report = jsonNode["rpt"].DeserializeFromJson<DxReport>();
        }

        /// <summary>
        /// Writes the keys that FromJsonNode reads. The case flag is inverted again so the stored
        /// value keeps its case-insensitive meaning.
        /// </summary>
        public JsonNode ToJsonNode()
        {
            return new JsonObject
            {
                ["strExtractedDataKey"] = ExtractedDataKey.SerializeToJson(),
                ["strExternalDataKey"] = ExternalDataKey.SerializeToJson(),
                ["strHandle"] = DataLinkHandle.SerializeToJson(),
                ["AdditionalCols"] = AdditionalCols.SerializeToJson(),
                ["bCaseInSensitive"] = (!IsCaseSensitive).SerializeToJson(),
                ["bTrimSpace"] = IsTrimSpace.SerializeToJson(),
                ["bTopRowAsColName"] = UseTopRowAsColName.SerializeToJson(),
                ["rpt"] = Report.SerializeToJson(),
            };
        }

        #endregion
    }
}
