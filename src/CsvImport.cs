/*
 * Detects column types in a delimited text file, then streams its rows as typed values. Survey
 * opens a Sylvan reader over the in-memory bytes. It takes the first non-blank row as column names
 * when that row holds only text or empty cells. Each later cell goes through Classify and Merge
 * into one Acc per column, and no rows are kept. OpenRows then parses the same bytes again from
 * the start, and CsvRows uses the surveyed SheetInfo to skip the header and blank rows and convert
 * each field by its column's kind, so both passes must be given the same file.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Sylvan.Data.Csv;

namespace ResultsHistory
{
    /// <summary>Streaming CSV/TSV importer. The survey keeps only per-column type accumulators, never the
    /// rows themselves.</summary>
    internal static class CsvImport
    {
        /// <summary>
        /// The FFFFFFF part accepts zero to seven fractional-second digits. These invariant shapes
        /// are tried before the current culture's shapes.
        /// </summary>
        static readonly string[] IsoFormats =
        {
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF",
            "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
            "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss",
        };

        /// <summary>
        /// Built on first use and then cached, so a culture change after that first call is not
        /// picked up.
        /// </summary>
        static string[] _localFormats;
        static string[] LocalFormats { get { return _localFormats ?? (_localFormats = BuildLocalFormats()); } }

        /// <summary>The user's own short-date-and-time shape, tried after the invariant ones.</summary>
        static string[] BuildLocalFormats()
        {
            var di = CultureInfo.CurrentCulture.DateTimeFormat;
            return new[] { di.ShortDatePattern, di.ShortDatePattern + " " + di.ShortTimePattern, di.ShortDatePattern + " " + di.LongTimePattern };
        }

        /// <summary>
        /// Both ISO shapes and local shapes must match the whole string exactly; a string that fits
        /// neither leaves d at its default and returns false.
        /// </summary>
        static bool TryDate(string s, out DateTime d)
        {
            return DateTime.TryParseExact(s, IsoFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                || DateTime.TryParseExact(s, LocalFormats, CultureInfo.CurrentCulture, DateTimeStyles.None, out d);
        }

        /// <summary>Extensions this class claims.</summary>
        public static bool IsCsv(string path)
        {
            // The comparison is lower-cased, so ".CSV" and ".Txt" are also claimed; a path with no
            // extension gives an empty string and is not claimed.
            var ext = Path.GetExtension(path)?.ToLowerInvariant();
            return ext == ".csv" || ext == ".tsv" || ext == ".tab" || ext == ".txt";
        }

        /// <summary>A reader over the file's bytes with no header handling (the survey decides that),
        /// tab-delimited for .tsv and .tab.</summary>
        static CsvDataReader Open(byte[] file, string path)
        {
            var ext = Path.GetExtension(path)?.ToLowerInvariant();
            // Header detection is done by the survey, so the reader treats every row as data. The
            // buffer may grow to 64 MiB for long records.
            var opts = new CsvDataReaderOptions { HasHeaders = false, MaxBufferSize = 64 * 1024 * 1024 };
            if (ext == ".tsv" || ext == ".tab") opts.Delimiter = '\t';

            // Decodes as UTF-8 unless a byte-order mark names another encoding.
            var stream = new MemoryStream(file, writable: false);
            return CsvDataReader.Create(new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true), opts);
        }

        /// <summary>Same question as the xlsx Survey, so the same dialog shows it. The first non-blank row
        /// is taken as the column names when every cell in it is text or empty.</summary>
        public static ExcelImport.SheetInfo Survey(byte[] file, string path, CancellationToken ct)
        {
            var info = new ExcelImport.SheetInfo { Sheet = Path.GetFileName(path), NameHint = Path.GetFileNameWithoutExtension(path) };
            // Cancellation is rethrown so the caller sees it. Any other error becomes Problem, and
            // the partly filled column list is cleared so it is never used.
            try { SurveyFile(file, path, info, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                info.Problem = "Could not be read: " + ExcelImport.FirstLine(ex.Message);
                info.Columns.Clear();
            }
            return info;
        }

        /// <summary>
        /// Per-column accumulator: the merged kind, the longest raw cell, and the widest integer
        /// part and scale seen. FitsInt stays true unless an Integer cell falls outside int's
        /// range.
        /// </summary>
        sealed class Acc { public K Kind; public int MaxLen, IntDigits, Scale; public bool FitsInt = true; }

        static void SurveyFile(byte[] file, string path, ExcelImport.SheetInfo info, CancellationToken ct)
        {
            string[] names = null;
            var accs = new List<Acc>();
            int rawRows = 0;
            bool first = true;
            long rows = 0;

            using (var reader = Open(file, path))
            {
                while (reader.Read())
                {
                    rawRows++;
                    // Checks for cancellation once every 1024 raw rows; the mask 0x3FF is 1023,
                    // and blank rows count too.
                    if ((rawRows & 0x3FF) == 0) ct.ThrowIfCancellationRequested();
                    int w = reader.RowFieldCount;
                    if (IsBlank(reader, w)) continue;

                    if (first)
                    {
                        first = false;
                        bool looksLikeHeaders = true;
                        // Stops at the first cell that is a number, date or boolean. As a result,
                        // a file whose cells are all text always gives up its first non-blank row
                        // as names.
                        for (int i = 0; i < w && looksLikeHeaders; i++)
                        {
                            var k = Classify(reader.GetString(i), out _, out _);
                            looksLikeHeaders = k == K.Empty || k == K.Text;
                        }
                        if (looksLikeHeaders)
                        {
                            // HeaderRow is the 1-based raw row count, blank rows included. CsvRows
                            // counts rows the same way to skip this one.
                            info.HeaderRow = rawRows;
                            names = new string[w];
                            for (int i = 0; i < w; i++)
                            {
                                var h = ExcelImport.HeaderText(reader.GetString(i));
                                // A header that comes back empty is stored as null and later named
                                // column_N.
                                names[i] = h.Length == 0 ? null : h;
                            }
                            continue;
                        }
                    }

                    // Only non-blank data rows are counted; the header row is not.
                    rows++;
                    for (int c = 0; c < w; c++)
                    {
                        var s = reader.GetString(c);
                        var k = Classify(s, out int id, out int sc);
                        while (accs.Count <= c) accs.Add(new Acc());
                        // The accumulator is added before the empty check, so a column that is
                        // always empty still exists, with Kind Empty.
                        if (k == K.Empty) continue;
                        var a = accs[c];
                        a.Kind = Merge(a.Kind, k);
                        a.MaxLen = Math.Max(a.MaxLen, s.Length);
                        a.IntDigits = Math.Max(a.IntDigits, id);
                        a.Scale = Math.Max(a.Scale, sc);
                        // Values that fit long but not int, such as 3000000000, set FitsInt false,
                        // so later reads use long.
                        if (k == K.Integer && !int.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)) a.FitsInt = false;
                    }
                }
            }

            info.Rows = rows;
            // Header and data widths can differ. Data columns past the header get column_N names,
            // and header columns with no data get an empty Acc.
            int width = Math.Max(names != null ? names.Length : 0, accs.Count);
            if (width == 0) { info.Problem = "Empty file."; return; }
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int c = 0; c < width; c++)
            {
                string raw = names != null && c < names.Length ? names[c] : null;
                var a = c < accs.Count ? accs[c] : new Acc();
                string nm = raw ?? "column_" + (c + 1);
                if (nm.Length > 128) nm = nm.Substring(0, 128);
                int attempt = 2;
                // Names are matched without regard to case. If two headers are "Amount" and
                // "amount", the second becomes "amount_2". The base is cut to 120 characters so
                // the suffix fits.
                while (!taken.Add(nm)) { nm = ExcelImport.Truncate(raw ?? "column_" + (c + 1), 120) + "_" + attempt; attempt++; }

                var col = new ExcelImport.Column
                {
                    Ordinal = c, Name = nm, MaxTextLength = a.MaxLen,
                    FitsInt = a.FitsInt, IntDigits = a.IntDigits, Scale = a.Scale,
                };
                switch (a.Kind)
                {
                    case K.Integer: col.Kind = ExcelImport.Kind.Integer; break;
                    // Above a combined 38 digits, for example 30 integer digits plus 10 decimal
                    // places, the column becomes Double instead.
                    case K.Decimal: col.Kind = (a.IntDigits + a.Scale) <= 38 ? ExcelImport.Kind.Decimal : ExcelImport.Kind.Double; break;
                    case K.Double: col.Kind = ExcelImport.Kind.Double; break;
                    case K.Date: col.Kind = ExcelImport.Kind.Date; break;
                    case K.Timestamp: col.Kind = ExcelImport.Kind.Timestamp; break;
                    case K.Boolean: col.Kind = ExcelImport.Kind.Boolean; break;
                    case K.Empty: col.Kind = ExcelImport.Kind.Empty; break;
                    default: col.Kind = ExcelImport.Kind.Text; break;
                }
                info.Columns.Add(col);
            }
        }

        /// <summary>
        /// A row with zero fields counts as blank.
        /// </summary>
        static bool IsBlank(CsvDataReader r, int n)
        {
            for (int i = 0; i < n; i++) if (!string.IsNullOrWhiteSpace(r.GetString(i))) return false;
            return true;
        }

        enum K { Empty, Integer, Decimal, Double, Date, Timestamp, Boolean, Text }

        /// <summary>Decides a raw field's shape. A CSV carries no cell type, so a date with no time part
        /// and no colon is a date; anything else that parses as a date is a timestamp.</summary>
        static K Classify(string s, out int intDigits, out int scale)
        {
            intDigits = 0; scale = 0;
            if (string.IsNullOrWhiteSpace(s)) return K.Empty;
            s = s.Trim();

            if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("false", StringComparison.OrdinalIgnoreCase))
                return K.Boolean;

            // The sign is dropped only for the digit tests and the digit counts; the parse calls
            // still see it.
            var digits = s[0] == '-' || s[0] == '+' ? s.Substring(1) : s;
            // "0.5" has no leading zero because its second character is a dot. "-007" does have
            // one, so it falls through to the date check and usually to Text.
            bool hasLeadingZero = digits.Length > 1 && digits[0] == '0' && char.IsDigit(digits[1]);

            // Leading zeros mean an ID or a code (07, 0042), not a number — typing that DECIMAL(5,0) would
            // silently drop the zeros. It stays text.
            if (!hasLeadingZero && (digits.Length > 0 && char.IsDigit(digits[0]) || digits.StartsWith(".")))
            {
                // intDigits counts every character after the sign, so "-1234" gives 4.
                if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
                { intDigits = digits.Length; return K.Integer; }

                // Reached for fractions and for integers too large for long. For "12.50", whole is
                // "12", so intDigits is 2 and scale is 2. For ".5", intDigits is 0 and scale is 1.
                if (decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _))
                {
                    int dot = digits.IndexOf('.');
                    string whole = dot < 0 ? digits : digits.Substring(0, dot);
                    intDigits = whole.TrimStart('0').Length;
                    scale = dot < 0 ? 0 : digits.Length - dot - 1;
                    return K.Decimal;
                }
                // Catches exponent forms such as "1e5", which the decimal parse rejects because
                // exponents are not allowed there.
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var dv) && !double.IsInfinity(dv))
                    return K.Double;
            }

            DateTime dt;
            if (TryDate(s, out dt))
                return dt.TimeOfDay == TimeSpan.Zero && s.IndexOf(':') < 0 ? K.Date : K.Timestamp;

            return K.Text;
        }

        static K Merge(K column, K cell)
        {
            bool num(K k) => k == K.Integer || k == K.Decimal || k == K.Double;
            // Empty cells never change a column's kind.
            if (column == cell || cell == K.Empty) return column;
            if (column == K.Empty) return cell;
            // Any mix of number kinds widens: Integer with Decimal gives Decimal, and anything
            // with Double gives Double.
            if (num(column) && num(cell)) return (column == K.Double || cell == K.Double) ? K.Double : K.Decimal;
            if ((column == K.Date && cell == K.Timestamp) || (column == K.Timestamp && cell == K.Date)) return K.Timestamp;
            // Every other mismatch, such as Boolean with Integer or Date with a number, makes the
            // column Text.
            return K.Text;
        }

        /// <summary>
        /// Opens the file's parsing reader as an ImportRows, which owns the CsvDataReader and disposes it.
        /// </summary>
        public static ImportRows OpenRows(byte[] file, string path, ExcelImport.SheetInfo info, CancellationToken ct)
        {
            // The new CsvRows owns the reader, which parses the file again from its first byte.
            return new CsvRows(Open(file, path), info, ct);
        }

        /// <summary>Streams the reader's rows into ImportRows, skipping the header row and blank rows.</summary>
        sealed class CsvRows : ImportRows
        {
            readonly CsvDataReader _r;
            int _rowIndex = 0;

            public CsvRows(CsvDataReader r, ExcelImport.SheetInfo info, CancellationToken ct) : base(info, ct) { _r = r; }

            protected override bool ReadRow(object[] values)
            {
                while (_r.Read())
                {
                    _rowIndex++;
                    // Unlike the survey, this checks for cancellation on every raw row.
                    Ct.ThrowIfCancellationRequested();
                    int w = _r.RowFieldCount;
                    // Skips by raw position. This matches the survey because both counts include
                    // blank rows.
                    if (_rowIndex == Info.HeaderRow) continue;
                    if (IsBlank(_r, w)) continue;
                    for (int ci = 0; ci < Info.Columns.Count; ci++)
                    {
                        var col = Info.Columns[ci];
                        // A row shorter than the surveyed width gives null for its missing
                        // columns, and null becomes DBNull.
                        string s = col.Ordinal < w ? _r.GetString(col.Ordinal) : null;
                        values[ci] = Value(col, s);
                    }
                    return true;
                }
                return false;
            }

            static object Value(ExcelImport.Column col, string s)
            {
                if (string.IsNullOrWhiteSpace(s)) return DBNull.Value;
                var t = s.Trim();
                var inv = CultureInfo.InvariantCulture;
                switch (col.Kind)
                {
                    case ExcelImport.Kind.Integer:
                        // FitsInt holds only if every surveyed Integer cell fit int; otherwise the
                        // whole column is read as long.
                        return col.FitsInt ? (object)int.Parse(t, NumberStyles.AllowLeadingSign, inv) : long.Parse(t, NumberStyles.AllowLeadingSign, inv);
                    case ExcelImport.Kind.Decimal:
                        return decimal.Parse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, inv);
                    case ExcelImport.Kind.Double:
                        return double.Parse(t, NumberStyles.Float, inv);
                    case ExcelImport.Kind.Date: TryDate(t, out var d); return d.Date;
                    case ExcelImport.Kind.Timestamp: TryDate(t, out var dt); return dt;
                    // Any value other than "true" (case ignored) becomes false.
                    case ExcelImport.Kind.Boolean: return t.Equals("true", StringComparison.OrdinalIgnoreCase);
                    // Text comes back as the raw field, with surrounding whitespace kept.
                    default: return s;
                }
            }

            protected override void Dispose(bool disposing)
            {
                // The reader is released only on an explicit dispose, before the base class cleans
                // up.
                if (disposing) _r.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
