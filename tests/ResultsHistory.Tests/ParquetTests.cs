/*
 * Writes Parquet files with ParquetSharp into a temporary folder for each test, then imports them
 * and compares the result. Write lays out the row groups and columns. Load takes the one sheet the
 * import reports and drains its reader into object arrays. The tests check the SQL types, notes,
 * problems and values that result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ParquetSharp;
using Xunit;

namespace ResultsHistory.Tests
{
    // Parquet files written here with ParquetSharp, read through ImportFile.Read (ParquetImport's survey) and its Open (the rows).
    public sealed class ParquetTests : IDisposable
    {
        /// <summary>
        /// xUnit makes one instance per test, so each test gets a fresh folder, created by the
        /// constructor and deleted with its contents by Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pq-" + Guid.NewGuid().ToString("N"));

        public ParquetTests() => Directory.CreateDirectory(_dir);
        public void Dispose() => Directory.Delete(_dir, true);

        private sealed class Writer : ILogicalColumnWriterVisitor<bool>
        {
            public Array Values;
            /// <summary>
            /// Values must be an array of exactly the column's element type T, which the visitor
            /// takes from the column writer; any other array makes the cast throw.
            /// </summary>
            public bool OnLogicalColumnWriter<T>(LogicalColumnWriter<T> w) { w.WriteBatch((T[])Values); return true; }
        }

        // One row group per array of column values.
        private string Write(string relative, Column[] cols, Compression codec, params Array[][] groups)
        {
            // Creates the subfolders in relative first, so partition-style paths such as
            // year=2024/city=… can be written.
            string path = Path.Combine(_dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var props = new WriterPropertiesBuilder().Compression(codec).Build())
            using (var file = new ParquetFileWriter(path, cols, props))
            {
                // Each array in groups becomes one row group. Its arrays fill the columns in the
                // order of cols.
                foreach (Array[] group in groups)
                    using (RowGroupWriter rg = file.AppendRowGroup())
                        foreach (Array values in group)
                            using (ColumnWriter cw = rg.NextColumn())
                            using (LogicalColumnWriter lw = cw.LogicalWriter())
                                lw.Apply(new Writer { Values = values });
                // Close writes the file's footer before disposal, without which the file could not
                // be read back.
                file.Close();
            }
            return path;
        }

        /// <summary>
        /// One int column, id, in one row group holding the values 1 and 2.
        /// </summary>
        private string WriteInts(string relative, Compression codec = Compression.Snappy)
            => Write(relative, new Column[] { new Column<int>("id") }, codec, new Array[] { new[] { 1, 2 } });

        private static (ExcelImport.SheetInfo Sheet, List<object[]> Rows) Load(params string[] paths)
        {
            // All paths are surveyed into sheets. This helper expects exactly one, and Single
            // throws otherwise.
            var source = ImportFile.Read(paths, true, CancellationToken.None);
            ExcelImport.SheetInfo sheet = source.Sheets.Single();
            var rows = new List<object[]>();
            // A sheet with a problem is returned with no rows, and its reader is never opened.
            if (sheet.Problem != null) return (sheet, rows);
            using (var reader = source.Open(sheet, CancellationToken.None))
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    // One slot per column; null cells come back as DBNull.Value, as the expected
                    // rows show.
                    reader.GetValues(values);
                    rows.Add(values);
                }
            return (sheet, rows);
        }

        private static string Types(ExcelImport.SheetInfo sheet) => string.Join(", ", sheet.Columns.Select(c => c.Name + " " + c.SqlType));

        [Fact]
        public void OneFile_TypesMappedTextMeasured_RowsAcrossRowGroups()
        {
            // 1230 ticks are 123 microseconds, which the microsecond unit of the at column holds
            // exactly, so the value reads back unchanged.
            var at = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc).AddTicks(1230);
            var cols = new Column[]
            {
                new Column<int>("id"), new Column<ulong?>("big"), new Column<decimal?>("price", LogicalType.Decimal(10, 2)),
                new Column<DateTime?>("at", LogicalType.Timestamp(true, TimeUnit.Micros)), new Column<DateTimeNanos>("at_ns"),
                new Column<Date?>("day"), new Column<TimeSpan?>("t", LogicalType.Time(false, TimeUnit.Millis)),
                new Column<string>("name"), new Column<byte[]>("blob"), new Column<int[]>("tags")
            };
            // at_ns is non-nullable, so a null timestamp is written there as at. t is i × 1500 ms,
            // giving 1500, 3000 and 4500 ms, and blob holds i zero bytes.
            Array[] Group(int[] id, ulong?[] big, decimal?[] price, DateTime?[] ts, Date?[] day, string[] name) => new Array[]
            {
                id, big, price, ts, ts.Select(t => new DateTimeNanos(t ?? at)).ToArray(), day,
                id.Select(i => (TimeSpan?)TimeSpan.FromMilliseconds(i * 1500)).ToArray(), name, id.Select(i => new byte[i]).ToArray(), id.Select(i => new[] { i }).ToArray()
            };
            // Two row groups, of two rows and one, which the reader joins into three rows.
            string path = Write("sales.snappy.parquet", cols, Compression.Snappy,
                Group(new[] { 1, 2 }, new ulong?[] { ulong.MaxValue, null }, new decimal?[] { 12.34m, null }, new DateTime?[] { at, null },
                      new Date?[] { new Date(2024, 2, 29), null }, new[] { "Zoë", null }),
                Group(new[] { 3 }, new ulong?[] { 7 }, new decimal?[] { -0.5m }, new DateTime?[] { at }, new Date?[] { new Date(1999, 12, 31) }, new[] { "Stockholm" }));

            var (sheet, rows) = Load(path);

            Assert.Null(sheet.Problem);
            // The name hint drops the .snappy.parquet ending from sales.snappy.parquet.
            Assert.Equal("sales", sheet.NameHint);
            Assert.Equal(3, sheet.Rows);
            // ulong.MaxValue has 20 digits, hence decimal(20,0). Text and binary are sized by
            // their longest values: Stockholm, 9 characters, and a 3-byte array.
            Assert.Equal("id int, big decimal(20,0), price decimal(10,2), at datetime2(6), at_ns datetime2(7), day date, t time(3), name nvarchar(9), blob varbinary(3)", Types(sheet));
            // The list column tags is left out of both columns and rows, so 9 of the 10 written
            // columns remain.
            Assert.Contains("left out: tags (list)", sheet.Note);
            Assert.Contains("UTC timestamps", sheet.Note);
            Assert.Equal(new object[] { 1, 18446744073709551615m, 12.34m, at, at, new DateTime(2024, 2, 29), TimeSpan.FromMilliseconds(1500), "Zoë", new byte[1] }, rows[0]);
            // Nulls read as DBNull, while at_ns holds at because null was never written to it.
            Assert.Equal(new object[] { 2, DBNull.Value, DBNull.Value, DBNull.Value, at, DBNull.Value, TimeSpan.FromSeconds(3), DBNull.Value, new byte[2] }, rows[1]);
            Assert.Equal(new object[] { 3, 7m, -0.5m, at, at, new DateTime(1999, 12, 31), TimeSpan.FromMilliseconds(4500), "Stockholm", new byte[3] }, rows[2]);
        }

        [Fact]
        public void Folder_PartitionsBecomeColumns_FilesMergedAndWidened()
        {
            string lake = Path.Combine(_dir, "lake");
            // Folder names of the form key=value become columns, and %20 in New%20York is decoded
            // to a space.
            Write(@"lake/year=2024/city=New%20York/part-0.parquet", new Column[] { new Column<short>("id"), new Column<int?>("amount") },
                  Compression.Gzip, new Array[] { new short[] { 1 }, new int?[] { 5 } });
            Write(@"lake/year=2025/city=__HIVE_DEFAULT_PARTITION__/part-1.parquet", new Column[] { new Column<long>("ID"), new Column<decimal?>("amount", LogicalType.Decimal(6, 2)), new Column<string>("year") },
                  Compression.Uncompressed, new Array[] { new[] { 2L }, new decimal?[] { 1.25m }, new[] { "MMXXV" } });
            // A file without the parquet extension sits among the data files and does not disturb
            // the load.
            File.WriteAllText(Path.Combine(lake, "_SUCCESS"), "");

            var (sheet, rows) = Load(lake);

            Assert.Null(sheet.Problem);
            // int beside decimal(6,2) widens to decimal(12,2); the file's own "year" column wins over the folder's.
            Assert.Equal("id bigint, amount decimal(12,2), year nvarchar(5), city nvarchar(8)", Types(sheet));
            Assert.Contains("partition columns from folder names: year, city", sheet.Note);
            // Columns are matched across files regardless of case, so id and ID form one bigint
            // column. The default-partition folder gives a NULL city. The first file lacks a year
            // column, so it gets NULL rather than its folder's 2024.
            Assert.Equal(new object[] { 1L, 5m, DBNull.Value, "New York" }, rows[0]);
            Assert.Equal(new object[] { 2L, 1.25m, "MMXXV", DBNull.Value }, rows[1]);
        }

        [Theory]
        [InlineData("delta", "is a Delta Lake table")]
        [InlineData("iceberg", "is an Apache Iceberg table")]
        [InlineData("lz4", "b.parquet is compressed with LZ4, which can't be read here")]
        [InlineData("zstd", null)]
        [InlineData("clash", "Column \"id\" is int32 in a.parquet but string in b.parquet")]
        public void Refusals_NameTheFormatCodecOrFiles(string kind, string problem)
        {
            // Each case starts from a.parquet, which holds two ints, and then adds what it tests.
            string[] paths = { WriteInts("t/a.parquet") };
            switch (kind)
            {
                // A folder holding _delta_log is refused as a table format rather than read as
                // plain Parquet files.
                case "delta": Directory.CreateDirectory(Path.Combine(_dir, "t", "_delta_log")); paths = new[] { Path.Combine(_dir, "t") }; break;
                case "iceberg":
                    Directory.CreateDirectory(Path.Combine(_dir, "t", "metadata"));
                    // A metadata folder with a .metadata.json file marks the other refused table
                    // format.
                    File.WriteAllText(Path.Combine(_dir, "t", "metadata", "v1.metadata.json"), "{}");
                    paths = new[] { Path.Combine(_dir, "t") }; break;
                case "clash": paths = new[] { paths[0], Write("t/b.parquet", new Column[] { new Column<string>("id") }, Compression.Snappy, new Array[] { new[] { "x" } }) }; break;
                // The second file differs only in codec: LZ4 is refused by file name, while
                // Zstandard is read.
                default: paths = new[] { paths[0], WriteInts("t/b.parquet", kind == "lz4" ? Compression.Lz4 : Compression.Zstd) }; break;
            }

            var (sheet, rows) = Load(paths);

            // A readable pair gives four rows, two from each file.
            if (problem == null) { Assert.Null(sheet.Problem); Assert.Equal(4, rows.Count); }
            else Assert.Contains(problem, sheet.Problem);
        }
    }
}
