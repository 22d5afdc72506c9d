using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace ResultsHistory
{
    /// <summary>
    /// Chooses per-column formatting, size reporting and the SSMS truncation warning.
    /// </summary>
    internal enum ColumnKind { Text, Xml, Json, Binary, Number, Date, Bool, Other }

    internal enum CopyState { Complete, Loading, Stopped, Failed }

    internal static class Limits
    {
        public const int MaxRowsPerResultSet = 10000;
        public const int MaxTabsPerWindow = 50;
        /// <summary>
        /// 512 MiB in all, so four result sets at the 128 MiB per-set cap reach it.
        /// </summary>
        public const long MaxTotalBytes = 512L * 1024 * 1024;
        public const long MaxBytesPerResultSet = 128L * 1024 * 1024;
        public const long ExcelImportMaxFileBytes = 200L * 1024 * 1024;
        public const int DisplayChars = 250;
        public const double MaxInitialColumnWidth = 300;
        // Binary values arriving as a hex string are shown (and searched) by decoding up to this many bytes.
        public const int BinaryDisplayBytes = 64;
        public const int HtmlMaxRows = 500;
        public const int HtmlMaxCellChars = 1000;
        /// <summary>
        /// Excel's per-cell character limit.
        /// </summary>
        public const int ExcelMaxCellChars = 32767;
        // Value length where SSMS may have truncated a non-XML "Results to Grid" cell.
        public const int SsmsNonXmlCharLimit = 65535;
        public const int SyncCopyBudgetMs = 100;
        public const int CancelWaitMs = 2000;
        public const int MaxConsecutiveFailures = 3;
        public const int QueryHintChars = 80;
        /// <summary>
        /// 64 MiB, that is 67,108,864 bytes.
        /// </summary>
        public const long MaxPlanBytes = 64L * 1024 * 1024;
        // Logical-byte accounting for a reassembled string/byte[] cell: the .NET object header (~16) +
        // the array length field (8) + the trailing NUL char / byte[] sentinel (2/1) ≈ 32.
        public const int PerCellOverheadBytes = 32;
    }
}
