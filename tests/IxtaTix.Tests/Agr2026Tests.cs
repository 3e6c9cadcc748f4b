using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace IxtaTix.Tests
{
    public class Agr2026Tests
    {
        // Помещение стенда с параметрами, из которых маппинг выгружает свойства RUS_.
        static string Room(Document doc, Level l, string num, string name, string phase = null, string zone = null)
        {
            SpatialElement r = doc.AddRoom(num, "Кладовая", l, 150);
            r.SetParam("Корпус", "К1"); r.SetParam("Секция", "С1"); r.SetParam("Площадь", 12.5);
            r.SetParam("Код МССК", "ПЗ 10 01 001"); r.SetParam("Имя МССК", "Кладовая");
            r.SetParam("Подвал", false); r.SetParam("Жилое", false);
            // Passing null leaves «Наименование» unset, which is how the test makes the room with
            // a missing parameter.
            if (name != null) r.SetParam("Наименование", name);
            if (phase != null) r.SetParam("Фаза", phase);
            if (zone != null) r.SetParam("Зона", zone);
            // The element id as text is what result items carry in Id and what the per-element map
            // uses after the model name.
            return r.Id.Value.ToString();
        }

        [Fact]
        public void RunFindsEachRuleKindAndPassesAConformingSpace()
        {
            var doc = new Document("Дом_АР_АГР");
            Level l1 = doc.AddLevel("Этаж 1", 0);
            // Room 1 conforms, and the other four have one fault each. Room 2 lacks the name, room
            // 3 has phase «ПД», room 4 ends its name in a zero-width space and room 5 has zone
            // «Х9».
            string ok = Room(doc, l1, "1", "Кладовая"), miss = Room(doc, l1, "2", null), en = Room(doc, l1, "3", "Кладовая", phase: "ПД"),
                inv = Room(doc, l1, "4", "Кладовая\u200B"), zone = Room(doc, l1, "5", "Кладовая", zone: "Х9");
            Mapping map = TestModel.Map(
                "PropertySet:|RusSet_Object|I|IfcSpace", "|RUS_Object|Text|Корпус", "|RUS_Object_Sub|Text|Секция", "|RUS_AGR_Phase|Text|Фаза",
                "PropertySet:|RusSet_Space|I|IfcSpace", "|RUS_Name|Text|Наименование", "|RUS_Area|Real|Площадь", "|RUS_MSSK_SpaceAndZone_Code|Text|Код МССК",
                "|RUS_MSSK_SpaceAndZone_Name|Text|Имя МССК", "|RUS_BasementFloor|Boolean|Подвал", "|RUS_ResidentalRoom|Boolean|Жилое", "|RUS_Zone|Text|Зона");
            List<El> els = TestModel.Els(doc, map);
            var m = new Model("Дом_АР_АГР", els, null) { Mapping = map };
            RunResult rr = Agr2026.Run(new List<Model> { m }, true, true);

            Result sp = rr.Results.Single(r => r.Name == "5.4.1 Помещение · IfcSpace");
            Assert.Equal(new[] { "Дом_АР_АГР" }, sp.Models);
            // Five rooms are checked and four fail, since only room 1 is free of errors.
            Assert.Equal(5, sp.Total); Assert.Equal(4, sp.Failed);
            Assert.Equal(5, sp.PerModel.Single().Total);
            Assert.DoesNotContain(sp.Items, i => i.Id == ok);
            string Errs(string id) => string.Join("\n", sp.Items.Single(i => i.Id == id).Errs);
            Assert.StartsWith("Нет параметра «Наименование» — из него выгружается свойство RusSet_Space.RUS_Name", Errs(miss));
            Assert.Contains("RUS_AGR_Phase: недопустимое значение «ПД»", Errs(en));
            Assert.Contains("невидимые символы", Errs(inv));
            Assert.Contains("RUS_Zone: «Х9» нет в Приложении 1", Errs(zone));
            // Each faulty room gets a different message, so the four errors form four groups.
            Assert.Equal(4, sp.ErrorGroups.Count);

            Result st = rr.Results.Single(r => r.Name == "Имена уровней (табл. 4.3)");
            // The document has only the level «Этаж 1», so the single failure is that level.
            Assert.Equal(1, st.Failed);
            Assert.Contains(st.Items[0].Errs, e => e.StartsWith("Запрещённые символы"));
            // Per-element entries are keyed «model|id»; the room without a name carries this rule
            // set's label in its first entry.
            Assert.Equal(Agr2026.Label, rr.Elements["Дом_АР_АГР|" + miss].Entries[0].Item1);
        }
    }
}
