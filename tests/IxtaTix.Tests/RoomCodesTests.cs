/*
 * Tests loading a classifier from an xlsx file and matching room and element names to its codes.
 * Xlsx writes a minimal workbook to a temporary file: an empty first sheet, then the named sheet,
 * with every cell a reference into a shared-strings part. Rooms loads a six-entry room classifier
 * through that helper. The facts call Match, Search and MatchElement with the classifier, an
 * optional learned dictionary and a numeric argument, then inspect the first candidate's code,
 * score and source.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using Xunit;

namespace IxtaTix.Tests
{
    public class RoomCodesTests
    {
        // A two-sheet .xlsx (an unrelated first sheet, then the classifier) with all text in shared strings.
        static string Xlsx(string sheet, params string[][] rows)
        {
            // A GUID in the name keeps files from separate calls and parallel tests apart.
            string path = Path.Combine(Path.GetTempPath(), "mssk_" + System.Guid.NewGuid().ToString("N") + ".xlsx");
            List<string> shared = new List<string>();
            StringBuilder data = new StringBuilder();
            for (int i = 0; i < rows.Length; i++)
            {
                data.Append("<row r=\"" + (i + 1) + "\">");
                for (int j = 0; j < rows[i].Length; j++)
                {
                    // An empty string produces no cell at all, as in a real sparse sheet.
                    if (rows[i][j].Length == 0) continue;
                    shared.Add(rows[i][j]);
                    // The cell reference comes from the column and row, so j = 1 in the third row
                    // gives "B3". The value is the index just appended to the shared list, which
                    // is Count - 1.
                    data.Append("<c r=\"" + (char)('A' + j) + (i + 1) + "\" t=\"s\"><v>" + (shared.Count - 1) + "</v></c>");
                }
                data.Append("</row>");
            }
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // The classifier is the second sheet, so the loader must find it by name rather
                // than by position.
                Put(zip, "xl/workbook.xml", "<workbook xmlns=\"" + main + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
                    + "<sheet name=\"Сведения\" sheetId=\"1\" r:id=\"rId1\"/><sheet name=\"" + sheet + "\" sheetId=\"2\" r:id=\"rId2\"/></sheets></workbook>");
                // One target is relative and the other starts with "/xl", so the loader must
                // resolve both forms of relationship path.
                Put(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Target=\"/xl/worksheets/sheet2.xml\"/></Relationships>");
                Put(zip, "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + main + "\"><sheetData/></worksheet>");
                Put(zip, "xl/worksheets/sheet2.xml", "<worksheet xmlns=\"" + main + "\"><sheetData>" + data + "</sheetData></worksheet>");
                // Shared strings are XML-escaped here, while cell values are plain indexes.
                Put(zip, "xl/sharedStrings.xml", "<sst xmlns=\"" + main + "\">" + string.Concat(shared.Select(s => "<si><t>" + SecurityElement.Escape(s) + "</t></si>")) + "</sst>");
            }
            return path;
        }

        static void Put(ZipArchive zip, string name, string xml)
        {
            // UTF8Encoding(false) writes no byte order mark. Disposing the writer closes the
            // entry, which must happen before the next CreateEntry in Create mode.
            using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
        }

        static List<MsskCode> Rooms()
        {
            // A title row and a header row come before the six data rows, and the loader keeps
            // only the data rows. The second code lacks the prefix the others have. "Кладовая"
            // appears twice, in two different code groups.
            return RoomCodesCore.LoadXlsx(Xlsx("Помещения и зоны",
                new[] { "Классификатор МССК" },
                new[] { "Код", "Наименование" },
                new[] { "ПЗ 30 01 004", "Кухня" },
                new[] { "30 01 005", "Кухня-ниша" },
                new[] { "ПЗ 30 01 013", "Кладовая" },
                new[] { "ПЗ 10 01 001", "Лестничная клетка" },
                new[] { "ПЗ 10 01 002", "Лифтовой холл" },
                new[] { "ПЗ 10 02 002", "Кладовая" }));
        }

        [Fact]
        public void ReadsClassifierAndMatchesApartmentAndCommonRooms()
        {
            List<MsskCode> cls = Rooms();
            Assert.Equal(6, cls.Count);
            Assert.Equal("ПЗ 30 01 005", cls[1].Code);   // the sheet's prefix is added

            // The second argument picks the apartment or common-area group, and element [0] is the
            // best candidate. The extra "Л1" after the name still leaves a score of at least 88.
            CodeMatch stairs = RoomCodesCore.Match("Лестничная клетка Л1", false, cls, new Dictionary<string, string>(), 12)[0];
            Assert.Equal("ПЗ 10 01 001", stairs.Item.Code);
            Assert.True(stairs.Score >= 88);

            // The same name goes to the apartment or the common-area entry by the group.
            Assert.Equal("ПЗ 30 01 013", RoomCodesCore.Match("Кладовая", true, cls, null, 12)[0].Item.Code);
            Assert.Equal("ПЗ 10 02 002", RoomCodesCore.Match("Кладовая", false, cls, null, 12)[0].Item.Code);
            // A name close to nothing gives an empty list, not a low-scoring candidate.
            Assert.Empty(RoomCodesCore.Match("Помещение 12", false, cls, null, 12));
        }

        [Fact]
        public void LearnedEntryWinsThenTypedCode()
        {
            List<MsskCode> cls = Rooms();
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // The dictionary key is built from the normalized name and the group flag. Normalize
            // must map "кухня  ниша 2" and "Кухня-ниша" to the same text for the lookup below to
            // hit.
            dict[RoomCodesCore.DictKey(RoomCodesCore.Normalize("кухня  ниша 2"), true)] = "ПЗ 30 01 004";
            CodeMatch m = RoomCodesCore.Match("Кухня-ниша", true, cls, dict, 12)[0];
            Assert.Equal("ПЗ 30 01 004", m.Item.Code);
            Assert.Equal("словарь", m.Source);
            // The learned entry is kept apart for common areas.
            Assert.Equal("ПЗ 30 01 005", RoomCodesCore.Match("Кухня-ниша", false, cls, dict, 12)[0].Item.Code);

            // A code typed in parentheses, with dots and a trailing ".1", still resolves to ПЗ 30
            // 01 004. It wins over the closer name match and reports source "код".
            m = RoomCodesCore.Match("Кухня-ниша (30.01.004.1)", true, cls, null, 12)[0];
            Assert.Equal("ПЗ 30 01 004", m.Item.Code);
            Assert.Equal("код", m.Source);
        }

        [Fact]
        public void SearchFindsByNamePartAndByCode()
        {
            List<MsskCode> cls = Rooms();
            Assert.Equal("Кухня-ниша", RoomCodesCore.Search("ниша", true, cls, 30)[0].Item.Name);
            // A code fragment returns exactly the entries containing it, in classifier order.
            Assert.Equal(new[] { "ПЗ 10 01 001", "ПЗ 10 01 002" }, RoomCodesCore.Search("10 01", false, cls, 30).Select(m => m.Item.Code).ToArray());
        }

        [Fact]
        public void MatchesElementTypeByClassAndTypeName()
        {
            // Three name strings of one element type, passed together to MatchElement.
            string[] wall = { "Стена наружная 250", "Базовая стена", "Стены" };
            // The element sheet has no title row. Its header names a third column with the IFC
            // class, read into Ifc.
            List<MsskCode> cls = RoomCodesCore.LoadElementsXlsx(Xlsx("Элементы",
                new[] { "Код", "Наименование", "Класс IFC" },
                new[] { "ЭЛ 20 01", "Стены наружные", "IfcWall" },
                new[] { "ЭЛ 50 02", "Стены наружные, облицовка", "IfcCovering" }));
            Assert.Equal("IfcCovering", cls[1].Ifc);
            CodeMatch m = RoomCodesCore.MatchElement(wall, "IfcWall", cls, null, 12)[0];
            Assert.Equal("ЭЛ 20 01", m.Item.Code);
            Assert.True(m.Score >= 88);
            // The IFC class narrows the candidates: the same names give the covering entry when
            // the class is IfcCovering.
            Assert.Equal("ЭЛ 50 02", RoomCodesCore.MatchElement(wall, "IfcCovering", cls, null, 12)[0].Item.Code);

            // ElemKey combines the IFC class with the normalized first name. A hit reports source
            // "словарь" just as room matches do.
            Dictionary<string, string> dict = new Dictionary<string, string> { { RoomCodesCore.ElemKey("IfcWall", RoomCodesCore.Normalize(wall[0])), "ЭЛ 50 02" } };
            Assert.Equal("словарь", RoomCodesCore.MatchElement(wall, "IfcWall", cls, dict, 12)[0].Source);
        }

        [Fact]
        public void FileWithoutTheSheetGivesAMessage()
        {
            string path = Xlsx("Лист1", new[] { "Код", "Наименование" });
            // When no sheet has the expected name, the loader throws InvalidDataException quoting
            // that name.
            InvalidDataException e = Assert.Throws<InvalidDataException>(() => RoomCodesCore.LoadXlsx(path));
            Assert.Contains("«Помещения и зоны»", e.Message);
            // A sheet with data but no header columns gives the "нет столбцов" message instead.
            e = Assert.Throws<InvalidDataException>(() => RoomCodesCore.LoadElementsXlsx(Xlsx("Элементы", new[] { "ЭЛ 20 01", "Стены" })));
            Assert.Contains("нет столбцов", e.Message);
        }
    }
}
