/*
 * Static helpers over the Revit API. They convert element ids to and from long values, resolve
 * BuiltInParameter and BuiltInCategory members from their names, convert internal values to SI
 * units by spec type, bind parameter definitions into a document with a fallback overload, and set
 * the selection from references. Name lookups are cached in shared dictionaries guarded by locks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IxtaTix
{
    public static class Rvt
    {
        // ---- ElementId ----
        public static long Id(ElementId id) => id.Value;
        public static long Id(Element e) => Id(e.Id);
        public static ElementId EId(long n) => new ElementId(n);

        // ---- BuiltIn* по имени (чтение XML из других версий Revit) ----
        static readonly Dictionary<string, BuiltInParameter?> bipCache = new Dictionary<string, BuiltInParameter?>();
        /// <summary>
        /// Failed lookups are cached as null as well, so repeated unknown names are not parsed
        /// again. Both caches are static and shared, hence the locks.
        /// </summary>
        static readonly Dictionary<string, BuiltInCategory?> bicCache = new Dictionary<string, BuiltInCategory?>();

        public static BuiltInParameter? Bip(string name)
        {
            lock (bipCache)
            {
                if (!bipCache.TryGetValue(name, out var v))
                {
                    // Enum.TryParse also succeeds on numeric strings. The IsDefined check rejects
                    // numbers that match no member, so only real member names or values resolve.
                    v = Enum.TryParse(name, out BuiltInParameter b) && Enum.IsDefined(typeof(BuiltInParameter), b) ? (BuiltInParameter?)b : null;
                    bipCache[name] = v;
                }
                return v;
            }
        }

        public static BuiltInCategory? Bic(string name)
        {
            lock (bicCache)
            {
                if (!bicCache.TryGetValue(name, out var v))
                {
                    v = Enum.TryParse(name, out BuiltInCategory b) && Enum.IsDefined(typeof(BuiltInCategory), b) ? (BuiltInCategory?)b : null;
                    bicCache[name] = v;
                }
                return v;
            }
        }

        public static Parameter Param(Element el, string bipName)
        {
            var b = Bip(bipName);
            if (!b.HasValue || el == null) return null;
            // An unknown name, a null element or an exception from the lookup all give the same
            // null result.
            try { return el.get_Parameter(b.Value); } catch { return null; }
        }

        // ---- Единицы ----
        public static bool IsKind(Definition d, Kind k)
        {
            // Any exception from reading the data type counts as "not this kind". Every Kind
            // without its own case is compared against text.
            try
            {
                var t = d.GetDataType();
                switch (k)
                {
                    case Kind.Length: return t == SpecTypeId.Length;
                    case Kind.Area: return t == SpecTypeId.Area;
                    case Kind.Volume: return t == SpecTypeId.Volume;
                    case Kind.Angle: return t == SpecTypeId.Angle;
                    case Kind.YesNo: return t == SpecTypeId.Boolean.YesNo;
                    default: return t == SpecTypeId.String.Text;
                }
            }
            catch { return false; }
        }

        public static double ToSi(double v, Kind k)
        {
            // Any kind other than Angle, Volume or Area, including YesNo and Text, converts as a
            // length in meters.
            ForgeTypeId u =
                  k == Kind.Angle ? UnitTypeId.Degrees
                : k == Kind.Volume ? UnitTypeId.CubicMeters
                : k == Kind.Area ? UnitTypeId.SquareMeters
                : UnitTypeId.Meters;
            // Converts from Revit's internal units. For example, a length of 1 (one foot) becomes
            // 0.3048 meters.
            return UnitUtils.ConvertFromInternalUnits(v, u);
        }

        public static double ConvertDouble(Definition d, double v)
        {
            // The first matching kind wins, in the order Area, Length, Volume, Angle. Yes/No, text
            // and other types are returned unchanged, as is any value whose conversion throws.
            foreach (var k in new[] { Kind.Area, Kind.Length, Kind.Volume, Kind.Angle })
                if (IsKind(d, k))
                {
                    try { return ToSi(v, k); } catch { return v; }
                }
            return v;
        }

        // ---- Создание определения/параметра ----
        public static ExternalDefinitionCreationOptions TextDefinitionOptions(string name)
        {
            return new ExternalDefinitionCreationOptions(name, SpecTypeId.String.Text);
        }

        public static bool Insert(Document doc, Definition def, Binding binding, bool reinsert)
        {
            BindingMap map = doc.ParameterBindings;
            // New bindings go to the Data group. A reinsert tries to keep the definition's own
            // group and stays on Data if reading it throws.
            ForgeTypeId group = GroupTypeId.Data;
            if (reinsert)
            {
                try { group = def.GetGroupTypeId(); } catch { }
            }

            try
            {
                return reinsert
                    ? map.ReInsert(def, binding, group)
                    : map.Insert(def, binding, group);
            }
            catch
            {
                // If the overload that takes a group throws, the call is repeated without a group.
                // Exceptions from this second call reach the caller.
                return reinsert ? map.ReInsert(def, binding) : map.Insert(def, binding);
            }
        }

        // ---- Selection.SetReferences ----
        public static bool CanSelectLinked => true;

        public static void SelectReferences(UIDocument uidoc, IList<Reference> refs)
        {
            uidoc.Selection.SetReferences(refs);
        }

    }
}
