/*
 * Data part of Agr2026: a minimal table set standing in for the full tables of the requirements
 * («Требования к материалам в формате IFC для АГР (от 1 декабря)»: табл. 5.4, 5.5, Прил. 1, 4).
 * It holds only the entities, property sets, RUS_ properties and codes that the checks name or
 * imply, with one row for every rule kind (required / optional / if_sagr properties, a data type
 * with alternative texts, enumeration, code prefix, pattern, must be .T., stage number,
 * conditional code, zone code, selection by entity, condition and model section). The zone codes
 * are placeholders of Приложение 1. Replace the arrays with the full tables when they are at hand.
 */
using System;
using System.Collections.Generic;

namespace IxtaTix
{
    public static partial class Agr2026
    {
        static Agr2026()
        {
            Agr26Prop P(string pset, string name, string type, string req = "required", string[] alt = null) =>
                new Agr26Prop { Pset = pset, Name = name, Type = type, Req = req, AltText = alt };
            const string Obj = "RusSet_Object", Spc = "RusSet_Space", Bld = "RusSet_Building", Site = "RusSet_Site", Elm = "RusSet_Element";

            // корпус и секция — у всех элементов модели
            var common = new[] { P(Obj, "RUS_Object", "IfcText"), P(Obj, "RUS_Object_Sub", "IfcText") };
            var space = new List<Agr26Prop>(common) {
                P(Obj, "RUS_AGR_Phase", "IfcText", "optional"),
                P(Spc, "RUS_Name", "IfcText"), P(Spc, "RUS_Area", "IfcReal"),
                P(Spc, "RUS_MSSK_SpaceAndZone_Code", "IfcText"), P(Spc, "RUS_MSSK_SpaceAndZone_Name", "IfcText"),
                P(Spc, "RUS_Group_Type", "IfcText", "optional"), P(Spc, "RUS_Group_Number", "IfcText", "if_sagr"),
                P(Spc, "RUS_BasementFloor", "IfcBoolean", "required", new[] { TextAbsent }),
                P(Spc, "RUS_ResidentalRoom", "IfcBoolean"), P(Spc, "RUS_Zone", "IfcText", "optional"),
            }.ToArray();
            var phase = new Agr26Rule { Param = "RUS_AGR_Phase", Pset = Obj, Enum = new[] { "АГР", "САГР" }, Ref = "п. 5.1.6" };
            var groupNo = new Agr26Rule { Param = "RUS_Group_Number", Pset = Spc, Re = "^[0-9]+$", AbsentOk = true,
                Hint = "Номер группы — целое число; помещение вне группы — «Не требуется»." };
            var element = new List<Agr26Prop>(common) { P(Elm, "RUS_MSSK_Element_Code", "IfcText"), P(Elm, "RUS_MSSK_Element_Name", "IfcText") }.ToArray();

            TableData = new[] {
                new Agr26Table { Id = "5.4.1", Name = "Помещение", Entity = "IfcSpace", Props = space,
                    Rules = new[] { phase, groupNo, new Agr26Rule { Param = "RUS_MSSK_SpaceAndZone_Code", Pset = Spc, Codes = new[] { "ПЗ" } } },
                    When = new[] { new Agr26When { IfP = "RUS_ResidentalRoom", IfV = "T", ThenP = "RUS_MSSK_SpaceAndZone_Code", Codes = new[] { "ПЗ 30" }, Ref = "п. 5.1.7" } } },
                new Agr26Table { Id = "5.4.2", Name = "Помещение квартиры", Entity = "IfcSpace", Props = space,
                    Rules = new[] { phase, groupNo, new Agr26Rule { Param = "RUS_ResidentalRoom", Pset = Spc, IsTrue = true } } },
                new Agr26Table { Id = "5.4.3", Name = "Здание", Entity = "IfcBuilding",
                    Props = new[] { common[0], P(Bld, "RUS_FNO", "IfcText"), P(Bld, "RUS_Stage", "IfcInteger") },
                    Rules = new[] { new Agr26Rule { Param = "RUS_Stage", Pset = Bld, Stage = true } } },
                new Agr26Table { Id = "5.4.4", Name = "Земельный участок", Entity = "IfcSite",
                    Props = new[] { P(Site, "RUS_AreaSquare", "IfcReal"), P(Site, "RUS_Zone", "IfcText") } },
                new Agr26Table { Id = "5.4.5", Name = "Благоустройство", Entity = "IfcCivilElement",
                    Props = new[] { P(Site, "RUS_Name", "IfcText"), P(Site, "RUS_Area", "IfcReal") } },
                new Agr26Table { Id = "5.4.6", Name = "Стена", Entity = "IfcWall", Props = element },
                new Agr26Table { Id = "5.4.7", Name = "Наружная стена (фасад)", Entity = "IfcWall", Props = element },
                new Agr26Table { Id = "5.4.8", Name = "Этаж", Entity = "IfcBuildingStorey" },
            };
            // от узкого блока к широкому: первый подходящий выбирает таблицу
            SelectData = new[] {
                new Agr26Sel { Entity = "IfcSpace", T = "5.4.2", Any = new[] { new Agr26Cond { P = "RUS_MSSK_SpaceAndZone_Code", Pre = new[] { "ПЗ 30" } } } },
                new Agr26Sel { Entity = "IfcSpace", T = "5.4.1" },
                new Agr26Sel { Entity = "IfcBuilding", T = "5.4.3" },
                new Agr26Sel { Entity = "IfcSite", Model = "ПС", T = "5.4.4" },
                new Agr26Sel { Entity = "IfcCivilElement", Model = "ПС", T = "5.4.5" },
                new Agr26Sel { Entity = "IfcWall", Model = "АР", T = "5.4.6" },
                new Agr26Sel { Entity = "IfcWall", Model = "БФ", T = "5.4.7" },
                new Agr26Sel { Entity = "IfcBuildingStorey", T = "5.4.8" },
            };
            ZoneCodes = new[] { "Ж1", "Ж2", "ОД1", "П1", "Р1" };
            // табл. 5.5: прочие категории получают только корпус и секцию
            OtherProps = common;
            OtherClasses = new HashSet<string>(new[] { "IfcSlab", "IfcRoof", "IfcCovering", "IfcDoor", "IfcWindow", "IfcColumn", "IfcBeam",
                "IfcFooting", "IfcStair", "IfcRamp", "IfcRailing", "IfcPlate", "IfcMember", "IfcBuildingElementProxy", "IfcFurniture" },
                StringComparer.OrdinalIgnoreCase);
        }
    }
}
