/*
 * Collects rooms and landscape elements from the Revit models the user ticks, computes the
 * indicators with TepCore.Compute, and compares them with the values in an XML file. It can also
 * write selected values back into that XML. The constructor builds one checkbox per model and
 * restores the saved choices and the last XML. OnRun then stores the result in res, and four Show
 * methods rebuild their tables from res and xmlVals. OnWrite and OnXlsx read those tables back.
 * The ready flag stops any rendering until the constructor has set this shared state.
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
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using static IxtaTix.Report;

namespace IxtaTix
{
    public partial class TepWindow : AgrWindow
    {
        /// <summary>Модели: связанные и текущая.</summary>
        private readonly List<ModelInfo> models;
        /// <summary>
        /// Index-aligned with models: entry i is the checkbox for models[i]. UpdateModelsBtn,
        /// SetModels, the filter and OnRun all pair them by index, so both lists must be filled
        /// together and never reordered.
        /// </summary>
        private readonly List<CheckBox> modelChecks = new List<CheckBox>();

        /// <summary>
        /// Null until a collection succeeds; the Show methods and the handlers check it to show
        /// empty tables or a prompt.
        /// </summary>
        private TepResult res;                      // последний результат
        /// <summary>
        /// Null when no XML is loaded or the last read failed; a key may also map to a null value.
        /// </summary>
        private Dictionary<string, double?> xmlVals;// значения из XML
        /// <summary>
        /// An empty string means no XML is chosen; code tests Length rather than null.
        /// </summary>
        private string xmlPath = "";

        /// <summary>
        /// Rebuilt on every Show call; OnWrite reads the checkboxes from tepT, and OnXlsx exports
        /// whichever tables exist.
        /// </summary>
        private AgrTable tepT, aptT, splitT, spaceT;
        /// <summary>
        /// Set only at the end of the constructor, so ShowTep and the filter handlers do nothing
        /// while controls are still being initialised.
        /// </summary>
        private bool ready;

        public TepWindow(UIApplication app)
        {
            InitializeComponent();
            Init(app);
            var doc = app.ActiveUIDocument.Document;

            // ТЭП считается по нескольким моделям разом: нужны и помещения, и элементы
            // благоустройства, а они бывают в разных файлах.
            FillMapCombo(mapCombo, "");

            models = Models();
            // Saved selections are matched by title, ignoring case, so every model whose title
            // matches a saved one starts ticked.
            var picked = new HashSet<string>(acfg.List("tep_models"), StringComparer.OrdinalIgnoreCase);
            foreach (var m in models)
            {
                // Label example: a link titled "A" inside host "H" reads "A  ·  <kind> в «H»"; the
                // suffix appears only for links with a non-empty parent title.
                var cb = new CheckBox
                {
                    Content = m.Title + "  ·  " + m.DisplayKind + (m.Kind == "link" && m.ParentTitle.Length > 0 ? " в «" + m.ParentTitle + "»" : ""),
                    Margin = new Thickness(0, 2, 0, 2),

                    // Прежний выбор помнится. Открытая модель отмечена по умолчанию.
                    IsChecked = m.Kind == "host" || picked.Contains(m.Title),
                };
                // Both ticking and unticking refresh the summary on the drop-down button.
                cb.Checked += (s2, e2) => UpdateModelsBtn();
                cb.Unchecked += (s2, e2) => UpdateModelsBtn();
                modelChecks.Add(cb);
                modelsPanel.Children.Add(cb);
            }

            UpdateModelsBtn();

            chkNoExport.IsChecked = acfg.B("tep_noexport", false);
            chkAreaRevit.IsChecked = acfg.B("tep_area_revit", false);

            // The saved XML is reloaded only if the file still exists; a failed read inside
            // LoadXml clears the XML state instead.
            string xml = acfg.S("tep_xml", "");
            if (File.Exists(xml)) LoadXml(xml);

            ready = true;
            // With res still null, this first render shows only the XML column and its hints.
            ShowTep();
        }

        void UpdateModelsBtn()
        {
            // Example: 6 of 10 ticked gives "Выбрано 6 из 10: " plus the first four titles and an
            // ellipsis; exactly one ticked shows that model's title and kind.
            var sel = models.Where((m, i) => modelChecks[i].IsChecked == true).ToList();
            modelsBtn.Content = sel.Count == 0 ? "Модели не выбраны"
                : sel.Count == 1 ? sel[0].Title + "  ·  " + sel[0].DisplayKind
                : "Выбрано " + sel.Count + " из " + models.Count + ": " + string.Join(", ", sel.Take(4).Select(m => m.Title)) + (sel.Count > 4 ? "…" : "");
        }

        void OnModelsDrop(object s, RoutedEventArgs e)
        {
            // Toggles the popup that holds the model checkboxes.
            modelsPop.IsOpen = !modelsPop.IsOpen;
        }

        // «Все» и «Ни одной» относятся к тому, что видно под фильтром:
        // отфильтровал названия и выбрал только их.
        void SetModels(Func<ModelInfo, bool> f)
        {
            // Checkboxes collapsed by the filter keep their current state.
            for (int i = 0; i < models.Count; i++) if (modelChecks[i].Visibility == Visibility.Visible) modelChecks[i].IsChecked = f(models[i]);
        }
        void OnModelsAll(object s, RoutedEventArgs e) { SetModels(m => true); }
        void OnModelsNone(object s, RoutedEventArgs e) { SetModels(m => false); }
        void OnModelsHost(object s, RoutedEventArgs e)
        {
            // Unlike SetModels, this ignores the filter and leaves exactly the host models ticked.
            for (int i = 0; i < models.Count; i++) modelChecks[i].IsChecked = models[i].Kind == "host";
        }

        void OnModelsFilter(object s, TextChangedEventArgs e)
        {
            string f = (modelsFilter.Text ?? "").Trim().ToLowerInvariant();
            // Case-insensitive substring match on the title; an empty filter shows every model.
            for (int i = 0; i < models.Count; i++) modelChecks[i].Visibility = f.Length == 0 || models[i].Title.ToLowerInvariant().Contains(f) ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------- выбор файлов ----------

        void OnMapBrowse(object s, RoutedEventArgs e) { BrowseMapping(mapCombo); }

        void OnXmlBrowse(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "XML АГР (ArchitecturalUrbanPlanningSolution)", Filter = "XML (*.xml)|*.xml|Все файлы|*.*" };
            // Starts in the folder of the current XML, or else in cfg.LastDir, and only if that
            // folder exists.
            var d = xmlPath.Length > 0 ? Path.GetDirectoryName(xmlPath) : cfg.LastDir;
            if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) dlg.InitialDirectory = d;
            // Cancelling leaves the current XML and the tables unchanged.
            if (dlg.ShowDialog(this) != true) return;
            LoadXml(dlg.FileName);
            // LoadXml does not re-render, so the XML column and the deltas are refreshed here.
            ShowTep();
        }

        void OnXmlOpen(object s, RoutedEventArgs e)
        {
            if (!File.Exists(xmlPath)) { Msg("Сначала выберите XML."); return; }
            // UseShellExecute opens the file in whatever application the system associates with
            // it.
            try { Process.Start(new ProcessStartInfo(xmlPath) { UseShellExecute = true }); }
            catch (Exception ex) { Msg("Не удалось открыть: " + ex.Message); }
        }

        void LoadXml(string path)
        {
            try
            {
                Encoding enc;
                // The encoding is not needed here; OnWrite reads it again so that it can write the
                // file back in the same encoding.
                string xml = TepCore.ReadFile(path, out enc);
                xmlVals = TepCore.ReadXml(xml);
                xmlPath = path;
                xmlBox.Text = path;
                // The path is remembered in settings only after the XML has parsed.
                acfg.Set("tep_xml", path);
                acfg.Save();
                Status("XML прочитан: " + Path.GetFileName(path), null);
            }
            catch (Exception ex)
            {
                // On failure all XML state is cleared, so the comparison columns go blank and the
                // write button is disabled on the next ShowTep.
                xmlVals = null;
                xmlPath = "";
                xmlBox.Text = "";
                Msg("Не удалось прочитать XML: " + ex.Message);
            }
        }

        // ---------- сбор ----------

        void OnRun(object s, RoutedEventArgs e)
        {
            var pick = models.Where((m, i) => modelChecks[i].IsChecked == true).ToList();
            // Nothing is saved or collected when no model is ticked.
            if (pick.Count == 0)
            {
                Msg("Отметьте хотя бы одну модель.");
                return;
            }

            string mpath = CurMapPath(mapCombo);
            Mapping map = null;
            if (mpath.Length > 0)
            {
                // A mapping that cannot be read is not fatal: map stays null and the note added
                // further down explains what that means.
                try { map = Mapping.Load(mpath); }
                catch (Exception ex) { Msg("Файл маппинга не прочитан: " + ex.Message + "\n\nСвойства будут читаться из параметров с теми же именами."); }
            }
            RememberMapping(mapCombo);

            // Запоминаются даже перед сбором: модель, маппинг и два чекбокса
            // определяют результат, не надо выбирать их заново.
            acfg.Set("tep_models", pick.Select(m => m.Title).ToList());
            bool noExport = chkNoExport.IsChecked == true;
            bool areaRevit = chkAreaRevit.IsChecked == true;
            acfg.Set("tep_noexport", noExport);
            acfg.Set("tep_area_revit", areaRevit);
            acfg.Save();

            // Disabled while collecting; the finally block re-enables it even when collection
            // throws.
            btnRun.IsEnabled = false;
            // If TepCollect.Run or Compute throws, res keeps the previous result, and the tables
            // below re-render that result.
            List<TepSpace> spaces = new List<TepSpace>();
            List<TepCivil> civil = new List<TepCivil>();
            int fromRevit = 0;
            string areaParam = "";
            try
            {
                // The collector's progress messages are passed straight to the status bar.
                var input = TepCollect.Run(pick, map, cfg.CategoryMap, noExport, areaRevit, (msg, f) => Status(msg, f));
                spaces = input.Spaces;
                civil = input.Civil;
                double? site = input.Site;
                fromRevit = input.FromRevit;
                areaParam = input.AreaParam;
                res = TepCore.Compute(spaces, civil, site);

                // Notes are inserted at index 0, so the last one inserted is shown first. The
                // on-screen order is: the no-rooms or empty-area note, the no-mapping note, the
                // RUS_Name note, the export rule, then this one.
                if (fromRevit > 0)
                    res.Notes.Insert(0, "Правило «площадь из Revit»: параметр «" + areaParam + "» (RUS_Area) пуст у " + fromRevit +
                        " пом. — взята площадь Revit (" + spaces.Where(x => x.AreaFromRevit).Sum(x => x.Area).ToString("#,0.##", CultureInfo.GetCultureInfo("ru-RU")) +
                        " м²) — в таблице ТЭП отдельный столбец. Сайт по IFC такие помещения не посчитает, пока RUS_Area пуст.");

                if (noExport) res.Notes.Insert(0, "Правило: учтены и элементы с «Экспорт в IFC = Нет» — сайт по IFC их не увидит.");

                // Главная подсказка, когда сбор выглядит пустым, а дело в маппинге.
                if (spaces.Count > 0 && spaces.All(x => x.RusName.Length == 0))
                {
                    // Lists the export mapping files other than the one in use (compared ignoring
                    // case) and offers them as the likely right choice.
                    var alt = ExportMappings().Where(f => !string.Equals(f, mpath, StringComparison.OrdinalIgnoreCase)).ToList();
                    res.Notes.Insert(0, "У всех помещений пуст RUS_Name — выбранный маппинг не подходит к модели." +
                        (alt.Count > 0 ? " В настройке экспорта IFC проекта указан другой: " +
                            string.Join(", ", alt.Select(Path.GetFileName)) + " — выберите его в списке «Маппинг»." : ""));
                }

                if (map == null) res.Notes.Insert(0, "Маппинг не выбран: свойства RUS_… читаются из параметров с такими же именами. Если в модели их нет — выберите файл маппинга (тот, что в настройке экспорта IFC), иначе ТЭП будет пустым.");
                // The empty-area hint is checked only when rooms were found, because All over an
                // empty list would be true.
                if (spaces.Count == 0) res.Notes.Insert(0, "В выбранных моделях нет помещений, которые выгрузятся как IfcSpace (площадь > 0).");
                else if (spaces.All(x => x.Area <= 0)) res.Notes.Insert(0, "У всех помещений пуст RUS_Area — проверьте маппинг (из какого параметра берётся RUS_Area).");

                Status("Собрано: помещений " + spaces.Count + ", элементов благоустройства " + civil.Count +
                       (mpath.Length > 0 ? " · маппинг " + Path.GetFileName(mpath) : " · без маппинга"), 1);
            }
            catch (Exception ex) { Msg("Ошибка сбора: " + ex.Message); }
            finally { btnRun.IsEnabled = true; }

            // All four tables are refreshed whether or not the collection succeeded.
            ShowTep();
            ShowApt(); ShowSplit(); ShowSpaces();
        }

        void OnTab(object s, RoutedEventArgs e)
        {
            // Returns while the panels are not yet assigned, since the tab buttons can raise this
            // event while the XAML is still loading.
            if (panelTep == null) return;
            panelTep.Visibility = tabTep.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            panelApt.Visibility = tabApt.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            panelSplit.Visibility = tabSplit.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            panelSpaces.Visibility = tabSpaces.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Formats with ru-RU group separators and at most two decimals; for example 1234.5 gives
        /// "1 234,5", and null gives an empty string.
        /// </summary>
        static string N2(double? v) { return v == null ? "" : v.Value.ToString("#,0.##", CultureInfo.GetCultureInfo("ru-RU")); }

        void ShowTep()
        {
            if (!ready) return;
            // The extra "площадь Revit" column is added only when the result has any Revit-sourced
            // values.
            bool fromRevit = res != null && res.FromRevit.Count > 0;

            // Columns are given as triples of key, header and type. The helper columns with empty
            // headers carry the indicator key, which OnWrite reads back, and the row status.
            var cols = new List<object> { "on", "Записать", typeof(bool), "title", "Показатель", typeof(string), "tag", "Тег XML", typeof(string), "xml", "В XML", typeof(string), "got", "Собрано", typeof(string) };
            if (fromRevit) { cols.AddRange(new object[] { "fromrevit", "в т.ч. площадь Revit", typeof(string) }); }
            cols.AddRange(new object[] { "delta", "Δ", typeof(string), "cnt", "Помещений", typeof(string), "h_key", "", typeof(string), "h_st", "", typeof(string) });
            tepT = new AgrTable(cols.ToArray());
            // Only the "Записать" checkbox column can be edited.
            tepT.Editable.Add("on");
            tepT.Widths["on"] = 80; tepT.Widths["title"] = "*"; tepT.Widths["tag"] = 250;

            foreach (var ind in TepCore.Indicators)
            {
                double? got = null, xml = null;
                double gv;
                if (res != null && res.Values.TryGetValue(ind.Key, out gv)) got = gv;
                double? xv;
                if (xmlVals != null && xmlVals.TryGetValue(ind.Key, out xv)) xml = xv;

                string delta = "";
                string st = "muted";
                bool writable = false;
                // A missing side counts as 0. Example: collected 1250.456 and no XML value gives d
                // = 1250.46, shown as "+1 250,46". Counts round to whole numbers with tolerance
                // 0.5, areas to two decimals with tolerance 0.005, so 10.004 against 10 shows "=".
                if (got != null || xml != null)
                {
                    double g = got ?? 0, x = xml ?? 0;
                    double d = Math.Round(g - x, ind.IsCount ? 0 : 2);
                    bool eq = Math.Abs(d) < (ind.IsCount ? 0.5 : 0.005);
                    delta = eq ? "=" : (d > 0 ? "+" : "") + N2(d);
                    // The status is "muted" when neither value exists, empty when the result or
                    // the XML is missing, and otherwise "ok" or "error".
                    st = res == null || xmlVals == null ? "" : (eq ? "ok" : "error");
                    // Rows are pre-ticked for writing only when a collected value exists and
                    // differs from the XML.
                    writable = res != null && got != null && !eq;
                }

                int n;
                string cnt = res != null && res.Counts.TryGetValue(ind.Key, out n) ? n.ToString(Inv) : "";

                // Counts are printed as invariant integers and areas through N2; the order of
                // values must match the column order built above.
                var vals = new List<object> { writable, ind.Title, string.Join(" / ", ind.Tags), xml == null ? "" : ind.IsCount ? xml.Value.ToString("0", Inv) : N2(xml), got == null ? "" : ind.IsCount ? got.Value.ToString("0", Inv) : N2(got) };
                if (fromRevit)
                {
                    double fv;
                    vals.Add(res.FromRevit.TryGetValue(ind.Key, out fv) ? N2(fv) : "");
                }
                vals.AddRange(new object[] { delta, cnt, ind.Key, st });
                tepT.Add(vals.ToArray());
            }
            Bind(tepGrid, tepT);

            // Writing needs both a result and a chosen XML path.
            btnWrite.IsEnabled = res != null && xmlPath.Length > 0;

            var sb = new StringBuilder();
            if (xmlPath.Length == 0) sb.AppendLine("XML не выбран — показаны только собранные значения. Для сравнения и записи выберите XML АГР.\n");
            if (res != null)
            {
                foreach (var n in res.Notes) sb.AppendLine("• " + n);
                if (res.Notes.Count == 0) sb.AppendLine("Замечаний нет.");
                sb.AppendLine();
                sb.AppendLine("Правила (как на сайте PELRANO):");
                sb.AppendLine("СПП — помещения с RUS_Name «СПП в ГНС»; общая площадь — «Общая площадь»; жилое/нежилое — RUS_FNO здания (информация о проекте); подземная — RUS_BasementFloor = Да; жилая часть — RUS_ResidentalRoom = Да; квартиры — RUS_Group_Type содержит «кварт», летние — RUS_MSSK_SpaceAndZone_Name: лоджия, балкон, терраса, веранда.");
            }
            else if (xmlPath.Length > 0) sb.AppendLine("Нажмите «Собрать».");
            notesBox.Text = sb.ToString().TrimEnd();
        }

        // ---------- квартиры ----------

        void ShowApt()
        {
            aptT = new AgrTable(new object[] { "obj", "Корпус", typeof(string), "sub", "Секция", typeof(string), "num", "№ квартиры", typeof(string), "storey", "Этаж", typeof(string), "rooms", "Жилых комнат", typeof(int), "cnt", "Помещений", typeof(int), "nos", "Без летних, м²", typeof(double), "sum", "Летние, м²", typeof(double), "tot", "Общая, м²", typeof(double), "range", "Диапазон", typeof(string), "notes", "Замечания", typeof(string), "h_i", "", typeof(int), "h_st", "", typeof(string) });
            aptT.Widths["notes"] = "*";

            var apts = res?.Apartments ?? new List<TepApartment>();
            // Size bands use the area without summer rooms and count numbered apartments only.
            // Below 70 is small, 70 up to and including 100 is middle, above 100 is large, so
            // 100.0 is middle and 100.01 is large.
            int small = 0, middle = 0, large = 0;
            for (int i = 0; i < apts.Count; i++)
            {
                var a = apts[i];
                if (a.Num.Length > 0)
                {
                    if (a.NoSummer < 70) small++;
                    else if (a.NoSummer <= 100) middle++;
                    else large++;
                }
                // The bands are counted before this filter, so the summary covers every apartment
                // even when only those with notes are listed.
                if (aptNotes.IsChecked == true && a.Notes.Count == 0) continue;
                // The hidden index i lets OnAptSelect find the apartment in res.Apartments. Rows
                // with notes are marked "error" if unnumbered and "warning" otherwise.
                aptT.Add(new object[] { a.Obj, a.Sub, a.Num.Length > 0 ? a.Num : "(без номера)", string.Join(", ", a.Storeys), a.Rooms, a.Spaces.Count,
                    Math.Round(a.NoSummer, 2), Math.Round(a.Summer, 2), Math.Round(a.Total, 2), a.Num.Length > 0 ? a.Range : "", string.Join("; ", a.Notes), i,
                    a.Notes.Count > 0 ? (a.Num.Length == 0 ? "error" : "warning") : "" });
            }
            Bind(aptGrid, aptT);

            int numbered = apts.Count(x => x.Num.Length > 0);
            aptSummary.Text = res == null ? "Нажмите «Собрать»."
                : "Квартир: " + numbered + " · до 70 м²: " + small + " · 70–100 м²: " + middle + " · более 100 м²: " + large +
                  " · с замечаниями: " + apts.Count(x => x.Notes.Count > 0);
        }

        void OnAptFilter(object s, RoutedEventArgs e)
        {
            if (ready) ShowApt();
        }

        void OnAptSelect(object s, MouseButtonEventArgs e)
        {
            if (res == null) return;
            var row = aptGrid.SelectedItem as DataRowView;
            if (row == null) return;
            // The stored index stays valid because ShowApt is rerun whenever res is replaced.
            var apt = res.Apartments[(int)row["h_i"]];
            // Only rooms from the host model are selected; their Ids are parsed as invariant
            // longs.
            SelectInRevit(apt.Spaces.Where(x => x.Host).Select(x => long.Parse(x.Id, Inv)));
        }

        // ---------- разбивка ----------

        void ShowSplit()
        {
            splitT = new AgrTable(new object[] { "obj", "Корпус", typeof(string), "sub", "Секция", typeof(string), "storey", "Этаж", typeof(string), "spp", "СПП, м²", typeof(double), "total", "Общая площадь, м²", typeof(double), "under", "в т.ч. подземная, м²", typeof(double), "apt", "Квартиры без летних, м²", typeof(double), "summer", "Летние, м²", typeof(double), "napt", "Квартир", typeof(int), "h_st", "", typeof(string) });
            if (res != null)
            {
                // Mode 0 groups by building, 1 adds section, 2 adds storey as well.
                int mode = splitObj.IsChecked == true ? 0 : splitSub.IsChecked == true ? 1 : 2;
                var groups = res.Spaces.Where(x => x.Area > 0)
                    .GroupBy(x => x.Obj + "\u0001" + (mode >= 1 ? x.Sub : "") + "\u0001" + (mode >= 2 ? x.Storey : ""))
                    .Select(g => g.ToList())
                    .OrderBy(g => g[0].Obj, TepCore.Natural)
                    .ThenBy(g => mode >= 1 ? g[0].Sub : "", TepCore.Natural)
                    .ToList();

                // Sums the Area of rooms that have any row label starting with the prefix,
                // counting each room once. Because "4." also matches "4.2", the underground area
                // is part of the total.
                double SumRows(List<TepSpace> g, string prefix)
                {
                    return g.Where(x => x.Rows.Any(t => t.StartsWith(prefix, StringComparison.Ordinal))).Sum(x => x.Area);
                }

                var totals = new double[5];
                int aptTotal = 0;
                foreach (var g in groups)
                {
                    var first = g[0];
                    double spp = SumRows(g, "3. ");
                    double total = SumRows(g, "4.");
                    double under = SumRows(g, "4.2");
                    double apt = SumRows(g, "8.");
                    double summer = SumRows(g, "7.");
                    // Counts distinct AptKey values among apartment rooms with a non-blank group
                    // number. aptTotal adds the per-group counts, so an apartment whose rooms fall
                    // in two groups is counted in each.
                    int napt = g.Where(x => x.IsApt && x.GroupNum.Trim().Length > 0).Select(x => x.AptKey).Distinct().Count();

                    // A group is flagged "warning" when its building is empty or, from mode 1 on,
                    // its section is empty.
                    splitT.Add(new object[] { first.Obj.Length > 0 ? first.Obj : "(не задан)", mode >= 1 ? (first.Sub.Length > 0 ? first.Sub : "(не задана)") : "", mode >= 2 ? first.Storey : "",
                        Math.Round(spp, 2), Math.Round(total, 2), Math.Round(under, 2), Math.Round(apt, 2), Math.Round(summer, 2), napt,
                        first.Obj.Length == 0 || mode >= 1 && first.Sub.Length == 0 ? "warning" : "" });

                    // The slots hold, in order: СПП, total, underground, apartments and summer
                    // rooms.
                    totals[0] += spp; totals[1] += total; totals[2] += under; totals[3] += apt; totals[4] += summer;
                    aptTotal += napt;
                }
                splitT.Add(new object[] { "ИТОГО", "", "", Math.Round(totals[0], 2), Math.Round(totals[1], 2), Math.Round(totals[2], 2), Math.Round(totals[3], 2), Math.Round(totals[4], 2), aptTotal, "ok" });
            }
            Bind(splitGrid, splitT);
        }

        void OnSplit(object s, RoutedEventArgs e)
        {
            if (ready) ShowSplit();
        }

        // ---------- помещения ----------

        void ShowSpaces()
        {
            // Shows a nullable flag as "—", "Да" or "Нет".
            string B(bool? v) { return v == null ? "—" : v.Value ? "Да" : "Нет"; }

            spaceT = new AgrTable(new object[] { "model", "Модель", typeof(string), "id", "Id", typeof(string), "num", "Номер", typeof(string), "name", "Имя", typeof(string), "rus", "RUS_Name", typeof(string), "mssk", "МССК имя", typeof(string), "gt", "Тип группы", typeof(string), "gn", "№ группы", typeof(string), "obj", "Корпус", typeof(string), "sub", "Секция", typeof(string), "storey", "Этаж", typeof(string), "area", "RUS_Area", typeof(double), "src", "Площадь из", typeof(string), "base", "Подвал", typeof(string), "resr", "Жилое пом.", typeof(string), "fno", "RUS_FNO", typeof(string), "rows", "Строки ТЭП", typeof(string), "h_host", "", typeof(bool), "h_st", "", typeof(string) });
            spaceT.Widths["rows"] = "*";

            string flt = (spaceFilter.Text ?? "").Trim().ToLowerInvariant();
            if (res != null)
            {
                foreach (var sp in res.Spaces)
                {
                    // With the option ticked, only rooms that did not match are listed.
                    if (chkUnmatched.IsChecked == true && sp.Matched) continue;
                    var row = new object[] { sp.Model, sp.Id, sp.Number, sp.RoomName, sp.RusName, sp.MsskName, sp.GroupType, sp.GroupNum, sp.Obj, sp.Sub, sp.Storey,
                        Math.Round(sp.Area, 2), sp.AreaFromRevit ? "Revit" : "RUS_Area", B(sp.Basement), B(sp.ResRoom), sp.Fno, string.Join("; ", sp.Rows), sp.Host,
                        sp.Matched ? "" : "warning" };
                    // The filter matches any cell's invariant text, hidden columns included. Areas
                    // appear with a dot, the host flag as "True" or "False", and typing "warning"
                    // finds the unmatched rows.
                    if (flt.Length > 0 && !row.Any(v => Convert.ToString(v, Inv).ToLowerInvariant().Contains(flt))) continue;
                    spaceT.Add(row);
                }
            }
            Bind(spaceGrid, spaceT);
        }

        void OnSpaceFilter(object s, RoutedEventArgs e)
        {
            if (ready) ShowSpaces();
        }

        void OnSpaceSelect(object s, MouseButtonEventArgs e)
        {
            // Several rows may be selected; rooms from linked models are skipped.
            var ids = spaceGrid.SelectedItems.OfType<DataRowView>()
                .Where(v => (bool)v["h_host"])
                .Select(v => long.Parse((string)v["id"], Inv))
                .ToList();
            SelectInRevit(ids);
        }

        void OnWrite(object s, RoutedEventArgs e)
        {
            if (res == null || !File.Exists(xmlPath)) { Msg("Нужны собранные значения и выбранный XML."); return; }
            // Commits a pending checkbox edit so that its state has reached the DataTable before
            // it is read.
            tepGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // Только отмеченные галочкой.
            var vals = new Dictionary<string, double>();
            foreach (DataRow r in tepT.Dt.Rows)
            {
                object ov = r["on"];
                // Skips unticked rows and cells that do not hold a bool.
                if (!(ov is bool) || !(bool)ov) continue;
                string key = (string)r["h_key"];
                double gv;
                // A ticked indicator with no collected value is written as 0.
                vals[key] = res.Values.TryGetValue(key, out gv) ? gv : 0;
            }
            if (vals.Count == 0) { Msg("Отметьте галочкой «Записать» показатели, которые нужно перенести в XML."); return; }

            string list = string.Join("\n", TepCore.Indicators.Where(i => vals.ContainsKey(i.Key))
                .Select(i => "• " + i.Title + " = " + TepCore.Format(i, vals[i.Key])));
            if (!Ask("Записать в «" + Path.GetFileName(xmlPath) + "»:\n\n" + list + "\n\nРядом будет сохранена копия файла (.bak).")) return;

            try
            {
                Encoding enc;
                // The file is read again here to pick up its current text and encoding, so the
                // rewritten file keeps that encoding.
                string xml = TepCore.ReadFile(xmlPath, out enc);
                var log = new List<string>();
                string updated = TepCore.WriteXml(xml, vals, log);
                // The backup is made before the original is overwritten; the log count is shown as
                // the number of tags written.
                string bak = TepCore.Backup(xmlPath);
                File.WriteAllText(xmlPath, updated, enc);
                // Reloads the XML so that the deltas now compare against the written values.
                LoadXml(xmlPath);
                ShowTep();
                Status("Записано в XML: " + log.Count + " тегов · копия: " + Path.GetFileName(bak), null);
            }
            catch (Exception ex) { Msg("Не удалось записать XML: " + ex.Message); }
        }

        void OnXlsx(object s, RoutedEventArgs e)
        {
            // Does nothing before the first ShowTep. The other sheets are included only once their
            // tables have been built by a collection or a filter toggle.
            if (tepT == null) return;
            var sheets = new List<Sheet> { SheetOf("ТЭП", tepT) };
            if (aptT != null) sheets.Add(SheetOf("Квартиры", aptT));
            if (splitT != null) sheets.Add(SheetOf("Разбивка", splitT));
            if (spaceT != null) sheets.Add(SheetOf("Помещения", spaceT));
            SaveXlsx("ТЭП.xlsx", sheets);
        }
    }
}
