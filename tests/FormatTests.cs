using System;
using System.Data;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using ClosedXML.Excel;
using Xunit;

namespace DataExtraction.Tests
{
    public class FormatTests
    {
        static string Format(object value, string format, UnitType unit, int lunits)
            => DxReport.GetFormatValue(value, new FormatInfo { Format = format, DataType = DataType.Double, UnitType = unit }, lunits);

        /// <summary>The report's formats follow the working drawing's units and precision.</summary>
        [Fact]
        public void ReportFormatsFollowTheWorkingDrawingUnits()
        {
            var db = new Database { Lunits = 2, Luprec = 2, Aunits = 1, Auprec = 4 };
            HostApplicationServices.WorkingDatabase = db;
            Assert.Equal("18.50", Format(18.5, "%lu6", UnitType.Distance, db.Lunits));
            Assert.Equal("45d30'15\"", Format((45 + 30 / 60.0 + 15 / 3600.0) * Math.PI / 180, "%au5", UnitType.Angle, db.Lunits));

            db.Lunits = 4;
            db.Luprec = 4;
            Assert.Equal("1'-6 1/2\"", Format(18.5, "%lu6", UnitType.Distance, db.Lunits));
            Assert.Equal("-12'-0\"", Format(-143.99, "%lu6", UnitType.Distance, db.Lunits));
            // Areas in feet and inches are written in square inches.
            Assert.Equal("150.0000 sq in", Format(150.0, "%lu6", UnitType.Area, db.Lunits));
        }

        /// <summary>J5: a data link in the working drawing reads its .xlsx range into a table.</summary>
        [Fact]
        public void GenerateTableReadsTheLinkedSpreadsheetRange()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "parts.xlsx");
                using (var book = new XLWorkbook())
                {
                    IXLWorksheet sheet = book.AddWorksheet("Prices");
                    sheet.Cell("B2").Value = "PART";
                    sheet.Cell("C2").Value = "PRICE";
                    sheet.Cell("B3").Value = "D1";
                    sheet.Cell("C3").Value = 120.5;
                    sheet.Cell("B5").Value = "outside the range";
                    book.SaveAs(file);
                }
                var db = new Database();
                HostApplicationServices.WorkingDatabase = db;
                var link = new DataLink { DataAdapterId = SpreadsheetDataAdapter.AdapterId, ConnectionString = file + "!Prices!B2:C3" };
                ((DBDictionary)db.TransactionManager.GetObject(db.DataLinkDictionaryId, OpenMode.ForWrite)).SetAt("Parts", link);

                DataTable table = MergeSetting.GenerateTable(link.ObjectId, true);
                Assert.Equal(new[] { "PART", "PRICE" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName });
                Assert.Equal(new object[] { "D1", 120.5.ToString() }, ((DataRow)Assert.Single(table.Rows)).ItemArray);
                Assert.Equal("PART", MergeSetting.GenerateTable(link.ObjectId, false).Rows[0][0]);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
