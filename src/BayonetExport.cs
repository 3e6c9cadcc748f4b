/*
 * Plain data types for an IFC export check: an export configuration that can name its IFC version
 * and tell whether linked files are exported, a table entry per category and subcategory, a
 * finding with a combined key, and a bundle of values and callbacks that findings are checked
 * against. None of these types call one another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IxtaTix
{
    public class ExportConfig
    {
        public string Name = "";
        public int? IfcVersion;
        public int? ViewId;
        public int? PhaseId;
        public string UserPsetsFile = "";
        public bool UserPsets;
        public string ParamMappingFile = "";
        public bool ParamMapping;
        public string Linked = "";
        public bool VisibleOnly;
        public bool RoomsInView;
        public string CategoryTemplate = "";
        public List<string> Exclude = new List<string>();
        public Dictionary<string, object> Raw = new Dictionary<string, object>();

        // IFC version codes and their display names
        public static readonly Dictionary<int, string> Versions = new Dictionary<int, string>
        {
            {0,"по умолчанию"},
            {9,"IFC2x2"},
            {10,"IFC2x3"},
            {8,"IFC BCA"},
            {21,"IFC2x3 CV 2.0"},
            {17,"IFC2x3 COBie"},
            {23,"IFC4"},
            {24,"IFC2x3 FM"},
            {25,"IFC4 Reference View"},
            {26,"IFC4 Design Transfer View"},
            {27,"IFC2x3 BFM"},
            {29,"IFC4x3"},
            {30,"IFC SG"}
        };

        /// <summary>
        /// Returns "не указана" when no code is set, the listed name for a known code, and
        /// otherwise "код " plus the number; for example, 23 gives "IFC4" and 99 gives "код 99".
        /// </summary>
        public string VersionTitle()
        {
            if (!IfcVersion.HasValue) return "не указана";
            string t;
            return Versions.TryGetValue(IfcVersion.Value, out t) ? t : "код " + IfcVersion.Value;
        }

        // Blank, "false", "0", "dontexport" or "none" mean linked files are not exported.
        public bool LinksExported()
        {
            // A null value counts as blank, and the comparison ignores case and surrounding
            // spaces, so " None " means not exported while "true" or any other text means
            // exported.
            var l = (Linked ?? "").Trim().ToLowerInvariant();
            return !(l == "" || l == "false" || l == "0" || l == "dontexport" || l == "none");
        }
    }

    public class LayerEntry
    {
        public string Category = "";
        public string Subcategory = "";
        public string Cls = "";
        public string Pt = "";
        public int? CatId;
        public bool Exported;
        public int Line;
    }

    public class Finding
    {
        public string Sev;
        public string Code;
        public string Text;

        public string Key()
        {
            // Joining the three fields with "|" makes findings with equal severity, code and text
            // share one key; for example, "W", "X1" and "t" give "W|X1|t", and a null field adds
            // nothing between the separators.
            return Sev + "|" + Code + "|" + Text;
        }
    }

    // Everything one file's findings need to know.
    public class FindingContext
    {
        public int Configs;
        /// <summary>
        /// This is a delegate, not a direct call, so the file check can be replaced by assigning
        /// another function.
        /// </summary>
        public Func<string, bool> FileExists = System.IO.File.Exists;
        public bool HasRooms;
        public bool HasLinks;
        public bool NeedsSpaces;
        public string PluginMapping = "";
        public string ViewName = "";
        public string PhaseName = "";
        public List<string> Templates;
        /// <summary>
        /// This has no default and stays null unless it is assigned.
        /// </summary>
        public Func<string, int?> MappingErrors;
    }
}
