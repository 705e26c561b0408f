using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.Windows;
using Autodesk.AutoCAD.Runtime;
using Xunit;

namespace DataExtraction.Tests
{
    /// <summary>
    /// A host drawing whose table is linked (relative connection string) to a .dxex that extracts
    /// the doors of two source drawings, with the plug-in loaded as the host loads it.
    /// </summary>
    public class LinkedTableTests : IDisposable
    {
        readonly TestHost m_host = new TestHost();
        readonly IExtensionApplication m_app = new DxExtensionApplication();

        public LinkedTableTests() { m_app.Initialize(); }

        public void Dispose()
        {
            m_app.Terminate();
            m_host.Dispose();
        }

        string Source(string name, params string[] tags) => m_host.Drawing(name, @"{
 'blocks': [ { 'name': 'DOOR', 'entities': [ { 'type': 'AttributeDefinition', 'tag': 'TAG' } ] } ],
 'modelSpace': [ " + string.Join(", ", tags.Select(t => "{ 'type': 'BlockReference', 'block': 'DOOR', 'attributes': [ { 'tag': 'TAG', 'text': '" + t + "' } ] }")) + " ] }");

        /// <summary>
        /// Discovery, selection, extraction and report of the doors, saved as doors.dxex; with
        /// live, of the live folder src/ where b.dwg is unselected.
        /// </summary>
        string Settings(bool live = false)
        {
            var settings = new DxExtractionSettings();
            var extractor = settings.DrawingDataExtractor;
            var a = new DxFileReference(m_host.Folder, Source("src/a.dwg", "A1", "A2"));
            var b = new DxFileReference(m_host.Folder, Source("src/b.dwg", "B1"));
            if (live)
                extractor.Settings.DrawingList.AddFolder(new DxFolder(new DxFileReference(m_host.Folder, Path.Combine(m_host.Folder, "src")), "*", false, true, true)
                    { SelectedFiles = { a }, UnSelectedFiles = { b } });
            else
            {
                extractor.Settings.DrawingList.AddFile(a);
                extractor.Settings.DrawingList.AddFile(b);
            }
            Assert.True(extractor.DiscoverTypesAndProperties(m_host.Folder));
            extractor.Settings.SetSelectedTypesAndProperties(extractor.DiscoveredTypesAndProperties,
                new List<string> { "BlockReferenceTypeDescriptor.DOOR" }, new List<string> { "BlockReferenceAttribute.TAG" });
            Assert.True(extractor.ExtractData(m_host.Folder));
            settings.Report.CreateReport(extractor.ExtractedData, extractor.Settings.SelectedTypesAndProperties);
            settings.OutputSettings.UsePropertyNameAsColumnHeader = true;
            string file = Path.Combine(m_host.Folder, "doors.dxex");
            settings.Save(file);
            return file;
        }

        string HostDrawing(int dxeval) => m_host.Drawing("host.dwg", @"{ 'header': { 'DXEVAL': " + dxeval + @" },
 'dataLinks': [ { 'handle': '40', 'name': 'Doors', 'adapter': '" + DxDataAdapter.AdapterId + @"', 'connection': 'doors.dxex' } ],
 'modelSpace': [ { 'type': 'Table', 'handle': '50', 'rows': 1, 'columns': 1, 'links': [ { 'row': 0, 'column': 0, 'dataLink': '40' } ] } ] }");

        static Table TableOf(Document doc) =>
            (Table)doc.Database.TransactionManager.GetObject(doc.Database.GetObjectId(false, new Handle(0x50), 0), OpenMode.ForRead);

        static string[] Cells(Table table) => Enumerable.Range(0, table.Rows.Count)
            .Select(r => string.Join(",", Enumerable.Range(0, table.Columns.Count).Select(c => table.Cells[r, c].Value))).ToArray();

