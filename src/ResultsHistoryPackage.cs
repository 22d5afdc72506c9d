/*
 * Keeps a per-query-window history of results inside the SSMS shell and hosts the commands, events
 * and windows around it. InitializeAsync runs once on the UI thread and creates the shared
 * HistoryStore, the CaptureService, the options page and the command handlers. It then subscribes
 * to selection, running-document-table and DTE command events. Selection events keep
 * _currentEditor and CurrentCaption pointing at the last active SQL editor, and the command
 * handlers act on that editor. Command and document-close events cancel pending background copies.
 * If initialization throws, SelfDisabled stays set and IsActive reports false for the rest of the
 * session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using EnvDTE;
using EnvDTE80;
using System.Windows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace ResultsHistory
{
    /// <summary>
    /// The history window opens tabbed with the object browser frame and the plan viewer floats at
    /// 1400x900. Both are Transient, so neither is kept in saved window layouts.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid("8d2f6a1c-5b3e-4f7a-9c10-2e4d6b8a0f13")]
    [ProvideMenuResource("Menus.ctmenu", 8)]
    // Load as soon as SSMS starts. Nothing else in the package loads until a query window
    // or the tool window is used anyway, so this costs nothing until then.
    [ProvideAutoLoad("{E80EF1CB-6D64-4609-8FAA-FEACFD3BC89F}", PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideToolWindow(typeof(HistoryToolWindow), Style = VsDockStyle.Tabbed, Window = "34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3" /* object browser */, Transient = true)]
    [ProvideToolWindow(typeof(PlanViewerToolWindow), Style = VsDockStyle.Float, Width = 1400, Height = 900, Transient = true)]
    [ProvideOptionPage(typeof(OptionsPage), "Results History", "General", 0, 0, true)]
    [ProvideBindingPath]
    public sealed class ResultsHistoryPackage : AsyncPackage, IVsSelectionEvents, IVsRunningDocTableEvents
    {
        /// <summary>
        /// Holds the same text as the Guid attribute on the class, so the two literals have to
        /// change together.
        /// </summary>
        public const string PackageGuidString = "8d2f6a1c-5b3e-4f7a-9c10-2e4d6b8a0f13";
        /// <summary>
        /// Every command id passed to Add is taken within this set, so the ids have to agree with
        /// the command table compiled into Menus.ctmenu.
        /// </summary>
        private static readonly Guid CmdSet = new Guid("c3e5a7b9-2d4f-4a6c-8e1b-3f5d7c9e1a24");
        /// <summary>
        /// OnBeforeCommand compares this to the guid string DTE reports for each command, ignoring
        /// case and with the braces included.
        /// </summary>
        private const string SqlEditorCmdSet = "{52692960-56BC-4989-B5D3-94C47A513E8D}";

        /// <summary>
        /// Null until InitializeAsync has started on the UI thread.
        /// </summary>
        internal static ResultsHistoryPackage Instance { get; private set; }
        internal HistoryStore Store { get; private set; }
        internal CaptureService Capture { get; private set; }
        /// <summary>
        /// Keys already shown by Notify during this session; entries are never removed.
        /// </summary>
        private readonly HashSet<string> _notified = new HashSet<string>();

        private OptionsPage _options;
        /// <summary>
        /// A weak reference, so holding the current editor does not keep a closed one alive. A null
        /// Target is read everywhere as "no query window".
        /// </summary>
        private WeakReference _currentEditor;
        private IVsMonitorSelection _monSel;
        private IVsRunningDocumentTable _rdt;
        /// <summary>
        /// These stay 0 until the matching Advise call succeeds, and Dispose uses 0 to skip
        /// unadvising.
        /// </summary>
        private uint _selCookie, _rdtCookie;
        /// <summary>
        /// The DTE event object is kept in a field because a CommandEvents object with no live
        /// reference can be collected, and its handlers would then stop firing.
        /// </summary>
        private EnvDTE.CommandEvents _commandEvents;
        private bool _testHooks;

        /// <summary>
        /// Reads false until the options page has been loaded in InitializeAsync.
        /// </summary>
        internal bool Enabled => _options?.Enabled ?? false;
        // Set when the extension has given up at runtime (for example an internal API
        // changed). The user setting stays on.
        internal bool SelfDisabled { get; private set; }
        // Everything below is false when SSMS's internals are unusable.
        internal bool IsActive => Enabled && !SelfDisabled && Capture != null && !Capture.InternalsFailed;
        /// <summary>
        /// Null when there is no current editor or when the store holds no entry for it.
        /// </summary>
        internal WindowHistory CurrentWindow => Store?.Find(_currentEditor?.Target);
        internal string CurrentCaption { get; private set; }
        internal bool HasQueryWindow => _currentEditor?.Target != null;

        /// <summary>
        /// The steps run in a fixed order. Services and state are created first and the commands
        /// that use them are registered next. Event subscriptions come last, and then the frame
        /// that is already active is processed, because no selection event reports it.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken ct, IProgress<ServiceProgressData> progress)
        {
            try
            {
                // The shell services, the dialog page and the command registrations that follow
                // all need the UI thread.
                await JoinableTaskFactory.SwitchToMainThreadAsync(ct);
                Instance = this;
                Log.Initialize(await GetServiceAsync(typeof(SVsOutputWindow)) as IVsOutputWindow);
                BundledAssemblies.Register();
                // Test hooks turn on only when the variable is exactly "1"; any other value leaves
                // them off.
                _testHooks = Environment.GetEnvironmentVariable("RESULTSHISTORY_TESTHOOKS") == "1";
                Store = new HistoryStore();
                Capture = new CaptureService(this, Store);
                _options = (OptionsPage)GetDialogPage(typeof(OptionsPage));
                // Every Apply on the options page reruns ApplyEnabled, the same path the menu
                // toggle uses.
                _options.Applied += (s, e) => ApplyEnabled();

                // If this service is missing, mcs is null and the first Add throws inside
                // AddCommand, which lands in the catch below and self-disables.
                var mcs = await GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
                // 0x100 switches history on or off for the current query window; its status
                // handler also sets the check mark.
                Add(mcs, 0x100, OnToggleWindow, OnToggleWindowStatus);
                Add(mcs, 0x101, (s, e) => ShowToolWindow(true), null);
                // The status handler refreshes both the check state and the text on every query.
                Add(mcs, 0x102, OnToggleEnabled, (s, e) =>
                {
                    var c = (OleMenuCommand)s; c.Checked = Enabled; c.Text = "Results History Enabled";
                });
                Add(mcs, 0x103, (s, e) => Store.CloseAll(CurrentWindow), null);
                // 0x104 opens the Excel import for the current window. An argument typed after the
                // command arrives in InValue with surrounding quotes stripped, so "book.xlsx" in
                // quotes becomes book.xlsx.
                Add(mcs, 0x104, (s, e) =>
                {
                    var win = _currentEditor?.Target;
                    if (win == null || !Enabled || SelfDisabled) return;
                    var path = ((e as OleMenuCmdEventArgs)?.InValue as string)?.Trim().Trim('"');
                    ExcelImportWindow.ShowFor(win, CurrentCaption, path);
                }, (s, e) => { var c = (OleMenuCommand)s; c.Visible = true; c.Enabled = _currentEditor?.Target != null && Enabled && !SelfDisabled; });
                // Test hooks, dynamic visibility only, off in normal use.
                Add(mcs, 0x200, (s, e) => { Capture.TestFailRemaining = Limits.MaxConsecutiveFailures; Log.Info("test: next captures will fail"); }, TestStatus);
                Add(mcs, 0x201, (s, e) => { Capture.TestSlowCopy = !Capture.TestSlowCopy; Log.Info($"test: slow copy = {Capture.TestSlowCopy}"); }, TestStatus);
                Add(mcs, 0x202, (s, e) => DumpState(), TestStatus);
                Add(mcs, 0x203, (s, e) => { var t = CurrentWindow?.Tabs.FirstOrDefault(); if (t != null) Store.CloseTab(t); }, TestStatus);
                Add(mcs, 0x204, (s, e) =>
                {
                    // With no current window the list is empty, and the export file is still
                    // written with no sheets.
                    var tabs = CurrentWindow?.Tabs.ToList() ?? new List<HistoryTab>();
                    string path = Path.Combine(Path.GetTempPath(), "rh-testexport.xlsx");
                    ExcelExport.Write(path, tabs.Select(ExcelExport.Snapshot).ToList());
                    // Copies the newest tab only, and only when at least one tab exists.
                    if (tabs.Count > 0) HistoryControl.CopyHtml(tabs[tabs.Count - 1]);
                    Log.Info($"test: exported {tabs.Count} tab(s) to {path}");
                }, TestStatus);
                Add(mcs, 0x205, (s, e) =>
                {
                    string query = (e as OleMenuCmdEventArgs)?.InValue as string;
                    var ctl = ((ToolWindowPane)FindToolWindow(typeof(HistoryToolWindow), 0, false))?.Content as HistoryControl;
                    Log.Info($"test: search '{query}' -> {ctl?.Search.TestRun(query) ?? "no window"}");
                }, TestStatus);
                Add(mcs, 0x207, (s, e) => Log.Info("test: import excel -> " + TestImportExcel((e as OleMenuCmdEventArgs)?.InValue as string)), TestStatus);
                Add(mcs, 0x209, (s, e) => TestShowPlan((e as OleMenuCmdEventArgs)?.InValue as string), TestStatus);

                // A null service here throws on the Advise call, and the package self-disables.
                _monSel = await GetServiceAsync(typeof(SVsShellMonitorSelection)) as IVsMonitorSelection;
                _monSel.AdviseSelectionEvents(this, out _selCookie);
                _rdt = await GetServiceAsync(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
                _rdt.AdviseRunningDocTableEvents(this, out _rdtCookie);
                var dte = await GetServiceAsync(typeof(DTE)) as DTE2;
                // An empty command-set GUID with id 0 subscribes to every DTE command, and
                // OnBeforeCommand filters them afterwards.
                _commandEvents = dte.Events.get_CommandEvents("{00000000-0000-0000-0000-000000000000}", 0);
                _commandEvents.BeforeExecute += OnBeforeCommand;

                // Makes an already open SQL editor current at load time, before any selection
                // change happens.
                if (_monSel.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_DocumentFrame, out var cur) == VSConstants.S_OK
                    && cur is IVsWindowFrame frame)
                    OnDocumentFrameActivated(frame);

                Log.Info($"loaded (enabled={Enabled}, testHooks={_testHooks})");
            }
            catch (Exception ex)
            {
                // The flag is set directly instead of through SelfDisable, so no info bar is shown
                // and no unhooking is tried while Capture may still be null.
                SelfDisabled = true;
                Log.Error("InitializeAsync", ex);
            }
        }

        /// <summary>
        /// Wraps both the exec and status handlers in Guard, labelled with the decimal id, so 0x100
        /// is logged as "command 256". Setting ParametersDescription to "$" lets the four
        /// argument-taking commands receive text typed after them in the Command Window through
        /// OleMenuCmdEventArgs.InValue.
        /// </summary>
        private void Add(OleMenuCommandService mcs, int id, Action<object, EventArgs> exec, Action<object, EventArgs> status)
		{
			var cmd = new OleMenuCommand((s, e) => Guard($"command {id}", () => exec(s, e)), new CommandID(CmdSet, id));
			if (status != null)
				cmd.BeforeQueryStatus += (s, e) => Guard($"status {id}", () => status(s, e));
			if (id == 0x104 || id == 0x205 || id == 0x207 || id == 0x209) cmd.ParametersDescription = "$"; // accept $argument
			mcs.AddCommand(cmd);
		}

        // An escape from any of our code must never surface as "This command cannot be executed".
        private static void Guard(string where, Action a)
        {
            // Every exception is logged and swallowed; the caller never sees it.
            try { a(); }
            catch (Exception ex) { Log.Error(where, ex); }
        }

        internal bool TestHooks => _testHooks;

        // Opens the plan viewer for a captured tab, with the plan's own window and run context
        // in the frame title.
        internal void OpenPlan(HistoryTab t) => JoinableTaskFactory.RunAsync(() => OpenPlanAsync(t)).FileAndForget("ResultsHistory/OpenPlan");
        private async Task<PlanViewerToolWindow> OpenPlanAsync(HistoryTab t)
        {
            // Returns null with no window opened when the tab is null or has no plan.
            if (t?.Plan == null) return null;
            // create is true, so the pane is built on first use.
            var pane = (PlanViewerToolWindow)await FindToolWindowAsync(typeof(PlanViewerToolWindow), 0, true, DisposalToken);
            await JoinableTaskFactory.SwitchToMainThreadAsync();
            ErrorHandler.ThrowOnFailure(((IVsWindowFrame)pane.Frame).Show());
            pane.SizeLargeOnce();
            // Drops the trailing dirty marker and spaces, so a caption "Query1.sql *" becomes
            // "Query1.sql". The title then reads, for example, "Run 3 (14:05:09) · Query1.sql".
            string caption = string.IsNullOrEmpty(t.Owner.Caption) ? "" : " · " + t.Owner.Caption.TrimEnd('*', ' ');
            await pane.ShowPlanAsync(t.Plan.Xml, $"Run {t.Run} ({t.RunTime:HH:mm:ss}){caption}",
                t.IsPlanOnly ? 0 : t.ResultNumber, t.ResultsInRun);
            return pane;
        }

        // Test hook. The argument holds tokens separated by '|':
        //   tabs             - lists the current window's tabs and their plans
        //   historyshot=F    - renders the history tool window to the PNG file F without
        //                      opening or activating anything; select=N selects a tab first
        //   close/dock/float - acts on the plan viewer frame directly
        //   tab=N            - shows the plan of tab N, otherwise the newest tab with a plan;
        //                      png=F also saves a snapshot of the viewer
        private void TestShowPlan(string arg)
        {
            // Splits on '|', trims spaces and outer quotes, and drops empty tokens, so "tab=2|
            // png=out.png |" yields "tab=2" and "png=out.png".
            var tokens = (arg ?? "").Split('|').Select(x => x.Trim().Trim('"')).Where(x => x.Length > 0).ToList();
            // Tok returns the text after "key=" from the first matching token, ignoring case, or
            // null. Flag needs a token equal to the whole key.
            string Tok(string k) => tokens.Where(x => x.StartsWith(k + "=", StringComparison.OrdinalIgnoreCase)).Select(x => x.Substring(k.Length + 1)).FirstOrDefault();
            bool Flag(string k) => tokens.Any(x => string.Equals(x, k, StringComparison.OrdinalIgnoreCase));
            var w = CurrentWindow;
            // The modes are tried in order: tabs, historyshot, close/dock/float, and last the plan
            // display. The first one that matches returns.
            if (Flag("tabs"))
            {
                Log.Info("test: plan tabs -> " + string.Join("; ", (w?.Tabs ?? new List<HistoryTab>()).Select(
                    x => $"{x.Label} run {x.Run} {(x.Plan == null ? "no plan" : x.Plan.Kind + " plan " + x.Plan.Xml.Length.ToString("N0") + " chars")}")));
                return;
            }
            string shot = Tok("historyshot");
            if (shot != null)
            {
                var ctl = ((ToolWindowPane)FindToolWindow(typeof(HistoryToolWindow), 0, false))?.Content as HistoryControl;
                if (ctl == null) { Log.Info("test: history shot -> no window"); return; }
                string selectT = Tok("select");
                if (selectT != null) ctl.TestSelect(selectT);
                ctl.UpdateLayout();
                // Each side is at least 1 so the bitmap can be created even when the control has
                // not been laid out and reports zero size.
                double sw = Math.Max(1, ctl.ActualWidth), sh = Math.Max(1, ctl.ActualHeight);
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)sw, (int)sh, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                var dv = new System.Windows.Media.DrawingVisual();
                // Paints the control through a VisualBrush at the origin, so the image covers the
                // control's own bounds whatever its position in the parent.
                using (var dc = dv.RenderOpen()) dc.DrawRectangle(new System.Windows.Media.VisualBrush(ctl), null, new Rect(0, 0, sw, sh));
                rtb.Render(dv);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                using (var s = File.Create(shot)) enc.Save(s);
                Log.Info($"test: history shot -> {sw:N0}x{sh:N0} saved");
                return;
            }
            if (Flag("close") || Flag("dock") || Flag("float"))
            {
                var win = FindToolWindow(typeof(PlanViewerToolWindow), 0, false);
                var wf = win?.Frame as IVsWindowFrame;
                if (wf == null) { Log.Info("test: show plan -> no viewer window"); return; }
                // Closes without a save prompt and logs the returned HRESULT.
                if (Flag("close")) { Log.Info("test: show plan -> close hr=" + wf.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave)); return; }
                var g = Guid.Empty;
                // "dock" asks for a tabbed position and otherwise the frame floats; the empty guid
                // and zero rectangle leave the placement to the shell.
                int hr = wf.SetFramePos(Flag("dock") ? VSSETFRAMEPOS.SFP_fTab : VSSETFRAMEPOS.SFP_fFloat, ref g, 0, 0, 0, 0);
                Log.Info($"test: show plan -> {(Flag("dock") ? "dock" : "float")} hr={hr} {DescribeViewer(win)}");
                return;
            }
            string n = Tok("tab");
            // N is compared as text with Number.ToString(), so "02" does not match tab 2. Without
            // tab=, the newest tab that has a plan is chosen.
            var tab = n != null ? w?.Tabs.FirstOrDefault(x => x.Number.ToString() == n)
                : w?.Tabs.LastOrDefault(x => x.Plan != null);
            if (tab?.Plan == null) { Log.Info("test: show plan -> no tab with a plan"); return; }
            string png = Tok("png");
            JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    // Completed by the static Loaded event. TrySetResult ignores any later signals
                    // once the first has arrived.
                    var loaded = new TaskCompletionSource<string>();
                    void OnLoaded(string j) => loaded.TrySetResult(j);
                    // Subscribing before the viewer opens means an early load signal is not lost.
                    // The finally block unsubscribes because the static event would otherwise keep
                    // this closure alive.
                    PlanViewerToolWindow.Loaded += OnLoaded;
                    PlanViewerToolWindow pane;
                    try
                    {
                        pane = await OpenPlanAsync(tab);
                        // Waits for whichever comes first, the page signal or 20 seconds, and the
                        // log line reports which one it was.
                        var signal = await Task.WhenAny(loaded.Task, Task.Delay(20000));
                        // DescribeViewer requires the UI thread, and the await above may have
                        // resumed elsewhere.
                        await JoinableTaskFactory.SwitchToMainThreadAsync();
                        Log.Info($"test: show plan {tab.Label} -> {(signal == loaded.Task ? "page reported " + loaded.Task.Result : "no reply from the page in 20 s")} after {sw.ElapsedMilliseconds} ms; {DescribeViewer(pane)}");
                    }
                    finally
                    {
                        PlanViewerToolWindow.Loaded -= OnLoaded;
                    }
                    if (!string.IsNullOrEmpty(png))
                    {
                        await Task.Delay(800); // let the page draw under the final window geometry
                        await JoinableTaskFactory.SwitchToMainThreadAsync();
                        await pane.CaptureAsync(png);
                        Log.Info("test: show plan -> snapshot saved");
                    }
                }
                catch (Exception ex) { Log.Error("TestShowPlan", ex); }

            });
        }

        /// <summary>
        /// Reports the frame mode and the size of the WPF window hosting the pane, or "SSMS main"
        /// when the pane sits in the main window. It throws if called off the UI thread.
        /// </summary>
        private static string DescribeViewer(ToolWindowPane p)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            ((IVsWindowFrame)p.Frame).GetProperty((int)__VSFPROPID.VSFPROPID_FrameMode, out var mode);
            var window = System.Windows.Window.GetWindow((DependencyObject)p.Content);
            var ssms = Application.Current?.MainWindow;
            return $"mode={(VSFRAMEMODE)(int)mode}, window={(window == null ? "none" : window == ssms ? "SSMS main" : $"{window.ActualWidth:N0}x{window.ActualHeight:N0}")}, SSMS={ssms?.ActualWidth:N0}x{ssms?.ActualHeight:N0}";
        }

        private void TestStatus(object s, EventArgs e)
        {
            var c = (OleMenuCommand)s;
            // Supported false removes the command from view entirely; both flags follow
            // _testHooks.
            c.Enabled = c.Supported = _testHooks;
        }

        public int OnElementValueChanged(uint elementid, object varValueOld, object varValueNew)
        {
            Guard("selection", () =>
            {
                // Only document-frame changes matter here. Other element ids and non-frame values
                // are ignored.
                if (elementid == (uint)VSConstants.VSSELELEMID.SEID_DocumentFrame && varValueNew is IVsWindowFrame frame)
                    OnDocumentFrameActivated(frame);
            });
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Frames that are not SQL editors return early, so activating other documents leaves the
        /// last query window current.
        /// </summary>
        private void OnDocumentFrameActivated(IVsWindowFrame frame)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var view);
            if (!IsSqlEditor(view)) return; // keep the previous query window current
            frame.GetProperty((int)__VSFPROPID.VSFPROPID_Caption, out var cap);
            _currentEditor = new WeakReference(view);
            CurrentCaption = cap as string;
            // The caption is refreshed only on an existing entry. Raise runs even when w is null,
            // so listeners learn that the current window changed.
            var w = Store.Find(view);
            if (w != null) w.Caption = CurrentCaption;
            Store.Raise(w);
        }

        /// <summary>
        /// Walks the type and all its base types comparing full names, so subclasses of the editor
        /// also count. A null object returns false.
        /// </summary>
        private static bool IsSqlEditor(object o)
        {
            for (var t = o?.GetType(); t != null; t = t.BaseType)
                if (t.FullName == SsmsInternals.EditorTypeName) return true;
            return false;
        }

        internal void OnWindowClosed(WindowHistory w)
        {
            // Clears the current editor only when the closed window is the current one;
            // Raise(null) is sent either way.
            if (_currentEditor?.Target == w.Editor) { _currentEditor = null; CurrentCaption = null; }
            Store.Raise(null);
        }

        /// <summary>
        /// These interface members are not used and just report success.
        /// </summary>
        public int OnSelectionChanged(IVsHierarchy a, uint b, IVsMultiItemSelect c, ISelectionContainer d, IVsHierarchy e, uint f, IVsMultiItemSelect g, ISelectionContainer h) => VSConstants.S_OK;
        public int OnCmdUIContextChanged(uint dwCmdUICookie, int fActive) => VSConstants.S_OK;

        // Any SQL Editor command other than cancelling, in any query window, stops the
        // background copies.
        private void OnBeforeCommand(string guid, int id, object customIn, object customOut, ref bool cancelDefault)
        {
            try
            {
                if (Capture == null || !Capture.HasPending) return;
                if (string.Equals(guid, SqlEditorCmdSet, StringComparison.OrdinalIgnoreCase)
                    && id != 4 && id != 5) // CancelExecution / CancelStatisticsParse: stopping is ours to do
                {
                    Log.Info($"SQL Editor command 0x{id:X} with a background copy running: stopping it");
                    // Cancels the pending copies in every window, not only in the window that
                    // issued the command.
                    Capture.CancelAll("Stopped because the next query (or another SQL Editor command) started.");
                }
            }
            catch (Exception ex) { Log.Error("BeforeExecute", ex); }
        }

        // A query window closing: tell any background copy to stop instead of surfacing later as
        // a cryptic error from the disposed window.
        public int OnBeforeLastDocumentUnlock(uint docCookie, uint lockType, uint readLocks, uint editLocks)
        {
            Guard("rdt", () =>
            {
                if (Capture == null || !Capture.HasPending) return;
                var views = EditorsForDocument(docCookie);
                // A null result means the frames could not be enumerated, so every copy is
                // cancelled. An empty list means no SQL editor uses this document and nothing is
                // cancelled.
                if (views == null) { Capture.CancelAll("Stopped because its query window was closing."); return; }
                foreach (var v in views) Capture.CancelFor(v, "Stopped because its query window was closing.");
            });
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Lists the SQL editor views of every document frame whose cookie equals docCookie. It
        /// returns null when the shell or its enumeration fails and an empty list when nothing
        /// matches.
        /// </summary>
        private List<object> EditorsForDocument(uint docCookie)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var shell = GetService(typeof(SVsUIShell)) as IVsUIShell;
                if (shell == null || ErrorHandler.Failed(shell.GetDocumentWindowEnum(out var en))) return null;
                var list = new List<object>();
                var w = new IVsWindowFrame[1];
                while (en.Next(1, w, out var fetched) == VSConstants.S_OK && fetched == 1)
                {
                    w[0].GetProperty((int)__VSFPROPID.VSFPROPID_DocCookie, out var dc);
                    // The property may come back boxed as int or uint, and both sides are cast to
                    // int unchecked, so large cookies wrap identically. Any other type becomes -1
                    // and matches nothing.
                    var cookie = dc is int ? (int)dc : dc is uint ? (int)(uint)dc : -1;
                    if (cookie != (int)docCookie) continue;
                    w[0].GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var v);
                    if (IsSqlEditor(v)) list.Add(v);
                }
                return list;
            }
            catch (Exception ex) { Log.Error("EditorsForDocument", ex); return null; }
        }

        public int OnAfterFirstDocumentLock(uint docCookie, uint lockType, uint readLocks, uint editLocks) => VSConstants.S_OK;
        public int OnAfterSave(uint docCookie) => VSConstants.S_OK;
        public int OnAfterAttributeChange(uint docCookie, uint grfAttribs) => VSConstants.S_OK;
        public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame) => VSConstants.S_OK;
        public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame) => VSConstants.S_OK;

        private void OnToggleWindowStatus(object sender, EventArgs e)
        {
            var c = (OleMenuCommand)sender;
            var win = _currentEditor?.Target;
            c.Visible = true;
            // Enabled whenever a query window is current and the feature is active. Checked
            // additionally needs a store entry with history on.
            c.Enabled = win != null && IsActive;
            c.Checked = win != null && IsActive && (Store.Find(win)?.HistoryOn ?? false);
        }

        private void OnToggleWindow(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var win = _currentEditor?.Target;
            if (win == null || !IsActive) return;
            // GetOrAdd creates the entry on first use. If Hook fails, the entry stays with
            // HistoryOn false and nothing is raised.
            var w = Store.GetOrAdd(win);
            w.Caption = CurrentCaption;
            if (!w.HistoryOn)
            {
                if (!Capture.Hook(w)) return;
                w.HistoryOn = true;
                // The history window is shown without activation, so focus stays in the query
                // editor.
                ShowToolWindow(activate: false);
            }
            else
            {
                w.HistoryOn = false;
                Capture.Unhook(w);
            }
            Log.Info($"window {w.Id}: history {(w.HistoryOn ? "on" : "off")}");
            Store.Raise(w);
        }

        private void OnToggleEnabled(object sender, EventArgs e)
        {
            // The new value is saved to settings storage before it is applied.
            _options.Enabled = !_options.Enabled;
            _options.SaveSettingsToStorage();
            ApplyEnabled();
        }

        // One place for "the feature is off now", so nothing attaches and nothing lingers.
		private void ApplyEnabled()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
			// Hooks come off and pending copies stop before the store is cleared and the value
			// viewers close.
			if (!Enabled)
			{
                Capture.UnhookAll("Stopped because Results History was turned off.");
				Store.ClearEverything();
                ValueViewer.CloseAll();
                Log.Info("disabled by user: all hooks removed, history cleared");
            }
			else Log.Info("enabled by user");
			// Raised in both branches so every view re-reads the state.
			Store.Raise(null);
        }

        internal void PurgeAllHistory(string reason)
		{
            ThreadHelper.ThrowIfNotOnUIThread();
            if (Store == null) return;
            ValueViewer.CloseAll();
            Capture?.CancelAll("Stopped because the history was cleared.");
			// Bytes and tab counts are taken before closing anything, so the log reports what was
			// purged. The loop runs over a copy of Windows.
			long bytes = Store.TotalBytes;
            int tabs = 0;
			foreach (var w in Store.Windows.ToList())
			{
				tabs += w.Tabs.Count;
				Store.CloseAll(w);
				w.TabCounter = 0; w.RunCounter = 0; // numbering restarts too
				w.Status = null;
			}
            Log.Info($"{reason}: purged {tabs} tab(s), about {bytes:N0} bytes");
            Store.Raise(null);
        }

        internal void SelfDisable(string message)
        {
            // Runs only once. Later calls return at once and do not notify again.
            if (SelfDisabled) return;
            SelfDisabled = true;
            // A failure while unhooking is logged but still lets the flag, the message and the
            // refresh go through.
            try { Capture.UnhookAll("Stopped because Results History turned itself off."); } catch (Exception ex) { Log.Error("SelfDisable", ex); }
            Log.Info("self-disabled: " + message);
            Notify("selfdisable", message);
            Store.Raise(null);
        }

        internal void ShowToolWindow(bool activate)
        {
            // Fire and forget. activate picks Show, which takes focus, or ShowNoActivate, which
            // does not.
            JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    // Transient: no id that saved layouts could keep. Type + instance 0 only.
                    var pane = await FindToolWindowAsync(typeof(HistoryToolWindow), 0, create: true, cancellationToken: DisposalToken);
                    await JoinableTaskFactory.SwitchToMainThreadAsync();
                    if (pane?.Frame is IVsWindowFrame frame)
                        ErrorHandler.ThrowOnFailure(activate ? frame.Show() : frame.ShowNoActivate());
                }
                catch (Exception ex) { Log.Error("ShowToolWindow", ex); }
            });
        }

        // A message bar in the host shell, once per key per session. If the host
        // does not offer it, nothing is shown.
        internal void Notify(string key, string message)
        {
            // The key is recorded before the async work, so it counts as shown even if the info
            // bar never appears.
            if (!_notified.Add(key)) return;
            JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    await JoinableTaskFactory.SwitchToMainThreadAsync();
                    object host = null;
                    var shell = await GetServiceAsync(typeof(SVsShell)) as IVsShell;
                    var factory = await GetServiceAsync(typeof(SVsInfoBarUIFactory)) as IVsInfoBarUIFactory;
                    // The bar is added only when the shell, the factory and the main-window info
                    // bar host are all available.
                    if (shell != null && factory != null && ErrorHandler.Succeeded(shell.GetProperty((int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost, out host)))
                        if (host is IVsInfoBarHost barHost)
                            barHost.AddInfoBar(factory.CreateInfoBar(new InfoBarModel(message, KnownMonikers.StatusWarning, true)));
                }
                catch (Exception ex) { Log.Error("Notify", ex); }
            });
        }
        private string TestImportExcel(string arg)
        {
            // Value format: one or more paths joined by ';', then '|' and options.
            var parts = (arg ?? "").Split('|');
            // The file list comes from the first part only, so "a.xlsx;b.xlsx|replace|nomeasure"
            // gives two files with replace on and measuring off.
            var files = parts[0].Split(';').Select(p => p.Trim().Trim('"')).Where(p => p.Length > 0).ToArray();
            bool replace = parts.Skip(1).Any(p => p.Trim() == "replace");
            bool measure = !parts.Skip(1).Any(p => p.Trim() == "nomeasure");
            bool surveyonly = parts.Skip(1).Any(p => p.Trim() == "surveyonly");
            // Reads the connection of the current editor; a null Target is passed through and the
            // diagnostic text explains the result.
            var conn = SsmsInternals.GetWindowConnection(_currentEditor?.Target, out var diag);
            if (conn == null) return "no connection: " + diag;
            var timer = Stopwatch.StartNew();
            var src = ImportFile.Read(files, measure, CancellationToken.None);
            var sheets = src.Sheets;
            var summary = new System.Text.StringBuilder();
            foreach (var s in sheets)
                summary.Append($"\n  sheet '{s.Sheet}' -> {ImportFile.DefaultTempName(s)}: header row {s.HeaderRow}, {s.Rows:N0} rows, " +
                    (s.Loadable ? string.Join(", ", s.Columns.Select(c => c.SourceText + ":" + c.Name + " " + c.SqlType)) + (s.Note != null ? " NOTE " + s.Note : "")
                                : "SKIPPED " + s.Problem));
            // surveyonly stops after reading the files and reports the sheet summary without
            // touching the database.
            if (surveyonly) return $"surveyed in {timer.ElapsedMilliseconds} ms" + summary;
            // Only loadable sheets become jobs, each under its default temp-table name.
            var jobs = sheets.Where(s => s.Loadable).Select(s => new TempTableLoader.Job { Info = s, TempName = ImportFile.DefaultTempName(s) }).ToList();
            // A non-null preflight message stops the import before any rows are loaded.
            string problem = TempTableLoader.Preflight(conn, jobs, replace);
            if (problem != null) return $"preflight: {problem}" + summary;
            timer.Restart();
            // Loads synchronously on the calling thread, with no way to cancel.
            TempTableLoader.Run(conn, src.Open, jobs, replace, CancellationToken.None);
            foreach (var j in jobs) summary.Append($"\n  {j.TempName}: {j.Result}");
            return $"done in {timer.ElapsedMilliseconds} ms" + summary;
        }


        private void DumpState()
        {
            var sb = new System.Text.StringBuilder();
            // One log entry describes the package flags, the pending copy count and the total
            // bytes, then every window and its tabs.
            sb.AppendLine($"STATE enabled={Enabled} selfDisabled={SelfDisabled} internalsFailed={Capture.InternalsFailed} pending={Capture.PendingCount} totalBytes={Store.TotalBytes:N0}");
            sb.AppendLine($"  current window: {CurrentWindow?.Id.ToString() ?? "(none)"} '{CurrentCaption}'");
            foreach (var w in Store.Windows)
            {
                sb.AppendLine($"  window {w.Id} '{w.Caption}' history={(w.HistoryOn ? "on" : "off")} runs={w.RunCounter} tabs={w.Tabs.Count} status='{w.Status}'");
                foreach (var t in w.Tabs)
                    sb.AppendLine($"    [{t.Label}] {t.Details} | cols={t.Columns.Length} rows={t.Rows.Count}/{t.TotalRows} state={t.State} truncated={t.Truncated} bytes={t.EstimatedBytes:N0} types={string.Join(",", t.ColumnTypes)}");
            }
            Log.Info(sb.ToString());
        }

        protected override void Dispose(bool disposing)
        {
            // Pending copies are cancelled before the event handlers are removed. All steps share
            // one try block, so a throw skips the steps after it and is only logged.
            if (disposing)
            {
                try
                {
                    ThreadHelper.ThrowIfNotOnUIThread();
                    Capture?.CancelAll("SSMS is closing.");
                    if (_commandEvents != null) _commandEvents.BeforeExecute -= OnBeforeCommand;
                    if (_selCookie != 0) _monSel?.UnadviseSelectionEvents(_selCookie);
                    if (_rdtCookie != 0) _rdt?.UnadviseRunningDocTableEvents(_rdtCookie);
                }
                catch (Exception ex) { Log.Error("Dispose", ex); }
            }
            base.Dispose(disposing);
        }

    }
}
