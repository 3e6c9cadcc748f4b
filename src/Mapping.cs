/*
 * Reads a tab-separated mapping text into per-class lists of IFC properties and hands them out
 * through IMappingHints. Parse walks the lines once and keeps the current set header in local
 * state, so each property line is attached to every class that header names. Problems go into
 * Warnings instead of throwing; only a result with no properties throws. PropsForClass later
 * merges a class's own list with its TYPE class list and caches the merge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxtaTix
{
    /// <summary>
    /// Маппинг свойств по классам IFC. Строка «PropertySet:» (через табуляцию)
    /// задаёт набор, его тип (I — экземпляр, T — тип) и классы IFC через
    /// запятую; строки под ней — свойство, тип данных и параметр Revit
    /// (если параметр не указан, берётся имя свойства). Пустые строки и
    /// строки с «#» пропускаются.
    /// </summary>
    public class Mapping : IMappingHints
    {
        /// <summary>
        /// Keys are upper-cased IFC class names. Each list holds one Prop per set and property
        /// declared for that class, in file order.
        /// </summary>
        public Dictionary<string, List<Prop>> ByClass = new Dictionary<string, List<Prop>>();
        /// <summary>
        /// Counts property lines under each set, not classes: a line under a header naming three
        /// classes adds one, even when every class on it was a duplicate.
        /// </summary>
        public Dictionary<string, int> Psets = new Dictionary<string, int>(); // набор → свойств
        public List<string> Warnings = new List<string>();
        public string Source = "";

        /// <summary>
        /// Cache entry for PropsForClass: the own and type lists with their counts at merge time,
        /// used to tell whether Res is still current.
        /// </summary>
        sealed class Merged
        { public List<Prop> Own, Typed, Res; public int OwnN, TypedN; }
        readonly Dictionary<string, Merged> withType = new Dictionary<string, Merged>();

        /// <summary>
        /// These names are lower-case to match DType, which Parse lower-cases.
        /// </summary>
        public static readonly string[] BoolTypes = { "boolean", "logical" };
        public static readonly string[] IntTypes = { "integer" };
        public static readonly string[] RealTypes = { "real", "number", "length", "positivelength",
            "area", "volume", "angle", "positiveratio", "ratio", "numeric" };

        /// <summary>
        /// Свойства класса плюс свойства его типа (класс + TYPE), которых нет
        /// среди своих; добавленные — со Scope T. Результат кэшируется.
        /// </summary>
        public List<Prop> PropsForClass(string ifcClass)
        {
            string cls = (ifcClass ?? "").ToUpperInvariant();
            if (!ByClass.TryGetValue(cls, out List<Prop> own)) own = null;
            // An empty name, a name ending in TYPE, or a class with no non-empty TYPE entry gets
            // the own list itself (not a copy) or a new empty list.
            if (cls.Length == 0 || cls.EndsWith("TYPE", StringComparison.Ordinal) ||
                !ByClass.TryGetValue(cls + "TYPE", out List<Prop> typed) || typed == null || typed.Count == 0)
            {
                return own ?? new List<Prop>();
            }
            lock (withType)
            {
                // Under the lock, the cached result is reused only while both lists are the same
                // objects with the same counts. Replacing or appending to either list forces a new
                // merge.
                if (withType.TryGetValue(cls, out Merged m) && ReferenceEquals(m.Own, own) &&
                    ReferenceEquals(m.Typed, typed) && m.OwnN == (own?.Count ?? 0) &&
                    m.TypedN == typed.Count) return m.Res;
                var res = own ?? new List<Prop>();
                // Properties match on set plus name, with \x1 keeping the two parts apart.
                // Example: IFCWALL has Pset_WallCommon.IsExternal, and IFCWALLTYPE has IsExternal
                // and FireRating. The result holds IsExternal as declared plus a copy of
                // FireRating with Scope T.
                var seen = new HashSet<string>(res.Select(x => x.Pset + "\x1" + x.Name));
                var merged = new List<Prop>(res);
                foreach (Prop x in typed)
                {
                    if (seen.Add(x.Pset + "\x1" + x.Name))
                        merged.Add(new Prop { Pset = x.Pset, Name = x.Name, DType = x.DType,
                            Param = x.Param, Scope = "T", IfcClass = x.IfcClass });
                }
                withType[cls] = new Merged { Own = own, Typed = typed,
                    OwnN = own?.Count ?? 0, TypedN = typed.Count, Res = merged };
                return merged;
            }
        }

        /// <summary>Класс IFC → свойства (записи маппинга).</summary>
        public IEnumerable<MapProp> PropsFor(string ifcClass) => PropsForClass(ifcClass);

        /// <summary>
        /// The property total counts a property once for every class it is mapped to.
        /// </summary>
        public string Summary() => Psets.Count + " наборов, " + ByClass.Count + " классов IFC, " +
            ByClass.Values.Sum(v => v.Count) + " свойств";

        // ----------------------------------------------------- parse

        /// <exception cref="MappingError">в тексте нет ни одного набора свойств</exception>
        public static Mapping Parse(string text, string source = "")
        {
            var m = new Mapping { Source = source };
            // pset is null before the first valid header and after an incomplete one, so the
            // property lines that follow are reported as outside a set.
            string pset = null, scope = null;
            List<string> ifcClasses = null;
            // Keys combine set, property and upper-cased class, so duplicates are caught across
            // headers whatever the class letter case.
            var seen = new HashSet<string>();

            // All three line-ending styles are normalised so that warning line numbers count every
            // line.
            string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                string raw = lines[n];
                int no = n + 1;
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;

                if (raw.StartsWith("PropertySet:", StringComparison.Ordinal))
                {
                    // The first tab cell is the PropertySet: label itself. Empty cells are
                    // dropped, so later positions count only non-empty cells.
                    var cols = raw.Split('\t').Skip(1).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                    if (cols.Count < 3)
                    {
                        m.Warnings.Add("Строка " + no + ": неполное описание набора свойств");
                        pset = null; continue;
                    }
                    string ps = cols[0];
                    string sc = cols[1].ToUpperInvariant();
                    // Everything from the third cell on is joined and re-split on commas, so
                    // classes may sit in one cell or be spread over several.
                    List<string> cs = string.Join(",", cols.Skip(2))
                        .Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
                    if (sc != "I" && sc != "T")
                    {
                        m.Warnings.Add("Строка " + no + ": тип набора «" + cols[1] + "» — ожидается I или T");
                        sc = "I";
                    }
                    pset = ps; scope = sc; ifcClasses = cs;
                    if (!m.Psets.ContainsKey(ps)) m.Psets[ps] = 0;
                    continue;
                }

                if (pset == null)
                {
                    m.Warnings.Add("Строка " + no + ": свойство вне набора — пропущено");
                    continue;
                }
                // Empty cells are dropped first; with only two cells left, the Revit parameter
                // defaults to the property name.
                var cells = raw.Split('\t').Select(x => x.Trim()).Where(c => c.Length > 0).ToList();
                if (cells.Count < 2)
                {
                    m.Warnings.Add("Строка " + no + ": ожидается «свойство, тип, параметр Revit»");
                    continue;
                }
                string prop = cells[0], dtype = cells[1].ToLowerInvariant();
                string param = cells.Count > 2 ? cells[2] : prop;
                foreach (string cls in ifcClasses)
                {
                    string key = pset + "\x1" + prop + "\x1" + cls.ToUpperInvariant();
                    // A repeated declaration is skipped only for that class; the other classes on
                    // the same line still get the property.
                    if (!seen.Add(key))
                    {
                        m.Warnings.Add("Строка " + no + ": " + pset + "." + prop + " для " + cls + " объявлено повторно");
                        continue;
                    }
                    string clsKey = cls.ToUpperInvariant();
                    if (!m.ByClass.TryGetValue(clsKey, out List<Prop> list))
                        m.ByClass[clsKey] = list = new List<Prop>();
                    // IfcClass keeps the case written in the file, while the dictionary key is
                    // upper-cased.
                    list.Add(new Prop { Pset = pset, Name = prop, DType = dtype, Param = param,
                        Scope = scope, IfcClass = cls });
                }
                m.Psets[pset] = m.Psets[pset] + 1;
            }

            // Headers with no property lines under them still count as no properties here.
            if (m.ByClass.Count == 0) throw new MappingError("В файле не найдено ни одного набора свойств (PropertySet:)");
            return m;
        }

        /// <exception cref="MappingError">файл нельзя прочитать</exception>
        public static Mapping Load(string path)
        {
            string text;
            // Only I/O and access errors become MappingError; other exceptions pass through.
            try { text = Ids.ReadText(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { throw new MappingError("Не удалось прочитать файл маппинга: " + e.Message); }
            return Parse(text, path);
        }
    }

    // Строка маппинга: набор, свойство и параметр Revit.
    public class MapProp
    {
        /// <summary>
        /// PropsFor returns Prop lists as MapProp sequences, so Prop derives from this class.
        /// </summary>
        public string Pset = "", Name = "", Param = "";
    }
}
