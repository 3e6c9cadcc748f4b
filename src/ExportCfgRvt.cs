/*
 * Reads export configurations saved as Extensible Storage entities on the project's DataStorage
 * elements under three schemas, turns each into an ExportConfig and keeps one per name. It also
 * builds a Category to Ifc-Class table from the chosen source (the layers file named in Revit.ini,
 * a given file, or an empty dictionary labelled as the plugin's built-in table), then applies user
 * overrides on top. From an export setting or the active view it builds a Scope for the export.
 * Most reads catch exceptions and return null, an empty value, or a description string that says
 * where the data came from or why it fell back. ModelInfo and ExtractOptions carry the chosen
 * model and export options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace IxtaTix
{
    /// <summary>
    /// Adapter layer: reads export configurations stored in the project
    /// `DataStorage` (GUID-JSON, DCB88B13... and the legacy schema) and turns
    /// them into export scopes, plus the Revit Categories table used for the
    /// Ifc-Class mapping.
    /// </summary>
    public static class ExportCfgRvt
    {
        /// <summary>
        /// Schema GUIDs, resolved at read time through Lookup; the first two are read from a single
        /// MapField, as a JSON string and as a string-to-string dictionary respectively.
        /// </summary>
        const string SchemaJson = "C2A3E6FE-CE51-4F35-8FF1-20C34567B687";
        const string SchemaMap  = "DCB88B13-594F-44F6-8F5D-AE9477305AC3";
        // Legacy schema: simple key -> value fields.
        const string SchemaOld  = "A1E672E5-AC88-4933-A019-F9068402CFA7";

        /// <summary>
        /// Any exception, such as a malformed GUID string, becomes null, and ReadConfigs drops a
        /// schema whose lookup gave null.
        /// </summary>
        static Schema Lookup(string guid)
        {
            try { return Schema.Lookup(System.Guid.Parse(guid)); }
            catch (Exception) { return null; }
        }

        // Call Entity.Get<T> via reflection (safe across API revisions).
        static object GetGeneric(Entity ent, Field f, Type t)
        {
            // Finds the open generic Get overload that takes exactly one Field, so the type
            // argument can come from Field.ValueType at run time; if no such overload exists the
            // result is null.
            var m = typeof(Entity).GetMethods().FirstOrDefault(x => x.Name == "Get" && x.IsGenericMethodDefinition
                                                                && x.GetParameters().Length == 1
                                                                && x.GetParameters()[0].ParameterType == typeof(Field));
            return m?.MakeGenericMethod(t).Invoke(ent, new object[] { f });
        }

        /// <summary>
        /// Dispatches on kind: "json" and "map" read only MapField, and any other kind (ReadConfigs
        /// passes "old") walks every field; null means nothing usable was found, for example a
        /// missing field or an empty string.
        /// </summary>
        static ExportConfig Read(Entity ent, Schema sc, string kind)
        {
            if (kind == "json")
            {
                var f = sc.GetField("MapField");
                if (f == null) return null;
                string json = ent.Get<string>(f);
                return string.IsNullOrEmpty(json) ? null : ExportCfg.ParseJson(json, "");
            }
            if (kind == "map")
            {
                var f = sc.GetField("MapField");
                if (f == null) return null;
                var dict = ent.Get<IDictionary<string, string>>(f);
                if (dict == null) return null;
                return ExportCfg.Normalize(
                    dict.ToDictionary(k => k.Key, k => (object)k.Value), "");
            }
            // legacy: every simple field as a loose-typed value; element ids
            // become numbers so scope resolution keeps working.
            var raw = new Dictionary<string, object>();
            foreach (var f in sc.ListFields())
            {
                try
                {
                    // Only simple fields of type string, bool, int, short or ElementId are kept,
                    // and a field whose read throws is skipped, so one bad field does not lose the
                    // others.
                    if (f.ContainerType != ContainerType.Simple) continue;
                    var t = f.ValueType;
                    if (t != typeof(string) && t != typeof(bool) && t != typeof(int)
                        && t != typeof(short) && t != typeof(ElementId)) continue;
                    object v = GetGeneric(ent, f, t);
                    // An element id is stored as a double, so an id of 312 is kept as 312.0.
                    if (v is ElementId eid) v = (double)Rvt.Id(eid);
                    raw[f.FieldName] = v;
                }
                catch (Exception) { }
            }
            if (raw.Count == 0) return null;
            return ExportCfg.Normalize(raw, "");
        }

        // Read ALL export configs stored in the project. When several
        // records carry the same config name, the first one found wins.
        public static List<ExportConfig> ReadConfigs(Document doc)
        {
            var configs = new List<ExportConfig>();
            // Names already taken; HashSet.Add returns false for a repeat, which keeps the first
            // config with that name.
            var names = new HashSet<string>();

            // Schemas not found in the session are dropped, and with none found no element is
            // scanned at all.
            var schemas = new[] {
                Tuple.Create("json", Lookup(SchemaJson)),
                Tuple.Create("map", Lookup(SchemaMap)),
                Tuple.Create("old", Lookup(SchemaOld))
            }.Where(x => x.Item2 != null).ToList();
            if (schemas.Count == 0) return configs;

            var all = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).ToList();
            // Discovery order is element by element, and within one element json, then map, then
            // old, so one DataStorage can yield several configs if it holds entities of several
            // schemas.
            foreach (DataStorage d in all)
            {
                foreach (var t in schemas)
                {
                    ExportConfig c = null;
                    try
                    {
                        var ent = d.GetEntity(t.Item2);
                        // An invalid entity means the element has no data for this schema;
                        // continue moves on to the next schema.
                        if (ent == null || !ent.IsValid()) continue;
                        c = Read(ent, t.Item2, t.Item1);
                    }
                    catch (Exception) { }
                    // Configs with an empty name are discarded.
                    if (c != null && c.Name.Length > 0 && names.Add(c.Name)) configs.Add(c);
                }
            }

            // Case-insensitive order via lower-cased keys compared ordinally, so "beta" sorts
            // after "Alpha".
            return configs.OrderBy(c => c.Name.ToLowerInvariant(), StringComparer.Ordinal).ToList();
        }

        // Revit.ini `ExportToClassIFC` layers file path.
        public static string RevitIniLayersPath(Autodesk.Revit.ApplicationServices.Application app)
        {
            // For VersionNumber "2024" the file read is AppData\Roaming\Autodesk\Revit\Autodesk
            // Revit 2024\Revit.ini.
            string ver = app.VersionNumber;
            string revitIni = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Autodesk Revit " + ver, "Revit.ini");
            string raw = "";
            try
            {
                string iniText = Ids.ReadText(revitIni);
                // The first line whose trimmed, lower-cased text starts with the key wins; the
                // value is split at the first '=' only, so a value containing '=' is kept whole.
                // An unreadable ini leaves raw empty.
                foreach (var line in iniText.Split('\n'))
                {
                    var t = line.Trim().ToLowerInvariant();
                    if (t.StartsWith("exporttoclassifc=", StringComparison.Ordinal))
                    {
                        raw = line.Split(new[] { '=' }, 2)[1].Trim();
                        break;
                    }
                }
            }
            catch (Exception) { }

            var candidates = new List<string>();
            // A relative value is resolved against the process base directory, not the ini file's
            // folder.
            if (raw.Length > 0)
                candidates.Add(Path.IsPathRooted(raw)
                    ? raw
                    : Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, raw)));
            // The ProgramData layers file is the fallback; the first candidate that exists is
            // returned, and an empty string means none did.
            candidates.Add(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "RVT " + ver, "exportlayers-ifc-IAI.txt"));

            return candidates.FirstOrDefault(File.Exists) ?? "";
        }

        // Always null: the project's Revit Categories come from the
        // active Revit.ini, not a saved template.
        public static List<string> TemplateNames(Document doc) => null;

        static List<LayerEntry> TemplateEntries(Document doc, string name, out string tname)
        {
            tname = name;
            return null;
        }

        // Revit → Categories: active-project table with the built-in
        // fallback when the file is missing/empty.
        public static Tuple<Dictionary<string, string>, string> RevitCategoryTable(Document doc, ExportConfig cfg)
        {
            if (TemplateNames(doc) != null)
            {
                string tname;
                var entries = TemplateEntries(doc, cfg?.CategoryTemplate ?? "", out tname);
                if (entries != null && entries.Count > 0)
                    return Tuple.Create(ExportCfg.CategoryMap(entries), "шаблон Revit «" + tname + "»");
            }
            // An empty path means no layers file was found; a read or parse failure returns an
            // empty map with the error message put into the description.
            string path = RevitIniLayersPath(doc.Application);
            if (path.Length > 0)
            {
                try
                {
                    var map = ExportCfg.CategoryMap(ExportCfg.ParseLayers(Ids.ReadText(path)));
                    return Tuple.Create(map, "файл " + path);
                }
                catch (Exception ex)
                {
                    return Tuple.Create(new Dictionary<string, string>(),
                        "файл " + path + " не прочитан (" + ex.Message + ") — встроенная таблица плагина");
                }
            }
            return Tuple.Create(new Dictionary<string, string>(),
                "таблица Revit не найдена — встроенная таблица плагина");
        }

        /// <summary>
        /// Exceptions from reading or parsing propagate; CatmapFor catches them.
        /// </summary>
        public static Dictionary<string, string> FileCategoryTable(string path)
        {
            return ExportCfg.CategoryMap(ExportCfg.ParseLayers(Ids.ReadText(path)));
        }

        public static ExportConfig FindConfig(IEnumerable<ExportConfig> configs, string name)
        {
            // Exact, case-sensitive name match; null when no config has that name.
            return configs.FirstOrDefault(c => c.Name == name);
        }

        // Category -> Ifc-Class table for the chosen source plus overrides.
        public static Tuple<Dictionary<string, string>, string> CatmapFor(
            Document doc, string src, string path, ExportConfig cfg,
            Dictionary<string, string> overrides)
        {
            // These defaults also cover "file" with an empty path, which leaves the empty table
            // and built-in description as they are.
            Dictionary<string, string> tbl = new Dictionary<string, string>();
            string desc = "встроенная таблица плагина";
            try
            {
                switch (src)
                {
                    case "revit":
                    {
                        var r = RevitCategoryTable(doc, cfg);
                        tbl = r.Item1;
                        desc = r.Item2;
                        break;
                    }
                    case "file":
                        if (!string.IsNullOrEmpty(path))
                        {
                            tbl = FileCategoryTable(path);
                            desc = "файл " + path;
                        }
                        break;
                    default: // builtin
                        tbl = new Dictionary<string, string>();
                        desc = "встроенная таблица плагина";
                        break;
                }
            }
            catch (Exception ex)
            {
                tbl = new Dictionary<string, string>();
                desc = "не удалось прочитать таблицу (" + ex.Message + ") — встроенная таблица плагина";
            }
            // Copying first keeps the source's dictionary unchanged; overrides then add or replace
            // key by key, so an override "Walls" to "IfcWall" wins over the file's entry for
            // "Walls".
            tbl = new Dictionary<string, string>(tbl);
            if (overrides != null)
                foreach (var kv in overrides) tbl[kv.Key] = kv.Value;
            return Tuple.Create(tbl, desc);
        }

        public static string ElementName(Document doc, long? id)
        {
            // Returns an empty string for a null id, an element that does not exist, or any
            // failure; ScopeFor treats an empty name as a missing view.
            if (!id.HasValue) return "";
            try { return doc.GetElement(Rvt.EId(id.Value))?.Name ?? ""; }
            catch (Exception) { return ""; }
        }

        // Export scope per the chosen export setting; falls back to whole
        // model when the setting is unknown or a view/phase is missing.
        public static Tuple<Scope, string> ScopeFor(Document doc, string code, ExportConfig c)
        {
            // "view" scopes to the active view with rooms included, "export" follows the chosen
            // config, and any other code returns a null Scope, which the description calls the
            // whole model.
            try
            {
                if (code == "view")
                {
                    var v = doc.ActiveView;
                    return Tuple.Create(new Scope(doc, Rvt.Id(v), null, null, true,
                        "видимое на виде «" + v.Name + "»"),
                        "видимое на виде «" + v.Name + "» (помещения — все)");
                }
                if (code == "export")
                {
                    if (c == null) return Tuple.Create((Scope)null, "вся модель (настройка экспорта не выбрана)");
                    var bits = new List<string>();
                    long? viewId = null;
                    // If the saved view id no longer resolves to a named element, the active view
                    // is used instead; without VisibleOnly viewId stays null while phase and
                    // exclusions still apply.
                    if (c.VisibleOnly)
                    {
                        string vn = ElementName(doc, c.ViewId);
                        if (vn.Length > 0) viewId = c.ViewId;
                        else { viewId = Rvt.Id(doc.ActiveView); vn = doc.ActiveView.Name; }
                        bits.Add("видимое на виде «" + vn + "»" + (c.RoomsInView ? "" : ", без помещений"));
                    }
                    if (c.PhaseId != null) bits.Add("стадия «" + ElementName(doc, c.PhaseId) + "»");
                    if (c.Exclude.Count > 0) bits.Add("без " + string.Join(", ", c.Exclude));
                    string desc = "как в настройке «" + c.Name + "»: " + (bits.Count > 0 ? string.Join(", ", bits) : "вся модель");
                    return Tuple.Create(new Scope(doc, viewId, c.PhaseId, c.Exclude, c.RoomsInView, desc), desc);
                }
            }
            catch (Exception ex)
            {
                return Tuple.Create((Scope)null, "вся модель (не удалось определить область: " + ex.Message + ")");
            }
            return Tuple.Create((Scope)null, "вся модель");
        }

        public static bool HasRooms(Document doc)
        {
            try
            {
                // Any element in the Rooms category counts.
                return new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .GetElementCount() > 0;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Thrown when the user cancels.</summary>
    public class CancelledByUser : Exception
    {
        public CancelledByUser() : base() { }
    }

    /// <summary>An open model the plugin can read from: the active
    /// document itself, another open document, or a loaded Revit link.</summary>
    public class ModelInfo
    {
        public string Key;
        public string Title;
        public string Kind;           // 'host' | 'open' | 'link'
        public Document Doc;
        public RevitLinkInstance LinkInstance; // set for 'link'
        public string ParentTitle = "";
        public string MappingPath = "";
        /// <summary>
        /// Maps Kind to a user-facing label; an unknown kind is shown as its raw text.
        /// </summary>
        public string DisplayKind
        {
            get
            {
                switch (Kind)
                {
                    case "host": return "активная";
                    case "open": return "открыта";
                    case "link": return "связь";
                    default: return Kind;
                }
            }
        }
        /// <summary>
        /// True only for the host and other open documents; a loaded link gives false.
        /// </summary>
        public bool Writable { get { return Kind == "host" || Kind == "open"; } }
    }

    /// <summary>Export options: which classes to include and
    /// Materials/Classification/Guid toggles.</summary>
    public class ExtractOptions
    {
        public Mapping Mapping;
        public HashSet<string> Classes;  // null = all
        public bool WithMaterials;
        public bool WithClassification;
        public bool WithGuid;
        public Scope Scope;
        public Dictionary<string, string> CategoryMap = new Dictionary<string, string>(); // chosen Revit→Ifc-Class table
        /// <summary>
        /// Classes is compared against the upper-cased name, so its entries must be upper case:
        /// "IfcWall" matches "IFCWALL", and a null Classes accepts every class.
        /// </summary>
        public bool Wants(string ifc) { return Classes == null || Classes.Contains(ifc.ToUpperInvariant()); }
    }
}
