/*
 * Connects a report-analysis UI to the Revit API. AgrApi queues actions and runs them when Revit
 * raises its external event. SpRevit, built from the UIApplication passed to such an action,
 * resolves report references to elements in loaded models and their links. Resolved targets
 * (SpHit) feed Show, Show3D and Highlight, which select, zoom, crop a 3D view or colour elements
 * in the active view. ClearHighlight undoes those colours through a static per-view record.
 * CheckGroups scans whole models, matches elements to requirement groups by IFC class and filters,
 * and grades each requirement with Eval into SpElemCheck results.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace IxtaTix
{
    /// <summary>Выполняет действия в контексте Revit API (SpRevit в основном потоке).</summary>
    public class AgrApi : IExternalEventHandler
    {
        /// <summary>
        /// Pending actions. A concurrent queue is used so Run can add work from another thread
        /// while Execute drains it inside Revit's API context.
        /// </summary>
        private readonly ConcurrentQueue<Action<UIApplication>> queue = new ConcurrentQueue<Action<UIApplication>>();
        /// <summary>
        /// Created once per handler and raised on every Run; Revit answers each raise by calling
        /// Execute.
        /// </summary>
        private readonly Autodesk.Revit.UI.ExternalEvent ev;
        /// <summary>
        /// Optional sink for exceptions thrown by queued actions; when it is null those exceptions
        /// are dropped.
        /// </summary>
        public Action<Exception> OnError;

        /// <summary>
        /// Binds the event to this handler, so a later Raise leads Revit to call Execute with the
        /// current UIApplication.
        /// </summary>
        public AgrApi() { ev = Autodesk.Revit.UI.ExternalEvent.Create(this); }

        /// <summary>
        /// Enqueue happens before Raise, so the action is already queued when Execute runs. Several
        /// Run calls made before Revit responds can all be served by one Execute.
        /// </summary>
        public void Run(Action<UIApplication> a) { queue.Enqueue(a); ev.Raise(); }

        public void Execute(UIApplication app)
        {
            Action<UIApplication> a;
            // Drains the whole queue, including actions added while earlier ones run. A throwing
            // action goes to OnError and the loop continues with the next action.
            while (queue.TryDequeue(out a))
            {
                try { a(app); }
                catch (Exception ex) { if (OnError != null) OnError(ex); }
            }
        }

        /// <summary>
        /// Name Revit shows for this external event handler.
        /// </summary>
        public string GetName() { return "PELRANO: анализ отчёта"; }
    }

    /// <summary>Цель в Revit: запись модели отчёта и найденный элемент (в модели или её связи).</summary>
    public class SpHit
    {
        /// <summary>
        /// Host dereferences Model, so every hit needs one. Host is true only for kind "host".
        /// LinkOf fills Link only for link-kind models, so a hit with neither belongs to a
        /// separately opened model.
        /// </summary>
        public ModelInfo Model;
        public Element El;
        public RevitLinkInstance Link;
        public bool Host { get { return Model.Kind == "host"; } }
    }

    public class SpReqResult
    {
        /// <summary>
        /// Param is the resolved Revit parameter name and Value the text read from the element.
        /// Status is set by Eval to "ok", "nopar", "empty" or "value", and Problem stays empty when
        /// the status is ok.
        /// </summary>
        public SpReq Req;
        public string Param = "";
        public string Value = "";
        public string Status = "";
        public string Problem = "";
    }

    /// <summary>Проверка одного элемента по одной группе требований.</summary>
    public class SpElemCheck
    {
        public SpHit Hit;
        public string Name = "";
        public string Cls = "";
        public List<SpReqResult> Results = new List<SpReqResult>();
        /// <summary>
        /// Counts every result whose Status is not "ok", so missing parameters, empty values and
        /// wrong values all count as problems.
        /// </summary>
        public int Problems { get { return Results.Count(r => r.Status != "ok"); } }
    }

    public class SpRevit
    {
        private readonly UIApplication uiapp;
        public List<ModelInfo> Models;
        public Mapping Map;
        private const string Schema = "pelrano_sp_highlight";
        /// <summary>
        /// Lazily filled cache keyed by ModelInfo.Key, mapping 22-character IFC GUIDs to element
        /// ids; it lives as long as this instance.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, ElementId>> guidMaps = new Dictionary<string, Dictionary<string, ElementId>>();
        /// <summary>
        /// Handed to Extract.ResolveIfcClass during CheckGroups.
        /// </summary>
        public Dictionary<string, string> CategoryMap = new Dictionary<string, string>();
        /// <summary>
        /// The model list is read once here and is not refreshed by the shown code.
        /// </summary>
        public SpRevit(UIApplication app) { uiapp = app; Models = Extract.ListModels(app); }

        /// <summary>
        /// Trims, lower-cases and strips one trailing ".ifc" or ".rvt", e.g. " House.IFC " becomes
        /// "house".
        /// </summary>
        private static string Norm(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s.EndsWith(".ifc") || s.EndsWith(".rvt")) s = s.Substring(0, s.Length - 4);
            return s;
        }

        /// <summary>Модель по имени файла из отчёта: точно, по префиксу (имя_TE0#), по началу отчётного имени.</summary>
        public ModelInfo ModelFor(string reportModel)
        {
            // Three passes, first match wins. For report "House.ifc" (n = "house"): an exact title
            // "House.rvt" wins. Failing that, a title like "House_TE01" or "House 2" matches.
            // Failing that, a model titled "House" matches a report name "house_ar_v2". An empty
            // name returns null.
            string n = Norm(reportModel);
            if (n.Length == 0) return null;
            return Models.FirstOrDefault(m => Norm(m.Title) == n)
                ?? Models.FirstOrDefault(m => Norm(m.Title).StartsWith(n + "_", StringComparison.Ordinal)
                                           || Norm(m.Title).StartsWith(n + " ", StringComparison.Ordinal))
                ?? Models.FirstOrDefault(m => n.StartsWith(Norm(m.Title), StringComparison.Ordinal));
        }

        private Dictionary<string, ElementId> GuidMap(ModelInfo mi)
        {
            Dictionary<string, ElementId> gm;
            // Built on first use for each model key; later lookups reuse it.
            if (guidMaps.TryGetValue(mi.Key, out gm)) return gm;
            gm = new Dictionary<string, ElementId>();
            Document d = mi.Doc;
            // Only instances are scanned. Elements without a category or without a 22-character
            // GUID are skipped. For a repeated GUID the first element seen keeps the entry, and an
            // exception on one element skips just that element.
            foreach (Element e in new FilteredElementCollector(d).WhereElementIsNotElementType())
            {
                try
                {
                    if (e.Category == null) continue;
                    string g = Extract.IfcGuid(d, e);
                    if (g.Length == 22 && !gm.ContainsKey(g)) gm[g] = e.Id;
                }
                catch (Exception) { }
            }
            guidMaps[mi.Key] = gm;
            return gm;
        }

        private RevitLinkInstance LinkOf(ModelInfo mi)
        {
            // Only link-kind models supply a link instance; all other models give null.
            if (mi.Kind != "link") return null;
            return mi.LinkInstance;
        }

        /// <summary>Поиск цели: сначала в модели отчёта, затем по всем загруженным (в т.ч. связанным RVT/IFC).</summary>
        public SpHit Find(SpRef r, string issueText = "")
        {
            // The report's own model is searched first, then every other loaded model in list
            // order.
            ModelInfo own = ModelFor(r.Model);
            IEnumerable<ModelInfo> order = own != null ? (IEnumerable<ModelInfo>)(new[] { own }).Concat(Models.Where(m => m != own)) : Models;
            foreach (ModelInfo mi in order)
            {
                Element e = null;
                ElementId eid;
                // GUID lookup is tried in every model, so an element found in a link or another
                // open model is still returned.
                if (r.Guid.Length == 22 && GuidMap(mi).TryGetValue(r.Guid, out eid)) e = mi.Doc.GetElement(eid);
                // Numeric Revit ids are only tried in the report's own model. When the report
                // gives a name, the id is accepted only if NameFits agrees.
                if (e == null && r.RevitId > 0 && mi == own)
                {
                    Element re = mi.Doc.GetElement(Rvt.EId(r.RevitId));
                    if (re != null && (r.Name.Length == 0 || NameFits(re, r.Name))) e = re;
                }
                if (e != null) return new SpHit { Model = mi, El = e, Link = LinkOf(mi) };
            }
            // уровень: «Этаж '<имя>'» — ни IfcGuid, ни Id для Revit-уровней в отчёте нет
            Match levelMatch = Regex.Match(issueText ?? "", @"Этаж '([^']+)'");
            if (levelMatch.Success)
            {
                foreach (ModelInfo mi in order)
                {
                    // Returns the first level named exactly like the captured group, searching
                    // models in the same order as above.
                    Level lv = new FilteredElementCollector(mi.Doc).OfClass(typeof(Level)).Cast<Level>()
                        .FirstOrDefault(l => l.Name == levelMatch.Groups[1].Value);
                    if (lv != null) return new SpHit { Model = mi, El = lv, Link = LinkOf(mi) };
                }
            }
            return null;
        }

        private static bool NameFits(Element e, string name)
        {
            try
            {
                // Any exception, or an element whose type has no name, counts as a fit, so the id
                // match is kept.
                ElementId tid = e.GetTypeId();
                Element tp = tid != null && tid != ElementId.InvalidElementId ? e.Document.GetElement(tid) : null;
                // An empty element name also fits, since IndexOf of an empty string returns 0.
                string tn = tp != null ? (tp.Name ?? "") : "";
                // подходит, если имя из отчёта содержит имя типа или имя элемента
                return tn.Length == 0 || name.IndexOf(tn, StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf(e.Name ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception) { return true; }
        }

        /// <summary>Габарит набора целей в координатах активной модели (с пересчётом трансформов связей).</summary>
        public static BoundingBoxXYZ BoxOf(IEnumerable<SpHit> hits)
        {
            // Both stay null until a hit with a bounding box is seen; hits without one are
            // skipped.
            XYZ min = null, max = null;
            foreach (SpHit h in hits)
            {
                BoundingBoxXYZ bb = h.El.get_BoundingBox(null);
                if (bb == null) continue;
                // Link hits are boxed in link coordinates and moved into the active model through
                // the link's total transform; other hits use the identity transform.
                Transform t = h.Link != null ? h.Link.GetTotalTransform() : Transform.Identity;
                // Min, Max and two mixed corners are transformed, and the result grows to contain
                // each transformed point.
                foreach (XYZ p in new[] { bb.Min, bb.Max,
                    new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z) })
                {
                    XYZ q = t.OfPoint(p);
                    // Grows component-wise, e.g. after (1,2,3) and (0,5,1) min is (0,2,1) and max
                    // is (1,5,3).
                    min = min == null ? q : new XYZ(Math.Min(min.X, q.X), Math.Min(min.Y, q.Y), Math.Min(min.Z, q.Z));
                    max = max == null ? q : new XYZ(Math.Max(max.X, q.X), Math.Max(max.Y, q.Y), Math.Max(max.Z, q.Z));
                }
            }
            // Null means no hit had geometry; Show3D reports that to the user.
            return min == null ? null : new BoundingBoxXYZ { Min = min, Max = max };
        }

        /// <summary>Выделение и центрирование в текущем виде: элементы модели — прямо (SetElementIds+ShowElements),
        /// из связей — ссылками CreateLinkReference (вместе со ссылками на элементы модели) с приближением к их габариту.</summary>
        public string Show(List<SpHit> hits)
        {
            UIDocument ui = uiapp.ActiveUIDocument;
            int hostOk = 0;
            // Host hits can be selected by id directly; link hits need references.
            List<ElementId> hostIds = hits.Where(h => h.Host).Select(h => h.El.Id).ToList();
            List<SpHit> links = hits.Where(h => h.Link != null).ToList();
            if (hostIds.Count > 0)
            {
                // Selection first, then ShowElements brings the same ids into view.
                ui.Selection.SetElementIds(hostIds);
                ui.ShowElements(hostIds);
                hostOk = hostIds.Count;
            }
            // Link references are only tried when Rvt.CanSelectLinked allows it. Zooming still
            // happens even if the selection call throws; linked hits count only once selected.
            int linkOk = 0;
            if (links.Count > 0 && Rvt.CanSelectLinked)
            {
                try
                {
                    // SetReferences replaces the selection, so the active model's hits go with it.
                    Rvt.SelectReferences(ui, hits.Where(h => h.Host).Select(h => new Reference(h.El)).Concat(links.Select(h =>
                        new Reference(h.El).CreateLinkReference(h.Link))).ToList());
                    linkOk = links.Count;
                }
                catch (Exception) { }
                // Zooms to the link hits only, since host hits were already shown; it runs whether
                // or not the link selection succeeded.
                ZoomTo(links);
            }
            // Hits in other open models can be neither selected nor zoomed from here, so they are
            // only counted for the message.
            int otherModels = hits.Count(h => !h.Host && h.Link == null);
            int ok = hostOk + linkOk;
            // E.g. 2 host hits and 3 selected link hits give "Выделено: 5 (из связей 3)". If the
            // link selection throws, the text instead adds "из связей не выделено: 3".
            string msg = "Выделено: " + ok + (linkOk > 0 ? " (из связей " + linkOk + ")" : "");
            if (linkOk < links.Count) msg += " · из связей не выделено: " + (links.Count - linkOk);
            if (otherModels > 0) msg += " · в открытых моделях (не связях): " + otherModels + " — откройте их";
            return msg;
        }

        private void ZoomTo(List<SpHit> hits)
        {
            BoundingBoxXYZ box = BoxOf(hits);
            if (box == null) return;
            // Finds the UIView of the active view; without one, nothing is zoomed.
            UIView uv = uiapp.ActiveUIDocument.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uiapp.ActiveUIDocument.ActiveView.Id);
            if (uv == null) return;
            // Pads the box by 3 internal length units (feet) on each axis before zooming.
            XYZ pad = new XYZ(3, 3, 3);
            uv.ZoomAndCenterRectangle(box.Min - pad, box.Max + pad);
        }

        /// <summary>Отдельный 3D-вид «PELRANO — замечание (<имя>)» с подрезкой вокруг объектов
        /// (±<paramref name="marginMm"/> мм); выделяются только элементы активной модели.</summary>
        public string Show3D(List<SpHit> hits, double marginMm)
        {
            Document doc = uiapp.ActiveUIDocument.Document;
            BoundingBoxXYZ bb = BoxOf(hits);
            if (bb == null) return "У элементов нет геометрии — 3D-вид не построен";
            // Converts millimetres to Revit's internal feet, e.g. 300 mm / 304.8 ≈ 0.98 ft of
            // margin on each side.
            double m = marginMm / 304.8;
            // The view name includes the OS user name, so each user reuses their own view across
            // calls.
            string name = "PELRANO — замечание (" + Environment.UserName + ")";
            View3D view3d;
            using (Transaction t = new Transaction(doc, "PELRANO: 3D-вид замечания"))
            {
                t.Start();
                // An existing non-template 3D view with this name is reused; its section box is
                // simply replaced.
                view3d = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                    .FirstOrDefault(x => !x.IsTemplate && x.Name == name);
                if (view3d == null)
                {
                    // First throws if the document has no 3D view family type, which aborts the
                    // transaction.
                    ViewFamilyType vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .First(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    view3d = View3D.CreateIsometric(doc, vft.Id);
                    // A failed rename is ignored, and the new view keeps its default name.
                    try { view3d.Name = name; } catch (Exception) { }
                }
                // The section box is the hits' combined box grown by m on every side.
                view3d.IsSectionBoxActive = true;
                view3d.SetSectionBox(new BoundingBoxXYZ
                {
                    Min = bb.Min - new XYZ(m, m, m),
                    Max = bb.Max + new XYZ(m, m, m)
                });
                t.Commit();
            }
            // The view is switched only after the commit, so it opens with the new section box.
            uiapp.ActiveUIDocument.ActiveView = view3d;
            List<ElementId> ids = hits.Where(h => h.Host).Select(h => h.El.Id).ToList();
            // Only host elements can be selected by id here; link hits are covered by the section
            // box only.
            if (ids.Count > 0) uiapp.ActiveUIDocument.Selection.SetElementIds(ids);
            UIView uv = uiapp.ActiveUIDocument.GetOpenUIViews().FirstOrDefault(x => x.ViewId == view3d.Id);
            // Fits the 3D view only if it already has an open UIView.
            if (uv != null) uv.ZoomToFit();
            return "3D-вид «" + view3d.Name + "»: подрезка вокруг " + hits.Count + " эл.";
        }

        /// <summary>Подсвечивание элементов активного вида override'ом (проекция+разрез цветом);
        /// подсвеченные id запоминаются по видам для снятия подсветки. Только элементы активной модели.</summary>
        public string Highlight(List<SpHit> hits, Color color)
        {
            Document doc = uiapp.ActiveUIDocument.Document;
            View view = uiapp.ActiveUIDocument.ActiveView;
            // Distinct keeps each element once, so the count in the returned message matches
            // elements coloured.
            List<ElementId> ids = hits.Where(h => h.Host).Select(h => h.El.Id).Distinct().ToList();
            // в связях Revit не даёт менять графику элементов, поэтому подсвечиваем только активную модель
            if (ids.Count == 0) return "Подсветка возможна только для элементов активной модели (в связях Revit не даёт менять графику элементов)";
            // The first solid fill pattern is used for surface and cut fills. If none exists, only
            // line colours are overridden.
            FillPatternElement solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(color);
            ogs.SetCutLineColor(color);
            if (solid != null)
            {
                ogs.SetSurfaceForegroundPatternId(solid.Id);
                ogs.SetSurfaceForegroundPatternColor(color);
                ogs.SetCutForegroundPatternId(solid.Id);
                ogs.SetCutForegroundPatternColor(color);
            }
            int done = 0;
            using (Transaction t = new Transaction(doc, "PELRANO: подсветка замечаний"))
            {
                t.Start();
                // Keyed by document title and view id, the same key ClearHighlight filters on.
                Tuple<string, long> vkey = Tuple.Create(doc.Title, Rvt.Id(view.Id));
                HashSet<long> keep;
                // Ids are recorded per document and view so ClearHighlight can reset exactly what
                // was coloured. Only ids whose override succeeded are recorded.
                if (!highlighted.TryGetValue(vkey, out keep)) highlighted[vkey] = keep = new HashSet<long>();
                foreach (ElementId id in ids)
                {
                    // An element that cannot be overridden in this view is skipped and left
                    // untracked.
                    try { view.SetElementOverrides(id, ogs); keep.Add(Rvt.Id(id)); done++; }
                    catch (Exception) { }
                }
                t.Commit();
            }
            return "Подсвечено в виде «" + view.Name + "»: " + done;
        }

        public string ClearHighlight()
        {
            Document doc = uiapp.ActiveUIDocument.Document;
            int n = 0;
            using (Transaction t = new Transaction(doc, "PELRANO: снять подсветку"))
            {
                t.Start();
                // Only the active document's records are reset; other open projects keep theirs.
                foreach (KeyValuePair<Tuple<string, long>, HashSet<long>> kv in highlighted.Where(k => k.Key.Item1 == doc.Title).ToList())
                {
                    // Tracking is dropped even for entries that fail to reset, so they will not be
                    // retried.
                    highlighted.Remove(kv.Key);
                    // A view deleted since highlighting is skipped; its record is already gone.
                    View v = doc.GetElement(Rvt.EId(kv.Key.Item2)) as View;
                    if (v == null) continue;
                    foreach (long id in kv.Value)
                    {
                        // A fresh OverrideGraphicSettings is the default state, so this removes
                        // every override on the element in that view, not only the colour.
                        try { v.SetElementOverrides(Rvt.EId(id), new OverrideGraphicSettings()); n++; }
                        catch (Exception) { }
                    }
                }
                t.Commit();
            }
            return "Подсветка снята: " + n;
        }

        /// <summary>
        /// Static, so the record survives new SpRevit instances. Keyed by document title and view
        /// Id, so clearing in one project leaves another project's record alone.
        /// </summary>
        private static readonly Dictionary<Tuple<string, long>, HashSet<long>> highlighted = new Dictionary<Tuple<string, long>, HashSet<long>>();

        /// <summary>Проверка целиком в модели (с учётом связей): перебор не-видовых элементов, классификация
        /// по IFC/категории отображения и сопоставление с группами требований отчёта (с фильтрами-условиями).</summary>
        public Dictionary<SpGroup, List<SpElemCheck>> CheckGroups(IList<SpGroup> groups, IEnumerable<ModelInfo> models)
        {
            // Every group gets an entry, so groups left out of byCls still appear with an empty
            // list.
            Dictionary<SpGroup, List<SpElemCheck>> res = groups.ToDictionary(g => g, g => new List<SpElemCheck>());
            // Groups lacking an IFC class or requirements are left out. Keys are upper-cased so
            // class matching ignores case, and several groups may share one class.
            Dictionary<string, List<SpGroup>> byCls = groups.Where(g => g.IfcClass.Length > 0 && g.Reqs.Count > 0)
                .GroupBy(g => g.IfcClass.ToUpperInvariant()).ToDictionary(x => x.Key, x => x.ToList());
            // With nothing to match, no model is scanned.
            if (byCls.Count == 0) return res;
            foreach (ModelInfo mi in models)
            {
                // A fresh memo per model is handed to ResolveIfcClass, so cached results never
                // cross documents.
                Dictionary<long, object> memo = new Dictionary<long, object>();
                FilteredElementCollector col = new FilteredElementCollector(mi.Doc);
                foreach (Element e in col.WhereElementIsNotElementType())
                {
                    // An exception on one element drops that element from every group and the scan
                    // continues.
                    try
                    {
                        // Elements without a category, and view-specific ones such as annotations,
                        // are never classified.
                        if (e.Category == null || e.ViewSpecific) continue;
                        string cls, cat;
                        if (!Extract.ResolveIfcClass(mi.Doc, e, memo, CategoryMap, out cls, out cat)) continue;
                        List<SpGroup> gs;
                        if (!byCls.TryGetValue(cls.ToUpperInvariant(), out gs)) continue;
                        // Spatial elements with zero or negative area are skipped.
                        if (e is SpatialElement && ((SpatialElement)e).Area <= 0d) continue;
                        foreach (SpGroup g in gs)
                        {
                            bool match = true;
                            // Every filter must pass. Item2 names the property and Item3 the
                            // expected value. With Item3 null any non-empty value passes;
                            // otherwise it must equal Item3 ignoring case, e.g. "EXTERNAL" passes
                            // "external", while an empty value always fails.
                            foreach (Tuple<string, string, string> flt in g.Filters)
                            {
                                string v = AgrWindow.Str(e, AgrWindow.ParamFor(Map, cls, flt.Item2));
                                if (v.Length == 0 || (flt.Item3 != null && !string.Equals(v, flt.Item3, StringComparison.OrdinalIgnoreCase)))
                                {
                                    match = false; break;
                                }
                            }
                            if (!match) continue;
                            SpElemCheck c = new SpElemCheck
                            {
                                Hit = new SpHit { Model = mi, El = e, Link = LinkOf(mi) },
                                Cls = cls,
                                Name = ElemName(e)
                            };
                            // Each requirement of the group is graded. An element matching several
                            // groups of the same class gets a separate check in each.
                            foreach (SpReq q in g.Reqs) c.Results.Add(Eval(e, cls, q));
                            res[g].Add(c);
                        }
                    }
                    catch (Exception) { }
                }
            }
            return res;
        }

        /// <summary>Читаемое имя элемента: тип (семейство) + доп. <c>:ID</c> Revit, т.к. одинаковых семейных имён может быть много.</summary>
        public static string ElemName(Element e)
        {
            // Falls back to the element name when Extract gives an empty type name. On an
            // exception it uses an empty name, giving just ":" plus the id.
            string fam;
            try
            {
                ElementId tid = e.GetTypeId();
                Element tp = tid != null && tid != ElementId.InvalidElementId ? e.Document.GetElement(tid) : null;
                fam = Extract.FamilyTypeName(e, tp);
                if (fam.Length == 0) fam = e.Name;
            }
            catch (Exception) { fam = ""; }
            // Appends the Revit id as returned by Rvt.Id, so equal family/type names stay
            // distinguishable.
            return fam + ":" + Rvt.Id(e);
        }

        /// <summary>Проверка требования: параметр ищется в экземпляре, затем в типе; далее — заполненность,
        /// допустимый список, шаблон и ожидаемое значение.</summary>
        private SpReqResult Eval(Element e, string cls, SpReq q)
        {
            // The requirement's property is mapped to a Revit parameter name through Map and the
            // IFC class.
            SpReqResult r = new SpReqResult { Req = q, Param = AgrWindow.ParamFor(Map, cls, q.Prop) };
            Parameter p = AgrWindow.Find(e, r.Param);
            // Falls back to the type's parameter when the instance has none; errors reading the
            // type leave p null.
            if (p == null)
            {
                try
                {
                    ElementId tid = e.GetTypeId();
                    if (tid != null && tid != ElementId.InvalidElementId)
                        p = AgrWindow.Find(e.Document.GetElement(tid), r.Param);
                }
                catch (Exception) { }
            }
            // Checks run in order and the first failure returns. An optional requirement passes
            // when the parameter is missing or empty, but its enum, pattern and value checks still
            // apply once a value exists.
            if (p == null) { r.Status = q.Optional ? "ok" : "nopar"; r.Problem = q.Optional ? "" : "нет параметра «" + r.Param + "»"; return r; }
            r.Value = AgrWindow.Str(e, r.Param);
            if (r.Value.Length == 0) { r.Status = q.Optional ? "ok" : "empty"; r.Problem = q.Optional ? "" : "не заполнен"; return r; }
            // The enum test is exact and case-sensitive after trimming, e.g. "a1" fails against
            // list {"A1"}.
            if (q.Enum.Count > 0 && !q.Enum.Any(x => string.Equals(x.Trim(), r.Value.Trim(), StringComparison.Ordinal)))
            { r.Status = "value"; r.Problem = "значение не из списка (" + q.Enum.Count + " допустимых)"; return r; }
            if (q.Pattern.Length > 0)
            {
                bool ok;
                // The pattern is anchored, so "A|B" becomes "^(?:A|B)$" and "AB" fails. An invalid
                // pattern counts as a match.
                try { ok = Regex.IsMatch(r.Value, "^(?:" + q.Pattern + ")$"); } catch (Exception) { ok = true; }
                if (!ok) { r.Status = "value"; r.Problem = "не соответствует шаблону " + q.Pattern; return r; }
            }
            // The expected value compares trimmed and ignoring case, unlike the enum test.
            if (q.Value.Length > 0 && !string.Equals(q.Value.Trim(), r.Value.Trim(), StringComparison.OrdinalIgnoreCase))
            { r.Status = "value"; r.Problem = "ожидается «" + q.Value + "»"; return r; }
            r.Status = "ok";
            return r;
        }

        private bool IsActiveView(UIView v) { return v.ViewId == uiapp.ActiveUIDocument.ActiveView.Id; }
    }
}
