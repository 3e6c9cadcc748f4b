/*
 * Gathers technical and economic indicator input from Revit models. MapFor extends a base mapping
 * with the Russian shared parameters read from spaces, buildings, sites and civil elements, and
 * Run extracts those four IFC classes from each model into one TepInput. In each model the
 * building's FNO value is read first so it can be copied onto every space of that model; the site
 * area keeps the first positive value, and spaces without a positive area can fall back to the
 * area Revit computes. KeyByTitle turns an indicator title into a key, and InIndicator matches
 * that key's prefixes against a space's Rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace IxtaTix
{
    /// <summary>
    /// Источник данных для ТЭП: помещения, здание, участок и площадки из моделей.
    /// </summary>
    public static class TepCollect
    {
        public static Mapping MapFor(Mapping baseMap)
        {
            var m = baseMap;
            // Each array alternates parameter name and value type, so every pair adds one
            // parameter to that IFC class; each Augment result is passed on to the next call.
            m = AgrWindow.Augment(m, "IfcSpace", new[] {
                "RUS_Name", "text", "RUS_Area", "real",
                "RUS_MSSK_SpaceAndZone_Name", "text", "RUS_MSSK_SpaceAndZone_Code", "text",
                "RUS_Group_Type", "text", "RUS_Group_Number", "text",
                "RUS_Object", "text", "RUS_Object_Sub", "text",
                "RUS_BasementFloor", "boolean", "RUS_ResidentalRoom", "boolean" });
            m = AgrWindow.Augment(m, "IfcBuilding", new[] { "RUS_FNO", "text" });
            m = AgrWindow.Augment(m, "IfcSite", new[] { "RUS_AreaSquare", "real", "RUS_Area", "real" });
            m = AgrWindow.Augment(m, "IfcCivilElement", new[] { "RUS_Name", "text", "RUS_Area", "real" });
            return m;
        }

        public static TepInput Run(IList<ModelInfo> models, Mapping baseMap, Dictionary<string, string> catMap,
                                   bool includeNoExport, bool areaRevit, Action<string, double> progress)
        {
            var inp = new TepInput();
            var map = MapFor(baseMap);
            // Records which parameter name RUS_Area resolves to for spaces under the extended
            // mapping.
            inp.AreaParam = AgrWindow.ParamFor(map, "IfcSpace", "RUS_Area");
            var opt = new ExtractOptions {
                Mapping = map, CategoryMap = catMap,
                Classes = new HashSet<string> { "IFCSPACE", "IFCBUILDING", "IFCSITE", "IFCCIVILELEMENT" }
            };
            // The flag is static, so it affects every extraction while Run is active; the finally
            // block resets it to false even if extraction throws.
            Extract.IgnoreNoExport = includeNoExport;
            try
            {
                for (int i = 0; i < models.Count; i++)
                {
                    var mi = models[i];
                    // Scales a model's own progress fraction into the overall range: with 4
                    // models, f = 0.5 in the second model (i = 1) reports (1 + 0.5) / 4 = 0.375.
                    var els = Extract.ExtractModel(mi, opt,
                        (msg, f) => progress?.Invoke(msg, (i + f) / models.Count), null);
                    // Stays empty when the model has no building; with several buildings the loop
                    // overwrites it, so the last one wins.
                    string fno = "";
                    foreach (var e in els.Where(x => x.Ifc.Equals("IfcBuilding", StringComparison.OrdinalIgnoreCase)))
                        fno = AgrWindow.TextOf(AgrWindow.Flat(e), "RUS_FNO");
                    foreach (var e in els)
                    {
                        var d = AgrWindow.Flat(e);
                        var ifc = e.Ifc.ToUpperInvariant();
                        if (ifc == "IFCSITE")
                        {
                            // RUS_AreaSquare is preferred and RUS_Area is used only when it reads
                            // as zero; across all models only the first positive site area is
                            // kept.
                            double v = AgrWindow.NumOf(d, "RUS_AreaSquare");
                            if (v == 0) v = AgrWindow.NumOf(d, "RUS_Area");
                            if (v > 0 && inp.Site == null) inp.Site = v;
                            continue;
                        }
                        if (ifc == "IFCCIVILELEMENT")
                        {
                            inp.Civil.Add(new TepCivil { Model = mi.Title, Id = e.Id,
                                Name = AgrWindow.TextOf(d, "RUS_Name"), Area = AgrWindow.NumOf(d, "RUS_Area") });
                            continue;
                        }
                        // Any other class, including the building already read for its FNO, is
                        // skipped.
                        if (ifc != "IFCSPACE") continue;
                        // Host is true only when the model kind is exactly "host"; RoomName is
                        // empty when the LongName attribute is absent.
                        var s = new TepSpace {
                            Model = mi.Title,
                            Id = e.Id,
                            Uid = e.Uid,
                            Host = mi.Kind == "host",
                            Number = e.Name,
                            RoomName = e.Attrs.TryGetValue("LongName", out string ln) ? ln : "",
                            RusName = AgrWindow.TextOf(d, "RUS_Name"),
                            MsskName = AgrWindow.TextOf(d, "RUS_MSSK_SpaceAndZone_Name"),
                            MsskCode = AgrWindow.TextOf(d, "RUS_MSSK_SpaceAndZone_Code"),
                            GroupType = AgrWindow.TextOf(d, "RUS_Group_Type"),
                            GroupNum = AgrWindow.TextOf(d, "RUS_Group_Number"),
                            Obj = AgrWindow.TextOf(d, "RUS_Object"),
                            Sub = AgrWindow.TextOf(d, "RUS_Object_Sub"),
                            Storey = e.Level ?? "",
                            Fno = fno,
                            Area = AgrWindow.NumOf(d, "RUS_Area"),
                            Basement = AgrWindow.BoolOf(d, "RUS_BasementFloor"),
                            ResRoom = AgrWindow.BoolOf(d, "RUS_ResidentalRoom"),
                        };
                        // The element id is parsed for every space, not only for the Revit
                        // fallback, because it is also stored in Elements.
                        var eid = Rvt.EId(long.Parse(e.Id, CultureInfo.InvariantCulture));
                        // The fallback runs only when the exported area is not positive and
                        // areaRevit is set; the Revit area is converted to SI and rounded to 4
                        // decimals, and any exception during the lookup leaves the area unchanged
                        // and uncounted.
                        if (s.Area <= 0 && areaRevit)
                            try
                            {
                                var sp = mi.Doc.GetElement(eid) as SpatialElement;
                                if (sp != null && sp.Area > 0)
                                {
                                    s.Area = Math.Round(Rvt.ToSi(sp.Area, Kind.Area), 4);
                                    s.AreaFromRevit = true;
                                    inp.FromRevit++;
                                }
                            }
                            catch (Exception) { }
                        inp.Spaces.Add(s);
                        // Keyed by the TepSpace instance; TepSpace defines no equality override,
                        // so each space is its own key.
                        inp.Elements[s] = Tuple.Create(mi, eid);
                    }
                }
            }
            finally { Extract.IgnoreNoExport = false; }
            return inp;
        }

        /// <summary>Ключ показателя по его названию; пустая строка, если название не распознано.</summary>
        public static string KeyByTitle(string title)
        {
            // Checks run in order and the first match wins: "площадь квартир без летних" returns
            // aptAreaNoSummer because "без летних" is tested before "площадь квартир", and the
            // combined "наземная" and "нежил" test precedes plain "наземная".
            var t = (title ?? "").ToLowerInvariant();
            if (t.Contains("количество квартир")) return "aptCount";
            if (t.Contains("без летних")) return "aptAreaNoSummer";
            if (t.Contains("площадь квартир")) return "aptTotalArea";
            if (t.Contains("подземн")) return "underground";
            if (t.Contains("нежилой части жилых")) return "nonResAboveGroundResBuilding";
            if (t.Contains("наземная") && t.Contains("нежил")) return "nonResAboveGroundNonResBuilding";
            if (t.Contains("наземная")) return "aboveGround";
            if (t.Contains("общая площадь объекта") || t.Contains("общая площадь здания")) return "totalArea";
            if (t.Contains("поэтажн") || t.Contains("спп"))
            {
                // Non-residential wording is tested first because "жилая часть" is a substring of
                // "нежилая часть" and "жилых" of "нежилых".
                if (t.Contains("нежилая часть") || t.Contains("нежилой части")) return "sppResNonLiving";
                if (t.Contains("жилая часть") || t.Contains("жилой части")) return "sppResLiving";
                if (t.Contains("нежилых")) return "sppNonResidential";
                if (t.Contains("жилых")) return "sppResidential";
                return "sppTotal";
            }
            if (t.Contains("детск")) return "childPlayground";
            if (t.Contains("отдыха")) return "adultRest";
            if (t.Contains("озелен")) return "greenArea";
            if (t.Contains("участ")) return "siteArea";
            return "";
        }

        /// <summary>Входит ли помещение в показатель: по началу одной из его строк.</summary>
        public static bool InIndicator(TepSpace s, string key)
        {
            // Prefixes are matched ordinally against row starts: "3. " with its trailing space
            // excludes rows such as "3.1.1", while "4." also matches "4.1" and "4.2" rows;
            // aptCount and aptTotalArea share one prefix set.
            string[] prefixes;
            switch (key)
            {
                case "sppTotal": prefixes = new[] { "3. " }; break;
                case "sppResidential": prefixes = new[] { "3.1.1", "3.1.2" }; break;
                case "sppResLiving": prefixes = new[] { "3.1.1" }; break;
                case "sppResNonLiving": prefixes = new[] { "3.1.2" }; break;
                case "sppNonResidential": prefixes = new[] { "3.2" }; break;
                case "totalArea": prefixes = new[] { "4." }; break;
                case "aboveGround": prefixes = new[] { "4.1" }; break;
                case "underground": prefixes = new[] { "4.2" }; break;
                case "nonResAboveGroundResBuilding": prefixes = new[] { "4.1 наземная (5." }; break;
                case "nonResAboveGroundNonResBuilding": prefixes = new[] { "4.1 наземная (6." }; break;
                case "aptAreaNoSummer": prefixes = new[] { "8." }; break;
                case "aptCount":
                case "aptTotalArea": prefixes = new[] { "7.", "8." }; break;
                // Keys without prefixes here, such as siteArea or greenArea, never include a
                // space.
                default: return false;
            }
            // A space with no rows is in no indicator.
            return s.Rows.Any(r => prefixes.Any(p => r.StartsWith(p, StringComparison.Ordinal)));
        }
    }
}
