/*
 * Tests loading and running IDS files. Ids.Load parses a file from disk into an IdsFile of specs,
 * and GetNeeds reports which element data those specs require. Ids.Run checks each Model's El list
 * against the specs and returns per-spec Results, per-element records keyed by model and id, and
 * totals. Error texts are sorted into kinds by their opening words so the tests can assert
 * categories. Every IDS text is written to a temporary file, loaded and deleted; Run's progress
 * callback and cancel poll are exercised as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace IxtaTix.Tests
{
    public class IdsTests
    {
        // ErrDetail.KindOf cannot load under Mono (WPF brushes): the same opening words, in its order.
        static string KindOf(string e)
        {
            if (e.StartsWith("Нет параметра")) return "NoParam";
            if (e.StartsWith("Не заполнен") || e.Contains("параметр пуст")) return "Empty";
            if (e.StartsWith("Нет набора свойств") || e.StartsWith("Нет свойства") || e.StartsWith("Нет в маппинге")
                || (e.StartsWith("Свойство") && e.Contains("не выгружается"))) return "NoMap";
            if (e.StartsWith("Класс") || e.StartsWith("Тип IFC")) return "Cls";
            if (e.StartsWith("Нет нужного материала") || e.StartsWith("Нет нужной классификации")) return "Mat";
            return "Value";
        }

        /// <summary>
        /// Shared opening of each test file: declaration, the IDS and XML Schema namespaces, the
        /// title «Тест IDS» and an open specifications element that each test closes itself.
        /// </summary>
        const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ids xmlns=\"http://standards.buildingsmart.org/IDS\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">"
            + "<info><title>Тест IDS</title></info><specifications>";

        static string Sv(string v) => "<simpleValue>" + v + "</simpleValue>";

        /// <summary>
        /// The value is inserted as raw markup, so callers pass a whole &lt;value&gt; element or
        /// nothing.
        /// </summary>
        static string Prop(string pset, string name, string card, string value = "") =>
            "<property cardinality=\"" + card + "\"><propertySet>" + Sv(pset) + "</propertySet><baseName>" + Sv(name) + "</baseName>" + value + "</property>";

        /// <summary>
        /// Three specs. «Стены» requires FireRating to be REI60 or REI90, prohibits Old and has a
        /// partOf facet. «Двери» (minOccurs 0) requires FireExit. «Есть стены» has applicability
        /// only.
        /// </summary>
        const string WallsIds = Head
            + "<specification name=\"Стены\" ifcVersion=\"IFC4\" description=\"Огнестойкость стен\">"
            + "<applicability minOccurs=\"1\" maxOccurs=\"unbounded\"><entity><name><simpleValue>IFCWALL</simpleValue></name></entity></applicability>"
            + "<requirements>"
            + "<property dataType=\"IFCLABEL\" cardinality=\"required\"><propertySet><simpleValue>Pset_WallCommon</simpleValue></propertySet>"
            + "<baseName><simpleValue>FireRating</simpleValue></baseName>"
            + "<value><xs:restriction base=\"xs:string\"><xs:enumeration value=\"REI60\"/><xs:enumeration value=\"REI90\"/></xs:restriction></value></property>"
            + "<property cardinality=\"prohibited\"><propertySet><simpleValue>Pset_WallCommon</simpleValue></propertySet><baseName><simpleValue>Old</simpleValue></baseName></property>"
            + "<partOf relation=\"IFCRELCONTAINEDINSPATIALSTRUCTURE\"><entity><name><simpleValue>IFCBUILDINGSTOREY</simpleValue></name></entity></partOf>"
            + "</requirements></specification>"
            + "<specification name=\"Двери\" ifcVersion=\"IFC4\"><applicability minOccurs=\"0\"><entity><name><simpleValue>IFCDOOR</simpleValue></name></entity></applicability>"
            + "<requirements><property cardinality=\"required\"><propertySet><simpleValue>Pset_DoorCommon</simpleValue></propertySet><baseName><simpleValue>FireExit</simpleValue></baseName></property></requirements>"
            + "</specification><specification name=\"Есть стены\"><applicability minOccurs=\"1\"><entity><name><simpleValue>IFCWALL</simpleValue></name></entity></applicability>"
            + "</specification></specifications></ids>";

        /// <summary>
        /// Ids.Load takes a path, so the XML goes to a uniquely named temp file; finally removes it
        /// even when Load throws.
        /// </summary>
        static IdsFile LoadText(string xml)
        {
            string p = Path.Combine(Path.GetTempPath(), "ixtatix_ids_" + Guid.NewGuid().ToString("N") + ".ids");
            File.WriteAllText(p, xml);
            try { return Ids.Load(p); } finally { File.Delete(p); }
        }

        [Fact]
        public void RunFindsExactlyTheFailingElements()
        {
            IdsFile f = LoadText(WallsIds);
            Assert.Equal("Тест IDS", f.Title);
            // partOf is not checked but listed as unsupported, tagged as coming from requirements.
            Assert.Equal(new[] { "partOf (требования)" }, f.Specs[0].Unsupported);
            // The needed classes are the entities from all specs' applicability, compared in
            // sorted order.
            Assert.Equal(new[] { "IFCDOOR", "IFCWALL" }, f.GetNeeds().Classes.OrderBy(x => x));

            // Stand-in model: wall 1 passes; 2 has a value outside the list, 3 lacks the parameter,
            // 4 leaves it empty, 5 fills the prohibited one; the door lacks a mapping line.
            var doc = new Document("АР");
            Level l1 = doc.AddLevel("Этаж 1", 0);
            ElementType wt = doc.AddType(BuiltInCategory.OST_Walls, "Basic Wall", "Наружная");
            // Five walls in the order of the value array; null leaves «Огнестойкость» unset and ""
            // sets it empty.
            var ws = new[] { "REI60", "EI30", null, "", "REI90" }.Select(v => {
                FamilyInstance w = doc.AddInstance(wt, l1);
                if (v != null) w.SetParam("Огнестойкость", v);
                return w; }).ToList();
            ws[4].SetParam("Старый", "x");
            doc.AddInstance(doc.AddType(BuiltInCategory.OST_Doors, "Дверь", "900"), l1);
            // FireRating reads «Огнестойкость» and Old reads «Старый». The door set maps only
            // Handicap, so FireExit has no mapping line.
            Mapping map = TestModel.Map("PropertySet:|Pset_WallCommon|I|IfcWall", "|FireRating|Label|Огнестойкость", "|Old|Label|Старый",
                "PropertySet:|Pset_DoorCommon|I|IfcDoor", "|Handicap|Label|Для МГН");
            // The model name becomes the prefix of element keys, as in «М1|id».
            var model = new Model("М1", TestModel.Els(doc, map), null) { Mapping = map };
            var fr = new List<double>();
            // Progress fractions are collected in fr, and the cancel poll always returns false.
            RunResult rr = Ids.Run(new List<Tuple<IdsFile, List<Model>>> { Tuple.Create(f, new List<Model> { model }) },
                (m, x) => fr.Add(x), () => false);

            Result walls = rr.Results[0], doors = rr.Results[1];
            // Every wall but the first fails, and Items keeps creation order.
            Assert.Equal(ws.Skip(1).Select(w => w.Id.Value.ToString()), walls.Items.Select(i => i.Id));
            // Total counts all five applicable walls; Mandatory follows minOccurs="1".
            Assert.Equal(5, walls.Total); Assert.True(walls.Mandatory);
            // a mandatory spec with no requirements still checks that such elements exist
            Assert.Equal("ok", Report.StatusOf(rr.Results[2]));
            // Single also asserts that each failing wall carries exactly one error.
            var kinds = walls.Items.Select(i => KindOf(i.Errs.Single())).ToList();
            // Wall 5 is classed Value: its error concerns the prohibited property and asks for
            // «Старый» to be cleared.
            Assert.Equal(new[] { "Value", "NoParam", "Empty", "Value" }, kinds);
            Assert.Contains("«Огнестойкость»", walls.Items[1].Errs[0]);
            Assert.Contains("очистите параметр «Старый»", walls.Items[3].Errs[0]);
            Assert.Equal("NoMap", KindOf(doors.Items.Single().Errs.Single()));

            // Checked 6 is five walls plus the door. FailedCount 5 is four walls plus the door.
            // SpecsFailed 2 is walls and doors, because «Есть стены» passes.
            Assert.Equal(6, rr.Checked); Assert.Equal(5, rr.FailedCount); Assert.Equal(3, rr.Specs); Assert.Equal(2, rr.SpecsFailed);
            // The second item of each entry is the spec name.
            Assert.Equal("Стены", rr.Elements["М1|" + walls.Items[0].Id].Entries.Single().Item2);
            // Progress ends at exactly 1.0 and never leaves the range 0 to 1.
            Assert.Equal(1.0, fr.Last()); Assert.True(fr.All(x => x >= 0 && x <= 1));
        }

        [Fact]
        public void MalformedFilesRaiseIdsError()
        {
            // Assert.Throws needs exactly IdsError. The cases are: truncated XML, an ids with no
            // info, a property with no propertySet, and an attribute pattern «(» that is not a
            // valid regular expression.
            Assert.Throws<IdsError>(() => LoadText("<ids><info>"));
            Assert.Throws<IdsError>(() => LoadText("<?xml version=\"1.0\"?><ids><specifications/></ids>"));
            Assert.Throws<IdsError>(() => LoadText(Head + "<specification name=\"x\"><requirements><property><baseName>" + Sv("A") + "</baseName></property></requirements></specification></specifications></ids>"));
            Assert.Throws<IdsError>(() => LoadText(Head + "<specification name=\"x\"><requirements><attribute><name>" + Sv("Name")
                + "</name><value><xs:restriction><xs:pattern value=\"(\"/></xs:restriction></value></attribute></requirements></specification></specifications></ids>"));
        }

        [Fact]
        public void RestrictionsAndNeeds()
        {
            // Wraps restriction facets in an xs:double base for the Load property.
            string r(string body) => "<value><xs:restriction base=\"xs:double\">" + body + "</xs:restriction></value>";
            // Applicability is by property, not entity: Load must lie in [2, 5). The requirements
            // are Code matching two capitals and a digit, an optional Flag equal to true, a
            // GlobalId attribute and a material.
            IdsFile f = LoadText(Head + "<specification name=\"Все\"><applicability>" + Prop("P", "Load", "required", r("<xs:minInclusive value=\"2\"/><xs:maxExclusive value=\"5\"/>"))
                + "</applicability><requirements>" + Prop("P", "Code", "required", "<value><xs:restriction base=\"xs:string\"><xs:pattern value=\"[A-Z]{2}\\d\"/></xs:restriction></value>")
                + Prop("P", "Flag", "optional", "<value>" + Sv("true") + "</value>")
                + "<attribute><name>" + Sv("GlobalId") + "</name></attribute><material/></requirements></specification></specifications></ids>");
            Needs n = f.GetNeeds();
            // No entity facet leaves Classes null. The GlobalId attribute sets Guid and the
            // material facet sets Material; with no classification facet, Classification stays
            // false.
            Assert.Null(n.Classes); Assert.True(n.Guid); Assert.True(n.Material); Assert.False(n.Classification);

            El E(string id, double load, string code, object flag) {
                var el = new El { Id = id, Ifc = "IfcSlab", Materials = new List<string> { "Бетон" } };
                el.Attrs["GlobalId"] = "g" + id;
                el.Ps["P"] = new Dictionary<string, object> { { "Load", load }, { "Code", code }, { "Flag", flag } };
                return el;
            }
            // Element 1 has load 2.0, at the inclusive minimum, and passes everything. Element 2
            // has load 4.9 and fails the pattern with ab1. Element 3 has load 3 and fails with
            // flag false. Element 4 has load 5.0, cut off by maxExclusive. Element 5 has load 1.9,
            // below the minimum. So Total is 3 and elements 2 and 3 fail.
            var els = new List<El> { E("1", 2.0, "AB1", true), E("2", 4.9, "ab1", true), E("3", 3, "AB1", false), E("4", 5.0, "x", false), E("5", 1.9, "x", 1L) };
            var m = new Model("М", els, null) { Mapping = TestModel.Map("PropertySet:|P|I|IfcSlab", "|Load|Real|Нагрузка", "|Code|Text|Код", "|Flag|Boolean|Флаг") };
            // Run is called with null progress and null cancel.
            RunResult rr = Ids.Run(new List<Tuple<IdsFile, List<Model>>> { Tuple.Create(f, new List<Model> { m }) }, null, null);
            Result res = rr.Results[0];
            Assert.Equal(3, res.Total);
            Assert.Equal(new[] { "2", "3" }, res.Items.Select(i => i.Id));
            // The error quotes the value, the Revit parameter named in the mapping and the IDS
            // property as set.name.
            Assert.StartsWith("Неверное значение «ab1» в параметре «Код» (свойство P.Code)", res.Items[0].Errs.Single());
            Assert.Equal("Неверное значение «false» в параметре «Флаг» (свойство P.Flag): нужно «true»", res.Items[1].Errs.Single());
        }

        [Fact]
        public void RunPollsCancel()
        {
            IdsFile f = LoadText(WallsIds);
            var pairs = new List<Tuple<IdsFile, List<Model>>> { Tuple.Create(f, new List<Model> { new Model("М", new List<El> { new El { Id = "1", Ifc = "IfcWall" } }, null) }) };
            // A cancel poll that returns true makes Run throw CancelledException.
            Assert.Throws<CancelledException>(() => Ids.Run(pairs, null, () => true));
        }

        [Fact]
        public void ElementTextPrefixesLabelAndCuts()
        {
            var entries = new List<Tuple<string, string, List<string>>> {
                Tuple.Create("A", "Стены\n  наружные", new List<string> { "e1", "e2" }), Tuple.Create("B", "Двери", new List<string> { "e3" }) };
            // With labels, each entry becomes «[first] name: ids joined by «; »», entries are
            // joined by newlines, and the newline and indent inside a name collapse to one space.
            Assert.Equal("[A] Стены наружные: e1; e2\n[B] Двери: e3", Ids.ElementText(entries, true, 4000));
            // Unlabelled, the full text is 32 characters. With a limit of 27, the first 26 are
            // kept (through «Две») and «…» brings it to 27.
            Assert.Equal("Стены наружные: e1; e2\nДве…", Ids.ElementText(entries, false, 27));
        }
    }
}
