/*
 * Builds a list of classifier records, either from built-in tables or from a sheet of an XLSX
 * workbook, and ranks those records against a room or element name or a search string. Loading
 * unpacks the XLSX zip, finds the sheet's header row and turns each data row into an MsskCode
 * through Make, which also fills the normalized name and word tokens used later. Match,
 * MatchElement and Search each collect candidates through Add, scoring them by dictionary lookup,
 * a code typed in the name, or name similarity from Like and Sim. Top then orders the candidates
 * and cuts the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace IxtaTix
{
    /// <summary>
    /// Классификатор МССК 5.0 и подбор кода по имени: листы «Помещения и зоны» (коды «ПЗ …»)
    /// и «Элементы» (коды «ЭЛ …»). Порядок: словарь пользователя, код в имени, похожесть имени.
    /// </summary>
    public static class RoomCodesCore
    {
        // Встроенный классификатор — минимальный список: по одной записи на вид помещения
        // и класс элементов, которые различают окна; номера кодов — условные. Полный
        // классификатор МССК загружается из XLSX («Загрузить классификатор»).
        // Квартирные помещения — под «ПЗ 30» (MsskCode.IsApt), МОП и технические — под «ПЗ 10».
        static readonly string[] RoomData = {
            "ПЗ 30 01 001", "Жилая комната",
            "ПЗ 30 01 002", "Гостиная",
            "ПЗ 30 01 003", "Спальня",
            "ПЗ 30 01 004", "Кухня",
            "ПЗ 30 01 005", "Кухня-ниша",
            "ПЗ 30 01 006", "Кухня-столовая",
            "ПЗ 30 01 007", "Прихожая",
            "ПЗ 30 01 008", "Коридор внутриквартирный",
            "ПЗ 30 01 009", "Санузел",
            "ПЗ 30 01 010", "Ванная",
            "ПЗ 30 01 011", "Уборная",
            "ПЗ 30 01 012", "Гардеробная",
            "ПЗ 30 01 013", "Кладовая",
            "ПЗ 30 02 001", "Лоджия",
            "ПЗ 30 02 002", "Балкон",
            "ПЗ 30 02 003", "Терраса",
            "ПЗ 30 02 004", "Веранда",
            "ПЗ 10 01 001", "Лестничная клетка",
            "ПЗ 10 01 002", "Лифтовой холл",
            "ПЗ 10 01 003", "Вестибюль",
            "ПЗ 10 01 004", "Коридор",
            "ПЗ 10 01 005", "Тамбур",
            "ПЗ 10 01 006", "Колясочная",
            "ПЗ 10 02 001", "Мусоросборная камера",
            "ПЗ 10 02 002", "Помещение уборочного инвентаря",
            "ПЗ 10 02 003", "Электрощитовая",
            "ПЗ 10 02 004", "Индивидуальный тепловой пункт",
            "ПЗ 10 02 005", "Насосная",
            "ПЗ 10 02 006", "Венткамера",
            "ПЗ 10 03 001", "Автостоянка",
        };

        // Классы элементов, которые собирает окно «Коды МССК элементов»: код, наименование, класс IFC.
        static readonly string[] ElemData = {
            "ЭЛ 10 01", "Фундаменты", "IfcFooting",
            "ЭЛ 10 02", "Сваи", "IfcPile",
            "ЭЛ 20 01", "Стены наружные", "IfcWall",
            "ЭЛ 20 02", "Стены внутренние", "IfcWall",
            "ЭЛ 20 03", "Перегородки", "IfcWall",
            "ЭЛ 20 04", "Колонны", "IfcColumn",
            "ЭЛ 20 05", "Балки", "IfcBeam",
            "ЭЛ 20 06", "Перекрытия", "IfcSlab",
            "ЭЛ 20 07", "Кровля", "IfcRoof",
            "ЭЛ 30 01", "Лестницы", "IfcStair",
            "ЭЛ 30 02", "Пандусы", "IfcRamp",
            "ЭЛ 30 03", "Ограждения", "IfcRailing",
            "ЭЛ 40 01", "Окна", "IfcWindow",
            "ЭЛ 40 02", "Двери", "IfcDoor",
            "ЭЛ 40 03", "Витражи", "IfcCurtainWall",
            "ЭЛ 50 01", "Отделка", "IfcCovering",
            "ЭЛ 60 01", "Мебель", "IfcFurnishingElement",
            "ЭЛ 60 02", "Санитарные приборы", "IfcSanitaryTerminal",
        };

        /// <summary>
        /// Reads RoomData as name pairs and gives every record an empty IFC class.
        /// </summary>
        public static List<MsskCode> Builtin()
        {
            List<MsskCode> r = new List<MsskCode>();
            // The table is flat, so it advances by two: index i holds the code and i + 1 holds the
            // name; an odd-length table would throw on the last step.
            for (int i = 0; i < RoomData.Length; i += 2) r.Add(Make(RoomData[i], RoomData[i + 1], ""));
            return r;
        }

        public static List<MsskCode> BuiltinElements()
        {
            List<MsskCode> r = new List<MsskCode>();
            // Same as Builtin, but with three columns per record: code, name, IFC class.
            for (int i = 0; i < ElemData.Length; i += 3) r.Add(Make(ElemData[i], ElemData[i + 1], ElemData[i + 2]));
            return r;
        }

        /// <summary>
        /// Both loaders share Load and differ only in the sheet name looked up and the prefix added
        /// to bare codes.
        /// </summary>
        public static List<MsskCode> LoadXlsx(string path) { return Load(path, "Помещения и зоны", "ПЗ"); }
        public static List<MsskCode> LoadElementsXlsx(string path) { return Load(path, "Элементы", "ЭЛ"); }

        static MsskCode Make(string code, string name, string ifc)
        {
            // Norm is computed once here so that matching never has to normalize the classifier's
            // own names again.
            MsskCode c = new MsskCode { Code = code, Name = name, Ifc = ifc, Norm = Normalize(name) };
            // Only words of three or more characters become tokens, as Words filters them, so
            // short words never take part in word-level similarity.
            foreach (string t in Words(c.Norm)) c.Tokens.Add(t);
            return c;
        }

        // ---------------- XLSX (zip + XML) ----------------

        // Лист ищется по имени; на нём — строка заголовка со столбцами «Код…» и «Наимен…»
        // (и, если есть, «…IFC…»). Код без префикса получает префикс листа: «30 01» → «ПЗ 30 01».
        static List<MsskCode> Load(string path, string sheet, string prefix)
        {
            List<List<string>> rows;
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                // The workbook part lists the sheets; the sheet file itself is reached through its
                // relationship id in workbook.xml.rels.
                XDocument wb = Part(zip, "xl/workbook.xml");
                // The sheet name is trimmed and compared case-insensitively, so " элементы " still
                // finds the «Элементы» sheet.
                XElement sh = ByLocalName(wb, "sheet").FirstOrDefault(s => string.Equals(((string)s.Attribute("name") ?? "").Trim(), sheet, StringComparison.OrdinalIgnoreCase));
                if (sh == null) throw new InvalidDataException("В файле нет листа «" + sheet + "» классификатора МССК.");
                // The relationship id attribute sits in a namespace, so it is picked by local name
                // "id" rather than by a full XName.
                string rid = sh.Attributes().Where(a => a.Name.LocalName == "id").Select(a => a.Value).FirstOrDefault();
                XElement rel = ByLocalName(Part(zip, "xl/_rels/workbook.xml.rels"), "Relationship").First(x => (string)x.Attribute("Id") == rid);
                string target = (string)rel.Attribute("Target");
                // A Target starting with "/" is already rooted at the package top, so
                // "/xl/worksheets/sheet1.xml" loses its slash; otherwise it is relative to xl/, so
                // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
                target = target.StartsWith("/") ? target.Substring(1) : "xl/" + target;
                List<string> shared = new List<string>();
                // The shared string table is optional; each si entry is flattened by joining all
                // its t elements, which also covers rich-text runs split into several t.
                if (zip.GetEntry("xl/sharedStrings.xml") != null)
                    foreach (XElement si in ByLocalName(Part(zip, "xl/sharedStrings.xml"), "si"))
                        shared.Add(string.Concat(si.Descendants().Where(t => t.Name.LocalName == "t").Select(t => t.Value)));
                rows = ByLocalName(Part(zip, target), "row").Select(row => Cells(row, shared)).ToList();
            }
            // The header is the first row that has some cell containing «код» and some cell
            // containing «наимен»; rows above it, such as titles, are ignored.
            int head = rows.FindIndex(r => r.Any(v => Low(v).Contains("код")) && r.Any(v => Low(v).Contains("наимен")));
            if (head < 0) throw new InvalidDataException("На листе «" + sheet + "» нет столбцов «Код» и «Наименование».");
            List<string> header = rows[head];
            // A column like «Код IFC» would also contain «код», so cells mentioning ifc are
            // excluded from the code column and go to ifcCol instead.
            int codeCol = header.FindIndex(v => Low(v).Contains("код") && !Low(v).Contains("ifc"));
            int nameCol = header.FindIndex(v => Low(v).Contains("наимен"));
            int ifcCol = header.FindIndex(v => Low(v).Contains("ifc"));
            List<MsskCode> res = new List<MsskCode>();
            for (int i = head + 1; i < rows.Count; i++)
            {
                List<string> r = rows[i];
                string code = Regex.Replace(At(r, codeCol), "\\s+", " ").Trim().ToUpperInvariant(), name = At(r, nameCol).Trim();
                // Rows lacking either a code or a name are skipped, which drops blank lines and
                // heading rows that carry only a title.
                if (code.Length == 0 || name.Length == 0) continue;
                // For example, with prefix "ПЗ" a cell "30 01 005" becomes "ПЗ 30 01 005", while
                // "ПЗ 30 01 005" is kept as is.
                if (!code.StartsWith(prefix, StringComparison.Ordinal)) code = prefix + " " + code;
                res.Add(Make(code, name, ifcCol < 0 ? "" : At(r, ifcCol).Trim()));
            }
            return res;
        }

        /// <summary>
        /// A missing part is reported as a format error instead of a null reference, since every
        /// part the loader needs is required.
        /// </summary>
        static XDocument Part(ZipArchive zip, string name)
        {
            ZipArchiveEntry e = zip.GetEntry(name);
            if (e == null) throw new InvalidDataException("Файл не похож на XLSX: нет части " + name + ".");
            using (Stream s = e.Open()) return XDocument.Load(s);
        }

        static IEnumerable<XElement> ByLocalName(XContainer x, string local) { return x.Descendants().Where(e => e.Name.LocalName == local); }

        // Значения ячеек строки по столбцам (A=0, B=1 …); пропущенные ячейки — пустые строки.
        static List<string> Cells(XElement row, List<string> shared)
        {
            List<string> r = new List<string>();
            foreach (XElement c in row.Elements().Where(e => e.Name.LocalName == "c"))
            {
                string cellRef = (string)c.Attribute("r") ?? "";
                int col = 0;
                // Letters of the cell reference are read as base 26 with A=1: "AB12" gives 1·26 +
                // 2 = 28, then minus one below gives index 27.
                foreach (char ch in cellRef.TakeWhile(char.IsLetter)) col = col * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
                // A cell without a reference is placed right after the previous one.
                col = col > 0 ? col - 1 : r.Count;
                string t = (string)c.Attribute("t") ?? "", v;
                XElement ve = c.Elements().FirstOrDefault(e => e.Name.LocalName == "v");
                // Inline strings keep their text inside the cell, type "s" holds an index into the
                // shared table, and any other type uses the raw value text.
                if (t == "inlineStr") v = string.Concat(ByLocalName(c, "t").Select(e => e.Value));
                else if (t == "s" && ve != null) v = shared[int.Parse(ve.Value)];
                else v = ve != null ? ve.Value : "";
                while (r.Count <= col) r.Add("");
                // Skipped columns were padded with empty strings above, so the list index always
                // equals the column index.
                r[col] = v;
            }
            return r;
        }

        /// <summary>
        /// Out-of-range and negative indices, including a missing optional column (-1), read as
        /// empty.
        /// </summary>
        static string At(List<string> r, int i) { return i >= 0 && i < r.Count ? r[i] : ""; }
        static string Low(string s) { return (s ?? "").ToLowerInvariant(); }

        // ---------------- имена и ключи ----------------

        // «Кухня-ниша 1» → «кухня ниша»: нижний регистр, ё → е, слова из букв и цифр,
        // слова с цифрами (номера, размеры) отбрасываются. Пусто — имени нет.
        public static string Normalize(string name)
        {
            string s = (name ?? "").ToLowerInvariant().Replace('ё', 'е');
            // Splitting on anything that is not a letter or digit keeps "2х3" as one word, which
            // is then dropped because it contains digits; "Ёмкость 2х3" gives "емкость".
            return string.Join(" ", Regex.Split(s, "[^\\p{L}\\p{Nd}]+").Where(w => w.Length > 0 && !w.Any(char.IsDigit)));
        }

        /// <summary>
        /// The key separates apartment and common-area entries for the same name: "кухня" gives
        /// "кв|кухня" or "моп|кухня".
        /// </summary>
        public static string DictKey(string norm, bool apt) { return (apt ? "кв|" : "моп|") + norm; }
        /// <summary>
        /// The IFC class is upper-cased so keys do not depend on its case: ("IfcWall", "стена")
        /// gives "IFCWALL|стена".
        /// </summary>
        public static string ElemKey(string ifcClass, string norm) { return (ifcClass ?? "").ToUpperInvariant() + "|" + norm; }

        static IEnumerable<string> Words(string norm) { return norm.Split(' ').Where(w => w.Length >= 3); }

        /// <summary>
        /// The word is padded with "_" so its start and end form their own trigrams: "дом" gives
        /// "_до", "дом", "ом_".
        /// </summary>
        static IEnumerable<string> GramsOf(string w)
        {
            string p = "_" + w + "_";
            for (int i = 0; i + 3 <= p.Length; i++) yield return p.Substring(i, 3);
        }

        // ---------------- подбор ----------------

        // Помещение: словарь (100, «словарь»), код в имени (100, «код»), затем похожесть имени.
        // Запись не своей группы (квартира / МОП) теряет 20 баллов.
        public static List<CodeMatch> Match(string name, bool apt, List<MsskCode> cls, Dictionary<string, string> dict, int max)
        {
            string norm = Normalize(name);
            List<CodeMatch> res = new List<CodeMatch>();
            string code;
            // A dictionary code not present in cls resolves to null and Add ignores it.
            if (dict != null && norm.Length > 0 && dict.TryGetValue(DictKey(norm, apt), out code)) Add(res, cls.FirstOrDefault(c => c.Code == code), 100, "словарь");
            Add(res, CodeIn(name, cls), 100, "код");
            foreach (MsskCode c in cls)
            {
                string src;
                // For example, a record in the other group whose Norm equals the name scores 100 −
                // 20 = 80 and still passes the 35 cutoff.
                int sc = Like(norm, c, out src) - (c.IsApt == apt ? 0 : 20);
                Add(res, c, sc, src);
            }
            return Top(res, max);
        }

        // Тип элемента: names = тип, семейство, категория (в этом порядке, с убывающим весом).
        // Запись с другим классом IFC теряет 25 баллов.
        public static List<CodeMatch> MatchElement(string[] names, string ifcClass, List<MsskCode> cls, Dictionary<string, string> dict, int max)
        {
            double[] weights = { 1.0, 0.95, 0.85 };
            // The dictionary key is built from the type name, falling back to the family name when
            // the type name is empty.
            string key = Normalize(names[0].Length > 0 ? names[0] : names[1]);
            List<CodeMatch> res = new List<CodeMatch>();
            string code;
            if (dict != null && key.Length > 0 && dict.TryGetValue(ElemKey(ifcClass, key), out code)) Add(res, cls.FirstOrDefault(c => c.Code == code), 100, "словарь");
            // A code may be typed in any of the names, so each one is scanned.
            foreach (string n in names) Add(res, CodeIn(n, cls), 100, "код");
            foreach (MsskCode c in cls)
            {
                int best = 0; string bestSrc = "";
                // At most three names are scored, one per weight, and the record keeps the best
                // weighted score and its source.
                for (int i = 0; i < names.Length && i < weights.Length; i++)
                {
                    string src;
                    // For example, a family-name score of 80 becomes round(80 × 0.95) = 76.
                    int sc = (int)Math.Round(Like(Normalize(names[i]), c, out src) * weights[i]);
                    if (sc > best) { best = sc; bestSrc = src; }
                }
                // Records with no IFC class are not penalized, so a classifier loaded without an
                // IFC column matches on names alone.
                if (c.Ifc.Length > 0 && !string.Equals(c.Ifc, ifcClass, StringComparison.OrdinalIgnoreCase)) best -= 25;
                Add(res, c, best, bestSrc);
            }
            return Top(res, max);
        }

        // Поиск по строке: номер кода («30 01», «ПЗ 30 01 005») — «код», часть наименования — «есть в имени»,
        // иначе похожесть. Для помещений записи не своей группы идут ниже.
        public static List<CodeMatch> Search(string query, bool apt, List<MsskCode> cls, int max)
        {
            // Digits are taken from the raw query, not the normalized one, because Normalize drops
            // every word containing a digit.
            string q = Normalize(query), digits = string.Join(" ", Regex.Matches(query ?? "", "\\d+").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value));
            List<CodeMatch> res = new List<CodeMatch>();
            foreach (MsskCode c in cls)
            {
                int sc; string src;
                // num is the code after its sheet prefix: "ПЗ 30 01 005" gives "30 01 005".
                string num = c.Code.Substring(c.Code.IndexOf(' ') + 1);
                // Both sides get a trailing space so only whole groups match: digits "30 01" match
                // "30 01 005 ", but "30 0" does not.
                if (digits.Length > 0 && (num + " ").StartsWith(digits + " ", StringComparison.Ordinal)) { sc = 100; src = "код"; }
                else if (q.Length > 0 && c.Norm.Contains(q)) { sc = c.Norm.StartsWith(q, StringComparison.Ordinal) ? 95 : 90; src = "есть в имени"; }
                else sc = Like(q, c, out src);
                if (c.IsApt != apt) sc -= 20;
                Add(res, c, sc, src);
            }
            return Top(res, max);
        }

        // Код, набранный в имени: группы цифр через пробел или точку, с префиксом листа или без.
        // Длинная запись укорачивается с конца, пока не найдётся код («30 01 005 2» → «30 01 005»).
        static MsskCode CodeIn(string name, List<MsskCode> cls)
        {
            foreach (System.Text.RegularExpressions.Match m in Regex.Matches(name ?? "", "\\d+(?:[\\s.]+\\d+)+"))
            {
                List<string> parts = Regex.Split(m.Value.Trim(), "[\\s.]+").ToList();
                // Groups are dropped from the end until a match is found, but never below two
                // groups.
                for (; parts.Count >= 2; parts.RemoveAt(parts.Count - 1))
                {
                    string num = " " + string.Join(" ", parts);
                    // The IndexOf check makes num cover everything after the first space, so " 01
                    // 005" cannot match "ПЗ 30 01 005"; "Кухня 30.01.004" gives " 30 01 004",
                    // which matches "ПЗ 30 01 004".
                    MsskCode c = cls.FirstOrDefault(x => x.Code.EndsWith(num, StringComparison.Ordinal) && x.Code.IndexOf(' ') == x.Code.Length - num.Length);
                    if (c != null) return c;
                }
            }
            return null;
        }

        // Похожесть нормализованного имени на запись, 0–100:
        // 100 — то же имя; 70–95 — наименование записи целиком есть в имени («есть в имени»);
        // иначе по словам: слово совпало — 1, та же основа — 0,95, иначе сходство триграмм;
        // оценка — среднее гармоническое точности и полноты, не выше 95 («похоже»).
        static int Like(string norm, MsskCode c, out string src)
        {
            src = "похоже";
            // An empty name or record name scores 0, which Add then discards.
            if (norm.Length == 0 || c.Norm.Length == 0) return 0;
            if (norm == c.Norm) { src = "имя"; return 100; }
            if ((" " + norm + " ").Contains(" " + c.Norm + " "))
            {
                src = "есть в имени";
                // Integer arithmetic applies: name "кухня ниша" (10 characters) with record
                // "кухня" (5) gives 70 + 125 / 10 = 82.
                return Math.Min(95, 70 + 25 * c.Norm.Length / norm.Length);
            }
            List<string> q = Words(norm).ToList(), e = c.Tokens.ToList();
            if (q.Count == 0 || e.Count == 0) return 0;
            // p averages, over query words, the best match among record tokens; r does the same
            // from the record side. For example, "коридор общий" against "коридор
            // внутриквартирный" gives p = 0.5 and r = 0.5, so the score is 50.
            double p = q.Average(a => e.Max(b => Sim(a, b))), r = e.Average(b => q.Max(a => Sim(a, b)));
            return p + r == 0 ? 0 : (int)Math.Round(Math.Min(95, 100 * 2 * p * r / (p + r)));
        }

        static double Sim(string a, string b)
        {
            // Equal words score 1.
            if (a == b) return 1;
            int n = 0, min = Math.Min(a.Length, b.Length);
            while (n < min && a[n] == b[n]) n++;
            // A shared prefix of at least max(4, shorter length − 2) counts as the same stem:
            // "коридорный" and "коридор" share 7 characters, 7 ≥ 5, so the score is 0.95.
            if (n >= Math.Max(4, min - 2)) return 0.95;
            HashSet<string> ga = new HashSet<string>(GramsOf(a));
            List<string> gb = GramsOf(b).ToList();
            // This is the Dice coefficient of the trigrams; gb is a list, so a trigram repeated in
            // b counts each time it occurs.
            double d = 2.0 * gb.Count(ga.Contains) / (ga.Count + gb.Count);
            // Weak overlaps below 0.5 are zeroed so that unrelated words do not lift the average
            // in Like.
            return d >= 0.5 ? d : 0;
        }

        // Одна запись — один вариант с лучшей оценкой; первыми — словарь и код, затем по оценке
        // и глубине кода (точнее — выше). Оценки ниже 35 не показываются.
        static void Add(List<CodeMatch> res, MsskCode c, int score, string src)
        {
            // Null records, such as unmatched dictionary or code lookups, and scores below 35 are
            // dropped here.
            if (c == null || score < 35) return;
            // A record already in the list is not added again, so a later call for the same record
            // is ignored and the order of the Add calls in the matchers decides which source and
            // score it keeps.
            CodeMatch m = res.FirstOrDefault(x => x.Item == c);
            if (m == null) res.Add(new CodeMatch { Item = c, Score = score, Source = src });
        }

        /// <summary>
        /// Sources other than dictionary and code, such as «имя» or «похоже», all share rank 2 and
        /// are ordered by score.
        /// </summary>
        static int Rank(CodeMatch m) { return m.Source == "словарь" ? 0 : m.Source == "код" ? 1 : 2; }

        static List<CodeMatch> Top(List<CodeMatch> res, int max)
        {
            // The final ordinal tie-break on the code makes the order stable for equal scores and
            // depths.
            return res.OrderBy(Rank).ThenByDescending(m => m.Score).ThenByDescending(m => m.Item.Depth).ThenBy(m => m.Item.Code, StringComparer.Ordinal).Take(max).ToList();
        }
    }
}
