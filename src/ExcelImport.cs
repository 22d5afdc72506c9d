using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Sylvan.Data.Excel;

namespace ResultsHistory
{
    /// <summary>
    /// One worksheet read out for SQL Server, ready to become a temp table.
    ///
    /// The first non-blank row is the header when all of its cells are text; the
    /// non-blank rows after it are data. Columns are mapped by ordinal, and each
    /// column's SQL type is inferred from the values it holds.
    /// </summary>
    internal static class ExcelImport
    {
        private const double MaxExactInteger = 9007199254740992.0;   // 2^53: the cell value is a double, so integers beyond this are not exact

        // what each cell is
        public enum Kind
        {
            Empty,
            Integer,
            Double,
            Decimal,
            Date,
            Timestamp,
            Time,
            Boolean,
            Text,
            Memo,    // variable-length text or binary whose SQL type is set by SqlTypeOverride
            Fixed    // a fixed-size value whose SQL type is set by SqlTypeOverride
        }

        public sealed class Column
        {
            public int Ordinal        { get; set; }
            public string Name        { get; set; }
            public Kind Kind          { get; set; }
            public int MaxTextLength  { get; set; }
            public int IntDigits      { get; set; }
            public int Scale          { get; set; }
            public string Letter      => ExcelImport.Letter(Ordinal);

            /// <summary>A SQL type that replaces the one inferred from the data.</summary>
            public string SqlTypeOverride { get; set; }

            public string SqlType
            {
                get
                {
                    if (SqlTypeOverride != null) return SqlTypeOverride;
                    switch (Kind)
                    {
                        case Kind.Integer:
                            return FitsInt ? "int" : "bigint";

                        case Kind.Double:
                            return "float";

                        case Kind.Decimal:
                            // A precision of 0 is not valid, so it is kept at 1 or more. For
                            // example, IntDigits 5 and Scale 2 give decimal(7,2).
                            return $"decimal({Math.Max(1, IntDigits + Scale)},{Scale})";

                        case Kind.Date:
                            return "date";

                        case Kind.Timestamp:
                            return "datetime2(3)";

                        case Kind.Time:
                            return "time(3)";

                        case Kind.Boolean:
                            return "bit";

                        case Kind.Empty:      // a column with no values at all; SQL can call this anything
                            return "nvarchar(255)";

                        default:
                            // 4000 is the largest fixed nvarchar length. A column whose longest
                            // value is 4001 characters gets nvarchar(max).
                            return MaxTextLength <= 4000 ? $"nvarchar({Math.Max(1, MaxTextLength)})" : "nvarchar(max)";
                    }
                }
            }

            /// <summary>The Type reported for the column by GetFieldType, when set.</summary>
            public Type ClrType { get; set; }

            /// <summary>Where the column came from, shown instead of the column letter when set.</summary>
            public string Source { get; set; }

            public string SourceText => Source ?? Letter;

            /// <summary>False when a whole-number column holds values outside the int range.</summary>
            public bool FitsInt { get; set; } = true;
        }

        public sealed class SheetInfo
        {
            public string               Sheet;
            public string               NameHint;
            public int                  HeaderRow;
            public long                 Rows;
            public List<Column>         Columns = new List<Column>();
            public string               Problem;      // null when loadable
            public string               Note;
            public object               Tag;
            public bool                 Loadable => Problem == null;
        }

        // ------------------------------------------------------------------
        // Workbook kind, from the extension alone

        public static ExcelWorkbookType WorkbookType(string path)
        {
            switch (System.IO.Path.GetExtension(path)?.ToLowerInvariant())
            {
                case ".xlsx":
                case ".xlsm":
                case ".xltx":
                case ".xltm":
                    return ExcelWorkbookType.ExcelXml;

                case ".xlsb":
                    return ExcelWorkbookType.ExcelBinary;

                case ".xls":
                    return ExcelWorkbookType.Excel;

                default:
                    return ExcelWorkbookType.Unknown;
            }
        }

        private static ExcelDataReaderOptions ReaderOptions()
        {
            return new ExcelDataReaderOptions
            {
                // the layout is ours to find, so Sylvan must not header or type anything first
                Schema = ExcelSchema.NoHeaders,

                // hidden rows still carry data; hidden sheets are not offered
                ReadHiddenRows = true,
                ReadHiddenWorksheets = false
            };
        }

