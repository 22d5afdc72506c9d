// Stands in for Sylvan.Data.Excel's ExcelDataReader (not served here): a reader over a workbook's
// sheets, rows numbered as in the sheet, every cell with its Excel type and number format. .xlsx, .xlsm
// and .xls are read by the ExcelDataReader package; .xlsb by XlsbBook in this project.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Edr = global::ExcelDataReader;

namespace Sylvan.Data.Excel
{
    public enum ExcelWorkbookType { Unknown, ExcelXml, ExcelBinary, Excel }

    public enum ExcelDataType { Null, Numeric, DateTime, String, Boolean }

    public enum FormatKind { Number, Date, Time }

    /// <summary>Only NoHeaders exists: every row is data and the caller finds the layout.</summary>
    public sealed class ExcelSchema
    {
        public static readonly ExcelSchema NoHeaders = new ExcelSchema();
    }

    public sealed class ExcelDataReaderOptions
    {
        public ExcelSchema Schema { get; set; } = ExcelSchema.NoHeaders;
        /// <summary>Hidden rows are always read, as the import asks.</summary>
        public bool ReadHiddenRows { get; set; }
        public bool ReadHiddenWorksheets { get; set; }
    }

    /// <summary>A cell's number format and what it shows: a date, a time of day, or a number.</summary>
    public sealed class ExcelFormat
    {
        internal static readonly ExcelFormat General = new ExcelFormat(0, null);

        public FormatKind Kind { get; }

        internal ExcelFormat(int id, string code)
        {
            Kind = KindOf(id, code);
        }

        // built-in ids 14-17, 22, 27-36 and 50-58 are dates; 18-21 and 45-47 times; any other is read from its code
        static FormatKind KindOf(int id, string code)
        {
            if (id >= 14 && id <= 17 || id == 22 || id >= 27 && id <= 36 || id >= 50 && id <= 58) return FormatKind.Date;
            if (id >= 18 && id <= 21 || id >= 45 && id <= 47) return FormatKind.Time;
            bool date = false, time = false, month = false;
            for (int i = 0; code != null && i < code.Length; i++)
            {
                char c = char.ToLowerInvariant(code[i]);
                if (c == ';') break;                                       // the first section decides
                if (c == '"') i = Math.Max(i, code.IndexOf('"', i + 1));   // quoted text
                else if (c == '\\' || c == '_' || c == '*') i++;           // an escaped, padding or fill character
                else if (c == '[')
                {
                    int end = code.IndexOf(']', i);
                    if (end < 0) break;
                    // [h], [mm], [ss] are elapsed time; [Red], [$-409] and the like say nothing
                    if (end > i + 1 && code.Substring(i + 1, end - i - 1).ToLowerInvariant().All(x => x == 'h' || x == 'm' || x == 's')) time = true;
                    i = end;
                }
                else if (c == 'd' || c == 'y') date = true;
                else if (c == 'h' || c == 's') time = true;
                else if (c == 'm') month = true;                          // a month, unless h or s make it minutes
            }
            return date ? FormatKind.Date : time ? FormatKind.Time : month ? FormatKind.Date : FormatKind.Number;
        }
    }

    /// <summary>One row: values are double, string, bool or null (empty, and error cells as ExcelDataReader gives them).</summary>
    internal sealed class Row
    {
        public int Number, Count, Width;
        public object[] Values = new object[16];
        public ExcelFormat[] Formats = new ExcelFormat[16];

        public void Clear()
        {
            Array.Clear(Values, 0, Width);
            Array.Clear(Formats, 0, Width);
            Count = Width = 0;
        }

        public void Set(int col, object value, ExcelFormat format)
        {
            if (col >= Values.Length)
            {
                Array.Resize(ref Values, Math.Max(col + 1, Values.Length * 2));
                Array.Resize(ref Formats, Values.Length);
            }
            Values[col] = value;
            Formats[col] = format;
            Width = Math.Max(Width, col + 1);
            if (value != null) Count = Math.Max(Count, col + 1);
        }
    }

    /// <summary>A workbook's sheets, in order, and their rows from row 1, gaps as empty rows.</summary>
    internal abstract class Book : IDisposable
    {
        public readonly List<string> Sheets = new List<string>();
        public readonly List<bool> Hidden = new List<bool>();

        public abstract void Open(int sheet);
        public abstract bool Next(Row row);
        public virtual void Dispose() { }
    }

    /// <summary>.xlsx, .xlsm and .xls through the ExcelDataReader package.</summary>
    internal sealed class EdrBook : Book
    {
        readonly Edr.IExcelDataReader _r;
        readonly Dictionary<int, ExcelFormat> _formats = new Dictionary<int, ExcelFormat>();   // by number format id

