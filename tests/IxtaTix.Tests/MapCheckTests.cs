/*
 * Tests the mapping-file checker and what builds on it. MapCheck.CheckFile and CheckText parse
 * tab-separated property-set mappings into a MapReport: issues with line, severity and code, plus
 * the parsed sets. FixText rewrites what it can and lists the changed lines. MapData.Analyze
 * compares a report with parameters collected from a document. MapCover.Coverage matches IDS
 * property requirements against the mapping. Test files go into one shared temp folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Xunit;

namespace IxtaTix.Tests
{
    public class MapCheckTests
    {
        /// <summary>
        /// The caller picks the file name, so a rerun overwrites the same file; nothing deletes
        /// these files.
        /// </summary>
        static string Temp(string name, byte[] bytes)
        {
            string dir = Path.Combine(Path.GetTempPath(), "mapcheck_tests");
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir, name);
            File.WriteAllBytes(p, bytes);
            return p;
        }

        static bool Has(MapReport rep, int line, string sev, string code)
        {
            return rep.Issues.Any(i => i.Line == line && i.Sev == sev && i.Code == code);
        }

        [Fact]
        public void CheckFileFindsBrokenHeaderSpacesUnknownClassAndCp1251()
        {
            string text = "# маппинг\r\n"
                + "PropertySet:\tADSK_Стены\tI\tIfcWall,IfcWal\r\n"
                + "\tМарка\tText\tADSK_Марка\r\n"
                + "\tPropertySetVersion\tText\tADSK_Версия\r\n"
                + "    Код    Text    ADSK_Код\r\n"
                + "Propertyset:\tADSK_Перекрытия\tT\tIfcSlab\r\n"
                + "\tX\tText\r\n";
            // Encoded as code page 1251, so the checker has to detect the encoding and warn about
            // it.
            string path = Temp("cp1251.txt", Encoding.GetEncoding(1251).GetBytes(text));

            MapReport rep = MapCheck.CheckFile(path);

            Assert.Equal("Windows-1251", rep.Encoding);
            Assert.True(Has(rep, 0, "warning", "encoding"));
            Assert.True(Has(rep, 2, "error", "class"));
            Assert.True(Has(rep, 5, "error", "spaces"));
            Assert.True(Has(rep, 6, "error", "header"));
            // Exactly three errors, since the encoding finding is only a warning.
            Assert.Equal(3, rep.Count("error"));
            // сломанный заголовок: набор и его строки не читаются
            PsetDef ps = Assert.Single(rep.Psets);
            // The unknown IfcWal is dropped from the set's entities.
            Assert.Equal(new[] { "IfcWall" }, ps.Entities);
            // a tab-indented «PropertySet…» is a property, as in Mapping.Parse
            Assert.Equal(new[] { "ADSK_Марка", "ADSK_Версия" }, ps.Props.Where(p => !p.Junk).Select(p => p.Param));
            // Sorted puts the line-0 encoding warning first.
            Assert.Equal(0, rep.Sorted().First().Line);
        }

        [Fact]
        public void FixTextMendsWhatItCanAndCheckTextPassesTheCopy()
        {
            string text = "\tВне\tText\n"                                      // 1 вне набора
                + "PropertySet:\tADSK_Стены\tType\tifcwall\n"                  // 2 тип набора, регистр класса
                + "\tМарка\u00A0изделия\tText\t ADSK_Марка\n"                  // 3 неразрывный пробел, пробел у параметра
                + "\tКод\tТext\tADSK_Kод\n"                                    // 4 кириллическая Т в типе, латинская K в слове
                + "\tЦвет\tColour\tADSK_Цвет\n"                                // 5 неизвестный тип — пользователю
                + "\tКод\tText\tADSK_Код\n"                                    // 6 повтор
                + "\tМасса\tMass\tadsk_марка\n";                               // 7 то же имя параметра в другом регистре
            MapReport before = MapCheck.CheckText(text);
            // Asserting every code first proves each problem existed before FixText ran.
            var fixable = new[] { "outside", "scope", "case", "odd_spaces", "edge_spaces", "mixed_letters", "duplicate", "name_variant" };
            foreach (string code in fixable) Assert.Contains(before.Issues, i => i.Code == code);

            List<KeyValuePair<int, string>> changes;
            // changes holds one pair per change, keyed by line number, so a line may appear more
            // than once; hence Distinct below.
            string fixedText = MapCheck.FixText(text, out changes);
            MapReport after = MapCheck.CheckText(fixedText);

            Assert.Equal(new[] { "5:type" }, after.Issues.Select(i => i.Line + ":" + i.Code));
            Assert.Equal(new[] { 1, 2, 3, 4, 6, 7 }, changes.Select(c => c.Key).Distinct().OrderBy(k => k));
            string[] lines = fixedText.Split('\n');
            // «Type» becomes T and the class gets its proper case.
            Assert.Equal("PropertySet:\tADSK_Стены\tT\tIfcWall", lines[1]);
            Assert.Equal("\tМарка изделия\tText\tADSK_Марка", lines[2]);
            Assert.Equal("\tКод\tText\tADSK_Код", lines[3]);
            // The repeated line is commented out, not removed, so the later line keeps index 6.
            Assert.StartsWith("#", lines[5]);
            // The parameter takes the spelling used earlier in the file.
            Assert.Equal("\tМасса\tMass\tADSK_Марка", lines[6]);
        }

        [Fact]
        public void AnalyzeReportsPresentEmptyTypeOnlyAndMissingParameters()
        {
            var doc = new Document("Дом_АР");
            Level l1 = doc.AddLevel("01", 0.0);
            ElementType wt = doc.AddType(BuiltInCategory.OST_Walls, "Basic Wall", "Наружная");
            wt.SetParam("ADSK_Код", "K1");
            // A wall parameter with no value anywhere, which must come out as Empty.
            doc.AddProjectParameter("ADSK_Пусто", SpecTypeId.String.Text, true, BuiltInCategory.OST_Walls);
            FamilyInstance w = doc.AddInstance(wt, l1);
            w.SetParam("ADSK_Марка", "W1");
            // ADSK_МАРКА differs from the existing ADSK_Марка only in letter case.
            MapReport rep = MapCheck.CheckText("PropertySet:\tADSK_Стены\tI\tIfcWall\n"
                + "\tМарка\tText\tADSK_Марка\n\tПусто\tText\tADSK_Пусто\n\tКод\tText\tADSK_Код\n\tНет\tText\tADSK_МАРКА\n");

            var mi = new ModelInfo { Doc = doc, Title = doc.Title, Kind = "host" };
            // Element data is grouped by IFC class, with an empty category map and nulls for the
            // other arguments.
            var byClass = MapDataRvt.Collect(mi, new Dictionary<string, string>(), null, null);
            DataResult res = MapData.Analyze(rep, byClass, new RevitParamSource(doc));

            var rows = res.Rows.Where(r => r.Entity == "IfcWall").ToDictionary(r => r.Prop);
            Assert.Equal(MapData.Ok, rows["Марка"].Status);
            Assert.Equal(1, rows["Марка"].Filled);
            Assert.Equal(MapData.Empty, rows["Пусто"].Status);
            Assert.Equal(MapData.Ok, rows["Код"].Status);
            // ADSK_Код is set only on the wall type, so its one value counts as coming from the
            // type.
            Assert.Equal(1, rows["Код"].NFromType);
            Assert.Equal(MapData.Missing, rows["Нет"].Status);
            Assert.Equal("error", rows["Нет"].Sev);
            // The note names the near match and what differs.
            Assert.Contains("«ADSK_Марка» — отличие: регистр букв", rows["Нет"].Note);
            // Line refers to the mapping text, where the «Нет» row is the fifth line.
            Assert.Equal(5, rows["Нет"].Line);
        }

        [Fact]
        public void CoverageMarksCoveredAndUncoveredProperties()
        {
            // Four requirements on ADSK_Стены for IFCWALL: Марка and Код with no cardinality,
            // lower-case «марка изделия» optional, and Марка again as prohibited.
            string ids = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + "<ids xmlns=\"http://standards.buildingsmart.org/IDS\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">"
                + "<info><title>АГР</title></info><specifications>"
                + "<specification name=\"Стены\" ifcVersion=\"IFC4\"><applicability minOccurs=\"1\"><entity><name><simpleValue>IFCWALL</simpleValue></name></entity></applicability>"
                + "<requirements>"
                + "<property dataType=\"IFCLABEL\"><propertySet><simpleValue>ADSK_Стены</simpleValue></propertySet><baseName><simpleValue>Марка</simpleValue></baseName></property>"
                + "<property dataType=\"IFCLABEL\"><propertySet><simpleValue>ADSK_Стены</simpleValue></propertySet><baseName><simpleValue>Код</simpleValue></baseName></property>"
                + "<property dataType=\"IFCLABEL\" cardinality=\"optional\"><propertySet><simpleValue>ADSK_Стены</simpleValue></propertySet><baseName><simpleValue>марка изделия</simpleValue></baseName></property>"
                + "<property dataType=\"IFCLABEL\" cardinality=\"prohibited\"><propertySet><simpleValue>ADSK_Стены</simpleValue></propertySet><baseName><simpleValue>Марка</simpleValue></baseName></property>"
                + "</requirements></specification></specifications></ids>";
            IdsFile f = Ids.Load(Temp("agr.ids", Encoding.UTF8.GetBytes(ids)));
            // The set is exported for IfcWallType; «Марка изделия» has no parameter column.
            MapReport rep = MapCheck.CheckText("PropertySet:\tADSK_Стены\tT\tIfcWallType\n\tМарка\tText\tADSK_Марка\n\tМарка изделия\tText\n");

            List<CoverRow> rows = MapCover.Coverage(new List<IdsFile> { f }, rep);

            Assert.Equal(4, rows.Count);
            Assert.Equal("ОК", rows[0].Status);
            Assert.Equal("ADSK_Марка", rows[0].Param);
            Assert.Equal(2, rows[0].Line);
            // Cls is IfcWall although the mapping names IfcWallType.
            Assert.Equal("IfcWall", rows[0].Cls);
            Assert.Equal("Нет в маппинге", rows[1].Status);
            Assert.Equal("error", rows[1].Sev);
            Assert.Equal("Имя отличается", rows[2].Status);
            Assert.Equal(3, rows[2].Line);
            Assert.Equal("Запрещено, но выгружается", rows[3].Status);
            // a prohibited property the mapping exports is not an uncovered required one
            Assert.Equal("Требований к свойствам: 4 · покрыто: 1 (25%) · не покрыто обязательных: 1 · имена отличаются: 1", MapCover.Summary(rows));
        }
    }
}