        // opens a reader over a workbook held in memory
        public static ExcelDataReader Open(byte[] file, ExcelWorkbookType type)
        {
            return ExcelDataReader.Create(new MemoryStream(file, writable: false), type, ReaderOptions());
        }

        // ------------------------------------------------------------------
        // Look: what is in a sheet, without holding its rows

        public static List<SheetInfo> Survey(byte[] file, ExcelWorkbookType type, CancellationToken ct)
        {
            var list = new List<SheetInfo>();

            using (var book = Open(file, type))
            {
                // The names are copied first, so the loop does not enumerate the reader's
                // collection while TryOpenWorksheet switches sheets.
                foreach (var sheet in book.WorksheetNames.ToList())
                {
                    ct.ThrowIfCancellationRequested();

                    var info = new SheetInfo { Sheet = sheet };
                    try
                    {
                        if (!book.TryOpenWorksheet(sheet))
                            info.Problem = "The sheet could not be opened.";
                        else
                            SurveySheet(book, info, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the whole survey rather than being recorded as one
                        // sheet's problem.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        info.Problem = "Could not be read: " + FirstLine(ex.Message);
                        // A sheet that fails partway keeps no partly built columns.
                        info.Columns.Clear();
                    }

                    list.Add(info);
                }
            }

            return list;
        }

        /// <summary>
        /// Reads the sheet once without holding its rows: the first non-blank row is the
        /// header when every cell in it is text or blank; every other non-blank row is
        /// data, measured for each column's kind and width.
        /// </summary>
        private static void SurveySheet(ExcelDataReader reader, SheetInfo info, CancellationToken ct)
        {
            string[] header = new string[0];
            var types = new List<Kind>();               // the widest type each column has been
            var widths = new List<int>();
            var fits = new List<bool>();
            int right = -1;
            bool first = true;
            long rows = 0;

            while (reader.Read())
            {
                // This checks cancellation only when the data-row count is a multiple of 1024.
                // While the count is still 0, that means every blank row and the header row.
                if ((rows & 1023) == 0) ct.ThrowIfCancellationRequested();

                if (IsBlank(reader)) continue;

                // the first non-blank row is the header when every cell in it is text or blank
                if (first)
                {
                    first = false;
                    bool allText = true;
                    for (int c = reader.RowFieldCount - 1; c >= 0 && allText; c--)
                    {
                        var k = CellKind(reader, c);
                        allText = k == Kind.Empty || k == Kind.Text;
                    }
                    if (allText)
                    {
                        // HeaderRow stays 0 when no header was found. Every later test, and the
                        // skip in SheetReader, reads 0 that way.
                        info.HeaderRow = reader.RowNumber;
                        header = new string[reader.RowFieldCount];
                        for (int c = 0; c < header.Length; c++)
                            header[c] = CellKind(reader, c) == Kind.Empty ? null : HeaderText(reader.GetString(c));
                        // The header row adds nothing to the row count, kinds or widths.
                        continue;
                    }
                }

                rows++;
                for (int i = 0; i < reader.RowFieldCount; i++)
                {
                    var cell = CellKind(reader, i);
                    if (cell == Kind.Empty) continue;

                    while (types.Count <= i)
                    {
                        types.Add(Kind.Empty);
                        widths.Add(0);
                        fits.Add(true);
                    }
                    types[i] = Merge(types[i], cell);
                    // The width is measured on the text form, even for columns that end up
                    // numeric. It only sets the nvarchar size when the column merges to Text. For
                    // example, 1234.5 counts as 6 and a date counts as 10.
                    widths[i] = Math.Max(widths[i], Text(reader, i, cell).Length);
                    // an Excel number can be whole and still outside an int's range;
                    // those columns become bigint instead of int.
                    if (cell == Kind.Integer)
                    {
                        double v = reader.GetDouble(i);
                        // Only whole numbers reach here. Any one value outside the int range moves
                        // the whole column to bigint.
                        if (v < int.MinValue || v > int.MaxValue) fits[i] = false;
                    }
                    right = Math.Max(right, i);
                }
            }

            info.Rows = rows;

            // A sheet is empty only with no header and no data. A header with no data rows still
            // gives columns.
            if (info.HeaderRow == 0 && right < 0)
            {
                info.Problem = "Empty sheet.";
                return;
            }

            // a value right of the last header cell means the sheet is not one table
            int headerWidth = Array.FindLastIndex(header, h => h != null) + 1;
            // Data is only allowed under header columns. With headers in A to C (headerWidth 3), a
            // value in D (right 3) rejects the sheet. Blank header cells inside that width are
            // allowed.
            if (info.HeaderRow != 0 && right >= headerWidth)
            {
                info.Problem = $"Not laid out as a table: values in column {Letter(right)}, right of the header row (row {info.HeaderRow}).";
                return;
            }

            // a column with neither a header nor data is left out
            int width = info.HeaderRow != 0 ? headerWidth : right + 1;
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < width; i++)
            {
                string name = i < header.Length ? header[i] : null;
                Kind kind = i < types.Count ? types[i] : Kind.Empty;

                if (name == null && kind == Kind.Empty)
                {
                    continue;
                }

                name = name ?? "column_" + Letter(i);

                if (name.Length > 128) name = name.Substring(0, 128);
                // Names are compared ignoring case, so "Total" and "TOTAL" count as duplicates.
                while (!used.Add(name))
                    name = Truncate(name, 120 - Letter(i).Length) + "_column_" + Letter(i); // make it unique

                info.Columns.Add(new Column
                {
                    Ordinal = i,
                    Name = name,
                    Kind = kind,
                    MaxTextLength = i < widths.Count ? widths[i] : 0,
                    FitsInt = i >= fits.Count || fits[i]
                });
            }

            if (info.Columns.Count == 0)
                info.Problem = "No columns found.";
        }

