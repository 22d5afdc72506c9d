#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Parquet;
using Parquet.Data;
using Parquet.Meta;
using Parquet.Schema;

namespace ResultsHistory
{
    // Parquet (.parquet / .parq / .pq): one file, several files, or a folder of them (Spark, Databricks or Synapse output included).
    // Folders below the chosen one are searched as well, and key=value folder names become columns ("Location=New%20York" gives a
    // column Location holding New York). The columns are the union of all files' columns; two files disagreeing about a column's type
    // in a way that can't be widened is an error. Uncompressed, Snappy, Gzip and Zstd files load; other codecs are reported. Text and
    // binary columns can be measured to size the destination. Delta Lake and Iceberg tables are refused. While reading rows, files are
    // opened one at a time and one row group is decoded at a time.
    internal static class ParquetImport
    {
        // Apache Hive writes this for folders whose values were null, mainly in Spark and Hive tables.
        private const string HiveDefaultPartition = "__HIVE_DEFAULT_PARTITION__";

        private static readonly string[] Extensions = { ".parquet", ".parq", ".pq" };

        /// <summary>
        /// Shared between columns and files; change it only through With.
        /// </summary>
        private sealed class PType          // what a Parquet type becomes
        {
            public T T;
            public int Precision;           // decimal precision, or fractional-second digits for datetime2 / time
            public int Scale;
            public bool Utc;                // timestamp adjusted to UTC
            public string Source;           // "timestamp (UTC)" — explanations to the user
            // A changed copy; a PType may be shared between columns.
            public PType With(Action<PType> change)
            {
                // A shallow copy is enough, since every field is a value or a string.
                PType copy = (PType)MemberwiseClone();
                change(copy);
                return copy;
            }
        }

        /// <summary>
        /// The integer members must stay together and in widening order: IsInteger tests a range,
        /// and Merge keeps the larger of two integers.
        /// </summary>
        private enum T
        {
            Bit, TinyInt, SmallInt, Int, BigInt, UBigInt,
            Real, Float, Decimal,
            Date, DateTime2, Time, Guid, Text, Binary
        }

        private sealed class Part    // one file
        {
            public string Path;
            public long Rows;                  // from its footer
            /// <summary>
            /// Filled once per file, so each row copies these instead of parsing folder text again.
            /// </summary>
            public object[] PartitionValues;   // one per folder-derived column; DBNull where the value is missing or the null marker
            public string[] PartitionText;     // the raw folder values, same order; null where missing or the null marker
        }

        private sealed class OutCol
        {
            public string SourceName;
            public PType Type;
            public int MaxLen;                 // longest text / binary value to date
            public string FirstFile;           // for explanations only
            /// <summary>
            /// Also the index into Part.PartitionValues and PartitionText.
            /// </summary>
            public int PartitionIndex = -1;     // -1: read from the file; otherwise a folder-derived column
        }

        private sealed class ParquetSet
        {
            public List<Part> Files;
            public List<OutCol> Cols;
        }

        private sealed class UnsupportedCodecException : IOException
        {
            public UnsupportedCodecException(string m) : base(m) { }
        }

        /// <summary>
        /// Per process: the codec switch is tried once, by the first reader opened.
        /// </summary>
        private static bool _codecsChecked;
        private static bool _managedZstd;      // Zstd files can be read

        public static bool IsParquet(string path)
            => Extensions.Contains(Path.GetExtension(path)?.ToLowerInvariant());

        // ---------------------------------------------------------------------
        //  Mapping to SQL types
        // ---------------------------------------------------------------------

        private static bool IsInteger(T t) => t >= T.TinyInt && t <= T.UBigInt;

        /// <summary>
        /// Largest number of decimal digits each integer type can hold; uint64 reaches 20. Used as
        /// the integer part when an integer column folds into a decimal.
        /// </summary>
        private static int Digits(T t) => t == T.TinyInt ? 3 : t == T.SmallInt ? 5 : t == T.Int ? 10 : t == T.BigInt ? 19 : 20;

