/*
 * Routes diagnostic lines to a dedicated Output window pane. Initialize creates and caches the
 * pane on the UI thread. After that, Info and Error format a timestamped line from any thread and
 * write it through the pane's thread-safe call. Lines written before Initialize, or after pane
 * creation failed, are silently dropped.
 */
using System;
using System.Reflection;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace ResultsHistory
{
    /// <summary>Diagnostics written to the Output window pane "Results History". Never throws.</summary>
    internal static class Log
    {
        private static readonly Guid PaneGuid = new Guid("0f6e4c2a-8b1d-4e3f-a5c7-9d2b4f6e8a13");

        private static IVsOutputWindowPane _pane;

        public static void Initialize(IVsOutputWindow outputWindow)   // UI thread
        {
            ThreadHelper.ThrowIfNotOnUIThread("Initialize");
            try
            {
                Guid g = PaneGuid;
                // The arguments 1 and 0 ask for the pane to start visible and not be cleared with
                // the solution.
                outputWindow.CreatePane(ref g, "Results History", 1, 0);
                outputWindow.GetPane(ref g, out _pane);
            }
            catch { _pane = null; }       // diagnostics are never worth crashing the extension
        }

        public static void Info(string message) { Write("info", message); }

        public static void Error(string where, Exception ex)
        {
            // Reflection wraps the real exception, so one level is unwrapped. The string
            // concatenation uses the exception's ToString, which includes its type and stack
            // trace.
            Write("error", where + ": " + (ex is TargetInvocationException tie && tie.InnerException != null
                                               ? tie.InnerException
                                               : ex));
        }

        private static void Write(string level, string message)
        {
            try
            {
                string line = string.Format("[{0:HH:mm:ss.fff}] {1} t{2}: {3}\r\n",
                    DateTime.Now, level, Thread.CurrentThread.ManagedThreadId, message);
                // Read once into a local so the null check and the call use the same reference.
                IVsOutputWindowPane pane = _pane;
                if (pane != null) { pane.OutputStringThreadSafe(line); }
            }
            catch { }
        }
    }
}
