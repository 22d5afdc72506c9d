/*
 * Adds an expandable find bar that searches the string-array rows of the active result grid and
 * moves the grid's current cell through the matches. Typing restarts a 250 ms timer, and its tick
 * calls Run. Run takes the tab and grid from the _current callback, can set a filter on the grid's
 * default collection view, and then collects one (row, column) pair per matching cell from
 * grid.Items. Step walks that list with wraparound, then selects and scrolls to the cell in the
 * grid the matches came from. Close, an empty term, or a grid switch seen by Reapply removes the
 * filter from the previously searched grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;

namespace ResultsHistory
{
    // Collapsible search for the history tab. Matches are found in the rows the grid holds and can be stepped through;
    // optionally the grid is filtered to matching rows.
    internal sealed class SearchBar : StackPanel
    {
        /// <summary>
        /// Glyph strings for the toolbar buttons; they only render as icons in the icon font that
        /// Glyph sets.
        /// </summary>
        static class Icons
        {
            public static readonly string Search = char.ConvertFromUtf32(0xE721);
            public static readonly string Settings = char.ConvertFromUtf32(0xE713);
            public static readonly string Up = char.ConvertFromUtf32(0xE70E);
            public static readonly string Down = char.ConvertFromUtf32(0xE70D);
            public static readonly string Close = char.ConvertFromUtf32(0xE711);
        }

        /// <summary>
        /// Called each time a search runs or options are built, so the bar always follows whichever
        /// tab and grid is active; either element may be null.
        /// </summary>
        readonly Func<(HistoryTab tab, DataGrid grid)> _current;
        readonly ToggleButton _icon;
        readonly StackPanel _expanded;
        readonly TextBox _box;
        readonly TextBlock _count;
        readonly Button _options;
        /// <summary>
        /// Pending while the user is still typing; IsEnabled is true until the tick fires or
        /// something stops it, and OnBoxKey tests this to tell whether the matches are stale.
        /// </summary>
        readonly DispatcherTimer _debounce;
        /// <summary>
        /// Options survive Close, so reopening the bar keeps the last choices; only TestRun resets
        /// them.
        /// </summary>
        bool _matchCase, _wholeCell, _filterRows;
        /// <summary>
        /// -1 searches all columns; any other value is a column index into the row arrays.
        /// </summary>
        int _column = -1;
        /// <summary>
        /// Grid the current _matches and any filter belong to, kept apart from the active grid so
        /// Close and Reapply clear the right one after a tab switch.
        /// </summary>
        DataGrid _searchedGrid;
        /// <summary>
        /// One entry per matching cell in view order, so a row that matches in two columns appears
        /// twice.
        /// </summary>
        readonly List<(string[] row, int column)> _matches = new List<(string[] row, int column)>();
        /// <summary>
        /// -1 means no match is selected yet; Step then starts at the first or the last entry
        /// depending on direction.
        /// </summary>
        int _index = -1;

        public SearchBar(Func<(HistoryTab tab, DataGrid grid)> current)
        {
            _current = current;
            Orientation = Orientation.Horizontal;
            _expanded = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
            _box = new TextBox
            {
                Width = 180,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Search this result. Enter / F3: next, Shift+Enter / Shift+F3: previous, Esc: close",
            };
            // Resource references, not fixed brushes, so the box recolours when the environment
            // theme changes.
            _box.SetResourceReference(Control.BackgroundProperty, EnvironmentColors.ComboBoxBackgroundBrushKey);
            _box.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ComboBoxTextBrushKey);
            _box.SetResourceReference(Control.BorderBrushProperty, EnvironmentColors.ComboBoxBorderBrushKey);
            _box.SetResourceReference(TextBoxBase.CaretBrushProperty, EnvironmentColors.ComboBoxTextBrushKey);
            // Every keystroke restarts the timer, so Run happens once, 250 ms after the last
            // change.
            _box.TextChanged += (s, e) => { _debounce.Stop(); _debounce.Start(); };
            // PreviewKeyDown runs before the TextBox handles the key, so marking Enter, F3 or Esc
            // handled keeps the box from acting on them.
            _box.PreviewKeyDown += (s, e) => Guard(() => OnBoxKey(e));
            _options = Flat(Icons.Settings, "Search options");
            _options.Click += (s, e) => Guard(ShowOptions);
            _count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0), MinWidth = 60 };
            var up = Flat(Icons.Up, "Previous match (Shift+Enter, Shift+F3)");
            up.Click += (s, e) => Guard(() => Step(-1));
            var down = Flat(Icons.Down, "Next match (Enter, F3)");
            down.Click += (s, e) => Guard(() => Step(1));
            var close = Flat(Icons.Close, "Close search (Esc)");
            close.Click += (s, e) => Guard(Close);
            _expanded.Children.Add(_box);
            _expanded.Children.Add(_options);
            _expanded.Children.Add(_count);
            _expanded.Children.Add(up);
            _expanded.Children.Add(down);
            _expanded.Children.Add(close);
            _icon = new ToggleButton { Content = Glyph(Icons.Search), ToolTip = "Search this result", Focusable = false, Padding = new Thickness(4, 1, 4, 1), VerticalAlignment = VerticalAlignment.Center };
            StyleFlat(_icon);
            // The click has already flipped IsChecked, so its new value says which way to go.
            _icon.Click += (s, e) => Guard(() => { if (_icon.IsChecked == true) Open(); else Close(); });
            Children.Add(_expanded);
            Children.Add(_icon);
            AutomationProperties.SetName(_icon, "Search this result");
            AutomationProperties.SetName(_box, "Search text");
            AutomationProperties.SetAutomationId(_count, "SearchMatches");
            AutomationProperties.SetName(_options, "Search options");
            AutomationProperties.SetName(up, "Previous match");
            AutomationProperties.SetName(down, "Next match");
            AutomationProperties.SetName(close, "Close search");
            // Background priority lets pending input and layout run before the search.
            _debounce = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
            // Stopping first makes each pause in typing cause exactly one Run.
            _debounce.Tick += (s, e) => { _debounce.Stop(); Guard(() => Run(selectFirst: true)); };
        }

        public bool IsOpen => _expanded.Visibility == Visibility.Visible;

        // test automation: runs a search, applies options and navigation, and returns a state summary.
        // spec = term|case|whole|filter|col=N|next|prev|close. "close" reports the grid state after the bar is closed.
        internal string TestRun(string spec)
        {
            // A null spec becomes an empty term, which clears any filter and reports no count.
            var parts = (spec ?? "").Split('|');
            if (!IsOpen) Open();
            foreach (var p in parts.Skip(1))
            {
                if (p == "case") _matchCase = true;
                else if (p == "whole") _wholeCell = true;
                else if (p == "filter") _filterRows = true;
                else if (p.StartsWith("col=")) _column = int.Parse(p.Substring(4));
            }
            // Setting Text raises TextChanged, which restarts the timer; stopping before and after
            // keeps only the synchronous Run below.
            _debounce.Stop();
            _box.Text = parts[0];
            _debounce.Stop();
            Run(selectFirst: true);
            // Navigation runs after Run has selected the first match, so "abc|next" ends on "2 of
            // N" when there are at least two matches.
            foreach (var p in parts.Skip(1))
            {
                if (p == "next") Step(1);
                else if (p == "prev") Step(-1);
            }
            var grid = _current().grid;
            // Items.Count counts the rows the view shows, so with "filter" it counts only matching
            // rows.
            string state = $"{_count.Text} | grid rows shown={grid?.Items.Count}";
            if (parts.Contains("close"))
            {
                Close();
                state += $" | after close rows shown={grid?.Items.Count}";
            }
            // Reset so one test's options don't carry into the next run or the visible bar.
            _matchCase = _wholeCell = _filterRows = false;
            _column = -1;
            return state;
        }

        /// <summary>
        /// Logs and swallows any exception so a failing search never escapes a WPF event handler.
        /// </summary>
        static void Guard(Action a) { try { a(); } catch (Exception ex) { Log.Error("Search", ex); } }

        public void Open()
        {
            _expanded.Visibility = Visibility.Visible;
            _icon.IsChecked = true;
            _box.Focus();
            // Selecting all lets typing replace the previous term.
            _box.SelectAll();
            // Close emptied the matches, so a kept term is searched again at once.
            if (_box.Text.Length > 0) Run(selectFirst: true);
        }

        public void Close()
        {
            _debounce.Stop();
            _expanded.Visibility = Visibility.Collapsed;
            _icon.IsChecked = false;
            // Clears the grid that was searched, which may not be the active one any more; the
            // term and options are kept.
            ClearFilter(_searchedGrid);
            _searchedGrid = null;
            _matches.Clear();
            _index = -1;
            _count.Text = "";
        }

        // editor-level F3 handling; applies whether focus is in the box or on the results grid
        public bool HandleKey(KeyEventArgs e)
        {
            // Returning false tells the caller the key was not used.
            if (e.Key != Key.F3) return false;
            // The first F3 on a closed bar only opens it.
            if (!IsOpen) { Open(); return true; }
            // If matches were found without selection, or never collected, they are collected
            // first; Step then picks the first entry, or the last with Shift.
            if (_index < 0 && _box.Text.Length > 0) Run(selectFirst: false);
            Step((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
            return true;
        }

        public void Reapply()
        {
            if (!IsOpen) return;
            var (tab, grid) = _current();
            // On a grid switch the old grid's filter is removed and a chosen column survives only
            // if the new tab has that many columns.
            if (grid != _searchedGrid) { ClearFilter(_searchedGrid); _column = ColumnStillValid(); }
            Run(selectFirst: false);
        }

        int ColumnStillValid()
        {
            var tab = _current().tab;
            // Example: column 5 chosen and the new tab has 3 columns, so the scope falls back to
            // -1, all columns.
            return tab != null && _column < tab.Columns.Length ? _column : -1;
        }

        void OnBoxKey(KeyEventArgs e)
        {
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            switch (e.Key)
            {
                case Key.Return:
                    // A pending timer means the matches belong to an older term, so Enter searches
                    // now instead of stepping through stale results.
                    if (_debounce.IsEnabled) { _debounce.Stop(); Run(selectFirst: true); }
                    else Step(shift ? -1 : 1);
                    e.Handled = true;
                    break;
                case Key.F3:
                    if (_debounce.IsEnabled) { _debounce.Stop(); Run(selectFirst: true); }
                    else Step(shift ? -1 : 1);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
            }
        }

        // matching is done against the rows the grid holds: substring or whole cell, case-insensitive unless
        // "Match case" is on.

        bool Matches(string v, string term, StringComparison cmp) => v != null && (_wholeCell ? string.Equals(v, term, cmp) : v.IndexOf(term, cmp) >= 0);

        /// <summary>
        /// Uses the same column rule as the collection loop in Run, so the filter keeps exactly the
        /// rows that produce matches; a row shorter than the chosen column never matches.
        /// </summary>
        bool RowMatches(string[] r, string term, StringComparison cmp)
        {
            if (_column >= 0) return _column < r.Length && Matches(r[_column], term, cmp);
            for (int c = 0; c < r.Length; c++) if (Matches(r[c], term, cmp)) return true;
            return false;
        }

        void Run(bool selectFirst)
        {
            var (tab, grid) = _current();
            _matches.Clear();
            _index = -1;
            // Without an active tab and grid the count is blanked and nothing is searched.
            if (tab == null || grid == null) { _count.Text = ""; return; }
            _searchedGrid = grid;
            string term = _box.Text;
            var view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
            if (term.Length == 0)
            {
                // An empty term removes the filter so every row shows again.
                ClearFilter(grid);
                _count.Text = "";
                return;
            }
            // Ordinal comparisons compare characters without culture rules; the ignore-case form
            // folds letter case only.
            var cmp = _matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (view != null)
            {
                // The filter is set before grid.Items is enumerated, so the collected matches come
                // from the rows the view now holds; turning the option off removes an earlier
                // filter.
                if (_filterRows) view.Filter = o => o is string[] r && RowMatches(r, term, cmp);
                else if (view.Filter != null) view.Filter = null;
            }
            // grid.Items enumerates in view order, including any sort, so stepping follows the
            // displayed order.
            foreach (var item in grid.Items)
            {
                // Items that are not string arrays are skipped.
                if (!(item is string[] r)) continue;
                if (_column >= 0) { if (_column < r.Length && Matches(r[_column], term, cmp)) _matches.Add((r, _column)); }
                else for (int c = 0; c < r.Length; c++) if (Matches(r[c], term, cmp)) _matches.Add((r, c));
            }
            if (_matches.Count == 0) { _count.Text = "No matches"; return; }
            // With selectFirst the first match is selected and shown as "1 of N"; without it only
            // the total is shown and the selection stays put, as Reapply and HandleKey need.
            if (selectFirst) Step(1);
            else _count.Text = $"{_matches.Count:N0} matches";
        }

        void Step(int dir)
        {
            if (_matches.Count == 0) return;
            // Example with 5 matches: index 4 and dir 1 give (4+1+5)%5 = 0; index 0 and dir -1
            // give (0-1+5)%5 = 4. Adding the count keeps the operand non-negative.
            _index = _index < 0 ? (dir > 0 ? 0 : _matches.Count - 1) : (_index + dir + _matches.Count) % _matches.Count;
            _count.Text = $"{_index + 1:N0} of {_matches.Count:N0}";
            var (row, col) = _matches[_index];
            var grid = _searchedGrid;     // the grid the matches came from
            // The count is already updated; selection is skipped if the grid lacks the match's
            // column.
            if (grid == null || col >= grid.Columns.Count) return;
            var cell = new DataGridCellInfo(row, grid.Columns[col]);
            // Clearing, then setting the current cell, then adding it leaves exactly one selected
            // cell.
            grid.SelectedCells.Clear();
            grid.CurrentCell = cell;
            grid.SelectedCells.Add(cell);
            grid.ScrollIntoView(row, grid.Columns[col]);
        }

        static void ClearFilter(DataGrid grid)
        {
            // A null grid or an unbound grid has no view to clear.
            if (grid?.ItemsSource == null) return;
            var view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
            if (view != null && view.Filter != null) view.Filter = null;
        }

        void ShowOptions()
        {
            var tab = _current().tab;
            // Built fresh on each open, so checks and the column list reflect the current state
            // and tab.
            var menu = new ContextMenu { PlacementTarget = _options, Placement = PlacementMode.Bottom };
            menu.SetResourceReference(FrameworkElement.StyleProperty, VsResourceKeys.ContextMenuStyleKey);
            menu.Items.Add(Check("Match case", _matchCase, v => _matchCase = v));
            menu.Items.Add(Check("Whole cell only", _wholeCell, v => _wholeCell = v));
            menu.Items.Add(Check("Show only matching rows", _filterRows, v => _filterRows = v));
            menu.Items.Add(new Separator());
            var scope = new MenuItem { Header = "Search in" };
            scope.Items.Add(Radio("All columns", _column == -1, () => _column = -1));
            if (tab != null) for (int i = 0; i < tab.Columns.Length; i++)
            {
                // The for variable is shared by all iterations, so each closure needs its own
                // copy.
                int ci = i;                                   // capture
                // Example: an unnamed third column is listed as "(No column name) #3".
                string name = string.IsNullOrEmpty(tab.Columns[i]) ? $"(No column name) #{i + 1}" : tab.Columns[i];
                scope.Items.Add(Radio(name, _column == i, () => _column = ci));
            }
            menu.Items.Add(scope);
            // Returns focus to the box so typing can continue after the menu.
            menu.Closed += (s, e) => _box.Focus();
            menu.IsOpen = true;
        }

        MenuItem Check(string header, bool value, Action<bool> set)
        {
            // The menu stays open so several options can be toggled in one visit.
            var mi = new MenuItem { Header = header, IsCheckable = true, IsChecked = value, StaysOpenOnClick = true };
            // The click has already toggled IsChecked; the search reruns at once and selects the
            // first match.
            mi.Click += (s, e) => Guard(() => { set(mi.IsChecked); Run(selectFirst: true); });
            return mi;
        }

        MenuItem Radio(string header, bool value, Action select)
        {
            // These items close the menu on click; their checks are rebuilt from _column on the
            // next open.
            var mi = new MenuItem { Header = header, IsCheckable = true, IsChecked = value };
            mi.Click += (s, e) => Guard(() => { select(); Run(selectFirst: true); });
            return mi;
        }

        /// <summary>
        /// FontFamily takes a comma-separated fallback list, so the second font is used where the
        /// first is absent.
        /// </summary>
        static TextBlock Glyph(string g) => new TextBlock { Text = g, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };

        static Button Flat(string glyph, string tip)
        {
            // Not focusable, so clicking a button leaves focus in the box or grid.
            var b = new Button { Content = Glyph(glyph), ToolTip = tip, Focusable = false, Padding = new Thickness(4, 1, 4, 1), VerticalAlignment = VerticalAlignment.Center };
            StyleFlat(b);
            return b;
        }

        /// <summary>
        /// The style is looked up by key at run time from the resources above the button.
        /// </summary>
        static void StyleFlat(ButtonBase b) => b.SetResourceReference(FrameworkElement.StyleProperty, "SearchFlat");
    }
}
