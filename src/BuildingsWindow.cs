/*
 * Builds a WPF window that assigns a building number and a section name to Revit elements and
 * writes them into the parameters returned by Target. OnFind drives the pipeline: Collect gathers
 * elements with their IFC class and bounding box, SplitByGeometry or a constant assigns buildings,
 * AssignSections picks a section source, and items are grouped into the groups list. Fill turns
 * each group into a table row whose hidden h_i column is the index into groups. OnWrite, OnSelect
 * and OnXlsx read the table and groups left by the last OnFind, so Find must run first; the map
 * field set by LoadMap drives every parameter-name lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IxtaTix
{
    /// <summary>Корпус и секция для элементов модели: значения пишутся в параметры RUS_Object и RUS_Object_Sub
    /// (имена — по маппингу, для каждого класса IFC свои, или свои для всей таблицы).
    /// Корпус: вся модель, по габаритам или по выбранным элементам. Секция: рабочий набор, область видимости,
    /// группа или формообразующий.</summary>
    public partial class BuildingsWindow : AgrWindow
    {
        /// <summary>
        /// Category names that count as site elements; model-wide collection skips them so terrain,
        /// roads and planting do not pull buildings together.
        /// </summary>
        static readonly string[] SiteCats = { "OST_Topography", "OST_Toposolid", "OST_Site", "OST_Planting",
            "OST_Roads", "OST_Parking", "OST_Entourage", "OST_SiteProperty", "OST_SitePropertyLineSegment",
            "OST_BuildingPad", "OST_HardscapeComponents", "OST_SiteSurface" };
        /// <summary>
        /// Matches the first run of digits in a section name and is used by SecValue when number
        /// extraction is on.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Digits = new System.Text.RegularExpressions.Regex(@"\d+");

        readonly Document doc;
        Mapping map;
        AgrTable table;
        /// <summary>
        /// Stays false until the constructor finishes, so a mapping-change event raised while the
        /// combo is being filled does not call LoadMap before settings are applied.
        /// </summary>
        bool ready;
        /// <summary>
        /// Numeric ids of the SiteCats categories that exist in this Revit version; names that
        /// Rvt.Bic cannot resolve are simply left out.
        /// </summary>
        readonly HashSet<long> siteCatIds = new HashSet<long>();
        /// <summary>
        /// Result of the last OnFind; row index i in the table equals the group index, and OnWrite
        /// and OnSelect rely on that.
        /// </summary>
        List<Group> groups = new List<Group>();

        public BuildingsWindow(UIApplication app)
        {
            InitializeComponent();
            Init(app);
            doc = app.ActiveUIDocument.Document;
            foreach (string c in SiteCats)
            {
                BuiltInCategory? bc = Rvt.Bic(c);
                if (bc.HasValue)
                    siteCatIds.Add((long)bc.Value);
            }
            // Filling the combo can fire OnMapChanged, which is ignored here because ready is
            // still false.
            FillMapCombo(mapCombo, "");
            chkOverwrite.IsChecked = acfg.B("bld_overwrite", false);
            chkNum.IsChecked = acfg.B("bld_num", true);
            // если в модели что-то выбрано — сразу предложить способ «по выбранным»
            try
            {
                if (app.ActiveUIDocument.Selection.GetElementIds().Count > 0)
                    bSel.IsChecked = true;
            }
            catch { }
            // LoadMap runs once explicitly after ready is set, so the initial mapping and target
            // names are shown.
            ready = true;
            LoadMap();
        }

        void OnMapBrowse(object s, RoutedEventArgs e) { BrowseMapping(mapCombo); }
        void OnMapChanged(object s, RoutedEventArgs e) { if (ready) LoadMap(); }

        void LoadMap()
        {
            string path = CurMapPath(mapCombo);
            map = TryLoadMapping(path);
            // These five classes serve as samples to list which parameter names the mapping
            // produces; the real per-element name is resolved later by Target for each element's
            // class.
            string[] cls = { "IfcSpace", "IfcWall", "IfcSlab", "IfcDoor", "IfcWindow" };
            List<string> objs = cls.Select(c => ParamFor(map, c, "RUS_Object")).Distinct().ToList();
            List<string> subs = cls.Select(c => ParamFor(map, c, "RUS_Object_Sub")).Distinct().ToList();
            FillTargets(objs, subs);
            paramInfo.Text = (path.Length > 0 && map == null ? "Маппинг не прочитан. " : "")
                + "«По маппингу»: RUS_Object → параметр «" + string.Join("», «", objs) + "»;  RUS_Object_Sub → «" + string.Join("», «", subs) + "»"
                + (map == null ? " (без маппинга — параметры с теми же именами)" : " (по маппингу, для каждого класса IFC — свой)");
        }

        void FillTargets(List<string> obj, List<string> sub)
        {
            // Only empty boxes are filled, so names the user typed survive a mapping change;
            // otherwise the saved name, then the first mapped name, then the default is used.
            if (ownObj.Text.Length == 0) ownObj.Text = acfg.S("bld_own_obj", obj.FirstOrDefault() ?? "RUS_Object");
            if (ownSub.Text.Length == 0) ownSub.Text = acfg.S("bld_own_sub", sub.FirstOrDefault() ?? "RUS_Object_Sub");
            if (acfg.B("bld_own", false)) rbOwn.IsChecked = true;
            OnTargetMode(null, null);
        }

        void OnTargetMode(object s, RoutedEventArgs e)
        {
            // Guards against the radio-button event arriving before the named text boxes exist.
            if (ownObj == null) return;
            ownObj.IsEnabled = ownSub.IsEnabled = rbOwn.IsChecked == true;
        }

        /// <summary>Имя параметра для записи корпуса/секции: либо общий для таблицы (свое имя), либо из маппинга по классу IFC.</summary>
        string Target(string cls, bool sub)
        {
            if (rbOwn.IsChecked == true)
            {
                // A blank own name falls through to the mapping, so clearing a box means "use the
                // mapping" for that parameter.
                string n = (sub ? ownSub.Text : ownObj.Text) ?? "";
                if (n.Trim().Length > 0) return n.Trim();
            }
            return ParamFor(map, cls, sub ? "RUS_Object_Sub" : "RUS_Object");
        }

        string SecValue(string name)
        {
            // Placeholder sources in parentheses, such as "(вне групп)", give an empty section so
            // nothing is written for them.
            if (string.IsNullOrEmpty(name) || name.StartsWith("(", StringComparison.Ordinal)) return "";
            if (chkNum.IsChecked != true) return name.Trim();
            var m = Digits.Match(name);
            // With number extraction on, "Секция 03" yields "03", then "3"; "Секция 000" becomes
            // "" after trimming and PadLeft restores "0". Names without digits are kept whole,
            // trimmed.
            return m.Success ? m.Value.TrimStart('0').PadLeft(1, '0') : name.Trim();
        }

        /// <summary>
        /// One model element with its IFC class, model bounding box, assigned building and section
        /// source.
        /// </summary>
        class Item
        {
            public Element El; public string Cls; public BoundingBoxXYZ Box;
            public string Bld = ""; public string Sec = ""; public string SecSrc = "";
        }
        /// <summary>
        /// Elements sharing the same building and section source; one table row.
        /// </summary>
        class Group
        {
            public string BldKey, SecKey, SecSrc;
            public List<Item> Items = new List<Item>();
        }

        List<Item> Collect(bool onlySel, out int skippedSite)
        {
            skippedSite = 0;
            var list = new List<Item>();
            // Shared cache passed to Extract.ResolveIfcClass across all elements of this run.
            var mem = new Dictionary<long, object>();
            IEnumerable<Element> src = onlySel
                ? uiapp.ActiveUIDocument.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(x => x != null).ToList()
                : new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();
            foreach (Element el in src)
            {
                try
                {
                    // View-specific elements, element types and elements without a category cannot
                    // carry a building and are skipped.
                    if (el.Category == null || el.ViewSpecific || el is ElementType) continue;
                    string cls, cat;
                    if (!Extract.ResolveIfcClass(doc, el, mem, cfg.CategoryMap, out cls, out cat)) continue;
                    if (cls.Equals("IfcSpace", StringComparison.OrdinalIgnoreCase))
                    {
                        var sp = el as SpatialElement;
                        // Unplaced or unbounded rooms and spaces have zero area and are left out.
                        if (sp != null && sp.Area <= 0) continue;
                    }
                    BoundingBoxXYZ bb = el.get_BoundingBox(null);
                    if (bb == null) continue;
                    // Site categories are only filtered in whole-model mode; an explicit selection
                    // is taken as given.
                    if (!onlySel && siteCatIds.Contains(Rvt.Id(el.Category.Id))) { skippedSite++; continue; }
                    list.Add(new Item { El = el, Cls = cls, Box = bb });
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Packs two cell indices into one key. Negative j is cast to uint so its sign bits do not
        /// spill into i. Example: i = 1, j = -1 gives 0x1_FFFFFFFF, and SplitByGeometry splits it back
        /// into 1 and -1.
        /// </summary>
        static long Key(int i, int j) { return ((long)i << 32) ^ (uint)j; }
        const double Cell = 6000.0 / 304.8; // шаг сетки 6 м (в футах)

        static void CellRange(Item it, out int i0, out int j0, out int i1, out int j1)
        {
            // Floor division keeps negative coordinates in the right cell: X = -1 ft gives cell
            // -1, not 0.
            i0 = (int)Math.Floor(it.Box.Min.X / Cell); j0 = (int)Math.Floor(it.Box.Min.Y / Cell);
            i1 = (int)Math.Floor(it.Box.Max.X / Cell); j1 = (int)Math.Floor(it.Box.Max.Y / Cell);
        }

        /// <summary>Корпуса по габаритам: клетки сетки под каждым элементом объединяются между собой и с восемью соседями,
        /// связные области клеток — корпуса. Элементы больше 50 клеток относятся к корпусу, только если попадают в один.</summary>
        void SplitByGeometry(List<Item> items, out int multi)
        {
            multi = 0;
            var parent = new Dictionary<long, long>();
            // Union-find root lookup with path halving: each visited node is pointed at its
            // grandparent, keeping chains short.
            long Find(long i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            Action<long, long> Union = (a, b) => { a = Find(a); b = Find(b); if (a != b) parent[a] = b; };

            var regular = new List<Item>();       // обычные элементы
            var oversized = new List<Item>();     // слишком крупные: к корпусу по попаданию
            foreach (Item it in items)
            {
                int i0, j0, i1, j1; CellRange(it, out i0, out j0, out i1, out j1);
                // A span of more than 50 cell steps (about 300 m) is not allowed to merge areas;
                // such items are resolved later by which component they overlap.
                if ((i1 - i0) > 50 || (j1 - j0) > 50) { oversized.Add(it); continue; }
                regular.Add(it);
                long k0 = Key(i0, j0);
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                    {
                        long k = Key(i, j);
                        if (!parent.ContainsKey(k)) parent[k] = k;
                        // Every cell under an item is joined to its first cell, so all cells of
                        // one item share a root.
                        Union(k0, k);
                    }
            }
            foreach (long k in parent.Keys.ToList())
            {
                // Inverse of Key: the arithmetic shift restores i, and the low 32 bits
                // reinterpreted as uint then int restore a negative j.
                int i = (int)(k >> 32), j = (int)(uint)(k & 0xffffffff);
                // Four forward neighbours are enough because union is symmetric: together with the
                // cells that see this one as their neighbour, all eight surrounding cells are
                // covered. Cells (0,0) and (1,1) merge through the diagonal.
                long[] nb = { Key(i + 1, j), Key(i, j + 1), Key(i + 1, j + 1), Key(i + 1, j - 1) };
                foreach (long n in nb)
                    if (parent.ContainsKey(n)) Union(k, n);
            }

            var byItem = new Dictionary<Item, long>();
            foreach (Item it in regular)
            {
                int i0, j0, i1, j1; CellRange(it, out i0, out j0, out i1, out j1);
                // любая клетка из его диапазона — все они в одном корпусе
                byItem[it] = Find(Key(i0, j0));
            }
            foreach (Item it in oversized)
            {
                int i0, j0, i1, j1; CellRange(it, out i0, out j0, out i1, out j1);
                var roots = new HashSet<long>();
                // Scanning stops as soon as two roots are found, since the outcome is already
                // "several buildings".
                for (int i = i0; i <= i1 && roots.Count < 2; i++)
                    for (int j = j0; j <= j1 && roots.Count < 2; j++)
                        if (parent.ContainsKey(Key(i, j))) roots.Add(Find(Key(i, j)));
                // Zero roots means the item lies over no regular cell; two or more means it
                // bridges buildings. Either way it gets a placeholder name and no number.
                if (roots.Count == 1) byItem[it] = roots.First();
                else { it.Bld = roots.Count == 0 ? "(вне корпусов)" : "(на несколько корпусов)"; multi++; }
            }

            // нумерация корпусов: полосами по X шириной 30 м, внутри полосы — по Y
            var clusters = byItem.GroupBy(kv => kv.Value)
                .Select(g => new { Key = g.Key, X = g.Average(kv => (kv.Key.Box.Min.X + kv.Key.Box.Max.X) / 2),
                    Y = g.Average(kv => (kv.Key.Box.Min.Y + kv.Key.Box.Max.Y) / 2) })
                .OrderBy(g => Math.Round(g.X / (30000.0 / 304.8))).ThenBy(g => g.Y).ToList();
            var nums = new Dictionary<long, string>();
            // Numbers start at 1 and follow the sorted order, written with the invariant culture.
            for (int i = 0; i < clusters.Count; i++) nums[clusters[i].Key] = (i + 1).ToString(Inv);
            foreach (KeyValuePair<Item, long> kv in byItem) kv.Key.Bld = nums[kv.Value];
        }

        /// <summary>Источник секции для каждого элемента: рабочий набор, группа верхнего уровня,
        /// область видимости или формообразующий, в габарит которого попадает центр элемента.</summary>
        void AssignSections(List<Item> items)
        {
            if (sNone.IsChecked == true) return;
            if (sWorkset.IsChecked == true)
            {
                if (!doc.IsWorkshared) { foreach (var it in items) it.SecSrc = "(модель без рабочих наборов)"; return; }
                WorksetTable wt = doc.GetWorksetTable();
                var worksetNames = new Dictionary<int, string>();
                foreach (var it in items)
                {
                    try
                    {
                        WorksetId w = it.El.WorksetId;
                        string name;
                        // Workset names are cached by integer id so each workset is looked up
                        // once.
                        if (!worksetNames.TryGetValue(w.IntegerValue, out name)) worksetNames[w.IntegerValue] = name = wt.GetWorkset(w).Name;
                        it.SecSrc = name;
                    }
                    catch { it.SecSrc = "(нет рабочего набора)"; }
                }
            }
            else if (sGroup.IsChecked == true)
            {
                foreach (var it in items)
                {
                    try
                    {
                        ElementId gid = it.El.GroupId;
                        Element g = gid != null && gid != ElementId.InvalidElementId ? doc.GetElement(gid) : null;
                        while (g != null && g.GroupId != null && g.GroupId != ElementId.InvalidElementId) g = doc.GetElement(g.GroupId);
                        it.SecSrc = g != null ? g.Name : "(вне групп)";
                    }
                    catch { it.SecSrc = "(вне групп)"; }
                }
            }
            else
            {
                // по области видимости или формообразующему: меньшие по объему габарита проверяются первыми
                BuiltInCategory topCat = sScope.IsChecked == true ? BuiltInCategory.OST_VolumeOfInterest : BuiltInCategory.OST_Mass;
                var tops = new List<Tuple<string, BoundingBoxXYZ, double>>();
                foreach (Element v in new FilteredElementCollector(doc).OfCategory(topCat).WhereElementIsNotElementType())
                {
                    BoundingBoxXYZ bb = v.get_BoundingBox(null);
                    if (bb == null) continue;
                    XYZ size = bb.Max - bb.Min;
                    // Z is clamped to 0.001 so flat boxes still get a non-zero volume and sort
                    // before larger ones.
                    tops.Add(Tuple.Create(v.Name, bb, Math.Abs(size.X * size.Y * Math.Max(size.Z, 0.001))));
                }
                // Sorting by volume makes FirstOrDefault pick the smallest box containing the
                // element centre, so a nested region wins over its parent.
                tops.Sort((a, b) => a.Item3.CompareTo(b.Item3));
                bool massMode = topCat == BuiltInCategory.OST_Mass;
                foreach (var it in items)
                {
                    XYZ c = (it.Box.Min + it.Box.Max) / 2.0;
                    var hit = tops.FirstOrDefault(b => c.X >= b.Item2.Min.X && c.X <= b.Item2.Max.X
                        && c.Y >= b.Item2.Min.Y && c.Y <= b.Item2.Max.Y
                        && (sScope.IsChecked == true || (c.Z >= b.Item2.Min.Z - 1.0 && c.Z <= b.Item2.Max.Z + 1.0)));
                    it.SecSrc = hit != null ? hit.Item1 : (massMode ? "(вне формообразующих)" : "(вне областей видимости)");
                }
            }
        }

        void OnFind(object s, RoutedEventArgs e)
        {
            bool onlySel = bSel.IsChecked == true;
            // Selection mode with nothing selected would produce an empty table, so the user is
            // told instead.
            if (onlySel && uiapp.ActiveUIDocument.Selection.GetElementIds().Count == 0)
            {
                Msg("Выберите элементы в модели и откройте инструмент снова (или выберите другой способ).");
                return;
            }
            btnFind.IsEnabled = false;
            Status("Сбор элементов…", 0.1);
            try
            {
                int skippedSite;
                List<Item> list = Collect(onlySel, out skippedSite);
                int multi = 0;
                if (bGeom.IsChecked == true)
                {
                    Status("Поиск корпусов…", 0.5);
                    SplitByGeometry(list, out multi);
                }
                else
                {
                    // Without geometric splitting every element goes into building 1.
                    foreach (var it in list) it.Bld = "1";
                }
                Status("Секции…", 0.7);
                AssignSections(list);
                groups = list.GroupBy(it => it.Bld + "\u0001" + it.SecSrc).Select(g => new Group
                {
                    BldKey = g.First().Bld, SecSrc = g.First().SecSrc, SecKey = g.First().SecSrc, Items = g.ToList()
                })
                .OrderBy(g => g.BldKey.StartsWith("(", StringComparison.Ordinal) ? 1 : 0).ThenBy(g => g.BldKey, TepCore.Natural)
                .ThenBy(g => g.SecSrc.StartsWith("(", StringComparison.Ordinal) ? 1 : 0).ThenBy(g => SecValue(g.SecSrc), TepCore.Natural)
                .ToList();
                Fill();
                int blds = groups.Select(g => g.BldKey).Where(k => !k.StartsWith("(", StringComparison.Ordinal)).Distinct().Count();
                summary.Text = "Элементов: " + list.Count + " · корпусов: " + blds + " · строк: " + groups.Count
                    + (skippedSite > 0 ? " · элементов участка пропущено: " + skippedSite : "")
                    + (multi > 0 ? " · не отнесены к одному корпусу: " + multi : "");
                // Reads the counts Fill just wrote, so Fill must run first.
                int nop = table.Dt.Rows.Cast<DataRow>().Sum(r => (int)r["nop"]);
                Status(nop > 0
                    ? "У " + nop + " элементов нет параметра корпуса или секции — они не заполнятся (см. столбец «Нет параметра»)"
                    : "Готово. Проверьте значения и нажмите «Записать».", 1);
            }
            catch (Exception ex)
            {
                Msg("Ошибка: " + ex.Message);
            }
            finally
            {
                btnFind.IsEnabled = true;
            }
        }

        void Fill()
        {
            // Columns are given as triples of name, header and type; h_i holds the groups index
            // and h_st the row style.
            table = new AgrTable(new object[] {
                "obj","Корпус (RUS_Object)",typeof(string), "sub","Секция (RUS_Object_Sub)",typeof(string),
                "src","Источник секции",typeof(string),
                "cnt","Элементов",typeof(int), "filled","Уже заполнено",typeof(int), "nop","Нет параметра",typeof(int),
                "cats","Категории",typeof(string), "state","Результат",typeof(string), "h_i","",typeof(int), "h_st","",typeof(string) });
            table.Editable.Add("obj"); table.Editable.Add("sub");
            table.Widths["obj"] = 170; table.Widths["sub"] = 190; table.Widths["cats"] = "*";
            bool secOn = sNone.IsChecked != true;
            for (int i = 0; i < groups.Count; i++)
            {
                Group g = groups[i];
                // An item counts as already filled if either target parameter has a value; the
                // section is considered only when a section source is chosen.
                int filled = g.Items.Count(it => Str(it.El, Target(it.Cls, false)).Length > 0 || (secOn && Str(it.El, Target(it.Cls, true)).Length > 0));
                int nop = g.Items.Count(it => Find(it.El, Target(it.Cls, false)) == null || (secOn && Find(it.El, Target(it.Cls, true)) == null));
                bool noBld = g.BldKey.StartsWith("(", StringComparison.Ordinal);   // "(на несколько корпусов)", "(вне корпусов)"
                // предупреждение: корпус не определен, нет параметра или по габаритам найден слишком мелкий корпус
                string st = noBld || nop > 0 || (g.Items.Count < 3 && bGeom.IsChecked == true) ? "warning" : "";
                // Rows with a placeholder building get an empty building cell, so only a value the
                // user types there is written.
                table.Add(noBld ? "" : g.BldKey, secOn ? SecValue(g.SecSrc) : "", secOn ? g.SecSrc : "—",
                    g.Items.Count, filled, nop,
                    string.Join(", ", g.Items.GroupBy(it => it.El.Category.Name).OrderByDescending(x => x.Count()).Take(6)
                        .Select(x => x.Key + " " + x.Count())),
                    noBld ? g.BldKey + " — не пишется" : "", i, st);
            }
            Bind(grid, table);
            btnWrite.IsEnabled = groups.Count > 0;
        }

        void OnWrite(object s, RoutedEventArgs e)
        {
            if (table == null) return;
            // Pushes an unfinished cell edit into the DataTable before it is read.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            bool overwrite = chkOverwrite.IsChecked == true;
            bool secOn = sNone.IsChecked != true;
            AgrConfig c = acfg;
            c.Set("bld_overwrite", overwrite); c.Set("bld_num", chkNum.IsChecked == true);
            RememberMapping(mapCombo);
            c.Set("bld_own", rbOwn.IsChecked == true);
            c.Set("bld_own_obj", ownObj.Text.Trim()); c.Set("bld_own_sub", ownSub.Text.Trim());
            // Settings are saved before the confirmation, so they persist even if the user
            // cancels.
            c.Save();
            string head = "Записать корпус" + (secOn ? " и секцию" : "") + " в " + groups.Sum(g => g.Items.Count) + " элементов?";
            head += overwrite ? "\n\nЗаполненные значения будут перезаписаны." : "\n\nУже заполненные значения не меняются.";
            if (!Ask(head)) return;
            int written = 0, kept = 0, failed = 0;
            var reasons = new Dictionary<string, int>();
            using (Transaction tr = new Transaction(doc, "PELRANO: корпуса и секции"))
            {
                tr.Start();
                foreach (DataRow row in table.Dt.Rows)
                {
                    Group g = groups[(int)row["h_i"]];
                    string obj = Convert.ToString(row["obj"], Inv).Trim();
                    string sub = secOn ? Convert.ToString(row["sub"], Inv).Trim() : "";
                    int writtenRow = 0, keptRow = 0, failRow = 0;
                    foreach (Item it in g.Items)
                    {
                        bool writtenCell = false, keptCell = false, failCell = false;
                        // Clearing a cell in the table leaves that parameter untouched, because
                        // empty values are skipped below.
                        foreach (var tg in new[] { Tuple.Create("RUS_Object", obj), Tuple.Create("RUS_Object_Sub", sub) })
                        {
                            if (tg.Item2.Length == 0) continue;
                            string tName = Target(it.Cls, tg.Item1 == "RUS_Object_Sub");
                            string cur = Str(it.El, tName);
                            // A parameter already holding the same value counts as written and is
                            // not set again.
                            if (cur == tg.Item2) { writtenCell = true; continue; }
                            if (cur.Length > 0 && !overwrite) { keptCell = true; continue; }
                            // SetStr returns null on success and a reason text otherwise;
                            // identical reasons are counted together for the final report.
                            string why = SetStr(it.El, tName, tg.Item2);
                            if (why == null) { writtenCell = true; continue; }
                            failCell = true;
                            reasons[why] = (reasons.TryGetValue(why, out int count) ? count : 0) + 1;
                        }
                        // Each element counts once: any failure makes it an error; kept only when
                        // nothing was written; an element with one value written and one kept
                        // counts as written.
                        if (failCell) failRow++; else if (keptCell && !writtenCell) keptRow++; else if (writtenCell) writtenRow++;
                    }
                    written += writtenRow; kept += keptRow; failed += failRow;
                    row["state"] = "записано " + writtenRow + (keptRow > 0 ? ", оставлено " + keptRow : "") + (failRow > 0 ? ", ошибок " + failRow : "");
                    row["h_st"] = failRow > 0 ? "error" : keptRow > 0 ? "warning" : "ok";
                }
                // All rows are written in one transaction, so the whole write appears as one undo
                // step.
                tr.Commit();
            }
            string res = "Записано: " + written + " · оставлено (уже заполнено): " + kept + " · не удалось: " + failed;
            Status(res, null);
            if (reasons.Count > 0)
                Msg(res + "\n\nПричины:\n" + string.Join("\n", reasons.OrderByDescending(kv => kv.Value).Take(12).Select(kv => "• " + kv.Key + " — " + kv.Value)));
        }

        void OnSelect(object s, RoutedEventArgs e)
        {
            // Each selected row maps through h_i to its group, and all of that group's elements
            // are selected in the model.
            SelectInRevit(grid.SelectedItems.OfType<System.Data.DataRowView>().SelectMany(v => groups[(int)v["h_i"]].Items).Select(it => Rvt.Id(it.El)).ToList());
        }

        void OnXlsx(object s, RoutedEventArgs e)
        {
            if (table == null) return;
            // Exports the table from the last search, including the Результат column if a write
            // has run.
            SaveXlsx("Корпуса_и_секции.xlsx", new List<Report.Sheet> { SheetOf("Корпуса и секции", table) });
        }
    }
}
