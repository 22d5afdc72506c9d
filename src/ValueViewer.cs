/*
 * Opens a modeless, read-only window that shows one cell of a HistoryTab in full, under a toolbar
 * with the column name, SQL type, size and tab label plus Copy and wrap buttons. Show builds the
 * window and records it in a static list, and the window's Closed event removes it again, so
 * CloseAll can reach every viewer still open. The constructor shows a placeholder first, formats
 * the value with CellFormat.ForViewer on a thread-pool task, and then writes the result back on
 * the UI thread. Errors while creating the window are logged and never thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace ResultsHistory
{
    // The per-cell viewer: the full cell value as it came from SSMS, beautified where possible,
    // optionally with word wrap for readability. Read-only; Escape closes.
    internal sealed class ValueViewer : Window
    {
        /// <summary>
        /// Holds a strong reference to each viewer opened through Show until its Closed event
        /// fires.
        /// </summary>
        private static readonly List<ValueViewer> Open = new List<ValueViewer>();
        private readonly TextBox _text;
        private readonly string _raw;

        public static void Show(HistoryTab tab, int column, string value)
        {
            try
            {
                var v = new ValueViewer(tab, column, value);
                Open.Add(v);
                // Removing the viewer here keeps the list limited to windows that are still open.
                v.Closed += delegate { Open.Remove(v); };
                v.Show();
            }
            catch (Exception ex)
            {
                Log.Error("ValueViewer", ex);
            }
        }

        public static void CloseAll()
        {
            // The loop works on a snapshot because each Close raises Closed, and that handler
            // removes the viewer from Open while the loop runs. Exceptions from Close are
            // swallowed, and Clear drops any viewer whose Close threw.
            foreach (ValueViewer v in Open.ToArray())
                try { v.Close(); } catch { }
            Open.Clear();
        }

        private ValueViewer(HistoryTab tab, int column, string value)
        {
            // A null value is treated as empty, so the length display and Copy never dereference
            // null.
            _raw = value ?? "";
            ColumnKind kind = tab.Kinds[column];
            // A null or empty column name falls back to the same placeholder text that SSMS shows
            // for unnamed columns.
            string columnName = string.IsNullOrEmpty(tab.Columns[column]) ? "(No column name)" : tab.Columns[column];
            string typeName = tab.ColumnTypes[column];

            Title = columnName + " - " + tab.Label + " - Results History";
            Width = 900; Height = 600; MinWidth = 300; MinHeight = 200;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            // When Application.Current is null, Owner stays null, and any exception from setting
            // it is ignored, so the viewer still opens without an owner.
            try { Owner = Application.Current?.MainWindow; } catch { }

            // Resource references follow the Visual Studio theme, so the colours update live when
            // the theme changes.
            SetResourceReference(BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
            SetResourceReference(TextElement.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);

            var root = new DockPanel { Margin = new Thickness(8) };

            // ---- toolbar -----------------------------------------------------------------------
            var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(buttons, Dock.Right);
            Button wrap = MakeButton("Wrap: On");
            Button copyCell = MakeButton("Copy");
            copyCell.ToolTip = "Copy the full value (as it came from SSMS)";
            copyCell.Click += delegate { HistoryControl.CopyText(_raw); };
            buttons.Children.Add(copyCell);
            buttons.Children.Add(wrap);
            bar.Children.Add(buttons);

            // A binary column holding a hex string reports its decoded byte count, while every
            // other case counts characters, for example "70,000 characters".
            string sizeInfo = kind == ColumnKind.Binary && CellFormat.IsHex(_raw)
                ? string.Format("{0:N0} bytes", CellFormat.ByteCount(_raw))
                : string.Format("{0:N0} characters", _raw.Length);
            // XML is excluded from the warning. A non-XML value of 65,535 characters or more is
            // flagged because it may have reached the SSMS limit.
            string cutWarning = kind != ColumnKind.Xml && _raw.Length >= Limits.SsmsNonXmlCharLimit
                ? "  ·  May have been cut by SSMS (Tools > Options > Query Results > SQL Server >" +
                  " Results to Grid > Maximum characters retrieved)."
                : "";
            bar.Children.Add(new TextBlock
            {
                Text = columnName + "  ·  " + (string.IsNullOrEmpty(typeName) ? "unknown type" : typeName) +
                       "  ·  " + sizeInfo + "  ·  " + tab.Label + cutWarning,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);

            // ---- body: a read-only text box (so copy and scrolling work naturally) --------------
            _text = new TextBox
            {
                IsReadOnly = true,
                IsReadOnlyCaretVisible = true,
                AcceptsReturn = true,
                AcceptsTab = true,                       // Tab keeps working inside the box
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Text = "Formatting…"                     // beautifying large XML can take a while — don't freeze
            };
            _text.SetResourceReference(BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
            _text.SetResourceReference(ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            _text.SetResourceReference(BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
            _text.SetResourceReference(TextBoxBase.CaretBrushProperty, EnvironmentColors.ToolWindowTextBrushKey);
            _text.SetResourceReference(TextBoxBase.SelectionBrushProperty, EnvironmentColors.SystemHighlightBrushKey);
            root.Children.Add(_text);

            wrap.Click += delegate
            {
                // The state starts at Wrap, matching the initial "Wrap: On" label, so the first
                // click turns wrapping off.
                bool enable = _text.TextWrapping != TextWrapping.Wrap;
                _text.TextWrapping = enable ? TextWrapping.Wrap : TextWrapping.NoWrap;
                wrap.Content = enable ? "Wrap: On" : "Wrap: Off";
            };

            Content = root;
            // PreviewKeyDown is handled at window level, so Escape closes the viewer even while
            // the TextBox has focus.
            PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape) { e.Handled = true; Close(); }
            };

            // Show right away, beautify off-thread, fall back to the raw text if that fails.
            ThreadHelper.JoinableTaskFactory.RunAsync(async delegate
            {
                string shown;
                // An exception from the formatter, including one thrown inside the task, falls
                // back to the raw text.
                try { shown = await System.Threading.Tasks.Task.Run(() => CellFormat.ForViewer(kind, _raw)); }
                catch { shown = _raw; }

                // WPF controls can only be touched from the UI thread, so this switch must come
                // before _text is updated.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                try
                {
                    // A viewer that is neither loaded nor visible has been closed in the meantime,
                    // so its text is left unchanged.
                    if (IsLoaded || IsVisible) _text.Text = shown;
                }
                catch (Exception ex) { Log.Error("ValueViewer text", ex); }
            }).FileAndForget("ResultsHistory/ValueViewer");
        }

        private static Button MakeButton(string text)
        {
            var b = new Button { Content = text, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2), MinWidth = 70 };
            // The Visual Studio button style is applied by resource reference, so the button
            // follows the theme.
            b.SetResourceReference(StyleProperty, VsResourceKeys.ButtonStyleKey);
            return b;
        }
    }
}
