// Stands in for Revit 2024: views (View, ViewPlan, View3D, ViewFamilyType, AreaScheme), graphic
// overrides, and schedules (ViewSchedule, ScheduleDefinition and its fields, filters, sorting).
// View names are unique per view type; API changes need an open transaction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType { FloorPlan, CeilingPlan, EngineeringPlan, AreaPlan, ThreeD, Schedule }

    public enum ViewFamily { ThreeDimensional }

    public partial class Document
    {
        /// <summary>The view active in the UI; the first view a test adds becomes active.</summary>
        public View ActiveView { get; internal set; }

        partial void ViewNameClash(Element e, string name, ref string clash)
        {
            var v = e as View;
            if (v != null && elements.OfType<View>().Any(x => x != v && x.ViewType == v.ViewType && x.name == name))
                clash = "Name must be unique: a view «" + name + "» of this type exists.";
        }

        internal string FreeViewName(ViewType type, string baseName)
        {
            var taken = new HashSet<string>(elements.OfType<View>().Where(v => v.ViewType == type).Select(v => v.name));
            string n = baseName;
            for (int i = 2; taken.Contains(n); i++) n = baseName + " " + i;
            return n;
        }
    }

    public partial class View : Element
    {
        readonly HashSet<long> hidden = new HashSet<long>();
        readonly Dictionary<long, OverrideGraphicSettings> overrides = new Dictionary<long, OverrideGraphicSettings>();

        internal View(Document doc, ViewType type, string name) : base(doc, doc.Cat(BuiltInCategory.OST_Views), name)
        {
            ViewType = type; CreatedPhaseId = ElementId.InvalidElementId;
        }

        /// <summary>
        /// IsTemplate has no setter and is never assigned here, so it is false for every view,
        /// unlike Revit, where it is true for view templates.
        /// </summary>
        public bool IsTemplate { get; }
        public ViewType ViewType { get; }

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (Document.GetElement(elementId) == null) throw new ArgumentException("elementId is not an element of the document.");
            OverrideGraphicSettings old;
            bool had = overrides.TryGetValue(elementId.Value, out old);
            Document.Changed(() => { if (had) overrides[elementId.Value] = old; else overrides.Remove(elementId.Value); });
            overrides[elementId.Value] = overrideGraphicSettings;
        }

        /// <summary>Test building: hides elements in this view (its collector no longer returns them).</summary>
        public void Hide(params Element[] items) { foreach (var e in items) hidden.Add(e.Id.Value); }

        internal bool Shows(Element e)
        {
            return !(e is View) && !hidden.Contains(e.Id.Value) && (!e.ViewSpecific || e.OwnerViewId == Id);
        }
    }

    public partial class ViewPlan : View
    {
        internal ViewPlan(Document doc, ViewType type, string name) : base(doc, type, name) { }
        /// <summary>
        /// Neither property here can be set from outside the assembly, and AreaScheme below has no
        /// setter at all, so it stays null even for an area plan, whereas Revit returns the area
        /// scheme of an area plan.
        /// </summary>
        public Level GenLevel { get; internal set; }
        /// <summary>Null unless the view is an area plan.</summary>
        public AreaScheme AreaScheme { get; }
    }

    public partial class AreaScheme : Element
    {
        internal AreaScheme(Document doc, string name) : base(doc, doc.Cat(BuiltInCategory.OST_AreaSchemes), name) { CreatedPhaseId = ElementId.InvalidElementId; }
    }

    public partial class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document doc, ViewFamily family, string name) : base(doc, null, name, name) { ViewFamily = family; CreatedPhaseId = ElementId.InvalidElementId; }
        public ViewFamily ViewFamily { get; }
    }

    public partial class View3D : View
    {
        BoundingBoxXYZ section;
        bool boxOn;

        internal View3D(Document doc, string name) : base(doc, ViewType.ThreeD, name) { }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            var vft = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (vft == null || vft.ViewFamily != ViewFamily.ThreeDimensional) throw new ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            var v = new View3D(document, document.FreeViewName(ViewType.ThreeD, "3D View 1"));
            v.typeId = vft.Id;
            return document.Created(v);
        }

        public bool IsSectionBoxActive
        {
            get { return boxOn; }
            set { bool old = boxOn; Document.Changed(() => boxOn = old); boxOn = value; }
        }

        public void SetSectionBox(BoundingBoxXYZ boundingBox)
        {
            var old = section;
            Document.Changed(() => section = old);
            // Only Min and Max are copied into the stored box, and nothing in this stub reads the
            // box back, while Revit's View3D also returns its section box through GetSectionBox.
            section = new BoundingBoxXYZ { Min = boundingBox.Min, Max = boundingBox.Max };
        }
    }

    /// <summary>The stand-in draws nothing: colours and graphic settings are taken and not read back.</summary>
    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { }
    }

    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { return this; }
    }

    // ---- schedules ----

    public partial class ViewSchedule : View
    {
        internal ViewSchedule(Document doc, string name, ElementId categoryId) : base(doc, ViewType.Schedule, name)
        {
            Definition = new ScheduleDefinition(this, categoryId);
        }

        public ScheduleDefinition Definition { get; }

        /// <summary>InvalidElementId makes a multi-category schedule.</summary>
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            if (!IsValidCategoryForSchedule(categoryId)) throw new ArgumentException("The category cannot be scheduled.");
            string baseName = categoryId == ElementId.InvalidElementId ? "Multi-Category Schedule"
                : Category.GetCategory(document, categoryId).Name + " Schedule";
            return document.Created(new ViewSchedule(document, document.FreeViewName(ViewType.Schedule, baseName), categoryId));
        }

        public static bool IsValidCategoryForSchedule(ElementId categoryId)
        {
            if (categoryId == ElementId.InvalidElementId) return true;
            if ((object)categoryId == null || categoryId.Value < int.MinValue || categoryId.Value > int.MaxValue) return false;
            var bic = (BuiltInCategory)(int)categoryId.Value;
            return Enum.IsDefined(typeof(BuiltInCategory), bic) && BuiltIns.IsModel(bic);
        }
    }

    public partial class ScheduleFieldId
    {
        internal ScheduleFieldId(int v) { IntegerValue = v; }
        public int IntegerValue { get; }
        public override bool Equals(object o) { var f = o as ScheduleFieldId; return f != null && f.IntegerValue == IntegerValue; }
        public override int GetHashCode() { return IntegerValue; }
    }

    public partial class SchedulableField
    {
        readonly string name;
        internal SchedulableField(ElementId parameterId, string name) { ParameterId = parameterId; this.name = name; }
        public ElementId ParameterId { get; }
        public string GetName(Document document) { return name; }
    }

    public partial class ScheduleField
    {
        readonly Document doc;
        readonly string name;
        double width = 0.1;
        internal ScheduleField(Document doc, ScheduleFieldId id, string name) { this.doc = doc; FieldId = id; this.name = name; }
        public ScheduleFieldId FieldId { get; }
        public string GetName() { return name; }
        /// <summary>Feet.</summary>
        public double GridColumnWidth
        {
            get { return width; }
            set { if (value <= 0) throw new ArgumentException("The width must be positive."); double old = width; doc.Changed(() => width = old); width = value; }
        }
    }

    /// <summary>
    /// Only two filter types exist here, while Revit's ScheduleFilterType also has Equal,
    /// GreaterThan, Contains and others.
    /// </summary>
    public enum ScheduleFilterType { NotEqual, HasValue }

    public partial class ScheduleFilter
    {
        readonly string value;
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
        /// <summary>
        /// The value is kept only as a string, while Revit's ScheduleFilter also takes integer,
        /// double and ElementId values and has getters to match.
        /// </summary>
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { this.value = value; }
        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }
        public string GetStringValue() { return value; }
    }

    public partial class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleFieldId FieldId { get; }
    }

    /// <summary>
    /// Fields, filters and sorting of a schedule. Schedulable: Family and Type, Mark and the built-in
    /// parameters that elements of the category carry, plus the project/shared parameters bound to
    /// it. A multi-category schedule offers Category (ELEM_CATEGORY_PARAM_MT), Family and Type, Mark
    /// and shared parameters only.
    /// </summary>
    public partial class ScheduleDefinition
    {
        readonly ViewSchedule owner;
        readonly List<ScheduleField> fields = new List<ScheduleField>();
        readonly List<ScheduleFilter> filters = new List<ScheduleFilter>();
        readonly List<ScheduleSortGroupField> sorts = new List<ScheduleSortGroupField>();
        bool itemized = true;
        int nextField;

        internal ScheduleDefinition(ViewSchedule owner, ElementId categoryId) { this.owner = owner; CategoryId = categoryId; }

        public ElementId CategoryId { get; }
        Document Doc { get { return owner.Document; } }

        void Edit()
        {
            var f = fields.ToList(); var fl = filters.ToList(); var s = sorts.ToList(); bool it = itemized;
            Doc.Changed(() =>
            {
                fields.Clear(); fields.AddRange(f); filters.Clear(); filters.AddRange(fl);
                sorts.Clear(); sorts.AddRange(s); itemized = it;
            });
        }

        public bool IsItemized { get { return itemized; } set { Edit(); itemized = value; } }

        public int GetFilterCount() { return filters.Count; }
        public ScheduleFilter GetFilter(int index) { return filters[index]; }
        public void RemoveFilter(int index) { if (index < 0 || index >= filters.Count) throw new ArgumentOutOfRangeException("index"); Edit(); filters.RemoveAt(index); }

        public int GetSortGroupFieldCount() { return sorts.Count; }
        public void RemoveSortGroupField(int index) { if (index < 0 || index >= sorts.Count) throw new ArgumentOutOfRangeException("index"); Edit(); sorts.RemoveAt(index); }

        public IList<ScheduleFieldId> GetFieldOrder() { return fields.Select(f => f.FieldId).ToList(); }
        public ScheduleField GetField(ScheduleFieldId fieldId) { return fields.FirstOrDefault(f => f.FieldId.Equals(fieldId)); }

        public void RemoveField(ScheduleFieldId fieldId)
        {
            var f = GetField(fieldId);
            if (f == null) throw new ArgumentException("The field is not in the schedule.");
            Edit();
            fields.Remove(f);
            filters.RemoveAll(x => x.FieldId.Equals(fieldId));
            sorts.RemoveAll(x => x.FieldId.Equals(fieldId));
        }

        public IList<SchedulableField> GetSchedulableFields()
        {
            var list = new List<SchedulableField>();
            var seen = new HashSet<long>();
            Action<InternalDefinition> add = d => { if (seen.Add(d.Id.Value)) list.Add(new SchedulableField(d.Id, d.Name)); };
            bool multi = CategoryId == ElementId.InvalidElementId;
            var fixedBips = multi
                ? new[] { BuiltInParameter.ELEM_CATEGORY_PARAM_MT, BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, BuiltInParameter.ALL_MODEL_MARK }
                : new[] { BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, BuiltInParameter.ALL_MODEL_MARK };
            foreach (var b in fixedBips) add(BuiltIns.Def(b));
            if (!multi)
                foreach (var e in Doc.elements.Where(x => x.Category != null && x.Category.Id == CategoryId))
                    foreach (var p in e.ps)
                    {
                        var d = (InternalDefinition)p.Definition;
                        if (d.bip != BuiltInParameter.INVALID) add(d);
                    }
            foreach (var kv in Doc.ParameterBindings.entries)
            {
                var cats = ((ElementBinding)kv.Value).Categories.Cast<Category>();
                if (multi ? kv.Key.guid != null && cats.Any(c => BuiltIns.IsModel(c.BuiltInCategory)) : cats.Any(c => c.Id == CategoryId))
                    add(kv.Key);
            }
            return list;
        }

        /// <summary>The field must be one of GetSchedulableFields.</summary>
        public ScheduleField AddField(SchedulableField schedulableField)
        {
            if (!GetSchedulableFields().Any(s => s.ParameterId == schedulableField.ParameterId))
                throw new ArgumentException("The field cannot be added to this schedule.");
            Edit();
            var f = new ScheduleField(Doc, new ScheduleFieldId(nextField++), schedulableField.GetName(Doc));
            fields.Add(f);
            return f;
        }

        public void AddFilter(ScheduleFilter filter)
        {
            if (GetField(filter.FieldId) == null) throw new ArgumentException("The filter's field is not in the schedule.");
            Edit();
            filters.Add(filter);
        }

        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            if (GetField(sortGroupField.FieldId) == null) throw new ArgumentException("The sort field is not in the schedule.");
            Edit();
            sorts.Add(sortGroupField);
        }
    }
}
