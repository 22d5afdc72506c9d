/*
 * Turns the user's selection into a Source: the list of sheets to show, plus a delegate that opens
 * rows for any one of them. CheckSelection decides what can be read. IsParquetSelection sends
 * folders and multi-file selections to ParquetImport. A single Excel or CSV file is read once into
 * a byte array, and each Open call parses from those bytes. Callers read Sheets first, then call
 * Open per sheet with a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ResultsHistory
{
    /// <summary>
    /// Reads the file the user chose into import rows.
    /// </summary>
    internal static class ImportFile
    {
        /// <summary>
        /// Pairs of description|patterns in the file-dialog filter format. The first pair combines
        /// every type. The Parquet patterns also accept .parq and .pq, although its description
        /// shows only .parquet.
        /// </summary>
        public const string DialogFilter =
            "Excel, CSV or Parquet files (*.xlsx;*.xlsm;*.xlsb;*.xls;*.csv;*.tsv;*.txt;*.parquet)|*.xlsx;*.xlsm;*.xlsb;*.xls;*.csv;*.tsv;*.txt;*.parquet;*.parq;*.pq|" +
            "Excel workbooks (*.xlsx;*.xlsm;*.xlsb;*.xls)|*.xlsx;*.xlsm;*.xlsb;*.xls|" +
            "CSV / text files (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt|" +
            "Parquet files (*.parquet)|*.parquet;*.parq;*.pq";

        /// <summary>
        /// True when any of the three readers recognises the path. The CSV test runs first, so a
        /// path CsvImport accepts is never tested as a workbook.
        /// </summary>
        public static bool Supported(string path)
        {
            return CsvImport.IsCsv(path)
                || ExcelImport.WorkbookType(path) != Sylvan.Data.Excel.ExcelWorkbookType.Unknown
                || ParquetImport.IsParquet(path);
        }

        /// <summary>
        /// Result of Read. Sheets holds one entry for CSV or Parquet, and the surveyed sheets for
        /// Excel. Open makes the rows for one entry. At most one flag is set, and neither is set
        /// for Excel.
        /// </summary>
        public sealed class Source
        {
            public List<ExcelImport.SheetInfo> Sheets;
            public Func<ExcelImport.SheetInfo, CancellationToken, ImportRows> Open;
            public bool IsParquet;
            public bool IsCsv;
        }

        /// <summary>
        /// Whether the selection can be read: one file of any supported type, a folder of parquet
        /// records, or a set of parquet files (one table split into parts).
        /// </summary>
        public static string CheckSelection(IReadOnlyList<string> paths)
        {
            // Returns null when reading can go ahead, otherwise a message for the user. An empty
            // or null list is reported rather than thrown.
            if (paths == null || paths.Count == 0)
            {
                return "Nothing was chosen.";
            }
            if (paths.Count == 1)
            {
                // A single folder passes without its contents being checked. Read then hands it to
                // ParquetImport.
                if (!Directory.Exists(paths[0]) && !Supported(paths[0]))
                {
                    return "That file type can't be loaded.";
                }
                return null;
            }
            // With two or more paths, each must be an existing Parquet file. One folder, missing
            // file or Excel/CSV file fails the whole selection.
            bool parquetFiles = paths.All(p => File.Exists(p) && ParquetImport.IsParquet(p));
            return parquetFiles ? null
                : "Several files can be loaded together only when they are all Parquet files (one table split into parts). Load Excel and CSV files one at a time.";
        }

        /// <summary>
        /// Assumes CheckSelection has passed, since paths[0] throws on an empty list. Any
        /// multi-path selection counts as Parquet because CheckSelection lets only Parquet sets
        /// through.
        /// </summary>
        public static bool IsParquetSelection(IReadOnlyList<string> paths)
        {
            return paths.Count > 1 || Directory.Exists(paths[0]) || ParquetImport.IsParquet(paths[0]);
        }

        /// <summary>Reads the chosen files into one source: each Excel sheet, a CSV file, or one parquet table.</summary>
        public static Source Read(IReadOnlyList<string> paths, bool measureParquetText, CancellationToken ct, Action<string> progress = null)
        {
            // Validation is repeated here, so a caller that skipped CheckSelection gets an
            // InvalidDataException with the same message.
            string problem = CheckSelection(paths);
            if (problem != null)
            {
                throw new InvalidDataException(problem);
            }
            if (IsParquetSelection(paths))
            {
                var sheet = ParquetImport.Survey(paths, measureParquetText, ct, progress);
                return new Source
                {
                    IsParquet = true,
                    Sheets = new List<ExcelImport.SheetInfo> { sheet },
                    Open = ParquetImport.OpenRows
                };
            }
            string path = paths[0];
            byte[] file;
            // FileShare.ReadWrite | Delete lets the file be read while another program still has
            // it open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The limit is the 200 MB in the message. The check also keeps the int cast below
                // in range.
                if (stream.Length > Limits.ExcelImportMaxFileBytes)
                {
                    // Sizes are shown in mebibytes with no decimals: 300,000,000 bytes gives
                    // 286.1, shown as "286".
                    throw new InvalidDataException(string.Format("The file is {0:N0} MB; the limit is {1} MB.", stream.Length / 1048576.0, 200L));
                }
                // The capacity matches the file, so the buffer doesn't regrow. Later Open calls
                // use these bytes and do not see changes made to the file on disk afterwards.
                var buffer = new MemoryStream((int)stream.Length);
                stream.CopyTo(buffer); // every reader works from the buffer
                file = buffer.ToArray();
            }

            if (CsvImport.IsCsv(path))
            {
                var sheet = CsvImport.Survey(file, path, ct);
                return new Source
                {
                    IsCsv = true,
                    Sheets = new List<ExcelImport.SheetInfo> { sheet },
                    Open = (info, c) => CsvImport.OpenRows(file, path, info, c)
                };
            }

            // Not Unknown here: the path is neither CSV nor Parquet, and Supported passed, so the
            // workbook test matched.
            var type = ExcelImport.WorkbookType(path);
            return new Source
            {
                Sheets = ExcelImport.Survey(file, type, ct),
                Open = (info, c) =>
                {
                    // Each Open makes a fresh reader. If the SheetReader constructor throws, the
                    // reader is disposed here, because the SheetReader owns it only once
                    // construction succeeds.
                    var reader = ExcelImport.Open(file, type);
                    try
                    {
                        return new ExcelImport.SheetReader(reader, info, c);
                    }
                    catch
                    {
                        reader.Dispose();
                        throw;
                    }
                }
            };
        }

        /// <summary>Proposes the table's name from the name hint, or else the sheet's name.</summary>
        public static string DefaultTempName(ExcelImport.SheetInfo info)
        {
            // The name hint wins; a null hint falls back to the sheet name.
            return ExcelImport.DefaultTempName(info.NameHint ?? info.Sheet);
        }
    }
}
