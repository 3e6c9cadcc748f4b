/*
 * Holds the per-type IFC data that ResolveIfcClass caches for each type id.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace IxtaTix
{
    public static partial class Extract
    {
        sealed class TypeInfo
        {
            public string Cls = "", Sfx = "", Pt = "", Flag = "";
        }
    }
}
