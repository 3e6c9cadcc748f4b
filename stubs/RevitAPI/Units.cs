// Stands in for Revit 2024: ForgeTypeId, SpecTypeId, UnitTypeId, GroupTypeId, UnitUtils.
// Internal units are Revit's: feet, square feet, cubic feet, radians.
using System;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId
    {
        public ForgeTypeId() { TypeId = ""; }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() { return TypeId.Length == 0; }

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b)
        {
            if (ReferenceEquals(a, b)) return true;
            if ((object)a == null || (object)b == null) return false;
            return a.TypeId == b.TypeId;
        }
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) { return !(a == b); }
        public override bool Equals(object o) { return this == o as ForgeTypeId; }
        public override int GetHashCode() { return TypeId.GetHashCode(); }
        public override string ToString() { return TypeId; }
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle");
        public static partial class Boolean { public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:bool"); }
        public static partial class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:string"); }
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees");
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data");
    }

    public static partial class UnitUtils
    {
        static double Factor(ForgeTypeId unit)
        {
            if (unit == UnitTypeId.Meters) return 0.3048;
            if (unit == UnitTypeId.SquareMeters) return 0.3048 * 0.3048;
            if (unit == UnitTypeId.CubicMeters) return 0.3048 * 0.3048 * 0.3048;
            if (unit == UnitTypeId.Degrees) return 180.0 / Math.PI;
            throw new ArgumentException("Unknown unit: " + unit);
        }

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) { return value * Factor(unitTypeId); }
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) { return value / Factor(unitTypeId); }
    }
}
