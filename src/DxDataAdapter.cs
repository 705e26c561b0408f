/*
 * Connects an AutoCAD data link to a data-extraction settings file and fills the link's table
 * content with the extracted report. The file path comes from the link's connection string. A
 * rooted string is used as it is, and a relative one is resolved against the folder of the drawing
 * that owns the link. Update loads the settings, runs extraction in the settings file's folder,
 * builds a DataTable, and then resizes and fills the TableContent. GetSourceFiles and
 * RepathSourceFiles use the same path resolution to list or rewrite the connection string.
 */
using System;
using System.IO;
using System.Collections;
using System.Data;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.DataExtraction
{
    public class DxDataAdapter : DataAdapter
    {
        protected static String m_strName = "Data Extraction Adapter";
        protected static String m_strDescription = "Data Adapter for Data Extraction files";
        public const string AdapterId = "Autodesk.AutoCAD.DataExtraction.DxDataLinkAdapter";

        public DxDataAdapter() {
        }
        ~DxDataAdapter() {
        }

        public override string DataAdapterId
        {
            get { return AdapterId; }
        }

        public override string Description
        {
            get { return m_strDescription; }
        }

        public override string Name
        {
            get { return m_strName; }
        }

        /// <summary>
        /// Returns true only when the link names this adapter and the resolved settings file exists
        /// on disk.
        /// </summary>
        public override bool IsValid(DataLink dataLink) {
            if (dataLink.DataAdapterId != this.DataAdapterId)
                return false;

            FileInfo dxeFile = new FileInfo(this.GetDxeFilePathName(dataLink));
            if (!dxeFile.Exists)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The one-column, one-row table is a starting shape, and Update later appends or deletes
        /// rows and columns to match the report.
        /// </summary>
        public override LinkedData CreateDataObject(DataLink dataLink) {
            if (dataLink.DataAdapterId != this.DataAdapterId) {
                return null;
            }
            TableContent tableContent = new TableContent();
            tableContent.AppendColumn(1);
            tableContent.AppendRow(1);
            return tableContent;
        }

        /// <summary>
        /// Only source-to-data refresh is handled, and any other direction throws NotApplicable.
        /// AutoCAD runtime exceptions are rethrown, and any other exception becomes
        /// DataLinkOtherError, so callers always receive an ErrorStatus.
        /// </summary>
        public override void Update(DataLink dataLink, LinkedData data, UpdateDirection direction, UpdateOption option)
        {
            try
            {
                if (direction != UpdateDirection.SourceToData)
                {
                    throw new Exception(ErrorStatus.NotApplicable);
                }
                DataTable dataTable;
                if (dataLink == null || !this.IsValid(dataLink))
                {
                    throw new Exception(ErrorStatus.FileNotFound);
                }
                string dxeFilePathName = this.GetDxeFilePathName(dataLink);
                if (dxeFilePathName.Length == 0)
                {
                    throw new Exception(ErrorStatus.FileNotFound);
                }
                FileInfo dxeFile = new FileInfo(dxeFilePathName);
                if (!dxeFile.Exists)
                {
                    throw new Exception(ErrorStatus.FileNotFound);
                }
                TableContent tableContent = data as TableContent;
                if (tableContent == null)
                {
                    throw new Exception(ErrorStatus.InvalidInput);
                }
                IDxExtractionSettings settings = DxExtractionSettings.FromFile(dxeFilePathName, false, false);
                if (settings == null)
                {
                    throw new Exception(ErrorStatus.FileNotFound);
                }
                // UpdateDxeContent is called only when the settings object is the concrete
                // DxExtractionSettings type, and other implementations of the interface skip this
                // step.
                if (settings as DxExtractionSettings != null)
                    (settings as DxExtractionSettings).UpdateDxeContent();

                // Errors raised during extraction go to DxUtil.DrawingDataExtractor_OnError, and
                // the handler is attached to the settings object loaded for this call.
                settings.DrawingDataExtractor.OnError += new DxErrorHandler(DxUtil.DrawingDataExtractor_OnError);
                // Extraction runs relative to the settings file's folder, and falls back to the
                // process current directory when no folder can be obtained.
                string strFolderPath = dxeFile.Directory == null ? String.Empty : dxeFile.Directory.FullName;
                if (String.IsNullOrEmpty(strFolderPath))
                    strFolderPath = Environment.CurrentDirectory;
                if (!settings.DrawingDataExtractor.ExtractData(strFolderPath))
                {
                    throw new Exception(ErrorStatus.InvalidInput);
                }
                dataTable = settings.Report.CreateReport(settings.DrawingDataExtractor.ExtractedData, settings.DrawingDataExtractor.Settings.SelectedTypesAndProperties);
                // When property names serve as column headers, row 0 is reserved for them. For
                // example, a report with 5 data rows needs 6 table rows, and data row j lands in
                // table row j+1.
                bool bInspectPropertyForColumnTitle = settings.OutputSettings.UsePropertyNameAsColumnHeader;
                int nCount = dataTable.Rows.Count;
                if (bInspectPropertyForColumnTitle)
                    ++nCount;
                // Rows are added or removed at the end so the table holds exactly nCount rows,
                // which trims rows left over from an earlier, larger report.
                if (tableContent.NumberOfRows < nCount)
                {
                    tableContent.AppendRow(nCount - tableContent.NumberOfRows);
                }
                else if (tableContent.NumberOfRows > nCount)
                {
                    tableContent.DeleteRow(nCount, tableContent.NumberOfRows - nCount);
                }
                // Columns are brought to the DataTable's column count in the same way.
                int nColumnCount = dataTable.Columns.Count;
                if (tableContent.NumberOfColumns < nColumnCount)
                {
                    tableContent.AppendColumn(nColumnCount - tableContent.NumberOfColumns);
                }
                else if (tableContent.NumberOfColumns > nColumnCount)
                {
                    tableContent.DeleteColumn(nColumnCount, tableContent.NumberOfColumns - nColumnCount);
                }
                if (bInspectPropertyForColumnTitle)
                {
                    for (int i = 0; i < nColumnCount; i++)
                    {
                        // Header text is taken from each DataTable column's Caption.
                        tableContent.SetValue(0, i, dataTable.Columns[i].Caption);
                    }
                }
                for (int j = 0; j < dataTable.Rows.Count; j++)
                {
                    for (int k = 0; k < nColumnCount; k++)
                    {
                        // Each cell is written through ToString, so the table holds strings
                        // whatever the column's data type.
                        tableContent.SetValue(j + (bInspectPropertyForColumnTitle ? 1 : 0), k, dataTable.Rows[j][k].ToString());
                    }
                }
            }
            catch (Exception eAcad)
            {
                throw eAcad;
            }
            catch (System.Exception)
            {
                throw new Exception(ErrorStatus.DataLinkOtherError);
            }
        }

        /// <summary>
        /// Joins strFile onto strBase. A rooted base is used directly, and otherwise the base is
        /// taken relative to the folder of the drawing file and normalized with GetFullPath. For
        /// example, drawing C:\proj\a.dwg, base "data" and file "x.dxe" give C:\proj\data\x.dxe. It
        /// returns null when the link has no database.
        /// </summary>
        private string MakeAbsFileName(DataLink dataLink, string strBase, string strFile)
        {
            if (System.IO.Path.IsPathRooted(strBase))
            {
                return System.IO.Path.Combine(strBase, strFile);
            }
            Database pDb = dataLink.Database;
            if (null == pDb)
            {
                return null;
            }
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pDb.Filename), strBase), strFile));
        }

        /// <summary>
        /// A relative connection string such as "sub\x.dxe" is resolved against the drawing's
        /// folder by passing an empty base to MakeAbsFileName.
        /// </summary>
        private string GetDxeFilePathName(DataLink dataLink)
        {
            if (null == dataLink)
                return null;

            string filePath = dataLink.ConnectionString;
            if (System.IO.Path.IsPathRooted(filePath))
                return filePath;
            return MakeAbsFileName(dataLink, String.Empty, filePath);
        }

        /// <summary>
        /// The list is built before any check, so exceptions thrown below still carry the path
        /// found so far.
        /// </summary>
        public override ArrayList GetSourceFiles(DataLink dataLink, DataLinkGetSourceContext nContext)
        {
            ArrayList list = new ArrayList();
            if (null == dataLink)
            {
                throw new DataAdapterSourceFilesException(ErrorStatus.DataLinkNotFound, list);
            }
            string dxeFilePathName = this.GetDxeFilePathName(dataLink);
            // When the OrignalPath flag is set, the connection string is reported as stored.
            // Otherwise the resolved absolute path is reported.
            if ((nContext & DataLinkGetSourceContext.OrignalPath) == DataLinkGetSourceContext.OrignalPath)
            {
                list.Add(dataLink.ConnectionString);
            }
            else
            {
                list.Add(dxeFilePathName);
            }
            // For a link that is not valid, a missing file gives DataLinkSourceNotFound and an
            // existing file gives DataLinkOtherError.
            if (!dataLink.IsValid)
            {
                if (!File.Exists(dxeFilePathName))
                {
                    throw new DataAdapterSourceFilesException(ErrorStatus.DataLinkSourceNotFound, list);
                }
                throw new DataAdapterSourceFilesException(ErrorStatus.DataLinkOtherError, list);
            }
            // Only the exact Etransmit context, compared with equality rather than as a flag, adds
            // the drawings listed in the settings, each resolved against the settings file's
            // folder.
            if (nContext == DataLinkGetSourceContext.Etransmit)
            {
                IDxExtractionSettings settings = DxExtractionSettings.FromFile(this.GetDxeFilePathName(dataLink), false, false);
                if (DebugUtil.Verify(settings != null, "IDxExtractionSettings is invalid (null)"))
                {
                    foreach (IDxFileReference current in settings.DrawingDataExtractor.Settings.DrawingList.GetAllFiles(System.IO.Path.GetDirectoryName(settings.Filename)))
                    {
                        list.Add(current.Resolve(System.IO.Path.GetDirectoryName(settings.Filename)));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Rewrites the connection string according to nOption. The link must have a database and
        /// be open for write. Only the file name of the current path is kept, and sBasePath
        /// supplies the new location.
        /// </summary>
        public override void RepathSourceFiles(DataLink dataLink, string sBasePath, PathOption nOption)
        {
            if (null == dataLink)
            {
                throw new Exception(ErrorStatus.DataLinkNotFound);
            }
            if (!DebugUtil.Verify(dataLink.Database != null))
            {
                throw new Exception(ErrorStatus.NoDatabase);
            }
            if (!DebugUtil.Verify(dataLink.IsWriteEnabled))
            {
                throw new Exception(ErrorStatus.NotOpenForWrite);
            }
            String strFile = System.IO.Path.GetFileName(this.GetDxeFilePathName(dataLink));
            switch (nOption)
            {
                // AbsolutePath combines sBasePath with the file name, resolves a relative base
                // against the drawing folder, and stores the full path.
                case PathOption.AbsolutePath:
                    String strAbsPath = this.MakeAbsFileName(dataLink, sBasePath, strFile);
                    if (strAbsPath == null || strAbsPath == String.Empty)
                    {
                        throw new Exception(ErrorStatus.FileNotFound);
                    }
                    dataLink.ConnectionString = strAbsPath;
                    break;
                // RelativePath requires sBasePath to be relative and the file to exist at the
                // resolved location. It stores base plus file name, for example "data\x.dxe" for
                // base "data", or just "x.dxe" for an empty base.
                case PathOption.RelativePath:
                    bool bRootedPath = false;
                    bool bFileExists = false;
                    String strTest;
                    try
                    {
                        bRootedPath = System.IO.Path.IsPathRooted(sBasePath);
                        strTest = this.MakeAbsFileName(dataLink, sBasePath, strFile);
                        bFileExists = File.Exists(strTest);
                    }
                    catch (System.Exception)
                    {
                        throw new Exception(ErrorStatus.FileNotFound);
                    }
                    if (bRootedPath || !bFileExists)
                    {
                        throw new Exception(ErrorStatus.FileNotFound);
                    }

                    if (sBasePath == null || sBasePath == String.Empty)
                        sBasePath = strFile;
                    else
                        sBasePath = System.IO.Path.Combine(sBasePath, strFile);
                    // The settings file is parsed before the new path is stored, so an unreadable
                    // file raises FileInternalErr and leaves the connection string unchanged.
                    try
                    {
                        DxExtractionSettings.FromFile(strTest, false, false);
                    }
                    catch (System.Exception)
                    {
                        throw new Exception(ErrorStatus.FileInternalErr);
                    }

                    dataLink.ConnectionString = sBasePath;
                    break;
                // PathAndFile treats sBasePath as the complete file path, checks it by parsing,
                // and stores it as given.
                case PathOption.PathAndFile:
                    try
                    {
                        DxExtractionSettings.FromFile(sBasePath, false, false);
                    }
                    catch (System.Exception)
                    {
                        throw new Exception(ErrorStatus.FileInternalErr);
                    }
                    dataLink.ConnectionString = sBasePath;
                    break;
                // NoPath is rejected because it gives no file to point at, and an unlisted option
                // leaves the link unchanged.
                case PathOption.NoPath:
                    throw new Exception(ErrorStatus.DataLinkFileNotFoundInDescriptor);
                default:
                    break;
            }
        }

        public override void SourceFileModified(DataLink dataLink, string sModifiedFile, out UpdateAction pAction) {
            throw new System.Exception("The method or operation is not implemented.");
        }
    }
}