        private static Kind CellKind(ExcelDataReader reader, int i)
        {
            switch (reader.GetExcelDataType(i))
            {
                case ExcelDataType.String:
                    return string.IsNullOrWhiteSpace(reader.GetString(i)) ? Kind.Empty : Kind.Text;

                case ExcelDataType.Boolean:
                    return Kind.Boolean;

                case ExcelDataType.DateTime:
                    return DateTimeOf(reader, i).TimeOfDay == TimeSpan.Zero ? Kind.Date : Kind.Timestamp;

                case ExcelDataType.Numeric:
                    double v = reader.GetDouble(i);

                    // the number format is the difference between April 1 and 04.01
                    var format = reader.GetFormat(i)?.Kind;

                    switch (format)
                    {
                        case FormatKind.Date:
                            return DateTimeOf(reader, i).TimeOfDay == TimeSpan.Zero ? Kind.Date : Kind.Timestamp;

                        case FormatKind.Time:
                            // A time format is taken as a time of day only for fractions of a day.
                            // At 1 or more the value falls through and is treated as a plain
                            // number.
                            if (v >= 0 && v < 1) return Kind.Time;   // an "hours worked" count is a number, not a 26h01 time
                            break;
                    }

                    // A whole value counts as Integer only while a double still holds it exactly.
                    // Past 2^53 it stays Double.
                    if (v == Math.Floor(v) && Math.Abs(v) <= MaxExactInteger)
                        return Kind.Integer;

                    return Kind.Double;
            }

            return Kind.Empty;
        }

        private static Kind Merge(Kind column, Kind cell)
        {
            // Merge gives the same result in either order. Empty never changes a column, Integer
            // with Double gives Double, Date with Timestamp gives Timestamp, and any other pair,
            // such as Time with Integer, gives Text.
            if (column == cell || cell == Kind.Empty) return column;
            if (column == Kind.Empty)                 return cell;

            if ((column == Kind.Integer && cell == Kind.Double) ||
                (column == Kind.Double  && cell == Kind.Integer))
                return Kind.Double;

            if ((column == Kind.Date && cell == Kind.Timestamp) ||
                (column == Kind.Timestamp && cell == Kind.Date))
                return Kind.Timestamp;

            return Kind.Text;                                    // mixed kinds go over as text
        }

