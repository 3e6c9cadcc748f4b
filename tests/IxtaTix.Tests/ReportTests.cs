using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace IxtaTix.Tests
{
    public class ReportTests
    {
        static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        // Части книги разбираются как XML: так ловится и неэкранированный текст.
        static Dictionary<string, XDocument> Parts(byte[] xlsx)
        {
            using (var zip = new ZipArchive(new MemoryStream(xlsx)))
                return zip.Entries.ToDictionary(e => e.FullName, e => { using (var s = e.Open()) return XDocument.Load(s); });
        }

        static string[][] Rows(XDocument sheet) => sheet.Descendants(S + "row")
            .Select(r => r.Elements(S + "c").Select(c => string.Concat(c.Descendants(S + "t").Select(t => t.Value)) + (string)c.Element(S + "v")).ToArray()).ToArray();

        static RunResult Run()
        {
            var els = new List<El> {
                new El { Id = "101", Ifc = "IfcBuildingStorey", Name = "С01_1_Этаж_основной_0,000", Category = "Уровни" },
                new El { Id = "102", Ifc = "IfcBuildingStorey", Name = "Этаж <1>", Category = "Уровни" } };
            return Agr2026.Run(new List<Model> { new Model("Дом_АР_АГР", els, null) }, true, true);
        }

        [Fact]
        public void RunReportsNameResultsAndFailingElements()
        {
            RunResult res = Run();
            var meta = new ReportMeta { Title = "Проверка «Дом»", Date = "01.12.2025 10:00", Models = { "Дом_АР_АГР" },
                Findings = { Tuple.Create("warning", "Версия IFC не IFC4") } };

            var parts = Parts(Report.BuildXlsx(res, meta));
            Assert.Equal(new[] { "Спецификации", "Элементы", "Сведения" },
                parts["xl/workbook.xml"].Descendants(S + "sheet").Select(x => (string)x.Attribute("name")));
            string[][] items = Rows(parts["xl/worksheets/sheet2.xml"]);
            Assert.Contains("ElementId", items[0]);
            string[] bad = items.Single(r => r.Contains("102"));
            Assert.Contains("Этаж <1>", bad);
            Assert.Contains(bad, c => c.Contains("Запрещённые символы"));
            Assert.Equal(res.Results.Count + 1, Rows(parts["xl/worksheets/sheet1.xml"]).Length);

            string html = Report.BuildHtml(res, meta);
            foreach (Result r in res.Results) Assert.Contains(r.Name, html);
            Assert.Contains("<td>102</td>", html);
            Assert.Contains("Этаж &lt;1&gt;", html);
            Assert.Contains("Версия IFC не IFC4", html);
        }

        [Fact]
        public void SheetsKeepNumbersFillsAndEscapedText()
        {
            var a = new Report.Sheet { Name = "Корпуса", Header = new[] { "Имя", "Площадь", "Да" }, Widths = new[] { 30, 14, 14 } };
            a.Rows.Add(Tuple.Create(new object[] { "A & <B>", 12.5, true }, 2));
            a.Rows.Add(Tuple.Create(new object[] { null, 3, false }, 5));
            var b = new Report.Sheet { Name = "Планы/уровни", Header = new[] { "N" } };
            b.Rows.Add(Tuple.Create(new object[] { 7L }, 0));

            var parts = Parts(Report.BuildXlsx(new List<Report.Sheet> { a, b }));
            Assert.Equal(new[] { "Корпуса", "Планы_уровни" }, parts["xl/workbook.xml"].Descendants(S + "sheet").Select(x => (string)x.Attribute("name")));
            var cells = parts["xl/worksheets/sheet1.xml"].Descendants(S + "c").ToList();
            XElement C(string r) => cells.Single(c => (string)c.Attribute("r") == r);
            Assert.Equal("A & <B>", C("A2").Value);
            Assert.Equal("inlineStr", (string)C("A2").Attribute("t"));
            Assert.Null(C("B2").Attribute("t"));
            Assert.Equal("12.5", C("B2").Value);
            Assert.Equal("b", (string)C("C2").Attribute("t"));
            Assert.Equal("2", (string)C("A2").Attribute("s"));
            Assert.Equal("5", (string)C("A3").Attribute("s"));   // пустая ячейка сохраняет заливку строки
            Assert.Equal("1", (string)C("A1").Attribute("s"));
            // заливки 2–5 стилей — те же номера заливок, что у AgrWindow.SheetOf
            var xfs = parts["xl/styles.xml"].Descendants(S + "cellXfs").Single().Elements().ToList();
            Assert.Equal(new[] { "2", "3", "4", "5" }, xfs.Skip(2).Select(x => (string)x.Attribute("fillId")));
            Assert.Equal(new[] { new[] { "N" }, new[] { "7" } }, Rows(parts["xl/worksheets/sheet2.xml"]));
        }

        [Fact]
        public void StatusAndTypeGroupsFollowTheFilters()
        {
            var it = new Func<string, string, Item>((id, err) => new Item { Model = "M", Id = id, Category = "Стены", Type = "Стена 200", Ifc = "IfcWall", Errs = { err } });
            var failed = new Result { Requirements = 1, Ok = false, Total = 3, Failed = 3, Items = { it("1", "e1"), it("2", "e2"), it("3", "e1") } };
            var passed = new Result { Requirements = 1, Ok = true, Total = 2 };
            var na = new Result { Requirements = 1, Ok = true, Total = 0 };
            var unchecked_ = new Result { Requirements = 0, Ok = true, Total = 4 };
            Assert.Equal(new[] { "fail", "ok", "na", "unchecked" }, new[] { failed, passed, na, unchecked_ }.Select(Report.StatusOf));
            Assert.Equal("fail", Report.StatusOf(new Result { Requirements = 1, Ok = false, Mandatory = true }));

            List<TypeGroup> g = Report.GroupByType(failed.Items);
            Assert.Equal(2, g.Count);
            Assert.Equal(new[] { "1", "3" }, g[0].Ids);
            Assert.Equal(new[] { "e1" }, g[0].Errs);
            Assert.Equal("Стена 200", g[0].Type);
            Assert.Empty(Report.GroupByType(passed.Items));
        }
    }
}