        /// <summary>
        /// J10: the host's data-link engine fills the linked table, and refreshes it after a source
        /// changes; with a live folder, also after the tree moves, and eTransmit then lists its drawings.
        /// </summary>
        [Fact]
        public void DataLinkFillsAndRefreshesTheTable()
        {
            Settings();
            Document doc = Application.DocumentManager.Open(HostDrawing(0));
            Table table = TableOf(doc);

            table.Cells[0, 0].UpdateDataLink(UpdateDirection.SourceToData, UpdateOption.None);
            Assert.Equal(new[] { "Count,TAG", "1,A1", "1,A2", "1,B1" }, Cells(table).Take(1).Concat(Cells(table).Skip(1).OrderBy(r => r)));

            Source("src/b.dwg", "B1", "B2");
            table.Cells[0, 0].UpdateDataLink(UpdateDirection.SourceToData, UpdateOption.None);
            Assert.Contains("1,B2", Cells(table));

            // A drawing added to the live folder joins, the unselected one and other files don't,
            // nor does a drawing of the same name beside the .dxex.
            Settings(live: true);
            Source("src/c.dwg", "C1");
            Source("src/d.dxf", "D1");
            Source("c.dwg", "X1");
            string moved = m_host.Folder + "-moved";
            Directory.Move(m_host.Folder, moved);
            Document movedDoc = Application.DocumentManager.Open(Path.Combine(moved, "host.dwg"));
            TableOf(movedDoc).Cells[0, 0].UpdateDataLink(UpdateDirection.SourceToData, UpdateOption.None);
            var link = (DataLink)movedDoc.Database.TransactionManager.GetObject(movedDoc.Database.GetObjectId(false, new Handle(0x40), 0), OpenMode.ForRead);
            string[] sources = DataAdapterManager.GetDataAdapter(DxDataAdapter.AdapterId).GetSourceFiles(link, DataLinkGetSourceContext.Etransmit)
                .Cast<string>().Select(f => f.Substring(moved.Length)).OrderBy(f => f).ToArray();
            Directory.Move(moved, m_host.Folder);
            Assert.Equal(new[] { "1,A1", "1,A2", "1,C1", "Count,TAG" }, Cells(TableOf(movedDoc)).OrderBy(r => r));
            Assert.Equal(new[] { "/doors.dxex", "/src/a.dwg", "/src/c.dwg" }, sources);
        }

