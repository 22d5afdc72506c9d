using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace ResultsHistory
{
    // The tool window pane that hosts the history panel. The panel sets the caption itself.
    [Guid("5e1a9c3d-7f2b-4d8e-a6c0-1b3f5d7e9a42")]
    public sealed class HistoryToolWindow : ToolWindowPane
    {
        public HistoryToolWindow() : base(null)
        {
            Caption = "Results History";
            Content = new HistoryControl(caption => Caption = caption);
        }
    }
}
