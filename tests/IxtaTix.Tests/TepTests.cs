/*
 * Tests TepCore's indicator calculation from spaces and its reading and rewriting of an indicator
 * XML file. Room builds TepSpace records directly, with a fixed model, object and function class.
 * ComputesIndicatorsFromSpaces traces sums over a small set of spaces. The XML facts check
 * encoding detection, the backup, that untouched text survives a rewrite, and that characters
 * missing from the declared encoding stay as character references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace IxtaTix.Tests
{
    public class TepTests
    {
        // TepCollect.Run reads these fields through AgrWindow's helpers, which need WPF (absent under
        // Mono): the spaces are built here as it builds them from the extracted IfcSpace records.
        static TepSpace Room(string num, double area, string rus, string aptNum = null, string mssk = "", bool? basement = false, bool? res = null)
        {
            // The apartment group is set only when an apartment number is given. Every space lives
            // in the host model "House_AR".
            return new TepSpace { Model = "House_AR", Id = num, Host = true, Number = num, RusName = rus, MsskName = mssk,
                GroupType = aptNum != null ? "Квартира" : "", GroupNum = aptNum ?? "", Obj = "1", Sub = "1", Fno = "Ф1.3",
                Area = area, Basement = basement, ResRoom = res };
        }

        [Fact]
        public void ComputesIndicatorsFromSpaces()
        {
            // Apartment 1 has spaces 1 to 3 and apartment 2 has space 4, giving aptCount 2.
            // aptTotalArea is 20+10+4+30 = 64, or 60 without the loggia. aboveGround is
            // 20+10+30+15 = 75 and underground is the basement's 25. The 15 of space 5 is the
            // non-residential part, and the 100 of space 7 is the СПП totals.
            var spaces = new List<TepSpace> {
                Room("1", 20, "Общая площадь", "1", "Жилая комната", res: true),
                Room("2", 10, "Общая площадь", "1", "Кухня", res: true),
                Room("3", 4, "", "1", "Лоджия"),
                Room("4", 30, "Общая площадь", "2", "Жилая комната", res: true),
                Room("5", 15, "Общая площадь", mssk: "Коридор", res: false),
                Room("6", 25, "Общая площадь", basement: true),
                Room("7", 100, "СПП в ГНС", res: true) };
            // No civil records and a null third argument.
            var r = TepCore.Compute(spaces, new List<TepCivil>(), null);

            Assert.Equal(2, r.Values["aptCount"]);
            Assert.Equal(64, r.Values["aptTotalArea"], 6);
            Assert.Equal(60, r.Values["aptAreaNoSummer"], 6);
            Assert.Equal(75, r.Values["aboveGround"], 6);
            Assert.Equal(15, r.Values["nonResAboveGroundResBuilding"], 6);
            Assert.Equal(25, r.Values["underground"], 6);
            // totalArea 100 matches the 75 above ground plus 25 underground.
            Assert.Equal(100, r.Values["totalArea"], 6);
            Assert.Equal(100, r.Values["sppTotal"], 6);
            Assert.Equal(100, r.Values["sppResLiving"], 6);
            Assert.Equal(0, r.Values["sppNonResidential"], 6);
            var a1 = r.Apartments.Single(a => a.Num == "1");
            // The loggia's 4 becomes the summer area. Only one space in apartment 1 is a living
            // room, so Rooms is 1.
            Assert.Equal(4, a1.Summer, 6);
            Assert.Equal(1, a1.Rooms);
            Assert.All(r.Spaces, s => Assert.True(s.Matched));
        }

        [Fact]
        public void XmlIndicatorWrittenBackInItsEncodingWithBackup()
        {
            var cp1251 = Encoding.GetEncoding(1251);
            string path = Path.Combine(Path.GetTempPath(), "tep-" + Guid.NewGuid().ToString("N") + ".xml");
            // The declaration names windows-1251, and the file holds a comment and a number
            // written with a space and a decimal comma.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"windows-1251\"?>\r\n<ArchitecturalUrbanPlanningSolution>\r\n" +
                "  <!-- Жилой дом -->\r\n  <aptCount>3</aptCount>\r\n  <totalArea>1 234,5</totalArea>\r\n</ArchitecturalUrbanPlanningSolution>\r\n", cp1251);
            try
            {
                // as TepWindow.LoadXml and OnWrite do
                Encoding enc;
                // ReadFile takes the encoding from the declaration and returns the text. ReadXml
                // turns "1 234,5" into 1234.5 and leaves out elements the file lacks.
                var vals = TepCore.ReadXml(TepCore.ReadFile(path, out enc));
                Assert.Equal(1251, enc.CodePage);
                Assert.Equal(3, vals["aptCount"]);
                Assert.Equal(1234.5, vals["totalArea"]);
                Assert.False(vals.ContainsKey("underground"));

                var log = new List<string>();
                // The order matters: the new text comes from a fresh read, Backup copies the file
                // before it is overwritten, then the text is written in the detected encoding.
                string updated = TepCore.WriteXml(TepCore.ReadFile(path, out enc), new Dictionary<string, double> { { "aptCount", 2 } }, log);
                string bak = TepCore.Backup(path);
                File.WriteAllText(path, updated, enc);

                // The one changed value gives a single log entry.
                Assert.Single(log);
                Assert.Contains("<aptCount>3</aptCount>", File.ReadAllText(bak, cp1251));
                string now = File.ReadAllText(path, cp1251);
                Assert.Contains("<!-- Жилой дом -->", now);
                Assert.Contains("<totalArea>1 234,5</totalArea>", now);
                Assert.Equal(2, TepCore.ReadXml(TepCore.ReadFile(path, out enc))["aptCount"]);
                File.Delete(bak);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void CharactersTheDeclaredEncodingLacksStayCharacterReferences()
        {
            // Latin-1: Mono's windows-1251 encoder ignores the XmlWriter's character-reference fallback.
            string xml = "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?>\n<ArchitecturalUrbanPlanningSolution>\n" +
                "  <aptCount>3</aptCount>\n  <note>&#8470; 1</note>\n</ArchitecturalUrbanPlanningSolution>";
            string updated = TepCore.WriteXml(xml, new Dictionary<string, double> { { "aptCount", 2 } }, new List<string>());
            // Only aptCount changes, and the reference is kept as the same code point written in
            // hexadecimal.
            Assert.Equal(xml.Replace("&#8470;", "&#x2116;").Replace(">3<", ">2<"), updated);
        }
    }
}
