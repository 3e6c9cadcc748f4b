using System.Collections.Generic;
using System.Linq;

namespace IxtaTix
{
    // Элемент модели для проверки выгрузки: класс выгрузки, экземпляр и его тип.
    public class MElem
    {
        public long Id;
        public string Uid = "", Cls = "", Category = "", Name = "";
        public Autodesk.Revit.DB.Element[] InstAndType = new Autodesk.Revit.DB.Element[2];   // { экземпляр, тип или null }
    }

    // Найденный параметр: значение (null — пусто), хранение и вид величины.
    public class PInfo
    {
        public object Value;
        public string Storage = "", Kind = "";
    }

    // Строка «класс × набор × свойство» (или весь набор, если свойства нет).
    public class MapDataRow
    {
        public string Entity, Pset, Prop, Param, DType, Scope, Note = "", Status = "", Sev = "info";
        public int Line, N, NMissing, NEmpty, NBad, NUnit, NOk, NFromType, NInstOnly;
        public List<KeyValuePair<MElem, string>> Items = new List<KeyValuePair<MElem, string>>();

        public MapDataRow(PsetDef ps, string entity, PropDef pr)
        {
            Entity = entity; Pset = ps.Name; Scope = ps.Scope;
            Prop = pr != null ? pr.Name : ""; Param = pr != null ? pr.Param : ""; DType = pr != null ? pr.Type : "";
            Line = pr != null ? pr.Line : ps.Line;
        }

        /// <summary>Заполнено: параметр есть и не пуст (в том числе с неверным значением).</summary>
        public int Filled { get { return N - NMissing - NEmpty; } }
    }

    // Результат проверки выгрузки по маппингу.
    public class DataResult
    {
        public List<MapDataRow> Rows = new List<MapDataRow>();

        public string Summary()
        {
            var props = Rows.Where(r => r.Prop.Length > 0).ToList();
            string s = "свойств: " + props.Count + ", ОК: " + props.Count(r => r.Status == MapData.Ok)
                     + ", с ошибками: " + props.Count(r => r.Sev == "error") + ", с предупреждениями: " + props.Count(r => r.Sev == "warning");
            int none = Rows.Count(r => r.Status == MapData.NoElements), unmapped = Rows.Count(r => r.Status == MapData.Unmapped);
            if (none > 0) s += ", наборов без элементов: " + none;
            if (unmapped > 0) s += ", классов не в маппинге: " + unmapped;
            return s;
        }
    }

    public partial class RevitParamSource
    {
        // "I" — экземпляр, "T" — его тип (может быть null)
        Autodesk.Revit.DB.Element El(MElem e, string which) { return which == "T" ? e.InstAndType[1] : e.InstAndType[0]; }
    }
}
