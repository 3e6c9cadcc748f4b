/*
 * Maps the elements of a Revit document to IFC-oriented records. It lists the host, open and
 * linked models, then resolves each element's IFC class and predefined type from the instance,
 * then the type, then a project category map, then built-in defaults. It reads mapped parameters
 * into property sets coerced to target data types and fills in storey, name, attributes,
 * materials, classifications and compressed IFC GUIDs. The category-id lookup tables are shared
 * static state that InitTables builds lazily from built-in category names, while ResolveIfcClass
 * fills a type cache owned by the caller. ExtractModel drives a run, checking for cancellation at
 * the start, every 400 elements and at the end, and it drops any element whose processing throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace IxtaTix
{
    public static partial class Extract
    {
        /// <summary>
        /// Invariant culture is used so that numbers are formatted and parsed with '.' whatever the
        /// Revit UI locale is.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Maps a built-in category name to a two-element array of IFC class and predefined type,
        /// where an empty second entry means no predefined type. InitTables converts the keys to
        /// numeric category ids and drops entries for which Rvt.Bic returns null. ResolveIfcClass
        /// uses this table as its last fallback.
        /// </summary>
        static readonly Dictionary<string, string[]> DefaultClassByBic =
            new Dictionary<string, string[]>
        {
            ["OST_Rooms"] = new[]{"IfcSpace",""}, ["OST_MEPSpaces"]=new[]{"IfcSpace",""},
            ["OST_Areas"] = new[]{"IfcSpace",""},
            ["OST_Walls"] = new[]{"IfcWall",""}, ["OST_Floors"]=new[]{"IfcSlab","FLOOR"},
            ["OST_Roofs"] = new[]{"IfcRoof",""}, ["OST_Ceilings"]=new[]{"IfcCovering","CEILING"},
            ["OST_Doors"] = new[]{"IfcDoor",""}, ["OST_Windows"]=new[]{"IfcWindow",""},
            ["OST_Columns"] = new[]{"IfcColumn",""}, ["OST_StructuralColumns"]=new[]{"IfcColumn",""},
            ["OST_StructuralFraming"]=new[]{"IfcBeam",""}, ["OST_StructuralFoundation"]=new[]{"IfcFooting",""},
            ["OST_Stairs"]=new[]{"IfcStair",""}, ["OST_StairsRailing"]=new[]{"IfcRailing",""}, ["OST_Ramps"]=new[]{"IfcRamp",""},
            ["OST_CurtainWallPanels"]=new[]{"IfcPlate",""}, ["OST_CurtainWallMullions"]=new[]{"IfcMember",""},
            ["OST_GenericModel"]=new[]{"IfcBuildingElementProxy",""}, ["OST_Furniture"]=new[]{"IfcFurniture",""},
            ["OST_FurnitureSystems"]=new[]{"IfcFurniture",""}, ["OST_Casework"]=new[]{"IfcFurniture",""},
            ["OST_Site"]=new[]{"IfcGeographicElement",""}, ["OST_Topography"]=new[]{"IfcGeographicElement",""},
            ["OST_Toposolid"]=new[]{"IfcGeographicElement",""}, ["OST_Planting"]=new[]{"IfcGeographicElement",""},
            ["OST_Parking"]=new[]{"IfcBuildingElementProxy",""}, ["OST_Entourage"]=new[]{"IfcBuildingElementProxy",""},
            ["OST_Mass"]=new[]{"IfcBuildingElementProxy",""},
            ["OST_PlumbingFixtures"]=new[]{"IfcSanitaryTerminal",""}, ["OST_LightingFixtures"]=new[]{"IfcLightFixture",""},
            ["OST_ElectricalEquipment"]=new[]{"IfcElectricDistributionBoard",""}, ["OST_ElectricalFixtures"]=new[]{"IfcElectricAppliance",""},
            ["OST_MechanicalEquipment"]=new[]{"IfcBuildingElementProxy",""},
            ["OST_PipeCurves"]=new[]{"IfcPipeSegment",""}, ["OST_PipeFitting"]=new[]{"IfcPipeFitting",""}, ["OST_PipeAccessory"]=new[]{"IfcValve",""},
            ["OST_DuctCurves"]=new[]{"IfcDuctSegment",""}, ["OST_DuctFitting"]=new[]{"IfcDuctFitting",""}, ["OST_DuctTerminal"]=new[]{"IfcAirTerminal",""},
            ["OST_DuctAccessory"]=new[]{"IfcDamper",""},
            ["OST_CableTray"]=new[]{"IfcCableCarrierSegment",""}, ["OST_Conduit"]=new[]{"IfcCableCarrierSegment",""},
            ["OST_StructuralStiffener"]=new[]{"IfcPlate",""}, ["OST_Rebar"]=new[]{"IfcReinforcingBar",""}, ["OST_Railings"]=new[]{"IfcRailing",""},
        };

        /// <summary>
        /// ResolveIfcClass rejects elements of these categories outright, before any IFC parameter
        /// is read.
        /// </summary>
        static readonly string[] SkipBic = new[]
        {
            "OST_RvtLinks","OST_Levels","OST_Grids","OST_ProjectInformation","OST_Sheets","OST_Views",
            "OST_AreaSchemes","OST_Cameras","OST_Materials","OST_IOSModelGroups","OST_ProjectBasePoint","OST_SharedBasePoint",
        };

        /// <summary>
        /// These are lowercase markers for "do not export" on the instance flag, the type flag, a
        /// category-map value and class text. Callers lowercase the input first and compare by
        /// exact equality, so a value with extra words around a marker does not match.
        /// </summary>
        internal static readonly string[] NoExportWords = new[]
        {
            "нет","no","don't export","не экспортировать","not exported","false","без экспорта","dontexport","ifcnotexported",
        };

        /// <summary>
        /// These are the accepted spellings for boolean coercion. Coerce trims and lowercases the
        /// text before matching, so "Yes" and " TRUE " both become true, and text found in neither
        /// list becomes null.
        /// </summary>
        static readonly string[] True  = new[]{"да","yes","true","1","t","y","истина"};
        static readonly string[] False = new[]{"нет","no","false","0","f","n","ложь"};

        /// <summary>
        /// InitTables builds both tables lazily and assigns defaultById last, because a non-null
        /// defaultById is the signal that both tables already exist.
        /// </summary>
        static Dictionary<long,string[]> defaultById;
        static HashSet<long> skipIds;

        /// <summary>Категория, элементы которой никогда не выгружаются.</summary>
        internal static bool IsSkippedCategory(long cid) { InitTables(); return skipIds.Contains(cid); }

        /// <summary>Класс по умолчанию для встроенной категории или <c>null</c>, если его нет.
        /// Массив из двух элементов: класс и предопределённый тип (пустой, если не задан).</summary>
        internal static string[] DefaultClass(long cid) { InitTables(); return defaultById.TryGetValue(cid, out var d) ? d : null; }

        /// <summary>
        /// When this is true, ResolveIfcClass ignores the instance and type "no export" flags. A
        /// class text of IfcNotExported on the instance or the type, and no-export values in the
        /// category map, still exclude the element.
        /// </summary>
        public static bool IgnoreNoExport = false;

        /// <summary>
        /// Converts the name-keyed tables to numeric category ids on the first call, and later
        /// calls return at the first check.
        /// </summary>
        static void InitTables()
        {
            if (defaultById != null) return;
            var d = new Dictionary<long, string[]>();
            foreach (var kv in DefaultClassByBic)
            {
                var b = Rvt.Bic(kv.Key);
                if (b != null) d[(long)b.Value] = kv.Value;
            }
            skipIds = new HashSet<long>(SkipBic.Select(Rvt.Bic).Where(b => b != null).Select(b => (long)b.Value));
            defaultById = d;
        }

        /// <summary>
        /// ListModels uses this key to deduplicate documents. It is the lowercased file path, or
        /// "title:" plus the lowercased title when the path is empty (as for an unsaved document)
        /// or reading it throws.
        /// </summary>
        static string DocKey(Document doc)
        {
            try { if (!string.IsNullOrEmpty(doc.PathName)) return doc.PathName.ToLowerInvariant(); }
            catch (Exception) { }
            return "title:" + doc.Title.ToLowerInvariant();
        }

        /// <summary>
        /// Builds the list in discovery order. The active document comes first as "host", then
        /// other open non-linked documents whose title differs from the host's. After that come the
        /// links found recursively under the host and under each of those open documents. Add skips
        /// family documents and any key already seen, so a model reachable by several routes
        /// appears once, with the kind and parent of the first route.
        /// </summary>
        public static List<ModelInfo> ListModels(Autodesk.Revit.UI.UIApplication uiapp)
        {
            var app = uiapp.Application;
            var host = uiapp.ActiveUIDocument.Document;
            var outp = new List<ModelInfo>();
            var seen = new HashSet<string>();
            Add(host, "host", "", null);
            foreach (Document d in app.Documents)
                if (!d.IsLinked && d.Title != host.Title) Add(d, "open", "", null);

            // Walks link instances depth-first, recording each loaded link with the title of the
            // document it was found in. Recursion stops beyond depth 5 and never descends into a
            // link that Add rejected as already seen, which also stops cycles.
            void Collect(Document doc, string parentTitle, int depth)
            {
                if (depth > 5) return;
                System.Collections.Generic.List<RevitLinkInstance> links;
                // If collecting the links throws, this document's links are skipped silently.
                try { links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList(); }
                catch (Exception) { return; }
                foreach (var li in links)
                {
                    Document ldoc = null;
                    // GetLinkDocument returns null for an unloaded link, and such links are
                    // skipped.
                    try { ldoc = li.GetLinkDocument(); } catch (Exception) { }
                    if (ldoc == null) continue;
                    // The RevitLinkInstance is kept only for links placed directly in the host,
                    // and links found deeper get null.
                    var mi = Add(ldoc, "link", parentTitle, doc.Equals(host) ? li : null);
                    if (mi != null) Collect(ldoc, mi.Title, depth + 1);
                }
            }
            // Returns null for a null or family document and for a duplicate key, and that null is
            // what stops Collect from recursing.
            ModelInfo Add(Document doc, string kind, string parent = "", RevitLinkInstance li = null)
            {
                if (doc == null || doc.IsFamilyDocument) return null;
                string key = DocKey(doc);
                if (!seen.Add(key)) return null;
                var mi = new ModelInfo { Key = key, Title = doc.Title, Kind = kind, Doc = doc, ParentTitle = parent, LinkInstance = li };
                outp.Add(mi);
                return mi;
            }
            // Open documents start at depth 1, so their link chains may be one level shorter than
            // the host's.
            Collect(host, host.Title, 0);
            foreach (Document d in app.Documents)
                if (!d.IsLinked && d.Title != host.Title && !d.IsFamilyDocument) Collect(d, d.Title, 1);
            return outp;
        }

        /// <summary>
        /// Returns the stored value as a boxed CLR value: a string (null when empty), a bool for
        /// Yes/No integer parameters, a long for other integers, the Rvt.ConvertDouble result for
        /// doubles, and the display text for element-id parameters. A missing or valueless
        /// parameter gives null, which ReadPsets treats as "no value".
        /// </summary>
        internal static object ParamRaw(Parameter p)
        {
            if (p == null || !p.HasValue) return null;
            switch (p.StorageType)
            {
                case StorageType.String:
                    var s = p.AsString(); return string.IsNullOrEmpty(s) ? null : s;
                case StorageType.Integer:
                {
                    var iv = p.AsInteger();
                    if (Rvt.IsKind(p.Definition, Kind.YesNo)) return iv != 0;
                    return (long)iv;
                }
                case StorageType.Double:
                    return Rvt.ConvertDouble(p.Definition, p.AsDouble());
                // Element-id values are exported as their display text rather than as the numeric
                // id.
                case StorageType.ElementId:
                    var vs = p.AsValueString();
                    return string.IsNullOrEmpty(vs) ? null : vs;
            }
            return null;
        }

        /// <summary>Приведение к целевому виду свойства; null, если не приводится.</summary>
        public static object Coerce(object value, string dtype)
        {
            if (value == null) return null;
            // An empty dtype is treated as text. Bool, integer and real targets are detected
            // through the Mapping type sets, and every other dtype falls through to the text
            // branch below.
            string t = string.IsNullOrEmpty(dtype) ? "text" : dtype.ToLowerInvariant();
            try
            {
                // Numbers are true when non-zero. Strings must match the True or False list, and
                // anything else gives null rather than false.
                if (Mapping.BoolTypes.Contains(t))
                {
                    if (value is bool) return value;
                    if (value is long lv) return lv != 0;
                    if (value is double dv) return dv != 0;
                    string s = Convert.ToString(value, Inv).Trim().ToLowerInvariant();
                    if (True.Contains(s)) return true;
                    if (False.Contains(s)) return false;
                    return null;
                }
                if (Mapping.IntTypes.Contains(t))
                {
                    if (value is bool bv) return bv ? 1L : 0L;
                    if (value is long) return value;
                    // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5
                    // becomes 4.
                    if (value is double dv) return (long)Math.Round(dv);
                    // Commas become decimal points, so "12,7" parses as 12.7 and rounds to 13.
                    // Unparseable text throws FormatException, which is caught below and gives
                    // null.
                    string s = Convert.ToString(value, Inv).Replace(",", ".");
                    return (long)Math.Round(double.Parse(s, NumberStyles.Float, Inv));
                }
                if (Mapping.RealTypes.Contains(t))
                {
                    // A boolean is never converted to a real value.
                    if (value is bool) return null;
                    if (value is long lv) return (double)lv;
                    if (value is double) return value;
                    // Spaces are removed as well as commas converted, so "1 234,5" parses as
                    // 1234.5.
                    var s = Convert.ToString(value, Inv).Replace(",", ".").Replace(" ", "");
                    return double.Parse(s, NumberStyles.Float, Inv);
                }
            }
            catch (FormatException) { return null; }
            catch (OverflowException) { return null; }

            // текстовые типы
            if (value is bool b) return b ? "Да" : "Нет";
            // Doubles are written with six fixed decimals, then trailing zeros and the dot are
            // trimmed. For example, 2.5 becomes "2.500000" and then "2.5", and 3.0 becomes
            // "3.000000", then "3.", then "3". Any digits beyond the sixth decimal are rounded
            // away.
            if (value is double d) return d.ToString("F6", Inv).TrimEnd('0').TrimEnd('.');
            return Convert.ToString(value, Inv);
        }

        /// <summary>
        /// Wraps LookupParameter so that a lookup which throws counts as a missing parameter.
        /// </summary>
        static Parameter Lookup(Element el, string name)
        {
            try { return el.LookupParameter(name); } catch (Exception) { return null; }
        }

        /// <summary>Текст встроенного параметра класса IFC (у типа или у экземпляра)
        /// с запасным поиском по именам пользовательских параметров.</summary>
        public static string ClassAs(Element el, bool type)
        {
            // The built-in parameter wins. User parameters named in ClassParamNames are tried only
            // when it is empty, in array order, and only a non-empty string value counts.
            string v = BipStr(el, type ? "IFC_EXPORT_ELEMENT_TYPE_AS" : "IFC_EXPORT_ELEMENT_AS");
            if (v.Length > 0 || el == null) return v;
            foreach (string name in ClassParamNames)
            {
                try
                {
                    var p = el.LookupParameter(name);
                    if (p == null || !p.HasValue || p.StorageType != StorageType.String) continue;
                    string s = (p.AsString() ?? "").Trim();
                    if (s.Length > 0) return s;
                }
                catch (Exception) { }
            }
            return "";
        }

        /// <summary>
        /// The field is public and mutable, so callers can change the fallback names that ClassAs
        /// searches.
        /// </summary>
        public static string[] ClassParamNames = new[] { "IfcExportAs", "IFCExportAs", "IFCEXPORTAS" };

        /// <summary>Текст встроенного параметра: AsString, у прочих типов хранения — AsValueString.</summary>
        public static string BipStr(Element el, string bip)
        {
            // Non-string parameters give their display text. A missing parameter, a null value or
            // an exception gives "", so the result is never null and callers can test Length
            // directly.
            var p = Rvt.Param(el, bip);
            try { if (p != null && p.HasValue)
                    return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString() ?? "").Trim(); }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// Returns the category id as invariant text, or "" when the element has no category or
        /// reading it throws.
        /// </summary>
        static string CatId(Element el)
        {
            try { return el.Category != null ? Rvt.Id(el.Category.Id).ToString(Inv) : ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Splits "Class.PREDEFINED" at the first dot. The class gets an "Ifc" prefix unless it
        /// already starts with "ifc" in any case, and the predefined type is upper-cased. For
        /// example, " Wall.shear " gives "IfcWall" and "SHEAR", "IfcDoor" gives "IfcDoor" and "",
        /// and ".X" gives "" and "X".
        /// </summary>
        static void SplitClass(string text, out string cls, out string pt)
        {
            string s = (text ?? "").Trim();
            cls = ""; pt = "";
            if (s.Length == 0) return;
            int dot = s.IndexOf('.');
            if (dot >= 0) { pt = s.Substring(dot + 1); s = s.Substring(0, dot); }
            s = s.Trim();
            if (s.Length > 0 && !s.ToLowerInvariant().StartsWith("ifc", StringComparison.Ordinal)) s = "Ifc" + s;
            cls = s;
            pt = pt.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Matches exactly after lowercasing, so callers must trim first.
        /// </summary>
        static bool NotExported(string s)
        {
            string v = s.ToLowerInvariant();
            return NoExportWords.Contains(v) || v == "ifcnotexported" || v == "dontexport";
        }

        /// <summary>Определение IFC-класса элемента по иерархии приоритетов:
        /// на экземпляре → на типе → на категории в проекте
        /// → встроенные значения по умолчанию. Возвращает false — «не выгружать»,
        /// в том числе «IfcNotExported».</summary>
        public static bool ResolveIfcClass(Document doc, Element el,
            Dictionary<long, object> typeCache, Dictionary<string, string> categoryMap,
            out string cls, out string pt)
        {
            // On true, cls holds the class. pt can be "" (the caller then substitutes
            // DefaultPredefined) or null, which means an explicit "no predefined type" (see the
            // instance branch).
            InitTables();
            cls = ""; pt = "";
            var cat = el.Category;
            // Elements without a category are never exported.
            if (cat == null) return false;
            long cid = Rvt.Id(cat.Id);
            if (skipIds.Contains(cid)) return false;
            if (!IgnoreNoExport)
            {
                // BipStr trims the value and it is lowercased here, so it must then equal a
                // NoExportWords entry exactly.
                string own = BipStr(el, "IFC_EXPORT_ELEMENT").ToLowerInvariant();
                if (NoExportWords.Contains(own)) return false;
            }

            // A TypeInfo with empty fields is used when the element has no type, so the checks
            // below see "" rather than null.
            var ti = new TypeInfo();
            var tid = el.GetTypeId();
            if (tid != null && tid != ElementId.InvalidElementId)
            {
                long k = Rvt.Id(tid);
                // Type data is read once per type id and cached in the caller's dictionary, and
                // all instances of that type share it. A type element that cannot be found still
                // caches an empty entry.
                if (!typeCache.TryGetValue(k, out object cached))
                {
                    var info = new TypeInfo();
                    var te = doc.GetElement(tid);
                    if (te != null)
                    {
                        // Cls and Sfx come from the type's class text. Pt prefers the type-level
                        // predefined-type parameter over the generic one.
                        SplitClass(ClassAs(te, true), out info.Cls, out info.Sfx);
                        info.Pt = BipStr(te, "IFC_EXPORT_PREDEFINEDTYPE_TYPE").ToUpperInvariant();
                        if (info.Pt.Length == 0) info.Pt = BipStr(te, "IFC_EXPORT_PREDEFINEDTYPE").ToUpperInvariant();
                        info.Flag = BipStr(te, "IFC_EXPORT_ELEMENT_TYPE").ToLowerInvariant();
                    }
                    typeCache[k] = info;
                    cached = info;
                }
                ti = (TypeInfo)cached;
            }

            string instPt = BipStr(el, "IFC_EXPORT_PREDEFINEDTYPE").ToUpperInvariant();
            // The instance class text comes from the built-in instance parameter or from the
            // ClassParamNames fallback.
            string instClass, instSfx, instText = ClassAs(el, false);
            SplitClass(instText, out instClass, out instSfx);
            // The no-export words are matched before SplitClass adds its "Ifc" prefix.
            if (instClass.Length > 0 && NotExported(instText.Trim())) return false;

            // Priority 1 is a class set on the instance. Its predefined type is the instance
            // parameter if set; otherwise the type's Pt if the type's class is empty or the same
            // (case-insensitive); otherwise null. The instance suffix is used only when neither
            // parameter is set. For example, an instance "IfcWall" on a type with class "IfcSlab"
            // and Pt "FLOOR" gives pt null.
            if (instClass.Length > 0)
            {
                cls = instClass;
                if (instPt.Length > 0) pt = instPt;
                else if (ti.Pt.Length > 0) pt = (ti.Cls.Length == 0 || ti.Cls.ToLowerInvariant() == instClass.ToLowerInvariant()) ? ti.Pt : null;
                else pt = instSfx;
                return true;
            }

            // Priority 2 is the type. Its no-export flag is checked only here, after the instance
            // class has had its chance, so an instance class overrides a type marked as not
            // exported.
            if (!IgnoreNoExport && NoExportWords.Contains(ti.Flag)) return false;
            if (ti.Cls.Length > 0)
            {
                string v = ti.Cls.ToLowerInvariant();
                if (v == "ifcnotexported" || v == "ifcdontexport") return false;
                cls = ti.Cls;
                // The predefined type is the instance parameter, then the type parameter, then the
                // suffix of the type's class text.
                pt = instPt.Length > 0 ? instPt : (ti.Pt.Length > 0 ? ti.Pt : ti.Sfx);
                return true;
            }

            // Priorities 3 and 4 share this predefined type: the instance parameter, otherwise the
            // type's.
            string ptEff = instPt.Length > 0 ? instPt : ti.Pt;
            string catName = "";
            try { catName = cat.Name; } catch (Exception) { }
            string mapped = null;
            // The category map is looked up by category name first, then by "#" plus the numeric
            // id, so id 42 gives the key "#42". With a null map, the built-in defaults decide.
            if (categoryMap != null
                && !categoryMap.TryGetValue(catName, out mapped))
                categoryMap.TryGetValue("#" + cid.ToString(Inv), out mapped);

            if (mapped != null)
            {
                // A mapping to a no-export word excludes the category. A mapping whose text yields
                // no class, such as ".FLOOR", also returns false.
                if (mapped == "DontExport" || NoExportWords.Contains(mapped.Trim().ToLowerInvariant())) return false;
                SplitClass(mapped, out string mappedCls, out string mappedSfx);
                cls = mappedCls;
                pt = ptEff.Length > 0 ? ptEff : mappedSfx;
                return cls.Length > 0;
            }

            // Priority 4 is the built-in defaults. For example, a floor with no IFC parameters and
            // no map entry gets IfcSlab with FLOOR. Categories absent from the table are not
            // exported.
            if (defaultById.TryGetValue(cid, out var def)) { cls = def[0]; pt = ptEff.Length > 0 ? ptEff : def[1]; return true; }
            return false;
        }

        /// <summary>Карта свойств по наборам: экземпляр, иначе тип, по роли свойства.</summary>
        static Dictionary<string, Dictionary<string, object>> ReadPsets(Element el, Element typeEl,
            List<Prop> props, HashSet<string> miss)
        {
            // Scope "T" reads only from the type. Any other scope reads the instance, and scope
            // "I" also falls back to the type when the instance lacks the parameter. A missing
            // parameter is recorded in miss as Pset, a tab, then Name. A parameter that has no
            // value or cannot be coerced is skipped silently. A later prop with the same set and
            // name overwrites an earlier one.
            var outp = new Dictionary<string, Dictionary<string, object>>();
            foreach (var p in props)
            {
                var owner = p.Scope == "T" ? typeEl : el;
                // With no type element, type-scoped props are skipped without being recorded as
                // missing.
                if (owner == null) continue;
                Parameter par = Lookup(owner, p.Param);
                if (par == null && p.Scope == "I" && typeEl != null) par = Lookup(typeEl, p.Param);
                if (par == null) { miss?.Add(p.Pset + "\t" + p.Name); continue; }
                object v = Coerce(ParamRaw(par), p.DType);
                if (v == null) continue;
                if (!outp.TryGetValue(p.Pset, out var d)) outp[p.Pset] = d = new Dictionary<string, object>();
                d[p.Name] = v;
            }
            return outp;
        }

        /// <summary>
        /// Returns null for IfcSpace, DOOR for IfcDoor, WINDOW for IfcWindow and NOTDEFINED for
        /// every other class, compared case-insensitively.
        /// </summary>
        public static string DefaultPredefined(string ifc)
        {
            string u = (ifc ?? "").ToUpperInvariant();
            return u == "IFCSPACE" ? null : (u == "IFCDOOR" ? "DOOR" : (u == "IFCWINDOW" ? "WINDOW" : "NOTDEFINED"));
        }

        /// <summary>
        /// ByLevel maps every level id to the name of the storey that level belongs to. ByZ lists
        /// each storey's project elevation with its name, in ascending Elevation order, and is used
        /// for elements without a level.
        /// </summary>
        public class Storeys
        {
            public Dictionary<long,string> ByLevel = new Dictionary<long,string>();
            public List<KeyValuePair<double,string>> ByZ = new List<KeyValuePair<double,string>>();
        }

        /// <summary>
        /// A level whose storey flag is missing or unreadable counts as a storey. A value other
        /// than 1 excludes it.
        /// </summary>
        public static bool IsStorey(Level lv)
        {
            try
            {
                var p = Rvt.Param(lv, "LEVEL_IS_BUILDING_STORY");
                if (p != null && p.HasValue) return p.AsInteger() == 1;
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>Карта уровней: id уровня → уровень-этаж; и список z для геометрического поиска.
        /// Уровни, не отмеченные как этаж здания, этажами не считаются.</summary>
        public static Storeys StoreyMap(Document doc)
        {
            // Levels are sorted by Elevation so that the last storey at or below a level is the
            // nearest one beneath it.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
            var stories = levels.Where(IsStorey).ToList();
            var outp = new Storeys();
            outp.ByZ = stories.Select(s => new KeyValuePair<double, string>(s.ProjectElevation, s.Name)).ToList();
            foreach (var lv in levels)
            {
                // When there are no storeys at all, every level maps to "".
                if (stories.Count == 0)
                {
                    outp.ByLevel[Rvt.Id(lv)] = "";
                    continue;
                }
                // A level takes the highest storey at or below its elevation, within a tiny
                // tolerance, and a level below every storey takes the lowest one. For example,
                // with storeys at 0 and 3, a non-storey level at 4.5 maps to the storey at 3, and
                // a level at -1 maps to the storey at 0.
                var prev = stories.Where(s => s.Elevation <= lv.Elevation + 0.000000001).ToList();
                outp.ByLevel[Rvt.Id(lv)] = (prev.Count > 0 ? prev[prev.Count - 1] : stories[0]).Name;
            }
            return outp;
        }

        /// <summary>
        /// Tries Element.LevelId first, then the first LevelBips parameter holding a valid element
        /// id, in array order. It returns null rather than InvalidElementId.
        /// </summary>
        static ElementId LevelIdOf(Element el)
        {
            ElementId lid = null;
            try { lid = el.LevelId; } catch (Exception) { }
            if (lid == null || lid == ElementId.InvalidElementId)
                foreach (string bip in LevelBips)
                {
                    try
                    {
                        var p = Rvt.Param(el, bip);
                        if (p != null && p.StorageType == StorageType.ElementId)
                        {
                            lid = p.AsElementId();
                            if (lid != ElementId.InvalidElementId) break;
                        }
                    }
                    catch (Exception) { }
                }
            return (lid != null && lid != ElementId.InvalidElementId) ? lid : null;
        }

        static readonly string[] LevelBips = new[]
        {
            "SCHEDULE_LEVEL_PARAM","LEVEL_PARAM","FAMILY_LEVEL_PARAM","STAIRS_BASE_LEVEL_PARAM",
            "ROOF_BASE_LEVEL_PARAM","ROOF_CONSTRAINT_LEVEL_PARAM","STAIRS_RAILING_BASE_LEVEL_PARAM",
            "FAMILY_BASE_LEVEL_PARAM","INSTANCE_REFERENCE_LEVEL_PARAM","RBS_START_LEVEL_PARAM",
        };

        /// <summary>
        /// An element with a level uses ByLevel, and a level id missing from the map gives "".
        /// Other elements are placed by the bottom of their bounding box against ByZ with a 0.001
        /// tolerance, falling back to the lowest storey. The result is "" when there are no storeys
        /// or no bounding box.
        /// </summary>
        static string StoreyName(Element el, Storeys smap)
        {
            var lid = LevelIdOf(el);
            if (lid != null)
                return smap.ByLevel.TryGetValue(Rvt.Id(lid), out string nm) ? nm : "";
            if (smap.ByZ.Count == 0) return "";
            BoundingBoxXYZ bb = null;
            try { bb = el.get_BoundingBox(null); } catch (Exception) { }
            if (bb == null) return "";
            var below = smap.ByZ.Where(s => s.Key <= bb.Min.Z + 0.001).ToList();
            return below.Count > 0 ? below[below.Count - 1].Value : smap.ByZ[0].Value;
        }

        /// <summary>
        /// Caches level names per id in the caller's dictionary, caching "" when the level element
        /// is missing. Unlike StoreyName, it returns the element's own level whether or not that
        /// level is a storey.
        /// </summary>
        public static string LevelName(Document doc, Element el, Dictionary<long, string> cache)
        {
            var lid = LevelIdOf(el);
            if (lid == null) return "";
            long k = Rvt.Id(lid);
            if (!cache.TryGetValue(k, out string nm))
            {
                var level = doc.GetElement(lid);
                cache[k] = nm = level != null ? level.Name : "";
            }
            return nm;
        }

        /// <summary>Название типа для ObjectType: «семейство:типоразмер» по двум встроенным
        /// параметрам; если известна только одна часть — она одна.</summary>
        internal static string FamilyTypeName(Element el, Element typeEl)
        {
            // The type part comes from the instance's ELEM_TYPE_PARAM, otherwise from the type's
            // ALL_MODEL_TYPE_NAME. The result is "Family:Type", whichever part exists alone, or
            // "".
            try
            {
                string fam = BipStr(el, "ELEM_FAMILY_PARAM");
                string typ = BipStr(el, "ELEM_TYPE_PARAM");
                if (typ.Length == 0 && typeEl != null) typ = BipStr(typeEl, "ALL_MODEL_TYPE_NAME");
                if (fam.Length > 0 && typ.Length > 0) return fam + ":" + typ;
                return fam.Length > 0 ? fam : typ;
            }
            catch (Exception) { return ""; }
        }

        public static List<El> ExtractModel(ModelInfo mi, ExtractOptions opts,
            Action<string, double> progress, Func<bool> cancelled)
        {
            // Tick throws CancelledByUser when cancelled returns true, before reporting progress.
            // It is called at the start of the element pass, every 400 elements and at the end.
            void Tick(string msg, double frac) { if (cancelled != null && cancelled()) throw new CancelledByUser(); progress?.Invoke(msg, frac); }
            InitTables();
            Document doc = mi.Doc;
            Mapping map = opts.Mapping;
            var outp = new List<El>();

            var smap = StoreyMap(doc);
            // A fresh type cache is used for each model, because type ids belong to one document.
            var typeCache = new Dictionary<long, object>();

            // --- IfcProject / IfcSite / IfcBuilding ---
            var proj = doc.ProjectInformation;
            // The project, site and building records are all built from the ProjectInformation
            // element, and Uid gets ":" plus the class appended to keep them distinct. IfcProject
            // is skipped when no properties are mapped to it, but site and building are not.
            foreach (var cls in new[] { "IfcProject", "IfcSite", "IfcBuilding" })
            {
                if (!opts.Wants(cls)) continue;
                var props = map.PropsForClass(cls);
                if (props.Count == 0 && cls == "IfcProject") continue;
                var item = new El {
                    Id = Rvt.Id(proj).ToString(Inv), Uid = proj.UniqueId + ":" + cls, Ifc = cls,
                    Name = BipStr(proj, "PROJECT_NAME") is string n && n.Length > 0 ? n : doc.Title,
                    Category = "Информация о проекте", CatId = CatId(proj), Level = "",
                };
                item.Ps = ReadPsets(proj, null, props, item.Miss);
                outp.Add(item);
            }

            // --- IfcBuildingStorey ---
            if (opts.Wants("IfcBuildingStorey"))
            {
                var props = map.PropsForClass("IfcBuildingStorey");
                // Only levels flagged as storeys are emitted, in collector order. Their property
                // sets are read only when the mapping defines some.
                foreach (Level lv in new FilteredElementCollector(doc).OfClass(typeof(Level)))
                {
                    if (!IsStorey(lv)) continue;
                    var item = new El {
                        Id = Rvt.Id(lv).ToString(Inv), Uid = lv.UniqueId, Ifc = "IfcBuildingStorey",
                        Name = lv.Name, Category = "Уровни", CatId = CatId(lv), Level = lv.Name,
                    };
                    if (props.Count > 0) item.Ps = ReadPsets(lv, null, props, item.Miss);
                    if (opts.WithGuid) item.Attrs["GlobalId"] = IfcGuid(doc, lv);
                    outp.Add(item);
                }
            }

            // The scope filter is used only if it applies to this document.
            Scope scope = (opts.Scope != null && opts.Scope.Applies(doc)) ? opts.Scope : null;

            Tick("Сбор элементов: " + mi.Title, 0);
            // Collects every non-type element of the document, which the loop then filters one by
            // one.
            var all = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();
            int total = all.Count;
            for (int i = 0; i < total; i++)
            {
                // The progress fraction is i / total, and Math.Max keeps an empty document from
                // dividing by zero.
                if (i % 400 == 0) Tick(mi.Title + ": " + i + " / " + total, (double)i / Math.Max(total, 1));
                Element el = all[i];
                try
                {
                // Elements without a category and view-specific elements are never exported.
                if (el.Category == null || el.ViewSpecific) continue;
                if (!ResolveIfcClass(doc, el, typeCache, opts.CategoryMap, out string cls, out string predefExp) || !opts.Wants(cls)) continue;
                if (scope != null && scope.Skip(el, cls)) continue;
                bool isSpace = cls.ToUpperInvariant() == "IFCSPACE";
                if (isSpace)
                {
                    double area = 0;
                    // An element mapped to IfcSpace that is not a SpatialElement fails this cast,
                    // keeps area 0, and is dropped as well.
                    try { area = ((SpatialElement)el).Area; } catch (Exception) { }
                    if (area <= 0) continue;   // неразмещённые помещения геометрию не несут
                }

                var tid = el.GetTypeId();
                Element typeEl = (tid != null && tid != ElementId.InvalidElementId) ? doc.GetElement(tid) : null;

                // An empty resolved predefined type is replaced by DefaultPredefined, while a null
                // from ResolveIfcClass stays null.
                var item = new El {
                    Id = Rvt.Id(el).ToString(Inv), Uid = el.UniqueId, Ifc = cls,
                    Predefined = predefExp == "" ? DefaultPredefined(cls) : predefExp,
                    Category = el.Category.Name, CatId = CatId(el), Level = StoreyName(el, smap),
                };
                item.Ps = ReadPsets(el, typeEl, map.PropsForClass(cls), item.Miss);

                // --- Name / Tag / Description / ObjectType / LongName ---
                string name, longName;
                // Spaces are named by number, with the room name as LongName, and an area without
                // a number gets the area name, ":" and the id. Other elements get "Family:Type:"
                // plus the id, otherwise the element name, otherwise "#" plus the id.
                if (isSpace)
                {
                    string num = BipStr(el, "ROOM_NUMBER");
                    string roomName = BipStr(el, "ROOM_NAME");
                    if (num.Length == 0 && el is Area ar)
                    {
                        try { num = ar.Name + ":" + item.Id; } catch (Exception) { num = item.Id; }
                    }
                    name = num; longName = roomName;
                }
                else
                {
                    string familyType = FamilyTypeName(el, typeEl);
                    if (familyType.Length > 0) name = familyType + ":" + item.Id;
                    else { try { name = el.Name; } catch (Exception) { name = "#" + item.Id; } }
                    longName = "";
                }
                item.Name = name ?? "";
                item.Attrs["Description"] = BipStr(el, "ALL_MODEL_DESCRIPTION");
                // ObjectType repeats the family/type text without the id, and Tag is the element
                // id.
                item.Attrs["ObjectType"] = FamilyTypeName(el, typeEl);
                item.Attrs["Tag"] = item.Id;
                item.Attrs["LongName"] = longName;
                // GlobalId, materials and classifications are filled only when the options ask for
                // them.
                if (opts.WithGuid) item.Attrs["GlobalId"] = IfcGuid(doc, el);

                if (opts.WithMaterials) item.Materials = Materials(doc, el);
                if (opts.WithClassification) item.Classifications = Classifications(el, typeEl);
                outp.Add(item);
                } catch (CancelledByUser) { throw; }
                catch (Exception) { /* элемент пропускается */ }
            }
            // The reported count includes the project, site, building and storey records added
            // before the loop.
            Tick(mi.Title + ": готово, элементов: " + outp.Count, 1);
            return outp;
        }

        /// <summary>
        /// Collects the names of non-paint materials, capped at 50. If the loop throws partway, the
        /// names gathered so far are kept.
        /// </summary>
        static List<string> Materials(Document doc, Element el)
        {
            var outp = new List<string>();
            try
            {
                foreach (ElementId mid in el.GetMaterialIds(false))
                {
                    var m = doc.GetElement(mid);
                    if (m != null) outp.Add(m.Name);
                }
            }
            catch (Exception) { }
            return outp.Take(50).ToList();
        }

        static List<Cls> Classifications(Element el, Element typeEl)
        {
            var outp = new List<Cls>();
            // When the element has a type, only the type's code is read and the instance is not
            // consulted. The result holds at most one entry.
            string code = BipStr(typeEl ?? el, "UNIFORMAT_CODE");
            if (code.Length > 0) outp.Add(new Cls { Sys = "Uniformat", Val = code });
            return outp;
        }

        // --- IFC GUID ---

        const string B64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        /// <summary>
        /// Encodes the 32 hex digits as 22 B64 characters of six bits each, most significant first.
        /// Since 22 × 6 = 132 bits, the first character carries only the top 2 bits and is one of 0
        /// to 3. The leading "0" keeps BigInteger.Parse from reading a high first digit as a
        /// negative number. For example, a value whose last two hex digits are 3F ends in '$'.
        /// </summary>
        public static string CompressGuid(string hex32)
        {
            var n = BigInteger.Parse("0" + hex32, System.Globalization.NumberStyles.HexNumber);
            var ch = new char[22];
            for (int i = 0; i < 22; i++)
                ch[i] = B64[(int)((n >> (6 * (21 - i))) & 63)];
            return new string(ch);
        }

        /// <summary>GUID в формате IFC: параметр IFC_GUID, иначе экспортный идентификатор элемента.</summary>
        public static string IfcGuid(Document doc, Element el)
        {
            // A stored IFC_GUID is returned as it is. Otherwise the export id is compressed, and a
            // failure gives "". The "N" format yields 32 hex digits without hyphens, which is what
            // CompressGuid expects.
            string stored = BipStr(el, "IFC_GUID");
            if (stored.Length > 0) return stored;
            try
            {
                var g = ExportUtils.GetExportId(doc, el.Id);
                return CompressGuid(g.ToString("N"));
            }
            catch (Exception) { return ""; }
        }

    }
}
