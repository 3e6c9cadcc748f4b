/*
 * Lets the user assign classifier codes and names to Revit model elements, grouped by IFC class,
 * family and type. A scan of the selection or of the whole model builds the groups. Each group is
 * matched against the loaded classifier and the user dictionary, and the result is shown in an
 * editable table whose hidden h_i column holds the group's index in groups. The user can fix rows
 * by typing a code or picking a candidate. Writing then stores the code and name parameters in one
 * transaction and learns manual choices into the dictionary, which is saved to the config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using WpfBinding = System.Windows.Data.Binding;

namespace IxtaTix
{
    // Окно: коды МССК элементов (стены, перекрытия, проёмы, лестницы, мебель…).
    // Элементы группируются по «класс IFC + семейство + тип»:
    // по каждой группе подбирается код классификатора и наименование.
    public partial class ElemCodesWindow : AgrWindow
    {
        private readonly Document doc;
        private List<MsskCode> cls;
        private Dictionary<string, string> userDict;
        private Mapping map;
        private AgrTable table;                         // строка = одна группа элементов
        private bool ready, quiet;

        /// <summary>
        /// Setup order matters: ready stays false until the end, so events raised while the
        /// controls are filled (such as OnMapChanged from FillMapCombo) do nothing, and LoadMap
        /// runs once explicitly afterwards.
        /// </summary>
        public ElemCodesWindow(UIApplication app)
        {
            InitializeComponent();
            Init(app);
            doc = app.ActiveUIDocument.Document;
            userDict = acfg.Map("elcodes_dict");
            FillMapCombo(mapCombo, "");
            chkOverwrite.IsChecked = acfg.B("elcodes_overwrite", false);
            chkOnlyEmpty.IsChecked = acfg.B("elcodes_only_empty", false);
            chkType.IsChecked = acfg.B("elcodes_type", true);
            // Selection access is wrapped so that any failure just leaves the "selection only" box
            // at its default; when it succeeds, the box is ticked only if something is already
            // selected.
            try { chkSel.IsChecked = app.ActiveUIDocument.Selection.GetElementIds().Count > 0; } catch (Exception) { }

            string clsPath = acfg.S("elcodes_cls", "");
            // A remembered classifier path is loaded without an error message; if it is missing or
            // unreadable, cls stays null and the built-in list is used instead.
            if (clsPath.Length > 0 && File.Exists(clsPath)) LoadCls(clsPath, quietErr: true);
            if (cls == null) UseBuiltin();

            ready = true;
            LoadMap();
            UpdateDictInfo();
        }

        /// <summary>
        /// Code and name parameter names are resolved per IFC class through the current mapping, so
        /// different classes may write to different parameters.
        /// </summary>
        private string PCode(string ifc) { return ParamFor(map, ifc, "RUS_MSSK_Element_Code"); }
        private string PName(string ifc) { return ParamFor(map, ifc, "RUS_MSSK_Element_Name"); }

        // ── маппинг ──
        private void OnMapBrowse(object s, System.Windows.RoutedEventArgs e) { BrowseMapping(mapCombo); }
        private void OnMapChanged(object s, System.Windows.RoutedEventArgs e) { if (ready) LoadMap(); }
        private void LoadMap()
        {
            string path = CurMapPath(mapCombo);
            map = TryLoadMapping(path);
            var classes = new[] { "IfcWall", "IfcSlab", "IfcDoor", "IfcWindow" };
            // Shows the parameter names for four sample classes; Distinct collapses them to one
            // name when the mapping gives every class the same parameter.
            paramInfo.Text = (path.Length > 0 && map == null ? "Маппинг не прочитан. " : "") + "Код → «" + string.Join("», «", classes.Select(PCode).Distinct()) + "», наименование → «" + string.Join("», «", classes.Select(PName).Distinct()) + "» (для каждого класса IFC — по маппингу)" + (map == null ? " · без маппинга: параметры с именами свойств" : "");
        }
        private void UseBuiltin()
        {
            cls = RoomCodesCore.BuiltinElements();
            clsInfo.Text = "Встроенный: МССК 5.0, лист «Элементы» — " + cls.Count + " кодов (материалы не используются)";
        }
        /// <summary>
        /// On success the path is saved to the config so that the next window opens with it; on
        /// failure cls keeps its previous list.
        /// </summary>
        private void LoadCls(string path, bool quietErr = false)
        {
            try
            {
                cls = RoomCodesCore.LoadElementsXlsx(path);
                clsInfo.Text = Path.GetFileName(path) + ", лист «Элементы» — " + cls.Count + " кодов";
                clsInfo.ToolTip = path;
                acfg.Set("elcodes_cls", path); acfg.Save();
            }
            catch (Exception ex) { if (!quietErr) Msg("Не удалось прочитать классификатор: " + ex.Message); }
        }
        private void OnLoadCls(object s, System.Windows.RoutedEventArgs e)
        {
            var d = new OpenFileDialog { Title = "Классификатор МССК (XLSX)", Filter = "Excel (*.xlsx)|*.xlsx" };
            if (!d.ShowDialog(this).GetValueOrDefault()) return;
            LoadCls(d.FileName);
            // Re-matching is needed only when a scan has already produced groups, because the
            // matches depend on the classifier.
            if (groups.Count > 0) Rematch();
        }
        private void OnBuiltinCls(object s, System.Windows.RoutedEventArgs e)
        {
            UseBuiltin();
            // Clearing the stored path makes the next window start with the built-in classifier.
            clsInfo.ToolTip = null; acfg.Set("elcodes_cls", ""); acfg.Save();
            if (groups.Count > 0) Rematch();
        }
        private void UpdateDictInfo() { dictInfo.Text = "Словарь соответствий: " + userDict.Count + " записей (" + Path.Combine(Config.Dir, "agr.json") + ")"; }

        // ── группы элементов ──
        private class Grp
        {
            /// <summary>
            /// Norm is the normalized type name, or the family name when the type name is empty;
            /// together with Cls it forms the dictionary key when a manual choice is learned. Cur
            /// collects the distinct codes already present on the group's elements.
            /// </summary>
            public string Cls = "", Category = "", Family = "", Type = "", Norm = "";
            public List<Element> Els = new List<Element>();
            public HashSet<string> Cur = new HashSet<string>();
            public List<CodeMatch> Matches = new List<CodeMatch>();
            public string Title { get { return Family.Length > 0 && Type.Length > 0 ? Family + " : " + Type : Family + Type; } }
        }
        private List<Grp> groups = new List<Grp>();

        private void OnFind(object s, System.Windows.RoutedEventArgs e)
        {
            Status("Сбор элементов…", 0.2);
            IEnumerable<Element> els;
            // Null lookups are dropped, because a selected id may not resolve to an element.
            if (chkSel.IsChecked.GetValueOrDefault()) els = uiapp.ActiveUIDocument.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(x => x != null);
            else els = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();
            var byKey = new Dictionary<string, Grp>();
            var cache = new Dictionary<long, object>();
            foreach (var el in els)
            {
                try
                {
                    // Elements without a category, view-specific elements and element types are
                    // skipped; the cache is shared across the whole loop for IFC class resolution.
                    if (el.Category == null || el.ViewSpecific || el is ElementType) continue;
                    string ifcClass;
                    if (!Extract.ResolveIfcClass(doc, el, cache, cfg.CategoryMap, out ifcClass, out _)) continue;
                    string clsUpper = ifcClass.ToUpperInvariant();
                    // Spatial and project-structure classes are excluded, so only physical
                    // elements are coded.
                    if (clsUpper == "IFCSPACE" || clsUpper == "IFCBUILDINGSTOREY" || clsUpper == "IFCSITE" || clsUpper == "IFCBUILDING" || clsUpper == "IFCPROJECT") continue;
                    string cur = Str(el, PCode(ifcClass));
                    // With "only empty" ticked, elements that already have a code never enter a
                    // group.
                    if (chkOnlyEmpty.IsChecked.GetValueOrDefault() && cur.Length > 0) continue;
                    var tid = el.GetTypeId();
                    var et = tid != null && tid != ElementId.InvalidElementId ? doc.GetElement(tid) : null;
                    string family = Extract.BipStr(el, "ELEM_FAMILY_PARAM"), typeName = (et != null ? et.Name : null) ?? "";
                    // When the instance has no family parameter value, the family name is taken
                    // from its type if that lookup succeeds.
                    if (family.Length == 0 && et is ElementType) { try { family = ((ElementType)et).FamilyName; } catch (Exception) { } }
                    // Elements of the same IFC class, family and type share one group and
                    // therefore one row; for example, IfcWall|Basic Wall|Brick 250 collects every
                    // wall of that type.
                    var key = clsUpper + "|" + family + "|" + typeName;
                    Grp g; if (!byKey.TryGetValue(key, out g)) byKey[key] = g = new Grp { Cls = ifcClass, Category = el.Category.Name, Family = family, Type = typeName, Norm = RoomCodesCore.Normalize(typeName.Length > 0 ? typeName : family) };
                    g.Els.Add(el);
                    if (cur.Length > 0) g.Cur.Add(cur);
                }
                catch (Exception) { }
            }
            // Rows are sorted by category and then by title, and h_i indexes this order, so groups
            // must not be reordered without rebuilding the table.
            groups = byKey.Values.OrderBy(g => g.Category, StringComparer.CurrentCultureIgnoreCase).ThenBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            Rematch();
            Status("Элементов: " + groups.Sum(g => g.Els.Count) + ", типов: " + groups.Count, 1);
        }
        private void Rematch()
        {
            // Type, family and category names are all offered to the matcher; Fill treats the
            // first match as the best.
            foreach (var g in groups) g.Matches = RoomCodesCore.MatchElement(new[] { g.Type, g.Family, g.Category }, g.Cls, cls, userDict, 12);
            Fill();
        }

        /// <summary>
        /// For example, 90 gives ok, 75 gives warning and 50 gives error.
        /// </summary>
        private static string StatusOf(int score) { return score >= 88 ? "ok" : score >= 62 ? "warning" : "error"; }

        /// <summary>
        /// Rebuilds the table from scratch on every call. The row's checkbox is ticked only for
        /// scores of 88 or more, and the code and name are filled only from 62 upward. So a 75 %
        /// match appears with a code but unticked, and a 50 % match appears with an empty code.
        /// </summary>
        private void Fill()
        {
            table = new AgrTable("on", "✓", typeof(bool), "name", "Семейство : тип", typeof(string), "cat", "Категория", typeof(string), "ifc", "Класс IFC", typeof(string),
                "cnt", "Кол-во", typeof(int), "code", "Код МССК", typeof(string), "mssk", "Наименование МССК", typeof(string), "pct", "Совпадение", typeof(string), "cur", "Сейчас в модели", typeof(string), "state", "Результат", typeof(string),
                "h_i", "", typeof(int), "h_st", "", typeof(string));
            table.Editable.Add("on"); table.Editable.Add("code");
            table.Widths["on"] = 40; table.Widths["name"] = "*"; table.Widths["cat"] = 130; table.Widths["ifc"] = 140; table.Widths["cnt"] = 72;
            table.Widths["code"] = 130; table.Widths["mssk"] = 240; table.Widths["pct"] = 110; table.Widths["cur"] = 130; table.Widths["state"] = 160;
            // quiet stops OnCellChanged from reacting while rows are added; the handler is
            // attached to the new DataTable only after filling.
            quiet = true;
            for (int i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                var best = g.Matches.FirstOrDefault();
                int score = best != null ? best.Score : 0;
                string code = best != null && score >= 62 ? best.Item.Code : "", name = best != null && score >= 62 ? best.Item.Name : "";
                table.Add(best != null && score >= 88, g.Title, g.Category, g.Cls, g.Els.Count, code, name,
                    best == null ? "—" : score + " %" + (best.Source == "словарь" ? " · словарь" : ""), string.Join(", ", g.Cur), "", i, best == null ? "error" : StatusOf(score));
            }
            quiet = false;
            table.Dt.ColumnChanged += OnCellChanged;
            Bind(grid, table);
            ApplyFilter();
            btnWrite.IsEnabled = groups.Count > 0;
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            if (table == null) return;
            int ok = 0, warn = 0, none = 0;
            // Anything other than ok or warning, including an empty status, is counted as not
            // found.
            foreach (DataRow r in table.Dt.Rows) { string s = Convert.ToString(r["h_st"], Inv); if (s == "ok") ok++; else if (s == "warning") warn++; else none++; }
            summary.Text = "Типов: " + table.Dt.Rows.Count + " · уверенно: " + ok + " · проверить: " + warn + " · не найдено: " + none + " · элементов: " + groups.Sum(g => g.Els.Count);
            fOk.Content = "Уверенно " + ok; fCheck.Content = "Проверить " + warn; fNone.Content = "Не найдено " + none;
        }

        /// <summary>
        /// Normalizes a hand-typed code: whitespace is collapsed, the code is trimmed and
        /// uppercased, and the prefix is added when missing. For example, " 01   02 " becomes "ЭЛ
        /// 01 02". An exact match then fills the name and ticks the row. An unknown code leaves the
        /// row unticked with error status.
        /// </summary>
        private void OnCellChanged(object s, DataColumnChangeEventArgs e)
        {
            if (quiet || e.Column.ColumnName != "code") return;
            // Setting quiet prevents the assignments to the same row below from re-entering this
            // handler.
            quiet = true;
            try
            {
                var r = e.Row;
                string code = System.Text.RegularExpressions.Regex.Replace(Convert.ToString(r["code"], Inv) ?? "", @"\s+", " ").Trim().ToUpperInvariant();
                if (code.Length > 0 && !code.StartsWith("ЭЛ", StringComparison.Ordinal)) code = "ЭЛ " + code;
                var mc = cls.FirstOrDefault(c => c.Code == code);
                r["code"] = code; r["mssk"] = (mc != null ? mc.Name : null) ?? (code.Length > 0 ? "нет в классификаторе" : "");
                r["pct"] = "вручную"; r["on"] = mc != null; r["h_st"] = mc != null ? "ok" : "error";
                UpdateSummary();
            }
            finally { quiet = false; }
        }
        /// <summary>
        /// quiet is set so that the code assignment does not trigger OnCellChanged's normalization
        /// and lookup.
        /// </summary>
        private void Assign(DataRow r, MsskCode c)
        {
            quiet = true; r["code"] = c.Code; r["mssk"] = c.Name; r["pct"] = "вручную"; r["on"] = true; r["h_st"] = "ok"; quiet = false;
        }

        // ── фильтр ──
        private void OnFilter(object s, System.Windows.RoutedEventArgs e) { if (ready) ApplyFilter(); }
        private void ApplyFilter()
        {
            if (table == null) return;
            // The ok, check and not-found filters are checked in that order, and the first ticked
            // one wins; with none ticked the filter is empty and all rows show.
            string f = fOk.IsChecked.GetValueOrDefault() ? "ok" : fCheck.IsChecked.GetValueOrDefault() ? "warning" : fNone.IsChecked.GetValueOrDefault() ? "error" : "";
            table.Dt.DefaultView.RowFilter = f.Length == 0 ? "" : "h_st = '" + f + "'";
        }
        private List<DataRow> SelRows() { return grid.SelectedItems.OfType<DataRowView>().Select(v => v.Row).ToList(); }
        private static bool ToBool(object v) { return v is bool && (bool)v; }

        // ── ручной выбор кода ──
        private void OnRowSelected(object s, SelectionChangedEventArgs e)
        {
            var rows = SelRows();
            // While the search box has text, the search results stay in the list instead of being
            // replaced by the row's own matches.
            if (rows.Count == 0 || searchBox.Text.Trim().Length > 0) { if (rows.Count == 0) candList.ItemsSource = null; return; }
            ShowCands(groups[(int)rows[0]["h_i"]].Matches);
        }
        public class Cand
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public string Pct { get; set; }
            public System.Windows.Media.Brush PctBrush { get; set; }
        }
        /// <summary>
        /// The brushes are frozen so that the shared static instances cannot be modified.
        /// </summary>
        private static readonly System.Windows.Media.Brush BrOk = FrozenBrush(143, 214, 143), BrWarn = FrozenBrush(243, 197, 83), BrBad = FrozenBrush(255, 143, 122);
        private static System.Windows.Media.Brush FrozenBrush(byte r, byte g, byte b) { var q = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b)); q.Freeze(); return q; }
        private void ShowCands(List<CodeMatch> matches)
        {
            // Dictionary hits are labelled and shown green. Matches from the "код" and "есть в
            // имени" sources show no percentage. Other matches are colored by the same 88/62
            // thresholds as the table.
            candList.ItemsSource = matches.Select(m => new Cand { Code = m.Item.Code + (m.Item.Ifc.Length > 0 ? "  ·  " + m.Item.Ifc : ""), Name = m.Item.Name,
                Pct = m.Source == "словарь" ? "словарь" : (m.Source == "код" || m.Source == "есть в имени" ? "" : m.Score + " %"),
                PctBrush = m.Source == "словарь" || m.Score >= 88 ? BrOk : m.Score >= 62 ? BrWarn : BrBad }).ToList();
        }
        private void OnSearch(object s, TextChangedEventArgs e)
        {
            if (!ready) return;
            string q = searchBox.Text.Trim();
            // An empty query restores the candidates of the selected row; OnRowSelected does not
            // use its arguments.
            if (q.Length == 0) { OnRowSelected(null, null); return; }
            var rows = SelRows();
            string ifc = rows.Count > 0 ? groups[(int)rows[0]["h_i"]].Cls : "";
            // LINQ's OrderBy is stable, so codes for the selected row's IFC class move to the top
            // and keep their search order before the list is cut to 30.
            var ranked = RoomCodesCore.Search(q, false, cls, 60).OrderBy(m => string.Equals(m.Item.Ifc, ifc, StringComparison.OrdinalIgnoreCase) ? 0 : 1).Take(30).ToList();
            ShowCands(ranked);
        }
        private void OnPickCandidate(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            var c = candList.SelectedItem as Cand;
            if (c == null) return;
            // Cand.Code may carry the IFC class after the separator, so only the part before it is
            // looked up.
            string code = c.Code.Split(new[] { "  ·  " }, StringSplitOptions.None)[0];
            var mc = cls.FirstOrDefault(x => x.Code == code);
            var rows = SelRows();
            if (mc == null || rows.Count == 0) { Status("Выделите строки слева, затем дважды щёлкните вариант", null); return; }
            foreach (var r in rows) Assign(r, mc);
            UpdateSummary();
            Status("Назначено «" + mc.Code + " " + mc.Name + "» строкам: " + rows.Count, null);
        }

        private void OnSelectRevit(object s, System.Windows.RoutedEventArgs e)
        {
            SelectInRevit(SelRows().SelectMany(r => groups[(int)r["h_i"]].Els).Select(el => Rvt.Id(el)).ToList());
        }

        // ── запись ──
        private void OnWrite(object s, System.Windows.RoutedEventArgs e)
        {
            if (table == null) return;
            // Commits any pending cell edit so that a code still being typed is included in the
            // rows read below.
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            var rows = table.Dt.Rows.Cast<DataRow>().Where(r => ToBool(r["on"]) && Convert.ToString(r["code"], Inv).Length > 0).ToList();
            if (rows.Count == 0) { Msg("Нет отмеченных строк с кодом."); return; }
            bool overwrite = chkOverwrite.IsChecked.GetValueOrDefault(), byType = chkType.IsChecked.GetValueOrDefault();
            acfg.Set("elcodes_overwrite", overwrite); acfg.Set("elcodes_only_empty", chkOnlyEmpty.IsChecked.GetValueOrDefault()); acfg.Set("elcodes_type", byType);
            RememberMapping(mapCombo);
            int nEls = rows.Sum(r => groups[(int)r["h_i"]].Els.Count);
            if (!Ask("Записать коды МССК в " + nEls + " элементов (" + rows.Count + " типов)?" + (overwrite ? "\nЗаполненные значения будут перезаписаны." : "\nУже заполненные коды не меняются."))) return;
            int written = 0, kept = 0, failed = 0; var reasons = new Dictionary<string, int>(); var pickedTypes = new HashSet<long>();
            // All writes happen in one transaction, which is committed after every row has been
            // processed.
            using (var tx = new Transaction(doc, "PELRANO: коды МССК элементов"))
            {
                tx.Start();
                foreach (var r in rows)
                {
                    var g = groups[(int)r["h_i"]];
                    string code = Convert.ToString(r["code"], Inv), name = Convert.ToString(r["mssk"], Inv);
                    string pCode = PCode(g.Cls), pName = PName(g.Cls);
                    int writtenRow = 0, keptRow = 0, failRow = 0;
                    foreach (var el in g.Els)
                    {
                        Element target = el;
                        // у экземпляра нет параметра, а у типа есть — пишем на тип (каждый тип один раз)
                        if (Find(el, pCode) == null && byType)
                        {
                            var tid = el.GetTypeId();
                            var et = tid != null && tid != ElementId.InvalidElementId ? doc.GetElement(tid) : null;
                            if (et != null && Find(et, pCode) != null) { target = et; if (!pickedTypes.Add(Rvt.Id(et))) { writtenRow++; continue; } }
                        }
                        string cur = Str(target, pCode);
                        // A different existing value is kept unless overwrite is on; an equal
                        // value is written again and counted as written.
                        if (cur.Length > 0 && cur != code && !overwrite) { keptRow++; continue; }
                        // The name is written only when it holds a real classifier name, not empty
                        // and not the "not in classifier" placeholder. Each setter returns a
                        // reason string on failure and null otherwise.
                        string whyCode = SetStr(target, pCode, code), whyName = name.Length > 0 && name != "нет в классификаторе" ? SetStr(target, pName, name) : null;
                        if (whyCode == null && whyName == null) writtenRow++;
                        else { failRow++; foreach (var why in new[] { whyCode, whyName }.Where(x => x != null)) { int v; reasons[why] = reasons.TryGetValue(why, out v) ? v + 1 : 1; } }
                    }
                    written += writtenRow; kept += keptRow; failed += failRow;
                    r["state"] = "записано " + writtenRow + (keptRow > 0 ? ", оставлено " + keptRow : "") + (failRow > 0 ? ", ошибок " + failRow : "");
                    // Rows chosen by hand are learned into the dictionary under the class and
                    // normalized name; a later scan can then match other groups with the same key.
                    if (Convert.ToString(r["pct"], Inv) == "вручную") userDict[RoomCodesCore.ElemKey(g.Cls, g.Norm)] = code;
                }
                tx.Commit();
            }
            // The dictionary is stored with object values, as the config setter receives them
            // here.
            acfg.Set("elcodes_dict", userDict.ToDictionary(k => k.Key, k => (object)k.Value)); acfg.Save();
            UpdateDictInfo();
            string res = "Записано: " + written + " · оставлено (код уже был): " + kept + " · не удалось: " + failed;
            Status(res, null);
            // Only the 12 most frequent failure reasons are listed.
            if (reasons.Count > 0) Msg(res + "\n\nПричины:\n" + string.Join("\n", reasons.OrderByDescending(kv => kv.Value).Take(12).Select(kv => "• " + kv.Key + " — " + kv.Value)));
        }

        private void OnClearDict(object s, System.Windows.RoutedEventArgs e)
        {
            if (userDict.Count == 0 || !Ask("Очистить словарь (" + userDict.Count + " записей)?")) return;
            userDict.Clear(); acfg.Set("elcodes_dict", new Dictionary<string, object>()); acfg.Save(); UpdateDictInfo();
            // Re-matching after clearing removes dictionary hits from the current rows.
            if (groups.Count > 0) Rematch();
        }

        private void OnXlsx(object s, System.Windows.RoutedEventArgs e)
        {
            if (table == null) return;
            // Exports the current table, so rows hidden by the status filter are exported from the
            // same DataTable as the visible ones.
            var sheets = new List<Report.Sheet> { SheetOf("Коды МССК элементов", table) };
            SaveXlsx("Коды_МССК_элементов.xlsx", sheets);
        }
    }
}
