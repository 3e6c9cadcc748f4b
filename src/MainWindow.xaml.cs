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
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace IxtaTix {
  public partial class MainWindow : Window {
    /// <summary>
    /// Invariant culture for widths, timestamps and copied values, so output does not depend on the
    /// user's regional number and date formats.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Result filters as key/label pairs; the order must match FltButtons, because CurFlt,
    /// InitQualityPanel and ShowResults pair buttons and entries by index.
    /// </summary>
    static readonly string[][] Flt = {
      new[]{ "fail", "С ошибками" }, new[]{ "ok", "Без ошибок" },
      new[]{ "na", "Не применимо" }, new[]{ "all", "Все" } };
    /// <summary>
    /// Checking scopes as key/label pairs; scopeCombo gets its items in this order, so OnScope and
    /// InitExportPanel turn the selected index straight back into the key.
    /// </summary>
    static readonly string[][] Scopes = {
      new[]{ "model", "Вся модель" }, new[]{ "export", "Как в настройке экспорта" },
      new[]{ "view", "Видимое на активном виде" } };
    /// <summary>
    /// Sources of the category-to-IFC-class table, key/label pairs in catCombo order; the "file"
    /// entry only works with cfg.CatmapFile set, otherwise FillCatCombo falls back to "revit".
    /// </summary>
    static readonly string[][] CatSrc = {
      new[]{ "revit", "Как в Revit (шаблон или файл категорий)" },
      new[]{ "builtin", "Встроенная таблица плагина" },
      new[]{ "file", "Свой файл" } };

    /// <summary>
    /// Opened in the default browser by OnDonate, and printed in the message when the browser
    /// cannot be started.
    /// </summary>
    public const string DonateUrl = "https://donate.example/support";
    /// <summary>
    /// Shown in matrix cells when a model has no mapping or no IDS files; a mapping path that is
    /// set but not loaded shows it too.
    /// </summary>
    const string NotSet = "— выбрать —";

    UIApplication uiapp;
    Config cfg;
    /// <summary>
    /// ready blocks handlers that fire while the constructor is still building the window; cancel
    /// is polled by the extraction, IDS and quality callbacks and cleared by Busy.
    /// </summary>
    bool ready, cancel;
    /// <summary>
    /// Merged result of the last run; null until a run finishes, and every results, report and
    /// write action checks it first.
    /// </summary>
    RunResult res;
    /// <summary>
    /// Set by the caller when the window must really close; otherwise OnClosing only hides it.
    /// </summary>
    public bool ForceClose;
    /// <summary>
    /// Type groups of the selected specification in type mode, null in element mode; RowItems uses
    /// this to decide what h_k indexes.
    /// </summary>
    List<TypeGroup> curGroups;
    /// <summary>
    /// False while the export combos are refilled, so their SelectionChanged handlers neither save
    /// nor reopen the file dialog.
    /// </summary>
    bool readyExport;
    /// <summary>
    /// Remembered state of the clear-old-values box while existing-parameter mode forces it off and
    /// disables it.
    /// </summary>
    bool clearPref;

    // таблицы вкладок строятся в коде как DataTable
    class Table {
      /// <summary>
      /// Grid rows; one DataColumn per triple passed to the constructor.
      /// </summary>
      public DataTable Dt = new DataTable("t");
      /// <summary>
      /// Column name to header caption, used by OnGenColumn instead of the raw column name.
      /// </summary>
      public Dictionary<string, string> Caps = new Dictionary<string, string>();
      /// <summary>
      /// Column name to width: a number gives fixed pixels, the string "*" gives a wrapping star
      /// column.
      /// </summary>
      public Dictionary<string, object> Widths = new Dictionary<string, object>();
      /// <summary>
      /// Columns drawn as clickable cell buttons; the handler opens an assignment menu for that
      /// row.
      /// </summary>
      public Dictionary<string, RoutedEventHandler> Drops = new Dictionary<string, RoutedEventHandler>();
      // object[] = { имя, заголовок, тип, … }
      public Table(params object[] cols) {
        // Columns come in triples of name, caption and type, e.g. ("title", "Модель",
        // typeof(string)) adds a string column whose header is the second item.
        for (int i = 0; i < cols.Length; i += 3) {
          Dt.Columns.Add(new DataColumn((string)cols[i], (Type)cols[i + 2]));
          Caps[(string)cols[i]] = (string)cols[i + 1];
        }
      }
      public void Add(params object[] values) {
        DataRow r = Dt.NewRow();
        // Values are positional and must follow column order; null becomes DBNull so the DataRow
        // accepts it.
        for (int i = 0; i < values.Length; i++) r[i] = values[i] ?? DBNull.Value;
        Dt.Rows.Add(r);
      }
    }
    /// <summary>
    /// Grid name to its current Table; filled by Bind and read by OnGenColumn, SyncQFlags and
    /// RefreshMatrixMapping.
    /// </summary>
    readonly Dictionary<string, Table> tables = new Dictionary<string, Table>();

    // файлы и сопоставления
    List<ModelInfo> models = new List<ModelInfo>();
    /// <summary>
    /// IDS path to parsed file; after LoadFiles the keys match cfg.IdsPaths.
    /// </summary>
    Dictionary<string, IdsFile> idsFiles = new Dictionary<string, IdsFile>();
    /// <summary>
    /// Mapping path to parsed mapping; a model's MappingPath only counts when it is a key here.
    /// </summary>
    Dictionary<string, Mapping> mappings = new Dictionary<string, Mapping>();
    /// <summary>
    /// The sets hold model titles, not keys, so two models with the same title share their IDS
    /// assignments.
    /// </summary>
    Dictionary<string, HashSet<string>> assign = new Dictionary<string, HashSet<string>>(); // файл → модели
    /// <summary>
    /// Keyed by ModelInfo.Key for the session; SaveCfg persists the ticks by model title in
    /// cfg.QModels.
    /// </summary>
    readonly Dictionary<string, bool> qFlags = new Dictionary<string, bool>();               // ключ модели → ✓

    // результат
    Dictionary<string, ModelInfo> modelByName = new Dictionary<string, ModelInfo>();         // уник.имя в отчёте → модель
    /// <summary>
    /// Items of the specification selected in resGrid; in element mode the h_k of an items row
    /// indexes this list.
    /// </summary>
    List<Item> curItems = new List<Item>();

    // экспорт
    List<ExportConfig> exportCfgs = new List<ExportConfig>();
    /// <summary>
    /// Cache of Catmap results under a key built from the category source, file, export setting and
    /// document title; cleared whenever any of the first three changes.
    /// </summary>
    readonly Dictionary<string, Tuple<Dictionary<string, string>, string>> catmapCache = new Dictionary<string, Tuple<Dictionary<string, string>, string>>();
    /// <summary>
    /// Per-path cache for MappingErrors, holding null for files that could not be read.
    /// </summary>
    readonly Dictionary<string, int?> mapErrCache = new Dictionary<string, int?>();
    /// <summary>
    /// Export-setup remarks from the last UpdateFindings; OnRun copies them into the report
    /// metadata.
    /// </summary>
    List<Finding> findings = new List<Finding>();

    // запись
    ReportMeta runMeta = new ReportMeta();

    /// <summary>
    /// Same order as Flt; a fresh array on each access, built from the current radio buttons.
    /// </summary>
    RadioButton[] FltButtons => new[]{ fltFail, fltOk, fltNa, fltAll };

    /// <summary>
    /// Order matters: cfg is loaded before anything reads it, LoadFiles fills idsFiles and mappings
    /// before RefreshModels resolves model mappings, and ready is set only once all panels exist.
    /// Checking tabSetup after that lets OnTab show the first panel.
    /// </summary>
    public MainWindow(UIApplication app) {
      uiapp = app;
      InitializeComponent();
      cfg = Config.Load();
      // окно не должно быть выше экрана — иначе не видны кнопки запуска/записи
      try {
        Rect wa = SystemParameters.WorkArea;
        // Width and height shrink to the work area minus 40 pixels, e.g. on a work area 768 pixels
        // high the 860 height becomes 728; MinWidth is lowered so it never exceeds the new width.
        Width = Math.Min(Width, wa.Width - 40);
        Height = Math.Min(Height, wa.Height - 40);
        MinWidth = Math.Min(MinWidth, Width);
      } catch { }

      // A logo that fails to load is ignored; the window works without it.
      try { logoImg.Source = App.Png("logo.png", 0); } catch { }

      // читаемые заголовки колонок из Table.Caps
      foreach (DataGrid g in new[] { matrixGrid, resGrid, itemsGrid })
        g.AutoGeneratingColumn += OnGenColumn;

      // копирование таблицы в буфер — из любой (результат и элементы)
      foreach (DataGrid d in new[] { resGrid, itemsGrid }) AddCopyMenu(d);

      LoadFiles();
      InitQualityPanel();
      RefreshModels();
      InitExportPanel();
      InitWritePanel();
      ready = true;
      tabSetup.IsChecked = true;
      UpdateRunHint();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
      // «×» только прячет окно — при следующем вызове оно открывается снова
      if (!ForceClose) { e.Cancel = true; Hide(); return; }
      base.OnClosing(e);
    }

    public void Reopen(UIApplication app) {
      uiapp = app;
      // Settings and file lists are read again: «Проверка маппинга» shares and saves them too.
      cfg = Config.Load(); LoadFiles(); mapErrCache.Clear(); catmapCache.Clear();
      // The UIApplication is replaced first, and a failing refresh is swallowed so the window
      // still opens.
      try { RefreshModels(); } catch { }   // связи могли подгрузить без перезагрузки
      // The active document may have changed: its export settings and text parameters are read again.
      InitExportPanel(); FillParamCombo(paramCombo.Text ?? "");
    }

    // ────────── общее
    static void DoEvents() {
      // Pushes a nested dispatcher frame that ends once a Background-priority callback runs, so
      // queued input and rendering are processed first. Long checks run on the UI thread, and this
      // keeps the status line, progress bar and Cancel button responsive.
      DispatcherFrame f = new DispatcherFrame();
      Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
        new Action(delegate { f.Continue = false; }));
      Dispatcher.PushFrame(f);
    }

    // подписи заголовков — из Table.Caps, ширины — из Table.Widths
    void OnGenColumn(object sender, DataGridAutoGeneratingColumnEventArgs e) {
      Table t;
      // Only grids registered through Bind get captions and widths; anything else keeps default
      // columns.
      if (!tables.TryGetValue(((FrameworkElement)sender).Name, out t)) return;
      string prop = e.PropertyName;
      // Columns prefixed h_ stay in the DataTable as row keys (h_key, h_i, h_k) but are never
      // shown, and so never copied.
      if (prop.StartsWith("h_", StringComparison.Ordinal)) { e.Cancel = true; return; }   // служебные
      string head; string cap = t.Caps.TryGetValue(prop, out head) ? head : prop;
      cap = cap.Replace("_", "__");     // иначе _ в заголовке подчёркнет следующую букву
      RoutedEventHandler drop;
      if (t.Drops.TryGetValue(prop, out drop)) {                  // ячейка-кнопка назначения
        // The button content is bound to the column value and styled by DropCell; the click
        // handler receives the button as sender, whose DataContext is the DataRowView that
        // RowModel reads.
        FrameworkElementFactory btn = new FrameworkElementFactory(typeof(Button));
        btn.SetValue(FrameworkElement.StyleProperty, FindResource("DropCell"));
        btn.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding(prop));
        btn.AddHandler(ButtonBase.ClickEvent, drop);
        e.Column = new DataGridTemplateColumn {
          CellTemplate = new DataTemplate { VisualTree = btn }, SortMemberPath = prop };
      } else if (e.PropertyType == typeof(bool)) {                // чекбокс вместо «истина/ложь»
        FrameworkElementFactory cb = new FrameworkElementFactory(typeof(CheckBox));
        // Two-way binding updated on every change writes a tick into the DataRow immediately, so
        // SyncQFlags sees it without the cell having to leave edit mode.
        cb.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(prop) {
          Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        cb.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        e.Column = new DataGridTemplateColumn {
          CellTemplate = new DataTemplate { VisualTree = cb }, SortMemberPath = prop };
      }
      DataGridColumn col = e.Column;
      col.Header = cap;
      // Plain text columns become read-only; only checkbox and template columns, the cell buttons
      // and checkboxes built above, stay interactive.
      if (!(col is DataGridCheckBoxColumn) && !(col is DataGridTemplateColumn))
        col.IsReadOnly = true;
      object w;
      if (t.Widths.TryGetValue(prop, out w)) {
        if (w is string && (string)w == "*") {                     // широкая колонка с переносом
          // Star width takes the remaining space, as the "ids" column of the matrix does.
          col.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
          col.MinWidth = 280;
          DataGridTextColumn tc = col as DataGridTextColumn;
          if (tc != null) tc.ElementStyle = new Style(typeof(TextBlock)) {
            Setters = {
              new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
              new Setter(FrameworkElement.MarginProperty, new Thickness(2, 4, 2, 4)) }
          };
        } else col.Width = new DataGridLength(Convert.ToDouble(w, Inv));
      }
    }

    // копирование таблицы: выбранные строки или целиком, с заголовками
    void AddCopyMenu(DataGrid g) {
      // The built-in Ctrl+C copy of selected rows then includes the headers too.
      g.ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;
      ContextMenu menu = new ContextMenu();
      MenuItem one = new MenuItem { Header = "Копировать выделенные строки" };
      one.Click += (s, e) => CopyGrid(g, false);
      MenuItem all = new MenuItem { Header = "Копировать всю таблицу" };
      all.Click += (s, e) => CopyGrid(g, true);
      menu.Items.Add(one); menu.Items.Add(all);
      g.ContextMenu = menu;
    }

    /// <summary>
    /// Builds tab-separated text: one header line, then either every row of the current view,
    /// filtered and sorted as displayed, or only the selected rows.
    /// </summary>
    void CopyGrid(DataGrid g, bool all) {
      try {
        DataView view = g.ItemsSource as DataView;
        if (view == null) return;
        List<DataGridColumn> cols = g.Columns.Where(c => c.Visibility == Visibility.Visible).ToList();
        List<string> props = cols.Select(c => c.SortMemberPath).ToList();

        StringBuilder sb = new StringBuilder();
        // Turns the doubled underscores from OnGenColumn back into single ones so pasted headers
        // match the captions.
        sb.AppendLine(string.Join("\t", cols.Select(c => Convert.ToString(c.Header, Inv).Replace("__", "_"))));
        IEnumerable<object> rows = all ? view.Cast<object>() : g.SelectedItems.Cast<object>();
        foreach (object it in rows) {
          DataRowView r = it as DataRowView;
          if (r == null) continue;
          // Tabs and line breaks inside values become spaces, so every record stays on one line
          // with the same number of cells; a column without a matching DataTable column gives an
          // empty cell.
          sb.AppendLine(string.Join("\t", props.Select(n => string.IsNullOrEmpty(n) || !r.Row.Table.Columns.Contains(n)
            ? "" : Convert.ToString(r[n], Inv).Replace("\t", " ").Replace("\r", " ").Replace("\n", " "))));
        }
        Clipboard.SetText(sb.ToString());
        Status("Скопировано в буфер обмена — вставьте в Excel или письмо");
      } catch (Exception ex) { Status("Не удалось скопировать: " + ex.Message); }
    }

    /// <summary>
    /// The table must be registered before ItemsSource is set, because setting ItemsSource raises
    /// AutoGeneratingColumn and OnGenColumn looks the table up by grid name.
    /// </summary>
    void Bind(DataGrid grid, Table t) {
      tables[grid.Name] = t;
      grid.ItemsSource = t.Dt.DefaultView;
    }

    void Status(string text, double? frac = null) {
      statusLbl.Text = text;
      // frac is a 0..1 fraction clamped onto the 0..100 bar, e.g. 0.45 shows 45 and 1.3 shows 100.
      if (frac.HasValue) progress.Value = Math.Max(0, Math.Min(100, frac.Value * 100));
      DoEvents();
    }

    void Busy(bool on) {
      // Run and Write are disabled while work runs and Cancel is enabled; cancel is cleared both
      // on entry and on exit, so a late click never carries into the next run.
      btnRun.IsEnabled = btnWrite.IsEnabled = !on;
      btnCancel.IsEnabled = on;
      cancel = false;
      if (!on) progress.Value = 0;
      DoEvents();
    }

    void OnCancel(object s, RoutedEventArgs e) { cancel = true; Status("Отмена…"); }

    // ────────── выбор файлов
    bool ShowOpen(OpenFileDialog dlg) {
      // Starts in the last used folder if it still exists; the chosen file's folder is stored in
      // cfg and saved by the next SaveCfg.
      if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir))
        dlg.InitialDirectory = cfg.LastDir;
      if (!dlg.ShowDialog(this).GetValueOrDefault()) return false;
      cfg.LastDir = Path.GetDirectoryName(dlg.FileName);
      return true;
    }

    void Msg(string text) {
      MessageBox.Show(this, text, "IXTATIX");
    }

    bool Ask(string text) {
      return MessageBox.Show(this, text, "IXTATIX", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
    }

    // ────────── вкладки и «Поблагодарить»
    void OnTab(object s, RoutedEventArgs e) {
      if (!ready) return;   // обработчики срабатывают и во время InitializeComponent, панелей ещё нет
      panelSetup.Visibility = tabSetup.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      panelRes.Visibility = tabRes.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      panelWrite.Visibility = tabWrite.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      // Recomputed on every visit because a new run may have changed res since the last one.
      if (tabWrite.IsChecked == true) UpdateWriteInfo();
    }

    void OnDonate(object s, RoutedEventArgs e) {
      // UseShellExecute lets the shell open the address in the default browser.
      try { Process.Start(new ProcessStartInfo(DonateUrl) { UseShellExecute = true }); }
      catch (Exception ex) { Msg("Не удалось открыть браузер: " + ex.Message + "\n\n" + DonateUrl); }
    }

    // ────────── файлы справа: IDS и маппинги. Модели им назначаются
    // на вкладке «Что проверять» (колонки «Файл маппинга» и «IDS-файлы»).
    static string OneLine(string s) {
      // Collapses every run of spaces, tabs and line breaks into one space; null gives an empty
      // string.
      return string.Join(" ", (s ?? "").Split(new[]{' ','\t','\r','\n'}, StringSplitOptions.RemoveEmptyEntries));
    }

    // перечитать все выбранные файлы (путь мог быть сохранён на другой машине)
    void LoadFiles() {
      // Every configured file is parsed again; failures are collected instead of stopping the
      // load.
      List<string> bad = new List<string>();
      idsFiles = new Dictionary<string, IdsFile>();
      foreach (string p in cfg.IdsPaths.ToList())
        try { idsFiles[p] = Ids.Load(p); } catch (Exception ex) { bad.Add(Path.GetFileName(p) + ": " + ex.Message); }

      mappings = new Dictionary<string, Mapping>();
      foreach (string p in cfg.MappingPaths.ToList())
        try { mappings[p] = Mapping.Load(p); } catch (Exception ex) { bad.Add(Path.GetFileName(p) + ": " + ex.Message); }

      // Paths that failed to load are dropped from the settings, so both path lists only name
      // loaded files from here on.
      cfg.IdsPaths = cfg.IdsPaths.Where(idsFiles.ContainsKey).ToList();
      cfg.MappingPaths = cfg.MappingPaths.Where(mappings.ContainsKey).ToList();
      // Assignments are rebuilt only for loaded IDS files, from the saved lists; assignments of
      // dropped files are lost.
      assign = cfg.IdsPaths.ToDictionary(p => p, p => {
        List<string> l; return new HashSet<string>(cfg.Assign.TryGetValue(p, out l) ? l : new List<string>());
      });

      FillIdsList(); FillMappingList();
      if (bad.Count > 0) Status("Не удалось загрузить: " + string.Join("; ", bad));
    }

    /// <summary>
    /// Collects the UI state into cfg and writes it; called after nearly every change.
    /// </summary>
    void SaveCfg() {
      SyncQFlags();                                                    // флажки только что редактировались — забрать их из таблицы
      foreach (ModelInfo m in models) { bool q; if (qFlags.TryGetValue(m.Key, out q)) cfg.QModels[m.Title] = q; }   // переживают перезапуск
      ReadQualityPanel();                                              // флажки проверок «что проверять»
      // Sorted with ordinal comparison so the saved lists come out in the same order every time.
      cfg.Assign = assign.ToDictionary(kv => kv.Key, kv => kv.Value.OrderBy(x => x, StringComparer.Ordinal).ToList());
      // Mappings are saved per model title; a model without one loses its entry so an old choice
      // does not come back on the next start.
      foreach (ModelInfo m in models)
        if (!string.IsNullOrEmpty(m.MappingPath)) cfg.ModelMapping[m.Title] = m.MappingPath;
        else cfg.ModelMapping.Remove(m.Title);
      cfg.Save();
    }

    void FillIdsList() {
      idsList.Items.Clear();
      // The list index equals the index in cfg.IdsPaths, which OnIdsListSel and OnRemoveIds rely
      // on.
      foreach (string p in cfg.IdsPaths) idsList.Items.Add(idsFiles[p].Label + "  ·  " + idsFiles[p].Specs.Count + " спец.");
      idsInfo.Text = cfg.IdsPaths.Count > 0 ? "" : "Добавьте один или несколько IDS-файлов (*.ids).";
    }

    void OnIdsListSel(object s, SelectionChangedEventArgs e) {
      int n = idsList.SelectedIndex;
      if (n < 0 || n >= cfg.IdsPaths.Count) return;
      string path = cfg.IdsPaths[n];
      IdsFile f = idsFiles[path];
      // какие классы нужны спецификациям
      Needs need = f.GetNeeds();
      // Classes null means any class. Otherwise names are sorted, an IFC prefix becomes Ifc
      // (IFCWALL to IfcWall), and at most 8 are listed: with 11 classes, 8 names plus "и ещё 3".
      string cls = need.Classes == null ? "любые" : string.Join(", ",
        need.Classes.Select(c => c.StartsWith("IFC", StringComparison.Ordinal) ? "Ifc" + c.Substring(3) : c).OrderBy(x => x, StringComparer.Ordinal).Take(8))
          + (need.Classes.Count > 8 ? " и ещё " + (need.Classes.Count - 8) : "");
      // Counts specifications holding at least one facet the checker cannot evaluate.
      int unsupp = f.Specs.Count(x => x.Unsupported.Count > 0);

      idsInfo.Text = (string.IsNullOrEmpty(f.Title) ? f.Label : f.Title)
                   + "\n" + path + "\nКлассы: " + cls
                   + (unsupp > 0 ? "\nЧастично не проверяются: " + unsupp + " спец. (partOf и т. п.)" : "");
    }

    void OnAddIds(object s, RoutedEventArgs e) {
      OpenFileDialog dlg = new OpenFileDialog {
        Title = "IDS-файлы", Filter = "IDS (*.ids;*.xml)|*.ids;*.xml|Все файлы (*.*)|*.*", Multiselect = true};
      if (!ShowOpen(dlg)) return;
      List<string> bad = new List<string>();
      foreach (string path in dlg.FileNames) {
        IdsFile f;
        try { f = Ids.Load(path); } catch (Exception ex) { bad.Add(Path.GetFileName(path) + " — " + ex.Message); continue; }
        idsFiles[path] = f;
        // Adding a known path again replaces its parsed contents but keeps its assignments; a new
        // path starts with no models.
        if (!cfg.IdsPaths.Contains(path)) { cfg.IdsPaths.Add(path); assign[path] = new HashSet<string>(); }
      }
      // RebuildMatrix refreshes the IDS column, and SaveCfg persists the new path list.
      FillIdsList(); RebuildMatrix(); SaveCfg();
      if (bad.Count > 0) Msg("Не удалось загрузить:\n" + string.Join("\n", bad));
    }

    void OnRemoveIds(object s, RoutedEventArgs e) {
      int n = idsList.SelectedIndex;
      if (n < 0) { Msg("Выберите IDS-файл в списке."); return; }
      // Removes the path from the working assignments and from the saved ones.
      string path = cfg.IdsPaths[n];
      cfg.IdsPaths.RemoveAt(n);
      idsFiles.Remove(path); assign.Remove(path); cfg.Assign.Remove(path);
      FillIdsList(); RebuildMatrix(); SaveCfg();
    }

    void OnReloadFiles(object s, RoutedEventArgs e) {
      // Saves first: LoadFiles rebuilds assign from cfg.Assign, so unsaved assignments and ticks
      // would otherwise be lost.
      SaveCfg();
      LoadFiles();
      foreach (ModelInfo m in models)
        if (!mappings.ContainsKey(m.MappingPath)) m.MappingPath = "";   // выбранный маппинг мог быть удалён
      // A single remaining mapping is then offered to every model left without one.
      DefaultMappings();
      RebuildMatrix();
      Status("Файлы перечитаны: IDS " + idsFiles.Count + ", маппингов " + mappings.Count);
    }

    void FillMappingList() {
      mappingList.Items.Clear();
      // Index-aligned with cfg.MappingPaths, as OnMappingSel expects.
      foreach (string p in cfg.MappingPaths) mappingList.Items.Add(Path.GetFileName(p));
      mappingInfo.Text = cfg.MappingPaths.Count > 0 ? ""
        : "Добавьте файл маппинга (набор свойств IFC, *.txt) — по нему параметры Revit превращаются в свойства IFC.";
    }

    void OnMappingSel(object s, SelectionChangedEventArgs e) {
      int n = mappingList.SelectedIndex;
      if (n < 0 || n >= cfg.MappingPaths.Count) return;
      string path = cfg.MappingPaths[n];
      Mapping m = mappings[path];
      string txt = path + "\n" + m.Summary();
      // Shows the warning count and only the first warning text.
      if (m.Warnings.Count > 0) txt += "\nЗамечаний при разборе: " + m.Warnings.Count + " (первое: " + m.Warnings[0] + ")";
      mappingInfo.Text = txt;
    }

    void OnAddMapping(object s, RoutedEventArgs e) {
      OpenFileDialog dlg = new OpenFileDialog {
        Title = "Файл маппинга (набор свойств IFC)", Filter = "Текстовые файлы (*.txt)|*.txt|Все файлы (*.*)|*.*", Multiselect = true};
      if (!ShowOpen(dlg)) return;
      List<string> bad = new List<string>();
      foreach (string path in dlg.FileNames) {
        // A path already in the list gets its parsed mapping replaced but is not listed twice.
        try { mappings[path] = Mapping.Load(path); } catch (Exception ex) { bad.Add(Path.GetFileName(path) + " — " + ex.Message); continue; }
        mapErrCache.Remove(path);   // the file may have been fixed since it was counted
        if (!cfg.MappingPaths.Contains(path)) cfg.MappingPaths.Add(path);
      }
      // RefreshMatrixMapping updates the cells in place, so ticks in the matrix stay.
      FillMappingList(); DefaultMappings(); RefreshMatrixMapping(); SaveCfg();
      if (bad.Count > 0) Msg("Не удалось загрузить:\n" + string.Join("\n", bad));
    }

    void OnRemoveMapping(object s, RoutedEventArgs e) {
      int n = mappingList.SelectedIndex;
      if (n < 0) { Msg("Выберите файл маппинга в списке."); return; }
      string path = cfg.MappingPaths[n];
      cfg.MappingPaths.RemoveAt(n);
      mappings.Remove(path);
      // Models that used the removed file lose their mapping; DefaultMappings may then give them
      // the only one left.
      foreach (ModelInfo m in models) if (m.MappingPath == path) m.MappingPath = "";
      FillMappingList(); DefaultMappings(); RefreshMatrixMapping(); SaveCfg();
    }

    // если файл маппинга один — назначить его всем моделям, где ещё не назначен
    void DefaultMappings() {
      // Nothing is guessed with zero or several files: after a second file is added, empty choices
      // stay empty.
      if (cfg.MappingPaths.Count != 1) return;
      foreach (ModelInfo m in models)
        if (string.IsNullOrEmpty(m.MappingPath)) m.MappingPath = cfg.MappingPaths[0];
    }

    // маппинг модели; null — не задан или загрузить не удалось
    Mapping MappingFor(ModelInfo mi) {
      Mapping m;
      // A stale path to a file that failed to load counts as not set.
      return !string.IsNullOrEmpty(mi.MappingPath) && mappings.TryGetValue(mi.MappingPath, out m) ? m : null;
    }

    string MappingLabel(ModelInfo mi) {
      return MappingFor(mi) != null ? Path.GetFileName(mi.MappingPath) : NotSet;
    }

    // подпись назначенных модели IDS-файлов
    string IdsLabel(ModelInfo mi) {
      // Labels follow cfg.IdsPaths order and the model is matched by its title.
      List<string> sel = cfg.IdsPaths
        .Where(p => assign.TryGetValue(p, out var st) && st.Contains(mi.Title))
        .Select(p => idsFiles[p].Label)
        .ToList();
      return sel.Count > 0 ? string.Join(", ", sel) : NotSet;
    }

    // ────────── модели: активная и связи. Перестройка списка не должна ронять
    // уже назначенные маппинг/IDS и отметки «Проверки».
    void RefreshModels() {
      // Previous mappings by model key, so a refresh keeps choices made in this session.
      var keep = models.ToDictionary(m => m.Key, m => m.MappingPath);
      // On failure the old model list stays in place.
      try { models = Extract.ListModels(uiapp); }
      catch (Exception ex) { Msg("Не удалось получить список моделей: " + ex.Message); return; }
      foreach (ModelInfo m in models) {
        string prev, sel;
        // Precedence: this session's choice, then the saved choice for the title, then nothing;
        // e.g. a newly listed link whose title was saved gets its saved mapping back.
        m.MappingPath = keep.TryGetValue(m.Key, out prev) && !string.IsNullOrEmpty(prev) ? prev
                      : cfg.ModelMapping.TryGetValue(m.Title, out sel) ? sel : "";
        // A mapping that is not loaded is cleared; the last mapping picked in a menu, if loaded,
        // then fills the gap.
        if (!string.IsNullOrEmpty(m.MappingPath) && !mappings.ContainsKey(m.MappingPath)) m.MappingPath = "";
        if (string.IsNullOrEmpty(m.MappingPath) && mappings.ContainsKey(cfg.LastMapping)) m.MappingPath = cfg.LastMapping;
      }
      SyncQFlags();
      foreach (ModelInfo m in models)
        if (!qFlags.ContainsKey(m.Key)) { bool q; qFlags[m.Key] = cfg.QModels.TryGetValue(m.Title, out q) ? q : m.Kind == "host"; }

      ModelInfo host = models.FirstOrDefault(m => m.Kind == "host");
      // Only when nothing is assigned to the host title are the last chosen IDS files applied, and
      // only those still loaded.
      if (host != null && !assign.Values.Any(st => st.Contains(host.Title))) {
        // активной модели ничего не назначено: предложим последний выбор из файла настроек
        foreach (string p in cfg.LastIds) if (idsFiles.ContainsKey(p)) {
          HashSet<string> st; if (!assign.TryGetValue(p, out st)) assign[p] = st = new HashSet<string>(); st.Add(host.Title);
        }
      }
      DefaultMappings();
      RebuildMatrix();
    }

    void OnRefreshModels(object s, RoutedEventArgs e) { RefreshModels(); Status("Моделей: " + models.Count); }

    // флажки «Проверки» из таблицы — в qFlags, без пересборки таблицы
    void SyncQFlags() {
      Table t;
      // No matrix exists yet on the first call from the constructor, so there is nothing to read.
      if (!tables.TryGetValue("matrixGrid", out t)) return;
      foreach (DataRow r in t.Dt.Rows) {
        object v = r["chk"];
        // Cells that are not a bool, such as DBNull, leave the previous flag as it was.
        if (v is bool) qFlags[(string)r["h_key"]] = (bool)v;
      }
    }

    void RebuildMatrix() {
      // Must run before the table is replaced, otherwise ticks made since the last sync are lost.
      SyncQFlags();
      // h_key carries ModelInfo.Key and stays hidden; chk is a bool column, so OnGenColumn draws
      // it as an editable checkbox.
      Table t = new Table("h_key", "key", typeof(string), "kind", "Тип", typeof(string),
        "title", "Модель", typeof(string), "parent", "Вложена в", typeof(string),
        "map", "Файл маппинга", typeof(string), "ids", "IDS-файлы", typeof(string),
        "chk", "Проверки", typeof(bool));
      t.Widths = new Dictionary<string, object> { ["kind"] = 80, ["title"] = 260, ["parent"] = 130,
        ["map"] = 230, ["ids"] = "*", ["chk"] = 90 };
      t.Drops["map"] = OnMapDrop;
      t.Drops["ids"] = OnIdsDrop;
      // The parent title is shown only for links; the tick comes from qFlags, else only the host
      // is ticked.
      foreach (ModelInfo m in models)
        t.Add(m.Key, m.DisplayKind, m.Title, m.Kind == "link" ? m.ParentTitle : "",
          MappingLabel(m), IdsLabel(m), qFlags.ContainsKey(m.Key) ? qFlags[m.Key] : m.Kind == "host");
      Bind(matrixGrid, t);
      UpdateRunHint();
    }

    // после правки файла/назначения — обновить только колонки, без пересборки
    // (пересборка таблицы сбрасывает чекбоксы)
    void RefreshMatrixMapping() {
      // Updates the existing DataRows, so edits in the chk column survive.
      Table t;
      if (!tables.TryGetValue("matrixGrid", out t)) return;
      Dictionary<string, ModelInfo> byKey = models.ToDictionary(m => m.Key);
      foreach (DataRow r in t.Dt.Rows) {
        ModelInfo m;
        if (!byKey.TryGetValue((string)r["h_key"], out m)) continue;
        r["map"] = MappingLabel(m);
        r["ids"] = IdsLabel(m);
      }
      UpdateRunHint();
    }

    /// <summary>
    /// The sender is the cell button; the h_key of its row finds the model. Returns null when the
    /// row or the model is gone.
    /// </summary>
    ModelInfo RowModel(object sender, out DataRowView row) {
      row = (sender as FrameworkElement)?.DataContext as DataRowView;
      if (row == null) return null;
      string key = row["h_key"] as string;
      return models.FirstOrDefault(m => m.Key == key);
    }

    /// <summary>
    /// The header is a TextBlock so underscores in file names are shown as they are instead of
    /// being taken as access keys.
    /// </summary>
    static MenuItem MenuItemOf(string text, bool? isChecked = null, bool enabled = true) {
      MenuItem it = new MenuItem {
        Header = new TextBlock { Text = text },
        IsEnabled = enabled
      };
      // Only items given a state become checkable.
      if (isChecked.HasValue) { it.IsCheckable = true; it.IsChecked = isChecked.Value; }
      return it;
    }

    static void OpenMenu(FrameworkElement sender, ContextMenu menu) {
      menu.PlacementTarget = sender;
      menu.Placement = PlacementMode.Bottom;
      // The menu opens under the cell and is at least as wide.
      menu.MinWidth = sender.ActualWidth;
      menu.IsOpen = true;
    }

    // назначение файла маппинга модели — ячейка-кнопка в матрице
    void OnMapDrop(object sender, RoutedEventArgs e) {
      DataRowView row;
      ModelInfo m = RowModel(sender, out row);
      if (m == null) return;
      ContextMenu menu = new ContextMenu();
      // With no files a disabled hint item is shown instead of an empty menu.
      if (cfg.MappingPaths.Count == 0) menu.Items.Add(MenuItemOf("Сначала добавьте файл маппинга справа", null, false));
      foreach (string p in cfg.MappingPaths) {
        MenuItem it = MenuItemOf(Path.GetFileName(p), p == m.MappingPath);
        string path = p;
        it.Click += delegate {
          // LastMapping becomes the fallback RefreshModels gives to models without a mapping; the
          // cell is updated directly so the matrix is not rebuilt.
          m.MappingPath = path;
          cfg.LastMapping = path;
          row["map"] = MappingLabel(m);
          SaveCfg();
        };
        menu.Items.Add(it);
      }
      OpenMenu((FrameworkElement)sender, menu);
    }

    // назначение IDS-файлов модели — ячейка-кнопка в матрице (меню не закрывается: назначений несколько)
    void OnIdsDrop(object sender, RoutedEventArgs e) {
      DataRowView row;
      ModelInfo m = RowModel(sender, out row);
      if (m == null) return;
      ContextMenu menu = new ContextMenu();
      if (cfg.IdsPaths.Count == 0) menu.Items.Add(MenuItemOf("Сначала добавьте IDS-файлы справа", null, false));
      foreach (string p in cfg.IdsPaths) {
        IdsFile f = idsFiles[p];
        MenuItem it = MenuItemOf(f.Label + "  (" + f.Specs.Count + " спец.)",
          assign.TryGetValue(p, out var st) && st.Contains(m.Title));
        it.StaysOpenOnClick = true;
        string path = p;
        it.Click += delegate {
          if (!assign.TryGetValue(path, out var st2)) assign[path] = st2 = new HashSet<string>();
          // A checkable item toggles IsChecked before Click is raised, so the new state can be
          // read here.
          if (it.IsChecked) st2.Add(m.Title); else st2.Remove(m.Title);
          // LastIds becomes exactly the IDS set of the model just edited; RefreshModels offers it
          // to a host that has none.
          cfg.LastIds = cfg.IdsPaths.Where(x => assign.TryGetValue(x, out var l) && l.Contains(m.Title)).ToList();
          row["ids"] = IdsLabel(m);
          SaveCfg();
        };
        menu.Items.Add(it);
      }
      OpenMenu((FrameworkElement)sender, menu);
    }

    void UpdateRunHint() {
      // «Требования от 1 декабря» keep their own hint; otherwise it depends only on which of the
      // two file lists are empty.
      if (tglReq2026.IsChecked == true)
        runHint.Text = "Требования от 1 декабря: проверяются модели с файлом маппинга — категории и параметры по Приложениям 2–3 и правила заполнения.";
      else if (cfg.IdsPaths.Count == 0 && cfg.MappingPaths.Count == 0)
        runHint.Text = "Добавьте IDS-файлы и файл маппинга справа — или отметьте у моделей «Проверки».";
      else if (cfg.IdsPaths.Count == 0)
        runHint.Text = "Добавьте IDS-файлы справа.";
      else if (cfg.MappingPaths.Count == 0)
        runHint.Text = "Добавьте файл маппинга справа.";
      else
        runHint.Text = "Выберите для моделей файл маппинга и IDS-файлы (и/или отметьте «Проверки») и нажмите «Проверить».";
    }

    // ────────── проверки качества модели
    void InitQualityPanel() {
      chkQRooms.IsChecked = cfg.QRooms;
      chkQLevels.IsChecked = cfg.QLevels;
      chkQNames.IsChecked = cfg.QNames;
      rulesCombo.Items.Clear();
      // RulesList rows are key/label pairs; the saved key is looked up by index and an unknown key
      // falls back to the first rule.
      foreach (string[] r in QualityRules.RulesList) rulesCombo.Items.Add(r[1]);
      int ri = Array.FindIndex(QualityRules.RulesList, r => r[0] == cfg.StoreyRules);
      rulesCombo.SelectedIndex = ri >= 0 ? ri : 0;
      chkQOverrides.IsChecked = cfg.QOverrides;
      chkQTrust.IsChecked = cfg.QTrustClass;
      tglReq2026.IsChecked = cfg.Req2026;
      SyncReq2026();
      chkAutoShow.IsChecked = cfg.AutoShow;
      (cfg.GroupMode == "element" ? grpElem : grpType).IsChecked = true;
      // An unknown saved filter falls back to the first button, "fail".
      int fi = Array.FindIndex(Flt, x => x[0] == cfg.ResFilter);
      FltButtons[fi >= 0 ? fi : 0].IsChecked = true;
    }

    void ReadQualityPanel() {
      cfg.QRooms = chkQRooms.IsChecked == true;
      cfg.QLevels = chkQLevels.IsChecked == true;
      cfg.QNames = chkQNames.IsChecked == true;
      cfg.QOverrides = chkQOverrides.IsChecked == true;
      cfg.QTrustClass = chkQTrust.IsChecked == true;
      cfg.Req2026 = tglReq2026.IsChecked == true;
      int ri = rulesCombo.SelectedIndex;
      // "agr" is stored when no valid rule is selected.
      cfg.StoreyRules = ri >= 0 && ri < QualityRules.RulesList.Length ? QualityRules.RulesList[ri][0] : "agr";
    }

    // параметры проверок качества; при «Требованиях от 1 декабря» правила этажей — их собственные
    QOpts QualityOpts() {
      // The storey-rules choice is ignored while Req2026 is on.
      return new QOpts { Rooms = cfg.QRooms, Levels = cfg.QLevels, Names = cfg.QNames,
        Rules = cfg.Req2026 ? "agr2026" : cfg.StoreyRules, Overrides = cfg.QOverrides, TrustClass = cfg.QTrustClass };
    }

    /// <summary>
    /// cfg follows the toggle at once; ReadQualityPanel also reads it on every save.
    /// </summary>
    void OnReq2026(object s, RoutedEventArgs e) { cfg.Req2026 = tglReq2026.IsChecked == true; SyncReq2026(); }

    // «Требования от 1 декабря» включают свои правила этажей —
    // выбор между прежними вариантами там неприменим, поэтому он отключается
    void SyncReq2026() {
      bool on = tglReq2026.IsChecked == true;
      rulesCombo.IsEnabled = !on;
      // The tooltip explains why the combo is disabled and is removed again when the toggle is
      // off.
      rulesCombo.ToolTip = on ? "Включены «Требования от 1 декабря»: имена этажей проверяются по табл. 4.3 (5 полей, отметка обязательна)" : null;
      // в этом режиме — своя подсказка (UpdateRunHint)
      UpdateRunHint();
    }

    void OnRun(object s, RoutedEventArgs e) {
      SaveCfg();
      QOpts qopt = QualityOpts();
      // модели: что проверять — IDS-файлы, «Проверки» и «Требования от 1 декабря»
      List<Tuple<ModelInfo, List<string>>> todo = new List<Tuple<ModelInfo, List<string>>>();
      List<ModelInfo> qTodo = new List<ModelInfo>();   // «Проверки» качества
      List<ModelInfo> agrTodo = new List<ModelInfo>(); // «Требования от 1 декабря»
      List<string> agrNoMap = new List<string>();      // их нельзя проверить без файла маппинга
      foreach (ModelInfo m in models) {
        // The IDS paths assigned to this model, in cfg order.
        List<string> sel = cfg.IdsPaths.Where(p => assign.TryGetValue(p, out var st) && st.Contains(m.Title)).ToList();
        if (sel.Count > 0) todo.Add(Tuple.Create(m, sel));
        bool q; bool qOn = qFlags.TryGetValue(m.Key, out q) && q;
        // A model goes to the quality checks only when ticked and at least one check option is on
        // (qopt.Any).
        if (qopt.Any && qOn) qTodo.Add(m);
        // The December requirements cover models that have IDS files or are ticked, and they need
        // a mapping.
        if (cfg.Req2026 && (sel.Count > 0 || qOn)) {
          if (MappingFor(m) != null) agrTodo.Add(m); else agrNoMap.Add(m.Title);
        }
      }
      if (todo.Count == 0 && qTodo.Count == 0 && agrTodo.Count == 0) {
        Msg(cfg.Req2026
          ? "Требования от 1 декабря: выберите для модели файл маппинга и отметьте «Проверки» (или выберите IDS-файлы)."
          : "Выберите IDS-файлы хотя бы для одной модели (столбец «IDS-файлы») или отметьте «Проверки» и хотя бы одну проверку справа.");
        return;
      }
      // Only a warning; the other checks still run.
      if (agrNoMap.Count > 0)
        Msg("Требования от 1 декабря не будут проверены для моделей без файла маппинга: "
            + string.Join(", ", agrNoMap) + ".\nВыберите файл в столбце «Файл маппинга» — по нему плагин знает, какие свойства RUS_… выгружаются.");
      List<string> noMap = todo.Where(x => MappingFor(x.Item1) == null).Select(x => x.Item1.Title).ToList();
      // An IDS run without a mapping is refused entirely, before anything starts.
      if (noMap.Count > 0) {
        Msg("Не выбран файл маппинга для: " + string.Join(", ", noMap) + ".\nВыберите его в столбце «Файл маппинга».");
        return;
      }
      // Busy clears cancel and disables Run; the matching Busy(false) is in finally, so it also
      // runs on cancel or error.
      Busy(true);
      // The scope is computed once from the host document and the export setting and shared by all
      // extractions.
      Tuple<Scope, string> scope = CurScope();
      // A cancelled or failed run puts the last finished run's results back, as the grid shows them.
      RunResult lastRes = res; Dictionary<string, ModelInfo> lastNames = modelByName;
      try {
        Dictionary<string, string> uniqOf = new Dictionary<string, string>();
        HashSet<string> used = new HashSet<string>();
        modelByName = new Dictionary<string, ModelInfo>();
        // имя модели в отчёте: одинаковые названия получают « (2)», « (3)»…
        string UniqName(ModelInfo info) {
          string uniq;
          if (!uniqOf.TryGetValue(info.Key, out uniq)) {
            uniq = info.Title; int d = 2;
            while (used.Contains(uniq)) { uniq = info.Title + " (" + d + ")"; d++; }
            used.Add(uniq); uniqOf[info.Key] = uniq; modelByName[uniq] = info;
          }
          return uniq;
        }
        // At least 1, so the progress division below never divides by zero.
        int n = Math.Max(todo.Count, 1);
        // одна и та же модель назначена в нескольких IDS — выгружается ОДИН раз,
        // с объединёнными нуждами всех её IDS-файлов
        Dictionary<string, Model> built = new Dictionary<string, Model>();
        for (int k = 0; k < todo.Count; k++) {
          // The loop index is copied for the progress callback.
          int kk = k;
          ModelInfo mi = todo[k].Item1;
          HashSet<string> classes = new HashSet<string>();
          bool all = false, mats = false, cls = false, guid = false;
          foreach (string p in todo[k].Item2) {
            Needs need = idsFiles[p].GetNeeds();
            // Any IDS that needs all classes makes the extraction unfiltered; otherwise the class
            // sets are united, e.g. {IFCWALL} and {IFCDOOR} give both.
            if (need.Classes == null) all = true; else classes.UnionWith(need.Classes);
            mats |= need.Material; cls |= need.Classification; guid |= need.Guid;
          }
          Mapping mapF = MappingFor(mi);            // todo уже проверен на их наличие
          if (agrTodo.Contains(mi)) all = true;     // расчётным свойствам RUS нужны все элементы
          // Classes null means every element is extracted.
          ExtractOptions o = new ExtractOptions { Mapping = mapF, Classes = all ? null : classes, WithMaterials = mats,
            WithClassification = cls, WithGuid = guid,
            CategoryMap = Catmap(mi.Doc).Item1, Scope = scope.Item1 };
          // Extraction fills the first 60% of the bar, split evenly by model: with 3 models,
          // halfway through the second gives (1 + 0.5) / 3 × 0.6 = 0.3. The cancel callback is
          // polled during extraction.
          List<El> entries = Extract.ExtractModel(mi, o, delegate (string m, double fr) { Status(m, (kk + fr) / n * 0.6); },
            delegate { return cancel; });
          // Stored by model key so the IDS files and the December requirements reuse the same
          // extraction.
          built[mi.Key] = new Model(UniqName(mi), entries, null) { Mapping = mapF };
        }
        List<Tuple<IdsFile, List<Model>>> pairs = new List<Tuple<IdsFile, List<Model>>>();
        foreach (string p in cfg.IdsPaths) {
          // Each IDS file is paired with the built models assigned to it, in cfg.IdsPaths order;
          // files with no models are skipped.
          List<Model> ms = todo.Where(x => x.Item2.Contains(p)).Select(x => built[x.Item1.Key]).ToList();
          if (ms.Count > 0) pairs.Add(Tuple.Create(idsFiles[p], ms));
        }
        // IDS evaluation fills 60 to 100% of the bar; res stays null when no IDS file has models.
        res = pairs.Count > 0
          ? Ids.Run(pairs, delegate (string msg, double fr) { Status(msg, 0.6 + 0.4 * fr); }, delegate { return cancel; })
          : null;
        // «Требования от 1 декабря» (Приложения 2–3, правила заполнения) — модели с файлом маппинга
        if (agrTodo.Count > 0) {
          List<Model> agrModels = new List<Model>();
          foreach (ModelInfo m in agrTodo) {
            Model mm;
            if (!built.TryGetValue(m.Key, out mm)) {                 // модель только для этих требований
              Mapping mapF = MappingFor(m);
              Status("Требования от 1 декабря: выгрузка " + m.Title);
              // Extracted with every class, as the December requirements need for IDS models
              // above.
              List<El> ents = Extract.ExtractModel(m, new ExtractOptions { Mapping = mapF, Classes = null,
                CategoryMap = Catmap(m.Doc).Item1, Scope = scope.Item1 },
                delegate (string msg, double fr) { Status(msg, 0.6); }, delegate { return cancel; });
              mm = new Model(UniqName(m), ents, null) { Mapping = mapF };
              built[m.Key] = mm;
            }
            agrModels.Add(mm);
          }
          Status("Требования от 1 декабря: проверка");
          // имена этажей уже проверяются «Проверками» модели (QualityRules) — правило 2026 для них выключаем
          HashSet<string> namesByQuality = new HashSet<string>(qopt.Names
            ? qTodo.Select(UniqName)
            : Enumerable.Empty<string>());
          // The predicate leaves the 2026 storey-name rule out for models whose names the quality
          // checks already cover.
          res = QualityRules.Merge(res, Agr2026.Run(agrModels, true,
            m => !namesByQuality.Contains(m.Name), delegate { return cancel; }));
        }
        if (qTodo.Count > 0) {
          List<Tuple<string, QData>> qdata = new List<Tuple<string, QData>>();
          foreach (ModelInfo m in qTodo) {
            Status("Проверки модели: " + m.Title);
            // Cancel is checked between models here, since Collect gets no cancel callback.
            if (cancel) throw new CancelledByUser();
            qdata.Add(Tuple.Create(UniqName(m), Quality.Collect(m.Doc, qopt, Catmap(m.Doc).Item1)));
          }
          // Quality results are merged last, on top of IDS and requirement results.
          res = QualityRules.Merge(res, QualityRules.Run(qdata, qopt));
        }
      } catch (Exception ex) when (ex is CancelledByUser || ex is CancelledException) { res = lastRes; modelByName = lastNames; Status("Отменено"); return; }
        catch (Exception ex) { res = lastRes; modelByName = lastNames; Status("Ошибка"); Msg("Непредвиденная ошибка: " + ex.Message); return; }
      finally { Busy(false); }
      // Built only after a finished run, because the cancel and error paths return before this
      // point.
      runMeta = new ReportMeta {
        Title = "Проверка модели «" + HostDoc.Title + "» по IDS",
        Date = DateTime.Now.ToString("dd.MM.yyyy HH:mm", Inv),
        Models = modelByName.Keys.OrderBy(x => x, StringComparer.Ordinal).ToList(),
        Ids = res.Results.Select(r => r.Ids).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList(),
        Mapping = string.Join("; ", todo.Select(x => x.Item1.MappingPath).Concat(agrTodo.Select(x => x.MappingPath))
            .Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x, StringComparer.Ordinal)),
        Scope = scope.Item2,
        Catmap = Catmap(HostDoc).Item2,
        Findings = findings.Select(f => Tuple.Create(f.Sev, f.Text)).ToList()
      };
      // Results are filled before the tab switch so the tab opens already populated.
      ShowResults();
      Status("Готово: проверено элементов " + res.Checked + ", с ошибками " + res.FailedCount +
        "; спецификаций с ошибками " + res.SpecsFailed + " из " + res.Applicable);
      tabRes.IsChecked = true;
    }

    /// <summary>
    /// Falls back to "fail" when no button is checked.
    /// </summary>
    string CurFlt() {
      RadioButton[] rb = FltButtons;
      for (int i = 0; i < rb.Length; i++) if (rb[i].IsChecked == true) return Flt[i][0];
      return "fail";
    }

    void ShowResults() {
      if (res == null) return;
      string flt = CurFlt();
      cfg.ResFilter = flt;
      // The search is trimmed and case-insensitive, matched against the specification name and the
      // IDS name.
      string q = (resFilter.Text ?? "").Trim().ToLowerInvariant();
      // The IDS column appears only when results come from more than one IDS file.
      bool multi = res.Results.Select(r => r.Ids).Distinct().Count() > 1;

      Dictionary<string, int> counts = new Dictionary<string, int> { ["fail"] = 0, ["ok"] = 0, ["na"] = 0, ["all"] = res.Results.Count };
      // Counts cover all results regardless of filter and search, and become the filter button
      // captions.
      foreach (Result r in res.Results) counts[Report.StatusOf(r) == "unchecked" ? "na" : Report.StatusOf(r)]++;   // «не проверено» считается в «Не применимо»
      RadioButton[] rbs = FltButtons;
      for (int i = 0; i < rbs.Length; i++) rbs[i].Content = Flt[i][1] + "  " + counts[Flt[i][0]];

      // h_i keeps the index into res.Results, so a selected row maps back even when other rows are
      // filtered out.
      List<object> cols = new List<object> { "h_i", "i", typeof(int), "st", "", typeof(string) };
      if (multi) cols.AddRange(new object[]{ "ids", "IDS", typeof(string) });
      cols.AddRange(new object[] { "name", "Спецификация", typeof(string), "total", "Проверено", typeof(int),
        "failed", "Ошибок", typeof(int) });
      Table t = new Table(cols.ToArray());
      t.Widths = new Dictionary<string, object> { ["st"] = 36, ["ids"] = 150, ["name"] = 330, ["total"] = 95, ["failed"] = 80 };
      for (int i = 0; i < res.Results.Count; i++) {
        Result r = res.Results[i];
        string st = Report.StatusOf(r);
        // The "na" filter also shows unchecked specifications, matching its count.
        if (flt != "all" && st != flt && !(flt == "na" && st == "unchecked")) continue;
        if (q.Length > 0 && !r.Name.ToLowerInvariant().Contains(q) && !r.Ids.ToLowerInvariant().Contains(q)) continue;
        // Status glyph: ✗ for fail, ✓ for ok, a dash for not applicable or unchecked.
        List<object> row = new List<object> { i, st == "fail" ? "✗" : st == "ok" ? "✓" : "–" };
        if (multi) row.Add(r.Ids);
        row.AddRange(new object[]{ Ids.SpecTitle(r.Name), r.Total, r.Failed });
        t.Add(row.ToArray());
      }
      Bind(resGrid, t);
      // Rebinding resets the specification selection, so the items table and hint are cleared too.
      itemsGrid.ItemsSource = null;
      hintBox.Visibility = Visibility.Collapsed;
      resSummary.Text = "ЭЛЕМЕНТОВ С ОШИБКАМИ: " + res.FailedCount + " из " + res.Checked +
        "  ·  СПЕЦИФИКАЦИЙ С ОШИБКАМИ: " + counts["fail"] + " из " + res.Applicable;
    }

    void OnFilterRes(object s, RoutedEventArgs e) { if (ready && res != null) ShowResults(); }

    // перегруппировка таблицы элементов (тип/элемент) — без перезапуска проверки
    void OnGroup(object s, RoutedEventArgs e) {
      if (!ready) return;
      cfg.GroupMode = grpElem.IsChecked == true ? "element" : "type";
      // Rebuilds the items for the current selection; OnSpecSelected does not use its arguments.
      if (res != null && resGrid.SelectedItem != null) OnSpecSelected(null, null);
    }

    void OnAutoshow(object s, RoutedEventArgs e) { if (ready) cfg.AutoShow = chkAutoShow.IsChecked == true; }

    void OnSpecSelected(object s, SelectionChangedEventArgs e) {
      // Also returns when nothing is selected.
      if (res == null || !(resGrid.SelectedItem is DataRowView row)) return;
      // h_i, not the row position, points into res.Results.
      Result r = res.Results[(int)row["h_i"]];
      curItems = r.Items;
      bool multi = curItems.Select(x => x.Model).Distinct().Count() > 1;   // имя модели — только если их несколько
      Table t;
      if (grpType.IsChecked == true) {
        curGroups = Report.GroupByType(curItems);
        List<object> cs = new List<object> { "h_k", "k", typeof(int) };     // k = индекс группы
        if (multi) cs.AddRange(new object[] { "model", "Модель", typeof(string) });
        cs.AddRange(new object[] { "type", "Тип", typeof(string), "cat", "Категория", typeof(string),
                                    "n",   "Элементов",    typeof(int), "probs", "Проблем", typeof(int), "kinds", "Какие", typeof(string) });
        t = new Table(cs.ToArray());
        t.Widths = new Dictionary<string, object> { ["model"] = 140, ["type"] = 230, ["cat"] = 120, ["n"] = 90, ["probs"] = 80 };
        for (int k = 0; k < curGroups.Count; k++) {
          TypeGroup g = curGroups[k];
          List<object> vs = new List<object> { k };
          if (multi) vs.Add(g.Model);
          vs.AddRange(new object[] { g.Type.Length > 0 ? g.Type : "—", g.Category, g.Ids.Count, g.Errs.Count, ErrDetail.Short(g.Errs) });
          t.Add(vs.ToArray());
        }
      } else {
        curGroups = null;
        List<object> cs = new List<object> { "h_k", "k", typeof(int) };
        if (multi) cs.AddRange(new object[] { "model", "Модель", typeof(string) });
        cs.AddRange(new object[] { "name", "Элемент", typeof(string), "cat", "Категория", typeof(string),
                                    "level", "Уровень", typeof(string), "probs", "Проблем", typeof(int), "kinds", "Какие", typeof(string) });
        t = new Table(cs.ToArray());
        t.Widths = new Dictionary<string, object> { ["model"] = 140, ["name"] = 240, ["cat"] = 120, ["level"] = 100, ["probs"] = 80 };
        // Element mode shows at most 20,000 rows; reports and writing read res directly and get
        // every item.
        int shown = Math.Min(curItems.Count, 20000);
        for (int i = 0; i < shown; i++) {
          Item it = curItems[i];
          List<object> vs = new List<object> { i };
          if (multi) vs.Add(it.Model);
          vs.AddRange(new object[] { it.Name, it.Category, it.Level, it.Errs.Count, ErrDetail.Short(it.Errs) });
          t.Add(vs.ToArray());
        }
      }
      Bind(itemsGrid, t);

      List<string> lines = new List<string>();
      if (!string.IsNullOrEmpty(r.Description)) lines.Add(OneLine(r.Description));
      if (!string.IsNullOrEmpty(r.Instructions)) lines.Add("Указания: " + OneLine(r.Instructions));
      lines.Add("Применяется к: " + r.Applicability + (r.Mandatory ? "  ·  обязательна" : ""));
      // Per-model split only with several models, as failed/total, e.g. "A — 3/40".
      if (r.PerModel.Count > 1)
        lines.Add("По моделям: " + string.Join("; ", r.PerModel.Select(x => x.Model + " — " + x.Failed + "/" + x.Total)));
      foreach (string note in r.Notes) lines.Add("⚠ " + note);
      if (r.ErrorGroups.Count > 0) lines.Add("Чаще всего: " + r.ErrorGroups[0].Msg + " — " + r.ErrorGroups[0].Count + " эл.");
      if (curGroups == null && curItems.Count > 20000)
        lines.Add("В таблице первые 20 000 из " + curItems.Count + " (в отчёт и в модель попадут все).");
      hintRich.Document = ErrDetail.Lines(Ids.SpecTitle(r.Name), lines);
      hintBox.Visibility = Visibility.Visible;
    }

    List<Item> RowItems(DataRowView row) {
      // h_k is a group index when curGroups is set and an item index otherwise; an index out of
      // range yields an empty list.
      int k = (int)row["h_k"];
      if (curGroups != null)
        return k >= 0 && k < curGroups.Count ? curGroups[k].Items : new List<Item>();
      return k >= 0 && k < curItems.Count ? new List<Item> { curItems[k] } : new List<Item>();
    }

    void OnItemSelected(object s, SelectionChangedEventArgs e) {
      if (!(itemsGrid.SelectedItem is DataRowView row) || curItems.Count == 0) return;
      List<Item> items = RowItems(row);
      if (items.Count == 0) return;
      if (curGroups != null) {
        // Group details show the type, its category and the number of element ids.
        TypeGroup g = curGroups[(int)row["h_k"]];
        hintRich.Document = ErrDetail.Build(g.Type.Length > 0 ? g.Type : "—",
          new[] { g.Category, "элементов: " + g.Ids.Count }, g.Errs, g.Ids, 200);
      } else {
        Item it = items[0];
        hintRich.Document = ErrDetail.Build(it.Name, new[]{ it.Category, it.Ifc, it.Level }, it.Errs, new[]{ it.Id }, 200);
      }
      hintBox.Visibility = Visibility.Visible;
      // Selection while browsing is quiet, so errors do not pop up message boxes.
      if (chkAutoShow.IsChecked == true) SelectItems(items, true);
    }

    void OnSelectInRevit(object s, RoutedEventArgs e) {
      // Several rows can be selected; a group row expands to all its items.
      List<DataRowView> rows = itemsGrid.SelectedItems.OfType<DataRowView>().ToList();
      if (rows.Count == 0) { Msg("Выберите строки в таблице элементов."); return; }
      // после выделения окно прячем, чтобы была видна модель
      if (SelectItems(rows.SelectMany(RowItems).ToList(), false)) Hide();
    }

    // показать элементы: собственные — сразу; из связей — по ссылке через связь
    bool SelectItems(List<Item> items, bool quiet) {
      UIDocument uidoc = uiapp.ActiveUIDocument;
      List<ElementId> own = new List<ElementId>();
      List<Reference> refs = new List<Reference>();
      int skipped = 0;
      foreach (Item it in items) {
        ModelInfo mi;
        // Item.Model holds the report name from UniqName, which modelByName resolves.
        modelByName.TryGetValue(it.Model ?? "", out mi);
        long id;
        // Items whose model is unknown or whose Id is not numeric are skipped and counted.
        if (mi == null || !long.TryParse(it.Id, out id)) { skipped++; continue; }
        if (mi.Kind == "host") own.Add(Rvt.EId(id));
        else if (mi.Kind == "link" && mi.LinkInstance != null && Rvt.CanSelectLinked) {
          Element le = mi.Doc.GetElement(Rvt.EId(id));
          if (le == null) { skipped++; continue; }
          refs.Add(new Reference(le).CreateLinkReference(mi.LinkInstance));
        } else skipped++;
      }
      string ok;
      try {
        // Host elements take precedence: when both kinds are present, only host elements are
        // selected and shown.
        if (own.Count > 0) {
          uidoc.Selection.SetElementIds(own);
          uidoc.ShowElements(own);
        }
        else if (refs.Count > 0) Rvt.SelectReferences(uidoc, refs);
      } catch (Exception ex) { if (!quiet) Msg("Не удалось выделить элементы: " + ex.Message); return false; }
      ok = own.Count > 0 ? "Выделено в активной модели: " + own.Count : "Выделено из связи: " + refs.Count;
      // The skipped count is reported with the likely reasons.
      if (skipped > 0) ok += " (пропущено " + skipped + " — элементы других открытых документов и вложенных связей выделить нельзя"
        + (Rvt.CanSelectLinked ? "" : "; в Revit 2019 — и элементы связей") + ")";
      Status(ok);
      // успех — выделен хотя бы один элемент
      return own.Count > 0 || refs.Count > 0;
    }

    // ────────── отчёты
    string ReportPath(string ext, string title) {
      if (res == null) { Msg("Сначала выполните проверку."); return null; }
      // Characters invalid in file names become underscores, e.g. "A:B" gives "A_B"; a
      // yyyy-MM-dd_HH-mm timestamp follows in the default name.
      string docName = new string((uiapp.ActiveUIDocument.Document.Title ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
      SaveFileDialog dlg = new SaveFileDialog {
        Title = title, Filter = ext.ToUpperInvariant() + " (*." + ext + ")|*." + ext,
        FileName = "IDS_" + docName + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm", Inv) + "." + ext };
      // Unlike ShowOpen, the chosen folder is not remembered.
      if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir))
        dlg.InitialDirectory = cfg.LastDir;
      if (!dlg.ShowDialog(this).GetValueOrDefault()) return null;
      return dlg.FileName;
    }

    void OnReportHtml(object s, RoutedEventArgs e) {
      string path = ReportPath("html", "Сохранить отчёт HTML");
      if (path == null) return;
      // Written as UTF-8 without a byte-order mark; only file access errors are caught here.
      try { File.WriteAllText(path, Report.BuildHtml(res, runMeta), new UTF8Encoding(false)); }
      catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Msg("Не удалось сохранить отчёт (файл занят или нет доступа к папке): " + ex.Message); return; }
      Status("Отчёт сохранён: " + path);
      // Opening the saved report is best effort; failures are ignored.
      try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }

    void OnReportXlsx(object s, RoutedEventArgs e) {
      string path = ReportPath("xlsx", "Сохранить отчёт XLSX");
      if (path == null) return;
      // The workbook comes from Report.BuildXlsx as a byte array.
      try { File.WriteAllBytes(path, Report.BuildXlsx(res, runMeta)); }
      catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Msg("Не удалось сохранить (файл открыт в Excel?): " + ex.Message); return; }
      Status("Отчёт сохранён: " + path);
    }

    // ────────── настройка экспорта IFC активного документа

    Document HostDoc { get { return uiapp.ActiveUIDocument.Document; } }

    void InitExportPanel() {
      // Keeps the combo handlers idle while the combos are refilled.
      readyExport = false;
      // Export settings that cannot be read are treated as none.
      try { exportCfgs = ExportCfgRvt.ReadConfigs(HostDoc); }
      catch { exportCfgs = new List<ExportConfig>(); }
      exportCombo.Items.Clear();
      // Index 0 is always the placeholder, so setting i sits at combo index i + 1.
      exportCombo.Items.Add(exportCfgs.Count > 0 ? "— не использовать —" : "— в проекте нет сохранённых настроек —");
      foreach (ExportConfig c in exportCfgs) exportCombo.Items.Add(c.Name + "  ·  " + c.VersionTitle());
      int ci = exportCfgs.FindIndex(c => c.Name == cfg.ExportConfig);
      // The saved setting name selects its entry; otherwise the first setting, when any exist.
      exportCombo.SelectedIndex = ci >= 0 ? ci + 1 : (exportCfgs.Count > 0 ? 1 : 0);

      View view = HostDoc.ActiveView;
      scopeCombo.Items.Clear();
      foreach (string[] sc in Scopes)
        scopeCombo.Items.Add(sc[0] == "view" && view != null ? sc[1] + " «" + view.Name + "»" : sc[1]);
      int si = Array.FindIndex(Scopes, x => x[0] == cfg.Scope);
      // An unknown saved scope falls back to index 1, the export-setting scope.
      scopeCombo.SelectedIndex = si >= 0 ? si : 1;

      FillCatCombo();
      readyExport = true;
      // Runs after readyExport is set, when every combo holds its final selection.
      UpdateFindings();
    }

    void FillCatCombo() {
      catCombo.Items.Clear();
      foreach (string[] c in CatSrc)
        catCombo.Items.Add(c[0] == "file"
          ? (string.IsNullOrEmpty(cfg.CatmapFile) ? "Свой файл (кнопка «Файл…»)" : "Свой файл: " + Path.GetFileName(cfg.CatmapFile))
          : c[1]);
      // An unknown source, or the file source without a file, falls back to "revit".
      string src = Array.Exists(CatSrc, x => x[0] == cfg.CatmapSrc) ? cfg.CatmapSrc : "revit";
      if (src == "file" && string.IsNullOrEmpty(cfg.CatmapFile)) src = "revit";
      catCombo.SelectedIndex = Array.FindIndex(CatSrc, x => x[0] == src);
    }

    ExportConfig CurExport() {
      int i = exportCombo.SelectedIndex;
      // Maps the combo index back to a setting; the placeholder gives null.
      return i >= 1 && i <= exportCfgs.Count ? exportCfgs[i - 1] : null;
    }

    void OnExportCfg(object s, SelectionChangedEventArgs e) {
      if (!readyExport) return;
      cfg.ExportConfig = CurExport()?.Name ?? "";
      // Catmap passes the export setting for the host document, so cached maps are stale now.
      catmapCache.Clear();
      UpdateFindings();
      SaveCfg();
    }

    void OnScope(object s, SelectionChangedEventArgs e) {
      if (!readyExport) return;
      int i = scopeCombo.SelectedIndex;
      cfg.Scope = i >= 0 && i < Scopes.Length ? Scopes[i][0] : "model";
      UpdateFindings();
      SaveCfg();
    }

    void OnCatmap(object s, SelectionChangedEventArgs e) {
      if (!readyExport) return;
      int i = catCombo.SelectedIndex;
      string src = i >= 0 && i < CatSrc.Length ? CatSrc[i][0] : "revit";
      // The file dialog handler then sets the source itself, or reverts the combo if cancelled.
      if (src == "file" && string.IsNullOrEmpty(cfg.CatmapFile)) { OnCatmapFile(null, null); return; }   // файл выбирают сразу
      cfg.CatmapSrc = src;
      catmapCache.Clear();
      UpdateFindings();
      SaveCfg();
    }

    void OnCatmapFile(object s, RoutedEventArgs e) {
      OpenFileDialog dlg = new OpenFileDialog {
        Title = "Таблица «категория → класс IFC» (exportlayers-ifc-IAI.txt)",
        Filter = "Текст (*.txt)|*.txt|Все файлы (*.*)|*.*" };
      // Cancelling refills the combo with readyExport off, so OnCatmap does not fire and reopen
      // the dialog.
      if (!ShowOpen(dlg)) { readyExport = false; FillCatCombo(); readyExport = true; return; }
      int n;
      // The file is parsed before it is accepted; on error or with zero category rows the previous
      // choice stays.
      try { n = ExportCfgRvt.FileCategoryTable(dlg.FileName).Count; }
      catch (Exception ex) { Msg("Не удалось прочитать таблицу: " + ex.Message); readyExport = false; FillCatCombo(); readyExport = true; return; }
      if (n == 0) { Msg("В файле не найдено ни одной строки «Категория<Tab><Tab>Класс IFC»."); readyExport = false; FillCatCombo(); readyExport = true; return; }
      cfg.CatmapFile = dlg.FileName;
      cfg.CatmapSrc = "file";
      catmapCache.Clear();
      readyExport = false; FillCatCombo(); readyExport = true;
      UpdateFindings();
      SaveCfg();
    }

    // карта «категория → класс IFC»; настройка экспорта учитывается только для активного документа
    Tuple<Dictionary<string, string>, string> Catmap(Document doc) {
      string key = cfg.CatmapSrc + "\u0001" + cfg.CatmapFile + "\u0001" + cfg.ExportConfig + "\u0001" + doc.Title;
      Tuple<Dictionary<string, string>, string> m;
      if (!catmapCache.TryGetValue(key, out m))
        catmapCache[key] = m = ExportCfgRvt.CatmapFor(doc,
          cfg.CatmapSrc, cfg.CatmapFile,
          doc.Equals(HostDoc) ? CurExport() : null, cfg.CategoryMap);
      return m;
    }

    Tuple<Scope, string> CurScope() { return ExportCfgRvt.ScopeFor(HostDoc, cfg.Scope, CurExport()); }

    // число ошибок в файле маппинга или null (файл нечитаем)
    int? MappingErrors(string path) {
      int? n;
      // Cached per path, including null for unreadable files, so refreshing findings does not
      // parse the file again.
      if (!mapErrCache.TryGetValue(path, out n))
        try { n = MapCheck.CheckFile(path).Count("error"); }
        catch { n = null; }
      mapErrCache[path] = n;
      return n;
    }

    // замечания к настройке экспорта: что в выгрузку не попадёт и почему
    void UpdateFindings() {
      Document host = HostDoc;
      ExportConfig cfgE = CurExport();
      ModelInfo hostModel = models.FirstOrDefault(m => m.Kind == "host");
      bool needsSpaces = false;
      // The host needs spaces when any IDS assigned to it accepts all classes or lists IFCSPACE.
      if (hostModel != null) foreach (string p in cfg.IdsPaths)
        if (assign.TryGetValue(p, out var st) && st.Contains(hostModel.Title) && idsFiles.TryGetValue(p, out var f)) {
          HashSet<string> cls = f.GetNeeds().Classes;
          if (cls == null || cls.Contains("IFCSPACE")) needsSpaces = true;
        }
      // MappingErrors is passed as a method, so the findings code can ask for error counts per
      // mapping path.
      FindingContext ctx = new FindingContext {
        Configs = exportCfgs.Count,
        PluginMapping = hostModel != null ? hostModel.MappingPath ?? "" : "",
        ViewName = cfgE != null && cfgE.ViewId.HasValue ? ExportCfgRvt.ElementName(host, cfgE.ViewId) : "",
        PhaseName = cfgE != null && cfgE.PhaseId.HasValue ? ExportCfgRvt.ElementName(host, cfgE.PhaseId) : "",
        HasRooms = ExportCfgRvt.HasRooms(host),
        HasLinks = models.Any(m => m.Kind == "link"),
        Templates = ExportCfgRvt.TemplateNames(host),
        NeedsSpaces = needsSpaces,
        MappingErrors = MappingErrors
      };
      // A failure while parsing the setting becomes a single warning instead of an exception.
      try { findings = ExportCfg.Findings(cfgE, ctx); }
      catch (Exception ex) { findings = new List<Finding> { new Finding { Sev = "warning", Code = "read", Text = "Не удалось разобрать настройку: " + ex.Message } }; }
      findingsPanel.Children.Clear();
      // The first line always names the scope and the category source.
      List<Tuple<string, string>> lines = new List<Tuple<string, string>> {
        Tuple.Create("info", "Проверяется: " + CurScope().Item2 + ". Классы по категориям: " + Catmap(host).Item2 + ".") };
      lines.AddRange(findings.Select(f => Tuple.Create(f.Sev, f.Text)));
      BrushConverter bc = new BrushConverter();
      foreach (Tuple<string, string> l in lines)
        findingsPanel.Children.Add(new TextBlock {
          Text = "●  " + l.Item2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2), FontSize = 12.5,
          Foreground = (Brush)bc.ConvertFromString(l.Item1 == "error" ? "#ff8f7a" : l.Item1 == "warning" ? "#f3c553" : "#a89a82")
        });
      // Enabled only when the selected export setting names a user property-set file that exists.
      btnUseCfgMapping.IsEnabled = cfgE != null && cfgE.UserPsetsFile.Length > 0 && File.Exists(cfgE.UserPsetsFile);
    }

    // маппинг из активной настройки → в расчёт
    void OnUseCfgMapping(object s, RoutedEventArgs e) {
      ExportConfig cfgE = CurExport();
      if (cfgE == null || cfgE.UserPsetsFile.Length == 0) return;
      string path = cfgE.UserPsetsFile;
      // Only MappingError is caught here.
      try { mappings[path] = Mapping.Load(path); }
      catch (MappingError ex) { Msg("Не удалось загрузить маппинг: " + ex.Message); return; }
      mapErrCache.Remove(path);
      if (!cfg.MappingPaths.Contains(path)) cfg.MappingPaths.Add(path);
      // Only the host model gets this mapping; links keep theirs.
      foreach (ModelInfo m in models)
        if (m.Kind == "host") m.MappingPath = path;
      cfg.LastMapping = path;
      FillMappingList();
      RefreshMatrixMapping();
      UpdateFindings();
      SaveCfg();
      Status("Маппинг из настройки «" + cfgE.Name + "» назначен активной модели: " + path);
    }


    // ────────── CSV: строка на каждый элемент с ошибками в каждой спецификации
    void OnCsv(object s, RoutedEventArgs e) {
      if (res == null) { Msg("Сначала выполните проверку."); return; }
      List<string> rows = new List<string>();
      foreach (Result r in res.Results)
        foreach (Item it in r.Items) {
          // One semicolon-separated record per failing item per specification, every field quoted
          // by Q, errors joined with " • "; UniqueId is empty when the item has none.
          rows.Add(string.Join(";", new[]{ r.Ids, OneLine(r.Name), it.Model, it.Category, it.Ifc, it.Name,
            it.Level, it.Id, it.Uid ?? "", string.Join(" • ", it.Errs) }.Select(Q)));
        }
      // Rows are built before the dialog, so an empty result never asks for a file.
      if (rows.Count == 0) { Msg("Ошибок нет — сохранять нечего."); return; }
      SaveFileDialog dlg = new SaveFileDialog {
        Title = "Сохранить отчёт", Filter = "CSV (*.csv)|*.csv", FileName = "IDS_ошибки.csv" };
      if (dlg.ShowDialog(this) != true) return;
      StringBuilder sb = new StringBuilder();
      sb.Append(string.Join(";", new[]{ "IDS", "Спецификация", "Модель", "Категория", "Класс IFC", "Элемент", "Уровень", "ElementId", "UniqueId", "Ошибки" }.Select(Q))).Append("\r\n");
      foreach (string r in rows) sb.Append(r).Append("\r\n");
      // UTF-8 with a byte-order mark, which spreadsheet programs use to detect the encoding; lines
      // end with CRLF.
      try { File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true)); }
      catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Msg("Не удалось сохранить CSV (файл открыт в Excel или нет доступа к папке): " + ex.Message); return; }
      Status("Сохранено: " + dlg.FileName);
    }

    /// <summary>
    /// Wraps in double quotes and doubles embedded ones: a"b becomes "a""b"; null becomes "".
    /// </summary>
    string Q(string s) { return "\"" + ((s ?? "").Replace("\"", "\"\"")) + "\""; }

    // ────────── запись результатов в параметры
    void OnGoWrite(object s, RoutedEventArgs e) { tabWrite.IsChecked = true; }

    void InitWritePanel() {
      // Defaults are used when nothing was saved.
      paramNewBox.Text = string.IsNullOrEmpty(cfg.ParamNew) ? "IDS_Ошибки" : cfg.ParamNew;
      okBox.Text = string.IsNullOrEmpty(cfg.OkText) ? "ОК" : cfg.OkText;
      clearPref = cfg.ClearOld;   // чекбокс может стоять выключенным — пользовательский выбор не должен теряться
      chkClear.IsChecked = cfg.ClearOld;
      chkOk.IsChecked = cfg.WriteOk;
      chkIdsName.IsChecked = cfg.WithIdsName;
      chkSchedCat.IsChecked = cfg.SchedByCat;
      chkSchedAll.IsChecked = cfg.SchedAll;
      // Lists text parameters of the active document; the saved name is placed as text even when
      // it is not in the list.
      FillParamCombo(cfg.ParamExisting ?? "");
      if (cfg.ParamMode == "existing") rbExisting.IsChecked = true; else rbNew.IsChecked = true;
      // Applies the enabled states for the restored mode.
      OnPmode(null, null);
    }

    void FillParamCombo(string current) {
      List<string> names;
      try { names = Writer.TextParams(uiapp.ActiveUIDocument.Document); } catch { names = new List<string>(); }
      paramCombo.Items.Clear();
      foreach (string n in names) paramCombo.Items.Add(n);
      paramCombo.Text = current;
    }

    void OnPmode(object s, RoutedEventArgs e) {
      // Returns while the named controls are still null during InitializeComponent.
      if (paramCombo == null || rbNew == null) return;
      bool isNew = rbNew.IsChecked == true;
      paramNewBox.IsEnabled = isNew;
      paramCombo.IsEnabled = !isNew;
      // очистка старых значений доступна только для нового параметра
      if (chkClear != null) {
        // Switching back to a new parameter restores the remembered choice.
        if (isNew) { chkClear.IsEnabled = true; chkClear.IsChecked = clearPref; }
        else { if (chkClear.IsEnabled) clearPref = chkClear.IsChecked == true;            // запомнить до выключения
               chkClear.IsChecked = false; chkClear.IsEnabled = false; }
      }
    }

    // Commit может не применить транзакцию — тогда это ошибка, а не успех
    static void MustCommit(Transaction t, string what) {
      // Any status other than Committed becomes an exception, which the caller turns into a
      // rollback of the whole group.
      TransactionStatus st = t.Commit();
      if (st != TransactionStatus.Committed)
        throw new InvalidOperationException("Revit не применил транзакцию «" + what + "» (статус " + st + ")");
    }

    // ключ проверенного элемента: «модель|ElementId»
    static string ModelOf(string key) { return key.Substring(0, key.LastIndexOf('|')); }
    static string IdOf(string key) { return key.Substring(key.LastIndexOf('|') + 1); }

    // модели, в которые можно записывать: ключ модели → (модель, имя в отчёте);
    // linkErr — число элементов с ошибками в связях, открытых только для чтения
    Dictionary<string, Tuple<ModelInfo, string>> WritePlan(out int linkErr) {
      // modelByName covers every model of the last run; only writable ones are kept, keyed by
      // ModelInfo.Key with the report name as Item2.
      Dictionary<string, Tuple<ModelInfo, string>> plan = new Dictionary<string, Tuple<ModelInfo, string>>();
      foreach (KeyValuePair<string, ModelInfo> kv in modelByName)
        if (kv.Value.Writable) plan[kv.Value.Key] = Tuple.Create(kv.Value, kv.Key);
      linkErr = 0;
      // Error records of non-writable models are only counted.
      foreach (ElementRecord rec in res.Elements.Values) {
        ModelInfo m;
        if (modelByName.TryGetValue(rec.Model, out m) && !m.Writable) linkErr++;
      }
      return plan;
    }

    void UpdateWriteInfo() {
      if (res == null) { writeInfo.Text = "Сначала выполните проверку (вкладка «1. Что проверять»)."; return; }
      int linkErr; var plan = WritePlan(out linkErr);
      List<string> lines = new List<string>();
      foreach (var kv in plan.Values) {
        // Error records and checked keys are counted by report name.
        int errs = res.Elements.Values.Count(r => r.Model == kv.Item2);
        int chk = res.CheckedKeys.Keys.Count(k => ModelOf(k) == kv.Item2);
        lines.Add("• " + kv.Item1.Title + " (" + kv.Item1.DisplayKind + "): с ошибками " + errs + ", проверено " + chk);
      }
      // An empty plan means every checked model was read-only.
      if (lines.Count == 0) lines.Add("Проверялись только связи — записывать некуда. Откройте связь как отдельный проект и проверьте её.");
      // элементы связей в параметры не записываются — только счётчик
      if (linkErr > 0) { lines.Add(""); lines.Add("Элементы связей с ошибками (" + linkErr + ") не записываются: связь открыта только для чтения. Их видно на вкладке «Результат» и в CSV."); }
      writeInfo.Text = string.Join("\n", lines);
    }

    /// <summary>
    /// Settings are saved first, then old values are counted for confirmation, and each writable
    /// model is written inside its own transaction group.
    /// </summary>
    void OnWrite(object s, RoutedEventArgs e) {
      if (res == null) { Msg("Сначала выполните проверку."); return; }
      bool isNew = rbNew.IsChecked == true;
      string paramName = ((isNew ? paramNewBox.Text : paramCombo.Text) ?? "").Trim();
      if (paramName.Length == 0) { Msg("Укажите имя параметра."); return; }
      // An empty okText means no OK text is written.
      string okText = chkOk.IsChecked == true ? (okBox.Text ?? "").Trim() : "";
      // Clearing is only possible with a new parameter.
      bool cleanup = isNew && chkClear.IsChecked == true;
      bool withIdsName = chkIdsName.IsChecked == true;
      bool schedCat = chkSchedCat.IsChecked == true;
      bool schedAll = chkSchedAll.IsChecked == true;

      // запомнить выбор
      cfg.ParamMode = isNew ? "new" : "existing";
      // An empty new-name box keeps the previously saved name.
      if ((paramNewBox.Text ?? "").Trim().Length > 0) cfg.ParamNew = paramNewBox.Text.Trim();
      cfg.ParamExisting = (paramCombo.Text ?? "").Trim();
      cfg.OkText = (okBox.Text ?? "").Trim();
      cfg.WriteOk = chkOk.IsChecked == true;
      // In existing-parameter mode the remembered preference is saved instead of the forced-off
      // box.
      cfg.ClearOld = isNew ? cleanup : clearPref;
      cfg.WithIdsName = withIdsName; cfg.SchedByCat = schedCat; cfg.SchedAll = schedAll;
      cfg.Save();

      // в какие модели писать
      int linkErr; var plan = WritePlan(out linkErr);
      if (plan.Count == 0) { Msg("Записывать некуда: проверялись только связи."); return; }

      // сколько старых значений будет стёрто — считается до записи, для подтверждения
      string cleanMsg = "";
      if (cleanup) {
        List<string> cparts = new List<string>();
        foreach (Tuple<ModelInfo, string> t in plan.Values) {
          // Ids of elements with errors, non-numeric ones as -1, and the ids of checked elements
          // go to Writer.CountClearable with the parameter name; a failure shows as not counted.
          List<long> errIds = res.Elements.Values.Where(r => r.Model == t.Item2)
            .Select(r => { long x; return long.TryParse(r.Id, out x) ? x : -1L; }).ToList();
          HashSet<long> keep = new HashSet<long>();
          foreach (var kv in res.CheckedKeys.Where(k => ModelOf(k.Key) == t.Item2)) {
            long x; if (long.TryParse(IdOf(kv.Key), out x)) keep.Add(x);
          }
          int n; try { n = Writer.CountClearable(t.Item1.Doc, paramName, errIds, keep); } catch { n = -1; }
          cparts.Add(t.Item1.Title + ": " + (n >= 0 ? n.ToString(Inv) : "не удалось посчитать"));
        }
        if (cparts.Count > 0) cleanMsg = "\n\nБудет очищено значение параметра у элементов, которых нет в этой проверке (где оно заполнено): " + string.Join("; ", cparts)
          + ".\nУ проверенных без ошибок значение " + (okText.Length > 0 ? "заменится на «" + okText + "»." : "тоже будет очищено.");
      }

      if (!Ask("Записать результат в параметр «" + paramName + "»?\n\nМодели: "
           + string.Join(", ", plan.Values.Select(x => x.Item1.Title)) + cleanMsg
           + "\n\nОперацию можно отменить в Revit (Ctrl+Z).")) return;

      List<string> logs = new List<string>();
      Busy(true);
      try {
        foreach (var target in plan.Values) {
          ModelInfo mi = target.Item1;
          string uniq = target.Item2;
          Document doc = mi.Doc;
          // Read-only documents are skipped and logged; the other models are still written.
          if (doc.IsReadOnly) { logs.Add(mi.Title + ": документ открыт только для чтения — пропущен"); continue; }
          // текст ошибок по элементам (до 4000 символов) и категории элементов с ошибками
          Dictionary<long, string> elTexts = new Dictionary<long, string>();
          HashSet<string> catIds = new HashSet<string>();
          foreach (ElementRecord rec in res.Elements.Values.Where(r => r.Model == uniq)) {
            long id; if (!long.TryParse(rec.Id, out id)) continue;
            // Error text per element, limited by the 4000 argument and optionally carrying IDS
            // file names.
            elTexts[id] = Ids.ElementText(rec.Entries, withIdsName, 4000);
            // Categories of failing elements, used for parameter binding and schedules.
            catIds.Add(rec.CatId);
          }
          HashSet<long> checkedIds = new HashSet<long>();
          HashSet<string> checkedCats = new HashSet<string>();   // категории всех проверенных элементов модели
          foreach (var kv in res.CheckedKeys.Where(k => ModelOf(k.Key) == uniq)) {
            // The value of each checked key is the element's category.
            long id; if (long.TryParse(IdOf(kv.Key), out id)) { checkedIds.Add(id); checkedCats.Add(kv.Value); }
          }
          // параметр нужен категориям элементов с ошибками, а при записи «ОК» или очистке — всем проверенным
          HashSet<string> paramCats = okText.Length > 0 || cleanup ? checkedCats : catIds;
          // The parameter, the values and the optional schedules are separate transactions;
          // Assimilate merges them into one undo step, and any failure rolls the whole group back.
          using (TransactionGroup tg = new TransactionGroup(doc, "IXTATIX: запись результатов")) {
            tg.Start();
            try {
              Definition def;
              WriteStats st;
              List<string> notes = new List<string>();
              List<string> part = new List<string>();   // в журнал — только если вся группа применена
              using (Transaction t = new Transaction(doc, "IXTATIX: параметр «" + paramName + "»")) {
                t.Start();
                def = Writer.EnsureParam(doc, paramName, paramCats, isNew, notes);
                // Throws when Revit did not commit, which leads to the group rollback below.
                MustCommit(t, "параметр");
              }
              part.AddRange(notes);
              using (Transaction t = new Transaction(doc, "IXTATIX: значения")) {
                t.Start();
                // Progress messages and fractions go straight to Status.
                st = Writer.WriteValues(doc, def, elTexts, checkedIds, okText, cleanup,
                  (m, f) => Status(m, f));
                MustCommit(t, "значения");
              }
              string lg = mi.Title + ": ошибки записаны у " + st.Written + " эл.";
              if (st.Ok > 0) lg += ", «" + okText + "» — у " + st.Ok;
              if (st.Cleared > 0) lg += ", очищено старых значений: " + st.Cleared;
              if (st.NoParam > 0) lg += ", у " + st.NoParam + " эл. нет параметра (категория не допускает параметры проекта)";
              if (st.Failed > 0) lg += ", не удалось записать: " + st.Failed + " (занято другим пользователем, в группе или только чтение)";
              part.Add(lg);
              // Schedules are made only when the model has failing elements.
              if ((schedCat || schedAll) && elTexts.Count > 0) {
                List<string> prob = new List<string>();
                List<string> schedDone;
                using (Transaction ts = new Transaction(doc, "IXTATIX: спецификации")) {
                  ts.Start();
                  schedDone = Writer.MakeSchedules(doc, paramName, catIds, schedCat, schedAll, okText, prob);
                  MustCommit(ts, "спецификации");
                }
                if (schedDone.Count > 0) part.Add(mi.Title + ": спецификации (" + schedDone.Count + "): " + string.Join(", ", schedDone));
                part.AddRange(prob.Select(w => "⚠ " + w));
              }
              if (tg.Assimilate() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit не завершил группу транзакций записи");
              logs.AddRange(part);
            } catch (Exception ex) {
              // откат всей группы — в модели не остаётся половины изменений
              try { if (tg.HasStarted()) tg.RollBack(); } catch { }
              // The failure is logged per model; the loop goes on with the next model.
              logs.Add("✗ " + mi.Title + ": запись отменена целиком (изменения откатены): " + ex.Message);
            }
          }
        }
      } finally { Busy(false); }
      // Link errors are noted once at the end of the log.
      if (linkErr > 0) logs.Add("Элементы связей (" + linkErr + ") не записывались — связь только для чтения.");
      writeLog.Items.Clear();
      foreach (string l in logs) writeLog.Items.Add(l);
      writeLogBox.Visibility = Visibility.Visible;
      Status("Запись завершена");
      // Refreshed so a newly created parameter appears; the current text is kept.
      FillParamCombo(paramCombo.Text);
    }
  }
}
