/*
 * Tests of ExtractData on drawings written as JSON by a TestHost. Extractor discovers the given
 * drawings and selects DOOR (also through the xref), Line and Circle with a fixed set of
 * properties. The tests then read rows of ExtractedData, found by their AcDxHandleData path. They
 * cover nested blocks, xrefs, arrays and paper space under the different ExtractFlags, and unit
 * conversion between drawings. They also cover a selection of objects, a drawing missing or
 * unreadable during extraction (answered through the stub task dialog), and cancelling from the
 * progress event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Autodesk.AutoCAD.Internal;
using Autodesk.Windows;
using Xunit;

namespace DataExtraction.Tests
{
    public class ExtractionTests : IDisposable
    {
        readonly TestHost m_host = new TestHost();
        public void Dispose() => m_host.Dispose();

        /// <summary>
        /// Both host.dwg and xr/x.dwg define this DOOR; the xref's copy is selected under the name
        /// XR|DOOR.
        /// </summary>
        const string Door = @"{ 'name': 'DOOR', 'entities': [ { 'type': 'AttributeDefinition', 'tag': 'TAG' } ] }";

        /// <summary>
        /// ROOM nests two DOORs and is inserted turned a quarter turn, XR attaches xr/x.dwg, the
        /// Array repeats one circle three times, and Layout1 holds a paper-space Line.
        /// </summary>
        string Host() => m_host.Drawing("host.dwg", @"{
 'header': { 'INSUNITS': 4 },
 'summary': { 'title': 'Host', 'custom': { 'Client': 'ACME' } },
 'blocks': [ " + Door + @",
  { 'name': 'ROOM', 'entities': [
     { 'type': 'BlockReference', 'handle': '60', 'block': 'DOOR', 'position': [1, 0, 0], 'attributes': [ { 'tag': 'TAG', 'text': 'R1' } ] },
     { 'type': 'BlockReference', 'handle': '61', 'block': 'DOOR', 'position': [3, 0, 0], 'attributes': [ { 'tag': 'TAG', 'text': 'R2' } ] } ] },
  { 'name': 'XR', 'xref': 'xr/x.dwg' } ],
 'modelSpace': [
  { 'type': 'BlockReference', 'handle': '50', 'block': 'DOOR', 'position': [10, 0, 0], 'attributes': [ { 'tag': 'TAG', 'text': 'D1' } ] },
  { 'type': 'BlockReference', 'handle': '51', 'block': 'DOOR', 'position': [20, 0, 0], 'attributes': [ { 'tag': 'TAG', 'text': 'D2' } ] },
  { 'type': 'BlockReference', 'handle': '52', 'block': 'ROOM', 'position': [100, 50, 0], 'rotation': 1.5707963267948966 },
  { 'type': 'BlockReference', 'handle': '53', 'block': 'XR' },
  { 'type': 'Array', 'handle': '54', 'position': [200, 0, 0], 'rotation': 1.5707963267948966, 'source': [ { 'type': 'Circle', 'center': [1, 1, 0], 'radius': 1 } ],
    'items': [ [0, 0, 0], [5, 0, 0], [10, 0, 0] ] } ],
 'layouts': [ { 'name': 'Layout1', 'entities': [ { 'type': 'Line', 'handle': '70', 'layer': 'SHEET', 'end': [1, 0, 0] } ] } ] }");

        string Xref() => m_host.Drawing("xr/x.dwg", @"{ 'blocks': [ " + Door + @" ],
 'modelSpace': [ { 'type': 'BlockReference', 'handle': '40', 'block': 'DOOR', 'position': [7, 7, 0], 'attributes': [ { 'tag': 'TAG', 'text': 'X1' } ] } ] }");

        string Inches() => m_host.Drawing("inch.dwg", @"{ 'header': { 'INSUNITS': 1 },
 'modelSpace': [ { 'type': 'Line', 'handle': '30', 'layer': 'WALL', 'end': [2, 0, 0] } ] }");

        /// <summary>
        /// Discovery has to run first, because the selection is made from
        /// DiscoveredTypesAndProperties.
        /// </summary>
        IDxDrawingDataExtractor Extractor(ExtractFlags flags, params string[] drawings)
        {
            var extractor = new DxExtractionSettings().DrawingDataExtractor;
            extractor.Settings.ExtractFlags = flags;
            foreach (string drawing in drawings)
                extractor.Settings.DrawingList.AddFile(new DxFileReference(m_host.Folder, drawing));
            Assert.True(extractor.DiscoverTypesAndProperties(m_host.Folder));
            extractor.Settings.SetSelectedTypesAndProperties(extractor.DiscoveredTypesAndProperties,
                new List<string> { "BlockReferenceTypeDescriptor.DOOR", "BlockReferenceTypeDescriptor.XR|DOOR",
                    "Autodesk.AutoCAD.DatabaseServices.Line", "Autodesk.AutoCAD.DatabaseServices.Circle" },
                new List<string> { "BlockReferenceAttribute.TAG", "Position.X", "Position.Y", "Center", "Length", "EndPoint", "Layer",
                    "AcDxDwgSummaryDwgTitle", "CustomProperty.Client", "BlockReferenceDynamicProperty.Width" });
            return extractor;
        }

        /// <summary>
        /// Single fails when no row or several rows share the handle path, so it suits paths that
        /// occur once.
        /// </summary>
        static DataRow Row(IDxDrawingDataExtractor extractor, string handles)
            => extractor.ExtractedData.Rows.Cast<DataRow>().Single(r => (string)r["AcDxHandleData"] == handles);

        /// <summary>
        /// Ordinal sorting puts "51" before "52 8 60" and that before "53 9 40".
        /// </summary>
        static string[] Handles(IDxDrawingDataExtractor extractor)
            => extractor.ExtractedData.Rows.Cast<DataRow>().Select(r => (string)r["AcDxHandleData"]).OrderBy(h => h, StringComparer.Ordinal).ToArray();

        /// <summary>J3: rows of the selected types from every drawing, nested, xref and array content included.</summary>
        [Fact]
        public void ExtractsOneRowPerObjectOfTheSelectedTypes()
        {
            Xref();
            var extractor = Extractor(ExtractFlags.Nested | ExtractFlags.XrefDependent, Host(), Inches());
            Assert.True(extractor.ExtractData(m_host.Folder));

            // The handle path runs from the outermost reference through each block to the object.
            Assert.Equal(new[] { "10", "10", "10", "30", "50", "51", "52 8 60", "52 8 61", "53 9 40", "70" }, Handles(extractor));
            DataRow door = Row(extractor, "50");
            Assert.Equal("D1", door["BlockReferenceAttribute.TAG"]);
            Assert.Equal(10.0, door["Position.X"]);
            Assert.Equal("Host", door["AcDxDwgSummaryDwgTitle"]);
            Assert.Equal("ACME", door["CustomProperty.Client"]);
            DataRow nested = Row(extractor, "52 8 60");
            Assert.Equal("R1", nested["BlockReferenceAttribute.TAG"]);
            // Door 60 sits at (1,0) inside ROOM. Turned a quarter turn, that offset becomes (0,1),
            // and added to ROOM's (100,50) it gives (100,51).
            Assert.Equal(100.0, (double)nested["Position.X"], 6);
            Assert.Equal(51.0, (double)nested["Position.Y"], 6);
            Assert.Equal("X1", Row(extractor, "53 9 40")["BlockReferenceAttribute.TAG"]);
            // The array's items repeat its circle along the array's own (rotated) direction.
            Assert.Equal(new[] { "(199,1,0)", "(199,11,0)", "(199,6,0)" },
                extractor.ExtractedData.Rows.Cast<DataRow>().Where(r => (string)r["AcDxHandleData"] == "10").Select(r => (string)r["Center"]).OrderBy(c => c));
            // inch.dwg is in inches and host.dwg in millimetres, so the line of length 2 is
            // expected as 2 × 25.4 = 50.8.
            Assert.Equal(50.8, (double)Row(extractor, "30")["Length"], 6);
            Assert.Equal("(50.8,0,0)", Row(extractor, "30")["EndPoint"]);
            Assert.Equal("SHEET", Row(extractor, "70")["Layer"]);
        }

        /// <summary>Nested blocks (also those an array repeats), xref content and paper space each follow their flag.</summary>
        [Fact]
        public void FlagsDecideWhichContentIsExtracted()
        {
            Xref();
            string host = Host();
            var extractor = Extractor(ExtractFlags.Nested | ExtractFlags.ModelSpaceOnly, host);
            Assert.True(extractor.ExtractData(m_host.Folder));
            Assert.Equal(new[] { "10", "10", "10", "50", "51", "52 8 60", "52 8 61" }, Handles(extractor));

            extractor.Settings.ExtractFlags = ExtractFlags.XrefDependent;
            Assert.True(extractor.ExtractData(m_host.Folder));
            // Without Nested the doors inside ROOM go, and the xref door "53 9 40" is absent too,
            // so here xref content also needs Nested.
            Assert.Equal(new[] { "10", "10", "10", "50", "51", "70" }, Handles(extractor));

            extractor = Extractor(ExtractFlags.None, m_host.Drawing("array.dwg", @"{ 'blocks': [ { 'name': 'DOOR', 'entities': [ { 'type': 'Circle', 'radius': 1 } ] } ],
 'modelSpace': [ { 'type': 'Array', 'source': [ { 'type': 'BlockReference', 'handle': '20', 'block': 'DOOR' } ], 'items': [ [0, 0, 0], [5, 0, 0] ] } ] }"));
            Assert.True(extractor.ExtractData(m_host.Folder));
            // The array repeats reference 20 twice, and with no flags only those two references
            // give rows.
            Assert.Equal(new[] { "20", "20" }, Handles(extractor));
            extractor.Settings.ExtractFlags = ExtractFlags.Nested;
            Assert.True(extractor.ExtractData(m_host.Folder));
            // With Nested each repeated DOOR adds its circle too: two references plus two circles.
            Assert.Equal(4, Handles(extractor).Length);
        }

        /// <summary>Only the selected objects are read when the wizard passes a selection.</summary>
        [Fact]
        public void SelectedObjectsOnly()
        {
            var extractor = Extractor(ExtractFlags.Nested, Host());
            extractor.Settings.SelectedObjects = new List<Handle> { new Handle(0x51), new Handle(0x52) };
            Assert.True(extractor.ExtractData(m_host.Folder));
            // Picking 51 and 52 keeps door 51 and the two doors nested in 52. ROOM 52 itself is
            // not a selected type, and the other objects are not picked.
            Assert.Equal(new[] { "51", "52 8 60", "52 8 61" }, Handles(extractor));
        }

        /// <summary>
        /// A drawing that is gone is reported once, through the host's dialog; the user's answer
        /// decides whether the rows of the other drawings are kept.
        /// </summary>
        [Fact]
        public void MissingDrawingIsReportedOnce()
        {
            string gone = Inches();
            var extractor = Extractor(ExtractFlags.None, Host(), gone);
            // The file is deleted after discovery, so the drawing turns out missing only during
            // extraction.
            System.IO.File.Delete(gone);
            extractor.OnError += DxUtil.DrawingDataExtractor_OnError;
            TaskDialog.ClearAnswers();

            // No answer is set, so the stub dialog returns 0; the run is still expected to succeed
            // with host.dwg's rows.
            Assert.True(extractor.ExtractData(m_host.Folder));
            Assert.Equal(new[] { "10", "10", "10", "50", "51", "70" }, Handles(extractor));
            var shown = Assert.Single(TaskDialog.Shown);
            Assert.Equal(AcadTaskDialogs.AcDxFilesNotFound, shown.Key);
            Assert.Contains("inch.dwg", shown.Value["ListOfDrawingFiles"]);

            // Answering with the do-not-update button makes ExtractData return false and leave
            // ExtractedData null.
            TaskDialog.SetAnswer(AcadTaskDialogs.AcDxFilesNotFound, AcadTaskDialogs.AcDxFilesNotFound_DoNotUpdateButon);
            Assert.False(extractor.ExtractData(m_host.Folder));
            Assert.Null(extractor.ExtractedData);

            // A drawing that cannot be read to the end is reported too: its DOOR holds text in the
            // parameter that the first drawing's DOOR gives as a distance.
            string Door(string name, string width) => m_host.Drawing(name, @"{ 'blocks': [ { 'name': 'DOOR', 'dynamic': true } ],
 'modelSpace': [ { 'type': 'BlockReference', 'block': 'DOOR', 'dynamic': [ { 'name': 'Width', " + width + " } ] } ] }");
            // a.dwg gives Width as a distance and b.dwg as text. Only a.dwg's row is expected,
            // with 900 scaled to 22860 (900 × 25.4), and b.dwg is named in the single dialog.
            extractor = Extractor(ExtractFlags.None, Door("a.dwg", "'value': 900, 'units': 'Distance'"), Door("b.dwg", "'value': 'Wide'"));
            extractor.OnError += DxUtil.DrawingDataExtractor_OnError;
            TaskDialog.ClearAnswers();
            Assert.True(extractor.ExtractData(m_host.Folder));
            Assert.Equal(900 * 25.4, Assert.Single(extractor.ExtractedData.Rows.Cast<DataRow>())["BlockReferenceDynamicProperty.Width"]);
            Assert.Contains("b.dwg", Assert.Single(TaskDialog.Shown).Value["ListOfDrawingFiles"]);
        }

        /// <summary>The wizard's progress handler can cancel the run, also inside a drawing (it is called every 50 objects).</summary>
        [Fact]
        public void ProgressCanCancel()
        {
            var extractor = Extractor(ExtractFlags.None, Host(), Inches());
            var files = new List<string>();
            // Cancelling in the first progress call stops the run there, so exactly one file name
            // is recorded.
            extractor.OnProgress += (sender, e) => { files.Add(e.FileName); e.CancelExport = true; };
            Assert.False(extractor.ExtractData(m_host.Folder));
            Assert.Single(files);

            extractor = Extractor(ExtractFlags.None, Host(), m_host.Drawing("lines.dwg",
                "{ 'modelSpace': [ " + string.Join(", ", Enumerable.Repeat("{ 'type': 'Line' }", 50)) + " ] }"));
            // files still holds the entry from the first run. Host.dwg's call adds the second,
            // lines.dwg's start the third, and the call after its 50th line the fourth, which
            // cancels inside lines.dwg.
            extractor.OnProgress += (sender, e) => { files.Add(e.FileName); e.CancelExport = files.Count == 4; };
            Assert.False(extractor.ExtractData(m_host.Folder));
            Assert.EndsWith("lines.dwg", files.Last());
        }
    }
}
