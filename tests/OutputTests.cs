using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Threading;
using Autodesk.AutoCAD.DataExtraction;
using ClosedXML.Excel;
using Microsoft.VisualBasic.FileIO;
using Xunit;
using OleDb64 = Autodesk.AutoCAD.OleDb64;
using OutputType = Autodesk.AutoCAD.DataExtraction.AdoOutput.OutputType;

namespace DataExtraction.Tests
{
    public class OutputTests : IDisposable
    {
        /// <summary>
        /// A GUID-named directory keeps instances apart; xUnit builds a new instance for each test,
        /// so every test writes into a directory of its own.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "dx-output-" + Guid.NewGuid().ToString("N"));

        public OutputTests() => Directory.CreateDirectory(m_dir);
        /// <summary>
        /// The recursive delete removes every output file along with the directory.
        /// </summary>
        public void Dispose() => Directory.Delete(m_dir, true);

        /// <summary>The report as CreateAcDbTable hands it over: unnamed, columns named by their captions.</summary>
        static DataTable Report()
        {
            var t = new DataTable();
            t.Columns.Add("Count", typeof(int));
            t.Columns.Add("Name", typeof(string));
            t.Columns.Add("Layer", typeof(string));
            t.Columns.Add("Length", typeof(double));
            t.Columns.Add("Created", typeof(DateTime));
            var created = new DateTime(2024, 5, 3, 10, 30, 0);
            // "Bolt, M8" holds a comma, which forces csv quoting; "Türen" holds a letter outside
            // ASCII; DBNull leaves Length empty.
            t.Rows.Add(2, "Bolt, M8", "Türen", DBNull.Value, created);
            // Holds both a single and a double quote, so a text writer must escape the quote
            // character.
            t.Rows.Add(1, "O'Neil 36\" door", "Doors", DBNull.Value, created);
            // An empty first value followed by an empty Name tests that a delimiter is still
            // written after each empty field.
            t.Rows.Add(DBNull.Value, "", "Lines", 12.75, created);
            return t;
        }

