/*
 * Runs the plugin's main window inside Revit. It loads the IDS files and mapping files listed in
 * the saved Config and shows a matrix of open models, where each row gets one mapping file, any
 * number of IDS files and a quality-check flag. A run extracts element records for each model,
 * checks them with Ids.Run and the quality rules, and shows the specifications and failing
 * elements in filterable grids. From there the user can export HTML, XLSX or CSV, select elements
 * in Revit, or write the results into a text parameter, with one transaction group per model. res
 * and modelByName link the result rows back to the models, cfg is saved after most user edits, and
 * the ready and readyExport flags keep event handlers idle while controls are being filled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Document = Autodesk.Revit.DB.Document;
using Transaction = Autodesk.Revit.DB.Transaction;
using Binding = System.Windows.Data.Binding;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace IxtaTix
{
    public partial class MainWindow : Window
    {
        public const string DonateUrl = "https://donate.example/page";
        /// <summary>
        /// Shown in matrix cells when no loaded mapping file or no IDS file belongs to the model;
        /// MappingLabel and IdsLabel return it.
        /// </summary>
        private const string NotSet = "— выбрать —";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Key and caption pairs for the result filter. The order fail, ok, na, all matches
        /// FltButtons, so CurFlt and InitQualityPanel turn a radio button into its key, and back,
        /// by index alone.
        /// </summary>
        private static readonly string[][] Flt = { new[] { "fail", "С ошибками" }, new[] { "ok", "Без ошибок" }, new[] { "na", "Не применимо" }, new[] { "all", "Все" } };
        /// <summary>
        /// Key and caption pairs for scopeCombo. The combo index equals the array index, so OnScope
        /// stores Scopes[i][0] in cfg.Scope, and InitExportPanel adds the active view name to the
        /// "view" caption.
        /// </summary>
        private static readonly string[][] Scopes = { new[] { "model", "Вся модель" }, new[] { "export", "Как в настройке экспорта" }, new[] { "view", "Видимое на активном виде" } };
        /// <summary>
        /// Sources for the category-to-IFC-class table. The key is stored in cfg.CatmapSrc, and the
        /// order matches the items that FillCatCombo puts in catCombo.
        /// </summary>
        private static readonly string[][] CatSrc = { new[] { "revit", "Как в Revit (шаблон или файл категорий)" }, new[] { "builtin", "Встроенная таблица плагина" }, new[] { "file", "Свой файл" } };

        private UIApplication uiapp;
        private readonly Config cfg;
        /// <summary>
        /// ready stays false until the constructor finishes, so handlers raised while initial
        /// values are set (OnTab, OnGroup, OnFilterRes, OnAutoshow) return early. cancel is set by
        /// the Cancel button, polled by the extraction and checking callbacks, and reset by Busy.
        /// </summary>
        private bool ready, cancel;
        /// <summary>
        /// Result of the last finished run. It is null before the first run, and the exports, write
        /// tab and CSV refuse to work while it is null.
        /// </summary>
        private RunResult res;
        /// <summary>
        /// While false, closing the window only hides it, so Reopen can show it again with its
        /// tables and results intact.
        /// </summary>
        public bool ForceClose;
        /// <summary>
        /// Wraps a DataTable with per-column captions, widths and drop-down click handlers that
        /// OnGenColumn reads. The constructor takes flat triples of name, caption and type:
        /// ("h_key","key",typeof(string),"kind","Тип",typeof(string)) gives two columns. Add fills
        /// cells by position and turns null into DBNull. Columns whose names start with "h_" are
        /// never shown but keep keys and indices in the rows.
        /// </summary>
        private class Table { public DataTable Dt = new DataTable("t"); public Dictionary<string, string> Caps = new Dictionary<string, string>(); public Dictionary<string, object> Widths = new Dictionary<string, object>(); public Dictionary<string, RoutedEventHandler> Drops = new Dictionary<string, RoutedEventHandler>(); public Table(params object[] cols) { for (int i = 0; i < cols.Length; i += 3) { Dt.Columns.Add(new DataColumn((string)cols[i], (Type)cols[i + 2])); Caps[(string)cols[i]] = (string)cols[i + 1]; } } public void Add(params object[] values) { var r = Dt.NewRow(); for (int i = 0; i < values.Length; i++) r[i] = values[i] ?? DBNull.Value; Dt.Rows.Add(r); } }
        /// <summary>
        /// Keyed by DataGrid.Name and filled by Bind, so OnGenColumn can find the Table of the grid
        /// that is generating columns.
        /// </summary>
        private readonly Dictionary<string, Table> tables = new Dictionary<string, Table>();
        private List<ModelInfo> models = new List<ModelInfo>();
        private Dictionary<string, IdsFile> idsFiles = new Dictionary<string, IdsFile>();
        private Dictionary<string, Mapping> mappings = new Dictionary<string, Mapping>();
        /// <summary>
        /// Maps each IDS path to the titles of the models it checks. It is keyed by Title, not Key,
        /// so models with the same title share one assignment. SaveCfg stores it in cfg.Assign.
        /// </summary>
        private Dictionary<string, HashSet<string>> assign = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Model Key to the state of its «Проверки» checkbox. SyncQFlags copies it out of the
        /// matrix rows before the matrix is rebuilt, so edits survive a rebuild.
        /// </summary>
        private readonly Dictionary<string, bool> qFlags = new Dictionary<string, bool>();
        /// <summary>
        /// Maps the run-unique model name (see UniqFor in OnRun) to its model. It is rebuilt by
        /// each run and used to resolve Item.Model and record names when selecting or writing.
        /// </summary>
        private Dictionary<string, ModelInfo> modelByName = new Dictionary<string, ModelInfo>();
        private List<Item> curItems = new List<Item>();
        private List<ExportConfig> exportCfgs = new List<ExportConfig>();
        /// <summary>
        /// Keyed by category source, custom file, export config name and document title. Each entry
        /// holds the category table and its description. It is cleared whenever one of these
        /// choices changes.
        /// </summary>
        private readonly Dictionary<string, Tuple<Dictionary<string, string>, string>> catmapCache = new Dictionary<string, Tuple<Dictionary<string, string>, string>>();
        /// <summary>
        /// Mapping path to its error count, or null when the check threw.
        /// </summary>
        private readonly Dictionary<string, int?> mapErrCache = new Dictionary<string, int?>();
        private List<Finding> findings = new List<Finding>();
        /// <summary>
        /// Type groups of the selected specification while grouping by type. It is null in element
        /// mode, which is how RowItems and OnItemSelected tell the two layouts apart.
        /// </summary>
        private List<TypeGroup> curGroups;
        private ReportMeta runMeta = new ReportMeta();
        /// <summary>
        /// Kept false while the export panel combos are refilled, so their SelectionChanged
        /// handlers neither save nor recompute findings for values set by code.
        /// </summary>
        private bool readyExport;
        /// <summary>
        /// Holds the user's "clear old values" choice while the checkbox is forced off in
        /// existing-parameter mode, so OnPmode can restore it and OnWrite can save it.
        /// </summary>
        private bool clearPref;

        /// <summary>
        /// The order matters here. LoadFiles runs before RefreshModels because RefreshModels checks
        /// model mapping paths against the loaded mappings and idsFiles. ready is set only after
        /// every panel is filled, and tabSetup is checked after that so OnTab really shows the
        /// setup panel.
        /// </summary>
        public MainWindow(UIApplication app)
        {
            uiapp = app;
            InitializeComponent();
            cfg = Config.Load();
            try
            {
                // Shrinks the window to the work area minus 40 px. On a 1366 px wide screen a 1500
                // px window becomes 1326 px, and MinWidth is lowered so it never exceeds the new
                // width. Failures are ignored and the XAML size is kept.
                var wa = SystemParameters.WorkArea;
                this.Width = Math.Min(this.Width, wa.Width - 40);
                this.Height = Math.Min(this.Height, wa.Height - 40);
                this.MinWidth = Math.Min(this.MinWidth, this.Width);
            }
            catch (Exception) { }
            try { logoImg.Source = App.Png("logo.png"); } catch (Exception) { }

            // The three grids share OnGenColumn, which tells them apart by looking up each grid's
            // Table by its Name.
            foreach (var g in new[] { matrixGrid, resGrid, itemsGrid }) g.AutoGeneratingColumn += OnGenColumn;
            foreach (var d in new[] { resGrid, itemsGrid }) AddCopyMenu(d);

            LoadFiles();
            InitQualityPanel();
            RefreshModels();
            InitExportPanel();
            InitWritePanel();
            ready = true;
            tabSetup.IsChecked = true;
            UpdateRunHint();
        }

        /// <summary>
        /// Unless ForceClose is set, closing is cancelled and the window is only hidden.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!ForceClose) { e.Cancel = true; Hide(); return; }
            base.OnClosing(e);
        }

        /// <summary>
        /// Called with a fresh UIApplication when the hidden window is shown again. A failed model
        /// refresh is ignored, so the old model list stays. The typed parameter name is passed back
        /// in so refilling the combo does not lose it.
        /// </summary>
        public void Reopen(UIApplication app)
        {
            uiapp = app;
            try { RefreshModels(); } catch (Exception) { }
            // Export settings, findings and text parameters are read again from the active document.
            catmapCache.Clear();
            InitExportPanel();
            FillParamCombo(paramCombo.Text ?? "");
        }

        /// <summary>
        /// Pushes a nested dispatcher frame that ends once a Background-priority item runs, so
        /// queued rendering and input (for example a Cancel click) are processed during long
        /// synchronous work on the UI thread. Status and Busy call it after each update.
        /// </summary>
        private static void DoEvents()
        {
            var f = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => f.Continue = false));
            Dispatcher.PushFrame(f);
        }

        // ------------------------------------------------------------------
        // Таблицы
        // ------------------------------------------------------------------

        private void OnGenColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            Table t;
            if (!tables.TryGetValue(((FrameworkElement)sender).Name, out t)) return;
            var name = e.PropertyName;
            // Columns prefixed "h_" hold indices or keys that handlers read from the row; they are
            // never shown.
            if (name.StartsWith("h_", StringComparison.Ordinal)) { e.Cancel = true; return; }
            string header; var cap = t.Caps.TryGetValue(name, out header) ? header : name;
            RoutedEventHandler drop;
            // Columns listed in Drops become a button styled DropCell that shows the cell text.
            // Its click opens a menu (OnMapDrop or OnIdsDrop) that reads its row from the button's
            // DataContext.
            if (t.Drops.TryGetValue(name, out drop))
            {
                var f = new FrameworkElementFactory(typeof(Button));
                f.SetValue(FrameworkElement.StyleProperty, FindResource("DropCell"));
                f.SetBinding(ContentControl.ContentProperty, new Binding(name));
                f.AddHandler(ButtonBase.ClickEvent, drop);
                e.Column = new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = f }, SortMemberPath = name };
            }
            else if (e.PropertyType == typeof(bool))
            {
                // Bool columns become a two-way CheckBox template with PropertyChanged updates, so
                // a click reaches the DataRow at once, where SyncQFlags reads it.
                var f = new FrameworkElementFactory(typeof(CheckBox));
                f.SetBinding(ToggleButton.IsCheckedProperty, new Binding(name) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                f.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                f.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                e.Column = new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = f }, SortMemberPath = name };
            }
            var col = e.Column;
            // A single underscore in a header would be taken as an access-key marker and hidden,
            // so it is doubled to show literally. CopyGrid turns "__" back into "_".
            col.Header = cap.Replace("_", "__");
            // Plain generated columns are read-only. Template columns stay editable so their
            // checkboxes and buttons keep working.
            if (!(col is DataGridCheckBoxColumn) && !(col is DataGridTemplateColumn)) col.IsReadOnly = true;
            object w;
            if (t.Widths.TryGetValue(name, out w))
            {
                var ws = w as string;
                if (ws != null && ws == "*")
                {
                    col.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                    col.MinWidth = 280;
                    var tc = col as DataGridTextColumn;
                    if (tc != null)
                    {
                        var st = new Style(typeof(TextBlock));
                        st.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
                        st.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2, 4, 2, 4)));
                        tc.ElementStyle = st;
                    }
                }
                else col.Width = new DataGridLength(Convert.ToDouble(w, Inv));
            }
        }

        private void AddCopyMenu(DataGrid g)
        {
            // IncludeHeader makes the grid's own Ctrl+C copy the header row as well.
            g.ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;
            var menu = new ContextMenu();
            var item = new MenuItem { Header = "Копировать выделенные строки" };
            item.Click += (s, e) => CopyGrid(g, false);
            var itemAll = new MenuItem { Header = "Копировать всю таблицу" };
            itemAll.Click += (s, e) => CopyGrid(g, true);
            menu.Items.Add(item);
            menu.Items.Add(itemAll);
            g.ContextMenu = menu;
        }

        private void CopyGrid(DataGrid g, bool all)
        {
            try
            {
                // Builds tab-separated text: one header line with the visible columns' captions,
                // then one line per row. Each cell is looked up by the column's SortMemberPath. A
                // column with no path, or a path the table lacks, gives an empty cell.
                var view = g.ItemsSource as DataView;
                if (view == null) return;
                var cols = g.Columns.Where(c => c.Visibility == Visibility.Visible).ToList();
                var names = cols.Select(c => c.SortMemberPath).ToList();
                var sb = new StringBuilder();
                sb.AppendLine(string.Join("\t", cols.Select(c => Convert.ToString(c.Header, Inv).Replace("__", "_"))));
                // With all set, rows follow the view's current sort order; otherwise only the
                // selected rows are copied.
                var rows = all ? view.Cast<object>() : g.SelectedItems.Cast<object>();
                foreach (var o in rows)
                {
                    var rv = o as DataRowView;
                    if (rv == null) continue;
                    // Tabs and line breaks inside values become spaces, so each row stays one line
                    // when pasted into a spreadsheet.
                    sb.AppendLine(string.Join("\t", names.Select(n =>
                        string.IsNullOrEmpty(n) || !rv.Row.Table.Columns.Contains(n) ? "" : Convert.ToString(rv[n], Inv).Replace("\t", " ").Replace("\r", " ").Replace("\n", " "))));
                }
                Clipboard.SetText(sb.ToString());
                Status("Скопировано в буфер обмена — вставьте в Excel или письмо");
            }
            catch (Exception ex) { Status("Не удалось скопировать: " + ex.Message); }
        }

        private void Bind(DataGrid grid, Table t)
        {
            // The Table is registered before ItemsSource is set because setting ItemsSource starts
            // column generation, and OnGenColumn must already find it.
            tables[grid.Name] = t;
            grid.ItemsSource = t.Dt.DefaultView;
        }

        private void Status(string text, double? frac = null)
        {
            statusLbl.Text = text;
            // frac is a 0–1 fraction scaled and clamped to the 0–100 bar: 0.45 gives 45, and 1.3
            // gives 100. The bar is left as it is when frac is null.
            if (frac != null) progress.Value = Math.Max(0, Math.Min(100, frac.Value * 100));
            DoEvents();
        }

        private void Busy(bool on)
        {
            // cancel is cleared both when work starts and when it ends, so an old Cancel click
            // cannot stop the next run.
            btnRun.IsEnabled = btnWrite.IsEnabled = !on;
            btnCancel.IsEnabled = on;
            cancel = false;
            if (!on) progress.Value = 0;
            DoEvents();
        }

        private void OnCancel(object s, RoutedEventArgs e) { cancel = true; Status("Отмена…"); }

        private bool ShowOpen(OpenFileDialog dlg)
        {
            // The folder of the chosen file is remembered in cfg.LastDir and persisted at the next
            // SaveCfg.
            if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir)) dlg.InitialDirectory = cfg.LastDir;
            if (!dlg.ShowDialog(this).GetValueOrDefault()) return false;
            cfg.LastDir = Path.GetDirectoryName(dlg.FileName);
            return true;
        }

        private void Msg(string text) { MessageBox.Show(this, text, "IXTATIX"); }
        private bool Ask(string text) { return MessageBox.Show(this, text, "IXTATIX", MessageBoxButton.YesNo) == MessageBoxResult.Yes; }

        // ------------------------------------------------------------------
        // Вкладки и кнопки
        // ------------------------------------------------------------------

        private void OnTab(object s, RoutedEventArgs e)
        {
            if (!ready) return;
            panelSetup.Visibility = tabSetup.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
            panelRes.Visibility = tabRes.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
            panelWrite.Visibility = tabWrite.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
            if (tabWrite.IsChecked.GetValueOrDefault()) UpdateWriteInfo();
        }

        private void OnDonate(object s, RoutedEventArgs e)
        {
            // Opens the page through the shell. If that fails, the message includes the address so
            // the user can open it by hand.
            try { Process.Start(new ProcessStartInfo(DonateUrl) { UseShellExecute = true }); }
            catch (Exception ex) { Msg("Не удалось открыть браузер: " + ex.Message + "\n\n" + DonateUrl); }
        }

        /// <summary>
        /// Collapses every run of spaces, tabs and line breaks into one space: "a\n  b" becomes "a
        /// b", and null becomes "".
        /// </summary>
        private static string OneLine(string s) { return string.Join(" ", (s ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)); }

        // ------------------------------------------------------------------
        // Файлы: IDS и маппинг
        // ------------------------------------------------------------------

        private void LoadFiles()
        {
            // Rebuilds idsFiles and mappings from the paths in cfg. A file that fails to load is
            // reported and removed from cfg's lists, so later saves drop it. assign is rebuilt
            // only for IDS paths that loaded, from the sets stored in cfg.Assign.
            var failed = new List<string>();
            idsFiles = new Dictionary<string, IdsFile>();
            foreach (var p in cfg.IdsPaths.ToList())
            {
                try { idsFiles[p] = Ids.Load(p); }
                catch (Exception ex) { failed.Add(Path.GetFileName(p) + ": " + ex.Message); }
            }
            mappings = new Dictionary<string, Mapping>();
            foreach (var p in cfg.MappingPaths.ToList())
            {
                try { mappings[p] = Mapping.Load(p); }
                catch (Exception ex) { failed.Add(Path.GetFileName(p) + ": " + ex.Message); }
            }
            cfg.IdsPaths = cfg.IdsPaths.Where(idsFiles.ContainsKey).ToList();
            cfg.MappingPaths = cfg.MappingPaths.Where(mappings.ContainsKey).ToList();
            assign = cfg.IdsPaths.ToDictionary(p => p, p => { List<string> v; return new HashSet<string>(cfg.Assign.TryGetValue(p, out v) ? v : new List<string>()); });
            FillIdsList();
            FillMappingList();
            if (failed.Count > 0) Status("Не удалось загрузить: " + string.Join("; ", failed));
        }

        /// <summary>
        /// Copies UI state into cfg before saving, in order. First the matrix checkboxes go into
        /// qFlags, then each model's flag is stored by Title in cfg.QModels. Next the quality panel
        /// is read, then assignments are stored with titles sorted ordinally, and finally each
        /// model's mapping is stored by title, or removed when empty.
        /// </summary>
        private void SaveCfg()
        {
            SyncQFlags();
            foreach (var mi in models)
            {
                bool q;
                if (qFlags.TryGetValue(mi.Key, out q)) cfg.QModels[mi.Title] = q;
            }
            ReadQualityPanel();
            cfg.Assign = assign.ToDictionary(kv => kv.Key, kv => kv.Value.OrderBy(x => x, StringComparer.Ordinal).ToList());
            foreach (var mi in models)
            {
                if (!string.IsNullOrEmpty(mi.MappingPath)) cfg.ModelMapping[mi.Title] = mi.MappingPath;
                else cfg.ModelMapping.Remove(mi.Title);
            }
            cfg.Save();
        }

        private void FillIdsList()
        {
            idsList.Items.Clear();
            // List positions equal cfg.IdsPaths positions; OnIdsListSel and OnRemoveIds rely on
            // that to turn a selected index into a path.
            foreach (var p in cfg.IdsPaths) idsList.Items.Add(idsFiles[p].Label + "  ·  " + idsFiles[p].Specs.Count + " спец.");
            idsInfo.Text = cfg.IdsPaths.Count > 0 ? "" : "Добавьте один или несколько IDS-файлов (*.ids).";
        }

        private void OnIdsListSel(object s, SelectionChangedEventArgs e)
        {
            int i = idsList.SelectedIndex;
            if (i < 0 || i >= cfg.IdsPaths.Count) return;
            var path = cfg.IdsPaths[i];
            var f = idsFiles[path];
            var n = f.GetNeeds();
            // Классы в IDS пишутся по-английски (IfcWall). Показываем их так, как
            // смотрят в IDS, а не так, как встречается в тексте спецификаций
            // (IFCWALL) — пользователь ищет в нём те же слова, что в файле.
            string kinds;
            // A null class set means the IDS does not limit which classes it checks.
            if (n.Classes == null) kinds = "любые";
            else
            {
                var all = n.Classes.Select(c => c.StartsWith("IFC", StringComparison.Ordinal)
                    ? "Ifc" + c.Substring(3) : c).OrderBy(x => x, StringComparer.Ordinal).ToList();
                // Shows at most 8 sorted names and counts the rest: with 11 classes the first 8
                // are listed, followed by " и ещё 3".
                kinds = string.Join(", ", all.Take(8)) + (all.Count > 8 ? " и ещё " + (all.Count - 8) : "");
            }
            // Counts the specifications with at least one unsupported part, which the checker
            // cannot fully evaluate.
            int part = f.Specs.Count(x => x.Unsupported.Count > 0);
            idsInfo.Text = (string.IsNullOrEmpty(f.Title) ? f.Label : f.Title) + "\n" + path + "\nКлассы: " + kinds
                + (part > 0 ? "\nЧастично не проверяются: " + part + " спец. (partOf и т. п.)" : "");
        }

        private void OnAddIds(object s, RoutedEventArgs e)
        {
            // Adding a path that is already listed reloads the file but keeps its model
            // assignments; only a new path gets an empty assignment set. A file that fails to load
            // is reported and the others are still added.
            var dlg = new OpenFileDialog { Title = "IDS-файлы", Filter = "IDS (*.ids;*.xml)|*.ids;*.xml|Все файлы (*.*)|*.*", Multiselect = true };
            if (!ShowOpen(dlg)) return;
            var failed = new List<string>();
            foreach (var f in dlg.FileNames)
            {
                IdsFile ids;
                try { ids = Ids.Load(f); }
                catch (Exception ex) { failed.Add(Path.GetFileName(f) + " — " + ex.Message); continue; }
                idsFiles[f] = ids;
                if (!cfg.IdsPaths.Contains(f)) { cfg.IdsPaths.Add(f); assign[f] = new HashSet<string>(); }
            }
            FillIdsList();
            RebuildMatrix();
            SaveCfg();
            if (failed.Count > 0) Msg("Не удалось загрузить:\n" + string.Join("\n", failed));
        }

        /// <summary>
        /// The path is also removed from cfg.Assign and assign, and the matrix is rebuilt so the
        /// IDS column no longer shows its label.
        /// </summary>
        private void OnRemoveIds(object s, RoutedEventArgs e)
        {
            int i = idsList.SelectedIndex;
            if (i < 0) { Msg("Выберите IDS-файл в списке."); return; }
            var path = cfg.IdsPaths[i];
            cfg.IdsPaths.RemoveAt(i);
            idsFiles.Remove(path);
            assign.Remove(path);
            cfg.Assign.Remove(path);
            FillIdsList();
            RebuildMatrix();
            SaveCfg();
        }

        private void OnReloadFiles(object s, RoutedEventArgs e)
        {
            // Saves first, so current assignments and checkbox flags are stored in cfg before
            // LoadFiles rebuilds everything from it. Models whose mapping file no longer loads
            // lose it, and DefaultMappings may then give them the only remaining file.
            SaveCfg();
            LoadFiles();
            foreach (var mi in models) if (!mappings.ContainsKey(mi.MappingPath)) mi.MappingPath = "";
            DefaultMappings();
            RebuildMatrix();
            Status("Файлы перечитаны: IDS " + idsFiles.Count + ", маппингов " + mappings.Count);
        }

        private void FillMappingList()
        {
            mappingList.Items.Clear();
            foreach (var p in cfg.MappingPaths) mappingList.Items.Add(Path.GetFileName(p));
            mappingInfo.Text = cfg.MappingPaths.Count > 0 ? "" : "Добавьте файл маппинга (набор свойств IFC, *.txt) — по нему параметры Revit превращаются в свойства IFC.";
        }

        private void OnMappingSel(object s, SelectionChangedEventArgs e)
        {
            int i = mappingList.SelectedIndex;
            if (i < 0 || i >= cfg.MappingPaths.Count) return;
            var path = cfg.MappingPaths[i];
            var m = mappings[path];
            var info = path + "\n" + m.Summary();
            if (m.Warnings.Count > 0) info += "\nЗамечаний при разборе: " + m.Warnings.Count + " (первое: " + m.Warnings[0] + ")";
            mappingInfo.Text = info;
        }

        /// <summary>
        /// Unlike the IDS handlers, this refreshes only the mapping and IDS cells with
        /// RefreshMatrixMapping, so checkbox states and rows stay as they are.
        /// </summary>
        private void OnAddMapping(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Файл маппинга (набор свойств IFC)", Filter = "Текстовые файлы (*.txt)|*.txt|Все файлы (*.*)|*.*", Multiselect = true };
            if (!ShowOpen(dlg)) return;
            var failed = new List<string>();
            foreach (var f in dlg.FileNames)
            {
                try { mappings[f] = Mapping.Load(f); }
                catch (Exception ex) { failed.Add(Path.GetFileName(f) + " — " + ex.Message); continue; }
                // Dropping the cached count makes the next MappingErrors call check the newly
                // loaded file.
                mapErrCache.Remove(f);   // the file may have been fixed since it was counted
                if (!cfg.MappingPaths.Contains(f)) cfg.MappingPaths.Add(f);
            }
            FillMappingList();
            DefaultMappings();
            RefreshMatrixMapping();
            SaveCfg();
            if (failed.Count > 0) Msg("Не удалось загрузить:\n" + string.Join("\n", failed));
        }

        private void OnRemoveMapping(object s, RoutedEventArgs e)
        {
            int i = mappingList.SelectedIndex;
            if (i < 0) { Msg("Выберите файл маппинга в списке."); return; }
            var path = cfg.MappingPaths[i];
            cfg.MappingPaths.RemoveAt(i);
            mappings.Remove(path);
            foreach (var mi in models) if (mi.MappingPath == path) mi.MappingPath = "";
            FillMappingList();
            DefaultMappings();
            RefreshMatrixMapping();
            SaveCfg();
        }

        /// <summary>
        /// Only when exactly one mapping file is loaded does every model without a mapping get it.
        /// With none or with several, models keep their empty choice.
        /// </summary>
        private void DefaultMappings()
        {
            if (cfg.MappingPaths.Count == 1)
                foreach (var mi in models) if (string.IsNullOrEmpty(mi.MappingPath)) mi.MappingPath = cfg.MappingPaths[0];
        }

        /// <summary>
        /// Returns null when the path is empty or not among the loaded mappings; OnRun treats null
        /// as "no mapping chosen".
        /// </summary>
        private Mapping MappingFor(ModelInfo mi) { Mapping m; return string.IsNullOrEmpty(mi.MappingPath) || !mappings.TryGetValue(mi.MappingPath, out m) ? null : m; }
        private string MappingLabel(ModelInfo mi) { return MappingFor(mi) != null ? Path.GetFileName(mi.MappingPath) : NotSet; }
        private string IdsLabel(ModelInfo mi)
        {
            // Lists, in cfg.IdsPaths order, the labels of IDS files whose assignment contains this
            // model's title.
            var names = cfg.IdsPaths.Where(p => { HashSet<string> st; return assign.TryGetValue(p, out st) && st.Contains(mi.Title); }).Select(p => idsFiles[p].Label).ToList();
            return names.Count > 0 ? string.Join(", ", names) : NotSet;
        }

        // ------------------------------------------------------------------
        // Таблица «модели»
        // ------------------------------------------------------------------

        private void RefreshModels()
        {
            // Each model's mapping is chosen by priority. First comes the previous choice for the
            // same model Key, then the one remembered for its Title in cfg.ModelMapping, then
            // cfg.LastMapping. A path that is not loaded is dropped at each stage. If listing
            // models fails, the old list and matrix are kept.
            var oldMaps = models.ToDictionary(m => m.Key, m => m.MappingPath);
            try { models = Extract.ListModels(uiapp); }
            catch (Exception ex) { Msg("Не удалось получить список моделей: " + ex.Message); return; }
            foreach (var mi in models)
            {
                string keep, remembered;
                mi.MappingPath = oldMaps.TryGetValue(mi.Key, out keep) && !string.IsNullOrEmpty(keep) ? keep
                    : (cfg.ModelMapping.TryGetValue(mi.Title, out remembered) ? remembered : "");
                if (!string.IsNullOrEmpty(mi.MappingPath) && !mappings.ContainsKey(mi.MappingPath)) mi.MappingPath = "";
                if (string.IsNullOrEmpty(mi.MappingPath) && mappings.ContainsKey(cfg.LastMapping)) mi.MappingPath = cfg.LastMapping;
            }
            // Reads the checkboxes before new rows are made, so unsaved ticks survive. New models
            // take their flag from cfg.QModels by title, or default to on only for the host model.
            SyncQFlags();
            foreach (var mi in models)
            {
                if (!qFlags.ContainsKey(mi.Key))
                {
                    bool stored;
                    qFlags[mi.Key] = cfg.QModels.TryGetValue(mi.Title, out stored) ? stored : mi.Kind == "host";
                }
            }
            // Основной модели без IDS назначаются IDS-файлы, выбранные в прошлый раз
            var host = models.FirstOrDefault(m => m.Kind == "host");
            // This applies only when no IDS file is assigned to the host title yet. Paths in
            // cfg.LastIds that are no longer loaded are skipped.
            if (host != null && !assign.Values.Any(st => st.Contains(host.Title)))
                foreach (var p in cfg.LastIds)
                    if (idsFiles.ContainsKey(p)) { HashSet<string> st; if (!assign.TryGetValue(p, out st)) assign[p] = st = new HashSet<string>(); st.Add(host.Title); }
            DefaultMappings();
            RebuildMatrix();
        }

        private void OnRefreshModels(object s, RoutedEventArgs e) { RefreshModels(); Status("Моделей: " + models.Count); }

        /// <summary>
        /// Reads the «Проверки» column back into qFlags by the hidden model key; DBNull cells fail
        /// the bool test and are skipped.
        /// </summary>
        private void SyncQFlags()
        {
            Table t;
            if (!tables.TryGetValue("matrixGrid", out t)) return;
            foreach (DataRow row in t.Dt.Rows)
            {
                var v = row["chk"];
                if (v is bool) qFlags[(string)row["h_key"]] = (bool)v;
            }
        }

        private void RebuildMatrix()
        {
            SyncQFlags();
            // h_key is hidden but holds the model Key that RowModel, SyncQFlags and
            // RefreshMatrixMapping use to find the model behind a row.
            var t = new Table("h_key", "key", typeof(string), "kind", "Тип", typeof(string), "title", "Модель", typeof(string),
                              "parent", "Вложена в", typeof(string), "map", "Файл маппинга", typeof(string), "ids", "IDS-файлы", typeof(string),
                              "chk", "Проверки", typeof(bool));
            t.Widths = new Dictionary<string, object> { ["kind"] = 80, ["title"] = 260, ["parent"] = 130, ["map"] = 230, ["ids"] = "*", ["chk"] = 90 };
            t.Drops = new Dictionary<string, RoutedEventHandler> { ["map"] = OnMapDrop, ["ids"] = OnIdsDrop };
            foreach (var mi in models)
            {
                bool q;
                // Rows follow the order of models. «Вложена в» is filled only for links, and a
                // model missing from qFlags gets the host-only default.
                t.Add(mi.Key, mi.DisplayKind, mi.Title, mi.Kind == "link" ? mi.ParentTitle : "", MappingLabel(mi), IdsLabel(mi),
                      qFlags.TryGetValue(mi.Key, out q) ? q : mi.Kind == "host");
            }
            Bind(matrixGrid, t);
            UpdateRunHint();
        }

        private void RefreshMatrixMapping()
        {
            Table t;
            if (!tables.TryGetValue("matrixGrid", out t)) return;
            // Updates cells in place by key instead of rebuilding, which keeps the grid's sort,
            // selection and checkbox edits.
            var byKey = models.ToDictionary(m => m.Key);
            foreach (DataRow row in t.Dt.Rows)
            {
                ModelInfo mi;
                if (byKey.TryGetValue((string)row["h_key"], out mi)) { row["map"] = MappingLabel(mi); row["ids"] = IdsLabel(mi); }
            }
            UpdateRunHint();
        }

        private ModelInfo RowModel(object sender, out DataRowView row)
        {
            // sender is the drop button inside the cell; its DataContext is the row's DataRowView.
            // Returns null when there is no row or no model has that key.
            row = (sender as FrameworkElement)?.DataContext as DataRowView;
            if (row == null) return null;
            var key = row["h_key"] as string;
            return models.FirstOrDefault(m => m.Key == key);
        }

        private static MenuItem MenuItemOf(string text, bool? isChecked = null, bool enabled = true)
        {
            // The header is a TextBlock rather than a string, so underscores in file names are not
            // taken as access keys. A non-null isChecked makes the item checkable.
            var item = new MenuItem { Header = new System.Windows.Controls.TextBlock { Text = text }, IsEnabled = enabled };
            if (isChecked != null) { item.IsCheckable = true; item.IsChecked = isChecked.Value; }
            return item;
        }
        private static void OpenMenu(FrameworkElement sender, ContextMenu menu)
        {
            // Меню не уже ячейки
            menu.PlacementTarget = sender; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.MinWidth = sender.ActualWidth; menu.IsOpen = true;
        }

        private void OnMapDrop(object sender, RoutedEventArgs e)
        {
            DataRowView row;
            var m = RowModel(sender, out row);
            if (m == null) return;
            var menu = new ContextMenu();
            if (cfg.MappingPaths.Count == 0) menu.Items.Add(MenuItemOf("Сначала добавьте файл маппинга справа", null, false));
            foreach (var p in cfg.MappingPaths)
            {
                var item = MenuItemOf(Path.GetFileName(p), p == m.MappingPath);
                var path = p;
                // Picking a file sets the model's mapping and cfg.LastMapping (the fallback
                // RefreshModels uses), updates the cell directly and saves.
                item.Click += (s2, a2) => { m.MappingPath = path; cfg.LastMapping = path; row["map"] = MappingLabel(m); SaveCfg(); };
                menu.Items.Add(item);
            }
            OpenMenu((FrameworkElement)sender, menu);
        }

        private void OnIdsDrop(object sender, RoutedEventArgs e)
        {
            DataRowView row;
            var m = RowModel(sender, out row);
            if (m == null) return;
            var menu = new ContextMenu();
            if (cfg.IdsPaths.Count == 0) menu.Items.Add(MenuItemOf("Сначала добавьте IDS-файлы справа", null, false));
            foreach (var p in cfg.IdsPaths)
            {
                var f = idsFiles[p];
                HashSet<string> st;
                var item = MenuItemOf(f.Label + "  (" + f.Specs.Count + " спец.)",
                    assign.TryGetValue(p, out st) && st.Contains(m.Title));
                item.StaysOpenOnClick = true;   // можно отметить несколько файлов подряд
                var path = p;
                // For a checkable item WPF flips IsChecked before raising Click, so the handler
                // reads the new state. cfg.LastIds becomes the full list of files now assigned to
                // this model; RefreshModels reuses it for a host without IDS.
                item.Click += (s2, a2) =>
                {
                    HashSet<string> st2;
                    if (!assign.TryGetValue(path, out st2)) assign[path] = st2 = new HashSet<string>();
                    if (((MenuItem)s2).IsChecked) st2.Add(m.Title); else st2.Remove(m.Title);
                    cfg.LastIds = cfg.IdsPaths.Where(x => { HashSet<string> q; return assign.TryGetValue(x, out q) && q.Contains(m.Title); }).ToList();
                    row["ids"] = IdsLabel(m);
                    SaveCfg();
                };
                menu.Items.Add(item);
            }
            OpenMenu((FrameworkElement)sender, menu);
        }

        private void UpdateRunHint()
        {
            // The hint depends on which of the two file lists is empty; only when both have files
            // does it describe the run itself.
            if (cfg.IdsPaths.Count == 0 && cfg.MappingPaths.Count == 0)
                runHint.Text = "Добавьте IDS-файлы и файл маппинга справа — или отметьте у моделей «Проверки».";
            else if (cfg.IdsPaths.Count == 0) runHint.Text = "Добавьте IDS-файлы справа.";
            else if (cfg.MappingPaths.Count == 0) runHint.Text = "Добавьте файл маппинга справа.";
            else runHint.Text = "Выберите для моделей файл маппинга и IDS-файлы (и/или отметьте «Проверки») и нажмите «Проверить».";
        }

        // ------------------------------------------------------------------
        // Проверка качества — параметры панели
        // ------------------------------------------------------------------

        private void InitQualityPanel()
        {
            chkQRooms.IsChecked = cfg.QRooms;
            chkQLevels.IsChecked = cfg.QLevels;
            chkQNames.IsChecked = cfg.QNames;
            rulesCombo.Items.Clear();
            foreach (var r in QualityRules.RulesList) rulesCombo.Items.Add(r[1]);
            // A rule key stored in cfg that is not in RulesList falls back to the first rule; an
            // unknown result filter falls back to the first button, "fail".
            int i = Array.FindIndex(QualityRules.RulesList, r => r[0] == cfg.StoreyRules);
            rulesCombo.SelectedIndex = i >= 0 ? i : 0;
            chkQOverrides.IsChecked = cfg.QOverrides;
            chkQTrust.IsChecked = cfg.QTrustClass;
            chkAutoShow.IsChecked = cfg.AutoShow;
            (cfg.GroupMode == "element" ? grpElem : grpType).IsChecked = true;
            int fi = Array.FindIndex(Flt, x => x[0] == cfg.ResFilter);
            FltButtons[fi >= 0 ? fi : 0].IsChecked = true;
        }

        private void ReadQualityPanel()
        {
            cfg.QRooms = chkQRooms.IsChecked.GetValueOrDefault();
            cfg.QLevels = chkQLevels.IsChecked.GetValueOrDefault();
            cfg.QNames = chkQNames.IsChecked.GetValueOrDefault();
            cfg.QOverrides = chkQOverrides.IsChecked.GetValueOrDefault();
            cfg.QTrustClass = chkQTrust.IsChecked.GetValueOrDefault();
            int i = rulesCombo.SelectedIndex;
            // A selection outside RulesList stores "agr".
            cfg.StoreyRules = i >= 0 && i < QualityRules.RulesList.Length ? QualityRules.RulesList[i][0] : "agr";
        }

        private QOpts QualityOpts()
        {
            // Reads the values from cfg, so the panel must first be copied in by ReadQualityPanel,
            // which SaveCfg calls.
            return new QOpts { Rooms = cfg.QRooms, Levels = cfg.QLevels, Names = cfg.QNames,
                Rules = cfg.StoreyRules, Overrides = cfg.QOverrides, TrustClass = cfg.QTrustClass };
        }

        // ------------------------------------------------------------------
        // Проверка
        // ------------------------------------------------------------------

        private void OnRun(object s, RoutedEventArgs e)
        {
            // Saving first also copies the quality panel and matrix checkboxes into cfg and
            // qFlags, which QualityOpts and the loop below read.
            SaveCfg();
            var qopt = QualityOpts();
            // Какие модели кому идут
            var pairs = new List<Tuple<ModelInfo, List<string>>>();
            var qmodels = new List<ModelInfo>();
            foreach (var mi in models)
            {
                // A model joins the IDS part when any IDS file lists its title, and the quality
                // part when some quality check is on and its flag is set. A model can be in both.
                var sel = cfg.IdsPaths.Where(p => { HashSet<string> st; return assign.TryGetValue(p, out st) && st.Contains(mi.Title); }).ToList();
                if (sel.Count > 0) pairs.Add(Tuple.Create(mi, sel));
                bool qon;
                if (qopt.Any && qFlags.TryGetValue(mi.Key, out qon) && qon) qmodels.Add(mi);
            }
            if (pairs.Count == 0 && qmodels.Count == 0)
            {
                Msg("Выберите IDS-файлы хотя бы для одной модели (столбец «IDS-файлы») или отметьте «Проверки» и хотя бы одну проверку справа.");
                return;
            }
            // Only models with IDS files need a mapping; quality-only models are not blocked.
            var missing = pairs.Where(x => MappingFor(x.Item1) == null).Select(x => x.Item1.Title).ToList();
            if (missing.Count > 0)
            {
                Msg("Не выбран файл маппинга для: " + string.Join(", ", missing) + ".\nВыберите его в столбце «Файл маппинга».");
                return;
            }

            Busy(true);
            var scope = CurScope();
            // A cancelled or failed run puts the last finished run's results back, as the grid shows them.
            var lastRes = res; var lastNames = modelByName;
            try
            {
                var used = new HashSet<string>();
                var uniqOf = new Dictionary<string, string>();
                modelByName = new Dictionary<string, ModelInfo>();
                // Gives each model Key a name unique within this run: two models titled "A" become
                // "A" and "A (2)". The name is registered in modelByName, and repeat calls for the
                // same Key return the same name, so IDS and quality results of one model merge
                // under it.
                string UniqFor(ModelInfo mi)
                {
                    string u;
                    if (!uniqOf.TryGetValue(mi.Key, out u))
                    {
                        u = mi.Title;
                        var v = 2;
                        while (used.Contains(u)) { u = mi.Title + " (" + v + ")"; v++; }
                        used.Add(u);
                        uniqOf[mi.Key] = u;
                        modelByName[u] = mi;
                    }
                    return u;
                }
                var built = new Dictionary<string, Model>();
                // At least 1, so the progress formula never divides by zero.
                int n = Math.Max(pairs.Count, 1);
                for (int k = 0; k < pairs.Count; k++)
                {
                    var mi = pairs[k].Item1;
                    var classes = new HashSet<string>(); bool any = false, mat = false, cls = false, guid = false;
                    foreach (var pth in pairs[k].Item2)
                    {
                        var need = idsFiles[pth].GetNeeds();
                        // Needs are merged across all files of the model. One file with no class
                        // limit turns off class filtering, and materials, classification or GUIDs
                        // are extracted if any file needs them.
                        if (need.Classes == null) any = true; else classes.UnionWith(need.Classes);
                        mat |= need.Material; cls |= need.Classification; guid |= need.Guid;
                    }
                    var map = MappingFor(mi);
                    var o = new ExtractOptions { Mapping = map, Classes = any ? null : classes, WithMaterials = mat,
                                                 WithClassification = cls, WithGuid = guid,
                                                 CategoryMap = Catmap(mi.Doc).Item1, Scope = scope.Item1 };
                    int kk = k;
                    // Extraction fills 0–60 % of the bar: model k of n at fraction fr reports
                    // (k+fr)/n*0.6, so k=1, n=2, fr=0.5 gives 0.45. kk fixes the index for the
                    // callback.
                    var recs = Extract.ExtractModel(mi, o, (msg, fr) => Status(msg, (kk + fr) / n * 0.6), () => cancel);
                    built[mi.Key] = new Model(UniqFor(mi), recs, null) { Mapping = map };
                }

                var checks = new List<Tuple<IdsFile, List<Model>>>();
                foreach (var pth in cfg.IdsPaths)
                {
                    // Each IDS file is checked against the built models assigned to it, in pairs
                    // order; files with no assigned model are skipped.
                    var list = pairs.Where(x => x.Item2.Contains(pth)).Select(x => built[x.Item1.Key]).ToList();
                    if (list.Count > 0) checks.Add(Tuple.Create(idsFiles[pth], list));
                }
                // Checking fills 60–100 % of the bar. res is null when no IDS check ran, and the
                // quality results are then merged into it.
                res = checks.Count > 0 ? Ids.Run(checks, (msg, fr) => Status(msg, 0.6 + 0.4 * fr), () => cancel) : null;
                if (qmodels.Count > 0)
                {
                    var qdata = new List<Tuple<string, QData>>();
                    foreach (var mi in qmodels)
                    {
                        Status("Проверки модели: " + mi.Title);
                        // Cancel is polled between models. CancelledByUser, like the checker's
                        // CancelledException, is caught below and restores the previous results.
                        if (cancel) throw new CancelledByUser();
                        qdata.Add(Tuple.Create(UniqFor(mi), Quality.Collect(mi.Doc, qopt, Catmap(mi.Doc).Item1)));
                    }
                    res = QualityRules.Merge(res, QualityRules.Run(qdata, qopt));
                }
            }
            catch (Exception ex) when (ex is CancelledByUser || ex is CancelledException) { res = lastRes; modelByName = lastNames; Status("Отменено"); return; }
            catch (Exception ex) { res = lastRes; modelByName = lastNames; Status("Ошибка"); Msg("Непредвиденная ошибка: " + ex.Message); return; }
            finally { Busy(false); }

            // Built only after a successful run. Models are the run-unique names, and Findings are
            // the export-setting findings last computed by UpdateFindings.
            runMeta = new ReportMeta
            {
                Title = "Проверка модели «" + HostDoc.Title + "» по IDS",
                Date = DateTime.Now.ToString("dd.MM.yyyy HH:mm", Inv),
                Models = modelByName.Keys.OrderBy(x => x, StringComparer.Ordinal).ToList(),
                Ids = res.Results.Select(r => r.Ids).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList(),
                Mapping = string.Join("; ", pairs.Select(x => x.Item1.MappingPath).Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x, StringComparer.Ordinal)),
                Scope = scope.Item2, Catmap = Catmap(HostDoc).Item2,
                Findings = findings.Select(f => Tuple.Create(f.Sev, f.Text)).ToList(),
            };
            ShowResults();
            Status("Готово: проверено элементов " + res.Checked + ", с ошибками " + res.FailedCount
                   + "; спецификаций с ошибками " + res.SpecsFailed + " из " + res.Applicable);
            tabRes.IsChecked = true;
        }

        /// <summary>
        /// Same order as Flt, so an index here matches an index there.
        /// </summary>
        private RadioButton[] FltButtons { get { return new[] { fltFail, fltOk, fltNa, fltAll }; } }
        /// <summary>
        /// Returns "fail" when no button is checked.
        /// </summary>
        private string CurFlt() { for (int i = 0; i < FltButtons.Length; i++) if (FltButtons[i].IsChecked.GetValueOrDefault()) return Flt[i][0]; return "fail"; }

        private void ShowResults()
        {
            if (res == null) return;
            var flt = CurFlt();
            cfg.ResFilter = flt;
            var q = (resFilter.Text ?? "").Trim().ToLowerInvariant();
            // The IDS column appears only when the results come from more than one IDS file.
            bool multi = res.Results.Select(r => r.Ids).Distinct().Count() > 1;
            var cnt = new Dictionary<string, int> { { "fail", 0 }, { "ok", 0 }, { "na", 0 }, { "all", res.Results.Count } };
            // Counts use all results, not the filtered rows. "unchecked" is counted as "na", and
            // "all" is the total, so with 3 fail, 5 ok and 2 unchecked the buttons show 3, 5, 2
            // and 10.
            foreach (var r in res.Results) { var st = Report.StatusOf(r); var key = st == "unchecked" ? "na" : st; cnt[key]++; }
            var btns = FltButtons;
            for (int i = 0; i < btns.Length; i++) btns[i].Content = Flt[i][1] + "  " + cnt[Flt[i][0]];
            // h_i holds the index into res.Results, so OnSpecSelected finds the right result after
            // filtering or sorting.
            var cols = new List<object> { "h_i", "i", typeof(int), "st", "", typeof(string) };
            if (multi) cols.AddRange(new object[] { "ids", "IDS", typeof(string) });
            cols.AddRange(new object[] { "name", "Спецификация", typeof(string), "total", "Проверено", typeof(int), "failed", "Ошибок", typeof(int) });
            var t = new Table(cols.ToArray());
            t.Widths = new Dictionary<string, object> { ["st"] = 36, ["ids"] = 150, ["name"] = 330, ["total"] = 95, ["failed"] = 80 };
            for (int i = 0; i < res.Results.Count; i++)
            {
                var r = res.Results[i];
                var st = Report.StatusOf(r);
                // Rows are filtered by status, with "na" also taking "unchecked", and then by a
                // lowercase substring of the spec name or IDS label.
                if (flt != "all" && st != flt && !(flt == "na" && st == "unchecked")) continue;
                if (q.Length > 0 && !r.Name.ToLowerInvariant().Contains(q) && !r.Ids.ToLowerInvariant().Contains(q)) continue;
                var vals = new List<object> { i, st == "fail" ? "✗" : st == "ok" ? "✓" : "–" };
                if (multi) vals.Add(r.Ids);
                vals.AddRange(new object[] { Ids.SpecTitle(r.Name), r.Total, r.Failed });
                t.Add(vals.ToArray());
            }
            Bind(resGrid, t);
            // Spec rows were replaced, so the element grid and hint are cleared until a spec is
            // picked again.
            itemsGrid.ItemsSource = null;
            hintBox.Visibility = Visibility.Collapsed;
            resSummary.Text = "ЭЛЕМЕНТОВ С ОШИБКАМИ: " + res.FailedCount + " из " + res.Checked + "  ·  СПЕЦИФИКАЦИЙ С ОШИБКАМИ: " + cnt["fail"] + " из " + res.Applicable;
        }

        private void OnFilterRes(object s, RoutedEventArgs e) { if (ready && res != null) ShowResults(); }
        /// <summary>
        /// Calling OnSpecSelected again rebuilds the element grid in the new grouping for the
        /// selected spec.
        /// </summary>
        private void OnGroup(object s, RoutedEventArgs e) { if (!ready) return; cfg.GroupMode = grpElem.IsChecked.GetValueOrDefault() ? "element" : "type"; if (res != null && resGrid.SelectedItem != null) OnSpecSelected(null, null); }
        private void OnAutoshow(object s, RoutedEventArgs e) { if (ready) cfg.AutoShow = chkAutoShow.IsChecked.GetValueOrDefault(); }

        private void OnSpecSelected(object s, SelectionChangedEventArgs e)
        {
            if (res == null) return;
            var row = resGrid.SelectedItem as DataRowView;
            if (row == null) return;
            // h_i is the index in res.Results, not the grid position.
            var r = res.Results[(int)row["h_i"]];
            curItems = r.Items;
            bool multi = curItems.Select(x => x.Model).Distinct().Count() > 1;
            Table t;
            if (grpType.IsChecked.GetValueOrDefault())
            {
                // In type mode there is one row per group from Report.GroupByType; h_k is the
                // group index that RowItems uses.
                curGroups = Report.GroupByType(curItems);
                var cols = new List<object> { "h_k", "k", typeof(int) };
                if (multi) cols.AddRange(new object[] { "model", "Модель", typeof(string) });
                cols.AddRange(new object[] { "type", "Тип", typeof(string), "cat", "Категория", typeof(string), "n", "Элементов", typeof(int), "probs", "Проблем", typeof(int), "kinds", "Какие", typeof(string) });
                t = new Table(cols.ToArray());
                t.Widths = new Dictionary<string, object> { ["model"] = 140, ["type"] = 230, ["cat"] = 120, ["n"] = 90, ["probs"] = 80 };
                for (int i = 0; i < curGroups.Count; i++)
                {
                    var g = curGroups[i];
                    var vals = new List<object> { i };
                    if (multi) vals.Add(g.Model);
                    vals.AddRange(new object[] { g.Type.Length > 0 ? g.Type : "—", g.Category, g.Ids.Count, g.Errs.Count, ErrDetail.Short(g.Errs) });
                    t.Add(vals.ToArray());
                }
            }
            else
            {
                curGroups = null;
                var cols = new List<object> { "h_k", "k", typeof(int) };
                if (multi) cols.AddRange(new object[] { "model", "Модель", typeof(string) });
                cols.AddRange(new object[] { "name", "Элемент", typeof(string), "cat", "Категория", typeof(string), "level", "Уровень", typeof(string), "probs", "Проблем", typeof(int), "kinds", "Какие", typeof(string) });
                t = new Table(cols.ToArray());
                t.Widths = new Dictionary<string, object> { ["model"] = 140, ["name"] = 240, ["cat"] = 120, ["level"] = 100, ["probs"] = 80 };
                // Element mode shows at most 20 000 rows, and the hint below says so. h_k is the
                // index in curItems.
                for (int i = 0; i < Math.Min(curItems.Count, 20000); i++)
                {
                    var x = curItems[i];
                    var vals = new List<object> { i };
                    if (multi) vals.Add(x.Model);
                    vals.AddRange(new object[] { x.Name, x.Category, x.Level, x.Errs.Count, ErrDetail.Short(x.Errs) });
                    t.Add(vals.ToArray());
                }
            }
            Bind(itemsGrid, t);

            var lines = new List<string>();
            if (!string.IsNullOrEmpty(r.Description)) lines.Add(OneLine(r.Description));
            if (!string.IsNullOrEmpty(r.Instructions)) lines.Add("Указания: " + OneLine(r.Instructions));
            lines.Add("Применяется к: " + r.Applicability + (r.Mandatory ? "  ·  обязательна" : ""));
            if (r.PerModel.Count > 1) lines.Add("По моделям: " + string.Join("; ", r.PerModel.Select(x => x.Model + " — " + x.Failed + "/" + x.Total)));
            foreach (var note in r.Notes) lines.Add("⚠ " + note);
            if (r.ErrorGroups.Count > 0) lines.Add("Чаще всего: " + r.ErrorGroups[0].Msg + " — " + r.ErrorGroups[0].Count + " эл.");
            // Shown only in element mode, because type groups are never capped.
            if (curGroups == null && curItems.Count > 20000) lines.Add("В таблице первые 20 000 из " + curItems.Count + " (в отчёт и в модель попадут все).");
            hintRich.Document = ErrDetail.Lines(Ids.SpecTitle(r.Name), lines);
            hintBox.Visibility = Visibility.Visible;
        }

        private List<Item> RowItems(DataRowView row)
        {
            int k = (int)row["h_k"];
            // An h_k outside the current list gives an empty list. A type row gives all items of
            // the group, an element row only its item.
            if (curGroups != null) return k < 0 || k >= curGroups.Count ? new List<Item>() : curGroups[k].Items;
            return k < 0 || k >= curItems.Count ? new List<Item>() : new List<Item> { curItems[k] };
        }

        private void OnItemSelected(object s, SelectionChangedEventArgs e)
        {
            var row = itemsGrid.SelectedItem as DataRowView;
            if (row == null || curItems.Count == 0) return;
            var items = RowItems(row);
            if (items.Count == 0) return;
            if (curGroups != null)
            {
                var g = curGroups[(int)row["h_k"]];
                // Type rows show the group's errors and element ids, element rows a single
                // element; both pass 200 to ErrDetail.Build.
                hintRich.Document = ErrDetail.Build(g.Type.Length > 0 ? g.Type : "—", new[] { g.Category, "элементов: " + g.Ids.Count }, g.Errs, g.Ids, 200);
            }
            else
            {
                var x = items[0];
                hintRich.Document = ErrDetail.Build(x.Name, new[] { x.Category, x.Ifc, x.Level }, x.Errs, new[] { x.Id }, 200);
            }
            hintBox.Visibility = Visibility.Visible;
            // With auto-show on, the elements are selected in Revit quietly, so errors give no
            // message box.
            if (chkAutoShow.IsChecked.GetValueOrDefault()) SelectItems(items, true);
        }

        private void OnSelectInRevit(object s, RoutedEventArgs e)
        {
            var rows = itemsGrid.SelectedItems.OfType<DataRowView>().ToList();
            if (rows.Count == 0) { Msg("Выберите строки в таблице элементов."); return; }
            // The window hides only when something was selected, so the user sees the selection in
            // Revit.
            if (SelectItems(rows.SelectMany(RowItems).ToList(), false)) Hide();
        }

        /// <summary>
        /// Host elements are collected as ElementIds, and elements of links as link references when
        /// Rvt.CanSelectLinked allows it. Items with an unknown model, an id that does not parse, a
        /// missing linked element or any other model kind are counted as skipped. If any host id
        /// was collected, only host ids are selected; references are used only when there are no
        /// host ids.
        /// </summary>
        private bool SelectItems(List<Item> items, bool quiet)
        {
            var uidoc = uiapp.ActiveUIDocument;
            var ids = new List<ElementId>();
            var refs = new List<Reference>();
            int skipped = 0;
            foreach (var it in items.ToList())
            {
                ModelInfo mi;
                if (it.Model == null || !modelByName.TryGetValue(it.Model, out mi)) { skipped++; continue; }
                long id;
                if (!long.TryParse(it.Id, out id)) { skipped++; continue; }
                if (mi.Kind == "host") { ids.Add(Rvt.EId(id)); continue; }
                if (mi.Kind == "link" && mi.LinkInstance != null && Rvt.CanSelectLinked)
                {
                    var el = mi.Doc.GetElement(Rvt.EId(id));
                    if (el != null) refs.Add(new Reference(el).CreateLinkReference(mi.LinkInstance));
                    else skipped++;
                    continue;
                }
                skipped++;
            }
            try
            {
                if (ids.Count > 0) { uidoc.Selection.SetElementIds(ids); uidoc.ShowElements(ids); }
                else if (refs.Count > 0) Rvt.SelectReferences(uidoc, refs);
            }
            catch (Exception ex) { if (!quiet) Msg("Не удалось выделить элементы: " + ex.Message); return false; }
            // Returns true when the Revit call succeeded and at least one id or reference was
            // collected.
            var msg = ids.Count > 0 ? "Выделено в активной модели: " + ids.Count : "Выделено из связи: " + refs.Count;
            if (skipped > 0) msg += " (пропущено " + skipped + " — элементы других открытых документов и вложенных связей выделить нельзя"
                                  + (Rvt.CanSelectLinked ? "" : "; в Revit 2019 — и элементы связей") + ")";
            Status(msg);
            return ids.Count > 0 || refs.Count > 0;
        }

        private string ReportPath(string ext, string title)
        {
            if (res == null) { Msg("Сначала выполните проверку."); return null; }
            // Characters invalid in file names become "_". Document "A:B" gives a default name
            // such as IDS_A_B_<date>_<time>.html.
            var docName = new string((uiapp.ActiveUIDocument.Document.Title ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            var dlg = new SaveFileDialog { Title = title, Filter = ext.ToUpperInvariant() + " (*." + ext + ")|*." + ext, FileName = "IDS_" + docName + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm", Inv) + "." + ext };
            if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir)) dlg.InitialDirectory = cfg.LastDir;
            if (!dlg.ShowDialog(this).GetValueOrDefault()) return null;
            return dlg.FileName;
        }

        private void OnReportHtml(object s, RoutedEventArgs e)
        {
            var path = ReportPath("html", "Сохранить отчёт HTML");
            if (path == null) return;
            // UTF-8 without BOM. Only file-access errors are caught. The saved report is then
            // opened in its default application, and failure to open is ignored.
            try { File.WriteAllText(path, Report.BuildHtml(res, runMeta), new UTF8Encoding(false)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Msg("Не удалось сохранить отчёт (файл занят или нет доступа к папке): " + ex.Message); return; }
            Status("Отчёт сохранён: " + path);
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch (Exception) { }
        }

        private void OnReportXlsx(object s, RoutedEventArgs e)
        {
            var path = ReportPath("xlsx", "Сохранить отчёт XLSX");
            if (path == null) return;
            // Only file-access errors are caught, such as a file still open in a spreadsheet.
            try { File.WriteAllBytes(path, Report.BuildXlsx(res, runMeta)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Msg("Не удалось сохранить (файл открыт в Excel?): " + ex.Message); return; }
            Status("Отчёт сохранён: " + path);
        }

        // ------------------------------------------------------------------
        // Подготовка в Revit — узнать, что пойдёт в проект, до проверки
        // ------------------------------------------------------------------

        private Document HostDoc { get { return uiapp.ActiveUIDocument.Document; } }

        private void InitExportPanel()
        {
            // The export combo's first item is a placeholder, so its index equals the config's
            // list index plus one. The stored name is selected if found, otherwise the first
            // config, or the placeholder when there is none. An unknown stored scope selects index
            // 1, "export".
            readyExport = false;
            try { exportCfgs = ExportCfgRvt.ReadConfigs(HostDoc); } catch (Exception) { exportCfgs = new List<ExportConfig>(); }
            exportCombo.Items.Clear();
            exportCombo.Items.Add(exportCfgs.Count > 0 ? "— не использовать —" : "— в проекте нет сохранённых настроек —");
            foreach (var c in exportCfgs) exportCombo.Items.Add(c.Name + "  ·  " + c.VersionTitle());
            int i = exportCfgs.FindIndex(c => c.Name == cfg.ExportConfig);
            exportCombo.SelectedIndex = i >= 0 ? i + 1 : (exportCfgs.Count > 0 ? 1 : 0);

            var view = HostDoc.ActiveView;
            scopeCombo.Items.Clear();
            // ActiveView can be null, and then the view scope caption has no view name.
            foreach (var sc in Scopes) scopeCombo.Items.Add(sc[0] == "view" && view != null ? sc[1] + " «" + view.Name + "»" : sc[1]);
            int j = Array.FindIndex(Scopes, x => x[0] == cfg.Scope);
            scopeCombo.SelectedIndex = j >= 0 ? j : 1;

            FillCatCombo();
            readyExport = true;
            UpdateFindings();
        }

        private void FillCatCombo()
        {
            catCombo.Items.Clear();
            // The "file" caption shows the chosen file name. A stored source of "file" without a
            // file, or an unknown source, falls back to "revit".
            foreach (var c in CatSrc) catCombo.Items.Add(c[0] == "file" ? (string.IsNullOrEmpty(cfg.CatmapFile) ? "Свой файл (кнопка «Файл…»)" : "Свой файл: " + Path.GetFileName(cfg.CatmapFile)) : c[1]);
            var s = Array.Exists(CatSrc, x => x[0] == cfg.CatmapSrc) ? cfg.CatmapSrc : "revit";
            if (s == "file" && string.IsNullOrEmpty(cfg.CatmapFile)) s = "revit";
            catCombo.SelectedIndex = Array.FindIndex(CatSrc, x => x[0] == s);
        }

        private ExportConfig CurExport()
        {
            int i = exportCombo.SelectedIndex;
            // Index 0 is the placeholder, so it returns null, and so does any index past the list.
            return i < 1 || i > exportCfgs.Count ? null : exportCfgs[i - 1];
        }

        private void OnExportCfg(object s, SelectionChangedEventArgs e)
        {
            if (!readyExport) return;
            // The name is stored rather than the index, so the choice survives changes to the
            // project's configs. The category cache is cleared because the host's table depends on
            // the selected config.
            cfg.ExportConfig = CurExport()?.Name ?? "";
            catmapCache.Clear();
            UpdateFindings();
            SaveCfg();
        }

        private void OnScope(object s, SelectionChangedEventArgs e)
        {
            if (!readyExport) return;
            int i = scopeCombo.SelectedIndex;
            cfg.Scope = i >= 0 && i < Scopes.Length ? Scopes[i][0] : "model";
            UpdateFindings();
            SaveCfg();
        }

        private void OnCatmap(object s, SelectionChangedEventArgs e)
        {
            if (!readyExport) return;
            int i = catCombo.SelectedIndex;
            var src = i >= 0 && i < CatSrc.Length ? CatSrc[i][0] : "revit";
            // Choosing "file" with no file opens the picker instead; cfg changes only when a
            // usable file is chosen.
            if (src == "file" && string.IsNullOrEmpty(cfg.CatmapFile)) { OnCatmapFile(null, null); return; }
            cfg.CatmapSrc = src;
            catmapCache.Clear();
            UpdateFindings();
            SaveCfg();
        }

        private void OnCatmapFile(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Таблица «категория → класс IFC» (exportlayers-ifc-IAI.txt)", Filter = "Текст (*.txt)|*.txt|Все файлы (*.*)|*.*" };
            // On cancel or a bad file the combo is refilled from cfg to undo the choice.
            // readyExport is off while refilling so OnCatmap is not entered again.
            if (!ShowOpen(dlg)) { readyExport = false; FillCatCombo(); readyExport = true; return; }
            int rows;
            try { rows = ExportCfgRvt.FileCategoryTable(dlg.FileName).Count; }
            catch (Exception ex) { Msg("Не удалось прочитать таблицу: " + ex.Message); readyExport = false; FillCatCombo(); readyExport = true; return; }
            // A file with no rows is rejected, so an empty table is never stored as the category
            // source; the combo goes back to the source in use.
            if (rows == 0) { Msg("В файле не найдено ни одной строки «Категория<Tab><Tab>Класс IFC»."); readyExport = false; FillCatCombo(); readyExport = true; return; }
            cfg.CatmapFile = dlg.FileName;
            cfg.CatmapSrc = "file";
            catmapCache.Clear();
            readyExport = false;
            FillCatCombo();
            readyExport = true;
            UpdateFindings();
            SaveCfg();
        }

        private Tuple<Dictionary<string, string>, string> Catmap(Document doc)
        {
            // Fields are joined with \x01 so no two different settings give the same key. The
            // selected export config is applied only to the host document; links get null.
            var key = cfg.CatmapSrc + "\x01" + cfg.CatmapFile + "\x01" + cfg.ExportConfig + "\x01" + doc.Title;
            Tuple<Dictionary<string, string>, string> r;
            if (!catmapCache.TryGetValue(key, out r)) catmapCache[key] = r = ExportCfgRvt.CatmapFor(doc, cfg.CatmapSrc, cfg.CatmapFile, doc.Equals(HostDoc) ? CurExport() : null, cfg.CategoryMap);
            return r;
        }

        /// <summary>
        /// Item1 is the Scope passed to extraction; Item2 is the description shown in findings and
        /// in the report.
        /// </summary>
        private Tuple<Scope, string> CurScope() { return ExportCfgRvt.ScopeFor(HostDoc, cfg.Scope, CurExport()); }

        private int? MappingErrors(string path)
        {
            int? n;
            // Each path is checked once. A failed check is cached as null, so it is not retried
            // until the file is added or loaded again.
            if (!mapErrCache.TryGetValue(path, out n)) { try { n = MapCheck.CheckFile(path).Count("error"); } catch (Exception) { n = null; } mapErrCache[path] = n; }
            return n;
        }

        private void UpdateFindings()
        {
            // needsSpaces becomes true when any IDS file assigned to the host title has no class
            // limit or includes IFCSPACE.
            var doc = HostDoc;
            var cfgSel = CurExport();
            var hostModel = models.FirstOrDefault(m => m.Kind == "host");
            bool needsSpaces = false;
            if (hostModel != null) foreach (var p in cfg.IdsPaths)
            {
                HashSet<string> st;
                IdsFile f;
                if (assign.TryGetValue(p, out st) && st.Contains(hostModel.Title) && idsFiles.TryGetValue(p, out f))
                {
                    var classes = f.GetNeeds().Classes;
                    if (classes == null || classes.Contains("IFCSPACE")) needsSpaces = true;
                }
            }
            var ctx = new FindingContext
            {
                Configs = exportCfgs.Count, MappingErrors = MappingErrors,
                PluginMapping = hostModel?.MappingPath ?? "",
                ViewName = cfgSel != null && cfgSel.ViewId != null ? ExportCfgRvt.ElementName(doc, cfgSel.ViewId.Value) : "",
                PhaseName = cfgSel != null && cfgSel.PhaseId != null ? ExportCfgRvt.ElementName(doc, cfgSel.PhaseId.Value) : "",
                HasRooms = ExportCfgRvt.HasRooms(doc),
                HasLinks = models.Any(m => m.Kind == "link"),
                Templates = ExportCfgRvt.TemplateNames(doc),
                NeedsSpaces = needsSpaces,
            };
            // A failure while judging the config becomes one warning, so the panel still shows
            // something.
            try { findings = ExportCfg.Findings(cfgSel, ctx); }
            catch (Exception ex) { findings = new List<Finding> { new Finding { Sev = "warning", Code = "read", Text = "Не удалось разобрать настройку: " + ex.Message } }; }

            findingsPanel.Children.Clear();
            // The first line always states the scope and the category source, followed by the
            // findings. Colours follow severity: error, warning, anything else.
            var shown = new List<Tuple<string, string>>
            {
                Tuple.Create("info", "Проверяется: " + CurScope().Item2 + ". Классы по категориям: " + Catmap(doc).Item2 + ".")
            };
            shown.AddRange(findings.Select(f => Tuple.Create(f.Sev, f.Text)));
            var bc = new BrushConverter();
            foreach (var it in shown)
                findingsPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "●  " + it.Item2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2), FontSize = 12.5,
                    Foreground = (Brush)bc.ConvertFromString(it.Item1 == "error" ? "#ff8f7a" : it.Item1 == "warning" ? "#f3c553" : "#a89a82") });
            // The button is enabled only when the selected config names a user property set file
            // that exists.
            btnUseCfgMapping.IsEnabled = cfgSel != null && cfgSel.UserPsetsFile.Length > 0 && File.Exists(cfgSel.UserPsetsFile);
        }

        /// <summary>
        /// Loads the selected config's user property set file as a mapping and assigns it to the
        /// host model only. Only MappingError is caught, and the cached error count is dropped so
        /// it is checked again.
        /// </summary>
        private void OnUseCfgMapping(object s, RoutedEventArgs e)
        {
            var c = CurExport();
            if (c == null || c.UserPsetsFile.Length == 0) return;
            var path = c.UserPsetsFile;
            try { mappings[path] = Mapping.Load(path); }
            catch (MappingError ex) { Msg("Не удалось загрузить маппинг: " + ex.Message); return; }
            mapErrCache.Remove(path);
            if (!cfg.MappingPaths.Contains(path)) cfg.MappingPaths.Add(path);
            foreach (var mi in models) if (mi.Kind == "host") mi.MappingPath = path;
            cfg.LastMapping = path;
            FillMappingList();
            RefreshMatrixMapping();
            UpdateFindings();
            SaveCfg();
            Status("Маппинг из настройки «" + c.Name + "» назначен активной модели: " + path);
        }

        // ------------------------------------------------------------------
        // CSV (диагностика)
        // ------------------------------------------------------------------

        private void OnCsv(object s, RoutedEventArgs e)
        {
            // Builds one line per item of every result. Each field is quoted with inner quotes
            // doubled (a"b becomes "a""b") and fields are split by ";". Lines are built before the
            // dialog, so an empty report never asks for a path.
            if (res == null) { Msg("Сначала выполните проверку."); return; }
            var lines = new List<string>();
            Func<string, string> q = v => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
            foreach (var r in res.Results)
                foreach (var it in r.Items)
                {
                    lines.Add(string.Join(";", new[] { r.Ids, OneLine(r.Name), it.Model, it.Category, it.Ifc, it.Name, it.Level,
                                                      it.Id, it.Uid ?? "",
                                                      string.Join(" • ", it.Errs) }.Select(q)));
                }
            if (lines.Count == 0) { Msg("Ошибок нет — сохранять нечего."); return; }
            var dlg = new SaveFileDialog { Title = "Сохранить отчёт", Filter = "CSV (*.csv)|*.csv", FileName = "IDS_ошибки.csv" };
            if (dlg.ShowDialog(this) != true) return;
            var sb = new StringBuilder();
            sb.Append(string.Join(";", new[] { "IDS", "Спецификация", "Модель", "Категория", "Класс IFC", "Элемент", "Уровень", "ElementId", "UniqueId", "Ошибки" }.Select(q))).Append("\r\n");
            foreach (var l in lines) sb.Append(l).Append("\r\n");
            // UTF-8 with a BOM and CRLF line ends. Only file-access errors are caught.
            try { File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Msg("Не удалось сохранить CSV (файл открыт в Excel или нет доступа к папке): " + ex.Message); return; }
            Status("Сохранено: " + dlg.FileName);
        }

        // ------------------------------------------------------------------
        // Запись результата в модель
        // ------------------------------------------------------------------

        private void OnGoWrite(object s, RoutedEventArgs e) { tabWrite.IsChecked = true; }

        private void InitWritePanel()
        {
            // Empty stored names fall back to the defaults shown here. OnPmode is called at the
            // end so the enabled states match the restored mode.
            paramNewBox.Text = string.IsNullOrEmpty(cfg.ParamNew) ? "IDS_Ошибки" : cfg.ParamNew;
            okBox.Text = string.IsNullOrEmpty(cfg.OkText) ? "ОК" : cfg.OkText;
            clearPref = cfg.ClearOld;
            chkClear.IsChecked = cfg.ClearOld;
            chkOk.IsChecked = cfg.WriteOk;
            chkIdsName.IsChecked = cfg.WithIdsName;
            chkSchedCat.IsChecked = cfg.SchedByCat;
            chkSchedAll.IsChecked = cfg.SchedAll;
            FillParamCombo(cfg.ParamExisting ?? "");
            if (cfg.ParamMode == "existing") rbExisting.IsChecked = true; else rbNew.IsChecked = true;
            OnPmode(null, null);
        }

        private void FillParamCombo(string current)
        {
            List<string> names;
            // A failure to read parameters gives an empty list. The text is set after refilling,
            // so a name not in the list is still kept.
            try { names = Writer.TextParams(uiapp.ActiveUIDocument.Document); }
            catch (Exception) { names = new List<string>(); }
            paramCombo.Items.Clear();
            foreach (var n in names) paramCombo.Items.Add(n);
            paramCombo.Text = current;
        }

        private void OnPmode(object s, RoutedEventArgs e)
        {
            // Returns early while the named controls are still null.
            if (paramCombo == null || rbNew == null) return;
            bool isNew = rbNew.IsChecked.GetValueOrDefault();
            paramNewBox.IsEnabled = isNew;
            paramCombo.IsEnabled = !isNew;
            // Очистка старых значений — только для нового параметра.
            if (chkClear != null)
            {
                // Leaving new-parameter mode saves the checkbox into clearPref before forcing it
                // off; coming back restores it.
                if (isNew) { chkClear.IsEnabled = true; chkClear.IsChecked = clearPref; }
                else { if (chkClear.IsEnabled) clearPref = chkClear.IsChecked.GetValueOrDefault(); chkClear.IsChecked = false; chkClear.IsEnabled = false; }
            }
        }

        private static void MustCommit(Transaction t, string what)
        {
            // Any status other than Committed becomes an exception, so the caller's catch rolls
            // back the whole group.
            var st = t.Commit();
            if (st != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit не применил транзакцию «" + what + "» (статус " + st + ")");
        }

        // Ключ «модель|id»: имя модели может содержать «|» — режем по последней.
        private static string ModelOf(string key) { return key.Substring(0, key.LastIndexOf('|')); }
        /// <summary>
        /// The key is split at its last '|': "A|B|123" gives model "A|B" and id "123".
        /// </summary>
        private static string IdOf(string key) { return key.Substring(key.LastIndexOf('|') + 1); }

        /// <summary>
        /// Writable models from the last run become targets keyed by model Key, each paired with
        /// its run-unique name. linkErr counts error records of non-writable models; records whose
        /// model is not in modelByName are not counted.
        /// </summary>
        private Dictionary<string, Tuple<ModelInfo, string>> WritePlan(out int linkErr)
        {
            var targets = new Dictionary<string, Tuple<ModelInfo, string>>();
            foreach (var kv in modelByName) if (kv.Value.Writable) targets[kv.Value.Key] = Tuple.Create(kv.Value, kv.Key);
            linkErr = 0;
            foreach (var rec in res.Elements.Values)
            {
                ModelInfo mi;
                if (modelByName.TryGetValue(rec.Model, out mi) && !mi.Writable) linkErr++;
            }
            return targets;
        }

        private void UpdateWriteInfo()
        {
            if (res == null) { writeInfo.Text = "Сначала выполните проверку (вкладка «1. Что проверять»)."; return; }
            int linkErr;
            var plan = WritePlan(out linkErr);
            // Проверено = все элементы, которых проверка коснулась (с ошибками и без)
            var lines = plan.Values.Select(x => "• " + x.Item1.Title + " (" + x.Item1.DisplayKind + "): с ошибками " + res.Elements.Values.Count(r => r.Model == x.Item2)
                                                + ", проверено " + res.CheckedKeys.Keys.Count(k => ModelOf(k) == x.Item2)).ToList();
            if (lines.Count == 0) lines.Add("Проверялись только связи — записывать некуда. Откройте связь как отдельный проект и проверьте её.");
            if (linkErr > 0) { lines.Add(""); lines.Add("Элементы связей с ошибками (" + linkErr + ") не записываются: связь открыта только для чтения. Их видно на вкладке «Результат» и в CSV."); }
            writeInfo.Text = string.Join("\n", lines);
        }

        private void OnWrite(object s, RoutedEventArgs e)
        {
            if (res == null) { Msg("Сначала выполните проверку."); return; }
            bool isNew = rbNew.IsChecked.GetValueOrDefault();
            var paramName = ((isNew ? paramNewBox.Text : paramCombo.Text) ?? "").Trim();
            if (paramName.Length == 0) { Msg("Укажите имя параметра."); return; }
            // The OK text is used only when its checkbox is on; an empty string turns OK marks
            // off.
            var ok = chkOk.IsChecked.GetValueOrDefault() ? (okBox.Text ?? "").Trim() : "";
            var cleanup = isNew && chkClear.IsChecked.GetValueOrDefault();
            var withIds = chkIdsName.IsChecked.GetValueOrDefault();
            var sched = chkSchedCat.IsChecked.GetValueOrDefault();
            var schedAll = chkSchedAll.IsChecked.GetValueOrDefault();
            cfg.ParamMode = isNew ? "new" : "existing";
            // Settings are saved before confirming. A blank new name does not overwrite the stored
            // one, and ClearOld keeps clearPref in existing-parameter mode so the choice is not
            // lost.
            if ((paramNewBox.Text ?? "").Trim().Length > 0) cfg.ParamNew = paramNewBox.Text.Trim();
            cfg.ParamExisting = (paramCombo.Text ?? "").Trim();
            cfg.OkText = (okBox.Text ?? "").Trim();
            cfg.WriteOk = chkOk.IsChecked.GetValueOrDefault();
            cfg.ClearOld = isNew ? cleanup : clearPref;
            cfg.WithIdsName = withIds;
            cfg.SchedByCat = sched;
            cfg.SchedAll = schedAll;
            cfg.Save();

            int linkErr;
            var targets = WritePlan(out linkErr);
            if (targets.Count == 0) { Msg("Записывать некуда: проверялись только связи."); return; }
            var clearInfo = "";
            if (cleanup)
            {
                // Counts in advance how many values cleanup would clear in each model. Error ids
                // that do not parse become -1, and a failed count shows as "не удалось посчитать".
                var cn = new List<string>();
                foreach (var x in targets.Values)
                {
                    var errIds = res.Elements.Values.Where(r => r.Model == x.Item2).Select(r => { long v; return long.TryParse(r.Id, out v) ? v : -1; }).ToList();
                    var checkedSet = new HashSet<long>();
                    foreach (var k in res.CheckedKeys.Where(kv => ModelOf(kv.Key) == x.Item2)) { long v; if (long.TryParse(IdOf(k.Key), out v)) checkedSet.Add(v); }
                    int n; try { n = Writer.CountClearable(x.Item1.Doc, paramName, errIds, checkedSet); } catch (Exception) { n = -1; }
                    cn.Add(x.Item1.Title + ": " + (n >= 0 ? n.ToString(Inv) : "не удалось посчитать"));
                }
                clearInfo = "\n\nБудет очищено значение параметра у элементов, которых нет в этой проверке (где оно заполнено): " + string.Join("; ", cn)
                          + ".\nУ проверенных без ошибок значение " + (ok.Length > 0 ? "заменится на «" + ok + "»." : "тоже будет очищено.");
            }
            if (!Ask("Записать результат в параметр «" + paramName + "»?\n\nМодели: " + string.Join(", ", targets.Values.Select(x => x.Item1.Title)) + clearInfo + "\n\nОперацию можно отменить в Revit (Ctrl+Z)."))
                return;

            var log = new List<string>();
            Busy(true);
            try
            {
                // Each model gets its own transaction group, so a failure in one model is rolled
                // back alone and the others stay written.
                foreach (var target in targets.Values)
                {
                    var mi = target.Item1;
                    var uniq = target.Item2;   // в документе может быть несколько связей с одинаковым именем
                    var doc = mi.Doc;
                    if (doc.IsReadOnly) { log.Add(mi.Title + ": документ открыт только для чтения — пропущен"); continue; }
                    var recs = res.Elements.Values.Where(r => r.Model == uniq).ToList();
                    var texts = new Dictionary<long, string>();
                    var cats = new HashSet<string>();
                    foreach (var r in recs)
                    {
                        long v; if (!long.TryParse(r.Id, out v)) continue;
                        // One text per element id, built from its entries with the withIds flag
                        // and 4000 passed to ElementText. cats collects the categories of elements
                        // with errors.
                        texts[v] = Ids.ElementText(r.Entries, withIds, 4000);
                        cats.Add(r.CatId);
                    }
                    // Пометка ОК — только у элементов, проверенных под тем же именем модели.
                    var checkedHere = new HashSet<long>(); var checkedCats = new HashSet<string>();
                    foreach (var k in res.CheckedKeys.Where(kv => ModelOf(kv.Key) == uniq))
                    {
                        long v; if (!long.TryParse(IdOf(k.Key), out v)) continue;
                        checkedHere.Add(v); checkedCats.Add(k.Value);
                    }
                    // Chooses the set passed to EnsureParam. It is the categories of checked
                    // elements (checkedCats) when an OK mark or cleanup is on, because those also touch
                    // error-free elements. Otherwise it is only the categories of elements that
                    // have errors.
                    var paramCats = ok.Length > 0 || cleanup ? checkedCats : cats;

                    // Всё изменение документа — одной группой транзакций: если запись
                    // не удалась, RollBack откатывает и параметр, и записанные
                    // значения, и созданные спецификации.
                    using (var tgx = new TransactionGroup(doc, "IXTATIX: запись результатов"))
                    {
                        tgx.Start();
                        try
                        {
                            var done = new List<string>();
                            Definition def;
                            using (var tr = new Transaction(doc, "IXTATIX: параметр «" + paramName + "»"))
                            {
                                tr.Start();
                                var notes = new List<string>();
                                // The parameter, the values and the schedules each run in their
                                // own transaction checked by MustCommit. Assimilate then merges
                                // them into one undo step named after the group.
                                def = Writer.EnsureParam(doc, paramName, paramCats, isNew, notes);
                                MustCommit(tr, "параметр");
                                done.AddRange(notes);
                            }
                            WriteStats st;
                            using (var tr = new Transaction(doc, "IXTATIX: значения"))
                            {
                                tr.Start();
                                st = Writer.WriteValues(doc, def, texts, checkedHere, ok, cleanup, (m, f) => Status(m, f));
                                MustCommit(tr, "значения");
                            }
                            var msg = mi.Title + ": ошибки записаны у " + st.Written + " эл.";
                            if (st.Ok > 0) msg += ", «" + ok + "» — у " + st.Ok;
                            if (st.Cleared > 0) msg += ", очищено старых значений: " + st.Cleared;
                            if (st.NoParam > 0) msg += ", у " + st.NoParam + " эл. нет параметра (категория не допускает параметры проекта)";
                            if (st.Failed > 0) msg += ", не удалось записать: " + st.Failed + " (занято другим пользователем, в группе или только чтение)";
                            done.Add(msg);
                            // Schedules are made only when an option is on and at least one
                            // element has error text.
                            if ((sched || schedAll) && texts.Count > 0)
                            {
                                var swarn = new List<string>();
                                List<string> made;
                                using (var tr = new Transaction(doc, "IXTATIX: спецификации"))
                                {
                                    tr.Start();
                                    made = Writer.MakeSchedules(doc, paramName, cats, sched, schedAll, ok, swarn);
                                    MustCommit(tr, "спецификации");
                                }
                                if (made.Count > 0) done.Add(mi.Title + ": спецификации (" + made.Count + "): " + string.Join(", ", made));
                                done.AddRange(swarn.Select(w => "⚠ " + w));
                            }
                            // If Assimilate does not commit, the exception sends control to the
                            // catch, which rolls the group back.
                            if (tgx.Assimilate() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Revit не завершил группу транзакций записи");
                            log.AddRange(done);
                        }
                        catch (Exception ex)
                        {
                            // Errors from the rollback itself are ignored so the failure is still
                            // logged.
                            try { if (tgx.HasStarted()) tgx.RollBack(); } catch (Exception) { }
                            log.Add("✗ " + mi.Title + ": запись отменена целиком (изменения откатены): " + ex.Message);
                        }
                    }
                }
            }
            finally { Busy(false); }
            // The log is shown after Busy(false). The parameter list is refilled so a newly
            // created parameter appears in the existing-parameter combo.
            if (linkErr > 0) log.Add("Элементы связей (" + linkErr + ") не записывались — связь только для чтения.");
            writeLog.Items.Clear();
            foreach (var l in log) writeLog.Items.Add(l);
            writeLogBox.Visibility = Visibility.Visible;
            Status("Запись завершена");
            FillParamCombo(paramCombo.Text);
        }
    }
}
