/*
 * Report output for the check results and for the tool tables. StatusOf and GroupByType feed the
 * results tab; BuildHtml writes one self-contained page; BuildXlsx writes an Office Open XML
 * workbook by hand (parts in a zip, inline strings, one style per row fill), so no spreadsheet
 * library is needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace IxtaTix
{
    public static class Report
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Один лист книги: заголовок, ширины колонок, строки (значения, заливка 0 нет, 2 ошибка, 3 ок, 4 серый, 5 предупреждение).
        public class Sheet
        {
            /// <summary>
            /// Header becomes row 1 in bold. Each Rows entry holds the cell values and a fill code,
            /// written from row 2 down. Widths gives one width per column starting at A and must be
            /// set, because SheetXml reads its length.
            /// </summary>
            public string Name = "";
            public string[] Header = new string[0];
            public int[] Widths;
            public List<Tuple<object[], int>> Rows = new List<Tuple<object[], int>>();
        }

        // "fail", "ok", "na" (нечего проверять) или "unchecked" (требования не проверяются)
        public static string StatusOf(Result r)
        {
            // Failure wins over every other state. A result with nothing checked that is not
            // mandatory is "na". One with no requirements is "unchecked". A mandatory result with
            // Total 0 and some requirements counts as "ok".
            if (!r.Ok) return "fail";
            if (r.Total == 0 && !r.Mandatory) return "na";
            if (r.Requirements == 0) return "unchecked";
            return "ok";
        }

        // Группы элементов с одинаковыми моделью, категорией, типом, классом IFC и ошибками, в порядке первого появления.
        public static List<TypeGroup> GroupByType(List<Item> items)
        {
            var groups = new List<TypeGroup>();
            var byKey = new Dictionary<string, TypeGroup>();
            foreach (Item it in items)
            {
                string key = string.Join("\u0001", new[] { it.Model, it.Category, it.Type, it.Ifc }) + "\u0002" + string.Join("\u0001", it.Errs);
                TypeGroup g;
                if (!byKey.TryGetValue(key, out g))
                {
                    g = new TypeGroup { Model = it.Model ?? "", Category = it.Category ?? "", Type = it.Type ?? "", Ifc = it.Ifc ?? "", Errs = it.Errs.ToList() };
                    byKey[key] = g; groups.Add(g);
                }
                // Each item joins the group of the first item with its key, so Ids and Items keep
                // input order inside a group.
                g.Ids.Add(it.Id);
                g.Items.Add(it);
            }
            return groups;
        }

        // Сведения о проверке, общие для HTML и XLSX.
        static List<Tuple<string, string>> MetaRows(ReportMeta meta) => new List<Tuple<string, string>> {
            Tuple.Create("Программа", meta.Product), Tuple.Create("Дата", meta.Date),
            Tuple.Create("Модели", string.Join("; ", meta.Models)), Tuple.Create("IDS", string.Join("; ", meta.Ids)),
            Tuple.Create("Маппинг", meta.Mapping), Tuple.Create("Что проверяется", meta.Scope), Tuple.Create("Классы по категориям", meta.Catmap) };

        /// <summary>
        /// Any status other than the three named, including "unchecked", is shown as not checked.
        /// </summary>
        static string StatusText(string st) => st == "fail" ? "С ошибками" : st == "ok" ? "Без ошибок" : st == "na" ? "Не применимо" : "Не проверено";

        // ────────── HTML

        static string H(string s)
        {
            // H escapes text for HTML and for XML content and attributes, after Clean has dropped
            // characters XML cannot hold. The single quote is left as it is, and every attribute
            // written here is double-quoted.
            var sb = new StringBuilder();
            foreach (char c in Clean(s))
            {
                if (c == '&') sb.Append("&amp;");
                else if (c == '<') sb.Append("&lt;");
                else if (c == '>') sb.Append("&gt;");
                else if (c == '"') sb.Append("&quot;");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // Символы, недопустимые в XML 1.0 (управляющие, кроме табуляции и переводов строки), выбрасываются.
        static string Clean(string s)
        {
            // Tab, LF and CR are the only control characters kept. A null or empty input gives an
            // empty string.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c < ' ' && c != '\t' && c != '\n' && c != '\r') continue;
                if (c == '\uFFFE' || c == '\uFFFF') continue;
                // A high surrogate followed by a low one is kept as a pair, and ++i skips the low
                // half. A surrogate on its own is dropped on the next line, since it is not a
                // valid character alone.
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { sb.Append(c).Append(s[++i]); continue; }
                if (char.IsSurrogate(c)) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The page is self-contained, with inline CSS whose class names match the StatusOf strings
        /// and the finding levels, so colours follow the status.
        /// </summary>
        public static string BuildHtml(RunResult res, ReportMeta meta)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html lang=\"ru\"><head><meta charset=\"utf-8\"><title>").Append(H(meta.Title)).Append("</title>\n<style>\n")
              .Append("body{font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222;margin:24px}")
              .Append("table{border-collapse:collapse;margin:6px 0 14px}td,th{border:1px solid #ccc;padding:3px 6px;text-align:left;vertical-align:top}")
              .Append("th{background:#f0f0f0}.fail{color:#b00020}.ok{color:#1b7f3b}.na,.unchecked,.info{color:#777}.warning{color:#9a6700}.error{color:#b00020}")
              .Append("h2{margin-top:28px;border-bottom:1px solid #ddd}.meta td:first-child{color:#555}ul{margin:4px 0}\n</style></head><body>\n");
            sb.Append("<h1>").Append(H(meta.Title)).Append("</h1>\n<table class=\"meta\">");
            // Rows with a null or empty value are left out of the HTML table, while the XLSX info
            // sheet lists every row.
            void Row(string k, string v) { if (!string.IsNullOrEmpty(v)) sb.Append("<tr><td>").Append(H(k)).Append("</td><td>").Append(H(v)).Append("</td></tr>"); }
            foreach (var m in MetaRows(meta)) Row(m.Item1, m.Item2);
            // Written as a plain fraction, such as "3 из 120".
            Row("Элементов с ошибками", res.FailedCount + " из " + res.Checked);
            Row("Спецификаций с ошибками", res.SpecsFailed + " из " + res.Applicable);
            sb.Append("</table>\n");
            if (meta.Findings.Count > 0)
            {
                sb.Append("<h3>Настройка экспорта</h3><ul>");
                // Item1 of a finding becomes the CSS class and Item2 the text, so "error" or
                // "warning" picks its colour from the style sheet.
                foreach (var f in meta.Findings) sb.Append("<li class=\"").Append(H(f.Item1)).Append("\">").Append(H(f.Item2)).Append("</li>");
                sb.Append("</ul>\n");
            }
            // сводка по спецификациям
            sb.Append("<h2>Спецификации</h2>\n<table><tr><th></th><th>Набор</th><th>Спецификация</th><th>Проверено</th><th>Ошибок</th><th>Статус</th></tr>");
            for (int i = 0; i < res.Results.Count; i++)
            {
                Result r = res.Results[i];
                string st = StatusOf(r);
                // Each summary row links to #r{i}, and the detail loop gives heading i the same
                // id, so both loops must walk res.Results in the same order.
                sb.Append("<tr class=\"").Append(st).Append("\"><td>").Append(st == "fail" ? "✗" : st == "ok" ? "✓" : "–").Append("</td><td>").Append(H(r.Ids))
                  .Append("</td><td><a href=\"#r").Append(i).Append("\">").Append(H(r.Name)).Append("</a></td><td>").Append(r.Total).Append("</td><td>").Append(r.Failed)
                  .Append("</td><td>").Append(StatusText(st)).Append("</td></tr>");
            }
            sb.Append("</table>\n");
            // подробно: описание, по моделям, частые ошибки, элементы
            for (int i = 0; i < res.Results.Count; i++)
            {
                Result r = res.Results[i];
                string st = StatusOf(r);
                sb.Append("<h2 id=\"r").Append(i).Append("\" class=\"").Append(st).Append("\">").Append(H(r.Name)).Append("</h2>\n<p>")
                  .Append(H(r.Ids)).Append(" · ").Append(StatusText(st)).Append(" · проверено ").Append(r.Total).Append(", с ошибками ").Append(r.Failed)
                  .Append(", без ошибок ").Append(r.Passed).Append(r.Mandatory ? " · обязательна" : "").Append("</p>\n");
                if (!string.IsNullOrEmpty(r.Description)) sb.Append("<p>").Append(H(r.Description)).Append("</p>\n");
                if (!string.IsNullOrEmpty(r.Instructions)) sb.Append("<p>Указания: ").Append(H(r.Instructions)).Append("</p>\n");
                if (!string.IsNullOrEmpty(r.Applicability)) sb.Append("<p>Применяется к: ").Append(H(r.Applicability)).Append("</p>\n");
                // The per-model line appears only when more than one model contributed, written as
                // model — failed/total.
                if (r.PerModel.Count > 1)
                    sb.Append("<p>По моделям: ").Append(H(string.Join("; ", r.PerModel.Select(x => x.Model + " — " + x.Failed + "/" + x.Total)))).Append("</p>\n");
                foreach (string n in r.Notes) sb.Append("<p class=\"warning\">⚠ ").Append(H(n)).Append("</p>\n");
                if (r.ErrorGroups.Count > 0)
                {
                    sb.Append("<table><tr><th>Ошибка</th><th>Элементов</th></tr>");
                    foreach (ErrGroup g in r.ErrorGroups) sb.Append("<tr><td>").Append(H(g.Msg)).Append("</td><td>").Append(g.Count).Append("</td></tr>");
                    sb.Append("</table>\n");
                }
                if (r.Items.Count > 0)
                {
                    sb.Append("<table><tr><th>Модель</th><th>Элемент</th><th>Категория</th><th>Класс IFC</th><th>Уровень</th><th>ElementId</th><th>Ошибки</th></tr>");
                    foreach (Item it in r.Items)
                    {
                        sb.Append("<tr><td>").Append(H(it.Model)).Append("</td><td>").Append(H(it.Name)).Append("</td><td>").Append(H(it.Category))
                          .Append("</td><td>").Append(H(it.Ifc)).Append("</td><td>").Append(H(it.Level)).Append("</td><td>").Append(H(it.Id)).Append("</td><td><ul>");
                        // Each element's errors form a list inside one cell.
                        foreach (string e in it.Errs) sb.Append("<li>").Append(H(e)).Append("</li>");
                        sb.Append("</ul></td></tr>");
                    }
                    sb.Append("</table>\n");
                }
            }
            sb.Append("</body></html>\n");
            return sb.ToString();
        }

        // ────────── XLSX

        // Отчёт о проверке: лист спецификаций, лист элементов с ошибками и лист сведений.
        public static byte[] BuildXlsx(RunResult res, ReportMeta meta)
        {
            var specs = new Sheet { Name = "Спецификации", Header = new[] { "Статус", "Набор", "Спецификация", "Проверено", "Ошибок", "Без ошибок", "Описание" },
                Widths = new[] { 14, 30, 50, 12, 12, 12, 60 } };
            foreach (Result r in res.Results)
            {
                string st = StatusOf(r);
                // The row fill follows the status: 2 for fail, 3 for ok, and 4 for na and
                // unchecked.
                specs.Rows.Add(Tuple.Create(new object[] { StatusText(st), r.Ids, r.Name, r.Total, r.Failed, r.Passed, r.Description }, st == "fail" ? 2 : st == "ok" ? 3 : 4));
            }
            var items = new Sheet { Name = "Элементы", Header = new[] { "Набор", "Спецификация", "Модель", "Категория", "Класс IFC", "Элемент", "Уровень", "ElementId", "UniqueId", "Ошибки" },
                Widths = new[] { 24, 40, 24, 20, 20, 30, 16, 12, 30, 80 } };
            foreach (Result r in res.Results)
                foreach (Item it in r.Items)
                {
                    long id;
                    // An ElementId that parses as a long becomes a number cell, so it sorts
                    // numerically. Any other id stays text. All errors share one cell, one per
                    // line.
                    items.Rows.Add(Tuple.Create(new object[] { r.Ids, r.Name, it.Model, it.Category, it.Ifc, it.Name, it.Level,
                        long.TryParse(it.Id, NumberStyles.Integer, Inv, out id) ? (object)id : it.Id, it.Uid, string.Join("\n", it.Errs) }, 0));
                }
            var info = new Sheet { Name = "Сведения", Header = new[] { "Параметр", "Значение" }, Widths = new[] { 30, 80 } };
            // Add keeps rows whose value is null or empty. On an unfilled row RowXml then writes
            // no cell for a null value.
            void Add(string k, object v, int fill = 0) { info.Rows.Add(Tuple.Create(new object[] { k, v }, fill)); }
            Add("Отчёт", meta.Title);
            foreach (var m in MetaRows(meta)) Add(m.Item1, m.Item2);
            Add("Проверено элементов", res.Checked);
            Add("Элементов с ошибками", res.FailedCount);
            Add("Спецификаций", res.Specs);
            Add("Применимых спецификаций", res.Applicable);
            Add("Спецификаций с ошибками", res.SpecsFailed);
            // Findings are coloured by level: 2 for error, 5 for warning, and no fill otherwise.
            foreach (var f in meta.Findings) Add("Настройка экспорта", f.Item2, f.Item1 == "error" ? 2 : f.Item1 == "warning" ? 5 : 0);
            return BuildXlsx(new List<Sheet> { specs, items, info });
        }

        // Имена листов задают вызывающие: короткие, разные, без []:*?/\.
        public static byte[] BuildXlsx(List<Sheet> sheets)
        {
            // Writes the smallest package that opens: content types, root relationships, workbook,
            // workbook relationships, one part per sheet, and the styles. leaveOpen keeps ms
            // usable after the archive is disposed, and that dispose writes the zip's central
            // directory, so ms.ToArray must come after it.
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    var ct = new StringBuilder("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                        "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                        "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                        "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                        "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
                    var wb = new StringBuilder("<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
                    var rels = new StringBuilder("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                    for (int i = 1; i <= sheets.Count; i++)
                    {
                        // Sheet i, counted from 1, gets part sheet{i}.xml, sheetId i and
                        // relationship rId{i}. The content types must list each part, so the three
                        // builders grow together in one loop.
                        ct.Append("<Override PartName=\"/xl/worksheets/sheet").Append(i).Append(".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                        wb.Append("<sheet name=\"").Append(H(sheets[i - 1].Name)).Append("\" sheetId=\"").Append(i).Append("\" r:id=\"rId").Append(i).Append("\"/>");
                        rels.Append("<Relationship Id=\"rId").Append(i).Append("\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet").Append(i).Append(".xml\"/>");
                        Part(zip, "xl/worksheets/sheet" + i + ".xml", SheetXml(sheets[i - 1]));
                    }
                    // The styles relationship takes the next free id, rId4 after three sheets, so
                    // it never clashes with a sheet's id.
                    rels.Append("<Relationship Id=\"rId").Append(sheets.Count + 1).Append("\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
                    Part(zip, "[Content_Types].xml", ct.Append("</Types>").ToString());
                    Part(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                        "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                    Part(zip, "xl/workbook.xml", wb.Append("</sheets></workbook>").ToString());
                    Part(zip, "xl/_rels/workbook.xml.rels", rels.ToString());
                    Part(zip, "xl/styles.xml", Styles);
                }
                return ms.ToArray();
            }
        }

        static void Part(ZipArchive zip, string name, string xml)
        {
            // Each part is UTF-8 without a byte-order mark, with the XML declaration in front.
            // Disposing the writer closes the entry stream, which Create mode requires before the
            // next entry can be opened.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
        }

        // Заливки по индексу: 0 нет, 1 обязательная gray125, 2 ошибка, 3 ок, 4 серый, 5 предупреждение.
        // Стиль ячейки с тем же номером даёт ту же заливку; стиль 1 — жирный заголовок.
        static readonly string Styles =
            "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
            "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
            "<fills count=\"6\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>" +
            Fill("FFFFC7CE") + Fill("FFC6EFCE") + Fill("FFEDEDED") + Fill("FFFFEB9C") + "</fills>" +
            "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
            "<cellXfs count=\"6\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
            "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            Xf(2) + Xf(3) + Xf(4) + Xf(5) + "</cellXfs>" +
            "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>";
        /// <summary>
        /// A solid fill in the given ARGB colour. The order of the four calls in Styles fixes their
        /// fill indexes.
        /// </summary>
        static string Fill(string rgb) => "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"" + rgb + "\"/><bgColor indexed=\"64\"/></patternFill></fill>";
        /// <summary>
        /// applyFill makes the application use this format's fill for the cell. The default font is
        /// kept, so filled rows are not bold.
        /// </summary>
        static string Xf(int fill) => "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"" + fill + "\" borderId=\"0\" xfId=\"0\" applyFill=\"1\"/>";

        static string Col(int i)
        {
            string s = "";
            // Converts a zero-based column index to letters in bijective base 26: 0 → A, 25 → Z,
            // 26 → AA. For 26, i becomes 27, so (27-1)%26 = 0 gives A and i becomes 1. Then 0
            // gives A again, so the result is AA.
            for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
            return s;
        }

        static string SheetXml(Sheet s)
        {
            var sb = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
            // Row 1 is frozen, so the header stays visible while scrolling.
            sb.Append("<sheetViews><sheetView workbookViewId=\"0\"><pane ySplit=\"1\" topLeftCell=\"A2\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews>");
            sb.Append("<cols>");
            for (int i = 0; i < s.Widths.Length; i++)
                sb.Append("<col min=\"").Append(i + 1).Append("\" max=\"").Append(i + 1).Append("\" width=\"").Append(s.Widths[i]).Append("\" customWidth=\"1\"/>");
            sb.Append("</cols><sheetData>");
            // The header is row 1 with style 1, the bold font. Data rows follow from row 2 with
            // their own fill codes.
            RowXml(sb, 1, s.Header, 1);
            int n = 2;
            foreach (var r in s.Rows) RowXml(sb, n++, r.Item1, r.Item2);
            sb.Append("</sheetData></worksheet>");
            return sb.ToString();
        }

        static void RowXml(StringBuilder sb, int row, object[] cells, int style)
        {
            sb.Append("<row r=\"").Append(row).Append("\">");
            for (int i = 0; i < cells.Length; i++)
            {
                // The cell tag is left open so each case can add its type before closing it.
                // Column 0 in row 2 gives A2, and style 0 leaves out the s attribute.
                string at = "<c r=\"" + Col(i) + row + "\"" + (style != 0 ? " s=\"" + style + "\"" : "");
                object v = cells[i];
                // On an unstyled row a null value writes nothing. On a coloured row it writes an
                // empty styled cell, so the fill has no gap.
                if (v == null) { if (style != 0) sb.Append(at).Append("/>"); continue; }
                // Booleans are written as type b with 1 or 0.
                if (v is bool) { sb.Append(at).Append(" t=\"b\"><v>").Append((bool)v ? 1 : 0).Append("</v></c>"); continue; }
                // NaN and infinities have no number form in SpreadsheetML and go out as text.
                if ((v is double d && !double.IsNaN(d) && !double.IsInfinity(d)) || v is int || v is long)
                { sb.Append(at).Append("><v>").Append(v is double x ? x.ToString("R", Inv) : Convert.ToString(v, Inv)).Append("</v></c>"); continue; }
                // Strings and all remaining values become inline strings passed through H.
                // xml:space="preserve" keeps leading and trailing spaces and the line breaks in
                // the errors column.
                sb.Append(at).Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(H(Convert.ToString(v, Inv))).Append("</t></is></c>");
            }
            sb.Append("</row>");
        }
    }
}