        private static PType TypeOf(DataField f, out string why)
        {
            why = null;
            Type t = Nullable.GetUnderlyingType(f.ClrType) ?? f.ClrType;
            if (f is DecimalDataField d)
            {
                if (d.Precision > 38) { why = "decimal(" + d.Precision + "," + d.Scale + ") is wider than SQL Server's decimal(38)"; return null; }
                // Decimals must come back as System.Decimal; anything else is reported.
                if (t != typeof(decimal)) { why = "decimal type not supported"; return null; }
                // SQL Server decimal needs a precision of at least 1.
                return new PType { T = T.Decimal, Precision = Math.Max(1, d.Precision), Scale = d.Scale, Source = "decimal(" + d.Precision + "," + d.Scale + ")" };
            }
            // Milliseconds keep 3 digits, microseconds 6; Int96 and nanosecond timestamps get datetime2's 7.
            if (f is DateTimeDataField dt)
            {
                if (dt.DateTimeFormat == DateTimeFormat.Date) return new PType { T = T.Date, Source = "date" };
                int scale = dt.DateTimeFormat == DateTimeFormat.Impala ? 7 : dt.Unit == DateTimeTimeUnit.Millis ? 3 : dt.Unit == DateTimeTimeUnit.Micros ? 6 : 7;
                return new PType { T = T.DateTime2, Precision = scale, Utc = dt.IsAdjustedToUTC, Source = "timestamp" + (dt.IsAdjustedToUTC ? " (UTC)" : "") };
            }
            if (f is TimeSpanDataField ts)
                return new PType { T = T.Time, Precision = ts.TimeSpanFormat == TimeSpanFormat.MilliSeconds ? 3 : 6, Source = "time" };
            // Unsigned types widen to the next signed one; uint64 becomes decimal(20,0).
            if (t == typeof(bool)) return new PType { T = T.Bit, Source = "boolean" };
            // SQL Server tinyint holds only 0 to 255, so a signed byte needs smallint.
            if (t == typeof(sbyte)) return new PType { T = T.SmallInt, Source = "int8" };
            if (t == typeof(byte)) return new PType { T = T.TinyInt, Source = "uint8" };
            if (t == typeof(short)) return new PType { T = T.SmallInt, Source = "int16" };
            if (t == typeof(ushort)) return new PType { T = T.Int, Source = "uint16" };
            if (t == typeof(int)) return new PType { T = T.Int, Source = "int32" };
            if (t == typeof(uint)) return new PType { T = T.BigInt, Source = "uint32" };
            if (t == typeof(long)) return new PType { T = T.BigInt, Source = "int64" };
            if (t == typeof(ulong)) return new PType { T = T.UBigInt, Source = "uint64" };
            if (t == typeof(float)) return new PType { T = T.Real, Source = "float" };
            if (t == typeof(double)) return new PType { T = T.Float, Source = "double" };
            if (t == typeof(decimal)) return new PType { T = T.Decimal, Precision = 38, Scale = 18, Source = "decimal" };
            if (t == typeof(DateTime)) return new PType { T = T.DateTime2, Precision = 7, Source = "timestamp" };
            if (t == typeof(TimeSpan)) return new PType { T = T.Time, Precision = 7, Source = "time" };
            if (t == typeof(Guid)) return new PType { T = T.Guid, Source = "uuid" };
            if (t == typeof(string)) return new PType { T = T.Text, Source = "string" };
            if (t == typeof(byte[])) return new PType { T = T.Binary, Source = "binary" };
            why = t.Name + " values are not supported";
            return null;
        }

        // The promotions Spark / Hive readers do: integers widen, decimal scale = max, integer-beside-decimal folds into the
        // decimal, float-beside-decimal becomes float, date-beside-timestamp becomes timestamp. Incompatible types give null.
        private static PType Merge(PType a, PType b)
        {
            if (a.T == b.T)
            {
                // Widen, never narrow: a later file's narrower precision must not shrink the column.
                if (a.T == T.Decimal)
                    return MergeDecimal(a.Precision - a.Scale, Math.Max(a.Scale, b.Scale), b.Precision - b.Scale, a);
                if (a.T == T.DateTime2 || a.T == T.Time)
                    return a.With(p => { p.Precision = Math.Max(a.Precision, b.Precision); p.Utc = a.Utc || b.Utc; });
                return a;
            }
            bool numeric(T t) => IsInteger(t) || t == T.Decimal || t == T.Real || t == T.Float;
            if (IsInteger(a.T) && IsInteger(b.T))
                return a.T > b.T ? a : b;
            if (a.T == T.Decimal && IsInteger(b.T))
                return MergeDecimal(a.Precision - a.Scale, a.Scale, Digits(b.T), a);
            if (b.T == T.Decimal && IsInteger(a.T))
                return MergeDecimal(b.Precision - b.Scale, b.Scale, Digits(a.T), b);
            // Any other numeric pair, such as int32 beside float or decimal beside double, goes to
            // float.
            if (numeric(a.T) && numeric(b.T))
                return new PType { T = T.Float, Source = a.Source + " / " + b.Source };
            if (a.T == T.Date && b.T == T.DateTime2 || a.T == T.DateTime2 && b.T == T.Date)
                return a.T == T.DateTime2 ? a : b;
            return null;
        }

        // Widens the decimal only as much as the two need: scale is the given one, precision the larger of the two integer
        // parts plus that scale — so a decimal(10,2) met with a decimal(6,4) is decimal(12,4). Falls back to float when more
        // than 38 digits would be needed.
        private static PType MergeDecimal(int intDigitsA, int scale, int intDigitsB, PType basis)
        {
            int intDigits = Math.Max(intDigitsA, intDigitsB);
            // For example decimal(38,0) beside decimal(10,8) needs 38 + 8 = 46 digits, so the
            // column becomes float.
            if (intDigits + scale > 38)
                return new PType { T = T.Float, Source = basis.Source };
            return basis.With(p => { p.Precision = Math.Max(1, intDigits + scale); p.Scale = scale; });
        }

