// Stands in for Revit 2024: Revit links (RevitLinkInstance, RevitLinkType) and Reference.
using System;

namespace Autodesk.Revit.DB
{
    public partial class RevitLinkType : ElementType
    {
        internal RevitLinkType(Document doc, string name) : base(doc, doc.Cat(BuiltInCategory.OST_RvtLinks), name, "Linked Revit Model") { CreatedPhaseId = ElementId.InvalidElementId; }
    }

    public partial class RevitLinkInstance : Element
    {
        internal Document linked;
        internal Transform transform;

        internal RevitLinkInstance(Document doc, string name) : base(doc, doc.Cat(BuiltInCategory.OST_RvtLinks), name) { }

        /// <summary>The linked document; null when the link is not loaded.</summary>
        public Document GetLinkDocument() { return linked; }
        public Transform GetTotalTransform() { return transform ?? Transform.Identity; }
    }

    public partial class Reference
    {
        readonly Document doc;
        Reference(Document doc, ElementId id, ElementId linked) { this.doc = doc; ElementId = id; LinkedElementId = linked; }

        public Reference(Element element) : this(element.Document, element.Id, ElementId.InvalidElementId) { }

        /// <summary>The element in the host: the link instance for a link reference.</summary>
        public ElementId ElementId { get; }
        /// <summary>The element inside the linked document, InvalidElementId for a host reference.</summary>
        public ElementId LinkedElementId { get; }

        /// <summary>A reference to this element of a linked document, as seen through the link instance.</summary>
        public Reference CreateLinkReference(RevitLinkInstance linkInstance)
        {
            if (linkInstance.GetLinkDocument() != doc || LinkedElementId != ElementId.InvalidElementId)
                throw new ArgumentException("The reference is not of an element of this link's document.");
            return new Reference(linkInstance.Document, linkInstance.Id, ElementId);
        }
    }
}
