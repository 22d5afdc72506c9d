/*
 * Tests the results-history model directly, with no package or UI involved. Tabs are made through
 * Tab, which numbers them from their window's counter. Rows are then added with AddRows, and the
 * tests check the text a tab derives from its rows, total and copy state. The store tests add tabs
 * to windows through HistoryStore and check which tabs its byte cap evicts and which pending
 * copies closing cancels. ColumnKinds is tested on its own.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace ResultsHistory.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test runs under the invariant
        /// culture. Expected strings such as 1,200 depend on its comma group separator.
        /// </summary>
        public ModelTests() { CultureInfo.CurrentCulture = CultureInfo.InvariantCulture; }

        static readonly DateTime At = new DateTime(2026, 12, 14, 14, 5, 10);

        /// <summary>
        /// Each call takes the next number from w.TabCounter, so tabs in one window are numbered 1,
        /// 2, 3 in order. Without types, every column is typed int. The total is the row count the
        /// tab reports, which may exceed the rows actually added.
        /// </summary>
        static HistoryTab Tab(WindowHistory w, string[] cols, long total, int result = 1, int results = 1, string[] types = null, string query = "SELECT 1")
            => new HistoryTab(w, ++w.TabCounter, query, 2, result, results, At, cols, types ?? cols.Select(_ => "int").ToArray(), total);

        [Fact]
        public void NoteFollowsTheCopyState()
        {
            var t = Tab(new WindowHistory(new object()), new[] { "a" }, 3);
            t.AddRows(new[] { new[] { "1" } });
            Assert.Equal("Result 1", t.Label);
            // With 1 row copied of a total of 3, the loading note reports progress as 1 of 3 so
            // far.
            t.State = CopyState.Loading;
            Assert.Equal("Copying rows… 1 of 3 so far.", t.Note);
            t.State = CopyState.Failed;
            Assert.Equal("Partial copy: 1 of 3 rows. The copy failed and was stopped.", t.Note);
            // Reaching Complete does not by itself mark a tab truncated. Only MemoryLimited does,
            // and the note then names the 128 MB per-result limit.
            t.State = CopyState.Complete;
            Assert.False(t.Truncated);
            t.MemoryLimited = true;
            Assert.True(t.Truncated);
            Assert.Equal("TRUNCATED: first 1 of 3 rows kept (memory limit 128 MB per result)", t.Note);
        }

        [Fact]
        public void CopiedTextQuotesOnlyForCsv()
        {
            var t = Tab(new WindowHistory(new object()), new[] { "id", "name" }, 2, 1, 2);
            t.AddRows(new[] { new[] { "1", "a,\"b\"" }, new[] { "2", null } });
            // CSV quotes a field that holds a comma or quote and doubles its quotes, so a,"b"
            // becomes "a,""b""". A null cell becomes empty, tab-separated text leaves values
            // unquoted, and every row, the last included, ends in CRLF.
            Assert.Equal("id,name\r\n1,\"a,\"\"b\"\"\"\r\n2,\r\n", t.ToDelimitedText(','));
            Assert.Equal("id\tname\r\n1\ta,\"b\"\r\n2\t\r\n", t.ToDelimitedText('\t'));
            // The clipboard query is the tab's query under a --Batch SQL Run-- header line.
            Assert.Equal("--Batch SQL Run--\r\nSELECT 1", t.QueryForClipboard);
        }

        [Fact]
        public void HtmlTableEscapesCapsRowsAndAlignsNumbers()
        {
            // The second column has an empty name and type nvarchar, and 600 rows are added
            // against a reported total of 1200.
            var t = Tab(new WindowHistory(new object()), new[] { "n", "" }, 1200, types: new[] { "int", "nvarchar" });
            t.AddRows(Enumerable.Range(0, 600).Select(i => new[] { i.ToString(), "<b>&\r\nx" }));
            var html = t.ToHtmlTable(out int included);
            // Only the first 500 rows are exported, so values 0 to 499 appear and 500 does not.
            // The caption counts 500 of the reported 1,200, and int cells are right-aligned.
            Assert.Equal(500, included);
            Assert.Contains("Result 1: first 500 of 1,200 rows</caption>", html);
            Assert.Contains(">(No column name)</th>", html);
            Assert.Contains("text-align:right;\">499</td>", html);
            Assert.DoesNotContain(">500</td>", html);
            // Markup in cell text is escaped and CRLF turns into <br>, so the literal <b> never
            // reaches the output.
            Assert.Contains("\">&lt;b&gt;&amp;<br>x</td>", html);
            Assert.DoesNotContain("<b>", html);

            // A tab whose one row is its whole total gets no caption, and its 1200-character cell
            // is cut to 1000 characters.
            var small = Tab(t.Owner, new[] { "n" }, 1);
            small.AddRows(new[] { new[] { new string('x', 1200) } });
            var one = small.ToHtmlTable(out included);
            Assert.Equal(1, included);
            Assert.DoesNotContain("<caption", one);
            Assert.Contains(new string('x', 1000), one);
            Assert.DoesNotContain(new string('x', 1001), one);
        }

        [Theory]
        [InlineData("-- header\r\n  SELECT *\r\n\tFROM t -- trailing\r\n", "SELECT * FROM t -- trailing")]
        [InlineData("-- only a comment", "(query)")]
        [InlineData("  ", "(query)")]
        public void HintDropsCommentLinesAndCollapsesSpace(string query, string hint)
        {
            // Comment lines are dropped and runs of spaces, tabs and line breaks become one space.
            // A query with nothing left gives (query).
            Assert.Equal(hint, HistoryTab.MakeHint(query));
            // Beyond 80 characters the hint keeps the first 80 and appends an ellipsis. This check
            // runs only for the case that does not fall back to (query).
            if (hint != "(query)") Assert.Equal(new string('a', 80) + "…", HistoryTab.MakeHint(new string('a', 100)));
        }

        [Fact]
        public void StoreDropsTheOldestTabAcrossWindowsPastTheByteCap()
        {
            var store = new HistoryStore();
            WindowHistory a = store.GetOrAdd(new object()), b = store.GetOrAdd(new object());
            var row = new[] { new string('x', 1024 * 1024) };     // 2 MiB counted, shared by every row
            HistoryTab Big(WindowHistory w) { var t = Tab(w, new[] { "x" }, 100); t.AddRows(Enumerable.Repeat(row, 100)); return t; }
            var oldest = Big(b);
            store.AddTab(oldest);
            store.AddTab(Big(a));
            Assert.Equal(2, b.Tabs.Count + a.Tabs.Count);
            // Each Big tab counts 100 rows of 2 MiB, 200 MiB in all, so two tabs fit under the
            // cap. The third brings the total to 600 MiB and evicts exactly one tab: the oldest,
            // in window b, while a's newer tab stays.
            store.AddTab(Big(b));
            Assert.Single(a.Tabs);
            Assert.DoesNotContain(oldest, b.Tabs);
            Assert.Single(b.Tabs);
        }

        [Fact]
        public void ClosingTabsCancelsTheirPendingCopies()
        {
            var store = new HistoryStore();
            // The service instance is not kept, so only what its constructor does to the store
            // matters here.
            new CaptureService(null, store);
            var w = store.GetOrAdd(new object());
            PendingCopy Pending(HistoryTab t)
            {
                var p = new PendingCopy { Tab = t };
                // Cancelling the token sets Done, so anything waiting for this copy to finish is
                // released.
                p.Cts.Token.Register(() => p.Done.Set());
                t.Pending = p;
                store.AddTab(t);
                return p;
            }
            var one = Pending(Tab(w, new[] { "a" }, 5));
            var also = Pending(Tab(w, new[] { "a" }, 5));
            // CloseAll cancels the pending copy of every tab it closes, here both of them.
            store.CloseAll(w);
            Assert.True(one.Cts.IsCancellationRequested && also.Cts.IsCancellationRequested);
            Assert.Empty(w.Tabs);
            var last = Pending(Tab(w, new[] { "a" }, 5));
            // Removing the whole window also cancels its tabs' copies, and afterwards the window
            // is no longer found by its editor.
            store.Remove(w);
            Assert.True(last.Cts.IsCancellationRequested);
            Assert.Null(store.Find(w.Editor));
        }

        /// <summary>
        /// Type names match after trimming and regardless of case, as " NVARCHAR " shows, and a
        /// null type counts as text.
        /// </summary>
        [Theory]
        [InlineData(" NVARCHAR ", ColumnKind.Text)]
        [InlineData(null, ColumnKind.Text)]
        [InlineData("xml", ColumnKind.Xml)]
        [InlineData("json", ColumnKind.Json)]
        [InlineData("rowversion", ColumnKind.Binary)]
        [InlineData("money", ColumnKind.Number)]
        [InlineData("datetimeoffset", ColumnKind.Date)]
        [InlineData("bit", ColumnKind.Bool)]
        [InlineData("geography", ColumnKind.Other)]
        public void ServerTypesMapToColumnKinds(string type, object kind)
        {
            Assert.Equal(kind, ColumnKinds.FromServerType(type));
        }
    }
}
