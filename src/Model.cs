/*
 * Holds captured query results in memory and keeps them within caps. A HistoryTab stores one
 * result set's columns, copied rows, an optional plan and a running byte estimate, and renders
 * itself as CSV, tab text, HTML or header notes. WindowHistory groups tabs per editor.
 * HistoryStore maps editors to windows by reference, adds and closes tabs, cancels in-flight
 * copies through CancelPending before a tab goes, and fires Changed after each change. Enforce
 * trims each window to the tab cap, then evicts tabs globally in creation order until the byte
 * estimate fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ResultsHistory
{
    internal static class ColumnKinds
    {
        /// <summary>
        /// The name is trimmed and lowercased first, so " NVarChar " gives Text. Null or blank also
        /// gives Text, while an unlisted name such as "uniqueidentifier" gives Other.
        /// </summary>
        public static ColumnKind FromServerType(string t)   // name Type/DataType as .NET reports it
        {
            switch ((t ?? "").Trim().ToLowerInvariant())
            {
                case "xml":      return ColumnKind.Xml;
                case "json":     return ColumnKind.Json;
                case "varbinary": case "binary": case "rowversion": case "timestamp": case "image":
                    return ColumnKind.Binary;
                case "real": case "float": case "decimal": case "numeric": case "money": case "smallmoney":
                case "int": case "bigint": case "smallint": case "tinyint":
                    return ColumnKind.Number;
                case "date": case "datetime": case "datetime2": case "smalldatetime":
                case "datetimeoffset": case "time":
                    return ColumnKind.Date;
                case "bit": return ColumnKind.Bool;
                case "char": case "nchar": case "varchar": case "nvarchar": case "text": case "ntext":
                case "sysname": case "":
                    return ColumnKind.Text;
                default: return ColumnKind.Other;
            }
        }
    }

    /// <summary>An execution plan (estimated or actual) captured from a run. Detected from Showplan XML.</summary>
    internal sealed class RunPlan
    {
        /// <summary>
        /// xml must not be null. A plan counts as actual when an ordinal, case-sensitive search
        /// finds a RunTimeInformation element; otherwise it is estimated.
        /// </summary>
        public RunPlan(string xml) { Xml = xml; Actual = xml.IndexOf("<RunTimeInformation", StringComparison.Ordinal) >= 0; }
        public string Xml { get; }
        public bool Actual { get; }                                  // has run-time stats -> "actual", else estimated
        /// <summary>
        /// Two bytes per char, so a 10,000-char plan counts as 20,000 bytes.
        /// </summary>
        public long Bytes { get { return Xml.Length * 2L; } }        // rough (UTF-16), for the cap
        public string Kind { get { return Actual ? "actual" : "estimated"; } }
    }

    internal sealed class HistoryTab
    {
        /// <summary>
        /// Shared by every tab and advanced with Interlocked, so Seq values stay unique across
        /// threads; Enforce evicts the smallest Seq first.
        /// </summary>
        private static long _nextSeq;

        public WindowHistory Owner { get; }
        public int Number { get; }                 // tab number within the window (1, 2, 3 …)
        public string QueryText { get; }
        public int Run { get; }
        public int ResultNumber { get; }
        public int ResultsInRun { get; }
        public DateTime RunTime { get; }
        public string QueryHint { get; }
        public string[] Columns { get; }
        public string[] ColumnTypes { get; }       // SQL-ish type name per column ("" if unknown)
        public ColumnKind[] Kinds { get; }         // parallel to Columns
        public long TotalRows { get; }             // rows the server returned for this result
        public bool MemoryLimited { get; set; }    // true when the per-result memory cap stopped copying early
        public CopyState State { get; set; }       // how this result's copy ended (Complete, or a note saying why not)
        public string StateDetail { get; set; }    // e.g. "Cancel pressed" or the error text
        public List<string[]> Rows { get; } = new List<string[]>();
        public long EstimatedBytes { get; private set; }
        public int Version { get; private set; }   // bumped whenever rows are added, so the viewer can refresh
        public RunPlan Plan { get; private set; }   // set after a run: its XML, if one was returned
        /// <summary>
        /// A tab with no columns holds only a plan; Label, Details and QueryForClipboard switch on
        /// this.
        /// </summary>
        public bool IsPlanOnly { get { return Columns.Length == 0; } }

        /// <summary>
        /// With countMemory false, the plan is attached without adding its bytes to EstimatedBytes,
        /// so it plays no part in the global cap.
        /// </summary>
        public void AttachPlan(RunPlan plan, bool countMemory)
        {
            Plan = plan;
            if (plan != null && countMemory) { EstimatedBytes += plan.Bytes; }
        }

        internal PendingCopy Pending { get; set; }  // the copy still feeding this tab (null when finished)
        public long Seq { get; } = Interlocked.Increment(ref _nextSeq);   // creation order across all tabs

        public HistoryTab(WindowHistory owner, int number, string queryText, int run, int resultNumber,
                          int resultsInRun, DateTime runTime, string[] columns, string[] columnTypes, long totalRows)
        {
            Owner = owner; Number = number; QueryText = queryText; Run = run; ResultNumber = resultNumber;
            ResultsInRun = resultsInRun; RunTime = runTime; QueryHint = MakeHint(queryText);
            Columns = columns; TotalRows = totalRows;
            // columns must not be null. A missing or mismatched type array becomes an all-null
            // array, which FromServerType maps to Text for every column, keeping Kinds the same
            // length as Columns.
            ColumnTypes = columnTypes != null && columnTypes.Length == columns.Length ? columnTypes : new string[columns.Length];
            Kinds = ColumnTypes.Select(ColumnKinds.FromServerType).ToArray();
            // The estimate starts with the header names, so even a tab with no rows carries some
            // weight.
            EstimatedBytes = RowBytes(columns);
        }

        public static long RowBytes(string[] r)
        {
            // Example: a row {"abc", null} costs 6 + PerCellOverheadBytes for the first cell and
            // just the overhead for the null.
            long b = 0; foreach (string c in r) { b += (c == null ? 0 : c.Length * 2L) + Limits.PerCellOverheadBytes; }   // payload + object overhead
            return b;
        }

        // -------- what the header and context menus say --------

        public bool Truncated { get { return TotalRows > Limits.MaxRowsPerResultSet || MemoryLimited; } }

        public string Label { get { return IsPlanOnly ? "Plan " + Number : "Result " + Number; } }

        public string Details
        {
            get
            {
                // Plan?.Kind covers a plan-only tab whose plan is not yet attached, leaving the
                // kind blank.
                return IsPlanOnly
                    ? string.Format("Run {0} · {1:HH:mm:ss} · {2} execution plan, no result sets · {3}", Run, RunTime, Plan?.Kind ?? "", QueryHint)
                    : string.Format("Run {0} · result {1} of {2} · {3:HH:mm:ss} · {4} · {5}",
                                    Run, ResultNumber, ResultsInRun, RunTime, Note, QueryHint);
            }
        }

        public string ToDelimitedText(char delimiter)   // ',' for CSV, '\t' for copy-to-clipboard
        {
            // CSV: RFC 4180 quoting. Tab-delimited: plain text verbatim — no quoting, values go in as-is.
            Func<string, string> quote = delimiter == ',' ? (Func<string, string>)CsvQuote : delegate (string v) { return v ?? ""; };
            var sb = new System.Text.StringBuilder();
            // The header line comes first, then one line per held row; every line, the last
            // included, ends in CRLF.
            sb.Append(string.Join(delimiter.ToString(), Columns.Select(quote))).Append("\r\n");
            foreach (string[] r in Rows) { sb.Append(string.Join(delimiter.ToString(), r.Select(quote))).Append("\r\n"); }
            return sb.ToString();
        }

        /// <summary>HTML table of the result. Every value is HTML-escaped (WebUtility); numbers right-aligned;
        /// 1000-char cell cap; at most 500 rows.</summary>
        public string ToHtmlTable(out int rowsIncluded)
        {
            // Order matters here. Cutting comes before encoding so an entity is never split. Line
            // breaks become br tags after encoding so the tag itself is not escaped. CRLF is
            // replaced first so it yields one br, not two.
            Func<string, string> h = delegate (string v) {
                if (v == null) { v = ""; }
                if (v.Length > Limits.HtmlMaxCellChars) { v = v.Substring(0, Limits.HtmlMaxCellChars) + "…"; }
                return System.Net.WebUtility.HtmlEncode(v).Replace("\r\n", "<br>").Replace("\n", "<br>").Replace("\r", "<br>");
            };
            rowsIncluded = Math.Min(Rows.Count, Limits.HtmlMaxRows);
            // Taking the larger of TotalRows and Rows.Count keeps the caption from reporting fewer
            // rows than are held.
            long total = Math.Max(TotalRows, Rows.Count);
            var sb = new System.Text.StringBuilder();
            // No <thead>; the colored <tr> stands in.
            sb.Append("<table style=\"border-collapse:collapse;font-family:'Segoe UI',Arial,sans-serif;font-size:10pt;\">").Append("\r\n");
            // Example: with 800 rows held and 500 included, the caption reads "Result 3: first 500
            // of 800 rows", with culture thousands separators. When everything fits, no caption is
            // written.
            if (total > rowsIncluded)
            {
                sb.Append("<caption style=\"text-align:left;font-weight:bold;padding:2px 0;\">")
                  .Append(h(string.Format("{0}: first {1:N0} of {2:N0} rows", Label, rowsIncluded, total)))
                  .Append("</caption>\r\n");
            }
            const string hp = "border:1px solid #a0a0a0;padding:2px 6px;vertical-align:top;";   // thin borders
            sb.Append("<tr>");
            foreach (string c in Columns) { sb.Append("<th style=\"").Append(hp).Append("background:#e8e8e8;text-align:left;\">").Append(h(string.IsNullOrEmpty(c) ? "(No column name)" : c)).Append("</th>"); }
            sb.Append("</tr>\r\n");
            for (int i = 0; i < rowsIncluded; i++)
            {
                sb.Append("<tr>");
                string[] r = Rows[i];
                // Kinds is indexed by cell position, so a row must have no more cells than
                // Columns. Cells of Number columns are right-aligned.
                for (int c = 0; c < r.Length; c++)
                {
                    sb.Append("<td style=\"").Append(hp).Append(Kinds[c] == ColumnKind.Number ? "text-align:right;" : "").Append("\">").Append(h(r[c])).Append("</td>");
                }
                sb.Append("</tr>\r\n");
            }
            sb.Append("</table>");
            return sb.ToString();
        }

        private static string CsvQuote(string v)
        {
            if (v == null) { return ""; }
            // Only commas, quotes and line breaks force quoting. Inner quotes are doubled, so a"b
            // becomes "a""b".
            if (v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) { return v; }     // fast path
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>Query line for tab-delimited clipboard: batch runs get a marker.</summary>
        public string QueryForClipboard
        {
            // The marker is added only when the run produced more than one result set and this tab
            // holds rows.
            get { return (ResultsInRun > 1 && !IsPlanOnly ? "--Batch SQL Run--\r\n" : "") + QueryText; }
        }

        public void AddRows(IEnumerable<string[]> rows)
        {
            // Each row's cost is added as it is appended. Version rises once per call, even for an
            // empty batch, so a viewer comparing versions refreshes.
            foreach (string[] r in rows) { Rows.Add(r); EstimatedBytes += RowBytes(r); }
            Version++;
        }

        public string Note
        {
            get
            {
                int n = Rows.Count;
                // Stopped appends StateDetail, and Failed gives fixed text. Other states check the
                // memory cap before the row limit, then fall back to a plain count: 1 gives "1
                // row" and 0 gives "0 rows".
                switch (State)
                {
                    // Copying stops at the row limit, so progress is measured against the smaller
                    // of TotalRows and Limits.MaxRowsPerResultSet.
                    case CopyState.Loading:  return string.Format("Copying rows… {0:N0} of {1:N0} so far.", n, Math.Min(TotalRows, Limits.MaxRowsPerResultSet));
                    case CopyState.Stopped:  return string.Format("Partial copy: {0:N0} of {1:N0} rows. {2}", n, TotalRows, StateDetail);
                    case CopyState.Failed:   return string.Format("Partial copy: {0:N0} of {1:N0} rows. The copy failed and was stopped.", n, TotalRows);
                    default:
                        if (MemoryLimited) { return string.Format("TRUNCATED: first {0:N0} of {1:N0} rows kept (memory limit {2:N0} MB per result)", n, TotalRows, 128L); }
                        if (Truncated)     { return string.Format("TRUNCATED: first {0:N0} of {1:N0} rows kept (limit {2:N0})", n, TotalRows, Limits.MaxRowsPerResultSet); }
                        return string.Format("{0:N0} row{1}", n, n == 1 ? "" : "s");
                }
            }
        }

        public static string MakeHint(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) { return "(query)"; }
            // Splitting on the line feed and trimming also strips the carriage return of CRLF.
            // Only whole lines starting with -- are dropped, so inline and block comments stay.
            var lines = query.Split('\n').Select(delegate (string l) { return l.Trim(); })
                             .Where(delegate (string l) { return l.Length > 0 && !l.StartsWith("--", StringComparison.Ordinal); });
            // Example: the lines "-- users", "SELECT  *" and "  FROM t" become "SELECT * FROM t".
            // A query made only of comment lines falls back to "(query)", and anything longer than
            // QueryHintChars is cut and ends in an ellipsis.
            string s = System.Text.RegularExpressions.Regex.Replace(string.Join(" ", lines), @"\s+", " ").Trim();
            if (s.Length == 0) { s = "(query)"; }
            return s.Length > Limits.QueryHintChars ? s.Substring(0, Limits.QueryHintChars) + "…" : s;
        }
    }

    internal sealed class WindowHistory
    {
        private static int _nextId;

        public WindowHistory(object editor) { Editor = editor; }

        public object Editor { get; }             // the key this window's history is stored under
        public object ResultsControl { get; set; }
        public Delegate CompletedHandler { get; set; }
        public EventHandler DisposedHandler { get; set; }
        public bool HistoryOn { get; set; }         // per-window toggle — off: no new tabs, existing kept
        /// <summary>
        /// Taken from a static counter shared by all windows, so each window gets a distinct Id.
        /// </summary>
        public int Id { get; } = Interlocked.Increment(ref _nextId);
        public List<HistoryTab> Tabs { get; } = new List<HistoryTab>();
        public int RunCounter { get; set; }
        public int TabCounter { get; set; }
        public string Caption { get; set; }
        public string Status { get; set; }
    }

    internal sealed class HistoryStore
    {
        /// <summary>
        /// Keys are compared by reference, so two editor objects whose Equals says they match still
        /// get separate histories.
        /// </summary>
        private readonly Dictionary<object, WindowHistory> _windows = new Dictionary<object, WindowHistory>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Called with the affected window, or with null after ClearEverything to mean all windows.
        /// </summary>
        public event Action<WindowHistory> Changed;                 // UI/main thread
        public Action<HistoryTab> CancelPending { get; set; }       // closing a tab cancels its in-flight copy

        public IEnumerable<WindowHistory> Windows { get { return _windows.Values; } }

        public WindowHistory Find(object editor)
        {
            // A null editor returns null instead of reaching the dictionary, which rejects null
            // keys.
            WindowHistory w; return editor != null && _windows.TryGetValue(editor, out w) ? w : null;
        }

        public WindowHistory GetOrAdd(object editor)
        {
            WindowHistory w;
            // editor must not be null here, because the dictionary throws on a null key.
            if (!_windows.TryGetValue(editor, out w)) { w = new WindowHistory(editor); _windows.Add(editor, w); }
            return w;
        }

        public void Remove(WindowHistory w)
        {
            if (w == null) { return; }
            // In-flight copies are cancelled before the tabs are cleared, so no copy keeps feeding
            // a tab that is gone. A snapshot is iterated, so CancelPending may change the tab list.
            foreach (HistoryTab t in w.Tabs.ToList()) { if (t.Pending != null) { CancelPending?.Invoke(t); } }
            w.Tabs.Clear();
            _windows.Remove(w.Editor);
            // Changed fires with the removed window, which is no longer in Windows.
            Raise(w);
        }

        public void AddTab(HistoryTab tab)
        {
            // Tabs are appended, so index 0 of a window's list is its oldest tab, which Enforce
            // relies on.
            tab.Owner.Tabs.Add(tab);
            // Enforce may drop tabs, each with its own Changed, before the final Changed for this
            // window.
            Enforce();
            Raise(tab.Owner);
        }

        public void CloseTab(HistoryTab tab)
        {
            // Same steps as Drop: cancel any live copy first, then detach the tab, then notify.
            if (tab.Pending != null) { CancelPending?.Invoke(tab); }
            tab.Owner.Tabs.Remove(tab);
            Raise(tab.Owner);
        }

        public void CloseAll(WindowHistory w)
        {
            if (w == null) { return; }
            // Unlike Remove, the window stays registered, so new tabs can still be added to it.
            foreach (HistoryTab t in w.Tabs.ToList()) { if (t.Pending != null) { CancelPending?.Invoke(t); } }
            w.Tabs.Clear();
            Raise(w);
        }

        public void ClearEverything()
        {
            // A snapshot is iterated because Remove deletes from _windows. Each window raises its
            // own Changed, then a final null event covers the whole store.
            foreach (WindowHistory w in _windows.Values.ToList()) { Remove(w); }
            Raise(null);
        }

        /// <summary>Rough total bytes of history (rows and attached plans).</summary>
        public long TotalBytes
        {
            // Recomputed by walking every tab on each read, so its cost grows with the size of the
            // history.
            get { return _windows.Values.SelectMany(delegate (WindowHistory w) { return w.Tabs; })
                                  .Sum(delegate (HistoryTab t) { return t.EstimatedBytes; }); }
        }

        public void Enforce()                                       // keeps the per-window and global caps
        {
            foreach (WindowHistory w in _windows.Values)
            {
                // Per-window cap first: index 0, the oldest tab in that window, is dropped
                // repeatedly.
                while (w.Tabs.Count > Limits.MaxTabsPerWindow) { Drop(w.Tabs[0]); }
            }
            // The running total is decremented locally instead of being re-read after each drop.
            long bytes = TotalBytes;
            while (bytes > Limits.MaxTotalBytes)
            {
                // The oldest tab across all windows is found again on each pass by the lowest Seq.
                // If the newest tab alone exceeds the cap, every tab, that one included, ends up
                // dropped.
                HistoryTab oldest = _windows.Values.SelectMany(delegate (WindowHistory w) { return w.Tabs; })
                                            .OrderBy(delegate (HistoryTab t) { return t.Seq; }).FirstOrDefault();
                // With no tabs left, the loop stops because nothing more can be freed.
                if (oldest == null) { break; }
                bytes -= oldest.EstimatedBytes;
                Drop(oldest);
            }
        }

        private void Drop(HistoryTab t)
        {
            // Cancelling before removal stops the copy from feeding a tab that is no longer
            // listed; each drop raises Changed on its own.
            if (t.Pending != null) { CancelPending?.Invoke(t); }
            t.Owner.Tabs.Remove(t);
            Raise(t.Owner);
        }

        public void Raise(WindowHistory w)
        {
            // Subscribers run in order, and a throw stops the rest of the list. It is logged
            // rather than passed to the caller.
            try { Changed?.Invoke(w); }
            catch (Exception ex) { Log.Error("HistoryStore.Changed", ex); }    // a throw here would break the caller's event hook
        }
    }

    internal sealed class ReferenceEqualityComparer : System.Collections.Generic.IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
        /// <summary>
        /// On object operands, == compares references; new hides the inherited static
        /// object.Equals.
        /// </summary>
        public new bool Equals(object x, object y) { return x == y; }
        /// <summary>
        /// Uses the identity hash, ignoring any GetHashCode override, to stay consistent with
        /// Equals.
        /// </summary>
        public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
    }
}
