// Stands in for the VS shell that SSMS is built on, for one package: its site and services, the
// query-window frames, the running document table, DTE's command events and the info bar. Every
// member runs on the UI thread (UiThread.Instance.Invoke).
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.SqlServer.Management.QueryExecution;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using OleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using ComAsyncServiceProvider = Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider;

namespace HostShell
{
    /// <summary>An open query window: its frame, its editor (the frame's DocView) and its RDT cookie.</summary>
    public sealed class QueryWindow
    {
        public string Caption { get; internal set; }
        public object Editor { get; internal set; }
        public uint Cookie { get; internal set; }
        public IVsWindowFrame Frame { get; internal set; }
    }

    public sealed class Shell : OleServiceProvider, Microsoft.VisualStudio.Shell.IAsyncServiceProvider2, ComAsyncServiceProvider, IServiceProvider
    {
        private readonly Dictionary<Guid, object> _services = new Dictionary<Guid, object>();
        private readonly List<QueryWindow> _windows = new List<QueryWindow>();
        private readonly List<EnvDTE._dispCommandEvents_BeforeExecuteEventHandler> _beforeExecute = new List<EnvDTE._dispCommandEvents_BeforeExecuteEventHandler>();
        private IVsSelectionEvents _selectionSink;
        private IVsRunningDocTableEvents _rdtSink;
        private uint _nextCookie = 100;

        /// <summary>Where the package's output pane and the host's own notes go.</summary>
        public TextWriter Out { get; }
        public List<string> InfoBars { get; } = new List<string>();
        public AsyncPackage Package { get; private set; }
        public QueryWindow Current { get; private set; }
        public IReadOnlyList<QueryWindow> Windows => _windows;

