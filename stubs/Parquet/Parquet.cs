// Stands in for Parquet.Net (served only for net8.0 and later): the members src/ParquetImport.cs calls, reading
// through ParquetSharp (Apache Arrow's C++ Parquet reader). Values come back as Parquet.Net gives them: dates and
// timestamps as DateTime, times as TimeSpan, a nullable type for an optional column.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Parquet.Data;
using Parquet.Meta;
using Parquet.Schema;
using PS = ParquetSharp;

namespace Parquet
{
    /// <summary>
    /// Options are ignored here, because the class is empty and CreateAsync never reads it, unlike
    /// Parquet.Net, whose options change how values are read.
    /// </summary>
    public sealed class ParquetOptions { }

    public sealed class ParquetReader : IDisposable
    {
        private readonly PS.ParquetFileReader _file;

        public ParquetSchema Schema { get; }
        public FileMetaData Metadata { get; }
        public int RowGroupCount { get; }

        private ParquetReader(Stream input, bool leaveStreamOpen)
        {
            _file = new PS.ParquetFileReader(input, leaveStreamOpen);
            try
            {
                using PS.FileMetaData meta = _file.FileMetaData;
                PS.SchemaDescriptor schema = meta.Schema;
                RowGroupCount = meta.NumRowGroups;
                Schema = new ParquetSchema(schema.GroupNode.Fields.Select(n => FieldOf(schema, n)).ToList());
                var groups = new List<RowGroup>();
                for (int g = 0; g < RowGroupCount; g++)
                    using (PS.RowGroupReader group = _file.RowGroup(g))
                        groups.Add(new RowGroup
                        {
                            Columns = Enumerable.Range(0, schema.NumColumns).Select(c => new ColumnChunk
                            { MetaData = new ColumnMetaData { Codec = CodecOf(group.MetaData.GetColumnChunkMetaData(c).Compression) } }).ToList()
                        });
                // Only the row count and each column chunk's codec are filled, and the file's
                // other metadata stays null or zero, unlike Parquet.Net, which gives all of it.
                Metadata = new FileMetaData { NumRows = meta.NumRows, RowGroups = groups };
            }
            catch { _file.Dispose(); throw; }
        }

        public static Task<ParquetReader> CreateAsync(Stream input, ParquetOptions parquetOptions = null, bool leaveStreamOpen = true,
                                                      CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The whole file's schema and metadata are read at once on the calling thread, and the
            // token is checked only before that.
            return Task.FromResult(new ParquetReader(input, leaveStreamOpen));
        }

        public ParquetRowGroupReader OpenRowGroupReader(int index) => new ParquetRowGroupReader(_file.RowGroup(index));

        public void Dispose() => _file.Dispose();

        // A top-level node: a primitive column, a repeated primitive (an array), or a group (list, map or struct).
        private static Field FieldOf(PS.SchemaDescriptor schema, PS.Schema.Node node)
        {
            if (node is PS.Schema.GroupNode)
                return new Field(node.Name, node.LogicalType is PS.ListLogicalType || node.ConvertedType == PS.Schema.ConvertedType.List ? SchemaType.List
                    : node.LogicalType is PS.MapLogicalType || node.ConvertedType == PS.Schema.ConvertedType.Map || node.ConvertedType == PS.Schema.ConvertedType.MapKeyValue
                    ? SchemaType.Map : SchemaType.Struct);
            int index = schema.ColumnIndex(node);
            PS.ColumnDescriptor col = schema.Column(index);
            Type read;
            try { read = col.GetSystemTypes(PS.LogicalTypeFactory.Default, null).Item3; }
            catch { read = typeof(object); }          // a type ParquetSharp can't give (decimal wider than 29 digits, ...)
            bool array = node.Repetition == PS.Repetition.Repeated;
            if (array && read.IsArray) read = read.GetElementType();
            Type clr = ClrOf(read);
            switch (col.LogicalType)
            {
                case PS.DecimalLogicalType d: return new DecimalDataField(node.Name, clr, array, index, read, d.Precision, d.Scale);
                case PS.DateLogicalType _: return new DateTimeDataField(node.Name, clr, array, index, read, DateTimeFormat.Date, DateTimeTimeUnit.Millis, false);
                case PS.TimestampLogicalType t:
                    return new DateTimeDataField(node.Name, clr, array, index, read, DateTimeFormat.Timestamp,
                        t.TimeUnit == PS.TimeUnit.Millis ? DateTimeTimeUnit.Millis : t.TimeUnit == PS.TimeUnit.Micros ? DateTimeTimeUnit.Micros : DateTimeTimeUnit.Nanos, t.IsAdjustedToUtc);
                case PS.TimeLogicalType t:
                    return new TimeSpanDataField(node.Name, clr, array, index, read, t.TimeUnit == PS.TimeUnit.Millis ? TimeSpanFormat.MilliSeconds : TimeSpanFormat.MicroSeconds);
            }
            if (col.PhysicalType == PS.PhysicalType.Int96)
                return new DateTimeDataField(node.Name, clr, array, index, read, DateTimeFormat.Impala, DateTimeTimeUnit.Nanos, false);
            return new DataField(node.Name, clr, array, index, read);
        }

