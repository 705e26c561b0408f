/*
 * Discovers which object types and properties occur in one or more drawings and then extracts
 * their values into one DataTable whose columns come from the selected type descriptors. Discovery
 * fills m_allTypeDescriptors from each opened database's type index, its block definitions, every
 * loaded Entity subclass and the saved settings. Extraction builds m_typeMap from the selected
 * descriptors, creates the table, then for each file opens a DatabaseWrapper through SetCurrentDb
 * and walks its layouts or selected handles. It recurses into nested blocks and associative arrays
 * with an accumulated transform, converts units and column types, and imports the rows. Only one
 * database is open at a time, held in m_dbw and closed by ClearCurrentDb in finally blocks.
 * ExtractPublishDataForOneObject reads ExtractedData, so it needs an earlier successful
 * ExtractData.
 */
namespace Autodesk.AutoCAD.DataExtraction
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Reflection;
    using System.IO;
    using System.Text;

    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Internal;
    using Autodesk.AutoCAD.JsonSerializable;
    using Autodesk.AutoCAD.Runtime;

    using AcEx = Autodesk.AutoCAD.Runtime.Exception;
    using System.Text.Json.Nodes;
    using System.Diagnostics;
    using System.Drawing;

    [Serializable]
    public partial class DxDrawingDataExtractor : IDxDrawingDataExtractor, IJsonSerializable
    {
        /// <summary>
        /// Groups the fixed column keys used as DataTable column names; extracted values are stored
        /// under these names or under property global names.
        /// </summary>
        public class Schema
        {
            public class ColumnNames
            {
                public const string CountName = "AcDxCount";
                public const string ObjectTypeName = "AcDxObjectTypeName";
                public const string ObjectTypeGlobalName = "AcDxObjectTypeGlobalName";
                public const string EntityHyperlink = "AcDxEntityHyperlink";
                /// <summary>
                /// Key of the first column CreateExtractedDataTable adds; each row stores its
                /// object handle path here as handles joined by single spaces.
                /// </summary>
                public const string Handle = "AcDxHandleData";

                // Dwg Summary
                public const string DwgName = "AcDxDwgSummaryDwgName";
                public const string DwgLocation = "AcDxDwgSummaryDwgLocation";
                public const string DwgSize = "AcDxDwgSummaryDwgSize";
                public const string DwgCreated = "AcDxDwgSummaryDwgCreated";
                public const string DwgModified = "AcDxDwgSummaryDwgModified";
                public const string DwgAccessed = "AcDxDwgSummaryDwgAccessed";
                public const string DwgTitle = "AcDxDwgSummaryDwgTitle";
                public const string DwgSubject = "AcDxDwgSummaryDwgSubject";
                public const string DwgAuthor = "AcDxDwgSummaryDwgAuthor";
                public const string DwgKeywords = "AcDxDwgSummaryDwgKeywords";
                public const string DwgComments = "AcDxDwgSummaryDwgComments";
                public const string DwgHyperlinkBase = "AcDxDwgSummaryDwgHyperLinkBase";
                public const string DwgLastSavedBy = "AcDxDwgSummaryDwgLastSavedBy";
                public const string DwgRevisionNumber = "AcDxDwgSummaryDwgRevisionNumber";
                public const string DwgTotalEditingTime = "AcDxDwgSummaryDwgTotalEditingTime";

                /// <summary>
                /// These two names match the prefixes of "Position.X" and "ScaleFactors.X" and the
                /// other components that PurifyPublishProperties keeps.
                /// </summary>
                public const string GeometryPosition = "Position";
                public const string GeometryScale = "ScaleFactors";
            }
        }

        #region Public_APIs

        /// <summary>
        /// Raised by NotifyProgress and by IsDesirableBlockRef with the shared m_progressEventArgs;
        /// a handler stops discovery or extraction by setting CancelExport to true.
        /// </summary>
        public event DxProgressHandler OnProgress;

        /// <summary>
        /// Raised once, after every file has been tried, with the names of all files that were
        /// missing, could not be opened or threw; answering No discards the whole table.
        /// </summary>
        public event DxErrorHandler OnError;

        public void FromJsonNode(JsonNode jsonNode)
        {
            // As the descriptors are not serialized, we need to walk the
            // settings from Json in order for the test that serialization was
            // successful to pass.
            m_settings = JsonHelper.DeserializeFromJson<IDxDrawingDataExtractorSettings>(jsonNode["settings"]);
            // The static descriptor providers must be initialized again after deserialization,
            // just as the internal constructor does.
            InitDescriptors();
        }

        /// <summary>
        /// Writes only the settings under the "settings" key that FromJsonNode reads back;
        /// discovered descriptors and extracted rows are not written.
        /// </summary>
        public JsonNode ToJsonNode()
        {
            return new JsonObject()
            {
                ["settings"] = JsonHelper.SerializeToJson(m_settings)
            };
        }


        public List<IDxTypeDescriptor> DiscoveredTypesAndProperties
        {
            get
            {
                // Null before any discovery and after ResetState, so callers must handle a null
                // list as well as an empty one.
                if (m_allTypeDescriptors == null)
                    return null;
                // A new list each call, so adding to or removing from it leaves
                // m_allTypeDescriptors unchanged.
                return new List<IDxTypeDescriptor>(m_allTypeDescriptors.Values);
            }
        }

        public DataTable ExtractedData
        {
            // Null until ExtractData succeeds, and set back to null when extraction fails or the
            // error handler answers No.
            get { return m_extractedData; }
            set { m_extractedData = value; }
        }

        public IDxDrawingDataExtractorSettings Settings
        {
            get { return m_settings; }
            set { m_settings = value; }
        }

        internal IDxExtractionSettings Parent
        {
            // The owning extraction settings; UpdateSelectedTypesForBlkTemplate and the formatting
            // and renaming steps of ExtractPublishDataForOneObject are skipped when this is null.
            get { return m_extractionsettings; }
            set { m_extractionsettings = value; }
        }
        #endregion


        #region Private_Members

        /// <summary>
        /// The only state kept across serialization; every field marked NonSerialized below is
        /// rebuilt by discovery or extraction.
        /// </summary>
        private IDxDrawingDataExtractorSettings m_settings;
        private DataTable m_extractedData;
        /// <summary>
        /// Counted during discovery only when a progress handler is attached; ExtractData reuses it
        /// when it is positive and counts the files again only when it is zero.
        /// </summary>
        private int m_totalFileNum;

        /// <summary>
        /// The one open drawing, set by SetCurrentDb or by the Database overload of discovery and
        /// disposed by ClearCurrentDb.
        /// </summary>
        [NonSerialized]
        private DatabaseWrapper m_dbw;
        [NonSerialized]
        private Dictionary<string, IDxTypeDescriptor> m_allTypeDescriptors;
        [NonSerialized]
        private Dictionary<string, IDxTypeDescriptor> m_typeMap;
        /// <summary>
        /// Created alongside each opened database and set to null with it by ClearCurrentDb.
        /// </summary>
        [NonSerialized]
        private Dictionary<ObjectId, List<ExtractedData>> m_cachedBlockData;
        /// <summary>
        /// One instance reused for every progress event, so file counts, the file name and
        /// CancelExport persist between events until reset or until ExtractData clears
        /// CancelExport.
        /// </summary>
        [NonSerialized]
        private DxProgressEventArgs m_progressEventArgs = new DxProgressEventArgs();
        /// <summary>
        /// Starts true for each file-list discovery and turns false for good once any opened
        /// drawing's UnitSet differs from the working database's.
        /// </summary>
        [NonSerialized]
        private bool m_isHaveSameUnits = true;
        /// <summary>
        /// Set per file in ExtractDataFromOneFile; GetPropertyValue multiplies distances by it
        /// once, areas twice and volumes three times.
        /// </summary>
        [NonSerialized]
        private double m_unitsFactor = 1.0;
        /// <summary>
        /// Static, so every instance shares these maps; IsReservedString fills both on its first
        /// call, the global map with the form compared against and the local map with the
        /// replacement text.
        /// </summary>
        [NonSerialized]
        private static Dictionary<ReservedStringEnumType, string>
            m_reservedStringsGlobal;
        [NonSerialized]
        private static Dictionary<ReservedStringEnumType, string>
            m_reservedStringsLocal;
        [NonSerialized]
        private IDxExtractionSettings m_extractionsettings;

        /// <summary>
        /// Valid only between SetCurrentDb (or the Database overload of discovery) and the next
        /// ClearCurrentDb; outside that window m_dbw is null.
        /// </summary>
        private DatabaseWrapper CurrentDb { get { return m_dbw; } }

        /// <summary>
        /// Dereferences m_dbw, so reading this with no open database throws NullReferenceException.
        /// </summary>
        private ReadOnlyTransaction ReadOnlyTransaction { get { return m_dbw.ReadOnlyTransaction; } }

        // This can only be called from an AutoCAD context.
        internal DxDrawingDataExtractor(IDxExtractionSettings es)
        {
            // A fresh extractor starts with default settings; the caller fills the drawing list
            // and selections before discovery.
            m_settings = new DxDrawingDataExtractorSettings();
            m_extractionsettings = es;
            InitDescriptors();
        }

        internal static void InitDescriptors()
        {
            // Each call initializes a static provider or descriptor class; the method has no
            // instance state, so calling it repeatedly from constructors and deserialization is
            // expected.
            DxLocalizedNameHelper.Init();
            BlockAttributePropertyProvider.Init();
            DynamicBlockPropertyProvider.Init();
            MLeaderBlockAttributePropertyProvider.Init();
            ObjectTypeNamePropertyDescriptor.Init();
            ObjectTypeGlobalNamePropertyDescriptor.Init();
            EntityHyperlinkPropertyDescriptor.Init();
            DwgNamePropertyDescriptor.Init();
            DwgLocationPropertyDescriptor.Init();
            DwgSizePropertyDescriptor.Init();
            DwgCreatedPropertyDescriptor.Init();
            DwgModifiedPropertyDescriptor.Init();
            DwgAccessedPropertyDescriptor.Init();
            DwgTitlePropertyDescriptor.Init();
            DwgSubjectPropertyDescriptor.Init();
            DwgAuthorPropertyDescriptor.Init();
            DwgKeywordsPropertyDescriptor.Init();
            DwgCommentsPropertyDescriptor.Init();
            DwgHyperlinkBasePropertyDescriptor.Init();
            DwgLastSavedByPropertyDescriptor.Init();
            DwgRevisionNumberPropertyDescriptor.Init();
            DwgTotalEditingTimePropertyDescriptor.Init();
        }

        // Called by serialization.
        public DxDrawingDataExtractor()
        {
        }

        /// <summary>
        /// Closes the open drawing and drops discovery and extraction results; settings,
        /// m_totalFileNum and the static reserved-string maps survive.
        /// </summary>
        private void ResetState()
        {
            ClearCurrentDb();
            m_extractedData = null;
            m_allTypeDescriptors = null;
            m_typeMap = null;
            m_cachedBlockData = null;
            // Clears the shared progress arguments so counts and a previous cancel do not carry
            // into the next run.
            m_progressEventArgs.reset();
        }

        /// <summary>
        /// Returns false when the user cancels through progress or the selected-objects file cannot
        /// be opened, true otherwise; exceptions reset all state and are rethrown, and the open
        /// drawing is always closed in the finally block.
        /// </summary>
        public bool DiscoverTypesAndProperties(string rootdir)
        {
            try
            {
                ResetState();
                m_allTypeDescriptors = new Dictionary<string, IDxTypeDescriptor>();
                DwgSummaryCache.Clear();

                // With selected handles only the first listed file is indexed, and only for those
                // handles; the progress, unit check, unused block, generic type and settings merge
                // steps are all skipped. An empty drawing list throws here and goes through the
                // catch below.
                if (this.Settings.SelectedObjects.Count > 0)
                {
                    // It doesn't make sense to call this when we have > 1 file
                    // in the file list, so just use the first one.
                    string filename = (this.Settings.DrawingList.Files[0]).ToString();
                    if (this.SetCurrentDb(filename) != ErrorStatus.OK)
                        return false;
                    DatabaseWrapper dbw = this.CurrentDb;
                    var typemap = dbw.GetEntityTypeIndex(
                        this.Settings.SelectedObjects,
                        this.Settings.ExtractFlags);
                    if (!this.DiscoverTypeAndPropertiesInOneDatabase(dbw, typemap))
                        return false;
                    return true;
                }

                // The same enumerator is walked twice when a progress handler exists, once to
                // count and once to process.
                var filesEnum = this.Settings.DrawingList.GetEnumerator(rootdir);
                m_totalFileNum = 0;

                bool enableEventNotification = this.HasProgressEventHandler();
                if (enableEventNotification)
                {
                    // Counting pass; Reset then rewinds so the main loop starts again at the first
                    // file, and three files report progress as 1/3, 2/3 and 3/3.
                    while (filesEnum.MoveNext())
                        ++m_totalFileNum;
                    filesEnum.Reset();

                    m_progressEventArgs.TotalFileNum = m_totalFileNum;
                }

                m_isHaveSameUnits = true;
                // Units are compared against the working database, the drawing open in the editor,
                // not against the first file in the list.
                UnitSet sourceUnits = UnitSet.GetUnitSet(Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase);

                int curFileNum = 0;
                while (filesEnum.MoveNext())
                {
                    string filename = filesEnum.Current.FullName;
                    if (enableEventNotification)
                    {
                        m_progressEventArgs.FileName = filename;
                        // Pre-increment makes the file number 1-based, matching TotalFileNum.
                        m_progressEventArgs.CurFileNum = ++curFileNum;

                        // A cancel returns false; descriptors already found stay in
                        // m_allTypeDescriptors and the finally block closes the drawing.
                        if (!this.NotifyProgress())
                            return false;
                    }

                    FileInfo fInfo = new FileInfo(filename);
                    // Missing files and files that fail to open are skipped here without any error
                    // report.
                    if (fInfo.Exists &&
                        SetCurrentDb(filename) == ErrorStatus.OK)
                    {
                        DatabaseWrapper dbw = this.CurrentDb;
                        // Once a difference is found the short-circuit avoids reading unit
                        // settings from later files.
                        if (m_isHaveSameUnits && !UnitSet.Equal(sourceUnits, UnitSet.GetUnitSet(dbw.db)))
                        {
                            m_isHaveSameUnits = false;
                        }

                        // Indexes every entity type in the drawing filtered only by the extract
                        // flags, unlike the selected-objects path above.
                        var typemap = dbw.GetEntityTypeIndex(this.Settings.ExtractFlags);
                        if (!this.DiscoverTypeAndPropertiesInOneDatabase(dbw, typemap, enableEventNotification))
                        {
                            return false;
                        }

                        // This requires a little explanation.  Blocks that are not
                        // inserted in drawings would not show up in the column headers.
                        // We have to search for them by iteratating through the BlockTable.
                        // We don't need to cache them, when we extract the actual data later,
                        // we'll re-create their type data by piggybacking on BlockReference
                        // extraction.
                        this.DiscoverUnusedBlocks(dbw, this.Settings.ExtractFlags, enableEventNotification);
                    }
                }

                // Call this to ensure that we see all Entity types used
                // in the drawing file, not just the type that are instantiated.
                // Otherwise, the dialog box will only display the types
                // from one sample and report the others as generic entities.
                this.DiscoverGenericEntities(enableEventNotification);

                // The old code continued adding properties from the cache of previously used 
                // types. This code adds the properties from the serialized .settings file. 
                foreach (IDxTypeDescriptor selectedTypeDescriptor in this.Settings.SelectedTypesAndProperties)
                {
                    // Descriptors from the saved settings that no drawing produced are added as
                    // copies marked not in use, so earlier choices stay listed; a discovered
                    // descriptor with the same global name takes precedence.
                    IDxTypeDescriptor discoveredTypeDescriptor = null;
                    if (!m_allTypeDescriptors.TryGetValue(selectedTypeDescriptor.GlobalName, out discoveredTypeDescriptor))
                    {
                        IDxTypeDescriptor copy = selectedTypeDescriptor.CreateCopy();
                        copy.IsInUse = false;
                        m_allTypeDescriptors[copy.GlobalName] = copy;
                    }
                }

                // Runs last because it reads the complete DiscoveredTypesAndProperties list.
                UpdateSelectedTypesForBlkTemplate();
            }
            catch (System.Exception e)
            {
                // Reset the state in case the user just cancels export by closing the drawing
                ResetState();
                // Rethrow so that schema discovery is restarted on the next call.
                throw e;
            }
            finally
            {
                // Runs on success, cancel and exception, so no drawing stays open after discovery.
                this.ClearCurrentDb();
            }
            return true;
        }

        /// <summary>
        /// Discovers from one caller-supplied database; unlike the file-list overload it skips
        /// ResetState, progress and the unit comparison, so an earlier m_typeMap and extracted
        /// table survive.
        /// </summary>
        public bool DiscoverTypesAndProperties(Database db)
        {
            try
            {
                // A null database returns false before any state is touched; the finally block
                // still runs ClearCurrentDb.
                if (!DebugUtil.Verify(db != null))
                    return false;

                ClearCurrentDb();

                // The wrapper is built around the caller's database and is disposed by
                // ClearCurrentDb in the finally block.
                m_dbw = new DatabaseWrapper(db);
                m_cachedBlockData = new Dictionary<ObjectId, List<ExtractedData>>();
                m_allTypeDescriptors = new Dictionary<string, IDxTypeDescriptor>();
                DwgSummaryCache.Clear();

                var typemap = m_dbw.GetEntityTypeIndex(this.Settings.ExtractFlags);
                if (!this.DiscoverTypeAndPropertiesInOneDatabase(m_dbw, typemap))
                    return false;

                // This requires a little explanation.  Blocks that are not
                // inserted in drawings would not show up in the column headers.
                // We have to search for them by iteratating through the BlockTable.
                // We don't need to cache them, when we extract the actual data later,
                // we'll re-create their type data by piggybacking on BlockReference
                // extraction.
                this.DiscoverUnusedBlocks(m_dbw, this.Settings.ExtractFlags);

                // Call this to ensure that we see all Entity types used
                // in the drawing file, not just the type that are instantiated.
                // Otherwise, the dialog box will only display the types
                // from one sample and report the others as generic entities.
                this.DiscoverGenericEntities();

                // The old code continued adding properties from the cache of previously used 
                // types. This code adds the properties from the serialized .settings file. 
                foreach (IDxTypeDescriptor selectedTypeDescriptor in this.Settings.SelectedTypesAndProperties)
                {
                    IDxTypeDescriptor discoveredTypeDescriptor = null;
                    if (!m_allTypeDescriptors.TryGetValue(selectedTypeDescriptor.GlobalName, out discoveredTypeDescriptor))
                    {
                        IDxTypeDescriptor copy = selectedTypeDescriptor.CreateCopy();
                        copy.IsInUse = false;
                        m_allTypeDescriptors[copy.GlobalName] = copy;
                    }
                }

                UpdateSelectedTypesForBlkTemplate();
            }
            catch (System.Exception e)
            {
                // Reset the state in case the user just cancels export by closing the drawing
                ResetState();
                // Rethrow so that schema discovery is restarted on the next call.
                throw e;
            }
            finally
            {
                this.ClearCurrentDb();
            }
            return true;
        }

        /// <summary>
        /// Only acts for settings loaded from a block file with both XrefDependent and Nested set.
        /// For each descriptor with per-instance properties, the text after the last '|' is matched
        /// against BlkBlockNames; for "XR1|Door", l is 3 and "Door" is tested, and on a match
        /// "XR1|Door" is added once to the wizard's selected type names.
        /// </summary>
        private void UpdateSelectedTypesForBlkTemplate()
        {
            // IsFromBlkFile and BlkBlockNames exist only on the concrete settings class, so the
            // interface value is cast here.
            DxDrawingDataExtractorSettings ded = this.Settings as DxDrawingDataExtractorSettings;
            if (!ded.IsFromBlkFile)
                return;
            if (null == m_extractionsettings)
                return;

            if ((ded.ExtractFlags & ExtractFlags.XrefDependent) == ExtractFlags.XrefDependent &&
                (ded.ExtractFlags & ExtractFlags.Nested) == ExtractFlags.Nested)
            {
                foreach (IDxTypeDescriptor td in this.DiscoveredTypesAndProperties)
                {
                    int l = -1;
                    if (td.HasPerInstanceProperties)
                    {
                        l = td.GlobalName.LastIndexOf("|", StringComparison.Ordinal);
                        // The l < Length - 1 bound skips names that end in '|', which would leave
                        // an empty block name.
                        if (l >= 0 && l < (td.GlobalName.Length - 1) &&
                            ded.BlkBlockNames.Contains(td.GlobalName.Substring(l + 1)) &&
                            !m_extractionsettings.WizardSettings.SelectedTypeNames.Contains(td.GlobalName))
                            m_extractionsettings.WizardSettings.SelectedTypeNames.Add(td.GlobalName);
                    }
                }
            }
        }

        /// <summary>
        /// For each type in the index, block references and minserts yield one descriptor per named
        /// block definition, and every other non-excluded type yields a generic descriptor.
        /// Existing descriptors are reused across databases and AddProperties runs again for each
        /// database. Returns false only when progress is cancelled.
        /// </summary>
        private bool DiscoverTypeAndPropertiesInOneDatabase(
            DatabaseWrapper dbw,
            Dictionary<Type, ObjectIdCollection> typemap,
            bool bReportProgress = false)
        {
            // Get DwgSummary info from top drawing
            DwgSummaryCache.GetInfo(dbw.db);

            // Keep track of the block names already processed, so that each
            // block definition is only added once.
            ArrayList unique_dynamic_block_list = new ArrayList();
            // Every object read during this walk goes through this one transaction owned by the
            // wrapper.
            ReadOnlyTransaction rotr = dbw.ReadOnlyTransaction;

            foreach (var pair in typemap)
            {
                // Progress is checked both per type and per reference, so cancelling within a type
                // with many references takes effect quickly.
                if (bReportProgress && !this.NotifyProgress())
                    return false;

                Type t = pair.Key;
                if (t == typeof(BlockReference) || t == typeof(MInsertBlock))
                {
                    foreach (ObjectId id in pair.Value)
                    {
                        if (bReportProgress && !this.NotifyProgress())
                            return false;

                        BlockReference br = rotr.GetObject(id) as BlockReference;

                        // DynamicBlockTableRecord leads from an instance to its dynamic block
                        // definition, so all instances of one dynamic block share one descriptor;
                        // anonymous and layout definitions are skipped.
                        BlockTableRecord btr = rotr.GetObject(br.DynamicBlockTableRecord) as BlockTableRecord;
                        if (!btr.IsAnonymous && !btr.IsLayout)
                        {
                            string btrName = BlockReferenceTypeDescriptor.GetKeyName(btr.Name);
                            // The list is local to one database, so AddProperties runs once per
                            // block definition per drawing rather than once per reference.
                            if (!unique_dynamic_block_list.Contains(btrName))
                            {
                                unique_dynamic_block_list.Add(btrName);
                                BlockReferenceTypeDescriptor bretd;
                                if (m_allTypeDescriptors.ContainsKey(btrName))
                                {
                                    bretd = m_allTypeDescriptors[btrName] as BlockReferenceTypeDescriptor;
                                }
                                else
                                {
                                    bretd = new BlockReferenceTypeDescriptor(btr.Name);
                                    m_allTypeDescriptors[btrName] = bretd;
                                }
                                if (DebugUtil.Verify(bretd != null))
                                {
                                    bretd.IsInUse = true;
                                    bretd.AddProperties(dbw);

                                    // Preview icons are stored once per block key; a block already
                                    // in the map keeps the icon from the first drawing that had
                                    // one.
                                    if (!this.Settings.BlockToImageMap.ContainsKey(btrName))
                                    {
                                        Bitmap bmp = null;
                                        if (btr.HasPreviewIcon)
                                            bmp = btr.PreviewIcon;
                                        if (null != bmp)
                                        {
                                            this.Settings.BlockToImageMap.Add(btrName, bmp);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Plain block references are fully handled by their block descriptors, while
                    // MInsertBlock falls through and also gets a generic type descriptor.
                    if (t == typeof(BlockReference))
                        continue;
                }
                string keyname = DxTypeDescriptor.GetKeyName(t);
                // Excluded type keys never get a descriptor, so they never become columns.
                if (!DxTypeDescriptor.IsExcludedType(keyname))
                {
                    if (!m_allTypeDescriptors.TryGetValue(keyname, out IDxTypeDescriptor td_entity))
                    {
                        m_allTypeDescriptors[keyname] = td_entity = new DxTypeDescriptor(t);
                    }
                    td_entity.IsInUse = true;
                    td_entity.AddProperties(dbw);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a list of all types that are derived from Autodesk.AutoCAD.DatabaseServices.Entity whose assembly
        /// is loaded.  To get the types, it iterates through all of the assemblies currently loaded in the current application
        /// domain (AutoCAD).
        /// </summary>
        /// <returns></returns>
        private Type[] GetAllEntityTypes()
        {
            var types = new List<Type>();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var baseType = typeof(Entity);

            foreach (Assembly assembly in assemblies)
            {
                try
                {
                    var exportTypes = assembly.GetExportedTypes();
                    foreach (var type in exportTypes)
                    {
                        // Includes Entity itself, so the generic descriptor exists even when no
                        // subclass is used.
                        if (type == baseType || type.IsSubclassOf(baseType))
                            types.Add(type);
                    }
                }
                catch (TypeLoadException) {; }
                catch (NotSupportedException) {; }
                catch (FileNotFoundException) {; }
                catch (System.Exception) {; }
            }
            return types.ToArray();
        }

        private ErrorStatus SetCurrentDb(string filename)
        {
            // Closing first keeps at most one drawing open at any time.
            ClearCurrentDb();

            m_dbw = new DatabaseWrapper(filename);
            // On failure the failed wrapper stays in m_dbw until the next ClearCurrentDb, which
            // callers run in their finally blocks.
            if (m_dbw.ErrorStatus != ErrorStatus.OK)
            {
                // Error
                return m_dbw.ErrorStatus;
            }

            // A new cache per opened database, so cached block data never crosses files.
            m_cachedBlockData = new Dictionary<ObjectId, List<ExtractedData>>();
            return ErrorStatus.OK;
        }

        private void ClearCurrentDb()
        {
            // Safe to call repeatedly; the second call finds m_dbw null and only resets the cache.
            if (m_dbw != null)
            {
                m_dbw.Dispose();
                m_dbw = null;
            }
            m_cachedBlockData = null;
        }

        /// <summary>
        /// Used so the counting pass and progress bookkeeping run only when something listens.
        /// </summary>
        private bool HasProgressEventHandler()
        {
            if (null == OnProgress)
                return false;

            Delegate[] delegates = OnProgress.GetInvocationList();
            return (null != delegates && delegates.Length > 0);
        }

        /// <summary>
        /// Builds one column per distinct property global name across the selected descriptors.
        /// When two descriptors give one name different types the column becomes string, and it
        /// stays string; a double "Radius" followed by a string "Radius" gives a string column, and
        /// a later double "Radius" still differs from string.
        /// </summary>
        private DataTable CreateExtractedDataTable()
        {
            var table = new DataTable();
            var columnMap = new Dictionary<string, Type>();
            var captionMap = new Dictionary<string, string>();

            foreach (IDxTypeDescriptor td in this.Settings.SelectedTypesAndProperties)
            {
                foreach (KeyValuePair<string, IDxPropertyDescriptor> propKvp in td.PropertyMap)
                {
                    IDxPropertyDescriptor prop = propKvp.Value;
                    Type columnType = prop.PropertyType;
                    Type existingType;
                    if (!columnMap.TryGetValue(prop.GlobalName, out existingType))
                    {
                        // The first descriptor to use a global name sets its caption; a type
                        // conflict replaces it with the conflicting descriptor's display name.
                        columnMap[prop.GlobalName] = columnType;
                        captionMap[prop.GlobalName] = prop.DisplayName;
                    }
                    else
                    {
                        if (columnType != existingType)
                        {
                            columnMap[prop.GlobalName] = typeof(String);
                            captionMap[prop.GlobalName] = prop.DisplayName;
                        }
                    }
                }
            }

            // The handle column is added before every property column so ExtractDataFromOneFile
            // can always fill it.
            table.Columns.Add(Schema.ColumnNames.Handle,
                this.GetDataTableType(typeof(string)));

            foreach (KeyValuePair<string, Type> kvp in columnMap)
            {
                // GetDataTableType maps non-primitive types such as points to string, and
                // ExtractPropertyValues then stores their ToString text.
                var column = table.Columns.Add(kvp.Key,
                    this.GetDataTableType(kvp.Value));
                column.Caption = captionMap[kvp.Key];
            }

            return table;
        }

        public bool IsDrawingHaveSameUnits()
        {
            return m_isHaveSameUnits;
        }

        /// <summary>
        /// Returns false on cancel, on any exception, or when the error handler answers No; failing
        /// single files are collected and reported instead of stopping the run.
        /// </summary>
        public bool ExtractData(string rootdir)
        {
            try
            {
                // Duplicate global names among the selected descriptors leave the last one in the
                // map.
                m_typeMap = new Dictionary<string, IDxTypeDescriptor>();
                foreach (IDxTypeDescriptor td in this.Settings.SelectedTypesAndProperties)
                {
                    m_typeMap[td.GlobalName] = td;
                }

                // Must be built before any file is read: ExtractDataFromOneFile clones this schema
                // and ExtractPropertyValues reads its column types.
                m_extractedData = this.CreateExtractedDataTable();

                var filesEnum = this.Settings.DrawingList.GetEnumerator(rootdir);
                bool bEnableProgressHandler = HasProgressEventHandler();

                if (bEnableProgressHandler)
                {
                    // Discovery may already have counted the files; counting again only when zero
                    // avoids a second pass over a long list.
                    if (m_totalFileNum <= 0)
                    {
                        m_totalFileNum = 0;
                        while (filesEnum.MoveNext())
                            ++m_totalFileNum;
                        filesEnum.Reset();
                    }

                    m_progressEventArgs.TotalFileNum = m_totalFileNum;
                    // Clears a cancel left over from discovery so extraction does not stop at the
                    // first progress event.
                    m_progressEventArgs.CancelExport = false;
                }

                //always clear the cache as so to be fool proof
                DwgSummaryCache.Clear();


                // Collects missing files, files returning no table and files that throw;
                // extraction continues with the next file in each case.
                DxErrorEventArgs dxErrorEventArgs = new DxErrorEventArgs();
                int curFileNum = 0;
                while (filesEnum.MoveNext())
                {
                    string filename = filesEnum.Current.FullName;
                    if (bEnableProgressHandler)
                    {
                        m_progressEventArgs.CurFileNum = ++curFileNum;
                        m_progressEventArgs.FileName = filename;

                        if (!this.NotifyProgress())
                            return false;
                    }

                    if (!File.Exists(filename))
                    {
                        dxErrorEventArgs.Filenames.Add(filename);
                        continue;
                    }

                    try
                    {
                        DataTable dt = ExtractDataFromOneFile(filename, rootdir);
                        // ExtractDataFromOneFile returns null on cancel too, so cancel is tested
                        // first to avoid reporting the file as an error.
                        if (bEnableProgressHandler && m_progressEventArgs.CancelExport)
                            return false;
                        if (null == dt)
                        {
                            dxErrorEventArgs.Filenames.Add(filename);
                            continue;
                        }

                        // ImportRow copies each row, with its values, into the combined table.
                        foreach (DataRow datarow in dt.Rows)
                            m_extractedData.ImportRow(datarow);
                    }
                    catch (System.Exception)
                    {
                        dxErrorEventArgs.Filenames.Add(filename);
                    }
                }

                if (dxErrorEventArgs.Filenames.Count > 0 && OnError != null)
                {
                    // Rows from good files are kept unless the handler answers No, in which case
                    // the whole table is discarded.
                    OnError(this, dxErrorEventArgs);
                    if (dxErrorEventArgs.Response == DxErrorEventArgs.ErrorResponse.No)
                    {
                        m_extractedData = null;
                        return false;
                    }
                }
            }
            catch (AcEx)
            {
                m_extractedData = null;
                return false;
            }
            catch (System.Exception)
            {
                m_extractedData = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reopens the drawing by its file name through ExtractDataFromOneFile rather than reading
        /// the passed Database object; there is no progress reporting and no OnError, and any
        /// failure discards the table.
        /// </summary>
        public bool ExtractData(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            try
            {
                m_typeMap = new Dictionary<string, IDxTypeDescriptor>();
                foreach (IDxTypeDescriptor td in this.Settings.SelectedTypesAndProperties)
                {
                    m_typeMap[td.GlobalName] = td;
                }

                m_extractedData = this.CreateExtractedDataTable();

                string filename = db.Filename;
                FileInfo fInfo = new FileInfo(filename);
                // Xrefs found in this drawing are recorded relative to the drawing's own folder.
                string rootdir = (null == fInfo) ? Environment.CurrentDirectory :
                    fInfo.DirectoryName;
                try
                {
                    DataTable dt = ExtractDataFromOneFile(filename, rootdir);
                    if (null == dt)
                        return false;
                    foreach (DataRow datarow in dt.Rows)
                        m_extractedData.ImportRow(datarow);
                }
                catch (System.Exception)
                {
                    m_extractedData = null;
                    return false;
                }
            }
            catch (AcEx)
            {
                m_extractedData = null;
                return false;
            }
            catch (System.Exception)
            {
                m_extractedData = null;
                return false;
            }
            return true;
        }

        protected DataTable ExtractDataFromOneFile(string filename, string rootdir)
        {
            // Clone copies the columns only, so this file's rows are built separately and merged
            // by the caller.
            DataTable result = m_extractedData.Clone();

            bool bEnableProgressHandler = HasProgressEventHandler();

            try
            {
                // Null tells the caller the file could not be opened; the finally block still
                // closes the drawing.
                if (SetCurrentDb(filename) != ErrorStatus.OK)
                    return null;
                ReadOnlyTransaction rotr = this.CurrentDb.ReadOnlyTransaction;

                // Get DwgSummary info from top drawing
                DwgSummaryCache.GetInfo(this.CurrentDb.db);

                // The factor converts from this drawing's insertion units to the working
                // database's; if it were 0.001, a distance of 2500 becomes 2.5 and an area of
                // 2,000,000 becomes 2.
                UnitsValue currentInsunits = this.CurrentDb.db.Insunits;
                UnitsValue workingDBInsunits = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase.Insunits;
                m_unitsFactor = Utils.GetUnitsConversion(currentInsunits, workingDBInsunits);
                // Registers each loaded xref of this drawing with the drawing list before its
                // objects are read.
                this.ExtractXrefFileName(this.CurrentDb.db, rootdir);

                ObjectIdCollection blockReferenceIdCollection = this.GetEntitiesToExtractFrom(this.CurrentDb);

                int processedCount = 0;
                foreach (ObjectId blockReferenceId in blockReferenceIdCollection)
                {
                    if (bEnableProgressHandler)
                    {
                        // The counter advances only when a handler exists, so with no listener the
                        // modulo check never runs.
                        ++processedCount;
                        // Progress fires only every 50 objects to keep the event cheap on large
                        // drawings; cancelling returns null, and the caller then stops.
                        if (processedCount % 50 == 0 && !this.NotifyProgress())
                            return null;
                    }

                    List<ExtractedData> results = new List<ExtractedData>();
                    // One failing top-level object aborts the whole file with null, which
                    // ExtractData counts as a file error.
                    if (!ExtractDataFromOneObject(blockReferenceId, results))
                        return null;

                    foreach (ExtractedData ed in results)
                    {
                        DataRow dataRow = result.NewRow();
                        foreach (KeyValuePair<string, object> kvp in ed.NameValuePairs)
                        {
                            // Keys are property global names, which match column names because
                            // both come from the same selected descriptors.
                            dataRow[kvp.Key] = kvp.Value;
                        }

                        // Joins the handles of the row's id path with spaces; ids with handles 1A3
                        // and 2F give "1A3 2F". The 20 per id is only a starting capacity.
                        StringBuilder builder = new StringBuilder(ed.IdPath.Count * 20);
                        foreach (ObjectId id in ed.IdPath)
                        {
                            if (builder.Length > 0)
                                builder.Append(" ");
                            builder.Append(id.Handle.ToString());
                        }
                        dataRow[Schema.ColumnNames.Handle] = builder.ToString();

                        result.Rows.Add(dataRow);
                    }
                }
            }
            finally
            {
                // Closes the drawing on success, on null return and on exception alike.
                ClearCurrentDb();
            }
            return result;
        }

        /// <summary>
        /// For every array item, each source entity is extracted once with the item's transform, so
        /// 4 items over 2 sources give up to 8 rows. Nested arrays recurse with the item transform,
        /// and nested block references recurse only with the Nested flag. Returns false for a null
        /// array or any exception.
        /// </summary>
        private bool ExtractDataFromAssociativeArray(
            AssocArray ent,
            List<ObjectId> processedBtrs,
            List<ExtractedData> results,
            Matrix3d matrix)
        {
            if (null == ent)
                return false;
            try
            {
                ObjectIdCollection ownedIds = ent.SourceEntities;
                ItemLocator[] itemIterator = ent.getItems(true);
                ReadOnlyTransaction rotr = CurrentDb.ReadOnlyTransaction;

                // The array's own entity is read as a block reference, and its block transform
                // places the items in the owning space.
                BlockReference blkRef = (rotr.GetObject(ent.EntityId) as BlockReference);
                Matrix3d blkRefTransform = blkRef.BlockTransform;


                foreach (ItemLocator itemToTransform in itemIterator)
                {
                    Matrix3d itemMatrix = ent.GetItemTransform(itemToTransform);
                    // PreMultiplyBy(A) gives A times this matrix, so the item transform applies
                    // first, then the array reference's transform.
                    Matrix3d transform1 = itemMatrix.PreMultiplyBy(blkRefTransform);

                    // The outer transform from enclosing references applies last, giving matrix ·
                    // blkRefTransform · itemMatrix.
                    Matrix3d transform2 = transform1.PreMultiplyBy(matrix);

                    List<ExtractedData> localResults = new List<ExtractedData>();

                    foreach (ObjectId ownedId in ownedIds)
                    {
                        // Erased sources are skipped for every item, not only for the first.
                        if (ownedId.IsErased || ownedId.IsEffectivelyErased)
                        {
                            continue;
                        }

                        var nestedAssocArray = default(AssocArray);
                        // GetAssociativeArray is asked only for entities; other object classes are
                        // read directly.
                        if (ownedId.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Entity))))
                            nestedAssocArray = AssocArray.GetAssociativeArray(ownedId);

                        if (null != nestedAssocArray)
                        {
                            ExtractDataFromAssociativeArray(nestedAssocArray, processedBtrs, localResults, transform2);
                        }
                        else
                        {
                            DBObject obj = rotr.GetObject(ownedId);
                            // The path holds only the source id, so a source with handle 2B gives
                            // "2B" in the handle column for every item.
                            var idPath = new List<ObjectId>();
                            idPath.Add(ownedId);

                            Dictionary<string, object> properties = ExtractPropertyValues(obj, transform2);
                            if (null != properties)
                            {
                                var data = new ExtractedData(properties, idPath);
                                localResults.Add(data);
                            }

                            //Recurse, for nesting, only when the Nested flag is set.
                            BlockReference blockRef = obj as BlockReference;
                            // Unlike ExtractDataFromBlockTableRecord, this checks the Nested flag
                            // itself, since arrays are also reached from top-level objects.
                            if (null != blockRef && this.IsDesirableBlockRef(blockRef)
                                && (this.Settings.ExtractFlags & ExtractFlags.Nested) == ExtractFlags.Nested)
                            {
                                Matrix3d transform = blockRef.BlockTransform;
                                Matrix3d transformTotal = transform.PreMultiplyBy(transform2);
                                ObjectId btrId = blockRef.BlockTableRecord;
                                // The guard skips a definition already on the current recursion
                                // path, which stops a block that contains itself from recursing
                                // forever.
                                if (!processedBtrs.Contains(btrId))
                                {
                                    var nestedResults = new List<ExtractedData>();
                                    if (!ExtractDataFromBlockTableRecord(
                                        btrId,
                                        processedBtrs,
                                        nestedResults,
                                        transformTotal))
                                    {
                                        // A failure inside a nested block aborts the whole array
                                        // and, through the callers, the whole file.
                                        return false;
                                    }
                                    foreach (ExtractedData nestedData in nestedResults)
                                    {
                                        // Nested rows are rewrapped with this source's path, and
                                        // they land in results before this item's own rows.
                                        var nestedData2 = new ExtractedData(nestedData, idPath);
                                        results.Add(nestedData2);
                                    }
                                }
                            }
                        }
                    }
                    results.AddRange(localResults);
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Extracts one top-level object and, with the Nested flag, the contents of its block.
        /// Erased and invisible objects succeed with no rows, associative arrays are handed to
        /// ExtractDataFromAssociativeArray with an identity transform, and any exception returns
        /// false.
        /// </summary>
        private bool ExtractDataFromOneObject(
            Autodesk.AutoCAD.DatabaseServices.ObjectId id,
            List<ExtractedData> results)
        {
            try
            {
                // Erased objects count as success, so they add no rows and do not fail the file.
                if (id.IsErased || id.IsEffectivelyErased)
                    return true;

                // A fresh history per top-level object, so the recursion guard covers only the
                // chain below this object.
                var idHistory = new List<ObjectId>();
                AssocArray assocArray = null;
                if (id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Entity))))
                    assocArray = AssocArray.GetAssociativeArray(id);
                // Arrays are dispatched before the visibility check, so the array entity itself
                // never yields a row.
                if (null != assocArray)
                {
                    return this.ExtractDataFromAssociativeArray(
                        assocArray, idHistory, results,
                        Matrix3d.Identity);
                }

                DBObject obj = CurrentDb.ReadOnlyTransaction.GetObject(id);
                var entity = obj as Entity;
                if (null != entity)
                {
                    if (entity.Visible == false)
                    {
                        return true;
                    }
                }
                var idPath = new List<ObjectId>();
                idPath.Add(id);

                // Top-level objects use the one-argument form, since their coordinates are already
                // in their owning space.
                Dictionary<string, object> properties = ExtractPropertyValues(obj);
                if (null != properties)
                {
                    var data = new ExtractedData(properties, idPath);
                    results.Add(data);
                }


                if ((this.Settings.ExtractFlags & ExtractFlags.Nested) != ExtractFlags.Nested)
                    return true;

                BlockReference blockRef = obj as BlockReference;
                if (null == blockRef || !this.IsDesirableBlockRef(blockRef))
                    return true;

                ObjectId btrId = blockRef.BlockTableRecord;

                var results2 = new List<ExtractedData>();
                // The reference's own block transform is the starting transform for everything
                // inside its definition.
                if (!this.ExtractDataFromBlockTableRecord(
                    btrId, idHistory, results2, blockRef.BlockTransform))
                {
                    return false;
                }
                foreach (ExtractedData data in results2)
                {
                    // Each nested row is combined with this object's id path so its handle column
                    // leads back to the top-level reference.
                    var data2 = new ExtractedData(data, idPath);
                    results.Add(data2);
                }
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }
        // Passed an ObjectId, returns the block name of the objectid, and the entire childidcollection to that object chain,
        // in string form.
        private string ExtractPublishObjectHandle(
         ObjectId id,
         ObjectIdCollection ids)
        {
            //For a method like this, there's no need to be notified if things fail for some reason.
            //just return null.

            try
            {
                // A null id or null path collection returns null, matching the method's other
                // failures.
                if (!DebugUtil.Verify(!id.IsNull) || !DebugUtil.Verify(ids != null))
                    return null; //this entity wasn't real.

                StringBuilder hexStr = new StringBuilder();

                // For each nested reference the reference handle and then its block definition
                // handle are written, and the object's own handle comes last; a reference 1A whose
                // definition is 2C and an object 3F give "1A 2C 3F", and an empty collection gives
                // "3F".
                if (ids.Count > 0)
                {
                    //we need to open the database now, in case this entity that was currently part of a nested object,
                    //is the only thing that's visible, in otherwords, the blockReference to that object wasn't directly
                    //exported.

                    DatabaseWrapper dbw = new DatabaseWrapper(id.Database);
                    // The transaction is scoped to this method by the using block, independent of
                    // any drawing the extractor has open.
                    using (ReadOnlyTransaction rotr = dbw.ReadOnlyTransaction)
                    {
                        foreach (ObjectId nestedId in ids)
                        {
                            hexStr.Append(nestedId.Handle.ToString());
                            hexStr.Append(" ");

                            BlockReference br = rotr.GetObject(nestedId) as BlockReference;

                            // Anything in the path that is not a block reference makes the whole
                            // lookup return null.
                            if (!DebugUtil.Verify(br != null))
                            {
                                return null; // we couldn't get a block reference from something that claimed to be one.

                            }
                            hexStr.Append(br.BlockTableRecord.Handle.ToString());
                            hexStr.Append(" ");
                        }
                    }
                }
                hexStr.Append(id.Handle.ToString());
                return hexStr.ToString();
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the extracted row whose handle column equals the string from
        /// ExtractPublishObjectHandle and returns its non-empty cells keyed by column alias or
        /// caption. Returns an empty dictionary when no row matches and null on any failure,
        /// including a missing table.
        /// </summary>
        public Dictionary<string, string> ExtractPublishDataForOneObject(ObjectId id, ObjectIdCollection ids, WizardSettings ws)
        {
            //For a method like this, there's no need to be notified if things fail for some reason.
            //just return null.

            try
            {
                if (!DebugUtil.Verify(!id.IsNull))
                    return null;

                Dictionary<string, string> results = new Dictionary<string, string>();

                // Get the column alias list
                Dictionary<string, string> columnNameAlias = ws.PropertyNameAlias; // <ColName, Alias>
                Dictionary<string, string> typeNameAlias = ws.TypeNameAlias; // <Type Name, Alias>

                // Get the extracted data table.
                DataTable dt = this.ExtractedData;

                // Get the index of the column for the AcDxHandlData.
                int handleIdx = dt.Columns.IndexOf(Schema.ColumnNames.Handle);

                // Get the index of the column for the AcDxObjectTypeGlobalName.
                int typeGNameIdx = dt.Columns.IndexOf(Schema.ColumnNames.ObjectTypeGlobalName);

                // The row match is an exact string comparison, so the path format here must equal
                // the one stored in the handle column.
                string handleStr = ExtractPublishObjectHandle(id, ids);

                //iterate through all of the data from the extracts, and find the row of data that matches the handle values.
                foreach (DataRow dtr in dt.Rows)
                {
                    // Linear scan; only the first matching row is used.
                    if (handleStr == dtr[handleIdx] as string)
                    {
                        // Found it!
                        // For each column, gather name/value pair data into the dictionary to return.
                        for (int i = 0; i < dt.Columns.Count; ++i)
                        {
                            // don't add the AdCxHandle
                            if (i == handleIdx)
                                continue;

                            // Skip if it is type global name
                            if (i == typeGNameIdx)
                                continue;

                            // If the data is null, simply skip it.
                            if (null == dtr[i])
                                continue;

                            // If the actual data is an empty string, simply skip it.
                            if (dtr[i].ToString() == "")
                                continue; // suppress empty strings.

                            //try to find the description for the current column.

                            string formattedStr = null;
                            // A missing cell is DBNull, whose ToString is the empty string, so the
                            // empty-string test above also drops it.
                            bool formatted = false;
                            // The format comes from the first report column with the same global
                            // name; without a Parent or a matching column the cell's ToString is
                            // used.
                            if (Parent != null)
                            {
                                foreach (IDxColumn2 col in Parent.Report as DxReport)
                                {
                                    if (string.Compare(col.GlobalName, dt.Columns[i].ColumnName, StringComparison.Ordinal) == 0)
                                    {
                                        formattedStr = Utils.ApplyAcValueFormat(dtr[i], col.FormatInfo.Format);
                                        formatted = true;
                                        break;
                                    }
                                }
                            }

                            if (!formatted)
                            {
                                formattedStr = dtr[i].ToString();
                            }

                            // Get the aliases for the type names.
                            if (dt.Columns[i].ColumnName == @"AcDxObjectTypeName")
                            {
                                // The displayed type name is replaced by its alias, looked up by
                                // the type global name stored in the same row.
                                string valueOfTypeFieldStr = dtr[typeGNameIdx] as string;
                                if (typeNameAlias.ContainsKey(valueOfTypeFieldStr))
                                    formattedStr = typeNameAlias[valueOfTypeFieldStr];
                            }

                            // Get the aliases for the column names, by the name the column had
                            // before the report renamed it.
                            string columnName = dt.Columns[i].ColumnName;
                            // The report maps global names to renamed column names; the last pair
                            // whose value matches gives back the global name used for alias
                            // lookup.
                            if (Parent != null)
                                foreach (KeyValuePair<string, string> pair in (Parent.Report as DxReport).GlobalNameColumnNamePair)
                                    if (pair.Value == columnName)
                                        columnName = pair.Key;
                            // Without an alias the caption is the key, so two columns with the
                            // same caption overwrite each other and the later column wins.
                            if (columnNameAlias.ContainsKey(columnName))
                                results[columnNameAlias[columnName]] = formattedStr;
                            else
                                results[dt.Columns[i].Caption] = formattedStr;

                        }
                        return results;

                    }
                }
                return results;
            }
            catch (System.Exception)
            {
                //a failure happened somewhere, so just simply return null
                return null;
            }
        }

        /// <summary>
        /// Every named, non-layout xref definition whose xref database is loaded is added to the
        /// drawing list as a file relative to rootdir; unloaded xrefs give no database and are
        /// skipped.
        /// </summary>
        private void ExtractXrefFileName(Database db, string rootdir)
        {
            ReadOnlyTransaction rotr = CurrentDb.ReadOnlyTransaction;
            if (db == null)
            {
                throw new AcEx(ErrorStatus.NullObjectPointer);
            }

            BlockTable bt = rotr.GetObject(db.BlockTableId) as BlockTable;

            foreach (ObjectId btrId in bt)
            {
                BlockTableRecord btr = rotr.GetObject(btrId) as BlockTableRecord;

                if (!btr.IsAnonymous
                    && !btr.IsLayout
                    && btr.IsFromExternalReference)
                {
                    // false is passed, so this only looks at xref databases already loaded with
                    // the drawing.
                    Database xr_db = btr.GetXrefDatabase(false);
                    if (xr_db != null)
                    {
                        DxFileReference fileEntry = new DxFileReference(rootdir, xr_db.Filename);
                        this.m_settings.DrawingList.AddXrefFile(fileEntry);
                    }
                }
            }
        }

        /// <summary>
        /// This method recursively extracts data from a block table record,
        /// calling ExtractDataFromOneObject to extract data from the entities
        /// owned by the block table record itself.
        /// 
        /// </summary>
        /// <param name="btrId">Id of the block table record to extract from.</param>
        /// <param name="processedBtrs">List of block table records already extracted from.  This method also alters this
        /// parameter by the addition and removal of the current block table record being extracted from.</param>
        /// <param name="results">A collectionextracted data output by this method.</param>
        /// <returns>true if the data was extracted (including subobjects), false if the data extraction failed for some reason.</returns>
        private bool ExtractDataFromBlockTableRecord(ObjectId btrId, List<ObjectId> processedBtrs, List<ExtractedData> results, Matrix3d transform)
        {
            bool bEnableProgressHandler = HasProgressEventHandler();
            // Pushed here and popped in the outer finally, so the list is balanced on normal
            // return, early false return and exception.
            processedBtrs.Add(btrId);
            try
            {
                var localResults = new List<ExtractedData>();

                var dbt = CurrentDb.ReadOnlyTransaction;
                var btr = dbt.GetObject(btrId) as BlockTableRecord;

                // The path starts with the definition id and gets each entity id appended while
                // that entity is processed, giving [btrId, entityId] for a direct child.
                var idPath = new List<ObjectId>();
                idPath.Add(btrId);


                int processedCount = 0;
                foreach (ObjectId id in btr)
                {
                    if (id.IsErased || id.IsEffectivelyErased)
                        continue;

                    if (bEnableProgressHandler)
                    {
                        ++processedCount;
                        // Every 50 objects progress is raised; a cancel returns false, which
                        // propagates up and makes the file return null.
                        if (processedCount % 50 == 0 && !this.NotifyProgress())
                            return false;
                    }

                    DBObject obj = dbt.GetObject(id);

                    Entity ent = obj as Entity;
                    // Invisible entities are skipped before their id is pushed, so the inner
                    // finally never pops for them.
                    if (null != ent && ent.Visible == false)
                    {
                        continue;
                    }

                    idPath.Add(id);


                    try
                    {
                        AssocArray assocArray = null;
                        if (id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Entity))))
                            assocArray = AssocArray.GetAssociativeArray(id);
                        if (null != assocArray)
                        {
                            // Array rows go straight into results with this block's transform; the
                            // continue still runs the inner finally that pops the id.
                            ExtractDataFromAssociativeArray(
                                assocArray, processedBtrs, results, transform);
                            continue;
                        }
                        else
                        {
                            Dictionary<string, object> properties =
                                ExtractPropertyValues(obj, transform);
                            if (null != properties)
                            {
                                var data = new ExtractedData(properties, idPath);
                                localResults.Add(data);
                                results.Add(data);
                            }

                            //Recurse, for nesting.
                            BlockReference blockRef = obj as BlockReference;
                            // Only reached after a caller has checked the Nested flag, so the flag
                            // is not checked again here.
                            if (null != blockRef && this.IsDesirableBlockRef(blockRef))
                            {
                                // The child transform is the parent transform times the child
                                // reference's transform; with a parent scaled by 2 and moved by
                                // (10,0,0) and a child moved by (1,0,0), the child's origin lands
                                // at (12,0,0).
                                Matrix3d newTransform =
                                    blockRef.BlockTransform.PreMultiplyBy(transform);
                                ObjectId childBtrId = blockRef.BlockTableRecord;
                                // Only definitions already on the current path are skipped;
                                // because ids are popped in finally, sibling references to one
                                // definition are each visited.
                                if (!processedBtrs.Contains(childBtrId))
                                {
                                    var nestedResults = new List<ExtractedData>();
                                    if (!ExtractDataFromBlockTableRecord(
                                        childBtrId, processedBtrs, nestedResults, newTransform))
                                    {
                                        return false;
                                    }

                                    foreach (ExtractedData nestedData in nestedResults)
                                    {
                                        // Nested rows are rewrapped with this block's current path
                                        // so their handle column shows the whole chain.
                                        var compositeData = new ExtractedData(nestedData, idPath);
                                        results.Add(compositeData);
                                        localResults.Add(compositeData);
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Removes the id pushed above, keeping the path equal to the recursion
                        // chain for the next entity.
                        idPath.RemoveAt(idPath.Count - 1);
                    }
                }
            }
            finally
            {
                processedBtrs.RemoveAt(processedBtrs.Count - 1);
            }

            return true;
        }

        /// <summary>
        /// Reads the raw value and scales it by m_unitsFactor according to the descriptor's unit
        /// type; nulls and descriptors that are not DxPropertyDescriptor come back unchanged. With
        /// a factor of 0.001, a distance of 5000 becomes 5, an area of 5,000,000 becomes 5 and
        /// angles stay as read.
        /// </summary>
        private object GetPropertyValue(DBObject obj, IDxPropertyDescriptor prop)
        {
            object val = prop.GetValue(obj);
            if (null == val)
                return val;

            DxPropertyDescriptor dxprop = prop as DxPropertyDescriptor;
            if (null == dxprop)
                return val;

            switch (dxprop.UnitType)
            {
                // A distance that is not a double is handled as unitless, where point types are
                // scaled.
                case (UnitType.Distance):
                    // Points and vectors are scaled by the Unitless case below.
                    if (!(val is Double))
                        goto case (UnitType.Unitless);
                    val = (val is Double) ? ((double)val * m_unitsFactor) : val;
                    break;
                // Areas scale by the factor squared, so the double check keeps non-numeric values
                // untouched.
                case (UnitType.Area):
                    if (val is Double)
                        val = (val is Double) ? ((double)val * m_unitsFactor * m_unitsFactor) : val;
                    break;
                // Volumes scale by the factor cubed.
                case (UnitType.Volume):
                    if (val is Double)
                        val = (val is Double) ? ((double)val * m_unitsFactor * m_unitsFactor * m_unitsFactor) : val;
                    break;
                case (UnitType.Unitless):
                    // Points scale as a whole; the sub-property branch below scales single
                    // coordinates taken from them.
                    if (dxprop.PropertyType == typeof(Point2d))
                        val = (Point2d)val * m_unitsFactor;
                    else if (dxprop.PropertyType == typeof(Point3d))
                        val = (Point3d)val * m_unitsFactor;
                    else if (dxprop.PropertyType == typeof(Vector3d))
                    {
                        // Only the vector named Delta is scaled; every other Vector3d property is
                        // left as read.
                        if (dxprop.GlobalName == @"Delta")
                            val = (Vector3d)val * m_unitsFactor;
                    }
                    else if (dxprop is DxSubPropertyDescriptor)
                    {
                        // Sub-properties such as a single point coordinate are scaled when their
                        // base property is a point or the Delta vector.
                        DxSubPropertyDescriptor subProp = dxprop as DxSubPropertyDescriptor;
                        if (subProp.BasePropertyType == typeof(Point2d))
                            val = (double)val * m_unitsFactor;
                        else if (subProp.BasePropertyType == typeof(Point3d))
                            val = (double)val * m_unitsFactor;
                        else if (subProp.BasePropertyType == typeof(Vector3d))
                        {
                            if (subProp.BaseGlobalName == @"Delta")
                                val = (double)val * m_unitsFactor;
                        }
                    }
                    break;
                case (UnitType.Angle):
                    break;
            }
            return val;
        }


        /// <summary>
        /// The one-argument form's columns, with the points of an entity inside blocks, and the
        /// coordinates taken from them, brought by the transform of the outer references into the
        /// outer drawing's coordinates.
        /// </summary>
        private Dictionary<string, object> ExtractPropertyValues(DBObject obj, Matrix3d transform)
        {
            // Starts from the already unit-scaled values, then recomputes each Point3d-backed
            // entry from the raw point so the transform is applied before scaling; Point2d and
            // other types keep their untransformed values.
            Dictionary<string, object> results = ExtractPropertyValues(obj);
            IDxTypeDescriptor td = this.FindBestTypeDescriptor(obj);
            if (null == results || null == td)
                return results;

            foreach (var kvp in td.PropertyMap)
            {
                System.ComponentModel.PropertyDescriptor pd = kvp.Value.PropertyDescriptor;
                // Only keys already present are replaced, so a property with no value stays absent
                // instead of being filled in.
                if (!results.ContainsKey(kvp.Key) || null == pd || pd.PropertyType != typeof(Point3d))
                    continue;
                // With a raw point (1,2,0), a transform moving by (10,0,0) and a factor of 1, the
                // value becomes (11,2,0).
                object val = ((Point3d)pd.GetValue(obj)).TransformBy(transform) * m_unitsFactor;
                if (kvp.Value is DxSubPropertyDescriptor)
                    val = System.ComponentModel.TypeDescriptor.GetProperties(val)[kvp.Key.Substring(kvp.Key.LastIndexOf('.') + 1)].GetValue(val);
                // Keeps the value as text when the base value was text, which happens for string
                // columns.
                results[kvp.Key] = (results[kvp.Key] is string) ? val.ToString() : val;
            }
            return results;
        }

        /// <summary>
        /// Returns null when the object's type is not selected, so the caller adds no row;
        /// otherwise one entry per property with a non-null value, converted to the column's type.
        /// </summary>
        private Dictionary<string, object> ExtractPropertyValues(DBObject obj)
        {
            IDxTypeDescriptor td = this.FindBestTypeDescriptor(obj);
            if (null == td)
                return null;

            var results = new Dictionary<string, object>(td.PropertyMap.Count);
            foreach (var kvp in td.PropertyMap)
            {
                IDxPropertyDescriptor prop = kvp.Value;

                object val = GetPropertyValue(obj, prop);

                // Skipped values leave the cell DBNull in the row.
                if (null == val)
                    continue;

                // The column exists because the table and m_typeMap were both built from the
                // selected descriptors.
                DataColumn column = m_extractedData.Columns[prop.GlobalName];
                if (column.DataType == typeof(string))
                {
                    if (val.GetType() != typeof(string))
                        val = val.ToString();
                    // Enum values are first turned into text, then replaced by a localized name
                    // when the helper has one for "Enum.", the enum's full type name, a dot and
                    // the value.
                    if (prop.PropertyType.BaseType == typeof(System.Enum))
                    {
                        tryGetSectionSliceName(obj, prop, ref val);
                        string localizedEnumName = DxLocalizedNameHelper.GetLocalizedName("Enum." + prop.PropertyType.FullName + "." + val?.ToString(), td.Type);
                        if (null != localizedEnumName && localizedEnumName.Length > 0)
                            val = localizedEnumName;
                    }
                }
                else
                {
                    // Values of another type are converted to the column type; a failed cast is
                    // traced and the original value kept.
                    try
                    {
                        if (val.GetType() != column.DataType)
                            val = Convert.ChangeType(val, column.DataType);
                    }
                    catch (InvalidCastException)
                    {
                        Trace.WriteLine("Failed to cast property value to type.  Property: {" + prop.GlobalName + "}.  Original Type: {" + prop.PropertyType.ToString() + "}  Target Type: {" + column.DataType.ToString() + "}", "DxDrawingDataExtractor");
                    }
                }

                // Reserved words such as ByLayer are swapped for their localized text before
                // storing.
                if (null != val)
                {
                    // See if this is one of the blockref properties.  Check is really hit and miss,
                    // should likely get handled by the propertydescriptor instead.
                    TranslateReservedStringProperty(prop, ref val);

                    results[prop.GlobalName] = val;
                }
            }
            return results;
        }

        /// <summary>
        /// A Section whose IsSlice is true has its State replaced by "Slice" before the enum name
        /// is localized.
        /// </summary>
        private static void tryGetSectionSliceName(DBObject obj, IDxPropertyDescriptor prop, ref object val)
        {
            if (obj is DatabaseServices.Section && prop.GlobalName == @"State")
            {
                DatabaseServices.Section section = obj as DatabaseServices.Section;
                if (section != null && section.IsSlice == true)
                {
                    val = @"Slice";
                }
            }
        }

        /// <summary>
        /// Fills both static maps from every ReservedStringEnumType value on first use, then
        /// compares with ordinal, case-insensitive matching against the global form, so "bylayer"
        /// and "BYLAYER" match alike.
        /// </summary>
        private bool IsReservedString(string s, ReservedStringEnumType type)
        {
            if (null == m_reservedStringsGlobal)
            {
                var types = Enum.GetValues(typeof(ReservedStringEnumType));
                m_reservedStringsGlobal = new Dictionary<ReservedStringEnumType, string>(types.Length);
                m_reservedStringsLocal = new Dictionary<ReservedStringEnumType, string>(types.Length);
                foreach (ReservedStringEnumType t in types)
                {
                    m_reservedStringsGlobal[t] =
                        Utilities.GetReservedString(t, false);
                    m_reservedStringsLocal[t] =
                        Utilities.GetReservedString(t, true);
                }
            }
            return string.Compare(s, m_reservedStringsGlobal[type],
                StringComparison.OrdinalIgnoreCase) == 0;
        }
        /// <summary>
        /// Only properties declared on Entity itself are translated, and each property name accepts
        /// its own set of reserved words. Returns true when the value was replaced;
        /// ExtractPropertyValues ignores the result.
        /// </summary>
        private bool TranslateReservedStringProperty(IDxPropertyDescriptor prop, ref object o)
        {
            if (prop.PropertyDescriptor.ComponentType != typeof(Entity))
                return false;

            string s = o.ToString();

            // Linetype accepts ByLayer, ByBlock and Continuous.
            if (prop.GlobalName == @"Linetype")
            {
                if (IsReservedString(s, ReservedStringEnumType.Bylayer))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Bylayer];
                    return true;
                }
                else if (IsReservedString(s, ReservedStringEnumType.Byblock))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Byblock];
                    return true;
                }
                else if (IsReservedString(s, ReservedStringEnumType.Continuous))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Continuous];
                    return true;
                }
            }
            else if (prop.GlobalName == @"LineWeight")
            {
                // LineWeight and Color accept only ByLayer and ByBlock.
                if (IsReservedString(s, ReservedStringEnumType.Bylayer))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Bylayer];
                    return true;
                }
                else if (IsReservedString(s, ReservedStringEnumType.Byblock))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Byblock];
                    return true;
                }
            }
            else if (prop.GlobalName == @"Color")
            {
                if (IsReservedString(s, ReservedStringEnumType.Bylayer))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Bylayer];
                    return true;
                }
                else if (IsReservedString(s, ReservedStringEnumType.Byblock))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Byblock];
                    return true;
                }
            }
            else if (prop.GlobalName == @"Material")
            {
                // Material additionally accepts Global.
                if (IsReservedString(s, ReservedStringEnumType.Bylayer))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Bylayer];
                    return true;
                }
                else if (IsReservedString(s, ReservedStringEnumType.Byblock))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Byblock];
                    return true;
                }
                else if (IsReservedString(s, ReservedStringEnumType.Global))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Global];
                    return true;
                }
            }
            else if (prop.GlobalName == @"PlotStyleName")
            {
                // PlotStyleName additionally accepts ByColor and Normal.
                if (IsReservedString(s, ReservedStringEnumType.Bylayer))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Bylayer];
                    return true;
                }
                else if (IsReservedString(s, ReservedStringEnumType.Byblock))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Byblock];
                    return true;
                }
                else if (IsReservedString(s, ReservedStringEnumType.ByColor))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.ByColor];
                    return true;
                }
                else if (IsReservedString(s, ReservedStringEnumType.Normal))
                {
                    o = m_reservedStringsLocal[ReservedStringEnumType.Normal];
                    return true;
                }
            }


            return false;
        }

        /// <summary>
        /// Decides whether a block reference's contents may be walked: it must be visible with
        /// proportional scale, on a definition that is neither a layout nor anonymous unless
        /// dynamic, and from an xref only when XrefDependent is set.
        /// </summary>
        private bool IsDesirableBlockRef(BlockReference blockRef)
        {
            if ((null == blockRef) || !blockRef.Visible)
                return false;

            // A non-uniform reference such as scale (1,1,2) is rejected and reported through
            // OnProgress with NonUniformBlock set; CancelExport is not read here.
            if (!blockRef.ScaleFactors.IsProportional())
            {
                m_progressEventArgs.NonUniformBlock = true;
                if (OnProgress != null)
                    OnProgress(this, m_progressEventArgs);
                return false;
            }
            else
            {
                m_progressEventArgs.NonUniformBlock = false;
            }

            ObjectId btrId = blockRef.BlockTableRecord;
            BlockTableRecord btr =
                CurrentDb.ReadOnlyTransaction.GetObject(btrId) as BlockTableRecord;

            if (null == btr)
                return false;

            bool xrefDependent = ((this.Settings.ExtractFlags & ExtractFlags.XrefDependent) == ExtractFlags.XrefDependent);

            // A dynamic block instance is accepted even though its definition is anonymous.
            return ((!btr.IsLayout && (!btr.IsAnonymous || blockRef.IsDynamicBlock))
                    && ((xrefDependent || (!btr.IsDependent && !btr.IsFromExternalReference))));
        }
        private string GetTypeDescriptorKey(Type type)
        {
            return DxTypeDescriptor.GetKeyName(type);
        }

        private string GetTypeDescriptorKey(BlockReference blockref)
        {
            // The human-readable name maps anonymous dynamic block instances to the descriptor of
            // their definition.
            return BlockReferenceTypeDescriptor.GetKeyName(DxUtil.GetHumanReadableBlockName(blockref, CurrentDb.ReadOnlyTransaction.Transaction));
        }

        /// <summary>
        /// Block references are matched by block name, and one whose block is not selected yields
        /// null with no fallback to the generic type; names starting with "*T" and all other
        /// objects are matched by their runtime type.
        /// </summary>
        private IDxTypeDescriptor FindBestTypeDescriptor(DBObject obj)
        {
            BlockReference blockRef = obj as BlockReference;
            if (blockRef != null)
            {
                if (!blockRef.Name.StartsWith("*T", StringComparison.Ordinal))
                {
                    string keyname = GetTypeDescriptorKey(blockRef);
                    IDxTypeDescriptor td_blockReference = null;
                    if (!m_typeMap.TryGetValue(keyname, out td_blockReference))
                        return null;
                    return td_blockReference;
                }
            }
            return FindBestTypeDescriptor(obj.GetType());
        }

        private IDxTypeDescriptor FindBestTypeDescriptor(Type type)
        {
            // Lookup only; a type not among the selected descriptors yields null.
            string keyname = this.GetTypeDescriptorKey(type);
            IDxTypeDescriptor td_entity = null;
            m_typeMap.TryGetValue(keyname, out td_entity);
            return td_entity;
        }
        /// <summary>
        /// With ModelSpaceOnly only model space is returned; otherwise the geolocation object, when
        /// present, comes first, followed by every layout block, model space included.
        /// </summary>
        private ObjectIdCollection GetLayoutIds(DatabaseWrapper dbw)
        {
            bool modelSpaceOnly = (this.Settings.ExtractFlags & ExtractFlags.ModelSpaceOnly) == ExtractFlags.ModelSpaceOnly;

            ObjectIdCollection layoutIds = new ObjectIdCollection();
            if (modelSpaceOnly)
            {
                layoutIds.Add(dbw.ModelSpaceId);
                return layoutIds;
            }

            ReadOnlyTransaction rotr = dbw.ReadOnlyTransaction;
            ObjectId geoObjectId = dbw.GeoObjectId;
            // The geolocation object is included only when the id really opens as GeoLocationData.
            if ((geoObjectId != ObjectId.Null) && (rotr.GetObject(geoObjectId) as GeoLocationData != null))
                layoutIds.Add(geoObjectId);

            BlockTable blockTable = rotr.GetObject(dbw.db.BlockTableId) as BlockTable;
            foreach (ObjectId id in blockTable)
            {
                if ((rotr.GetObject(id) as BlockTableRecord).IsLayout)
                {
                    layoutIds.Add(id);
                }
            }
            return layoutIds;
        }

        /// <summary>
        /// This method iterates through all the entities in all of the Paperspace layouts and Modelspace layouts that we care about,
        /// and gathers a master collection of ids.
        /// </summary>
        /// <param name="dbw"></param>
        /// <returns></returns>
        private ObjectIdCollection GetEntitiesToExtractFrom(DatabaseWrapper dbw)
        {
            // Selected handles replace the layout walk entirely; handles that no longer resolve to
            // a valid id are dropped.
            var results = new ObjectIdCollection();

            // For this method, we use ObjectIdCollection just for its ability to grow dynamically.
            // The collection is not going to contain null, nor contain duplicate objects.
            if (this.Settings.SelectedObjects.Count > 0)
            {
                foreach (Handle h in this.Settings.SelectedObjects)
                {
                    ObjectId objId = dbw.db.GetObjectId(false, h, 0);
                    if (!objId.IsNull && objId.IsValid)
                        results.Add(objId);
                }
                return results;
            }

            ReadOnlyTransaction rotr = dbw.ReadOnlyTransaction;
            ObjectId geoObjectId = dbw.GeoObjectId;
            foreach (ObjectId id in this.GetLayoutIds(dbw))
            {
                // The geolocation object is extracted as an object itself, while each layout
                // contributes every entity it owns.
                if (geoObjectId.Equals(id))
                {
                    results.Add(id);
                }
                else
                {
                    BlockTableRecord btrByIdList = rotr.GetObject(id) as BlockTableRecord;
                    foreach (ObjectId id2 in btrByIdList)
                        results.Add(id2);
                }
            }

            return results;
        }

        /// <summary>
        /// DateTime, decimal, string, TimeSpan and primitive types keep their own column type; any
        /// other type, such as Point3d or an enum, and a null type become string.
        /// </summary>
        private System.Type GetDataTableType(System.Type type)
        {
            if (null == type)
                return typeof(string);

            if (typeof(DateTime) == type)
                return typeof(DateTime);
            if (typeof(decimal) == type)
                return typeof(decimal);

            if (typeof(String) == type)
                return typeof(string);

            if (typeof(TimeSpan) == type)
                return typeof(TimeSpan);

            if (type.IsPrimitive)
                return type;

            return typeof(String);
        }

        //returns true if the user wishes to continue, false if they want to stop.
        private bool NotifyProgress()
        {
            // With no handler, progress always continues.
            bool bUserWantsToContinue = true;
            if (null != OnProgress && null != m_progressEventArgs)
            {
                OnProgress(this, m_progressEventArgs);
                bUserWantsToContinue = !m_progressEventArgs.CancelExport;
            }
            return bUserWantsToContinue;
        }

        /// <summary>
        /// With ModelSpaceOnly, a reference whose block name is a paper space name is rejected; all
        /// others pass.
        /// </summary>
        private bool IsBlockReferenceInRightSpace(
            BlockReference brf,
            ExtractFlags flags)
        {
            //See if we're in ModelSpace if we only want ModelSpace
            if ((flags & (ExtractFlags.ModelSpaceOnly)) == (ExtractFlags.ModelSpaceOnly) &&
                (SymbolUtilityServices.IsBlockPaperSpaceName(brf.BlockName)))
            {
                return false;
            }
            return true;
        }

        private void DiscoverGenericEntities()
        {
            DiscoverGenericEntities(false);
        }

        /// <summary>
        /// Gives every loaded Entity subclass not excluded and not yet discovered a descriptor
        /// marked not in use, so types absent from the drawings still appear. A cancel ends only
        /// this scan and discovery goes on.
        /// </summary>
        private void DiscoverGenericEntities(bool bReportProgress)
        {
            var entTypes = GetAllEntityTypes();

            foreach (Type aType in entTypes)
            {
                if (bReportProgress && !NotifyProgress())
                    return;

                // Block references are iterated separately in search of anonymous blocks.
                if (aType == typeof(BlockReference))
                    continue;

                string keyname = DxTypeDescriptor.GetKeyName(aType);
                if (DxTypeDescriptor.IsExcludedType(keyname) != true && !m_allTypeDescriptors.TryGetValue(keyname, out IDxTypeDescriptor td))
                {
                    m_allTypeDescriptors[keyname] = td = new DxTypeDescriptor(aType);
                    td.IsInUse = false;
                }
            }
        }

        private void DiscoverUnusedBlocks(DatabaseWrapper dbw, ExtractFlags flags)
        {
            this.DiscoverUnusedBlocks(dbw, flags, false);
        }

        // Kind of a hack, but AutoCAD doesn't deliver BlockReferences to
        // AnonymousBlocks in certain situations, such as when the AnonymousBlock definition itself
        // was never instanced.  So we iterate separately through all BlockTableRecords to find
        // all BlockReferences.
        private void DiscoverUnusedBlocks(
            DatabaseWrapper dbw,
            ExtractFlags flags,
            bool bReportProgress)
        {
            // Walks every block definition, including ones never inserted, and adds a not-in-use
            // descriptor for each named, non-layout definition the flags allow; definitions
            // already discovered keep their descriptor and in-use state. AddProperties is not
            // called for these.
            if (!DebugUtil.Verify(null != dbw) ||
                !DebugUtil.Verify(null != dbw.db))
            {
                return;
            }
            ReadOnlyTransaction rotr = dbw.ReadOnlyTransaction;
            BlockTable bt = rotr.GetObject(dbw.db.BlockTableId) as BlockTable;

            foreach (ObjectId btrId in bt)
            {
                if (bReportProgress && !this.NotifyProgress())
                    return;

                BlockTableRecord btr = rotr.GetObject(btrId) as BlockTableRecord;

                if (!btr.IsAnonymous && !btr.IsLayout && DatabaseWrapper.IsDesirableBlockTableRecordToExtractSubEntities(btr, flags))
                {
                    string btrName = BlockReferenceTypeDescriptor.GetKeyName(btr.Name);

                    if (!m_allTypeDescriptors.TryGetValue(btrName, out IDxTypeDescriptor td_br))
                    {
                        m_allTypeDescriptors[btrName] = td_br = new BlockReferenceTypeDescriptor(btr.Name);
                        td_br.IsInUse = false;

                        // A preview icon is stored only for a block first added here and only if
                        // no icon is stored for it yet.
                        if (!this.Settings.BlockToImageMap.ContainsKey(btrName))
                        {
                            Bitmap bmp = null;
                            if (btr.HasPreviewIcon)
                                bmp = btr.PreviewIcon;
                            if (null != bmp)
                            {
                                this.Settings.BlockToImageMap.Add(btrName, bmp);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Strips every selected descriptor down to the fixed list below plus properties whose
        /// global name starts with the attribute or dynamic property prefixes, compared
        /// case-insensitively.
        /// </summary>
        public void PurifyPublishProperties()
        {
            List<IDxTypeDescriptor> LType = this.Settings.SelectedTypesAndProperties;

            List<string> keepDispPropertyName = new List<string>();
            keepDispPropertyName.Add("AcDxObjectTypeName");
            keepDispPropertyName.Add("AcDxObjectTypeGlobalName");
            keepDispPropertyName.Add("Color");
            keepDispPropertyName.Add("Layer");
            keepDispPropertyName.Add("Linetype");
            keepDispPropertyName.Add("LineWeight");
            keepDispPropertyName.Add("PlotStyleName");
            keepDispPropertyName.Add("Position.X");
            keepDispPropertyName.Add("Position.Y");
            keepDispPropertyName.Add("Position.Z");
            keepDispPropertyName.Add("Rotation");
            keepDispPropertyName.Add("ScaleFactors.X");
            keepDispPropertyName.Add("ScaleFactors.Y");
            keepDispPropertyName.Add("ScaleFactors.Z");

            //get the typedescriptor
            foreach (IDxTypeDescriptor dxtd in LType)
            {
                // Removals are collected first so the property map is not changed while it is
                // being enumerated.
                List<IDxPropertyDescriptor> toRemove = new List<IDxPropertyDescriptor>();

                foreach (KeyValuePair<string, IDxPropertyDescriptor> kvp in dxtd.PropertyMap)
                {
                    IDxPropertyDescriptor propertyDesc = kvp.Value;

                    if (!propertyDesc.GlobalName.StartsWith("BlockReferenceAttribute.", StringComparison.OrdinalIgnoreCase) &&
                        !propertyDesc.GlobalName.StartsWith("BlockReferenceDynamicProperty.", StringComparison.OrdinalIgnoreCase) &&
                        !keepDispPropertyName.Contains(propertyDesc.GlobalName))
                    {
                        toRemove.Add(propertyDesc);
                    }
                }

                foreach (IDxPropertyDescriptor rPropertyDesc in toRemove)
                {
                    dxtd.RemoveProperty(rPropertyDesc);
                }
            }
        }
        /// <summary>
        /// Snapshot of a drawing's unit settings; two drawings count as having the same units only
        /// when all six fields are equal.
        /// </summary>
        struct UnitSet
        {
            public int Lunits;
            public int Luprec;
            public int Aunits;
            public int Auprec;
            public UnitsValue Insunits;
            public byte LightingUnits;
            public static UnitSet GetUnitSet(Autodesk.AutoCAD.DatabaseServices.Database db)
            {
                // A null database gives a default set instead of throwing.
                if (!DebugUtil.Verify(db != null))
                    return new UnitSet();

                return new UnitSet()
                {
                    Lunits = db.Lunits,
                    Luprec = db.Luprec,
                    Aunits = db.Aunits,
                    Auprec = db.Auprec,
                    Insunits = db.Insunits,
                    LightingUnits = db.LightingUnits
                };
            }
            public static bool Equal(UnitSet lus, UnitSet rus)
            {
                if (lus.Lunits == rus.Lunits &&
                    lus.Luprec == rus.Luprec &&
                    lus.Aunits == rus.Aunits &&
                    lus.Auprec == rus.Auprec &&
                    lus.Insunits == rus.Insunits &&
                    lus.LightingUnits == rus.LightingUnits)
                {

                    return true;

                }
                return false;
            }
        }
        #endregion
    }
}
