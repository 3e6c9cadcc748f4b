using System;
using System.Collections.Generic;

namespace IxtaTix
{
    public class ReportMeta
    {
        /// <summary>
        /// Product defaults to "Revit"; other fields start empty rather than null.
        /// </summary>
        public string Title = "", Product = "Revit", Date = "", Mapping = "", Scope = "", Catmap = "";
        public List<string> Models = new List<string>(), Ids = new List<string>();
        // [kind, text]
        public List<Tuple<string, string>> Findings = new List<Tuple<string, string>>();
    }

    // Сводка по группе элементов с одинаковым типом и ошибками.
    public class TypeGroup
    {
        public string Model = "", Category = "", Type = "", Ifc = "";
        /// <summary>
        /// Ids appear to carry the element ids of the group, alongside the Items themselves.
        /// </summary>
        public List<string> Errs = new List<string>(), Ids = new List<string>();
        public List<Item> Items = new List<Item>();
    }
}
