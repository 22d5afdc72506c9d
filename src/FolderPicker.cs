using System;
using System.Windows;
using System.Windows.Interop;

namespace ResultsHistory
{
    // WPF on .NET Framework has no folder dialog, so the WinForms one is shown, owned by the
    // calling window.
    internal static class FolderPicker
    {
        // The chosen folder, or null when the user cancels.
        public static string Pick(Window owner, string title)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = title, ShowNewFolderButton = false })
            {
                var result = dlg.ShowDialog(new Owner(new WindowInteropHelper(owner).Handle));
                return result == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        sealed class Owner : System.Windows.Forms.IWin32Window
        {
            public Owner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }
    }
}
