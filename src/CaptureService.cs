/*
 * Captures the results of each query run in an SSMS editor window into the history store, and
 * loads one bundled assembly from the extension's folder. Hook subscribes a CompletedSink to the
 * results control's completed event. Each completion goes through OnCompleted to Capture, which
 * builds one HistoryTab per result set and reads rows on the UI thread until a shared time budget
 * runs out. Any remaining rows are copied by StartBackground on a worker task, and
 * FinishBackground merges them back on the UI thread. The _pending list tracks the copies in
 * flight so that Cancel, CancelFor and CancelAll can stop them when a tab or window closes or
 * everything is unhooked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace ResultsHistory
{
    /// <summary>
    /// Serves assembly load requests for the names in Names from the folder this extension's own
    /// assembly was loaded from, and leaves every other request to the runtime's normal probing.
    /// </summary>
    internal static class BundledAssemblies
    {
        private static bool _registered;

        public static void Register()
        {
            // The flag keeps repeated calls from attaching Resolve to the event more than once.
            if (_registered) return;
            _registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }
        private static readonly string[] Names = new[] { "Snappier" };

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var name = new AssemblyName(args.Name);
                // Returning null tells the runtime this handler has no answer, so other handlers
                // or the default failure still apply.
                if (!Names.Contains(name.Name, StringComparer.OrdinalIgnoreCase)) return null;
                var path = Path.Combine(Path.GetDirectoryName(typeof(BundledAssemblies).Assembly.Location) ?? "", name.Name + ".dll");
                if (!File.Exists(path)) return null;
                var onDisk = AssemblyName.GetAssemblyName(path);
                // A request for a newer version than the file on disk is refused, while equal or
                // older requests are served; for example, a request for 2.0 against a 1.5 file
                // returns null.
                if (name.Version != null && name.Version > onDisk.Version) return null;
                var token = name.GetPublicKeyToken();
                // When the request carries a public key token, the file's token must match byte
                // for byte, and a file with no token is compared as an empty array, so it never
                // matches.
                if (token is { Length: > 0 } && !((ReadOnlySpan<byte>)token).SequenceEqual(onDisk.GetPublicKeyToken() ?? [])) return null;
                Log.Info($"loading {onDisk.Name} {onDisk.Version} from the extension folder for a request for {name.Version}");
                return Assembly.LoadFrom(path);
            }
            catch (Exception ex) { Log.Error("AssemblyResolve " + args.Name, ex); return null; }
        }
    }

    /// One background copy in flight. Cts cancels the copy loop, Done is set once the background task has finished with the view.
    internal sealed class PendingCopy
    {
        /// <summary>
        /// Cancel writes StopReason before cancelling the token, and FinishBackground reads it only
        /// when cancellation was requested. MemoryLimited is volatile because the worker task sets
        /// it and the UI thread reads it.
        /// </summary>
        public HistoryTab Tab;
        public readonly CancellationTokenSource Cts = new();
        public readonly ManualResetEventSlim Done = new(false);
        public string StopReason;
        public volatile bool MemoryLimited;
    }

    internal sealed class CaptureService
    {
        private readonly ResultsHistoryPackage _pkg;
        private readonly HistoryStore _store;
        /// <summary>
        /// Resolved once on first success and then reused. After a failure, _internalsFailed keeps
        /// every later call from trying again for the rest of the session.
        /// </summary>
        private SsmsInternals _internals;
        private bool _internalsFailed;
        /// <summary>
        /// Counts OnCompleted failures in a row and resets to zero after any successful capture.
        /// </summary>
        private int _consecutiveFailures;
        /// <summary>
        /// TestFailRemaining makes that many completions throw, and TestSlowCopy sets the UI-thread
        /// budget to zero and slows the background loop.
        /// </summary>
        public int TestFailRemaining;
        public bool TestSlowCopy;
        /// <summary>
        /// Copies are added in StartBackground and removed in FinishBackground, and both run on the
        /// UI thread.
        /// </summary>
        private readonly List<PendingCopy> _pending = new();

        public CaptureService(ResultsHistoryPackage pkg, HistoryStore store)
        {
            _pkg = pkg;
            _store = store;
            // Lets the store stop a tab's copy when that tab is closed.
            store.CancelPending = tab => { if (tab.Pending != null) Cancel(tab.Pending, "Stopped because the tab was closed."); };
        }

        public bool InternalsFailed => _internalsFailed;
        public bool HasPending => _pending.Count > 0;
        public int PendingCount => _pending.Count;

        /// True when the SSMS internals have resolved. Does not hook this window's event, use Hook for that.
        public bool EnsureInternals(object editor)
        {
            if (_internals != null) return true;
            if (_internalsFailed || editor == null) return false;
            var t = editor.GetType();
            while (t != null && t.FullName != SsmsInternals.EditorTypeName) t = t.BaseType;
            _internals = t == null ? null : SsmsInternals.TryCreate(t, out _);
            if (_internals == null)
            {
                _internalsFailed = true;
                Log.Info("SSMS internals not found; Results History is inactive for this session.");
                _pkg.Notify("internals", "Results History could not find the SSMS internals it needs (SSMS may have been updated). It is turned off for this session; SSMS is not affected.");
                return false;
            }
            Log.Info("SSMS internals resolved.");
            return true;
        }

        public bool Hook(WindowHistory w)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (!EnsureInternals(w.Editor)) return false;
            // A window that already has a handler is left as it is, so calling Hook twice does not
            // subscribe twice.
            if (w.CompletedHandler != null) return true;
            w.ResultsControl = _internals.GetResultsControl(w.Editor);
            var sink = new CompletedSink(this, w);
            // The handler is bound to a sink that carries the window, because the SSMS event has
            // its own delegate type and sender, which do not identify the WindowHistory.
            w.CompletedHandler = Delegate.CreateDelegate(_internals.CompletedHandlerType, sink, typeof(CompletedSink).GetMethod(nameof(CompletedSink.OnCompleted)));
            _internals.AddCompleted(w.ResultsControl, w.CompletedHandler);
            // The Disposed handler is attached only once and Unhook leaves it in place, so closing
            // the window still removes it from the store after history has been turned off.
            if (w.DisposedHandler == null && w.Editor is System.ComponentModel.IComponent c)
            {
                w.DisposedHandler = (s, e) => OnEditorDisposed(w);
                c.Disposed += w.DisposedHandler;
            }
            Log.Info($"window {w.Id}: hooked");
            return true;
        }

        public void Unhook(WindowHistory w)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                if (w.CompletedHandler != null && w.ResultsControl != null) _internals?.RemoveCompleted(w.ResultsControl, w.CompletedHandler);
            }
            catch (Exception ex) { Log.Error("Unhook", ex); }
            // Cleared even when removal threw, so a later Hook subscribes again.
            w.CompletedHandler = null;
            Log.Info($"window {w.Id}: unhooked");
        }

        public void UnhookAll(string reason)
        {
            // Copies are stopped before the handlers are removed, so no background copy posts rows
            // into a window that is being detached.
            CancelAll(reason);
            foreach (var w in _store.Windows.ToList())
            {
                Unhook(w);
                // Errors while detaching from a window that is already disposed are ignored, so
                // the loop still reaches every window.
                try { if (w.DisposedHandler != null && w.Editor is System.ComponentModel.IComponent c) c.Disposed -= w.DisposedHandler; } catch { }
                w.DisposedHandler = null;
            }
        }

        private void OnEditorDisposed(WindowHistory w)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                Log.Info($"window {w.Id}: closed, discarding {w.Tabs.Count} tab(s)");
                Unhook(w);
                _store.Remove(w);
                _pkg.OnWindowClosed(w);
            }
            catch (Exception ex) { Log.Error("OnEditorDisposed", ex); }
        }

        /// Runs on the UI thread when a run completes. Three failures in a row turn the extension off.
        private void OnCompleted(WindowHistory w, object sender, EventArgs e)
        {
            try
            {
                // Completions that arrive while the package is inactive, history is off for the
                // window, or the window has been unhooked are ignored and do not change the
                // failure count.
                if (!_pkg.IsActive || !w.HistoryOn || w.CompletedHandler == null) return;
                ThreadHelper.ThrowIfNotOnUIThread();
                if (TestFailRemaining > 0) { TestFailRemaining--; throw new InvalidOperationException("test hook: simulated capture failure"); }
                Capture(w, sender, e);
                _consecutiveFailures = 0;
            }
            catch (Exception ex)
            {
                _consecutiveFailures++;
                Log.Error($"capture failed ({_consecutiveFailures} in a row)", ex);
                // SelfDisable is called on every failure once the count reaches the limit, not
                // only the first time.
                if (_consecutiveFailures >= Limits.MaxConsecutiveFailures) _pkg.SelfDisable($"Results History turned itself off after {_consecutiveFailures} capture failures in a row. SSMS is not affected. Restart SSMS to try again.");
            }
        }

        /// Its own try/catch inside, because this sits on the path around already-captured result sets and must never be the thing that loses them.
        private RunPlan TakePlan(WindowHistory w)
        {
            string xml;
            try { xml = PlanSource.TryGetPlanXml(w.Editor, out _); }
            catch (Exception ex) { Log.Error("reading the execution plan", ex); return null; }
            // A null plan means no plan is kept, and the capture goes ahead without one.
            if (xml == null) return null;
            // A .NET string holds 2 bytes per character, so the 64 MiB limit allows 33,554,432
            // characters. The long cast keeps the doubling from overflowing.
            if ((long)xml.Length * 2 > Limits.MaxPlanBytes) { Log.Info($"window {w.Id}: execution plan of {xml.Length:N0} characters is over the limit; not kept"); return null; }
            return new RunPlan(xml);
        }

        private void AddPlanOnlyTab(WindowHistory w, object sqlExec, RunPlan plan)
        {
            // A plan-only tab records the run with result set 1 of 0, no columns, no types and
            // zero rows, so that only the plan has something to show.
            int run; var tab = new HistoryTab(w, ++w.TabCounter, SafeText(sqlExec), run = ++w.RunCounter, 1, 0, DateTime.Now, Array.Empty<string>(), Array.Empty<string>(), 0);
            tab.AttachPlan(plan, true);
            _store.AddTab(tab);
            _pkg.ShowToolWindow(false);
            Log.Info($"window {w.Id}: run {run} kept its {plan.Kind} execution plan (no result sets)");
        }

        /// Reads each result set's first rows on the UI thread within a short time budget, then hands the rest of up to 10,000 rows to one background copy per result set, so that any one of them can be stopped on its own.
        private void Capture(WindowHistory w, object sqlExec, EventArgs e)
        {
            // Taken before the early-outs below, which keep it too.
            var plan = TakePlan(w);
            // Anything other than grid output is not read. Its plan is still kept when one exists.
            var mode = _internals.GetExecutionMode(w.ResultsControl);
            if (mode != "ResultsToGrid")
            {
                w.Status = "The last run used " + mode + ". Results History only captures Results to Grid" + (plan != null ? "; its execution plan was kept." : ".");
                if (plan != null) AddPlanOnlyTab(w, sqlExec, plan);
                _store.Raise(w);
                return;
            }
            var list = _internals.GetContainers(w.ResultsControl);
            if (list == null || list.Count == 0)
            {
                // A run with no result sets but with a plan gets a plan-only tab and no status
                // message.
                if (plan != null) { w.Status = null; AddPlanOnlyTab(w, sqlExec, plan); }
                else w.Status = "The last run (" + _internals.GetExecutionResult(e) + ") returned no result sets.";
                _store.Raise(w);
                return;
            }

            // Every tab from this run shares one run number, start time and SQL text, and n gives
            // the "of n" count for each result set.
            var run = ++w.RunCounter; var runAt = DateTime.Now; var sqlText = SafeText(sqlExec); var n = list.Count;
            var sw = Stopwatch.StartNew();
            // The stopwatch is started once for the whole run, so the UI-thread budget covers all
            // result sets together and later sets may get no rows before the background copy
            // starts.
            var budgetMs = TestSlowCopy ? 0 : Limits.SyncCopyBudgetMs;
            for (var ri = 0; ri < n; ri++)
            {
                var view = _internals.GetResultSet(list[ri]);
                var names = _internals.GetColumnNames(view);
                var total = _internals.GetTotalRows(view);
                // Reads are limited to columns that both have a name and hold data, so a short
                // names array can never be indexed past its end.
                var dataCols = Math.Min(names.Length, _internals.GetDataColumnCount(view));
                var tab = new HistoryTab(w, ++w.TabCounter, sqlText, run, ri + 1, n, runAt, names, _internals.GetColumnTypes(view, names.Length), total);
                // Every tab holds the run's plan, and the flag is true only for the first result
                // set.
                tab.AttachPlan(plan, ri == 0);
                // The row cap applies before any reading, so 25,000 total rows gives 10,000
                // readable rows and the rest are never read.
                var readable = Math.Min(total, Limits.MaxRowsPerResultSet);
                if (readable > 0)
                {
                    // A missing view throws, and OnCompleted counts that as a capture failure.
                    var own = _internals.OpenOwnView(view) ?? throw new InvalidOperationException("result storage not available");
                    var rows = new List<string[]>();
                    // Bytes continue from the tab's own estimate, capped at 128 MiB per tab. The row
                    // that would cross the cap is not kept, and the tab is marked memory limited.
                    long i = 0, bytes = tab.EstimatedBytes; var memoryLimited = false;
                    try { while (i < readable && sw.ElapsedMilliseconds < budgetMs) { var row = ReadRow(own, i++, dataCols); bytes += HistoryTab.RowBytes(row); if (bytes > Limits.MaxBytesPerResultSet) { memoryLimited = true; break; } rows.Add(row); } }
                    catch { DisposeView(own); throw; }
                    tab.AddRows(rows);
                    // There are three outcomes: the memory cap was hit, so copying stops here; the
                    // budget ran out first, so the background copy continues from row i with the
                    // running byte count; or every readable row fit, so the view is closed now.
                    if (memoryLimited) { tab.MemoryLimited = true; DisposeView(own); }
                    else if (i < readable) StartBackground(tab, own, i, readable, dataCols, bytes); else DisposeView(own);
                }
                // The tab is stored even when it has no rows yet, so a set still loading in the
                // background is already listed.
                _store.AddTab(tab);
            }
            w.Status = null;
            _pkg.ShowToolWindow(false);
            Log.Info($"window {w.Id}: run {run} captured {n} result set(s){(plan != null ? " and its " + plan.Kind + " plan" : "")}, {sw.ElapsedMilliseconds}ms on UI thread, {_pending.Count} background copy(ies)");
            _store.Raise(w);
        }

        /// <summary>
        /// Returns null when the executed text cannot be read, so a tab can carry no SQL instead of
        /// failing the capture.
        /// </summary>
        private string SafeText(object sqlExec) { try { return _internals.GetExecutedText(sqlExec); } catch { return null; } }

        /// <summary>
        /// Reads the cells of one row in column order and returns one string per data column.
        /// </summary>
        private string[] ReadRow(object view, long row, int cols) { var r = new string[cols]; for (var c = 0; c < cols; c++) r[c] = _internals.ReadCell(view, row, c); return r; }

        private static void DisposeView(object view) { try { (view as IDisposable)?.Dispose(); } catch (Exception ex) { Log.Error("dispose view", ex); } }

        /// Copies the remaining rows in one Task.Run and hands them back to the UI thread in one post. Done is set even on cancel or error.
        private void StartBackground(HistoryTab tab, object view, long from, long to, int cols, long bytesSoFar)
        {
            // The tab points to its copy and is marked Loading before the task starts, so closing
            // the tab straight away can already cancel it.
            var p = new PendingCopy { Tab = tab };
            tab.Pending = p;
            tab.State = CopyState.Loading;
            _pending.Add(p);
            // The test flag is read once here, so changing it later does not affect a copy that is
            // already running.
            var slow = TestSlowCopy;
            Task.Run(() =>
            {
                var rows = new List<string[]>();
                Exception error = null;
                try
                {
                    for (var i = from; i < to; i++)
                    {
                        // Cancellation is checked before each row, so a stop takes effect within
                        // one row read.
                        if (p.Cts.IsCancellationRequested) break;
                        if (slow && i % 5 == 0) Thread.Sleep(1);
                        var row = ReadRow(view, i, cols);
                        // The count goes on from the UI-thread estimate, so the memory cap covers
                        // both parts of the copy together.
                        bytesSoFar += HistoryTab.RowBytes(row);
                        if (bytesSoFar > Limits.MaxBytesPerResultSet) { p.MemoryLimited = true; break; }
                        rows.Add(row);
                    }
                }
                catch (Exception ex) { error = ex; }
                finally { DisposeView(view); p.Done.Set(); }
                _pkg.JoinableTaskFactory.RunAsync(async () =>
                {
                    await _pkg.JoinableTaskFactory.SwitchToMainThreadAsync();
                    FinishBackground(p, rows, error);
                });
            });
        }

        private void FinishBackground(PendingCopy p, List<string[]> rows, Exception error)
        {
            try
            {
                // Rows read before a cancel, an error or the memory cap are still added to the
                // tab.
                _pending.Remove(p); p.Tab.Pending = null; p.Tab.AddRows(rows);
                // The OR keeps a limit already marked on the UI thread from being cleared.
                p.Tab.MemoryLimited |= p.MemoryLimited;
                if (error != null) { p.Tab.State = CopyState.Failed; Log.Error("background copy", error); }
                else if (p.Cts.IsCancellationRequested) { p.Tab.State = CopyState.Stopped; p.Tab.StateDetail = p.StopReason; }
                else p.Tab.State = CopyState.Complete;
                // Store limits are applied again after the tab grows, and then the owning window
                // is refreshed.
                _store.Enforce(); _store.Raise(p.Tab.Owner);
            }
            catch (Exception ex) { Log.Error("FinishBackground", ex); }
        }

        private void Cancel(PendingCopy p, string reason)
        {
            // A copy that has already finished is skipped, and its state is left to
            // FinishBackground.
            if (p.Done.IsSet) return;
            p.StopReason = reason;
            p.Cts.Cancel();
            var sw = Stopwatch.StartNew();
            // If the wait times out, Cancel returns anyway. The copy still sets Done when it ends
            // and FinishBackground marks the tab Stopped.
            if (!p.Done.Wait(Limits.CancelWaitMs)) { Log.Info($"background copy did not stop within {Limits.CancelWaitMs}ms"); return; }
            Log.Info($"background copy stopped in {sw.ElapsedMilliseconds}ms ({reason})");
        }

        /// <summary>
        /// A snapshot is used so the loop is not affected when FinishBackground removes entries
        /// from _pending.
        /// </summary>
        public void CancelAll(string reason) { foreach (var p in _pending.ToList()) Cancel(p, reason); }

        public void CancelFor(object editor, string reason)
        {
            // Stops only the copies whose tabs belong to windows with this editor, and leaves
            // other windows' copies running.
            foreach (var p in _pending.Where(x => x.Tab.Owner.Editor == editor).ToList()) Cancel(p, reason);
        }

        private sealed class CompletedSink
        {
            private readonly CaptureService _svc;
            private readonly WindowHistory _w;
            public CompletedSink(CaptureService svc, WindowHistory w) { _svc = svc; _w = w; }
            public void OnCompleted(object sender, EventArgs e)
            {
                _svc.OnCompleted(_w, sender, e);
            }
        }
    }
}
