// Stands in for Sylvan.Data.Excel's ExcelDataWriter (not served here): one worksheet per Write, a header
// row of the reader's names and then its rows, handed to MiniExcel to write the .xlsx on Dispose.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using MiniExcelLibs;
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
            while (data.Read())
            {
                for (int c = 0; c < values.Length; c++)
                {
                    object v = data.GetValue(c);
                    var s = v as string;
                    values[c] = _options.TruncateStrings && s != null && s.Length > MaxCellText ? s.Substring(0, MaxCellText) : v;
                }
                table.Rows.Add(values);
            }
            _sheets.Add(worksheetName, table);
        }

        public void Dispose()
        {
            MiniExcel.SaveAs(_path, _sheets, printHeader: true, excelType: ExcelType.XLSX,
                configuration: new OpenXmlConfiguration { TableStyles = TableStyles.None, FreezeRowCount = 0, AutoFilter = false },
                overwriteFile: true);
        }
    }
}
