/*
 * Runs the December requirement checks over the elements of one or more exported models and
 * gathers the findings per requirement group. Run takes each model's section from its file name
 * and passes every element to CheckElement. CheckElement turns the element's property sets into
 * name-keyed value records (ValuesOf, ValOf) and chooses a requirement table with SelectTable. It
 * then reports absent properties and wrong data types from RequiredProps and, in fill mode, adds
 * the value checks of CheckValues. Storey elements can also go through StoreyNameErrors. Tables
 * and ZoneSet are static lookups, built on first use from the static data arrays and then shared
 * by every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxtaTix
{
    /// <summary>
    /// Требования к ЦИМ АГР от 1 декабря: выбор таблицы требований по элементу, проверка свойств, значений и имён уровней.
    /// </summary>
    public static partial class Agr2026
    {
        public const string Version = "2026-12-01";
        public const string Title = "Требования к ЦИМ АГР от 1 декабря";
        public const string Label = "Требования от 1 декабря";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // значения при отсутствии данных: текстовое и «нет в ГИС»
        private const string TextAbsent = "Не требуется";
        private const string GisAbsent = "Отсутствует";
        static Dictionary<string, Agr26Table> tables;
        /// <summary>
        /// Built once on first access and keyed by table id. A duplicate id in TableData makes
        /// ToDictionary throw ArgumentException. SelectTable reads its result from this dictionary.
        /// </summary>
        public static Dictionary<string, Agr26Table> Tables => tables ?? (tables = TableData.ToDictionary(t => t.Id));
        static HashSet<string> zoneSet;
        /// <summary>
        /// Set form of ZoneCodes, built on first access, so that CheckValues tests a zone code with
        /// an exact, case-sensitive lookup instead of scanning the array.
        /// </summary>
        static HashSet<string> ZoneSet => zoneSet ?? (zoneSet = new HashSet<string>(ZoneCodes));
        public static readonly HashSet<string> OtherClasses;
        static readonly Agr26Table[] TableData;
        static readonly Agr26Sel[] SelectData;
        public static readonly string[] ZoneCodes;
        public static readonly Agr26Prop[] OtherProps;
        /// <summary>
        /// Distinct keeps the first occurrence of each entity name, so the list follows SelectData
        /// order.
        /// </summary>
        public static List<string> Entities() => SelectData.Select(s => s.Entity).Distinct().ToList();

        /// <summary>
        /// Canonical text form used by every comparison. Null becomes an empty string and a char
        /// becomes that single character. Any other value is formatted with the invariant culture,
        /// so 1.5 gives "1.5", never "1,5". Surrounding whitespace is then trimmed.
        /// </summary>
        static string Norm(object v)
        {
            if (v == null) return "";
            var s = v is char c ? c.ToString() : Convert.ToString(v, Inv);
            return s.Trim();
        }
        /// <summary>
        /// The code must be followed by a space, not merely be a prefix. With the code «КСВ.03.03»
        /// the value «КСВ.03.03 Жилая» matches, but «КСВ.03.03.01» does not, because the next
        /// character is a dot. An empty code list matches nothing.
        /// </summary>
        static bool CodeMatch(string value, string[] codes)
        {
            // значение равно коду или начинается с кода + пробел («КСВ.03.03.01 …»)
            var v = Norm(value);
            return codes.Any(c => v == c || v.StartsWith(c + " ", StringComparison.Ordinal));
        }
        /// <summary>
        /// A condition with Exists set passes whenever get returns non-null, even an empty string.
        /// Otherwise a null value fails, and the trimmed value is tested against the condition's
        /// explicit list, or only when there is none against its prefix codes through CodeMatch.
        /// With neither set, the condition fails.
        /// </summary>
        static bool CondOk(Agr26Cond c, Func<string, string> get)
        {
            var v = get(c.P);
            if (c.Exists) return v != null;
            if (v == null) return false;
            var x = Norm(v);
            return c.V != null ? c.V.Contains(x) : (c.Pre != null && CodeMatch(x, c.Pre));
        }
        /// <summary>
        /// Blocks are tried in SelectData order and the first one that fits wins, so a narrower
        /// block must come before a broader one for the same entity. The entity comparison ignores
        /// case. A block without a model applies to every section, including a null one. A block
        /// with conditions needs at least one of them to hold. A null result makes CheckElement
        /// skip the element.
        /// </summary>
        public static Agr26Table SelectTable(string entity, Func<string, string> get, string model)
        {
            foreach (var s in SelectData)
            {
                if (!string.Equals(s.Entity, entity, StringComparison.OrdinalIgnoreCase)) continue;
                if (s.Model != null && s.Model != model) continue;
                if (s.Any != null && !s.Any.Any(c => CondOk(c, get))) continue;
                return Tables[s.T];
            }
            return null; // не подходит ни один блок
        }
        // обязательность свойства может зависеть от фазы работ (RUS_AGR_Phase)
        public static List<Agr26Prop> RequiredProps(Agr26Table t, Func<string, string> get)
        {
            bool sagr = Norm(get?.Invoke("RUS_AGR_Phase")) == "САГР";
            // Every property whose level is not "optional" is returned, including any other level.
            // "if_sagr" properties are returned only when the phase reads exactly «САГР» after
            // trimming; a null get counts as a different phase.
            return t.Props.Where(p => p.Req != "optional" && (p.Req != "if_sagr" || sagr)).ToList();
        }
        // допустимый тип: тип свойства либо текстовое значение из AltText
        public static bool TypeOk(Agr26Prop def, string actualType, string text)
        {
            // An absent actual type is not a mismatch. Otherwise the type must equal the declared
            // one, with one exception: an IfcText value whose trimmed text is listed in AltText.
            // That lets a property declared with another type still hold one of the listed texts.
            if (string.IsNullOrEmpty(actualType) || actualType == def.Type) return true;
            return def.AltText != null && actualType == "IfcText" && def.AltText.Contains(Norm(text));
        }
        /// <summary>
        /// Flags C0 controls (tab and line breaks included), DEL and the C1 range, the no-break
        /// space and the soft hyphen. It also flags zero-width and direction marks U+200B–U+200F,
        /// U+2028–U+202F (separators, embedding controls, narrow no-break space), the word joiner
        /// and the byte-order mark.
        /// </summary>
        static bool Invisible(string s) => s.Any(c => (c < ' ' || (c >= 127 && c <= 159)) || c == '\u00A0' || c == '\u00AD'
            || (c >= 0x200B && c <= 0x200F) || (c >= 0x2028 && c <= 0x202F) || c == 0x2060 || c == 0xFEFF);

        static string EmptyText(string p) => p + ": пустое значение — не допускается (п. 6.2.5). " +
            "Нет данных: текст «Не требуется», число 9999, нет в ГИС — «Отсутствует»";

        /// <summary>
        /// Several passes fill one issue list, so one property can yield several issues. They are a
        /// format pass over every RUS_ property in a RusSet_ set, the table's per-property rules,
        /// the table's conditional code rules, and a final zone-code check. Pset is never null in
        /// the output; an issue with no set gets an empty string.
        /// </summary>
        public static List<Agr26Issue> CheckValues(Agr26Table table, Dictionary<string, Agr26Val> values)
        {
            var issues = new List<Agr26Issue>();
            void Push(string param, string pset, string desc) => issues.Add(new Agr26Issue { Param = param, Pset = pset ?? "", Desc = desc });
            // Text is preferred. A value holding only Bool is turned into its ToString form, so
            // that When conditions can test logical values. An absent property gives null.
            string Get(string prop)
            {
                if (!values.TryGetValue(prop, out var v)) return null;
                string s = v.Text;
                if (s == null && v.Bool.HasValue) s = v.Bool.Value.ToString();
                return s;
            }
            // свойства RUS_ из наборов RusSet_: пустое значение (п. 6.2.5), неопределённое логическое,
            // пробелы по краям и невидимые символы
            foreach (var kv in values)
            {
                string nm = kv.Key, pset = kv.Value.Pset ?? "";
                if (!nm.StartsWith("RUS_", StringComparison.Ordinal) || !pset.StartsWith("RusSet_", StringComparison.Ordinal)) continue;
                // A NULL-typed entry made by ValuesOf is reported as an empty value and excluded
                // from the remaining format checks.
                if (kv.Value.IsNull) { Push(nm, kv.Value.Pset, EmptyText(nm)); continue; }
                // Any logical value, by type or by a set Bool, leaves the loop here. So only .U.
                // is reported, .T. and .F. pass, and the text checks never run on it.
                if (kv.Value.Type == "IfcBoolean" || kv.Value.Bool != null)
                {
                    if (kv.Value.Bool == 'U') Push(nm, kv.Value.Pset, nm + ": логическое значение не определено (.U.) — укажите Да (.T.) или Нет (.F.)");
                    continue;
                }
                if (kv.Value.Text != null)
                {
                    // string.Trim also removes Unicode spaces such as U+00A0. A value made only of
                    // no-break spaces is therefore reported as empty. A trailing no-break space
                    // raises both the edge-space and the invisible-character message, since
                    // neither check stops the other.
                    if (kv.Value.Text.Trim().Length == 0) { Push(nm, kv.Value.Pset, EmptyText(nm)); continue; }
                    if (kv.Value.Text != kv.Value.Text.Trim()) Push(nm, kv.Value.Pset, nm + ": пробелы в начале или конце значения «" + kv.Value.Text + "» (п. 4.1.4.5)");
                    if (Invisible(kv.Value.Text)) Push(nm, kv.Value.Pset, nm + ": значение содержит невидимые символы (п. 4.1.4.4)");
                }
            }
            // Absent, NULL and blank values are skipped here; the first pass already reports them
            // for RUS_ properties. A value that remains is tested by every check its rule defines,
            // and each failing check adds its own issue.
            foreach (var r in table.Rules ?? new Agr26Rule[0])
            {
                if (!values.TryGetValue(r.Param, out var v) || v.IsNull) continue;   // пустое значение не сравнивается
                string s = v.Text ?? (v.Bool.HasValue ? v.Bool.Value.ToString() : null);
                s = Norm(s);
                if (s.Length == 0) continue;
                // The issue names the set the value actually came from; the rule's set is used
                // only when the value has none.
                var pset = string.IsNullOrEmpty(v.Pset) ? r.Pset : v.Pset;
                if (r.Enum != null && !r.Enum.Contains(s)) Push(r.Param, pset, r.Param + ": недопустимое значение «" + s + "». Допустимо: " + string.Join(", ", r.Enum) + (r.Ref != null ? " (" + r.Ref + ")" : ""));
                if (r.Codes != null && !CodeMatch(s, r.Codes)) Push(r.Param, pset, r.Param + ": код «" + s + "» не относится к элементу «" + table.Name + "» (табл. " + table.Id + "). Допустимо: " + string.Join(", ", r.Codes));
                // «Отсутствует» and «Не требуется» bypass the pattern only when the rule allows
                // absence. RegexOptions.ECMAScript makes classes such as \d and \w match ASCII
                // characters only.
                if (r.Re != null && !((r.AbsentOk && (s == GisAbsent || s == TextAbsent)) || Regex.IsMatch(s, r.Re, RegexOptions.ECMAScript)))
                    Push(r.Param, pset, r.Param + ": неверный формат «" + s + "». " + r.Hint);
                // Only the Bool field counts. A value stored as text, including the «Да» that
                // ValOf makes from a text-typed logical, does not satisfy this rule.
                if (r.IsTrue && v.Bool != 'T') Push(r.Param, pset, r.Param + ": для элемента «" + table.Name + "» должно быть Да (.T.)");
                // A comma is accepted as the decimal separator. «2,0» becomes 2.0 and passes,
                // «1.5» fails as not whole, «0» fails as below 1, and text that does not parse
                // fails too.
                if (r.Stage && !(double.TryParse(s.Replace(',', '.'), NumberStyles.Float, Inv, out double n) && n >= 1 && Math.Floor(n) == n))
                    Push(r.Param, pset, r.Param + ": номер этапа должен быть целым ≥ 1 (без этапов — 1), найдено «" + s + "»");
            }
            // When the trimmed trigger value equals the expected one exactly, the dependent
            // property must carry one of the listed codes. An absent or NULL dependent property is
            // not reported here.
            foreach (var w in table.When ?? new Agr26When[0])
            {
                if (Norm(Get(w.IfP)) != w.IfV) continue;
                if (!values.TryGetValue(w.ThenP, out var v) || v.IsNull) continue;
                var s = Norm(v.Text);
                if (w.Codes != null && !CodeMatch(s, w.Codes)) Push(w.ThenP, v.Pset, w.ThenP + ": при " + w.IfP + " = «" + w.IfV + "» допустимы коды " + string.Join(", ", w.Codes) + " (" + w.Ref + "), найдено «" + s + "»");
            }
            // Applies only to tables with no rule of their own for RUS_Zone, so the zone is not
            // judged twice. A blank or non-text zone is ignored, and the match is exact after
            // trimming.
            if (values.TryGetValue("RUS_Zone", out var zone) && !(table.Rules ?? new Agr26Rule[0]).Any(r => r.Param == "RUS_Zone") && zone.Text != null && Norm(zone.Text).Length > 0 && !ZoneSet.Contains(Norm(zone.Text)))
                Push("RUS_Zone", zone.Pset, "RUS_Zone: «" + Norm(zone.Text) + "» нет в Приложении 1. Допустимо: " + string.Join(", ", ZoneCodes));
            return issues;
        }

        /// <summary>
        /// Matches anything other than Cyrillic and Latin letters, digits, comma, underscore, plus,
        /// hyphen and en dash. Ё and ё are listed apart because the А–я range leaves them out. A
        /// space or a dot is therefore forbidden.
        /// </summary>
        static readonly Regex StoreyForbidden = new Regex("[^А-Яа-яЁёA-Za-z0-9,_+\\-–]");
        static readonly string[] StoreyNames = { "Этаж", "Антресоль", "Подвал", "Кровля", "Междуэтажье", "Приямок", "Подземная_часть", "Надземная_часть" };
        static readonly string[] StoreyRoles = { "основной", "технический", "вспомогательный" };
        /// <summary>
        /// All field errors are collected rather than stopping at the first. Only a wrong field
        /// count returns early, because the field checks need exactly five parts. Null is treated
        /// as an empty name. Example: «С01_1_Этаж_основной_3.000» gets both a forbidden «.» error
        /// and a field 5 error.
        /// </summary>
        public static List<string> StoreyNameErrors(string name)
        {
            var errs = new List<string>();
            name = name ?? "";
            var bad = StoreyForbidden.Matches(name).Cast<Match>().Select(m => m.Value).Distinct().ToList();
            if (bad.Count > 0) errs.Add("Запрещённые символы в имени уровня: " + string.Join(", ", bad.Select(c => "«" + c + "»")) + " (п. 4.8.8.3)");
            var parts = name.Split('_');
            if (parts.Length != 5) { errs.Add("Неверное число полей (" + parts.Length + "): ожидается 5 — Секция_Номер_Наименование_Назначение_Отметка, например «С01_1_Этаж_основной_0,000». Имя: «" + name + "»"); return errs; }
            // Field 1 needs Cyrillic С or П. «С01», «П02», «С01-С03» and «С01–П02» pass; a Latin C
            // fails.
            if (!Regex.IsMatch(parts[0], @"^(С|П)[0-9]{2}([-–](С|П)[0-9]{2})*$")) errs.Add("Поле 1 «" + parts[0] + "» — ожидается С01, П02 или диапазон С01-С03 (кириллица)");
            // Leading zeros and minus zero are rejected. «0», «-1», «12», «П1» and «1-2» pass;
            // «01», «-0» and «П0» fail.
            if (!Regex.IsMatch(parts[1], @"^(0|-?[1-9][0-9]*|П[1-9][0-9]*|[0-9]+-[0-9]+)$")) errs.Add("Поле 2 «" + parts[1] + "» — ожидается 1, 0, -1, П1 или «1-2» для технического пространства между этажами");
            // The name is compared ignoring case, while field 4 below must match a role exactly,
            // case included.
            if (!StoreyNames.Any(n => string.Equals(n, parts[2], StringComparison.OrdinalIgnoreCase))) errs.Add("Поле 3 «" + parts[2] + "» — недопустимое наименование уровня. Допустимо: " + string.Join(", ", StoreyNames));
            if (!StoreyRoles.Contains(parts[3])) errs.Add("Поле 4 «" + parts[3] + "» — ожидается: " + string.Join(" / ", StoreyRoles));
            // Needs exactly three decimals after a comma, with an optional sign. «+3,000»,
            // «-1,700» and «0,000» pass; «3,00» and «3» fail.
            if (!Regex.IsMatch(parts[4], @"^[+-]?[0-9]+,[0-9]{3}$")) errs.Add("Поле 5 «" + parts[4] + "» — отметка обязательна, формат 0,000 / +3,000 / -1,700");
            return errs;
        }

        /// <summary>Раздел модели из имени файла выгрузки: ПС, АР, БФ или БиО; null — не определён.</summary>
        public static string ModelOf(string filename)
        {
            // раздел — сегмент перед «АГР» без номера; иначе — по суффиксу в имени файла
            var parts = Regex.Replace(filename ?? "", @"\.(ifc|ifczip|rvt|rnp)$", "", RegexOptions.IgnoreCase).Split('_');
            // Trace: «Дом_АР2_АГР.ifc» loses its extension and splits into Дом, АР2 and АГР. The
            // segment before АГР is «АР2»; its part before any dash is kept and trailing digits
            // are removed, giving «АР». «АГР» must be a whole segment, found case-sensitively, and
            // not the first one.
            int agrIndex = Array.IndexOf(parts, "АГР");
            string section = Regex.Replace(Regex.Split(agrIndex > 0 ? parts[agrIndex - 1] : "", "[-–]")[0], "[0-9]+$", "").ToUpperInvariant();
            if (section == "ПС" || section == "АР" || section == "БФ") return section;
            if (section == "БИО" || section == "БО") return "БиО";
            // Fallback on the lowercased name: a suffix after an underscore, followed by a digit,
            // an underscore or the end. The patterns are tried in the order ПС, БиО, АР, so the
            // first match decides. БФ is recognised only through the АГР segment.
            var nm = (filename ?? "").ToLowerInvariant();
            if (Regex.IsMatch(nm, @"_(пс|ps|гп|gp)([0-9]|_|$)")) return "ПС";
            if (Regex.IsMatch(nm, @"_(био|бо|bio)([0-9]|_|$)")) return "БиО";
            if (Regex.IsMatch(nm, @"_(ар|ar)([0-9]|_|$)")) return "АР";
            return null;
        }
        public static Dictionary<string, Agr26Val> ValuesOf(El el)
        {
            // Keys of el.Types are expected as set name, tab, property name. The result is keyed
            // by property name alone.
            var d = new Dictionary<string, Agr26Val>();
            // свойства с типом NULL — пустые значения
            foreach (var kv in el.Types)
                if (kv.Value == "NULL") { int sep = kv.Key.IndexOf('\t'); d[kv.Key.Substring(sep + 1)] = new Agr26Val { Pset = kv.Key.Substring(0, sep), IsNull = true }; }
            // Real values are written after the NULL markers, so a value replaces a marker of the
            // same name. When two sets carry the same property name, only the one enumerated last
            // remains; CheckElement allows for this by checking the set.
            foreach (var pset in el.Ps)
                foreach (var kv in pset.Value)
                    d[kv.Key] = ValOf(pset.Key, kv.Value, el.Types.TryGetValue(pset.Key + "\t" + kv.Key, out var t) ? t : null);
            return d;
        }
        // токен типа IFC → тип значения: IFCTEXT / IFCDESCRIPTIVEMEASURE → IfcText, IFCREAL → IfcReal, IFCBOOLEAN → IfcBoolean, прочие без изменений
        static string EngineType(string token) => token == "IFCTEXT" || token == "IFCDESCRIPTIVEMEASURE" ? "IfcText" : token == "IFCREAL" ? "IfcReal" : token == "IFCBOOLEAN" ? "IfcBoolean" : token;
        /// <summary>Значение свойства: token — тип из выгрузки («IFCLOGICAL» различает .T./.F./.U.).</summary>
        public static Agr26Val ValOf(string pset, object o, string token = null)
        {
            // With a type token, the raw object is converted first and only the type is replaced,
            // so the text keeps the form of the .NET value. The token NULL is treated like no
            // token.
            if (token != null && token != "NULL")
            {
                var r = ValOf(pset, o, null);
                r.Type = EngineType(token);
                if (token == "IFCLOGICAL" && o is string s && s == "UNKNOWN") { r.Bool = 'U'; r.Text = null; return r; } // .U. = не определено
                if (r.Type == "IfcText" && r.Bool.HasValue) { r.Text = r.Bool == 'T' ? "Да" : "Нет"; r.Bool = null; } // логическое значение с текстовым типом → Да/Нет
                return r;
            }
            // Without a token, the type follows the .NET type. A bool is stored in Bool with no
            // text, numbers are formatted with the invariant culture, and null becomes an empty
            // value.
            switch (o)
            {
                case bool b: return new Agr26Val { Pset = pset, Type = "IfcBoolean", Bool = b ? 'T' : 'F' };
                case double d: return new Agr26Val { Pset = pset, Type = "IfcReal", Text = d.ToString("R", Inv) };
                // A float is widened before "R" formatting, so 0.1f is written as
                // 0.10000000149011612, not 0.1.
                case float f: return new Agr26Val { Pset = pset, Type = "IfcReal", Text = ((double)f).ToString("R", Inv) };
                case long l: return new Agr26Val { Pset = pset, Type = "IfcInteger", Text = l.ToString(Inv) };
                case int n: return new Agr26Val { Pset = pset, Type = "IfcInteger", Text = n.ToString(Inv) };
                case string s: return new Agr26Val { Pset = pset, Type = "IfcText", Text = s };
                case null: return new Agr26Val { Pset = pset, IsNull = true };
                // Any other type, such as decimal, is formatted as invariant text and typed
                // IfcText.
                default: return new Agr26Val { Pset = pset, Type = "IfcText", Text = Convert.ToString(o, Inv) };
            }
        }
        /// <summary>Не подан параметр или не заполнено значение — и по какой причине именно это случилось.</summary>
        static string MissingText(El el, string pset, string prop, IMappingHints mapping)
        {
            // Picks the message in four steps. Without a mapping it gives a bare message. With no
            // mapping row for the element's class, the property is reported as never exported.
            // When the row's set and name are in el.Miss, the parameter is named as absent.
            // Otherwise the parameter is reported as left empty.
            string pn = pset + "." + prop;
            if (mapping == null) return "Нет свойства " + pn;
            var mp = mapping.PropsFor(el.Ifc).FirstOrDefault(x => x.Pset == pset && x.Name == prop);
            if (mp == null) return "Свойство " + pn + " не выгружается: в файле маппинга нет строки для " + (string.IsNullOrEmpty(el.Ifc) ? "?" : el.Ifc);
            if (el.Miss.Contains(mp.Pset + "\t" + mp.Name)) return "Нет параметра «" + mp.Param + "» — из него выгружается свойство " + pn;
            return "Не заполнен параметр «" + mp.Param + "» — из него выгружается свойство " + pn + ". Пустые значения не допускаются (п. 6.2.5): «Не требуется», 9999 или «Отсутствует»";
        }
        /// <summary>
        /// Strips the Ifc prefix for messages; the caller then also removes an upper-case IFC. So
        /// IfcReal shows as «Real», and an unmapped token such as IFCLOGICAL shows as «LOGICAL».
        /// </summary>
        static string TypeName(string t) => t != null && t.StartsWith("Ifc", StringComparison.Ordinal) ? t.Substring(3) : t;
        /// <summary>
        /// Returns messages only. Missing-property and type errors come first, then, in fill mode
        /// with a table, the value issues.
        /// </summary>
        public static List<string> CheckElement(El el, string model, bool fill, IMappingHints mapping, out Agr26Table table, out bool skip)
        {
            var errs = new List<string>();
            var values = ValuesOf(el);
            // Classes listed in SelectData are checked against a chosen table and skipped when no
            // block fits. Other classes get the minimal OtherProps set only when listed in
            // OtherClasses, and are skipped otherwise. The selection conditions see text values
            // only, so a logical-only property reads as null.
            bool matches = SelectData.Any(s => string.Equals(s.Entity, el.Ifc, StringComparison.OrdinalIgnoreCase));
            table = matches ? SelectTable(el.Ifc, p => values.TryGetValue(p, out var v) ? v.Text : null, model) : null;
            skip = matches ? table == null : !OtherClasses.Contains(el.Ifc ?? "");
            if (skip) return errs;
            var props = table != null ? RequiredProps(table, p => values.TryGetValue(p, out var v) ? v.Text : null) : OtherProps.ToList();
            foreach (var pg in props.GroupBy(p => p.Pset))
            {
                el.Ps.TryGetValue(pg.Key, out var setProps);
                foreach (var p in pg)
                {
                    if (setProps == null || !setProps.ContainsKey(p.Name))
                    {
                        // пустое значение с типом NULL при проверке заполнения сообщает CheckValues
                        if (fill && el.Types.TryGetValue(p.Pset + "\t" + p.Name, out var token) && token == "NULL") continue;
                        errs.Add(MissingText(el, p.Pset, p.Name, mapping));
                    }
                    else
                    {
                        // values is keyed by property name only, so its entry is used only when it
                        // comes from this set. Otherwise the value is rebuilt from this set's raw
                        // data.
                        var val = values.TryGetValue(p.Name, out var stored) && stored.Pset == pg.Key ? stored : ValOf(pg.Key, setProps[p.Name], el.Types.TryGetValue(pg.Key + "\t" + p.Name, out var token) ? token : null);
                        if (val.IsNull) continue; // нарушение пустого значения выдаёт CheckValues
                        if (!TypeOk(p, val.Type, val.Text)) errs.Add("Неверный тип данных: " + p.Pset + "." + p.Name + " — " + TypeName(val.Type).Replace("IFC", "") + ", нужен " + TypeName(p.Type) + " (Прил. 4)");
                    }
                }
            }
            // Elements checked against OtherProps get presence and type checks only.
            if (fill && table != null) errs.AddRange(CheckValues(table, values).Select(i => i.Desc));
            return errs;
        }

        /// <summary>
        /// Group title. Elements without a table share one group per IFC class.
        /// </summary>
        static string ResultName(Agr26Table t, string entity) => t != null ? t.Id + " " + t.Name + " · " + t.Entity : "Прочие категории (" + entity + ") — табл. 5.5";

        /// <summary>
        /// Convenience overload that applies the same storey-name flag to every model.
        /// </summary>
        public static RunResult Run(List<Model> models, bool fill, bool storeyNames, Func<bool> cancelled = null) => Run(models, fill, m => storeyNames, cancelled);
        /// <summary>
        /// Results are grouped by spec title across all models. Cancellation is polled before every
        /// element and throws CancelledException, so a cancelled run returns no result. Every name
        /// in order needs an entry in both byName and groups, or the final loop throws.
        /// </summary>
        public static RunResult Run(List<Model> models, bool fill, Func<Model, bool> storeyNames, Func<bool> cancelled = null)
        {
            var rr = new RunResult();
            var byName = new Dictionary<string, Result>();
            var order = new List<string>();
            var groups = new Dictionary<string, Dictionary<string, int>>();
            var state = new RunState { byName = byName, models = models, order = order, groups = groups, rr = rr };
            foreach (var m in models)
            {
                // ModelOf may return null; then only selection blocks without a model apply.
                string model = ModelOf(m.Name);
                if (model == "БиО") model = "ПС"; // БиО проверяется как ПС
                bool checkNames = storeyNames(m);
                foreach (var el in m.Elements)
                {
                    if (cancelled != null && cancelled()) throw new CancelledException();
                    var errs = CheckElement(el, model, fill, m.Mapping, out Agr26Table tbl, out bool skip);
                    // Skipped elements are not recorded, and their storey names are not checked.
                    if (!skip)
                    {
                        var spec = EnsureResult(ResultName(tbl, el.Ifc), tbl != null ? "Обязательные свойства и правила заполнения по табл. " + tbl.Id + " (" + tbl.Name + ")." : "Минимальный набор атрибутов для элементов вне табл. 5.4 (табл. 5.5).", ref state);
                        Record(spec, m, el, errs, ref state);
                        // имена уровней проверяются отдельной группой (п. 4.8.8)
                        if (checkNames && string.Equals(el.Ifc, "IfcBuildingStorey", StringComparison.OrdinalIgnoreCase))
                        {
                            // A non-empty Name attribute takes precedence; el.Name is the
                            // fallback, and the name is trimmed before checking.
                            var storeyName = (el.Attrs.TryGetValue("Name", out var n) && !string.IsNullOrEmpty(n) ? n : el.Name ?? "").Trim();
                            Record(EnsureResult("Имена уровней (табл. 4.3)", "Секция_Номер_Наименование_Назначение_Отметка — 5 полей, отметка обязательна.", ref state), m, el, storeyName.Length > 0 ? StoreyNameErrors(storeyName) : new List<string> { "Имя уровня не задано" }, ref state);
                        }
                    }
                }
            }
            foreach (var name in order)
            {
                // Passed and Ok are derived here, only after every element has been recorded.
                var r = byName[name]; r.Passed = r.Total - r.Failed; r.Ok = r.Failed == 0;
                // Messages are sorted by count, descending; ties keep the dictionary's enumeration
                // order through the index i. Example: counts A 2, B 5, C 2 give B, A, C.
                var g = groups[name]; r.ErrorGroups = g.Select((kv, i) => new { kv, i }).OrderByDescending(x => x.kv.Value).ThenBy(x => x.i).Select(x => new ErrGroup { Msg = x.kv.Key, Count = x.kv.Value }).ToList();
                rr.Results.Add(r);
            }
            // Summary counts over the finished results: all groups, groups that had at least one
            // element, and groups with failures.
            rr.Specs = rr.Results.Count;
            rr.Applicable = rr.Results.Count(r => r.Total > 0);
            rr.SpecsFailed = rr.Results.Count(r => !r.Ok);
            rr.Checked = rr.CheckedKeys.Count;
            rr.FailedCount = rr.Elements.Count;
            return rr;
        }
    }
}
