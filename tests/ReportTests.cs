/*
 * Runs the data extraction wizard's steps against drawings written to a temporary folder, then
 * edits the resulting report and checks its rows as pipe-joined strings. Each test calls Extract,
 * which adds the drawings to the settings, discovers, selects door blocks and lines with the given
 * properties, extracts, and creates the report kept in m_settings. The report's combining, formula
 * columns, footers, filters, sorting, aliases, column order and spreadsheet merges are then
 * checked against it. Distances are shown in the working drawing's units, so the constructor and
 * some tests change that drawing's INSUNITS and LUNITS before reading the table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using ClosedXML.Excel;
using Xunit;

namespace DataExtraction.Tests
{
    public class ReportTests : IDisposable
    {
        readonly TestHost m_host = new TestHost();
        readonly DxExtractionSettings m_settings = new DxExtractionSettings();
        public void Dispose() => m_host.Dispose();

        const string Tag = "BlockReferenceAttribute.TAG", Width = "BlockReferenceAttribute.WIDTH";

        /// <summary>
        /// Field initializers run before this body, so TestHost first sets a millimetre working
        /// drawing and this line then switches it to inches.
        /// </summary>
        public ReportTests() => HostApplicationServices.WorkingDatabase.Insunits = UnitsValue.Inches;

        DxReport Report => (DxReport)m_settings.Report;

        /// <summary>
        /// Each door carries both attributes, so TAG and WIDTH columns exist for every door row.
        /// </summary>
        static string Door(string tag, string width)
            => "{ 'type': 'BlockReference', 'block': 'DOOR', 'attributes': [ { 'tag': 'TAG', 'text': '" + tag + "' }, { 'tag': 'WIDTH', 'text': '" + width + "' } ] }";

        /// <summary>
        /// A line runs from the origin along X, so its length equals the number given.
        /// </summary>
        static string Line(string layer, string length) => "{ 'type': 'Line', 'layer': '" + layer + "', 'end': [" + length + ", 0, 0] }";

        /// <summary>
        /// Every drawing is written with INSUNITS 1 (inches) and the given LUNITS, and always
        /// defines the DOOR block with TAG and WIDTH attribute definitions.
        /// </summary>
        string Drawing(string name, int lunits, params string[] entities) => m_host.Drawing(name, "{ 'header': { 'INSUNITS': 1, 'LUNITS': " + lunits + @" },
 'blocks': [ { 'name': 'DOOR', 'entities': [ { 'type': 'AttributeDefinition', 'tag': 'TAG' }, { 'type': 'AttributeDefinition', 'tag': 'WIDTH' } ] } ],
 'modelSpace': [ " + string.Join(", ", entities) + " ] }");

        /// <summary>The wizard's run: discover, select doors and lines with these properties, extract, create the report.</summary>
        DataTable Extract(string[] properties, params string[] drawings)
        {
            // A second call reuses the same extractor and settings, so drawings already in its
            // list stay there and new ones are added.
            IDxDrawingDataExtractor extractor = m_settings.DrawingDataExtractor;
            foreach (string drawing in drawings)
                extractor.Settings.DrawingList.AddFile(new DxFileReference(m_host.Folder, drawing));
            Assert.True(extractor.DiscoverTypesAndProperties(m_host.Folder));
            extractor.Settings.SetSelectedTypesAndProperties(extractor.DiscoveredTypesAndProperties,
                new List<string> { "BlockReferenceTypeDescriptor.DOOR", "Autodesk.AutoCAD.DatabaseServices.Line" },
                properties.Concat(new[] { "AcDxObjectTypeName", "AcDxObjectTypeGlobalName" }).ToList());
            Assert.True(extractor.ExtractData(m_host.Folder));
            // The table comes from the report in m_settings, so tests that replace or edit that
            // report see the change on the next Extract.
            return Report.CreateReport(extractor.ExtractedData, extractor.Settings.SelectedTypesAndProperties);
        }

        static string[] Rows(DataTable table, params string[] columns)
            => table.Rows.Cast<DataRow>().Select(r => string.Join("|", columns.Select(c => r[c] is DBNull ? "" : r[c].ToString()))).ToArray();

        /// <summary>
        /// Ordinal sorting makes the checks independent of row order after combining or merging.
        /// </summary>
        static string[] Sorted(string[] rows) => rows.OrderBy(r => r, StringComparer.Ordinal).ToArray();

        /// <summary>J4: the report of doors and lines, combined, computed, totalled, filtered, sorted and laid out.</summary>
        [Fact]
        public void BuildsAndEditsTheReport()
        {
            // LUNITS 4 is architectural, so lengths display in feet and inches whatever each
            // drawing's own LUNITS is.
            HostApplicationServices.WorkingDatabase.Lunits = 4;
            string doors = Drawing("doors.dwg", 2, Door("D1", "900"), Door("D1", "900"), Door("D1", "900"), Door("D2", "1000"));
            string walls = Drawing("walls.dwg", 4, Line("WALL", "10"), Line("WALL", "10"), Line("WALL", "20"));
            DataTable table = Extract(new[] { Tag, Width, "Length", "Layer" }, doors, walls);
            Assert.Equal("Count", table.Columns["AcDxCount"].Caption);
            // Four doors and three lines give seven rows, each with a count of 1 before combining.
            Assert.Equal(Enumerable.Repeat("1", 7), Rows(table, "AcDxCount"));

            DxReport report = Report;
            report.AggregateIdenticalRows();
            // Three identical D1 doors become one row with count 3, the two 10-inch lines one row
            // with count 2 (0'-10"), and the 20-inch line stays alone as 1'-8".
            Assert.Equal(new[] { "1|D2|1000|", "1|||1'-8\"", "2|||0'-10\"", "3|D1|900|" }, Sorted(Rows(report.CreateTable(), "AcDxCount", Tag, Width, "Length")));

            // The expression names the columns by their global names; the displayed one by what the user sees.
            report.InsertFormulaCol(1, "Total", "AcDxCount*Length", "Count*Length");
            int length = report.IndexOf("Length"), layer = report.IndexOf("Layer");
            report.AddFooter(length, DxSubTotalMode.Sum);
            string[] rows = Rows(report.CreateTable(), "AcDxCount", "Formula_0", "Length");
            // The footer sums the shown Length values, not count times length: 20 + 10 = 30
            // inches, displayed 2'-6".
            Assert.Equal("||2'-6\"", rows.Last());
            // The formula multiplies count by length: 2 × 10 and 1 × 20 both give 20.0000.
            Assert.Contains("2|20.0000|0'-10\"", rows);
            Assert.Contains("1|20.0000|1'-8\"", rows);

            ((DxColumn2)report[length]).CombineMode = DxCombineMode.Sum;
            Assert.True(report.AddFilter(layer, "Layer = 'WALL'"));
            string[] wall = { "3|120.0000|3'-4\"", "||3'-4\"" };
            Assert.Equal(wall, Rows(report.CreateTable(), "AcDxCount", "Formula_0", "Length"));
            // The malformed expression is refused and the previous filter and rows stay as they
            // were.
            Assert.False(report.AddFilter(layer, "Layer = = 'x'"));
            Assert.Equal("Layer = 'WALL'", report[layer].Filter);
            Assert.Equal(wall, Rows(report.CreateTable(), "AcDxCount", "Formula_0", "Length"));

            report.RemoveFilter(layer);
            report.UpdateSortString("Length", false);
            rows = Rows(report.CreateTable(), "AcDxCount", "Length");
            // Three data rows (combined walls, D1, D2) plus the footer make four; the wall row
            // with 3'-4" comes first and the footer last.
            Assert.Equal(new[] { "3|3'-4\"", "|3'-4\"" }, new[] { rows.First(), rows.Last() });
            Assert.Equal(4, rows.Length);

            report.HideColumn(layer);
            // Renaming the door type changes the Name cell of both door rows.
            report.UpdateDxReport(new Dictionary<string, string> { { "BlockReferenceTypeDescriptor.DOOR", "Door leaf" } }, null);
            // The wizard's whole alias map: a property the report lacks is skipped.
            report.UpdateDxReport(null, new Dictionary<string, string> { { "Material", "Finish" }, { Tag, "Mark" } });
            // Reversing the global names puts the columns in reverse order; the hidden Layer
            // column does not appear in the table.
            report.ChangeColumnPos(report.Select(c => c.GlobalName).Reverse().ToList());
            table = report.CreateAcDbTable();
            Assert.Equal(new[] { "Length", "Name", "WIDTH", "Mark", "Total", "Count" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // The footer row has an empty Name, the door rows show the type alias, and the wall
            // row keeps the caption Line.
            Assert.Equal(new[] { "", "Door leaf", "Door leaf", "Line" }, Sorted(Rows(table, "Name")));

            // Formatting reads the working drawing's LUNITS when the table is built, so switching
            // to decimal shows the same 40 inches as 40.0000.
            HostApplicationServices.WorkingDatabase.Lunits = 2;
            Assert.Equal("40.0000", report.CreateTable().Rows[0]["Length"]);
        }

        /// <summary>J5: a linked spreadsheet range adds its price to the doors whose tag it lists; removing the link undoes it.</summary>
        [Fact]
        public void MergesSpreadsheetDataOnTheDoorTag()
        {
            Extract(new[] { Tag }, Drawing("doors.dwg", 2, Door("D1", "900"), Door("D2", "900")));
            // The rows before the merge are kept to check that removing the link restores them
            // exactly.
            string[] before = Sorted(Rows(Report.CreateAcDbTable(), "Count", "TAG"));
            string file = Path.Combine(m_host.Folder, "parts.xlsx");
            using (var book = new XLWorkbook())
            {
                IXLWorksheet sheet = book.AddWorksheet("Prices");
                sheet.Cell("A1").Value = "PART";
                sheet.Cell("B1").Value = "PRICE";
                sheet.Cell("A2").Value = "D1";
                sheet.Cell("B2").Value = 120.5;
                sheet.Cell("A3").Value = "D9";
                sheet.Cell("B3").Value = 7;
                book.SaveAs(file);
            }
            Database db = HostApplicationServices.WorkingDatabase;
            // The connection string names the file, then the worksheet, then the range A1:B3.
            var link = new DataLink { DataAdapterId = SpreadsheetDataAdapter.AdapterId, ConnectionString = file + "!Prices!A1:B3" };
            ((DBDictionary)db.TransactionManager.GetObject(db.DataLinkDictionaryId, OpenMode.ForWrite)).SetAt("Parts", link);
            // Without the top row as column names, the range's first row is data.
            Assert.Equal("PART", MergeSetting.GenerateTable(link.ObjectId, false).Rows[0][0]);

            // With the top row as column names, PART and PRICE become headers; D1 matches and gets
            // 120.5, D2 has no match and gets an empty cell, and D9 matches no door.
            Report.MergeTableRemovePrevious(new MergeSetting { DataLinkHandle = link.ObjectId.Handle.ToString(), UseTopRowAsColName = true,
                ExtractedDataKey = Tag, ExternalDataKey = "PART", AdditionalCols = new List<string> { "PRICE" } });
            Assert.Equal(new[] { "D1|" + 120.5, "D2|" }, Sorted(Rows(Report.CreateAcDbTable(), "TAG", "PRICE")));
            // Settings holding a second merge on a key the refreshed report lacks keep the first merge.
            JsonNode saved = Report.ToJsonNode();
            JsonNode second = JsonNode.Parse(saved["MergeSettingList"][0].ToJsonString());
            // The copy keeps the first merge's link but joins on WIDTH, which the refreshed
            // extraction below does not select.
            second["strExtractedDataKey"] = Width;
            saved["MergeSettingList"].AsArray().Add(second);
            // A fresh report loaded from the saved JSON shows that merge settings survive saving
            // and restoring.
            m_settings.Report = new DxReport();
            Report.FromJsonNode(saved);
            Extract(new[] { Tag });
            Assert.Equal(new[] { "D1|" + 120.5, "D2|" }, Sorted(Rows(Report.CreateAcDbTable(), "TAG", "PRICE")));

            Report.RemovePreviousLink();
            DataTable table = Report.CreateAcDbTable();
            Assert.Null(table.Columns["PRICE"]);
            Assert.Equal(before, Sorted(Rows(table, "Count", "TAG")));
            // A link whose spreadsheet is gone gives the empty table.
            File.Delete(file);
            // With the spreadsheet deleted, the link yields a table with no columns instead of
            // throwing.
            Assert.Empty(MergeSetting.GenerateTable(link.ObjectId, false).Columns);
        }

        /// <summary>
        /// Rows combine when all their other values agree (distances to 4 places, values kept
        /// apart from their neighbours); text and count columns cannot be summed; undoing the
        /// combination brings back every row with a count of 1.
        /// </summary>
        [Fact]
        public void CombiningGroupsRowsWithTheSameValues()
        {
            Extract(new[] { Tag, Width, "Length", "Layer" }, Drawing("a.dwg", 2, Door("1", "10"), Door("11", "0"),
                Line("WALL", "10"), Line("WALL", "10.00001"), Line("WALL", "20"), Line("A", "10")));
            DxReport report = Report;
            report.AggregateIdenticalRows();
            string[] columns = { "AcDxCount", Tag, Width, "Layer", "Length" };
            // Doors 1/10 and 11/0 stay apart, so values are not merely run together; 10 and
            // 10.00001 combine because lengths are compared to four places, and the A line stays
            // apart by layer.
            Assert.Equal(new[] { "1|11|0|0|", "1|1|10|0|", "1|||A|10.0000", "1|||WALL|20.0000", "2|||WALL|10.0000" },
                Sorted(Rows(report.CreateTable(), columns)));

            report[report.IndexOf("Layer")].CombineMode = DxCombineMode.Sum;
            report[0].CombineMode = DxCombineMode.Sum;
            // Layer holds text and column 0 is the count, so both refuse Sum and keep Separate.
            Assert.Equal(DxCombineMode.Separate, report[report.IndexOf("Layer")].CombineMode);
            Assert.Equal(DxCombineMode.Separate, report[0].CombineMode);

            report.UnAggregateIdenticalRows();
            // Undoing the combination brings back all six rows, each counted once.
            Assert.Equal(Enumerable.Repeat("1", 6), Rows(report.CreateTable(), "AcDxCount"));
        }

        /// <summary>
        /// Each footer mode works on the rows the filter lets through, in one subtotal row shared by
        /// the columns; a filter that fails is refused and the previous one stays.
        /// </summary>
        [Fact]
        public void FootersTotalTheVisibleRows()
        {
            Extract(new[] { "Length", "Layer" }, Drawing("a.dwg", 2, Line("WALL", "10"), Line("WALL", "10"), Line("A", "20")));
            DxReport report = Report;
            report.UnAggregateIdenticalRows();
            int length = report.IndexOf("Length"), layer = report.IndexOf("Layer");
            string Footer() => Rows(report.CreateTable(), "AcDxCount", "Length").Last();

            report.AddFooter(length, DxSubTotalMode.Average);
            // The average of 10, 10 and 20 is 40 / 3, shown as 13.3333.
            Assert.Equal("|13.3333", Footer());
            report.AddFooter(length, DxSubTotalMode.Max);
            Assert.Equal("|20.0000", Footer());
            report.AddFooter(length, DxSubTotalMode.Min);
            Assert.Equal("|10.0000", Footer());
            report.AddFooter(length, DxSubTotalMode.Sum);
            report.AddFooter(0, DxSubTotalMode.Sum);
            // Footers on two columns share one subtotal row: count 3, length 40.
            Assert.Equal("3|40.0000", Footer());

            Assert.True(report.AddFilter(layer, "Layer = 'WALL'"));
            // The filter leaves the two WALL lines, so the footer totals 2 and 20.
            Assert.Equal("2|20.0000", Footer());
            // Comparing the text column with a number fails, so the filter is refused and the WALL
            // filter stays.
            Assert.False(report.AddFilter(layer, "Layer > 5"));
            Assert.Equal("Layer = 'WALL'", report.FilterExpression);
            Assert.Equal("2|20.0000", Footer());
            // Two WALL rows plus the footer row.
            Assert.Equal(3, report.CreateTable().Rows.Count);

            report.RemoveFooter(length);
            report.RemoveFooter(0);
            // Without any footer, only the two filtered rows remain.
            Assert.Equal(2, report.CreateTable().Rows.Count);
        }

        /// <summary>
        /// A column sorts by the data type of its format, so text that holds numbers sorts as
        /// numbers; with multi-sort on, sorting a column again turns its order round.
        /// </summary>
        [Fact]
        public void SortFollowsTheColumnDataType()
        {
            Extract(new[] { Width }, Drawing("a.dwg", 2, Door("D1", "900"), Door("D2", "1000"), Door("D3", "95")));
            DxReport report = Report;
            IDxColumn2 width = report[report.IndexOf(Width)];
            FormatInfo format = width.FormatInfo;
            // As text the widths would sort 1000, 900, 95; the Double data type sorts them
            // numerically.
            format.DataType = DataType.Double;
            width.FormatInfo = format;

            report.UpdateSortString(Width, true);
            Assert.Equal(new[] { "95", "900", "1000" }, Rows(report.CreateTable(), Width));
            report.MultiSorted = true;
            // With multi-sort on, sorting the same column again switches it from ascending to
            // descending.
            report.UpdateSortString(Width, true);
            Assert.Equal(Width + " DESC", report.SortSpecification);
            Assert.Equal(new[] { "1000", "900", "95" }, Rows(report.CreateTable(), Width));
            // The view itself follows a new sort at once.
            report.SortSpecification = Width + " ASC";
            Assert.Equal(new[] { "95", "900", "1000" }, report.ReportView.Cast<DataRowView>().Select(r => r[Width].ToString()));
        }

        /// <summary>
        /// Formula columns that read a column the new extraction no longer has go with it, also a
        /// formula that reads another such formula, and the other columns stay.
        /// </summary>
        [Fact]
        public void FormulasGoWithTheColumnTheyRead()
        {
            string drawing = Drawing("a.dwg", 2, Line("WALL", "10"), Line("A", "20"));
            Extract(new[] { "Length", "Layer" }, drawing);
            DxReport report = Report;
            report.InsertFormulaCol(1, "Double", "Length*2", "Length*2");
            // Formula_1 reads Formula_0, so it is 2 × length + length: 30 for the 10 line and 60
            // for the 20 line.
            report.InsertFormulaCol(report.Count, "Triple", "Formula_0+Length", "Double+Length");
            Assert.Equal(new[] { "A|60.0000", "WALL|30.0000" }, Sorted(Rows(report.CreateTable(), "Layer", "Formula_1")));

            // Length is no longer selected, so both formulas go: Formula_0 reads Length directly
            // and Formula_1 reads Formula_0.
            DataTable table = Extract(new[] { "Layer" });
            Assert.Equal(new[] { "AcDxCount", "Layer", "AcDxObjectTypeName" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "A", "WALL" }, Sorted(Rows(table, "Layer")));
        }
    }
}