        private static string SqlTypeOf(PType p, int maxLen, bool measured)
        {
            switch (p.T)
            {
                case T.Bit: return "bit";
                case T.TinyInt: return "tinyint";
                case T.SmallInt: return "smallint";
                case T.Int: return "int";
                case T.BigInt: return "bigint";
                // decimal(20,0) holds every uint64 value, which have up to 20 digits.
                case T.UBigInt: return "decimal(20,0)";
                case T.Real: return "real";
                case T.Float: return "float";
                case T.Decimal: return "decimal(" + p.Precision + "," + p.Scale + ")";
                case T.Date: return "date";
                case T.DateTime2: return "datetime2(" + p.Precision + ")";
                case T.Time: return "time(" + p.Precision + ")";
                case T.Guid: return "uniqueidentifier";
                // 8000 bytes and 4000 characters are the largest fixed lengths for varbinary and
                // nvarchar; a length of 0 (all empty or null) still needs at least 1. Unmeasured
                // columns get max.
                case T.Binary: return measured && maxLen <= 8000 ? "varbinary(" + Math.Max(1, maxLen) + ")" : "varbinary(max)";
                default: return measured && maxLen <= 4000 ? "nvarchar(" + Math.Max(1, maxLen) + ")" : "nvarchar(max)";
            }
        }

        /// <summary>
        /// Must agree with what Convert returns for each type, e.g. UBigInt values come back as
        /// decimal.
        /// </summary>
        private static Type ClrOf(T t)
        {
            switch (t)
            {
                case T.Bit: return typeof(bool);
                case T.TinyInt: return typeof(byte);
                case T.SmallInt: return typeof(short);
                case T.Int: return typeof(int);
                case T.BigInt: return typeof(long);
                case T.UBigInt: case T.Decimal: return typeof(decimal);
                case T.Real: return typeof(float);
                case T.Float: return typeof(double);
                case T.Date: case T.DateTime2: return typeof(DateTime);
                case T.Time: return typeof(TimeSpan);
                case T.Guid: return typeof(Guid);
                case T.Binary: return typeof(byte[]);
                default: return typeof(string);
            }
        }

        // One value off a decoded column array, converted to the column's type; null becomes DBNull.
        private static object Convert(object v, T t)
        {
            if (v == null) return DBNull.Value;
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (t)
            {
                case T.Bit: return (bool)v;
                // After Merge a file may hold a narrower type than the column (int16 values in an
                // int column), so values are converted, not cast.
                case T.TinyInt: return System.Convert.ToByte(v, inv);
                case T.SmallInt: return System.Convert.ToInt16(v, inv);
                case T.Int: return System.Convert.ToInt32(v, inv);
                case T.BigInt: return System.Convert.ToInt64(v, inv);
                case T.UBigInt: case T.Decimal: return System.Convert.ToDecimal(v, inv);
                case T.Real: return System.Convert.ToSingle(v, inv);
                case T.Float: return System.Convert.ToDouble(v, inv);
                // A date column takes only the day, in case the value carries a time.
                case T.Date: return ((DateTime)v).Date;
                case T.DateTime2: return (DateTime)v;      // declared Kind is whatever Parquet.Net read
                case T.Time: return (TimeSpan)v;
                default: return v;                          // text, uuid, binary (byte[]) — same
            }
        }

        // ---------------------------------------------------------------------
        //  Reading the metadata
        // ---------------------------------------------------------------------

