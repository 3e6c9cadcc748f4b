// Stands in for Revit 2024: the in-memory model's own builders (not Revit API), used by tests and
// the example host to make documents. Builders need no transaction; Revit API calls that change a
// document do (Parameter.Set, Element.Name, BindingMap.Insert, ViewSchedule.CreateSchedule, ...).
//
// How a test builds a model (units are Revit's internal ones: feet, ft², ft³, radians;
// UnitUtils.ConvertToInternalUnits(3.0, UnitTypeId.Meters) gives feet from metres):
//
//   var doc = new Document("House_AR");                     // own Application
//   var other = new Document("House_KR", doc.Application);  // a second open document of the same session
//   doc.ProjectInformation.SetParam(BuiltInParameter.PROJECT_NAME, "Дом");
//   Level l1 = doc.AddLevel("01_Этаж", 0.0);                // storey: LEVEL_IS_BUILDING_STORY = 1 (pass false for 0)
//   ElementType wt = doc.AddType(BuiltInCategory.OST_Walls, "Basic Wall", "Наружная 250");
//   wt.SetParam(BuiltInParameter.IFC_EXPORT_ELEMENT_TYPE_AS, "IfcWall.SOLIDWALL");
//   FamilyInstance w = doc.AddInstance(wt, l1);              // category, type, level from the arguments
//   w.SetParam(BuiltInParameter.ALL_MODEL_MARK, "W1");       // built-in: storage from the parameter (string/int/double/ElementId)
//   w.SetParam("RUS_Object", "Корпус 1");                    // a family (own) parameter; storage from the value, or pass a spec:
//   w.SetParam("Толщина", 0.82, SpecTypeId.Length);          //   Double in feet; bool → Yes/No integer
//   SpatialElement r = doc.AddRoom("101", "Кухня", l1, 150.0);  // Room, area in ft²; placed: false → unplaced (no Location, area 0)
//   InternalDefinition p = doc.AddProjectParameter("ADSK_Марка", SpecTypeId.String.Text, true, BuiltInCategory.OST_Walls);
//   doc.AddSharedParameter("IDS_Ошибки", SpecTypeId.String.Text, true, BuiltInCategory.OST_Walls);   // shared (has a GUID)
//       → every wall instance now has the parameter (type binding when instance = false → wall types); w.SetParam("ADSK_Марка", "A")
//   ViewPlan plan = (ViewPlan)doc.AddView(ViewType.FloorPlan, "План 1", l1);   // first view added becomes doc.ActiveView
//   View3D v3 = (View3D)doc.AddView(ViewType.ThreeD, "3D");  plan.Hide(w);      // hidden elements leave the view's collector
//   Grid g = doc.AddGrid("1");
//   Phase ph = doc.AddPhase("Новая конструкция");           // elements made later are created in the last phase;
//                                                           // el.CreatedPhaseId / DemolishedPhaseId are settable
//   RevitLinkInstance li = doc.AddLink(linkDoc);            // linkDoc.IsLinked, joins doc.Application.Documents
//   var sc = new Schema(guid, new Field("MapField", typeof(string)));   // extensible storage
//   var en = new Entity(sc); en.Set("MapField", "{...}"); doc.AddDataStorage(en);
//   var ui = new UIApplication(doc);                        // ActiveUIDocument = doc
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

        public SpatialElement AddRoom(string number, string name, Level level, double area, bool placed = true)
        {
            var s = Add(new Room(this, name));
            if (placed) { Place(s, level); s.Area = area; }
            else if (level != null) s.LevelId = level.Id;
            s.SetParam(BuiltInParameter.ROOM_NUMBER, number);
            s.SetParam(BuiltInParameter.ROOM_NAME, name);
            return s;
        }

        public Grid AddGrid(string name) { var g = Add(new Grid(this, name)); g.Location = new Location(); return g; }

        public Phase AddPhase(string name)
        {
            var p = Add(new Phase(this, name));
            AddPhaseId(p.Id);
            return p;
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

        /// <summary>ThreeD gives a View3D, every plan type a ViewPlan.</summary>
        public View AddView(ViewType type, string name, Level level = null)
        {
            if (type == ViewType.Schedule) throw new ArgumentException("Schedules are made with ViewSchedule.CreateSchedule.");
            View v;
            if (type == ViewType.ThreeD)
                v = new View3D(this, name) { typeId = elements.OfType<ViewFamilyType>().First().Id };
            else
                v = new ViewPlan(this, type, name) { GenLevel = level };
            string clash = NameClash(v, name);
            if (clash != null) throw new ArgumentException(clash);
            Add(v);
            if (ActiveView == null) ActiveView = v;
            return v;
        }

        /// <summary>Places a link to another document.</summary>
        public RevitLinkInstance AddLink(Document linked)
        {
            var li = Add(new RevitLinkInstance(this, linked.Title + ".rvt") { Location = new Location(), linked = linked });
            linked.IsLinked = true;
            Adopt(linked);
            return li;
        }

        public DataStorage AddDataStorage(params Entity[] entities)
        {
            var s = Add(new DataStorage(this));
            s.entities.AddRange(entities);
            return s;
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
        public Parameter SetParam(string name, object value, ForgeTypeId spec = null)
        {
            var p = LookupParameter(name);
            if (p == null)
            {
                if (spec == null) spec = value is string ? SpecTypeId.String.Text : value is bool ? SpecTypeId.Boolean.YesNo : null;
                var st = spec != null ? Definition.StorageOf(spec)
                    : value is double || value is float ? StorageType.Double
                    : value is ElementId || value is Element ? StorageType.ElementId
                    : value is int || value is long || value is short ? StorageType.Integer : StorageType.String;
                ps.Add(p = new Parameter(this, new InternalDefinition(name, spec, GroupTypeId.Data, st) { id = Document.NewId() }, false));
            }
            if (p.IsComputed) throw new InvalidOperationException(name + " is computed by the model.");
            p.Put(value);
            return p;
        }
    }
}
