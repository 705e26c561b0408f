/*
 * Tests for the discovery step of drawing data extraction. Each test writes drawings described as
 * JSON into the TestHost's folder and adds them to a fresh extractor's drawing list, one by one or
 * through a folder. It then checks the types and properties that DiscoverTypesAndProperties finds.
 * The first test also covers the previews kept per block, the units check across drawings and the
 * choice of types and properties. The second covers how definitions and references shape property
 * names, the Nested flag, and resolving a handle path through nested xrefs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Xunit;

namespace DataExtraction.Tests
{
    public class DiscoveryTests : IDisposable
    {
        readonly TestHost m_host = new TestHost();
        public void Dispose() => m_host.Dispose();

        /// <summary>
        /// A 2×2 bitmap saved as PNG and returned as Base64 text, so that a block in the drawing's
        /// JSON carries preview data.
        /// </summary>
        static string Preview()
        {
            using (var bmp = new Bitmap(2, 2))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// DOOR is inserted and has a constant MAKER tag, PANEL repeats the tag ID, and WINDOW is
        /// dynamic with a hidden Flip parameter. SPARE has a preview but no reference, and BUBBLE
        /// is reached only through the MLeader.
        /// </summary>
        string FirstDrawing() => m_host.Drawing("a.dwg", @"{
 'header': { 'INSUNITS': 4 },
 'summary': { 'title': 'Ground floor', 'author': 'Ann', 'custom': { 'Client': 'ACME' } },
 'blocks': [
  { 'name': 'DOOR', 'preview': '" + Preview() + @"', 'entities': [
     { 'type': 'AttributeDefinition', 'tag': 'TAG' }, { 'type': 'AttributeDefinition', 'tag': 'WIDTH' },
     { 'type': 'AttributeDefinition', 'tag': 'MAKER', 'text': 'Acme', 'constant': true } ] },
  { 'name': 'PANEL', 'entities': [ { 'type': 'AttributeDefinition', 'tag': 'ID' }, { 'type': 'AttributeDefinition', 'tag': 'ID' } ] },
  { 'name': 'WINDOW', 'dynamic': true, 'entities': [ { 'type': 'Line', 'end': [1, 0, 0] } ] },
  { 'name': 'SPARE', 'preview': '" + Preview() + @"', 'entities': [ { 'type': 'AttributeDefinition', 'tag': 'NOTE' } ] },
  { 'name': 'BUBBLE', 'entities': [ { 'type': 'AttributeDefinition', 'tag': 'NUM' } ] } ],
 'modelSpace': [
  { 'type': 'BlockReference', 'block': 'DOOR', 'handle': '30', 'position': [1, 2, 0],
    'attributes': [ { 'tag': 'TAG', 'text': 'D1' }, { 'tag': 'WIDTH', 'text': '900' } ] },
  { 'type': 'BlockReference', 'block': 'PANEL', 'attributes': [ { 'tag': 'ID', 'text': 'P1' }, { 'tag': 'ID', 'text': 'P2' } ] },
  { 'type': 'BlockReference', 'block': 'WINDOW', 'dynamic': [
     { 'name': 'Width', 'value': 1200, 'units': 'Distance' }, { 'name': 'Flip', 'value': 0, 'show': false } ] },
  { 'type': 'Line', 'layer': 'WALL', 'end': [10, 0, 0] },
  { 'type': 'Line', 'layer': 'A-DOOR', 'end': [0, 5, 0], 'hyperlinks': [ { 'name': 'http://example.com/door' } ] },
  { 'type': 'MLeader', 'block': 'BUBBLE', 'attributes': { 'NUM': '7' } } ] }");

        string SecondDrawing() => m_host.Drawing("sub/b.dwg", @"{
 'header': { 'INSUNITS': 1 },
 'modelSpace': [ { 'type': 'Circle', 'radius': 2 } ] }");

        /// <summary>
        /// The folder, when given, is added before the single files. Discovery must succeed before
        /// the test reads DiscoveredTypesAndProperties.
        /// </summary>
        IDxDrawingDataExtractor Discover(ExtractFlags flags, IDxFolder folder, params string[] drawings)
        {
            var extractor = new DxExtractionSettings().DrawingDataExtractor;
            extractor.Settings.ExtractFlags = flags;
            if (folder != null)
                extractor.Settings.DrawingList.AddFolder(folder);
            foreach (string drawing in drawings)
                extractor.Settings.DrawingList.AddFile(new DxFileReference(m_host.Folder, drawing));
            Assert.True(extractor.DiscoverTypesAndProperties(m_host.Folder));
            return extractor;
        }

        /// <summary>
        /// Single fails the test when the global name is missing or discovered twice.
        /// </summary>
        static IDxTypeDescriptor Type(IDxDrawingDataExtractor extractor, string globalName)
            => extractor.DiscoveredTypesAndProperties.Single(t => t.GlobalName == globalName);

        /// <summary>J2: the wizard discovers types and properties, then selects some.</summary>
        [Fact]
        public void DiscoversTypesAndPropertiesOfTheDrawings()
        {
            SecondDrawing();
            var drawings = new DxFolder(new DxFileReference(m_host.Folder, m_host.Folder), "*.dwg", true, true, false);
            // The wizard lists the folder's drawings as its selected files.
            for (var found = drawings.GetEnumerator(m_host.Folder); found.MoveNext();)
                drawings.SelectedFiles.Add(new DxFileReference(m_host.Folder, found.Current.FullName));
            var extractor = (DxDrawingDataExtractor)Discover(ExtractFlags.Nested | ExtractFlags.XrefDependent, drawings, FirstDrawing());

            IDxTypeDescriptor door = Type(extractor, "BlockReferenceTypeDescriptor.DOOR");
            Assert.True(door.IsInUse);
            string[] expected = { "Layer", "Color", "Linetype", "LineWeight", "Position.X", "Position.Y", "Position.Z",
                "ScaleFactors.X", "BlockReferenceAttribute.TAG", "BlockReferenceAttribute.WIDTH",
                "AcDxObjectTypeName", "AcDxEntityHyperlink", "AcDxDwgSummaryDwgTitle", "AcDxDwgSummaryDwgAuthor", "CustomProperty.Client" };
            // Except leaves the expected keys that discovery did not produce, so an empty result
            // means all are present; extra keys are allowed.
            Assert.Empty(expected.Except(door.PropertyMap.Keys));
            Assert.Contains("BlockReferenceDynamicProperty.Width", Type(extractor, "BlockReferenceTypeDescriptor.WINDOW").PropertyMap.Keys);
            Assert.True(Type(extractor, "Autodesk.AutoCAD.DatabaseServices.Line").IsInUse);
            // The Circle exists only in sub/b.dwg, so it being in use shows that the folder's
            // drawings were read.
            Assert.True(Type(extractor, "Autodesk.AutoCAD.DatabaseServices.Circle").IsInUse);
            Assert.Contains(Type(extractor, "Autodesk.AutoCAD.DatabaseServices.MLeader").PropertyMap.Keys, k => k.Contains("NUM"));
            // Table is still discovered, since Single would fail otherwise, but no drawing holds
            // one.
            Assert.False(Type(extractor, "Autodesk.AutoCAD.DatabaseServices.Table").IsInUse);
            // Previews of blocks in use and not in use alike are keyed by the type's name.
            Assert.Equal(new[] { "BlockReferenceTypeDescriptor.DOOR", "BlockReferenceTypeDescriptor.SPARE" }, extractor.Settings.BlockToImageMap.Keys.OrderBy(k => k));
            // a.dwg is in millimetres (INSUNITS 4) and sub/b.dwg in inches (INSUNITS 1).
            Assert.False(extractor.IsDrawingHaveSameUnits());

            // Types are selected in the order of this list, and the DOOR entry is expected to
            // carry exactly Layer and BlockReferenceAttribute.TAG.
            extractor.Settings.SetSelectedTypesAndProperties(extractor.DiscoveredTypesAndProperties,
                new List<string> { "BlockReferenceTypeDescriptor.DOOR", "Autodesk.AutoCAD.DatabaseServices.Line" },
                new List<string> { "Layer", "BlockReferenceAttribute.TAG" });
            Assert.Equal(new[] { "BlockReferenceTypeDescriptor.DOOR", "Autodesk.AutoCAD.DatabaseServices.Line" },
                extractor.Settings.SelectedTypesAndProperties.Select(t => t.GlobalName));
            // Ordinal sorting puts 'B' before 'L', so the TAG key comes first.
            Assert.Equal(new[] { "BlockReferenceAttribute.TAG", "Layer" }, extractor.Settings.SelectedTypesAndProperties[0].PropertyMap.Keys.OrderBy(k => k, StringComparer.Ordinal));
        }

        /// <summary>
        /// Repeated and constant attribute tags, hidden dynamic parameters, blocks never inserted
        /// (offered only when nested blocks are extracted), and drawings whose units agree.
        /// </summary>
        [Fact]
        public void BlockPropertiesFollowTheDefinitionsAndReferences()
        {
            var extractor = Discover(ExtractFlags.Nested, null, FirstDrawing());
            var panel = Type(extractor, "BlockReferenceTypeDescriptor.PANEL").PropertyMap.Keys;
            Assert.Contains("BlockReferenceAttribute.ID", panel);
            // PANEL's second ID tag gets the suffix (1), so both repeated attributes keep their
            // own column.
            Assert.Contains("BlockReferenceAttribute.ID(1)", panel);
            Assert.Contains("BlockReferenceAttribute.MAKER", Type(extractor, "BlockReferenceTypeDescriptor.DOOR").PropertyMap.Keys);
            // Flip is marked show false in WINDOW's reference, so it is not offered as a property.
            Assert.DoesNotContain("BlockReferenceDynamicProperty.Flip", Type(extractor, "BlockReferenceTypeDescriptor.WINDOW").PropertyMap.Keys);
            Assert.False(Type(extractor, "BlockReferenceTypeDescriptor.SPARE").IsInUse);

            // Only a.dwg is read now, so the units cannot disagree.
            Assert.True(((DxDrawingDataExtractor)extractor).IsDrawingHaveSameUnits());

            extractor = Discover(ExtractFlags.None, null, FirstDrawing());
            // Without Nested, SPARE, which no reference inserts, is not offered at all.
            Assert.DoesNotContain(extractor.DiscoveredTypesAndProperties, t => t.GlobalName == "BlockReferenceTypeDescriptor.SPARE");

            // A path into nested xrefs is resolved from the outermost xref inwards.
            m_host.Drawing("in.dwg", "{ 'modelSpace': [ { 'type': 'Line', 'handle': '30' } ] }");
            m_host.Drawing("mid.dwg", "{ 'blocks': [ { 'name': 'IN', 'xref': 'in.dwg' } ] }");
            using (var top = new DatabaseWrapper(m_host.Drawing("top.dwg", "{ 'blocks': [ { 'name': 'MID', 'xref': 'mid.dwg' } ] }")))
            {
                var blocks = (BlockTable)top.ReadOnlyTransaction.GetObject(top.db.BlockTableId);
                // The path lists the object's handle first, then the inner xref block MID|IN, then
                // the outer MID. The resolved id is expected to carry handle 30, the line in
                // in.dwg.
                ObjectId line = DxUtil.StringToObjectId(top.db, "30|" + blocks["MID|IN"].Handle + "|" + blocks["MID"].Handle);
                Assert.Equal(new Handle(0x30), line.Handle);
            }
        }
    }
}
