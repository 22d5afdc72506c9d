/*
 * Defines the extension's Tools Options page. It has one editable master switch and three
 * read-only rows that mirror the fixed Limits constants. When the user confirms changes, it raises
 * Applied so listeners can react.
 */
using System;
using System.ComponentModel;
using Microsoft.VisualStudio.Shell;

namespace ResultsHistory
{
    public sealed class OptionsPage : DialogPage
    {
        public event EventHandler Applied;

        protected override void OnApply(PageApplyEventArgs e)
        {
            base.OnApply(e);
            // Only a real Apply raises Applied; cancel paths do not. Handler exceptions are logged
            // so the dialog keeps working.
            if (e.ApplyBehavior == ApplyKind.Apply)
            {
                try { Applied?.Invoke(this, System.EventArgs.Empty); }
                catch (Exception ex) { Log.Error("OptionsPage.Applied", ex); }
            }
        }

        [Category("General")]
        [DisplayName("Enabled")]
        [Description("Master switch. When off, Results History registers no hooks on SSMS, captures nothing, and its window is empty. Takes effect immediately.")]
        public bool Enabled { get; set; } = true;

        [Category("Limits (fixed in this version)")]
        [DisplayName("Max rows per result set")]
        public int MaxRows { get { return Limits.MaxRowsPerResultSet; } }

        [Category("Limits (fixed in this version)")]
        [DisplayName("Max tabs per query window")]
        public int MaxTabs { get { return Limits.MaxTabsPerWindow; } }

        /// <summary>
        /// Whole megabytes, rounded down by integer division; with only a getter, the grid shows it
        /// read-only.
        /// </summary>
        [Category("Limits (fixed in this version)")]
        [DisplayName("Memory ceiling (MB)")]
        public long MaxMegabytes { get { return Limits.MaxTotalBytes / (1024L * 1024L); } }
    }
}
