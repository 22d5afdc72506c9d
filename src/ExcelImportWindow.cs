/*
 * A modal WPF dialog, opened from a query editor through ShowFor, that reads a workbook, a CSV
 * file or a Parquet selection and loads the chosen sheets into temp tables on that editor's
 * connection. LoadPaths cancels any earlier read, runs ImportFile.Read on a worker thread, then
 * returns to the UI thread to fill one SheetRow per sheet with a proposed, de-duplicated temp
 * table name. Create validates the names, fetches the connection again, runs
 * TempTableLoader.Preflight and then TempTableLoader.Run in the background, while a timer copies
 * each job's progress into the row statuses. The _busy flag, set only by SetBusy around that load,
 * blocks dropping, browsing, closing and Escape. The _cts token source is shared by reads and
 * loads, so closing the window or pressing Cancel stops whichever one is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;

namespace ResultsHistory
{
    // Loads the sheets of a workbook, a CSV file or a Parquet selection into temp tables
    // on the connection of the chosen query window.
    internal sealed class ExcelImportWindow : Window
    {
        /// <summary>
        /// Resolves the editor's connection first and, when there is none, shows the returned error
        /// and never builds the window. The connection goes in only for its server and database
        /// text in the intro, and is null there when it isn't a DbConnection. A file passed in is
        /// read only once the window has loaded, because the read's continuation discards results
        /// while IsLoaded is false. ShowDialog blocks until the dialog closes.
        /// </summary>
        public static void ShowFor(object editor, string caption, string file = null)
        {
            var conn = SsmsInternals.GetWindowConnection(editor, out var error);
            if (conn == null)
            {
                MessageBox.Show(error, DialogTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var window = new ExcelImportWindow(editor, caption, conn as System.Data.Common.DbConnection);
            if (!string.IsNullOrEmpty(file))
            {
                window.Loaded += (s, e) =>
                {
                    // Only a selection the dialog accepts is read straight away.
                    if (ImportFile.CheckSelection(new[] { file }) == null)
                    {
                        window.LoadPaths(new[] { file });
                    }
                };
            }
            window.ShowDialog();
        }

        /// <summary>
        /// Used as the caption of the message box in ShowFor and as the title of the open-file
        /// dialog.
        /// </summary>
        const string DialogTitle = "Load Excel, CSV or Parquet into Temp Tables";

        /// <summary>
        /// The editor is kept rather than its connection, so Create can ask for the window's
        /// current connection when the load starts.
        /// </summary>
        readonly object _editor;
        /// <summary>
        /// Bound to the sheet grid; after a read it holds one row per entry of source.Sheets, in
        /// the same order.
        /// </summary>
        readonly ObservableCollection<SheetRow> _sheets = new ObservableCollection<SheetRow>();

        // One source at a time: a workbook, a CSV file or a Parquet selection
        // (file, or folder) - all read into the same kind of rows.
        readonly TextBlock _dropText;
        readonly TextBlock _status;
        readonly TextBlock _columnsLabel;
        readonly DataGrid _sheetGrid;
        readonly DataGrid _columnGrid;
        readonly CheckBox _replace;
        readonly CheckBox _measure;
        readonly Button _browse, _folder, _create, _copySelects, _close;

        /// <summary>
        /// Set only after a read succeeds, and null while reading, after a failed read and after
        /// closing; Create does nothing while it is null.
        /// </summary>
        ImportFile.Source _source;
        /// <summary>
        /// The last selection given to LoadPaths, kept so ticking or unticking the measure box can
        /// read the same Parquet selection again.
        /// </summary>
        string[] _paths;
        /// <summary>
        /// Names of the temp tables the last Create made; the copy button builds its SELECT
        /// statements from it, and a new read clears it.
        /// </summary>
        List<string> _created = new List<string>();
        /// <summary>
        /// Replaced by each LoadPaths and each Create; Close, the Closing handler and a new read
        /// cancel the current one.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// True only from Create's SetBusy(true) until its continuation calls SetBusy(false);
        /// reading a file does not set it.
        /// </summary>
        bool _busy;

        /// <summary>
        /// Shown at start and restored when a read fails.
        /// </summary>
        const string DropHint = "Drop an Excel, CSV or Parquet file here, several Parquet files, or a folder of them";

        /// <summary>
        /// Builds the whole window in code: the intro, the drop zone with its two browse buttons,
        /// the options and buttons at the bottom, and the sheet and column grids in the middle,
        /// then wires drag and drop, closing and Escape.
        /// </summary>
        ExcelImportWindow(object editor, string caption, System.Data.Common.DbConnection conn)
        {
            _editor = editor;
            // A null caption falls back to the words "query window".
            Title = "Load Excel, CSV or Parquet into Temp Tables - " + (caption ?? "query window");
            Width = 900; Height = 640; MinWidth = 600; MinHeight = 420;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Setting the owner can throw; the dialog then opens without one.
            try { Owner = Application.Current?.MainWindow; } catch { }
            // Fonts and brushes from the theme.
            var theme = Theme.Create();
            // The theme dictionary is merged only when Theme.Create returns one; otherwise the
            // default WPF fonts apply.
            if (theme != null)
            {
                Resources.MergedDictionaries.Add(theme);
            }
            // Resource references rather than fixed brushes, so the colours follow a theme change
            // while the dialog is open.
            SetResourceReference(BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
            SetResourceReference(TextElement.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);

            var root = new DockPanel { Margin = new Thickness(12) };

            var intro = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            intro.Inlines.Add(new Run("Each sheet (or the CSV file, or the Parquet file or folder) becomes a temp table in this query window's session"));
            // conn is null when ShowFor's connection was not a DbConnection; the intro then names
            // no server or database.
            if (conn != null)
            {
                intro.Inlines.Add(new Run(" (" + conn.DataSource + ", database " + conn.Database + ")"));
            }
            intro.Inlines.Add(new Run(". Only #temp tables are created; they disappear when the window disconnects or closes."));
            DockPanel.SetDock(intro, Dock.Top);
            root.Children.Add(intro);

            // The drop zone.
            var dropPanel = new Grid { Height = 78, Margin = new Thickness(0, 0, 0, 10) };
            // The dashed rectangle and the text row share the one grid cell, so the text sits
            // centred inside the border.
            var border = new System.Windows.Shapes.Rectangle
            {
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                RadiusX = 4, RadiusY = 4
            };
            border.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, EnvironmentColors.ToolWindowBorderBrushKey);
            dropPanel.Children.Add(border);
            var dropRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _dropText = new TextBlock
            {
                Text = DropHint,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14
            };
            _browse = MakeButton("Browse…");
            _browse.Margin = new Thickness(14, 0, 0, 0);
            _browse.Click += (s, e) => Browse();
            _browse.ToolTip = "Choose a file, or several Parquet files that make up one table";
            _folder = MakeButton("Folder…");
            _folder.ToolTip = "Choose a folder of Parquet files: a table split into parts, with or without key=value partition folders";
            _folder.Click += (s, e) => BrowseFolder();
            dropRow.Children.Add(_dropText);
            dropRow.Children.Add(_browse);
            dropRow.Children.Add(_folder);
            dropPanel.Children.Add(dropRow);
            DockPanel.SetDock(dropPanel, Dock.Top);
            root.Children.Add(dropPanel);

            // Buttons first (docked to the bottom), so the sheet grid gets the middle.
            var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(buttons, Dock.Right);
            _copySelects = MakeButton("Copy SELECT statements");
            _copySelects.IsEnabled = false;
            _copySelects.ToolTip = "Copy SELECT TOP (10) * FROM <table>; for each temp table created";
            // Each name is quoted by ExcelImport.Quote and written as its own statement on its own
            // line.
            _copySelects.Click += (s, e) => HistoryControl.CopyText(string.Join(Environment.NewLine,
                _created.Select(t => "SELECT TOP (10) * FROM " + ExcelImport.Quote(t) + ";")));
            _create = MakeButton("Create temp tables");
            _create.IsEnabled = false;
            // IsDefault lets Enter press Create from anywhere in the dialog.
            _create.IsDefault = true;
            _create.Click += (s, e) => Create();
            _close = MakeButton("Close");
            _close.IsCancel = true;
            // While a load runs, the button reads Cancel and only requests cancellation; the
            // dialog stays open until the load finishes.
            _close.Click += (s, e) =>
            {
                if (_busy)
                {
                    _cts?.Cancel();
                    return;
                }
                Close();
            };
            buttons.Children.Add(_copySelects);
            buttons.Children.Add(_create);
            buttons.Children.Add(_close);
            bottom.Children.Add(buttons);

            // Added after the right-docked buttons, so this panel fills the rest of the bottom
            // row.
            var options = new StackPanel();
            _replace = new CheckBox
            {
                Content = "Replace temp tables that already exist in this session",
                Margin = new Thickness(0, 0, 0, 4)
            };
            try { _replace.SetResourceReference(StyleProperty, VsResourceKeys.CheckBoxStyleKey); } catch { }
            // Shown only for Parquet selections; its value is passed to ImportFile.Read, so the
            // column types depend on it.
            _measure = new CheckBox
            {
                Content = "Size Parquet text columns from the data " +
                          "(recommended; unticked: nvarchar(max), which skips a first read of the " +
                          "text columns but loads more slowly)",
                IsChecked = true,
                Margin = new Thickness(0, 0, 0, 4),
                Visibility = Visibility.Collapsed
            };
            try { _measure.SetResourceReference(StyleProperty, VsResourceKeys.CheckBoxStyleKey); } catch { }
            // Changing the option reads the current Parquet selection again so the column types
            // follow it; nothing happens while busy or when no Parquet source is loaded.
            _measure.Click += (s, e) => { if (!_busy && _paths != null && _source?.IsParquet == true) LoadPaths(_paths); };
            _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
            options.Children.Add(_replace);
            options.Children.Add(_measure);
            options.Children.Add(_status);
            bottom.Children.Add(options);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            var middle = new Grid();
            // The sheet grid and the column grid split the height 3:2, with the columns label in
            // an auto-sized row between them.
            middle.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
            middle.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            middle.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });

            _sheetGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserReorderColumns = false,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                // Horizontal only - matches the results and edit grids.
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                ItemsSource = _sheets
            };
            // The Load tick box is disabled on rows that cannot be loaded; those rows start
            // unticked.
            _sheetGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Load",
                CellTemplate = CheckTemplate(),
                Width = DataGridLength.SizeToHeader
            });
            _sheetGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Sheet or file",
                Binding = new System.Windows.Data.Binding(nameof(SheetRow.Sheet)),
                IsReadOnly = true,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            _sheetGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Temp table name",
                CellTemplate = NameTemplate(),
                Width = new DataGridLength(1.3, DataGridLengthUnitType.Star)
            });
            // Rows and Columns show blank text for rows that cannot be loaded.
            _sheetGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Rows",
                Binding = new System.Windows.Data.Binding(nameof(SheetRow.RowsText)),
                IsReadOnly = true,
                ElementStyle = RightAligned()
            });
            _sheetGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Columns",
                Binding = new System.Windows.Data.Binding(nameof(SheetRow.ColumnsText)),
                IsReadOnly = true,
                ElementStyle = RightAligned()
            });
            _sheetGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Status",
                Binding = new System.Windows.Data.Binding(nameof(SheetRow.Status)),
                IsReadOnly = true,
                Width = new DataGridLength(2, DataGridLengthUnitType.Star),
                ElementStyle = Wrapping()
            });
            // Selecting a row shows its columns; LoadPaths selects row 0 after a read, so the
            // first sheet's columns appear at once.
            _sheetGrid.SelectionChanged += (s, e) => ShowColumns(_sheetGrid.SelectedItem as SheetRow);
            Grid.SetRow(_sheetGrid, 0);
            middle.Children.Add(_sheetGrid);

            _columnsLabel = new TextBlock { Margin = new Thickness(0, 8, 0, 4), Text = "Columns" };
            Grid.SetRow(_columnsLabel, 1);
            middle.Children.Add(_columnsLabel);

            // Bound by property name strings to the items of Info.Columns; the dialog never edits
            // these cells.
            _columnGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
            };
            _columnGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Source",
                Binding = new System.Windows.Data.Binding("SourceText")
            });
            _columnGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Column name",
                Binding = new System.Windows.Data.Binding("Name"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            _columnGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "SQL type",
                Binding = new System.Windows.Data.Binding("SqlType"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            Grid.SetRow(_columnGrid, 2);
            middle.Children.Add(_columnGrid);

            // Added last, so the DockPanel gives this grid all the space the docked parts leave.
            root.Children.Add(middle);
            Content = root;

            // Drag and drop, and Escape to close.
            AllowDrop = true;
            // The copy cursor appears only when no load is running and the dropped paths pass
            // ImportFile.CheckSelection; DragEnter repeats the same test.
            DragOver += (s, e) => { e.Effects = _busy || DroppedPaths(e) == null ? DragDropEffects.None : DragDropEffects.Copy; e.Handled = true; };
            DragEnter += (s, e) => { e.Effects = _busy || DroppedPaths(e) == null ? DragDropEffects.None : DragDropEffects.Copy; e.Handled = true; };
            // The drop handler tests the paths again and ignores the drop while busy, whatever
            // effect was shown.
            Drop += (s, e) =>
            {
                var p = DroppedPaths(e);
                if (p != null && !_busy)
                {
                    LoadPaths(p);
                }
                e.Handled = true;
            };
            // Closing is refused while a load runs; the load is asked to stop, and the user can
            // close once it ends.
            Closing += (s, e) =>
            {
                if (_busy)
                {
                    e.Cancel = true;
                    _cts?.Cancel();
                    SetStatus("Cancelling…");
                }
            };
            // Cancels a read still in flight; its continuation then sees the cancelled token and
            // leaves the closed window alone.
            Closed += (s, e) =>
            {
                _cts?.Cancel();
                _source = null;
                _sheets.Clear();
            };
            // Escape closes the dialog only when no load is running and focus is not in a text
            // box, such as a temp table name cell.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape && !_busy &&
                    !(System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox))
                {
                    e.Handled = true;
                    Close();
                }
            };

            SetStatus("Choose a file to see its sheets.");
        }

        /// <summary>
        /// Returns null when the drag carries no file list or ImportFile.CheckSelection returns a
        /// message, which marks the selection as not accepted.
        /// </summary>
        static string[] DroppedPaths(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return null;
            }
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            // One file, or several Parquet files / a folder of them - mixed,
            // unsupported and several-of-anything-else selections aren't offered
            // as drag targets.
            return ImportFile.CheckSelection(paths) == null ? paths : null;
        }

        /// <summary>
        /// Several files may be picked so that Parquet parts of one table can be chosen together. A
        /// rejected selection shows CheckSelection's message in the status line and reads nothing.
        /// The first filter lists every supported extension, and the Parquet entries also match
        /// .parq and .pq.
        /// </summary>
        void Browse()
        {
            var dlg = new OpenFileDialog
            {
                Title = DialogTitle,
                Filter = "Excel, CSV or Parquet files (*.xlsx;*.xlsm;*.xlsb;*.xls;*.csv;*.tsv;*.txt;*.parquet)|*.xlsx;*.xlsm;*.xlsb;*.xls;*.csv;*.tsv;*.txt;*.parquet;*.parq;*.pq" +
                         "|Excel workbooks (*.xlsx;*.xlsm;*.xlsb;*.xls)|*.xlsx;*.xlsm;*.xlsb;*.xls" +
                         "|CSV / text files (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt" +
                         "|Parquet files (*.parquet)|*.parquet;*.parq;*.pq",
                CheckFileExists = true,
                Multiselect = true
            };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }
            var skip = ImportFile.CheckSelection(dlg.FileNames);
            if (skip != null)
            {
                SetStatus(skip);
                return;
            }
            LoadPaths(dlg.FileNames);
        }

        // Picks a FOLDER of Parquet files: a table split into parts, handed over whole,
        // optionally with key=value partition folders.
        void BrowseFolder()
        {
            // A null result from the picker means no folder was chosen, and nothing is read.
            string folder;
            try
            {
                folder = FolderPicker.Pick(this, "Choose a folder of Parquet files");
            }
            catch (Exception ex)
            {
                SetStatus("The folder dialog could not be shown: " + ExcelImport.FirstLine(ex.Message));
                Log.Error("FolderPicker", ex);
                return;
            }
            if (folder != null)
            {
                LoadPaths(new[] { folder });
            }
        }

        /// <summary>
        /// Resets the dialog for a new source, then reads it off the UI thread. Cancelling the
        /// previous token first makes any earlier read's continuation and its late progress
        /// messages drop their results. The measure option is captured here on the UI thread,
        /// before the worker starts.
        /// </summary>
        void LoadPaths(string[] paths)
        {
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            _sheets.Clear();
            _columnGrid.ItemsSource = null;
            _created.Clear();
            _create.IsEnabled = false;
            _copySelects.IsEnabled = false;
            _source = null;
            _paths = paths;

            var isParquet = ImportFile.IsParquetSelection(paths);
            var measure = _measure.IsChecked == true;
            _measure.Visibility = isParquet ? Visibility.Visible : Visibility.Collapsed;

            // One path uses its file or folder name: "C:\data\sales\" is trimmed to
            // "C:\data\sales" and gives "sales". Several paths can only be a Parquet selection, so
            // three become "3 Parquet files".
            string name;
            if (paths.Length == 1)
            {
                // A folder's trailing separator would leave the name empty.
                name = Path.GetFileName(paths[0].TrimEnd('\\', '/'));
            }
            else
            {
                name = string.Format("{0} Parquet files", paths.Length);
            }
            _dropText.Text = name + "  (drop something else to replace it)";
            SetStatus("Reading " + name + "…");
            // Both browse buttons stay disabled until the read ends, so no second read can start
            // from them during this one.
            _browse.IsEnabled = _folder.IsEnabled = false;

            ThreadHelper.JoinableTaskFactory.RunAsync(async delegate
            {
                ImportFile.Source source = null;
                string error = null;
                try
                {
                    // Progress text from the reader goes through ShowReadProgress, which carries
                    // the same token so stale messages are dropped.
                    await System.Threading.Tasks.Task.Run(() =>
                        source = ImportFile.Read(paths, measure, ct,
                            text => ShowReadProgress(text, ct)));
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Only the first line of the inner exception's message is kept for the status
                    // line.
                    var inner = ex.InnerException ?? ex;
                    error = ExcelImport.FirstLine(inner.Message);
                }
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // Results arriving after a newer read started or after the window closed are
                // thrown away.
                if (ct.IsCancellationRequested || !IsLoaded)
                {
                    return;
                }
                _browse.IsEnabled = _folder.IsEnabled = !_busy;

                // A failed read restores the drop hint and leaves _source null, so Create stays
                // disabled.
                if (error != null || source == null)
                {
                    SetStatus("Could not read " + name + ": " + error);
                    _dropText.Text = DropHint;
                    return;
                }
                _source = source;
                var sheets = source.Sheets;
                // Default names are made unique ignoring case: if three sheets all default to X,
                // they get X, X_2 and X_3, and a candidate already taken by another sheet moves on
                // to the next number.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var info in sheets)
                {
                    var def = ImportFile.DefaultTempName(info);
                    var candidate = def;
                    int n = 2;
                    while (!names.Add(candidate))
                    {
                        candidate = def + "_" + n;
                        n++;
                    }
                    // A row starts ticked exactly when it can be loaded, and its status shows
                    // either the reader's note or the reason it is skipped.
                    _sheets.Add(new SheetRow
                    {
                        Info = info,
                        Include = info.Loadable,
                        TempName = candidate,
                        Status = info.Loadable ? "Ready" + (info.Note != null ? " (" + info.Note + ")" : "") :
                            "Skipped: " + info.Problem
                    });
                }
                if (_sheets.Count > 0)
                {
                    _sheetGrid.SelectedIndex = 0;
                }
                var loadable = sheets.Count(s => s.Loadable);
                _create.IsEnabled = loadable > 0;
                // CSV and Parquet sources give one table, so their summary reports the first
                // sheet's rows and columns, or its problem when it cannot be loaded; workbooks
                // report how many sheets there are and how many can be loaded.
                SetStatus(sheets.Count == 0 ? "No visible sheets in " + name + "." :
                    source.IsCsv || source.IsParquet ? loadable > 0 ?
                        string.Format("{0}: {1:N0} rows, {2} columns. Check the name, then Create temp tables.",
                            name, sheets[0].Rows, sheets[0].Columns.Count) :
                        name + " can't be loaded: " + sheets[0].Problem :
                    string.Format("{0}: {1} sheet(s), {2} can be loaded. Check the names, then Create temp tables.",
                        name, sheets.Count, loadable));
                Log.Info(string.Format("file import: read {0} with {1} sheet(s), {2} loadable",
                    source.IsParquet ? "a Parquet selection" : "a file", sheets.Count, loadable));
            }).FileAndForget("ResultsHistory/ExcelImport/Read");
        }

        /// <summary>
        /// A null row, as when the grid is cleared, empties the column grid and resets the label; a
        /// skipped row's label gives its problem instead of a title.
        /// </summary>
        void ShowColumns(SheetRow row)
        {
            _columnGrid.ItemsSource = row?.Info.Columns;
            _columnsLabel.Text = row == null ? "Columns" : row.Loadable
                ? "Columns in \"" + row.Sheet + "\" and their SQL types"
                : "\"" + row.Sheet + "\" is skipped: " + row.Info.Problem;
        }

        /// <summary>
        /// Loads the ticked, loadable rows. All name problems are marked in Status before anything
        /// touches the database. The connection is fetched again, the session is checked, and only
        /// then do the rows load while a timer shows their progress.
        /// </summary>
        void Create()
        {
            if (_busy || _source == null)
            {
                return;
            }
            // Commit any edit still open in the name cell.
            _sheetGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // The jobs are built from this list in the same order, and ShowProgress pairs rows[i]
            // with jobs[i] by that order.
            var chosen = _sheets.Where(r => r.Include && r.Loadable).ToList();
            if (chosen.Count == 0)
            {
                SetStatus("Tick at least one sheet to load.");
                return;
            }
            // Validate names and duplicates before touching the database.
            var bad = false;
            // Every invalid name is marked, not just the first, so one pass shows the user all of
            // them.
            foreach (var r in chosen)
            {
                var problem = ExcelImport.ValidateTempName(r.TempName);
                if (problem != null)
                {
                    r.Status = problem;
                    bad = true;
                }
            }
            // Duplicates are compared ignoring case, with a null name counted as empty: "#a" and
            // "#A" are both marked.
            foreach (var group in chosen.GroupBy(r => r.TempName ?? "", StringComparer.OrdinalIgnoreCase)
                                        .Where(g => g.Count() > 1))
            {
                foreach (var r in group)
                {
                    r.Status = "The same name is used for more than one sheet.";
                    bad = true;
                }
            }
            if (bad)
            {
                SetStatus("Fix the temp table names marked in Status.");
                return;
            }

            var conn = SsmsInternals.GetWindowConnection(_editor, out var error);
            if (conn == null)
            {
                SetStatus(error);
                return;
            }
            var jobs = chosen.Select(r => new TempTableLoader.Job
            {
                Info = r.Info,
                TempName = r.TempName
            }).ToList();
            // The replace option is read once here; the preflight and the load both use this
            // value.
            var replace = _replace.IsChecked == true;
            foreach (var r in _sheets)
            {
                if (r.Include && r.Loadable)
                {
                    r.Status = "Waiting…";
                }
            }
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // The worker uses this captured value of _source.Open.
            var open = _source.Open;
            SetBusy(true);
            SetStatus("Checking the session…");

            // Every 200 ms, at background priority on this window's dispatcher, copies the job
            // progress into the rows; it starts only after the preflight passes.
            var timer = new System.Windows.Threading.DispatcherTimer(
                TimeSpan.FromMilliseconds(200),
                System.Windows.Threading.DispatcherPriority.Background,
                (s, e) => ShowProgress(chosen, jobs),
                Dispatcher);

            ThreadHelper.JoinableTaskFactory.RunAsync(async delegate
            {
                // Null means the session is ready. A message from the preflight, or any exception
                // from the preflight or the load, ends up here, and its text becomes the status
                // line.
                string preflight = null;
                try
                {
                    preflight = await System.Threading.Tasks.Task.Run(() =>
                        TempTableLoader.Preflight(conn, jobs, replace));
                    if (preflight == null)
                    {
                        timer.Start();
                        await System.Threading.Tasks.Task.Run(() => TempTableLoader.Run(conn, open, jobs, replace, ct));
                    }
                }
                catch (Exception ex)
                {
                    preflight = "Failed: " + ExcelImport.FirstLine((ex.InnerException ?? ex).Message);
                }
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // The timer is stopped before the final update, so no tick can overwrite the final
                // statuses.
                timer.Stop();
                SetBusy(false);
                if (preflight != null)
                {
                    // On this path the chosen rows go back to Ready, so the Waiting text does not
                    // stay behind.
                    foreach (var r in chosen)
                    {
                        r.Status = "Ready";
                    }
                    SetStatus(preflight);
                    return;
                }
                // One last copy after the load, so rows that finished after the final tick show
                // their result.
                ShowProgress(chosen, jobs);
                _created = jobs.Where(j => j.Ok).Select(j => j.TempName).ToList();
                _copySelects.IsEnabled = _created.Count > 0;
                var failed = jobs.Count(j => !j.Ok);
                // With two tables a and b the status reads "Created 2 temp table(s): a, b." plus a
                // sample SELECT on the first, quoted, and a note of how many sheets were not
                // loaded.
                SetStatus(_created.Count == 0 ? "No temp tables were created." :
                    string.Format("Created {0} temp table(s): {1}. Query them in this window, e.g. SELECT TOP (10) * FROM {2};",
                        _created.Count, string.Join(", ", _created), ExcelImport.Quote(_created[0])) +
                    (failed > 0 ? "  " + failed + " sheet(s) not loaded; see Status." : ""));
                Log.Info(string.Format("file import: created {0} temp table(s), {1:N0} rows, {2} not loaded",
                    _created.Count, jobs.Where(j => j.Ok).Sum(j => j.Rows), failed));
            }).FileAndForget("ResultsHistory/ExcelImport/Create");
        }

        // --- status lines and progress ---------------------------------

        // Progress text during reading, so a long read doesn't look frozen. The
        // callback arrives on whichever thread runs the work, so it hops to the UI thread.
        void ShowReadProgress(string text, CancellationToken ct)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async delegate
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (ct.IsCancellationRequested || !IsLoaded)
                {
                    return;
                }
                SetStatus(text);
            }).FileAndForget("ResultsHistory/ExcelImport/Progress");
        }

        /// <summary>
        /// Runs on the UI thread, from the timer and once after the load. Finished jobs show their
        /// Result; a job with a current reader shows "Loading… 1,200 of 50,000 rows"; jobs not
        /// started keep "Waiting…".
        /// </summary>
        static void ShowProgress(List<SheetRow> rows, List<TempTableLoader.Job> jobs)
        {
            for (int i = 0; i < jobs.Count; i++)
            {
                var j = jobs[i];
                if (j.Done)
                {
                    rows[i].Status = j.Result;
                }
                else if (j.Current != null)
                {
                    rows[i].Status = string.Format("Loading… {0:N0} of {1:N0} rows", j.Current.RowsRead, j.Info.Rows);
                }
            }
        }

        /// <summary>
        /// Create is re-enabled only when a source is loaded. The sheet grid is made read-only and
        /// stops taking clicks, so ticks and names cannot change during a load. The copy button is
        /// turned off here and turned back on only by Create's continuation.
        /// </summary>
        void SetBusy(bool busy)
        {
            _busy = busy;
            _create.IsEnabled = !busy && _source != null;
            _browse.IsEnabled = !busy;
            _folder.IsEnabled = !busy;
            _replace.IsEnabled = !busy;
            _measure.IsEnabled = !busy;
            _sheetGrid.IsReadOnly = busy;
            _sheetGrid.IsHitTestVisible = !busy;
            _close.Content = busy ? "Cancel" : "Close";
            if (busy)
            {
                _copySelects.IsEnabled = false;
            }
        }

        void SetStatus(string text)
        {
            _status.Text = text;
        }

        // The templates bind to the row's properties through the DataContext.
        static readonly DependencyProperty ToggleButtonIsChecked = ToggleButton.IsCheckedProperty;
        static readonly DependencyProperty AutomationNameProperty = System.Windows.Automation.AutomationProperties.NameProperty;

        /// <summary>
        /// The two-way binding updates Include on every click, without waiting for the row edit to
        /// commit; IsEnabled follows Loadable.
        /// </summary>
        static DataTemplate CheckTemplate()
        {
            var factory = new FrameworkElementFactory(typeof(CheckBox));
            factory.SetBinding(ToggleButtonIsChecked,
                new System.Windows.Data.Binding(nameof(SheetRow.Include)) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            factory.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(SheetRow.Loadable)));
            factory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            factory.SetValue(AutomationNameProperty, "Load this sheet");
            return new DataTemplate { VisualTree = factory };
        }

        /// <summary>
        /// Each keystroke updates TempName at once, so Create reads the name as typed. The box is
        /// disabled on rows that cannot be loaded.
        /// </summary>
        static DataTemplate NameTemplate()
        {
            var factory = new FrameworkElementFactory(typeof(TextBox));
            factory.SetBinding(TextBox.TextProperty,
                new System.Windows.Data.Binding(nameof(SheetRow.TempName)) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            factory.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(SheetRow.Loadable)));
            factory.SetValue(AutomationNameProperty, "Temp table name");
            // Theme colours, so the text stays readable in a dark theme.
            factory.SetResourceReference(BackgroundProperty, EnvironmentColors.ComboBoxBackgroundBrushKey);
            factory.SetResourceReference(ForegroundProperty, EnvironmentColors.ComboBoxTextBrushKey);
            factory.SetResourceReference(BorderBrushProperty, EnvironmentColors.ComboBoxBorderBrushKey);
            factory.SetResourceReference(TextBoxBase.CaretBrushProperty, EnvironmentColors.ComboBoxTextBrushKey);
            return new DataTemplate { VisualTree = factory };
        }

        /// <summary>
        /// Returns a new Style on each call; the Rows and Columns columns each get their own.
        /// </summary>
        static Style RightAligned()
        {
            return new Style(typeof(TextBlock))
            {
                Setters =
                {
                    new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right),
                    new Setter(MarginProperty, new Thickness(6, 0, 6, 0))
                }
            };
        }

        static Style Wrapping()
        {
            return new Style(typeof(TextBlock))
            {
                Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) }
            };
        }

        /// <summary>
        /// Every button takes the Visual Studio button style through a resource reference; the left
        /// margin spaces neighbouring buttons 6 pixels apart.
        /// </summary>
        static Button MakeButton(string text)
        {
            var b = new Button
            {
                Content = text,
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(10, 3, 10, 3),
                MinWidth = 80
            };
            b.SetResourceReference(StyleProperty, VsResourceKeys.ButtonStyleKey);
            return b;
        }

        /// <summary>
        /// One grid row. Sheet, Loadable, RowsText and ColumnsText are read straight from Info, so
        /// Info must be set before the grid reads them. Include, TempName and Status raise
        /// PropertyChanged, so edits made in code, including the timer's status updates, show in
        /// the grid.
        /// </summary>
        sealed class SheetRow : INotifyPropertyChanged
        {
            bool _include;
            string _temp;
            string _status;

            public ExcelImport.SheetInfo Info { get; set; }
            public string Sheet { get { return Info.Sheet; } }
            public bool Loadable { get { return Info.Loadable; } }
            /// <summary>
            /// Formatted with the current culture: 12345 rows show as "12,345" under en-US.
            /// </summary>
            public string RowsText { get { return Info.Loadable ? Info.Rows.ToString("N0") : ""; } }
            public string ColumnsText { get { return Info.Loadable ? Info.Columns.Count.ToString("N0") : ""; } }

            public bool Include
            {
                get { return _include; }
                set
                {
                    _include = value;
                    Changed(nameof(Include));
                }
            }

            public string TempName
            {
                get { return _temp; }
                set
                {
                    _temp = value;
                    Changed(nameof(TempName));
                }
            }

            public string Status
            {
                get { return _status; }
                set
                {
                    _status = value;
                    Changed(nameof(Status));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Called by each setter after storing its value; a grid that has not subscribed yet
            /// gets nothing.
            /// </summary>
            void Changed(string p)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
            }
        }
    }
}
