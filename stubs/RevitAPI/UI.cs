// Stands in for Revit 2024's RevitAPIUI: UIApplication, UIDocument, UIView, Selection, ExternalEvent,
// the add-in entry points (IExternalApplication, IExternalCommand, ExternalCommandData, Result,
// ElementSet), the ribbon (UIControlledApplication, RibbonPanel, PushButtonData, PushButton) and
// Autodesk.Revit.Attributes. Tests: new UIApplication(doc); ExternalEvent.RunPending(ui) runs raised events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }

        /// <summary>Test building: a session whose active document is doc.</summary>
        public UIApplication(Document doc) : this(doc.Application) { ActiveUIDocument = new UIDocument(doc); }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
    }

    public partial class UIDocument
    {
        readonly List<UIView> open = new List<UIView>();

        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Autodesk.Revit.UI.Selection.Selection(document);
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }

        /// <summary>Cannot change while a transaction is open; the view is opened if it was not.</summary>
        public View ActiveView
        {
            get { return Document.ActiveView; }
            set
            {
                if (value == null || value.Document != Document) throw new ArgumentException("The view is not a view of this document.");
                if (Document.IsModifiable) throw new InvalidOperationException("The active view cannot be changed while a transaction is open.");
                Document.ActiveView = value;
                if (!open.Any(v => v.ViewId == value.Id)) open.Add(new UIView(value.Id));
            }
        }

        /// <summary>The ids of the last ShowElements call (in Revit: zoomed to in a view).</summary>
        public IList<ElementId> Shown { get; private set; } = new List<ElementId>();

        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds.Count == 0 || elementIds.Any(id => Document.GetElement(id) == null))
                throw new ArgumentException("No element to show, or an id is not an element of the document.");
            Shown = elementIds.ToList();
        }

        /// <summary>The active view is always open.</summary>
        public IList<UIView> GetOpenUIViews()
        {
            var a = Document.ActiveView;
            if (a != null && !open.Any(v => v.ViewId == a.Id)) open.Add(new UIView(a.Id));
            return open.ToList();
        }
    }

    public partial class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }

        /// <summary>Corners of the last zoom rectangle; null after ZoomToFit.</summary>
        public XYZ[] Zoom { get; private set; }

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { Zoom = new[] { viewCorner1, viewCorner2 }; }
        public void ZoomToFit() { Zoom = null; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Raise() queues the handler; Revit runs it when idle — here ExternalEvent.RunPending(ui) does.</summary>
    public partial class ExternalEvent : IDisposable
    {
        static readonly List<ExternalEvent> raised = new List<ExternalEvent>();
        readonly IExternalEventHandler handler;

        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }

        public ExternalEventRequest Raise()
        {
            lock (raised)
            {
                if (raised.Contains(this)) return ExternalEventRequest.Pending;
                raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public bool IsPending { get { lock (raised) return raised.Contains(this); } }

        /// <summary>Test building: runs every raised handler once, as Revit does when idle. Returns how many ran.</summary>
        public static int RunPending(UIApplication app)
        {
            List<ExternalEvent> now;
            lock (raised) { now = raised.ToList(); raised.Clear(); }
            foreach (var e in now) e.handler.Execute(app);
            return now.Count;
        }

        public void Dispose() { lock (raised) raised.Remove(this); }
    }

    // ---- add-in entry points ----

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public partial class ExternalCommandData
    {
        /// <summary>Test building.</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public partial class ElementSet : IEnumerable
    {
        readonly List<Element> items = new List<Element>();
        public ElementSet() { }
        public bool Insert(Element element) { if (items.Contains(element)) return false; items.Add(element); return true; }
        public int Size { get { return items.Count; } }
        public bool IsEmpty { get { return items.Count == 0; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    // ---- ribbon ----

    /// <summary>What Revit hands an add-in at startup. Panels made without a tab go to the Add-Ins tab.</summary>
    public partial class UIControlledApplication
    {
        const string AddIns = "Add-Ins";
        readonly List<string> tabs = new List<string>();
        readonly List<KeyValuePair<string, RibbonPanel>> panels = new List<KeyValuePair<string, RibbonPanel>>();

        /// <summary>Test building.</summary>
        public UIControlledApplication() { ControlledApplication = new Autodesk.Revit.ApplicationServices.ControlledApplication(); }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName) || tabName == AddIns || tabs.Contains(tabName)) throw new ArgumentException("The tab «" + tabName + "» already exists.");
            tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string panelName) { return Panel(AddIns, panelName); }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!tabs.Contains(tabName)) throw new ArgumentException("There is no tab «" + tabName + "».");
            return Panel(tabName, panelName);
        }

        RibbonPanel Panel(string tab, string name)
        {
            if (panels.Any(p => p.Key == tab && p.Value.Name == name)) throw new ArgumentException("The panel «" + name + "» already exists.");
            var p = new RibbonPanel(name);
            panels.Add(new KeyValuePair<string, RibbonPanel>(tab, p));
            return p;
        }

        public List<RibbonPanel> GetRibbonPanels() { return GetRibbonPanels(AddIns); }
        public List<RibbonPanel> GetRibbonPanels(string tabName) { return panels.Where(p => p.Key == tabName).Select(p => p.Value).ToList(); }
    }

    public partial class RibbonPanel
    {
        readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (items.Any(i => i.Name == itemData.Name)) throw new ArgumentException("The panel already has an item «" + itemData.Name + "».");
            var b = itemData as PushButtonData;
            if (b == null) throw new ArgumentException("Only push buttons are supported.");
            var item = new PushButton(b);
            items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() { return items.ToList(); }
    }

    public abstract partial class RibbonItemData
    {
        internal RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public partial class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public abstract partial class RibbonItem
    {
        internal RibbonItem(string name, string text, string toolTip) { Name = name; ItemText = text; ToolTip = toolTip; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public partial class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData d) : base(d.Name, d.Text, d.ToolTip) { ClassName = d.ClassName; AssemblyName = d.AssemblyName; }
        public string ClassName { get; }
        public string AssemblyName { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>The user's selection in a document: element ids, or references (e.g. into links).</summary>
    public partial class Selection
    {
        readonly Document doc;
        List<ElementId> ids = new List<ElementId>();
        List<Reference> refs = new List<Reference>();

        internal Selection(Document doc) { this.doc = doc; }

        public ICollection<ElementId> GetElementIds() { return ids.ToList(); }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            ids = elementIds.Where(i => doc.GetElement(i) != null).Distinct().ToList();
            refs = ids.Select(i => new Reference(doc.GetElement(i))).ToList();
        }

        /// <summary>A link reference selects the link instance among the element ids.</summary>
        public void SetReferences(IList<Reference> references)
        {
            refs = references.ToList();
            ids = refs.Select(r => r.ElementId).Distinct().ToList();
        }

        public IList<Reference> GetReferences() { return refs.ToList(); }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class ControlledApplication
    {
        internal ControlledApplication() { }
        public string VersionNumber { get { return "2024"; } }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}