        // ParquetSharp's own value types become the .NET types Parquet.Net gives.
        private static Type ClrOf(Type read)
        {
            Type t = Nullable.GetUnderlyingType(read) ?? read;
            Type clr = t == typeof(PS.Date) || t == typeof(PS.DateTimeNanos) || t == typeof(PS.Int96) ? typeof(DateTime)
                : t == typeof(PS.TimeSpanNanos) ? typeof(TimeSpan) : t;
            return clr == t ? read : read != t ? typeof(Nullable<>).MakeGenericType(clr) : clr;
        }

        // Arrow's codec numbering differs from the Parquet format's; Arrow's Lz4 is the format's LZ4_RAW.
        private static CompressionCodec CodecOf(PS.Compression c)
        {
            switch (c)
            {
                case PS.Compression.Uncompressed: return CompressionCodec.UNCOMPRESSED;
                case PS.Compression.Snappy: return CompressionCodec.SNAPPY;
                case PS.Compression.Gzip: return CompressionCodec.GZIP;
                case PS.Compression.Lzo: return CompressionCodec.LZO;
                case PS.Compression.Brotli: return CompressionCodec.BROTLI;
                case PS.Compression.Zstd: return CompressionCodec.ZSTD;
                case PS.Compression.Lz4: return CompressionCodec.LZ4_RAW;
                default: return CompressionCodec.LZ4;
            }
        }
    }

    public sealed class ParquetRowGroupReader : IDisposable
    {
        private readonly PS.RowGroupReader _group;
        internal ParquetRowGroupReader(PS.RowGroupReader group) { _group = group; }

        public long RowCount => _group.MetaData.NumRows;

        public Task<DataColumn> ReadColumnAsync(DataField field, CancellationToken cancellationToken = default)
        {
            // The token is checked only once, and the column is read synchronously.
            cancellationToken.ThrowIfCancellationRequested();
            using (PS.ColumnReader column = _group.Column(field.Index))
            using (PS.LogicalColumnReader reader = column.LogicalReader(4096))
            {
                Array read = reader.Apply(new ReadAll { Rows = (int)RowCount });
                if (field.ClrType == field.ReadType) return Task.FromResult(new DataColumn(read));
                Array data = Array.CreateInstance(field.ClrType, read.Length);
                for (int i = 0; i < read.Length; i++) data.SetValue(Convert(read.GetValue(i)), i);
                return Task.FromResult(new DataColumn(data));
            }
        }

        private static object Convert(object v)
        {
            switch (v)
            {
                case PS.Date d: return d.DateTime;
                case PS.DateTimeNanos n: return n.DateTime;
                case PS.TimeSpanNanos t: return t.TimeSpan;
                // INT96 (Impala): nanoseconds of the day in the low 8 bytes, then the Julian day number.
                case PS.Int96 i: return new DateTime(1970, 1, 1).AddDays(i.C - 2440588).AddTicks(((long)(uint)i.A | (long)i.B << 32) / 100);
                default: return v;
            }
        }

        private sealed class ReadAll : PS.ILogicalColumnReaderVisitor<Array>
        {
            public int Rows;
            public Array OnLogicalColumnReader<TValue>(PS.LogicalColumnReader<TValue> columnReader) => columnReader.ReadAll(Rows);
        }

