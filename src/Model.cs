/*
 * Plain data holders shared by the checks and the reports. El and Model describe the elements
 * exported from each checked model. Result, Item, PerModel and ErrGroup describe the outcome of
 * one rule. RunResult gathers all results, plus one record per failing element keyed as
 * "model|elementId". No type here has behaviour beyond Model's constructor, and most fields start
 * as empty strings or lists so readers can use them without null checks; El.Predefined, Model.Name
 * and Model.Source have no default.
 */
using System;
using System.Collections.Generic;

namespace IxtaTix
{
    public class ReportMeta
    {
        /// <summary>
        /// Findings holds pairs of a kind and a text, as the comment below notes; Models and Ids
        /// start empty rather than null.
        /// </summary>
        public string Title = "", Product = "Revit", Date = "", Mapping = "", Scope = "", Catmap = "";
        public List<string> Models = new List<string>(), Ids = new List<string>();
        // [kind, text]
        public List<Tuple<string, string>> Findings = new List<Tuple<string, string>>();
    }

    // Сводка по группе элементов с одинаковым типом и ошибками.
    public class TypeGroup
    {
        /// <summary>
        /// A group gathers elements that share a model, category and type; Items keeps their
        /// per-element failures next to the group's own Errs and Ids.
        /// </summary>
        public string Model = "", Category = "", Type = "", Ifc = "";
        public List<string> Errs = new List<string>(), Ids = new List<string>();
        public List<Item> Items = new List<Item>();
    }

    // Один выгруженный элемент: класс IFC, атрибуты и значения свойств.
    public class El
    {
        /// <summary>
        /// Predefined has no initializer and so stays null until set, unlike every other string
        /// field here.
        /// </summary>
        public string Id = "", Uid = "", Ifc = "", Predefined, Name = "", Category = "", CatId = "", Level = "";
        // pset -> property -> value (bool, long, double, string)
        public Dictionary<string, Dictionary<string, object>> Ps = new Dictionary<string, Dictionary<string, object>>();
        // "Pset\tProp", parameter absent in Revit
        public HashSet<string> Miss = new HashSet<string>();
        /// <summary>
        /// Attrs, Materials and Classifications start empty, so an element without them still
        /// enumerates safely.
        /// </summary>
        public Dictionary<string, string> Attrs = new Dictionary<string, string>();
        // "Pset\tProp" -> IFC type token
        public Dictionary<string, string> Types = new Dictionary<string, string>();
        public List<string> Materials = new List<string>();
        public List<Cls> Classifications = new List<Cls>();
    }

    public class Cls
    {
        /// <summary>
        /// Sys and Val pair a classification system with the value given under it.
        /// </summary>
        public string Sys = "", Val = "";
    }

    // Одна проверенная модель.
    public class Model
    {
        public string Name;
        public IEnumerable<El> Elements;
        public string Source;
        public IMappingHints Mapping { get; set; }

        /// <summary>
        /// A null elements argument becomes an empty list, so Elements can always be enumerated;
        /// name and source are stored exactly as given.
        /// </summary>
        public Model(string name, List<El> elements, string source)
        {
            Name = name;
            Elements = elements ?? new List<El>();
            Source = source;
        }
    }

    // Элемент, не прошедший проверку.
    public class Item
    {
        /// <summary>
        /// QualityRules.Run fills these from the record, and Name falls back to "#" plus Id when
        /// the record has no name.
        /// </summary>
        public string Model = "", Id = "", Uid = "", Ifc = "", Name = "", Level = "", Category = "", Type = "";
        public List<string> Errs = new List<string>();
    }

    public class PerModel
    {
        public string Model = "";
        /// <summary>
        /// Total counts every record of one model that a spec visited, and Failed counts those that
        /// got at least one message.
        /// </summary>
        public int Total, Failed;
    }

    public class ErrGroup
    {
        public string Msg = "";
        /// <summary>
        /// Count is how many failing items carried exactly this message text.
        /// </summary>
        public int Count;
    }

    // Одна спецификация или правило.
    public class Result
    {
        public string Ids = "", Name = "", Description = "", Instructions = "", Applicability = "";
        /// <summary>
        /// Run sets Requirements to 1 for every quality spec and derives Passed as Total minus
        /// Failed once all models are done.
        /// </summary>
        public int Requirements, Total, Failed, Passed;
        public bool Ok, Mandatory;
        public List<string> Models = new List<string>();
        public List<PerModel> PerModel = new List<PerModel>();
        public List<Item> Items = new List<Item>();
        public List<ErrGroup> ErrorGroups { get; set; } = new List<ErrGroup>();
        public List<string> Notes = new List<string>();
    }

    // Все проверки, которые не прошёл один элемент.
    public class ElementRecord
    {
        /// <summary>
        /// One record per "model|elementId" key; each failing spec appends a (rule set, check name,
        /// messages) entry.
        /// </summary>
        public string Model = "", Id = "", CatId = "", Category = "", Name = "", Ifc = "";
        // (набор правил, имя проверки, сообщения)
        public List<Tuple<string, string, List<string>>> Entries = new List<Tuple<string, string, List<string>>>();
    }

    public class RunResult
    {
        public List<Result> Results = new List<Result>();
        // "model|elementId" -> category id
        public Dictionary<string, string> CheckedKeys = new Dictionary<string, string>();
        public Dictionary<string, ElementRecord> Elements = new Dictionary<string, ElementRecord>();
        /// <summary>
        /// Run leaves these counters at zero; Merge fills them from Results, CheckedKeys and
        /// Elements.
        /// </summary>
        public int Specs, Applicable, SpecsFailed, Checked, FailedCount;
    }
}