        public Shell(TextWriter output)
        {
            Out = TextWriter.Synchronized(output);
            var ui = UiThread.Instance;
            var pane = ComStub.Create<IVsOutputWindowPane>((n, a) =>
            {
                // Only OutputStringThreadSafe reaches Out, and OutputString and the pane's other
                // members do nothing, unlike in VS, where OutputString also writes to the pane.
                if (n == "OutputStringThreadSafe") Out.Write(((string)a[0]).Replace("\r\n", "\n"));
                return ComStub.Default;
            });
            // Any pane GUID gives this same pane, even one that was never created, whereas VS's
            // GetPane fails for a pane that does not exist.
            Add<SVsOutputWindow>(ComStub.Create<IVsOutputWindow>((n, a) => { if (n == "GetPane") a[1] = pane; return ComStub.Default; }));
            Add<SVsShellMonitorSelection>(ComStub.Create<IVsMonitorSelection>((n, a) =>
            {
                // Only the latest sink is kept and every cookie is 1, so a second adviser replaces
                // the first, unlike in VS, which notifies every adviser.
                if (n == "AdviseSelectionEvents") { _selectionSink = (IVsSelectionEvents)a[0]; a[1] = 1u; }
                else if (n == "UnadviseSelectionEvents") _selectionSink = null;
                else if (n == "GetCurrentElementValue")
                {
                    // Every element other than the document frame fails here, whereas VS also
                    // answers the others.
                    if ((uint)a[0] != (uint)VSConstants.VSSELELEMID.SEID_DocumentFrame || Current == null) return VSConstants.E_FAIL;
                    a[1] = Current.Frame;
                }
                return ComStub.Default;
            }));
            Add<SVsRunningDocumentTable>(ComStub.Create<IVsRunningDocumentTable>((n, a) =>
            {
                if (n == "AdviseRunningDocTableEvents") { _rdtSink = (IVsRunningDocTableEvents)a[0]; a[1] = 1u; }
                else if (n == "UnadviseRunningDocTableEvents") _rdtSink = null;
                return ComStub.Default;
            }));
            Add<SVsUIShell>(ComStub.Create<IVsUIShell>((n, a) =>
            {
                if (n == "GetDocumentWindowEnum") a[0] = FrameEnum(_windows.Select(w => w.Frame).ToList());
                return ComStub.Default;
            }));
            var commandEvents = ComStub.Create<EnvDTE.CommandEvents>((n, a) =>
            {
                if (n == "add_BeforeExecute") _beforeExecute.Add((EnvDTE._dispCommandEvents_BeforeExecuteEventHandler)a[0]);
                else if (n == "remove_BeforeExecute") _beforeExecute.Remove((EnvDTE._dispCommandEvents_BeforeExecuteEventHandler)a[0]);
                return ComStub.Default;
            });
            var events = ComStub.Create<EnvDTE.Events>((n, a) => n == "get_CommandEvents" ? commandEvents : ComStub.Default);
            Add<EnvDTE.DTE>(ComStub.Create<EnvDTE80.DTE2>((n, a) => n == "get_Events" ? events : ComStub.Default));
            var infoBarHost = ComStub.Create<IVsInfoBarHost>((n, a) =>
            {
                if (n == "AddInfoBar")
                {
                    var text = ComStub.TagOf(a[0]) as string;
                    InfoBars.Add(text);
                    Out.WriteLine("[host] info bar: " + text);
                }
                return ComStub.Default;
            });
            Add<SVsShell>(ComStub.Create<IVsShell>((n, a) =>
            {
                if (n != "GetProperty") return ComStub.Default;
                // Every shell property except the main window's info bar host fails with
                // E_NOTIMPL, unlike in VS.
                if ((int)a[0] != (int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost) return VSConstants.E_NOTIMPL;
                a[1] = infoBarHost;
                return VSConstants.S_OK;
            }));
            Add<SVsInfoBarUIFactory>(ComStub.Create<IVsInfoBarUIFactory>((n, a) =>
                n == "CreateInfoBar" ? ComStub.Create<IVsInfoBarUIElement>(null, InfoBarText(a[0] as IVsInfoBar)) : ComStub.Default));
            Add<SVsActivityLog>(ComStub.Create<IVsActivityLog>((n, a) =>
            {
                if (n.StartsWith("LogEntry")) Out.WriteLine("[host] activity log: " + a[1] + ": " + a[2]);
                return ComStub.Default;
            }));
            Add<SVsTaskSchedulerService>(ComStub.Create<IVsTaskSchedulerService>((n, a) =>
            {
                switch (n)
                {
                    case "GetAsyncTaskContext": return ui.JoinableTaskContext;
                    case "GetTaskScheduler": return Scheduler((uint)a[0]);
                    case "CreateTaskCompletionSource": return CompletionSource();
                    default: return ComStub.Default;
                }
            }));
            _services[typeof(SAsyncServiceProvider).GUID] = this;
        }

        private void Add<TService>(object service) => _services[typeof(TService).GUID] = service;

        // The UI run contexts: send, background priority, idle, normal priority.
        private static TaskScheduler Scheduler(uint context) => new uint[] { 1, 2, 3, 6 }.Contains(context) ? UiThread.Instance.Scheduler : TaskScheduler.Default;

        private static string InfoBarText(IVsInfoBar model)
        {
            var spans = model?.TextSpans;
            return spans == null ? "" : string.Concat(Enumerable.Range(0, spans.Count).Select(i => spans.GetSpan(i).Text));
        }

        private static IEnumWindowFrames FrameEnum(List<IVsWindowFrame> frames)
        {
            int at = 0;
            return ComStub.Create<IEnumWindowFrames>((n, a) =>
            {
                if (n != "Next") return ComStub.Default;
                var into = (IVsWindowFrame[])a[1];
                uint got = 0;
                while (got < (uint)a[0] && at < frames.Count) into[got++] = frames[at++];
                a[2] = got;
                return got == (uint)a[0] ? VSConstants.S_OK : VSConstants.S_FALSE;
            });
        }

        private static IVsTaskCompletionSource CompletionSource()
        {
            var tcs = new TaskCompletionSource<object>();
            var task = VsTask(tcs.Task);
            return ComStub.Create<IVsTaskCompletionSource>((n, a) =>
            {
                switch (n)
                {
                    case "get_Task": return task;
                    // SetException and SetCanceled are ignored, so a task faulted or canceled
                    // through this source never completes.
                    case "SetResult": tcs.TrySetResult(a[0]); break;
                }
                return ComStub.Default;
            });
        }

        /// <summary>An IVsTask backed by a Task (also answers IVsTaskJoinableTask and IVsTaskEvents with defaults).</summary>
        private static IVsTask VsTask(Task<object> t) => ComStub.Create<IVsTask>((n, a) =>
        {
            switch (n)
            {
                case "get_IsCompleted": return t.IsCompleted;
                case "get_IsFaulted": return t.IsFaulted;
                case "GetResult": return t.GetAwaiter().GetResult();
                case "ContinueWith": return VsTask(t.ContinueWith(_ => { ((IVsTaskBody)a[1]).DoWork(null, 1, new[] { VsTask(t) }, out var r); return r; }, Scheduler((uint)a[0])));
                // Wait, Cancel and the other members return at once with defaults, whereas VS's
                // Wait blocks until the task is done.
                default: return ComStub.Default;
            }
        }, t);

        // ---- the site ----

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            if (!_services.TryGetValue(guidService, out var s)) return VSConstants.E_NOINTERFACE;
            // The requested interface riid is ignored, and the caller gets the object's IUnknown
            // instead of a pointer for riid.
            ppvObject = Marshal.GetIUnknownForObject(s);
            return VSConstants.S_OK;
        }

        public object GetService(Type serviceType) => _services.TryGetValue(serviceType.GUID, out var s) ? s : null;
        public Task<object> GetServiceAsync(Type serviceType) => Task.FromResult(GetService(serviceType));
        public Task<object> GetServiceAsync(Type serviceType, bool swallowExceptions) => GetServiceAsync(serviceType);
        public IVsTask QueryServiceAsync(ref Guid guidService) => throw new NotImplementedException();

