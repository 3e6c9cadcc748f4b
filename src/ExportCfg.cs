/*
 * Turns the IFC export settings saved in a Revit document into an ExportConfig, reads the
 * tab-separated category mapping table, and checks both against the model. Normalize coerces
 * loosely typed dictionary values through Txt, Bool and Int, and ParseJson puts a JSON text
 * through the same path. Findings turns a normalized config plus a FindingContext into graded
 * messages, and Scope applies the chosen view, phase and class exclusions to individual elements.
 * Nothing here keeps mutable static state, so the calls can be made in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace IxtaTix
{
    /// <summary>
    /// Чтение настроек экспорта IFC (сохранённых в документе Revit при правке экспорта IFC) и
    /// приведение их к виду, который понимает проверка.
    /// </summary>
    public static class ExportCfg
    {
        /// <summary>
        /// Used for every number-to-text conversion so that values like 1.5 never depend on the
        /// machine's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Уровень находки: error — нарушает АГР; warning — риск расхождения выгрузки; info — заметка.
        public const string Error = "error";
        public const string Warning = "warning";
        public const string Info = "info";

        /// <summary>
        /// Version codes that raise no ifc_version finding in Findings; any other non-null code
        /// gets a warning or info message there.
        /// </summary>
        static readonly int[] Ifc4Family = { 23, 25, 26 };

        // Строковые значения, которые означают "Don't Export" (в локали модели встречаются и русские).
        static readonly string[] NotExportedWords = {
            "dontexport", "don't export", "не экспортировать", "без экспорта", "not exported",
            "notexported", "ifcnotexported", "нет"
        };

        /// <summary>
        /// Maps alternative key spellings onto the one name that Normalize reads; if a raw
        /// dictionary holds both spellings, whichever is enumerated last wins.
        /// </summary>
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string> {
            { "VisibleElementsInCurrentView", "VisibleElementsOfCurrentView" },
            { "ActivePhase", "ActivePhaseId" },
        };

        // ---- чтение значений словаря (ключи — внутренние имена Revit) ----

        static string Txt(object v)
        {
            // Null becomes empty text so callers can Trim and test Length without null checks.
            // Doubles use the round-trip format, so 0.1 stays "0.1" rather than a rounded form.
            if (v == null) return "";
            if (v is bool) return ((bool)v) ? "True" : "False";
            if (v is double) return ((double)v).ToString("R", Inv);
            return Convert.ToString(v, Inv);
        }
        static bool Bool(object v)
        {
            if (v is bool) return (bool)v;
            if (v == null) return false;
            // Non-bool values are compared as lower-cased text, so the double 1.0 (Txt gives "1")
            // and the string "Да" both count as true, while anything unrecognised is false.
            var s = Txt(v).Trim().ToLowerInvariant();
            return s == "true" || s == "1" || s == "yes" || s == "да";
        }
        static int? Int(object v)
        {
            if (v == null) return null;
            if (v is double)
            {
                double d = (double)v;
                // Only whole doubles convert: 3.0 gives 3, while 3.5 fails the 1e-9 tolerance and
                // gives null.
                if (Math.Abs(d - Math.Round(d)) < 1e-9) return (int)d;
                return null;
            }
            if (v is int) return (int)v;
            if (v is long) return (int)(long)v;
            int r;
            // Strings are parsed as invariant integers after trimming, so " 42 " gives 42 and
            // "abc" or "" gives null.
            if (int.TryParse(Txt(v).Trim(), NumberStyles.Integer, Inv, out r)) return r;
            return null;
        }

        static object Get(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) ? v : null;
        }

        // ---- Normalize: словарь Revit -> ExportConfig ----

        public static ExportConfig Normalize(Dictionary<string, object> raw, string name = "")
        {
            // Copies into a fresh dictionary under canonical key names; a null input is treated as
            // empty, so every field falls back to its empty or false default.
            var d = new Dictionary<string, object>();
            foreach (var kv in raw ?? new Dictionary<string, object>())
            {
                string alias;
                d[Aliases.TryGetValue(kv.Key, out alias) ? alias : kv.Key] = kv.Value;
            }
            var cfg = new ExportConfig { Raw = d };
            string n = Txt(Get(d, "Name"));
            // A Name stored in the settings takes precedence over the name passed in; the
            // parameter is only a fallback.
            cfg.Name = n.Length > 0 ? n : (name ?? "");
            cfg.IfcVersion = Int(Get(d, "IFCVersion"));
            cfg.UserPsets = Bool(Get(d, "ExportUserDefinedPsets"));
            cfg.UserPsetsFile = Txt(Get(d, "ExportUserDefinedPsetsFileName")).Trim();
            cfg.ParamMapping = Bool(Get(d, "ExportUserDefinedParameterMapping"));
            cfg.ParamMappingFile = Txt(Get(d, "ExportUserDefinedParameterMappingFileName")).Trim();
            cfg.VisibleOnly = Bool(Get(d, "VisibleElementsOfCurrentView"));
            cfg.ViewId = Int(Get(d, "ActiveViewId"));
            int? phase = Int(Get(d, "ActivePhaseId"));
            // A phase id of -1 or 0 is treated as "no phase", leaving PhaseId null so Findings
            // reports nothing about phases.
            cfg.PhaseId = (phase.HasValue && phase.Value != -1 && phase.Value != 0) ? phase : null;
            cfg.RoomsInView = Bool(Get(d, "ExportRoomsInView"));
            object linked = Get(d, "ExportLinkedFiles");
            cfg.Linked = linked != null ? Txt(linked).Trim() : "";
            cfg.CategoryTemplate = Txt(Get(d, "CategoryMapping")).Trim();
            // Commas and semicolons both separate entries, so "IfcWall, IfcSlab;;" becomes
            // ["IfcWall", "IfcSlab"] with the blank pieces dropped.
            cfg.Exclude = Txt(Get(d, "ExcludeFilter")).Replace(",", ";").Split(';').Select(x => x.Trim())
                          .Where(x => x.Length > 0).ToList();
            return cfg;
        }

        public static ExportConfig ParseJson(string text, string name = "")
        {
            try
            {
                // Any parse exception, or JSON whose top level is not an object, yields null
                // rather than an exception.
                var o = MiniJson.Parse(text) as Dictionary<string, object>;
                return o == null ? null : Normalize(o, name);
            }
            catch (Exception) { return null; }
        }

        // ---- таблица категорий ----

        public static bool IsNotExported(string cls)
        {
            // Matches whole values only, ignoring case and surrounding spaces: " Don't Export "
            // matches, "Don't export walls" does not.
            return NotExportedWords.Contains((cls ?? "").Trim().ToLowerInvariant());
        }

        public static List<LayerEntry> ParseLayers(string text)
        {
            var res = new List<LayerEntry>();
            string t = text ?? "";
            if (t.Length > 0 && t[0] == '\uFEFF') t = t.Substring(1); // BOM, если файл сохранили в блокноте
            // All three line-ending styles are unified before splitting, so Line numbers match
            // what an editor shows.
            string[] lines = t.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i];
                // Blank lines and lines starting with '#' are skipped but still counted, keeping
                // Line as the 1-based position in the file.
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue; // комментарии
                // Columns are tab-separated and padded to six, so short rows read missing fields
                // as empty. Column 4 is never read.
                var cols = raw.Split('\t').ToList();
                while (cols.Count < 6) cols.Add("");
                string cat = cols[0].Trim(), sub = cols[1].Trim(), cls = cols[2].Trim(), pt = cols[3].Trim();
                if (cat.Length == 0) continue;
                int? cid = Int(cols[5]); // f5 — id категории Revit; если пусто — из последнего столбца
                // Falls back to the last column only when column 5 is not an integer; for a
                // six-column row this re-reads column 5 and stays null.
                if (cid == null) cid = Int(cols[cols.Count - 1]);
                res.Add(new LayerEntry
                {
                    Category = cat, Subcategory = sub, Cls = cls, Pt = pt,
                    Exported = cls.Length > 0 && !IsNotExported(cls),
                    CatId = cid, Line = i + 1,
                });
            }
            return res;
        }

        /// <summary>Категория Revit -> класс IFC из файла категорий. Только строки без подкатегории.</summary>
        public static Dictionary<string, string> CategoryMap(IEnumerable<LayerEntry> entries)
        {
            var map = new Dictionary<string, string>();
            foreach (var e in entries)
            {
                // Rows with a subcategory or without a class are ignored here.
                if (e.Subcategory.Length > 0 || e.Cls.Length == 0) continue;
                // Builds "Class.Type" when a predefined type is present, e.g. IfcWall with
                // STANDARD gives "IfcWall.STANDARD"; rows marked not exported map to "DontExport".
                string cls = e.Exported ? e.Cls + (e.Pt.Length > 0 ? "." + e.Pt : "") : "DontExport";
                // The first row for a category wins, and the same value is also stored under "#"
                // plus the category id, so lookups work by name or by id.
                if (!map.ContainsKey(e.Category)) map[e.Category] = cls;
                if (e.CatId != null && !map.ContainsKey("#" + e.CatId.Value.ToString(Inv))) map["#" + e.CatId.Value.ToString(Inv)] = cls;
            }
            return map;
        }

        // ---- Findings: что у настройки пойдёт не так / состояние применения в этой модели ----

        static bool SamePath(string a, string b)
        {
            // An empty path never matches anything, including another empty path.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Compares full paths case-insensitively with trailing backslashes removed; if
            // GetFullPath throws on an invalid path, the raw strings are compared instead.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        static Finding F(string sev, string code, string text) { return new Finding { Sev = sev, Code = code, Text = text }; }

        public static List<Finding> Findings(ExportConfig cfg, FindingContext ctx)
        {
            var list = new List<Finding>();
            if (cfg == null)
            {
                // With no config selected, a message appears only when the document has no saved
                // configs at all; otherwise the list is empty.
                if (ctx.Configs == 0)
                    list.Add(F(Info, "no_configs", "В документе нет сохранённых настроек экспорта IFC (используются стандартные). "
                        + "Файл маппинга и область проверки выберите сами."));
                return list;
            }
            string n = "«" + cfg.Name + "»";

            // These branches stop at the first failing condition: switched off, then no file, then
            // file missing. Mapping mismatch and syntax checks run only once the file exists.
            if (!cfg.UserPsets)
                list.Add(F(Error, "user_psets_off", "В настройке " + n + " выключено «Экспортировать пользовательские наборы свойств» — "
                    + "наборы из файла маппинга в IFC не попадут."));
            else if (cfg.UserPsetsFile.Length == 0)
                list.Add(F(Error, "user_psets_no_file", "В настройке " + n + " включены пользовательские наборы свойств, но файл маппинга не указан."));
            else if (!(ctx.FileExists ?? File.Exists)(cfg.UserPsetsFile))
                list.Add(F(Error, "user_psets_missing", "Файл маппинга из настройки " + n + " не найден на этом компьютере: " + cfg.UserPsetsFile
                    + " — экспорт выгрузит IFC без пользовательских наборов."));
            else
            {
                string pm = ctx.PluginMapping ?? "";
                if (pm.Length > 0 && !SamePath(pm, cfg.UserPsetsFile))
                    list.Add(F(Warning, "other_mapping", "В настройке " + n + " указан другой файл маппинга: " + cfg.UserPsetsFile
                        + ", а проверка идёт по " + pm + "."));
                // MappingErrors is optional; a null delegate or a null result skips the syntax
                // finding.
                int? errs = ctx.MappingErrors == null ? null : ctx.MappingErrors(cfg.UserPsetsFile);
                if (errs != null && errs > 0)
                    list.Add(F(Warning, "mapping_syntax", "В файле маппинга настройки " + n + " ошибок синтаксиса: " + errs
                        + " — часть свойств не выгрузится. Откройте «Проверку маппинга»."));
            }

            // Versions in Ifc4Family produce nothing; codes in the local list below give a
            // warning, and any other non-zero code gives only an info note.
            if (cfg.IfcVersion != null && !Ifc4Family.Contains(cfg.IfcVersion.Value))
            {
                int[] ifc2x3 = { 10, 21, 17, 24, 27, 8, 9 };
                if (ifc2x3.Contains(cfg.IfcVersion.Value))
                    list.Add(F(Warning, "ifc_version", "Версия IFC в настройке " + n + " — " + cfg.VersionTitle() + ". "
                        + "АГР и ГОСТ Р 10.0.02 требуют IFC4; плагин проверяет модель так, как она выгрузится в IFC4 "
                        + "(в IFC2x3 классы и PredefinedType другие)."));
                else if (cfg.IfcVersion.Value != 0)
                    list.Add(F(Info, "ifc_version", "Версия IFC в настройке " + n + " — " + cfg.VersionTitle() + "."));
            }

            if (cfg.VisibleOnly)
            {
                string vn = ctx.ViewName ?? "";
                list.Add(vn.Length > 0
                    ? F(Info, "visible_only", "Настройка " + n + " выгружает только элементы, видимые на виде «" + vn + "».")
                    : F(Info, "visible_only", "Настройка " + n + " выгружает только элементы, видимые на активном виде — "
                        + "перед экспортом откройте нужный вид (обычно 3D-вид для экспорта)."));
                // Severity depends on ctx.NeedsSpaces: a warning when spaces are required,
                // otherwise info.
                if (ctx.HasRooms && !cfg.RoomsInView)
                    list.Add(F(ctx.NeedsSpaces ? Warning : Info, "rooms_hidden", "В настройке " + n + " включено «только видимые на виде», но выключено "
                        + "«Экспортировать помещения в 3D-виде» — помещения и пространства (IfcSpace) в IFC не попадут."));
            }

            if (cfg.PhaseId != null)
            {
                string pn = ctx.PhaseName ?? "";
                // An empty phase name is read as the configured phase not existing in the
                // document.
                list.Add(F(Info, "phase", pn.Length > 0
                    ? "Выгружается стадия «" + pn + "»: элементы других стадий и снесённые в IFC не попадут."
                    : "В настройке " + n + " задана стадия, которой нет в документе."));
            }

            if (ctx.HasLinks && !cfg.LinksExported())
                list.Add(F(Info, "links_off", "Связанные файлы настройка " + n + " не выгружает — в IFC их не будет; проверяйте связи как отдельные модели."));
            if (cfg.Exclude.Count > 0)
                list.Add(F(Warning, "exclude", "В настройке " + n + " исключены из выгрузки: " + string.Join(", ", cfg.Exclude) + "."));
            if (cfg.ParamMapping)
                list.Add(F(Info, "param_mapping", "В настройке " + n + " включена таблица сопоставления параметров"
                    + (cfg.ParamMappingFile.Length > 0 ? " (" + cfg.ParamMappingFile + ")" : "")
                    + " — она меняет имена параметров при экспорте, плагин её не учитывает."));
            // When ctx.Templates is null, the template check is skipped entirely rather than
            // reported as missing.
            if (ctx.Templates != null && cfg.CategoryTemplate.Length > 0 && !ctx.Templates.Contains(cfg.CategoryTemplate))
                list.Add(F(Warning, "template_missing", "Шаблон сопоставления категорий «" + cfg.CategoryTemplate + "» из настройки " + n
                    + " не найден в документе — экспорт возьмёт шаблон по умолчанию."));

            return list;
        }
    }

    /// <summary>
    /// Область проверки: вид и стадия из выбранной настройки экспорта.
    /// </summary>
    public class Scope
    {
        public Autodesk.Revit.DB.Document Doc;
        public string Title = "вся модель";
        /// <summary>
        /// Ids of the non-type elements collected for the view; null means no view filtering.
        /// </summary>
        HashSet<long> visible;
        Autodesk.Revit.DB.ElementId phase;
        HashSet<string> exclude = new HashSet<string>();
        /// <summary>
        /// When true, IfcSpace elements pass the visibility filter even if they are not in the
        /// view's set.
        /// </summary>
        bool spacesAlways = true;

        public Scope(Autodesk.Revit.DB.Document doc, long? viewId, long? phaseId, IEnumerable<string> excl, bool spacesAlways, string title)
        {
            Doc = doc; Title = title; this.spacesAlways = spacesAlways;
            if (doc != null && viewId != null)
            {
                try
                {
                    // An id that does not resolve to a usable view makes the collector throw; the
                    // catch then leaves visibility unrestricted.
                    var col = new Autodesk.Revit.DB.FilteredElementCollector(doc, Rvt.EId(viewId.Value)).WhereElementIsNotElementType();
                    visible = new HashSet<long>(col.ToElementIds().Select(i => Rvt.Id(i)));
                }
                catch (Exception) { visible = null; } // несуществующий вид — без вырезания
            }
            if (doc != null && phaseId != null) phase = Rvt.EId(phaseId.Value);
            // Exclusions are stored upper-cased so that Skip matches class names regardless of
            // case.
            foreach (var s in excl ?? Enumerable.Empty<string>()) exclude.Add(s.ToUpperInvariant());
        }

        /// <summary>Область относится к этому документу? Пустой Doc — не относится ни к какому.</summary>
        public bool Applies(Autodesk.Revit.DB.Document doc)
        {
            // Relies on Document.Equals, so two distinct documents with the same title do not
            // match.
            return Doc != null && doc != null && doc.Equals(Doc);
        }

        /// <summary>Элемент не попадёт в выбранную настройку экспорта (вид, стадия, исключения класса).</summary>
        public bool Skip(Autodesk.Revit.DB.Element el, string ifcClass)
        {
            // Checks run in order: class exclusion, then view visibility, then phase. Any one of
            // them is enough to skip the element.
            string k = (ifcClass ?? "").ToUpperInvariant();
            if (exclude.Contains(k)) return true;
            if (visible != null && !visible.Contains(Rvt.Id(el)) && !(spacesAlways && k == "IFCSPACE")) return true;
            if (phase != null)
            {
                try
                {
                    var st = el.GetPhaseStatus(phase);
                    // Only elements that are New or Existing in the phase are kept; for example, a
                    // demolished element is skipped. If GetPhaseStatus throws, the element is
                    // kept.
                    if (st != Autodesk.Revit.DB.ElementOnPhaseStatus.New && st != Autodesk.Revit.DB.ElementOnPhaseStatus.Existing) return true;
                }
                catch (Exception) { }
            }
            return false;
        }
    }
}
