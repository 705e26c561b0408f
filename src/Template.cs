using System;
using System.Collections;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Saved data extraction settings.
    /// </summary>
    [Serializable()]
    public partial class Template : IJsonSerializable
    {
        /// <summary>
        /// Ordered from oldest to newest; upgradeGlobalNames relies on this numeric order with a
        /// &gt;= comparison, so new versions must be appended with higher values.
        /// </summary>
        private enum Version
        {
            RioPreBeta2 = 0,
            RioBeta2 = 1,
            RioPostBeta2 = 2,
            RioZ047 = 3
        }

        /// <summary>
        /// These two are static, so every Template instance shares the last loaded file and
        /// directory; loading one template overwrites them for all.
        /// </summary>
        private static string m_LoadedFromDirectoryName = "";
        private static string m_FullFileName = "";

        private const string ExtractSettingsNode = "extractSettings";

        private bool m_HideBlocksWithoutAttributes = false;
        private TableSettings m_tableSettings = null;
        private ExtractToFileSettings m_extractToFileSettings = null;

        private IDxExtractSettings m_extractSettings = new DxExtractSettings();

        // UI start-up state -
        private bool m_HideBlockProperties = true;

        private string m_SavedToDirectoryName = "";

        // version this template was loaded/saved with
        private Version m_version = Version.RioZ047;

        // version that this template is setup for
        private Version m_currentVersion = Version.RioZ047;

        // if this is a new template
        [NonSerialized()]
        bool m_isNew = true;  // we begin our life as a new guy

        // regular expression used to detect old style counter suffixes (1) (2) that
        // were smacked on the ends of column names by the converter
        [NonSerialized()]
        static Regex m_re = null;

        // special global name remaps that preserves Legacy algorithm
        // to convert localized string into tag+repeatCount globalName
        [NonSerialized()]
        private static Hashtable m_legacyPropNameMap = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public Template()
        {
            m_isNew = true;
        }

        public void FromJsonNode(JsonNode jsonNode)
        {
            // m_isNew is cleared at the end, so any template built through this method counts as
            // loaded rather than new.
            m_version = (Version)JsonHelper.DeserializeFromJson<int>(jsonNode["version"]);

            // upgradeGlobalNames checks ExtractSettings for null, so a missing extractSettings
            // node has to be tolerated later on.
            m_extractSettings = JsonHelper.DeserializeFromJson<IDxExtractSettings>(jsonNode[ExtractSettingsNode]);

            m_HideBlockProperties = JsonHelper.DeserializeFromJson<bool>(jsonNode["hideGeneralProperties"]);
            m_HideBlocksWithoutAttributes = JsonHelper.DeserializeFromJson<bool>(jsonNode["hideBlocksWithNoAtts"]);
            m_tableSettings = JsonHelper.DeserializeFromJson<TableSettings>(jsonNode["tableSettings"]);
            m_extractToFileSettings = JsonHelper.DeserializeFromJson<ExtractToFileSettings>(jsonNode["extractToFileSettings"]);

            m_SavedToDirectoryName = JsonHelper.DeserializeFromJson<string>(jsonNode["savedToDirectory"]);
            m_isNew = false;
        }

        public JsonNode ToJsonNode()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Property for hiding blocks without attributes
        /// </summary>
        /// <value>If the file is writing these settings will determine
        /// whether various blocks will be included</value>
        internal bool HideBlocksWithoutAttributes
        {
            get
            {
                return m_HideBlocksWithoutAttributes;
            }
            set
            {
                m_HideBlocksWithoutAttributes = value;
            }
        }

        /// <summary>
        /// Property for hiding general block properties
        /// </summary>
        /// <value>If the file is writing these settings will determine
        /// whether various properties will be included</value>
        internal bool HideBlockProperties
        {
            get
            {
                return m_HideBlockProperties;
            }
            set
            {
                m_HideBlockProperties = value;
            }
        }
        /// <summary>
        /// Property for pertinent information regarding extraction to table
        /// </summary>
        /// <returns>table settings info</returns>
        internal TableSettings TableSettings
        {
            get
            {
                // Created lazily, so callers always get an instance even when the saved file had
                // no tableSettings node or Clear ran.
                if (m_tableSettings == null)
                {
                    m_tableSettings = new TableSettings();
                }
                return m_tableSettings;
            }
        }
        /// <summary>
        /// Property for settings pertinent to extracting to file
        /// </summary>
        /// <returns>Extract settings for file</returns>
        internal ExtractToFileSettings ExtractToFileSettings
        {
            get
            {
                if (m_extractToFileSettings == null)
                {
                    m_extractToFileSettings = new ExtractToFileSettings();
                }
                return m_extractToFileSettings;
            }
        }

        /// <summary>
        /// Returns the File extension for BLK template files
        /// </summary>
        /// <returns> template file extension </returns>
        public static string Extension()
        {
            return ".blk";
        }

        /// <summary>
        /// Property for extract settings
        /// </summary>
        /// <value>Extract settings</value>
        public IDxExtractSettings ExtractSettings
        {
            get
            {
                return m_extractSettings;
            }
            set
            {
                m_extractSettings = value;
            }
        }

        /// <summary>
        /// Property for loaded template directory name
        /// </summary>
        /// <value>Loaded template directory name</value>
        internal string LoadFromDirectoryName
        {
            get
            {
                return m_LoadedFromDirectoryName;
            }
        }

        /// <summary>
        /// Property for loaded template file
        /// </summary>
        /// <value>Loaded template file</value>
        internal string LoadedTemplateName
        {
            get
            {
                return m_FullFileName;
            }
        }

        /// <summary>
        /// Property for template directory name
        /// </summary>
        /// <value>Saved template directory name</value>
        internal string SavedToDirectoryName
        {
            get
            {
                return m_SavedToDirectoryName;
            }
        }

        /// <summary>
        /// Clears all settings in template
        /// </summary>
        internal void Clear()
        {
            // The static load paths are reset here as well, which affects every other Template
            // instance too.
            m_extractSettings = null;
            m_tableSettings = null;
            m_extractToFileSettings = null;
            m_LoadedFromDirectoryName = "";
            m_SavedToDirectoryName = "";
            m_FullFileName = "";
        }

        /// <summary>
        /// Migrate "Block settings" template to "Extract" style template
        /// </summary>
        /// <param name="filename"></param>
        /// <returns>New template object from old template</returns>
        private static Template loadFromLegacyTemplate(string filename)
        {
            Template t = null;

            // Used when the JSON path produced nothing; a legacy file with an empty block list
            // yields null, so FromFile returns null.
            DxLegacyBinaryTemplate oldT = new DxLegacyBinaryTemplate();
            oldT.LoadFromFile(filename);
            if (oldT.BlockList.Count > 0)
            {
                t = new Template();
                t.InitializeColumnsFromLegacy(oldT);
                // Only set after a non-empty block list; otherwise the static paths keep whatever
                // the last load left in them.
                m_FullFileName = Path.GetFullPath(filename);
                // parse path to create directory name
                m_LoadedFromDirectoryName = Path.GetDirectoryName(filename);
                // Indexes the last character, so an empty directory name would throw here; the
                // separator is appended so callers can concatenate file names directly.
                if (Path.DirectorySeparatorChar != m_LoadedFromDirectoryName[m_LoadedFromDirectoryName.Length - 1])
                {
                    m_LoadedFromDirectoryName += Path.DirectorySeparatorChar;
                }
            }
            return t;
        }

        private static Template loadFromBLKFile(string filename)
        {
            Template t = null;
            using (Stream fs = File.Open(filename, FileMode.Open, FileAccess.Read))
            {
                JsonNode jsonNode = JsonNode.Parse(fs);
                Template template = new Template();
                template.FromJsonNode(jsonNode);
                // Runs after FromJsonNode so that m_version holds the file's version; templates
                // already at RioZ047 pass through unchanged.
                template.upgradeGlobalNames();
                t = template;
            }
            return t;
        }

        /// <summary>
        /// Opens an existing template and returns a new template object with the
        /// saved template settings
        /// </summary>
        /// <param name="filename">Template File to be opened</param>
        /// <returns>Template from previous save</returns>
        internal static Template FromFile(string filename)
        {
            Template t = null;
            // convert binary to Json
            string tempPath = DxUtil.GetTemporaryFileName(filename, Extension());
            try
            {
                bool success = DxUtil.RunBFMigrator(filename, tempPath);

                if (success) // converted to tempPath
                {
                    // load the converted JSON template
                    t = loadFromBLKFile(tempPath);
                    // The recorded path is the user's original file, not the temporary converted
                    // copy that was actually parsed.
                    m_FullFileName = Path.GetFullPath(filename);
                    // parse path to create directory name
                    m_LoadedFromDirectoryName = Path.GetDirectoryName(filename);
                    if (Path.DirectorySeparatorChar != m_LoadedFromDirectoryName[m_LoadedFromDirectoryName.Length - 1])
                    {
                        m_LoadedFromDirectoryName += Path.DirectorySeparatorChar;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                string tempDirectory = Path.GetDirectoryName(tempPath);
                if (Directory.Exists(tempDirectory))
                {
                    Directory.Delete(tempDirectory, true);
                }
            }

            // Reached when conversion reported failure; an exception from the migrator or parser
            // propagates instead and skips this fallback.
            if (t == null)
            {
                // if that did not work try loading the legacy template
                t = loadFromLegacyTemplate(filename);
            }
            if (t != null)
            {
                t.IsNew = false;
            }

            return t;
        }

        internal static Template FromByteArray(byte[] blob)
        {
            // The blob is written into the stream and rewound, so parsing starts at byte zero.
            using (MemoryStream ms = new MemoryStream(blob.Length))
            {
                BinaryWriter writer = new BinaryWriter(ms);
                writer.Write(blob);
                ms.Position = 0;
                Template t = null;
                try
                {
                    JsonNode jsonNode = JsonNode.Parse(ms);
                    Template template = new Template();
                    template.FromJsonNode(jsonNode);
                    t = template;
                }
                catch (Exception) { }
                writer.Close();

                if (t != null)
                {
                    t.upgradeGlobalNames();
                    t.IsNew = false;
                }

                // Byte-array templates have no file of their own, so the current drawing's folder
                // becomes the load directory and the file name is cleared.
                m_LoadedFromDirectoryName = (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGPREFIX");
                if (Path.DirectorySeparatorChar != m_LoadedFromDirectoryName[m_LoadedFromDirectoryName.Length - 1])
                {
                    m_LoadedFromDirectoryName += Path.DirectorySeparatorChar;
                }
                m_FullFileName = "";
                return t;
            } // end using
        }

        internal bool IsNew
        {
            get => m_isNew;
            set => m_isNew = value;
        }
        // converts a returns a new global name string for tag/count
        internal static string TagToGlobalName(string tag, int repeatCount)
        {
            return string.Format("{0}.{1}_{2}", "AcDxPropName_BlockAttributes", tag, repeatCount);
        }

        internal static string DynamicPropToGlobalName(string tag, int repeatCount)
        {
            return string.Format("{0}.{1}_{2}", "AcDxPropName_DynamicBlockProperties", tag, repeatCount);
        }

        // ===========================================
        // Remap  localized strings to global names
        // ===========================================
        // to maintain same global names still being
        // used since legacy algorithm dependent on locale

        // map of localized names -> static global names
        internal static Hashtable LegacyPropNameMap
        {
            get
            {
                if (m_legacyPropNameMap == null)
                {
                    // Built once and cached statically, so the localized keys come from whichever
                    // resources were active on first access.
                    m_legacyPropNameMap = new Hashtable(16);

                    // Add throws on a duplicate key, so two resource strings that localize to the
                    // same text would fail here.
                    m_legacyPropNameMap.Add(LocalResources.GetString("IDS_BL_X"), "AcDxPropName_BlockPositionX");
                    m_legacyPropNameMap.Add(LocalResources.GetString("IDS_BL_Y"), "AcDxPropName_BlockPositionY");
                    m_legacyPropNameMap.Add(LocalResources.GetString("IDS_BL_Z"), "AcDxPropName_BlockPositionZ");
                    m_legacyPropNameMap.Add(LocalResources.GetString("IDS_BL_LAYER"), "AcDxPropName_EntityLayer");
                    m_legacyPropNameMap.Add(LocalResources.GetString("IDS_BL_ORIENT"), "AcDxPropName_BlockRotation");  //alert! - ours spells this with a T
                    m_legacyPropNameMap.Add(LocalResources.GetString("IDS_BL_XSCALE"), "AcDxPropName_BlockScaleX");
                    m_legacyPropNameMap.Add(LocalResources.GetString("IDS_BL_YSCALE"), "AcDxPropName_BlockScaleY");
                    m_legacyPropNameMap.Add(LocalResources.GetString("IDS_BL_ZSCALE"), "AcDxPropName_BlockScaleZ");

                    // add english hardcoded as backup, if someone opens a different language non-English dwg
                    // these two catch us on the other side if they are not previously in and we are non-english
                    // dwg
                    string globalName = "X insertion point";
                    if (!m_legacyPropNameMap.ContainsKey(globalName))
                        m_legacyPropNameMap.Add(globalName, "AcDxPropName_BlockPositionX");

                    globalName = "Y insertion point";
                    if (!m_legacyPropNameMap.ContainsKey(globalName))
                        m_legacyPropNameMap.Add(globalName, "AcDxPropName_BlockPositionY");

                    globalName = "Z insertion point";
                    if (!m_legacyPropNameMap.ContainsKey(globalName))
                        m_legacyPropNameMap.Add(globalName, "AcDxPropName_BlockPositionZ");

                    globalName = "Layer";
                    if (!m_legacyPropNameMap.ContainsKey(globalName))
                        m_legacyPropNameMap.Add(globalName, "AcDxPropName_EntityLayer");

                    globalName = "Orient";  //alert! Ours spells this with a T
                    if (!m_legacyPropNameMap.ContainsKey(globalName))
                        m_legacyPropNameMap.Add(globalName, "AcDxPropName_BlockRotation");

                    globalName = "X scale";
                    if (!m_legacyPropNameMap.ContainsKey(globalName))
                        m_legacyPropNameMap.Add(globalName, "AcDxPropName_BlockScaleX");

                    globalName = "Y scale";
                    if (!m_legacyPropNameMap.ContainsKey(globalName))
                        m_legacyPropNameMap.Add(globalName, "AcDxPropName_BlockScaleY");

                    globalName = "Z scale";
                    if (!m_legacyPropNameMap.ContainsKey(globalName))
                        m_legacyPropNameMap.Add(globalName, "AcDxPropName_BlockScaleZ");

                }// end if

                return m_legacyPropNameMap;
            }
        }

        // converts a legacy block setting file to new template by
        // initializing the appropriate columns
        internal void InitializeColumnsFromLegacy(DxLegacyBinaryTemplate oldT)
        {
            // Starts hidden and is cleared below as soon as any legacy name maps to a general
            // property column.
            this.m_HideBlockProperties = true;
            this.m_HideBlocksWithoutAttributes = false;

            // add count column
            IDxColumn column = DxColumn.NewCountColumn();
            this.ExtractSettings.Columns.Add(column);

            // The block-name column carries a value filter built from the legacy block list, so
            // extraction keeps to those blocks.
            IDxPropertyExtractor extractor = this.ExtractSettings.Extractors["AcDxPropName_BlockName"];
            string displayName = LocalResources.GetString(extractor.Name);
            column = new DxColumn(extractor.Name, displayName, displayName, extractor.Name, extractor.InputType);
            column.Flags = PropertyFlags.Extract | PropertyFlags.Selected;

            // set filters
            DxValueListFilter valueFilter = new DxValueListFilter(oldT.BlockList.Count);
            foreach (object data in oldT.BlockList)
            {
                // Non-string entries become null through the as cast and are added to the filter
                // as null.
                string str_data = data as string;
                valueFilter.Add(str_data);
            }
            column.ValueFilter = valueFilter;

            this.ExtractSettings.Columns.Add(column);

            // add properties
            PropertyFlags flags = PropertyFlags.UIEnabled | PropertyFlags.Extract | PropertyFlags.Selected | PropertyFlags.Visible;
            foreach (object key in oldT.AttributeList)
            {
                column = null;
                // Keys not found in the map are treated as attribute tags and always get repeat
                // count 0.
                if (LegacyPropNameMap.ContainsKey(key))
                {
                    string globalName = LegacyPropNameMap[key] as string;
                    if (globalName != null && globalName != "")
                    {
                        extractor = this.ExtractSettings.Extractors[globalName];
                        displayName = LocalResources.GetString(globalName);

                        column = new DxColumn(globalName, displayName, key as string, extractor.Name, extractor.InputType);
                        column.Flags = flags;
                        // General extractors add their own flags on top of the common set.
                        if (extractor is DxGeneralPropertyExtractor)
                            column.Flags |= (extractor as DxGeneralPropertyExtractor).Flags;
                        this.ExtractSettings.Columns.Add(column);

                        m_HideBlockProperties = false;
                    }
                } else            // assume attributes
                {
                    string tag = key as string;
                    column = new DxColumn(Template.TagToGlobalName(tag, 0), tag, tag, "AcDxPropName_BlockAttributes", typeof(AttributeReference));
                    column.Flags = flags;
                    this.ExtractSettings.Columns.Add(column);
                }
            }
        }

        // converts a Rio Beta 2 or early Rio Z0.10 - Z0.41? format to Rio Z0.47

        // If we find a settings file whose version is older than Rio Z0.47
        // we migrate it to   global names by doing some massaging
        private void upgradeGlobalNames()
        {
            // Every loader path calls this, so the guard keeps current templates from being
            // rewritten twice.
            if (m_version >= Version.RioZ047)
                return;

            if (this.ExtractSettings == null) return;
            if (this.ExtractSettings.Extractors == null) return;

            // 1) hack globalName fields in Extractors
            DxPropertyExtractors newExtractors = new DxPropertyExtractors(this.ExtractSettings.Extractors.Count);
            foreach (IDxPropertyExtractor extractor in this.ExtractSettings.Extractors)
            {
                if (extractor is DxGeneralPropertyExtractor)
                {
                    (extractor as DxGeneralPropertyExtractor).Name = upgradeGeneralPropGlobalName(extractor.Name);
                }
                newExtractors.Add(extractor);
            }

            // replace old extractors with new
            this.ExtractSettings.Extractors = newExtractors;



            // 2) hack columns fields for "attribute" and property columns
            if (this.ExtractSettings.Columns != null) {
                // Separate maps track the names already assigned to attributes and to dynamic
                // properties, so repeated tags get increasing repeat counts within each kind.
                Hashtable tMap = new Hashtable(this.ExtractSettings.Columns.Count);
                Hashtable pMap = new Hashtable(this.ExtractSettings.Columns.Count);

                DxColumns newColumns = new DxColumns(this.ExtractSettings.Columns.Count);
                string newColumnName;

                foreach (IDxColumn column in this.ExtractSettings.Columns)
                {
                    // Only DxColumn entries are copied into newColumns; other IDxColumn
                    // implementations are dropped.
                    if (column is DxColumn)
                    {
                        DxColumn dxColumn = column as DxColumn;
                        // columns that represent an attribute or dynamic block property
                        if (dxColumn.ExtractorName == "BlockAttributes")
                        {
                            newColumnName = upgradeAttributeGlobalName(dxColumn.ColumnName, dxColumn.DisplayName, tMap);
                            tMap[newColumnName] = dxColumn;
                            dxColumn.ExtractorName = "AcDxPropName_BlockAttributes";
                        }
                        else if (dxColumn.ExtractorName == "DynamicBlockProperties")
                        {
                            newColumnName = upgradeDynamicPropGlobalName(dxColumn.ColumnName, dxColumn.DisplayName, pMap);
                            pMap[newColumnName] = dxColumn;
                            dxColumn.ExtractorName = "AcDxPropName_DynamicBlockProperties";
                        }
                        else
                        {
                            dxColumn.ExtractorName = upgradeGeneralPropGlobalName(dxColumn.ExtractorName);
                            newColumnName = upgradeGeneralPropGlobalName(dxColumn.ColumnName);
                        }

                        // Tracking-table columns are renamed before ColumnName changes, because
                        // the lookup uses the old name.
                        if (this.ExtractSettings.TrackingTable != null && this.ExtractSettings.TrackingTable.Columns.Contains(dxColumn.ColumnName))
                        {
                            this.ExtractSettings.TrackingTable.Columns[dxColumn.ColumnName].ColumnName = newColumnName;
                        }
                        dxColumn.ColumnName = newColumnName;

                        newColumns.Add(dxColumn);
                    }
                }

                this.ExtractSettings.Columns = newColumns;

                // Tracking table may not exist.
                if (this.ExtractSettings.TrackingTable != null)
                {
                    // Maps by index: oldSchema[i] is renamed to newSchema[i], so both arrays must
                    // stay aligned.
                    string[] oldSchema = new string[4]{"KeyId", "FileName", "HandleData", "ClassName" };
                    string[] newSchema = new string[4]{ "AcDxKeyId", "AcDxFileName", "AcDxHandleData", "AcDxClassName" };
                    for (int i = 0; i < oldSchema.Length; i++)
                    {
                        if (this.ExtractSettings.TrackingTable.Columns.Contains(oldSchema[i]))
                        {
                            this.ExtractSettings.TrackingTable.Columns[oldSchema[i]].ColumnName = newSchema[i];
                        }
                    }
                }



            } // end if

            // 3) Update state
            this.m_version = Version.RioZ047;
        }

        // general property names changed substantially
        internal static string upgradeGeneralPropGlobalName(string name)
        {
            if ("BlockName" == name)
                return "AcDxPropName_BlockName";

            if ("BlockAlias" == name)
                return "AcDxPropName_BlockAlias";

            if ("BlockRotation" == name)
                return "AcDxPropName_BlockRotation";

            if ("BlockPositionX" == name)
                return "AcDxPropName_BlockPositionX";

            if ("BlockPositionY" == name)
                return "AcDxPropName_BlockPositionY";

            if ("BlockPositionZ" == name)
                return "AcDxPropName_BlockPositionZ";

            if ("BlockScaleX" == name)
                return "AcDxPropName_BlockScaleX";

            if ("BlockScaleY" == name)
                return "AcDxPropName_BlockScaleY";

            if ("BlockScaleZ" == name)
                return "AcDxPropName_BlockScaleZ";

            if ("EntityColor" == name)
                return "AcDxPropName_EntityColor";

            if ("EntityHyperlinks" == name)
                return "AcDxPropName_EntityHyperlinks";

            if ("EntityLayer" == name)
                return "AcDxPropName_EntityLayer";

            if ("EntityLinetype" == name)
                return "AcDxPropName_EntityLinetype";

            if ("EntityLineWeight" == name)
                return "AcDxPropName_EntityLineWeight";

            if ("EntityPlotStyleName" == name)
                return "AcDxPropName_EntityPlotStyleName";

            // unknown names are returned unchanged
            return name;
        }

        // Old templates carry names with extra noise on them.
        // This code strips out:
        // 1) count suffix counters ala (1) (2) (3)
        // 2) "BlockAttributes." / "BlockProperties." prefixes written by old Rio code

        // to get the original "BaseName" + "repeat count" global name suitable
        // for global names
        private string upgradeAttributeGlobalName(string name, string displayname, Hashtable columns)
        {
            // get name and count-number from name.
            string basename = "";
            int count = 0;
            stripNameNoise(name, displayname, out basename, out count);

            // The parsed count is discarded; repeat counts are reassigned from 0 upward, taking
            // the first that the map does not already hold. Example: a second "TAG(2)" after "TAG"
            // becomes TAG_1.
            count = 0;
            string globalName;
            // find the first repeat count not yet used
            do
            {
                globalName = Template.TagToGlobalName(basename, count++);
            } while (columns.ContainsKey(globalName));

            return globalName;
        }

        // see upgradeAttributeGlobalName for details - wrapper around this
        // function for tags
        private string upgradeDynamicPropGlobalName(string name, string displayname, Hashtable columns)
        {
            // get name and count-number from name.
            string basename = "";
            int count = 0;
            stripNameNoise(name, displayname, out basename, out count);

            count = 0;
            string globalName;
            do
            {
                globalName = Template.DynamicPropToGlobalName(basename, count++);
            } while (columns.ContainsKey(globalName));

            return globalName;

        }

        // old rio template stores "count" suffixes as "(2)" and as "blah.blah_count"
        // see upgradeAttributeGlobalName for details
        private static void stripNameNoise(string name, string displayname, out string basename, out int count)
        {
            if (m_re == null)
                m_re = new Regex(@".*\([0-9]\)$");

            int countDelimiter = 0;

            //old style garbage from rio - strip prefixes
            basename = name;
            count = 0;
            string leftName;

            if(name.StartsWith("BlockProperties.", StringComparison.Ordinal))
            {
                leftName = name.Remove(0, "BlockProperties.".Length);
                countDelimiter = leftName.LastIndexOf("_", StringComparison.Ordinal);
            } else if(name.StartsWith("BlockAttributes.", StringComparison.Ordinal))
            {
                leftName = name.Remove(0, "BlockAttributes.".Length);
                countDelimiter = leftName.LastIndexOf("_", StringComparison.Ordinal);
            } else if (name == displayname && m_re.IsMatch(displayname))
            {
                // Drops the closing ")"; the "(" index comes from the full name, which has the
                // same position in leftName.
                leftName = name.Substring(0, name.Length - 1);
                countDelimiter = name.LastIndexOf("(", StringComparison.Ordinal);
            }
            else
            {
                basename = name;
                return; // return un-messed with
            }

            // When no delimiter is found, basename stays the full original name, prefix included.
            if (countDelimiter < 0)
                return; // if something weird

            string strcount = leftName.Substring(countDelimiter + 1);

            try
            {
                // When the suffix is not a number, basename keeps the full prefixed name as well.
                count = Convert.ToInt32(strcount);
            }
            catch (Exception)
            {
                return; // not a count suffix
            }

            basename = leftName.Substring(0, countDelimiter);
        }
    }
}
