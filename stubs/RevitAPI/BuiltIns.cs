// Stands in for Revit 2024: BuiltInParameter, BuiltInCategory and StorageType.
// The names are the ones the add-in uses (literally or looked up by string). Numbers: OST_Rooms
// keeps Revit's -2000160 (the add-in casts that literal); every other number is this stand-in's
// own, distinct and negative. A category's Id equals (long) of its BuiltInCategory.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// This stub has no StorageType.None, which Revit defines as 0 for parameters that store no
    /// value.
    /// </summary>
    public enum StorageType { Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ELEM_CATEGORY_PARAM = -1100100, ELEM_CATEGORY_PARAM_MT, ELEM_FAMILY_PARAM, ELEM_TYPE_PARAM,
        ELEM_FAMILY_AND_TYPE_PARAM, ALL_MODEL_TYPE_NAME, ALL_MODEL_MARK, ALL_MODEL_DESCRIPTION,
        UNIFORMAT_CODE, PROJECT_NAME,
        IFC_EXPORT_ELEMENT_AS, IFC_EXPORT_ELEMENT_TYPE_AS, IFC_EXPORT_ELEMENT, IFC_EXPORT_ELEMENT_TYPE,
        IFC_EXPORT_PREDEFINEDTYPE, IFC_EXPORT_PREDEFINEDTYPE_TYPE, IFC_GUID, IFC_NAME,
        LEVEL_IS_BUILDING_STORY, ROOM_NUMBER, ROOM_NAME,
        SCHEDULE_LEVEL_PARAM, LEVEL_PARAM, FAMILY_LEVEL_PARAM, STAIRS_BASE_LEVEL_PARAM,
        ROOF_BASE_LEVEL_PARAM, ROOF_CONSTRAINT_LEVEL_PARAM, STAIRS_RAILING_BASE_LEVEL_PARAM,
        FAMILY_BASE_LEVEL_PARAM, INSTANCE_REFERENCE_LEVEL_PARAM, RBS_START_LEVEL_PARAM,
    }

    public enum BuiltInCategory
    {
        OST_Rooms = -2000160,
        OST_MEPSpaces = -2100100, OST_Areas, OST_Walls, OST_Floors, OST_Roofs, OST_Ceilings, OST_Doors, OST_Windows,
        OST_Columns, OST_StructuralColumns, OST_StructuralFraming, OST_StructuralFoundation,
        OST_Stairs, OST_StairsRailing, OST_Ramps, OST_Railings, OST_CurtainWallPanels, OST_CurtainWallMullions,
        OST_GenericModel, OST_Furniture, OST_FurnitureSystems, OST_Casework,
        OST_Site, OST_Topography, OST_Toposolid, OST_Planting, OST_Parking, OST_Entourage, OST_Mass,
        OST_PlumbingFixtures, OST_LightingFixtures, OST_ElectricalEquipment, OST_ElectricalFixtures, OST_MechanicalEquipment,
        OST_PipeCurves, OST_PipeFitting, OST_PipeAccessory, OST_DuctCurves, OST_DuctFitting, OST_DuctTerminal, OST_DuctAccessory,
        OST_CableTray, OST_Conduit, OST_StructuralStiffener, OST_Rebar,
        OST_Roads, OST_SiteProperty, OST_SitePropertyLineSegment, OST_BuildingPad, OST_HardscapeComponents, OST_SiteSurface,
        // not model categories
        OST_RvtLinks, OST_VolumeOfInterest, OST_Levels, OST_Grids, OST_ProjectInformation, OST_Sheets, OST_Views, OST_AreaSchemes,
        OST_Cameras, OST_Materials, OST_IOSModelGroups, OST_ProjectBasePoint, OST_SharedBasePoint,
    }

    /// <summary>What the stand-in knows of a built-in parameter or category: display name, storage, spec.</summary>
    internal static class BuiltIns
    {
        internal class PInfo
        {
            public string Name; public StorageType Storage; public ForgeTypeId Spec; public bool ReadOnly; public string[] Labels;
        }

        static readonly Dictionary<BuiltInParameter, PInfo> bip = new Dictionary<BuiltInParameter, PInfo>();
        static readonly Dictionary<BuiltInParameter, InternalDefinition> defs = new Dictionary<BuiltInParameter, InternalDefinition>();

        static void P(BuiltInParameter b, string name, StorageType st, ForgeTypeId spec = null, bool ro = false, string[] labels = null)
        {
            bip[b] = new PInfo { Name = name, Storage = st, Spec = spec, ReadOnly = ro, Labels = labels };
        }

        static BuiltIns()
        {
            var S = StorageType.String; var I = StorageType.Integer; var E = StorageType.ElementId;
            var export = new[] { "By Type", "Export", "Don't Export" };
            P(BuiltInParameter.ELEM_CATEGORY_PARAM, "Category", E, null, true);
            P(BuiltInParameter.ELEM_CATEGORY_PARAM_MT, "Category", E, null, true);
            P(BuiltInParameter.ELEM_FAMILY_PARAM, "Family", E, null, true);
            P(BuiltInParameter.ELEM_TYPE_PARAM, "Type", E, null, true);
            P(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "Family and Type", E, null, true);
            P(BuiltInParameter.ALL_MODEL_TYPE_NAME, "Type Name", S, SpecTypeId.String.Text, true);
            P(BuiltInParameter.ALL_MODEL_MARK, "Mark", S, SpecTypeId.String.Text);
            P(BuiltInParameter.ALL_MODEL_DESCRIPTION, "Description", S, SpecTypeId.String.Text);
            P(BuiltInParameter.UNIFORMAT_CODE, "Assembly Code", S, SpecTypeId.String.Text);
            P(BuiltInParameter.PROJECT_NAME, "Project Name", S, SpecTypeId.String.Text);
            P(BuiltInParameter.IFC_EXPORT_ELEMENT_AS, "Export to IFC As", S, SpecTypeId.String.Text);
            P(BuiltInParameter.IFC_EXPORT_ELEMENT_TYPE_AS, "Export Type to IFC As", S, SpecTypeId.String.Text);
            P(BuiltInParameter.IFC_EXPORT_ELEMENT, "Export to IFC", I, null, false, export);
            P(BuiltInParameter.IFC_EXPORT_ELEMENT_TYPE, "Export Type to IFC", I, null, false, export);
            P(BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE, "IFC Predefined Type", S, SpecTypeId.String.Text);
            P(BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE_TYPE, "Type IFC Predefined Type", S, SpecTypeId.String.Text);
            P(BuiltInParameter.IFC_GUID, "IfcGUID", S, SpecTypeId.String.Text);
            P(BuiltInParameter.IFC_NAME, "IFC Name", S, SpecTypeId.String.Text);
            P(BuiltInParameter.LEVEL_IS_BUILDING_STORY, "Building Story", I, SpecTypeId.Boolean.YesNo);
            P(BuiltInParameter.ROOM_NUMBER, "Number", S, SpecTypeId.String.Text);
            P(BuiltInParameter.ROOM_NAME, "Name", S, SpecTypeId.String.Text);
            foreach (var b in new[] { BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.LEVEL_PARAM, BuiltInParameter.FAMILY_LEVEL_PARAM,
                                      BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM })
                P(b, "Level", E);
            foreach (var b in new[] { BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, BuiltInParameter.ROOF_BASE_LEVEL_PARAM,
                                      BuiltInParameter.ROOF_CONSTRAINT_LEVEL_PARAM, BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM,
                                      BuiltInParameter.RBS_START_LEVEL_PARAM })
                P(b, "Base Level", E);
        }

        internal static PInfo Info(BuiltInParameter b)
        {
            PInfo i;
            // Here a parameter missing from the table gets its enum name as its display name and
            // String storage; in Revit every built-in parameter has its own label and storage
            // type.
            return bip.TryGetValue(b, out i) ? i : new PInfo { Name = b.ToString(), Storage = StorageType.String, Spec = SpecTypeId.String.Text };
        }

        /// <summary>One definition per built-in parameter, shared by all documents.</summary>
        internal static InternalDefinition Def(BuiltInParameter b)
        {
            lock (defs)
            {
                InternalDefinition d;
                if (!defs.TryGetValue(b, out d))
                {
                    var i = Info(b);
                    defs[b] = d = new InternalDefinition(i.Name, i.Spec, GroupTypeId.Data, i.Storage) { bip = b, id = new ElementId((long)b), labels = i.Labels };
                }
                return d;
            }
        }

        /// <summary>Category display name from the enum name: OST_StructuralColumns → "Structural Columns".</summary>
        internal static string CategoryName(BuiltInCategory c)
        {
            // Names are built from the enum name and are not localized, so some differ from
            // Revit's own. OST_MEPSpaces gives "MEPSpaces" and OST_IOSModelGroups gives "IOSModel
            // Groups", where Revit shows "Spaces" and "Model Groups".
            return Regex.Replace(c.ToString().Substring(4), "(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>Model categories (rooms and the ones before OST_RvtLinks in the enum) can be scheduled.</summary>
        internal static bool IsModel(BuiltInCategory c)
        {
            return c == BuiltInCategory.OST_Rooms || (int)c < (int)BuiltInCategory.OST_RvtLinks;
        }

        /// <summary>Categories that cannot take project parameters.</summary>
        internal static bool Refuses(BuiltInCategory c)
        {
            switch (c)
            {
                case BuiltInCategory.OST_RvtLinks: case BuiltInCategory.OST_VolumeOfInterest: case BuiltInCategory.OST_AreaSchemes:
                case BuiltInCategory.OST_Cameras: case BuiltInCategory.OST_IOSModelGroups:
                case BuiltInCategory.OST_ProjectBasePoint: case BuiltInCategory.OST_SharedBasePoint:
                    return true;
            }
            return false;
        }
    }
}