        /// <summary>
        /// The cell's value as text: numbers in round-trip form, dates and times in
        /// ISO form, booleans as TRUE or FALSE.
        /// </summary>
        private static string Text(ExcelDataReader reader, int i, Kind cell)
        {
            switch (cell)
            {
                case Kind.Integer:
                case Kind.Double:
                    // "R" gives text that parses back to the same double, whatever the current
                    // culture.
                    return reader.GetDouble(i).ToString("R", CultureInfo.InvariantCulture);

                case Kind.Date:
                case Kind.Timestamp:
                    var v = DateTimeOf(reader, i);
                    string format = cell == Kind.Date ? "yyyy-MM-dd"
                                  : v.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss"
                                  : "yyyy-MM-dd HH:mm:ss.fff";
                    return v.ToString(format, CultureInfo.InvariantCulture);

                case Kind.Time:
                    return TimeOf(reader, i).ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);

                case Kind.Boolean:
                    return reader.GetBoolean(i) ? "TRUE" : "FALSE";

                default:
                    return reader.GetString(i);
            }
        }

        // header text, trimmed and with its whitespace collapsed to single spaces
        public static string HeaderText(string text)
        {
            // Splitting on an empty separator array splits on any whitespace. For example, "  Unit
            // \t price " becomes "Unit price".
            return string.Join(" ", (text ?? "").Split(new char[0], StringSplitOptions.RemoveEmptyEntries));
        }

        private static DateTime DateTimeOf(ExcelDataReader reader, int i)
        {
            // an Excel serial carries floating-point error; rounding to the millisecond
            // keeps it within a datetime2(3)
            var t = reader.GetDateTime(i);
            // Ticks are 100 ns, so 10000 ticks make one millisecond and adding 5000 rounds half
            // up. For example, 12:00:00.0004999 becomes 12:00:00.000 and 12:00:00.0005 becomes
            // 12:00:00.001.
            return new DateTime((t.Ticks + 5000) / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond, DateTimeKind.Unspecified);
        }

        private static TimeSpan TimeOf(ExcelDataReader reader, int i)
        {
            // rounded to the millisecond and kept below 24 hours, which a SQL Server time cannot reach
            long milliseconds = (long)Math.Round(reader.GetDouble(i) * 86400000d);
            // 863999990000 ticks is 86,399,999 ms, which is 23:59:59.999. A fraction such as
            // 0.9999999999 rounds to 86,400,000 ms, and without the cap it would become 24:00:00.
            long ticks = Math.Min(milliseconds * TimeSpan.TicksPerMillisecond, 863999990000L);   // <= ~24h-0.001s
            return TimeSpan.FromTicks(ticks);
        }

        private static bool IsBlank(ExcelDataReader reader)
        {
            for (int i = 0; i < reader.RowFieldCount; i++)
                if (CellKind(reader, i) != Kind.Empty) return false;

            return true;
        }

        // ------------------------------------------------------------------
        // Rows, streamed for the load: one row read at a time, converted to the value
        // the column will hold.

        public sealed class SheetReader : ImportRows
        {
            private readonly ExcelDataReader _r;

            public SheetReader(ExcelDataReader reader, SheetInfo info, CancellationToken ct)
                : base(info, ct)
            {
                _r = reader;
                // The load needs the sheet from its first row again, because the survey has
                // already read past it.
                if (!_r.TryOpenWorksheet(info.Sheet))
                    throw new InvalidDataException("The sheet could not be opened again.");
            }

            protected override void Dispose(bool disposing)
            {
                // SheetReader owns the reader it is given and closes it with itself.
                if (disposing) _r.Dispose();
                base.Dispose(disposing);
            }

            protected override bool ReadRow(object[] values)
            {
                while (_r.Read())
                {
                    Ct.ThrowIfCancellationRequested();
                    // These are the same rows the survey skipped: the header row and blank rows.
                    // Loaded rows therefore line up with the surveyed columns and count.
                    if (_r.RowNumber == Info.HeaderRow || IsBlank(_r)) continue;

                    for (int c = 0; c < Info.Columns.Count; c++)
                        values[c] = Value(Info.Columns[c]);
                    return true;
                }
                return false;
            }

            private object Value(Column col)
            {
                int i = col.Ordinal;
                // A row can end before this ordinal. The missing cells load as NULL, like blank
                // ones.
                var kind = i < _r.RowFieldCount ? CellKind(_r, i) : Kind.Empty;
                if (kind == Kind.Empty) return DBNull.Value;

