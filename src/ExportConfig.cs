/*
 * Holds one IFC export configuration as parsed fields next to its untouched source keys, plus
 * plain records for layer rows, pre-export findings and the context those checks read.
 * VersionTitle and LinksExported turn stored values into display text and a yes/no answer.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IxtaTix
{
    /// <summary>Одна конфигурация экспорта IFC.
    /// Исходные ключи конфигурации хранятся в <see cref="Raw"/> без изменений.</summary>
    public class ExportConfig
    {
        public string Name = "";
        public Dictionary<string, object> Raw = new Dictionary<string, object>();

        /// <summary>
        /// Null means no value was given; VersionTitle reports it apart from code 0, which maps to
        /// the default title.
        /// </summary>
        public int? IfcVersion;
        public int? ViewId;
        public int? PhaseId;
        public string UserPsetsFile = "";
        public string ParamMappingFile = "";
        public string Linked = "";
        public string CategoryTemplate = "";
        public bool UserPsets;
        public bool ParamMapping;
        public bool VisibleOnly;
        public bool RoomsInView;
        public List<string> Exclude = new List<string>();

        /// <summary>
        /// Codes not listed are not rejected; VersionTitle shows them as "код N".
        /// </summary>
        public static readonly Dictionary<int, string> Versions = new Dictionary<int, string>
        {
            {0,"по умолчанию"},{9,"IFC2x2"},{10,"IFC2x3"},{8,"IFC BCA"},{21,"IFC2x3 CV 2.0"},
            {17,"IFC2x3 COBie"},{23,"IFC4"},{24,"IFC2x3 FM"},{25,"IFC4 Reference View"},
            {26,"IFC4 Design Transfer View"},{27,"IFC2x3 BFM"},{29,"IFC4x3"},{30,"IFC SG"}
        };

        public string VersionTitle()
        {
            if (IfcVersion == null) return "не указана";
            string t; return Versions.TryGetValue(IfcVersion.Value, out t) ? t : "код " + IfcVersion;
        }

        /// <summary>
        /// Input is trimmed and lowercased, so " None " and "FALSE" count as off; null, empty, "0"
        /// and "dontexport" do too, and any other value means links are exported.
        /// </summary>
        public bool LinksExported()
        {
            var v = (Linked ?? "").Trim().ToLowerInvariant();
            return v != "" && v != "false" && v != "0" && v != "dontexport" && v != "none";
        }
    }

    public class LayerEntry
    {
        public bool Exported;
        public string Category = "";
        public string Subcategory = "";
        public string Cls = "";
        public string Pt = "";
        public int? CatId;
        public int Line;
    }

    /// <summary>Одна проверка перед экспортом.</summary>
    public class Finding
    {
        public string Sev;
        public string Code;
        public string Text;
        /// <summary>
        /// Findings with equal severity, code and text produce the same key.
        /// </summary>
        public string Key() { return Sev + "|" + Code + "|" + Text; }
    }

    public class FindingContext
    {
        /// <summary>
        /// Defaults to the real file system; another lookup can be assigned.
        /// </summary>
        public System.Func<string, bool> FileExists = File.Exists;
        public string PluginMapping = "";
        public string ViewName = "";
        public string PhaseName = "";
        public int Configs;
        /// <summary>
        /// No default: stays null unless a caller assigns it.
        /// </summary>
        public System.Func<string, int?> MappingErrors;
        public bool HasRooms, HasLinks, NeedsSpaces;
        public List<string> Templates;
    }
}
