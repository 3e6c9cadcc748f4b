/*
 * Lists every non-template plan view that has a level, proposes a new name for each from a
 * template filled with level, type, area scheme and current name, and renames the checked ones.
 * Collect snapshots the plans once into all; Fill and Recalc turn that snapshot into the table,
 * and UpdateRows recounts it. The ready flag keeps control events from acting before Collect has
 * run. OnRun applies every rename inside one transaction. Names first go to temporary values, so
 * plans can swap names without a false clash.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IxtaTix
{
    /// <summary>Переименование планов этажей/потолков/несущих/зон по имени уровня.</summary>
    public partial class LevelPlansWindow : AgrWindow
    {
        readonly Document doc;
        readonly List<Row> all = new List<Row>();
        /// <summary>
        /// Ids of the elements selected in the project when the window opened; used for
        /// pre-checking rows and for the only-selected filter.
        /// </summary>
        readonly HashSet<long> selected = new HashSet<long>();
        AgrTable table;
        /// <summary>
        /// Stays false until Collect finishes, so OnFill and OnRecalc ignore events raised while
        /// controls are set up, such as the IsChecked assignment below.
        /// </summary>
        bool ready;

        public LevelPlansWindow(UIApplication app)
        {
            InitializeComponent();
            Init(app);
            doc = app.ActiveUIDocument.Document;

            // If reading the selection throws, selected stays empty and no row gets pre-checked.
            try
            {
                foreach (ElementId id in app.ActiveUIDocument.Selection.GetElementIds())
                    selected.Add(Rvt.Id(id));
            }
            catch { }

            // The template and level-name source saved by OnRun come back here; defaults are the
            // level placeholder and the IFC source.
            tplBox.Text = acfg.S("plans_tpl", "{Уровень}");
            srcName.IsChecked = acfg.S("plans_src", "ifc") == "name";

            Collect();
            ready = true;
            Fill();
        }

        /// <summary>
        /// Snapshot of one plan; level names and scheme are read once in Collect, so later model
        /// changes only show after reopening.
        /// </summary>
        class Row { public ViewPlan View; public string Type; public string Level; public string LevelIfc; public string Scheme; }

        /// <summary>
        /// The title is shown in the Type column and also substituted for {Тип} in the template;
        /// view types other than the four listed fall back to the enum name.
        /// </summary>
        static string TypeTitle(ViewType t)
        {
            switch (t)
            {
                case ViewType.FloorPlan: return "Этаж";
                case ViewType.CeilingPlan: return "Потолок";
                case ViewType.EngineeringPlan: return "Несущие";
                case ViewType.AreaPlan: return "Зоны";
            }
            return t.ToString();
        }

        /// <summary>Имя уровня для IFC: параметр IFC_NAME или параметр с одним из распространённых имён.</summary>
        static string LevelIfcName(Level lv)
        {
            // The built-in value wins; otherwise the first non-blank of the listed parameters is
            // used, and an empty result makes NewName fall back to the plain level name.
            string v;

            // встроенный параметр IFC_NAME
            v = Extract.BipStr(lv, "IFC_NAME");
            if (v.Length > 0) return v;

            // …или параметр с одним из распространённых имён
            foreach (string n in new[] { "IfcName", "IFCName", "IFC_Name", "Имя IFC" })
            {
                v = Str(lv, n).Trim();
                if (v.Length > 0) return v;
            }

            return "";
        }

        /// <summary>
        /// Template views and plans without a level are skipped; an exception on one view drops
        /// only that view.
        /// </summary>
        void Collect()
        {
            foreach (ViewPlan v in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)))
            {
                try
                {
                    if (v.IsTemplate) continue;
                    Level lv = v.GenLevel;
                    if (lv == null) continue;

                    string scheme = "";
                    if (v.ViewType == ViewType.AreaPlan) { try { scheme = v.AreaScheme?.Name ?? ""; } catch { } }

                    all.Add(new Row
                    {
                        View = v,
                        Type = TypeTitle(v.ViewType),
                        Level = lv.Name,
                        LevelIfc = LevelIfcName(lv),
                        Scheme = scheme
                    });
                }
                catch { }
            }

            // Rows sort by level elevation, then ordinally by type title plus view name, so plans
            // on one level group by type.
            all.Sort((a, b) =>
            {
                int c = a.View.GenLevel.Elevation.CompareTo(b.View.GenLevel.Elevation);
                return c != 0 ? c : string.CompareOrdinal(a.Type + a.View.Name, b.Type + b.View.Name);
            });
        }

        /// <summary>
        /// Each type checkbox hides only its own plan type; the only-selected box further limits
        /// rows to ids in selected.
        /// </summary>
        bool Wants(Row r)
        {
            ViewType t = r.View.ViewType;
            if (t == ViewType.FloorPlan && chkFloor.IsChecked != true) return false;
            if (t == ViewType.CeilingPlan && chkCeiling.IsChecked != true) return false;
            if (t == ViewType.EngineeringPlan && chkStruct.IsChecked != true) return false;
            if (t == ViewType.AreaPlan && chkArea.IsChecked != true) return false;
            if (chkOnlySel.IsChecked == true && !selected.Contains(Rvt.Id(r.View))) return false;
            return true;
        }

        string NewName(Row r)
        {
            // The IFC name is used only when the IFC source is chosen and the level actually has
            // one.
            string lv = srcIfc.IsChecked == true && r.LevelIfc.Length > 0 ? r.LevelIfc : r.Level;

            string n = (tplBox.Text ?? "")
                .Replace("{Уровень}", lv)
                .Replace("{Тип}", r.Type)
                .Replace("{Схема}", r.Scheme)
                .Replace("{Имя}", r.View.Name);

            // лишние пробелы от пустых плейсхолдеров схлопываем
            return string.Join(" ", n.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        void OnFill(object s, RoutedEventArgs e) { if (ready) Fill(); }
        void OnRecalc(object s, RoutedEventArgs e) { if (ready) Recalc(); }

        /// <summary>
        /// Rebuilds the table from scratch, so manual edits, check marks and results are lost.
        /// Columns come as key, header, type triples; h_id holds the view id, h_st a row style key,
        /// and h_auto the last suggested name.
        /// </summary>
        void Fill()
        {
            table = new AgrTable(new object[]
            {
                "on", "✓", typeof(bool), "view", "Вид", typeof(string),
                "type", "Тип", typeof(string), "level", "Уровень", typeof(string),
                "ifc", "IfcName уровня", typeof(string), "newname", "Новое имя", typeof(string),
                "state", "Результат", typeof(string),
                "h_id", "", typeof(long), "h_st", "", typeof(string), "h_auto", "", typeof(string)
            });
            table.Editable.Add("on");
            table.Editable.Add("newname");
            table.Widths["on"] = 40;
            table.Widths["view"] = "*";
            table.Widths["newname"] = 260;
            table.Widths["state"] = 220;

            // если в диспетчере что-то выбрано — сразу виды отмечены
            bool preSel = all.Any(r => selected.Contains(Rvt.Id(r.View)));

            // If any selected view is among the collected plans, exactly the selected rows start
            // checked; otherwise every row starts unchecked.
            foreach (Row r in all.Where(Wants))
            {
                string suggested = NewName(r);

                table.Add(
                    preSel ? (object)selected.Contains(Rvt.Id(r.View)) : false,
                    r.View.Name, r.Type, r.Level, r.LevelIfc, suggested, "",
                    Rvt.Id(r.View), "", suggested);
            }

            Bind(grid, table);
            UpdateRows();

            if (!preSel)
                Status("В диспетчере проекта ничего не выбрано — отметьте виды в таблице (или «Отметить, где имя изменится»)");
        }

        /// <summary>Шаблон / источник уровня поменялись — перепредлагаем ещё не исправленные имена.</summary>
        void Recalc()
        {
            if (table == null) return;

            var byId = all.ToDictionary(r => Rvt.Id(r.View));

            foreach (DataRow k in table.Dt.Rows)
            {
                Row r;
                if (!byId.TryGetValue((long)k["h_id"], out r)) continue;

                bool edited = Convert.ToString(k["newname"], Inv) != Convert.ToString(k["h_auto"], Inv);
                string now = NewName(r);
                if (!edited) k["newname"] = now;
                k["h_auto"] = now;
            }
            UpdateRows();
        }

        void UpdateRows()
        {
            int changed = 0, same = 0;
            foreach (DataRow k in table.Dt.Rows)
            {
                bool unchanged = Convert.ToString(k["newname"], Inv) == Convert.ToString(k["view"], Inv);
                // Rows that already have a result keep the style OnRun gave them; others are muted
                // only when the proposed name equals the current one.
                if (Convert.ToString(k["state"], Inv).Length == 0)
                    k["h_st"] = unchanged ? "muted" : "";
                if (unchanged) same++; else changed++;
            }
            summary.Text = "Планов: " + table.Dt.Rows.Count + " · имя изменится: " + changed + " · уже совпадает: " + same;
        }

        void SetAll(Func<DataRow, bool> f)
        {
            if (table == null) return;
            foreach (DataRow k in table.Dt.Rows) k["on"] = f(k);
        }

        void OnCheckAll(object s, RoutedEventArgs e) => SetAll(r => true);
        void OnUncheckAll(object s, RoutedEventArgs e) => SetAll(r => false);
        /// <summary>
        /// Checks exactly the rows whose proposed name differs from the view's current name.
        /// </summary>
        void OnCheckChanged(object s, RoutedEventArgs e)
            => SetAll(r => Convert.ToString(r["newname"], Inv) != Convert.ToString(r["view"], Inv));

        void OnRun(object s, RoutedEventArgs e)
        {
            if (table == null) return;
            // Pushes a pending cell edit into the DataTable so the check marks and names read
            // below are current.
            grid.CommitEdit(DataGridEditingUnit.Row, true);

            var work = table.Dt.Rows.Cast<DataRow>().Where(r => (r["on"] is bool b && b)).ToList();
            if (work.Count == 0) { Msg("Отметьте планы, которые нужно переименовать."); return; }

            // Settings are saved only when at least one row is checked.
            acfg.Set("plans_tpl", tplBox.Text ?? "");
            acfg.Set("plans_src", srcName.IsChecked == true ? "name" : "ifc");
            acfg.Save();

            // уже занятые имена — отдельно по типу вида
            var taken = new Dictionary<ViewType, HashSet<string>>();
            // Lazily collects, once per view type, the names of non-template views of that type,
            // compared case-insensitively. The first call happens before the temporary renames, so
            // the sets hold the original names.
            HashSet<string> Taken(ViewType t)
            {
                HashSet<string> h;
                if (!taken.TryGetValue(t, out h))
                {
                    h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)))
                    {
                        try { if (!v.IsTemplate && v.ViewType == t) h.Add(v.Name); } catch { }
                    }
                    taken[t] = h;
                }
                return h;
            }

            int done = 0, fail = 0, skipped = 0;

            using (Transaction tx = new Transaction(doc, "PELRANO: планы по уровню"))
            {
                tx.Start();

                var list = new List<Tuple<DataRow, ViewPlan, string>>();

                foreach (DataRow k in work)
                {
                    ViewPlan v = doc.GetElement(Rvt.EId((long)k["h_id"])) as ViewPlan;
                    string name = (Convert.ToString(k["newname"], Inv) ?? "").Trim();

                    if (v == null)
                    {
                        k["state"] = "вид не найден";
                        k["h_st"] = "error";
                        fail++;
                        continue;
                    }
                    if (name.Length == 0)
                    {
                        k["state"] = "пустое имя — пропущено";
                        k["h_st"] = "warning";
                        skipped++;
                        continue;
                    }
                    // Only an exact, case-sensitive match counts as already named.
                    if (name == v.Name)
                    {
                        k["state"] = "уже так называется";
                        k["h_st"] = "muted";
                        skipped++;
                        continue;
                    }
                    // Freeing the plan's own current name lets another plan in this batch take it.
                    Taken(v.ViewType).Remove(v.Name);
                    list.Add(Tuple.Create(k, v, name));
                }

                // сначала — временные имена, чтобы обмен именами между планами не дал ложный «занято»
                foreach (var t in list)
                {
                    // The view id makes each temporary name distinct; a failure here is ignored
                    // and surfaces at the real rename.
                    try { t.Item2.Name = "~pelrano~" + Rvt.Id(t.Item2); } catch { }
                }

                foreach (var t in list)
                {
                    HashSet<string> h = Taken(t.Item2.ViewType);
                    string name = t.Item3, baseName = t.Item3;
                    int i = 2;
                    // A taken name gets a numeric suffix, e.g. "L1" taken gives "L1 (2)", then "L1
                    // (3)"; the chosen name is added to the set so later rows avoid it.
                    while (h.Contains(name)) { name = baseName + " (" + i + ")"; i++; }

                    try
                    {
                        t.Item2.Name = name;
                        h.Add(name);
                        t.Item1["state"] = name == baseName ? "переименован" : "переименован: «" + name + "» (имя было занято)";
                        t.Item1["h_st"] = name == baseName ? "ok" : "warning";
                        // Writing the new name into the view column makes UpdateRows count the row
                        // as matching.
                        t.Item1["view"] = name;
                        done++;
                    }
                    catch (Exception ex)
                    {
                        t.Item1["state"] = "ошибка: " + ex.Message;
                        t.Item1["h_st"] = "error";
                        fail++;
                    }
                }

                // при ошибке — вернуть виду прежнее имя вместо временного
                foreach (var t in list)
                {
                    if (Convert.ToString(t.Item1["h_st"], Inv) != "error") continue;
                    // If another plan took the old name meanwhile, the table shows the name kept.
                    try { t.Item2.Name = Convert.ToString(t.Item1["view"], Inv); } catch { t.Item1["view"] = t.Item2.Name; }
                }
                // All renames, temporary ones included, are committed together as one transaction.
                tx.Commit();
            }

            Status("Переименовано: " + done + (skipped > 0 ? " · пропущено: " + skipped : "") + (fail > 0 ? " · ошибок: " + fail : ""));
            UpdateRows();
        }

        void OnXlsx(object s, RoutedEventArgs e)
        {
            if (table == null) return;
            // Exports the current table rows, including results, as a single sheet.
            SaveXlsx("Планы_по_уровню.xlsx", new List<Report.Sheet> { SheetOf("Планы", table) });
        }
    }
}
