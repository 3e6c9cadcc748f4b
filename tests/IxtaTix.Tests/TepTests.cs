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
        static void Room(Document doc, Level lv, string num, string name, double area, string rus,
                         string aptNum = null, string mssk = "", bool? basement = false, bool? res = null)
        {
            var r = doc.AddRoom(num, name, lv, 100.0);
            r.SetParam("RUS_Area", area);
            r.SetParam("RUS_Name", rus);
            r.SetParam("RUS_MSSK_SpaceAndZone_Name", mssk);
            r.SetParam("RUS_Object", "1");
            r.SetParam("RUS_Object_Sub", "1");
            if (aptNum != null) { r.SetParam("RUS_Group_Type", "Квартира"); r.SetParam("RUS_Group_Number", aptNum); }
            if (basement != null) r.SetParam("RUS_BasementFloor", basement.Value);
            if (res != null) r.SetParam("RUS_ResidentalRoom", res.Value);
        }

        [Fact]
        public void CollectsModelAndComputesIndicators()
        {
            var doc = new Document("House_AR");
            doc.ProjectInformation.SetParam("RUS_FNO", "Ф1.3");
            Level l1 = doc.AddLevel("01_Этаж", 0.0), b1 = doc.AddLevel("-01_Подвал", -10.0);
            Room(doc, l1, "1", "Жилая комната", 20, "Общая площадь", "1", "Жилая комната", res: true);
            Room(doc, l1, "2", "Кухня", 10, "Общая площадь", "1", "Кухня", res: true);
            Room(doc, l1, "3", "Лоджия", 4, "", "1", "Лоджия");
            Room(doc, l1, "4", "Жилая комната", 30, "Общая площадь", "2", "Жилая комната", res: true);
            Room(doc, l1, "5", "Коридор", 15, "Общая площадь", mssk: "Коридор", res: false);
            Room(doc, b1, "6", "Техподполье", 25, "Общая площадь", basement: true);
            Room(doc, l1, "7", "СПП", 100, "СПП в ГНС", res: true);

            var models = Extract.ListModels(new UIApplication(doc));
            var inp = TepCollect.Run(models, null, new Dictionary<string, string>(), false, false, null);
            Assert.Equal(7, inp.Spaces.Count);
            var r = TepCore.Compute(inp.Spaces, inp.Civil, inp.Site);

            Assert.Equal(2, r.Values["aptCount"]);
            Assert.Equal(64, r.Values["aptTotalArea"], 6);
            Assert.Equal(60, r.Values["aptAreaNoSummer"], 6);
            Assert.Equal(75, r.Values["aboveGround"], 6);
            Assert.Equal(15, r.Values["nonResAboveGroundResBuilding"], 6);
            Assert.Equal(25, r.Values["underground"], 6);
            Assert.Equal(100, r.Values["totalArea"], 6);
            Assert.Equal(100, r.Values["sppTotal"], 6);
            Assert.Equal(100, r.Values["sppResLiving"], 6);
            Assert.Equal(0, r.Values["sppNonResidential"], 6);
            var a1 = r.Apartments.Single(a => a.Num == "1");
            Assert.Equal(4, a1.Summer, 6);
            Assert.Equal(1, a1.Rooms);
            Assert.All(r.Spaces, s => Assert.True(s.Matched));
        }

        [Fact]
        public void XmlIndicatorWrittenBackInItsEncodingWithBackup()
        {
            var cp1251 = Encoding.GetEncoding(1251);
            string path = Path.Combine(Path.GetTempPath(), "tep-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"windows-1251\"?>\r\n<ArchitecturalUrbanPlanningSolution>\r\n" +
                "  <!-- Жилой дом -->\r\n  <aptCount>3</aptCount>\r\n  <totalArea>1 234,5</totalArea>\r\n</ArchitecturalUrbanPlanningSolution>\r\n", cp1251);
            try
            {
                // as TepWindow.LoadXml and OnWrite do
                Encoding enc;
                var vals = TepCore.ReadXml(TepCore.ReadFile(path, out enc));
                Assert.Equal(1251, enc.CodePage);
                Assert.Equal(3, vals["aptCount"]);
                Assert.Equal(1234.5, vals["totalArea"]);
                Assert.False(vals.ContainsKey("underground"));

                var log = new List<string>();
                string updated = TepCore.WriteXml(TepCore.ReadFile(path, out enc), new Dictionary<string, double> { { "aptCount", 2 } }, log);
                string bak = TepCore.Backup(path);
                File.WriteAllText(path, updated, enc);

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
    }
}
