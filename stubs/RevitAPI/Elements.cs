// Stands in for Revit 2024: ElementId, Element and the element classes the add-in reads,
// worksets, phases, geometry (XYZ, BoundingBoxXYZ, Transform) and ExportUtils.
// Elements live in a Document of the in-memory model (see Model.cs for how tests build one).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory id) { Value = (long)id; }
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public static bool operator ==(ElementId a, ElementId b)
        {
            if (ReferenceEquals(a, b)) return true;
            if ((object)a == null || (object)b == null) return false;
            return a.Value == b.Value;
        }
        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
        public override bool Equals(object o) { return this == o as ElementId; }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    public partial class Element
    {
        internal string name;
        internal ElementId typeId = ElementId.InvalidElementId;
        internal List<ElementId> materials = new List<ElementId>();

        internal Element(Document doc, Category cat, string name)
        {
            Document = doc;
            Category = cat;
            this.name = name ?? "";
            WorksetId = doc.DefaultWorkset();
            CreatedPhaseId = doc.LastPhase();
        }

        public Document Document { get; }
        public ElementId Id { get; internal set; }
        public string UniqueId { get { return Document.uidPrefix + "-" + Id.Value.ToString("x8"); } }
        public Category Category { get; internal set; }

        /// <summary>Renaming through the API needs an open transaction; levels and views need a free name.</summary>
        public virtual string Name
        {
            get { return name; }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                if (value == name) return;
                string clash = Document.NameClash(this, value);
                if (clash != null) throw new ArgumentException(clash);
                string old = name;
                Document.Changed(() => name = old);
                name = value;
            }
        }

        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        internal ElementId OwnerViewId = ElementId.InvalidElementId;
        public bool ViewSpecific { get { return OwnerViewId != ElementId.InvalidElementId; } }
        public Location Location { get; internal set; }

        /// <summary>A new element gets the first workset of a workshared document.</summary>
        public WorksetId WorksetId { get; }
        /// <summary>The group this element belongs to.</summary>
        public ElementId GroupId { get; } = ElementId.InvalidElementId;
        /// <summary>A new model element is created in the last phase of the document (if any).</summary>
        public ElementId CreatedPhaseId { get; set; }
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetTypeId() { return typeId; }

        /// <summary>The stand-in's elements have no geometry.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view) { return null; }

        /// <summary>
        /// Returns every material id in the element's list, whatever returnPaintMaterials is; in
        /// Revit, true gives only the painted materials and false only the non-paint ones.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) { return materials.ToList(); }

        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
        {
            int p = Document.PhaseIndex(phaseId);
            if (p < 0) throw new ArgumentException("phaseId is not a phase of the document");
            int c = Document.PhaseIndex(CreatedPhaseId), d = Document.PhaseIndex(DemolishedPhaseId);
            if (c < 0) return ElementOnPhaseStatus.None;
            if (c > p) return ElementOnPhaseStatus.Future;
            if (c == p) return d == p ? ElementOnPhaseStatus.Temporary : ElementOnPhaseStatus.New;
            if (d < 0 || d > p) return ElementOnPhaseStatus.Existing;
            return d == p ? ElementOnPhaseStatus.Demolished : ElementOnPhaseStatus.Past;
        }
    }

    public enum ElementOnPhaseStatus { None = 0, Past = 1, Existing = 2, Demolished = 3, New = 4, Temporary = 5, Future = 6 }

    public partial class ElementType : Element
    {
        internal ElementType(Document doc, Category cat, string family, string name) : base(doc, cat, name) { FamilyName = family ?? ""; }
        public string FamilyName { get; }
    }

    public partial class FamilyInstance : Element
    {
        internal FamilyInstance(Document doc, Category cat, string name) : base(doc, cat, name) { }
    }

    public partial class Level : Element
    {
        internal Level(Document doc, string name, double elevation) : base(doc, doc.Cat(BuiltInCategory.OST_Levels), name) { Elevation = elevation; }
        /// <summary>Feet.</summary>
        public double Elevation { get; internal set; }
        /// <summary>Feet from the project base point; the stand-in keeps the base point at 0.</summary>
        public double ProjectElevation { get { return Elevation; } }
    }

    public partial class SpatialElement : Element
    {
        internal SpatialElement(Document doc, Category cat, string name) : base(doc, cat, name) { }
        /// <summary>Square feet; 0 for an unplaced or unbounded room.</summary>
        public double Area { get; internal set; }
    }

    public partial class Area : SpatialElement
    {
        internal Area(Document doc, string name) : base(doc, doc.Cat(BuiltInCategory.OST_Areas), name) { }
    }

    public partial class ProjectInfo : Element
    {
        internal ProjectInfo(Document doc) : base(doc, doc.Cat(BuiltInCategory.OST_ProjectInformation), "Project Information") { CreatedPhaseId = ElementId.InvalidElementId; }
    }

    public partial class Grid : Element
    {
        internal Grid(Document doc, string name) : base(doc, doc.Cat(BuiltInCategory.OST_Grids), name) { }
    }

    public partial class MultiSegmentGrid : Element
    {
        internal List<ElementId> grids = new List<ElementId>();
        internal MultiSegmentGrid(Document doc, string name) : base(doc, doc.Cat(BuiltInCategory.OST_Grids), name) { }
        public ICollection<ElementId> GetGridIds() { return grids.ToList(); }
    }

    public partial class Phase : Element
    {
        internal Phase(Document doc, string name) : base(doc, null, name) { CreatedPhaseId = ElementId.InvalidElementId; }
    }

    public partial class FillPatternElement : Element
    {
        readonly FillPattern pattern;
        internal FillPatternElement(Document doc, string name, bool solid) : base(doc, null, name) { pattern = new FillPattern(solid); CreatedPhaseId = ElementId.InvalidElementId; }
        public FillPattern GetFillPattern() { return pattern; }
    }

    public partial class FillPattern
    {
        internal FillPattern(bool solid) { IsSolidFill = solid; }
        public bool IsSolidFill { get; }
    }

    /// <summary>A placed element has a location; unplaced rooms have none.</summary>
    public partial class Location
    {
        internal Location() { }
    }

    public partial class WorksetId
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);
    }

    public partial class Workset
    {
        internal Workset(WorksetId id, string name) { Id = id; Name = name; }
        public WorksetId Id { get; }
        public string Name { get; }
    }

    public partial class WorksetTable
    {
        readonly Document doc;
        internal WorksetTable(Document doc) { this.doc = doc; }
        /// <summary>null for an id that names no workset of the document.</summary>
        public Workset GetWorkset(WorksetId id) { return doc.worksets.FirstOrDefault(w => id != null && w.Id.IntegerValue == id.IntegerValue); }
    }

    public partial class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ operator +(XYZ a, XYZ b) { return new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static XYZ operator -(XYZ a, XYZ b) { return new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static XYZ operator /(XYZ a, double k) { return new XYZ(a.X / k, a.Y / k, a.Z / k); }
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    /// <summary>Links in the stand-in are placed unmoved: every link transform is the identity.</summary>
    public partial class Transform
    {
        public static Transform Identity { get { return new Transform(); } }
        /// <summary>
        /// Returns an unchanged copy of the point for any Transform, so it always acts as the
        /// identity; Revit's OfPoint applies the transform's rotation and origin.
        /// </summary>
        public XYZ OfPoint(XYZ p) { return new XYZ(p.X, p.Y, p.Z); }
    }

    public static partial class ExportUtils
    {
        /// <summary>The element's export GUID: the document GUID with its last 32 bits XOR-ed with the element id.</summary>
        public static Guid GetExportId(Document doc, ElementId id)
        {
            Element e = doc.GetElement(id);
            if (e == null) throw new ArgumentException("The element does not exist in the document.");
            string hex = new Guid(doc.uidPrefix).ToString("N");
            uint tail = Convert.ToUInt32(hex.Substring(24), 16) ^ (uint)id.Value;
            return new Guid(hex.Substring(0, 24) + tail.ToString("x8"));
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        internal Room(Document doc, string name) : base(doc, doc.Cat(BuiltInCategory.OST_Rooms), name) { }
    }
}