        // ---- what VS does ----

        /// <summary>Loads the package as VS does (the shell's global provider first, then SetSite and the async
        /// initialization) and pumps until it is done.</summary>
        public void Load(Func<AsyncPackage> create)
        {
            ServiceProvider.CreateFromSetSite(this);
            var package = Package = create();
            ErrorHandler.ThrowOnFailure(((IVsPackage)package).SetSite(this));
            var task = ((IAsyncLoadablePackageInitialize)package).Initialize(this, null, null);
            if (!UiThread.Instance.PumpUntil(() => task.IsCompleted, 30000)) throw new TimeoutException("package initialization");
            if (task.IsFaulted) task.GetResult();
        }

        /// <summary>Closes the package as VS does at shutdown (SetSite(null) disposes it).</summary>
        public void Unload() => ((IVsPackage)Package).SetSite(null);

        /// <summary>Opens a query window on the editor and makes it current.</summary>
        public QueryWindow Open(string caption, object editor)
        {
            var w = new QueryWindow { Caption = caption, Editor = editor, Cookie = _nextCookie++ };
            w.Frame = ComStub.Create<IVsWindowFrame>((n, a) =>
            {
                if (n != "GetProperty") return ComStub.Default;
                switch ((__VSFPROPID)(int)a[0])
                {
                    case __VSFPROPID.VSFPROPID_DocView: a[1] = w.Editor; break;
                    case __VSFPROPID.VSFPROPID_Caption: a[1] = w.Caption; break;
                    case __VSFPROPID.VSFPROPID_DocCookie: a[1] = w.Cookie; break;
                    default: return VSConstants.E_NOTIMPL;
                }
                return VSConstants.S_OK;
            }, w);
            _windows.Add(w);
            Activate(w);
            return w;
        }

        /// <summary>Opens a query window connected to a new session of the SQL Server stand-in.</summary>
        public QueryWindow OpenQuery(string caption) => Open(caption, new SqlScriptEditorControl(new SqlServerStandIn.SqlConnection()));

        /// <summary>A batch ends in the window as in SSMS: its result sets and plan are shown, then ScriptExecutionCompleted.</summary>
        public void RunBatch(QueryWindow w, string sql, IEnumerable<QEResultSet> resultSets, string planXml = null)
            => ((SqlScriptEditorControl)w.Editor).ResultsControl.CompleteBatch(sql, resultSets, planXml, ScriptExecutionResult.Success);

        /// <summary>The window's frame becomes the active document frame.</summary>
        public void Activate(QueryWindow w)
        {
            var old = Current;
            Current = w;
            _selectionSink?.OnElementValueChanged((uint)VSConstants.VSSELELEMID.SEID_DocumentFrame, old?.Frame, w.Frame);
        }

        /// <summary>Closes a window as VS does: the RDT's last unlock, the frame goes, the editor is disposed.</summary>
        public void Close(QueryWindow w)
        {
            _rdtSink?.OnBeforeLastDocumentUnlock(w.Cookie, (uint)_VSRDTFLAGS.RDT_EditLock, 0, 1);
            _windows.Remove(w);
            // Closing the current window sends selection sinks no change of the document frame,
            // unlike in VS.
            if (Current == w) Current = null;
            (w.Editor as IDisposable)?.Dispose();
        }

        /// <summary>DTE's BeforeExecute for a command, as the shell raises it before running any command.</summary>
        public void FireCommand(string cmdSet, int id)
        {
            bool cancel = false;
            // The cancel flag that handlers set is dropped, and no command runs after them, unlike
            // in VS, where CancelDefault stops the command.
            foreach (var h in _beforeExecute.ToList()) h(cmdSet, id, null, null, ref cancel);
        }

        /// <summary>The package's command after its status query (BeforeQueryStatus), or null if it has none.</summary>
        public OleMenuCommand QueryCommand(Guid cmdSet, int id)
        {
            var mcs = (OleMenuCommandService)((IServiceProvider)Package).GetService(typeof(IMenuCommandService));
            var cmd = mcs.FindCommand(new CommandID(cmdSet, id)) as OleMenuCommand;
            _ = cmd?.OleStatus;
            return cmd;
        }

        /// <summary>Runs a command as the Command Window does (with its argument), if it is available.</summary>
        public bool Invoke(Guid cmdSet, int id, string arg = null)
        {
            var cmd = QueryCommand(cmdSet, id);
            if (cmd == null || !cmd.Supported || !cmd.Visible || !cmd.Enabled)
            {
                Out.WriteLine($"[host] command 0x{id:X} is not available");
                return false;
            }
            cmd.Invoke(arg);
            return true;
        }
    }
}
