using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Sylvan.Data.Excel;

namespace ResultsHistory
{
    /// <summary>
    /// Writes tabs to a real .xlsx with Sylvan's ExcelDataWriter.
    ///
    /// ExcelDataWriter takes a data reader and nothing else, so each sheet is fed through one.
    /// </summary>
    internal static class ExcelExport
    {
        /// <summary>One sheet to write.</summary>
        internal sealed class Sheet
        {
            public string Name;
            public string[] Columns;
            public ColumnKind[] Kinds;
            public string[] Types;               // lower-cased SQL type, parallel to Columns
            public IReadOnlyList<string[]> Rows; // raw strings straight off the result view
        }

        /// <summary>A tab's current result, with the column headers it would export under.</summary>
        public static Sheet Snapshot(HistoryTab t)
        {
            return new Sheet
            {
                Name = t.Label,
                Columns = t.Columns.Select((c, i) => string.IsNullOrEmpty(c) ? "(No column name) " + (i + 1) : c).ToArray(),
                Kinds = t.Kinds.ToArray(),
                Types = t.ColumnTypes.Select(x => (x ?? "").ToLowerInvariant()).ToArray(),
                Rows = t.Rows.ToArray(), // snapshot, so preview edits don't bleed into a running save
            };
        }

        /// <summary>
        /// Writes every sheet to `path`. Numeric and date columns go in as their real type, so Excel sees
        /// numbers and dates rather than text — the inverse of the import. A column with a value that won't
        /// convert falls back to text; the export is best-effort and must not fail on a stray cell.
        /// </summary>
        public static void Write(string path, IList<Sheet> sheets)
        {
            // TruncateStrings has over-long text cut to fit a cell instead of failing the write.
            using (var writer = ExcelDataWriter.Create(path, new ExcelDataWriterOptions { TruncateStrings = true }))
            {
                // The set ignores case because Excel treats sheet names that differ only in case
                // as the same name.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in sheets)
                    using (var r = new SheetReader(s))
                        writer.Write(r, UniqueSheetName(s.Name, used));
            }
        }

