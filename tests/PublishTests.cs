using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Xunit;

namespace DataExtraction.Tests
{
    /// <summary>J12: the block data of one object, as the host's publisher asks for it on an open sheet.</summary>
    public class PublishTests : IDisposable
    {
        readonly TestHost m_host = new TestHost();
        readonly Document m_sheet;
        readonly Database m_db;
        readonly DxExtractionSettings m_settings;

        const string Door = @"{ 'type': 'BlockReference', 'block': 'DOOR', 'layer': 'A-DOOR', ";

        /// <summary>The sheet is opened as a document, then the publisher's calls run in its order.</summary>
        public PublishTests()
        {
            string sheet = m_host.Drawing("sheet.dwg", @"{ 'summary': { 'title': 'Sheet' },
 'blocks': [
  { 'name': 'DOOR', 'entities': [ { 'type': 'AttributeDefinition', 'tag': 'TAG' }, { 'type': 'AttributeDefinition', 'tag': 'WIDTH' },
     { 'type': 'AttributeDefinition', 'tag': 'LINE-NO' } ] },
  { 'name': 'ROOM', 'entities': [ " + Door + @"'handle': '60', 'position': [1, 0, 0],
     'attributes': [ { 'tag': 'TAG', 'text': 'R1' }, { 'tag': 'WIDTH', 'text': '800' } ] } ] },
  { 'name': 'FLOOR', 'entities': [ { 'type': 'BlockReference', 'handle': '62', 'block': 'ROOM', 'position': [0, 10, 0] } ] },
  { 'name': 'WINDOW', 'dynamic': true, 'entities': [ { 'type': 'Line', 'end': [1, 0, 0] } ] },
  { 'name': '*U1', 'dynamicBlock': 'WINDOW', 'entities': [ { 'type': 'Line', 'end': [2, 0, 0] } ] } ],
 'modelSpace': [
  " + Door + @"'handle': '30', 'position': [1234.5, 2, 0], 'attributes': [ { 'tag': 'TAG', 'text': 'D1' }, { 'tag': 'WIDTH', 'text': '900' }, { 'tag': 'LINE-NO', 'text': 'L1' } ] },
  " + Door + @"'handle': '31', 'position': [20, 0, 0], 'rotation': 1.5707963267948966,
    'attributes': [ { 'tag': 'TAG', 'text': 'D2' }, { 'tag': 'WIDTH', 'text': '1000' } ] },
  { 'type': 'BlockReference', 'handle': '32', 'block': 'ROOM', 'position': [100, 50, 0] },
  { 'type': 'BlockReference', 'handle': '33', 'block': '*U1', 'layer': 'A-GLAZ', 'dynamic': [ { 'name': 'Width', 'value': 1200, 'units': 'Distance' } ] },
  { 'type': 'Line', 'handle': '34', 'end': [1, 0, 0] },
  { 'type': 'BlockReference', 'handle': '35', 'block': 'FLOOR', 'position': [1000, 0, 0] } ] }");
            m_sheet = Application.DocumentManager.Open(sheet);
            m_db = m_sheet.Database;

            // A pre-JSON block template, written as the settings tests write one.
            Type legacyType = typeof(DxReport).Assembly.GetType("Autodesk.AutoCAD.DataExtraction.DxLegacyBinaryTemplate");
            object legacy = Activator.CreateInstance(legacyType, true);
            ((ArrayList)legacyType.GetProperty("BlockList").GetValue(legacy)).AddRange(new[] { "DOOR", "WINDOW" });
            ((ArrayList)legacyType.GetProperty("AttributeList").GetValue(legacy)).AddRange(new[] { "TAG", "Layer", "X insertion point" });
            string blk = Path.Combine(m_host.Folder, "doors.blk");
            using (var stream = File.Create(blk))
                new BinaryFormatter().Serialize(stream, legacy);

            // The publisher discovers types on the sheet itself, so the template's settings come without discovery.
            m_settings = (DxExtractionSettings)DxExtractionSettings.FromFile(blk, true);
            var extractor = Extractor;
            Assert.True(extractor.DiscoverTypesAndProperties(m_db));
            // The template's blocks are selected with every property found for them.
            extractor.Settings.SetSelectedTypesAndProperties(extractor.DiscoveredTypesAndProperties, m_settings.WizardSettings.SelectedTypeNames,
                extractor.DiscoveredTypesAndProperties.SelectMany(t => t.PropertyMap.Keys).Distinct().ToList());
            extractor.PurifyPublishProperties();
            Assert.True(extractor.ExtractData(m_db));
            m_settings.Report.CreateReport(extractor.ExtractedData, extractor.Settings.SelectedTypesAndProperties);
        }

        public void Dispose()
        {
            Application.DocumentManager.Close(m_sheet);
            m_host.Dispose();
        }

        DxDrawingDataExtractor Extractor => (DxDrawingDataExtractor)m_settings.DrawingDataExtractor;

        ObjectId Id(long handle) => m_db.GetObjectId(false, new Handle(handle), 0);

        /// <summary>The publisher's call for one object, with the chain of references leading to it.</summary>
        Dictionary<string, string> Data(long handle, params long[] nesting)
            => Extractor.ExtractPublishDataForOneObject(Id(handle), new ObjectIdCollection(nesting.Select(Id)), m_settings.WizardSettings);

        /// <summary>J12: each reference's map, keyed by the template's aliases or else the column captions.</summary>
        [Fact]
        public void PublishesTheBlockDataOfEachReference()
        {
            var door = Data(0x30);
            // Distances and angles are formatted as the report formats them (LUPREC 4, degrees).
            Assert.Equal(("D1", "900", "A-DOOR", "1234.5000", "2.0000", "0", "DOOR"),
                (door["TAG"], door["WIDTH"], door["Layer"], door["X insertion point"], door["Position Y"], door["Rotation"], door["Name"]));
            Assert.Equal(("D2", "90"), (Data(0x31)["TAG"], Data(0x31)["Rotation"]));

            var nested = Data(0x60, 0x32);
            Assert.Equal(("R1", "800", "101.0000", "50.0000"), (nested["TAG"], nested["WIDTH"], nested["X insertion point"], nested["Position Y"]));

            var window = Data(0x33);
            Assert.Equal(("WINDOW", "A-GLAZ", "1200.0000"), (window["Name"], window["Layer"], window["Width"]));
            Assert.DoesNotContain("TAG", window.Keys);

            // A line is not among the template's types: no row, an empty map.
            Assert.Empty(Data(0x34));

            // A drawing whose file is gone when its data is read fails; it gives no empty table.
            string gone = Path.Combine(m_host.Folder, "gone.dwg");
            File.Copy(m_db.Filename, gone);
            var db = new Database(false, true);
            db.ReadDwgFile(gone, FileShare.Read, true, null);
            File.Delete(gone);
            Assert.False(Extractor.ExtractData(db));
            Assert.Null(Extractor.ExtractedData);
        }

        /// <summary>
        /// Purification leaves the selected types only their attributes, dynamic properties and the
        /// basic properties; what discovery found stays as it was.
        /// </summary>
        [Fact]
        public void PurificationKeepsBlockDataAndBasicProperties()
        {
            var selected = Extractor.Settings.SelectedTypesAndProperties;
            Assert.Equal(new[] { "BlockReferenceTypeDescriptor.DOOR", "BlockReferenceTypeDescriptor.WINDOW" }, selected.Select(t => t.GlobalName));
            Assert.Equal(new[] { "AcDxObjectTypeGlobalName", "AcDxObjectTypeName", "BlockReferenceAttribute.LINE-NO", "BlockReferenceAttribute.TAG", "BlockReferenceAttribute.WIDTH",
                    "Color", "Layer", "LineWeight", "Linetype", "PlotStyleName", "Position.X", "Position.Y", "Position.Z", "Rotation",
                    "ScaleFactors.X", "ScaleFactors.Y", "ScaleFactors.Z" },
                selected[0].PropertyMap.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Contains("BlockReferenceDynamicProperty.Width", selected[1].PropertyMap.Keys);

            var discovered = Extractor.DiscoveredTypesAndProperties.Single(t => t.GlobalName == selected[0].GlobalName).PropertyMap.Keys;
            Assert.Contains("AcDxEntityHyperlink", discovered);
            Assert.Contains("AcDxDwgSummaryDwgTitle", discovered);
        }

        /// <summary>
        /// A nested object is found only through the whole chain of references, outermost first; a
        /// chain through something that is no block reference matches no row; no object, no map.
        /// </summary>
        [Fact]
        public void NestedObjectIsFoundThroughItsWholeChain()
        {
            var nested = Data(0x60, 0x35, 0x62);
            Assert.Equal(("R1", "1001.0000", "10.0000"), (nested["TAG"], nested["X insertion point"], nested["Position Y"]));
            Assert.Empty(Data(0x60));
            Assert.Empty(Data(0x60, 0x62, 0x35));
            Assert.Empty(Data(0x60, 0x62));
            Assert.Empty(Data(0x60, 0x34));
            Assert.Null(Extractor.ExtractPublishDataForOneObject(ObjectId.Null, new ObjectIdCollection(), m_settings.WizardSettings));
        }

        /// <summary>
        /// The wizard settings passed in rename columns (also those the report renamed for a character
        /// such as '-') and types; a column without an alias keeps its caption.
        /// </summary>
        [Fact]
        public void AliasesOfTheWizardSettingsRenameColumnsAndTypes()
        {
            var ws = m_settings.WizardSettings;
            ws.PropertyNameAlias.Remove("Position.X");
            ws.PropertyNameAlias["BlockReferenceAttribute.WIDTH"] = "Door width";
            ws.PropertyNameAlias["BlockReferenceAttribute.LINE-NO"] = "Line number";
            ws.TypeNameAlias["BlockReferenceTypeDescriptor.DOOR"] = "Door";

            var door = Data(0x30);
            Assert.Equal(("1234.5000", "900", "Door", "L1"), (door["Position X"], door["Door width"], door["Name"], door["Line number"]));
            Assert.DoesNotContain("WIDTH", door.Keys);
            Assert.Equal("WINDOW", Data(0x33)["Name"]);
        }
    }
}
