/*
 * Works out, without an IFC file and from the Revit model alone, where each mapped property will
 * export with a value and where it will stay empty or wrong, and why. MapDataRvt.Collect runs
 * first: it groups the document's elements into lists keyed by lowercase export class. Analyze
 * then takes that dictionary, walks every property set × entity pair of a MapReport, picks the
 * elements through ElementsFor and has CheckProp ask an IParamSource for each element's parameter,
 * counting outcomes into one status row. RevitParamSource supplies the parameters, caching
 * repeated lookups and keeping project parameter bindings for the hints WhyMissing builds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;

namespace IxtaTix
{
    // ============================================================
    //  АНАЛИЗ ВЫГРУЗКИ ПО МАППИНГУ (предварительный просмотр)
    //
    //  Что делает      : по свойствам маппинга и данным модели считает, где
    //                    свойство выгрузится со значением, а где останется
    //                    пустым или с ошибкой, и почему (нет параметра, параметр
    //                    есть не у всех, у экземпляра вместо типа, не заполнен).
    //                    Работает без .ifc: источник — Revit-модель (Extract.*).
    //  Модели Revit    : ModelInfo.Doc — только чтение.
    // ============================================================
    public static class MapData
    {
        /// <summary>
        /// Caps only the per-element detail list that Item fills in a row; the counters still count
        /// every element.
        /// </summary>
        public const int LimitItems = 5000;

        // статусы строки «набор × свойство» / только набор
        public const string Ok = "ОК";
        public const string Missing = "Нет параметра";
        public const string Empty = "Не заполнен";
        public const string Partial = "Частично";
        public const string Bad = "Неверное значение";
        /// <summary>
        /// Units is never set directly from counts: it only replaces Ok when every element passed
        /// but some parameter has a different measure kind.
        /// </summary>
        public const string Units = "Единицы";
        public const string NoElements = "Нет элементов";
        public const string Unmapped = "Не в маппинге";

        // признак «встроенного параметра с таким именем нет в этой версии»
        public static readonly PInfo BadBip = new PInfo();

        /// <summary>
        /// Used so that number text is written and parsed with a dot separator whatever the user's
        /// locale is.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // boolean / логический как «да/нет»
        static readonly string[] boolT = { "boolean", "logical" };
        // тексты/идентификаторы — не сверяются с параметром
        static readonly string[] textT = { "label", "text", "identifier", "urireference", "date", "datetime",
            "time", "localtime", "duration", "classificationreference" };

        /// <summary>
        /// Keys are lowercased data types; values must match the kind strings that
        /// RevitParamSource.KindOf produces. A type missing here, e.g. "real", gets no unit check.
        /// </summary>
        static readonly Dictionary<string, string> measure = new Dictionary<string, string> {
            ["length"] = "length", ["positivelength"] = "length", ["nonnegativelength"] = "length",
            ["area"] = "area", ["volume"] = "volume",
            ["planeangle"] = "angle", ["positiveplaneangle"] = "angle" };
        /// <summary>
        /// Besides supplying display names, its keys decide which parameter kinds count as a unit
        /// mismatch, so "yesno" or "" never does.
        /// </summary>
        static readonly Dictionary<string, string> kindTitle = new Dictionary<string, string> {
            ["length"] = "длина", ["area"] = "площадь", ["volume"] = "объём", ["angle"] = "угол" };

        /// <summary>
        /// Compared after Trim and lowercasing, so " Yes " matches "yes".
        /// </summary>
        static readonly string[] trueWords = { "да", "yes", "true", "1", "t", "y", "истина", ".t." };
        static readonly string[] falseWords = { "нет", "no", "false", "0", "f", "n", "ложь", ".f." };

        // классы сведений о проекте и уровней — в «не в маппинге» не попадают
        static readonly string[] projectLevel = { "ifcproject", "ifcsite", "ifcbuilding", "ifcbuildingstorey" };

        // значение параметра к строке без локали
        static string Txt(object v)
        {
            if (v == null) return "";
            if (v is bool) return (bool)v ? "True" : "False";
            // "R" gives round-trip text, e.g. 0.1 → "0.1", which IsNum can parse back without
            // loss.
            if (v is double) return ((double)v).ToString("R", Inv);
            return Convert.ToString(v, Inv);
        }

        // класс → (базовый класс, это класс типа: окончание Type/Style)
        public static Tuple<string, bool> Target(string entity)
        {
            // Result is always lowercase. Example: "IfcWallType" → "ifcwalltype" ends with "type";
            // if "ifcwall" resolves, the result is ("ifcwall", true). If the stripped name does
            // not resolve, the whole lowercase name is returned with false.
            string e = entity.ToLowerInvariant();
            foreach (string suf in new[] { "type", "style" })
                if (e.EndsWith(suf, StringComparison.Ordinal) && MapCheck.ResolveEntity(e.Substring(0, e.Length - suf.Length)).Length > 0)
                    return Tuple.Create(e.Substring(0, e.Length - suf.Length), true);
            return Tuple.Create(e, false);
        }

        /// <summary>
        /// Collects the base class plus its "standardcase" and "elementedcase" variants into a new
        /// list, so "IfcWall" also takes elements stored under "ifcwallstandardcase". Keys must be
        /// lowercase, as Collect stores them.
        /// </summary>
        public static List<MElem> ElementsFor(string entity, Dictionary<string, List<MElem>> byClass, out bool isType)
        {
            var t = Target(entity); isType = t.Item2;
            var res = new List<MElem>();
            foreach (string c in new[] { t.Item1, t.Item1 + "standardcase", t.Item1 + "elementedcase" })
            {
                List<MElem> l;
                if (byClass.TryGetValue(c, out l)) res.AddRange(l);
            }
            return res;
        }

        /// <summary>
        /// Drops no-break and normal spaces and turns a comma into a dot first, so "1 234,5" parses
        /// as 1234.5.
        /// </summary>
        static bool IsNum(object v)
        {
            double d;
            return double.TryParse(Txt(v).Replace("\u00A0", "").Replace(" ", "").Replace(",", "."),
                NumberStyles.Float, Inv, out d);
        }

        // что не так со значением для типа свойства
        public static string ValueProblem(string dtype, PInfo p)   // "", если всё в порядке
        {
            // Only string and element-id storage is tested: a boolean needs a yes/no word only
            // when it is stored as text, and integer or double storage always passes. Text-like
            // types and any type starting with "ifc" are never checked.
            string d = dtype.ToLowerInvariant();
            if (boolT.Contains(d))
            {   // текстовый параметр должен быть «да/нет»
                if (p.Storage == "string")
                {
                    string txt = Txt(p.Value).Trim().ToLowerInvariant();
                    if (!trueWords.Contains(txt) && !falseWords.Contains(txt))
                        return "не «да/нет»: «" + Txt(p.Value) + "»";
                }
                return "";
            }
            if (textT.Contains(d) || d.StartsWith("ifc", StringComparison.Ordinal)) return "";
            if (p.Storage == "string" || p.Storage == "elementid")
                if (!IsNum(p.Value)) return "не число: «" + Txt(p.Value) + "»";
            return "";
        }

        // в чём отличие имён: пробелы / регистр / похожие буквы другого алфавита
        public static string DiffKind(string a, string b)
        {
            // Meant for names already found equal by MapCheck.NormName, so once edges, inner
            // spaces and case are ruled out in this order, the mixed-alphabet answer is what
            // remains. Example: "Mark " vs "Mark" → edge spaces.
            if (a.Trim() == b.Trim()) return "пробелы по краям";
            string na = string.Join(" ", a.Replace('\u00A0', ' ').Split(new char[0], StringSplitOptions.RemoveEmptyEntries));
            string nb = string.Join(" ", b.Replace('\u00A0', ' ').Split(new char[0], StringSplitOptions.RemoveEmptyEntries));
            if (na == nb) return "лишние или особые пробелы";
            if (na.ToLowerInvariant() == nb.ToLowerInvariant()) return "регистр букв";
            return "похожие буквы кириллицы и латиницы";
        }

        // ------------------------------------------------------------
        //  Сборка: элементы по классу уже собраны
        // ------------------------------------------------------------
        public static DataResult Analyze(MapReport rep, Dictionary<string, List<MElem>> byClass, IParamSource src,
                                         Action<string, double> progress = null, Func<bool> cancelled = null)
        {
            // Cancellation returns the rows built so far instead of throwing; Collect throws
            // CancelledByUser instead.
            var res = new DataResult();
            var mapped = new HashSet<string>();
            // Progress denominator: properties × entities per set, with a set that has no entities
            // counted once, and never below 1.
            int total = Math.Max(rep.Psets.Sum(p => p.Props.Count * Math.Max(p.Entities.Count, 1)), 1), done = 0;
            foreach (PsetDef ps in rep.Psets)
                foreach (string ent in ps.Entities)
                {
                    bool isType;
                    List<MElem> els = ElementsFor(ent, byClass, out isType);
                    string b = Target(ent).Item1;
                    // All three variants are marked as mapped before the junk and no-element
                    // checks, so such classes never get an Unmapped row.
                    mapped.Add(b); mapped.Add(b + "standardcase"); mapped.Add(b + "elementedcase");
                    var props = ps.Props.Where(p => !p.Junk).ToList();
                    if (props.Count == 0) continue;
                    // One info row with a null property stands for the whole set, and progress
                    // advances by its property count.
                    if (els.Count == 0)
                    {
                        res.Rows.Add(new MapDataRow(ps, ent, null) {
                            Status = NoElements, Sev = "info",
                            Note = "В модели нет элементов класса " + ent + " — набор «" + ps.Name
                                 + "» (" + props.Count + " свойств) не выгрузится. Если такие элементы должны быть — "
                                 + "проверьте «Экспорт в IFC как» и соответствие категорий." });
                        done += props.Count; continue;
                    }
                    foreach (PropDef pr in props)
                    {
                        if (cancelled != null && cancelled()) return res;
                        done++;
                        if (progress != null) progress(ent + " · " + ps.Name + "." + pr.Name, 1.0 * done / total);
                        res.Rows.Add(CheckProp(ps, ent, pr, els, isType, src));
                    }
                }
            // классы модели, для которых нет ни одного набора
            foreach (string ent in byClass.Keys.OrderBy(x => x, StringComparer.Ordinal))
            {
                var els = byClass[ent];
                if (mapped.Contains(ent) || projectLevel.Contains(ent) || els.Count == 0) continue;
                // els[0].Cls restores the class name's original casing, since the dictionary keys
                // are lowercase; the empty PsetDef only fills the row.
                res.Rows.Add(new MapDataRow(new PsetDef { Line = 0, Name = "", Scope = "" }, els[0].Cls, null)
                    { Line = 0, N = els.Count, Status = Unmapped, Sev = "info",
                      Note = "Элементы класса " + els[0].Cls + " есть (" + els.Count + "), но в маппинге для него нет ни одного "
                           + "набора — свойства из маппинга к ним не выгрузятся." });
            }
            return res;
        }

        /// <summary>
        /// Elements beyond LimitItems are dropped from the list silently.
        /// </summary>
        static void Item(MapDataRow r, MElem el, string text)
        {
            if (r.Items.Count < LimitItems) r.Items.Add(new KeyValuePair<MElem, string>(el, text));
        }

        // если параметра нет ни у кого — почему именно
        static string WhyMissing(MapDataRow r, PropDef pr, IEnumerable<MElem> els, string which, IParamSource src)
        {
            // The first sentence is always the general one; later checks add at most one specific
            // hint each, and a bare result (still one message) gets the category advice at the
            // end.
            string name = pr.Param;
            if (pr.Builtin)
                return "У элементов класса " + r.Entity + " нет встроенного параметра BuiltInParameter." + name + ".";
            var msgs = new List<string> { "Параметра Revit " + MapCheck.Q(name) + " нет ни у одного из " + r.N + " элементов "
                                        + r.Entity + " — свойство не выгрузится." };
            // NInstOnly comes from CheckProp, which counts it only for T sets on a non-type
            // entity.
            if (r.NInstOnly > 0)
            {
                msgs.Add("Он есть у экземпляров (" + r.NInstOnly + "), а набор объявлен как набор типа (T) — поменяйте T на I.");
                return string.Join(" ", msgs);
            }
            var names = new List<string>();
            var seen = new HashSet<string>();
            // Samples only the first 40 elements, reading both instance and type names, and
            // de-duplicates while keeping first-seen order.
            foreach (MElem el in els.Take(40)) foreach (string w in new[] { "I", "T" }) foreach (string nm in src.Names(el, w))
                if (seen.Add(nm)) names.Add(nm);
            string key = MapCheck.NormName(name);
            // A twin is a different raw name that is equal after NormName, such as case or space
            // differences.
            var twin = names.Where(n => n != name && MapCheck.NormName(n) == key).ToList();
            if (twin.Count > 0)
            {
                msgs.Add("У элементов есть параметр " + MapCheck.Q(twin[0]) + " — отличие: " + DiffKind(name, twin[0]) + ". Исправьте имя в маппинге.");
                return string.Join(" ", msgs);
            }
            // Each entry holds the bound category names and whether the binding is an instance
            // binding; a null ProjectParams becomes an empty dictionary.
            Dictionary<string, Tuple<List<string>, bool>> projectParams = src.ProjectParams ?? new Dictionary<string, Tuple<List<string>, bool>>();
            Tuple<List<string>, bool> hit;
            if (!projectParams.TryGetValue(name, out hit))
            {
                foreach (string k in projectParams.Keys) if (MapCheck.NormName(k) == key)
                { msgs.Add("В проекте есть параметр " + MapCheck.Q(k) + " — отличие: " + DiffKind(name, k) + "."); break; }
            }
            else
            {
                // Lists the element categories that the project parameter is not bound to; e.g.
                // bound to Walls only while the elements are Walls and Doors → "Doors".
                var extra = els.Select(e => e.Category).Where(c => !string.IsNullOrEmpty(c)).Distinct()
                               .OrderBy(c => c, StringComparer.Ordinal).ToList()
                               .Where(c => !hit.Item1.Contains(c)).ToList();
                if (extra.Count > 0)
                    msgs.Add("Параметр проекта " + MapCheck.Q(name) + " есть, но не назначен категориям: " + string.Join(", ", extra) + ".");
                else if (which == "T" && hit.Item2)
                    msgs.Add("Параметр проекта " + MapCheck.Q(name) + " — параметр экземпляра, а набор объявлен как набор типа (T).");
                else if (which == "I" && !hit.Item2)
                    msgs.Add("Параметр проекта " + MapCheck.Q(name) + " — параметр типа; проверьте, что у типов он есть.");
            }
            // Similar names are offered only when no other hint has been added so far.
            var sim = MapCheck.Similar(name, names, 3).Where(n => n != name).ToList();
            if (sim.Count > 0 && msgs.Count == 1)
                msgs.Add("Похожие параметры у этих элементов: " + string.Join(", ", sim.Select(MapCheck.Q)) + ".");
            if (msgs.Count == 1)
            {   // совсем ничего не подсказано — подсказка, куда добавить
                string cats = string.Join(", ", els.Select(e => e.Category).Where(c => !string.IsNullOrEmpty(c)).Distinct().OrderBy(c => c, StringComparer.Ordinal));
                msgs.Add("Добавьте параметр в проект (общий или параметр проекта) для категорий: " + (cats.Length > 0 ? cats : "—") + ".");
            }
            return string.Join(" ", msgs);
        }

        // --- проверка одного свойства у одного класса ---
        static MapDataRow CheckProp(PsetDef ps, string ent, PropDef pr, List<MElem> els, bool isType, IParamSource src)
        {
            var r = new MapDataRow(ps, ent, pr) { N = els.Count };
            // A T set or a type class (Target's flag) reads parameters from types; everything else
            // reads from instances.
            string which = (ps.Scope == "T" || isType) ? "T" : "I";
            string dt = pr.MainType();
            string need, kind;
            // need is the measure kind the data type expects, e.g. "PositiveLength" → "length", or
            // "" when no unit check applies.
            need = measure.TryGetValue(dt.ToLowerInvariant(), out kind) ? kind : "";

            var units = new SortedSet<string>(StringComparer.Ordinal);
            foreach (MElem el in els)
            {
                PInfo p = src.Find(el, which, pr.Param, pr.Builtin);
                // An unknown built-in name ends the check at the first element and marks every
                // element missing.
                if (p == MapData.BadBip) { r.NMissing = r.N; r.Status = Missing; r.Sev = "error";
                    r.Note = "Встроенного параметра BuiltInParameter." + pr.Param + " нет в этой версии Revit."; return r; }
                bool fromType = false;
                // Falling back to the type for an instance set counts as found, and NFromType
                // records it.
                if (p == null && which == "I")
                {   // параметр объявлен как параметр экземпляров, но у типа есть — выгрузится
                    PInfo q = src.Find(el, "T", pr.Param, pr.Builtin);
                    if (q == MapData.BadBip) q = null;
                    fromType = (q != null);
                    p = q;
                }
                if (p == null)
                {
                    r.NMissing++;
                    PInfo onInst = null;
                    // Only T sets on instance entities look for the parameter on the instance, to
                    // tell the user the set scope is wrong.
                    if (which == "T" && !isType) onInst = src.Find(el, "I", pr.Param, pr.Builtin);
                    if (onInst != null && onInst != MapData.BadBip)
                    { r.NInstOnly++; Item(r, el, "параметр есть у экземпляра, а набор — типа (T)"); }
                    else
                        Item(r, el, "нет параметра");
                    continue;
                }
                if (fromType) r.NFromType++;
                // A found parameter with no readable value, including a failed read in Find,
                // counts as empty.
                if (p.Value == null)
                {
                    r.NEmpty++;
                    Item(r, el, "параметр пуст");
                    continue;
                }
                string prob = ValueProblem(dt, p);
                if (prob.Length > 0)
                { r.NBad++; Item(r, el, prob); continue; }
                // A unit mismatch is still counted in NOk, so it only adds a warning and does not
                // lower the count.
                if (need.Length > 0 && kindTitle.ContainsKey(p.Kind) && p.Kind != need)
                { r.NUnit++; units.Add(p.Kind); }
                r.NOk++;
            }
            var why = new List<string>();
            // Apart from the built-in early return, each element lands in exactly one of NMissing,
            // NEmpty, NBad or NOk, and the first matching case wins. Example: N=10, NOk=7,
            // NEmpty=3 → Partial.
            if (r.NMissing == r.N)
            { r.Status = Missing; r.Sev = "error"; why.Add(WhyMissing(r, pr, els, which, src)); }
            else if (r.NEmpty == r.N)
            { r.Status = Empty; r.Sev = "warning";
                why.Add("Параметр есть у всех " + r.N + " элементов, но ни у одного не заполнен — свойство не выгрузится."); }
            else if (r.NOk == r.N)
            { r.Status = Ok; r.Sev = "info"; }
            else if (r.NOk == 0 && r.NBad > 0 && r.NMissing == 0)
            { r.Status = Bad; r.Sev = "error"; }
            else
            { r.Status = Partial; r.Sev = "warning"; }
            // The breakdown is skipped for Missing, whose note already comes from WhyMissing.
            if (r.Status != Missing)
            {
                var parts = new List<string>();
                if (r.NMissing > 0) parts.Add("нет параметра у " + r.NMissing);
                if (r.NInstOnly > 0) parts.Add("у " + r.NInstOnly + " параметр есть у экземпляра, а набор — типа (T)");
                // For Empty the headline sentence already says every element is empty.
                if (r.NEmpty > 0 && r.Status != Empty) parts.Add("пусто у " + r.NEmpty);
                if (r.NBad > 0) parts.Add("значение не подходит типу " + dt + " у " + r.NBad + " — свойство будет пустым или с ошибкой");
                if (parts.Count > 0) why.Add("Из " + r.N + " элементов: " + string.Join("; ", parts) + ".");
            }
            if (r.NUnit > 0)
            {
                // kindTitle[need] cannot fail here, because NUnit grows only when need is
                // non-empty.
                why.Add("Тип свойства " + dt + " (" + kindTitle[need] + "), а параметр Revit — " + string.Join(", ", units.Select(k => kindTitle[k]))
                      + ": значение выгрузится в других единицах.");
                if (r.Status == Ok) { r.Status = Units; r.Sev = "warning"; }
            }
            if (r.NFromType > 0 && r.Status != Missing)
                why.Add("У " + r.NFromType + " элементов значение берётся из параметра типа (набор экземпляра — экспортёр так умеет).");
            r.Note = string.Join(" ", why.Where(n => !string.IsNullOrEmpty(n)));
            return r;
        }
    }

    // ------------------------------------------------------------
    //  Элементы из модели Revit по классам выгрузки (Extract)
    // ------------------------------------------------------------
    public static class MapDataRvt
    {
        /// <summary>
        /// Project information is added three times, as IfcProject, IfcSite and IfcBuilding, levels
        /// that Extract.IsStorey accepts become IfcBuildingStorey, and every other non-type element
        /// goes under the class Extract.ResolveIfcClass gives it. Entries for project information
        /// and levels have a null type.
        /// </summary>
        public static Dictionary<string, List<MElem>> Collect(ModelInfo mi, Dictionary<string, string> categoryMap,
                                                              Action<string, double> progress, Func<bool> cancelled,
                                                              Scope scope = null)
        {
            Autodesk.Revit.DB.Document doc = mi.Doc;
            // A scope that does not apply to this document is ignored, so every element is taken.
            if (scope != null && !scope.Applies(doc)) scope = null;   // область не относится к этой модели
            var byClass = new Dictionary<string, List<MElem>>();
            // Keys are lowercased here; ElementsFor and Analyze rely on that.
            Action<MElem> add = delegate(MElem e) {
                List<MElem> l;
                string k = e.Cls.ToLowerInvariant();
                if (!byClass.TryGetValue(k, out l)) byClass[k] = l = new List<MElem>();
                l.Add(e); };
            // сведения о проекте и уровни
            Autodesk.Revit.DB.ProjectInfo projectInfo = doc.ProjectInformation;
            if (projectInfo != null)
                foreach (string c in new[] { "IfcProject", "IfcSite", "IfcBuilding" })
                    add(new MElem { Id = Rvt.Id(projectInfo), Uid = projectInfo.UniqueId, Cls = c, Category = "Сведения о проекте",
                                    Name = "Сведения о проекте", InstAndType = new Autodesk.Revit.DB.Element[] { projectInfo, null } });
            foreach (Autodesk.Revit.DB.Level lv in new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level)))
                if (Extract.IsStorey(lv))
                    add(new MElem { Id = Rvt.Id(lv), Uid = lv.UniqueId, Cls = "IfcBuildingStorey", Category = "Уровни",
                                    Name = lv.Name, InstAndType = new Autodesk.Revit.DB.Element[] { lv, null } });
            // Shared across all ResolveIfcClass calls of this pass.
            var cache = new Dictionary<long, object>();    // кэш классов по категориям
            // The collector is copied into a list so that the total is known for progress.
            var list = new List<Autodesk.Revit.DB.Element>(new Autodesk.Revit.DB.FilteredElementCollector(doc).WhereElementIsNotElementType());
            for (int i = 0; i < list.Count; i++)
            {
                // Cancellation and progress are checked every 500 elements only, to keep the loop
                // cheap.
                if (i % 500 == 0)
                {
                    if (cancelled != null && cancelled()) throw new CancelledByUser();
                    if (progress != null) progress(mi.Title + ": элементы " + i + " / " + list.Count, 1.0 * i / Math.Max(list.Count, 1));
                }
                Autodesk.Revit.DB.Element e = list[i];
                try
                {
                    // Elements without a category and view-specific ones are never exported, so
                    // they are left out.
                    if (e.Category == null || e.ViewSpecific) continue;
                    string cls; string flag;
                    if (!Extract.ResolveIfcClass(doc, e, cache, categoryMap, out cls, out flag) || cls.Length == 0) continue;
                    if (scope != null && scope.Skip(e, cls)) continue;
                    // A space that is not a SpatialElement, or has zero or negative area, is
                    // skipped too.
                    if (cls.ToUpperInvariant() == "IFCSPACE")
                    {   // пространства с нулевой площадью пропускаются
                        Autodesk.Revit.DB.SpatialElement sp = e as Autodesk.Revit.DB.SpatialElement;
                        if (sp == null || sp.Area <= 0) continue;
                    }
                    Autodesk.Revit.DB.ElementId tid = e.GetTypeId();
                    // An invalid type id gives a null type, and type-scope lookups then find
                    // nothing.
                    Autodesk.Revit.DB.Element t = (tid != null && tid != Autodesk.Revit.DB.ElementId.InvalidElementId) ? doc.GetElement(tid) : null;
                    string nm = Extract.FamilyTypeName(e, t);
                    if (string.IsNullOrEmpty(nm)) nm = e.Name;
                    // InstAndType holds the instance and its type, which may be null; parameter lookup picks
                    // one by scope.
                    add(new MElem { Id = Rvt.Id(e), Uid = e.UniqueId, Cls = cls, Category = e.Category.Name,
                                    Name = nm, InstAndType = new Autodesk.Revit.DB.Element[] { e, t } });
                }
                catch (CancelledByUser) { throw; }
                catch (Exception) {}    // битый элемент — пропускаем, проверка остальных важнее
            }
            return byClass;
        }
    }

    public partial class RevitParamSource : IParamSource
    {
        /// <summary>
        /// Keyed by element id, parameter name and built-in flag; it also stores null, so a missing
        /// parameter is looked up only once.
        /// </summary>
        readonly Dictionary<string, PInfo> cache = new Dictionary<string, PInfo>();
        /// <summary>
        /// Maps parameter name → (bound category names, true for an instance binding).
        /// </summary>
        public Dictionary<string, Tuple<List<string>, bool>> ProjectParams { get; private set; }

        /// <summary>
        /// Any failure leaves the dictionary partly filled; a binding whose categories cannot be
        /// read gets an empty list, and one that is not an ElementBinding counts as a type binding.
        /// </summary>
        public RevitParamSource(Autodesk.Revit.DB.Document doc)
        {   // параметры проекта и их категории — для подсказок «почему нет»
            ProjectParams = new Dictionary<string, Tuple<List<string>, bool>>();
            try
            {
                var it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    var b = it.Current as Autodesk.Revit.DB.ElementBinding;
                    var cats = new List<string>();
                    try { if (b != null) foreach (Autodesk.Revit.DB.Category c in b.Categories) cats.Add(c.Name); }
                    catch (Exception) {}
                    // A later binding with the same name replaces the earlier one.
                    ProjectParams[it.Key.Name] = Tuple.Create(cats, b is Autodesk.Revit.DB.InstanceBinding);
                }
            }
            catch (Exception) {}
        }

        static string Storage(Autodesk.Revit.DB.Parameter p)
        {
            switch (p.StorageType)
            {
                case Autodesk.Revit.DB.StorageType.String:  return "string";
                case Autodesk.Revit.DB.StorageType.Integer: return "integer";
                case Autodesk.Revit.DB.StorageType.Double:  return "double";
                // Every other storage type, including ElementId and None, is reported as
                // "elementid", which ValueProblem then tests as a number.
                default:                                    return "elementid";
            }
        }

        static string KindOf(Autodesk.Revit.DB.Parameter p)
        {
            // The first matching kind wins; the lowercase enum names match the measure and
            // kindTitle keys, and yes/no is reported as "yesno".
            foreach (Kind k in new[] { Kind.Area, Kind.Length, Kind.Volume, Kind.Angle, Kind.YesNo })
                if (Rvt.IsKind(p.Definition, k)) return k == Kind.YesNo ? "yesno" : k.ToString().ToLowerInvariant();
            return "";
        }

        /// <summary>
        /// Returns null when there is no parameter or no element for the scope, and MapData.BadBip
        /// when a built-in name cannot be resolved; callers tell them apart by reference.
        /// </summary>
        public PInfo Find(MElem e, string which, string name, bool builtin)
        {
            Autodesk.Revit.DB.Element el = El(e, which);
            if (el == null) return null;
            string key = null;
            // Only type lookups and the project-information classes are cached: one type is shared
            // by many instances, and project information is added three times.
            if (which == "T" || e.Cls.Equals("IfcProject", StringComparison.OrdinalIgnoreCase)
                             || e.Cls.Equals("IfcSite", StringComparison.OrdinalIgnoreCase)
                             || e.Cls.Equals("IfcBuilding", StringComparison.OrdinalIgnoreCase))
            {
                key = Rvt.Id(el) + "\x01" + name + "\x01" + builtin;
                PInfo hit;
                if (cache.TryGetValue(key, out hit)) return hit;
            }
            Autodesk.Revit.DB.Parameter p;
            if (builtin)
            {
                Autodesk.Revit.DB.BuiltInParameter? bip = Rvt.Bip(name);
                if (bip == null) return MapData.BadBip;
                // A lookup that throws is treated as a missing parameter.
                try { p = el.get_Parameter(bip.Value); } catch (Exception) { p = null; }
            }
            else
            {
                try { p = el.LookupParameter(name); } catch (Exception) { p = null; }
            }
            PInfo r = null;
            if (p != null)
            {
                object v = null;
                // A failed read keeps Value null, so CheckProp counts the element as empty, not
                // missing.
                try { v = Extract.ParamRaw(p); } catch (Exception) {}
                r = new PInfo { Value = v, Storage = Storage(p), Kind = KindOf(p) };
            }
            if (key != null) cache[key] = r;
            return r;
        }

        /// <summary>
        /// Gives the parameter names WhyMissing searches for twins and similar names; a parameter
        /// whose definition cannot be read is skipped.
        /// </summary>
        public IEnumerable<string> Names(MElem e, string which)
        {
            Autodesk.Revit.DB.Element el = El(e, which);
            var res = new List<string>();
            if (el == null) return res;
            try
            {
                foreach (Autodesk.Revit.DB.Parameter p in el.Parameters)
                    try { res.Add(p.Definition.Name); } catch (Exception) {}
            }
            catch (Exception) {}
            return res;
        }
    }
}