                switch (col.Kind)
                {
                    case Kind.Integer:
                        // Every non-empty cell in an Integer column was whole and within 2^53
                        // during the survey, so the cast drops nothing. FitsInt chooses between
                        // int and long.
                        return col.FitsInt ? (int)_r.GetDouble(i) : (object)(long)_r.GetDouble(i);

                    case Kind.Double:
                        return _r.GetDouble(i);

                    case Kind.Date:
                        return DateTimeOf(_r, i).Date;

                    case Kind.Timestamp:
                        return DateTimeOf(_r, i);

                    case Kind.Time:
                        return TimeOf(_r, i);

                    case Kind.Boolean:
                        return _r.GetBoolean(i);

                    // A Text column can hold cells of other kinds. Each is converted with its own
                    // kind, so the number 12.5 loads as "12.5" and a boolean loads as "TRUE".
                    default:
                        return Text(_r, i, kind);
                }
            }
        }

        // ------------------------------------------------------------------
        // Temp table naming and DDL

        // a temp table name made from the sheet name: letters and digits are kept,
        // each run of anything else becomes one underscore
        public static string DefaultTempName(string sheet)
        {
            var identifier = new StringBuilder("#");
            bool gap = false;
            foreach (char c in sheet ?? "")
            {
                if (char.IsLetterOrDigit(c))
                {
                    identifier.Append(c);
                    gap = false;
                }
                else if (!gap && identifier.Length > 1)       // no leading or doubled separators
                {
                    identifier.Append('_');
                    gap = true;
                }
            }

            // A single # means the sheet name had no letters or digits, so #Sheet is used instead.
            // For example, "Sales 2023 (Q1)" becomes "#Sales_2023_Q1".
            string name = identifier.ToString().TrimEnd('_');
            if (name.Length <= 1) name = "#Sheet";
            return name.Length <= 100 ? name : name.Substring(0, 100);
        }

