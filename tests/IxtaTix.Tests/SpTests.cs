/*
 * Tests SpParser, which reads a check service's result archive (report.json plus the images it
 * names) from a file or a URL, and SpRevit, which finds the report's element references in a stub
 * Revit model. ReportZip packs the archive in memory and AssertReport checks every parsed field.
 * Model and the later facts build stub documents of walls, a column and a link. Find turns an
 * SpRef into an SpHit holding the element and its model, which Show and Highlight take in lists
 * and report on as status text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace IxtaTix.Tests
{
    public class SpTests
    {
        /// <summary>
        /// Contents of the image entry, compared byte for byte after parsing.
        /// </summary>
        static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };

        // report-result.zip: report.json plus the image it names, in a folder as the service packs it
        static byte[] ReportZip()
        {
            // One rule with one group and one issue. The issue's two refs identify elements
            // differently: the first by guid, the second by revitId. The group also carries one
            // requirement with an enum and a filter whose value is null.
            string json = @"{""models"": [""House_AR.ifc""], ""totalErrors"": 2, ""rules"": [
              {""name"": ""Атрибуты стен"", ""groups"": [
                {""title"": ""Стены: RUS_Material"", ""status"": ""fail"", ""ifcClass"": ""IfcWall"",
                 ""issues"": [{""kind"": ""attr"", ""text"": ""Нет значения RUS_Material"", ""image"": ""img/1.png"",
                   ""refs"": [{""model"": ""House_AR.ifc"", ""guid"": ""0123456789abcdefghijkl"", ""name"": ""Стена:Наружная 250:101""},
                              {""model"": ""House_AR.ifc"", ""revitId"": 4242, ""name"": ""Стена:Наружная 250:4242""}]}],
                 ""reqs"": [{""prop"": ""RUS_Material"", ""optional"": false, ""enum"": [""Бетон"", ""Кирпич""]}],
                 ""filters"": [{""pset"": ""RUS"", ""prop"": ""RUS_Object"", ""value"": null}]}]}]}";
            var ms = new MemoryStream();
            // leaveOpen keeps the stream usable after disposing the archive, which writes the
            // central directory, so ToArray returns a complete zip.
            using (var za = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                // Entries sit under a "result/" folder, yet the image key stays relative to
                // report.json, as "img/1.png".
                using (var w = new StreamWriter(za.CreateEntry("result/report.json").Open(), new UTF8Encoding(false))) w.Write(json);
                using (var s = za.CreateEntry("result/img/1.png").Open()) s.Write(Png, 0, Png.Length);
            }
            return ms.ToArray();
        }

        static void AssertReport(SpReport rep)
        {
            Assert.Equal(new[] { "House_AR.ifc" }, rep.Models);
            Assert.Equal(2, rep.TotalErrors);
            var g = rep.Rules.Single().Groups.Single();
            Assert.Equal("IfcWall", g.IfcClass);
            Assert.Equal(new[] { "Бетон", "Кирпич" }, g.Reqs.Single().Enum);
            // Filters are tuples, and a JSON null value stays null rather than becoming "".
            Assert.Null(g.Filters.Single().Item3);
            var refs = g.Issues.Single().Refs;
            Assert.Equal("0123456789abcdefghijkl", refs[0].Guid);
            Assert.Equal(4242, refs[1].RevitId);
            // Refs identified by guid and by Revit Id must get different keys.
            Assert.NotEqual(refs[0].Key, refs[1].Key);
            Assert.Equal(Png, rep.Images["img/1.png"]);
        }

        [Fact]
        public void LoadsReportFromZipAndFromLink()
        {
            byte[] zip = ReportZip();
            string path = Path.Combine(Path.GetTempPath(), "report-result-" + Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(path, zip);
            try { AssertReport(SpParser.Load(path)); }
            finally { File.Delete(path); }

            using (var srv = new IxtaTix.Stubs.SpServer(zip, TimeSpan.FromSeconds(30)))
            {
                AssertReport(SpParser.Load(srv.Url));
                // An unknown path on the stub server fails with the "не удалось скачать отчёт"
                // prefix.
                var ex = Assert.ThrowsAny<Exception>(() => SpParser.Load(srv.Url.Replace("report-result", "nothing")));
                Assert.StartsWith("не удалось скачать отчёт", ex.Message);
            }
        }

        [Fact]
        public void UnreadableSourcesGiveReadableErrors()
        {
            var ex = Assert.ThrowsAny<Exception>(() => SpParser.Load(Path.Combine(Path.GetTempPath(), "нет-такого.zip")));
            Assert.StartsWith("файл не найден", ex.Message);

            string path = Path.Combine(Path.GetTempPath(), "not-a-zip-" + Guid.NewGuid().ToString("N") + ".zip");
            // A login page saved under a zip name must give the archive error, not a raw zip
            // exception.
            File.WriteAllText(path, "<html>login</html>");
            try
            {
                ex = Assert.ThrowsAny<Exception>(() => SpParser.Load(path));
                Assert.StartsWith("это не zip-архив отчёта", ex.Message);
            }
            finally { File.Delete(path); }
        }

        // House_AR: two walls of type «Наружная 250», one with a stored IfcGUID
        static SpRevit Model(out Element w1, out Element w2)
        {
            var doc = new Document("House_AR");
            Level l1 = doc.AddLevel("01_Этаж", 0.0);
            ElementType wt = doc.AddType(BuiltInCategory.OST_Walls, "Базовая стена", "Наружная 250");
            w1 = doc.AddInstance(wt, l1);
            // Only w1 stores an IfcGUID, so w2 can be found only by its Revit Id.
            w1.SetParam(BuiltInParameter.IFC_GUID, "0123456789abcdefghijkl");
            w1.SetParam("RUS_Object", "1");
            w1.SetParam("RUS_Material", "Дерево");
            w2 = doc.AddInstance(wt, l1);
            w2.SetParam("RUS_Object", "1");
            w2.SetParam("RUS_Material", "Бетон");
            return new SpRevit(new UIApplication(doc));
        }

        [Fact]
        public void FindsReportElementsByGuidAndByRevitIdWithNameCheck()
        {
            Element w1, w2;
            var rv = Model(out w1, out w2);
            // The guid ref resolves to w1 in the active document, reported with model kind "host".
            var byGuid = rv.Find(new SpRef { Model = "House_AR.ifc", Guid = "0123456789abcdefghijkl" });
            Assert.Equal(w1.Id, byGuid.El.Id);
            Assert.Equal("host", byGuid.Model.Kind);

            long id = Rvt.Id(w2);
            // The name follows family:type:id, and a Revit Id match is accepted only when this
            // name agrees with the element.
            Assert.Equal(w2.Id, rv.Find(new SpRef { Model = "House_AR.ifc", RevitId = id, Name = "Базовая стена:Наружная 250:" + id }).El.Id);
            // the same Id under another element's name is not taken
            Assert.Null(rv.Find(new SpRef { Model = "House_AR.ifc", RevitId = id, Name = "Окно:900x1500:" + id }));
        }

        [Fact]
        public void ShowKeepsHostAndLinkedHitsSelectedTogether()
        {
            var doc = new Document("House_AR");
            // The second document shares the first one's application and is then linked into it.
            var kr = new Document("House_KR", doc.Application);
            Element w = doc.AddInstance(doc.AddType(BuiltInCategory.OST_Walls, "Базовая стена", "Наружная 250"), doc.AddLevel("01_Этаж", 0.0));
            Element c = kr.AddInstance(kr.AddType(BuiltInCategory.OST_StructuralColumns, "Колонна", "400x400"), kr.AddLevel("01_Этаж", 0.0));
            c.SetParam(BuiltInParameter.IFC_GUID, "0123456789abcdefghijkl");
            RevitLinkInstance li = doc.AddLink(kr);
            var ui = new UIApplication(doc);
            var rv = new SpRevit(ui);
            // The wall is found by Id in the host, and the column by guid in the linked model
            // named by the ".ifc" file.
            var hits = new List<SpHit> { rv.Find(new SpRef { Model = "House_AR.ifc", RevitId = Rvt.Id(w) }), rv.Find(new SpRef { Model = "House_KR.ifc", Guid = "0123456789abcdefghijkl" }) };
            Assert.Equal("Выделено: 2 (из связей 1)", rv.Show(hits));
            // The selection holds the host wall and the link instance, not the linked column
            // itself, while the message still counts two hits.
            Assert.Equal(new[] { w.Id, li.Id }, ui.ActiveUIDocument.Selection.GetElementIds());
        }

        [Fact]
        public void ClearingHighlightInAnotherProjectKeepsTheFirstProjectsRecord()
        {
            var doc = new Document("House_AR");
            Level l1 = doc.AddLevel("01_Этаж", 0.0);
            doc.AddView(ViewType.FloorPlan, "План 1", l1);
            Element w = doc.AddInstance(doc.AddType(BuiltInCategory.OST_Walls, "Базовая стена", "Наружная 250"), l1);
            var ui = new UIApplication(doc);
            var rv = new SpRevit(ui);
            Assert.Equal("Подсвечено в виде «План 1»: 1", rv.Highlight(new List<SpHit> { rv.Find(new SpRef { Model = "House_AR.ifc", RevitId = Rvt.Id(w) }) }, new Color(230, 40, 30)));
            // The active document is switched to the other project, which has no highlight record
            // of its own.
            ui.ActiveUIDocument = new UIDocument(new Document("House_KR", doc.Application));
            Assert.Equal("Подсветка снята: 0", rv.ClearHighlight());
            ui.ActiveUIDocument = new UIDocument(doc);
            // Highlight records are kept per project: clearing elsewhere removed nothing, and back
            // in the first project its one element is cleared.
            Assert.Equal("Подсветка снята: 1", rv.ClearHighlight());
        }
    }
}
