// The html-query-plan viewer, hosted in the Plan Viewer tool window.
//
// The XML of the plan SSMS is displaying is fetched by calling GetShowPlanXml on its
// plan control, which returns the control's current plan without loading a new one.
//
// The plan control and the objects leading to it are not public, so they are reached
// by reflection. Every reference to SSMS members is a string.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Task = System.Threading.Tasks.Task;

namespace ResultsHistory
{
    /// <summary>Reaches the XML SSMS's internal plan control is displaying.</summary>
    internal static class PlanSource
    {
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Follows a private chain from the editor to the plan: the results-control field, then the
        /// execution-plan tab field, then its ShowPlanControl property, then a parameterless
        /// GetShowPlanXml. Any missing link returns null with a short reason in why, and every
        /// exception is caught, so callers only ever see a string or null plus a reason.
        /// </summary>
        public static string TryGetPlanXml(object editor, out string why)
        {
            // why stays null only on success; each failure path overwrites it before returning
            // null.
            why = null;
            try
            {
                var results = Field(editor, "m_sqlResultsControl");
                if (results == null) { why = "no results control"; return null; }

                var tab = Field(results, "m_showPlanPage");
                if (tab == null) { why = "no execution plan tab"; return null; }

                var plan = Prop(tab, "ShowPlanControl");
                if (plan == null) { why = "no plan control"; return null; }

                var m = FindMethod(plan.GetType(), "GetShowPlanXml");
                if (m == null) { why = "GetShowPlanXml not found"; return null; }

                // Passing null as the arguments matches the parameterless overload FindMethod
                // found. A result that is not a string becomes null through the cast and is
                // reported as an empty plan.
                var xml = m.Invoke(plan, null) as string;
                if (string.IsNullOrEmpty(xml)) { why = "plan control is empty"; return null; }
                return xml;
            }
            catch (TargetInvocationException tie)
            {
                // Reflection wraps anything thrown inside the invoked member, so the inner
                // exception is the one reported; the null-conditionals just leave that part of the
                // text empty if there is none.
                why = "GetShowPlanXml threw " + tie.InnerException?.GetType().Name + ": " + tie.InnerException?.Message;
                return null;
            }
            catch (System.Exception e)
            {
                // Any other failure is reported by exception type name and message.
                why = e.GetType().Name + ": " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// Walks from the runtime type up through each base type, one level at a time, because a
        /// private field declared on a base class is not returned when searching the derived type.
        /// The most derived match wins, and a null object gives null.
        /// </summary>
        static object Field(object o, string name)
        {
            for (var t = o?.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, Inst | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(o);
            }
            return null;
        }

        /// <summary>
        /// Same upward walk as Field, but for properties, read with no index arguments.
        /// </summary>
        static object Prop(object o, string name)
        {
            for (var t = o?.GetType(); t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, Inst | BindingFlags.DeclaredOnly);
                if (p != null) return p.GetValue(o, null);
            }
            return null;
        }

        /// <summary>
        /// Matches only an overload with no parameters; overloads that take arguments are ignored
        /// at every level.
        /// </summary>
        static MethodInfo FindMethod(System.Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                var m = t.GetMethod(name, Inst | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }

    [Guid("b7d3e1f0-6a2c-4c8e-9f41-5d0a7e3c2b96")]
    public sealed class PlanViewerToolWindow : ToolWindowPane, IVsWindowFrameNotify3
    {
        /// <summary>
        /// Virtual host name mapped to the shipped page folder; navigation is allowed only to URLs
        /// under this host.
        /// </summary>
        const string HostName = "planviewer.daffyresults";

        /// <summary>
        /// The live browser control, or null when none exists; StartAsync compares against it after
        /// its await to notice a stop.
        /// </summary>
        WebView2 _web;
        /// <summary>
        /// Shared start task, so concurrent ShowPlanAsync calls await one start; cleared on failure
        /// or stop so the next call starts afresh.
        /// </summary>
        Task _starting;
        /// <summary>
        /// Set when the page posts its ready message and cleared by StopBrowser; nothing is posted
        /// to the page before it is set.
        /// </summary>
        bool _pageReady;
        bool _closing;
        /// <summary>
        /// The latest plan message not yet delivered; a newer plan overwrites it, so only the last
        /// one reaches the page.
        /// </summary>
        string _pendingMessage;

        /// <summary>
        /// Static events, so subscribers hear from whichever instance received the message.
        /// </summary>
        internal static event System.Action<string> PageMessage;
        internal static event System.Action<string> Loaded;

        readonly Grid _root = new Grid();
        readonly TextBlock _status = new TextBlock { Margin = new Thickness(14), TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// Starts with only the status text in the grid; the browser control is added later by
        /// StartAsync. The theme subscription is removed again in Dispose.
        /// </summary>
        public PlanViewerToolWindow() : base(null)
        {
            Caption = "Plan Viewer";
            _root.Children.Add(_status);
            Content = _root;
            VSColorTheme.ThemeChanged += OnThemeChanged;
        }

        void OnThemeChanged(ThemeChangedEventArgs e)
        {
            try
            {
                // Before the page is ready, the theme is delivered by the ready handshake and the
                // pending plan message instead.
                if (_pageReady)
                    _web?.CoreWebView2?.PostWebMessageAsJson("{\"theme\":\"" + ThemeName() + "\"}");
            }
            catch (System.Exception ex) { Log.Error("PlanViewer.ThemeChanged", ex); }
        }

        static string ThemeName() { return IsDarkTheme() ? "dark" : "light"; }

        // The resize runs at most once per session.
        static bool _sizedThisSession;

        // Only a floating window is resized; a docked one is left alone.
        internal void SizeLargeOnce()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // The flag is static, so it counts across every instance of the window for the
            // session.
            if (_sizedThisSession) return;

            try
            {
                // Returning here leaves the flag unset, so a later call made while floating can
                // still resize.
                if (ErrorHandler.Failed(((IVsWindowFrame)Frame).GetProperty((int)__VSFPROPID.VSFPROPID_FrameMode, out var floating))
                        || (int)floating != (int)VSFRAMEMODE.VSFM_Float)
                    return;

                var floater = System.Windows.Window.GetWindow(_root);
                var main = Application.Current?.MainWindow;
                // A pane hosted directly in the main window has no separate floating window to
                // size.
                if (floater == null || main == null || ReferenceEquals(floater, main))
                    return;

                // Set before the geometry steps, so even a return below counts as the session's
                // single attempt.
                _sizedThisSession = true;

                // The main window's screen position is converted to device-independent
                // pixels, and the floating window is centred over it at 80% of its size.
                var src = PresentationSource.FromVisual(main);
                if (src?.CompositionTarget == null) return;
                var toWpf = src.CompositionTarget.TransformFromDevice;
                // PointToScreen gives device pixels; converting them to device-independent units
                // matches the units of Left and Top.
                var origin = toWpf.Transform(main.PointToScreen(new Point(0, 0)));

                // Example: a 1600 x 1000 main window at (100, 50) gives 1280 x 800, Left = 100 +
                // 160 = 260 and Top = 50 + 100 = 150.
                var w = main.ActualWidth  * 0.8;
                var h = main.ActualHeight * 0.8;

                // A maximized or minimized window would not show the new bounds, so it is restored
                // first.
                floater.WindowState = WindowState.Normal;
                floater.Width  = w;
                floater.Height = h;
                floater.Left = origin.X + (main.ActualWidth  - w) / 2;
                floater.Top  = origin.Y + (main.ActualHeight - h) / 2;

                Log.Info($"PlanViewer: floating window sized to {w:N0} x {h:N0}");
            }
            catch (System.Exception ex) { Log.Error("PlanViewer.SizeLargeOnce", ex); }
        }

        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();
            try
            {
                // Registering the pane as the frame's view helper is what routes the
                // IVsWindowFrameNotify3 callbacks (OnShow, OnClose) to this class.
                ThreadHelper.ThrowIfNotOnUIThread();
                ((IVsWindowFrame)Frame).SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, this);
            }
            catch (System.Exception ex) { Log.Error("PlanViewer.OnToolWindowCreated", ex); }
        }

        // -------------------------------------------------------------------------

        public async Task ShowPlanAsync(string xml, string title, int result, int results)
        {
            // Everything below touches `root` or the tool window, so it runs on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // The message is built before the browser exists, so it waits as the pending message
            // until the page reports ready; only the XML needs escaping, and the title goes to the
            // caption alone.
            _pendingMessage = "{\"plan\":" + Json(xml) + ",\"theme\":\"" + ThemeName() + "\"," +
                              "\"result\":" + result + ",\"results\":" + results + "}";

            if (!string.IsNullOrEmpty(title))
                Caption = "Plan Viewer - " + title;

            try
            {
                // The first call starts the browser and later calls await the same task; if the
                // page is not ready yet, OnWebMessage posts the pending message when it is.
                await (_starting ?? (_starting = StartAsync()));
                if (_pageReady) PostPending();
            }
            catch (System.Exception ex)
            {
                _starting = null;   // allow a retry rather than caching the failure
                StopBrowser("start failed");   // a retry must not add a second control over the first
                Log.Error("PlanViewer.Start", ex);
                // The status text sits in the same grid and is shown in place of the removed
                // browser.
                _status.Text = "The plan viewer could not start: " + ex.Message +
                               "\n\nIt needs the Microsoft Edge WebView2 Runtime, which Windows 11 " +
                               "and recent Windows 10 include.";
                _status.Visibility = Visibility.Visible;
            }
        }

        async Task StartAsync()
        {
            var sw = Stopwatch.StartNew();
            _status.Text = "Starting the plan viewer…";
            _status.Visibility = Visibility.Visible;

            // The browser's user data lives in a per-user folder under local application data.
            var data = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "DaffyResults", "WebView2");

            // The page files are read from a folder next to this assembly.
            var dir = Path.GetDirectoryName(typeof(PlanViewerToolWindow).Assembly.Location);
            var pageFolder = Path.Combine(dir, "PlanViewer");

            // A null browser folder makes WebView2 use the installed runtime.
            var env = await CoreWebView2Environment.CreateAsync(null, data, new CoreWebView2EnvironmentOptions());

            // Private-mode profile of its own.
            var options = env.CreateCoreWebView2ControllerOptions();
            // An InPrivate profile keeps no browsing data between sessions.
            options.IsInPrivateModeEnabled = true;
            options.ProfileName = "PlanViewer";

            // A transparent default background lets the tool window show through until the page
            // paints.
            var web = _web = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.Transparent };