        public static string ValidateTempName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Enter a temp table name.";
            if (name != name.Trim()) return "Remove the spaces at the start or end.";
            if (!name.StartsWith("#")) return "Temp table names must start with #. Only temp tables can be created.";
            // This test comes before the length checks, so "##" gets this message rather than a
            // generic one.
            if (name.StartsWith("##")) return "Global temp tables (##) are visible to other sessions; use a single #.";
            if (name.Length < 2) return "Add a name after the #.";
            // 116 characters is SQL Server's limit for a local temp table name.
            if (name.Length > 116) return "Temp table names can be at most 116 characters.";
            if (name.Any(char.IsControl)) return "The name contains a control character.";
            return null;
        }

        // quotes an identifier for SQL Server
        public static string Quote(string identifier)
        {
            // Doubling ] keeps a name like "a]b" as one identifier: [a]]b].
            return "[" + identifier.Replace("]", "]]") + "]";
        }

        public static string Literal(string s)
        {
            // The N prefix keeps the literal Unicode, and doubled quotes keep "O'Neil" as one
            // string.
            return "N'" + s.Replace("'", "''") + "'";
        }

        public static string CreateTableSql(string tempName, IEnumerable<Column> columns)
        {
            // Every column allows NULL, because blank and missing cells load as DBNull.
            return "CREATE TABLE " + Quote(tempName) + " (" +
                   string.Join(", ", columns.Select(c => Quote(c.Name) + " " + c.SqlType + " NULL")) + ");";
        }

        // A column letter, as Excel writes them: A, B, ... Z, AA ...
        public static string Letter(int ordinal)
        {
            string letters = "";
            // Column letters are bijective base 26, with no zero digit, so each step works from n
            // - 1. Ordinal 0 gives A, 25 gives Z, 26 gives AA and 701 gives ZZ.
            for (int n = ordinal + 1; n > 0; n = (n - 1) / 26)
                letters = (char)('A' + (n - 1) % 26) + letters;

            return letters;
        }

        internal static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, Math.Max(0, max));

        public static string FirstLine(string text)
        {
            int cut = (text ?? "").IndexOfAny(new[] { '\r', '\n' });
            // Null text passes through as null.
            return cut >= 0 ? text.Substring(0, cut).TrimEnd() : text;
        }
    }

    /// <summary>
    /// The common DbDataReader surface over a streamed row source: ordinals and names,
    /// types, values and the typed getters. Rows are read one at a time, in order.
    /// </summary>
    internal abstract class ImportRows : DbDataReader
    {
        protected readonly ExcelImport.SheetInfo Info;
        protected readonly CancellationToken Ct;
        private readonly object[] _values;
        private long _rows;

        protected abstract bool ReadRow(object[] values);

        /// <summary>
        /// Interlocked keeps the 64-bit count whole when another thread reads it during a load.
        /// </summary>
        public long RowsRead => Interlocked.Read(ref _rows);

        protected ImportRows(ExcelImport.SheetInfo info, CancellationToken ct)
        {
            Info = info;
            Ct = ct;
            // There is one slot per surveyed column, filled in column order by ReadRow.
            _values = new object[info.Columns.Count];
        }

        public override bool Read()
        {
            if (!ReadRow(_values)) return false;
            Interlocked.Increment(ref _rows);
            return true;
        }

        public override int FieldCount => _values.Length;
        public override object GetValue(int ordinal) => _values[ordinal];
        public override bool IsDBNull(int ordinal) => _values[ordinal] is DBNull;

        public override string GetName(int ordinal) => Info.Columns[ordinal].Name;
        /// <summary>
        /// This matches names ignoring case, like the uniqueness check that made them.
        /// </summary>
        public override int GetOrdinal(string name) => Info.Columns.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public override System.Type GetFieldType(int ordinal)
        {
            var col = Info.Columns[ordinal];
            // A set ClrType takes precedence over the type inferred from Kind.
            if (col.ClrType != null) return col.ClrType;
            switch (col.Kind)
            {
                case ExcelImport.Kind.Integer:   return col.FitsInt ? typeof(int) : typeof(long);
                case ExcelImport.Kind.Double:    return typeof(double);
                case ExcelImport.Kind.Decimal:   return typeof(decimal);
                case ExcelImport.Kind.Date:
                case ExcelImport.Kind.Timestamp: return typeof(DateTime);
                case ExcelImport.Kind.Time:      return typeof(TimeSpan);
                case ExcelImport.Kind.Boolean:   return typeof(bool);
                default:                         return typeof(string);
            }
        }

        public override string GetDataTypeName(int ordinal) => Info.Columns[ordinal].SqlType;

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, _values.Length);
            Array.Copy(_values, values, n);
            return n;
        }

        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool GetBoolean(int ordinal) => (bool)_values[ordinal];
        public override byte GetByte(int ordinal) => Convert.ToByte(_values[ordinal]);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var src = _values[ordinal] as byte[] ?? throw new InvalidCastException("Not a binary value.");
            // With a null buffer, this reports the whole length of the value instead of copying.
            if (buffer == null) return src.Length;

            // The copy is limited to what remains after dataOffset, and never drops below zero.
            int n = (int)Math.Max(0, Math.Min(length, src.Length - dataOffset));
            if (n > 0) Array.Copy(src, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override char GetChar(int ordinal) => Convert.ToChar(_values[ordinal]);

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            throw new NotSupportedException();
        }

        public override DateTime GetDateTime(int ordinal) => (DateTime)_values[ordinal];
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(_values[ordinal]);
        public override double GetDouble(int ordinal) => Convert.ToDouble(_values[ordinal]);
        public override float GetFloat(int ordinal) => Convert.ToSingle(_values[ordinal]);
        public override Guid GetGuid(int ordinal) => (Guid)_values[ordinal];
        public override short GetInt16(int ordinal) => Convert.ToInt16(_values[ordinal]);
        public override int GetInt32(int ordinal) => Convert.ToInt32(_values[ordinal]);
        public override long GetInt64(int ordinal) => Convert.ToInt64(_values[ordinal]);
        public override string GetString(int ordinal) => Convert.ToString(_values[ordinal], CultureInfo.InvariantCulture);

        /// <summary>
        /// This comes from the surveyed data-row count, not from reading ahead.
        /// </summary>
        public override bool HasRows => Info.Rows > 0;
        public override bool IsClosed => false;
        public override int RecordsAffected => -1;
        public override int Depth => 0;
        public override bool NextResult() => false;
        public override System.Collections.IEnumerator GetEnumerator() => new DbEnumerator(this);
    }
}
