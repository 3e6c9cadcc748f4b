/*
 * Tests model listing and element extraction. ListModels sorts the host, other open documents and
 * links into kinds. TestModel.Els turns a document, a property-set mapping, an optional scope and
 * a category map into El records. ExportCfgRvt.ScopeFor narrows that extraction from an export
 * configuration. Each test builds its own Document, so no state is shared between tests, and the
 * assertions depend on the order of the returned lists, with site, building and storeys ahead of
 * elements.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace IxtaTix.Tests
{
    public class ExtractTests
    {
        /// <summary>
        /// El.Id is compared as the decimal text of the element's Id.Value.
        /// </summary>
        static string Id(Element e) { return e.Id.Value.ToString(); }

        [Fact]
        public void ListModelsGivesHostOtherOpenDocumentAndLink()
        {
            var host = new Document("АР");
            // The result is never stored; the document is expected in the list only because it
            // shares the host's Application, and it comes second, as «open».
            new Document("КР", host.Application);
            RevitLinkInstance li = host.AddLink(new Document("ОВ"));
            List<ModelInfo> list = Extract.ListModels(new UIApplication(host));
            Assert.Equal(new[] { "АР host", "КР open", "ОВ link" }, list.Select(m => m.Title + " " + m.Kind));
            // The link entry carries the very instance that AddLink returned, and ParentTitle
            // names the document that holds the link.
            Assert.Same(li, list[2].LinkInstance);
            Assert.Equal("АР", list[2].ParentTitle);
        }

        [Fact]
        public void ExtractModelGivesClassStoreyAndMappedValues()
        {
            var doc = new Document("АР");
            Level l1 = doc.AddLevel("Этаж 1", 0);
            Level mid = doc.AddLevel("Плита", 5, false);      // not a storey: its elements go to «Этаж 1»
            doc.AddLevel("Этаж 2", 10);
            ElementType wt = doc.AddType(BuiltInCategory.OST_Walls, "Basic Wall", "Наружная");
            wt.SetParam("RUS_Object", "из типа");
            wt.SetParam("Огнестойкость", "REI 150");
            // The wall sits on «Плита», a level that is not a storey, so the extractor has to
            // report it on the storey «Этаж 1».
            FamilyInstance w = doc.AddInstance(wt, mid);
            w.SetParam("RUS_Object", "Корпус 1");
            w.SetParam("Ширина", UnitUtils.ConvertToInternalUnits(0.25, UnitTypeId.Meters), SpecTypeId.Length);
            w.SetParam("Несущая", true);
            w.SetParam("Этажность", "12,7");
            doc.AddInstance(wt, l1).SetParam(BuiltInParameter.IFC_EXPORT_ELEMENT, 2);   // Export to IFC = No
            // The table becomes IfcFurnishingElement through catmap, and the box becomes
            // IfcFurniture through its own IfcExportAs. Casework is dropped because catmap sends
            // its category to DontExport.
            FamilyInstance f = doc.AddInstance(doc.AddType(BuiltInCategory.OST_Furniture, "Стол", "1200"), l1);
            FamilyInstance g = doc.AddInstance(doc.AddType(BuiltInCategory.OST_GenericModel, "Короб", "1"), l1);
            g.SetParam("IfcExportAs", "Furniture.USERDEFINED");
            doc.AddInstance(doc.AddType(BuiltInCategory.OST_Casework, "Шкаф", "600"), l1);
            doc.AddInstance(wt, l1).SetParam("IfcExportAs", "DontExport");      // instance: not exported
            ElementType off = doc.AddType(BuiltInCategory.OST_Walls, "Basic Wall", "Временная");
            off.SetParam("IfcExportAs", "DontExport");                           // type: not exported
            doc.AddInstance(off, l1);
            var catmap = new Dictionary<string, string> { ["Furniture"] = "IfcFurnishingElement", ["Casework"] = "DontExport" };
            // RusSet is an instance set (I) for IfcWall. «Нет_такого» names a parameter that no
            // element has, so it must show up in Miss.
            Mapping map = TestModel.Map(
                "PropertySet:|RusSet|I|IfcWall",
                "|RUS_Object|Text", "|Огнестойкость|Text", "|Ширина|Real", "|Несущая|Boolean", "|Этажность|Integer", "|Нет_такого|Text");

            // A null scope applies no view filter, and catmap overrides the IFC class by category
            // name.
            List<El> els = TestModel.Els(doc, map, null, catmap);

            Assert.Equal(new[] { "IfcSite", "IfcBuilding", "IfcBuildingStorey", "IfcBuildingStorey",
                "IfcWall", "IfcFurnishingElement", "IfcFurniture" }, els.Select(e => e.Ifc));
            Assert.Equal(new[] { "Этаж 1", "Этаж 2" }, els.Where(e => e.Ifc == "IfcBuildingStorey").Select(e => e.Name));
            // Skip(4) passes over site, building and both storeys; the rest follows creation
            // order: wall, table, box. The four excluded elements are absent.
            Assert.Equal(new[] { Id(w), Id(f), Id(g) }, els.Skip(4).Select(e => e.Id));
            El wall = els.Single(e => e.Id == Id(w));
            Assert.Equal("Этаж 1", wall.Level);
            // A wall with no predefined type gets NOTDEFINED; the box takes USERDEFINED from the
            // part after the dot in «Furniture.USERDEFINED».
            Assert.Equal("NOTDEFINED", wall.Predefined);
            Assert.Equal("USERDEFINED", els.Single(e => e.Id == Id(g)).Predefined);
            Dictionary<string, object> ps = wall.Ps["RusSet"];
            Assert.Equal("Корпус 1", ps["RUS_Object"]);      // instance value wins
            Assert.Equal("REI 150", ps["Огнестойкость"]);     // else the type's
            Assert.Equal(0.25, (double)ps["Ширина"], 6);      // feet → metres, Real
            Assert.Equal(true, ps["Несущая"]);
            Assert.Equal(13L, ps["Этажность"]);                // text "12,7" → Integer
            // Each missing property is reported as set name, a tab, then property name.
            Assert.Equal(new[] { "RusSet\tНет_такого" }, wall.Miss);
        }

        [Fact]
        public void ExportSettingScopeLeavesOutExcludedClassesAndHiddenElements()
        {
            var doc = new Document("АР");
            Level l1 = doc.AddLevel("Этаж 1", 0);
            var plan = (ViewPlan)doc.AddView(ViewType.FloorPlan, "План 1", l1);
            ElementType wt = doc.AddType(BuiltInCategory.OST_Walls, "Basic Wall", "200");
            FamilyInstance shown = doc.AddInstance(wt, l1), hidden = doc.AddInstance(wt, l1);
            doc.AddInstance(doc.AddType(BuiltInCategory.OST_Doors, "Дверь", "900"), l1);
            plan.Hide(hidden);
            // The plan's id is spliced in as a bare number, so the visible-elements filter uses
            // that view, and ExcludeFilter removes the IfcDoor class.
            ExportConfig cfg = ExportCfg.ParseJson("{\"Name\":\"АГР\",\"VisibleElementsOfCurrentView\":true,\"ActiveViewId\":"
                + plan.Id.Value + ",\"ExcludeFilter\":\"IfcDoor\"}");
            // ScopeFor returns a tuple; only its first item, the Scope, is used.
            Scope scope = ExportCfgRvt.ScopeFor(doc, "export", cfg).Item1;

            List<El> els = TestModel.Els(doc, TestModel.Map("PropertySet:|P|I|IfcWall", "|A|Text"), scope);
            // Keeping only IfcWall and IfcDoor ignores the spatial records. The hidden wall and
            // the excluded door must both be missing.
            Assert.Equal(new[] { Id(shown) }, els.Where(e => e.Ifc == "IfcWall" || e.Ifc == "IfcDoor").Select(e => e.Id));
        }
    }
}
