// Stands in for Revit 2024: Parameter, ParameterSet, Definition, InternalDefinition and the
// parameter lookups of Element. A parameter keeps its value by storage type (Double in internal
// units, Integer, String, ElementId); project/shared parameters appear on every element whose
// category is bound (instance binding → instances, type binding → types).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class Definition
    {
        readonly ForgeTypeId spec, group;
        internal StorageType storage;

        internal Definition(string name, ForgeTypeId spec, ForgeTypeId group, StorageType storage)
        {
            Name = name; this.spec = spec; this.group = group; this.storage = storage;
        }

        public string Name { get; }
        public ForgeTypeId GetDataType() { return spec ?? new ForgeTypeId(); }
        public ForgeTypeId GetGroupTypeId() { return group ?? new ForgeTypeId(); }

        internal static StorageType StorageOf(ForgeTypeId spec)
        {
            if (spec == SpecTypeId.Length || spec == SpecTypeId.Area || spec == SpecTypeId.Volume || spec == SpecTypeId.Angle) return StorageType.Double;
            if (spec == SpecTypeId.Boolean.YesNo) return StorageType.Integer;
            return StorageType.String;
        }
    }

    /// <summary>A definition held by a document: built-in, project or (bound) shared parameter.</summary>
    public partial class InternalDefinition : Definition
    {
        internal BuiltInParameter bip = BuiltInParameter.INVALID;
        internal ElementId id = ElementId.InvalidElementId;
        internal string[] labels;
        internal Guid? guid;

        internal InternalDefinition(string name, ForgeTypeId spec, ForgeTypeId group, StorageType storage) : base(name, spec, group, storage) { }

        public ElementId Id { get { return id; } }
        bool varies;

        public ICollection<ElementId> SetAllowVaryBetweenGroups(Document doc, bool allowVaryBetweenGroups)
        {
            bool old = varies;
            doc.Changed(() => varies = old);
            varies = allowVaryBetweenGroups;
            return new List<ElementId>();
        }
    }

    public partial class Parameter
    {
        readonly Element owner;
        readonly Func<object> computed;
        readonly Func<string> shown;
        object value;

        internal Parameter(Element owner, InternalDefinition def, bool readOnly, Func<object> computed = null, Func<string> shown = null)
        {
            this.owner = owner; Definition = def; IsReadOnly = readOnly || computed != null; this.computed = computed; this.shown = shown;
        }

        public Definition Definition { get; }
        public StorageType StorageType { get { return Definition.storage; } }
        public bool IsReadOnly { get; }
        internal bool IsComputed { get { return computed != null; } }
        object Get() { return computed != null ? computed() : value; }

        public bool HasValue
        {
            get
            {
                object v = Get();
                return StorageType == StorageType.String ? !string.IsNullOrEmpty(v as string) : v != null;
            }
        }

        public string AsString() { return StorageType == StorageType.String ? Get() as string : null; }
        public int AsInteger() { return StorageType == StorageType.Integer && Get() != null ? (int)Get() : 0; }
        public double AsDouble() { return StorageType == StorageType.Double && Get() != null ? (double)Get() : 0; }
        public ElementId AsElementId() { return (StorageType == StorageType.ElementId ? Get() as ElementId : null) ?? ElementId.InvalidElementId; }

        /// <summary>The value as Revit shows it: lengths in mm, areas m², volumes m³, angles °, Yes/No, names of referenced elements.</summary>
        public string AsValueString()
        {
            if (shown != null) return shown();
            object v = Get();
            if (v == null) return null;
            var inv = CultureInfo.InvariantCulture;
            var spec = Definition.GetDataType();
            var labels = ((InternalDefinition)Definition).labels;
            // Unlike Revit, which formats by the document's unit settings, this stub uses fixed
            // units. A Length of 0.82 ft becomes 0.82 × 304.8 = 249.936, shown as "250" with no
            // unit; areas, volumes and angles get two decimals, and Yes/No is always in English.
            switch (StorageType)
            {
                case StorageType.Integer:
                    int i = (int)v;
                    if (labels != null && i >= 0 && i < labels.Length) return labels[i];
                    if (spec == SpecTypeId.Boolean.YesNo) return i != 0 ? "Yes" : "No";
                    return i.ToString(inv);
                case StorageType.Double:
                    double d = (double)v;
                    if (spec == SpecTypeId.Length) return (d * 304.8).ToString("0", inv);
                    if (spec == SpecTypeId.Area) return UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.SquareMeters).ToString("0.00", inv) + " m²";
                    if (spec == SpecTypeId.Volume) return UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.CubicMeters).ToString("0.00", inv) + " m³";
                    if (spec == SpecTypeId.Angle) return UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.Degrees).ToString("0.00", inv) + "°";
                    return d.ToString("0.###", inv);
                case StorageType.ElementId:
                    var id = (ElementId)v;
                    if (id == ElementId.InvalidElementId) return "";
                    var e = owner.Document.GetElement(id);
                    if (e != null) return e.Name;
                    var c = Category.GetCategory(owner.Document, id);
                    return c != null ? c.Name : "";
                default:
                    return (string)v;
            }
        }

        public bool Set(string value) { return StorageType == StorageType.String && Write(value); }
        public bool Set(int value) { return StorageType == StorageType.Integer && Write(value); }
        public bool Set(double value) { return StorageType == StorageType.Double && Write(value); }

        bool Write(object v)
        {
            if (IsReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            object old = value;
            owner.Document.Changed(() => value = old);
            value = v;
            return true;
        }

        /// <summary>Test-building write (no transaction): converts bool/long/float/Element to the storage type.</summary>
        internal void Put(object v)
        {
            if (v is Element) v = ((Element)v).Id;
            if (v != null)
                switch (StorageType)
                {
                    case StorageType.Integer: v = v is bool ? ((bool)v ? 1 : 0) : Convert.ToInt32(v, CultureInfo.InvariantCulture); break;
                    case StorageType.Double: v = Convert.ToDouble(v, CultureInfo.InvariantCulture); break;
                    case StorageType.String: v = Convert.ToString(v, CultureInfo.InvariantCulture); break;
                    case StorageType.ElementId: if (!(v is ElementId)) v = new ElementId(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
                }
            value = v;
        }
    }

    public partial class ParameterSet : IEnumerable
    {
        readonly List<Parameter> items;
        internal ParameterSet(IEnumerable<Parameter> ps) { items = ps.ToList(); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public partial class Element
    {
        internal readonly List<Parameter> ps = new List<Parameter>();
        readonly Dictionary<InternalDefinition, Parameter> bound = new Dictionary<InternalDefinition, Parameter>();

        /// <summary>Project and shared parameters this element gets from the document's bindings.</summary>
        IEnumerable<Parameter> Bound()
        {
            if (Category == null) yield break;
            foreach (var kv in Document.ParameterBindings.entries)
            {
                var eb = kv.Value as ElementBinding;
                if (eb == null || !eb.Categories.Contains(Category)) continue;
                if ((kv.Value is TypeBinding) != (this is ElementType)) continue;
                Parameter p;
                if (!bound.TryGetValue(kv.Key, out p)) bound[kv.Key] = p = new Parameter(this, kv.Key, false);
                yield return p;
            }
        }

        IEnumerable<Parameter> All() { return ps.Concat(Bound()); }

        public ParameterSet Parameters { get { return new ParameterSet(All()); } }

        public Parameter LookupParameter(string name) { return All().FirstOrDefault(p => p.Definition.Name == name); }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            return ps.FirstOrDefault(p => ((InternalDefinition)p.Definition).bip == parameterId && parameterId != BuiltInParameter.INVALID);
        }

        /// <summary>By the document's definition, or for a shared definition from the file, by its GUID.</summary>
        public Parameter get_Parameter(Definition parameterDefinition)
        {
            var ext = parameterDefinition as ExternalDefinition;
            return All().FirstOrDefault(p => p.Definition == parameterDefinition
                || (ext != null && ((InternalDefinition)p.Definition).guid == ext.GUID));
        }

        /// <summary>Adds a computed (read-only) built-in parameter.</summary>
        internal void Computed(BuiltInParameter b, Func<object> get, Func<string> shown = null)
        {
            ps.Add(new Parameter(this, BuiltIns.Def(b), true, get, shown));
        }
    }
}
