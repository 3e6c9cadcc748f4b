/*
 * Gathers raw measurements from a Revit document for a quality report: one QRec per room or space,
 * level, grid, and element that carries an IFC export override. Collect runs only the collectors
 * that the QOpts flags select and stores each list in a QData. Base fills the identity and
 * category fields that every record shares. Collectors catch exceptions per element, so an element
 * that cannot be read is left out instead of stopping the pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace IxtaTix
{
    /// <summary>
    /// Замеры модели для проверки:
    /// — помещения и пространства: номер и имя, этаж, площадь, размещение;
    /// — уровни: отметка, признак этажа, наличие плана;
    /// — оси, не входящие в многосегментные оси;
    /// — переопределения класса: свой IfcExportAs у экземпляра или типа,
    ///   IFC_EXPORT_ELEMENT со значением «не экспортировать», предопределённый
    ///   тип IFC — вместе с классом категории и итоговым классом.
    /// </summary>
    public static class Quality
    {
        /// <summary>
        /// Ids are formatted with the invariant culture so that no locale-specific formatting
        /// enters them.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        static QRec Base(Element el, string name, string level = "")
        {
            var rec = new QRec
            {
                Id = Rvt.Id(el).ToString(Inv), Uid = el.UniqueId,
                Name = name ?? "", Level = level ?? "",
            };
            // If the category cannot be read, CatId and Category stay empty and the record is
            // still returned.
            try
            {
                if (el.Category != null)
                {
                    rec.CatId = Rvt.Id(el.Category.Id).ToString(Inv);
                    rec.Category = el.Category.Name;
                }
            }
            catch (Exception) { }
            return rec;
        }

        static IEnumerable<Element> OfCategory(Document doc, string bic)
        {
            BuiltInCategory? c = Rvt.Bic(bic);
            // An unknown category name yields no elements instead of an error.
            if (c == null) return Enumerable.Empty<Element>();
            return new FilteredElementCollector(doc).OfCategory(c.Value)
                .WhereElementIsNotElementType().ToElements();
        }

        static List<QRec> Rooms(Document doc)
        {
            var recs = new List<QRec>();
            // Level-name cache shared by the room pass and the space pass, filled through
            // Extract.LevelName.
            var levelNames = new Dictionary<long, string>();
            foreach (var cat in new[] { new[] { "OST_Rooms", "room" }, new[] { "OST_MEPSpaces", "space" } })
            {
                foreach (Element el in OfCategory(doc, cat[0]))
                {
                    try
                    {
                        string num = Extract.BipStr(el, "ROOM_NUMBER");
                        string roomName = Extract.BipStr(el, "ROOM_NAME");
                        double area = 0;
                        // Area is converted to SI units. If it cannot be read it stays 0, and the
                        // record is still produced.
                        try { area = Rvt.ToSi(((SpatialElement)el).Area, Kind.Area); } catch (Exception) { }
                        // Example: number 101 and name Office give "101 Office". When both are
                        // empty, the record is named # plus the element id.
                        string label = (num + " " + roomName).Trim();
                        var rec = Base(el, label.Length > 0 ? label : "#" + Rvt.Id(el).ToString(Inv), Extract.LevelName(doc, el, levelNames));
                        rec.Kind = cat[1];
                        // An element without a location is recorded as unplaced.
                        rec.Placed = el.Location != null;
                        rec.Area = area;
                        recs.Add(rec);
                    }
                    catch (Exception) { }
                }
            }
            return recs;
        }

        static List<QRec> Levels(Document doc)
        {
            // Ids of levels that have at least one non-template plan view generated from them.
            var withPlan = new HashSet<long>();
            foreach (ViewPlan v in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)))
            {
                try { if (!v.IsTemplate && v.GenLevel != null) withPlan.Add(Rvt.Id(v.GenLevel)); }
                catch (Exception) { }
            }
            var recs = new List<QRec>();
            foreach (Level lv in new FilteredElementCollector(doc).OfClass(typeof(Level)))
            {
                var rec = Base(lv, lv.Name, lv.Name);
                rec.Elev = Rvt.ToSi(lv.Elevation, Kind.Length);
                rec.Storey = Extract.IsStorey(lv);
                rec.HasPlan = withPlan.Contains(Rvt.Id(lv));
                recs.Add(rec);
            }
            // Levels are returned sorted by elevation, lowest first.
            return recs.OrderBy(r => r.Elev).ToList();
        }

        static List<QRec> Grids(Document doc)
        {
            // Grids that are segments of a multi-segment grid are left out, and the multi-segment
            // grid gets its own record instead. Example: a multi-segment grid over grids 11 and
            // 12, plus a plain grid 13, gives records for the multi-segment grid and for 13.
            var segmentIds = new HashSet<long>();
            var multiGrids = new List<Element>();
            foreach (MultiSegmentGrid g in new FilteredElementCollector(doc).OfClass(typeof(MultiSegmentGrid)))
            {
                multiGrids.Add(g);
                try { foreach (ElementId id in g.GetGridIds()) segmentIds.Add(Rvt.Id(id)); } catch (Exception) { }
            }
            var recs = new List<QRec>();
            foreach (Element grid in new FilteredElementCollector(doc).OfClass(typeof(Grid)).ToElements().Concat(multiGrids))
            {
                if (!segmentIds.Contains(Rvt.Id(grid))) recs.Add(Base(grid, grid.Name));
            }
            return recs;
        }

        // ------------------------------------------------ overrides

        static bool Off(string t) => Extract.NoExportWords.Contains((t ?? "").Trim().ToLowerInvariant());

        static List<QRec> Overrides(Document doc, Dictionary<string, string> categoryMap)
        {
            var recs = new List<QRec>();
            // Per type id: its class override, "1" when the type is marked not for export, and its
            // predefined type.
            var typeCache = new Dictionary<long, string[]>();
            // Per category id: the class that the category itself maps to, computed once for each
            // category.
            var catCache = new Dictionary<long, string>();
            var seen = new HashSet<long>();
            foreach (Element el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                try
                {
                    Category cat = el.Category;
                    // Elements without a category, and view-specific elements, are ignored.
                    if (cat == null || el.ViewSpecific) continue;
                    long catId = Rvt.Id(cat.Id);
                    if (Extract.IsSkippedCategory(catId)) continue;
                    string inst = Extract.ClassAs(el, false);
                    bool instOff = Off(Extract.BipStr(el, "IFC_EXPORT_ELEMENT"));
                    string instPt = Extract.BipStr(el, "IFC_EXPORT_PREDEFINEDTYPE");
                    ElementId tid = el.GetTypeId();
                    long? key = tid != null && tid != ElementId.InvalidElementId ? (long?)Rvt.Id(tid) : null;
                    Element typeEl = key != null ? doc.GetElement(tid) : null;
                    if (key != null && !typeCache.ContainsKey(key.Value))
                    {
                        // The type-level predefined-type parameter is tried first, then the
                        // instance-named one on the type.
                        string pt = typeEl != null ? Extract.BipStr(typeEl, "IFC_EXPORT_PREDEFINEDTYPE_TYPE") : "";
                        if (typeEl != null && pt.Length == 0) pt = Extract.BipStr(typeEl, "IFC_EXPORT_PREDEFINEDTYPE");
                        typeCache[key.Value] = typeEl != null
                            ? new[] { Extract.ClassAs(typeEl, true),
                                Off(Extract.BipStr(typeEl, "IFC_EXPORT_ELEMENT_TYPE")) ? "1" : "", pt }
                            : new[] { "", "", "" };
                    }
                    // An element with an invalid type id uses empty type values.
                    string[] typeVals = key != null ? typeCache[key.Value] : new[] { "", "", "" };
                    bool typeOff = typeVals[1] == "1";
                    // Only elements with some override are recorded. A type predefined type on its
                    // own does not keep an element.
                    if (inst.Length == 0 && !instOff && instPt.Length == 0 && typeVals[0].Length == 0 && !typeOff) continue;
                    if (seen.Add(catId))
                    {
                        // The lookup tries the category name first, then # plus the category id. A
                        // mapping to DontExport or to a no-export word gives an empty class. With
                        // no mapping, the first default class for the category is used, or null
                        // when there is none.
                        string resolved = null;
                        if (categoryMap != null &&
                            !categoryMap.TryGetValue(cat.Name, out resolved))
                            categoryMap.TryGetValue("#" + catId.ToString(Inv), out resolved);
                        if (resolved != null) catCache[catId] = resolved == "DontExport" || Off(resolved) ? "" : resolved;
                        else { var c = Extract.DefaultClass(catId); catCache[catId] = c != null ? c[0] : null; }
                    }
                    // The final class comes from Extract.ResolveIfcClass, given the same category
                    // map; source is not used here.
                    Extract.ResolveIfcClass(doc, el, new Dictionary<long, object>(), categoryMap, out string cls, out string source);
                    string typeName = Extract.FamilyTypeName(el, typeEl);
                    // When no family type name is found, the element's own name is used.
                    if (string.IsNullOrEmpty(typeName)) { try { typeName = el.Name; } catch (Exception) { typeName = ""; } }
                    var rec = Base(el, typeName ?? "");
                    rec.CatCls = catCache[catId];
                    rec.InstAs = inst;
                    rec.TypeAs = typeVals[0];
                    rec.InstOff = instOff;
                    rec.TypeOff = typeOff;
                    rec.InstPt = instPt;
                    rec.TypePt = typeVals[2];
                    rec.Cls = cls ?? "";
                    rec.Type = typeName;
                    recs.Add(rec);
                }
                catch (Exception) { }
            }
            return recs;
        }

        /// <summary>Замер модели по выбранным проверкам; сырьё для отчёта.</summary>
        public static QData Collect(Document doc, QOpts opts, Dictionary<string, string> categoryMap = null)
        {
            var data = new QData();
            // A null category map is replaced by an empty one before Overrides runs.
            if (opts.Overrides) data.Overrides = Overrides(doc, categoryMap ?? new Dictionary<string, string>());
            if (opts.Rooms) data.Rooms = Rooms(doc);
            // Levels are also measured for the Names check; grids are measured only for the Levels
            // check.
            if (opts.Levels || opts.Names) data.Levels = Levels(doc);
            if (opts.Levels) data.Grids = Grids(doc);
            return data;
        }
    }

    /// <summary>
    /// One record type shared by all checks. Fields a check does not set keep their defaults, such
    /// as Kind "room".
    /// </summary>
    public class QRec
    {
        public string Id = "", Uid = "", Name = "", CatId = "", Category = "", Level = "", Kind = "room";
        public bool Placed;
        public double Area;
        public double Elev;
        public bool Storey;
        public bool HasPlan;
        /// <summary>
        /// Null when the category has no mapping and no default class; empty when it is mapped not
        /// to export.
        /// </summary>
        public string CatCls;
        public string Type = "";
        public string InstAs = "", TypeAs = "";
        public bool InstOff, TypeOff;
        public string InstPt = "", TypePt = "";
        public string Cls = "";
    }

    public class QData
    {
        public List<QRec> Rooms = new List<QRec>(), Levels = new List<QRec>(),
            Grids = new List<QRec>(), Overrides = new List<QRec>();
        /// <summary>
        /// Levels marked as storeys; empty when levels were not collected.
        /// </summary>
        public IEnumerable<QRec> Storeys => Levels.Where(l => l.Storey);
    }
}
