/*
 * Data types that carry indicator data from collection to calculation. TepInput holds what
 * TepCollect.Run extracts, TepSpace one parsed space with derived apartment flags and a grouping
 * key, TepCivil one civil element, and TepApartment spaces grouped with their summed areas.
 * TepIndicator and TepResult hold indicator descriptions and computed values, counts, apartments
 * and notes in plain lists and dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace IxtaTix
{
    // Входные данные и результат формирования ТЭП.

    /// <summary>Что извлечено из моделей.</summary>
    public class TepInput
    {
        /// <summary>
        /// Both lists start empty and are filled in model order by TepCollect.Run.
        /// </summary>
        public List<TepSpace> Spaces = new List<TepSpace>();
        public List<TepCivil> Civil = new List<TepCivil>();
        /// <summary>Площадь участка по IfcSite.</summary>
        public double? Site;
        /// <summary>Элементы + их модели, нужны для пересчёта площадей из Revit.</summary>
        public Dictionary<TepSpace, Tuple<ModelInfo, ElementId>> Elements = new Dictionary<TepSpace, Tuple<ModelInfo, ElementId>>();
        /// <summary>Параметр площади помещения, с которым искали.</summary>
        public string AreaParam = "";
        /// <summary>В скольких помещениях площадь считали по алгоритму Revit.</summary>
        public int FromRevit;
    }

    /// <summary>IfcSpace одного документа, разобранный по ФОП-параметрам.</summary>
    public class TepSpace
    {
        public string Model = "";
        public string Id = "";
        public string Uid = "";
        public bool Host;
        public string Number = "";     // имя IfcSpace = «28» / «12a»
        public string RoomName = "";   // LongName = «Кв 28» / «Балкон»
        public string RusName = "";
        public string MsskName = "";
        public string MsskCode = "";
        public string GroupType = "";
        public string GroupNum = "";
        public string Obj = "";
        public string Sub = "";
        public string Storey = "";
        public string Fno = "";        // параметр RUS_FNO из IfcBuilding той же модели
        public double Area;            // RUS_Area, м²
        public bool AreaFromRevit;
        /// <summary>
        /// Nullable, so an unset value stays distinct from false.
        /// </summary>
        public bool? Basement, ResRoom;
        public bool Matched;
        /// <summary>
        /// Strings whose prefixes TepCollect.InIndicator tests to decide which indicators include
        /// this space.
        /// </summary>
        public List<string> Rows = new List<string>();

        /// <summary>
        /// Case-insensitive substring test, so both "Квартира" and "квартиры" count as apartments.
        /// </summary>
        public bool IsApt { get { return GroupType.ToLowerInvariant().Contains("кварт"); } }
        /// <summary>
        /// Exact membership of the trimmed, lower-cased MSSK name, not a substring test.
        /// </summary>
        public bool IsSummer { get { return TepCore.Summer.Contains(MsskName.ToLowerInvariant().Trim()); } }
        /// <summary>
        /// Spaces sharing object, sub-object and group number share one key, e.g. "A||1||28"; empty
        /// fields still give a key such as "||||".
        /// </summary>
        public string AptKey { get { return Obj + "||" + Sub + "||" + GroupNum; } }
    }

    public class TepCivil { public string Model = "", Id = "", Name = ""; public double Area; }

    public class TepApartment
    {
        public string Obj = "", Sub = "", Num = "";
        public int Rooms;
        public double NoSummer, Summer;
        /// <summary>
        /// Example: NoSummer 65.2 plus Summer 4.8 gives a Total of 70.0.
        /// </summary>
        public double Total { get { return NoSummer + Summer; } }
        public string Range
        {
            get
            {
                // Uses NoSummer only, so the 65.2 + 4.8 example is "до 70 м²" despite a total of
                // 70; exactly 70 and exactly 100 both fall in "70–100 м²".
                return NoSummer < 70 ? "до 70 м²" : NoSummer <= 100 ? "70–100 м²" : "более 100 м²";
            }
        }
        public List<string> Storeys = new List<string>();
        public List<string> Notes = new List<string>();
        public List<TepSpace> Spaces = new List<TepSpace>();
    }

    public class TepIndicator
    {
        public string Key, Title;
        public string[] Tags;
        public bool IsCount, IsSite;
    }

    /// <summary>Расчёт ТЭП.</summary>
    public class TepResult
    {
        public Dictionary<string, double> Values = new Dictionary<string, double>();
        public Dictionary<string, int> Counts = new Dictionary<string, int>();
        public Dictionary<string, double> FromRevit = new Dictionary<string, double>();
        public List<TepApartment> Apartments = new List<TepApartment>();
        public List<TepSpace> Spaces = new List<TepSpace>();
        public List<TepCivil> Civil = new List<TepCivil>();
        public List<string> Notes = new List<string>();
    }
}
