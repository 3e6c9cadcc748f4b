/*
 * A WPF window inside Revit checks an IFC property-set mapping text file in three ways: syntax
 * issues from MapCheck, coverage of the mapping by chosen IDS specifications, and, optionally, how
 * the mapped parameters are actually filled in a chosen model. OnRun drives the sequence: it
 * parses the file into rep, recomputes coverage from rep, then collects model elements and
 * analyses them into res. Each result is drawn by a Show* method that builds a fresh Table and
 * binds it to a DataGrid. Tables are registered by grid name so that one AutoGeneratingColumn
 * handler can apply captions and widths and hide the h_ helper columns. Long work runs on the UI
 * thread, kept responsive by Status pumping the dispatcher, and is cancelled through a polled
 * flag; mapping paths, IDS paths and choices persist in Config.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace IxtaTix {
/// <summary>Окно «Проверка маппинга»: синтаксис файла, выгрузка данных модели и покрытие по IDS.</summary>
public partial class MapCheckWindow : Window {
    /// <summary>
    /// Caption used for every message box this window shows.
    /// </summary>
    const string Title0 = "Проверка маппинга";

    readonly UIApplication uiapp;
    readonly Config cfg;
    readonly List<ModelInfo> models;
    /// <summary>
    /// ready keeps tab and filter handlers idle until the constructor finishes; readyCombo and
    /// readyIds do the same while their combos are refilled; cancel is set by the Cancel button and
    /// read by the analysis callbacks.
    /// </summary>
    bool ready, readyCombo, cancel;
    /// <summary>
    /// rep holds the latest syntax report; res is the model analysis, null when it was not run,
    /// failed or was cancelled; resModel is the model res came from and is used when selecting
    /// elements.
    /// </summary>
    MapReport rep;
    DataResult res;
    ModelInfo resModel;
    List<ExportConfig> exportCfgs = new List<ExportConfig>();   // настройки экспорта IFC в проекте — для сверки выгрузки
    string scopeNote = "";
    readonly Dictionary<string, IdsFile> idsFiles = new Dictionary<string, IdsFile>();
    /// <summary>
    /// Indices match idsCombo items one to one: index 0 is the null "all" choice, then one
    /// single-path list per loaded file, and the last is the empty list.
    /// </summary>
    List<List<string>> idsChoices = new List<List<string>>();   // пункты выбора IDS: null = все, [путь] = один, [] = без покрытия
    List<CoverRow> cover;
    bool readyIds;

    readonly Dictionary<string, Table> tables = new Dictionary<string, Table>();
    /// <summary>
    /// One MapDataRow per visible row of dataGrid, in display order; the hidden h_k column stores
    /// the index into this list.
    /// </summary>
    List<MapDataRow> rows = new List<MapDataRow>();

    /// <summary>DataTable с подписями и ширинами столбцов.</summary>
    class Table {
        public DataTable Dt = new DataTable("t");
        public Dictionary<string, string> Caps = new Dictionary<string, string>();
        public Dictionary<string, object> Widths = new Dictionary<string, object>();
        /// <summary>
        /// Arguments come in triples of name, caption and type, e.g. ("line", "Строка",
        /// typeof(int)) adds an int column named line with caption Строка.
        /// </summary>
        public Table(params object[] cols) {
            for (int i = 0; i < cols.Length; i += 3) {
                Dt.Columns.Add(new DataColumn((string)cols[i], (Type) cols[i + 2]));
                Caps[(string)cols[i]] = (string)cols[i + 1];
            }
        }
        /// <summary>
        /// Values are positional in column order; null becomes DBNull so typed columns such as int
        /// can hold an empty cell.
        /// </summary>
        public void Add(params object[] values) {
            DataRow r = Dt.NewRow();
            for (int i = 0; i < values.Length; i++) r[i] = values[i] ?? DBNull.Value;
            Dt.Rows.Add(r);
        }
    }

    #region Текст

    public MapCheckWindow(UIApplication app) {
        uiapp = app;
        InitializeComponent();
        cfg = Config.Load();
        // Keeps the window at least 40 pixels smaller than the screen work area in each direction,
        // and MinWidth no larger than the resulting width; any failure keeps the designed size.
        try {                                                    // окно не больше рабочей области экрана
            System.Windows.Rect wa = SystemParameters.WorkArea;
            Width = Math.Min(Width, wa.Width - 40);
            Height = Math.Min(Height, wa.Height - 40);
            MinWidth = Math.Min(MinWidth, Width);
        } catch (Exception) { }
        try { logoImg.Source = App.Png("logo.png"); } catch (Exception) { }
        // The handler is attached before any Bind call, so every generated column gets its caption
        // and width.
        foreach (DataGrid g in new[] { synGrid, dataGrid, itemsGrid, coverGrid })
            g.AutoGeneratingColumn += OnGenColumn;
        // Export settings are read only from the active document; if reading fails the list stays
        // empty and OnFromExport reports that there are none.
        try { exportCfgs = ExportCfgRvt.ReadConfigs(uiapp.ActiveUIDocument.Document); } catch (Exception) { }

        // The mapping combo is filled first; ready is set only after models and IDS are loaded, so
        // the IsChecked change below is the first one OnTab acts on.
        FillMappings(cfg.LastMapping);

        models = Extract.ListModels(uiapp);
        foreach (ModelInfo m in models) modelCombo.Items.Add(m.Title + "  ·  " + m.DisplayKind);
        if (models.Count > 0) modelCombo.SelectedIndex = 0;

        LoadIds();

        ready = true;
        tabSyntax.IsChecked = true;
        UpdateFileInfo();
    }

    /// <summary>
    /// Pushes a nested frame that ends once a Background-priority item runs, so pending rendering
    /// and input are processed before control returns.
    /// </summary>
    static void DoEvents() {   // эквивалент Application.DoEvents() — в PresentationFramework его нет
        DispatcherFrame frame = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
            (Action) (() => { frame.Continue = false; }));
        Dispatcher.PushFrame(frame);
    }

    /// <summary>Столбец из DataTable по имени: подпись и ширину подставляем по Caps/Widths, столбцы h_ прячем.</summary>
    void OnGenColumn(object sender, DataGridAutoGeneratingColumnEventArgs e) {
        Table tbl;
        // Grids never passed to Bind keep default columns.
        if (!tables.TryGetValue(((FrameworkElement) sender).Name, out tbl)) return;
        string name = e.PropertyName;
        // Columns prefixed h_ carry data for code only (severity, row index, element id) and are
        // never displayed.
        if (name.StartsWith("h_", StringComparison.Ordinal)) { e.Cancel = true; return; }
        DataGridColumn col = e.Column;
        string cap;
        // The caption falls back to the column name; underscores are doubled because WPF column
        // headers treat a single underscore as an access-key marker and would drop it.
        col.Header = (tbl.Caps.TryGetValue(name, out cap) ? cap : name).Replace("_", "__");
        col.IsReadOnly = true;
        object w;
        if (tbl.Widths.TryGetValue(name, out w)) {
            // "*" makes the column take the remaining width with a floor of 240; any other value
            // is a pixel width, e.g. 70.
            if (w as string == "*") { col.Width = new DataGridLength(1, DataGridLengthUnitType.Star); col.MinWidth = 240; }
            else col.Width = Convert.ToDouble(w, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The table must be registered before ItemsSource is set, because setting it raises
    /// AutoGeneratingColumn, which looks the table up by name.
    /// </summary>
    void Bind(DataGrid grid, Table t) { tables[grid.Name] = t; grid.ItemsSource = t.Dt.DefaultView; }

    void Status(string text, double? frac = null) {
        statusLbl.Text = text;
        // frac is a 0–1 fraction scaled to percent and clamped, e.g. 0.35 gives 35 and 1.2 gives
        // 100; without frac the bar keeps its value.
        if (frac.HasValue) progress.Value = Math.Max(0, Math.Min(100, frac.Value * 100));
        DoEvents();                                              // окно не уходит в «не отвечает», пока считаем
    }
    /// <summary>
    /// Toggles Run/Fix against Cancel and resets cancel on both entry and exit, so a click left
    /// over from an earlier run cannot abort the next one.
    /// </summary>
    void Busy(bool on) {
        btnRun.IsEnabled = btnFix.IsEnabled = !on;
        btnCancel.IsEnabled = on;
        cancel = false;
        if (!on) progress.Value = 0;
        DoEvents();
    }
    void Msg(string text) { MessageBox.Show(this, text, Title0); }
    bool Ask(string text) { return MessageBox.Show(this, text, Title0, MessageBoxButton.YesNo) == MessageBoxResult.Yes; }
    /// <summary>
    /// Only raises the flag; the running collection or analysis sees it through the () =&gt; cancel
    /// callback and stops by throwing CancelledByUser.
    /// </summary>
    void OnCancel(object s, RoutedEventArgs e) { cancel = true; Status("Отмена…"); }

    void OnDonate(object s, RoutedEventArgs e) {
        try { Process.Start(new ProcessStartInfo("https://donate.example/author/donation") { UseShellExecute = true }); }
        catch (Exception ex) { Msg("Не удалось открыть браузер: " + ex.Message + "\n\nhttps://donate.example/author/donation"); }
    }

    #endregion

    #region Вкладки и выгрузка

    /// <summary>
    /// Shows the panel of whichever tab toggle is checked.
    /// </summary>
    void OnTab(object s, RoutedEventArgs e) {
        if (!ready) return;
        panelSyntax.Visibility = tabSyntax.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        panelData.Visibility = tabData.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        panelCover.Visibility = tabCover.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>CSV в Excel по-русски: «;» и кавычки всегда, UTF-8 + BOM. False — файл не записан (сообщение показано).</summary>
    bool WriteCsv(string path, string[] header, IEnumerable<object[]> data) {
        // Every value is quoted and inner quotes doubled, e.g. a"b becomes "a""b"; null gives an
        // empty string and numbers are formatted with the invariant culture.
        Func<object, string> q = v => "\"" + Convert.ToString(v, CultureInfo.InvariantCulture).Replace("\"", "\"\"") + "\"";
        StringBuilder sb = new StringBuilder();
        sb.Append(string.Join(";", header.Select(q))).Append("\r\n");
        foreach (object[] row in data) sb.Append(string.Join(";", row.Select(q))).Append("\r\n");
        // Only I/O and access errors are caught and reported; any other exception propagates to
        // the caller.
        try { File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true)); return true; }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Msg("Не удалось сохранить CSV (файл открыт в Excel или нет доступа к папке): " + ex.Message); return false; }
    }
    #endregion

    #region Файл маппинга

    /// <summary>
    /// Empty entries are skipped here, and both the combo and CurPath use this same filtered list,
    /// so a combo index maps directly to a path.
    /// </summary>
    List<string> Paths() { return cfg.MappingPaths.Where(p => !string.IsNullOrEmpty(p)).ToList(); }

    void FillMappings(string select) {
        // readyCombo is false during refill so SelectionChanged raised by Clear and SelectedIndex
        // does not update the file info midway.
        readyCombo = false;
        mapCombo.Items.Clear();
        List<string> ps = Paths();
        foreach (string p in ps) mapCombo.Items.Add(Path.GetFileName(p) + "   —   " + Path.GetDirectoryName(p));
        // An unknown or null select gives IndexOf −1, which Math.Max turns into the first entry.
        if (ps.Count > 0) mapCombo.SelectedIndex = Math.Max(0, ps.IndexOf(select ?? ""));
        readyCombo = true;
    }

    string CurPath() {
        List<string> ps = Paths();
        int i = mapCombo.SelectedIndex;
        // Returns an empty string when nothing is selected; callers test Length == 0.
        return i < 0 || i >= ps.Count ? "" : ps[i];
    }

    void UpdateFileInfo() {
        string p = CurPath();
        if (p.Length == 0) { fileInfo.Text = "Файл не выбран — нажмите «Обзор…». Список общий с «Проверкой по IDS»."; return; }
        // Shows size and modification time, or a not-found note; any error while reading file info
        // leaves just the path.
        try {
            FileInfo fi = new FileInfo(p);
            fileInfo.Text = fi.Exists
                ? p + " · " + fi.Length + " байт · изменён " + fi.LastWriteTime.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
                : p + " · файл не найден";
        } catch (Exception) { fileInfo.Text = p; }
    }

    void OnMapChanged(object s, SelectionChangedEventArgs e) { if (readyCombo) UpdateFileInfo(); }

    /// <summary>
    /// Removes any earlier copy and inserts the path at the front, so each path appears once with
    /// the most recent first; the config is saved immediately.
    /// </summary>
    void AddPath(string path) {                                  // список общий с «Проверкой по IDS»
        cfg.MappingPaths.Remove(path);
        cfg.MappingPaths.Insert(0, path);
        cfg.LastMapping = path;
        cfg.Save();
        FillMappings(path);
        UpdateFileInfo();
    }

    void OnBrowse(object s, RoutedEventArgs e) {
        OpenFileDialog dlg = new OpenFileDialog { Title = "Файл маппинга (наборы свойств IFC)", Filter = "Текст (*.txt)|*.txt|Все файлы (*.*)|*.*" };
        if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir)) dlg.InitialDirectory = cfg.LastDir;
        if (dlg.ShowDialog(this) != true) return;
        cfg.LastDir = Path.GetDirectoryName(dlg.FileName);
        AddPath(dlg.FileName);
    }

    void OnOpenFile(object s, RoutedEventArgs e) {
        string p = CurPath();
        if (p.Length == 0 || !File.Exists(p)) { Msg("Файл не выбран или не найден."); return; }
        try { Process.Start("notepad.exe", "\"" + p + "\""); }
        catch (Exception ex) { Msg("Не удалось открыть: " + ex.Message); }
    }
    #endregion

    #region Запуск

    /// <summary>
    /// Reading errors stop the run before the path is remembered; other exceptions from CheckFile
    /// are not caught here.
    /// </summary>
    void OnRun(object s, RoutedEventArgs e) {
        string path = CurPath();
        if (path.Length == 0) { Msg("Выберите файл маппинга («Обзор…»)."); return; }
        try { rep = MapCheck.CheckFile(path); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
            Msg("Не удалось прочитать файл: " + ex.Message); return;
        }
        cfg.LastMapping = path;
        cfg.Save();
        ShowSyntax();

        // Coverage depends only on rep, so it is recomputed right after the syntax pass.
        RunCover();

        // Clearing res and redrawing first ensures a skipped, failed or cancelled data check never
        // leaves an earlier model's results on screen.
        res = null;
        ShowData();
        if (chkData.IsChecked == true && modelCombo.SelectedIndex >= 0) {
            ModelInfo m = models[modelCombo.SelectedIndex];
            Busy(true);
            try {
                Document active = uiapp.ActiveUIDocument.Document;
                ExportConfig ec = ExportCfgRvt.FindConfig(exportCfgs, cfg.ExportConfig);
                // The project export configuration is applied to the category map only when the
                // checked model is the active document; linked or other documents get null.
                Tuple<Dictionary<string, string>, string> catMap = ExportCfgRvt.CatmapFor(m.Doc, cfg.CatmapSrc, cfg.CatmapFile, m.Doc.Equals(active) ? ec : null, cfg.CategoryMap);
                Tuple<Scope, string> sc = ExportCfgRvt.ScopeFor(active, cfg.Scope, ec);
                // For the host model the note names the export scope; for other models the whole
                // model is checked.
                scopeNote = "Проверяется: " + (m.Kind == "host" ? sc.Item2 : "вся модель") + ". Классы по категориям: " + catMap.Item2 + ".";
                // Progress callbacks go through Status, which pumps the dispatcher, so a Cancel
                // click can land while Revit data is being collected and analysed.
                Dictionary<string, List<MElem>> data = MapDataRvt.Collect(m, catMap.Item1,
                    (t, f) => Status(t, f), () => cancel, sc.Item1);
                Status("Параметры: " + m.Title, 0);
                RevitParamSource src = new RevitParamSource(m.Doc);
                res = MapData.Analyze(rep, data, src, (t, f) => Status(t, f), () => cancel);
                resModel = m;
                ShowData();
                Status("Готово · " + m.Title + " · " + res.Summary());
            } catch (CancelledByUser) { Status("Отменено"); }
            catch (Exception ex) { Status("Ошибка: " + ex.Message); Msg("Проверка данных прервана: " + ex.Message); }
            finally { Busy(false); }
        } else Status("Готово · " + rep.Summary());

        // Opens the Syntax tab when there are errors or no data result, otherwise the Data tab.
        if (rep.Count("error") > 0 || res == null) tabSyntax.IsChecked = true;
        else tabData.IsChecked = true;
    }

    void ShowSyntax() {
        // h_sev keeps the raw severity code next to its display title and is hidden by
        // OnGenColumn.
        Table t = new Table(
            "line", "Строка", typeof(int),
            "sev", "Важность", typeof(string),
            "msg", "Что не так", typeof(string),
            "src", "Строка файла", typeof(string),
            "h_sev", "", typeof(string));
        t.Widths["line"] = 70; t.Widths["sev"] = 130; t.Widths["msg"] = "*"; t.Widths["src"] = 420;

        // Only severities whose checkbox is ticked are listed.
        HashSet<string> show = new HashSet<string>();
        if (chkSynErr.IsChecked == true) show.Add("error");
        if (chkSynWarn.IsChecked == true) show.Add("warning");
        if (chkSynInfo.IsChecked == true) show.Add("info");

        if (rep != null) {
            foreach (MapIssue iss in rep.Sorted()) {
                if (!show.Contains(iss.Sev)) continue;
                string src = iss.Line > 0 && iss.Line <= rep.Lines.Length ? MapCheck.Show(rep.Lines[iss.Line - 1]) : "";
                t.Add(iss.Line > 0 ? (object)iss.Line : null, Sev.Title(iss.Sev), iss.Msg, src, iss.Sev);
            }
            int errs = rep.Count("error");
            synSummary.Text = (errs == 0 ? "Ошибок нет" : "Ошибок: " + errs) + " · " + rep.Summary() + " · кодировка " + rep.Encoding;
        }
        Bind(synGrid, t);
    }

    void OnFilterSyn(object s, RoutedEventArgs e) { if (ready && rep != null) ShowSyntax(); }

    /// <summary>
    /// Decodes the file, reporting whether it was Windows-1251, and applies the automatic fixes,
    /// with log holding line number and description pairs; the original file is never overwritten.
    /// </summary>
    void OnFix(object s, RoutedEventArgs e) {
        string path = CurPath();
        if (path.Length == 0 || !File.Exists(path)) { Msg("Файл не выбран или не найден."); return; }
        bool fromCp1251;
        string enc;
        string fixedText = MapCheck.FixText(MapCheck.Decode(File.ReadAllBytes(path), out enc, out fromCp1251), out List<KeyValuePair<int, string>> log);
        // Nothing is saved when there were no fixes and no recoding was needed.
        if (log.Count == 0 && !fromCp1251) {
            Msg("Исправлять автоматически нечего.\n\nОставшиеся проблемы (пробелы вместо табуляции, неизвестные классы и типы, сломанные заголовки) нужно поправить вручную — см. таблицу.");
            return;
        }
        SaveFileDialog dlg = new SaveFileDialog {
            Title = "Сохранить исправленную копию", Filter = "Текст (*.txt)|*.txt",
            InitialDirectory = Path.GetDirectoryName(path),
            FileName = Path.GetFileNameWithoutExtension(path) + "_исправлено" + (Path.GetExtension(path).Length > 0 ? Path.GetExtension(path) : ".txt") };
        if (dlg.ShowDialog(this) != true) return;
        File.WriteAllText(dlg.FileName, fixedText, new UTF8Encoding(true));

        // The change list is capped at 25 lines, e.g. 30 changes show 25 and "… и ещё 5".
        List<string> info = log.Take(25).Select(c => "Строка " + c.Key + ": " + c.Value).ToList();
        if (log.Count > 25) info.Add("… и ещё " + (log.Count - 25));
        if (fromCp1251) info.Insert(0, "Кодировка Windows-1251 → UTF-8");
        // The fixed text is rechecked in memory to report the errors and warnings that remain.
        MapReport after = MapCheck.CheckText(fixedText);
        if (Ask("Сохранено: " + dlg.FileName + "\n\n" + string.Join("\n", info) + "\n\n" +
                "Осталось ошибок: " + after.Count("error") + ", предупреждений: " + after.Count("warning") +
                " (их нужно поправить вручную).\n\nПроверить исправленный файл?"))
            { AddPath(dlg.FileName); OnRun(null, null); }
    }

    void OnCsvSyn(object s, RoutedEventArgs e) {
        if (rep == null) { Msg("Сначала выполните проверку."); return; }
        SaveFileDialog dlg = new SaveFileDialog { Title = "Сохранить отчёт", Filter = "CSV (*.csv)|*.csv", FileName = "Маппинг_синтаксис.csv" };
        if (dlg.ShowDialog(this) != true) return;
        // The CSV lists all issues regardless of the severity filters and adds the issue Code,
        // which the grid does not show.
        if (!WriteCsv(dlg.FileName, new[] { "Строка", "Важность", "Код", "Что не так", "Строка файла" },
            rep.Sorted().Select(i => new object[] { i.Line > 0 ? i.Line.ToString(CultureInfo.InvariantCulture) : "", Sev.Title(i.Sev), i.Code, i.Msg,
                i.Line > 0 && i.Line <= rep.Lines.Length ? MapCheck.Show(rep.Lines[i.Line - 1]) : "" }))) return;
        Status("Сохранено: " + dlg.FileName);
    }
    #endregion

    #region Выгрузка данных

    /// <summary>
    /// Rows pass two filters: "only problems" drops rows with status ОК, and the text filter is a
    /// case-insensitive substring over entity, set, property and parameter joined by spaces.
    /// </summary>
    void ShowData() {
        Table t = new Table(
            "cls", "Класс IFC", typeof(string),
            "pset", "Набор", typeof(string),
            "prop", "Свойство", typeof(string),
            "param", "Параметр Revit", typeof(string),
            "dtype", "Тип", typeof(string),
            "scope", "I/T", typeof(string),
            "n", "Элементов", typeof(int),
            "filled", "Заполнено", typeof(int),
            "status", "Статус", typeof(string),
            "line", "Строка", typeof(int),
            "h_sev", "", typeof(string),
            "h_k", "", typeof(int));
        t.Widths["cls"] = 150; t.Widths["pset"] = 150; t.Widths["prop"] = 150; t.Widths["param"] = "*";
        t.Widths["dtype"] = 80; t.Widths["scope"] = 45; t.Widths["n"] = 90; t.Widths["filled"] = 95; t.Widths["status"] = 140; t.Widths["line"] = 70;
        // rows is rebuilt with the table so h_k indices stay valid after filtering.
        rows = new List<MapDataRow>();

        if (res != null) {
            string f = (dataFilter.Text ?? "").Trim().ToLowerInvariant();
            bool onlyProblems = chkOnlyProblems.IsChecked == true;
            foreach (MapDataRow r in res.Rows) {
                if (onlyProblems && r.Status == "ОК") continue;
                if (f.Length > 0 && !(r.Entity + " " + r.Pset + " " + r.Prop + " " + r.Param).ToLowerInvariant().Contains(f)) continue;
                // ОК rows get the "ok" severity regardless of r.Sev.
                string sev = r.Status == "ОК" ? "ok" : r.Sev;
                // Rows without a property describe a whole set: "—" when the status is "Не в
                // маппинге", otherwise "(весь набор)", and their Filled cell is left empty.
                string prop = r.Prop.Length > 0 ? r.Prop : (r.Status == "Не в маппинге" ? "—" : "(весь набор)");
                t.Add(r.Entity, r.Pset.Length > 0 ? r.Pset : "—", MapCheck.Show(prop), MapCheck.Show(r.Param), r.DType, r.Scope, r.N,
                    r.Prop.Length > 0 ? (object)r.Filled : null, r.Status, r.Line > 0 ? (object)r.Line : null, sev, rows.Count);
                rows.Add(r);
            }
            dataSummary.Text = (resModel != null ? resModel.Title : "") + " · " + res.Summary() + "\n" + scopeNote;
        } else dataSummary.Text = "Нажмите «Проверить» с галочкой «Проверить выгрузку данных модели».";
        Bind(dataGrid, t);
        // The items panel is reset because any earlier selection no longer matches the rebuilt
        // grid.
        ShowItems(null);
    }

    void OnFilterData(object s, RoutedEventArgs e) { if (ready && res != null) ShowData(); }

    void OnDataSelected(object s, SelectionChangedEventArgs e) {
        DataRowView rv = dataGrid.SelectedItem as DataRowView;
        if (rv == null) return;
        // Maps the selected grid row back to its MapDataRow through the hidden index.
        int i = (int) rv["h_k"];
        if (i >= 0 && i < rows.Count) ShowItems(rows[i]);
    }

    void ShowItems(MapDataRow r) {
        Table t = new Table("id", "ElementId", typeof(long), "cat", "Категория", typeof(string), "name", "Элемент", typeof(string), "what", "Что не так", typeof(string), "h_id", "", typeof(long));
        t.Widths["id"] = 100; t.Widths["cat"] = 140; t.Widths["name"] = "*"; t.Widths["what"] = 220;
        // With no row, shows a hint and an empty item list.
        if (r == null) noteText.Text = "Выберите строку слева — здесь появятся пояснение и элементы с проблемой.";
        else {
            string head = r.Entity + " · " + (r.Pset.Length > 0 ? r.Pset : "—") + " · "
                        + MapCheck.Show(r.Prop.Length > 0 ? r.Prop : "—") + " ← " + MapCheck.Show(r.Param.Length > 0 ? r.Param : "—")
                        + " (" + (r.DType.Length > 0 ? r.DType : "—") + ", " + (r.Scope.Length > 0 ? r.Scope : "—") + ")";
            // Counts are shown only for property rows, since whole-set rows have no per-element
            // fill data.
            string counts = r.Prop.Length > 0
                ? "\nЭлементов: " + r.N + " · заполнено: " + r.Filled + " · нет параметра: " + r.NMissing + " · пусто: " + r.NEmpty + " · не тот тип: " + r.NBad
                : "";
            noteText.Text = head + counts + "\n\n" + (r.Note.Length > 0 ? r.Note : "Всё в порядке: значение выгрузится у всех элементов.");
            foreach (KeyValuePair<MElem, string> it in r.Items)
                t.Add(it.Key.Id, it.Key.Category, it.Key.Name, it.Value, it.Key.Id);
            // The item list is treated as capped at MapData.LimitItems, so reaching that count
            // means the list may be partial.
            if (r.Items.Count >= MapData.LimitItems) Status("Показаны первые " + MapData.LimitItems + " элементов");
        }
        Bind(itemsGrid, t);
    }

    void OnSelectInRevit(object s, RoutedEventArgs e) {
        // Uses resModel instead of the current combo choice, because the ids belong to the model
        // that was analysed.
        ModelInfo m = resModel;
        List<DataRowView> sel = itemsGrid.SelectedItems.OfType<DataRowView>().ToList();
        if (m == null || sel.Count == 0) { Msg("Выберите элементы в таблице справа."); return; }
        // Rows whose hidden id is DBNull are skipped.
        List<long> ids = sel.Where(v => v["h_id"] != DBNull.Value).Select(v => (long) v["h_id"]).ToList();
        UIDocument uidoc = uiapp.ActiveUIDocument;
        try {
            // Host elements are selected and zoomed to directly; link elements become link
            // references through the link instance, which needs Rvt.CanSelectLinked; anything else
            // is only explained to the user.
            if (m.Kind == "host") {
                List<ElementId> eids = ids.Select(Rvt.EId).ToList();
                uidoc.Selection.SetElementIds(eids);
                uidoc.ShowElements(eids);
                Status("Выделено: " + eids.Count);
            } else if (m.Kind == "link" && m.LinkInstance != null && Rvt.CanSelectLinked) {
                List<Reference> refs = new List<Reference>();
                foreach (long id in ids) {
                    Element le = m.Doc.GetElement(Rvt.EId(id));
                    if (le != null) refs.Add(new Reference(le).CreateLinkReference(m.LinkInstance));
                }
                Rvt.SelectReferences(uidoc, refs);
                Status("Выделено из связи: " + refs.Count);
            } else
                Msg("Элементы другого открытого документа или вложенной связи выделить нельзя" + (Rvt.CanSelectLinked ? "" : " (в Revit 2019 — и элементы связей)") + " — откройте эту модель и проверьте её как активную.");
        } catch (Exception ex) { Msg("Не удалось выделить элементы: " + ex.Message); }
    }

    void OnCsvData(object s, RoutedEventArgs e) {
        if (res == null) { Msg("Сначала проверьте выгрузку данных."); return; }
        SaveFileDialog dlg = new SaveFileDialog { Title = "Сохранить отчёт", Filter = "CSV (*.csv)|*.csv", FileName = "Маппинг_выгрузка.csv" };
        if (dlg.ShowDialog(this) != true) return;
        // Exports every analysed row regardless of grid filters, with the per-element counts and
        // at most 200 element ids per row.
        if (!WriteCsv(dlg.FileName, new[] { "Класс IFC", "Набор", "Свойство", "Параметр Revit", "Тип", "I/T", "Элементов", "Заполнено",
            "Нет параметра", "Пусто", "Не тот тип", "Статус", "Строка", "Пояснение", "ElementId (до 200)" },
            res.Rows.Select(r => new object[] { r.Entity, r.Pset, r.Prop, r.Param, r.DType, r.Scope, r.N, r.Prop.Length > 0 ? (object)r.Filled : "",
                r.NMissing, r.NEmpty, r.NBad, r.Status,
                r.Line > 0 ? (object)r.Line : "", r.Note, string.Join(", ", r.Items.Take(200).Select(i => i.Key.Id)) }))) return;
        Status("Сохранено: " + dlg.FileName);
    }

    void OnFromExport(object s, RoutedEventArgs e) {
        // Only export settings that name a user property-set file are offered; entries whose file
        // is missing are shown but disabled.
        List<ExportConfig> ok = exportCfgs.Where(c => c.UserPsetsFile.Length > 0).ToList();
        if (ok.Count == 0) { Msg("В проекте нет сохранённых настроек экспорта IFC с файлом пользовательских наборов свойств."); return; }
        ContextMenu cm = new ContextMenu();
        foreach (ExportConfig c in ok) {
            bool exists = File.Exists(c.UserPsetsFile);
            MenuItem mi = new MenuItem {
                Header = new TextBlock { Text = c.Name + "  —  " + c.UserPsetsFile + (exists ? "" : "  (файл не найден)") },
                IsEnabled = exists };
            ExportConfig cc = c;
            // Choosing an entry makes that file the current mapping through AddPath, which also
            // saves it to the shared list.
            mi.Click += (o, a) => { AddPath(cc.UserPsetsFile); Status("Файл маппинга из настройки «" + cc.Name + "»"); };
            cm.Items.Add(mi);
        }
        // The menu opens at the clicked button.
        cm.PlacementTarget = (UIElement) s;
        cm.IsOpen = true;
    }
    #endregion

    #region IDS

    /// <summary>
    /// Files that fail to load are left out of idsFiles but stay in cfg.IdsPaths, so they are
    /// skipped by the combo and by CoverFiles.
    /// </summary>
    void LoadIds() {
        idsFiles.Clear();
        foreach (string p in cfg.IdsPaths) {
            try { idsFiles[p] = Ids.Load(p); } catch (Exception) { }
        }
        FillIdsCombo();
    }

    void FillIdsCombo() {
        readyIds = false;
        idsCombo.Items.Clear();
        // Only successfully loaded IDS files are listed.
        List<string> ps = cfg.IdsPaths.Where(idsFiles.ContainsKey).ToList();
        idsChoices = new List<List<string>> { null };
        idsChoices.AddRange(ps.Select(p => new List<string> { p }));
        idsChoices.Add(new List<string>());
        idsCombo.Items.Add("Все загруженные IDS (" + ps.Count + ")");
        foreach (string p in ps) idsCombo.Items.Add(idsFiles[p].Label + "  ·  " + idsFiles[p].Specs.Count + " спец.");
        idsCombo.Items.Add("— не проверять покрытие —");
        int sel = 0;
        // Saved CoverIds: an empty list means all, ["-"] means none, a single path means that
        // file; a saved path that is no longer loaded falls back to all, e.g. with three loaded
        // files the choices are indices 0 to 4 and "none" is 4.
        if (cfg.CoverIds.Count == 1 && cfg.CoverIds[0] == "-") sel = idsChoices.Count - 1;
        else if (cfg.CoverIds.Count == 1 && ps.Contains(cfg.CoverIds[0])) sel = ps.IndexOf(cfg.CoverIds[0]) + 1;
        idsCombo.SelectedIndex = sel;
        readyIds = true;
    }

    /// <summary>IDS-файлы, выбранные для проверки покрытия.</summary>
    List<IdsFile> CoverFiles() {
        int i = idsCombo.SelectedIndex;
        if (i < 0 || i >= idsChoices.Count) return new List<IdsFile>();
        // A null choice expands to every currently loaded file; the empty "none" choice yields no
        // files, so RunCover clears the coverage.
        List<string> ps = idsChoices[i] ?? cfg.IdsPaths.Where(idsFiles.ContainsKey).ToList();
        return ps.Select(p => idsFiles[p]).ToList();
    }

    void OnIdsChanged(object s, SelectionChangedEventArgs e) {
        if (!readyIds) return;
        int i = idsCombo.SelectedIndex;
        List<string> choice = i >= 0 && i < idsChoices.Count ? idsChoices[i] : null;
        // Stores the choice in the same encoding FillIdsCombo reads: all is an empty list, none is
        // ["-"], otherwise a copy of the path list.
        cfg.CoverIds = choice == null ? new List<string>() : (choice.Count == 0 ? new List<string> { "-" } : choice.ToList());
        cfg.Save();
        // Coverage is recomputed only when a mapping report exists; otherwise it waits for the
        // next run.
        if (rep != null) RunCover();
    }

    void OnAddIds(object s, RoutedEventArgs e) {
        OpenFileDialog dlg = new OpenFileDialog { Title = "IDS-файлы", Filter = "IDS (*.ids;*.xml)|*.ids;*.xml|Все файлы (*.*)|*.*", Multiselect = true };
        if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir)) dlg.InitialDirectory = cfg.LastDir;
        if (dlg.ShowDialog(this) != true) return;
        List<string> bad = new List<string>();
        foreach (string p in dlg.FileNames) {
            // A file that loads is added to the config once; failures are collected and reported
            // together after the combo is refilled.
            try { idsFiles[p] = Ids.Load(p); }
            catch (Exception ex) { bad.Add(Path.GetFileName(p) + " — " + ex.Message); continue; }
            if (!cfg.IdsPaths.Contains(p)) cfg.IdsPaths.Add(p);
            cfg.LastDir = Path.GetDirectoryName(p);
        }
        cfg.Save();
        FillIdsCombo();
        if (bad.Count > 0) Msg("Не удалось загрузить:\n" + string.Join("\n", bad));
        if (rep != null) RunCover();
    }

    void RunCover() {
        List<IdsFile> files = CoverFiles();
        // cover stays null without a report or without chosen IDS, and ShowCover then shows a
        // hint.
        cover = files.Count > 0 && rep != null ? MapCover.Coverage(files, rep) : null;
        ShowCover();
    }

    void ShowCover() {
        Table t = new Table(
            "ids", "IDS", typeof(string),
            "spec", "Спецификация", typeof(string),
            "cls", "Класс IFC", typeof(string),
            "pset", "Набор", typeof(string),
            "prop", "Свойство", typeof(string),
            "card", "По IDS", typeof(string),
            "status", "Статус", typeof(string),
            "note", "Пояснение", typeof(string),
            "h_sev", "", typeof(string));
        t.Widths["ids"] = 130; t.Widths["spec"] = 220; t.Widths["cls"] = 150; t.Widths["pset"] = 150;
        t.Widths["prop"] = 160; t.Widths["card"] = 110; t.Widths["status"] = 150; t.Widths["note"] = "*";

        if (cover == null) coverSummary.Text = rep == null || CoverFiles().Count == 0
            ? "Выберите IDS для покрытия (список общий с «Проверкой по IDS») и нажмите «Проверить»."
            : "";
        else {
            bool onlyProblems = covProblems.IsChecked == true;
            string f = (coverFilter.Text ?? "").Trim().ToLowerInvariant();
            foreach (CoverRow r in cover) {
                if (onlyProblems && r.Status == "ОК") continue;
                if (f.Length > 0 && !(r.Spec + " " + r.Cls + " " + r.Pset + " " + r.Prop + " " + r.Ids).ToLowerInvariant().Contains(f)) continue;
                // ОК rows get the "ok" severity, others keep the severity from the coverage row.
                t.Add(r.Ids, r.Spec, r.Cls, r.Pset, r.Prop, r.Card, r.Status, r.Note, r.Status == "ОК" ? "ok" : r.Sev);
            }
            coverSummary.Text = MapCover.Summary(cover);
        }
        Bind(coverGrid, t);
    }

    void OnFilterCover(object s, RoutedEventArgs e) { if (ready && cover != null) ShowCover(); }

    void OnCsvCover(object s, RoutedEventArgs e) {
        // Export also needs at least one coverage row; the CSV adds the mapping line and Revit
        // parameter, which the grid does not show, and ignores grid filters.
        if (cover == null || cover.Count == 0) { Msg("Сначала выполните проверку с выбранными IDS."); return; }
        SaveFileDialog dlg = new SaveFileDialog { Title = "Сохранить отчёт", Filter = "CSV (*.csv)|*.csv", FileName = "Маппинг_покрытие_IDS.csv" };
        if (dlg.ShowDialog(this) != true) return;
        if (!WriteCsv(dlg.FileName, new[] { "IDS", "Спецификация", "Класс IFC", "Набор", "Свойство", "По IDS", "Статус", "Строка маппинга", "Параметр Revit", "Пояснение" },
            cover.Select(r => new object[] { r.Ids, r.Spec, r.Cls, r.Pset, r.Prop, r.Card, r.Status, r.Line > 0 ? r.Line.ToString(CultureInfo.InvariantCulture) : "", r.Param, r.Note }))) return;
        Status("Сохранено: " + dlg.FileName);
    }
    #endregion
}
}
