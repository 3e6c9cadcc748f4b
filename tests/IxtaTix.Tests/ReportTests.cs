/*
 * Tests that the quality-check results are written as an xlsx workbook and an HTML page, and that
 * per-check status and grouping by type behave as the report expects. Run builds a stub model with
 * four rooms on one level, collects quality data for it and runs the rules over that single model.
 * The facts then unzip the workbook with Parts, flatten sheet rows with Rows, and compare sheet
 * names, cell text, cell types and style indexes. The sheet-level fact skips the rules and feeds
 * hand-made Report.Sheet rows with explicit style numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace IxtaTix.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// SpreadsheetML main namespace: every element name looked up in Rows and in the facts is
        /// qualified with it, otherwise Descendants would find nothing in the workbook parts.
        /// </summary>
        static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        // Части книги разбираются как XML: так ловится и неэкранированный текст.
        static Dictionary<string, XDocument> Parts(byte[] xlsx)
        {
            // Entries are keyed by full path inside the zip, such as "xl/worksheets/sheet2.xml".
            // Every entry must load as XML, so a non-XML part or a duplicate entry name makes this
            // throw.
            using (var zip = new ZipArchive(new MemoryStream(xlsx)))
                return zip.Entries.ToDictionary(e => e.FullName, e => { using (var s = e.Open()) return XDocument.Load(s); });
        }

        /// <summary>
        /// Each row becomes an array of cell strings, built by joining all t descendants (inline
        /// text) and appending the v value (numbers, booleans). A cell with neither gives "". For
        /// example, an inline cell "A &amp; &lt;B&gt;" yields that text, and a numeric cell yields
        /// "12.5". Cells are listed in document order, so the facts use Contains rather than column
        /// positions.
        /// </summary>
        static string[][] Rows(XDocument sheet) => sheet.Descendants(S + "row")
            .Select(r => r.Elements(S + "c").Select(c => string.Concat(c.Descendants(S + "t").Select(t => t.Value)) + (string)c.Element(S + "v")).ToArray()).ToArray();

        // Проверки модели на стенде: два неразмещённых помещения, одно с площадью 0, осей нет.
        static RunResult Run()
        {
            var doc = new Document("АР");
            Level l1 = doc.AddLevel("С01_1_этаж_основной_0,000", 0);
            doc.AddView(ViewType.FloorPlan, "План 1", l1);
            // Room 101 is placed with area 150. Rooms 102 and 103 are unplaced, and 104 is placed
            // with area 0; the grouping fact relies on these giving two different errors.
            doc.AddRoom("101", "Кухня", l1, 150);
            doc.AddRoom("102", "Санузел", l1, 0, placed: false);
            // The angle brackets in this name test escaping in both the workbook and the HTML.
            doc.AddRoom("103", "Кладовая <Б>", l1, 0, placed: false);
            doc.AddRoom("104", "Холл", l1, 0);
            // Default options, used both for collecting the data and for running the rules.
            var opts = new QOpts();
            return QualityRules.Run(new List<Tuple<string, QData>> { Tuple.Create(doc.Title, Quality.Collect(doc, opts)) }, opts);
        }

        /// <summary>
        /// Single throws unless exactly one item across all check results carries the name, so each
        /// test room must fail in only one check.
        /// </summary>
        static Item Room(RunResult res, string name) => res.Results.SelectMany(r => r.Items).Single(i => i.Name == name);

        [Fact]
        public void RunReportsNameResultsAndFailingElements()
        {
            RunResult res = Run();
            string id = Room(res, "103 Кладовая <Б>").Id;
            // Findings are pairs of a severity word and a text. Only the text is checked, in the
            // HTML.
            var meta = new ReportMeta { Title = "Проверка «АР»", Date = "01.12.2025 10:00", Models = { "АР" },
                Findings = { Tuple.Create("warning", "Версия IFC не IFC4") } };

            var parts = Parts(Report.BuildXlsx(res, meta));
            // The workbook has three sheets in this fixed order. The facts then address sheet1 and
            // sheet2 by file name.
            Assert.Equal(new[] { "Спецификации", "Элементы", "Сведения" },
                parts["xl/workbook.xml"].Descendants(S + "sheet").Select(x => (string)x.Attribute("name")));
            string[][] items = Rows(parts["xl/worksheets/sheet2.xml"]);
            // Exactly one row of the second sheet may contain room 103's Id. That row must also
            // hold its name and its error text.
            string[] bad = items.Single(r => r.Contains(id));
            Assert.Contains("103 Кладовая <Б>", bad);
            Assert.Contains("Помещение не размещено — в IFC не попадёт", bad);
            // The first sheet has one header row plus one row per check result.
            Assert.Equal(res.Results.Count + 1, Rows(parts["xl/worksheets/sheet1.xml"]).Length);

            string html = Report.BuildHtml(res, meta);
            foreach (Result r in res.Results) Assert.Contains(r.Name, html);
            // Every failing item's Id appears as a whole table cell, not merely somewhere in the
            // text.
            foreach (Item it in res.Results.SelectMany(r => r.Items)) Assert.Contains("<td>" + it.Id + "</td>", html);
            Assert.Contains("103 Кладовая &lt;Б&gt;", html);
            Assert.Contains("Версия IFC не IFC4", html);
        }

        [Fact]
        public void SheetsKeepNumbersFillsAndEscapedText()
        {
            // Each row is a pair of cell values and a style index for the whole row. Widths has
            // one entry per header column.
            var a = new Report.Sheet { Name = "Корпуса", Header = new[] { "Имя", "Площадь", "Да" }, Widths = new[] { 30, 14, 14 } };
            a.Rows.Add(Tuple.Create(new object[] { "A & <B>", 12.5, true }, 2));
            // Mixed cell kinds in one row: null, an int and a bool. Style 5 is applied to the
            // whole row.
            a.Rows.Add(Tuple.Create(new object[] { null, 3, false }, 5));
            var b = new Report.Sheet { Name = "Планы", Header = new[] { "N" }, Widths = new[] { 14 } };
            b.Rows.Add(Tuple.Create(new object[] { 7L }, 0));

            var parts = Parts(Report.BuildXlsx(new List<Report.Sheet> { a, b }));
            Assert.Equal(new[] { "Корпуса", "Планы" }, parts["xl/workbook.xml"].Descendants(S + "sheet").Select(x => (string)x.Attribute("name")));
            var cells = parts["xl/worksheets/sheet1.xml"].Descendants(S + "c").ToList();
            // Looks a cell up by its reference, such as "B2". Single also proves that a null value
            // still produces exactly one cell (A3).
            XElement C(string r) => cells.Single(c => (string)c.Attribute("r") == r);
            Assert.Equal("A & <B>", C("A2").Value);
            Assert.Equal("inlineStr", (string)C("A2").Attribute("t"));
            // Numbers carry no t attribute, so a reader takes them as numeric by default.
            Assert.Null(C("B2").Attribute("t"));
            Assert.Equal("12.5", C("B2").Value);
            Assert.Equal("b", (string)C("C2").Attribute("t"));
            Assert.Equal("2", (string)C("A2").Attribute("s"));
            Assert.Equal("5", (string)C("A3").Attribute("s"));   // пустая ячейка сохраняет заливку строки
            // The header row always gets style 1.
            Assert.Equal("1", (string)C("A1").Attribute("s"));
            // заливки 2–5 стилей — те же номера заливок, что у AgrWindow.SheetOf
            var xfs = parts["xl/styles.xml"].Descendants(S + "cellXfs").Single().Elements().ToList();
            // The first two style entries are skipped. Styles 2 to 5 must point at fills 2 to 5,
            // so a row style number equals its fill number.
            Assert.Equal(new[] { "2", "3", "4", "5" }, xfs.Skip(2).Select(x => (string)x.Attribute("fillId")));
            // The second sheet holds only its header and the long value written as the number "7".
            Assert.Equal(new[] { new[] { "N" }, new[] { "7" } }, Rows(parts["xl/worksheets/sheet2.xml"]));
        }

        [Fact]
        public void StatusAndTypeGroupsFollowTheFilters()
        {
            RunResult res = Run();
            string St(string name) => Report.StatusOf(res.Results.Single(r => r.Name == name));
            // Rooms fail, elevations pass, and grids give "na" because the stub model has no
            // grids.
            Assert.Equal(new[] { "fail", "ok", "na" }, new[] { QualityRules.SRooms, QualityRules.SElev, QualityRules.SGrids }.Select(St));
            // A result marked Ok with a nonzero Total and nothing else set still reports
            // "unchecked".
            Assert.Equal("unchecked", Report.StatusOf(new Result { Ok = true, Total = 4 }));

            // одинаковые ошибки одной категории — одна строка «По типам»
            List<TypeGroup> g = Report.GroupByType(res.Results.Single(r => r.Name == QualityRules.SRooms).Items);
            Assert.Equal(2, g.Count);
            // The unplaced group comes first, and its Ids keep item order: 102, then 103.
            Assert.Equal(new[] { Room(res, "102 Санузел").Id, Room(res, "103 Кладовая <Б>").Id }, g[0].Ids);
            Assert.Equal(new[] { "Помещение не размещено — в IFC не попадёт" }, g[0].Errs);
            // Room 104 forms a separate group because its error differs from the unplaced rooms'.
            Assert.Equal(new[] { "104 Холл" }, g[1].Items.Select(i => i.Name));
        }
    }
}
