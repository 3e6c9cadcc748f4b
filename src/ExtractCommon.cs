using System;
using Autodesk.Revit.DB;

namespace IxtaTix
{
    // ---------- ошибка предполётной проверки (показывается пользователю) ----------
    public class MappingError : Exception
    {
        public MappingError(string m) : base(m) { }
    }

    // ---------- свойство маппинга: тип данных, область (I/T) и класс ----------
    public class Prop : MapProp
    {
        /// <summary>
        /// Defaults apply when the mapping gives no value: text type and instance scope.
        /// </summary>
        public string DType = "text";
        public string Scope = "I";
        public string IfcClass = "";
    }
}
