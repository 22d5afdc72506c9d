/*
 * Checks how a single .csv or .tsv file is surveyed and read: where the header row is, how blank
 * lines, repeated or empty headers and ragged rows are handled, and which SQL type each column
 * gets. Import writes the text into a fresh temp folder and reads every row back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ResultsHistory.Tests
{
    public class CsvImportTests
    {
        static (ExcelImport.SheetInfo Sheet, List<object[]> Rows) Import(string name, string text)
        {
            var dir = Path.Combine(Path.GetTempPath(), "rh-csv-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            var src = ImportFile.Read(new[] { path }, true, CancellationToken.None);
            Assert.True(src.IsCsv);
            var sheet = Assert.Single(src.Sheets);
            var rows = new List<object[]>();
            using (var r = src.Open(sheet, CancellationToken.None))
                while (r.Read()) { var v = new object[r.FieldCount]; r.GetValues(v); rows.Add(v); }
            return (sheet, rows);
        }

        [Fact]
        public void HeaderRowAndColumnTypesAreInferred()
        {
            var (s, rows) = Import("orders.csv",
                "\r\nid,code,amount,ratio,day,at,ok,note\r\n" +
                "1,007,12.50,1e3,2024-01-31,2024-01-31 10:20:30,true,\"a, b\"\r\n" +
                "\r\n" +
                "3000000000,042,-1.125,2.5,2024-02-01,2024-02-01,FALSE,\r\n");
            // HeaderRow counts file lines from 1, so the leading empty line puts the header on 2.
            // The blank line between records is not counted in Rows.
            Assert.Equal(2, s.HeaderRow);
            Assert.Equal(2, s.Rows);
            Assert.Equal("#orders", ImportFile.DefaultTempName(s));
            // 3000000000 is too large for int, and leading zeros keep code as text. 12.50 and
            // -1.125 need 5 digits with 3 after the point, the exponent makes ratio float, and a
            // single time of day makes at datetime2(3).
            Assert.Equal(new[] { "id bigint", "code nvarchar(3)", "amount decimal(5,3)", "ratio float", "day date", "at datetime2(3)", "ok bit", "note nvarchar(4)" },
                s.Columns.Select(c => c.Name + " " + c.SqlType));
            Assert.Equal(new object[] { 1L, "007", 12.50m, 1000.0, new DateTime(2024, 1, 31), new DateTime(2024, 1, 31, 10, 20, 30), true, "a, b" }, rows[0]);
            // The empty last field of this record reads as DBNull.
            Assert.Equal(new object[] { 3000000000L, "042", -1.125m, 2.5, new DateTime(2024, 2, 1), new DateTime(2024, 2, 1), false, DBNull.Value }, rows[1]);
        }

        [Fact]
        public void DuplicateMissingHeadersAndShortRowsInTsv()
        {
            var (s, rows) = Import("t.tsv", "Id\tid\t\tId\n1\t2\n4\t5\t6\t7\t8\n");
            // A header repeated in another case gets its occurrence count, so Id_3 is the third.
            // An empty header, or an extra column that only the data has, is named by its
            // position.
            Assert.Equal(new[] { "Id", "id_2", "column_3", "Id_3", "column_5" }, s.Columns.Select(c => c.Name));
            // The short row is padded with DBNull out to the five columns of the widest row.
            Assert.Equal(new object[] { 1, 2, DBNull.Value, DBNull.Value, DBNull.Value }, rows[0]);
            Assert.Equal(new object[] { 4, 5, 6, 7, 8 }, rows[1]);
        }

        [Fact]
        public void DataInTheFirstRowMeansNoHeader()
        {
            var (s, rows) = Import("n.csv", "2024,x\n2025,y\n");
            // 0 means no header row, so both lines are data.
            Assert.Equal(0, s.HeaderRow);
            Assert.Equal(new[] { "column_1", "column_2" }, s.Columns.Select(c => c.Name));
            Assert.Equal(2, rows.Count);
        }
    }
}