        public EdrBook(Stream stream, ExcelWorkbookType type)
        {
            _r = type == ExcelWorkbookType.Excel ? Edr.ExcelReaderFactory.CreateBinaryReader(stream) : Edr.ExcelReaderFactory.CreateOpenXmlReader(stream);
            do
            {
                Sheets.Add(_r.Name);
                Hidden.Add(_r.VisibleState == "hidden" || _r.VisibleState == "veryhidden");
            } while (_r.NextResult());
        }

        public override void Open(int sheet)
        {
            _r.Reset();
            for (int i = 0; i < sheet; i++) _r.NextResult();
        }

        public override bool Next(Row row)
        {
            row.Clear();
            if (!_r.Read()) return false;
            row.Number = _r.Depth + 1;
            for (int c = 0; c < _r.FieldCount; c++)
            {
                object v = _r.GetValue(c);
                // a date-formatted number comes as a DateTime: back to the cell's serial (the package
                // moves serials below 60 a day on, past Excel's 29 February 1900)
                if (v is DateTime)
                {
                    double d = ((DateTime)v).ToOADate();
                    v = d >= 1 && d < 61 ? d - 1 : d;
                }
                else if (v != null && !(v is string) && !(v is bool)) v = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                ExcelFormat f = null;
                int id = v is double ? _r.GetNumberFormatIndex(c) : -1;
                if (id >= 0 && !_formats.TryGetValue(id, out f)) _formats[id] = f = new ExcelFormat(id, _r.GetNumberFormatString(c));
                row.Set(c, v, f);
            }
            return true;
        }

        public override void Dispose() => _r.Dispose();
    }

    public sealed class ExcelDataReader : IDisposable
    {
        readonly Book _book;
        readonly List<string> _names;
        readonly Row _row = new Row();
        bool _closed;

        ExcelDataReader(Book book, ExcelDataReaderOptions options)
        {
            _book = book;
            _names = book.Sheets.Where((s, i) => options.ReadHiddenWorksheets || !book.Hidden[i]).ToList();
            if (_names.Count > 0) TryOpenWorksheet(_names[0]);
        }

        public static ExcelDataReader Create(Stream stream, ExcelWorkbookType type, ExcelDataReaderOptions options = null)
        {
            Book book;
            switch (type)
            {
                case ExcelWorkbookType.ExcelXml:
                case ExcelWorkbookType.Excel:
                    book = new EdrBook(stream, type);
                    break;
                case ExcelWorkbookType.ExcelBinary:
                    book = new XlsbBook(stream);
                    break;
                default:
                    throw new NotSupportedException("Unknown workbook type.");
            }
            return new ExcelDataReader(book, options ?? new ExcelDataReaderOptions());
        }

        /// <summary>The sheets in workbook order; hidden ones only with ReadHiddenWorksheets.</summary>
        public IReadOnlyList<string> WorksheetNames => _names;

        /// <summary>Moves before the first row of the named sheet, also one already read.</summary>
        public bool TryOpenWorksheet(string name)
        {
            if (!_names.Contains(name)) return false;
            _book.Open(_book.Sheets.IndexOf(name));
            _row.Clear();
            return true;
        }

        public bool Read() => _book.Next(_row);

        /// <summary>The row's 1-based number in the sheet.</summary>
        public int RowNumber => _row.Number;

        /// <summary>The cells up to the row's last non-empty one.</summary>
        public int RowFieldCount => _row.Count;

        object Cell(int i) => i < _row.Count ? _row.Values[i] : null;

        public ExcelDataType GetExcelDataType(int ordinal)
        {
            object v = Cell(ordinal);
            return v == null ? ExcelDataType.Null : v is string ? ExcelDataType.String : v is bool ? ExcelDataType.Boolean : ExcelDataType.Numeric;
        }

        /// <summary>A numeric cell's number format; null for other cells.</summary>
        public ExcelFormat GetFormat(int ordinal) => ordinal < _row.Count ? _row.Formats[ordinal] : null;

        public double GetDouble(int ordinal) => Convert.ToDouble(Cell(ordinal), CultureInfo.InvariantCulture);
        /// <summary>The date of a serial: Excel counts a 29 February 1900, so serials below 60 are a day later as OLE dates.</summary>
        public DateTime GetDateTime(int ordinal)
        {
            double d = (double)Cell(ordinal);
            return DateTime.FromOADate(d >= 0 && d < 60 ? d + 1 : d);
        }
        public string GetString(int ordinal) => Convert.ToString(Cell(ordinal), CultureInfo.InvariantCulture);
        public bool GetBoolean(int ordinal) => Convert.ToBoolean(Cell(ordinal), CultureInfo.InvariantCulture);

        public void Dispose()
        {
            if (!_closed) _book.Dispose();
            _closed = true;
        }
    }
}
