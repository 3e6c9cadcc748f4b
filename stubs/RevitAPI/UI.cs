// Stands in for Revit 2024's RevitAPIUI: UIApplication, UIDocument, UIView, Selection, ExternalEvent,
// the add-in entry points (IExternalApplication, IExternalCommand, ExternalCommandData, Result,
// ElementSet), the ribbon (UIControlledApplication, RibbonPanel, PushButtonData, PushButton) and
// Autodesk.Revit.Attributes. Tests: new UIApplication(doc). The stand-in draws nothing: ShowElements
// only checks its ids, zooming does nothing.
using System;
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
        /// <summary>
        /// The setter is public here, unlike Revit, where ActiveUIDocument is read-only and follows
        /// the document the user activates.
        /// </summary>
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

        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds.Count == 0 || elementIds.Any(id => Document.GetElement(id) == null))
                throw new ArgumentException("No element to show, or an id is not an element of the document.");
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
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { }
        public void ZoomToFit() { }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending }

    /// <summary>Raise() queues the handler for Revit to run when idle; the stand-in never runs it.</summary>
    public partial class ExternalEvent
    {
        static readonly List<ExternalEvent> raised = new List<ExternalEvent>();
        readonly IExternalEventHandler handler;

        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }

        public ExternalEventRequest Raise()
        {
            lock (raised)
            {
                // Nothing ever takes an event out of this list, so after the first Raise every
                // later call returns Pending; in Revit the handler runs once Revit is idle, and
                // the event can then be accepted again.
                if (raised.Contains(this)) return ExternalEventRequest.Pending;
                raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }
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
        internal ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public partial class ElementSet
    {
    }

    // ---- ribbon ----

    /// <summary>What Revit hands an add-in at startup. The add-in's panels go to the Add-Ins tab.</summary>
    public partial class UIControlledApplication
    {
        readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        /// <summary>Test building.</summary>
        public UIControlledApplication() { }

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            if (panels.Any(p => p.Name == panelName)) throw new ArgumentException("The panel «" + panelName + "» already exists.");
            var p = new RibbonPanel(panelName);
            panels.Add(p);
            return p;
        }

        public List<RibbonPanel> GetRibbonPanels() { return panels.ToList(); }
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
            // Revit's AddItem also takes other item data, such as pulldown and split buttons; this
            // stub accepts only PushButtonData.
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
    }

    public partial class PushButtonData : RibbonItemData
    {
        /// <summary>
        /// assemblyName is ignored and kept nowhere, unlike Revit, whose PushButtonData stores it
        /// as AssemblyName.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; ClassName = className;
        }
        public string Text { get; set; }
        public string ClassName { get; set; }
    }

    public abstract partial class RibbonItem
    {
        internal RibbonItem(string name, string text) { Name = name; ItemText = text; }
        public string Name { get; }
        public string ItemText { get; set; }
    }

    public partial class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData d) : base(d.Name, d.Text) { ClassName = d.ClassName; }
        public string ClassName { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>The user's selection in a document: element ids, or references (e.g. into links).</summary>
    public partial class Selection
    {
        readonly Document doc;
        List<ElementId> ids = new List<ElementId>();

        internal Selection(Document doc) { this.doc = doc; }

        public ICollection<ElementId> GetElementIds() { return ids.ToList(); }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            ids = elementIds.Where(i => doc.GetElement(i) != null).Distinct().ToList();
        }

        /// <summary>A link reference selects the link instance among the element ids.</summary>
        public void SetReferences(IList<Reference> references)
        {
            ids = references.Select(r => r.ElementId).Distinct().ToList();
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode argument is dropped, unlike Revit, whose attribute keeps it in its Mode
        /// property.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }
}
