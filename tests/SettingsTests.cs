using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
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
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "dxsettings-" + Guid.NewGuid().ToString("N"));

        public SettingsTests()
        {
            Directory.CreateDirectory(Path.Combine(m_dir, "dwg"));
            // The wizard runs inside the host, with a drawing open.
            HostApplicationServices.WorkingDatabase = new Database(true, true);
        }

        public void Dispose() => Directory.Delete(m_dir, true);

        static Type PluginType(string name) => typeof(DxReport).Assembly.GetType("Autodesk.AutoCAD.DataExtraction." + name);

        /// <summary>Settings as the wizard leaves them, as far as they can be made without drawing files.</summary>
        DxExtractionSettings WizardSettings()
        {
            var settings = new DxExtractionSettings();
            var drawings = (DxFileList)settings.DrawingDataExtractor.Settings.DrawingList;
            drawings.AddFile(new DxFileReference(m_dir, Path.Combine(m_dir, "plan.dwg")));
            drawings.AddFolder(new DxFolder(new DxFileReference(m_dir, m_dir), "*.dwg", true, true, true));

            var extractor = settings.DrawingDataExtractor;
            Assert.True(extractor.DiscoverTypesAndProperties(m_dir));
            // What discovery gives for a block DOOR found in a drawing.
            var door = (IDxTypeDescriptor)Activator.CreateInstance(PluginType("BlockReferenceTypeDescriptor"), "DOOR");
            var discovered = extractor.DiscoveredTypesAndProperties.Append(door).ToList();
            string line = typeof(Line).FullName;
            extractor.Settings.SetSelectedTypesAndProperties(discovered, new List<string> { line, door.GlobalName }, new List<string> { "Layer", "Length" });
            extractor.Settings.BlockToImageMap["DOOR"] = new Bitmap(3, 2);
            extractor.Settings.BlockToImageMap["DOOR"].SetPixel(1, 1, Color.Red);

            var raw = new DataTable();
            foreach (string name in new[] { "AcDxHandleData", "AcDxObjectTypeGlobalName", "AcDxObjectTypeName", "Layer" })
                raw.Columns.Add(name, typeof(string));
            raw.Columns.Add("Length", typeof(double));
            raw.Rows.Add("1A", line, "Line", "Pipes", 2.0);
            raw.Rows.Add("1B", line, "Line", "Walls", 3.0);
            raw.Rows.Add("1C", line, "Line", "Walls", 3.0);
            var report = (DxReport)settings.Report;
            report.CreateReport(raw, extractor.Settings.SelectedTypesAndProperties);
            report.HideColumn(report.IndexOf("AcDxObjectTypeName"));
            Assert.True(report.AddFilter(report.IndexOf("Layer"), "[Layer] = 'Walls'"));
            report.UpdateSortString("Length", false);
            report.AddFooter(report.IndexOf("Length"), DxSubTotalMode.Sum);
            report.CreateTable();

            var output = settings.OutputSettings;
            output.OuputFlags = DxOuputFlags.File | DxOuputFlags.Table;
            output.FileName = Path.Combine(m_dir, "out.csv");
            output.FileOutputType = AdoOutput.OutputType.csvUnicode;
            output.TableStyleName = "Standard";
            settings.WizardSettings.TypeNameAlias[line] = "Pipe";
            settings.WizardSettings.PropertyNameAlias["Length"] = "Run";
            return settings;
        }

        /// <summary>J7: the wizard saves settings, opens them again and saves them once more.</summary>
        [Fact]
        public void SavedSettingsLoadBackAndSaveAgainUnchanged()
        {
            string file = Path.Combine(m_dir, "setup.dxex"), again = Path.Combine(m_dir, "again.dxex");
            WizardSettings().Save(file);

            var loaded = (DxExtractionSettings)DxExtractionSettings.FromFile(file);
            using (var stream = File.Open(again, FileMode.Create))
                loaded.Save(stream);

            Assert.Equal(File.ReadAllText(file), File.ReadAllText(again));
            Assert.Equal(again, loaded.Filename);
            Assert.Equal(new FileInfo(again).Length, loaded.Filesize);
            var drawings = (DxFileList)loaded.DrawingDataExtractor.Settings.DrawingList;
            Assert.Equal(Path.Combine(m_dir, "plan.dwg"), drawings.Files.Single().ToString());
            Assert.Equal(m_dir, drawings.Folders.Single().Folder.Resolve(m_dir));
            var types = loaded.DrawingDataExtractor.Settings.SelectedTypesAndProperties;
            Assert.IsType<DxTypeDescriptor>(types[0]);
            Assert.Equal(new[] { "Layer", "Length" }, types[0].PropertyMap.Keys.OrderBy(k => k));
            Assert.Equal(PluginType("BlockReferenceTypeDescriptor"), types[1].GetType());
            Assert.Equal("BlockReferenceTypeDescriptor.DOOR", types[1].GlobalName);
            Assert.Equal(Color.Red.ToArgb(), loaded.DrawingDataExtractor.Settings.BlockToImageMap["DOOR"].GetPixel(1, 1).ToArgb());
            var report = (DxReport)loaded.Report;
            Assert.True(report.IsColumnVisible("Layer"));
            Assert.False(report.IsColumnVisible("AcDxObjectTypeName"));
            Assert.Equal("Length DESC", report.SortSpecification);
            Assert.Equal("[Layer] = 'Walls'", report.FilterExpression);
            Assert.Equal(DxSubTotalMode.Sum, report[report.IndexOf("Length")].SubTotalMode);
            Assert.Equal("Walls", report.ReportTable.Rows[0]["Layer"]);
            Assert.Equal("Standard", loaded.OutputSettings.TableStyleName);
            Assert.Equal(AdoOutput.OutputType.csvUnicode, loaded.OutputSettings.FileOutputType);
            Assert.Equal("Run", loaded.WizardSettings.PropertyNameAlias["Length"]);
            Assert.Equal("Pipe", report.ObjectDisplayPair[typeof(Line).FullName]);

            var copy = new DxExtractionSettings();
            copy.CopyFrom(loaded);
            Assert.Equal((loaded.Filename, loaded.Filesize, loaded.Timestamp), (copy.Filename, copy.Filesize, copy.Timestamp));
        }

        /// <summary>Keys a reader tests for null may be missing or null; a "$type" must fit the declared type.</summary>
        [Fact]
        public void MissingAndNullKeysReadAsDefaultsAndForeignTypesAreRefused()
        {
            string file = Path.Combine(m_dir, "setup.dxex");
            WizardSettings().Save(file);
            JsonNode json = JsonNode.Parse(File.ReadAllText(file));
            JsonObject fileList = json["drawingDataExtractor"]["settings"]["fileList"].AsObject();
            fileList.Remove("xRefFiles");
            fileList["currentFile"] = null;
            fileList["folders"].AsObject().Single().Value.AsObject().Remove("liveFolder");
            json["wizardSettings"].AsObject().Remove("typeNameAlias");
            File.WriteAllText(file, json.ToJsonString());

            var loaded = (DxExtractionSettings)DxExtractionSettings.FromFile(file);
            var drawings = (DxFileList)loaded.DrawingDataExtractor.Settings.DrawingList;
            Assert.Empty(drawings.XrefFiles);
            Assert.Equal("", drawings.CurrentFile.ToString());
            Assert.False(drawings.Folders.Single().LiveFolder);
            Assert.Empty(loaded.WizardSettings.TypeNameAlias);

            json["outputSettings"]["$type"] = typeof(WizardSettings).FullName;
            File.WriteAllText(file, json.ToJsonString());
            Assert.Throws<System.Text.Json.JsonException>(() => DxExtractionSettings.FromFile(file));
        }

        /// <summary>Files of version 2.0.0.0 and later are refused; a missing file is named in the error.</summary>
        [Fact]
        public void NewerVersionIsRefusedAndMissingFileIsNamed()
        {
            string file = Path.Combine(m_dir, "setup.dxex");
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

            var loaded = (DxExtractionSettings)DxExtractionSettings.FromFile(dxe);

            Assert.Equal(dxe, loaded.Filename);
            Assert.Equal(new FileInfo(dxe).Length, loaded.Filesize);
            Assert.Equal(original.DrawingDataExtractor.Settings.SelectedTypesAndProperties.Select(t => t.GlobalName),
                         loaded.DrawingDataExtractor.Settings.SelectedTypesAndProperties.Select(t => t.GlobalName));
            Assert.Equal(original.Report.Select(c => c.GlobalName), loaded.Report.Select(c => c.GlobalName));
            Assert.Equal("Pipe", loaded.WizardSettings.TypeNameAlias[typeof(Line).FullName]);
        }

        /// <summary>BFMigrator exits 0 only when it wrote the JSON; a .dxe it can't convert loads as null.</summary>
        [Fact]
        public void MigratorDeclinesWhatItCannotConvert()
        {
            string good = Path.Combine(m_dir, "good.dxe"), damaged = Path.Combine(m_dir, "damaged.dxe");
            string template = Path.Combine(m_dir, "template.blk"), json = Path.Combine(m_dir, "out.json");
            using (var stream = File.Create(good))
                new BinaryFormatter().Serialize(stream, new DxExtractionSettings());
            File.WriteAllBytes(damaged, File.ReadAllBytes(good).Take(200).ToArray());
            using (var stream = File.Create(template))
                new BinaryFormatter().Serialize(stream, new Template { ExtractSettings = null });

            Assert.True(DxUtil.RunBFMigrator(good, json));
            Assert.Equal("0.4.0.0", (string)JsonNode.Parse(File.ReadAllText(json))["verFile"]);
            Assert.False(DxUtil.RunBFMigrator(damaged, json));
            Assert.False(DxUtil.RunBFMigrator(template, json));
            Assert.Null(DxExtractionSettings.FromFile(damaged));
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
            Assert.Equal(new[] { "Position.X", "Layer", "BlockReferenceAttribute.WIDTH", "AcDxObjectTypeGlobalName", "AcDxObjectTypeName" },
                         settings.WizardSettings.SelectedPropertyNames);
            Assert.Equal("X insertion point", settings.WizardSettings.PropertyNameAlias["Position.X"]);
            Assert.Equal(new[] { "AcDxCount", "AcDxHandleData", "Position.X", "Layer", "BlockReferenceAttribute.WIDTH", "AcDxObjectTypeName" },
                         settings.Report.Select(c => c.GlobalName));
            Assert.False(((DxReport)settings.Report).IsColumnVisible("AcDxObjectTypeName"));
        }

        /// <summary>Save As into another folder keeps every drawing reference on the same drawing, also after the tree moves.</summary>
        [Fact]
        public void SaveAsAndMovedTreeKeepDrawingReferences()
        {
            string plans = Path.Combine(m_dir, "plans"), drawing = Path.Combine(m_dir, "dwg", "a.dwg");
            Directory.CreateDirectory(plans);
            File.WriteAllText(drawing, "");
            var settings = new DxExtractionSettings();
            var drawings = (DxFileList)settings.DrawingDataExtractor.Settings.DrawingList;
            drawings.AddFile(new DxFileReference(m_dir, drawing));
            drawings.AddFolder(new DxFolder(new DxFileReference(m_dir, Path.Combine(m_dir, "dwg")), "*.dwg", false, true, false));
            settings.Save(Path.Combine(m_dir, "setup.dxex"));

            string savedAs = Path.Combine(plans, "setup.dxex");
            settings.AdjustFileReferencesPerNewDxeFileName(savedAs);
            settings.Save(savedAs);

            // The whole tree moves; only the relative forms can still find the drawing.
            string moved = m_dir + "-moved";
            Directory.Move(m_dir, moved);
            try
            {
                var loaded = (DxExtractionSettings)DxExtractionSettings.FromFile(Path.Combine(moved, "plans", "setup.dxex"));
                var list = loaded.DrawingDataExtractor.Settings.DrawingList;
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
            DxUtil.AdjustDxFileReference(dest, new Dictionary<string, string> { [savedAs] = "p", [drawing] = "d" });
            var sent = (DxExtractionSettings)DxExtractionSettings.FromFile(Path.Combine(dest, "p", "setup.dxex"));
            Directory.Delete(Path.Combine(m_dir, "dwg"), true);
            Assert.Equal(Path.Combine(dest, "d", "a.dwg"), sent.DrawingDataExtractor.Settings.DrawingList.Files.Single().Resolve(Path.Combine(dest, "p")));
            Assert.Equal(Path.Combine(dest, "d"), sent.DrawingDataExtractor.Settings.DrawingList.Folders.Single().Folder.Resolve(Path.Combine(dest, "p")));
        }
    }
}
