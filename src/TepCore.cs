/*
 * Computes ТЭП indicator values from room spaces and landscaping elements, and moves them into and
 * out of an XML АГР file. Compute first labels every space with the report rows it belongs to. It
 * then groups apartment spaces into apartments, totals each non-site indicator over the spaces
 * that TepCollect.InIndicator assigns to it, and adds landscaping areas to the site indicators
 * chosen by TepCollect.KeyByTitle, with notes on gaps in the input. The Indicators list drives
 * both the totals and the XML: ReadFile returns the text and its encoding, and ReadXml and
 * WriteXml find each indicator's tag by local name to read or overwrite its number. Compute
 * overwrites Rows and Matched on the spaces it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace IxtaTix
{
    /// <summary>
    /// Расчёт ТЭП по помещениям и элементам благоустройства, чтение и запись XML АГР.
    /// </summary>
    public static class TepCore
    {
        /// <summary>
        /// Invariant culture parses and writes the numbers stored in the XML, so the decimal
        /// separator there is always a point.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Russian culture is used only by Format, for numbers shown to the user.
        /// </summary>
        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>Летние помещения по имени МССК (в нижнем регистре).</summary>
        public static readonly HashSet<string> Summer = new HashSet<string> { "лоджия", "балкон", "терраса", "веранда" };

        /// <summary>
        /// Минимальная замена полной таблицы показателей XML АГР: ключи, названия и признаки,
        /// которые использует код. Теги схемы XML в коде не видны, поэтому у каждого показателя
        /// один тег с именем его ключа — до тех пор, пока не подставлены теги схемы.
        /// </summary>
        public static readonly List<TepIndicator> Indicators = new List<TepIndicator>
        {
            Ind("siteArea", "Площадь участка", false, true),
            Ind("sppTotal", "Суммарная поэтажная площадь (СПП) в габаритах наружных стен", false, false),
            Ind("sppResidential", "СПП жилых зданий", false, false),
            Ind("sppResLiving", "СПП жилых зданий: жилая часть", false, false),
            Ind("sppResNonLiving", "СПП жилых зданий: нежилая часть", false, false),
            Ind("sppNonResidential", "СПП нежилых зданий", false, false),
            Ind("totalArea", "Общая площадь объекта", false, false),
            Ind("aboveGround", "Общая площадь объекта: наземная часть", false, false),
            Ind("underground", "Общая площадь объекта: подземная часть", false, false),
            Ind("nonResAboveGroundResBuilding", "Общая площадь нежилой части жилых зданий (наземная)", false, false),
            Ind("nonResAboveGroundNonResBuilding", "Общая площадь нежилых зданий (наземная)", false, false),
            Ind("aptTotalArea", "Площадь квартир с учётом летних помещений", false, false),
            Ind("aptAreaNoSummer", "Площадь квартир без летних помещений", false, false),
            Ind("aptCount", "Количество квартир", true, false),
            Ind("childPlayground", "Площадь детских игровых площадок", false, true),
            Ind("adultRest", "Площадь площадок для отдыха взрослого населения", false, true),
            Ind("greenArea", "Площадь озеленения", false, true),
        };

        /// <summary>
        /// Builds an indicator whose only tag is its key. count marks a whole-number value computed
        /// from apartments. site marks a value that Compute takes from the site area or from
        /// landscaping elements rather than from spaces.
        /// </summary>
        static TepIndicator Ind(string key, string title, bool count, bool site)
        {
            return new TepIndicator { Key = key, Title = title, Tags = new[] { key }, IsCount = count, IsSite = site };
        }

        /// <summary>Естественный порядок строк: «2» раньше «10», регистр не важен.</summary>
        public static readonly IComparer<string> Natural = new NaturalComparer();

        /// <summary>
        /// Walks both strings together, treating each run of digits as one number and every other
        /// character singly, so "кв2" sorts before "кв10" and "A" ties with "a".
        /// </summary>
        class NaturalComparer : IComparer<string>
        {
            public int Compare(string a, string b)
            {
                // Null is treated as empty, so it sorts with "" and before any non-empty string.
                a = a ?? ""; b = b ?? "";
                int i = 0, j = 0;
                while (i < a.Length && j < b.Length)
                {
                    if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                    {
                        int si = i, sj = j;
                        while (i < a.Length && char.IsDigit(a[i])) i++;
                        while (j < b.Length && char.IsDigit(b[j])) j++;
                        // Digit runs are compared without parsing, so any length works. Leading
                        // zeros are dropped, then a shorter run is smaller ("2" < "10") and equal
                        // lengths compare ordinally, so "007" equals "7".
                        string na = a.Substring(si, i - si).TrimStart('0'), nb = b.Substring(sj, j - sj).TrimStart('0');
                        if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                        int c = string.CompareOrdinal(na, nb);
                        if (c != 0) return c;
                        continue;
                    }
                    // Non-digit characters compare by their lower-case UTF-16 code.
                    int d = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                    if (d != 0) return d;
                    i++; j++;
                }
                // All parts compared so far were equal, so the string with characters left over is
                // larger: "A" < "A1".
                return (a.Length - i).CompareTo(b.Length - j);
            }
        }

        // ---------- расчёт ----------

        static bool Is(string v, string name) { return string.Equals((v ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase); }

        /// <summary>Жилое здание по RUS_FNO: класс Ф1.х или слово «жилой» без «нежил».</summary>
        static bool Residential(string fno)
        {
            // Lower-casing and mapping Latin f to Cyrillic ф makes "F1.3" read as "ф1.3".
            string f = (fno ?? "").Trim().ToLowerInvariant().Replace('f', 'ф');
            // && binds tighter than ||, so this means an Ф1 prefix, or "жил" without "нежил".
            // "нежилое" and an empty value both give false, which makes the building
            // non-residential.
            return f.StartsWith("ф1", StringComparison.Ordinal) || f.Contains("жил") && !f.Contains("нежил");
        }

        static bool LivingRoom(TepSpace s)
        {
            // Looks for word stems in the МССК name and the room name joined together, so either
            // name can mark a living room.
            string n = (s.MsskName + " " + s.RoomName).ToLowerInvariant();
            return n.Contains("комнат") || n.Contains("спальн") || n.Contains("гостин");
        }

        public static TepResult Compute(List<TepSpace> spaces, List<TepCivil> civil, double? site)
        {
            var r = new TepResult { Spaces = spaces, Civil = civil };
            foreach (var s in spaces)
            {
                // Clearing first keeps a repeated Compute on the same spaces from duplicating
                // rows.
                s.Rows.Clear();
                bool residential = Residential(s.Fno);
                if (Is(s.RusName, "СПП в ГНС"))
                {
                    s.Rows.Add("3. СПП в ГНС");
                    // Non-residential buildings go to 3.2. In a residential building only ResRoom
                    // == true gives the living part; false and null both give 3.1.2.
                    s.Rows.Add(!residential ? "3.2 СПП нежилых зданий" : s.ResRoom == true ? "3.1.1 СПП жилых зданий: жилая часть" : "3.1.2 СПП жилых зданий: нежилая часть");
                }
                if (Is(s.RusName, "Общая площадь"))
                {
                    // Basement is checked first, for every building. A null Basement falls through
                    // to the above-ground rows and is reported in the notes.
                    s.Rows.Add(s.Basement == true ? "4.2 подземная"
                        : !residential ? "4.1 наземная (6. нежилые здания)"
                        : s.ResRoom == true ? "4.1 наземная" : "4.1 наземная (5. нежилая часть жилых зданий)");
                }
                // Apartment membership is checked on its own, so one space can carry rows from
                // both blocks.
                if (s.IsApt) s.Rows.Add(s.IsSummer ? "7. квартира: летнее помещение" : "8. квартира без летних помещений");
                s.Matched = s.Rows.Count > 0;
            }

            // квартиры: по корпусу, секции и номеру группы
            foreach (var g in spaces.Where(x => x.IsApt).GroupBy(x => x.AptKey))
            {
                var f = g.First();
                var a = new TepApartment { Obj = f.Obj, Sub = f.Sub, Num = f.GroupNum.Trim(), Spaces = g.ToList() };
                a.NoSummer = g.Where(x => !x.IsSummer).Sum(x => x.Area);
                a.Summer = g.Where(x => x.IsSummer).Sum(x => x.Area);
                // Only non-summer spaces whose names mark a living room count as rooms.
                a.Rooms = g.Count(x => !x.IsSummer && LivingRoom(x));
                // Empty storey names are dropped, and the rest are deduplicated and sorted
                // naturally, e.g. 2 before 10.
                a.Storeys = g.Select(x => x.Storey).Where(x => x.Length > 0).Distinct().OrderBy(x => x, Natural).ToList();
                if (a.Num.Length == 0) a.Notes.Add("не задан номер квартиры (RUS_Group_Number)");
                if (a.Rooms == 0) a.Notes.Add("нет жилых комнат");
                // Spaces with zero or negative area are still summed above; here they are only
                // reported.
                int noArea = g.Count(x => x.Area <= 0);
                if (noArea > 0) a.Notes.Add("помещений без площади: " + noArea);
                r.Apartments.Add(a);
            }
            r.Apartments = r.Apartments.OrderBy(a => a.Obj, Natural).ThenBy(a => a.Sub, Natural).ThenBy(a => a.Num, Natural).ToList();

            foreach (var ind in Indicators)
            {
                // Site indicators are filled further down, from site and civil.
                if (ind.IsSite) continue;
                var inside = spaces.Where(x => TepCollect.InIndicator(x, ind.Key)).ToList();
                r.Counts[ind.Key] = inside.Count;
                // For a count indicator the value is the number of apartments with a non-empty
                // number, while Counts keeps the number of spaces. Areas are rounded to 4
                // decimals.
                r.Values[ind.Key] = ind.IsCount ? r.Apartments.Count(a => a.Num.Length > 0) : Math.Round(inside.Sum(x => x.Area), 4);
                double fromRevit = inside.Where(x => x.AreaFromRevit).Sum(x => x.Area);
                // FromRevit holds the part of an area total coming from spaces with AreaFromRevit
                // set, and only when that part is positive.
                if (fromRevit > 0 && !ind.IsCount) r.FromRevit[ind.Key] = Math.Round(fromRevit, 4);
            }

            // участок и благоустройство
            if (site != null) r.Values["siteArea"] = site.Value;
            var unknown = new List<string>();
            foreach (var c in civil)
            {
                string key = TepCollect.KeyByTitle(c.Name);
                // Only site indicators other than siteArea accept elements, so a landscaping
                // element never adds to the site area.
                var ind = Indicators.FirstOrDefault(i => i.Key == key && i.IsSite && i.Key != "siteArea");
                if (ind == null) { unknown.Add(c.Name.Length > 0 ? c.Name : "(без RUS_Name)"); continue; }
                double v;
                // Areas of several elements under one indicator are added up without rounding.
                r.Values[key] = (r.Values.TryGetValue(key, out v) ? v : 0) + c.Area;
                int n;
                r.Counts[key] = (r.Counts.TryGetValue(key, out n) ? n : 0) + 1;
            }

            // замечания
            int unmatched = spaces.Count(x => !x.Matched);
            if (unmatched > 0)
                r.Notes.Add("Помещений вне ТЭП: " + unmatched + " — RUS_Name не «СПП в ГНС» и не «Общая площадь», RUS_Group_Type без «кварт».");
            // Lists once each model whose matched spaces have a blank RUS_FNO, because Residential
            // then returns false.
            var noFno = spaces.Where(x => x.Matched && x.Fno.Trim().Length == 0).Select(x => x.Model).Distinct().ToList();
            if (noFno.Count > 0)
                r.Notes.Add("RUS_FNO здания не задан (" + string.Join(", ", noFno) + ") — здание считается нежилым.");
            // Only spaces in the Общая площадь block depend on RUS_BasementFloor, so only they are
            // counted.
            int noBase = spaces.Count(x => Is(x.RusName, "Общая площадь") && x.Basement == null);
            if (noBase > 0)
                r.Notes.Add("RUS_BasementFloor не задан у " + noBase + " пом. — они считаются наземными.");
            if (unknown.Count > 0)
                r.Notes.Add("Элементы благоустройства не отнесены к показателю: " + string.Join(", ", unknown.Distinct()) + ".");
            if (site == null) r.Notes.Add("Площадь участка не найдена (IfcSite: RUS_AreaSquare / RUS_Area).");
            return r;
        }

        // ---------- XML АГР ----------

        /// <summary>Текст файла; кодировка — по BOM или по объявлению XML, иначе UTF-8. Она же нужна для записи.</summary>
        public static string ReadFile(string path, out Encoding enc)
        {
            // The BOM checks run in this order: UTF-8, UTF-16 LE, UTF-16 BE.
            byte[] b = File.ReadAllBytes(path);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) enc = new UTF8Encoding(true);
            else if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) enc = Encoding.Unicode;
            else if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) enc = Encoding.BigEndianUnicode;
            else
            {
                enc = new UTF8Encoding(false);
                // Without a BOM, the first 200 bytes are read as ASCII to find the encoding named
                // in the XML prolog. A name starting with utf-8 keeps UTF-8; any other goes to
                // Encoding.GetEncoding, which throws ArgumentException for a name it does not
                // know.
                var m = Regex.Match(Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 200)), @"^\s*<\?xml[^>]*encoding\s*=\s*[""']([\w.:-]+)[""']");
                if (m.Success && !m.Groups[1].Value.StartsWith("utf-8", StringComparison.OrdinalIgnoreCase))
                    enc = Encoding.GetEncoding(m.Groups[1].Value);
            }
            // In the BOM branches the preamble equals the bytes matched above, so the BOM does not
            // reach the returned text.
            int skip = enc.GetPreamble().Length;
            return enc.GetString(b, skip, b.Length - skip);
        }

        static XmlDocument Parse(string xml)
        {
            // Whitespace is preserved so that a saved file keeps its layout apart from the changed
            // tags.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            // The root is checked by local name only, so any prefix or namespace passes. Malformed
            // XML has already thrown XmlException in LoadXml.
            if (doc.DocumentElement == null || doc.DocumentElement.LocalName != "ArchitecturalUrbanPlanningSolution")
                throw new InvalidDataException("это не XML АГР: корневой элемент должен быть ArchitecturalUrbanPlanningSolution");
            return doc;
        }

        static XmlElement Tag(XmlDocument doc, string tag)
        {
            // Returns the first element in document order, at any depth, whose local name matches,
            // ignoring namespaces; null when there is none. The tag is placed inside the XPath
            // literal as is, so it must not contain an apostrophe.
            return doc.DocumentElement.SelectSingleNode("descendant::*[local-name()='" + tag + "']") as XmlElement;
        }

        /// <summary>Значения показателей из XML: ключ → число (null, если тег есть, но пуст или не число).</summary>
        public static Dictionary<string, double?> ReadXml(string xml)
        {
            var doc = Parse(xml);
            var res = new Dictionary<string, double?>();
            foreach (var ind in Indicators)
                foreach (var tag in ind.Tags)
                {
                    var e = Tag(doc, tag);
                    // An indicator with none of its tags present stays out of the result, unlike a
                    // present but unreadable tag, which gives null.
                    if (e == null) continue;
                    double v;
                    // Ordinary spaces, non-breaking spaces and a decimal comma are normalised, so
                    // "1 234,5" becomes 1234.5. "1,234.5" turns into "1.234.5" and gives null.
                    string t = e.InnerText.Trim().Replace(" ", "").Replace("\u00A0", "").Replace(",", ".");
                    res[ind.Key] = double.TryParse(t, NumberStyles.Float, Inv, out v) ? (double?)v : null;
                    break;
                }
            return res;
        }

        /// <summary>Записывает значения в теги показателей (нет тега — добавляется в корень); в log — по строке на тег.</summary>
        public static string WriteXml(string xml, Dictionary<string, double> vals, List<string> log)
        {
            var doc = Parse(xml);
            foreach (var ind in Indicators)
            {
                double v;
                if (!vals.TryGetValue(ind.Key, out v)) continue;
                // Counts are rounded to an integer, and areas to two decimals with trailing zeros
                // dropped: 12.3456 gives "12.35" and 12.0 gives "12". Math.Round rounds halves to
                // even, so a count of 2.5 gives "2".
                string text = ind.IsCount ? Math.Round(v).ToString("0", Inv) : Math.Round(v, 2).ToString("0.##", Inv);
                foreach (var tag in ind.Tags)
                {
                    var e = Tag(doc, tag);
                    string old = e != null ? e.InnerText.Trim() : null;
                    if (e == null)
                    {
                        // A missing tag is created with the root's prefix and namespace and
                        // appended as the root's last child.
                        e = doc.CreateElement(doc.DocumentElement.Prefix, tag, doc.DocumentElement.NamespaceURI);
                        doc.DocumentElement.AppendChild(e);
                    }
                    e.InnerText = text;
                    // Each log line shows the old value, (нет тега) or (пусто), then the new one,
                    // e.g. "aptCount: (нет тега) → 12".
                    log.Add(tag + ": " + (old == null ? "(нет тега)" : old.Length == 0 ? "(пусто)" : old) + " → " + text);
                }
            }
            // Written in the declared encoding, so characters it lacks stay character references (&#178;).
            var decl = doc.FirstChild as XmlDeclaration;
            // Without a declaration, or with one that has no encoding attribute, the output is
            // UTF-8 without a BOM. An unknown declared name makes GetEncoding throw.
            Encoding enc = decl != null && decl.Encoding.Length > 0 ? Encoding.GetEncoding(decl.Encoding) : new UTF8Encoding(false);
            using (var ms = new MemoryStream())
            {
                // A declaration is written only when the source had one, and NewLineHandling.None
                // leaves line breaks as they are.
                using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = enc, OmitXmlDeclaration = decl == null, NewLineHandling = NewLineHandling.None }))
                    doc.Save(w);
                // The writer can emit the encoding's preamble, e.g. for UTF-8 obtained from
                // GetEncoding; skipping it returns text without a BOM. The writer's using block
                // has already flushed the stream.
                int skip = enc.GetPreamble().Length;
                return enc.GetString(ms.ToArray(), skip, (int)ms.Length - skip);
            }
        }

        /// <summary>Копия файла рядом: «имя.xml.bak» (прежняя копия заменяется).</summary>
        public static string Backup(string path)
        {
            string bak = path + ".bak";
            File.Copy(path, bak, true);
            return bak;
        }

        /// <summary>Значение для показа: количество — целым, площадь — «#,0.##».</summary>
        public static string Format(TepIndicator ind, double v)
        {
            // For display only: with ru-RU, 1234.5 gives "1 234,5" using the Russian group
            // separator, and a count is rounded to a whole number.
            return ind.IsCount ? v.ToString("0", Ru) : v.ToString("#,0.##", Ru);
        }
    }
}
