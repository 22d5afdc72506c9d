/*
 * Shows the captured result sets of the current query window as a tab strip, with a status line
 * docked above it. Each tab holds either a read-only grid of rows or, for a run with no result
 * grid, its plan and SQL text. While loaded, the control listens to the package store's Changed
 * event, and every change runs Refresh. Refresh matches tab items to the window's runs by Seq and
 * rebuilds a tab's content only when that run's version or copy state has changed. Context menus
 * and grid handlers lead to clipboard copies (text or CF_HTML), an Excel export written on a
 * background task, and the store's close calls. Every event handler goes through Guard, so an
 * exception is logged instead of reaching the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;

namespace ResultsHistory
{
    /// <summary>The body of the Tool Window Pane: a tab strip of query runs with a grid per tab.</summary>
    internal sealed class HistoryControl : DockPanel
    {
        /// <summary>
        /// Callback from the owning pane; Refresh calls it on every pass, with the current query
        /// window's caption appended when there is one.
        /// </summary>
        private readonly Action<string> _setCaption;
        /// <summary>
        /// Status line shown above the tabs; Refresh collapses it whenever the status text is
        /// empty.
        /// </summary>
        private readonly TextBlock _status = new TextBlock
        {
            Margin = new Thickness(6, 4, 6, 4),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        private readonly TabControl _tabs = new TabControl();

        /// <summary>
        /// Builds the layout, creates the search bar and wires the events. The search bar gets the
        /// CurrentTabAndGrid delegate, so it looks up the selected grid each time it acts.
        /// </summary>
        public HistoryControl(Action<string> setCaption)
        {
            _setCaption = setCaption;

            // When Theme.Create gives back a dictionary, merging it here lets
            // TryFindResource("TabClose") find the close-button style.
            var theme = Theme.Create();
            if (theme != null) Resources.MergedDictionaries.Add(theme);

            SetResourceReference(BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
            SetResourceReference(TextElement.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);

            // A DockPanel's last child fills the remaining space by default, so the status line
            // must be docked to the top and added before _tabs.
            DockPanel.SetDock(_status, Dock.Top);
            Children.Add(_status);
            Children.Add(_tabs);

            _search = new SearchBar(CurrentTabAndGrid);
            _tabs.Tag = _search;

            // SelectionChanged is a bubbling routed event, and the DataGrid inside a tab raises it
            // too. Checking the source keeps cell selection changes from re-running the search.
            _tabs.SelectionChanged += (s, e) =>
            {
                // Re-apply the search to the newly shown tab's grid.
                if (ReferenceEquals(e.OriginalSource, _tabs)) Guard(() => _search.Reapply());
            };
            // PreviewKeyDown tunnels, so the search bar sees each key before the grid does;
            // marking it handled keeps the grid from acting on the same key.
            PreviewKeyDown += (s, e) => Guard(() =>
            {
                if (_search.HandleKey(e)) e.Handled = true;
            });
            // Removing the handler before adding it keeps one subscription even when Loaded fires
            // more than once. Refresh then catches up on changes made while the control was
            // unloaded.
            Loaded += (s, e) => Guard(() =>
            {
                var pkg = ResultsHistoryPackage.Instance;
                if (pkg?.Store != null)
                {
                    pkg.Store.Changed -= OnChanged;
                    pkg.Store.Changed += OnChanged;
                }
                Refresh();
            });
            // Detaching on Unloaded stops the store from calling into a control that is out of the
            // tree; the next Loaded attaches it again.
            Unloaded += (s, e) => Guard(() =>
            {
                var pkg = ResultsHistoryPackage.Instance;
                if (pkg?.Store != null) pkg.Store.Changed -= OnChanged;
            });
        }

        /// <summary>
        /// Runs the action and logs, then swallows, any exception under "HistoryControl". Failures
        /// in one handler therefore never leave this control.
        /// </summary>
        private static void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                Log.Error("HistoryControl", ex);
            }
        }

        internal SearchBar Search => _search;

        /// <summary>For tests: select the first tab carrying this label.</summary>
        internal void TestSelect(string label)
        {
            // Labels are compared case-insensitively; when no tab matches, the selection is left
            // as it was.
            foreach (object o in _tabs.Items)
            {
                if (o is TabItem t && t.Tag is HistoryTab h && string.Equals(h.Label, label, StringComparison.OrdinalIgnoreCase))
                {
                    _tabs.SelectedItem = t;
                    break;
                }
            }
        }

        /// <summary>The selected tab and its DataGrid, or nulls when there is nothing selected.</summary>
        private (HistoryTab, DataGrid) CurrentTabAndGrid()
        {
            // Returns (null, null) when nothing is selected or the item is not a HistoryTab. The
            // grid is null for plan-only tabs, because their content panel holds no DataGrid.
            if (!(_tabs.SelectedItem is TabItem ti) || !(ti.Tag is HistoryTab tab)) return (null, null);
            var grid = (ti.Content as Panel)?.Children.OfType<DataGrid>().FirstOrDefault();
            return (tab, grid);
        }

        private readonly SearchBar _search;
        /// <summary>
        /// Editor of the window now rendered; when the current window's editor differs, Refresh
        /// throws away every tab item.
        /// </summary>
        private object _shownEditor;

        // seq -> (item, version, state): the last rendered state of each run's tab.
        private readonly Dictionary<long, (TabItem Item, int Version, CopyState State)> _items =
            new Dictionary<long, (TabItem, int, CopyState)>();

        /// <summary>
        /// The WindowHistory argument is ignored; Refresh always reads pkg.CurrentWindow.
        /// </summary>
        private void OnChanged(WindowHistory w) => Guard(Refresh);

        /// <summary>
        /// Brings caption, status and tab items in line with the package's current window. It
        /// returns without touching the UI when there is no package or store.
        /// </summary>
        private void Refresh()
        {
            var pkg = ResultsHistoryPackage.Instance;
            if (pkg == null || pkg.Store == null) return;

            WindowHistory wh = pkg.CurrentWindow;

            _setCaption.Invoke(pkg.HasQueryWindow && !string.IsNullOrEmpty(pkg.CurrentCaption)
                ? "Results History - " + pkg.CurrentCaption
                : "Results History");

            // The first matching condition wins: turned off, self-disabled, internals missing, no
            // query window, history off for this window. Otherwise it uses the window's own
            // status, a hint when there are no runs, or an empty string that hides the line.
            string status;
            if (!pkg.Enabled) status = "Results History is turned off (Tools > Results History Enabled).";
            else if (pkg.SelfDisabled) status = "Results History turned itself off for this session. SSMS is not affected.";
            else if (pkg.Capture.InternalsFailed) status = "Results History is inactive: required SSMS internals were not found.";
            else if (!pkg.HasQueryWindow) status = "Open a query window and turn on Results History (toolbar or Query > Results To).";
            else if (wh == null || !wh.HistoryOn) status = "Results History is off for this query window.";
            else status = wh.Status ?? (wh.Tabs.Count == 0 ? "Run a query to capture its results." : "");

            _status.Text = status;
            _status.Visibility = string.IsNullOrEmpty(status) ? Visibility.Collapsed : Visibility.Visible;

            // With no window, an empty list makes the removal pass below drop every remaining
            // item.
            var tabs = wh != null ? wh.Tabs : new List<HistoryTab>();

            // A new window/tab re-points the pane.
            if (!ReferenceEquals(_shownEditor, wh != null ? wh.Editor : null))
            {
                // The tab items and the map are cleared together, because _items must map only to
                // items that are present in _tabs.
                _tabs.Items.Clear();
                _items.Clear();
                _shownEditor = wh != null ? wh.Editor : null;
            }

            // Drop tab items for tabs the store has closed.
            var keep = new HashSet<long>(tabs.Select(t => t.Seq));
            // ToList copies the stale keys first; removing from the dictionary while enumerating
            // its Keys would throw.
            foreach (long gone in _items.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                _tabs.Items.Remove(_items[gone].Item);
                _items.Remove(gone);
            }

            // Holds the last newly created item, so the newest run gets selected after the loop.
            TabItem added = null;
            bool shownChanged = false;
            for (int i = 0; i < tabs.Count; i++)
            {
                HistoryTab t = tabs[i];
                // A Seq not seen before gets a full new tab item: header, content, context menu
                // and tooltip.
                if (!_items.TryGetValue(t.Seq, out var existing))
                {
                    var item = new TabItem
                    {
                        Header = MakeHeader(t),
                        Content = MakeContent(t),
                        Tag = t,
                        ContextMenu = MakeMenu(t),
                        ToolTip = t.Details,
                    };
                    // Inserting at the store's index keeps tab order matching the list. The Min
                    // clamp covers a shorter strip: with 2 items and i = 3, the item goes to index
                    // 2, the end.
                    _tabs.Items.Insert(Math.Min(i, _tabs.Items.Count), item);
                    _items[t.Seq] = (item, t.Version, t.State);
                    added = item;
                }
                else if (existing.Version != t.Version || existing.State != t.State)
                {
                    // The run changed since it was rendered: rebuild its content.
                    existing.Item.Content = MakeContent(t);
                    // Only the content and tooltip are rebuilt; the header and context menu built
                    // at creation are kept.
                    existing.Item.ToolTip = t.Details;
                    _items[t.Seq] = (existing.Item, t.Version, t.State);
                    // Only the visible tab needs the search re-applied; hidden tabs get it through
                    // SelectionChanged when shown.
                    if (ReferenceEquals(existing.Item, _tabs.SelectedItem)) shownChanged = true;
                }
            }

            // Follow the newest run while the user has not picked one to look at.
            if (added != null) _tabs.SelectedItem = added;
            else if (_tabs.SelectedItem == null && _tabs.Items.Count > 0) _tabs.SelectedIndex = _tabs.Items.Count - 1;

            // Rows still streaming in: apply the filter now. A tab we just created
            // re-applies through its own SelectionChanged, so no need to do it twice.
            if (shownChanged) _search.Reapply();
        }

        /// <summary>
        /// The close button asks the store to close the run. The tab item itself goes away in
        /// Refresh, once its Seq is no longer in the window's list.
        /// </summary>
        private object MakeHeader(HistoryTab t)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock { Text = t.Label, VerticalAlignment = VerticalAlignment.Center });
            var close = new Button
            {
                Content = "✕",
                ToolTip = "Close this tab",
                Focusable = false,
            };
            // Without a "TabClose" resource the button keeps the default look.
            if (TryFindResource("TabClose") is Style s) close.Style = s;
            close.Click += (o, e) => Guard(() => ResultsHistoryPackage.Instance?.Store.CloseTab(t));
            panel.Children.Add(close);
            return panel;
        }

        /// <summary>
        /// Built once, when the tab item is created, so its entries reflect t.Plan and t.IsPlanOnly
        /// at that moment.
        /// </summary>
        private ContextMenu MakeMenu(HistoryTab t)
        {
            var menu = new ContextMenu();
            menu.SetResourceReference(FrameworkElement.StyleProperty, VsResourceKeys.ContextMenuStyleKey);

            if (t.Plan != null)
            {
                menu.Items.Add(Item("Open Execution Plan", () => ResultsHistoryPackage.Instance?.OpenPlan(t)));
                menu.Items.Add(new Separator());
            }

            // Offered for every run, plan-only or not.
            menu.Items.Add(Item("Copy Query Used", () => CopyText(t.QueryForClipboard)));

            if (t.IsPlanOnly)
            {
                // A plan-only run has no result grid to copy or export.
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("Close", () => ResultsHistoryPackage.Instance?.Store.CloseTab(t)));
                menu.Items.Add(Item("Close All", () => ResultsHistoryPackage.Instance?.Store.CloseAll(t.Owner)));
                return menu;
            }
            menu.Items.Add(new Separator());
            // The three copy entries differ only in the delimiter passed to ToDelimitedText.
            menu.Items.Add(Item("Copy Results (Tab-separated)", () => CopyText(t.ToDelimitedText('\t'))));
            menu.Items.Add(Item("Copy Results (Comma-separated)", () => CopyText(t.ToDelimitedText(','))));
            menu.Items.Add(Item("Copy Results (Pipe-separated)", () => CopyText(t.ToDelimitedText('|'))));
            // The row cap in the label is formatted with group separators for the current culture.
            menu.Items.Add(Item($"Copy Results as HTML Table (first {Limits.HtmlMaxRows:N0} rows)", () => CopyHtml(t)));

            menu.Items.Add(new Separator());
            var export = new MenuItem { Header = "Export to Excel" };
            // The suggested file name is the tab label plus .xlsx.
            export.Items.Add(Item("This Result…", () => ExportToExcel(new[] { t }, t.Label + ".xlsx")));
            // Exports every run of the owning window that has a result grid, one sheet each;
            // ExportToExcel returns at once if none remain.
            export.Items.Add(Item("All Results for This Query Window…", () =>
                ExportToExcel(t.Owner.Tabs.Where(x => !x.IsPlanOnly).ToList(), "Results History.xlsx")));
            menu.Items.Add(export);

            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Close", () => ResultsHistoryPackage.Instance?.Store.CloseTab(t)));
            menu.Items.Add(Item("Close All", () => ResultsHistoryPackage.Instance?.Store.CloseAll(t.Owner)));
            return menu;
        }

        /// <summary>
        /// Each menu action runs through Guard, so a failing action is only logged.
        /// </summary>
        private static MenuItem Item(string header, Action action)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += (s, e) => Guard(action);
            return mi;
        }

        internal static void CopyText(string text) => SetClipboard(text);

        /// <summary>
        /// Builds a CF_HTML clipboard payload around the table HTML from ToHtmlTable.
        /// </summary>
        internal static void CopyHtml(HistoryTab t)
        {
            string html = t.ToHtmlTable(out int cap);
            // CF_HTML wants byte offsets, so build the envelope as bytes.
            var enc = new System.Text.UTF8Encoding(false);
            const string Header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
            // The header is measured with zeros formatted D10, so each offset always takes exactly
            // ten digits and the length is unchanged once real offsets are filled in. The header
            // is ASCII, so its character count equals its byte count.
            int headerLen = string.Format(Header, 0, 0, 0, 0).Length;
            // StartFragment counts the header plus the UTF-8 bytes of the opening markup and the
            // StartFragment marker, so it points just after that marker.
            int startFrag = headerLen + enc.GetByteCount("<html><head><meta charset=\"utf-8\"></head><body>\r\n<!--StartFragment-->");
            int endFrag = startFrag + enc.GetByteCount(html);
            // EndHTML adds the closing markup's bytes to EndFragment, so it lands at the end of
            // the whole payload.
            int endHtml = endFrag + enc.GetByteCount("<!--EndFragment-->\r\n</body></html>");
            string payload = string.Format(Header, headerLen, endHtml, startFrag, endFrag)
                + "<html><head><meta charset=\"utf-8\"></head><body>\r\n<!--StartFragment-->" + html + "<!--EndFragment-->\r\n</body></html>";

            var data = new DataObject();
            // The HTML format is handed over as a stream of the same UTF-8 bytes the offsets were
            // counted in.
            data.SetData(DataFormats.Html, new System.IO.MemoryStream(enc.GetBytes(payload)));
            // Plain text is the fallback for targets that do not take HTML.
            data.SetData(DataFormats.UnicodeText, html);
            SetClipboard(data);
        }

        private static void ExportToExcel(IList<HistoryTab> tabs, string fileName)
        {
            // An empty list returns before any dialog is shown.
            if (tabs.Count == 0) return;
            var dlg = new SaveFileDialog
            {
                Title = "Export to Excel",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = fileName,
            };
            // ShowDialog returns bool?; cancel or close gives false, which ends the export here.
            if (dlg.ShowDialog(Application.Current?.MainWindow) != true) return;

            // Deep-copy on the UI thread so the background write cannot race rows
            // still appended to a running query.
            string path = dlg.FileName;
            var sheets = tabs.Select(ExcelExport.Snapshot).ToList();
            // Computed at snapshot time, so the message can say that rows still loading were left
            // out.
            bool partial = tabs.Any(x => x.State == CopyState.Loading);
            SetStatusBar("Results History: exporting to Excel…");

            // The write runs on the thread pool. Its exception is captured rather than thrown, so
            // the result is handled after switching back to the main thread. FileAndForget reports
            // faults of the joinable task under the given name.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                Exception error = null;
                try
                {
                    await Task.Run(() => ExcelExport.Write(path, sheets));
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                // The status bar and MessageBox need the main thread, and the code after Task.Run
                // may resume elsewhere.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (error == null)
                {
                    Log.Info($"exported {sheets.Count} result(s) to Excel");
                    SetStatusBar($"Results History: exported {sheets.Count} result{(sheets.Count == 1 ? "" : "s")} to {System.IO.Path.GetFileName(path)}" + (partial ? " (rows still being copied were not included)" : ""));
                }
                else
                {
                    Log.Error("Excel export", error);
                    // Clears the "exporting" text before the failure message is shown.
                    SetStatusBar("");
                    MessageBox.Show(Application.Current?.MainWindow,
                        "The export failed:\n\n" + error.Message + "\n\nIf the file is open in Excel, close it and try again.",
                        "Results History", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }).FileAndForget("ResultsHistory/ExcelExport");
        }

        /// <summary>
        /// Writes to the shell status bar; a missing service is skipped, and any exception is
        /// swallowed.
        /// </summary>
        private static void SetStatusBar(string text)
        {
            try
            {
                (Package.GetGlobalService(typeof(SVsStatusbar)) as IVsStatusbar)?.SetText(text);
            }
            catch
            {
            }
        }

        /// <summary>Under clipboard contention, retry briefly. If it stays busy, drop the copy.</summary>
        private static void SetClipboard(object data)
        {
            // Up to 5 tries with a 50 ms sleep after each COMException, so the calling thread
            // blocks about 250 ms at most. Passing true keeps the data on the clipboard after the
            // process exits. Other exception types reach the caller.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(data, true);
                    return;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    Thread.Sleep(50);
                }
            }
            Log.Info("clipboard was busy; copy skipped");
        }

        // ---------------------------------------------------------------------
        // Execution plan display.
        // ---------------------------------------------------------------------

        private static Button PlanButton(HistoryTab t, string text)
        {
            // The tooltip reads t.Plan.Kind, so t.Plan must be set whenever this is called.
            var b = new Button
            {
                Content = text,
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(6, 3, 6, 3),
                ToolTip = "Open this run's " + t.Plan.Kind + " execution plan in the Plan Viewer",
            };
            b.SetResourceReference(StyleProperty, VsResourceKeys.ButtonStyleKey);
            b.Click += (s, e) => Guard(() => ResultsHistoryPackage.Instance?.OpenPlan(t));
            return b;
        }

        /// <summary>A run that returned no rows: show its plan and the SQL that produced it.</summary>
        private static object MakePlanOnlyContent(HistoryTab t)
        {
            // Summary and button bar are docked top; the SQL text box, added last, fills the
            // remaining space.
            var panel = new DockPanel();

            var summary = new TextBlock
            {
                Text = t.Details,
                Margin = new Thickness(6, 4, 6, 4),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = t.Details,
            };
            DockPanel.SetDock(summary, Dock.Top);
            panel.Children.Add(summary);

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 6, 6, 8) };
            bar.Children.Add(PlanButton(t, "Open Execution Plan"));
            // Plan.Actual selects the message: an actual plan kept from an executed run, or an
            // estimated plan from a run that was not executed.
            bar.Children.Add(new TextBlock
            {
                Text = t.Plan.Actual
                    ? "This run returned no result sets. Its actual execution plan was kept."
                    : "SSMS showed an estimated plan for this run; the query was not executed.",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                Opacity = 0.8,
            });
            DockPanel.SetDock(bar, Dock.Top);
            panel.Children.Add(bar);

            // A null QueryText shows as an empty box.
            var sql = new TextBox
            {
                Text = t.QueryText ?? "",
                IsReadOnly = true,
                FontFamily = new FontFamily("Consolas"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(6, 0, 6, 6),
                BorderThickness = new Thickness(1),
            };
            // Resource references make the box's colors follow the VS theme when it changes.
            sql.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            sql.SetResourceReference(Control.BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
            sql.SetResourceReference(Control.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
            panel.Children.Add(sql);

            return panel;
        }

        /// <summary>
        /// Builds a run's tab body: a summary bar, optionally with a plan button, above a
        /// virtualized grid. Plan-only runs are routed to MakePlanOnlyContent.
        /// </summary>
        private static object MakeContent(HistoryTab t)
        {
            if (t.IsPlanOnly) return MakePlanOnlyContent(t);
            var panel = new DockPanel();

            var summary = new TextBlock
            {
                Text = t.Details,
                Margin = new Thickness(6, 4, 6, 4),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = t.Details,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Semibold marks a summary whose rows are truncated or whose copy is not complete.
            if (t.Truncated || t.State != CopyState.Complete) summary.FontWeight = FontWeights.SemiBold;

            // The results bar, with the plan button at the right.
            var bar = new DockPanel();
            // The plan button is added before the summary, since the last child, the summary,
            // takes the remaining width.
            if (t.Plan != null)
            {
                var planButton = PlanButton(t, "Execution Plan");
                DockPanel.SetDock(planButton, Dock.Right);
                bar.Children.Add(planButton);
            }
            bar.Children.Add(summary);
            DockPanel.SetDock(bar, Dock.Top);
            panel.Children.Add(bar);

            var grid = new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserReorderColumns = false,
                SelectionUnit = DataGridSelectionUnit.CellOrRowHeader,
                HeadersVisibility = DataGridHeadersVisibility.All,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                EnableRowVirtualization = true,
                EnableColumnVirtualization = true,
                // Snapshot at bind time so DataGrid's internal view is never the very
                // list being appended to; Refresh re-snapshots.
                ItemsSource = t.Rows.ToArray(),
            };
            // Recycling reuses row containers while scrolling, which is why the row header is set
            // again in LoadingRow.
            VirtualizingPanel.SetIsVirtualizing(grid, true);
            VirtualizingPanel.SetVirtualizationMode(grid, VirtualizationMode.Recycling);

            // Row header = the row's position in the result. Recycled rows re-raise
            // LoadingRow, so this stays right while scrolling.
            var rowNumber = new Dictionary<object, int>(t.Rows.Count, ReferenceEqualityComparer.Instance);
            // Each row object maps to its 1-based position by reference. Rows added after this
            // point are absent from the map and get an empty header.
            for (int i = 0; i < t.Rows.Count; i++) rowNumber[t.Rows[i]] = i + 1;
            grid.LoadingRow += (s, e) =>
            {
                try
                {
                    e.Row.Header = rowNumber.TryGetValue(e.Row.Item, out int n) ? n.ToString() : "";
                }
                catch
                {
                }
            };

            // One template column per result column, all bound by index into the row's string
            // array.
            for (int c = 0; c < t.Columns.Length; c++)
            {
                // An indexer path: for c = 2 the path is "[2]", which reads row[2].
                string path = "[" + c + "]";
                var kind = t.Kinds[c];

                // TextBlock + OneTime bindings: light cells and no two-way
                // machinery. Value and style (tooltip, color) scroll in together.
                var factory = new FrameworkElementFactory(typeof(TextBlock));
                // The shown text is the raw value passed through CellDisplayConverter for the
                // column's kind.
                factory.SetBinding(TextBlock.TextProperty, new Binding(path)
                {
                    Mode = BindingMode.OneTime,
                    Converter = new CellDisplayConverter(kind),
                });
                // Tag holds CellLinkConverter's result; both LinkStyle's trigger and the click
                // handler act only when it is true.
                factory.SetBinding(FrameworkElement.TagProperty, new Binding(path)
                {
                    Mode = BindingMode.OneTime,
                    Converter = new CellLinkConverter(kind),
                });
                factory.SetValue(FrameworkElement.StyleProperty, LinkStyle);

                // Sorting and clipboard use the raw string at that index, not the converted text.
                // MaxWidth caps the first auto-sizing.
                grid.Columns.Add(new DataGridTemplateColumn
                {
                    Header = new TextBlock
                    {
                        Text = string.IsNullOrEmpty(t.Columns[c]) ? "(No column name)" : t.Columns[c],
                        ToolTip = string.IsNullOrEmpty(t.ColumnTypes[c]) ? null : t.ColumnTypes[c],
                    },
                    CellTemplate = new DataTemplate { VisualTree = factory },
                    SortMemberPath = path,
                    MaxWidth = Limits.MaxInitialColumnWidth,
                    ClipboardContentBinding = new Binding(path) { Mode = BindingMode.OneTime },
                });
            }

            // Give columns fixed display widths once layout has measured them.
            RoutedEventHandler fixWidths = null;
            // Runs at ContextIdle, after layout has measured the columns. If the grid is not yet
            // visible or has no width, the handler stays attached and retries on the next Loaded.
            // Once it succeeds it removes itself, so widths are fixed only once. Fixed widths stop
            // rows scrolled in later from resizing columns, and dropping MaxWidth lets the user
            // widen past the initial cap.
            fixWidths = (s, e) => grid.Dispatcher.BeginInvoke(new Action(() => Guard(() =>
            {
                if (!grid.IsLoaded || !grid.IsVisible || grid.ActualWidth <= 0) return;
                grid.Loaded -= fixWidths;
                foreach (var col in grid.Columns)
                {
                    double w = col.ActualWidth;
                    if (w > 0)
                    {
                        col.MaxWidth = double.PositiveInfinity;
                        col.Width = new DataGridLength(w);
                    }
                }
            })), DispatcherPriority.ContextIdle);
            grid.Loaded += fixWidths;

            // A single click on a link value opens the viewer with that cell. Only
            // cells whose link was rendered (Tag, set by the converter) react.
            grid.PreviewMouseLeftButtonUp += (s, e) => Guard(() =>
            {
                // Any modifier key leaves the click to normal cell selection.
                if (Keyboard.Modifiers != ModifierKeys.None) return;
                var tb = FindUp<TextBlock>(e.OriginalSource as DependencyObject);
                // The Tag is a boxed bool, so "is not true" also rejects null and false.
                if (tb?.Tag is not true) return;
                var cell = FindUp<DataGridCell>(tb);
                // Row items are string arrays, so the cell's DataContext is the whole row.
                if (cell?.DataContext is not string[] row) return;
                // Columns.IndexOf gives collection order; with column reordering turned off, that
                // matches the row's indexes.
                int ci = grid.Columns.IndexOf(cell.Column);
                if (ci >= 0 && ci < row.Length) ValueViewer.Show(t, ci, row[ci]);
            });

            grid.PreviewKeyDown += (s, e) => Guard(() =>
            {
                // Requires Ctrl without Alt; Shift is allowed. Ctrl+C and Ctrl+Insert both copy.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || (Keyboard.Modifiers & ModifierKeys.Alt) != 0) return;
                if (e.Key == Key.C || e.Key == Key.Insert)
                {
                    CopySelectedCells(grid);
                    e.Handled = true;
                }
            });

            // Ctrl+C / Edit > Copy, in case the grid misses the gesture.
            grid.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,
                (s, e) => { Guard(() => CopySelectedCells(grid)); e.Handled = true; },
                (s, e) => { e.CanExecute = grid.SelectedCells.Count > 0; e.Handled = true; }));

            panel.Children.Add(grid);
            return panel;
        }

        // ---------------------------------------------------------------------
        // Cell copy. Text only, tab-separated cells and newline-separated rows, so
        // it pastes into Excel / Sheets as a range.
        // ---------------------------------------------------------------------

        private static void CopySelectedCells(DataGrid grid)
        {
            // Copies the grid's selection as text: a single cell verbatim, several cells as
            // tab-separated rows.
            var sel = grid.SelectedCells;
            if (sel.Count == 0) return;

            // A single cell is copied raw, without OneLine, so its line breaks are kept.
            if (sel.Count == 1)
            {
                CopyText(CellValue(grid, sel[0]));
                return;
            }

            // Rows are ordered by their index in grid.Items, which follows the grid's current
            // sort.
            var groups = sel.GroupBy(ci => ci.Item)
                .OrderBy(g => grid.Items.IndexOf(g.Key));

            var sb = new System.Text.StringBuilder();
            foreach (var g in groups)
            {
                if (sb.Length > 0) sb.Append("\r\n");
                // Cells within a row follow display order, and gaps are not padded. Selecting A1,
                // B1 and A2 gives "A1\tB1" and "A2" on two lines joined by CRLF.
                sb.Append(string.Join("\t", g.OrderBy(ci => ci.Column.DisplayIndex)
                    .Select(ci => CellFormat.OneLine(CellValue(grid, ci)))));
            }
            CopyText(sb.ToString());
        }

        /// <summary>
        /// Returns an empty string when the item is not a row array, the column is not found or the
        /// value is null.
        /// </summary>
        private static string CellValue(DataGrid grid, DataGridCellInfo ci)
        {
            int ord = grid.Columns.IndexOf(ci.Column);
            return ci.Item is string[] row && ord >= 0 && ord < row.Length ? row[ord] ?? "" : "";
        }

        /// <summary>
        /// Walks up from d and returns the first T, which may be d itself. Visuals go through the
        /// visual tree; content elements such as a Run inside a TextBlock have no visual parent, so
        /// the logical parent is used.
        /// </summary>
        private static T FindUp<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T t) return t;
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        // Link styling for a tagged cell: an Underline + link foreground. Without the
        // converter's true Tag the trigger matches nothing, so plain cells keep only the margin.
        private static Style _linkStyle;
        /// <summary>
        /// Built on first use, sealed, and shared by every cell template in every grid. The
        /// setter's DynamicResourceExtension keeps the link color following the theme.
        /// </summary>
        private static Style LinkStyle
        {
            get
            {
                if (_linkStyle != null) return _linkStyle;
                var style = new Style(typeof(TextBlock))
                {
                    Setters = { new Setter(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0)) },
                };
                // Value true matches only a boxed bool true in Tag, as set by CellLinkConverter.
                var trigger = new Trigger { Property = FrameworkElement.TagProperty, Value = true };
                trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty,
                    new DynamicResourceExtension(EnvironmentColors.ControlLinkTextBrushKey)));
                trigger.Setters.Add(new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Underline));
                trigger.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
                trigger.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, "Click to see the full value"));
                style.Triggers.Add(trigger);
                style.Seal();
                _linkStyle = style;
                return style;
            }
        }
    }
}
