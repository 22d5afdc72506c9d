// Stands in for Sylvan.Data.Excel's ExcelDataWriter (not served here): one worksheet per Write, a header
// row of the reader's names and then its rows, handed to MiniExcel to write the .xlsx on Dispose.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using MiniExcelLibs;
using MiniExcelLibs.Attributes;
using MiniExcelLibs.OpenXml;

namespace Sylvan.Data.Excel
{
    public sealed class ExcelDataWriterOptions
    {
        /// <summary>Cuts text to the 32,767 characters a cell holds.</summary>
        public bool TruncateStrings { get; set; }
    }

    public sealed class ExcelDataWriter : IDisposable
    {
        const int MaxCellText = 32767;
        readonly string _path;
        readonly ExcelDataWriterOptions _options;
        readonly Dictionary<string, object> _sheets = new Dictionary<string, object>();   // in the order written
        readonly Dictionary<string, bool> _timed = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);   // header -> its dates have a time of day

        ExcelDataWriter(string path, ExcelDataWriterOptions options)
        {
            _path = path;
            _options = options;
        }

        public static ExcelDataWriter Create(string path, ExcelDataWriterOptions options = null)
        {
            return new ExcelDataWriter(path, options ?? new ExcelDataWriterOptions());
        }

        /// <summary>Adds a sheet: the reader is read to its end here, since the caller closes it after.</summary>
        public void Write(DbDataReader data, string worksheetName)
        {
            // MiniExcel heads each column with its Caption, so the reader's names need not be unique;
            // object columns let each value go out as its own type (numbers, dates, text), DBNull as an empty cell
            var table = new DataTable();
            for (int c = 0; c < data.FieldCount; c++)
                table.Columns.Add(new DataColumn("c" + c, typeof(object)) { Caption = data.GetName(c) });
            var values = new object[data.FieldCount];
            var timed = new bool?[data.FieldCount];   // true: a date with a time of day; false: only other numbers or dates
            while (data.Read())
            {
                for (int c = 0; c < values.Length; c++)
                {
                    object v = data.GetValue(c);
                    if (v is DateTime d && d.TimeOfDay != TimeSpan.Zero) timed[c] = true;
                    else if (!(v is string) && v != DBNull.Value && timed[c] == null) timed[c] = false;
                    var s = v as string;
                    values[c] = _options.TruncateStrings && s != null && s.Length > MaxCellText ? s.Substring(0, MaxCellText) : v;
                }
                table.Rows.Add(values);
            }
            _sheets.Add(worksheetName, table);
            // MiniExcel gives a DateTime a date-only format unless a column keyed by its header, in any
            // case and in every sheet, says otherwise: so a header gets a date-and-time format only when
            // no number or whole-date column shares it
            for (int c = 0; c < timed.Length; c++)
            {
                bool all;
                if (timed[c] != null)
                    _timed[table.Columns[c].Caption] = timed[c].Value && (!_timed.TryGetValue(table.Columns[c].Caption, out all) || all);
            }
        }

        public void Dispose()
        {
            MiniExcel.SaveAs(_path, _sheets, printHeader: true, excelType: ExcelType.XLSX,
                configuration: new OpenXmlConfiguration
                {
                    TableStyles = TableStyles.None, FreezeRowCount = 0, AutoFilter = false,
                    DynamicColumns = _timed.Where(h => h.Value).Select(h => new DynamicExcelColumn(h.Key) { Format = "yyyy-mm-dd hh:mm:ss" }).ToArray()
                },
                overwriteFile: true);
        }
    }
}