        public void Dispose() => _group.Dispose();
    }
}

namespace Parquet.Data
{
    public sealed class DataColumn
    {
        /// <summary>
        /// DataColumn holds only the values, with no field and no definition or repetition levels
        /// as in Parquet.Net.
        /// </summary>
        public DataColumn(Array data) { Data = data; }
        public Array Data { get; }
    }
}

namespace Parquet.Schema
{
    public enum SchemaType { Data, Map, Struct, List }
    public enum DateTimeFormat { Impala, Date, Timestamp }
    public enum DateTimeTimeUnit { Millis, Micros, Nanos }
    public enum TimeSpanFormat { MilliSeconds, MicroSeconds }

    public sealed class ParquetSchema
    {
        internal ParquetSchema(IReadOnlyList<Field> fields) { Fields = fields; }
        public IReadOnlyList<Field> Fields { get; }
    }

    public class Field
    {
        internal Field(string name, SchemaType type) { Name = name; SchemaType = type; }
        public string Name { get; }
        public SchemaType SchemaType { get; }
    }

    public class DataField : Field
    {
        /// <summary>
        /// The schema and field constructors are internal here, unlike Parquet.Net, where callers
        /// can build their own fields.
        /// </summary>
        internal DataField(string name, Type clrType, bool isArray, int index, Type readType) : base(name, SchemaType.Data)
        { ClrType = clrType; IsArray = isArray; Index = index; ReadType = readType; }
        public Type ClrType { get; }
        public bool IsArray { get; }
        internal int Index { get; }          // the leaf column in ParquetSharp's schema
        internal Type ReadType { get; }      // what ParquetSharp's logical reader gives
    }

    public sealed class DecimalDataField : DataField
    {
        internal DecimalDataField(string name, Type clrType, bool isArray, int index, Type readType, int precision, int scale)
            : base(name, clrType, isArray, index, readType) { Precision = precision; Scale = scale; }
        public int Precision { get; }
        public int Scale { get; }
    }

    public sealed class DateTimeDataField : DataField
    {
        internal DateTimeDataField(string name, Type clrType, bool isArray, int index, Type readType, DateTimeFormat format, DateTimeTimeUnit unit, bool utc)
            : base(name, clrType, isArray, index, readType) { DateTimeFormat = format; Unit = unit; IsAdjustedToUTC = utc; }
        public DateTimeFormat DateTimeFormat { get; }
        public DateTimeTimeUnit Unit { get; }
        public bool IsAdjustedToUTC { get; }
    }

    public sealed class TimeSpanDataField : DataField
    {
        internal TimeSpanDataField(string name, Type clrType, bool isArray, int index, Type readType, TimeSpanFormat format)
            : base(name, clrType, isArray, index, readType) { TimeSpanFormat = format; }
        public TimeSpanFormat TimeSpanFormat { get; }
    }
}

namespace Parquet.Meta
{
    // Numbered as in the Parquet format's thrift definition.
    public enum CompressionCodec { UNCOMPRESSED = 0, SNAPPY = 1, GZIP = 2, LZO = 3, BROTLI = 4, LZ4 = 5, ZSTD = 6, LZ4_RAW = 7 }

    public sealed class FileMetaData
    {
        public long NumRows { get; set; }
        public List<RowGroup> RowGroups { get; set; }
    }

    public sealed class RowGroup
    {
        public List<ColumnChunk> Columns { get; set; }
    }

    public sealed class ColumnChunk
    {
        public ColumnMetaData MetaData { get; set; }
    }

    public sealed class ColumnMetaData
    {
        public CompressionCodec Codec { get; set; }
    }
}

namespace Parquet.File
{
    // ParquetImport switches this instance to IronCompress's managed codecs (it finds the field by reflection); the pages
    // themselves are decompressed by ParquetSharp's native library, which reads every codec the import lets through.
    internal static class Compressor
    {
#pragma warning disable CS0414, IDE0052
        private static IronCompress.Iron _iron = new IronCompress.Iron();
#pragma warning restore CS0414, IDE0052
    }
}