        // Reads the schemas (and, if asked, the text widths) of the chosen files or folder; a failure goes into Problem.
        public static ExcelImport.SheetInfo Survey(IReadOnlyList<string> paths, bool measureText, CancellationToken ct,
                                                   Action<string> progress)
        {
            var info = new ExcelImport.SheetInfo();
            try
            {
                SurveyInto(info, paths, measureText, ct, progress);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { info.Problem = ExcelImport.FirstLine((ex is AggregateException a ? a.InnerException ?? ex : ex).Message); info.Columns.Clear(); }
            return info;
        }

        private static void SurveyInto(ExcelImport.SheetInfo info, IReadOnlyList<string> paths, bool measureText, CancellationToken ct,
                                       Action<string> progress)
        {
            // A folder (a Spark / Databricks / Synapse output, or a whole lake), or one or more Parquet files.
            string root;
            List<string> files;
            if (paths.Count == 1 && Directory.Exists(paths[0]))
            {
                root = Path.GetFullPath(paths[0]);
                // A drive root keeps its separator, since "C:" alone means C:'s current folder.
                if (root.Length > Path.GetPathRoot(root).Length) root = root.TrimEnd('\\', '/');
                string name = Path.GetFileName(root);
                // A drive root has no folder name, so the whole path is shown instead.
                info.Sheet = name.Length > 0 ? name + "\\" : root;
                info.NameHint = name;
                CheckNotTableFormat(root, root);
                files = new List<string>();
                if (progress != null) progress("Looking for Parquet files in " + info.Sheet + "…");
                FindFiles(root, files, ct);
                if (files.Count == 0)
                    throw new InvalidDataException("No Parquet files (.parquet) were found in this folder or the folders below it.");
            }
            else
            {
                // Stable path order, whatever order the dialogue returned them in.
                files = paths.Select(p => Path.GetFullPath(p)).Distinct(StringComparer.OrdinalIgnoreCase)
                             .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
                if (files.Any(f => !IsParquet(f)))
                    throw new InvalidDataException("Only Parquet files can be loaded together as one table.");
                // Folder names between this common folder and each file become partition columns.
                root = CommonFolder(files);
                CheckNotTableFormat(root, files[0]);
                info.Sheet = files.Count == 1 ? Path.GetFileName(files[0]) : files.Count + " files in " + Path.GetFileName(root) + "\\";
                info.NameHint = files.Count == 1 ? StripParquetSuffixes(Path.GetFileName(files[0])) : Path.GetFileName(root);
            }

            // --- folder names between the root and each file ---
            var partitionNames = new List<string>();                        // first-appearance order
            var perFile = new List<List<KeyValuePair<string, string>>>();
            foreach (string file in files)
            {
                var parts = PartitionsOf(root, file);
                foreach (var p in parts)
                    if (!partitionNames.Contains(p.Key, StringComparer.OrdinalIgnoreCase)) partitionNames.Add(p.Key);
                perFile.Add(parts);
            }

            // --- schemas of every file, column by column; first appearance fixes the column's name and position ---
            var cols = new List<OutCol>();
            // Names are matched ignoring case, so "Id" in one file and "ID" in another are one
            // column, named as first seen.
            var byName = new Dictionary<string, OutCol>(StringComparer.OrdinalIgnoreCase);
            var dropped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);     // left out, with the reason
            var set = new ParquetSet { Files = new List<Part>(), Cols = cols };

            for (int i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Progress every 20 files keeps the messages down on folders with many files.
                if (i % 20 == 0 && progress != null) progress("Reading Parquet schemas: file " + (i + 1).ToString("N0") + " of " + files.Count.ToString("N0") + "…");
                string file = files[i];
                ParquetSchema schema;
                long rows;
                try
                {
                    using (FileStream fs = OpenRead(file))
                    using (ParquetReader reader = Sync(() => ParquetReader.CreateAsync(fs, Options(), true, ct)))
                    {
                        schema = reader.Schema;
                        rows = reader.Metadata?.NumRows ?? 0;
                        // A codec that can't be decoded would fail later with raw internal errors; name the file instead.
                        string codec = UnsupportedCodec(reader.Metadata);
                        if (codec != null)
                            throw new UnsupportedCodecException(Path.GetFileName(file) + " is compressed with " + codec + ", which can't be read here."
                                + " Snappy, Gzip, Zstd and uncompressed Parquet files can; save it again with one of those.");
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (UnsupportedCodecException) { throw; }
                catch (Exception ex) { throw new InvalidDataException(Path.GetFileName(file) + " could not be read as Parquet: " + ExcelImport.FirstLine(Inner(ex).Message)); }
                // Only files whose footer was read are added, in the order of files.
                set.Files.Add(new Part { Path = file, Rows = rows });

                foreach (Field field in schema.Fields)
                {
                    // Once a name is left out in any file, it stays out for all later files too.
                    if (dropped.ContainsKey(field.Name)) continue;
                    if (!(field is DataField df) || df.IsArray)
                    {
                        // Lists, maps and structs are left out; a column of that name seen earlier is dropped as well.
                        dropped[field.Name] = field.SchemaType == Parquet.Schema.SchemaType.List || (field is DataField d2 && d2.IsArray) ? "list"
                            : field.SchemaType == Parquet.Schema.SchemaType.Map ? "map" : "struct";
                        // Removing it from cols keeps the rule that a column is either loaded from
                        // every file or not at all.
                        if (byName.TryGetValue(field.Name, out OutCol earlier))
                        { cols.Remove(earlier); byName.Remove(field.Name); }
                        continue;
                    }
                    PType type = TypeOf(df, out string why);
                    if (type == null)
                    {
                        dropped[field.Name] = why ?? df.ClrType.Name + " values are not supported";
                        if (byName.TryGetValue(field.Name, out OutCol gone))
                        { cols.Remove(gone); byName.Remove(field.Name); }
                        continue;
                    }
                    if (!byName.TryGetValue(field.Name, out OutCol col))
                    {
                        col = new OutCol { SourceName = field.Name, Type = type, FirstFile = Path.GetFileName(file) };
                        byName[field.Name] = col;
                        cols.Add(col);
                    }
                    else
                    {
                        PType merged = Merge(col.Type, type);
                        if (merged == null)
                            throw new InvalidDataException("Column \"" + field.Name + "\" is " + col.Type.Source + " in " + col.FirstFile
                                + " but " + type.Source + " in " + Path.GetFileName(file) + "; they can't be loaded into one column.");
                        col.Type = merged;
                    }
                }
            }

            // --- folder-derived value columns ---
            for (int pi = 0; pi < partitionNames.Count; pi++)
            {
                string key = partitionNames[pi];
                // A file without the key gets a default pair with a null value, treated like the
                // Hive null marker.
                string[] text = perFile.Select(kv => kv.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value)
                                       .Select(v => v == HiveDefaultPartition ? null : v).ToArray();
                foreach (Part part in set.Files)
                {
                    if (part.PartitionText == null) part.PartitionText = new string[partitionNames.Count];
                    // set.Files and perFile were both filled in the order of files, so a file's
                    // position in one is its position in the other.
                    part.PartitionText[pi] = text[set.Files.IndexOf(part)];
                }

                // The folder value is still recorded above; only the folder-derived column is left
                // out, and that file column is read as usual.
                if (byName.ContainsKey(key) || dropped.ContainsKey(key)) continue;     // a real column with the same name wins
                PType type = PartitionType(text, out int maxLen);
                var col = new OutCol { SourceName = key, PartitionIndex = pi, Type = type, MaxLen = maxLen, FirstFile = "folder names" };
                byName[key] = col;
                cols.Add(col);
            }
            foreach (Part part in set.Files)
            {
                part.PartitionValues = new object[partitionNames.Count];
                for (int k = 0; k < partitionNames.Count; k++)
                {
                    // A key shadowed by a file column has no OutCol with this index, so its value
                    // here stays DBNull and is never read.
                    OutCol match = cols.FirstOrDefault(c => c.PartitionIndex == k);
                    part.PartitionValues[k] = match == null ? (object)DBNull.Value : PartitionValue(part.PartitionText == null ? null : part.PartitionText[k], match.Type.T);
                }
            }

            // Every column was a list, map, struct or unsupported type.
            if (cols.Count == 0)
                throw new InvalidDataException("No columns can be loaded" + (dropped.Count > 0 ? " (left out: " + string.Join(", ", dropped.Keys) + ")." : "."));

            // Text and binary columns need their longest value to size the destination; one pass reads only those columns.
            bool exact = false;
            // Folder-derived columns were measured while their type was chosen, so only file-read
            // text and binary columns need this pass.
            if (measureText && cols.Any(c => c.PartitionIndex < 0 && (c.Type.T == T.Text || c.Type.T == T.Binary)))
            {
                Measure(set, ct, progress);
                exact = true;
            }

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < cols.Count; i++)
            {
                OutCol c = cols[i];
                // SQL Server identifiers can be at most 128 characters.
                string sql = c.SourceName.Length > 128 ? c.SourceName.Substring(0, 128) : c.SourceName;
                // A column with an empty name still needs a name.
                if (sql.Length == 0) sql = "column_" + (i + 1);
                int next = 2;
                while (!names.Add(sql)) sql = (sql.Length > 120 ? sql.Substring(0, 120) : sql) + "_" + next++;
                // Without measuring, text and binary columns fall back to the max types.
                bool measured = c.PartitionIndex >= 0 || exact;     // folder-derived columns are always measured
                info.Columns.Add(new ExcelImport.Column
                {
                    Ordinal = i, Name = sql,
                    Kind = c.Type.T == T.Text ? ExcelImport.Kind.Memo : ExcelImport.Kind.Fixed,
                    MaxTextLength = c.MaxLen,
                    SqlTypeOverride = SqlTypeOf(c.Type, c.MaxLen, measured),
                    ClrType = ClrOf(c.Type.T),
                    Source = c.PartitionIndex >= 0 ? "folder " + c.SourceName + "=…" : c.Type.Source
                });
            }

            // Footer counts; a file's rows are not read here.
            info.Rows = set.Files.Sum(f => f.Rows);     // from the footers
            info.Tag = set;
            var notes = new List<string>();
            if (files.Count > 1) notes.Add(files.Count.ToString("N0") + " files");
            if (partitionNames.Count > 0) notes.Add("partition columns from folder names: " + string.Join(", ", partitionNames));
            if (dropped.Count > 0) notes.Add("left out: " + string.Join(", ", dropped.Select(p => p.Key + " (" + p.Value + ")")));
            if (cols.Any(c => c.Type.T == T.DateTime2 && c.Type.Utc)) notes.Add("UTC timestamps are loaded as UTC");
            info.Note = notes.Count == 0 ? null : string.Join("; ", notes);
        }

        // One pass over the rows, reading only the text and binary columns (and keeping only their longest length).
        private static void Measure(ParquetSet set, CancellationToken ct, Action<string> progress)
        {
            List<OutCol> texts = set.Cols.Where(c => c.PartitionIndex < 0 && (c.Type.T == T.Text || c.Type.T == T.Binary)).ToList();
            for (int f = 0; f < set.Files.Count; f++)
            {
                if (progress != null) progress("Measuring text columns: file " + (f + 1).ToString("N0") + " of " + set.Files.Count.ToString("N0") + "…");
                using (FileStream fs = OpenRead(set.Files[f].Path))
                using (ParquetReader reader = Sync(() => ParquetReader.CreateAsync(fs, Options(), true, ct)))
                {
                    var bySchema = TopLevelFields(reader.Schema);
                    for (int g = 0; g < reader.RowGroupCount; g++)
                        using (ParquetRowGroupReader group = reader.OpenRowGroupReader(g))
                            foreach (OutCol col in texts)
                            {
                                ct.ThrowIfCancellationRequested();
                                // This file lacks the column; it holds only nulls here.
                                if (!bySchema.TryGetValue(col.SourceName, out DataField field)) continue;
                                Array data = Sync(() => group.ReadColumnAsync(field, ct)).Data;
                                // Starts from the width found so far, so the result is the maximum
                                // over every row group of every file. String length counts UTF-16
                                // units, the unit nvarchar(n) counts.
                                int longest = col.MaxLen;
                                if (data is string[] values)
                                {
                                    foreach (string v in values) if (v != null && v.Length > longest) longest = v.Length;
                                }
                                else if (data is byte[][] blobs)
                                {
                                    foreach (byte[] v in blobs) if (v != null && v.Length > longest) longest = v.Length;
                                }
                                col.MaxLen = longest;
                            }
                }
            }
        }

        // Parquet files below a folder: the files in each folder, then each subfolder, in path order. Names starting with "_" or "."
        // (_SUCCESS, _metadata, _delta_log, .crc files) and empty files are left out, as are links to other folders. Subfolders
        // that can't be opened are passed over.
        private static void FindFiles(string folder, List<string> into, CancellationToken ct, bool top = true)
        {
            ct.ThrowIfCancellationRequested();
            List<string> files, dirs;
            try
            {
                // Sorted so files are read in a stable order whatever the file system returns.
                files = Directory.EnumerateFiles(folder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
                dirs = Directory.EnumerateDirectories(folder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex) when (!top && (ex is UnauthorizedAccessException || ex is IOException)) { Log.Info("Parquet: skipped a folder that can't be read: " + ExcelImport.FirstLine(ex.Message)); return; }

            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                if (name.StartsWith("_") || name.StartsWith(".")) continue;     // _SUCCESS, _started_*, _committed_*, _metadata, .file.crc
                if (!IsParquet(file)) continue;
                // A zero-length file has no footer and couldn't be opened as Parquet.
                if (new FileInfo(file).Length == 0) continue;                  // an empty placeholder
                into.Add(file);
            }
            foreach (string dir in dirs)
            {
                string name = Path.GetFileName(dir);
                if (name.StartsWith("_") || name.StartsWith(".")) continue;
                // A reparse point is a symlink or junction, which can loop back to an ancestor.
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue;   // a symlink / junction can loop back to an ancestor
                FindFiles(dir, into, ct, false);
            }
        }

        // Delta Lake and Iceberg tables hold Parquet files that are no longer part of the table; a query engine must read them instead.
        private static void CheckNotTableFormat(string root, string firstFile)
        {
            // Starts at the chosen folder (or the first file's) and climbs to the drive root, since the table's log can be higher up.
            string folder = Directory.Exists(firstFile) ? firstFile : Path.GetDirectoryName(firstFile);
            // Path.GetDirectoryName gives null above the root, which also ends the loop.
            while (!string.IsNullOrEmpty(folder))
            {
                if (Directory.Exists(Path.Combine(folder, "_delta_log")))
                    throw new InvalidDataException("\"" + folder + "\" is a Delta Lake table (it has a _delta_log folder). Its folder also holds Parquet files"
                        + " that were removed from the table, so loading the files would give wrong rows. Export it to plain Parquet first.");
                string metadataDir = Path.Combine(folder, "metadata");
                if (Directory.Exists(metadataDir) && Directory.EnumerateFiles(metadataDir, "*.metadata.json").Any())
                    throw new InvalidDataException("\"" + folder + "\" is an Apache Iceberg table (it has metadata\\*.metadata.json). Its folder can hold"
                        + " Parquet files that are no longer part of the table, so loading the files would give wrong rows. Export it to plain Parquet first.");
                // A drive root such as "C:\" is 3 characters; there is nothing above it.
                if (folder.Length <= 3) break;
                folder = Path.GetDirectoryName(folder);
            }
        }

        // The deepest folder holding all the chosen files; a file directly in it gives the folder itself.
        private static string CommonFolder(List<string> files)
        {
            // Climbs until every file's folder is this one or lies beneath it; C:\data\a\x.parquet
            // and C:\data\b\y.parquet give C:\data.
            string root = Path.GetDirectoryName(files[0]);
            foreach (string f in files.Skip(1))
                while (root != null
                       && !Path.GetDirectoryName(f).StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
                       && !string.Equals(Path.GetDirectoryName(f), root, StringComparison.OrdinalIgnoreCase))
                    root = Path.GetDirectoryName(root);
            // Files on different drives leave no common folder, so the first file's drive root is
            // used.
            return (root ?? Path.GetPathRoot(files[0])).TrimEnd('\\', '/');
        }

        // "Location=New%20York" folders between root and file, in folder order; percent-decoded (Spark encodes reserved characters).
        private static List<KeyValuePair<string, string>> PartitionsOf(string root, string file)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            string folder = Path.GetDirectoryName(file) ?? "";
            // A file directly in the root, or outside it, has no folder-derived values.
            if (folder.Length <= root.Length || !folder.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return pairs;
            foreach (string piece in folder.Substring(root.Length).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = piece.IndexOf('=');
                // A name without "=", or starting with it, isn't a key=value folder.
                if (eq <= 0) continue;                          // not a key=value folder
                string key = piece.Substring(0, eq);
                string value;
                // A value that doesn't decode is kept as written.
                try { value = Uri.UnescapeDataString(piece.Substring(eq + 1)); }
                catch { value = piece.Substring(eq + 1); }
                // A key repeated deeper down keeps only the deepest value, placed last.
                pairs.RemoveAll(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
                pairs.Add(new KeyValuePair<string, string>(key, value));
            }
            return pairs;
        }

        // Spark's order of inference: integer, then long, then date (yyyy-MM-dd), then text. Null values (the Hive null marker)
        // are left out of the decision.
        private static PType PartitionType(string[] values, out int maxLen)
        {
            maxLen = 0;
            var present = values.Where(v => v != null).ToList();        // null is the Hive null marker
            foreach (string v in present) maxLen = Math.Max(maxLen, v.Length);
            // "2024" gives int, "3000000000" gives bigint, "007" stays text; if every value is the
            // null marker the column is text.
            if (present.Count > 0 && present.All(v => IsWholeNumber(v) && int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)))
                return new PType { T = T.Int, Source = "folder" };
            if (present.Count > 0 && present.All(v => IsWholeNumber(v) && long.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)))
                return new PType { T = T.BigInt, Source = "folder" };
            if (present.Count > 0 && present.All(v => DateTime.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
                return new PType { T = T.Date, Source = "folder" };
            return new PType { T = T.Text, Source = "folder" };
        }

        // Digits with an optional leading minus and no leading zero, so "007" stays text and "42x" isn't a number.
        private static bool IsWholeNumber(string v)
        {
            string digits = v.StartsWith("-") ? v.Substring(1) : v;
            // "0" alone is allowed; the check runs before TryParse so signs and spaces TryParse
            // would accept don't count.
            return digits.Length > 0 && digits.All(char.IsDigit) && (digits.Length == 1 || digits[0] != '0');
        }

        private static object PartitionValue(string text, T t)
        {
            if (text == null) return DBNull.Value;
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (t)
            {
                // Parsing can't fail here, since PartitionType accepted every non-null value of
                // this column under the same rules.
                case T.Int: return int.Parse(text, NumberStyles.AllowLeadingSign, inv);
                case T.BigInt: return long.Parse(text, NumberStyles.AllowLeadingSign, inv);
                case T.Date: return DateTime.ParseExact(text, "yyyy-MM-dd", inv, DateTimeStyles.None);
                default: return text;
            }
        }

        private static string StripParquetSuffixes(string fileName)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            // "sales.snappy.parquet" gives "sales"; each suffix is stripped at most once, in this
            // order.
            foreach (string codec in new[] { ".snappy", ".gz", ".gzip", ".zstd", ".zst", ".lz4", ".brotli", ".c000" })
                if (name.EndsWith(codec, StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - codec.Length);
            return name;
        }

        // The first column chunk codec that can't be read here, checked before touching page data. Uncompressed, Snappy and Gzip
        // always can; Zstd only once IronCompress uses its managed codecs.
        private static string UnsupportedCodec(Parquet.Meta.FileMetaData meta)
        {
            foreach (var col in meta?.RowGroups?.SelectMany(g => g.Columns ?? new List<ColumnChunk>())
                                ?? new List<ColumnChunk>())
            {
                CompressionCodec? codec = col.MetaData?.Codec;
                // In the Parquet format's numbering, UNCOMPRESSED, SNAPPY and GZIP are 0 to 2, so
                // anything above is another codec.
                if (codec != null && codec > CompressionCodec.GZIP)
                {
                    if (codec == CompressionCodec.ZSTD && _managedZstd) continue;
                    // LZ4_RAW is reported as LZ4.
                    return (codec == CompressionCodec.ZSTD ? "Zstd" : codec.Value.ToString().Replace("_RAW", ""));
                }
            }
            return null;
        }

        // Options for every reader; the first call switches the codecs over.
        private static ParquetOptions Options() { UseManagedCodecs(); return new ParquetOptions(); }

        private static void UseManagedCodecs()
        {
            if (_codecsChecked) return;
            // Set before trying, so a failed switch is logged once and not retried for later
            // readers.
            _codecsChecked = true;
            try
            {
                // Parquet.Net keeps its IronCompress instance in a private field; forcing it to the managed codecs lets Zstd files load.
                var ironField = typeof(ParquetReader).Assembly.GetType("Parquet.File.Compressor")?.GetField("_iron", BindingFlags.NonPublic | BindingFlags.Static);
                if (!(ironField?.GetValue(null) is IronCompress.Iron iron))
                { Log.Info("Parquet: IronCompress instance not found; Zstd-compressed files can't be read"); return; }

                // Only after this is set does UnsupportedCodec let Zstd files through.
                iron.ForcePlatform = IronCompress.Platform.Managed;
                _managedZstd = true;
            }
            catch (Exception ex) { Log.Error("Parquet: switching IronCompress to managed codecs", ex); }
        }

        // Read-only, letting other programs go on writing or deleting the file.
        private static FileStream OpenRead(string path)
            => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.RandomAccess);

        // Top-level, non-repeated data fields by name; the first of a name wins.
        private static Dictionary<string, DataField> TopLevelFields(ParquetSchema schema)
        {
            var byName = new Dictionary<string, DataField>(StringComparer.OrdinalIgnoreCase);
            foreach (Field f in schema.Fields)
                if (f is DataField df && !df.IsArray && !byName.ContainsKey(f.Name)) byName[f.Name] = df;
            return byName;
        }

        // Parquet.Net is async with no sync equivalents; calls here are all file-backed, so these wrappers run them on the
        // thread pool and wait.
        private static TResult Sync<TResult>(Func<Task<TResult>> call) => Task.Run(call).GetAwaiter().GetResult();

        /// <summary>
        /// Sync rethrows the task's own exception, but other paths can still wrap it; this gives
        /// the message the user should see.
        /// </summary>
        private static Exception Inner(Exception ex) => ex is AggregateException a && a.InnerException != null ? a.InnerException : ex;

        // ---------------------------------------------------------------------
        //  Rows
        // ---------------------------------------------------------------------

        public static ImportRows OpenRows(ExcelImport.SheetInfo info, CancellationToken ct) => new ParquetRows(info, ct);

        private sealed class ParquetRows : ImportRows
        {
            private readonly ParquetSet _set;
            private int _rowCount;
            private FileStream _fs;
            private ParquetReader _reader;
            private readonly Array[] _data;            // one row group's decoded columns; null where the column doesn't exist in a file, or where it isn't decoded at all (folder-derived)
            /// <summary>
            /// -1 means nothing open yet; the first ReadRow opens file 0, group 0.
            /// </summary>
            private int _file = -1, _group = -1, _row = -1;

            public ParquetRows(ExcelImport.SheetInfo info, CancellationToken ct) : base(info, ct)
            {
                _set = (ParquetSet)info.Tag;
                _data = new Array[_set.Cols.Count];
            }

            protected override bool ReadRow(object[] values)
            {
                // A row group can hold zero rows, so this loops until a group with rows is found;
                // false only once every file is used up.
                while (_row + 1 >= _rowCount)
                    if (!NextGroup()) return false;
                _row++;
                Part part = _set.Files[_file];
                for (int c = 0; c < _set.Cols.Count; c++)
                {
                    OutCol col = _set.Cols[c];
                    // Folder-derived values are the same for every row of a file.
                    values[c] = col.PartitionIndex >= 0 ? part.PartitionValues[col.PartitionIndex]
                        : _data[c] == null ? (object)DBNull.Value : Convert(_data[c].GetValue(_row), col.Type.T);
                }
                return true;
            }

            private bool NextGroup()
            {
                Ct.ThrowIfCancellationRequested();
                // Loops rather than testing once, so files with no row groups are passed over. The
                // stream is opened here and kept until CloseFile, because the reader reads from it
                // for every row group.
                while (_reader == null || _group + 1 >= _reader.RowGroupCount)
                {
                    CloseFile();
                    if (++_file >= _set.Files.Count) return false;
                    _fs = OpenRead(_set.Files[_file].Path);
                    _reader = Sync(() => ParquetReader.CreateAsync(_fs, Options(), true, Ct));
                    _group = -1;
                }
                _group++;
                Dictionary<string, DataField> bySchema = TopLevelFields(_reader.Schema);
                using (ParquetRowGroupReader group = _reader.OpenRowGroupReader(_group))
                {
                    _rowCount = (int)group.RowCount;
                    for (int c = 0; c < _set.Cols.Count; c++)
                    {
                        OutCol col = _set.Cols[c];
                        // Cleared before the lookup so a column missing from this file reads as
                        // DBNull, not as the previous group's values.
                        _data[c] = null;
                        if (col.PartitionIndex >= 0) continue;             // folder-derived: values come from the part
                        if (bySchema.TryGetValue(col.SourceName, out DataField field))
                        {
                            Array data = Sync(() => group.ReadColumnAsync(field, Ct)).Data;
                            // Every decoded array must line up with the group's rows, since
                            // ReadRow indexes all of them by the same _row.
                            if (data.Length != _rowCount)
                                throw new InvalidDataException("Column \"" + col.SourceName + "\" in " + Path.GetFileName(_set.Files[_file].Path) + " has " + data.Length.ToString("N0") + " values for " + _rowCount.ToString("N0") + " rows.");
                            _data[c] = data;
                        }
                    }
                }
                // The next ReadRow increments to 0, the group's first row.
                _row = -1;
                return true;
            }

            private void CloseFile()
            {
                // Drops the decoded arrays so they can be collected between files.
                for (int i = 0; i < _data.Length; i++) _data[i] = null;
                _reader?.Dispose(); _reader = null;
                _fs?.Dispose(); _fs = null;
                // Resetting the counts makes ReadRow ask NextGroup for the next file.
                _rowCount = 0; _row = -1;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) CloseFile();
                base.Dispose(disposing);
            }
        }
    }
}
