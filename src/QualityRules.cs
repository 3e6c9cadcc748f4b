/*
 * Defines model-quality checks over storey, room, grid and IFC-export-override records, and runs
 * them across several models. Run turns the options into spec definitions. Each definition pairs a
 * Result with the record list to walk and a function that maps a record id to its messages. For
 * each model that function is evaluated once; every record is counted, and each failing record
 * goes into the Result, the message groups and a per-element record keyed by model name and id.
 * Merge then appends another RunResult and recomputes the summary counters, so it is meant to
 * follow Run. The individual checkers only read their input and can be called alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxtaTix
{
    /// <summary>
    /// Проверки «Качество модели».
    /// Проверяем то, что есть в модели, а не то, что может в неё попасть.
    /// </summary>
    public static class QualityRules
    {
        /// <summary>
        /// Label is also written as the rule-set name into every ElementRecord entry and as Ids of
        /// every Result.
        /// </summary>
        public const string Label = "Проверки модели";
        public const string SRooms = "Помещения и пространства: размещение и площадь";
        public const string SElev  = "Этажи здания: совпадающие отметки";
        public const string SPlan  = "Этажи здания: нет вида плана";
        public const string SGrids = "Оси: повторяющиеся и похожие имена";
        public const string SNames = "Этажи здания: имена по правилам {0}";
        public const string SOverrides = "Экспорт IFC: класс и выгрузка изменены у элемента или типа";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The first entry is the fallback for RuleTitle when a code is unknown.
        /// </summary>
        public static readonly string[][] RulesList = new[] {
            new[] { "agr",  "АГР / МГЭ" },
            new[] { "moge", "МОГЭ (ОКС)" },
        };
        /// <summary>
        /// An unknown or null code returns the first entry's title; for example "xyz" yields the
        /// title of "agr".
        /// </summary>
        public static string RuleTitle(string code)
        {
            var r = RulesList.FirstOrDefault(x => x[0] == code);
            return r == null ? RulesList[0][1] : r[1];
        }

        /// <summary>
        /// Field 3 is lower-cased with ToLowerInvariant before lookup, so these entries must stay
        /// lower case.
        /// </summary>
        static readonly HashSet<string> StoreyTypeNames = new HashSet<string>(new[]
        {
            "этаж", "подземный этаж", "подвальный этаж", "подвал", "цокольный этаж",
            "технический этаж", "техническое пространство", "техническое подполье",
            "чердак", "технический чардак", "технический чердак", "мансардный этаж", "крыша",
        });
        static readonly HashSet<string> StoreyRoleNames = new HashSet<string>(new[]
        {
            "основной", "вспомогательный", "дополнительный",
        });
        // Ключевые поля этажа.
        static readonly Regex SectionRe = new Regex(@"^[СсПп][0-9]{2}(-[СсПп][0-9]{2})*\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Field 2 accepts a signed integer, a Cyrillic or Latin P followed by digits, or a
        /// fraction such as 1/2; \z anchors the very end, so a trailing newline fails.
        /// </summary>
        static readonly Regex NumberRe = new Regex(@"^(-?[0-9]+|[ПпPp][0-9]+|[0-9]+/[0-9]+)\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// An elevation needs exactly three decimals after a comma or a dot: "+3,000" and "-1.700"
        /// pass, while "3,0" and "3,0000" fail.
        /// </summary>
        static readonly Regex ElevRe = new Regex(@"^[+\-]?[0-9]+[,.][0-9]{3}\z", RegexOptions.CultureInvariant);
        // МОГЭ (ОКС): <Код уровня>_<Отметка>, напр. ТЭ1_+20,000
        static readonly Regex MogeLevel = new Regex(@"^(ПЭ|ПД|ЦЭ|ТП|ТЭ|МП|МЭ|ТЧ|ЧД|Ф|Э|К)([0-9]+)?\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Латинские заглавные буквы, похожие на кириллические.
        static readonly Dictionary<char, char> Lat2Cyr = "ABCEHKMOPTXY".Zip("АВСЕНКМОРТХУ", (a, b) => new { a, b })
            .ToDictionary(x => x.a, x => x.b);

        /// <summary>
        /// The name is trimmed and split on underscores. "moge" needs exactly two fields, and any
        /// other rules value needs four or five. A wrong field count returns at once, with no
        /// checks on the individual fields. For example, "С01_1_этаж_основной_0,000" splits into
        /// five parts and passes every check, while "С01_1_этаж" yields a single count message.
        /// </summary>
        public static List<string> StoreyNameErrors(string name, string rules)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return new List<string> { "Имя уровня не задано" };
            var errs = new List<string>();
            string[] parts = name.Split(new[] { '_' });
            if (rules == "moge")
            {
                // With two parts, both the level code and the elevation are checked, and each
                // failing field adds its own message.
                if (parts.Length != 2)
                    errs.Add("Неверное число полей (" + parts.Length + "): по МОГЭ ожидается 2 "
                        + "(Код уровня_Отметка), например «ТЭ1_+20,000». Имя: «" + name + "»");
                else
                {
                    if (!MogeLevel.IsMatch(parts[0]))
                        errs.Add("Поле 1 «" + parts[0] + "» — недопустимый код уровня "
                            + "(допустимо: Ф, ПЭ, ПД, ЦЭ, ТП, Э, ТЭ, МП, МЭ, ТЧ, ЧД, К, "
                            + "при необходимости с порядковым номером, например ПЭ1)");
                    if (!ElevRe.IsMatch(parts[1]))
                        errs.Add("Поле 2 «" + parts[1] + "» — ожидается отметка вида 0,000 / +20,000 / -1,500");
                }
                return errs;
            }
            // Every non-"moge" code takes this layout, including unknown codes.
            if (parts.Length < 4 || parts.Length > 5)
            {
                errs.Add("Неверное число полей (" + parts.Length + "): ожидается 4 или 5 "
                    + "(С01_1_этаж_основной[_0,000]). Имя: «" + name + "»");
                return errs;
            }
            if (!SectionRe.IsMatch(parts[0]))
                errs.Add("Поле 1 «" + parts[0] + "» — ожидается С01, П02 или диапазон С01-С03 (кириллица)");
            if (!NumberRe.IsMatch(parts[1]))
                errs.Add("Поле 2 «" + parts[1] + "» — ожидается число (1, -1, 0), П1/П2 или дробь (1/2)");
            // Field 4 is also compared after lower-casing, so "Основной" is accepted.
            if (!StoreyTypeNames.Contains(parts[2].ToLowerInvariant()))
                errs.Add("Поле 3 «" + parts[2] + "» — недопустимое наименование уровня "
                    + "(допустимо: этаж, подземный этаж, подвальный этаж, подвал, цокольный этаж, технический этаж, техническое пространство, техническое подполье, чердак, технический чердак, мансардный этаж, крыша)");
            if (!StoreyRoleNames.Contains(parts[3].ToLowerInvariant()))
                errs.Add("Поле 4 «" + parts[3] + "» — ожидается: основной / вспомогательный / дополнительный");
            // The fifth field is optional; it is validated only when present.
            if (parts.Length == 5 && !ElevRe.IsMatch(parts[4]))
                errs.Add("Поле 5 «" + parts[4] + "» — ожидается отметка вида 0,000 / +3,000 / -1,700");
            return errs;
        }

        /// <summary>Замечания по помещению или пространству.</summary>
        public static List<string> RoomErrors(QRec r)
        {
            // Placement is checked first, so an unplaced room reports only that. An area of 1e-6
            // or less counts as zero. An empty list means no remark, and Run treats it as a pass.
            string noun = r.Kind == "space" ? "Пространство" : "Помещение";
            if (!r.Placed) return new List<string> { noun + " не размещено — в IFC не попадёт" };
            if (r.Area <= 1e-6) return new List<string> { noun + " не окружено или избыточно (площадь 0) — в IFC не попадёт" };
            return new List<string>();
        }

        // Миллиметры — единица проверки наложений этажей.
        static long Mm(double m) { return (long)Math.Round(m * 1000.0); }
        /// <summary>
        /// The value is rounded to whole millimetres, then written as sign, whole metres, comma and
        /// a three-digit remainder. For example, -1.7 gives mm -1700 and abs 1700, which prints as
        /// "-1,700". 0.0004 rounds to 0 mm and prints "0,000" with no sign.
        /// </summary>
        public static string FmtElev(double m)
        {
            long mm = Mm(m);
            if (mm == 0) return "0,000";
            long abs = Math.Abs(mm);
            return (mm > 0 ? "+" : "-") + (abs / 1000).ToString(Inv) + "," + (abs % 1000).ToString("000", Inv);
        }

        /// <summary>Совпадение с точностью до регистра, пробелов и похожих букв.</summary>
        public static string GridKey(string name)
        {
            // All whitespace is removed, not just the ends, and the text is upper-cased before
            // mapping, so lowercase Latin letters map too. For example, " a 1" becomes "A1" and
            // then a Cyrillic "А1".
            string up = new string((name ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            return new string(up.Select(c => { char o; return Lat2Cyr.TryGetValue(c, out o) ? o : c; }).ToArray());
        }
        /// <summary>
        /// HasLat counts only ASCII letters, and HasCyr counts the basic Cyrillic block
        /// 0x400–0x4FF.
        /// </summary>
        static bool HasLat(string s) { return s.Any(ch => (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')); }
        static bool HasCyr(string s) { return s.Any(ch => ch >= 0x400 && ch <= 0x4FF); }

        /// <summary>
        /// A first pass buckets grids by GridKey so the second pass can find look-alikes. Only
        /// grids with at least one message appear in the result, keyed by Id. A duplicate pair is
        /// reported on both grids, each listing the other.
        /// </summary>
        public static Dictionary<string, List<string>> GridErrors(List<QRec> grids)
        {
            var err = new Dictionary<string, List<string>>();
            var byKey = new Dictionary<string, List<QRec>>();
            foreach (QRec g in grids)
            {
                string k = GridKey(g.Name);
                List<QRec> list;
                if (!byKey.TryGetValue(k, out list)) byKey[k] = list = new List<QRec>();
                list.Add(g);
            }
            foreach (QRec g in grids)
            {
                string name = g.Name ?? "";
                var e = new List<string>();
                // Leading or trailing whitespace is detected by comparing the raw name with its
                // trimmed form.
                if (name != name.Trim()) e.Add("Пробелы в начале или конце имени оси «" + name + "»");
                if (HasLat(name) && HasCyr(name)) e.Add("В имени оси «" + name.Trim() + "» смешаны латиница и кириллица");
                // The record is excluded by reference, so a grid never lists itself, but another
                // grid with the same name is listed.
                var dup = byKey[GridKey(name)].Where(o => o != g).Select(o => o.Name).ToList();
                if (dup.Count > 0)
                    e.Add("Имя оси «" + name.Trim() + "» совпадает (с точностью до регистра, "
                        + "пробелов и похожих букв) с: " + string.Join(", ", dup.Select(o => "«" + o.Trim() + "»")));
                if (e.Count > 0) err[g.Id] = e;
            }
            return err;
        }

        /// <summary>
        /// Storeys are bucketed by elevation rounded to millimetres, so values within half a
        /// millimetre collide; 3.0 and 3.0004 both land on 3000. Each storey in a bucket of two or
        /// more gets one message naming all the others.
        /// </summary>
        public static Dictionary<string, List<string>> ElevErrors(List<QRec> storeys)
        {
            var byMm = new Dictionary<long, List<QRec>>();
            foreach (QRec s in storeys)
            {
                List<QRec> list;
                if (!byMm.TryGetValue(Mm(s.Elev), out list)) byMm[Mm(s.Elev)] = list = new List<QRec>();
                list.Add(s);
            }
            var err = new Dictionary<string, List<string>>();
            foreach (QRec s in storeys)
            {
                var same = byMm[Mm(s.Elev)].Where(o => o != s).Select(o => o.Name).ToList();
                if (same.Count > 0)
                    err[s.Id] = new List<string>
                    {
                        "Отметка " + FmtElev(s.Elev) + " совпадает с этажом "
                        + string.Join(", ", same.Select(n => "«" + n + "»"))
                        + " — в IFC два этажа на одной высоте",
                    };
            }
            return err;
        }

        // Только класс, без PredefinedType — иначе «IfcSpace» и «IfcSpace.PARKING» разные.
        static string ClsOnly(string c) { return (c ?? "").Split('.')[0].Trim().ToLowerInvariant(); }

        /// <summary>
        /// Переопределения экспорта IFC (выгрузка, класс и PredefinedType) у элемента или типа.
        /// При trustClass класс, заданный у экземпляра или типа, замечанием не считается.
        /// </summary>
        public static List<string> OverrideErrors(QRec r, bool trustClass = false)
        {
            // Every applicable message is collected, so one record can report export, class and
            // PredefinedType problems together.
            var errs = new List<string>();
            string cat = r.Category ?? "";
            // by describes the category default: a null CatCls means the default class, an empty
            // one means the category is not exported, and otherwise it is the class itself.
            string by = r.CatCls == null ? "класс по умолчанию" : (r.CatCls.Length == 0 ? "не выгружается" : r.CatCls);
            string inst = (r.InstAs ?? "").Trim();
            string type = (r.TypeAs ?? "").Trim();
            // The instance switch takes precedence, so at most one "not exported" message is
            // added.
            if (r.InstOff)
                errs.Add("Не выгружается в IFC: у экземпляра «Экспорт в IFC» = «Нет»");
            else if (r.TypeOff)
                errs.Add("Не выгружается в IFC: у типа «Экспорт в IFC» = «Нет»");
            // Classes are compared without PredefinedType and case. An instance value of
            // "IfcSpace.PARKING" against category "IfcSpace" adds nothing, while any non-empty
            // value against a null CatCls differs, because ClsOnly(null) is "".
            if (!trustClass && inst.Length > 0 && ClsOnly(inst) != ClsOnly(r.CatCls))
                errs.Add("Класс IFC задан у экземпляра: «Экспорт в IFC как» = " + inst
                    + ", а по категории «" + cat + "» — " + by);
            if (!trustClass && type.Length > 0 && ClsOnly(type) != ClsOnly(r.CatCls))
            {
                // When both the instance and the type set a class, the type message says the
                // instance wins instead of repeating the category comparison.
                if (inst.Length > 0)
                    errs.Add("У типа тоже задан класс IFC (" + type + "), но экземпляр его перекрывает");
                else
                    errs.Add("Класс IFC задан у типа: «Экспорт типа в IFC как» = " + type
                        + ", а по категории «" + cat + "» — " + by);
            }
            string ip = (r.InstPt ?? "").Trim(), tp = (r.TypePt ?? "").Trim();
            // Only an instance PredefinedType triggers a message, and case is ignored when
            // comparing it with the type's; a value set only on the type is never reported.
            if (ip.Length > 0 && ip.ToUpperInvariant() != tp.ToUpperInvariant())
                errs.Add(tp.Length > 0
                    ? "Тип IFC (PredefinedType) у экземпляра — «" + ip + "», у типа — «" + tp + "»"
                    : "Тип IFC (PredefinedType) задан у экземпляра: «" + ip + "»");
            return errs;
        }

        /// <summary>
        /// Src picks which record list Run walks for this spec. An empty Ifc makes each item take
        /// the record's own Cls.
        /// </summary>
        class SpecDef
        {
            public Result Res;
            public string Src; // storeys | rooms | grids | overrides
            public string Ifc;
            public Func<QData, Dictionary<string, List<string>>> Fn;
        }

        /// <summary>
        /// Every result starts as passing with one requirement; Run later overwrites Ok from the
        /// counts.
        /// </summary>
        static Result NewResult(string name, string desc, string instr, string app, List<string> models)
        {
            return new Result { Ids = Label, Name = name, Description = desc, Instructions = instr,
                Applicability = app, Requirements = 1, Ok = true, Models = models };
        }

        /// <summary>
        /// Records are grouped by Id and only the first of each group is checked. Because the
        /// result is keyed by Id, Run gives that one message list to every record sharing the Id.
        /// </summary>
        static Dictionary<string, List<string>> PerRec(IEnumerable<QRec> recs, Func<QRec, List<string>> f)
        {
            var byId = recs.GroupBy(r => r.Id);
            return byId.ToDictionary(g => g.Key, g => f(g.First()));
        }

        public static RunResult Run(List<Tuple<string, QData>> models, QOpts opts)
        {
            // All models share one list of names, and every Result's Models points to it.
            var modelNames = models.Select(m => m.Item1).ToList();
            var specs = new List<SpecDef>();
            if (opts.Rooms)
                specs.Add(new SpecDef { Res = NewResult(SRooms,
                    "Неразмещённые и неокружённые помещения экспортёр IFC пропускает — их нет в IFC, хотя они есть в спецификациях Revit.",
                    "Разместите помещение или удалите его; для неокружённого — замкните границы (стены, линии разделения помещений).",
                    "Помещения, Пространства", modelNames), Src = "rooms", Ifc = "IfcSpace", Fn = d => PerRec(d.Rooms, RoomErrors) });
            if (opts.Levels)
            {
                specs.Add(new SpecDef { Res = NewResult(SElev,
                    "Этажи здания (уровни с отметкой «Этаж здания») на одной высоте дают в IFC два IfcBuildingStorey с одинаковой отметкой.",
                    "Снимите «Этаж здания» у лишнего уровня или разнесите отметки.",
                    "Уровни с «Этаж здания»", modelNames), Src = "storeys", Ifc = "IfcBuildingStorey", Fn = d => ElevErrors(d.Storeys.ToList()) });
                specs.Add(new SpecDef { Res = NewResult(SPlan,
                    "У этажа здания нет ни одного вида плана — обычно это уровень, созданный копированием, по ошибке оставленный этажом.",
                    "Создайте план этажа (Вид → Виды в плане) или снимите «Этаж здания».",
                    "Уровни с «Этаж здания»", modelNames), Src = "storeys", Ifc = "IfcBuildingStorey",
                    Fn = d => PerRec(d.Storeys, s => s.HasPlan ? new List<string>() : new List<string> { "У этажа нет ни одного вида плана" }) });
                specs.Add(new SpecDef { Res = NewResult(SGrids,
                    "Имена осей, одинаковые с точностью до регистра, пробелов и похожих букв (латинская «A» и кириллическая «А»), путают при выгрузке и сверке моделей.",
                    "Переименуйте оси: только кириллица или только латиница, без пробелов по краям.",
                    "Оси", modelNames), Src = "grids", Ifc = "IfcGrid", Fn = d => GridErrors(d.Grids) });
            }
            if (opts.Names)
            {
                // «agr2026» («Требования от 1 декабря») checks names by table 4.3; other unknown
                // rule codes fall back to "agr", matching RuleTitle's fallback to the first entry.
                bool t43 = opts.Rules == "agr2026";
                string rules = opts.Rules == "moge" ? "moge" : "agr";
                // For "agr2026" the title names table 4.3 instead of a RulesList title, and the
                // names go to Agr2026.StoreyNameErrors.
                specs.Add(new SpecDef { Res = NewResult(string.Format(SNames, t43 ? "табл. 4.3" : RuleTitle(rules)),
                    "Проверяются только уровни, которые выгрузятся в IFC как этажи (параметр «Этаж здания»). Правила — как в «Проверке IFC» на сайте.",
                    "АГР/МГЭ: <Секция>_<Номер>_<Название>_<Назначение>[_<Отметка>], например «С01_1_этаж_основной_0,000». МОГЭ (ОКС): <Код уровня>_<Отметка>, например «ТЭ1_+20,000».",
                    "Уровни с «Этаж здания»", modelNames), Src = "storeys", Ifc = "IfcBuildingStorey",
                    Fn = d => PerRec(d.Storeys, s => t43 ? Agr2026.StoreyNameErrors(s.Name) : StoreyNameErrors(s.Name, rules)) });
            }
            // The closure captures opts, so TrustClass is read when Fn runs, not when the spec is
            // built.
            if (opts.Overrides)
                specs.Add(new SpecDef { Res = NewResult(SOverrides,
                    "Класс IFC или выгрузка элемента изменены параметром экземпляра («Экспорт в IFC как», «Экспорт в IFC») или типа («Экспорт типа в IFC как»), а не таблицей категорий; PredefinedType задан у экземпляра. Это не всегда ошибка, но такие изменения легко потерять из виду — проверка по IDS идёт уже по изменённому классу.",
                    "Если изменение случайное — очистите параметр у экземпляра или типа. Если намеренное — убедитесь, что для нового класса в файле маппинга есть нужные наборы свойств.",
                    "Элементы с переназначением экспорта IFC", modelNames), Src = "overrides", Ifc = "",
                    Fn = d => PerRec(d.Overrides, r => OverrideErrors(r, opts.TrustClass)) });

            var run = new RunResult();
            foreach (SpecDef sp in specs)
            {
                Result res = sp.Res;
                // groups counts how often each message appears, and groupOrder keeps first
                // appearance for breaking ties.
                var groups = new Dictionary<string, int>();
                var groupOrder = new List<string>();
                foreach (Tuple<string, QData> m in models)
                {
                    string mname = m.Item1;
                    QData d = m.Item2;
                    // The record list follows Src, and any value other than storeys, rooms or
                    // overrides means grids.
                    IEnumerable<QRec> recs = sp.Src == "storeys" ? d.Storeys.ToList()
                        : sp.Src == "rooms" ? d.Rooms : sp.Src == "overrides" ? d.Overrides : d.Grids;
                    // Fn runs once per model over the whole QData, because grid and elevation
                    // checks compare records with each other.
                    Dictionary<string, List<string>> errsById = sp.Fn(d);
                    int total = 0, failed = 0;
                    foreach (QRec r in recs)
                    {
                        total++;
                        string key = mname + "|" + r.Id;
                        // A key is counted once however many specs visit it, whether it fails or
                        // not, and the first category id seen is kept.
                        if (!run.CheckedKeys.ContainsKey(key)) run.CheckedKeys[key] = r.CatId;
                        List<string> errs;
                        // A record without an entry, or with a null or empty list, counts as
                        // passed.
                        if (!errsById.TryGetValue(r.Id, out errs) || errs == null || errs.Count == 0) continue;
                        failed++;
                        string ifc = !string.IsNullOrEmpty(sp.Ifc) ? sp.Ifc : (r.Cls ?? "");
                        res.Items.Add(new Item { Model = mname, Id = r.Id, Uid = r.Uid, Ifc = ifc,
                            Name = string.IsNullOrEmpty(r.Name) ? "#" + r.Id : r.Name, Level = r.Level,
                            Category = r.Category, Type = r.Type ?? "", Errs = errs });
                        foreach (string e in errs)
                        {
                            if (!groups.ContainsKey(e)) { groups[e] = 0; groupOrder.Add(e); }
                            groups[e]++;
                        }
                        ElementRecord er;
                        // The element record is created on the first failing spec, and later specs
                        // and Merge append to its Entries.
                        if (!run.Elements.TryGetValue(key, out er))
                            run.Elements[key] = er = new ElementRecord { Model = mname, Id = r.Id,
                                CatId = r.CatId, Category = r.Category, Name = r.Name, Ifc = ifc };
                        er.Entries.Add(Tuple.Create(Label, res.Name, errs));
                    }
                    res.Total += total;
                    res.Failed += failed;
                    res.PerModel.Add(new PerModel { Model = mname, Total = total, Failed = failed });
                    // A storey spec on a model with no storeys adds a note and sets Mandatory;
                    // that zero-total model then makes Ok false below, even with no failures.
                    if (sp.Src == "storeys" && recs.Count() == 0)
                    {
                        res.Notes.Add(mname + ": нет ни одного уровня с «Этаж здания» — в IFC не будет этажей");
                        res.Mandatory = true;
                    }
                }
                res.Passed = res.Total - res.Failed;
                res.Ok = res.Failed == 0 && !(res.Mandatory && res.PerModel.Any(p => p.Total == 0));
                // Groups are sorted by descending count, with ties kept in first-appearance order:
                // counts A=2 (first), B=3 and C=2 give B, A, C.
                res.ErrorGroups = groupOrder.Select((g, i) => new { g, i })
                    .OrderByDescending(x => groups[x.g]).ThenBy(x => x.i)
                    .Select(x => new ErrGroup { Msg = x.g, Count = groups[x.g] }).ToList();
                run.Results.Add(res);
            }
            return run;
        }

        /// <summary>Объединяет результаты нескольких проверок и пересчитывает сводку.</summary>
        public static RunResult Merge(RunResult res, RunResult extra)
        {
            // A null res is replaced with an empty one. Existing check keys keep their category
            // id, and entries for an element already present are appended to its record.
            if (res == null) res = new RunResult();
            res.Results.AddRange(extra.Results);
            foreach (var kv in extra.CheckedKeys) if (!res.CheckedKeys.ContainsKey(kv.Key)) res.CheckedKeys[kv.Key] = kv.Value;
            foreach (var kv in extra.Elements)
            {
                ElementRecord er;
                if (res.Elements.TryGetValue(kv.Key, out er)) er.Entries.AddRange(kv.Value.Entries);
                else res.Elements[kv.Key] = kv.Value;
            }
            // A spec is applicable when it visited at least one record or is Mandatory, and only
            // applicable specs can count as failed. Checked is the number of distinct keys, and
            // FailedCount is the number of elements with at least one failure.
            var applicable = res.Results.Where(r => r.Total > 0 || r.Mandatory).ToList();
            res.Specs = res.Results.Count; res.Applicable = applicable.Count;
            res.SpecsFailed = applicable.Count(r => !r.Ok);
            res.Checked = res.CheckedKeys.Count; res.FailedCount = res.Elements.Count;
            return res;
        }

    }
}
