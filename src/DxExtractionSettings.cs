/*
 * Holds one data-extraction configuration and moves it between memory and disk: a drawing data
 * extractor, a report definition, output settings and wizard settings, plus the version, path,
 * timestamp and size of the file it came from. FromFile chooses a loader by the lowercased file
 * extension. A template file goes through FromBlkFile into FromTemplate, which builds a fresh
 * object by translating the template's drawings, selected objects, columns, sort expression, value
 * filters, column visibility and table options. A .dxex file is parsed as JSON by FromDXEXFile and
 * FromJsonNode, and a .dxe file is first migrated to a temporary .dxex. Save writes ToJsonNode as
 * indented JSON, then refreshes the path, timestamp and size. Several steps in FromTemplate depend
 * on order: flags are copied before the block-only override, and filters are integrated before
 * columns are hidden.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.JsonSerializable;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Text.Json.Nodes;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Binary serialization covers the version and the four component fields; path, timestamp and
    /// size are NonSerialized, and the loaders and Save fill them from the file system.
    /// </summary>
    [Serializable]
    public class DxExtractionSettings : IDxExtractionSettings, IJsonSerializable
    {
        /// <summary>
        /// Path of the settings file, or the template's loaded name for settings built by
        /// FromTemplate; UpdateDxeContent and AdjustFileReferencesPerNewDxeFileName take its folder
        /// as the base for relative drawing references.
        /// </summary>
        [NonSerialized]
        protected string m_strFilename;

        /// <summary>
        /// Last write time of the file, read back from disk by both Save overloads and copied by
        /// CopyFrom; the loaders leave it at its default.
        /// </summary>
        [NonSerialized]
        protected DateTime m_timestamp;

        /// <summary>
        /// Size in bytes of the settings file, set by FromFile after a load and by Save after a
        /// write.
        /// </summary>
        [NonSerialized]
        protected long m_filesize;

        /// <summary>
        /// Format version, written as the "verFile" text in JSON; new objects are stamped with
        /// m_verCurrent.
        /// </summary>
        protected Version m_verFile;


        /// <summary>
        /// The extractor keeps a back reference to this object through its Parent, set in the
        /// constructor and again after JSON loading.
        /// </summary>
        private IDxDrawingDataExtractor m_drawingDataExtractor;

        private IDxReport m_report;
        private IDxOutputSettings m_outputSettings;
        private WizardSettings m_wizardSettings;


        [NonSerialized]
        protected static Version m_verSpagoRTM = new Version("0.4.0.0");

        /// <summary>
        /// Static initializers run in textual order, so m_verSpagoRTM is already assigned when this
        /// reads it; with the two declarations swapped, m_verCurrent would be null.
        /// </summary>
        [NonSerialized]
        protected static Version m_verCurrent = m_verSpagoRTM;

        /// <summary>
        /// Exclusive upper bound of readable versions; FromJsonNode rejects any file version at or
        /// above it.
        /// </summary>
        [NonSerialized]
        protected static Version m_verIncompatible = new Version("2.0.0.0");


        /// <summary>
        /// Creates every component, so all four properties return non-null values on a new object;
        /// the extractor gets this object as its parent.
        /// </summary>
        public DxExtractionSettings()
        {
            m_verFile = m_verCurrent;
            m_filesize = 0;


            m_drawingDataExtractor = new DxDrawingDataExtractor(this);
            m_report = new DxReport();
            m_outputSettings = new DxOutputSettings();
            m_wizardSettings = new WizardSettings();
        }

        public JsonNode ToJsonNode()
        {
            return new JsonObject() 
            {
                ["verFile"] = JsonHelper.SerializeToJson(m_verFile.ToString()),
                ["drawingDataExtractor"] = JsonHelper.SerializeToJson(m_drawingDataExtractor),
                ["report"] = JsonHelper.SerializeToJson(m_report),
                ["outputSettings"] = JsonHelper.SerializeToJson(m_outputSettings),
                ["wizardSettings"] = JsonHelper.SerializeToJson(m_wizardSettings)
            };
        }

        /// <summary>
        /// Reads and checks the version before touching any component, so a rejected file leaves
        /// the previous components in place, although m_verFile has already changed; a malformed
        /// version string makes the Version constructor throw.
        /// </summary>
        public void FromJsonNode(JsonNode jsonNode)
        {
            string version = JsonHelper.DeserializeFromJson<string>(jsonNode["verFile"]);
            m_verFile = new Version(version) ;
            if (m_verFile >= m_verIncompatible)
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(
                        Autodesk.AutoCAD.Runtime.ErrorStatus.IncompatibleFormat);
            }

			// JSON carries no parent link, so it is restored here; if the deserialized extractor
			// is another type, the as-cast yields null and assigning Parent throws
			// NullReferenceException.
			m_drawingDataExtractor = JsonHelper.DeserializeFromJson<IDxDrawingDataExtractor>(jsonNode["drawingDataExtractor"]);
            // set parent
            ((m_drawingDataExtractor as DxDrawingDataExtractor)!).Parent = this;

			m_report = JsonHelper.DeserializeFromJson<IDxReport>(jsonNode["report"]);
			m_outputSettings = JsonHelper.DeserializeFromJson<IDxOutputSettings>(jsonNode["outputSettings"]);
			m_wizardSettings = JsonHelper.DeserializeFromJson<WizardSettings>(jsonNode["wizardSettings"]);
		}


		/// <summary>
		/// FromFile compares this with a lowercased extension, so "PLAN.DXEX" also matches.
		/// </summary>
		public static string Extension()
        {
            return ".dxex";
        }

        //
        // Initialize my settings per a Block File (template)
        //
        public static IDxExtractionSettings? FromBlkFile(string filename, bool ingoreTypeDiscovery, bool extractBlockOnly)
        {
            // A null template raises a plain System.Exception with no message; otherwise the work
            // is delegated to FromTemplate with both flags passed through.
            Template template = Template.FromFile(filename);

            if (template != null)
            {
                return FromTemplate(template, ingoreTypeDiscovery, extractBlockOnly) as DxExtractionSettings;
            }
            else
            {
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Returns a fully loaded object or throws; it never sets Filename or Filesize, which
        /// FromFile does afterwards.
        /// </summary>
        public static DxExtractionSettings? FromDXEXFile(string filename)
        {
            DxExtractionSettings? xsSettings = null;
            Stream? stream = null;

            try
            {
                // open the stream
                // fix for bug 59 : open file for read access Only
                stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // The JSON is parsed from the open stream before any object is built, so a parse
                // error leaves nothing half-created.
                JsonNode jsonNode = JsonNode.Parse(stream);
                xsSettings = new DxExtractionSettings();
                xsSettings.FromJsonNode(jsonNode!);


                // The report's object display pairs are assigned the wizard's type-name aliases,
                // so block aliases saved with the wizard settings reach the report after loading.
                if (xsSettings.Report is DxReport dxReport)
                {
                    dxReport.ObjectDisplayPair = xsSettings.WizardSettings.TypeNameAlias;
                }
            }
            catch (XmlException e)
            {
                throw e;
            }
            catch (SerializationException e)
            {
                throw e;
            }
            catch (IOException)
            {
                throw new IOException(filename);
            }
            catch (System.Exception e)
            {
                throw e;
            }
            finally
            {
                // Runs on success and on every rethrow, so the file handle is released either way.
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
            }

            return xsSettings;
        }

        /// <summary>
        /// Dispatches by extension and returns null for any extension it does not recognise; the
        /// two flags only matter for template files.
        /// </summary>
        public static IDxExtractionSettings? FromFile(string filename, bool ingoreTypeDiscovery=false, bool extractBlockOnly=false)
        {
            if (filename == null || filename.Length == 0)
            {
                throw new ArgumentException("Null or empty string not allowed", "filename");
            }
            // GetExtension includes the dot, so "C:\Jobs\Site.DXEX" gives ".dxex"; a name without
            // an extension gives "" and falls through to the final return of null.
            string? fileType = Path.GetExtension(filename).ToLower();

            Dictionary<string, string> eventParameters = new Dictionary<string, string>
            {
                { "TemplateFormat", fileType }
            };
            // The lowercased extension is logged before dispatch, so unsupported file types are
            // recorded too.
            ADPUtil.logData("WayPoint.DataExtraction", eventParameters);

            if (fileType == Template.Extension())
            {
                // block file: load template
                return FromBlkFile(filename, ingoreTypeDiscovery, extractBlockOnly);
            }
            else if (fileType == DxExtractionSettings.Extension())
            {
                // data extraction file : load settings
                DxExtractionSettings? settings = FromDXEXFile(filename);

                // Filesize is taken from the file on disk; the timestamp stays unset on this path.
                if (settings != null)
                {
                    settings.Filename = filename;
                    settings.Filesize = new FileInfo(filename).Length;
                }
                return settings;
            }
            else if (fileType == ".dxe")
            {
                // 2011 Save as .dxe file produced by DxWizard through 'Save As...'.
                // convert input .dxe 2011 file to .dxex and try loading the .dxex.
                // second file extension - dxex is passed as additional input.

                string tempDxexFilename = DxUtil.GetTemporaryFileName(filename
                    , ".dxex");
                // The migrator writes a .dxex under a temporary name; the settings are read from
                // that file, but Filename and Filesize point at the original .dxe, so later saves
                // and relative-path resolution use the .dxe location.
                DxExtractionSettings? settings = null;
                try
                {
                    // invoke migrator
                    if (DxUtil.RunBFMigrator(filename, tempDxexFilename))
                    {
                        settings = FromDXEXFile(tempDxexFilename);
                        // Reached only when the migrator reports success; when it reports failure,
                        // settings stays null and null is returned.
                        settings!.Filename = filename;
                        settings.Filesize = new FileInfo(filename).Length;
                    }
                }
                finally
                {
                    // clean up temporary folder which was created
                    // for this conversion operation
                    string directory = Path.GetDirectoryName(tempDxexFilename)!;
                    // Deletes the whole folder that holds the temporary file, with everything in
                    // it, whether migration or loading succeeded or threw.
                    if (Directory.Exists(directory))
                    {
                        Directory.Delete(directory, true);
                    }
                }
                return settings;
            }


            // Unknown extensions yield null rather than an exception, so callers must check the
            // result.
            return null;
        }

        //
        // Initialize my settings per a template
        //
        public static IDxExtractionSettings? FromTemplate(Template template)
        {
            // Same as the three-argument form, with type discovery and block-only extraction both
            // off.
            return FromTemplate(template, false);
        }

        public static IDxExtractionSettings? FromTemplate(Template template, bool ingoreTypeDiscovery)
        {
            // Leaves extractBlockOnly false.
            return FromTemplate(template, ingoreTypeDiscovery, false);
        }

        /// <summary>
        /// Builds new settings from a template in this fixed order: drawings, flags, selected
        /// objects, wizard names and aliases, report table, report creation (with or without
        /// discovery), sort, filters, visibility, output and display options. Later steps look up
        /// report columns by their converted global names, so they only find columns that the
        /// report-table step created.
        /// </summary>
        public static IDxExtractionSettings? FromTemplate(Template template, bool ingoreTypeDiscovery, bool extractBlockOnly)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            DxExtractionSettings settings = new DxExtractionSettings();

            //
            // copy all details from the template into the settings file
            //

            // the template name
            settings.m_strFilename = template.LoadedTemplateName;

            // drawing(s) to apply info collection on
            if (template.ExtractSettings.Drawings.CurrentDwgOnly)
            {
                // With the current-drawing-only option, the working database's file is added
                // relative to the template's folder and also made the list's current file.
                IDxFileReference dwgFile = new DxFileReference(template.LoadFromDirectoryName, 
                        DxUtil.GetDatabaseFilename(HostApplicationServices.WorkingDatabase));

                ((settings.DrawingDataExtractor.Settings.DrawingList as DxFileList)!).AddFile(dwgFile);
                ((settings.DrawingDataExtractor.Settings.DrawingList as DxFileList)!).CurrentFile = dwgFile;
            }
            else
            {
                // Entries may be path strings or open Database objects; entries of any other type
                // are skipped without notice.
                foreach (var datum in template.ExtractSettings.Drawings)
                {
                    if (datum is string)
                    {
                        IDxFileReference dwgFile = new DxFileReference(template.LoadFromDirectoryName, 
                                                                        datum as string);
                        settings.DrawingDataExtractor.Settings.DrawingList.AddFile(dwgFile);
                    }
                    else if (datum is Database)
                    {
                        Database datum_db = datum as Database;
                        IDxFileReference dwgFile = new DxFileReference(template.LoadFromDirectoryName, 
                                                                       datum_db!.Filename);
                        settings.DrawingDataExtractor.Settings.DrawingList.AddFile(dwgFile);
                    }
                }
            }

            // extraction flags
            settings.DrawingDataExtractor.Settings.ExtractFlags = template.ExtractSettings.ExtractFlags;

            // overide extraction flags, must set flags AFTER extract flag is set!
            if (extractBlockOnly)
                settings.DrawingDataExtractor.Settings.ExtractFlags |= ExtractFlags.ExtractBlockOnly;

            // block enumerator(s) to apply info collection on
            foreach (IDxDwgObjectEnumerator enumerator in template.ExtractSettings.DwgObjectEnumerators)
            {
                // The as-cast with ! means an enumerator of any other type gives null here and
                // fails at the next line with NullReferenceException.
                DxBlockReferenceEnumerator? bre = enumerator as DxBlockReferenceEnumerator;

                // convert only 'selected objects' role here, the other roles are
                // handled either elsewhere or there is no equivalent .dxex config
                if (bre!.IsSelectedObjectsMode)
                {
                    // fix for bug 1944: explicitly call Reset() on enumerator.
                    bre.Reset();

                    // Each Current is an ObjectId, and its Handle is stored because handles stay
                    // stable when the drawing is reopened, unlike session ObjectIds.
                    while (bre.MoveNext())
                    {
                        settings.DrawingDataExtractor.Settings.SelectedObjects.Add(
                           ((ObjectId)bre.Current).Handle
                           );
                    }
                }
            }

            // property/object type iterator and object type filters
            foreach (IDxColumn col in template.ExtractSettings.Columns)
            {
                // First column pass: a column must be selected and not report-only to become a
                // selected property name. For example, "AcDxPropName_EntityLayer" becomes "Layer",
                // while names ConvertName does not know become "" and are dropped.
                if (
                    ((col.Flags & PropertyFlags.Selected) == PropertyFlags.Selected) &&
                    ((col.Flags & PropertyFlags.ReportOnly) != PropertyFlags.ReportOnly)
                    )
                {
                    string newName = DxExtractionSettings.ConvertName(col.ColumnName);

                    if ((newName != "") &&
                        (!settings.WizardSettings.SelectedPropertyNames.Contains(newName))
                    )
                    {
                        settings.WizardSettings.SelectedPropertyNames.Add(newName);
                    }
                }

                // Runs whether or not the column is selected. Each name in its value-list filter
                // is added once to BlkBlockNames and, without a duplicate check, as
                // "BlockReferenceTypeDescriptor.<name>" to SelectedTypeNames.
                if (col.ColumnName == "AcDxPropName_BlockName")
                {  // BlkBlockName -> Block Names
                    IEnumerator enumerator = (col.ValueFilter as DxValueListFilter)!.GetEnumerator();

                    while (enumerator.MoveNext())
                    {
                        DxDrawingDataExtractorSettings? dess = settings.DrawingDataExtractor.Settings
                            as DxDrawingDataExtractorSettings;

                        if (!dess!.BlkBlockNames.Contains(enumerator.Current as string))
                        {
                            dess.BlkBlockNames.Add(enumerator.Current as string);
                        }

                        // Component.SubType entry 
                        settings.WizardSettings.SelectedTypeNames.Add("BlockReferenceTypeDescriptor."
                                                                      + enumerator.Current?.ToString());
                    }
                }


                else if (col.ColumnName == "AcDxPropName_BlockAlias")
                {
                    // The alias formatter maps block names to display aliases, which are copied
                    // under the same "BlockReferenceTypeDescriptor." prefix that the selected type
                    // names use.
                    var blockAliasFormatter = col.ValueFormatter as DxAliasFormatter;

                    if (blockAliasFormatter != null)
                    {
                        var dict = blockAliasFormatter.dict;
                        foreach (string blockName in dict.Keys)
                        {
                            settings.WizardSettings.TypeNameAlias.Add(
                                "BlockReferenceTypeDescriptor." + blockName,
                                dict[blockName]);
                        }
                    }
                }

            }

            // This function is also called from command AecInspectBlocks, where
            // a block file is being processed.  In this case, the extraction
            // should terminate after the enumerating all referenced block
            // objects is completed.
            (settings.DrawingDataExtractor.Settings as DxDrawingDataExtractorSettings)!.IsFromBlkFile = true;

            // update report format
            //
            DataTable reportData = new DataTable();

            // The handle column is added first, so it is always column 0 of the report table.
            DataColumn column = new DataColumn("AcDxHandleData");
            reportData.Columns.Add(column);

            // Tracks names already added, because DataColumnCollection.Add throws
            // DuplicateNameException on a repeated column name.
            List<string> columns = new List<string>();

            // Second column pass: every selected column, report-only ones included, gets a table
            // column captioned with its display alias. Unknown names and the instance count are
            // excluded, and for a repeated name only the first caption and alias are kept.
            foreach (IDxColumn col in template.ExtractSettings.Columns)
            {
                if ((col.Flags & PropertyFlags.Selected) == PropertyFlags.Selected)
                {
                    // convert legacy property names to their 2013 equivalents
                    string newName = DxExtractionSettings.ConvertName(col.ColumnName);

                    if (newName != "" && newName != "AcDxCount")
                    {
                        DataColumn column2 = new DataColumn();
                        column2.ColumnName = newName;
                        column2.Caption = col.DisplayNameAlias;

                        // Only the seven block geometry names are typed as Double; all other
                        // columns keep DataColumn's default type, string.
                        if (IsDoubleType(newName))
                        {
                            column2.DataType = typeof(Double);
                        }

                        // some of the columns may be duplicated - so check for duplicates, here
                        if (!columns.Contains(newName))
                        {
                            columns.Add(newName);

                            reportData.Columns.Add(column2);
                            settings.WizardSettings.PropertyNameAlias[newName] = col.DisplayNameAlias;
                        }
                    }
                }
            }

            // column with ObjectType global name and instance column - always report.
            // setting the order of columns so that AcDxObjectTypeName and AcDxObjectTypeGlobalName are last.
            settings.WizardSettings.SelectedPropertyNames.Add("AcDxObjectTypeGlobalName");


            // True only when the template had a selected, non-report-only block alias column,
            // which ConvertName maps to "AcDxObjectTypeName"; otherwise the column is added here
            // and hidden after the report is created.
            bool hasObjectTypeName = settings.WizardSettings.SelectedPropertyNames.Contains("AcDxObjectTypeName");
            if (!hasObjectTypeName)
            {
                DataColumn column1 = new DataColumn();
                column1.ColumnName = "AcDxObjectTypeName";
                column1.Caption = LocalResources.GetString("ObjectTypeColumnName");
                column1.DataType = typeof(String);

                reportData.Columns.Add(column1);
                settings.WizardSettings.SelectedPropertyNames.Add("AcDxObjectTypeName");
            }


            // create report
            //
            if (ingoreTypeDiscovery)
            {
                // Skips scanning drawings and builds the report from whatever
                // SelectedTypesAndProperties already holds.
                settings.Report.CreateReport(reportData,
                    settings.DrawingDataExtractor.Settings.SelectedTypesAndProperties);

                // reset column formatting that may have been set during the type discovery.
                // if not, subsequent type discovery will preserve the existing format 
                // instead of setting it to the default one.
                foreach (DxColumn2 column2 in settings.Report as DxReport)
                {
                    // Only these seven global names are reformatted: Rotation gets angle units,
                    // positions get distance units and scale factors stay unitless, all as
                    // doubles. Other columns keep their formats.
                    if (column2.GlobalName == "Rotation")
                    {
                        // The format is read, changed and assigned back, which takes effect
                        // whether FormatInfo is a value type or a reference type.
                        FormatInfo dfi = column2.OriginalFormatInfo;
                        dfi.DataType = DataType.Double;
                        dfi.Format = "%au5";
                        dfi.UnitType = UnitType.Angle;
                        column2.OriginalFormatInfo = dfi;
                    }
                    else if ( column2.GlobalName == "Position.X"
                              || column2.GlobalName == "Position.Y" 
                              || column2.GlobalName == "Position.Z")
                    {
                        FormatInfo dfi = column2.OriginalFormatInfo;
                        dfi.DataType = DataType.Double;
                        dfi.Format = "%lu6";
                        dfi.UnitType = UnitType.Distance;
                        column2.OriginalFormatInfo = dfi;
                    }
                    else if (column2.GlobalName == "ScaleFactors.X"
                             || column2.GlobalName == "ScaleFactors.Y"
                             || column2.GlobalName == "ScaleFactors.Z")
                    {
                        FormatInfo dfi = column2.OriginalFormatInfo;
                        dfi.DataType = DataType.Double;
                        dfi.Format = "%lu2";
                        dfi.UnitType = UnitType.Unitless; // scale factors are independent
                        column2.OriginalFormatInfo = dfi;
                    }

                }
            }
            else
            {
                // discover types & properties to determine exactly what to place in the table
                if (DebugUtil.Verify(
                    settings.DrawingDataExtractor.DiscoverTypesAndProperties(template.LoadFromDirectoryName)
                    ))
                {
                    // Runs only when discovery over the drawings, resolved against the template's
                    // folder, succeeds; on failure the report is still created from the unchanged
                    // selection.
                    settings.DrawingDataExtractor.Settings.SetSelectedTypesAndProperties(
                        settings.DrawingDataExtractor.DiscoveredTypesAndProperties,
                        settings.WizardSettings.SelectedTypeNames,
                        settings.WizardSettings.SelectedPropertyNames);
                }

                // create report w/ extracted types & properties
                settings.Report.CreateReport(reportData, settings.DrawingDataExtractor.Settings.SelectedTypesAndProperties);
            }

            // if the Component.ObjectType was not one of the columns in the template,
            // locate it and hide it
            if (!hasObjectTypeName)
            {
                // GetNameColIndex may return an out-of-range value such as -1, so the bounds check
                // keeps the indexer from being called with it.
                DxReport report = settings.Report as DxReport;

                int index = report!.GetNameColIndex() ;
                if ((index >= 0) && (index < report.Count))
                {
                    IDxColumn2? col = report[index];
                    if (col != null)
                    {
                        col.Flags |= DxColumnFlags.Hidden;
                    }
                }
            }


            {
                // Example: "[Part No] DESC" gives startIndex 0 and endIndex 8, so the display name
                // is "Part No" and " DESC" is kept as the suffix for the final specification.
                int startIndex = template.ExtractSettings.SortExpression.IndexOf('[');
                int endIndex = template.ExtractSettings.SortExpression.LastIndexOf(']');

                // A string with only a closing bracket still enters this block; one with no ']'
                // after its '[' is left unconverted.
                if (endIndex > startIndex)
                {
                    // to be converted to column global name
                    string columnDisplayName = template.ExtractSettings.SortExpression.Substring(
                            startIndex + 1,
                            endIndex - (startIndex + 1));

                    string? columnName = "";
                    foreach (IDxColumn col in template.ExtractSettings.Columns)
                    {
                        if (
                            ((col.Flags & PropertyFlags.Selected) == PropertyFlags.Selected) &&
                            (col.DisplayNameAlias == columnDisplayName))
                        {
                            // Looks for the selected column whose display alias matches and takes
                            // its converted name; if none matches, the display text itself is used
                            // as the lookup key.
                            columnDisplayName = DxExtractionSettings.ConvertName(col.ColumnName);
                            break;
                        }
                    }

                    // convert to global name
                    columnName = columnDisplayName;
                    {
                        DxReport report = settings.Report as DxReport;

                        // convert to global name
                        if (report!.GlobalNameColumnNamePair.ContainsKey(columnDisplayName)) // exists
                        {
                            // Maps the key to the report's actual column name; when the key is
                            // absent, the converted name itself is used.
                            columnName = report.GlobalNameColumnNamePair[columnDisplayName];
                        }

                        // we need to check if this column is for attributes.  Since we take the attribute
                        // text directly from the block reference object in the .dxe category, we need to
                        // set appropriate data type of the column as it is not carried over as part 
                        // of .blk file.
                        if (columnDisplayName.Contains("BlockReferenceAttribute."))
                        {
                            // Only the first report column whose global name matches the sort
                            // column has its data type set to Double.
                            foreach (DxColumn2 report_col in settings.Report!)
                            {
                                if (report_col.GlobalName == columnName) // kind of redundant check
                                {
                                    FormatInfo dfi = report_col.OriginalFormatInfo;
                                    dfi.DataType = DataType.Double;
                                    report_col.OriginalFormatInfo = dfi;
                                    break;

                                }
                            }
                        }
                        // Continuing the example, if "Part No" was a column with the name
                        // "AcDxPropName_EntityLayer" and no pair entry exists, the result is
                        // "[Layer] DESC".
                        settings.Report.SortSpecification = "[" + columnName + "]" + template.ExtractSettings.SortExpression.Substring(endIndex + 1);
                    }
                }
            }

            // set filter
            foreach (IDxColumn col in template.ExtractSettings.Columns)
            {
                // Filter pass: each selected column with a value-list filter gives its values to
                // the first report column that has the same converted global name.
                if ((col.ValueFilter is DxValueListFilter) && ((col.Flags & PropertyFlags.Selected) == PropertyFlags.Selected))
                {
                    string newName = DxExtractionSettings.ConvertName(col.ColumnName);
                    if (newName != "")
                    {
                        for (int index = 0; index < settings.Report.Count; ++index)
                        {
                            IDxColumn2 col2 = settings.Report[index];

                            if (col2.GlobalName == newName)
                            {
                                DxValueListFilter? filter = col.ValueFilter as DxValueListFilter;
                                // A filter with no values leaves the report column unfiltered; the
                                // break also ends the search for this template column.
                                if (filter == null || filter.Count == 0) break;

                                IEnumerator enumerator = filter.GetEnumerator();
                                StringBuilder valueFilter = new StringBuilder();

                                while (enumerator.MoveNext())
                                {
                                    valueFilter.Append("'");
                                    valueFilter.Append(enumerator.Current);
                                    valueFilter.Append("', ");
                                }
                                // The expression names the column by its global name and lists
                                // each filter value in single quotes, in the report's filter
                                // language.
                                col2.Filter = string.Format(
                                    "[{0}] in ({1})"      // in Filter Language
                                    , newName
                                    , valueFilter.ToString());

                                break;
                            }
                        }
                    }
                }
            }
            (settings.Report as DxReport)!.IntegrateFilters();


            // hide those columns that are not visible
            // we need to do this AFTER the filtering, because filter column is 
            // removed by column visible setting.
            foreach (IDxColumn col in template.ExtractSettings.Columns)
            {
                // no filtering... handled above
                if ((col.Flags & PropertyFlags.Selected) == PropertyFlags.Selected)
                {
                    string newName = DxExtractionSettings.ConvertName(col.ColumnName);
                    if (newName != "")
                    {
                        // Only the first report column that matches gets the Hidden flag; columns
                        // marked visible in the template are left as they are, not unhidden.
                        for (int index = 0; index < settings.Report.Count; ++index)
                        {
                            IDxColumn2 col2 = settings.Report[index];

                            if (col2.GlobalName == newName)
                            {
                                if ((col.Flags & PropertyFlags.Visible) != PropertyFlags.Visible)
                                {
                                    col2.Flags |= DxColumnFlags.Hidden;
                                }
                                break;
                            }
                        }
                    }
                }
            }

            // update output format
            //
            settings.OutputSettings.FileName = template.ExtractToFileSettings.FileName;
            // The output flags are reset to None, then the table and file bits are added
            // independently, so both, either or neither may end up set.
            settings.OutputSettings.FileOutputType = template.ExtractToFileSettings.Ext;
            settings.OutputSettings.OuputFlags = DxOuputFlags.None;
            if (template.TableSettings.IsInsertTable)
            {
                settings.OutputSettings.OuputFlags |= DxOuputFlags.Table;
            }
            if (template.ExtractToFileSettings.IsExportFile)
            {
                settings.OutputSettings.OuputFlags |= DxOuputFlags.File;
            }

            settings.OutputSettings.TableStyleId = template.TableSettings.TableStyle;
            settings.OutputSettings.TableTitle = template.TableSettings.Title;
            // Cell style names come from reserved-string translation rather than from the
            // template.
            settings.OutputSettings.TitleCellStyle = Utilities.TranslateReservedString("_TITLE");
            settings.OutputSettings.HeaderCellStyle = Utilities.TranslateReservedString("_HEADER");
            settings.OutputSettings.DataCellStyle = Utilities.TranslateReservedString("_DATA");



            // Reads the template's table style only when its id is valid and tied to a database; a
            // style that suppresses its header turns off property names as column headers.
            if (settings.OutputSettings.TableStyleId.IsValid)
            {
                if (settings.OutputSettings.TableStyleId.Database != null)
                {
                    using (ReadOnlyTransaction trx =
                        new ReadOnlyTransaction(settings.OutputSettings.TableStyleId.Database))
                    {
                        using (TableStyle ts = (Autodesk.AutoCAD.DatabaseServices.TableStyle)trx.GetObject(settings.OutputSettings.TableStyleId))
                        {
                            settings.OutputSettings.UsePropertyNameAsColumnHeader = !ts.IsHeaderSuppressed;
                        }
                    }
                }
            }


            // Display options only gain bits here; the template's hide option adds
            // BlockWithoutAttribute, and the next three bits are set for every template.
            if (template.HideBlocksWithoutAttributes)
                settings.WizardSettings.DisplayOptions |= DisplayOptions.BlockWithoutAttribute;

            settings.WizardSettings.DisplayOptions |= DisplayOptions.NonBlock;
            settings.WizardSettings.DisplayOptions |= DisplayOptions.Block;
            settings.WizardSettings.DisplayOptions |= DisplayOptions.DisplayUsedTypesOnly;

            // In current-drawing-only mode, when a document is open, the active drawing built from
            // DWGPREFIX and DWGNAME, relative to the process's current directory, is added to the
            // list in addition to the reference added at the start.
            if (template.ExtractSettings.Drawings.CurrentDwgOnly)
            {
                settings.WizardSettings.DisplayOptions |= DisplayOptions.IncludeCurrentDrawing;
                if (Application.DocumentManager.Count > 0)
                {
                    var curname = Application.GetSystemVariable("DWGNAME");
                    var curprefix = Application.GetSystemVariable("DWGPREFIX");


                    IDxFileReference dwgFile = new DxFileReference(Environment.CurrentDirectory,
                                                                    Path.Combine(curprefix as string, curname as string));

                    settings.DrawingDataExtractor.Settings.DrawingList.AddFile(dwgFile);
                }
            }

            return settings;
        }


        /// <summary>
        /// Matches converted names exactly and case-sensitively; these seven are the same names
        /// whose formats are reset when type discovery is skipped.
        /// </summary>
        private static bool IsDoubleType(string newName)
        {
            if (
                (newName == "Position.X") ||
                (newName == "Position.Y") ||
                (newName == "Position.Z") ||
                (newName == "ScaleFactors.X") ||
                (newName == "ScaleFactors.Y") ||
                (newName == "ScaleFactors.Z") ||
                (newName == "Rotation")
                )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps template property names to report names through a fixed table; attribute and
        /// dynamic-property names follow a pattern, and everything else maps to "", which callers
        /// treat as a name to skip.
        /// </summary>
        private static string ConvertName(string oldName)
        {
            switch (oldName)
            {
                case "AcDxProp_ObjectInstanceCount": return "AcDxCount";
                case "AcDxPropName_BlockRotation": return "Rotation";

                case "AcDxPropName_BlockPositionX": return "Position.X";
                case "AcDxPropName_BlockPositionY": return "Position.Y";
                case "AcDxPropName_BlockPositionZ": return "Position.Z";

                case "AcDxPropName_BlockScaleX": return "ScaleFactors.X";
                case "AcDxPropName_BlockScaleY": return "ScaleFactors.Y";
                case "AcDxPropName_BlockScaleZ": return "ScaleFactors.Z";

                case "AcDxPropName_EntityColor": return "Color";

                case "AcDxPropName_EntityLayer": return "Layer";

                case "AcDxPropName_EntityLinetype": return "Linetype";

                case "AcDxPropName_EntityLineWeight": return "LineWeight";

                case "AcDxPropName_EntityPlotStyleName": return "PlotStyleName";

                case "AcDxPropName_BlockAlias": return "AcDxObjectTypeName";

            }

            // Example: "AcDxPropName_BlockAttributes_TAG_2" becomes "BlockReferenceAttribute_TAG",
            // then "BlockReferenceAttribute_TAG(2)". A suffix "_0" or an empty suffix drops the
            // number, and a non-numeric suffix such as "_X" is dropped without adding a number.
            if (oldName.Contains("AcDxPropName_BlockAttributes"))
            {
                string columnName = oldName.Replace("AcDxPropName_BlockAttributes", "BlockReferenceAttribute");

                int index = columnName.LastIndexOf('_');
                string what = columnName.Substring(index + 1);
                columnName = columnName.Remove(index);
                try
                {
                    if (what.Length > 0)
                    {
                        int no = int.Parse(what);    // throws FormatException
                        if (no != 0)
                        {
                            columnName = string.Format("{0}({1})", columnName, no);
                        }
                    }

                }
                catch (FormatException) { }

                return columnName;

            }

            // Same suffix handling as attributes: "AcDxPropName_DynamicBlockProperties_Width_3"
            // becomes "BlockReferenceDynamicProperty_Width(3)".
            if (oldName.Contains("AcDxPropName_DynamicBlockProperties"))
            {
                string columnName = oldName.Replace("AcDxPropName_DynamicBlockProperties", "BlockReferenceDynamicProperty");

                int index = columnName.LastIndexOf('_');
                string what = columnName.Substring(index + 1);
                columnName = columnName.Remove(index);
                try
                {
                    if (what.Length > 0)
                    {
                        int no = int.Parse(what);    // throws FormatException
                        if (no != 0)
                        {
                            columnName = string.Format("{0}({1})", columnName, no);
                        }
                    }

                }
                catch (FormatException) { }

                return columnName;
            }

            return "";
        }

        //
        // data exchange
        //
        public void Save(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // Truncates first so that shorter JSON does not leave bytes of older, longer content;
            // this needs a seekable, writable stream.
            stream.SetLength(0);


            // dump to the stream

            StreamWriter stw = new StreamWriter(stream);


            string jsonString = this.ToJsonNode().ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

            stw.Write(jsonString);
            stw.Flush();

            // haven't updated the filename, do it now
            if (stream is FileStream)
            {
                // For a file stream, Filename is set to the stream's path when it is empty or
                // differs ignoring case; other stream types leave Filename unchanged.
                FileStream fs = (FileStream)stream;
                if (Filename == null || Filename.Length == 0
                    || string.Compare(Filename, fs.Name, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    m_strFilename = fs.Name;
                }
            }

            // The flush comes before FileInfo is read, so the size reflects the written bytes;
            // with a non-file stream, the info comes from whatever file Filename already named.
            stream.Flush();

            // update timestamp
            if (Filename != null && Filename.Length > 0)
            {
                FileInfo fileInfo = new FileInfo(Filename);
                m_timestamp = fileInfo.LastWriteTime;
                m_filesize = fileInfo.Length;
            }
        }

        /// <summary>
        /// FileMode.Create creates the file or truncates an existing one; the stream is closed
        /// before the file info is read, so the size and time are final.
        /// </summary>
        public void Save(string filename)
        {
            if (filename == null || filename.Length == 0)
            {
                throw new ArgumentException("Null or empty string not allowed", "filename");
            }

            Stream? stream = null;

            try
            {
                // open the stream
                stream = File.Open(filename, FileMode.Create);
                StreamWriter stw = new StreamWriter(stream);
				string jsonString = this.ToJsonNode().ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

                stw.Write(jsonString);
                stw.Flush();
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
            }

            // not previously set, update
            if (Filename == null || Filename.Length == 0
                || string.Compare(Filename, filename, StringComparison.Ordinal) != 0)
            {
                m_strFilename = filename;
            }

            // update file info
            if (Filename != null && Filename.Length > 0)
            {
                FileInfo fileInfo = new FileInfo(Filename);
                m_timestamp = fileInfo.LastWriteTime;
                m_filesize = fileInfo.Length;
            }
        }

        /// <summary>
        /// Moves the settings to a new file path: Filename becomes dxeName, and when the folder
        /// changes, each drawing reference is resolved to a full path against the old folder and
        /// then reset relative to the new one. For example, going from C:\a\x.dxex to C:\b\y.dxex
        /// re-expresses C:\a\dwg\p.dwg against C:\b.
        /// </summary>
        public void AdjustFileReferencesPerNewDxeFileName(string dxeName)
        {
            if (!DebugUtil.Verify(dxeName != null && dxeName != ""))
                return;

            // Without a current Filename there is no old folder to resolve against, so nothing
            // changes, not even Filename.
            if (Filename == null || Filename.Length == 0)
            {
                return;
            }

            string prevDxeFolder = Path.GetDirectoryName(Filename)!;
            string newDxeFolder = Path.GetDirectoryName(dxeName)!;

            // Update this dxex's internal file name as well, because this is what we check 
            // when updating external file references.  This internal name will be updated
            // again accordingly later when this file get saved to the disk.
            this.Filename = dxeName;

            // The folders are compared ignoring case; when only the file name changes, the
            // references stay valid as stored.
            if (string.Compare(prevDxeFolder, newDxeFolder, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // nothing to do.  we are finished.
                return;
            }

            DxFileList dxFileList = this.DrawingDataExtractor.Settings.DrawingList as DxFileList;
            // current file
            if (dxFileList.CurrentFile != null && dxFileList.CurrentFile.ToString() != "")
            {
                dxFileList.CurrentFile.Set(newDxeFolder, dxFileList.CurrentFile.Resolve(prevDxeFolder));
            }

            // individual files
            foreach (IDxFileReference fileReference in dxFileList.Files)
            {
                // Entries that fail the check are skipped, and the rest of the list is still
                // processed.
                if (!DebugUtil.Verify(fileReference!= null))
                    continue;

                fileReference.Set(newDxeFolder, fileReference.Resolve(prevDxeFolder));
            }

            // folders
            foreach (IDxFolder folder in dxFileList.Folders)
            {
                // For each folder, the folder reference itself and both its selected and
                // unselected file lists are moved.
                if (!DebugUtil.Verify(folder.Folder != null))
                    continue;

                // folder
                folder.Folder.Set(newDxeFolder, folder.Folder.Resolve(prevDxeFolder));

                // individual selected files within the folder
                foreach (IDxFileReference fileRef in folder.SelectedFiles)
                {
                    fileRef.Set(newDxeFolder, fileRef.Resolve(prevDxeFolder));
                }

                // individual unselected files within the folder
                foreach (IDxFileReference fileRef in folder.UnSelectedFiles)
                {
                    fileRef.Set(newDxeFolder, fileRef.Resolve(prevDxeFolder));
                }
            }
        }


        /// <summary>
        /// Copies only the version and file metadata; the extractor, report, output and wizard
        /// settings are not copied.
        /// </summary>
        public void CopyFrom(IDxExtractionSettings xs)
        {
            if (xs == null) throw new ArgumentNullException("xs");

            m_verFile = xs.Version;

            m_strFilename = xs.Filename;
            m_timestamp = xs.Timestamp;
            m_filesize = xs.Filesize;
        }


        //
        //  implementation of public propertties
        //
        public string Filename
        {
            get
            {
                return m_strFilename;
            }
            set
            {
                m_strFilename = value;
            }
        }

        /// <summary>
        /// Read-only; only the constructor, FromJsonNode and CopyFrom change it.
        /// </summary>
        public Version Version
        {
            get
            {
                return m_verFile;
            }
        }

        /// <summary>
        /// Read-only; only Save and CopyFrom set it.
        /// </summary>
        public DateTime Timestamp
        {
            get
            {
                return m_timestamp;
            }
        }

        public long Filesize
        {
            get
            {
                return m_filesize;
            }
            set
            {
                m_filesize = value;
            }
        }

        /// <summary>
        /// Read-only, because the extractor's Parent must point at this object; only FromJsonNode
        /// replaces it, and it restores the link when it does.
        /// </summary>
        public IDxDrawingDataExtractor DrawingDataExtractor
        {
            get
            {
                return m_drawingDataExtractor;
            }
        }

        public IDxReport Report
        {
            get
            {
                return m_report;
            }
            set
            {
                m_report = value;
            }
        }

        public IDxOutputSettings OutputSettings
        {
            get
            {
                return m_outputSettings;
            }
            set
            {
                m_outputSettings = value;
            }
        }

        /// <summary>
        /// Read-only; FromTemplate and FromDXEXFile modify its contents in place.
        /// </summary>
        public WizardSettings WizardSettings
        {
            get
            {
                return m_wizardSettings;
            }
        }

        /// <summary>
        /// Refreshes live folders from disk, resolved against the .dxex's folder. Selected files
        /// are rebuilt from every drawing in the folder, except those already listed as
        /// unselected, which are matched by their resolved path.
        /// </summary>
        internal void UpdateDxeContent()
        {
            IDxFolder[] folders = this.DrawingDataExtractor.Settings.DrawingList.Folders;
            // No folders means nothing to refresh.
            if (folders.GetLength(0) == 0) return;


            foreach (IDxFolder folder in folders)
            {
                if (folder.LiveFolder)
                {
                    // Folder contents are enumerated relative to the folder holding Filename, so
                    // Filename must be set first.
                    string dxeFolder = Path.GetDirectoryName(Filename)!;

                    IEnumerator<FileInfo> enumerator = folder.GetEnumerator(dxeFolder);

                    // Cleared before the scan, so drawings removed from disk drop out of the
                    // selection.
                    folder.SelectedFiles.Clear();
                    while (enumerator.MoveNext())
                    {
                        FileInfo fi = enumerator.Current;
                        // The extension is compared in upper case, so ".dwg" and ".Dwg" both
                        // count; other files are ignored.
                        if (Path.GetExtension(fi.FullName).ToUpper() != ".DWG")
                            continue;
                        DxFileReference fileReference = new DxFileReference(dxeFolder, fi.FullName);

                        bool exists = false;
                        foreach (IDxFileReference unselFileReference in folder.UnSelectedFiles)
                        {
                            // A drawing is excluded only when an unselected reference resolves to
                            // exactly the same path string, which is a case-sensitive comparison.
                            if (unselFileReference!.Resolve(dxeFolder) == fi.FullName)
                            {
                                exists = true; break;
                            }
                        }
                        if (!exists)
                            folder.SelectedFiles.Add(fileReference);
                    }
                }
            }
        }
    }
}