        /// <summary>Excel caps a sheet name at 31 chars and rejects [ ] : * ? / \ , and names must be
        /// unique within the workbook.</summary>
        static string UniqueSheetName(string name, HashSet<string> used)
        {
            var bad = new[] { '[', ']', ':', '*', '?', '/', '\\' };
            // Excel also rejects a name that begins or ends with an apostrophe, so apostrophes are
            // trimmed after the substitution, and again after the cut to 31.
            var baseName = new string((name ?? "Sheet").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim('\'');
            if (baseName.Length == 0) baseName = "Sheet";
            if (baseName.Length > 31) baseName = baseName.Substring(0, 31).TrimEnd('\'');
            var candidate = baseName;
            for (int n = 2; !used.Add(candidate); n++)
            {
                var suffix = " (" + n + ")";
                // A 31-character duplicate keeps its first 27 characters plus " (2)". From " (10)"
                // on, it keeps 26 characters.
                candidate = (baseName.Length + suffix.Length > 31 ? baseName.Substring(0, 31 - suffix.Length) : baseName) + suffix;
            }
            return candidate;
        }

        internal enum Target { Text, Long, Decimal, Double, Date }

        internal static Target TargetFor(string serverType)
        {
            switch (serverType)
            {
                // bit exports as a number only when its raw text parses as an integer. Otherwise
                // the column falls back to text.
                case "tinyint": case "smallint": case "int": case "bit": case "bigint": return Target.Long;
                case "decimal": case "numeric": case "money": case "smallmoney": return Target.Decimal;
                case "float": case "real": return Target.Double;
                // Types not listed here, such as time or datetimeoffset, export as text.
                case "datetime": case "date": case "datetime2": case "smalldatetime": return Target.Date;
                default: return Target.Text;
            }
        }

        /// <summary>
        /// The match is case-sensitive, so "null" is ordinary text.
        /// </summary>
        static bool IsNull(string v) { return v == null || v == "NULL"; }

        /// <summary>Converts a raw value to the target's type. Integers and decimals beyond 15 significant
        /// digits, and dates before 1900, don't convert and so stay text.</summary>
        internal static bool TryConvert(Target target, string v, out object value)
        {
            value = null;
            var inv = CultureInfo.InvariantCulture;
            switch (target)
            {
                case Target.Long:
                    long l;
                    // 999999999999999 is 15 nines, Excel's limit of significant digits.
                    // 1234567890123456 has 16 digits and so stays text.
                    if (!long.TryParse(v, NumberStyles.AllowLeadingSign, inv, out l) || Math.Abs((double)l) > 999999999999999d) return false;
                    value = l; return true;
                case Target.Decimal:
                    decimal d;
                    // Digits are counted on the raw text up to any exponent, ignoring leading
                    // zeros: "0.00123" has 3, "1200" has 4 and "-0.0500" has 3.
                    if (!decimal.TryParse(v, NumberStyles.Float, inv, out d) || SignificantDigits(v) > 15) return false;
                    value = d; return true;
                case Target.Double:
                    double x;
                    // Invariant parsing accepts NaN and infinity symbols, which can't be written
                    // as numbers in a cell, so such a column stays text.
                    if (!double.TryParse(v, NumberStyles.Float, inv, out x) || double.IsNaN(x) || double.IsInfinity(x)) return false;
                    value = x; return true;
                case Target.Date:
                    DateTime dt;
                    // This is a lenient invariant parse. Excel's date serials start at 1900, so
                    // earlier dates stay text.
                    if (!DateTime.TryParse(v, inv, DateTimeStyles.None, out dt) || dt.Year < 1900) return false;
                    value = dt; return true;
                default: return false;
            }
        }

        static int SignificantDigits(string v)
        {
            int n = 0; bool seen = false;
            foreach (var c in v)
            {
                if (c == 'E' || c == 'e') break;
                if (!char.IsDigit(c)) continue;
                if (c != '0') seen = true;
                if (seen) n++;
            }
            return n;
        }

        /// <summary>One sheet as a forward-only reader, each column typed by its target.</summary>
        sealed class SheetReader : DbDataReader
        {
            readonly Sheet _s;
            readonly Target[] _target;
            int _row = -1;

            public SheetReader(Sheet s)
            {
                _s = s;
                _target = new Target[s.Columns.Length];
                for (int c = 0; c < _target.Length; c++)
                {
                    var t = TargetFor(s.Types[c]);
                    if (t != Target.Text)
                        // One bad cell must not fail the whole export, so a column with any unconvertible
                        // value goes out as text instead of erroring mid-write.
                        foreach (var row in s.Rows)
                        {
                            string v = c < row.Length ? row[c] : null;
                            object ignore;
                            // Null and "NULL" don't demote a column, but an empty string does. It
                            // fails every conversion, so one "" turns the whole column into text.
                            // This scan reads every row an extra time before writing.
                            if (!IsNull(v) && !TryConvert(t, v, out ignore)) { t = Target.Text; break; }
                        }
                    _target[c] = t;
                }
            }

            string Raw(int c) { return c < _s.Rows[_row].Length ? _s.Rows[_row][c] : null; }

            public override object GetValue(int ordinal)
            {
                var v = Raw(ordinal);
                var t = _target[ordinal];
                // Text columns never write null. A missing cell becomes "", and a literal "NULL"
                // is written as the word.
                if (t == Target.Text) return v ?? "";
                if (IsNull(v)) return DBNull.Value;
                object o;
                // The constructor scan already converted every non-null value of a typed column,
                // so the converted object is what comes back here.
                return TryConvert(t, v, out o) ? o : v;
            }

            /// <summary>
            /// Text columns never report DBNull, which matches GetValue giving them "".
            /// </summary>
            public override bool IsDBNull(int ordinal) { return _target[ordinal] != Target.Text && IsNull(Raw(ordinal)); }

            public override Type GetFieldType(int ordinal)
            {
                switch (_target[ordinal])
                {
                    case Target.Long: return typeof(long);
                    case Target.Decimal: return typeof(decimal);
                    case Target.Double: return typeof(double);
                    case Target.Date: return typeof(DateTime);
                    default: return typeof(string);
                }
            }

            /// <summary>
            /// This is the CLR type name, such as "Int64" or "String", not a SQL type.
            /// </summary>
            public override string GetDataTypeName(int ordinal) { return GetFieldType(ordinal).Name; }

            public override string GetName(int ordinal) { return _s.Columns[ordinal]; }
            /// <summary>
            /// The match is ordinal and case-sensitive, and the result is -1 when the name is
            /// absent.
            /// </summary>
            public override int GetOrdinal(string name) { return Array.IndexOf(_s.Columns, name); }
            public override int FieldCount { get { return _s.Columns.Length; } }
            /// <summary>
            /// _row starts at -1, so the first Read lands on row 0.
            /// </summary>
            public override bool Read() { return ++_row < _s.Rows.Count; }
            public override bool NextResult() { return false; }
            public override bool HasRows { get { return _s.Rows.Count > 0; } }
            public override bool IsClosed { get { return false; } }
            public override int RecordsAffected { get { return -1; } }
            public override int Depth { get { return 0; } }
            public override object this[int ordinal] { get { return GetValue(ordinal); } }
            public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
            public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }

            /// <summary>
            /// Invariant culture means typed values read back as strings don't depend on the user's
            /// locale.
            /// </summary>
            public override string GetString(int ordinal) { return Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture); }
            public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture); }
            public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture); }
            public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture); }
            public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture); }
            public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture); }
            public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture); }
            public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture); }
            public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture); }
            public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture); }
            public override char GetChar(int ordinal) { return GetString(ordinal)[0]; }
            public override Guid GetGuid(int ordinal) { return Guid.Parse(GetString(ordinal)); }

            public override int GetValues(object[] values)
            {
                int n = Math.Min(values.Length, FieldCount);
                for (int i = 0; i < n; i++) values[i] = GetValue(i);
                return n;
            }

            public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }
            public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
            {
                var s = GetString(ordinal);
                if (buffer == null) return s.Length;
                // This copies what remains after dataOffset, capped at length, so a 4-character
                // value at offset 2 with length 10 copies 2. A null buffer asks for the full
                // length instead.
                int n = (int)Math.Max(0, Math.Min(length, s.Length - dataOffset));
                s.CopyTo((int)dataOffset, buffer, bufferOffset, n);
                return n;
            }
        }
    }
}
