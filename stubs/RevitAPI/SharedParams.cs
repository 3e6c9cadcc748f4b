// Stands in for Revit 2024: the shared parameter file (Application.SharedParametersFilename,
// OpenSharedParameterFile, DefinitionFile/Groups/Definitions, ExternalDefinition). The file is a real
// text file in Revit's shared parameter format (tab-separated META/GROUP/PARAM lines, UTF-16), read
// on open and rewritten on every Create.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public string Description { get; set; } = "";
    }

    /// <summary>A definition of the shared parameter file.</summary>
    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid, string description, DefinitionGroup group)
            : base(name, spec, GroupTypeId.Data, StorageOf(spec)) { GUID = guid; Description = description; OwnerGroup = group; }
        public Guid GUID { get; }
        public string Description { get; }
        public DefinitionGroup OwnerGroup { get; }
    }

    public partial class DefinitionFile
    {
        internal readonly List<DefinitionGroup> groups = new List<DefinitionGroup>();

        DefinitionFile(string path) { Filename = path; Groups = new DefinitionGroups(this); }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        static readonly string[][] Types = {
            new[] { "TEXT", SpecTypeId.String.Text.TypeId }, new[] { "LENGTH", SpecTypeId.Length.TypeId },
            new[] { "AREA", SpecTypeId.Area.TypeId }, new[] { "VOLUME", SpecTypeId.Volume.TypeId },
            new[] { "ANGLE", SpecTypeId.Angle.TypeId }, new[] { "YESNO", SpecTypeId.Boolean.YesNo.TypeId },
        };

        static string Word(ForgeTypeId spec) { var t = Types.FirstOrDefault(x => x[1] == spec.TypeId); return t != null ? t[0] : spec.TypeId; }
        static ForgeTypeId Spec(string word) { var t = Types.FirstOrDefault(x => x[0] == word); return new ForgeTypeId(t != null ? t[1] : word); }

        /// <summary>Null when the path is empty, the file is missing or a line is malformed.</summary>
        internal static DefinitionFile Read(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var f = new DefinitionFile(path);
            var byId = new Dictionary<string, DefinitionGroup>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0 || line.StartsWith("#") || line.StartsWith("*")) continue;
                string[] c = line.Split('\t');
                Guid guid;
                DefinitionGroup g;
                if (c[0] == "META") continue;
                if (c[0] == "GROUP" && c.Length >= 3)
                {
                    int id;
                    if (!int.TryParse(c[1], out id)) return null;
                    byId[c[1]] = g = new DefinitionGroup(f, id, c[2]);
                    f.groups.Add(g);
                }
                else if (c[0] == "PARAM" && c.Length >= 6 && Guid.TryParse(c[1], out guid) && byId.TryGetValue(c[5], out g))
                    g.Definitions.items.Add(new ExternalDefinition(c[2], Spec(c[3]), guid, c.Length > 7 ? c[7] : "", g));
                else return null;
            }
            return f;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            sb.Append("# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n");
            sb.Append("*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n");
            sb.Append("*GROUP\tID\tNAME\r\n");
            foreach (var g in groups) sb.Append("GROUP\t" + g.id + "\t" + g.Name + "\r\n");
            sb.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
            foreach (var g in groups)
                foreach (var d in g.Definitions.items)
                    sb.Append("PARAM\t" + d.GUID.ToString("D") + "\t" + d.Name + "\t" + Word(d.GetDataType()) + "\t\t" + g.id + "\t1\t"
                              + d.Description + "\t1\t0\r\n");
            File.WriteAllText(Filename, sb.ToString(), Encoding.Unicode);
        }
    }

    public partial class DefinitionGroups
    {
        readonly DefinitionFile file;
        internal DefinitionGroups(DefinitionFile file) { this.file = file; }

        /// <summary>Null when there is no group of that name.</summary>
        public DefinitionGroup this[string name] { get { return file.groups.FirstOrDefault(g => g.Name == name); } }

        public DefinitionGroup Create(string name)
        {
            if (this[name] != null) throw new ArgumentException("A group «" + name + "» already exists.");
            var g = new DefinitionGroup(file, file.groups.Count == 0 ? 1 : file.groups.Max(x => x.id) + 1, name);
            file.groups.Add(g);
            file.Save();
            return g;
        }
    }

    public partial class DefinitionGroup
    {
        internal readonly int id;
        internal DefinitionGroup(DefinitionFile file, int id, string name) { this.id = id; Name = name; Definitions = new Definitions(file, this); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public partial class Definitions
    {
        readonly DefinitionFile file;
        readonly DefinitionGroup group;
        internal readonly List<ExternalDefinition> items = new List<ExternalDefinition>();
        internal Definitions(DefinitionFile file, DefinitionGroup group) { this.file = file; this.group = group; }

        /// <summary>Null when the group has no definition of that name.</summary>
        public Definition this[string name] { get { return items.FirstOrDefault(d => d.Name == name); } }

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (this[options.Name] != null) throw new ArgumentException("A parameter «" + options.Name + "» already exists in the group.");
            var d = new ExternalDefinition(options.Name, options.Type, Guid.NewGuid(), options.Description ?? "", group);
            items.Add(d);
            file.Save();
            return d;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>Null when no file is set, it is missing or it is not a shared parameter file.</summary>
        public DefinitionFile OpenSharedParameterFile() { return DefinitionFile.Read(SharedParametersFilename); }
    }
}
