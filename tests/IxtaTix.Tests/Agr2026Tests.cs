using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IxtaTix.Tests
{
    public class Agr2026Tests
    {
        const string Map = "PropertySet:\tRusSet_Object\tI\tIfcSpace\n\tRUS_Object\tText\tКорпус\n\tRUS_Object_Sub\tText\tСекция\n\tRUS_AGR_Phase\tText\tФаза\n" +
            "PropertySet:\tRusSet_Space\tI\tIfcSpace\n\tRUS_Name\tText\tНаименование\n\tRUS_Area\tReal\tПлощадь\n\tRUS_MSSK_SpaceAndZone_Code\tText\tКод МССК\n" +
            "\tRUS_MSSK_SpaceAndZone_Name\tText\tИмя МССК\n\tRUS_BasementFloor\tBoolean\tПодвал\n\tRUS_ResidentalRoom\tBoolean\tЖилое\n\tRUS_Zone\tText\tЗона\n";

        static El Space(string id, string name, string phase = null, string zone = null)
        {
            var ps = new Dictionary<string, Dictionary<string, object>> {
                ["RusSet_Object"] = new Dictionary<string, object> { ["RUS_Object"] = "К1", ["RUS_Object_Sub"] = "С1" },
                ["RusSet_Space"] = new Dictionary<string, object> { ["RUS_Area"] = 12.5, ["RUS_MSSK_SpaceAndZone_Code"] = "ПЗ 10 01 001",
                    ["RUS_MSSK_SpaceAndZone_Name"] = "Кладовая", ["RUS_BasementFloor"] = false, ["RUS_ResidentalRoom"] = false } };
            if (name != null) ps["RusSet_Space"]["RUS_Name"] = name;
            if (phase != null) ps["RusSet_Object"]["RUS_AGR_Phase"] = phase;
            if (zone != null) ps["RusSet_Space"]["RUS_Zone"] = zone;
            return new El { Id = id, Uid = "u" + id, Ifc = "IfcSpace", Name = id, Category = "Помещения", CatId = "-2000160", Level = "Этаж 1", Ps = ps };
        }

        [Fact]
        public void RunFindsEachRuleKindAndPassesAConformingSpace()
        {
            var els = new List<El> { Space("1", "Кладовая"), Space("2", null), Space("3", "Кладовая", phase: "ПД"),
                Space("4", "Кладовая\u200B"), Space("5", "Кладовая", zone: "Х9"),
                new El { Id = "9", Ifc = "IfcBuildingStorey", Name = "Этаж 1", Category = "Уровни", CatId = "-2000240" } };
            var m = new Model("Дом_АР_АГР", els, null) { Mapping = Mapping.Parse(Map) };
            RunResult rr = Agr2026.Run(new List<Model> { m }, true, true);

            Result sp = rr.Results.Single(r => r.Name == "5.4.1 Помещение · IfcSpace");
            Assert.Equal(new[] { "Дом_АР_АГР" }, sp.Models);
            Assert.Equal(5, sp.Total); Assert.Equal(4, sp.Failed); Assert.False(sp.Ok);
            Assert.Equal(5, sp.PerModel.Single().Total);
            Assert.DoesNotContain(sp.Items, i => i.Id == "1");
            string Errs(string id) => string.Join("\n", sp.Items.Single(i => i.Id == id).Errs);
            Assert.StartsWith("Не заполнен параметр «Наименование»", Errs("2"));
            Assert.Contains("RUS_AGR_Phase: недопустимое значение «ПД»", Errs("3"));
            Assert.Contains("невидимые символы", Errs("4"));
            Assert.Contains("RUS_Zone: «Х9» нет в Приложении 1", Errs("5"));
            Assert.Equal(4, sp.ErrorGroups.Count);

            Result st = rr.Results.Single(r => r.Name == "Имена уровней (табл. 4.3)");
            Assert.Equal(1, st.Failed);
            Assert.Contains(st.Items[0].Errs, e => e.StartsWith("Запрещённые символы"));
            Assert.Equal(6, rr.Checked); Assert.Equal(5, rr.FailedCount);
            Assert.Equal(Agr2026.Label, rr.Elements["Дом_АР_АГР|2"].Entries[0].Item1);
        }
    }
}
