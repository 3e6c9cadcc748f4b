// Stands in for Revit 2024: the in-memory model's own builders (not Revit API), used by tests and
// the example host to make documents. Builders need no transaction; Revit API calls that change a
// document do (Parameter.Set, Element.Name, BindingMap.Insert, ViewSchedule.CreateSchedule, ...).
//
// How a test builds a model (units are Revit's internal ones: feet, ft², ft³, radians;
// UnitUtils.ConvertToInternalUnits(3.0, UnitTypeId.Meters) gives feet from metres):
//
//   var doc = new Document("House_AR");                     // own Application; doc.PathName = @"C:\m\House_AR.rvt" to "save" it
//   var other = new Document("House_KR", doc.Application);  // a second open document of the same session
//   doc.ProjectInformation.SetParam(BuiltInParameter.PROJECT_NAME, "Дом");
//   Level l1 = doc.AddLevel("01_Этаж", 0.0);                // storey: LEVEL_IS_BUILDING_STORY = 1 (pass false for 0)
//   ElementType wt = doc.AddType(BuiltInCategory.OST_Walls, "Basic Wall", "Наружная 250");
//   wt.SetParam(BuiltInParameter.IFC_EXPORT_ELEMENT_TYPE_AS, "IfcWall.SOLIDWALL");
//   FamilyInstance w = doc.AddInstance(wt, l1);              // category, type, level from the arguments
//   w.SetParam(BuiltInParameter.ALL_MODEL_MARK, "W1");       // built-in: storage from the parameter (string/int/double/ElementId)
//   w.SetParam("RUS_Object", "Корпус 1");                    // a family (own) parameter; storage from the value, or pass a spec:
//   w.SetParam("Толщина", 0.82, SpecTypeId.Length);          //   Double in feet; bool → Yes/No integer
//   w.SetBoundingBox(new XYZ(0, 0, 0), new XYZ(10, 1, 9));
//   w.SetMaterials(doc.AddMaterial("Бетон"));
//   SpatialElement r = doc.AddRoom("101", "Кухня", l1, 150.0);  // Room, area in ft²; placed: false → unplaced (no Location, area 0);
//                                                                // category OST_Areas gives an Area, OST_MEPSpaces a space
//   Element mass = doc.AddElement(BuiltInCategory.OST_Mass, "Корпус А", l1);   // any other element of a category
//   Element tag = doc.AddElement(BuiltInCategory.OST_GenericModel, "Tag", null, plan);  // view-specific (owned by a view)
//   InternalDefinition p = doc.AddProjectParameter("ADSK_Марка", SpecTypeId.String.Text, true, BuiltInCategory.OST_Walls);
//   doc.AddSharedParameter("IDS_Ошибки", SpecTypeId.String.Text, true, BuiltInCategory.OST_Walls);   // shared (has a GUID)
//       → every wall instance now has the parameter (type binding when instance = false → wall types); w.SetParam("ADSK_Марка", "A")
//   ViewPlan plan = (ViewPlan)doc.AddView(ViewType.FloorPlan, "План 1", l1);   // first view added becomes doc.ActiveView
//   View3D v3 = (View3D)doc.AddView(ViewType.ThreeD, "3D");  plan.Hide(w);      // hidden elements leave the view's collector
//   doc.AddView(ViewType.AreaPlan, "Зоны 1", l1, doc.AddAreaScheme("Общая"));  // template: true for a view template
//   Grid g = doc.AddGrid("1"); doc.AddMultiSegmentGrid("A", doc.AddGrid("A1"), doc.AddGrid("A2"));
//   Phase ph = doc.AddPhase("Новая конструкция");           // elements made later are created in the last phase;
//                                                           // el.CreatedPhaseId / DemolishedPhaseId are settable
//   WorksetId ws = doc.AddWorkset("Корпус 1"); w.WorksetId = ws;   // first workset makes the document workshared
//   w.GroupId = doc.AddElement(BuiltInCategory.OST_IOSModelGroups, "Группа 1").Id;
//   RevitLinkInstance li = doc.AddLink(linkDoc, Transform.CreateTranslation(new XYZ(100, 0, 0)));  // linkDoc.IsLinked, joins doc.Application.Documents
//   doc.AddLink(null, null, "Unloaded.rvt");                // a link that is not loaded
//   var sc = new Schema(guid, "Cfg", new Field("MapField", typeof(string)));    // ExtensibleStorage
//   var en = new Entity(sc); en.Set("MapField", "{...}"); doc.AddDataStorage(en);
//   var ui = new UIApplication(doc);                        // ActiveUIDocument = doc; ui.ActiveUIDocument.Selection.SetElementIds(...)
//   ExternalEvent.RunPending(ui);                           // runs handlers whose events were Raise()d (Revit does it when idle)
//
// Every document starts with its ProjectInformation, a 3D ViewFamilyType and the "<Solid fill>" pattern.
// Category ids equal (long)BuiltInCategory; OST_Rooms = -2000160, other numbers are the stand-in's own.
using System;
using System.Linq;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public Document(string title, Autodesk.Revit.ApplicationServices.Application application = null)
        {
            Title = title;
            Application = application ?? new Autodesk.Revit.ApplicationServices.Application();
            Application.Documents.items.Add(this);
            ParameterBindings = new BindingMap(this);
            ProjectInformation = Add(new ProjectInfo(this));
            Add(new ViewFamilyType(this, ViewFamily.ThreeDimensional, "3D View"));
            Add(new FillPatternElement(this, "<Solid fill>", true));
        }

        void Place(Element e, Level level)
        {
            e.Location = new Location();
            if (level == null) return;
            e.LevelId = level.Id;
            e.Computed(BuiltInParameter.SCHEDULE_LEVEL_PARAM, () => e.LevelId);
        }

        public Level AddLevel(string name, double elevation, bool storey = true)
        {
            if (elements.Any(x => x is Level && x.name == name)) throw new ArgumentException("A level «" + name + "» exists.");
            var l = Add(new Level(this, name, elevation) { CreatedPhaseId = ElementId.InvalidElementId });
            l.Computed(BuiltInParameter.LEVEL_ELEV, () => l.Elevation);
            l.SetParam(BuiltInParameter.LEVEL_IS_BUILDING_STORY, storey);
            return l;
        }

        public ElementType AddType(BuiltInCategory category, string family, string name)
        {
            var t = Add(new ElementType(this, Cat(category), family, name));
            t.Computed(BuiltInParameter.ALL_MODEL_TYPE_NAME, () => t.Name);
            return t;
        }

        public FamilyInstance AddInstance(ElementType type, Level level = null)
        {
            var e = Add(new FamilyInstance(this, type.Category, type.Name));
            e.typeId = type.Id;
            Place(e, level);
            e.Computed(BuiltInParameter.ELEM_FAMILY_PARAM, () => type.Id, () => type.FamilyName);
            e.Computed(BuiltInParameter.ELEM_TYPE_PARAM, () => type.Id, () => type.Name);
            e.Computed(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, () => type.Id, () => type.FamilyName + ": " + type.Name);
            e.SetParam(BuiltInParameter.ALL_MODEL_MARK, null);
            return e;
        }

        public Element AddElement(BuiltInCategory category, string name, Level level = null, View ownerView = null)
        {
            var e = Add(new Element(this, Cat(category), name));
            Place(e, level);
            if (ownerView != null) e.OwnerViewId = ownerView.Id;
            return e;
        }

        public SpatialElement AddRoom(string number, string name, Level level, double area,
                                      BuiltInCategory category = BuiltInCategory.OST_Rooms, bool placed = true)
        {
            SpatialElement s = category == BuiltInCategory.OST_Rooms ? new Room(this, name)
                : category == BuiltInCategory.OST_Areas ? new Area(this, name)
                : new SpatialElement(this, Cat(category), name);
            Add(s);
            if (placed) { Place(s, level); s.Area = area; }
            else if (level != null) s.LevelId = level.Id;
            s.SetParam(BuiltInParameter.ROOM_NUMBER, number);
            s.SetParam(BuiltInParameter.ROOM_NAME, name);
            s.Computed(BuiltInParameter.ROOM_AREA, () => s.Area);
            return s;
        }

        public Grid AddGrid(string name) { var g = Add(new Grid(this, name)); g.Location = new Location(); return g; }

        public MultiSegmentGrid AddMultiSegmentGrid(string name, params Grid[] segments)
        {
            var m = Add(new MultiSegmentGrid(this, name));
            m.grids.AddRange(segments.Select(s => s.Id));
            return m;
        }

        public Material AddMaterial(string name) { return Add(new Material(this, name)); }

        public FillPatternElement AddFillPattern(string name, bool solid) { return Add(new FillPatternElement(this, name, solid)); }

        public Phase AddPhase(string name)
        {
            var p = Add(new Phase(this, name));
            AddPhaseId(p.Id);
            return p;
        }

        /// <summary>The first workset makes the document workshared and takes in every element made so far.</summary>
        public WorksetId AddWorkset(string name)
        {
            var w = new Workset(new WorksetId(worksets.Count + 1), name);
            worksets.Add(w);
            if (!IsWorkshared)
                foreach (var e in elements) e.WorksetId = w.Id;
            IsWorkshared = true;
            return w.Id;
        }

        public InternalDefinition AddProjectParameter(string name, ForgeTypeId spec, bool instance, params BuiltInCategory[] categories)
        {
            return Bind(name, spec, instance, categories, null);
        }

        public InternalDefinition AddSharedParameter(string name, ForgeTypeId spec, bool instance, params BuiltInCategory[] categories)
        {
            return Bind(name, spec, instance, categories, Guid.NewGuid());
        }

        InternalDefinition Bind(string name, ForgeTypeId spec, bool instance, BuiltInCategory[] categories, Guid? guid)
        {
            var set = new CategorySet();
            foreach (var c in categories) set.Insert(Cat(c));
            var d = new InternalDefinition(name, spec, GroupTypeId.Data, Definition.StorageOf(spec)) { id = NewId(), guid = guid };
            ParameterBindings.entries.Add(new System.Collections.Generic.KeyValuePair<InternalDefinition, Binding>(d,
                instance ? (Binding)new InstanceBinding(set) : new TypeBinding(set)));
            return d;
        }

        public AreaScheme AddAreaScheme(string name) { return Add(new AreaScheme(this, name)); }

        /// <summary>Plans (FloorPlan, CeilingPlan, EngineeringPlan, AreaPlan) are ViewPlan, ThreeD is View3D.</summary>
        public View AddView(ViewType type, string name, Level level = null, AreaScheme scheme = null, bool template = false)
        {
            if (type == ViewType.Schedule) throw new ArgumentException("Schedules are made with ViewSchedule.CreateSchedule.");
            View v;
            if (type == ViewType.FloorPlan || type == ViewType.CeilingPlan || type == ViewType.EngineeringPlan || type == ViewType.AreaPlan)
                v = new ViewPlan(this, type, name, template) { GenLevel = level, AreaScheme = type == ViewType.AreaPlan ? scheme : null };
            else if (type == ViewType.ThreeD)
                v = new View3D(this, name, template) { typeId = elements.OfType<ViewFamilyType>().First().Id };
            else
                v = new View(this, type, name, template);
            string clash = NameClash(v, name);
            if (clash != null) throw new ArgumentException(clash);
            Add(v);
            if (ActiveView == null && !template) ActiveView = v;
            return v;
        }

        /// <summary>Places a link to another document (null: a link that is not loaded).</summary>
        public RevitLinkInstance AddLink(Document linked, Transform transform = null, string name = null)
        {
            string n = name ?? (linked != null ? linked.Title + ".rvt" : "link.rvt");
            var type = Add(new RevitLinkType(this, n));
            var li = Add(new RevitLinkInstance(this, n) { typeId = type.Id, transform = transform, Location = new Location() });
            if (linked != null)
            {
                linked.IsLinked = true;
                Adopt(linked);
                li.linked = linked;
            }
            return li;
        }

        /// <summary>Moves a document and the documents it links into this session.</summary>
        void Adopt(Document d)
        {
            if (d.Application == Application) return;
            d.Application.Documents.items.Remove(d);
            d.Application = Application;
            Application.Documents.items.Add(d);
            foreach (var l in d.elements.OfType<RevitLinkInstance>().Where(x => x.linked != null)) Adopt(l.linked);
        }

        public DataStorage AddDataStorage(params Entity[] entities)
        {
            var s = Add(new DataStorage(this));
            s.entities.AddRange(entities);
            return s;
        }
    }

    public partial class Element
    {
        /// <summary>Test building: sets a built-in parameter (adds it if the element lacks it).</summary>
        public Parameter SetParam(BuiltInParameter parameter, object value)
        {
            var p = get_Parameter(parameter);
            if (p == null)
            {
                var d = BuiltIns.Def(parameter);
                ps.Add(p = new Parameter(this, d, BuiltIns.Info(parameter).ReadOnly));
            }
            if (p.IsComputed) throw new InvalidOperationException(parameter + " is computed by the model.");
            p.Put(value);
            return p;
        }

        /// <summary>
        /// Test building: sets a parameter by name (a bound project/shared one, or one the element has);
        /// otherwise adds an own (family) parameter whose storage comes from spec or from the value.
        /// </summary>
        public Parameter SetParam(string name, object value, ForgeTypeId spec = null, bool readOnly = false)
        {
            var p = LookupParameter(name);
            if (p == null)
            {
                if (spec == null) spec = value is string ? SpecTypeId.String.Text : value is bool ? SpecTypeId.Boolean.YesNo : null;
                var st = spec != null ? Definition.StorageOf(spec)
                    : value is double || value is float ? StorageType.Double
                    : value is ElementId || value is Element ? StorageType.ElementId
                    : value is int || value is long || value is short ? StorageType.Integer : StorageType.String;
                ps.Add(p = new Parameter(this, new InternalDefinition(name, spec, GroupTypeId.Data, st) { id = Document.NewId() }, readOnly));
            }
            if (p.IsComputed) throw new InvalidOperationException(name + " is computed by the model.");
            p.Put(value);
            return p;
        }

        public void SetBoundingBox(XYZ min, XYZ max) { box = new BoundingBoxXYZ { Min = min, Max = max }; }

        public void SetMaterials(params Material[] items) { materials.AddRange(items.Select(m => m.Id)); }
    }
}
