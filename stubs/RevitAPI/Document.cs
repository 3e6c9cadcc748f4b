// Stands in for Revit 2024: Document, Category, CategorySet, transactions, element collectors and
// filters, parameter bindings (BindingMap), ApplicationServices.Application, Creation.Application.
// Transactions are real: API changes outside an open transaction throw, RollBack (or disposing an
// uncommitted transaction/group) undoes them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        internal readonly string uidPrefix = Guid.NewGuid().ToString();
        internal readonly List<Element> elements = new List<Element>();
        readonly Dictionary<long, Element> byId = new Dictionary<long, Element>();
        readonly Dictionary<long, Category> cats = new Dictionary<long, Category>();
        internal readonly List<Workset> worksets = new List<Workset>();
        readonly List<ElementId> phases = new List<ElementId>();
        long nextId = 1000;
        readonly List<Action> journal = new List<Action>();
        internal Transaction tx;
        internal readonly List<TransactionGroup> groups = new List<TransactionGroup>();

        public string Title { get; }
        /// <summary>Empty for an unsaved document.</summary>
        public string PathName { get; } = "";
        public bool IsLinked { get; internal set; }
        public bool IsFamilyDocument { get; }
        /// <summary>A read-only document refuses transactions.</summary>
        public bool IsReadOnly { get; }
        public bool IsWorkshared { get; internal set; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; internal set; }
        public ProjectInfo ProjectInformation { get; private set; }
        public BindingMap ParameterBindings { get; private set; }
        /// <summary>True while a transaction is open.</summary>
        public bool IsModifiable { get { return tx != null; } }

        public Element GetElement(ElementId id)
        {
            Element e;
            return (object)id != null && byId.TryGetValue(id.Value, out e) ? e : null;
        }

        public WorksetTable GetWorksetTable() { return new WorksetTable(this); }

        // ---- model plumbing ----

        internal ElementId NewId() { return new ElementId(nextId++); }

        internal T Add<T>(T e) where T : Element
        {
            e.Id = NewId();
            elements.Add(e);
            byId[e.Id.Value] = e;
            if (e.Category != null) e.Computed(BuiltInParameter.ELEM_CATEGORY_PARAM, () => e.Category.Id, () => e.Category.Name);
            return e;
        }

        /// <summary>An element created through the API: needs a transaction, removed again on rollback.</summary>
        internal T Created<T>(T e) where T : Element
        {
            Changed(() => { elements.Remove(e); byId.Remove(e.Id.Value); });
            return Add(e);
        }

        internal Category Cat(BuiltInCategory bic)
        {
            Category c;
            if (!cats.TryGetValue((long)bic, out c)) cats[(long)bic] = c = new Category(bic);
            return c;
        }

        internal WorksetId DefaultWorkset() { return worksets.Count > 0 ? worksets[0].Id : WorksetId.InvalidWorksetId; }
        internal ElementId LastPhase() { return phases.Count > 0 ? phases[phases.Count - 1] : ElementId.InvalidElementId; }
        internal int PhaseIndex(ElementId id) { return phases.IndexOf(id); }
        internal void AddPhaseId(ElementId id) { phases.Add(id); }

        /// <summary>Records how to undo an API change; refuses the change outside a transaction.</summary>
        internal void Changed(Action undo)
        {
            if (tx == null) throw new InvalidOperationException("Modifying the document «" + Title + "» is forbidden: no transaction is open.");
            journal.Add(undo);
        }

        internal int Mark { get { return journal.Count; } }

        internal void UndoTo(int mark)
        {
            for (int i = journal.Count - 1; i >= mark; i--) journal[i]();
            journal.RemoveRange(mark, journal.Count - mark);
        }

        internal void ForgetIfClosed() { if (tx == null && groups.Count == 0) journal.Clear(); }

        /// <summary>Levels need a unique name; views a name unique among views of the same type.</summary>
        internal string NameClash(Element e, string name)
        {
            string clash = null;
            if (e is Level && elements.Any(x => x is Level && x != e && x.name == name)) clash = "Name must be unique: a level «" + name + "» exists.";
            ViewNameClash(e, name, ref clash);
            return clash;
        }

        partial void ViewNameClash(Element e, string name, ref string clash);
    }

    public partial class Category
    {
        internal Category(BuiltInCategory bic)
        {
            Id = new ElementId(bic);
            BuiltInCategory = bic;
            Name = BuiltIns.CategoryName(bic);
            AllowsBoundParameters = !BuiltIns.Refuses(bic);
        }

        public ElementId Id { get; }
        public string Name { get; }
        public bool AllowsBoundParameters { get; }
        public BuiltInCategory BuiltInCategory { get; }

        /// <summary>The category with this id (a BuiltInCategory value), or null.</summary>
        public static Category GetCategory(Document document, ElementId categoryId)
        {
            if ((object)categoryId == null || categoryId.Value == -1 || categoryId.Value < int.MinValue || categoryId.Value > int.MaxValue) return null;
            var bic = (BuiltInCategory)(int)categoryId.Value;
            return Enum.IsDefined(typeof(BuiltInCategory), bic) ? document.Cat(bic) : null;
        }
    }

    public partial class CategorySet : IEnumerable
    {
        readonly List<Category> items = new List<Category>();
        public CategorySet() { }
        public bool Insert(Category category)
        {
            if (category == null || Contains(category)) return false;
            items.Add(category);
            return true;
        }
        public bool Contains(Category category) { return category != null && items.Any(c => c.Id == category.Id); }
        public bool IsEmpty { get { return items.Count == 0; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }

    public partial class Transaction : IDisposable
    {
        readonly Document doc;
        TransactionStatus status = TransactionStatus.Uninitialized;
        int mark;

        /// <summary>
        /// The name is ignored in this stub; in Revit, Start throws when the transaction has no
        /// valid name.
        /// </summary>
        public Transaction(Document document, string name) { doc = document; }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started) throw new InvalidOperationException("The transaction has already started.");
            if (doc.tx != null) throw new InvalidOperationException("Another transaction is open in the document.");
            if (doc.IsLinked || doc.IsReadOnly) throw new InvalidOperationException("The document cannot be modified.");
            doc.tx = this;
            mark = doc.Mark;
            return status = TransactionStatus.Started;
        }

        /// <summary>
        /// Here Commit only closes the transaction. Revit also regenerates the model and runs
        /// failure handling, which can end with RolledBack instead of Committed.
        /// </summary>
        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            doc.tx = null;
            doc.ForgetIfClosed();
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            doc.UndoTo(mark);
            doc.tx = null;
            doc.ForgetIfClosed();
            return status = TransactionStatus.RolledBack;
        }

        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public partial class TransactionGroup : IDisposable
    {
        readonly Document doc;
        TransactionStatus status = TransactionStatus.Uninitialized;
        int mark;

        public TransactionGroup(Document document, string name) { doc = document; }
        public bool HasStarted() { return status == TransactionStatus.Started; }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started) throw new InvalidOperationException("The group has already started.");
            if (doc.tx != null) throw new InvalidOperationException("A group cannot start inside an open transaction.");
            doc.groups.Add(this);
            mark = doc.Mark;
            return status = TransactionStatus.Started;
        }

        /// <summary>Merges the committed transactions of the group into one.</summary>
        public TransactionStatus Assimilate() { Close(); doc.ForgetIfClosed(); return status = TransactionStatus.Committed; }

        /// <summary>Undoes every transaction committed in the group.</summary>
        public TransactionStatus RollBack()
        {
            Close();
            doc.UndoTo(mark);
            doc.ForgetIfClosed();
            return status = TransactionStatus.RolledBack;
        }

        void Close()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The group has not been started.");
            if (doc.tx != null) throw new InvalidOperationException("A transaction of the group is still open.");
            if (doc.groups.LastOrDefault() != this) throw new InvalidOperationException("An inner group is still open.");
            doc.groups.Remove(this);
        }

        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    // ---- collectors and filters ----

    public abstract partial class ElementFilter
    {
        internal ElementFilter() { }
        public abstract bool PassesFilter(Element element);
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<long> ids;
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { ids = new HashSet<long>(categoryIds.Select(i => i.Value)); }
        public override bool PassesFilter(Element element) { return element.Category != null && ids.Contains(element.Category.Id.Value); }
    }

    /// <summary>Filters are applied in order; reading a collector without any filter throws, as in Revit.</summary>
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document doc;
        readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();
        readonly View view;

        public FilteredElementCollector(Document document) { doc = document; }

        /// <summary>Elements visible in the view: not hidden in it, not owned by another view, not views.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            doc = document;
            view = document.GetElement(viewId) as View;
            if (view == null) throw new ArgumentException("viewId is not a view of the document.");
        }

        FilteredElementCollector Where(Func<Element, bool> f) { filters.Add(f); return this; }

        /// <summary>
        /// This stub accepts any type; Revit's OfClass throws for API-only subclasses such as Room,
        /// which must be collected by category or a dedicated filter.
        /// </summary>
        public FilteredElementCollector OfClass(Type type) { return Where(type.IsInstanceOfType); }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { return Where(e => e.Category != null && e.Category.Id.Value == (long)category); }
        public FilteredElementCollector WhereElementIsNotElementType() { return Where(e => !(e is ElementType)); }
        public FilteredElementCollector WherePasses(ElementFilter filter) { return Where(filter.PassesFilter); }

        IEnumerable<Element> Run()
        {
            if (filters.Count == 0) throw new InvalidOperationException("The collector does not have a filter applied.");
            var all = doc.elements.ToList();
            return all.Where(e => (view == null || view.Shows(e)) && filters.All(f => f(e)));
        }

        public IList<Element> ToElements() { return Run().ToList(); }
        public ICollection<ElementId> ToElementIds() { return Run().Select(e => e.Id).ToList(); }
        public int GetElementCount() { return Run().Count(); }
        public IEnumerator<Element> GetEnumerator() { return Run().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    // ---- parameter bindings ----

    public abstract partial class Binding
    {
        internal Binding() { }
    }

    public abstract partial class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categorySet) : base(categorySet) { }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categorySet) : base(categorySet) { }
    }

    /// <summary>The document's project and shared parameters with their bindings, in insertion order.</summary>
    public partial class BindingMap
    {
        readonly Document doc;
        internal readonly List<KeyValuePair<InternalDefinition, Binding>> entries = new List<KeyValuePair<InternalDefinition, Binding>>();

        internal BindingMap(Document doc) { this.doc = doc; }

        int Find(Definition d)
        {
            var ext = d as ExternalDefinition;
            return entries.FindIndex(kv => kv.Key == d || (ext != null && kv.Key.guid == ext.GUID));
        }

        static bool Usable(Binding b) { var eb = b as ElementBinding; return eb != null && !eb.Categories.IsEmpty; }

        public bool Insert(Definition key, Binding item) { return Insert(key, item, GroupTypeId.Data); }

        /// <summary>False when the binding has no categories or a parameter of that name is already bound.</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (!Usable(item) || Find(key) >= 0 || entries.Any(kv => kv.Key.Name == key.Name)) return false;
            var d = key as InternalDefinition;
            if (d == null)
            {
                var ext = (ExternalDefinition)key;
                d = new InternalDefinition(ext.Name, ext.GetDataType(), groupTypeId, Definition.StorageOf(ext.GetDataType())) { guid = ext.GUID, id = doc.NewId() };
            }
            var kvp = new KeyValuePair<InternalDefinition, Binding>(d, item);
            doc.Changed(() => entries.Remove(kvp));
            entries.Add(kvp);
            return true;
        }

        public bool ReInsert(Definition key, Binding item) { return ReInsert(key, item, GroupTypeId.Data); }

        /// <summary>Replaces the binding of a bound parameter (inserts an unbound one).</summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            int i = Find(key);
            if (i < 0) return Insert(key, item, groupTypeId);
            if (!Usable(item)) return false;
            var old = entries[i];
            doc.Changed(() => entries[i] = old);
            entries[i] = new KeyValuePair<InternalDefinition, Binding>(old.Key, item);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() { return new DefinitionBindingMapIterator(entries.ToList()); }
    }

    public partial class DefinitionBindingMapIterator
    {
        readonly List<KeyValuePair<InternalDefinition, Binding>> items;
        int pos = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<InternalDefinition, Binding>> items) { this.items = items; }
        public void Reset() { pos = -1; }
        public bool MoveNext() { return ++pos < items.Count; }
        public Definition Key { get { return items[pos].Key; } }
        public object Current { get { return items[pos].Value; } }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    /// <summary>The Revit session: open documents (links included), version, shared parameter file.</summary>
    public partial class Application
    {
        public Application() { }
        public DocumentSet Documents { get; } = new DocumentSet();
        /// <summary>
        /// This stub always returns "2024"; Revit reports the version of the running session.
        /// </summary>
        public string VersionNumber { get { return "2024"; } }
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
    }

    public partial class DocumentSet : IEnumerable
    {
        internal readonly List<Document> items = new List<Document>();
        public IEnumerator GetEnumerator() { return items.ToList().GetEnumerator(); }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        internal Application() { }
        public CategorySet NewCategorySet() { return new CategorySet(); }
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) { return new InstanceBinding(categorySet); }
    }
}
