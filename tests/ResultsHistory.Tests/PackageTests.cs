/*
 * Runs the package end to end inside the test shell and drives it as a user would. Ssms loads the
 * package, opens query windows, invokes commands by id and runs batches. Each test then checks the
 * package's log, windows and tabs. Every call into the shell or package goes through Ui so it runs
 * on UiThread. Log lets that thread settle first, and WaitFor polls until a background copy
 * reaches the awaited state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HostShell;
using Microsoft.SqlServer.Management.QueryExecution;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Xunit;

namespace ResultsHistory.Tests
{
    // The package keeps static state (its Instance, Log's pane), so its tests run alone, one after another.
    [CollectionDefinition("Package", DisableParallelization = true)]
    public class PackageCollection { }

    /// <summary>The package loaded into the host stand-in, driven as a user drives SSMS.</summary>
    internal sealed class Ssms : IDisposable
    {
        /// <summary>
        /// Command set that Cmd and QueryCommand address. The ids passed to them, such as 0x100,
        /// are taken within it.
        /// </summary>
        public static readonly Guid CmdSet = new Guid("c3e5a7b9-2d4f-4a6c-8e1b-3f5d7c9e1a24");
        /// <summary>
        /// Command group of the SQL editor. FireCommand raises editor commands from it, and the
        /// package reacts to some of them.
        /// </summary>
        public const string SqlEditor = "{52692960-56BC-4989-B5D3-94C47A513E8D}";
        /// <summary>
        /// Collects everything the shell logs; Log returns its text.
        /// </summary>
        readonly StringWriter _out = new StringWriter();
        public readonly Shell Shell;
        public readonly ResultsHistoryPackage Pkg;

        public Ssms(bool testHooks = true)
        {
            // Must be set before the package loads, since its load line already reports testHooks.
            // A null value removes the variable from the process.
            Environment.SetEnvironmentVariable("RESULTSHISTORY_TESTHOOKS", testHooks ? "1" : null);
            Shell = new Shell(_out);
            // The package is constructed inside Load on the UI thread. Shell.Package is then cast
            // back so tests can reach its members.
            Ui(() => Shell.Load(() => new ResultsHistoryPackage()));
            Pkg = (ResultsHistoryPackage)Shell.Package;
        }

        public static T Ui<T>(Func<T> f) => UiThread.Instance.Invoke(f);
        public static void Ui(Action a) => UiThread.Instance.Invoke(a);
        /// <summary>
        /// Settle runs first, so lines written by work still queued on the UI thread are present
        /// before the text is read.
        /// </summary>
        public string Log { get { UiThread.Instance.Settle(); return _out.ToString(); } }
        public WindowHistory Window => Ui(() => Pkg.CurrentWindow);
        /// <summary>
        /// Gives an empty array when no window is current, so tests can assert an empty history
        /// without a null check.
        /// </summary>
        public HistoryTab[] Tabs => Ui(() => Pkg.CurrentWindow?.Tabs.ToArray() ?? new HistoryTab[0]);

        /// <summary>
        /// Opens a plain query window unless an editor object is given, in which case that object
        /// becomes the window's editor.
        /// </summary>
        public QueryWindow Open(string caption, object editor = null) => Ui(() => editor == null ? Shell.OpenQuery(caption) : Shell.Open(caption, editor));
        public bool Cmd(int id, string arg = null) => Ui(() => Shell.Invoke(CmdSet, id, arg));
        /// <summary>
        /// Every run sends the same batch text to the current window. The plan argument is the
        /// execution plan XML, or null for none, and sets are the result sets the batch returns.
        /// </summary>
        public void Run(string plan, params QEResultSet[] sets) => Ui(() => Shell.RunBatch(Shell.Current, "SELECT 1; -- batch", sets, plan));
        /// <summary>
        /// Sets the results mode on the current window's editor, which decides whether later runs
        /// are captured.
        /// </summary>
        public void Mode(SqlExecutionModes m) => Ui(() => ((SqlScriptEditorControl)Shell.Current.Editor).ResultsControl.SqlExecutionMode = m);

        /// <summary>A result set of n rows: column a (int) holds the row number, b (varchar) a word or NULL.</summary>
        public static QEResultSet Rows(int n) => new QEResultSet(new[] { "a", "b" }, new[] { "int", "varchar" },
            Enumerable.Range(1, n).Select(i => new[] { i.ToString(), i % 2 == 0 ? "NULL" : "w" + i }).ToList());

        /// <summary>
        /// Evaluates the condition on the UI thread until it holds, failing the test after 20
        /// seconds.
        /// </summary>
        public static void WaitFor(Func<bool> done) => Assert.True(SpinWait.SpinUntil(() => Ui(done), 20000));

        /// <summary>
        /// Tests wrap Ssms in using, so each test's package is unloaded before the next test loads
        /// one.
        /// </summary>
        public void Dispose() => Ui(Shell.Unload);
    }

    [Collection("Package")]
    public class PackageTests
    {
        /// <summary>
        /// The operator carries run-time information, which the package reports as an actual
        /// execution plan.
        /// </summary>
        const string Plan = "<ShowPlanXML><RelOp><RunTimeInformation /></RelOp></ShowPlanXML>";

        [Fact]
        public void HistoryCapturesRunsAsTabsWithTheirPlan()
        {
            using (var s = new Ssms())
            {
                Assert.Contains("loaded (enabled=True, testHooks=True)", s.Log);
                s.Open("Query1.sql");
                // 0x100 switches history on for the current window, as the log line confirms.
                s.Cmd(0x100);
                Assert.Contains("history on", s.Log);
                s.Run(Plan, Ssms.Rows(3), new QEResultSet(new[] { "x" }, new[] { "datetime" }, new[] { new[] { "2024-05-01 09:15:00.000" } }));
                var t = s.Tabs;
                Assert.Equal(new[] { "Result 1", "Result 2" }, t.Select(x => x.Label));
                // Rows(3) gives (1,w1), (2,NULL), (3,w3), so the second row's b holds the text
                // NULL.
                Assert.Equal(new[] { "1", "NULL" }, new[] { t[0].Rows[0][0], t[0].Rows[1][1] });
                Assert.Equal(new[] { "int", "varchar" }, t[0].ColumnTypes);
                // The datetime column of the second result set maps to the Date kind.
                Assert.Equal(ColumnKind.Date, t[1].Kinds[0]);
                Assert.StartsWith("Run 1 · result 2 of 2 ·", t[1].Details);
                Assert.Contains("1 row · SELECT 1;", t[1].Details);
                // Both result tabs of one run hold the same plan object, and it is marked actual.
                Assert.True(t.All(x => x.Plan != null && x.Plan.Actual && x.Plan == t[0].Plan));

                // A run that returned only a plan.
                s.Run(Plan);
                var p = s.Tabs.Last();
                Assert.True(p.IsPlanOnly);
                // Numbering continues after the run's two result tabs, so the plan-only tab is the
                // window's third: Plan 3.
                Assert.Equal("Plan 3", p.Label);
                Assert.Contains("actual execution plan, no result sets", p.Details);
                Assert.Contains("run 2 kept its actual execution plan (no result sets)", s.Log);
            }
        }

        [Fact]
        public void OtherModesAndEmptyRunsOnlySetStatus_ToggleOffStopsCapturing()
        {
            using (var s = new Ssms())
            {
                s.Open("Query1.sql");
                s.Cmd(0x100);
                // Outside Results to Grid a run adds no tab and only sets the window's status. A
                // grid run with no result sets does the same.
                s.Mode(SqlExecutionModes.ResultsToText);
                s.Run(null, Ssms.Rows(2));
                Assert.Equal("The last run used ResultsToText. Results History only captures Results to Grid.", s.Window.Status);
                s.Mode(SqlExecutionModes.ResultsToGrid);
                s.Run(null);
                Assert.Equal("The last run (Success) returned no result sets.", s.Window.Status);
                Assert.Empty(s.Tabs);

                // A second 0x100 switches history off again, after which runs are ignored.
                s.Cmd(0x100);
                Assert.Contains("history off", s.Log);
                s.Run(null, Ssms.Rows(2));
                Assert.Empty(s.Tabs);
            }
        }

        [Fact]
        public void RowAndTabCaps()
        {
            using (var s = new Ssms())
            {
                s.Open("Query1.sql");
                s.Cmd(0x100);
                // 10,050 rows exceed the 10,000-row cap. The rows numbered 1 to 10000 are kept,
                // and the note names both counts.
                s.Run(null, Ssms.Rows(10050));
                var big = s.Tabs[0];
                Ssms.WaitFor(() => big.State == CopyState.Complete);
                Assert.Equal(10000, big.Rows.Count);
                Assert.Equal("10000", big.Rows.Last()[0]);
                Assert.Equal("TRUNCATED: first 10,000 of 10,050 rows kept (limit 10,000)", big.Note);

                // Fifty one-row runs bring the window to 51 tabs. Only 50 are kept, so the oldest,
                // Result 1, is dropped.
                for (int i = 0; i < 50; i++) s.Run(null, Ssms.Rows(1));
                Assert.Equal(50, s.Tabs.Length);
                Assert.Equal("Result 2", s.Tabs[0].Label);
            }
        }

        [Fact]
        public void BackgroundCopiesFinishOrStopWithTheirReason()
        {
            using (var s = new Ssms())
            {
                s.Open("Query1.sql");
                s.Cmd(0x100);
                // 0x201 is a test hook that slows copying, so a copy stays in Loading long enough
                // to be interrupted.
                s.Cmd(0x201);
                Assert.Contains("test: slow copy = True", s.Log);
                s.Run(null, Ssms.Rows(1000));
                var done = s.Tabs[0];
                // The tab appears at once while its rows are still being copied in the background.
                Assert.Equal(CopyState.Loading, done.State);
                Ssms.WaitFor(() => done.State == CopyState.Complete);
                Assert.Equal(1000, done.Rows.Count);

                // The next SQL Editor command stops it; cancelling (4, 5) does not.
                s.Run(null, Ssms.Rows(10000));
                var next = s.Tabs[1];
                Ssms.Ui(() => { s.Shell.FireCommand(Ssms.SqlEditor, 4); s.Shell.FireCommand(Ssms.SqlEditor, 5); });
                Assert.True(Ssms.Ui(() => s.Pkg.Capture.HasPending));
                Ssms.Ui(() => s.Shell.FireCommand(Ssms.SqlEditor, 0x1));
                // A stopped tab keeps the rows copied so far. That count depends on timing, so
                // only the start and end of the note are checked.
                Ssms.WaitFor(() => next.State == CopyState.Stopped);
                Assert.StartsWith("Partial copy: ", next.Note);
                Assert.EndsWith("of 10,000 rows. Stopped because the next query (or another SQL Editor command) started.", next.Note);

                // Closing its tab (0x203 closes the window's first tab) stops it.
                s.Open("Query2.sql");
                s.Cmd(0x100);
                s.Run(null, Ssms.Rows(10000));
                // With its copy pending, the first tab is closed. The window is left empty, and
                // the stop reason goes to the log.
                s.Cmd(0x203);
                Assert.Empty(s.Tabs);
                Assert.Contains("(Stopped because the tab was closed.)", s.Log);

                // Closing its window stops it.
                var w = s.Open("Query3.sql");
                s.Cmd(0x100);
                s.Run(null, Ssms.Rows(10000));
                // Closing the window stops its copy. Afterwards the capture service reports
                // nothing pending.
                Ssms.Ui(() => s.Shell.Close(w));
                Assert.Contains("(Stopped because its query window was closing.)", s.Log);
                Assert.False(Ssms.Ui(() => s.Pkg.Capture.HasPending));
            }
        }

        [Fact]
        public void ThreeFailedCapturesTurnItOffWithOneInfoBar()
        {
            using (var s = new Ssms())
            {
                s.Open("Query1.sql");
                s.Cmd(0x100);
                // 0x200 is a test hook that makes captures fail. The second failure is logged with
                // its count, and the third turns the package off.
                s.Cmd(0x200);
                for (int i = 0; i < 3; i++) s.Run(null, Ssms.Rows(1));
                Assert.Contains("capture failed (2 in a row)", s.Log);
                Assert.False(s.Pkg.IsActive);
                Assert.Contains("self-disabled: Results History turned itself off after 3 capture failures in a row.", s.Log);
                // Once off, runs add no tabs, 0x100 is refused, and exactly one info bar was
                // shown.
                s.Run(null, Ssms.Rows(1));
                Assert.Empty(s.Tabs);
                Assert.False(s.Cmd(0x100));
                Assert.Single(s.Shell.InfoBars, b => b.StartsWith("Results History turned itself off after 3 capture failures"));
            }
        }

        [Fact]
        public void EditorWithoutSsmsInternalsLeavesHistoryInactive()
        {
            // An editor of the right name in an assembly without the other SSMS types (as after an SSMS update).
            var asm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("OtherSsms"), AssemblyBuilderAccess.Run);
            // The type carries only the editor's name and has no members. The package therefore
            // finds the editor but not the internals it expects alongside it, and stays inactive
            // for the session with a single info bar.
            var type = asm.DefineDynamicModule("m").DefineType(SsmsInternals.EditorTypeName, TypeAttributes.Public).CreateType();
            using (var s = new Ssms())
            {
                s.Open("Query1.sql", Activator.CreateInstance(type));
                s.Cmd(0x100);
                Assert.Contains("SSMS internals not found; Results History is inactive for this session.", s.Log);
                Assert.False(s.Window.HistoryOn);
                Assert.False(s.Pkg.IsActive);
                Assert.Single(s.Shell.InfoBars, b => b.StartsWith("Results History could not find the SSMS internals"));
            }
        }

        [Fact]
        public void CloseOneTabAndCloseAll()
        {
            using (var s = new Ssms())
            {
                s.Open("Query1.sql");
                s.Cmd(0x100);
                s.Run(null, Ssms.Rows(1), Ssms.Rows(2), Ssms.Rows(3));
                // 0x203 closes only the first tab. 0x103 then closes the rest, while history stays
                // on.
                s.Cmd(0x203);
                Assert.Equal(new[] { "Result 2", "Result 3" }, s.Tabs.Select(t => t.Label));
                s.Cmd(0x103);
                Assert.Empty(s.Tabs);
                Assert.True(s.Window.HistoryOn);
            }
        }

        [Fact]
        public void ImportLoadsAFileIntoATempTableOnTheWindowsConnection()
        {
            // The file name gives the sheet name and the temp table #rh_people.
            var csv = Path.Combine(Path.GetTempPath(), "rh_people.csv");
            File.WriteAllText(csv, "name,born\nAna,1990-04-12\nJohn,1985-11-30\n");
            using (var s = new Ssms())
            {
                var w = s.Open("Query1.sql");
                // The |surveyonly suffix only surveys the file. born is typed date, and name gets
                // nvarchar(4), the length of John, its longest value.
                s.Cmd(0x207, csv + "|surveyonly");
                Assert.Contains("test: import excel -> surveyed in", s.Log);
                Assert.Contains("sheet 'rh_people.csv' -> #rh_people: header row 1, 2 rows, A:name nvarchar(4), B:born date", s.Log);

                // Without the suffix the file is loaded into #rh_people on the window's own
                // connection, so a query on that connection reads it back.
                s.Cmd(0x207, csv);
                Assert.Contains("#rh_people: Created, 2 rows", s.Log);
                var cmd = ((SqlScriptEditorControl)w.Editor).Connection.CreateCommand();
                cmd.CommandText = "SELECT TOP (1) * FROM [#rh_people]";
                var r = cmd.ExecuteReader();
                Assert.True(r.Read());
                // born comes back as a DateTime, so its text was converted to a date during the
                // load.
                Assert.Equal(new object[] { "Ana", new DateTime(1990, 4, 12) }, new[] { r[0], r[1] });

                // Loading again without replace is refused before anything is sent.
                s.Cmd(0x207, csv);
                // #rh_people already exists on this connection, so the preflight check refuses the
                // load.
                Assert.Contains("test: import excel -> preflight: ", s.Log);
            }
        }

        [Fact]
        public void TestHooksAreHiddenAndDisabledWithoutTheVariable()
        {
            using (var s = new Ssms(testHooks: false))
            {
                Assert.Contains("loaded (enabled=True, testHooks=False)", s.Log);
                s.Open("Query1.sql");
                // Without the variable, every test-hook command is reported as neither supported
                // nor enabled, and invoking one fails.
                foreach (var id in new[] { 0x200, 0x201, 0x202, 0x203, 0x204, 0x205, 0x207, 0x209 })
                {
                    var c = Ssms.Ui(() => s.Shell.QueryCommand(Ssms.CmdSet, id));
                    Assert.False(c.Supported || c.Enabled);
                }
                Assert.False(s.Cmd(0x201));
                // Ordinary commands still work, and nothing test-only reaches the log.
                Assert.True(s.Cmd(0x100));
                Assert.DoesNotContain("test:", s.Log);
            }
        }
    }
}
