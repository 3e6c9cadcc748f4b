/*
 * buildingSMART IDS 1.0: Load reads a file into IdsFile (specs, facets, values), Run checks the
 * El records of the models paired with each file and fills a RunResult the way Agr2026.Run and
 * QualityRules.Run do. Messages start with the words ErrDetail.KindOf sorts by, and a property
 * names the Revit parameter it comes from (Model.Mapping, El.Miss) as Agr2026.MissingText does.
 * partOf and any other facet the checker cannot evaluate is listed in IdsSpec.Unsupported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace IxtaTix
{
    // Один загруженный файл IDS.
    public class IdsFile
    {
        public string Label = "", Title = "";
        public List<IdsSpec> Specs = new List<IdsSpec>();

        /// <summary>Что нужно выгрузить для всех спецификаций файла.</summary>
        public Needs GetNeeds()
        {
            // Classes starts as an empty set and becomes null (any class) as soon as one spec
            // cannot be narrowed. Once it is null it stays null, because later specs only union
            // into a non-null set. Example: spec A with entity IFCWALL plus spec B with no entity
            // facet gives null; spec A alone gives {"IFCWALL"}.
            var n = new Needs { Classes = new HashSet<string>() };
            foreach (var s in Specs)
            {
                // Only applicability entity facets narrow the export; an entity facet among the
                // requirements adds no class here.
                var ents = s.Applicability.Where(f => f.Kind == "entity").ToList();
                // A spec without an entity facet, or with a pattern for it, applies to any class.
                if (ents.Count == 0 || ents.Any(f => f.Name.Values() == null)) n.Classes = null;
                else if (n.Classes != null)
                    foreach (var f in ents) n.Classes.UnionWith(f.Name.Values().Select(c => c.ToUpperInvariant()));
                // The flags look at both applicability and requirement facets, since either kind
                // reads materials, classifications or GlobalId from the element.
                foreach (var f in s.Applicability.Concat(s.Requirements))
                {
                    if (f.Kind == "material") n.Material = true;
                    if (f.Kind == "classification") n.Classification = true;
                    // Test checks the literal "GlobalId" against the facet name, so a pattern or
                    // enumeration that accepts it also sets Guid.
                    if (f.Kind == "attribute" && f.Name.Test("GlobalId")) n.Guid = true;
                }
            }
            return n;
        }
    }

    // Что спецификациям нужно от выгрузки: классы (null — любые), материалы, классификация, GlobalId.
    public class Needs
    {
        /// <summary>
        /// Upper-case entity names taken from simple values or closed enumerations; null means the
        /// export cannot be limited by class.
        /// </summary>
        public HashSet<string> Classes;
        public bool Material, Classification, Guid;
    }

    // Одна спецификация IDS.
    public class IdsSpec
    {
        /// <summary>
        /// Load trims Name and replaces an empty one with a numbered default; Description and
        /// Instructions are kept as written.
        /// </summary>
        public string Name = "", Description = "", Instructions = "";
        // minOccurs ≥ 1 — обязательна; maxOccurs = 0 — подходящих элементов быть не должно
        public bool Mandatory, Prohibited;
        /// <summary>
        /// Facets keep document order; Applies and Check walk them in that order, so an element's
        /// messages follow it.
        /// </summary>
        public List<IdsFacet> Applicability = new List<IdsFacet>(), Requirements = new List<IdsFacet>();
        // facets the checker cannot evaluate, e.g. "partOf (требования)"
        public List<string> Unsupported = new List<string>();
    }

    // Один фасет: entity, attribute, property, classification, material.
    public class IdsFacet
    {
        /// <summary>
        /// Kind is the XML local name; ReadFacets stores only the five kinds handled in its switch,
        /// and any other kind goes to IdsSpec.Unsupported instead.
        /// </summary>
        public string Kind = "";
        // entity: Name, Predefined; attribute: Name, Value; property: Pset, Name (baseName), Value;
        // classification: System, Value; material: Value
        public IdsValue Name, Predefined, Pset, Value, System;
        /// <summary>
        /// Load upper-cases DataType, and an empty DataType means no type check. The checks treat
        /// "prohibited" and "optional" specially and any other cardinality string as required.
        /// </summary>
        public string DataType = "", Cardinality = "required";
    }

    // Значение IDS: simpleValue или xs:restriction.
    public class IdsValue
    {
        /// <summary>
        /// Non-null means an exact simpleValue; Val fills either Simple or the restriction members,
        /// not both.
        /// </summary>
        public string Simple;
        /// <summary>
        /// All restriction kinds combine with AND in Test, while the values within Enum, and the
        /// patterns within Rx, are alternatives to each other.
        /// </summary>
        public List<string> Enum = new List<string>();
        // XSD patterns (whole-value match) and their compiled form
        public List<string> Patterns = new List<string>();
        /// <summary>
        /// Compiled, anchored forms of Patterns, filled in the same order; Test uses Rx and
        /// ToString uses the raw Patterns.
        /// </summary>
        internal List<Regex> Rx = new List<Regex>();
        /// <summary>
        /// Parsed with the invariant culture; Test compares inclusive bounds with a tolerance and
        /// exclusive bounds exactly.
        /// </summary>
        public double? MinIn, MaxIn, MinEx, MaxEx;
        /// <summary>
        /// Lengths count the characters of the Ids.Text form of the value.
        /// </summary>
        public int? Length, MinLength, MaxLength;

        /// <summary>The exact values this accepts, or null when it is open (pattern, bounds).</summary>
        public List<string> Values()
        {
            // A single simpleValue is a closed list of one value.
            if (Simple != null) return new List<string> { Simple };
            // An enumeration counts as a closed list only when no pattern or numeric bound narrows
            // it further; length limits are not looked at here.
            if (Enum.Count > 0 && Patterns.Count == 0 && MinIn == null && MaxIn == null && MinEx == null && MaxEx == null) return Enum;
            return null;
        }

        public bool Test(object v)
        {
            // A null value matches no restriction, not even an empty one.
            if (v == null) return false;
            string s = Ids.Text(v);
            // Num also parses strings, so a text value such as "2,5" can still satisfy numeric
            // bounds.
            double? num = Ids.Num(v);
            if (Simple != null && !Same(v, s, num, Simple)) return false;
            if (Enum.Count > 0 && !Enum.Any(e => Same(v, s, num, e))) return false;
            // The regexes run on the text form, so a double 2.5 is matched as "2.5".
            if (Rx.Count > 0 && !Rx.Any(p => p.IsMatch(s))) return false;
            if (MinIn != null || MaxIn != null || MinEx != null || MaxEx != null)
            {
                // Any bound needs a number: a text value that does not parse fails, e.g. "abc"
                // against minInclusive 0.
                if (num == null) return false;
                double d = num.Value;
                // Inclusive bounds get the tolerance. Example: maxInclusive 3000 gives Eps =
                // 0.003, so 3000.002 passes and 3000.004 fails.
                if (MinIn != null && d < MinIn.Value - Eps(MinIn.Value)) return false;
                if (MaxIn != null && d > MaxIn.Value + Eps(MaxIn.Value)) return false;
                // Exclusive bounds have no tolerance: minExclusive 0 rejects exactly 0.
                if (MinEx != null && d <= MinEx.Value) return false;
                if (MaxEx != null && d >= MaxEx.Value) return false;
            }
            // For a double, the length is that of its round-trip text, e.g. 0.25 is 4 characters.
            if (Length != null && s.Length != Length.Value) return false;
            if (MinLength != null && s.Length < MinLength.Value) return false;
            if (MaxLength != null && s.Length > MaxLength.Value) return false;
            return true;
        }

        // Reals are compared with a relative tolerance of 1e-6, as IDS 1.0 asks.
        static double Eps(double x) => 1e-6 * Math.Max(1, Math.Abs(x));

        /// <summary>
        /// Below magnitude 1 the tolerance from Eps is an absolute 1e-6; above it, it scales, e.g.
        /// Eps(2000) = 0.002.
        /// </summary>
        static bool Same(object v, string s, double? num, string want)
        {
            // A boolean matches "true"/"false" in any case, or "1"/"0".
            if (v is bool b) return string.Equals(want, b ? "true" : "false", StringComparison.OrdinalIgnoreCase) || want == (b ? "1" : "0");
            // Only real numeric values are compared as numbers, so a long 3 matches "3.0". A
            // string "3" falls through to text equality and does not.
            if ((v is double || v is long) && num != null && double.TryParse(want, NumberStyles.Float, CultureInfo.InvariantCulture, out double w))
                return Math.Abs(num.Value - w) <= Eps(w);
            // Ordinal, case-sensitive equality of the text form.
            return s == want;
        }

        /// <summary>
        /// Builds the human-readable description used by Want and Describe. Example: Enum {"A","B"}
        /// with maxInclusive 5 gives "одно из: «A», «B», ≤ 5".
        /// </summary>
        public override string ToString()
        {
            if (Simple != null) return Simple;
            var p = new List<string>();
            if (Enum.Count > 0) p.Add(Enum.Count == 1 ? "«" + Enum[0] + "»" : "одно из: " + string.Join(", ", Enum.Select(e => "«" + e + "»")));
            foreach (var r in Patterns) p.Add("по шаблону «" + r + "»");
            if (MinIn != null) p.Add("≥ " + Ids.Text(MinIn.Value));
            if (MinEx != null) p.Add("> " + Ids.Text(MinEx.Value));
            if (MaxIn != null) p.Add("≤ " + Ids.Text(MaxIn.Value));
            if (MaxEx != null) p.Add("< " + Ids.Text(MaxEx.Value));
            if (Length != null) p.Add("длина " + Length);
            if (MinLength != null) p.Add("длина не меньше " + MinLength);
            if (MaxLength != null) p.Add("длина не больше " + MaxLength);
            return string.Join(", ", p);
        }

        // The wording after «нужно»: a simple value is quoted, a restriction is described.
        public string Want() => Simple != null ? "«" + Simple + "»" : ToString();
    }

    public static partial class Ids
    {
        /// <summary>
        /// The root element and every IDS element must be in this namespace; X builds names in it.
        /// </summary>
        public const string Ns = "http://standards.buildingsmart.org/IDS";
        /// <summary>
        /// xs:restriction and its facets live in the XML Schema namespace, not in the IDS one.
        /// </summary>
        const string Xs = "http://www.w3.org/2001/XMLSchema";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ---------------------------------------------------------------- load

        /// <exception cref="IdsError">файл не прочитать или это не IDS</exception>
        public static IdsFile Load(string path)
        {
            XDocument doc;
            // The XML is parsed from an already decoded string, so an encoding declaration inside
            // the file does not affect decoding.
            try { doc = XDocument.Parse(ReadText(path)); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { throw new IdsError("Не удалось прочитать файл: " + e.Message); }
            catch (XmlException e) { throw new IdsError("Файл не является XML: " + e.Message); }
            XElement root = doc.Root;
            // The check compares namespace and local name, so an ids root without the IDS
            // namespace is rejected.
            if (root == null || root.Name != XName.Get("ids", Ns))
                throw new IdsError("Это не файл IDS 1.0: корневой элемент должен быть ids в пространстве имён " + Ns);
            string label = Path.GetFileNameWithoutExtension(path);
            var f = new IdsFile
            {
                Label = string.IsNullOrWhiteSpace(label) ? "IDS" : label,
                Title = ((string)root.Element(X("info"))?.Element(X("title")) ?? "").Trim()
            };
            // A missing specifications element gives null and an empty one gives zero specs; both
            // end in the same error below.
            var specs = root.Element(X("specifications"))?.Elements(X("specification")).ToList();
            if (specs == null || specs.Count == 0) throw new IdsError("В файле IDS нет ни одной спецификации");
            foreach (XElement xs in specs)
            {
                var s = new IdsSpec
                {
                    Name = ((string)xs.Attribute("name") ?? "").Trim(),
                    Description = (string)xs.Attribute("description") ?? "",
                    Instructions = (string)xs.Attribute("instructions") ?? ""
                };
                // The default number is the position among specs read so far, e.g. the third spec
                // becomes "Спецификация 3".
                if (s.Name.Length == 0) s.Name = "Спецификация " + (f.Specs.Count + 1);
                XElement app = xs.Element(X("applicability"));
                // Without an applicability element, Mandatory and Prohibited stay false and
                // Applicability stays empty, so the spec applies to every element.
                if (app != null)
                {
                    // Examples: minOccurs="0" maxOccurs="unbounded" is optional; minOccurs="1" is
                    // mandatory; maxOccurs="0" is prohibited.
                    s.Mandatory = Occurs(app, "minOccurs", s.Name) >= 1;
                    s.Prohibited = Occurs(app, "maxOccurs", s.Name) == 0;
                    ReadFacets(app, s, s.Applicability, "применимость");
                }
                XElement req = xs.Element(X("requirements"));
                // Without requirements, only the occurrence rule from applicability is checked.
                if (req != null) ReadFacets(req, s, s.Requirements, "требования");
                f.Specs.Add(s);
            }
            return f;
        }

        static XName X(string n) => XName.Get(n, Ns);

        // Absent minOccurs and maxOccurs mean 1 and unbounded (-1).
        static int Occurs(XElement app, string attr, string spec)
        {
            // Surrounding whitespace is ignored before the value is interpreted.
            string v = ((string)app.Attribute(attr) ?? "").Trim();
            if (v.Length == 0) return attr == "minOccurs" ? 1 : -1;
            // "unbounded" maps to -1 for either attribute.
            if (v == "unbounded") return -1;
            // Any integer that parses is returned as it stands, negatives included.
            if (int.TryParse(v, NumberStyles.Integer, Inv, out int n)) return n;
            throw new IdsError("Спецификация «" + spec + "»: неверное значение " + attr + " «" + v + "»");
        }

        static void ReadFacets(XElement parent, IdsSpec s, List<IdsFacet> into, string where)
        {
            // Every child element is taken as a facet by its local name, whatever its namespace.
            foreach (XElement x in parent.Elements())
            {
                string kind = x.Name.LocalName;
                // The cardinality is trimmed but keeps its case, and the checks compare it
                // case-sensitively.
                var f = new IdsFacet { Kind = kind, Cardinality = ((string)x.Attribute("cardinality") ?? "required").Trim() };
                switch (kind)
                {
                    case "entity":
                        f.Name = Val(x, "name", s, true); f.Predefined = Val(x, "predefinedType", s, false); break;
                    case "attribute":
                        f.Name = Val(x, "name", s, true); f.Value = Val(x, "value", s, false); break;
                    case "property":
                        f.Pset = Val(x, "propertySet", s, true); f.Name = Val(x, "baseName", s, true);
                        // dataType is upper-cased so that "IfcLabel" and "IFCLABEL" both match the
                        // constants in TypeFits.
                        f.Value = Val(x, "value", s, false); f.DataType = ((string)x.Attribute("dataType") ?? "").Trim().ToUpperInvariant(); break;
                    case "classification":
                        f.System = Val(x, "system", s, false); f.Value = Val(x, "value", s, false); break;
                    case "material":
                        f.Value = Val(x, "value", s, false); break;
                    default:
                        // continue skips into.Add. The label ends with the section name, and Run
                        // looks for the "(применимость)" suffix to decide whether a spec can be
                        // checked at all.
                        s.Unsupported.Add(kind + " (" + where + ")"); continue;
                }
                into.Add(f);
            }
        }

        /// <summary>
        /// When need is true, a missing child throws; otherwise null means the facet does not
        /// restrict this part.
        /// </summary>
        static IdsValue Val(XElement facet, string name, IdsSpec s, bool need)
        {
            XElement x = facet.Element(X(name));
            if (x == null)
            {
                if (need) throw new IdsError("Спецификация «" + s.Name + "»: у фасета " + facet.Name.LocalName + " нет " + name);
                return null;
            }
            var v = new IdsValue();
            XElement sv = x.Element(X("simpleValue"));
            // simpleValue takes precedence; any restriction beside it is ignored, and the text is
            // kept untrimmed.
            if (sv != null) { v.Simple = sv.Value; return v; }
            XElement r = x.Element(XName.Get("restriction", Xs));
            if (r == null) throw new IdsError("Спецификация «" + s.Name + "»: в " + name + " нет ни simpleValue, ни xs:restriction");
            // Restriction children outside the switch below are ignored.
            foreach (XElement c in r.Elements())
            {
                // A missing value attribute becomes "", which a numeric facet rejects with
                // IdsError and an enumeration keeps as an allowed empty value.
                string a = (string)c.Attribute("value") ?? "";
                try
                {
                    switch (c.Name.LocalName)
                    {
                        case "enumeration": v.Enum.Add(a); break;
                        // XSD patterns match the whole value.
                        case "pattern": v.Rx.Add(new Regex("^(?:" + a + ")$")); v.Patterns.Add(a); break;
                        case "minInclusive": v.MinIn = double.Parse(a, NumberStyles.Float, Inv); break;
                        case "maxInclusive": v.MaxIn = double.Parse(a, NumberStyles.Float, Inv); break;
                        case "minExclusive": v.MinEx = double.Parse(a, NumberStyles.Float, Inv); break;
                        case "maxExclusive": v.MaxEx = double.Parse(a, NumberStyles.Float, Inv); break;
                        case "length": v.Length = int.Parse(a, Inv); break;
                        case "minLength": v.MinLength = int.Parse(a, Inv); break;
                        case "maxLength": v.MaxLength = int.Parse(a, Inv); break;
                    }
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                { throw new IdsError("Спецификация «" + s.Name + "»: неверное ограничение " + c.Name.LocalName + " «" + a + "»"); }
            }
            return v;
        }

        // ---------------------------------------------------------------- values

        // Text of a property value as IDS compares it.
        internal static string Text(object v)
        {
            // Lower case matches how IDS writes booleans.
            if (v is bool b) return b ? "true" : "false";
            // The "R" format with the invariant culture round-trips, so 0.1 gives "0.1" whatever
            // the machine culture.
            if (v is double d) return d.ToString("R", Inv);
            // Longs and strings are formatted with the invariant culture; a null result becomes
            // "".
            return Convert.ToString(v, Inv) ?? "";
        }

        internal static double? Num(object v)
        {
            if (v is double d) return d;
            if (v is long l) return l;
            // A comma becomes a decimal point, so "2,5" gives 2.5, while "1,234.5" becomes
            // "1.234.5" and gives null.
            if (v is string s && double.TryParse(s.Replace(",", "."), NumberStyles.Float, Inv, out double x)) return x;
            return null;
        }

        // Whether a value fits an IFC data type by its kind: booleans, integers, text, or real measures.
        static bool TypeFits(object v, string dt)
        {
            // TypeFits checks the CLR type of the value, not its content: the string "12" does not
            // fit IFCINTEGER.
            if (dt == "IFCBOOLEAN" || dt == "IFCLOGICAL") return v is bool;
            if (dt == "IFCINTEGER" || dt == "IFCCOUNTMEASURE") return v is long;
            // Suffix tests cover families such as IFCLABEL, IFCTEXT and IFCIDENTIFIER.
            if (dt.EndsWith("LABEL") || dt.EndsWith("TEXT") || dt.EndsWith("IDENTIFIER") || dt == "IFCDESCRIPTIVEMEASURE"
                || dt.StartsWith("IFCDATE") || dt == "IFCTIME" || dt == "IFCDURATION" || dt == "IFCURIREFERENCE") return v is string;
            // Every other type, measures and IFCREAL included, requires a double, so a long does
            // not fit IFCLENGTHMEASURE.
            return v is double;
        }

        /// <summary>
        /// Names the stored kind in the type-mismatch message of CheckProperty.
        /// </summary>
        static string KindText(object v) => v is bool ? "логическое" : v is long ? "целое" : v is double ? "число" : "текст";

        // ---------------------------------------------------------------- matching

        static string AttrOf(El el, string name)
        {
            if (el.Attrs.TryGetValue(name, out string a)) return a;
            // Only "Name" falls back to El.Name; any other missing attribute is null.
            return name == "Name" ? el.Name : null;
        }

        // IDS names entities in upper case (IFCWALL); a file that writes IfcWall is read too.
        static bool IsEntity(El el, IdsFacet f) => f.Name.Test((el.Ifc ?? "").ToUpperInvariant()) || f.Name.Test(el.Ifc ?? "");

        // Predefined type as IDS sees it: USERDEFINED takes ObjectType.
        static string PredefOf(El el) =>
            el.Predefined == "USERDEFINED" && el.Attrs.TryGetValue("ObjectType", out string ot) && !string.IsNullOrEmpty(ot) ? ot : el.Predefined;

        // Properties of the element that the facet names: (set, property, value).
        static List<Tuple<string, string, object>> PropsOf(El el, IdsFacet f)
        {
            var props = new List<Tuple<string, string, object>>();
            // Each property set is tested first, then the property names within it.
            foreach (var ps in el.Ps)
            {
                if (!f.Pset.Test(ps.Key)) continue;
                foreach (var p in ps.Value)
                    if (f.Name.Test(p.Key) && p.Value != null && !(p.Value is string s && s.Length == 0))
                        props.Add(Tuple.Create(ps.Key, p.Key, p.Value));
            }
            return props;
        }

        /// <summary>
        /// The value must satisfy both the data type and the value restriction; an empty DataType
        /// or a null Value imposes nothing.
        /// </summary>
        static bool Fits(IdsFacet f, object v) => (f.DataType.Length == 0 || TypeFits(v, f.DataType)) && (f.Value == null || f.Value.Test(v));

        // Applicability: the element matches every facet.
        static bool Applies(El el, IdsFacet f)
        {
            switch (f.Kind)
            {
                case "entity":
                    // A missing predefined type is tested as "", so a predefinedType facet passes
                    // only if it accepts "".
                    return IsEntity(el, f) && (f.Predefined == null || f.Predefined.Test(PredefOf(el) ?? ""));
                case "attribute":
                    string a = AttrOf(el, f.Name.Simple ?? "");
                    // With a pattern or enumeration name, any attribute whose name passes and
                    // whose value is non-empty (and fits Value, if given) is enough.
                    if (f.Name.Simple == null) return el.Attrs.Any(kv => f.Name.Test(kv.Key) && !string.IsNullOrEmpty(kv.Value) && (f.Value == null || f.Value.Test(kv.Value)));
                    // A simple name goes through AttrOf, so "Name" can fall back to El.Name here.
                    return !string.IsNullOrEmpty(a) && (f.Value == null || f.Value.Test(a));
                case "property":
                    // The facet applies if any matching set/property pair fits; one fitting pair
                    // is enough.
                    return PropsOf(el, f).Any(p => Fits(f, p.Item3));
                case "classification":
                    // An element with no classifications never matches, even when System and Value
                    // are both null.
                    return el.Classifications.Any(c => (f.System == null || f.System.Test(c.Sys)) && (f.Value == null || f.Value.Test(c.Val)));
                case "material":
                    // Likewise, an element without materials does not match an open material
                    // facet.
                    return el.Materials.Any(m => f.Value == null || f.Value.Test(m));
            }
            // Only kinds outside the switch reach this, and ReadFacets keeps none of them, so it
            // is not hit by loaded specs.
            return false;
        }

        /// <summary>
        /// Gives the text joined with "; " into Result.Applicability, e.g. "свойство
        /// Pset_WallCommon.FireRating = «EI60»".
        /// </summary>
        static string Describe(IdsFacet f)
        {
            switch (f.Kind)
            {
                case "entity": return Ifc(f.Name) + (f.Predefined != null ? " (" + f.Predefined + ")" : "");
                case "attribute": return "атрибут " + f.Name + (f.Value != null ? " = " + f.Value.Want() : "");
                case "property": return "свойство " + f.Pset + "." + f.Name + (f.Value != null ? " = " + f.Value.Want() : "");
                case "classification": return "классификация " + (f.System != null ? f.System.ToString() : "") + (f.Value != null ? " " + f.Value.Want() : "");
                case "material": return "материал" + (f.Value != null ? " " + f.Value.Want() : "");
            }
            // Any other kind is shown by its bare name.
            return f.Kind;
        }

        // IFCWALL → IfcWall through the schema names; an unknown name stays as written.
        static string Ifc(IdsValue v)
        {
            // A restricted entity name is described as a restriction rather than looked up.
            if (v.Simple == null) return v.ToString();
            // The lookup is done in lower case; an empty result means the schema does not know the
            // name.
            string e = MapCheck.ResolveEntity(v.Simple.ToLowerInvariant());
            return e.Length > 0 ? e : v.Simple;
        }

        // ---------------------------------------------------------------- requirements

        // Every property the element has was read through a mapping line of its class.
        static string ParamOf(El el, IMappingHints mapping, string pset, string prop) =>
            mapping.PropsFor(el.Ifc).FirstOrDefault(x => x.Pset == pset && x.Name == prop)?.Param;

        /// <summary>
        /// A required property the element lacks, worded as Agr2026.MissingText: no mapping line,
        /// a Revit parameter absent (El.Miss), or a parameter left empty.
        /// </summary>
        static string MissingProp(El el, IdsFacet f, IMappingHints mapping)
        {
            // Mapping rows of the element's class whose set and name pass the facet; they tell
            // where the property would come from.
            var rows = mapping.PropsFor(el.Ifc).Where(x => f.Pset.Test(x.Pset) && f.Name.Test(x.Name)).ToList();
            // With no mapping row, the property cannot be exported at all, whatever the model
            // holds.
            if (rows.Count == 0) return "Свойство " + f.Pset + "." + f.Name + " не выгружается: в файле маппинга нет строки для " + (string.IsNullOrEmpty(el.Ifc) ? "?" : el.Ifc);
            // El.Miss keys are "set<tab>property"; the first row whose Revit parameter is absent
            // is named.
            var miss = rows.FirstOrDefault(x => el.Miss.Contains(x.Pset + "\t" + x.Name));
            if (miss != null) return "Нет параметра «" + miss.Param + "» — из него выгружается свойство " + miss.Pset + "." + miss.Name;
            // Otherwise the parameter exists but is empty; the first matching row is named.
            return "Не заполнен параметр «" + rows[0].Param + "» — из него выгружается свойство " + rows[0].Pset + "." + rows[0].Name;
        }

        static void CheckProperty(El el, IdsFacet f, IMappingHints mapping, List<string> errs)
        {
            // found has no empty values, so an empty parameter takes the missing branch below.
            var found = PropsOf(el, f);
            if (f.Cardinality == "prohibited")
            {
                // Prohibited fails where the facet would pass: the property is there (with the value, if one is given).
                foreach (var p in found.Where(p => Fits(f, p.Item3)))
                {
                    // One message per fitting property, naming the parameter that must be cleared.
                    errs.Add("Свойство " + p.Item1 + "." + p.Item2 + " должно отсутствовать" + (f.Value != null ? " со значением «" + Text(p.Item3) + "»" : "")
                        + " — очистите параметр «" + ParamOf(el, mapping, p.Item1, p.Item2) + "»");
                }
                // A prohibited facet never reports a property as missing.
                return;
            }
            if (found.Count == 0)
            {
                // An optional property may be absent; a required one gets the mapping-aware text.
                if (f.Cardinality != "optional") errs.Add(MissingProp(el, f, mapping));
                return;
            }
            // Each found property is checked separately; a type mismatch is reported instead of
            // the value check, so each property gives at most one message.
            foreach (var p in found)
            {
                string pn = p.Item1 + "." + p.Item2, par = ParamOf(el, mapping, p.Item1, p.Item2);
                if (f.DataType.Length > 0 && !TypeFits(p.Item3, f.DataType))
                    errs.Add("Свойство " + pn + " должно иметь тип " + f.DataType + ", а выгружается как " + KindText(p.Item3) + " в параметре «" + par + "»");
                else if (f.Value != null && !f.Value.Test(p.Item3))
                    errs.Add("Неверное значение «" + Text(p.Item3) + "» в параметре «" + par + "» (свойство " + pn + "): нужно " + f.Value.Want());
            }
        }

        static void CheckAttribute(El el, IdsFacet f, List<string> errs)
        {
            // A simple name checks only that name (with the Name fallback); a restricted name
            // checks the matching keys of El.Attrs.
            var names = f.Name.Simple != null ? new List<string> { f.Name.Simple } : el.Attrs.Keys.Where(f.Name.Test).ToList();
            // Missing or empty values are dropped, so an empty attribute counts as absent.
            var vals = names.Select(n => Tuple.Create(n, AttrOf(el, n))).Where(x => !string.IsNullOrEmpty(x.Item2)).ToList();
            if (f.Cardinality == "prohibited")
            {
                // Without a Value, any non-empty matching attribute breaks a prohibited facet;
                // with a Value, only one that equals it does.
                foreach (var a in vals.Where(a => f.Value == null || f.Value.Test(a.Item2)))
                    errs.Add("Атрибут " + a.Item1 + (f.Value != null ? " не должен иметь значение «" + a.Item2 + "»" : " должен быть пустым"));
                return;
            }
            if (vals.Count == 0)
            {
                // An optional attribute may be absent; a required one gets one message naming the
                // facet's name restriction.
                if (f.Cardinality != "optional") errs.Add("Не заполнен атрибут " + f.Name);
                return;
            }
            // Present values must satisfy Value, one message per wrong attribute.
            foreach (var a in vals)
                if (f.Value != null && !f.Value.Test(a.Item2))
                    errs.Add("Неверное значение «" + a.Item2 + "» в атрибуте " + a.Item1 + ": нужно " + f.Value.Want());
        }

        static void CheckEntity(El el, IdsFacet f, List<string> errs)
        {
            // A class mismatch suppresses the predefined-type check, so CheckEntity adds at most
            // one message.
            if (!IsEntity(el, f))
                errs.Add("Класс " + el.Ifc + " не подходит: нужен " + Ifc(f.Name));
            else if (f.Predefined != null && !f.Predefined.Test(PredefOf(el) ?? ""))
                errs.Add("Тип IFC (PredefinedType) «" + (PredefOf(el) ?? "") + "» не подходит: нужен " + f.Predefined.Want());
        }

        static void CheckClassification(El el, IdsFacet f, List<string> errs)
        {
            // hit lists the classifications matching both System and Value, each of which is open
            // when null.
            var hit = el.Classifications.Where(c => (f.System == null || f.System.Test(c.Sys)) && (f.Value == null || f.Value.Test(c.Val))).ToList();
            if (f.Cardinality == "prohibited")
            {
                // Every classification that matches a prohibited facet gives its own message.
                foreach (var c in hit) errs.Add("Недопустимая классификация " + c.Sys + " «" + c.Val + "»");
                return;
            }
            // An optional facet passes only when the element has no classification at all.
            // Example: an optional Uniclass facet on an element classified only in another system
            // fails, and the message lists what it has.
            if (hit.Count == 0 && (f.Cardinality != "optional" || el.Classifications.Count > 0))
                errs.Add("Нет нужной классификации" + (f.System != null ? " " + f.System.Want() : "") + (f.Value != null ? ": нужен код " + f.Value.Want() : "")
                    + (el.Classifications.Count > 0 ? " (есть: " + string.Join(", ", el.Classifications.Select(c => c.Sys + " " + c.Val)) + ")" : ""));
        }

        static void CheckMaterial(El el, IdsFacet f, List<string> errs)
        {
            // With a null Value, every material of the element counts as a hit.
            var hit = el.Materials.Where(m => f.Value == null || f.Value.Test(m)).ToList();
            if (f.Cardinality == "prohibited")
            {
                foreach (var m in hit) errs.Add("Недопустимый материал «" + m + "»");
                return;
            }
            // Same rule as for classifications: optional passes only when the element has no
            // material at all.
            if (hit.Count == 0 && (f.Cardinality != "optional" || el.Materials.Count > 0))
                errs.Add("Нет нужного материала" + (f.Value != null ? ": нужен " + f.Value.Want() : "")
                    + (el.Materials.Count > 0 ? " (есть: " + string.Join(", ", el.Materials.Select(m => "«" + m + "»")) + ")" : ""));
        }

        static List<string> Check(El el, IdsSpec s, IMappingHints mapping)
        {
            var errs = new List<string>();
            // For a prohibited spec, an applicable element is itself the error, and its
            // requirements are not checked.
            if (s.Prohibited) { errs.Add("Класс " + el.Ifc + ": таких элементов по IDS быть не должно"); return errs; }
            // Facets are checked in order and all messages are collected; there is no stop at the
            // first failure.
            foreach (var f in s.Requirements)
            {
                switch (f.Kind)
                {
                    case "entity": CheckEntity(el, f, errs); break;
                    case "attribute": CheckAttribute(el, f, errs); break;
                    case "property": CheckProperty(el, f, mapping, errs); break;
                    case "classification": CheckClassification(el, f, errs); break;
                    case "material": CheckMaterial(el, f, errs); break;
                }
            }
            return errs;
        }

        // ---------------------------------------------------------------- run

        /// <summary>
        /// One Result per (file, spec). Progress runs 0..1 over specs × models; cancellation is
        /// polled before every element and throws CancelledException. A spec whose applicability
        /// holds a facet that cannot be evaluated is not checked (Requirements 0) and gets a note.
        /// </summary>
        public static RunResult Run(List<Tuple<IdsFile, List<Model>>> pairs, Action<string, double> progress, Func<bool> cancelled)
        {
            var rr = new RunResult();
            // One step per spec/model pair, at least 1 so the division never has a zero divisor.
            // Example: 3 specs × 2 models plus 1 spec × 4 models gives 10 steps.
            int steps = Math.Max(pairs.Sum(p => p.Item1.Specs.Count * p.Item2.Count), 1), done = 0;
            foreach (var pair in pairs)
            {
                IdsFile file = pair.Item1;
                foreach (IdsSpec s in file.Specs)
                {
                    // Only an unsupported facet in applicability makes the spec uncheckable;
                    // unsupported requirements are only noted.
                    bool blind = s.Unsupported.Any(u => u.EndsWith("(применимость)", StringComparison.Ordinal));
                    // Requirements counts one more for the occurrence rule when the spec is
                    // mandatory or prohibited, and 0 when it cannot be checked.
                    var res = new Result
                    {
                        Ids = file.Label, Name = s.Name, Description = s.Description, Instructions = s.Instructions,
                        Applicability = s.Applicability.Count > 0 ? string.Join("; ", s.Applicability.Select(Describe)) : "все элементы",
                        Requirements = blind ? 0 : s.Requirements.Count + (s.Prohibited || s.Mandatory ? 1 : 0),
                        Mandatory = s.Mandatory, Models = pair.Item2.Select(m => m.Name).ToList()
                    };
                    if (s.Unsupported.Count > 0)
                        res.Notes.Add((blind ? "Спецификация не проверяется: " : "Не проверяются: ") + string.Join(", ", s.Unsupported));
                    // groups counts each distinct message; order keeps first appearance for
                    // tie-breaking.
                    var groups = new Dictionary<string, int>();
                    var order = new List<string>();
                    foreach (Model m in pair.Item2)
                    {
                        // Progress is reported before each model; the first call reports 0.
                        progress?.Invoke("IDS «" + file.Label + "»: " + s.Name + " — " + m.Name, (double)done++ / steps);
                        var pm = new PerModel { Model = m.Name };
                        res.PerModel.Add(pm);
                        // An uncheckable spec still gets a PerModel row with zero totals.
                        if (blind) continue;
                        foreach (El el in m.Elements)
                        {
                            if (cancelled != null && cancelled()) throw new CancelledException();
                            // All over an empty Applicability is true, so such a spec checks every
                            // element.
                            if (!s.Applicability.All(f => Applies(el, f))) continue;
                            // The key is shared by all specs and files in this run, so CheckedKeys
                            // keeps the first CatId seen for each element.
                            string key = m.Name + "|" + el.Id;
                            if (!rr.CheckedKeys.ContainsKey(key)) rr.CheckedKeys[key] = el.CatId;
                            pm.Total++;
                            // The model's mapping lets property messages name the Revit parameter.
                            var errs = Check(el, s, m.Mapping);
                            if (errs.Count == 0) continue;
                            pm.Failed++;
                            res.Items.Add(new Item
                            {
                                Model = m.Name, Id = el.Id, Uid = el.Uid, Ifc = el.Ifc,
                                Name = string.IsNullOrEmpty(el.Name) ? "#" + el.Id : el.Name, Level = el.Level, Category = el.Category,
                                Type = el.Attrs.TryGetValue("ObjectType", out string ot) ? ot ?? "" : "", Errs = errs
                            });
                            foreach (string e in errs)
                            {
                                // Identical texts from different elements fall into one group.
                                if (!groups.ContainsKey(e)) { groups[e] = 0; order.Add(e); }
                                groups[e]++;
                            }
                            // One ElementRecord per element collects the entries of every failing
                            // spec, across files.
                            if (!rr.Elements.TryGetValue(key, out ElementRecord rec))
                                rr.Elements[key] = rec = new ElementRecord { Model = m.Name, Id = el.Id, CatId = el.CatId, Category = el.Category, Name = el.Name, Ifc = el.Ifc };
                            rec.Entries.Add(Tuple.Create(file.Label, s.Name, errs));
                        }
                        // A mandatory spec fails on a model with nothing to check.
                        if (s.Mandatory && pm.Total == 0) res.Notes.Add(m.Name + ": нет ни одного подходящего элемента, а спецификация обязательна");
                    }
                    res.Total = res.PerModel.Sum(p => p.Total);
                    res.Failed = res.PerModel.Sum(p => p.Failed);
                    res.Passed = res.Total - res.Failed;
                    // A failure, or a mandatory, checkable spec with a model that has no
                    // applicable element, makes the result not Ok. An uncheckable spec has no
                    // failures and so stays Ok.
                    res.Ok = res.Failed == 0 && !(s.Mandatory && !blind && res.PerModel.Any(p => p.Total == 0));
                    // Groups are sorted by count descending, with ties in first-seen order.
                    // Example: A=2 (first seen), B=5, C=2 gives B, A, C.
                    res.ErrorGroups = order.Select((g, i) => new { g, i }).OrderByDescending(x => groups[x.g]).ThenBy(x => x.i)
                        .Select(x => new ErrGroup { Msg = x.g, Count = groups[x.g] }).ToList();
                    rr.Results.Add(res);
                }
            }
            // The final report is at 1 even when steps was clamped from 0.
            progress?.Invoke("IDS: готово", 1);
            // the summary counters as QualityRules.Merge counts them for every merged run
            return QualityRules.Merge(null, rr);
        }

        // ---------------------------------------------------------------- display

        /// <summary>Имя спецификации в одну строку (годится и для имён правил не из IDS).</summary>
        public static string SpecTitle(string name) =>
            string.Join(" ", (name ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));

        /// <summary>
        /// Text written into the Revit parameter: one line per (label, spec, messages), the label
        /// first when withIdsName, cut to maxLen with an ellipsis.
        /// </summary>
        public static string ElementText(List<Tuple<string, string, List<string>>> entries, bool withIdsName, int maxLen)
        {
            // Entries are written in the order given, one per line.
            var sb = new StringBuilder();
            foreach (var e in entries)
            {
                if (sb.Length > 0) sb.Append('\n');
                // The label is written in brackets, only when asked for and not empty.
                if (withIdsName && !string.IsNullOrEmpty(e.Item1)) sb.Append('[').Append(e.Item1).Append("] ");
                // The spec name is flattened to one line, and its messages are joined with "; ".
                sb.Append(SpecTitle(e.Item2)).Append(": ").Append(string.Join("; ", e.Item3));
            }
            string s = sb.ToString();
            // maxLen ≤ 0 means no limit. A cut keeps maxLen − 1 characters plus the ellipsis, e.g.
            // maxLen 10 on 15 characters gives 9 characters and "…".
            return maxLen > 0 && s.Length > maxLen ? s.Substring(0, maxLen - 1) + "…" : s;
        }
    }
}
