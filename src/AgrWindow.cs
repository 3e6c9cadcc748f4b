/*
 * Base WPF window for the plugin's dialogs inside Revit. Init hooks a one-time dispatcher
 * exception filter, loads both configs, fits the window to the screen and sets theme resources;
 * subclasses must call it before any helper that reads uiapp or cfg. Status, Msg and Ask give
 * progress, messages and yes/no questions, and switch to AutoAnswer/AutoLog when a script drives
 * the window. AgrTable data is bound to DataGrids through the grid-name-keyed tables map, which
 * the column generator, copy menu and TableOf all read; tables can also become Report sheets for
 * .xlsx export. Other helpers choose and remember mapping files per model, read and write Revit
 * parameters by name, and turn flat property maps into text, numbers or booleans.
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
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Binding = System.Windows.Data.Binding;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace IxtaTix {

    /// <summary>
    /// Derived windows may provide elements named statusLbl, progress and logoImg; every lookup
    /// tolerates their absence.
    /// </summary>
    public class AgrWindow : Window {

        /// <summary>
        /// Keeps conversions of cell and parameter values to text independent of the user's
        /// regional settings.
        /// </summary>
        protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        protected UIApplication uiapp;
        /// <summary>
        /// Persisted settings (last folder, mapping list, per-model mappings); Init loads it, and
        /// changes are written by cfg.Save().
        /// </summary>
        protected Config cfg;
        protected AgrConfig acfg;
        protected bool cancel;

        /// <summary>
        /// Static, so the exception handler is attached at most once however many windows are
        /// opened, instead of stacking duplicate handlers.
        /// </summary>
        private static bool guard;
        // Скриптовые прогоны: вопросы да/нет отвечаются здесь, всё сказанное Msg() копится в AutoLog.
        public static Func<string, bool> AutoAnswer = null;
        /// <summary>
        /// This class only appends to the list; questions are stored with a "? " prefix.
        /// </summary>
        public static List<string> AutoLog = new List<string>();
        /// <summary>
        /// Keyed by grid Name, so each bound grid needs a distinct Name; two unnamed grids would
        /// share one entry and the later Bind would replace the earlier table.
        /// </summary>
        private readonly Dictionary<string, AgrTable> tables = new Dictionary<string, AgrTable>();
        /// <summary>
        /// Index-aligned with the mapping combo's items: item i is mapPaths[i], and the extra "no
        /// mapping" item sits at index mapPaths.Count.
        /// </summary>
        protected List<string> mapPaths = new List<string>();

        /// <summary>
        /// Caption for message boxes; overriding it changes the caption without touching the window
        /// title.
        /// </summary>
        protected virtual string Title0 {
            get { return Title; }
        }

        // Необработанное исключение окна всплывает в Dispatcher.UnhandledException.
        // Глушим только исключения, касающиеся нашей сборки, не трогая исключения других плагинов.
        private static void Guard() {
            if (guard) {
                return;
            }
            guard = true;
            // Attaches to the dispatcher of the thread that runs the first Init.
            Dispatcher.CurrentDispatcher.UnhandledException += (s, e) => {
                string msg = (e.Exception == null) ? "" : e.Exception.ToString();
                // Matches the namespace name anywhere in the full exception text, stack trace
                // included, so exceptions raised from this code are caught even when thrown deep
                // inside WPF; others stay unhandled and go on to the host.
                if (msg.IndexOf("IxtaTix", StringComparison.Ordinal) < 0) {
                    return;
                }
                // Marking it handled keeps the dispatcher alive, so the host keeps running after
                // the error box.
                e.Handled = true;
                // Wrapped so that a failure to show the box cannot raise a second exception from
                // inside the handler.
                try {
                    MessageBox.Show("Ошибка в окне PELRANO (Revit продолжает работу):\n\n" + e.Exception.Message, "PELRANO");
                } catch (Exception) {
                }
            };
        }

        protected void Init(UIApplication app) {
            // Guard runs before anything else so that errors in the rest of this window's setup
            // are already filtered.
            Guard();
            uiapp = app;
            cfg = Config.Load();
            acfg = AgrConfig.Load();
            try {
                // Clamps the designed size to the work area minus a 40 px margin: a designed
                // height of 900 on a 768 px work area becomes 728; smaller designs are left as is.
                Rect workArea = SystemParameters.WorkArea;
                Width = Math.Min(Width, workArea.Width - 40);
                Height = Math.Min(Height, workArea.Height - 40);
                // Lowers MinWidth to the clamped width so the minimum cannot push the window wider
                // than the screen again.
                MinWidth = Math.Min(MinWidth, Width);
            } catch (Exception) {
            }
            // Bindings format numbers and dates with Russian rules, e.g. a decimal comma in grid
            // cells.
            Language = XmlLanguage.GetLanguage("ru-RU");
            // Общие ключи темы окон: акцентный цвет и стиль кнопок-«чипов».
            Resources["Accent"] = ErrDetail.Accent;
            // RadioButtons given the Chip style look like toggle buttons because the style is
            // based on the default ToggleButton style.
            Resources["Chip"] = new Style(typeof(RadioButton), (Style)FindResource(typeof(System.Windows.Controls.Primitives.ToggleButton)));
            Image logo = FindName("logoImg") as Image;
            if (logo != null) {
                try {
                    // The logo is cosmetic, so a missing or unreadable image is ignored.
                    logo.Source = (System.Windows.Media.ImageSource)App.Png("logo.png", 0);
                } catch (Exception) {
                }
            }
        }

        // ---------------- отклик ----------------

        // Перерисовать окно в процессе долгой работы (прогресс-бар, смена статуса).
        protected static void DoEvents() {
            // The nested frame ends once the Background-priority callback runs, which happens only
            // after pending layout, render and input work of higher priority; UI handlers may
            // therefore run re-entrantly during a long operation.
            DispatcherFrame f = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
                f.Continue = false;
            }));
            Dispatcher.PushFrame(f);
        }

        // Одна строка прогресса: текст + процент 0..100, перерисовка.
        protected void Status(string text, double? frac = null) {
            // Both controls are optional; the text and progress are simply skipped when the window
            // lacks them.
            TextBlock lbl = FindName("statusLbl") as TextBlock;
            if (lbl != null) {
                lbl.Text = text;
            }
            // frac is a fraction, scaled to percent and clamped: 0.425 gives 42.5, 1.3 gives 100,
            // -0.1 gives 0; null leaves the bar unchanged.
            if (frac != null) {
                ProgressBar pb = FindName("progress") as ProgressBar;
                if (pb != null) {
                    pb.Value = Math.Max(0, Math.Min(100, frac.Value * 100.0));
                }
            }
            // Repaints even when neither control exists, so callers get a responsive window on
            // every call.
            DoEvents();
        }

        protected void Msg(string text) {
            // Scripted mode is on whenever AutoAnswer is set; then nothing is shown and the text
            // is only logged.
            if (AutoAnswer != null) {
                AutoLog.Add(text);
                return;
            }
            MessageBox.Show(this, text, Title0);
        }

        protected bool Ask(string text) {
            if (AutoAnswer != null) {
                AutoLog.Add("? " + text);
                // The script's delegate receives the question text and its answer is returned
                // unchanged.
                return AutoAnswer(text);
            }
            return MessageBox.Show(this, text, Title0, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        protected void OnDonate(object s, RoutedEventArgs e) {
            // Opened through the shell's default browser; on failure the message repeats the
            // address so the user can copy it.
            try {
                Process.Start(new ProcessStartInfo("https://donate.example/support") { UseShellExecute = true });
            } catch (Exception ex) {
                Msg("Не удалось открыть браузер: " + ex.Message + "\n\nhttps://donate.example/support");
            }
        }

        // ---------------- DataGrid из AgrTable ----------------

        // Привязка таблицы к гриду: колонки строятся по подписям таблицы
        // (технические столбцы «h_» скрыты).
        protected void Bind(DataGrid grid, AgrTable t) {
            // Only the first Bind of a grid subscribes the column generator and builds the copy
            // menu; rebinding just swaps the table.
            if (!tables.ContainsKey(grid.Name)) {
                grid.AutoGeneratingColumn += OnGenColumn;
                AddCopyMenu(grid);
            }
            // Stored before ItemsSource is set so that OnGenColumn finds this table when columns
            // are generated for the new source.
            tables[grid.Name] = t;
            grid.ItemsSource = null;
            grid.ItemsSource = t.Dt.DefaultView;
        }

        // Контекстное меню «Копировать выделенные строки / Копировать всю таблицу».
        protected void AddCopyMenu(DataGrid g) {
            // Affects the built-in Ctrl+C copy; the menu items go through CopyGrid instead.
            g.ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;
            ContextMenu menu = new ContextMenu();
            MenuItem mSel = new MenuItem { Header = "Копировать выделенные строки" };
            mSel.Click += (s, e) => { CopyGrid(g, false); };
            MenuItem mAll = new MenuItem { Header = "Копировать всю таблицу" };
            mAll.Click += (s, e) => { CopyGrid(g, true); };
            menu.Items.Add(mSel);
            menu.Items.Add(mAll);
            // Replaces any context menu the grid already had.
            g.ContextMenu = menu;
        }

        private void CopyGrid(DataGrid g, bool all) {
            try {
                // Only DataView sources, as set by Bind, can be copied; anything else is silently
                // ignored.
                DataView dv = g.ItemsSource as DataView;
                if (dv == null) {
                    return;
                }
                // Hidden columns are left out; the "h_" columns are never created at all, so they
                // never reach the clipboard.
                List<DataGridColumn> cols = g.Columns.Where(c => c.Visibility == Visibility.Visible).ToList();
                // SortMemberPath links each column to its DataTable column; the template columns
                // built in OnGenColumn set it explicitly for this reason.
                List<string> names = cols.Select(c => c.SortMemberPath).ToList();
                StringBuilder sb = new StringBuilder();
                // Undoes the underscore escaping from OnGenColumn: a header stored as "__J29" is
                // written as "_J29".
                sb.AppendLine(string.Join("\t", cols.Select(c => Convert.ToString(c.Header, Inv).Replace("__", "_"))));
                // All rows come from the view, so its current sort and filter apply; otherwise
                // only the selected rows are copied.
                System.Collections.IEnumerable rows = all ? (System.Collections.IEnumerable)dv : g.SelectedItems;
                foreach (object o in rows) {
                    DataRowView drv = o as DataRowView;
                    // Skips items that are not data rows, such as the new-row placeholder.
                    if (drv == null) {
                        continue;
                    }
                    // A column with no name or missing from the table yields an empty cell; tabs
                    // and line breaks become spaces so each record stays one tab-separated line.
                    sb.AppendLine(string.Join("\t", names.Select(n =>
                        (string.IsNullOrEmpty(n) || !drv.Row.Table.Columns.Contains(n)) ? "" : Cell(drv[n]).Replace("\t", " ").Replace("\r", " ").Replace("\n", " "))));
                }
                Clipboard.SetText(sb.ToString());
                // Status also repaints the window.
                Status("Скопировано в буфер обмена — вставьте в Excel или письмо");
            } catch (Exception ex) {
                Msg("Не удалось скопировать: " + ex.Message);
            }
        }

        /// <summary>
        /// Clipboard text for one cell: true gives "да", 3.14159 gives "3,14" and 2.0 gives "2" via
        /// the Russian "0.##" format; DBNull converts to an empty string.
        /// </summary>
        private static string Cell(object v) {
            if (v is bool) {
                return ((bool)v) ? "да" : "нет";
            }
            if (v is double) {
                return ((double)v).ToString("0.##", CultureInfo.GetCultureInfo("ru-RU"));
            }
            return Convert.ToString(v, Inv);
        }

        private void OnGenColumn(object sender, DataGridAutoGeneratingColumnEventArgs e) {
            AgrTable t;
            // Grids not registered through Bind keep WPF's default columns.
            if (!tables.TryGetValue(((FrameworkElement)sender).Name, out t)) {
                return;
            }
            string name = e.PropertyName;
            // Technical "h_" columns are cancelled here so they never appear in the grid.
            if (name.StartsWith("h_", StringComparison.Ordinal)) {
                e.Cancel = true;
                return;
            }
            string raw;
            // Caption from the table's Caps, falling back to the raw column name.
            string cap = t.Caps.TryGetValue(name, out raw) ? raw : name;
            cap = cap.Replace("_", "__"); // "_J29" как текст: иначе WPF ставит подчёркивание на первой букве

            bool editable = t.Editable.Contains(name);
            // Read-only strings get a template column with a wrapping TextBlock; SortMemberPath is
            // set so sorting and CopyGrid still work on it.
            if (e.PropertyType == typeof(string) && !editable) {
                // длинные тексты целиком в ячейке, с переносом — ни слова не отрезать
                DataGridTemplateColumn col = new DataGridTemplateColumn {
                    Header = cap,
                    SortMemberPath = name,
                    IsReadOnly = true
                };
                FrameworkElementFactory tb = new FrameworkElementFactory(typeof(TextBlock));
                tb.SetBinding(TextBlock.TextProperty, new Binding(name));
                tb.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                tb.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 3, 2, 3));
                tb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                col.CellTemplate = new DataTemplate { VisualTree = tb };
                e.Column = col;
            } else {
                e.Column.Header = cap;
                e.Column.IsReadOnly = !editable;
                // Editable booleans become a template column whose checkbox writes to the row on
                // every change, with no separate edit-and-commit step on the cell.
                if (e.Column is DataGridCheckBoxColumn && editable) {
                    FrameworkElementFactory cb = new FrameworkElementFactory(typeof(CheckBox));
                    cb.SetBinding(CheckBox.IsCheckedProperty, new Binding(name) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                    cb.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                    cb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                    cb.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
                    e.Column = new DataGridTemplateColumn {
                        Header = cap,
                        SortMemberPath = name,
                        CellTemplate = new DataTemplate { VisualTree = cb }
                    };
                } else if (editable) {
                    // редактируемые — двойной щелчок по ячейке, подпись заголовка — акцентным цветом
                    e.Column.HeaderStyle = EditHeader();
                    // Only the display style of editable text columns is changed; the editing
                    // element stays the default.
                    DataGridTextColumn editCol = e.Column as DataGridTextColumn;
                    if (editCol != null) {
                        Style st = new Style(typeof(TextBlock));
                        st.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                        st.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2, 3, 2, 3)));
                        editCol.ElementStyle = st;
                    }
                }
            }
            // Template columns fail this cast, so this reaches only read-only non-string columns,
            // such as numbers; read-only strings were already replaced above.
            DataGridTextColumn tc = e.Column as DataGridTextColumn;
            if (tc != null && !editable) {
                // нередактируемые текстовые ячейки: по центру по вертикали, с отступом
                Style readOnlyStyle = new Style(typeof(TextBlock));
                readOnlyStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                readOnlyStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2, 3, 2, 3)));
                tc.ElementStyle = readOnlyStyle;
            }
            object w;
            // Width "*" takes the remaining space with at least 200 px; any other value is read as
            // pixels, so 120 or "120" gives 120 px; columns without an entry keep automatic width.
            if (t.Widths.TryGetValue(name, out w)) {
                string s = w as string;
                if (s != null && s == "*") {
                    e.Column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                    e.Column.MinWidth = 200;
                } else {
                    e.Column.Width = new DataGridLength(Convert.ToDouble(w, Inv));
                }
            }
        }

        /// <summary>
        /// Built once per window and shared by all editable column headers.
        /// </summary>
        private Style editHeader;

        private Style EditHeader() {
            if (editHeader != null) {
                return editHeader;
            }
            // Based on the current header style so the theme is kept; the Accent lookup depends on
            // the resource Init places in Resources.
            editHeader = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), (Style)FindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)));
            editHeader.Setters.Add(new Setter(Control.ForegroundProperty, FindResource("Accent")));
            editHeader.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, "Можно править: двойной щелчок по ячейке"));
            return editHeader;
        }

        /// <summary>
        /// Returns null for a grid that was never bound.
        /// </summary>
        protected AgrTable TableOf(DataGrid grid) {
            AgrTable t;
            return tables.TryGetValue(grid.Name, out t) ? t : null;
        }

        // ---------------- вывод листа в Excel (.xlsx) ----------------

        // Таблица как Report.Sheet: те же колонки и заливка статуса, что в таблице.
        // Технические «h_»-колонки не выводятся.
        protected static Report.Sheet SheetOf(string name, AgrTable t) {
            // Exported columns follow table order, with the same "h_" filter as the grid.
            List<DataColumn> cols = t.Dt.Columns.Cast<DataColumn>().Where(c => !c.ColumnName.StartsWith("h_", StringComparison.Ordinal)).ToList();
            string[] header = cols.Select(c => { string cap; return t.Caps.TryGetValue(c.ColumnName, out cap) ? cap : c.ColumnName; }).ToArray();
            // Caption as in the grid but without the underscore escaping; widths are 30 for text
            // columns and 14 for all other types.
            Report.Sheet s = new Report.Sheet { Name = name, Header = header, Widths = cols.Select(c => c.DataType == typeof(string) ? 30 : 14).ToArray() };
            bool hasSt = t.Dt.Columns.Contains("h_st");
            foreach (DataRow r in t.Dt.Rows) {
                string st = hasSt ? Convert.ToString(r["h_st"], Inv) : "";
                // Row fill comes from the h_st status: "error" 2, "ok" 3, "muted" 4, "warning" 5,
                // anything else or a table without h_st 0.
                int fill = (st == "error") ? 2 : (st == "ok") ? 3 : (st == "warning") ? 5 : (st == "muted") ? 4 : 0;
                // DBNull values become null so the sheet sees empty cells.
                s.Rows.Add(Tuple.Create(cols.Select(c => (r[c] is DBNull) ? null : r[c]).ToArray(), fill));
            }
            return s;
        }

        protected void SaveXlsx(string defaultName, List<Report.Sheet> sheets) {
            SaveFileDialog dlg = new SaveFileDialog { Title = "Сохранить XLSX", Filter = "Excel (*.xlsx)|*.xlsx", FileName = defaultName };
            // Starts in the remembered folder only if it still exists.
            if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir)) {
                dlg.InitialDirectory = cfg.LastDir;
            }
            // Cancelling the dialog returns without writing anything.
            if (dlg.ShowDialog(this) != true) {
                return;
            }
            try {
                // The whole workbook is built in memory and written in one call; errors from
                // building, writing or opening the file all end in one message.
                File.WriteAllBytes(dlg.FileName, Report.BuildXlsx(sheets));
                Status("Сохранено: " + dlg.FileName);
                if (Ask("Файл сохранён. Открыть?")) {
                    Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                }
            } catch (Exception ex) {
                Msg("Не удалось сохранить: " + ex.Message);
            }
        }

        // ---------------- маппинг (наборы свойств IFC в Revit) ----------------

        // Маппинг под модель: сначала запомненный за этой моделью, затем файл из ini экспорта
        // (выбранная конфигурация или первая с существующим файлом), иначе последний использованный.
        protected string MappingPathFor(Document doc) {
            try {
                // Key is the full file path, or the title for a model that has never been saved.
                string key = (doc.PathName.Length > 0) ? doc.PathName : doc.Title;
                foreach (KeyValuePair<string, string> kv in cfg.ModelMapping) {
                    // Also matching on the title lets entries saved by RememberMapping, which
                    // stores them under the title, be found for saved models too.
                    if ((string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(kv.Key, doc.Title, StringComparison.OrdinalIgnoreCase))
                        && File.Exists(kv.Value)) {
                        return kv.Value;
                    }
                }
            } catch (Exception) {
            }
            try {
                // Only export configurations whose mapping file exists are considered; any error
                // falls through to the last-used mapping.
                List<ExportConfig> cs = ExportCfgRvt.ReadConfigs(doc).Where(c => c.UserPsetsFile.Length > 0 && File.Exists(c.UserPsetsFile)).ToList();
                // Prefers the configuration named in cfg.ExportConfig, otherwise the first usable
                // one.
                ExportConfig hit = cs.FirstOrDefault(c => c.Name == cfg.ExportConfig) ?? cs.FirstOrDefault();
                if (hit != null) {
                    return hit.UserPsetsFile;
                }
            } catch (Exception) {
            }
            // An empty string means no mapping could be found.
            return File.Exists(cfg.LastMapping) ? cfg.LastMapping : "";
        }

        // Файлы маппинга из ini всех конфигураций экспорта активной модели.
        protected List<string> ExportMappings() {
            try {
                // Paths differing only in case count as one; any error, for example no active
                // document, gives an empty list.
                return ExportCfgRvt.ReadConfigs(uiapp.ActiveUIDocument.Document)
                    .Select(c => c.UserPsetsFile).Where(f => f.Length > 0 && File.Exists(f))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            } catch (Exception) {
                return new List<string>();
            }
        }

        // Запомнить выбранный маппинг за текущей моделью — чтобы при следующем открытии окна
        // стоял он, а не общий «последний».
        protected void RememberMapping(ComboBox combo) {
            try {
                // The "no mapping" item yields an empty path, so that choice is never remembered.
                string path = CurMapPath(combo);
                if (path.Length == 0) {
                    return;
                }
                // Stored under the model title, which MappingPathFor also checks.
                cfg.ModelMapping[uiapp.ActiveUIDocument.Document.Title] = path;
                cfg.LastMapping = path;
                if (!cfg.MappingPaths.Contains(path, StringComparer.OrdinalIgnoreCase)) {
                    cfg.MappingPaths.Add(path);
                }
                // Saving errors are swallowed; the choice then just isn't remembered.
                cfg.Save();
            } catch (Exception) {
            }
        }

        // Попробовать загрузить маппинг: null, если путь пуст или файл не найден/не прочитан.
        protected static Mapping TryLoadMapping(string path) {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                return null;
            }
            try {
                return Mapping.Load(path);
            } catch (Exception) {
                return null;
            }
        }

        // Имя параметра Revit для свойства IFC через маппинг; без маппинга или без записи — само имя свойства (RUS_…).
        public static string ParamFor(Mapping m, string ifcClass, string ifcProp) {
            if (m != null) {
                // First property of the class whose name matches case-insensitively and has a
                // non-empty Param wins; with no match, the IFC name itself is used, e.g.
                // "RUS_Mark" stays "RUS_Mark".
                foreach (Prop p in m.PropsForClass(ifcClass)) {
                    if (string.Equals(p.Name, ifcProp, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(p.Param)) {
                        return p.Param;
                    }
                }
            }
            return ifcProp;
        }

        // ---------------- доступ к данным Revit по имени параметра ----------------

        public static Parameter Find(Element el, string name) {
            if (el == null || string.IsNullOrEmpty(name)) {
                return null;
            }
            try {
                // Any exception from the lookup is treated as "no such parameter".
                return el.LookupParameter(name);
            } catch (Exception) {
                return null;
            }
        }

        public static string Str(Element el, string name) {
            Parameter p = Find(el, name);
            // The type is consulted only when the instance lacks the parameter, so an instance
            // value wins over a type value of the same name.
            if (p == null) {
                // тип элемента: свойства типоразмера лежат на типе, а не на элементе
                try {
                    ElementId tid = el.GetTypeId();
                    if (tid != null && tid != ElementId.InvalidElementId) {
                        p = Find(el.Document.GetElement(tid), name);
                    }
                } catch (Exception) {
                }
            }
            object raw = Extract.ParamRaw(p);
            if (raw == null) {
                return "";
            }
            if (raw is bool) {
                return (bool)raw ? "Да" : "Нет";
            }
            if (raw is double) {
                // Doubles are written with a dot and up to six decimals: 1.23456789 gives
                // "1.234568", 2.5 gives "2.5".
                return ((double)raw).ToString("0.######", Inv);
            }
            return Convert.ToString(raw, Inv);
        }

        /// <summary>
        /// Returns null on success, otherwise a message for the user; Revit only accepts Set inside
        /// an open transaction, and the exception it raises otherwise comes back as the message.
        /// </summary>
        public static string SetStr(Element el, string name, string value) {
            Parameter p = Find(el, name);
            if (p == null) {
                return "нет параметра «" + name + "»";
            }
            if (p.IsReadOnly) {
                return "параметр «" + name + "» только для чтения";
            }
            try {
                switch (p.StorageType) {
                    case StorageType.String:
                        // A null value is stored as an empty string.
                        p.Set(value ?? "");
                        break;
                    case StorageType.Integer:
                        long iv;
                        if (!long.TryParse(value, out iv)) {
                            return "параметр «" + name + "» целочисленный, значение «" + value + "» не число";
                        }
                        // Values outside the int range throw here and are reported, not wrapped.
                        // Parsing uses the current culture.
                        p.Set(checked((int)iv));
                        break;
                    case StorageType.Double:
                        double dv;
                        // Accepts a comma or a dot: "2,5" gives 2.5; the number is passed to Revit
                        // as is, with no unit conversion here.
                        if (!double.TryParse((value ?? "").Replace(",", "."), NumberStyles.Float, Inv, out dv)) {
                            return "параметр «" + name + "» числовой, значение «" + value + "» не число";
                        }
                        p.Set(dv);
                        break;
                    default:
                        // Other storage types, such as element ids, are refused with a message.
                        return "тип параметра «" + name + "» не поддерживается";
                }
            } catch (Exception e) {
                return e.Message;
            }
            return null;
        }

        // ---------------- выбор модели / маппинга в окне ----------------

        protected List<ModelInfo> Models() {
            return Extract.ListModels(uiapp);
        }

        protected void FillMapCombo(ComboBox combo, string select) {
            // Rebuilt from the settings on every call, dropping missing files and case-insensitive
            // duplicates.
            mapPaths = cfg.MappingPaths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Without a usable requested path, tries the per-model choice, then the first listed
            // file.
            if (string.IsNullOrEmpty(select) || !File.Exists(select)) {
                try {
                    select = MappingPathFor(uiapp.ActiveUIDocument.Document);
                } catch (Exception) {
                    select = "";
                }
                if (!File.Exists(select)) {
                    select = mapPaths.FirstOrDefault() ?? "";
                }
            }
            // A selected file not yet in the list is put first so it can be selected.
            if (select.Length > 0 && File.Exists(select) && !mapPaths.Contains(select, StringComparer.OrdinalIgnoreCase)) {
                mapPaths.Insert(0, select);
            }
            // файлы из конфигураций экспорта — их может ещё не быть в списке
            foreach (string f in ExportMappings()) {
                if (!mapPaths.Contains(f, StringComparer.OrdinalIgnoreCase)) {
                    mapPaths.Add(f);
                }
            }
            combo.Items.Clear();
            foreach (string p in mapPaths) {
                // Each item shows the file name, then its folder.
                combo.Items.Add(Path.GetFileName(p) + "   —   " + Path.GetDirectoryName(p));
            }
            // The last item stands for "no mapping" and has no entry in mapPaths.
            combo.Items.Add("— без маппинга: параметры с именами свойств (RUS_…) —");
            int ix = mapPaths.FindIndex(p => string.Equals(p, select, StringComparison.OrdinalIgnoreCase));
            // With paths [a, b] and select b the index is 1; if select is not in the list, e.g. an
            // empty string, the index is 2, the "no mapping" item.
            combo.SelectedIndex = (ix >= 0) ? ix : mapPaths.Count;
        }

        protected string CurMapPath(ComboBox combo) {
            // Any index outside the list, including -1 and the "no mapping" item, gives an empty
            // path.
            return (combo.SelectedIndex >= 0 && combo.SelectedIndex < mapPaths.Count) ? mapPaths[combo.SelectedIndex] : "";
        }

        // Файл маппинга вне списка (например, в другой папке): сразу в список выбора и в настройки.
        protected void BrowseMapping(ComboBox combo) {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog {
                Title = "Файл маппинга (наборы свойств IFC)",
                Filter = "Маппинг (*.txt)|*.txt|Все файлы|*.*"
            };
            if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir)) {
                dlg.InitialDirectory = cfg.LastDir;
            }
            if (dlg.ShowDialog(this) != true) {
                return;
            }
            // The chosen folder becomes the starting folder of later file dialogs.
            cfg.LastDir = Path.GetDirectoryName(dlg.FileName);
            if (!cfg.MappingPaths.Contains(dlg.FileName, StringComparer.OrdinalIgnoreCase)) {
                cfg.MappingPaths.Add(dlg.FileName);
            }
            cfg.Save();
            // The new file is now in the settings list, so the refill shows and selects it.
            FillMapCombo(combo, dlg.FileName);
        }

        // Копия маппинга с дозаписанными для класса свойствами «по имени» (пары имя/тип),
        // если таких свойств у класса и его Type ещё нет.
        public static Mapping Augment(Mapping m, string ifcClass, params string[] nameAndType) {
            // The class lists are copied, but the Prop objects are shared with the original, which
            // keeps its own lists unchanged.
            Mapping r = new Mapping();
            if (m != null) {
                foreach (KeyValuePair<string, List<Prop>> kv in m.ByClass) {
                    r.ByClass[kv.Key] = new List<Prop>(kv.Value);
                }
                foreach (KeyValuePair<string, int> kv in m.Psets) {
                    r.Psets[kv.Key] = kv.Value;
                }
                r.Source = m.Source;
            }
            // дубликаты по ИМЕНИ: учитываются свойства и класса, и его Type — иначе
            // свойства типоразмера шли бы в список дважды
            string bare = ifcClass.ToUpperInvariant();
            HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string cn in new[] { bare, bare + "TYPE" }) {
                List<Prop> existing;
                if (r.ByClass.TryGetValue(cn, out existing)) {
                    foreach (Prop p in existing) {
                        have.Add(p.Name);
                    }
                }
            }
            List<Prop> list;
            if (!r.ByClass.TryGetValue(bare, out list)) {
                r.ByClass[bare] = list = new List<Prop>();
            }
            // Arguments are read as name/type pairs; an unpaired last name is ignored, so ("A",
            // "Text", "B") adds only A.
            for (int i = 0; i + 1 < nameAndType.Length; i += 2) {
                // have.Add also blocks a name repeated among the arguments.
                if (have.Add(nameAndType[i])) {
                    // The list key is upper case, but the property keeps the caller's class
                    // spelling.
                    list.Add(new Prop { Pset = "(по имени)", Name = nameAndType[i], Param = nameAndType[i], DType = nameAndType[i + 1], Scope = "I", IfcClass = ifcClass });
                }
            }
            return r;
        }

        // Все свойства элемента одной плоской картой имя → значение: сначала псеты,
        // затем параметры «по имени»; при совпадении имён остаётся первое значение.
        public static Dictionary<string, object> Flat(El el) {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // OrderBy is stable: the "(по имени)" set moves last and the other sets keep their
            // order, so a pset value beats a same-named parameter; names are compared
            // case-insensitively.
            foreach (KeyValuePair<string, Dictionary<string, object>> pair in el.Ps.OrderBy(p => p.Key == "(по имени)" ? 1 : 0)) {
                foreach (KeyValuePair<string, object> kv in pair.Value) {
                    if (!d.ContainsKey(kv.Key)) {
                        d[kv.Key] = kv.Value;
                    }
                }
            }
            return d;
        }

        // Значение свойства выборки как текст: bool → «Да»/«Нет», прочее → InvariantCulture.
        public static string TextOf(Dictionary<string, object> d, string name) {
            object o;
            if (!d.TryGetValue(name, out o) || o == null) {
                return "";
            }
            // Unlike Cell, numbers use invariant formatting, e.g. 2.5 gives "2.5".
            string s = (o is bool) ? ((bool)o ? "Да" : "Нет") : Convert.ToString(o, CultureInfo.InvariantCulture);
            return s.Trim();
        }

        // Числовое значение свойства: не число → 0.
        public static double NumOf(Dictionary<string, object> d, string name) {
            object o;
            if (!d.TryGetValue(name, out o) || o == null) {
                return 0;
            }
            if (o is double) {
                return (double)o;
            }
            // Other numeric types go through the text path below.
            if (o is long) {
                return (long)o;
            }
            double v;
            // Spaces are removed and a comma becomes a dot: "1 234,5" gives 1234.5; unparseable
            // text gives 0, the same as a real zero.
            return double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture).Replace(",", ".").Replace(" ", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        // Логическое значение свойства: bool / число 0-1 / «Да»/«Нет»; нераспознанное → null.
        public static bool? BoolOf(Dictionary<string, object> d, string name) {
            object o;
            if (!d.TryGetValue(name, out o) || o == null) {
                return null;
            }
            if (o is bool) {
                return (bool)o;
            }
            if (o is long) {
                // Any non-zero long is true, e.g. 2.
                return (long)o != 0;
            }
            // Other values are compared as trimmed, lower-case text: a double 1.0 becomes "1" and
            // is true, while 0.5 becomes "0.5" and gives null.
            switch (Convert.ToString(o, CultureInfo.InvariantCulture).Trim().ToLowerInvariant()) {
                case "да": case "true": case "1": case "yes": case "истина": return true;
                case "нет": case "false": case "0": case "no": case "ложь": return false;
                default: return null;
            }
        }

        // ---------------- выделение элементов в Revit ----------------

        protected void SelectInRevit(IEnumerable<long> ids) {
            // Duplicates are removed first; every remaining id yields one ElementId, so the list
            // is empty only when no ids were passed.
            List<ElementId> eids = ids.Distinct().Select(Rvt.EId).ToList();
            if (eids.Count == 0) {
                Status("Нечего выделять: элементы не из активной модели");
                return;
            }
            try {
                UIDocument uidoc = uiapp.ActiveUIDocument;
                uidoc.Selection.SetElementIds(eids);
                // Besides selecting, the view is moved to show the elements.
                uidoc.ShowElements(eids);
                Status("Выделено в Revit: " + eids.Count);
            } catch (Exception e) {
                Msg("Не удалось выделить: " + e.Message);
            }
        }
    }
}
