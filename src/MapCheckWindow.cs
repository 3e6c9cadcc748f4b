/*
 * Checks a property-set mapping file in three tabs: syntax, model data and coverage of loaded IDS
 * files. OnRun parses the chosen file into rep, rebuilds the syntax and coverage tables from it,
 * and clears res. If the data checkbox is on, it collects the chosen model's elements and analyses
 * them into res. Every Show* method builds a fresh Table and binds it to its grid; OnGenColumn
 * then looks the table up by grid name to set captions and widths. The filter handlers redraw from
 * the cached rep, res and cover without re-reading anything. The long work runs synchronously, so
 * Status pumps the dispatcher and the Cancel flag is polled through callbacks.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace IxtaTix;

public partial class MapCheckWindow : Window
{
  const string Title0 = "Проверка маппинга";
  const string DonateUrl = "https://donate.example/donation/target";

  readonly UIApplication uiapp;
  readonly Config cfg;
  readonly List<ModelInfo> models;
  /// <summary>
  /// Tables keyed by DataGrid Name; Bind fills it and OnGenColumn reads it, so every grid must be
  /// bound through Bind to get captions and widths.
  /// </summary>
  readonly Dictionary<string, Table> tables = [];
  /// <summary>
  /// ready blocks handlers that fire from XAML IsChecked values during InitializeComponent;
  /// readyCombo mutes OnMapChanged while FillMappings rebuilds items; cancel is set by the Cancel
  /// button, read by the () =&gt; cancel callbacks and reset by Busy.
  /// </summary>
  bool ready, readyCombo, cancel;
  MapReport rep;
  /// <summary>
  /// Null until a data check finishes; OnRun sets it back to null before each run so results from
  /// an earlier file are never shown.
  /// </summary>
  DataResult res;
  /// <summary>
  /// The model res was computed for; OnSelectInRevit uses it to decide between host ids and link
  /// references.
  /// </summary>
  ModelInfo resModel;
  /// <summary>
  /// The MapDataRow behind each visible data-grid row, in display order; the hidden h_k column
  /// holds the index into this list.
  /// </summary>
  List<MapDataRow> rows = [];
  List<ExportConfig> exportCfgs = [];
  /// <summary>
  /// Null when no coverage was computed, either because no IDS is selected or because there is no
  /// report yet.
  /// </summary>
  List<CoverRow> cover;
  string scopeNote = "";
  readonly Dictionary<string, IdsFile> idsFiles = [];
  /// <summary>
  /// Parallel to idsCombo items: a null entry means all loaded files, a one-path list means a
  /// single file, and an empty list means skip coverage.
  /// </summary>
  List<List<string>> idsChoices = [];
  bool readyIds;

  public MapCheckWindow(UIApplication app)
  {
    uiapp = app;
    InitializeComponent();
    cfg = Config.Load();
    try
    {
      // Caps the XAML size to the work area minus a 40 px margin, e.g. 1280×800 on a 1366×728 area
      // becomes 1280×688; MinWidth is lowered so it never exceeds the new Width.
      var wa = SystemParameters.WorkArea;
      Width = Math.Min(Width, wa.Width - 40);
      Height = Math.Min(Height, wa.Height - 40);
      MinWidth = Math.Min(MinWidth, Width);
    }
    catch (Exception) { }
    try
    { logoImg.Source = App.Png("logo.png", 0); }
    catch (Exception) { }

    // Hooked before any Bind so the first generated columns already get captions, widths and
    // hidden h_ columns.
    foreach (var g in new[] { synGrid, dataGrid, itemsGrid, coverGrid })
      g.AutoGeneratingColumn += OnGenColumn;

    // If reading fails the list stays empty, and OnFromExport then reports that no configuration
    // has a pset file.
    try { exportCfgs = ExportCfgRvt.ReadConfigs(uiapp.ActiveUIDocument.Document); }
    catch (Exception) { }

    // Selection changes during FillMappings are muted by readyCombo, so UpdateFileInfo is called
    // explicitly at the end.
    FillMappings(cfg.LastMapping);
    models = Extract.ListModels(uiapp);
    foreach (var mo in models) modelCombo.Items.Add(mo.Title + "  ·  " + mo.DisplayKind);
    if (models.Count > 0) modelCombo.SelectedIndex = 0;
    LoadIds();
    // Set just before tabSyntax is checked so OnTab actually runs and shows the syntax panel.
    ready = true;
    tabSyntax.IsChecked = true;
    UpdateFileInfo();
  }

  // ---------- таблицы ----------

  /// <summary>Таблица на колонках DataColumn; значения — в виде для чтения.</summary>
  class Table
  {
    /// <summary>
    /// Values are stored as display values; a caption lives in Caps, and Widths holds pixel numbers
    /// or "*" for a star column.
    /// </summary>
    public DataTable Dt = new("t");
    public Dictionary<string, string> Caps = [];
    public Dictionary<string, object> Widths = [];

    /// <summary>
    /// Arguments come in triples (name, caption, type), e.g. "line", "Строка", typeof(int) adds an
    /// int column named line captioned Строка.
    /// </summary>
    public Table(params object[] cols)
    {
      for (int c = 0; c < cols.Length; c += 3)
      {
        Dt.Columns.Add(new DataColumn((string)cols[c], (Type)cols[c + 2]));
        Caps[(string)cols[c]] = (string)cols[c + 1];
      }
    }

    public void Add(params object[] values)
    {
      var row = Dt.NewRow();
      // Values are positional; null becomes DBNull so int columns can show an empty cell.
      for (int c = 0; c < values.Length; c++) row[c] = values[c] ?? DBNull.Value;
      Dt.Rows.Add(row);
    }
  }

  /// <summary>Подписи и ширины колонок таблицы.</summary>
  void OnGenColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
  {
    // Grids that were never passed to Bind keep the default generated columns.
    if (!tables.TryGetValue(((FrameworkElement)sender).Name, out var t)) return;
    string prop = e.PropertyName;
    // h_ columns stay in the DataRowView, where the XAML row style reads h_sev and the code reads
    // h_k and h_id, but they are never shown.
    if (prop.StartsWith("h_", StringComparison.Ordinal))
    { e.Cancel = true; return; }                          // служебные колонки
    var col = e.Column;
    // Each underscore is doubled, the WPF escape for a literal underscore where a single one marks
    // an access key.
    col.Header = (t.Caps.TryGetValue(prop, out var cap) ? cap : prop).Replace("_", "__");
    col.IsReadOnly = true;
    if (t.Widths.TryGetValue(prop, out var w))
    {
      // A star column fills the remaining width but never shrinks below 240 px; numeric widths are
      // parsed with the invariant culture.
      if (w is string ws && ws == "*") { col.Width = new DataGridLength(1, DataGridLengthUnitType.Star); col.MinWidth = 240; }
      else col.Width = new DataGridLength(Convert.ToDouble(w, CultureInfo.InvariantCulture));
    }
  }

  void Bind(DataGrid grid, Table t)
  {
    // The table is registered before ItemsSource changes so column generation can find it.
    tables[grid.Name] = t;
    grid.ItemsSource = t.Dt.DefaultView;
  }

  // ---------- состояние ----------

  /// <summary>Обработать очередь событий окна (прогресс, статус, отмена не «висят»).</summary>
  static void DoEvents()
  {
    // Pushes a nested frame that ends only when a Background-priority item runs, so input and
    // render work already queued at higher priority is processed first. Without this, the status
    // text, progress bar and Cancel clicks would stall until OnRun returns.
    var frame = new DispatcherFrame();
    Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
      new Action(() => frame.Continue = false));
    Dispatcher.PushFrame(frame);
  }

  void Status(string text, double? frac = null)
  {
    statusLbl.Text = text;
    // frac is a 0–1 fraction mapped to the 0–100 bar and clamped, e.g. 0.45 gives 45 and 1.2 gives
    // 100; a null frac leaves the bar as it is.
    if (frac is double f) progress.Value = Math.Max(0, Math.Min(100, f * 100));
    DoEvents();
  }

  void Busy(bool on)
  {
    btnRun.IsEnabled = btnFix.IsEnabled = !on;
    btnCancel.IsEnabled = on;
    // cancel is cleared both on start and on end, so a click left over from one run cannot abort
    // the next one.
    cancel = false;
    if (!on) progress.Value = 0;
    DoEvents();
  }

  void Msg(string text) => MessageBox.Show(this, text, Title0);

  bool Ask(string text)
    => MessageBox.Show(this, text, Title0, MessageBoxButton.YesNo) == MessageBoxResult.Yes;

  void OnCancel(object s, RoutedEventArgs e) { cancel = true; Status("Отмена…"); }

  void OnDonate(object s, RoutedEventArgs e)
  {
    try
    {
      Process.Start(new ProcessStartInfo(DonateUrl) { UseShellExecute = true });
    }
    catch (Exception ex)
    { Msg("Не удалось открыть браузер: " + ex.Message + "\n\n" + DonateUrl); }
  }

  // ---------- вкладки ----------

  void OnTab(object s, RoutedEventArgs e)
  {
    // Each panel shows only while its radio button is checked.
    if (!ready) return;
    panelSyntax.Visibility = tabSyntax.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    panelData.Visibility = tabData.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    panelCover.Visibility = tabCover.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
  }

  // ---------- файл маппинга ----------

  bool WriteCsv(string path, string[] header, IEnumerable<object[]> data)
  {
    // Every field is quoted and inner quotes are doubled, e.g. a"b becomes "a""b"; null becomes an
    // empty string. Fields are separated by semicolons, lines end with CRLF, and the file is UTF-8
    // with a byte-order mark.
    static string Q(object v) => "\"" + Convert.ToString(v, CultureInfo.InvariantCulture).Replace("\"", "\"\"") + "\"";
    var sb = new StringBuilder();
    sb.Append(string.Join(";", header.Select(Q))).Append("\r\n");
    foreach (var row in data) sb.Append(string.Join(";", row.Select(Q))).Append("\r\n");
    // A locked file or a read-only folder is reported and gives false.
    try { File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true)); return true; }
    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Msg("Не удалось сохранить CSV (файл открыт в Excel или нет доступа к папке): " + ex.Message); return false; }
  }

  /// <summary>
  /// Empty entries are dropped, and combo indexes refer to this filtered list, so CurPath must
  /// filter the same way.
  /// </summary>
  List<string> Paths()
    => cfg.MappingPaths.Where(p => !string.IsNullOrEmpty(p)).ToList();

  void FillMappings(string select)
  {
    readyCombo = false;
    mapCombo.Items.Clear();
    var paths = Paths();
    foreach (var p in paths) mapCombo.Items.Add(Path.GetFileName(p) + "   —   " + Path.GetDirectoryName(p));
    // IndexOf returns -1 for an unknown or null selection, and Math.Max turns that into the first
    // entry.
    if (paths.Count > 0) mapCombo.SelectedIndex = Math.Max(0, paths.IndexOf(select ?? ""));
    readyCombo = true;
  }

  string CurPath()
  {
    var paths = Paths();
    // Returns "" when nothing is selected or the index falls outside the current list.
    return mapCombo.SelectedIndex is >= 0 and var i && i < paths.Count ? paths[i] : "";
  }

  void UpdateFileInfo()
  {
    string p = CurPath();
    if (p.Length == 0)
    { fileInfo.Text = "Файл не выбран — нажмите «Обзор…». Список общий с «Проверкой по IDS»."; return; }
    try
    {
      var fi = new FileInfo(p);
      fileInfo.Text = fi.Exists
        ? p + " · " + fi.Length + " байт · изменён " + fi.LastWriteTime.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
        : p + " · файл не найден";
    }
    catch (Exception) { fileInfo.Text = p; }
  }

  void OnMapChanged(object s, SelectionChangedEventArgs e)
  {
    if (readyCombo) UpdateFileInfo();
  }

  void AddPath(string path)
  {
    // Removing and then inserting moves an existing path to the front instead of duplicating it,
    // since matching is by exact string.
    cfg.MappingPaths.Remove(path);
    cfg.MappingPaths.Insert(0, path);
    cfg.LastMapping = path;
    cfg.Save();
    FillMappings(path);
    UpdateFileInfo();
  }

  void OnBrowse(object s, RoutedEventArgs e)
  {
    var dlg = new OpenFileDialog { Title = "Файл маппинга (наборы свойств IFC)", Filter = "Текст (*.txt)|*.txt|Все файлы (*.*)|*.*" };
    if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir)) dlg.InitialDirectory = cfg.LastDir;
    if (dlg.ShowDialog(this) != true) return;
    cfg.LastDir = Path.GetDirectoryName(dlg.FileName);
    AddPath(dlg.FileName);
  }

  void OnOpenFile(object s, RoutedEventArgs e)
  {
    string p = CurPath();
    if (p.Length == 0 || !File.Exists(p)) { Msg("Файл не выбран или не найден."); return; }
    // The path is quoted so paths with spaces reach notepad as one argument.
    try { Process.Start("notepad.exe", "\"" + p + "\""); }
    catch (Exception ex) { Msg("Не удалось открыть: " + ex.Message); }
  }

  // ---------- проверка ----------

  void OnRun(object s, RoutedEventArgs e)
  {
    string path = CurPath();
    if (path.Length == 0) { Msg("Выберите файл маппинга («Обзор…»)."); return; }
    // Only read and access errors are caught here; other exceptions from parsing propagate.
    try { rep = MapCheck.CheckFile(path); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    { Msg("Не удалось прочитать файл: " + ex.Message); return; }
    // The file is remembered as last used only after it was read successfully.
    cfg.LastMapping = path;
    cfg.Save();

    // Coverage depends on rep, so it is recomputed here; clearing res and redrawing empties the
    // data tab even when the data check is skipped or fails.
    ShowSyntax();
    RunCover();
    res = null;
    ShowData();

    if (chkData.IsChecked == true && modelCombo.SelectedIndex >= 0)
    {
      var m = models[modelCombo.SelectedIndex];
      Busy(true);
      try
      {
        var doc = uiapp.ActiveUIDocument.Document;
        var cfgExport = ExportCfgRvt.FindConfig(exportCfgs, cfg.ExportConfig);
        // The export configuration's category map applies only when the checked model is the
        // active document; linked models get null.
        var cat = ExportCfgRvt.CatmapFor(m.Doc, cfg.CatmapSrc, cfg.CatmapFile,
          m.Doc.Equals(doc) ? cfgExport : null, cfg.CategoryMap);
        var scope = ExportCfgRvt.ScopeFor(doc, cfg.Scope, cfgExport);
        // The export scope note is shown only for the host model; other models are checked whole.
        scopeNote = "Проверяется: " + (m.Kind == "host" ? scope.Item2 : "вся модель") + ". Классы по категориям: " + cat.Item2 + ".";
        // Collect and Analyze report progress through Status and poll cancel; a cancel ends in
        // CancelledByUser.
        var els = MapDataRvt.Collect(m, cat.Item1, (text, f) => Status(text, f), () => cancel, scope.Item1);
        Status("Параметры: " + m.Title, 0);
        var src = new RevitParamSource(m.Doc);
        res = MapData.Analyze(rep, els, src, (text, f) => Status(text, f), () => cancel);
        resModel = m;
        ShowData();
        Status("Готово · " + m.Title + " · " + res.Summary());
      }
      catch (CancelledByUser)
      { Status("Отменено"); }
      catch (Exception ex)
      {
        Status("Ошибка: " + ex.Message);
        Msg("Проверка данных прервана: " + ex.Message);
      }
      finally { Busy(false); }
    }
    else
      Status("Готово · " + rep.Summary());
    // Opens the syntax tab when the file has errors or no data result exists, otherwise the data
    // tab.
    if (rep.Count("error") > 0 || res == null) tabSyntax.IsChecked = true;
    else tabData.IsChecked = true;
  }

  // ---------- синтаксис ----------

  void ShowSyntax()
  {
    // h_sev holds the raw severity for the XAML row colouring.
    var t = new Table(
      "line", "Строка", typeof(int), "sev", "Важность", typeof(string), "msg", "Что не так", typeof(string),
      "src", "Строка файла", typeof(string), "h_sev", "", typeof(string));
    t.Widths["line"] = 70; t.Widths["sev"] = 130; t.Widths["msg"] = "*"; t.Widths["src"] = 420;

    // With all three boxes unchecked, the set is empty and the table has no rows.
    var want = new HashSet<string>();
    if (chkSynErr.IsChecked == true) want.Add("error");
    if (chkSynWarn.IsChecked == true) want.Add("warning");
    if (chkSynInfo.IsChecked == true) want.Add("info");

    if (rep != null)
    {
      foreach (var iss in rep.Sorted())
      {
        if (!want.Contains(iss.Sev)) continue;
        // Issue lines are 1-based; a line of 0 or past the end shows no source text.
        string src = iss.Line > 0 && iss.Line <= rep.Lines.Length ? MapCheck.Show(rep.Lines[iss.Line - 1]) : "";
        t.Add(iss.Line > 0 ? iss.Line : null, Sev.Title(iss.Sev), iss.Msg, src, iss.Sev);
      }
      int errors = rep.Count("error");
      synSummary.Text = (errors == 0 ? "Ошибок нет" : "Ошибок: " + errors)
        + " · " + rep.Summary() + " · кодировка " + rep.Encoding;
    }
    Bind(synGrid, t);
  }

  void OnFilterSyn(object s, RoutedEventArgs e)
  {
    if (ready && rep != null) ShowSyntax();
  }

  void OnFix(object s, RoutedEventArgs e)
  {
    string src = CurPath();
    if (src.Length == 0 || !File.Exists(src)) { Msg("Файл не выбран или не найден."); return; }
    // When the decode flag is set, saving as UTF-8 is itself a change, so a copy is offered even
    // with no text changes.
    string text = MapCheck.Decode(File.ReadAllBytes(src), out _, out bool fromCp1251);
    string fixedText = MapCheck.FixText(text, out var changes);
    if (changes.Count == 0 && !fromCp1251)
    { Msg("Исправлять автоматически нечего.\n\nОставшиеся проблемы (пробелы вместо табуляции, "
        + "неизвестные классы и типы, сломанные заголовки) нужно поправить вручную — см. таблицу."); return; }

    var dlg = new SaveFileDialog
    {
      Title = "Сохранить исправленную копию",
      Filter = "Текст (*.txt)|*.txt",
      InitialDirectory = Path.GetDirectoryName(src),
      FileName = Path.GetFileNameWithoutExtension(src) + "_исправлено" + (Path.GetExtension(src).Length > 0 ? Path.GetExtension(src) : ".txt")
    };
    if (dlg.ShowDialog(this) != true) return;
    // Only the file picked in the dialog is written.
    File.WriteAllText(dlg.FileName, fixedText, new UTF8Encoding(true));

    // Lists at most 25 changes, e.g. 30 changes give 25 lines plus "… и ещё 5".
    var details = changes.Take(25).Select(c => "Строка " + c.Key + ": " + c.Value).ToList();
    if (changes.Count > 25) details.Add("… и ещё " + (changes.Count - 25));
    if (fromCp1251) details.Insert(0, "Кодировка Windows-1251 → UTF-8");
    // The fixed text is re-checked in memory to count what is left before asking.
    var check = MapCheck.CheckText(fixedText);
    string ask = "Сохранено: " + dlg.FileName + "\n\n" + string.Join("\n", details)
      + "\n\nОсталось ошибок: " + check.Count("error") + ", предупреждений: " + check.Count("warning")
      + " (их нужно поправить вручную).\n\nПроверить исправленный файл?";
    // On yes, the copy moves to the front of the list and the whole check runs on it.
    if (Ask(ask)) { AddPath(dlg.FileName); OnRun(null, null); }
  }

  void OnCsvSyn(object s, RoutedEventArgs e)
  {
    if (rep == null) { Msg("Сначала выполните проверку."); return; }
    var dlg = new SaveFileDialog { Title = "Сохранить отчёт", Filter = "CSV (*.csv)|*.csv", FileName = "Маппинг_синтаксис.csv" };
    if (dlg.ShowDialog(this) != true) return;
    // Exports every issue regardless of the severity checkboxes, and adds the Code column that the
    // grid lacks.
    if (!WriteCsv(dlg.FileName, ["Строка", "Важность", "Код", "Что не так", "Строка файла"],
      rep.Sorted().Select(i => new object[]
      {
        i.Line > 0 ? i.Line.ToString(CultureInfo.InvariantCulture) : "", Sev.Title(i.Sev), i.Code, i.Msg,
        i.Line > 0 && i.Line <= rep.Lines.Length ? MapCheck.Show(rep.Lines[i.Line - 1]) : ""
      }))) return;
    Status("Сохранено: " + dlg.FileName);
  }

  // ---------- данные ----------

  void ShowData()
  {
    // h_k holds the row's index into rows, the link from a selected grid row back to its
    // MapDataRow.
    var t = new Table(
      "cls", "Класс IFC", typeof(string), "pset", "Набор", typeof(string), "prop", "Свойство", typeof(string),
      "param", "Параметр Revit", typeof(string), "dtype", "Тип", typeof(string),
      "scope", "I/T", typeof(string),
      "n", "Элементов", typeof(int), "filled", "Заполнено", typeof(int),
      "status", "Статус", typeof(string), "line", "Строка", typeof(int),
      "h_sev", "", typeof(string), "h_k", "", typeof(int));
    t.Widths["cls"] = 150; t.Widths["pset"] = 150; t.Widths["prop"] = 150; t.Widths["param"] = "*";
    t.Widths["dtype"] = 80; t.Widths["scope"] = 45; t.Widths["n"] = 90; t.Widths["filled"] = 95; t.Widths["status"] = 140; t.Widths["line"] = 70;

    // rows is rebuilt together with the table so the h_k indexes stay valid.
    rows = [];
    if (res != null)
    {
      string filter = (dataFilter.Text ?? "").Trim().ToLowerInvariant();
      bool onlyProblems = chkOnlyProblems.IsChecked == true;
      foreach (var r in res.Rows)
      {
        // The text filter is a case-insensitive substring match on class, set, property and
        // parameter joined by spaces.
        if (onlyProblems && r.Status == "ОК") continue;
        if (filter.Length > 0 && !(r.Entity + " " + r.Pset + " " + r.Prop + " " + r.Param)
          .ToLowerInvariant().Contains(filter)) continue;
        string sev = r.Status == "ОК" ? "ok" : r.Sev;
        // An empty property shows "—" for rows not in the mapping and "(весь набор)" for whole-set
        // rows; those rows also leave Filled empty.
        string prop = r.Prop.Length > 0 ? r.Prop : r.Status == "Не в маппинге" ? "—" : "(весь набор)";
        t.Add(r.Entity, r.Pset.Length > 0 ? r.Pset : "—", MapCheck.Show(prop), MapCheck.Show(r.Param),
          r.DType, r.Scope, r.N, r.Prop.Length > 0 ? r.Filled : null,
          r.Status, r.Line > 0 ? r.Line : null, sev, rows.Count);
        rows.Add(r);
      }
      dataSummary.Text = (resModel != null ? resModel.Title : "") + " · " + res.Summary() + "\n" + scopeNote;
    }
    else
      dataSummary.Text = "Нажмите «Проверить» с галочкой «Проверить выгрузку данных модели».";
    Bind(dataGrid, t);
    // Rebinding loses the selection, so the right pane is cleared too.
    ShowItems(null);
  }

  void OnFilterData(object s, RoutedEventArgs e)
  {
    if (ready && res != null) ShowData();
  }

  void OnDataSelected(object s, SelectionChangedEventArgs e)
  {
    if (dataGrid.SelectedItem is not DataRowView v) return;
    // The index is checked against rows so a stale view cannot read outside the list.
    int k = (int)v["h_k"];
    if (k >= 0 && k < rows.Count) ShowItems(rows[k]);
  }

  /// <summary>Элементы, о которых показали в выбранной строке; null — просто очистить таблицу.</summary>
  void ShowItems(MapDataRow r)
  {
    var t = new Table("id", "ElementId", typeof(long), "cat", "Категория", typeof(string),
      "name", "Элемент", typeof(string), "what", "Что не так", typeof(string), "h_id", "", typeof(long));
    t.Widths["id"] = 100; t.Widths["cat"] = 140; t.Widths["name"] = "*"; t.Widths["what"] = 220;
    if (r == null)
      noteText.Text = "Выберите строку слева — здесь появятся пояснение и элементы с проблемой.";
    else
    {
      noteText.Text = r.Entity + " · " + (r.Pset.Length > 0 ? r.Pset : "—") + " · "
        + MapCheck.Show(r.Prop.Length > 0 ? r.Prop : "—") + " ← "
        + MapCheck.Show(r.Param.Length > 0 ? r.Param : "—") + " (" + (r.DType.Length > 0 ? r.DType : "—") + ", "
        + (r.Scope.Length > 0 ? r.Scope : "—") + ")"
        + (r.Prop.Length > 0 ? "\nЭлементов: " + r.N + " · заполнено: " + r.Filled
            + " · нет параметра: " + r.NMissing + " · пусто: " + r.NEmpty + " · не тот тип: " + r.NBad : "")
        + "\n\n" + (r.Note.Length > 0 ? r.Note : "Всё в порядке: значение выгрузится у всех элементов.");
      // Each item's value is the reason text; its id is also stored in hidden h_id for selection.
      foreach (var p in r.Items) t.Add(p.Key.Id, p.Key.Category, p.Key.Name, p.Value, p.Key.Id);
      // When the list holds 5000 or more items, the status says only the first 5000 are shown.
      if (r.Items.Count >= MapData.LimitItems) Status("Показаны первые " + MapData.LimitItems + " элементов");
    }
    Bind(itemsGrid, t);
  }

  void OnSelectInRevit(object s, RoutedEventArgs e)
  {
    var m = resModel;
    var items = itemsGrid.SelectedItems.OfType<DataRowView>().ToList();
    if (m == null || items.Count == 0) { Msg("Выберите элементы в таблице справа."); return; }
    // Rows with an empty id are skipped.
    var ids = items.Where(v => v["h_id"] != DBNull.Value).Select(v => (long)v["h_id"]).ToList();
    var uidoc = uiapp.ActiveUIDocument;
    try
    {
      if (m.Kind == "host")
      {
        // Host elements are selected and shown directly by id.
        var elIds = ids.Select(i => Rvt.EId(i)).ToList();
        uidoc.Selection.SetElementIds(elIds);
        uidoc.ShowElements(elIds);
        Status("Выделено: " + elIds.Count);
      }
      else if (m.Kind == "link" && m.LinkInstance != null && Rvt.CanSelectLinked)
      {
        // Link elements need references created through the link instance; ids not found in the
        // link document are skipped, so the count can be lower.
        var refs = new List<Reference>();
        foreach (long id in ids)
        {
          var el = m.Doc.GetElement(Rvt.EId(id));
          if (el != null) refs.Add(new Reference(el).CreateLinkReference(m.LinkInstance));
        }
        Rvt.SelectReferences(uidoc, refs);
        Status("Выделено из связи: " + refs.Count);
      }
      else
        Msg("Элементы другого открытого документа или вложенной связи выделить нельзя"
          + (Rvt.CanSelectLinked ? "" : " (в Revit 2019 — и элементы связей)") + " — откройте эту модель и проверьте её как активную.");
    }
    catch (Exception ex) { Msg("Не удалось выделить элементы: " + ex.Message); }
  }

  void OnCsvData(object s, RoutedEventArgs e)
  {
    if (res == null) { Msg("Сначала проверьте выгрузку данных."); return; }
    var dlg = new SaveFileDialog { Title = "Сохранить отчёт", Filter = "CSV (*.csv)|*.csv", FileName = "Маппинг_выгрузка.csv" };
    if (dlg.ShowDialog(this) != true) return;
    // Writes all rows regardless of the filters, with element ids capped at 200 per row; Filled
    // stays empty for whole-set rows.
    if (!WriteCsv(dlg.FileName,
      ["Класс IFC", "Набор", "Свойство", "Параметр Revit", "Тип", "I/T", "Элементов", "Заполнено", "Нет параметра", "Пусто", "Не тот тип", "Статус", "Строка", "Пояснение", "ElementId (до 200)"],
      res.Rows.Select(r => new object[]
      {
        r.Entity,
        r.Pset,
        r.Prop,
        r.Param,
        r.DType,
        r.Scope,
        r.N,
        r.Prop.Length > 0 ? r.Filled : "",
        r.NMissing,
        r.NEmpty,
        r.NBad,
        r.Status,
        r.Line > 0 ? r.Line : "",
        r.Note,
        string.Join(", ", r.Items.Take(200).Select(i => i.Key.Id))
      }))) return;
    Status("Сохранено: " + dlg.FileName);
  }

  // ---------- маппинг из настроек экспорта ----------

  void OnFromExport(object s, RoutedEventArgs e)
  {
    // Only configurations that name a user pset file are offered; missing files appear but are
    // disabled.
    var withFile = exportCfgs.Where(c => c.UserPsetsFile.Length > 0).ToList();
    if (withFile.Count == 0)
    { Msg("В проекте нет сохранённых настроек экспорта IFC с файлом пользовательских наборов свойств."); return; }
    var menu = new ContextMenu();
    foreach (var c in withFile)
    {
      bool exists = File.Exists(c.UserPsetsFile);
      var mi = new MenuItem
      {
        Header = new TextBlock { Text = c.Name + "  —  " + c.UserPsetsFile + (exists ? "" : "  (файл не найден)") },
        IsEnabled = exists
      };
      var cc = c;
      mi.Click += (o, a) => { AddPath(cc.UserPsetsFile); Status("Файл маппинга из настройки «" + cc.Name + "»"); };
      menu.Items.Add(mi);
    }
    // The menu opens at the clicked button.
    menu.PlacementTarget = (UIElement)s;
    menu.IsOpen = true;
  }

  // ---------- покрытие IDS ----------

  void LoadIds()
  {
    // Files that fail to load are skipped silently but stay in cfg.IdsPaths, so they are not
    // listed until they load.
    idsFiles.Clear();
    foreach (var p in cfg.IdsPaths)
    {
      try { idsFiles[p] = Ids.Load(p); }
      catch (Exception) { /* битый файл просто не показываем */ }
    }
    FillIdsCombo();
  }

  void FillIdsCombo()
  {
    readyIds = false;
    idsCombo.Items.Clear();
    var paths = cfg.IdsPaths.Where(idsFiles.ContainsKey).ToList();
    // Items line up with idsChoices, e.g. two loaded files give: all (0), file 1 (1), file 2 (2),
    // skip (3).
    idsChoices = [null];                                  // все загруженные
    idsChoices.AddRange(paths.Select(p => new List<string> { p }));
    idsChoices.Add([]);                                  // не проверять покрытие
    idsCombo.Items.Add("Все загруженные IDS (" + paths.Count + ")");
    foreach (var p in paths) idsCombo.Items.Add(idsFiles[p].Label + "  ·  " + idsFiles[p].Specs.Count + " спец.");
    idsCombo.Items.Add("— не проверять покрытие —");
    int sel = 0;
    // A saved ["-"] selects skip, a single loaded path selects its entry, and anything else,
    // including an empty list, selects all.
    if (cfg.CoverIds.Count == 1 && cfg.CoverIds[0] == "-") sel = idsChoices.Count - 1;
    else if (cfg.CoverIds.Count == 1 && paths.Contains(cfg.CoverIds[0])) sel = paths.IndexOf(cfg.CoverIds[0]) + 1;
    idsCombo.SelectedIndex = sel;
    readyIds = true;
  }

  /// <summary>Выбранные в списке IDS; пустой список — «не проверять покрытие».</summary>
  List<IdsFile> CoverFiles()
  {
    int sel = idsCombo.SelectedIndex;
    if (sel < 0 || sel >= idsChoices.Count) return [];
    // A null entry is resolved at call time, so files added later are included under "all".
    var paths = idsChoices[sel] ?? cfg.IdsPaths.Where(idsFiles.ContainsKey).ToList();
    return paths.Select(p => idsFiles[p]).ToList();
  }

  void OnIdsChanged(object s, SelectionChangedEventArgs e)
  {
    if (!readyIds) return;
    int sel = idsCombo.SelectedIndex;
    var choice = sel >= 0 && sel < idsChoices.Count ? idsChoices[sel] : null;
    // Stored as the reverse of FillIdsCombo: all → empty list, skip → ["-"], single file → that
    // path.
    cfg.CoverIds = choice == null ? [] : choice.Count == 0 ? ["-"] : [.. choice];
    cfg.Save();
    if (rep != null) RunCover();
  }

  void OnAddIds(object s, RoutedEventArgs e)
  {
    var dlg = new OpenFileDialog { Title = "IDS-файлы", Filter = "IDS (*.ids;*.xml)|*.ids;*.xml|Все файлы (*.*)|*.*", Multiselect = true };
    if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir)) dlg.InitialDirectory = cfg.LastDir;
    if (dlg.ShowDialog(this) != true) return;
    var bad = new List<string>();
    foreach (string p in dlg.FileNames)
    {
      // A file that fails to load is reported and not added to the saved list; LastDir follows the
      // last file that loaded.
      try { idsFiles[p] = Ids.Load(p); }
      catch (Exception ex) { bad.Add(Path.GetFileName(p) + " — " + ex.Message); continue; }
      if (!cfg.IdsPaths.Contains(p)) cfg.IdsPaths.Add(p);
      cfg.LastDir = Path.GetDirectoryName(p);
    }
    cfg.Save();
    // Rebuilding the combo re-applies the saved choice from cfg.CoverIds.
    FillIdsCombo();
    if (bad.Count > 0) Msg("Не удалось загрузить:\n" + string.Join("\n", bad));
    if (rep != null) RunCover();
  }

  void RunCover()
  {
    var files = CoverFiles();
    // Coverage needs both selected files and a report; otherwise cover stays null and the tab
    // shows a hint.
    cover = files.Count > 0 && rep != null ? MapCover.Coverage(files, rep) : null;
    ShowCover();
  }

  void ShowCover()
  {
    var t = new Table("ids", "IDS", typeof(string), "spec", "Спецификация", typeof(string),
      "cls", "Класс IFC", typeof(string), "pset", "Набор", typeof(string), "prop", "Свойство", typeof(string),
      "card", "По IDS", typeof(string), "status", "Статус", typeof(string), "note", "Пояснение", typeof(string),
      "h_sev", "", typeof(string));
    t.Widths["ids"] = 130; t.Widths["spec"] = 220; t.Widths["cls"] = 150; t.Widths["pset"] = 150;
    t.Widths["prop"] = 160; t.Widths["card"] = 110; t.Widths["status"] = 150; t.Widths["note"] = "*";
    if (cover == null)
      coverSummary.Text = rep == null || CoverFiles().Count == 0
        ? "Выберите IDS для покрытия (список общий с «Проверкой по IDS») и нажмите «Проверить»." : "";
    else
    {
      bool onlyProblems = covProblems.IsChecked == true;
      string filter = (coverFilter.Text ?? "").Trim().ToLowerInvariant();
      foreach (var r in cover)
      {
        if (onlyProblems && r.Status == "ОК") continue;
        // The filter also matches the IDS name, unlike the data filter.
        if (filter.Length > 0 && !(r.Spec + " " + r.Cls + " " + r.Pset + " " + r.Prop + " " + r.Ids)
          .ToLowerInvariant().Contains(filter)) continue;
        // Rows with status ОК get h_sev "ok"; others carry their own severity for colouring.
        t.Add(r.Ids, r.Spec, r.Cls, r.Pset, r.Prop, r.Card, r.Status, r.Note, r.Status == "ОК" ? "ok" : r.Sev);
      }
      coverSummary.Text = MapCover.Summary(cover);
    }
    Bind(coverGrid, t);
  }

  void OnFilterCover(object s, RoutedEventArgs e)
  {
    if (ready && cover != null) ShowCover();
  }

  void OnCsvCover(object s, RoutedEventArgs e)
  {
    if (cover == null || cover.Count == 0) { Msg("Сначала выполните проверку с выбранными IDS."); return; }
    var dlg = new SaveFileDialog { Title = "Сохранить отчёт", Filter = "CSV (*.csv)|*.csv", FileName = "Маппинг_покрытие_IDS.csv" };
    if (dlg.ShowDialog(this) != true) return;
    // Exports every coverage row regardless of filters, and adds the mapping line and Revit
    // parameter columns that the grid lacks.
    if (!WriteCsv(dlg.FileName, ["IDS", "Спецификация", "Класс IFC", "Набор", "Свойство", "По IDS", "Статус", "Строка маппинга", "Параметр Revit", "Пояснение"],
      cover.Select(r => new object[]
      {
        r.Ids, r.Spec, r.Cls, r.Pset, r.Prop, r.Card, r.Status,
        r.Line > 0 ? r.Line.ToString(CultureInfo.InvariantCulture) : "",
        r.Param, r.Note
      }))) return;
    Status("Сохранено: " + dlg.FileName);
  }
}
