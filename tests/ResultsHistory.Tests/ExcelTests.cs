/*
 * Runs the workbook import end to end on one workbook saved as .xlsx, .xlsb and .xls, checking
 * which sheets are listed, each sheet's header row, row count, problem and column types, and the
 * values read. A round trip through ExcelExport then checks that exported results read back with
 * their types. It also checks the number formats written for dates, with and without a time of
 * day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace ResultsHistory.Tests
{
    public class ExcelTests
    {
        // book.* is one workbook saved three ways (book.xlsb with shared strings and formula cells): Orders (blank
        // row 1, header in row 2, a blank row, a hidden row, an error cell), a hidden sheet Secret, Empty,
        // "No header" and Wide (a value right of its header)
        static string Data(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "excel", file);

        static ImportFile.Source Read(string path) => ImportFile.Read(new[] { path }, false, CancellationToken.None);

        static List<object[]> Rows(ImportFile.Source src, ExcelImport.SheetInfo sheet)
        {
            var rows = new List<object[]>();
            using (var r = src.Open(sheet, CancellationToken.None))
                while (r.Read()) { var v = new object[r.FieldCount]; r.GetValues(v); rows.Add(v); }
            return rows;
        }

        static string[] Columns(ExcelImport.SheetInfo s) => s.Columns.Select(c => c.Name + " " + c.SqlType).ToArray();

        [Fact]
        public void WorkbookIsSurveyedAndLoaded()
        {
            var src = Read(Data("book.xlsx"));
            // Secret is hidden and left out; the other sheets follow in workbook order, the empty
            // one included.
            Assert.Equal(new[] { "Orders", "Empty", "No header", "Wide" }, src.Sheets.Select(s => s.Sheet));

            var orders = src.Sheets[0];
            Assert.Null(orders.Problem);
            // The header sits in row 2 under the blank row 1, and the blank row among the data is
            // not counted, leaving 3 rows.
            Assert.Equal(2, orders.HeaderRow);
            Assert.Equal(3, orders.Rows);
            // Whole numbers within int range give int, larger ones bigint. Whole dates give date,
            // dates with times datetime2(3), and times of day time(3). The ninth column's name
            // carries its column letter, I.
            Assert.Equal(new[] { "Id int", "Name nvarchar(5)", "Amount float", "Big bigint", "When date", "Stamp datetime2(3)", "At time(3)", "Mixed nvarchar(1)", "ID_column_I bit" },
                Columns(orders));
            var rows = Rows(src, orders);
            Assert.Equal(3, rows.Count);
            Assert.Equal(new object[] { 1, "alpha", 1.5, 3000000000L, new DateTime(2024, 1, 15), new DateTime(2024, 1, 15, 10, 30, 0), TimeSpan.FromHours(12), "x", true }, rows[0]);
            Assert.Equal(new object[] { 2, DBNull.Value, 2.0, 5L, new DateTime(2023, 12, 31), new DateTime(2024, 2, 1), TimeSpan.FromHours(18), "7", false }, rows[1]);
            // Cells with no usable value come back as DBNull; the error cell is among these.
            Assert.Equal(new object[] { 3, DBNull.Value, -4.25, -7L, DBNull.Value, new DateTime(2024, 3, 1, 23, 59, 0), DBNull.Value, "y", DBNull.Value }, rows[2]);

            Assert.Equal("Empty sheet.", src.Sheets[1].Problem);

            var plain = src.Sheets[2];
            Assert.Equal(0, plain.HeaderRow);
            // With no header row, columns are named by their letters.
            Assert.Equal(new[] { "column_A float", "column_B nvarchar(1)" }, Columns(plain));
            Assert.Equal(new object[] { 2.5, "b" }, Rows(src, plain)[1]);

            // A value right of the header's last column is reported as a problem naming that
            // column and the header row.
            Assert.Equal("Not laid out as a table: values in column D, right of the header row (row 1).", src.Sheets[3].Problem);
        }

        static string Describe(ImportFile.Source src)
        {
            // One line per sheet: name, header row, row count, problem and columns. Loadable
            // sheets also get each value as its runtime type name and invariant text, so a
            // comparison also catches a value of the wrong type.
            return string.Join("\n", src.Sheets.Select(s => string.Join("|", s.Sheet, s.HeaderRow, s.Rows, s.Problem, string.Join(",", Columns(s)),
                s.Loadable ? string.Join(";", Rows(src, s).Select(r => string.Join(",", r.Select(v => v.GetType().Name + ":" + Convert.ToString(v, CultureInfo.InvariantCulture))))) : "")));
        }

        [Theory]
        [InlineData("book.xlsb")]
        [InlineData("book.xls")]
        public void OtherWorkbookFormatsGiveTheSameSurveyAndRows(string file)
        {
            // Both files hold the same workbook as book.xlsx, so every sheet and every value, with
            // its type, must match line for line.
            Assert.Equal(Describe(Read(Data("book.xlsx"))), Describe(Read(Data(file))));
        }

        // a cell's number format in the file's first sheet: its code, or the id of a built-in one
        static string NumberFormat(string path, string cell)
        {
            XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            using (var zip = new ZipArchive(File.OpenRead(path)))
            {
                Func<string, XDocument> part = name => { using (var s = zip.GetEntry(name).Open()) return XDocument.Load(s); };
                var styles = part("xl/styles.xml");
                // The cell's s attribute indexes cellXfs, and that entry's numFmtId is looked up
                // among the custom numFmt elements. A built-in format such as 14 has no entry, so
                // the id itself comes back.
                int xf = (int)part("xl/worksheets/sheet1.xml").Descendants(x + "c").First(c => (string)c.Attribute("r") == cell).Attribute("s");
                var id = (string)styles.Descendants(x + "cellXfs").Elements().ElementAt(xf).Attribute("numFmtId");
                return (string)styles.Descendants(x + "numFmt").FirstOrDefault(f => (string)f.Attribute("numFmtId") == id)?.Attribute("formatCode") ?? id;
            }
        }

        [Fact]
        public void ExportWritesAnXlsxThatReadsBack()
        {
            // A unique file name keeps parallel runs apart; the finally block deletes it.
            var path = Path.Combine(Path.GetTempPath(), "rh-export-" + Guid.NewGuid().ToString("N") + ".xlsx");
            var longText = new string('z', 40000);
            var tab = new HistoryTab(new WindowHistory(new object()), 1, "SELECT 1", 1, 1, 1, DateTime.Now,
                new[] { "n", "amount", "day", "", "note", "born" }, new[] { "int", "decimal", "datetime", "int", "nvarchar", "date" }, 2);
            tab.AddRows(new[]
            {
                new[] { "1", "2.50", "2024-05-06 07:08:09", "3", "short", "2001-02-03" },
                new[] { "NULL", "NULL", "2024-05-07", "oops", longText, "NULL" },
            });
            var sheet = ExcelExport.Snapshot(tab);
            try
            {
                // The same snapshot written twice gives two sheets, and the second name gets "
                // (2)" added.
                ExcelExport.Write(path, new[] { sheet, sheet });
                var src = Read(path);
                Assert.Equal(new[] { "Result 1", "Result 1 (2)" }, src.Sheets.Select(s => s.Sheet));
                var s0 = src.Sheets[0];
                Assert.Equal(1, s0.HeaderRow);
                // The decimal column reads back as float and datetime as datetime2(3). The "oops"
                // value makes the fourth column text, so 3 reads as a string, and that column's
                // empty header becomes (No column name) with its position.
                Assert.Equal(new[] { "n int", "amount float", "day datetime2(3)", "(No column name) 4 nvarchar(4)", "note nvarchar(max)", "born date" }, Columns(s0));
                // The 40,000-character note comes back cut to the 32,767 characters a cell holds.
                Assert.Equal(32767, s0.Columns[4].MaxTextLength);
                var rows = Rows(src, s0);
                Assert.Equal(new object[] { 1, 2.5, new DateTime(2024, 5, 6, 7, 8, 9), "3", "short", new DateTime(2001, 2, 3) }, rows[0]);
                Assert.Equal(new object[] { DBNull.Value, DBNull.Value, new DateTime(2024, 5, 7), "oops", longText.Substring(0, 32767), DBNull.Value }, rows[1]);
                // a date with a time of day shows it; a whole date keeps the built-in date format
                Assert.Equal("yyyy-mm-dd hh:mm:ss", NumberFormat(path, "C2"));
                // Column F holds only whole dates and keeps built-in date format 14. Column C's
                // first value has a time of day, 07:08:09, so C gets the date-and-time format.
                Assert.Equal("14", NumberFormat(path, "F2"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
