// Stands in for Revit 2024: namespaces that the add-in imports but whose types it does not use.
namespace Autodesk.Revit.DB.Structure { public enum StructuralType { } }
namespace Autodesk.Revit.DB.IFC { public partial class ExporterIFC { } }
