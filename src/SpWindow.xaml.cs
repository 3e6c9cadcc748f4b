/*
 * Shows a loaded check report on top of the models open in Revit and lets the user jump to the
 * elements it names. Load parses the report and BuildEntries sorts its issues into four sections;
 * BuildCats and FillRules then list the failing rules of the chosen section. ShowEntries lists the
 * issues of the chosen rule, and OnIssueSelected builds the detail card for one of them. Work on
 * the Revit model goes through api.Run: element lookups, specification checks and area-indicator
 * collection. Each result is posted back through Dispatcher.BeginInvoke and cached in the hits,
 * checks and tepIn/tepRes fields, so the grids redraw as the data arrives. The Show, 3D, highlight
 * and export commands read the same cached state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace IxtaTix
{
    // «Анализ – СтроимПросто»: отчёт проверки наложен на модели.
    public partial class SpWindow : AgrWindow
    {
        /// <summary>
        /// Single tracked instance; the Closed handler clears it only when it still points at this
        /// window, so a newer window stays registered.
        /// </summary>
        public static SpWindow Current;
        /// <summary>
        /// Section names in display order; BuildCats uses this order to pick the first non-empty
        /// section when the current one has no entries.
        /// </summary>
        static readonly string[] Cats = { "Параметры", "Площади", "Коллизии", "Дубликаты" };
        /// <summary>
        /// Parses an area issue text such as "Площадь (Общая (жилая)) (атр: 120.5 / геом: 121 /
        /// xml: 118)". Group 1 is the title with at most one level of nested parentheses ("Общая
        /// (жилая)"), group 2 the attribute value 120.5, the optional group 3 the geometry value
        /// 121 and group 4 the XML value 118.
        /// </summary>
        static readonly Regex AreaRe = new Regex(@"\(([^()]*(?:\([^()]*\)[^()]*)*)\)\s*\(атр:\s*([\d.]+)(?:\s*/\s*геом:\s*([\d.]+))?\s*/\s*xml:\s*([\d.]+)");
        static readonly Brush Light = FrozenBrush(0xEF, 0xE2, 0xCC);
        static readonly Brush Muted = FrozenBrush(0xA8, 0x9A, 0x82);
        static readonly Brush OkC = FrozenBrush(0x8F, 0xD6, 0x8F);
        static readonly Brush Bad = FrozenBrush(0xFF, 0x8F, 0x7A);
        static readonly Brush Warn = FrozenBrush(0xF3, 0xC5, 0x53);
        static readonly Brush BadBg = FrozenBrush(0x5A, 0x22, 0x19);
        static readonly Brush OkBg = FrozenBrush(0x1F, 0x3D, 0x22);
        static readonly Brush LineB = FrozenBrush(0x3D, 0x33, 0x25);

        /// <summary>
        /// Hands delegates that touch the Revit model to its Run method; its OnError handler only
        /// posts a status line back to the window.
        /// </summary>
        readonly AgrApi api;
        readonly SpRevit rv;
        /// <summary>
        /// Current report; null until the first successful Load, and left unchanged when a later
        /// load fails.
        /// </summary>
        SpReport rep;
        SpRule curRule;
        SpGroup curSpec;
        /// <summary>
        /// Entries lists the issues of a rule; Elems lists the failing elements of curSpec after a
        /// double-click on a specification row.
        /// </summary>
        Mode mode = Mode.Entries;
        /// <summary>
        /// Indicator collection and its computed values, filled together by EnsureTep and reset
        /// whenever the mapping or the report changes.
        /// </summary>
        TepInput tepIn;
        TepResult tepRes;
        /// <summary>
        /// True while an indicator collection is running; it blocks a second run and makes the
        /// plugin column show "…".
        /// </summary>
        bool tepBusy;
        /// <summary>
        /// All issues of the report, each tagged with its section; rebuilt on every Load.
        /// </summary>
        List<Entry> entries = new List<Entry>();
        string cat = "";
        /// <summary>
        /// Rows currently in the issue grid; each grid row stores its index into this list in the
        /// hidden h_k column, so it must be rebuilt together with issuesT.
        /// </summary>
        List<Entry> shown = new List<Entry>();
        /// <summary>
        /// Keyed by reference key. A missing key means the reference has not been looked up yet
        /// ("…"), a null value means it was looked up and not found, and a non-null value is the
        /// element found.
        /// </summary>
        readonly Dictionary<string, SpHit> hits = new Dictionary<string, SpHit>();
        // спецификация → проверки по элементам (вкладка «Параметры»)
        readonly Dictionary<SpGroup, List<SpElemCheck>> checks = new Dictionary<SpGroup, List<SpElemCheck>>();
        AgrTable issuesT;
        /// <summary>
        /// Set last in the constructor, so map and filter events raised during setup do not reload
        /// the mapping or redraw the grids.
        /// </summary>
        bool ready;

        enum Mode { Entries, Elems }

        /// <summary>
        /// Values parsed from one area issue text; Key is the indicator key matched from the title
        /// and is empty when nothing matched.
        /// </summary>
        class AreaRow
        {
            public string Title = "", Key = "";
            public double? Attr, Geom, Xml;
        }

        /// <summary>
        /// One listed row; Issue is null for a failed specification that has no issues of its own,
        /// whose violations come from CheckSpecs instead.
        /// </summary>
        class Entry
        {
            public string Cat;
            public SpRule Rule;
            public SpGroup Group;
            public SpIssue Issue;
        }

        public SpWindow(UIApplication app)
        {
            InitializeComponent();
            Init(app);
            // Revit errors are routed through the dispatcher so the status line is set from the
            // window's own thread.
            api = new AgrApi { OnError = ex => Dispatcher.BeginInvoke((Action)(() => Status("Ошибка Revit: " + ex.Message))) };
            // The category map comes from the shared configuration and is passed again to
            // indicator collection in EnsureTep.
            rv = new SpRevit(app) { CategoryMap = cfg.CategoryMap };
            FillMapCombo(mapCombo, "");
            rv.Map = TryLoadMapping(CurMapPath(mapCombo));
            string saved = acfg.S("sp_source", "");
            // Only a saved link is restored into the source box; a saved local archive path is not
            // put back.
            if (saved.StartsWith("http", StringComparison.OrdinalIgnoreCase)) srcBox.Text = saved;
            Drop += OnDropFile;
            Closed += (s, e) => { if (ReferenceEquals(Current, this)) Current = null; };
            ready = true;
        }

        void OnBrowse(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Архив отчёта СтроимПросто (report-result.zip)",
                Filter = "Архив отчёта (*.zip)|*.zip",
            };
            // Opens the dialog next to the archive already typed in the box, when that file still
            // exists.
            if (File.Exists(srcBox.Text)) dlg.InitialDirectory = Path.GetDirectoryName(srcBox.Text);
            if (dlg.ShowDialog(this) != true) return;
            Load(dlg.FileName);
        }

        void OnDropFile(object s, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // A dropped file wins over dropped text, and only the first dropped file is loaded.
            if (files != null && files.Length > 0) { Load(files[0]); return; }
            string url = e.Data.GetData(DataFormats.Text) as string;
            if (url != null && url.Trim().StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                srcBox.Text = url.Trim();
                Load(url.Trim());
            }
        }

        void OnLoad(object s, RoutedEventArgs e) { Load(srcBox.Text); }

        void OnMapChanged(object s, RoutedEventArgs e)
        {
            if (!ready) return;
            rv.Map = TryLoadMapping(CurMapPath(mapCombo));
            RememberMapping(mapCombo);
            acfg.Save();
            // Specification checks and indicator values depend on the mapping, so both are dropped
            // and recomputed on demand; element hits are kept.
            checks.Clear(); tepIn = null; tepRes = null; // новые маппинги — заново
            if (curRule != null) ShowEntries();
        }

        // ---------------- отчёт ----------------

        void Load(string src)
        {
            // Strips whitespace and surrounding quotes, so a path pasted with quotes still opens.
            src = (src ?? "").Trim().Trim('"');
            if (src.Length == 0) { Status("Вставьте ссылку на отчёт или выберите архив"); return; }
            Status(src.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "Загрузка отчёта по ссылке…" : "Чтение отчёта…", 0.2);
            try
            {
                rep = SpParser.Load(src);
            }
            catch (Exception ex)
            {
                Status("Отчёт не открыт");
                Msg("Не удалось открыть отчёт: " + ex.Message);
                return;
            }
            acfg.Set("sp_source", src);
            acfg.Save();
            // Every cache belongs to the old report and is cleared before the entries are rebuilt.
            hits.Clear(); checks.Clear(); tepIn = null; tepRes = null;
            BuildEntries();
            var opened = rep.Models.Where(m => rv.ModelFor(m) != null).ToList();
            reportInfo.Text = rep.Models.Count + " моделей в отчёте, открыто в Revit: " + opened.Count +
                              (rep.TotalErrors >= 0 ? " · всего ошибок в отчёте: " + rep.TotalErrors : "");
            // The tooltip lists every report model, marked by whether a matching model is open in
            // Revit.
            reportInfo.ToolTip = string.Join("\n", rep.Models.Select(m => (rv.ModelFor(m) != null ? "✓ " : "— ") + m));
            BuildCats();
            Status("Отчёт открыт: ошибок в разделах — " + entries.Count, 1);
        }

        /// <summary>
        /// Flattens rules → groups → issues into entries, keeping a reference to the rule and the
        /// group for later filtering and for the detail cards.
        /// </summary>
        void BuildEntries()
        {
            entries = new List<Entry>();
            foreach (var r in rep.Rules)
                foreach (var g in r.Groups)
                {
                    foreach (var iss in g.Issues)
                    {
                        // раздел определяется видом и текстом ошибки
                        string k =
                            iss.Kind == "duplicate" ? "Дубликаты" :
                            iss.Kind == "collision" ? "Коллизии" :
                            iss.Kind == "xml" || iss.Text.StartsWith("Несоответствующее значение", StringComparison.Ordinal) ||
                            ((r.Name.IndexOf("XML", StringComparison.OrdinalIgnoreCase) >= 0 || r.Name.IndexOf("ТЭП", StringComparison.OrdinalIgnoreCase) >= 0) && g.Status == "fail") ? "Площади" :
                            iss.Kind == "attr" ? "Параметры" : "";
                        if (k.Length > 0) entries.Add(new Entry { Cat = k, Rule = r, Group = g, Issue = iss });
                    }
                    // спецификация не соответствует: сама строка — раздел «Параметры»,
                    // а точные нарушения считаются по элементам в Revit (CheckSpecs)
                    if (g.Status == "fail" && g.Reqs.Count > 0 && g.IfcClass.Length > 0 && g.Issues.Count == 0)
                        entries.Add(new Entry { Cat = "Параметры", Rule = r, Group = g });
                }
        }

        void BuildCats()
        {
            catPanel.Children.Clear();
            // Keeps the current section while it still has entries; otherwise it takes the first
            // non-empty section in Cats order, or the first section when all are empty.
            if (cat.Length == 0 || !entries.Any(x => x.Cat == cat))
                cat = Cats.FirstOrDefault(c => entries.Any(x => x.Cat == c)) ?? Cats[0];
            foreach (var c in Cats)
            {
                int n = entries.Count(x => x.Cat == c);
                var rb = new RadioButton
                {
                    Style = (Style)FindResource("Chip"), GroupName = "cat",
                    Content = c + "  " + n, Tag = c, IsEnabled = n > 0,
                    IsChecked = c == cat,
                };
                // The handler is attached after IsChecked is set in the initializer, so building
                // the buttons does not fire it; the single FillRules call below fills the grid.
                rb.Checked += (s, e) => { cat = (string)((RadioButton)s).Tag; FillRules(); };
                catPanel.Children.Add(rb);
            }
            FillRules();
        }

        void FillRules()
        {
            // The hidden h_i column keeps the rule's index in rep.Rules so OnRuleSelected can get
            // the SpRule back from a DataRowView.
            var t = new AgrTable("name", "Проверка", typeof(string), "n", "Ошибок", typeof(int), "h_i", "", typeof(int), "h_st", "", typeof(string));
            t.Widths["name"] = "*"; t.Widths["n"] = 70;
            // Grouping by the SpRule object gives one row per rule, with its issue count in this
            // section.
            var rows = entries.Where(x => x.Cat == cat).GroupBy(x => x.Rule).ToList();
            foreach (var g in rows)
                t.Add(g.Key.Name, g.Count(), rep.Rules.IndexOf(g.Key), "error");
            Bind(rulesGrid, t);
            // Clears the issue list, card and image so nothing from the previous section stays on
            // screen.
            issuesGrid.ItemsSource = null;
            detailRich.Document = new FlowDocument();
            imageBox.Visibility = System.Windows.Visibility.Collapsed;
            if (rows.Count > 0) rulesGrid.SelectedIndex = 0;
            // Area rows compare against the plugin's own indicator values, so collection starts as
            // soon as that section is opened.
            if (cat == "Площади") EnsureTep();
        }

        void OnRuleSelected(object s, SelectionChangedEventArgs e)
        {
            var drv = rulesGrid.SelectedItem as DataRowView;
            if (drv == null) return;
            curRule = rep.Rules[(int)drv["h_i"]];
            mode = Mode.Entries;
            curSpec = null;
            ShowEntries();
            // Looks up the elements behind every issue of the rule in the background; spec rows
            // without issues are checked in the model instead, and only in the "Параметры"
            // section.
            Resolve(entries.Where(x => ReferenceEquals(x.Rule, curRule) && x.Issue != null).Select(x => x.Issue).ToList());
            if (cat == "Параметры")
                CheckSpecs(entries.Where(x => ReferenceEquals(x.Rule, curRule) && x.Issue == null).Select(x => x.Group).ToList());
        }

        /// <summary>
        /// Keeps the last two colon-separated parts of a name: "Model:Walls:Wall 1" becomes "Walls
        /// · Wall 1". Names with fewer than three parts come back unchanged.
        /// </summary>
        static string ShortName(string name)
        {
            var p = (name ?? "").Split(':');
            if (p.Length >= 3) return p[p.Length - 2] + " · " + p[p.Length - 1];
            return name ?? "";
        }

        /// <summary>
        /// A text that does not match keeps the whole text as the title and has no numbers or key.
        /// </summary>
        static AreaRow ParseArea(string text)
        {
            // A group that did not match, or whose text does not parse with invariant culture,
            // gives null.
            double? D(System.Text.RegularExpressions.Group g) { double v; return g.Success && double.TryParse(g.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? (double?)v : null; }
            var m = AreaRe.Match(text ?? "");
            if (!m.Success) return new AreaRow { Title = text };
            var row = new AreaRow { Title = m.Groups[1].Value.Trim(), Attr = D(m.Groups[2]), Geom = D(m.Groups[3]), Xml = D(m.Groups[4]) };
            row.Key = TepCollect.KeyByTitle(row.Title);
            return row;
        }

        /// <summary>
        /// Formats with grouped thousands and at most two decimals using ru-RU separators: 1234.567
        /// becomes "1 234,57"; null gives an empty string.
        /// </summary>
        static string N(double? v) { return v.HasValue ? v.Value.ToString("#,0.##", CultureInfo.GetCultureInfo("ru-RU")) : ""; }

        /// <summary>
        /// Summarises lookup state for an issue: empty with no references, "…" while any reference
        /// is unresolved, "✓" when all were found, "нет в Revit" when none were, otherwise for
        /// example "1 из 2".
        /// </summary>
        string Found(SpIssue iss)
        {
            if (iss.Refs.Count == 0) return "";
            if (iss.Refs.Any(r => !hits.ContainsKey(r.Key))) return "…";
            int found = iss.Refs.Count(r => hits[r.Key] != null);
            return found == iss.Refs.Count ? "✓" : found == 0 ? "нет в Revit" : found + " из " + iss.Refs.Count;
        }

        void ShowEntries()
        {
            // The back button is shown only in element mode.
            btnBack.Visibility = mode == Mode.Elems ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (mode == Mode.Elems) { FillElems(); return; }

            string flt = (issueFilter.Text ?? "").Trim().ToLowerInvariant();
            // The filter matches, case-insensitively, the issue text plus the group title, or only
            // the group title for spec rows.
            shown = entries.Where(x => x.Cat == cat && ReferenceEquals(x.Rule, curRule))
                           .Where(x => flt.Length == 0 || (x.Issue != null ? x.Issue.Text + " " + x.Group.Title : x.Group.Title).ToLowerInvariant().Contains(flt))
                           .ToList();
            if (cat == "Площади")
            {
                issuesT = new AgrTable("t", "Показатель", typeof(string), "m", "В модели", typeof(string), "x", "В XML", typeof(string),
                                       "d", "Δ", typeof(string), "p", "Плагин", typeof(string), "h_k", "", typeof(int), "h_st", "", typeof(string));
                issuesT.Widths["t"] = "*";
                for (int i = 0; i < shown.Count; i++)
                {
                    var row = ParseArea(shown[i].Issue.Text);
                    // Plugin column: the computed value when the key exists in the results; "…"
                    // while collection runs; "0" when results exist but lack the key; empty when
                    // the title has no key or no results exist.
                    string plugin = tepRes != null && row.Key.Length > 0 && tepRes.Values.TryGetValue(row.Key, out var v) ? N(v)
                                  : tepBusy ? "…" : row.Key.Length > 0 && tepRes != null ? "0" : "";
                    // Δ is attribute minus XML: 120.5 and 118 give 2.5. It is left empty when
                    // either value is missing.
                    issuesT.Add(row.Title, N(row.Attr), N(row.Xml), row.Attr.HasValue && row.Xml.HasValue ? N(row.Attr - row.Xml) : "", plugin, i, "error");
                }
            }
            else if (cat == "Параметры")
            {
                issuesT = new AgrTable("t", "Спецификация / требование", typeof(string), "c", "Класс", typeof(string),
                                       "n", "Нарушений", typeof(string), "h_k", "", typeof(int), "h_st", "", typeof(string));
                issuesT.Widths["t"] = "*"; issuesT.Widths["c"] = 130; issuesT.Widths["n"] = 90;
                for (int i = 0; i < shown.Count; i++)
                {
                    var e = shown[i];
                    if (e.Issue != null)
                        issuesT.Add(e.Issue.Text, e.Group.IfcClass, e.Issue.Refs.Count.ToString(), i, "error");
                    else
                    {
                        // Until CheckSpecs has stored this group the count shows "…". A group with
                        // no failing elements, including one with no elements at all, is shown as
                        // muted.
                        bool known = checks.TryGetValue(e.Group, out var cs);
                        issuesT.Add(e.Group.Title, e.Group.IfcClass,
                                    known ? cs.Count(y => y.Problems > 0).ToString() : "…", i,
                                    known && cs.All(y => y.Problems == 0) ? "muted" : "error");
                    }
                }
            }
            else
            {
                // Collisions and duplicates show the first two referenced elements; an issue
                // without references shows its text in the first column.
                issuesT = new AgrTable("a", "Элемент A", typeof(string), "b", "Элемент B", typeof(string), "f", "В Revit", typeof(string), "h_k", "", typeof(int), "h_st", "", typeof(string));
                issuesT.Widths["a"] = "*"; issuesT.Widths["b"] = "*"; issuesT.Widths["f"] = 90;
                for (int i = 0; i < shown.Count; i++)
                {
                    var iss = shown[i].Issue;
                    string f = Found(iss);
                    issuesT.Add(iss.Refs.Count > 0 ? ShortName(iss.Refs[0].Name) : iss.Text,
                                iss.Refs.Count > 1 ? ShortName(iss.Refs[1].Name) : "",
                                f, i, f == "нет в Revit" ? "warning" : "error");
                }
            }
            // Each section has different columns, so the old columns are removed before binding
            // the new table.
            issuesGrid.Columns.Clear();
            Bind(issuesGrid, issuesT);
        }

        void OnIssueFilter(object s, TextChangedEventArgs e) { if (ready && curRule != null) ShowEntries(); }

        // модели отчёта, которые есть в Revit
        List<ModelInfo> ReportModels()
        {
            // Maps report models to open Revit models; when none are open it falls back to all
            // host models so checks still run on something.
            var mis = rep.Models.Select(rv.ModelFor).Where(m => m != null).Distinct().ToList();
            return mis.Count > 0 ? mis : rv.Models.Where(m => m.Kind == "host").ToList();
        }

        void Resolve(List<SpIssue> list)
        {
            // Pairs each reference with its issue text for rv.Find, skipping references already in
            // hits.
            var refs = list.SelectMany(i => i.Refs.Select(r => Tuple.Create(r, i.Text)))
                           .Where(x => !hits.ContainsKey(x.Item1.Key)).ToList();
            if (refs.Count == 0) return;
            // Captures the rule so a late result refreshes the grid only if the user is still on
            // the same rule in entry mode.
            var rule = curRule;
            api.Run(app =>
            {
                foreach (var x in refs)
                    if (!hits.ContainsKey(x.Item1.Key))
                    {
                        SpHit h = null;
                        // A lookup that throws is stored as null, so the reference shows as not
                        // found and is not looked up again.
                        try { h = rv.Find(x.Item1, x.Item2); } catch (Exception) { }
                        hits[x.Item1.Key] = h;
                    }
                Dispatcher.BeginInvoke((Action)(() => { if (ReferenceEquals(curRule, rule) && mode == Mode.Entries) Refresh(); }));
            });
        }

        // проверить спецификации по параметрам элементов в Revit
        void CheckSpecs(List<SpGroup> specs)
        {
            // Only groups not yet in checks are sent to the model.
            specs = specs.Where(g => !checks.ContainsKey(g)).ToList();
            if (specs.Count == 0) return;
            var models = ReportModels();
            Status("Проверка параметров в модели…", 0.3);
            api.Run(app =>
            {
                var res = rv.CheckGroups(specs, models);
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Results are merged on the dispatcher, so checks is written only from the
                    // window's thread.
                    foreach (var kv in res) checks[kv.Key] = kv.Value;
                    Refresh();
                    Status("Проверено в моделях: " + string.Join(", ", models.Select(m => m.Title)) + (rv.Map != null ? "" : " · без маппинга"), 1);
                }));
            });
        }

        // площади: сбор ТЭП по модели — для сравнения с показателем отчёта
        void EnsureTep()
        {
            // Runs at most once per report and mapping: not while a collection is running, not
            // when results already exist, and not before a report is loaded.
            if (tepRes != null || tepBusy || rep == null) return;
            tepBusy = true;
            var models = ReportModels();
            // The mapping and report are captured so the callback can tell whether either was
            // replaced while collection ran.
            var map = rv.Map;
            var report = rep;
            Status("Сбор ТЭП по модели для сравнения…", 0.3);
            api.Run(app =>
            {
                TepInput inp = null; TepResult res = null; string err = null;
                try
                {
                    inp = TepCollect.Run(models, map, cfg.CategoryMap, false, false, null);
                    res = TepCore.Compute(inp.Spaces, inp.Civil, inp.Site);
                }
                catch (Exception ex) { err = ex.Message; }
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A result of a mapping or report replaced meanwhile is dropped, not kept as current.
                    if (ReferenceEquals(map, rv.Map) && ReferenceEquals(report, rep)) { tepIn = inp; tepRes = res; }
                    // Cleared even on failure or a dropped result; tepRes then stays null, so a
                    // later EnsureTep call can start collection again.
                    tepBusy = false;
                    if (cat == "Площади") Refresh();
                    Status(err != null ? "Не удалось собрать ТЭП: " + err : "ТЭП собран по моделям: " + string.Join(", ", models.Select(m => m.Title)), 1);
                }));
            });
        }

        /// <summary>
        /// Rebuilds the current grid while keeping the selected row index when it is still within
        /// range.
        /// </summary>
        void Refresh()
        {
            int sel = issuesGrid.SelectedIndex;
            ShowEntries();
            if (sel >= 0 && sel < issuesGrid.Items.Count) issuesGrid.SelectedIndex = sel;
        }

        // ---------------- карточка ошибки ----------------

        static Brush FrozenBrush(byte r, byte g, byte b)
        {
            var x = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            // A frozen brush cannot be changed and can be shared by every document built here.
            x.Freeze();
            return x;
        }

        static FlowDocument Doc()
        {
            return new FlowDocument
            {
                PagePadding = new Thickness(0),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13.5, Foreground = Light,
            };
        }

        /// <summary>
        /// A missing text becomes empty and a missing colour falls back to Light; size 0 keeps the
        /// document font size, and bold uses SemiBold.
        /// </summary>
        static Run R(string t, Brush fg = null, bool bold = false, double size = 0, Brush bg = null)
        {
            var r = new Run(t ?? "") { Foreground = fg ?? Light };
            if (bold) r.FontWeight = FontWeights.SemiBold;
            if (size > 0) r.FontSize = size;
            if (bg != null) r.Background = bg;
            return r;
        }

        static Paragraph P(params Inline[] ins)
        {
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 6) };
            foreach (var i in ins) p.Inlines.Add(i);
            return p;
        }

        /// <summary>
        /// Column widths are star-proportional: {1.4, 1} gives the first column 1.4/2.4, about 58%
        /// of the width. Every cell has a top rule only.
        /// </summary>
        static Table Tbl(double[] widths, IEnumerable<Inline[]> rows)
        {
            var t = new Table { CellSpacing = 0 };
            foreach (var w in widths) t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
            var grp = new TableRowGroup();
            foreach (var cells in rows)
            {
                var tr = new TableRow();
                foreach (var c in cells)
                    tr.Cells.Add(new TableCell(new Paragraph(c) { Margin = new Thickness(0, 3, 8, 3) })
                    { BorderBrush = LineB, BorderThickness = new Thickness(0, 1, 0, 0) });
                grp.Rows.Add(tr);
            }
            t.RowGroups.Add(grp);
            return t;
        }

        void OnIssueSelected(object s, SelectionChangedEventArgs e)
        {
            imageBox.Visibility = System.Windows.Visibility.Collapsed;
            // In element mode the selection belongs to BadElems, not to shown.
            if (mode == Mode.Elems) { ShowElemDetail(); return; }
            var drv = issuesGrid.SelectedItem as DataRowView;
            if (drv == null) return;
            // The hidden h_k column maps the grid row back to its entry in shown.
            var en = shown[(int)drv["h_k"]];
            var doc = Doc();
            if (cat == "Площади")    // показатель отчёта прямо против сбора этого плагина
            {
                var a = ParseArea(en.Issue.Text);
                doc.Blocks.Add(P(R(a.Title, Light, true, 15)));
                var rows = new List<Inline[]>
                {
                    new Inline[]{ R("В модели (атрибуты)", Muted), R(N(a.Attr), Light, true) },
                    new Inline[]{ R("По геометрии", Muted), R(a.Geom.HasValue ? N(a.Geom) : "—") },
                    new Inline[]{ R("В XML", Muted), R(N(a.Xml), Light, true) },
                };
                // tepIn is set together with tepRes, so it is available here. The count is the
                // number of spaces that the indicator includes.
                if (tepRes != null && a.Key.Length > 0)
                {
                    tepRes.Values.TryGetValue(a.Key, out var v);
                    int n = tepIn.Spaces.Count(sp => TepCollect.InIndicator(sp, a.Key));
                    rows.Add(new Inline[] { R("Плагин по модели", Muted), R(N(v) + "  (" + n + " пом.)", Light, true) });
                }
                doc.Blocks.Add(Tbl(new[] { 1.4, 1 }, rows));
                doc.Blocks.Add(P(R(tepRes == null ? "Сбор ТЭП по модели…" : "«Показать» — помещения и зоны, вошедшие в показатель", Muted, false, 12)));
            }
            else if (en.Issue == null)      // спецификация не соответствует: отчёт и проверка в Revit
            {
                var g = en.Group;
                doc.Blocks.Add(P(R(g.Title, Light, true, 15)));
                checks.TryGetValue(g, out var cs);
                // One row per requirement: the property, the Revit parameter mapped for it, and
                // the number of checked elements whose result for that same requirement object is
                // not ok.
                var rows = g.Reqs.Select(q => new Inline[]
                {
                    R(q.Prop, Light, true), R(AgrWindow.ParamFor(rv.Map, g.IfcClass, q.Prop), Muted),
                    (cs == null ? R("…", Muted) :
                        cs.Count(y => y.Results.Any(r => ReferenceEquals(r.Req, q) && r.Status != "ok")) == 0
                            ? R(" ✓ ", OkC, true, 12, OkBg)
                            : R(" " + cs.Count(y => y.Results.Any(r => ReferenceEquals(r.Req, q) && r.Status != "ok")) + " ", Bad, true, 12, BadBg)),
                });
                doc.Blocks.Add(Tbl(new[] { 2.0, 1.6, 0.8 }, rows));
                if (cs != null) doc.Blocks.Add(P(R("Двойной щелчок — элементы с нарушениями (" + cs.Count(y => y.Problems > 0) + " из " + cs.Count + ")", Muted, false, 12)));
            }
            else
            {
                var iss = en.Issue;
                doc.Blocks.Add(P(R(en.Rule.Name, Light, true, 15)));
                doc.Blocks.Add(Tbl(new[] { 2.6, 1 }, iss.Refs.Select(r =>
                {
                    SpHit h; hits.TryGetValue(r.Key, out h);
                    return new Inline[]
                    {
                        R(ShortName(r.Name.Length > 0 ? r.Name : r.Guid), Light, true),
                        !hits.ContainsKey(r.Key) ? R("…", Muted)
                            : h != null ? R(" ✓ " + h.Model.DisplayKind + " ", OkC, true, 12, OkBg)
                                        : R(" нет в Revit ", Bad, true, 12, BadBg),
                    };
                })));
                // When every reference was looked up and none was found, the card names the
                // distinct non-empty model names the report gives for them.
                if (iss.Refs.Count > 0 && iss.Refs.All(r => hits.ContainsKey(r.Key) && hits[r.Key] == null))
                    doc.Blocks.Add(P(R("Откройте модель «" + string.Join("», «", iss.Refs.Select(r => r.Model).Where(m => m.Length > 0).Distinct()) + "» или загрузите её связью", Warn, false, 12)));
                ShowImage(iss.Image);
            }
            detailRich.Document = doc;
        }

        void ShowImage(string key)
        {
            byte[] png;
            // Does nothing when the issue has no image key or the report holds no image under it.
            if (string.IsNullOrEmpty(key) || rep == null || !rep.Images.TryGetValue(key, out png)) return;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the bitmap does not depend on
                // the MemoryStream afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(png);
                bmp.EndInit();
                issueImage.Source = bmp;
                imageBox.Visibility = System.Windows.Visibility.Visible;
            }
            catch (Exception) { }
        }

        void OnDouble(object s, MouseButtonEventArgs e)
        {
            if (mode == Mode.Entries && cat == "Параметры")
            {
                var drv = issuesGrid.SelectedItem as DataRowView;
                if (drv != null)
                {
                    var en = shown[(int)drv["h_k"]];
                    // Element mode opens only for a spec row whose check has finished; any other
                    // double-click acts like the Show command.
                    if (en.Issue == null && checks.ContainsKey(en.Group))
                    {
                        curSpec = en.Group;
                        mode = Mode.Elems;
                        ShowEntries();
                        return;
                    }
                }
            }
            OnShow(null, null);
        }

        /// <summary>
        /// curSpec is kept, and the entry list is rebuilt from the current filter.
        /// </summary>
        void OnBack(object s, RoutedEventArgs e) { mode = Mode.Entries; ShowEntries(); }

        /// <summary>
        /// Failing elements of curSpec in check order; FillElems and ShowElemDetail both index this
        /// list, so its order must stay stable.
        /// </summary>
        List<SpElemCheck> BadElems()
        {
            return checks.TryGetValue(curSpec, out var cs)
                ? cs.Where(x => x.Problems > 0).ToList()
                : new List<SpElemCheck>();
        }

        void FillElems()
        {
            issuesT = new AgrTable("t", "Элемент", typeof(string), "n", "Нарушений", typeof(int), "w", "Какие", typeof(string), "h_k", "", typeof(int), "h_st", "", typeof(string));
            issuesT.Widths["t"] = "*"; issuesT.Widths["n"] = 90;
            var bad = BadElems();
            string flt = (issueFilter.Text ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < bad.Count; i++)
            {
                var e = bad[i];
                // The filter skips rows but h_k keeps the unfiltered index i, so a filtered row
                // still points at the right element in BadElems.
                if (flt.Length > 0 && !e.Name.ToLowerInvariant().Contains(flt)) continue;
                issuesT.Add(ShortName(e.Name), e.Problems,
                            string.Join(", ", e.Results.Where(r => r.Status != "ok").Select(r => r.Req.Prop)), i, "error");
            }
            issuesGrid.Columns.Clear();
            Bind(issuesGrid, issuesT);
        }

        void ShowElemDetail()
        {
            var drv = issuesGrid.SelectedItem as DataRowView;
            if (drv == null) return;
            var e = BadElems()[(int)drv["h_k"]];
            var doc = Doc();
            doc.Blocks.Add(P(R(ShortName(e.Name), Light, true, 15), R("  ·  " + e.Hit.Model.Title, Muted, false, 12)));
            doc.Blocks.Add(Tbl(new[] { 1.5, 1.4, 1.6 }, e.Results.Where(r => r.Status != "ok").Select(r => new Inline[]
            {
                R(r.Param, Light, true), R(r.Value.Length > 0 ? r.Value : "—", Muted),
                R(" " + r.Problem + " ", Bad, true, 12, BadBg),
            })));
            detailRich.Document = doc;
        }

        /// <summary>
        /// Collects the Revit hits for the selected grid rows according to mode and section, then
        /// runs the action inside api.Run with them.
        /// </summary>
        void WithHits(Action<UIApplication, List<SpHit>> act)
        {
            if (curRule == null) return;
            // Uses every selected row, so one command can apply to several issues at once.
            var rows = issuesGrid.SelectedItems.OfType<DataRowView>().Select(v => (int)v["h_k"]).ToList();
            if (rows.Count == 0) { Status("Выберите ошибку в таблице"); return; }
            if (mode == Mode.Elems)
            {
                var bad = BadElems();
                var hl = rows.Select(k => bad[k].Hit).ToList();
                api.Run(app => act(app, hl));
                return;
            }
            var list = rows.Select(k => shown[k]).ToList();
            if (cat == "Площади")   // хит = помещения и зоны, вошедшие в показатель
            {
                if (tepIn == null) { Status("ТЭП по модели ещё собирается"); return; }
                // For area rows the hits are the spaces and zones that make up the selected
                // indicators, not elements named in the report.
                var keys = list.Select(x => ParseArea(x.Issue.Text).Key).Where(k => k.Length > 0).ToList();
                var spaces = tepIn.Spaces.Where(sp => keys.Any(k => TepCollect.InIndicator(sp, k))).ToList();
                if (spaces.Count == 0) { Status("В модели нет помещений и зон, вошедших в этот показатель"); return; }
                api.Run(app =>
                {
                    var spaceHits = new List<SpHit>();
                    foreach (var sp in spaces)
                    {
                        Tuple<ModelInfo, ElementId> p;
                        // Spaces without a recorded model element are skipped.
                        if (!tepIn.Elements.TryGetValue(sp, out p)) continue;
                        var el = p.Item1.Doc.GetElement(p.Item2);
                        // Spaces from a linked model carry their link instance.
                        if (el != null) spaceHits.Add(new SpHit { Model = p.Item1, El = el, Link = p.Item1.Kind == "link" ? p.Item1.LinkInstance : null });
                    }
                    act(app, spaceHits);
                });
            }
            else if (cat == "Параметры")    // все найденные элементы с нарушениями
            {
                // Spec rows contribute the failing elements already found by CheckSpecs; issue
                // rows have their references looked up below.
                var hl = list.Where(x => x.Issue == null)
                             .SelectMany(x => checks.TryGetValue(x.Group, out var cs) ? cs.Where(y => y.Problems > 0).Select(y => y.Hit) : Enumerable.Empty<SpHit>()).ToList();
                var refs = list.Where(x => x.Issue != null).SelectMany(x => x.Issue.Refs.Select(r => Tuple.Create(r, x.Issue.Text))).ToList();
                api.Run(app =>
                {
                    foreach (var x in refs)
                    {
                        // Misses are looked up now and cached in hits, including null results, so
                        // the same lookup does not run twice.
                        if (!hits.TryGetValue(x.Item1.Key, out var h)) hits[x.Item1.Key] = h = rv.Find(x.Item1, x.Item2);
                        if (h != null) hl.Add(h);
                    }
                    if (hl.Count == 0) { Report("Элементы не найдены"); return; }
                    act(app, hl);
                });
            }
            else
            {
                var refs = list.SelectMany(x => x.Issue.Refs.Select(r => Tuple.Create(r, x.Issue.Text))).ToList();
                api.Run(app =>
                {
                    var found = new List<SpHit>();
                    foreach (var x in refs)
                    {
                        if (!hits.TryGetValue(x.Item1.Key, out var h)) hits[x.Item1.Key] = h = rv.Find(x.Item1, x.Item2);
                        // The same element in the same model is added once, even when several
                        // selected issues name it.
                        if (h != null && !found.Any(z => z.El.Id == h.El.Id && ReferenceEquals(z.Model, h.Model))) found.Add(h);
                    }
                    if (found.Count == 0) { Report("Элементы не найдены в открытых моделях"); return; }
                    act(app, found);
                });
            }
        }

        /// <summary>
        /// Posts a status line through the dispatcher, because the commands call it from inside
        /// api.Run.
        /// </summary>
        void Report(string text) { Dispatcher.BeginInvoke((Action)(() => Status(text))); }

        void OnShow(object s, RoutedEventArgs e)
        {
            WithHits((app, list) => Report(rv.Show(list)));
        }

        /// <summary>
        /// Accepts a comma or a point as the decimal mark: "12,5" gives 12.5. Empty, unparsable or
        /// negative input falls back to 500.
        /// </summary>
        double CropMargin()
        {
            double v;
            return double.TryParse(marginBox.Text.Replace(",", "."), NumberStyles.Float, Inv, out v) && v >= 0 ? v : 500;
        }

        void OnShow3D(object s, RoutedEventArgs e)
        {
            double mm = CropMargin();
            WithHits((app, list) => Report(rv.Show3D(list, mm)));
        }

        void OnHighlight(object s, RoutedEventArgs e)
        {
            WithHits((app, list) => Report(rv.Highlight(list, new Autodesk.Revit.DB.Color(230, 40, 30))));
        }

        void OnClearHighlight(object s, RoutedEventArgs e)
        {
            api.Run(app => Report(rv.ClearHighlight()));
        }

        /// <summary>
        /// Moves the selection by d, clamped to the grid: from no selection (-1), a step of +1
        /// selects row 0. The new row is then shown in the model at once.
        /// </summary>
        void Step(int d)
        {
            if (issuesGrid.Items.Count == 0) return;
            issuesGrid.SelectedIndex = Math.Max(0, Math.Min(issuesGrid.Items.Count - 1, issuesGrid.SelectedIndex + d));
            issuesGrid.ScrollIntoView(issuesGrid.SelectedItem);
            OnShow(null, null);
        }

        void OnPrev(object s, RoutedEventArgs e) { Step(-1); }
        void OnNext(object s, RoutedEventArgs e) { Step(1); }

        void OnXlsx(object s, RoutedEventArgs e)
        {
            if (rep == null) return;
            var t = new AgrTable("cat", "Раздел", typeof(string), "rule", "Проверка", typeof(string),
                                 "text", "Ошибка", typeof(string), "els", "Элементы", typeof(string),
                                 "ids", "ElementId", typeof(string), "guids", "IFC GlobalId", typeof(string),
                                 "found", "В Revit", typeof(string), "h_st", "", typeof(string));
            // Exports one row per entry. Spec rows have no references, so their element columns
            // stay empty.
            foreach (var en in entries)
            {
                var iss = en.Issue;
                if (iss == null)
                    t.Add(en.Cat, en.Rule.Name, en.Group.Title, "", "", "", "", "", "error");
                else
                    t.Add(en.Cat, en.Rule.Name, iss.Text,
                          string.Join("\n", iss.Refs.Select(x => x.Name)),
                          string.Join("\n", iss.Refs.Select(x => x.RevitId > 0 ? x.RevitId.ToString() : "")),
                          string.Join("\n", iss.Refs.Select(x => x.Guid)),
                          Found(iss), "error");
            }
            // спецификация: по элементам и параметрам, с конкретными значениями
            var sheets = new List<Report.Sheet> { SheetOf("Ошибки", t) };
            // The per-element sheet is added only when some specification has already been checked
            // in the model.
            if (checks.Count > 0)
            {
                var ts = new AgrTable("spec", "Спецификация", typeof(string), "el", "Элемент", typeof(string),
                                      "model", "Модель", typeof(string), "par", "Параметр Revit", typeof(string),
                                      "val", "Значение", typeof(string), "res", "Нарушение", typeof(string), "h_st", "", typeof(string));
                foreach (var kv in checks)
                    foreach (var y in kv.Value.Where(y => y.Problems > 0))
                        foreach (var r in y.Results.Where(r => r.Status != "ok"))
                            ts.Add(kv.Key.Title, y.Name, y.Hit.Model.Title, r.Param, r.Value, r.Problem, "error");
                sheets.Add(SheetOf("Параметры", ts));
            }
            SaveXlsx("Анализ_СтроимПросто.xlsx", sheets);
        }
    }
}
