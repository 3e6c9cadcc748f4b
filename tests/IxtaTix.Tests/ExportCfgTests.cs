/*
 * Covers the IFC export settings checks. It parses the tab-separated categories table into rows
 * and a category map, and reads exporter settings stored in the document's data storage. It also
 * tests the findings raised for a setting in a given context, the Scope filter by view and phase,
 * and unit conversion in Rvt.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Xunit;

namespace IxtaTix.Tests
{
    public class ExportCfgTests
    {
        [Fact]
        public void LayersTableMapsCategoriesAndKeepsDontExport()
        {
            // The table opens with a byte-order mark and a # line and has a blank line. Columns
            // are tab-separated: the category comes first, a subcategory second and the IFC class
            // third.
            string table = "\uFEFF# Revit categories → IFC\r\n"
                + "Walls\t\tIfcWall\tSOLIDWALL\t\t-2000011\r\n"
                + "Doors\tFrame\tIfcDoor\r\n"
                + "\r\n"
                + "Rooms\t\tDontExport\t\t\t-2000160\r\n"
                + "Floors\t\tIfcSlab\tFLOOR\t\t\t-2000032\r\n";
            List<LayerEntry> rows = ExportCfg.ParseLayers(table);

            Assert.Equal(new[] { "Walls", "Doors", "Rooms", "Floors" }, rows.Select(r => r.Category));
            Assert.Equal(new[] { 2, 3, 5, 6 }, rows.Select(r => r.Line));   // lines counted as in the file
            Assert.False(rows[2].Exported);
            Assert.Equal(-2000032, rows[3].CatId);                          // id taken from the last column

            // Keys are the category name and «#» plus its id. A value joins the IFC class and type
            // with a dot, as in IfcWall.SOLIDWALL.
            var map = ExportCfg.CategoryMap(rows);
            Assert.Equal("IfcWall.SOLIDWALL", map["Walls"]);
            Assert.Equal("IfcWall.SOLIDWALL", map["#-2000011"]);
            Assert.Equal("DontExport", map["Rooms"]);
            Assert.False(map.ContainsKey("Doors"));                         // subcategory rows are not category rules
        }

        [Fact]
        public void StoredSettingWithUserPsetsOffIsAnError()
        {
            // the IFC exporter keeps its settings in the project: a JSON record and an older key/value map
            var json = new Schema(new System.Guid("C2A3E6FE-CE51-4F35-8FF1-20C34567B687"), new Field("MapField", typeof(string)));
            var map = new Schema(new System.Guid("DCB88B13-594F-44F6-8F5D-AE9477305AC3"), new Field("MapField", typeof(string), ContainerType.Map));
            var a = new Entity(json);
            // This record has IFCVersion 21, user property sets off, visible elements only on,
            // rooms in view off and ActivePhase -1.
            a.Set("MapField", "{\"Name\":\"IFC2x3 CV\",\"IFCVersion\":21,\"ExportUserDefinedPsets\":false,"
                + "\"VisibleElementsInCurrentView\":true,\"ExportRoomsInView\":false,\"ActivePhase\":-1}");
            var b = new Entity(map);
            b.Set<IDictionary<string, string>>("MapField", new Dictionary<string, string> { ["Name"] = "IFC4 RV", ["IFCVersion"] = "25" });
            var doc = new Document("АР");
            doc.AddDataStorage(a);
            doc.AddDataStorage(b);
            // Both kinds of record are read, giving one setting each.
            List<ExportConfig> stored = ExportCfgRvt.ReadConfigs(doc);
            Assert.Equal(new[] { "IFC2x3 CV", "IFC4 RV" }, stored.Select(c => c.Name));

            var cfg = ExportCfgRvt.FindConfig(stored, "IFC2x3 CV");
            // The context is a model with rooms that must be exported as spaces, seen from the
            // view «3D IFC».
            var ctx = new FindingContext { HasRooms = true, NeedsSpaces = true, ViewName = "3D IFC" };
            var found = ExportCfg.Findings(cfg, ctx).ToDictionary(f => f.Code, f => f.Sev);

            Assert.Equal(ExportCfg.Error, found["user_psets_off"]);
            Assert.Equal(ExportCfg.Warning, found["ifc_version"]);
            Assert.Equal(ExportCfg.Info, found["visible_only"]);            // the old key name is read through its alias
            Assert.Equal(ExportCfg.Warning, found["rooms_hidden"]);
            Assert.False(found.ContainsKey("phase"));                        // -1 means no phase
        }

        [Fact]
        public void MappingFileOfTheSettingIsCheckedOnlyWhenUserPsetsAreOn()
        {
            var cfg = new ExportConfig { Name = "A", UserPsets = true, UserPsetsFile = @"C:\map\a.txt", IfcVersion = 25 };
            // With user property sets on but the file absent, the missing file is the only
            // finding; IFC version 25 raises none here.
            var missing = ExportCfg.Findings(cfg, new FindingContext { FileExists = p => false });
            Assert.Equal(new[] { "user_psets_missing" }, missing.Select(f => f.Code));

            // The file exists but differs from the plugin's mapping and reports 3 syntax errors,
            // giving two findings in this order.
            var ctx = new FindingContext { FileExists = p => true, PluginMapping = @"C:\map\b.txt", MappingErrors = p => 3 };
            Assert.Equal(new[] { "other_mapping", "mapping_syntax" }, ExportCfg.Findings(cfg, ctx).Select(f => f.Code));
        }

        [Fact]
        public void ScopeKeepsSpacesHiddenInTheViewAndSkipsElementsDemolishedInThePhase()
        {
            var doc = new Document("Scope");
            Phase old = doc.AddPhase("Существующие");
            Phase now = doc.AddPhase("Новая конструкция");
            Level l1 = doc.AddLevel("01", 0);
            var wall = doc.AddInstance(doc.AddType(BuiltInCategory.OST_Walls, "Basic Wall", "W"), l1);
            var gone = doc.AddInstance(doc.AddType(BuiltInCategory.OST_Doors, "Door", "D"), l1);
            // The door is built in the earlier phase and demolished in the later one.
            gone.CreatedPhaseId = old.Id;
            gone.DemolishedPhaseId = now.Id;
            var room = doc.AddRoom("1", "Холл", l1, 100);
            var view = doc.AddView(ViewType.ThreeD, "IFC");
            view.Hide(room);

            // The arguments used here are the document, a view id, a phase id, null, a flag that
            // keeps spaces the view hides, and a tag.
            var scope = new Scope(doc, view.Id.Value, now.Id.Value, null, true, "t");
            Assert.False(scope.Skip(wall, "IfcWall"));                      // new in the phase
            Assert.False(scope.Skip(room, "IfcSpace"));                      // spaces are kept whatever the view shows
            // With that flag off, the room hidden in the view is skipped.
            Assert.True(new Scope(doc, view.Id.Value, null, null, false, "t").Skip(room, "IfcSpace"));
            Assert.True(scope.Skip(gone, "IfcDoor"));                        // demolished in the exported phase
            Assert.False(new Scope(doc, null, old.Id.Value, null, true, "t").Skip(gone, "IfcDoor"));   // built in that phase
        }

        [Fact]
        public void RvtConvertsInternalUnitsBySpec()
        {
            var doc = new Document("Units");
            var area = doc.AddProjectParameter("Площадь", SpecTypeId.Area, true, BuiltInCategory.OST_Rooms);
            var text = doc.AddProjectParameter("Имя", SpecTypeId.String.Text, true, BuiltInCategory.OST_Rooms);

            // 10 square feet times 0.09290304 gives 0.9290304 square metres.
            Assert.Equal(0.9290304, Rvt.ConvertDouble(area, 10.0), 9);
            // A text parameter keeps its value unchanged.
            Assert.Equal(10.0, Rvt.ConvertDouble(text, 10.0));
            // 10 feet times 0.3048 is 3.048 metres.
            Assert.Equal(3.048, Rvt.ToSi(10.0, Kind.YesNo), 9);              // anything but angle/area/volume is a length
            // π/2 radians is 90 degrees.
            Assert.Equal(90.0, Rvt.ToSi(System.Math.PI / 2, Kind.Angle), 9);
            Assert.Null(Rvt.Bip("5"));                                        // numbers are not names
        }
    }
}