            // Attach before awaiting so the control is parented to the tool window.
            _root.Children.Add(web);

            await web.EnsureCoreWebView2Async(env, options);
            // A window closed during the await has already stopped this browser.
            if (_web != web) return;

            var wv = web.CoreWebView2;
            wv.Settings.AreDefaultContextMenusEnabled = false;
            wv.Settings.IsStatusBarEnabled = false;
            // Developer tools are enabled only when test hooks are on.
            wv.Settings.AreDevToolsEnabled = ResultsHistoryPackage.Instance?.TestHooks ?? false;
            wv.Settings.IsGeneralAutofillEnabled = false;
            wv.Settings.IsPasswordAutosaveEnabled = false;

            // Deny keeps pages of other origins from reading resources served under this host.
            wv.SetVirtualHostNameToFolderMapping(HostName, pageFolder,
                CoreWebView2HostResourceAccessKind.Deny);

            wv.NewWindowRequested += (s, e) =>
            {
                // A plan's own links must not open a second, ungoverned browser.
                e.Handled = true;
            };
            wv.NavigationStarting += (s, e) =>
            {
                if (!e.Uri.StartsWith("https://" + HostName + "/", System.StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            wv.WebMessageReceived += OnWebMessage;
            wv.ProcessFailed += (s, e) =>
                Log.Info("PlanViewer: browser process failed: " + e.ProcessFailedKind);

            wv.Navigate("https://" + HostName + "/index.html");
            // The status text is hidden once navigation is issued; readiness arrives later as a
            // web message.
            _status.Visibility = Visibility.Collapsed;

            Log.Info($"PlanViewer: browser started in {sw.ElapsedMilliseconds} ms (runtime {env.BrowserVersionString})");
        }

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The event payload is a JSON-encoded string of the object the page posted.
            var json = e.WebMessageAsJson;
            // The tests are substring matches on the raw JSON text, not a parse. On ready the
            // theme is sent first, then any plan that arrived during startup.
            if (json.Contains("\"ready\""))
            {
                _pageReady = true;
                _web.CoreWebView2.PostWebMessageAsJson("{\"theme\":\"" + ThemeName() + "\"}");
                PostPending();
            }
            else if (json.Contains("\"loaded\""))
            {
                Loaded?.Invoke(json);
            }
            // Every message, ready and loaded included, is also passed on to PageMessage.
            PageMessage?.Invoke(json);
        }

        void PostPending()
        {
            // With no browser, the message is kept for a later ready handshake; it is cleared only
            // after posting, so it is sent once.
            if (_pendingMessage == null || _web?.CoreWebView2 == null) return;
            _web.CoreWebView2.PostWebMessageAsJson(_pendingMessage);
            _pendingMessage = null;
        }

        // -------------------------------------------------------------------------

        static string Json(string v)
        {
            var sb = new StringBuilder(v.Length + 16).Append('"');
            foreach (var c in v)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u" + ((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        static bool IsDarkTheme()
        {
            // EnvironmentColors.ToolWindowBackgroundColorKey resolves against the CURRENT theme,
            // which is exactly what the plan viewer should match.
            var c = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey);
            // Weighted luminance in integer arithmetic. Example: (37, 37, 38) gives (11063 + 21719
            // + 4332) / 1000 = 37, which is dark; white gives 255, which is light.
            var lum = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
            return lum < 128;
        }

        /// <summary>
        /// Paints the rendered page into a PNG.
        /// </summary>
        internal async Task CaptureAsync(string path)
        {
            // File.Create overwrites an existing file; the browser must already be started, and
            // the stream is disposed after the capture completes.
            using (var fs = File.Create(path))
                await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
        }

        /// <summary>
        /// Removes and disposes the control, then resets _web, _starting and _pageReady so the next
        /// ShowPlanAsync starts a fresh browser. A StartAsync still awaiting sees _web changed and
        /// stops there.
        /// </summary>
        void StopBrowser(string why)
        {
            if (_web == null) return;
            try
            {
                _root.Children.Remove(_web);
                _web.Dispose();
            }
            catch (System.Exception ex) { Log.Error("PlanViewer.Dispose", ex); }
            _web = null;
            _starting = null;
            _pageReady = false;
            Log.Info("PlanViewer: browser stopped (" + why + ")");
        }

        // -------------------------------------------------------- window lifecycle

        // FRAMESHOW_BeforeWinHidden marks the window as closing; the next FRAMESHOW_WinHidden or
        // FRAMESHOW_WinClosed then releases the browser, and a later open starts a fresh one.

        public int OnShow(int fShow)
        {
            try
            {
                if (ResultsHistoryPackage.Instance?.TestHooks == true)
                    Log.Info($"PlanViewer: OnShow {fShow}");

                // Closing is noted before the switch; a later FRAMESHOW_WinShown cancels it so the
                // browser survives.
                if (fShow == (int)__FRAMESHOW2.FRAMESHOW_BeforeWinHidden)
                    _closing = true;

                // Example: BeforeWinHidden then WinHidden stops the browser; BeforeWinHidden then
                // WinShown clears the flag and keeps it.
                switch (fShow)
                {
                    case (int)__FRAMESHOW.FRAMESHOW_WinShown:
                        _closing = false;
                        break;

                    case (int)__FRAMESHOW.FRAMESHOW_WinHidden:
                    case (int)__FRAMESHOW.FRAMESHOW_WinClosed:
                        // A hide or close without a preceding BeforeWinHidden leaves the browser
                        // running.
                        if (_closing)
                        {
                            _closing = false;
                            StopBrowser("window closed");
                        }
                        break;
                }
            }
            catch (System.Exception ex) { Log.Error("PlanViewer.OnShow", ex); }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Move, size and dock changes need no action; the callbacks just report success.
        /// </summary>
        public int OnMove(int x, int y, int w, int h) => VSConstants.S_OK;
        public int OnSize(int x, int y, int w, int h) => VSConstants.S_OK;
        public int OnDockableChange(int fDockable, int x, int y, int w, int h) => VSConstants.S_OK;

        public int OnClose(ref uint pgrfSaveOptions)
        {
            // Releases the browser when the frame reports that it is closing.
            try
            {
                if (ResultsHistoryPackage.Instance?.TestHooks == true)
                    Log.Info("PlanViewer: OnClose");
                // Stops the browser on every close, whatever the show sequence was; the save
                // options are left unchanged.
                StopBrowser("window closed");
            }
            catch (System.Exception ex) { Log.Error("PlanViewer.OnClose", ex); }
            return VSConstants.S_OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing from the static theme event lets a disposed pane stop receiving
                // theme changes.
                VSColorTheme.ThemeChanged -= OnThemeChanged;
                StopBrowser("disposed");
            }
            base.Dispose(disposing);
        }
    }
}
