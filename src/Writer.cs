/*
 * Writes IDS check results into a Revit model through a text instance parameter, and builds
 * schedules that list the elements holding them. EnsureParam looks the parameter up by name among
 * the document's parameter bindings. If the parameter is missing, EnsureParam creates it through a
 * shared parameter file and binds it to the requested categories; if it exists, EnsureParam widens
 * its binding to any new categories. WriteValues takes the returned definition and a map of
 * element id to error text, and can blank stale values and stamp error-free checked elements.
 * MakeSchedules needs the parameter to be present, because Fill finds it by display name among the
 * schedulable fields. These methods modify the document, so Revit requires the caller to have a
 * transaction open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace IxtaTix
{
    /// <summary>Создание параметра проекта, запись ошибок, спецификации.</summary>
    public static class Writer
    {
        /// <summary>
        /// Group in the shared parameter file that holds created definitions; an existing group
        /// with this name is reused.
        /// </summary>
        private const string SpGroup = "IXTATIX";
        /// <summary>
        /// Characters refused in new parameter names; the same set is quoted in EnsureParam's error
        /// message, and SafeName replaces them with '_' in view names.
        /// </summary>
        private static readonly Regex BadName = new Regex(@"[{}\[\]|;<>?`~\\:]");

        /// <summary>
        /// Lazily yields every definition-binding pair; each enumeration starts a fresh iterator,
        /// so callers see the bindings as they are at that moment.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<KeyValuePair<Definition, Binding>> Bindings(Document doc)
        {
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            // Places the iterator before the first entry, so the first MoveNext lands on the first
            // pair.
            it.Reset();
            while (it.MoveNext())
                yield return new KeyValuePair<Definition, Binding>(it.Key, (Binding)it.Current);
        }

        /// <summary>Имена текстовых параметров экземпляра в модели.</summary>
        public static List<string> TextParams(Document doc)
        {
            // Keeps only text parameters bound per instance, which matches what EnsureParam
            // accepts for an existing parameter; the ordinal sort gives a culture-independent
            // order.
            return Bindings(doc)
                .Where(kv => kv.Value is InstanceBinding && Rvt.IsKind(kv.Key, Kind.Text))
                .Select(kv => kv.Key.Name)
                .Distinct()
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Linear, case-sensitive search by exact name, in which the first match wins; both outs
        /// are null when nothing matches.
        /// </summary>
        private static bool Find(Document doc, string name, out Definition d, out Binding b)
        {
            foreach (var kv in Bindings(doc))
                if (kv.Key.Name == name)
                {
                    d = kv.Key;
                    b = kv.Value;
                    return true;
                }
            d = null;
            b = null;
            return false;
        }

        /// <summary>
        /// Набор категорий для параметра: существующие (доступные в проекте) плюс нужные для записи.
        /// Отказ — категории, которые не могут принять параметры проекта.
        /// </summary>
        private static CategorySet CatSet(Document doc, IEnumerable<string> catIds, CategorySet old,
                                          List<string> added, List<string> refused)
        {
            var app = doc.Application;
            CategorySet set = app.Create.NewCategorySet();
            // Ids already in the set; duplicates among the old and the requested ids are checked
            // against it.
            var have = new HashSet<long>();
            // Old categories are copied over without being reported in added, so added lists only
            // categories new to the binding.
            if (old != null)
                foreach (Category c in old)
                {
                    set.Insert(c);
                    have.Add(Rvt.Id(c.Id));
                }
            foreach (string s in catIds)
            {
                long id;
                // Empty, non-numeric or already present ids are skipped silently; for example,
                // "5", "x", "5" leads to a single lookup of id 5.
                if (string.IsNullOrEmpty(s) || !long.TryParse(s, out id) || have.Contains(id)) continue;
                Category cat = null;
                // A lookup that throws is treated like an unknown id and skipped.
                try { cat = Category.GetCategory(doc, Rvt.EId(id)); } catch (Exception) { }
                if (cat == null) continue;
                // Categories that cannot take project parameters go to refused for the caller to
                // report, without stopping the rest.
                if (!cat.AllowsBoundParameters)
                {
                    refused.Add(cat.Name);
                    continue;
                }
                set.Insert(cat);
                have.Add(id);
                added.Add(cat.Name);
            }
            return set;
        }

        /// <summary>Привязать параметр из файла общих параметров.</summary>
        private static bool BindShared(Document doc, string name, Binding binding)
        {
            var app = doc.Application;
            string path = Config.SharedParamsPath;
            // Ensures the folder and an empty Unicode file exist so the application has a shared
            // parameter file to open.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path))
                File.WriteAllText(path, "", Encoding.Unicode);
            // The application's current shared parameter file is remembered and restored in
            // finally, so the switch does not outlive this call even if creation throws.
            string old = app.SharedParametersFilename;
            try
            {
                app.SharedParametersFilename = path;
                DefinitionFile file = app.OpenSharedParameterFile();
                if (file == null)
                    throw new WriteError("Revit не открыл файл общих параметров: " + path);
                DefinitionGroup grp = file.Groups[SpGroup] ?? file.Groups.Create(SpGroup);
                // A definition of this name already in the group is reused; only a missing one is
                // created, as text, with the description below.
                Definition def = grp.Definitions[name];
                if (def == null)
                {
                    var opts = Rvt.TextDefinitionOptions(name);
                    opts.Description = "Ошибки проверки по IDS (IXTATIX)";
                    def = grp.Definitions.Create(opts);
                }
                // Passes false here, whereas EnsureParam passes true when rebinding an existing
                // parameter.
                return Rvt.Insert(doc, def, binding, false);
            }
            finally
            {
                // A null previous path is restored as empty text; errors while restoring are
                // swallowed so they cannot hide the result or the exception from the try.
                try { app.SharedParametersFilename = old ?? ""; } catch (Exception) { }
            }
        }

        /// <summary>
        /// Параметр проекта: если такого нет (и create) — текстовый параметр проекта;
        /// если есть — обязан быть текстовым, категории дополняются.
        /// </summary>
        public static Definition EnsureParam(Document doc, string name, IEnumerable<string> catIds,
                                             bool create, List<string> msgs)
        {
            // Trimmed before lookup, so " Errors " and "Errors" name the same parameter.
            name = (name ?? "").Trim();
            if (name.Length == 0)
                throw new WriteError("Не задано имя параметра");
            var added = new List<string>();
            var refused = new List<string>();
            Definition defn;
            Binding binding;
            if (!Find(doc, name, out defn, out binding))
            {
                // Without create, a missing parameter is an error that names the model, so the
                // user sees which document lacks it.
                if (!create)
                    throw new WriteError("В модели «" + doc.Title + "» нет параметра проекта «" + name + "»");
                // The name is validated only on creation; an existing parameter is accepted under
                // any name.
                if (BadName.IsMatch(name))
                    throw new WriteError("Недопустимые символы в имени параметра: { } [ ] | ; < > ? ` ~ \\ :");
                // With old set to null, the set holds only those requested categories that accept
                // bound parameters.
                CategorySet set = CatSet(doc, catIds, null, added, refused);
                if (set.IsEmpty)
                    throw new WriteError("Ни одна из категорий с ошибками не допускает параметры проекта");
                if (!BindShared(doc, name, doc.Application.Create.NewInstanceBinding(set)))
                    throw new WriteError("Revit не добавил параметр «" + name +
                                         "» (возможно, общий параметр с таким именем уже есть)");
                msgs.Add(doc.Title + ": создан текстовый параметр «" + name + "» для " + added.Count + " категорий");
                if (refused.Count > 0)
                    msgs.Add("Категории без параметров проекта (пропущены): " +
                             string.Join(", ", refused.Distinct().OrderBy(x => x)));
                // Looks the parameter up again to get the definition as bound in the document,
                // which the InternalDefinition cast below relies on.
                if (!Find(doc, name, out defn, out binding))
                    throw new WriteError("Параметр «" + name + "» создан, но не найден в модели");
                // Letting values vary between group instances is best effort; if it fails, the
                // parameter is still returned.
                try
                {
                    var internalDef = defn as InternalDefinition;
                    if (internalDef != null)
                        internalDef.SetAllowVaryBetweenGroups(doc, true);
                }
                catch (Exception) { }
                return defn;
            }
            // An existing parameter must be text and bound per instance, since WriteValues stores
            // a string on each element.
            if (!Rvt.IsKind(defn, Kind.Text))
                throw new WriteError("Параметр «" + name + "» не текстовый — выберите текстовый параметр");
            var inst = binding as InstanceBinding;
            if (inst == null)
                throw new WriteError("«" + name + "» — параметр типа; нужен параметр экземпляра");
            // Merges the current categories with the requested ones; added then holds only those
            // new to the binding.
            CategorySet newSet = CatSet(doc, catIds, inst.Categories, added, refused);
            // Rebinds only when something was added, leaving an unchanged binding alone; the
            // boolean result selects the success or failure message.
            if (added.Count > 0)
            {
                msgs.Add(Rvt.Insert(doc, defn, doc.Application.Create.NewInstanceBinding(newSet), true)
                    ? doc.Title + ": параметр «" + name + "» добавлен категориям: " + string.Join(", ", added)
                    : doc.Title + ": Revit не добавил параметр «" + name + "» категориям: " + string.Join(", ", added));
            }
            if (refused.Count > 0)
                msgs.Add("Категории без параметров проекта (пропущены): " +
                         string.Join(", ", refused.Distinct().OrderBy(x => x)));
            return defn;
        }

        /// <summary>
        /// Finds the binding again by the definition's name and returns its category ids, or an
        /// empty list when the binding is missing or not an element binding.
        /// </summary>
        private static List<ElementId> BoundCategories(Document doc, Definition defn)
        {
            Definition d;
            Binding b;
            if (Find(doc, defn.Name, out d, out b) && b is ElementBinding eb)
                return eb.Categories.Cast<Category>().Select(c => c.Id).ToList();
            return new List<ElementId>();
        }

        /// <summary>Элементы с параметром, но не входящие в полученные ошибки (кандидаты очистки).</summary>
        private static System.Collections.Generic.IEnumerable<Parameter> ClearCandidates(Document doc, Definition defn,
                                                                                         IEnumerable<long> errIds, HashSet<long> checkedIds)
        {
            // A HashSet argument is used as is; other sequences, such as values.Keys from
            // WriteValues, are copied into one.
            HashSet<long> errSet = errIds as HashSet<long> ?? new HashSet<long>(errIds);
            List<ElementId> cats = BoundCategories(doc, defn);
            // With no bound categories there are no elements to scan.
            if (cats.Count == 0) yield break;
            var mf = new ElementMulticategoryFilter(cats);
            // Scans element instances only, excluding element types, because the parameter is
            // bound per instance.
            foreach (Element e in new FilteredElementCollector(doc).WherePasses(mf).WhereElementIsNotElementType())
            {
                long id = Rvt.Id(e);
                // Elements with errors are about to get new text, and checked elements are handled
                // by WriteValues, so both are excluded here.
                if (errSet.Contains(id) || checkedIds.Contains(id)) continue;
                Parameter p = e.get_Parameter(defn);
                // Only writable parameters holding non-empty text qualify, so values that are
                // already blank are neither counted nor rewritten.
                if (p == null || p.IsReadOnly || string.IsNullOrEmpty(p.AsString())) continue;
                yield return p;
            }
        }

        /// <summary>
        /// Number of values that WriteValues with clearOld would blank, given the same ids; zero
        /// when the parameter is missing. It runs the full collector, so the cost grows with model
        /// size.
        /// </summary>
        public static int CountClearable(Document doc, string name, IEnumerable<long> errIds, HashSet<long> checkedIds)
        {
            Definition d;
            Binding b;
            if (!Find(doc, name, out d, out b)) return 0;
            return ClearCandidates(doc, d, errIds, checkedIds).Count();
        }

        /// <summary>
        /// Запись ошибок в модель. clearOld — очистить прежние значения у элементов без ошибок.
        /// okText!=null — проверенным элементам без ошибок записать этот текст.
        /// </summary>
        public static WriteStats WriteValues(Document doc, Definition defn, Dictionary<long, string> values,
                                             HashSet<long> checkedIds, string okText, bool clearOld, Action<string, double> progress)
        {
            var st = new WriteStats();
            // Clearing runs first and skips both error ids and checked ids, so it never touches an
            // element that the loop below writes.
            if (clearOld)
                foreach (Parameter p in ClearCandidates(doc, defn, values.Keys, checkedIds))
                {
                    try { p.Set(""); st.Cleared++; }
                    catch (Exception) { st.Failed++; }
                }
            // Work list: error texts first, then checked elements without errors. These get okText
            // if it is given, "" if clearOld is set, and are otherwise left untouched.
            var list = values.Select(kv => new KeyValuePair<long, string>(kv.Key, kv.Value)).ToList();
            if (!string.IsNullOrEmpty(okText))
                list.AddRange(checkedIds.Where(i => !values.ContainsKey(i))
                                        .Select(i => new KeyValuePair<long, string>(i, okText)));
            else if (clearOld)
                list.AddRange(checkedIds.Where(i => !values.ContainsKey(i))
                                        .Select(i => new KeyValuePair<long, string>(i, "")));
            for (int off = 0; off < list.Count; off++)
            {
                // Reports every 500 items; for example, 1200 items report at 0, 500 and 1000 with
                // fractions 0, 0.42 and 0.83.
                if (progress != null && off % 500 == 0)
                    progress("Запись в «" + doc.Title + "»: " + off + " / " + list.Count,
                             (double)off / Math.Max(list.Count, 1));
                long id = list[off].Key;
                string v = list[off].Value;
                Element e = doc.GetElement(Rvt.EId(id));
                // Ids that resolve to no element count as Failed, while elements lacking the
                // parameter are counted separately as NoParam.
                if (e == null)
                {
                    st.Failed++;
                    continue;
                }
                Parameter p = e.get_Parameter(defn);
                if (p == null)
                {
                    st.NoParam++;
                    continue;
                }
                if (p.IsReadOnly)
                {
                    st.Failed++;
                    continue;
                }
                try
                {
                    // Set is called only when the text differs, and a null current value compares
                    // as empty.
                    if ((p.AsString() ?? "") != v)
                        p.Set(v);
                    // Written counts error entries even when the value was unchanged, Ok counts
                    // okText stamps, and blanking with "" counts nothing.
                    if (values.ContainsKey(id)) st.Written++;
                    else if (v.Length > 0) st.Ok++;
                }
                catch (Exception)
                {
                    st.Failed++;
                }
            }
            return st;
        }

        private static string SafeName(string s)
        {
            // Replaces each refused character with '_' and then trims; for example, "IDS · A:B"
            // becomes "IDS · A_B".
            return BadName.Replace(s, "_").Trim();
        }

        private static ViewSchedule FindSchedule(Document doc, string name)
        {
            // Returns the first non-template schedule with exactly this name, or null.
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                   .FirstOrDefault(v => !v.IsTemplate && v.Name == name);
        }

        /// <summary>
        /// Clears filters, sort and group fields, then all fields, so Fill rebuilds the definition
        /// from scratch; the field ids are copied to a list before removal.
        /// </summary>
        private static void Reset(ScheduleDefinition d)
        {
            while (d.GetFilterCount() > 0)
                d.RemoveFilter(0);
            while (d.GetSortGroupFieldCount() > 0)
                d.RemoveSortGroupField(0);
            foreach (ScheduleFieldId fid in d.GetFieldOrder().ToList())
                d.RemoveField(fid);
        }

        /// <summary>
        /// Tries the names in order and adds the first built-in parameter this schedule can show,
        /// or returns null; for example, the level column falls back from SCHEDULE_LEVEL_PARAM to
        /// LEVEL_PARAM and then to FAMILY_LEVEL_PARAM.
        /// </summary>
        private static ScheduleField AddBip(ScheduleDefinition d, Dictionary<long, SchedulableField> byPid, params string[] bips)
        {
            foreach (string nm in bips)
            {
                BuiltInParameter? bip = Rvt.Bip(nm);
                SchedulableField sf;
                // Built-in parameters are matched by their enum value against the parameter-id
                // key.
                if (bip.HasValue && byPid.TryGetValue((long)bip.Value, out sf))
                    return d.AddField(sf);
            }
            return null;
        }

        /// <summary>
        /// Rebuilds sched to list only elements whose paramName value is non-empty and, when okText
        /// is given, different from okText.
        /// </summary>
        private static void Fill(Document doc, ViewSchedule sched, string paramName, string okText, bool multi)
        {
            ScheduleDefinition d = sched.Definition;
            Reset(d);
            var byPid = new Dictionary<long, SchedulableField>();
            var byName = new Dictionary<string, SchedulableField>();
            // Indexes schedulable fields by parameter id and by display name; the first occurrence
            // wins on duplicates, and fields that throw are skipped.
            foreach (SchedulableField sf in d.GetSchedulableFields())
                try
                {
                    long pid = Rvt.Id(sf.ParameterId);
                    if (!byPid.ContainsKey(pid)) byPid[pid] = sf;
                    string nm = sf.GetName(doc);
                    if (!byName.ContainsKey(nm)) byName[nm] = sf;
                }
                catch (Exception) { }
            // Multi-category schedules group by category and single-category ones by room number;
            // both then sort by family and type.
            ScheduleField groupField = multi
                ? AddBip(d, byPid, "ELEM_CATEGORY_PARAM", "ELEM_CATEGORY_PARAM_MT")
                : AddBip(d, byPid, "ROOM_NUMBER");
            // Optional columns are skipped silently when unavailable, because AddBip then adds
            // nothing.
            if (!multi) AddBip(d, byPid, "ROOM_NAME");
            ScheduleField typeField = AddBip(d, byPid, "ELEM_FAMILY_AND_TYPE_PARAM");
            if (!multi)
            {
                AddBip(d, byPid, "SCHEDULE_LEVEL_PARAM", "LEVEL_PARAM", "FAMILY_LEVEL_PARAM");
                AddBip(d, byPid, "ALL_MODEL_MARK");
            }
            SchedulableField target;
            // The target is found by display name, so a parameter this schedule cannot show aborts
            // the whole schedule.
            if (!byName.TryGetValue(paramName, out target))
                throw new WriteError("Параметр «" + paramName + "» недоступен в спецификации «" + sched.Name + "»");
            ScheduleField paramField = d.AddField(target);
            // Setting a narrow column width is best effort.
            try { paramField.GridColumnWidth = 1; } catch (Exception) { }
            ScheduleFilterType ft;
            // Uses a HasValue filter when this enum defines one, falling back to NotEqual "" when
            // the value is absent or rejected.
            if (Enum.TryParse("HasValue", out ft))
                try { d.AddFilter(new ScheduleFilter(paramField.FieldId, ft)); }
                catch (Exception) { d.AddFilter(new ScheduleFilter(paramField.FieldId, ScheduleFilterType.NotEqual, "")); }
            else
                d.AddFilter(new ScheduleFilter(paramField.FieldId, ScheduleFilterType.NotEqual, ""));
            // Also hides elements stamped with okText, so only errors remain.
            if (!string.IsNullOrEmpty(okText))
                d.AddFilter(new ScheduleFilter(paramField.FieldId, ScheduleFilterType.NotEqual, okText));
            // Sorts by the group field and then by type, skipping either one if it was not found.
            foreach (ScheduleField sfld in new[] { groupField, typeField })
                if (sfld != null)
                    d.AddSortGroupField(new ScheduleSortGroupField(sfld.FieldId));
            // Itemized, so each element gets its own row.
            d.IsItemized = true;
        }

        private static string UniqueViewName(Document doc, string name)
        {
            // Checks the names of every view, not only schedules.
            var have = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name));
            if (!have.Contains(name)) return name;
            int i = 2;
            // Finds the first free " (n)" suffix starting at 2; for example, with "S" and "S (2)"
            // taken, the result is "S (3)".
            for (; have.Contains(name + " (" + i + ")"); i++) { }
            return name + " (" + i + ")";
        }

        /// <summary>Сделать спецификации по категориям с ошибками и/или одну сводную. Возвращает имена видов.</summary>
        public static List<string> MakeSchedules(Document doc, string paramName, IEnumerable<string> catIds,
                                                 bool byCategory, bool combined, string okText, List<string> warns)
        {
            var names = new List<string>();
            // Category ids are parsed, de-duplicated and sorted ascending, so each category gets
            // at most one schedule, made in id order.
            if (byCategory)
                foreach (long cid in catIds.Where(c => !string.IsNullOrEmpty(c)).Select(long.Parse).Distinct().OrderBy(x => x))
                {
                    Category cat = null;
                    try { cat = Category.GetCategory(doc, Rvt.EId(cid)); } catch (Exception) { }
                    if (cat == null) continue;
                    // Categories that a schedule cannot target are reported in warns and skipped.
                    if (!ViewSchedule.IsValidCategoryForSchedule(cat.Id))
                    {
                        warns.Add("Для категории «" + cat.Name + "» спецификацию создать нельзя");
                        continue;
                    }
                    string vname = SafeName("IDS · " + paramName + " · " + cat.Name);
                    try
                    {
                        ViewSchedule v = FindSchedule(doc, vname);
                        // An existing schedule with this name is reused only if it targets the
                        // same category; otherwise a new one is created under a unique name.
                        if (v == null || Rvt.Id(v.Definition.CategoryId) != cid)
                        {
                            v = ViewSchedule.CreateSchedule(doc, cat.Id);
                            v.Name = UniqueViewName(doc, vname);
                        }
                        Fill(doc, v, paramName, okText, false);
                        names.Add(v.Name);
                    }
                    catch (Exception e)
                    {
                        // A failure for one category, including Fill's missing-parameter error,
                        // goes to warns without stopping the others.
                        warns.Add("«" + cat.Name + "»: " + e.Message);
                    }
                }
            if (combined)
            {
                string vname = SafeName("IDS · " + paramName + " · Все категории");
                try
                {
                    ViewSchedule v = FindSchedule(doc, vname);
                    // InvalidElementId as the category marks a multi-category schedule; a
                    // same-named schedule of another kind is kept, and the new one gets a suffixed
                    // name.
                    if (v == null || v.Definition.CategoryId != ElementId.InvalidElementId)
                    {
                        v = ViewSchedule.CreateSchedule(doc, ElementId.InvalidElementId);
                        v.Name = UniqueViewName(doc, vname);
                    }
                    Fill(doc, v, paramName, okText, true);
                    names.Add(v.Name);
                }
                catch (Exception e)
                {
                    warns.Add("Сводная спецификация: " + e.Message);
                }
            }
            return names;
        }
    }
}
