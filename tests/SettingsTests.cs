/*
 * Round-trip tests for data-extraction settings: settings built as the wizard would build them are
 * saved as JSON .dxex and loaded back, binary .dxe and .blk files are converted into settings, and
 * drawing references are re-based when files move. Each test writes drawings into its own
 * temporary folder through TestHost. Most tests follow the same order: list drawings, then Select
 * to discover and select, then Extract to fill ExtractedData, then Report. Report reads whatever
 * the last extraction left, so it must come after Extract. Results are compared as "|"-joined text
 * rows, with the caption row first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Xunit;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace DataExtraction.Tests
{
    /// <summary>J7 and J8: extraction settings saved as .dxex and loaded back, and legacy .dxe/.blk files.</summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh temporary folder
        /// and working drawing, and Dispose removes them.
        /// </summary>
        readonly TestHost m_host = new TestHost();
        /// <summary>
        /// This is the base folder that every DxFileReference here is made against, and the folder
        /// handed to discovery and extraction.
        /// </summary>
        string m_dir => m_host.Folder;
        public void Dispose() => m_host.Dispose();

        /// <summary>
        /// Looks up a plug-in type that isn't public by its short name in the assembly holding
        /// DxReport. Assembly.GetType returns null for an unknown name, so a misspelled name fails
        /// later, in Activator or GetProperty.
        /// </summary>
        static Type PluginType(string name) => typeof(DxReport).Assembly.GetType("Autodesk.AutoCAD.DataExtraction." + name);

        /// <summary>
        /// One block definition with a single WIDTH attribute definition. When preview is passed,
        /// it must end in ", " because it is spliced in just before 'entities'.
        /// </summary>
        static string Block(string name, string preview = "")
            => "{ 'name': '" + name + "', " + preview + "'entities': [ { 'type': 'AttributeDefinition', 'tag': 'WIDTH' } ] }";

        /// <summary>
        /// A block reference on layer OPEN at (x, 0, 0) whose WIDTH attribute holds width. For
        /// example, Ref("DOOR", 10, 900) places a DOOR at x = 10 with WIDTH 900.
        /// </summary>
        static string Ref(string block, int x, int width)
            => "{ 'type': 'BlockReference', 'block': '" + block + "', 'layer': 'OPEN', 'position': [" + x + ", 0, 0], 'attributes': [ { 'tag': 'WIDTH', 'text': '" + width + "' } ] }";

        /// <summary>
        /// Opens a Line entity. Callers append the layer name, then "', 'end': [...] }" to close
        /// it.
        /// </summary>
        const string LineOn = "{ 'type': 'Line', 'layer': '";

        /// <summary>plan.dwg beside the settings, and dwg/b.dwg to be found through a folder; DOOR's preview is one red pixel.</summary>
        string Drawings()
        {
            // dwg/b.dwg is not listed directly and is reached only through the folder entry. It
            // holds a DOOR at x = 20 with WIDTH 800 and a WALL line ending at x = 4.
            m_host.Drawing("dwg/b.dwg", "{ 'blocks': [ " + Block("DOOR") + " ], 'modelSpace': [ " + Ref("DOOR", 20, 800) + ", " + LineOn + "WALL', 'end': [4, 0, 0] } ] }");
            // plan.dwg holds a DOOR (900, with a preview image), a WINDOW (1200), a WALL line
            // ending at x = 3 and a PIPE line ending at x = 2. Only this path is returned, for
            // adding as a file.
            return m_host.Drawing("plan.dwg", "{ 'blocks': [ " + Block("DOOR", "'preview': 'iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC', ")
                + ", " + Block("WINDOW") + " ], 'modelSpace': [ " + Ref("DOOR", 10, 900) + ", " + Ref("WINDOW", 30, 1200) + ", "
                + LineOn + "WALL', 'end': [3, 0, 0] }, " + LineOn + "PIPE', 'end': [2, 0, 0] } ] }");
        }

        /// <summary>
        /// string.Join renders null and DBNull as empty text, so missing cells show as "||". The
        /// caption row is prepended so that captions and aliases are compared too.
        /// </summary>
        static string[] Rows(DataTable table)
            => table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray))
                .Prepend(string.Join("|", table.Columns.Cast<DataColumn>().Select(c => c.Caption))).ToArray();

        /// <summary>Extracts from the settings' drawings, as J10 does with a loaded .dxex.</summary>
        string[] Extract(IDxExtractionSettings settings)
        {
            // ExtractData reports success as a bool, so a failed extraction fails the test here
            // rather than showing up as empty rows.
            Assert.True(settings.DrawingDataExtractor.ExtractData(m_dir));
            return Rows(settings.DrawingDataExtractor.ExtractedData);
        }

        /// <summary>
        /// Builds the report from the current ExtractedData and selection, so an extraction must
        /// already have run on these settings.
        /// </summary>
        static string[] Report(IDxExtractionSettings settings)
            => Rows(settings.Report.CreateReport(settings.DrawingDataExtractor.ExtractedData, settings.DrawingDataExtractor.Settings.SelectedTypesAndProperties));

        /// <summary>Discovers and selects as the wizard does; the selected names are the wizard's.</summary>
        void Select(IDxExtractionSettings settings)
        {
            var extractor = settings.DrawingDataExtractor;
            // Discovery needs the drawing list in place; the names chosen below are matched
            // against what it discovers.
            Assert.True(extractor.DiscoverTypesAndProperties(m_dir));
            // The wizard's stored type and property names are turned into a selection from the
            // discovered set. A name not discovered in these drawings has nothing to match
            // against.
            extractor.Settings.SetSelectedTypesAndProperties(extractor.DiscoveredTypesAndProperties,
                settings.WizardSettings.SelectedTypeNames, settings.WizardSettings.SelectedPropertyNames);
        }

        /// <summary>Settings as the wizard leaves them: drawings, discovered selection, aliases, an edited report, output.</summary>
        DxExtractionSettings WizardSettings()
        {
            var settings = new DxExtractionSettings();
            // The cast exposes AddFile and AddFolder, which the list's interface does not offer
            // here.
            var drawings = (DxFileList)settings.DrawingDataExtractor.Settings.DrawingList;
            drawings.AddFile(new DxFileReference(m_dir, Drawings()));
            // The folder reference is made against m_dir like the file, so both can later be
            // re-based the same way.
            var folder = new DxFolder(new DxFileReference(m_dir, Path.Combine(m_dir, "dwg")), "*.dwg", true, true, true);
            // The wizard lists what the wildcard finds; all found files are selected.
            for (var found = folder.GetEnumerator(m_dir); found.MoveNext();)
                folder.SelectedFiles.Add(new DxFileReference(m_dir, found.Current.FullName));
            // Adding the folder after its files are selected stores that selection with it.
            drawings.AddFolder(folder);

            // Line is keyed by its full type name, while blocks use
            // "BlockReferenceTypeDescriptor." plus the block name.
            string line = typeof(Line).FullName;
            var wizard = settings.WizardSettings;
            wizard.SelectedTypeNames.AddRange(new[] { line, "BlockReferenceTypeDescriptor.DOOR" });
            wizard.SelectedPropertyNames.AddRange(new[] { "Layer", "Length", "BlockReferenceAttribute.WIDTH", "Position.X", "AcDxObjectTypeGlobalName", "AcDxObjectTypeName" });
            // These aliases show up as captions in the expected report: Name reads "Pipe" for
            // lines, and the Length column is captioned "Run".
            wizard.TypeNameAlias[line] = "Pipe";
            wizard.PropertyNameAlias["Length"] = "Run";
            Select(settings);
            // The extraction fills ExtractedData, which CreateReport below needs.
            Extract(settings);

            var report = (DxReport)settings.Report;
            report.CreateReport(settings.DrawingDataExtractor.ExtractedData, settings.DrawingDataExtractor.Settings.SelectedTypesAndProperties);
            // Aliases are applied after the report is created, so the columns they rename must
            // already exist.
            report.UpdateDxReport(wizard.TypeNameAlias, wizard.PropertyNameAlias);
            // The hidden Position.X does not appear among the expected report captions.
            report.HideColumn(report.IndexOf("Position.X"));
            // The filter drops the PIPE line, leaving the two WALL lines and the two doors.
            Assert.True(report.AddFilter(report.IndexOf("Layer"), "[Layer] <> 'PIPE'"));
            // With false, the expected rows put WALL before OPEN, which is descending order by
            // layer.
            report.UpdateSortString("Layer", false);
            // The formula is given both by column name and by alias. Twice then holds Run × 2, for
            // example 76.2 → 152.4, and stays empty for doors.
            report.InsertFormulaCol(report.Count, "Twice", "Length*2", "Run*2");
            // Sums the Length column into a footer row: 76.2 + 101.6 = 177.8, which is the last
            // expected row.
            report.AddFooter(report.IndexOf("Length"), DxSubTotalMode.Sum);

            var output = settings.OutputSettings;
            // The output goes both to a file and to a table.
            output.OuputFlags = DxOuputFlags.File | DxOuputFlags.Table;
            output.FileName = Path.Combine(m_dir, "out.csv");
            output.FileOutputType = AdoOutput.OutputType.csvUnicode;
            output.TableStyleName = "Standard";
            return settings;
        }

        /// <summary>J7: the wizard saves settings, opens them again and saves them once more; the loaded settings extract and report as before.</summary>
        [Fact]
        public void SavedSettingsLoadBackAndSaveAgainUnchanged()
        {
            string file = Path.Combine(m_dir, "setup.dxex"), again = Path.Combine(m_dir, "again.dxex");
            DxExtractionSettings original = WizardSettings();
            // Saves to a path; the reload below saves to a stream instead, so both overloads are
            // covered.
            original.Save(file);

            var loaded = (DxExtractionSettings)DxExtractionSettings.FromFile(file);
            // Saving to a FileStream still records that file's name and size, as the asserts below
            // expect.
            using (var stream = File.Open(again, FileMode.Create))
                loaded.Save(stream);

            // The loaded settings are written back as exactly the same text, so nothing is lost or
            // reordered on the round trip.
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(again));
            Assert.Equal(again, loaded.Filename);
            Assert.Equal(new FileInfo(again).Length, loaded.Filesize);
            // The preview stored in the JSON comes back as a bitmap keyed by the block's type
            // name, and the test reads its first pixel.
            Assert.Equal(Color.Red.ToArgb(), loaded.DrawingDataExtractor.Settings.BlockToImageMap["BlockReferenceTypeDescriptor.DOOR"].GetPixel(0, 0).ToArgb());
            Assert.Equal((DxOuputFlags.File | DxOuputFlags.Table, "Standard", AdoOutput.OutputType.csvUnicode),
                (loaded.OutputSettings.OuputFlags, loaded.OutputSettings.TableStyleName, loaded.OutputSettings.FileOutputType));

            // The loaded drawing list, file plus folder, yields the same rows as the settings that
            // wrote it.
            Assert.Equal(Rows(original.DrawingDataExtractor.ExtractedData), Extract(loaded));
            // The line lengths 3 and 4 come out as 76.2 and 101.6, which is a factor of 25.4 with
            // the working drawing in millimetres. The last row is the footer sum, and WIDTH is
            // empty for lines.
            string[] report = { "Count|Layer|Run|Name|WIDTH|Twice", "1|WALL|76.2000|Pipe||152.4000", "1|WALL|101.6000|Pipe||203.2000",
                                "1|OPEN||DOOR|900|", "1|OPEN||DOOR|800|", "||177.8000|||" };
            Assert.Equal(report, Report(original));
            Assert.Equal(report, Report(loaded));

            var copy = new DxExtractionSettings();
            // CopyFrom also carries the file identity (name, size and timestamp), not only the
            // extraction settings.
            copy.CopyFrom(loaded);
            Assert.Equal((loaded.Filename, loaded.Filesize, loaded.Timestamp), (copy.Filename, copy.Filesize, copy.Timestamp));

            // A value type whose assembly is not loaded here is saved again as it was read.
            string foreign = File.ReadAllText(file).Replace("\"propValueType\": \"System.Double, mscorlib", "\"propValueType\": \"Pipes.Flow, PipeTools");
            File.WriteAllText(file, foreign);
            ((DxExtractionSettings)DxExtractionSettings.FromFile(file)).Save(again);
            Assert.Equal(foreign, File.ReadAllText(again));
        }

        /// <summary>Keys a reader tests for null may be missing or null; a "$type" must fit the declared type.</summary>
        [Fact]
        public void MissingAndNullKeysReadAsDefaultsAndForeignTypesAreRefused()
        {
            string file = Path.Combine(m_dir, "setup.dxex");
            // A full wizard setup is saved, so every key removed below is present before the edit.
            WizardSettings().Save(file);
            JsonNode json = JsonNode.Parse(File.ReadAllText(file));
            JsonObject fileList = json["drawingDataExtractor"]["settings"]["fileList"].AsObject();
            fileList.Remove("xRefFiles");
            fileList["currentFile"] = null;
            // Single throws unless there is exactly one folder entry; WizardSettings adds exactly
            // one.
            fileList["folders"].AsObject().Single().Value.AsObject().Remove("liveFolder");
            json["wizardSettings"].AsObject().Remove("typeNameAlias");
            File.WriteAllText(file, json.ToJsonString());

            // Each key that was removed or set to null reads back as an empty list, an empty
            // reference, false, or an empty alias map.
            var loaded = (DxExtractionSettings)DxExtractionSettings.FromFile(file);
            var drawings = (DxFileList)loaded.DrawingDataExtractor.Settings.DrawingList;
            Assert.Empty(drawings.XrefFiles);
            Assert.Equal("", drawings.CurrentFile.ToString());
            Assert.False(drawings.Folders.Single().LiveFolder);
            Assert.Empty(loaded.WizardSettings.TypeNameAlias);

            // A "$type" that names a different class than the declared property type makes the
            // load throw a JsonException rather than build the wrong object.
            json["outputSettings"]["$type"] = typeof(WizardSettings).FullName;
            File.WriteAllText(file, json.ToJsonString());
            Assert.Throws<System.Text.Json.JsonException>(() => DxExtractionSettings.FromFile(file));
        }

        /// <summary>Files of version 2.0.0.0 and later are refused; a missing file is named in the error.</summary>
        [Fact]
        public void NewerVersionIsRefusedAndMissingFileIsNamed()
        {
            string file = Path.Combine(m_dir, "setup.dxex");
            // Default settings are enough here, because only the version key is edited.
            new DxExtractionSettings().Save(file);
            JsonNode json = JsonNode.Parse(File.ReadAllText(file));
            foreach (var (version, refused) in new[] { ("1.99.0.0", false), ("2.0.0.0", true) })
            {
                json["verFile"] = version;
                File.WriteAllText(file, json.ToJsonString());
                if (refused)
                    Assert.Equal(ErrorStatus.IncompatibleFormat, Assert.Throws<AcException>(() => DxExtractionSettings.FromFile(file)).ErrorStatus);
                else
                    Assert.Equal(new Version(version), DxExtractionSettings.FromFile(file).Version);
            }

            string missing = Path.Combine(m_dir, "missing.dxex");
            // The IOException message is exactly the missing path and nothing else.
            Assert.Equal(missing, Assert.Throws<IOException>(() => DxExtractionSettings.FromFile(missing)).Message);
        }

        /// <summary>J8: a .dxe written by the binary formatter is converted by BFMigrator and loaded.</summary>
        [Fact]
        public void LegacyDxeIsMigratedAndLoaded()
        {
            DxExtractionSettings original = WizardSettings();
            string dxe = Path.Combine(m_dir, "old.dxe");
            using (var stream = File.Create(dxe))
                new BinaryFormatter().Serialize(stream, original);

            // The same FromFile call loads the .dxe, going through the migration.
            var loaded = (DxExtractionSettings)DxExtractionSettings.FromFile(dxe);

            Assert.Equal(dxe, loaded.Filename);
            Assert.Equal(new FileInfo(dxe).Length, loaded.Filesize);
            // Report columns are compared by GlobalName, in order.
            Assert.Equal(original.Report.Select(c => c.GlobalName), loaded.Report.Select(c => c.GlobalName));
            Assert.Equal("Pipe", loaded.WizardSettings.TypeNameAlias[typeof(Line).FullName]);
            // The migrated drawing list extracts the same rows as the original.
            Assert.Equal(Rows(original.DrawingDataExtractor.ExtractedData), Extract(loaded));
        }

        /// <summary>BFMigrator exits 0 only when it wrote the JSON; a .dxe it can't convert loads as null.</summary>
        [Fact]
        public void MigratorDeclinesWhatItCannotConvert()
        {
            string good = Path.Combine(m_dir, "good.dxe"), damaged = Path.Combine(m_dir, "damaged.dxe");
            string blockList = Path.Combine(m_dir, "blocks.blk"), json = Path.Combine(m_dir, "out.json");
            using (var stream = File.Create(good))
                new BinaryFormatter().Serialize(stream, new DxExtractionSettings());
            // Keeping only the first 200 bytes of a valid file gives a stream the migrator cannot
            // read to the end.
            File.WriteAllBytes(damaged, File.ReadAllBytes(good).Take(200).ToArray());
            // The block-list form of a .blk is left to the plug-in's own reader.
            using (var stream = File.Create(blockList))
                new BinaryFormatter().Serialize(stream, Activator.CreateInstance(PluginType("DxLegacyBinaryTemplate"), true));

            Assert.True(DxUtil.RunBFMigrator(good, json));
            // JSON that the migrator writes carries verFile 0.4.0.0.
            Assert.Equal("0.4.0.0", (string)JsonNode.Parse(File.ReadAllText(json))["verFile"]);
            Assert.False(DxUtil.RunBFMigrator(damaged, json));
            Assert.False(DxUtil.RunBFMigrator(blockList, json));
            // A .dxe that cannot be migrated loads as null, not as an exception.
            Assert.Null(DxExtractionSettings.FromFile(damaged));
        }

        /// <summary>J8: a block template (.blk) saved by the binary formatter is converted by BFMigrator into settings with its blocks, columns, sort, filter and output.</summary>
        [Fact]
        public void BinaryTemplateBecomesSettings()
        {
            var template = new Template();
            // Creates a plug-in column through reflection. Extract and Selected are always added
            // to the given flags, and a value list, when one is given, becomes the column's value
            // filter.
            void Column(string name, string caption, string alias, string extractor, Type type, PropertyFlags flags, params string[] values)
            {
                var column = (IDxColumn)Activator.CreateInstance(PluginType("DxColumn"), name, caption, alias, extractor, type);
                column.Flags = flags | PropertyFlags.Extract | PropertyFlags.Selected;
                if (values.Length > 0)
                    column.ValueFilter = (IDxFilter)Activator.CreateInstance(PluginType("DxValueListFilter"), new ArrayList(values));
                template.ExtractSettings.Columns.Add(column);
            }
            // The Name column with flags 0 ends up hidden. Its value list DOOR and WINDOW matches
            // the block types that the settings select.
            Column("AcDxPropName_BlockName", "Name", "Name", "AcDxPropName_BlockName", typeof(BlockReference), 0, "DOOR", "WINDOW");
            Column("AcDxPropName_BlockAttributes.WIDTH_0", "WIDTH", "Width", "AcDxPropName_BlockAttributes", typeof(AttributeReference), PropertyFlags.Visible);
            // The Level column keeps only rows on layer OPEN through its value list.
            Column("AcDxPropName_EntityLayer", "Layer", "Level", "AcDxPropName_EntityLayer", typeof(Entity), PropertyFlags.Visible, "OPEN");
            Column("AcDxPropName_BlockPositionX", "Position X", "X", "AcDxPropName_BlockPositionX", typeof(BlockReference), 0);
            // The sort names the alias Width; after conversion it names the attribute property.
            template.ExtractSettings.SortExpression = "[Width] DESC";
            // TableSettings and ExtractToFileSettings are internal properties of Template, so they
            // are set through reflection.
            object Internal(string property) => typeof(Template).GetProperty(property, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(template);
            object table = Internal("TableSettings"), file = Internal("ExtractToFileSettings");
            table.GetType().GetProperty("Title").SetValue(table, "Doors");
            // FileName, Ext and IsExportFile aren't public either, so BindingFlags.NonPublic is
            // needed to reach them.
            foreach (var (name, value) in new (string, object)[] { ("FileName", "doors.csv"), ("Ext", AdoOutput.OutputType.csvUnicode), ("IsExportFile", true) })
                file.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(file, value);
            string blk = Path.Combine(m_dir, "doors.blk");
            using (var stream = File.Create(blk))
                new BinaryFormatter().Serialize(stream, template);

            // A .blk holding a Template loads through the same FromFile as .dxex and .dxe.
            var settings = (DxExtractionSettings)DxExtractionSettings.FromFile(blk);

            Assert.Equal(new[] { "BlockReferenceTypeDescriptor.DOOR", "BlockReferenceTypeDescriptor.WINDOW" }, settings.WizardSettings.SelectedTypeNames);
            var report = (DxReport)settings.Report;
            // A Count column comes first and AcDxHandleData second. The columns saved with flags 0
            // (X and Name) are hidden, with Name moved to the end.
            Assert.Equal(new[] { "Count", "AcDxHandleData", "Width", "Level", "X hidden", "Name hidden" },
                         report.Select(c => c.DisplayName + ((c.Flags & DxColumnFlags.Hidden) != 0 ? " hidden" : "")));
            // The sort is rewritten from the alias to the property name, and Level's value list
            // becomes an "in" filter on Layer.
            Assert.Equal(("[BlockReferenceAttribute.WIDTH] DESC", "[Layer] in ('OPEN', )"), (report.SortSpecification, report.FilterExpression));
            var output = settings.OutputSettings;
            // With a file export and, by default, a table insert, both output flags are set; the
            // title comes from the table settings.
            Assert.Equal((DxOuputFlags.File | DxOuputFlags.Table, "doors.csv", AdoOutput.OutputType.csvUnicode, "Doors"),
                         (output.OuputFlags, output.FileName, output.FileOutputType, output.TableTitle));

            // Two drawings: a block the template doesn't name, a door on a layer its filter leaves out.
            var drawings = settings.DrawingDataExtractor.Settings.DrawingList;
            // In a.dwg, the second DOOR is on SHUT, since "OPEN" appears in Ref only as the layer,
            // and DESK is a block the template doesn't name.
            drawings.AddFile(new DxFileReference(m_dir, m_host.Drawing("a.dwg", "{ 'blocks': [ " + Block("DOOR") + ", " + Block("DESK") + " ], 'modelSpace': [ "
                + Ref("DOOR", 10, 900) + ", " + Ref("DOOR", 15, 950).Replace("OPEN", "SHUT") + ", " + Ref("DESK", 5, 1500) + " ] }")));
            drawings.AddFile(new DxFileReference(m_dir, m_host.Drawing("b.dwg", "{ 'blocks': [ " + Block("DOOR") + ", " + Block("WINDOW") + " ], 'modelSpace': [ "
                + Ref("DOOR", 20, 800) + ", " + Ref("WINDOW", 30, 1200) + " ] }")));
            Select(settings);
            Extract(settings);
            // The SHUT door and the DESK drop out, and the rest are sorted by Width descending:
            // 1200, 900, 800.
            Assert.Equal(new[] { "Count|Width|Level", "1|1200|OPEN", "1|900|OPEN", "1|800|OPEN" }, Report(settings));

            // Without a table the title still loads, and a sort with no ']' doesn't stop the conversion.
            table.GetType().GetProperty("IsInsertTable").SetValue(table, false);
            template.ExtractSettings.SortExpression = "[Width DESC";
            using (var stream = File.Create(blk))
                new BinaryFormatter().Serialize(stream, template);
            output = ((DxExtractionSettings)DxExtractionSettings.FromFile(blk)).OutputSettings;
            Assert.Equal((DxOuputFlags.File, "Doors"), (output.OuputFlags, output.TableTitle));

            // The loaded template's columns stay one collection after a removal and a move to the end.
            var columns = ((Template)typeof(Template).GetMethod("FromFile", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { blk })).ExtractSettings.Columns;
            columns.Remove("AcDxPropName_EntityLayer");
            // Inserting at Count moves Name to the end. The key lookup still finds it after the
            // removal, so the order and the key index agree.
            columns.Insert(columns.Count, columns["AcDxPropName_BlockName"]);
            Assert.Equal(new[] { "AcDxPropName_BlockAttributes.WIDTH_0", "AcDxPropName_BlockPositionX", "AcDxPropName_BlockName" },
                         columns.Cast<IDxColumn>().Select(c => c.ColumnName));
        }

        /// <summary>J8: a pre-JSON block template (.blk) becomes settings for its blocks and columns.</summary>
        [Fact]
        public void LegacyBlockTemplateBecomesSettings()
        {
            Type legacyType = PluginType("DxLegacyBinaryTemplate");
            object legacy = Activator.CreateInstance(legacyType, true);
            ((ArrayList)legacyType.GetProperty("BlockList").GetValue(legacy)).AddRange(new[] { "DOOR", "WINDOW" });
            ((ArrayList)legacyType.GetProperty("AttributeList").GetValue(legacy)).AddRange(new[] { "X insertion point", "Layer", "WIDTH" });
            string blk = Path.Combine(m_dir, "doors.blk");
            using (var stream = File.Create(blk))
                new BinaryFormatter().Serialize(stream, legacy);

            var settings = (DxExtractionSettings)DxExtractionSettings.FromFile(blk);

            Assert.Equal(blk, settings.Filename);
            Assert.Equal(new[] { "BlockReferenceTypeDescriptor.DOOR", "BlockReferenceTypeDescriptor.WINDOW" }, settings.WizardSettings.SelectedTypeNames);
            // The two object-type properties are added after the template's own names.
            Assert.Equal(new[] { "Position.X", "Layer", "BlockReferenceAttribute.WIDTH", "AcDxObjectTypeGlobalName", "AcDxObjectTypeName" },
                         settings.WizardSettings.SelectedPropertyNames);

            // A template names no drawings: the wizard adds them, discovers, and selects the template's names.
            Assert.Empty(settings.DrawingDataExtractor.Settings.DrawingList.Files);
            // Drawings also writes dwg/b.dwg, but no folder is added here, so only plan.dwg's two
            // references are extracted.
            settings.DrawingDataExtractor.Settings.DrawingList.AddFile(new DxFileReference(m_dir, Drawings()));
            Select(settings);
            // Positions 10 and 30 come out as 254 and 762, the same 25.4 factor as the line
            // lengths. Lines don't appear because only block types are selected.
            Assert.Equal(new[] { "AcDxHandleData|Position X|Layer|WIDTH|Name|Name", "B|254|OPEN|900|BlockReferenceTypeDescriptor.DOOR|DOOR",
                                 "D|762|OPEN|1200|BlockReferenceTypeDescriptor.WINDOW|WINDOW" }, Extract(settings));
            // The report has the template's count column and alias, and hides the object type.
            Assert.Equal(new[] { "Count|X insertion point|Layer|WIDTH", "1|254.0000|OPEN|900", "1|762.0000|OPEN|1200" }, Report(settings));
        }

        /// <summary>Save As into another folder keeps every drawing reference on the same drawing, also after the tree moves.</summary>
        [Fact]
        public void SaveAsAndMovedTreeKeepDrawingReferences()
        {
            string plans = Path.Combine(m_dir, "plans"), drawing = Path.Combine(m_dir, "dwg", "a.dwg");
            Directory.CreateDirectory(plans);
            m_host.Drawing("dwg/a.dwg", "{}");
            var settings = new DxExtractionSettings();
            var drawings = (DxFileList)settings.DrawingDataExtractor.Settings.DrawingList;
            // Both the file reference and the folder reference start out made against m_dir.
            drawings.AddFile(new DxFileReference(m_dir, drawing));
            drawings.AddFolder(new DxFolder(new DxFileReference(m_dir, Path.Combine(m_dir, "dwg")), "*.dwg", false, true, false));
            settings.Save(Path.Combine(m_dir, "setup.dxex"));

            string savedAs = Path.Combine(plans, "setup.dxex");
            // References are re-based onto the new file's folder before saving, so they are stored
            // relative to plans/.
            settings.AdjustFileReferencesPerNewDxeFileName(savedAs);
            settings.Save(savedAs);

            // The whole tree moves; only the relative forms can still find the drawing.
            string moved = m_dir + "-moved";
            // The finally block moves the tree back even when an assert fails, so Dispose still
            // deletes the right folder.
            Directory.Move(m_dir, moved);
            try
            {
                var loaded = (DxExtractionSettings)DxExtractionSettings.FromFile(Path.Combine(moved, "plans", "setup.dxex"));
                var list = loaded.DrawingDataExtractor.Settings.DrawingList;
                // Resolving against the moved plans folder gives paths under the moved tree, which
                // only works if relative forms were stored.
                Assert.Equal(Path.Combine(moved, "dwg", "a.dwg"), list.Files.Single().Resolve(Path.Combine(moved, "plans")));
                Assert.Equal(Path.Combine(moved, "dwg"), list.Folders.Single().Folder.Resolve(Path.Combine(moved, "plans")));
            }
            finally { Directory.Move(moved, m_dir); }

            // A transmittal copies the files into a new tree: DxUtil.AdjustDxFileReference re-bases the .dxex.
            string dest = Path.Combine(m_dir, "sent");
            Directory.CreateDirectory(Path.Combine(dest, "p"));
            Directory.CreateDirectory(Path.Combine(dest, "d"));
            File.Copy(savedAs, Path.Combine(dest, "p", "setup.dxex"));
            File.Copy(drawing, Path.Combine(dest, "d", "a.dwg"));
            // The dictionary maps each source path to its destination subfolder under dest, and
            // the copied setup.dxex is rewritten in place.
            DxUtil.AdjustDxFileReference(dest, new Dictionary<string, string> { [savedAs] = "p", [drawing] = "d" });
            var sent = (DxExtractionSettings)DxExtractionSettings.FromFile(Path.Combine(dest, "p", "setup.dxex"));
            // The source drawings are deleted after the sent copy is loaded, and the checks expect
            // paths under dest only.
            Directory.Delete(Path.Combine(m_dir, "dwg"), true);
            Assert.Equal(Path.Combine(dest, "d", "a.dwg"), sent.DrawingDataExtractor.Settings.DrawingList.Files.Single().Resolve(Path.Combine(dest, "p")));
            Assert.Equal(Path.Combine(dest, "d"), sent.DrawingDataExtractor.Settings.DrawingList.Folders.Single().Folder.Resolve(Path.Combine(dest, "p")));
        }
    }
}
