// Stands in for Revit 2024: Revit links (RevitLinkInstance) and Reference.
using System;

namespace Autodesk.Revit.DB
{
    public partial class RevitLinkInstance : Element
    {
        internal Document linked;

        internal RevitLinkInstance(Document doc, string name) : base(doc, doc.Cat(BuiltInCategory.OST_RvtLinks), name) { }

        /// <summary>The linked document; null when the link is not loaded.</summary>
        public Document GetLinkDocument() { return linked; }
        public Transform GetTotalTransform() { return Transform.Identity; }
    }

    public partial class Reference
    {
        readonly Document doc;
        // the element inside the linked document, InvalidElementId for a host reference
        readonly ElementId linkedId;
        Reference(Document doc, ElementId id, ElementId linked) { this.doc = doc; ElementId = id; linkedId = linked; }

        public Reference(Element element) : this(element.Document, element.Id, ElementId.InvalidElementId) { }

        /// <summary>The element in the host: the link instance for a link reference.</summary>
        public ElementId ElementId { get; }

        /// <summary>A reference to this element of a linked document, as seen through the link instance.</summary>
        public Reference CreateLinkReference(RevitLinkInstance linkInstance)
        {
            if (linkInstance.GetLinkDocument() != doc || linkedId != ElementId.InvalidElementId)
                throw new ArgumentException("The reference is not of an element of this link's document.");
            return new Reference(linkInstance.Document, linkInstance.Id, ElementId);
        }
    }
}