        /// <summary>
        /// Convert.ToString turns DBNull into "" and formats numbers and the DateTime in the
        /// current culture, so the third row becomes "", "", "Lines", then 12.75 and the date as
        /// that culture prints them.
        /// </summary>
        static string[][] Expected(DataTable t) =>
            new[] { t.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray() }
            .Concat(t.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => Convert.ToString(v)).ToArray())).ToArray();

        /// <summary>The encoding a csv/tab type names: the system's default, ANSI Latin-1 or UTF-8; null for other types.</summary>
        static Encoding TextEncoding(OutputType ot) => ot.ToString().EndsWith("SystemDefault") ? Encoding.Default
            : ot.ToString().EndsWith("Ansi") ? Encoding.GetEncoding(1252) : ot.ToString().EndsWith("Unicode") ? Encoding.UTF8 : null;

        static string JetConnectionString(string file) => "Provider=Microsoft.Jet.OLEDB.4.0; Data Source='" + file + "'";

        /// <summary>Every table in the file as header and rows of text; xml is read into the saved data set's schema.</summary>
        static Dictionary<string, string[][]> ReadBack(string file, OutputType ot, DataSet saved)
        {
            // Keys are table names, except for the text types, which always use the single key
            // "text".
            var tables = new Dictionary<string, string[][]>();
            switch (ot)
            {
                case OutputType.xml:
                    // Only xml uses saved; cloning it gives the read data the saved column types,
                    // and IgnoreSchema skips any inline schema. Other callers pass null.
                    DataSet ds = saved.Clone();
                    ds.ReadXml(file, XmlReadMode.IgnoreSchema);
                    foreach (DataTable t in ds.Tables)
                        tables[t.TableName] = Expected(t);
                    break;
                case OutputType.xlsx:
                    using (var wb = new XLWorkbook(file))
                        foreach (var ws in wb.Worksheets)
                            tables[ws.Name] = ws.RangeUsed().Rows().Select(r => r.Cells().Select(c => c.GetString()).ToArray()).ToArray();
                    break;
                case OutputType.mdb:
                    // The mdb output is expected to be a SQLite database, so its 16-byte file
                    // header is checked before the file is opened through the Jet connection
                    // string.
                    Assert.Equal("SQLite format 3\0", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 16));
                    using (var conn = new OleDb64.OleDbConnection(JetConnectionString(file)))
                    {
                        conn.Open();
                        // The restriction array is catalog, schema, name and type; restricting the
                        // type to "TABLE" leaves out system tables and views.
                        var names = conn.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" })
                            .Rows.Cast<DataRow>().Select(r => (string)r["TABLE_NAME"]).ToList();
                        foreach (string name in names)
                            tables[name] = ReadMdbTable(conn, name);
                        conn.Close();
                    }
                    break;
                default:
                    Encoding encoding = TextEncoding(ot);
                    byte[] bytes = File.ReadAllBytes(file);
                    // The file must begin with the encoding's preamble; for code page 1252 the
                    // preamble is empty, so the check passes trivially.
                    Assert.Equal(encoding.GetPreamble(), bytes.Take(encoding.GetPreamble().Length));
                    var rows = new List<string[]>();
                    // Encoding detection is off, so the type's encoding is used, and
                    // TrimWhiteSpace is false so spaces inside values survive.
                    using (var parser = new TextFieldParser(new MemoryStream(bytes), encoding, false) { TrimWhiteSpace = false })
                    {
                        // Any type whose name starts with "csv" splits on commas; every other text
                        // type splits on tabs.
                        parser.SetDelimiters(ot.ToString().StartsWith("csv") ? "," : "\t");
                        while (!parser.EndOfData)
                            rows.Add(parser.ReadFields());
                    }
                    tables["text"] = rows.ToArray();
                    break;
            }
            return tables;
        }

        static string[][] ReadMdbTable(OleDb64.OleDbConnection conn, string table)
        {
            var header = new List<string>();
            using (var cmd = new OleDb64.OleDbCommand("SELECT name FROM pragma_table_info(@table)", conn))
            {
                cmd.Parameters.Add("@table", OleDb64.OleDbType.VarWChar).Value = table;
                var r = cmd.ExecuteReader();
                while (r.Read())
                    header.Add((string)r["name"]);
                r.Close();
            }
            var rows = new List<string[]> { header.ToArray() };
            using (var cmd = new OleDb64.OleDbCommand("SELECT * FROM [" + table + "]", conn))
            {
                var r = cmd.ExecuteReader();
                while (r.Read())
                    rows.Add(header.Select(h => Convert.ToString(r[h])).ToArray());
                r.Close();
            }
            return rows.ToArray();
        }

        /// <summary>J6: the wizard writes the report to a file of each output type.</summary>
        [Fact]
        public void ReportIsWrittenToEveryOutputType()
        {
            DataTable report = Report();
            string[][] expected = Expected(report);
            foreach (OutputType ot in Enum.GetValues(typeof(OutputType)))
            {
                // none is the only enum value skipped; every other defined type is written and
                // read back.
                if (ot == OutputType.none)
                    continue;
                string file = Path.Combine(m_dir, "report." + ot);
                AdoOutput.SaveDataTableToFile(file, report, ot);

                // csv/tab: in the type's encoding, read back by a csv/tab reader (a value with a
                // comma or a quote is quoted), with a delimiter between every value, also after an
                // empty first value; xlsx: one sheet "Summary"; xml and mdb: one table, named as
                // the data set names an unnamed one.
                var tables = ReadBack(file, ot, new DataSet { Tables = { report.Copy() } });
                // xlsx names its one sheet "Summary", while xml and mdb use "Table1", the name a
                // DataSet gives an unnamed table.
                Assert.Equal(new[] { ot == OutputType.xlsx ? "Summary" : ot == OutputType.xml || ot == OutputType.mdb ? "Table1" : "text" }, tables.Keys);
                // The system's default encoding may lack a letter (Mono under an ASCII locale).
                Encoding encoding = TextEncoding(ot);
                // For the text types, each expected value is first passed through the encoding, so
                // a letter the encoding lacks is compared as its replacement; "Türen" in ASCII
                // becomes "T?ren".
                Assert.Equal(encoding == null ? expected : expected.Select(r => r.Select(v => encoding.GetString(encoding.GetBytes(v))).ToArray()).ToArray(),
                    tables.Values.Single());
            }
            // Writing must leave the caller's table unnamed.
            Assert.Equal("", report.TableName);

            // Under a decimal-comma culture a number is still one value of the mdb row.
            string mdb = Path.Combine(m_dir, "comma.mdb");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE, 12.75 prints as "12,75", which could split the value if the number were
            // written as unquoted text; the culture is restored in finally even when the save
            // throws.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try { AdoOutput.SaveDataTableToFile(mdb, report, OutputType.mdb); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            // Only column 3, Length, is compared; expected and the read-back both use the restored
            // culture.
            Assert.Equal(expected.Select(r => r[3]), ReadBack(mdb, OutputType.mdb, null).Values.Single().Select(r => r[3]));
        }

        /// <summary>A data set of two tables: xlsx and mdb keep both, text formats the first.</summary>
        [Fact]
        public void DataSetKeepsEveryTableWhereTheFormatCan()
        {
            var ds = new DataSet();
            ds.Tables.Add(Report());
            // A second table, "Lines", with one column and one row, so the output formats differ
            // in how many tables they keep.
            DataTable second = ds.Tables.Add("Lines");
            second.Columns.Add("Layer");
            second.Rows.Add("0");
            var expected = new[] { Expected(ds.Tables[0]), Expected(second) };

            foreach (var ot in new[] { OutputType.xlsx, OutputType.mdb, OutputType.tabAnsi })
            {
                string file = Path.Combine(m_dir, "set." + ot);
                AdoOutput.SaveDataSetToFile(file, ds, ot);
                var tables = ReadBack(file, ot, null);
                // tabAnsi keeps only the first table, while xlsx and mdb keep both, in order.
                Assert.Equal(ot == OutputType.tabAnsi ? expected.Take(1) : expected, tables.Values);
                if (ot == OutputType.xlsx)
                    Assert.Equal(new[] { "Summary", "Lines" }, tables.Keys);
            }

            // A key column that refers to a parent column of another name keeps its reference in mdb.
            DataTable doors = new DataSet().Tables.Add("Doors"), hinges = doors.DataSet.Tables.Add("Hinges");
            doors.Columns.Add("Tag");
            hinges.Columns.Add("Door");
            // The relation links Doors.Tag to Hinges.Door; the mdb foreign key must name the
            // parent column, not the child's.
            doors.DataSet.Relations.Add(doors.Columns[0], hinges.Columns[0]);
            string keyed = Path.Combine(m_dir, "keyed.mdb");
            AdoOutput.SaveDataSetToFile(keyed, doors.DataSet, OutputType.mdb);
            using (var conn = new OleDb64.OleDbConnection(JetConnectionString(keyed)))
            {
                conn.Open();
                // "table" and "to" are quoted because they are SQL keywords; the reference reads
                // back as "Doors.Tag".
                var cmd = new OleDb64.OleDbCommand("SELECT \"table\" || '.' || \"to\" AS ref FROM pragma_foreign_key_list(@table)", conn);
                cmd.Parameters.Add("@table", OleDb64.OleDbType.VarWChar).Value = "Hinges";
                var r = cmd.ExecuteReader();
                Assert.True(r.Read());
                Assert.Equal("Doors.Tag", r["ref"]);
                r.Close();
            }
        }

        /// <summary>An existing file, longer than the new one or holding another table, is replaced.</summary>
        [Fact]
        public void ExistingFileIsReplaced()
        {
            var small = new DataTable();
            small.Columns.Add("Layer");
            small.Rows.Add("0");

            string csv = Path.Combine(m_dir, "old.csv");
            // 1000 characters, longer than the new content, so a file that was not truncated would
            // leave extra x's after the new lines.
            File.WriteAllText(csv, new string('x', 1000));
            AdoOutput.SaveDataTableToFile(csv, small, OutputType.csvUnicode);
            Assert.Equal(new[] { "Layer", "0" }, File.ReadAllLines(csv));

            string mdb = Path.Combine(m_dir, "old.mdb");
            AdoOutput.SaveDataTableToFile(mdb, Report(), OutputType.mdb);
            // The second save replaces a file holding the Report table, so Single requires that
            // only the small table remains.
            AdoOutput.SaveDataTableToFile(mdb, small, OutputType.mdb);
            Assert.Equal(Expected(small), ReadBack(mdb, OutputType.mdb, null).Single().Value);
        }

        /// <summary>No type, an undefined type and an empty or missing name are refused, and the file is kept.</summary>
        [Fact]
        public void InvalidTypeOrEmptyNameIsRefused()
        {
            string file = Path.Combine(m_dir, "kept.csv");
            File.WriteAllText(file, "kept");
            // none and an undefined value (42) are both refused before the existing file is
            // touched, as the next check confirms.
            Assert.Throws<ArgumentException>(() => AdoOutput.SaveDataTableToFile(file, Report(), OutputType.none));
            Assert.Throws<ArgumentException>(() => AdoOutput.SaveDataSetToFile(file, new DataSet { Tables = { Report() } }, (OutputType)42));
            Assert.Equal("kept", File.ReadAllText(file));
            // An empty name and a null name are refused, for a table and for a data set alike.
            Assert.Throws<ArgumentException>(() => AdoOutput.SaveDataTableToFile("", Report(), OutputType.csvAnsi));
            Assert.Throws<ArgumentException>(() => AdoOutput.SaveDataSetToFile(null, new DataSet(), OutputType.mdb));
        }
    }
}