        static void Touch(string file) => File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));

        DateTime StoredTime(string dxex, string drawing) => DxExtractionSettings.FromFile(dxex).DrawingDataExtractor.Settings.DrawingList.Files
            .Single(f => f.Resolve(m_host.Folder).EndsWith(drawing)).LastWriteTime;

        /// <summary>
        /// J11: opening a drawing whose table is out of date asks through the host's task dialog;
        /// Update refreshes the table and the .dxex keeps the sources' new times, so a changed xref
        /// or a drawing added to a live folder asks only once.
        /// </summary>
        [Fact]
        public void OutOfDateTableIsUpdatedWhenTheDrawingOpens()
        {
            string dxex = Settings();
            string xref = Source("src/x.dwg");
            var settings = (DxExtractionSettings)DxExtractionSettings.FromFile(dxex);
            settings.DrawingDataExtractor.Settings.DrawingList.AddXrefFile(new DxFileReference(m_host.Folder, xref));
            settings.Save(dxex);
            string host = HostDrawing(1);
            Touch(Source("src/b.dwg", "B1", "B2"));
            Touch(xref);
            TaskDialog.ClearAnswers();
            TaskDialog.SetAnswer(AcadTaskDialogs.AcDxOutdatedTable,
                AcadTaskDialogs.AcDxOutdatedTable_UpdateButon);

            Document doc = Application.DocumentManager.Open(host);
            Assert.Single(TaskDialog.Shown);
            Assert.Equal("doors.dxex", TaskDialog.Shown[0].Value["DXEFileNameWithExtension"]);
            Assert.Contains("1,B2", Cells(TableOf(doc)));
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(m_host.Folder, "src/b.dwg")), StoredTime(dxex, "b.dwg"));

            // Opened again, neither the xref nor a drawing added to a live folder asks again.
            Application.DocumentManager.Open(host);
            Settings(live: true);
            Source("src/c.dwg", "C1");
            Application.DocumentManager.Open(host);
            Application.DocumentManager.Open(host);
            Assert.Equal(2, TaskDialog.Shown.Count);
        }

        /// <summary>
        /// With the Save bits, a save asks (or, with SaveAutoUpdate, updates without asking) only
        /// when a source of the table changed, whatever else is modified; Skip leaves the table; a save
        /// of the unchanged drawing keeps its new time in the tables that list it.
        /// </summary>
        [Fact]
        public void SaveUpdatesOnlyTablesWhoseSourcesChanged()
        {
            Settings();
            string host = HostDrawing(0x2);
            TaskDialog.ClearAnswers();
            Document doc = Application.DocumentManager.Open(host);
            doc.Database.Dbmod = 1;
            doc.RunCommand("QSAVE");
            Assert.Empty(TaskDialog.Shown);

            Touch(Source("src/b.dwg", "B1", "B2"));
            doc.Database.Dbmod = 1;
            TaskDialog.SetAnswer(AcadTaskDialogs.AcDxOutdatedTable,
                AcadTaskDialogs.AcDxOutdatedTable_SkipUpdateButon);
            doc.RunCommand("QSAVE");
            Assert.Single(TaskDialog.Shown);
            Assert.DoesNotContain("1,B2", Cells(TableOf(doc)));

            doc.Database.DxEval = 0x20;
            doc.Database.Dbmod = 1;
            doc.RunCommand("SAVE");
            Assert.Single(TaskDialog.Shown);
            Assert.Contains("1,B2", Cells(TableOf(doc)));

            // Saved unchanged, a table listing the drawing itself keeps the drawing's new time.
            File.SetLastWriteTimeUtc(host, DateTime.UtcNow.AddHours(-1));
            var settings = (DxExtractionSettings)DxExtractionSettings.FromFile(Path.Combine(m_host.Folder, "doors.dxex"));
            settings.DrawingDataExtractor.Settings.DrawingList.AddFile(new DxFileReference(m_host.Folder, host));
            settings.Save(settings.Filename);
            doc.RunCommand("QSAVE");
            Assert.Equal(File.GetLastWriteTimeUtc(host), StoredTime(settings.Filename, "host.dwg"));
        }

        /// <summary>
        /// A publish of the host drawing's sheet asks once, before the sheets, and updates the
        /// table as its sheet is published; a PLOT then asks no more until a source changes, and
        /// once after that.
        /// </summary>
        [Fact]
        public void PublishAsksOnceAndUpdatesTheSheet()
        {
            Settings();
            string host = HostDrawing(0x8 | 0x4);
            Document doc = Application.DocumentManager.Open(host);
            Touch(Source("src/b.dwg", "B1", "B2"));
            TaskDialog.ClearAnswers();
            TaskDialog.SetAnswer(AcadTaskDialogs.AcDxOutdatedTable, AcadTaskDialogs.AcDxOutdatedTable_UpdateButon);

            var sheets = new DsdData();
            sheets.GetDsdEntryCollection().Add(new DsdEntry { DwgName = host, OriginalSheetPath = host });
            sheets.GetDsdEntryCollection().Add(new DsdEntry { DwgName = host, OriginalSheetPath = host, Layout = "Layout1" });
            Application.Publisher.Publish(sheets, false);
            Assert.Single(TaskDialog.Shown);
            Assert.Equal("doors.dxex", TaskDialog.Shown[0].Value["DXEFileNameWithExtension"]);
            Assert.Contains("1,B2", Cells(TableOf(doc)));
            Assert.Equal(0, doc.Database.Dbmod);

            doc.RunCommand("PLOT");
            Touch(Source("src/b.dwg", "B1", "B3"));
            doc.RunCommand("PLOT");
            doc.RunCommand("PLOT");
            Assert.Equal(2, TaskDialog.Shown.Count);
            Assert.Contains("1,B3", Cells(TableOf(doc)));
        }

        /// <summary>Update all and Skip all answer for every out-of-date table of the drawing.</summary>
        [Theory]
        [InlineData(2002, true)]
        [InlineData(2004, false)]
        public void UpdateAllAndSkipAll(int button, bool updated)
        {
            string dxex = Settings();
            File.Copy(dxex, Path.Combine(m_host.Folder, "doors2.dxex"));
            string host = m_host.Drawing("host.dwg", @"{ 'header': { 'DXEVAL': 1 },
 'dataLinks': [ { 'handle': '40', 'name': 'Doors', 'adapter': '" + DxDataAdapter.AdapterId + @"', 'connection': 'doors.dxex' },
                { 'handle': '41', 'name': 'Doors2', 'adapter': '" + DxDataAdapter.AdapterId + @"', 'connection': 'doors2.dxex' } ],
 'modelSpace': [ { 'type': 'Table', 'handle': '50', 'links': [ { 'row': 0, 'column': 0, 'dataLink': '40' } ] },
                 { 'type': 'Table', 'handle': '51', 'links': [ { 'row': 0, 'column': 0, 'dataLink': '41' } ] } ] }");
            Touch(Source("src/b.dwg", "B1", "B2"));
            TaskDialog.ClearAnswers();
            TaskDialog.SetAnswer(AcadTaskDialogs.AcDxOutdatedTable, button);

            Document doc = Application.DocumentManager.Open(host);
            Assert.Single(TaskDialog.Shown);
            Table second = (Table)doc.Database.TransactionManager.GetObject(doc.Database.GetObjectId(false, new Handle(0x51), 0), OpenMode.ForRead);
            Assert.Equal(updated, Cells(TableOf(doc)).Contains("1,B2"));
            Assert.Equal(updated, Cells(second).Contains("1,B2"));
        }

        /// <summary>
        /// eTransmit: the tables found out of date are updated in the transmitted copy; so are
        /// those of a drawing not saved yet, its table linked by a rooted path.
        /// </summary>
        [Fact]
        public void TransmittedCopyIsUpdated()
        {
            string dxex = Settings();
            string host = HostDrawing(0x100);
            Touch(Source("src/b.dwg", "B1", "B2"));
            DxNotificationManager.GetNotificationManager().SetEtransmitFiles(new List<string> { host });
            var copy = new Database(false, true);
            copy.ReadDwgFile(host, FileShare.Read, true, null);
            DxNotificationManager.GetNotificationManager().UpdateTransmittedDwgDxTables(copy);
            Table table = (Table)copy.TransactionManager.GetObject(copy.GetObjectId(false, new Handle(0x50), 0), OpenMode.ForRead);
            Assert.Contains("1,B2", Cells(table));

            // A drawing not saved yet, so without a file name.
            var unsaved = new Database(true, true);
            var blocks = (BlockTable)unsaved.TransactionManager.GetObject(unsaved.BlockTableId, OpenMode.ForWrite);
            var newTable = new Table { BlockTableRecord = blocks.Add(new BlockTableRecord { Name = "*T1" }) };
            ((BlockTableRecord)unsaved.TransactionManager.GetObject(unsaved.ModelSpaceId, OpenMode.ForWrite)).AppendEntity(newTable);
            newTable.SetSize(1, 1);
            newTable.Cells[0, 0].DataLink = ((DBDictionary)unsaved.TransactionManager.GetObject(unsaved.DataLinkDictionaryId, OpenMode.ForWrite))
                .SetAt("Doors", new DataLink { DataAdapterId = DxDataAdapter.AdapterId, ConnectionString = dxex });
            DxNotificationManager.GetNotificationManager().CheckAndUpdate(unsaved, true);
            Assert.Contains("1,B2", Cells(newTable));
        }

        /// <summary>The link's source files (eTransmit adds the drawings) and its re-pathing options.</summary>
        [Fact]
        public void SourceFilesAndRepathing()
        {
            string dxex = Settings();
            Document doc = Application.DocumentManager.Open(HostDrawing(0));
            var link = (DataLink)doc.Database.TransactionManager.GetObject(doc.Database.GetObjectId(false, new Handle(0x40), 0), OpenMode.ForWrite);
            DataAdapter adapter = DataAdapterManager.GetDataAdapter(DxDataAdapter.AdapterId);

            Assert.Equal(new[] { dxex }, adapter.GetSourceFiles(link, DataLinkGetSourceContext.Other).Cast<string>());
            Assert.Equal(new[] { "doors.dxex" }, adapter.GetSourceFiles(link, DataLinkGetSourceContext.OrignalPath).Cast<string>());
            Assert.Equal(new[] { "a.dwg", "b.dwg", "doors.dxex" },
                adapter.GetSourceFiles(link, DataLinkGetSourceContext.Etransmit).Cast<string>().Select(Path.GetFileName).OrderBy(f => f));

            adapter.RepathSourceFiles(link, m_host.Folder, PathOption.AbsolutePath);
            Assert.Equal(dxex, link.ConnectionString);
            adapter.RepathSourceFiles(link, "", PathOption.RelativePath);
            Assert.Equal("doors.dxex", link.ConnectionString);
            Assert.Equal(ErrorStatus.FileNotFound,
                Assert.Throws<Autodesk.AutoCAD.Runtime.Exception>(() => adapter.RepathSourceFiles(link, m_host.Folder, PathOption.RelativePath)).ErrorStatus);
            string damaged = m_host.Drawing("damaged.dxex", "{");
            Assert.Equal(ErrorStatus.FileInternalErr,
                Assert.Throws<Autodesk.AutoCAD.Runtime.Exception>(() => adapter.RepathSourceFiles(link, damaged, PathOption.PathAndFile)).ErrorStatus);
            Assert.Equal(ErrorStatus.DataLinkFileNotFoundInDescriptor,
                Assert.Throws<Autodesk.AutoCAD.Runtime.Exception>(() => adapter.RepathSourceFiles(link, "", PathOption.NoPath)).ErrorStatus);
            Assert.Equal("doors.dxex", link.ConnectionString);
            // A link whose .dxex is gone reports its source missing.
            File.Delete(dxex);
            Assert.Equal(ErrorStatus.DataLinkSourceNotFound,
                Assert.Throws<DataAdapterSourceFilesException>(() => adapter.GetSourceFiles(link, DataLinkGetSourceContext.Other)).ErrorStatus);
        }

        /// <summary>
        /// J13: a table of the older releases keeps its header, template and tracking table as
        /// Xrecords in its extension dictionary; ClearData removes them.
        /// </summary>
        [Fact]
        public void LegacyTableMetadataIsReadAndCleared()
        {
            const string column = "{'$type': 'Autodesk.AutoCAD.DataExtraction.DxColumn', 'displayName': 'Tag', 'columnName': 'BlockReferenceAttribute.TAG', 'flags': 6}";
            byte[] template = System.Text.Encoding.UTF8.GetBytes(("{'version': 3, 'extractSettings': {'$type': 'Autodesk.AutoCAD.DataExtraction.DxExtractSettings', "
                + "'columns': {'$type': 'Autodesk.AutoCAD.DataExtraction.DxColumns', 'dictionary': {'BlockReferenceAttribute.TAG': " + column + "}, 'values': [" + column + "]}}}").Replace('\'', '"'));
            string host = m_host.Drawing("legacy.dwg", @"{
 'blocks': [ { 'name': 'DOOR' } ],
 'modelSpace': [ { 'type': 'BlockReference', 'handle': '30', 'block': 'DOOR' },
  { 'type': 'Table', 'handle': '50', 'xrecords': {
   'ADSK_DXHEADER': [ [70, 7], [1, 'Doors'], [290, false], [290, false], [90, 0], [290, true], [290, true], [1, ''] ],
   'ADSK_DXTEMPLATE': [ [90, " + template.Length + "], [310, '" + Convert.ToBase64String(template) + @"'] ],
   'ADSK_DXTRACKING': [ [330, '30'] ] } } ] }");
            Document doc = Application.DocumentManager.Open(host);
            ObjectId tableId = doc.Database.GetObjectId(false, new Handle(0x50), 0);

            Assert.True(DxTableWrapper.IsDxTable(tableId));
            DxTableWrapper wrapper = DxTableWrapper.Create(tableId);
            Assert.Equal(new[] { "BlockReferenceAttribute.TAG" },
                wrapper.Template.ExtractSettings.Columns.Cast<IDxColumn>().Select(c => c.ColumnName));
            Assert.True(wrapper.ClearData());
            Assert.False(DxTableWrapper.IsDxTable(tableId));
            Assert.Equal(0, ((DBDictionary)doc.Database.TransactionManager.GetObject(TableOf(doc).ExtensionDictionary, OpenMode.ForRead)).Count);
        }
    }
}
