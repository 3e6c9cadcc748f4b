/*
 * Turns lists of error messages into WPF FlowDocuments for tooltips. KindOf sorts each message
 * into one of six static kinds by its opening words; Short, Build and Split all rely on it. Build
 * groups and orders messages by kind, then uses Split to move a quoted Revit parameter and a
 * dotted IFC property into their own table columns. Brushes are created once, frozen, and shared
 * by every document built. Lines makes a simpler list document without any classification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace IxtaTix
{
    // Build the detail text for a grouped-error tooltip: a headline, the problem
    // count with a colour-coded chip per problem type, and a four-column table
    // with one row per problem. Each problem type has its own chip colours.
    public static class ErrDetail
    {
        /// <summary>
        /// The byte casts keep only the low 8 bits of each shift, so 0x3D3325 gives red 0x3D, green
        /// 0x33 and blue 0x25. Freezing makes the brush immutable, so the static instances can be
        /// shared by all documents.
        /// </summary>
        static Brush B(uint rgb)
        {
            var b = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            b.Freeze();
            return b;
        }

        public static readonly Brush Light  = B(0xEFE2CC);
        public static readonly Brush Muted  = B(0xA89A82);
        public static readonly Brush Accent = B(0xFC5C02);
        public static readonly Brush Line   = B(0x3D3325);

        /// <summary>
        /// Kind does not override equality, so grouping and ordering compare by reference; this
        /// works because KindOf always returns one of the six static instances below.
        /// </summary>
        public class Kind
        {
            public string Title;
            public Brush Fg, Bg;
        }

        static readonly Kind NoParam = new Kind { Title = "нет параметра",              Fg = B(0xFFB3A6), Bg = B(0x5A2219) };
        static readonly Kind Empty   = new Kind { Title = "не заполнен",                Fg = B(0xFFC58A), Bg = B(0x55320F) };
        static readonly Kind NoMap   = new Kind { Title = "нет в маппинге",             Fg = B(0xD7B8FF), Bg = B(0x3B2A55) };
        static readonly Kind Cls     = new Kind { Title = "класс IFC",                  Fg = B(0x9FD0FF), Bg = B(0x1D3A55) };
        static readonly Kind Mat     = new Kind { Title = "материал / классификация",   Fg = B(0x9FE0C8), Bg = B(0x1D4A3C) };
        static readonly Kind Value   = new Kind { Title = "значение",                   Fg = B(0xF3D27A), Bg = B(0x4F4115) };
        /// <summary>
        /// Position in this array sets the order of summary chips and table rows; every kind that
        /// KindOf returns is listed, so IndexOf never returns -1 here.
        /// </summary>
        static readonly Kind[] Order = { NoParam, Empty, NoMap, Cls, Mat, Value };

        /// <summary>
        /// The checks run in a fixed order and the first match wins. Leading spaces are ignored,
        /// and null becomes empty and falls through to Value. For example, "Свойство X не
        /// выгружается" is NoMap, but "Свойство X должно …" is Value.
        /// </summary>
        public static Kind KindOf(string err)
        {
            var e = (err ?? "").TrimStart();
            if (e.StartsWith("Нет параметра", StringComparison.Ordinal)) return NoParam;
            if (e.StartsWith("Не заполнен", StringComparison.Ordinal) || e.Contains("параметр пуст")) return Empty;
            if (e.StartsWith("Нет набора свойств", StringComparison.Ordinal)
                || e.StartsWith("Нет свойства", StringComparison.Ordinal)
                || e.StartsWith("Нет в маппинге", StringComparison.Ordinal)
                || (e.StartsWith("Свойство", StringComparison.Ordinal) && e.Contains("не выгружается"))) return NoMap;
            if (e.StartsWith("Класс", StringComparison.Ordinal) || e.StartsWith("Тип IFC", StringComparison.Ordinal)) return Cls;
            if (e.StartsWith("Нет нужного материала", StringComparison.Ordinal)
                || e.StartsWith("Нет нужной классификации", StringComparison.Ordinal)) return Mat;
            return Value;
        }

        // “нет в маппинге 7, значение 4, не заполнен 3”
        public static string Short(IList<string> errs)
        {
            // Ties in count keep first-seen order because the sort is stable. A single kind
            // returns just its title without a count, and an empty list returns an empty string.
            var groups = errs.GroupBy(e => KindOf(e).Title).OrderByDescending(x => x.Count()).ToList();
            if (groups.Count == 1) return groups[0].Key;
            return string.Join(", ", groups.Select(x => x.Key + " " + x.Count()));
        }

        /// <summary>
        /// Quoted takes the first «…» text, ParamRef takes a quoted name that follows "в параметре"
        /// or "очистите параметр", and PropRef takes the first pair of identifier-like words joined
        /// by a dot, such as "Pset.Name".
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Quoted =
            new System.Text.RegularExpressions.Regex("«([^»]+)»");
        static readonly System.Text.RegularExpressions.Regex ParamRef =
            new System.Text.RegularExpressions.Regex("(?:в параметре|очистите параметр)\\s*«([^»]+)»");
        static readonly System.Text.RegularExpressions.Regex PropRef =
            new System.Text.RegularExpressions.Regex(@"\b([A-Za-z][\w]*)\.([A-Za-z][\w]*)\b");

        // Pull the Revit parameter and the IFC property out of a message so each
        // can sit in its own column; what is left becomes the explanation.
        public static void Split(string err, out string param, out string prop, out string rest)
        {
            param = "";
            prop = "";
            rest = err ?? "";
            var k = KindOf(rest);

            var qm = Quoted.Match(rest);
            // The first quoted text counts as the parameter only for the NoParam and Empty kinds,
            // and only when it starts within the first 40 characters.
            if (qm.Success && qm.Index < 40 && (k == NoParam || k == Empty))
                param = qm.Groups[1].Value;

            var pm = ParamRef.Match(rest);
            string refClause = null;
            // The whole matched phrase is kept so it can be cut out together with its lead-in
            // words, not just the quoted name.
            if (param.Length == 0 && pm.Success)
            {
                param = pm.Groups[1].Value;
                refClause = pm.Value;
            }

            var rm = PropRef.Match(rest);
            // Any match contains a dot, which Build needs to split the property into prefix and
            // name.
            if (rm.Success) prop = rm.Value;

            // The removals come first and the regex passes tidy up what they leave: loose
            // connecting words, double spaces, a trailing dash and the kind's opening words. For
            // example, "Нет параметра «A» в типе" gives param "A", then "Нет параметра  в типе",
            // then "Нет параметра в типе", and finally "в типе".
            var clean = rest;
            if (refClause != null) clean = clean.Replace(refClause, "").Trim();
            else if (param.Length > 0) clean = clean.Replace("«" + param + "»", "").Trim();
            if (prop.Length > 0) clean = clean.Replace(prop, "").Trim();
            clean = System.Text.RegularExpressions.Regex.Replace(clean, @"\(свойство\s*\)", "");
            clean = System.Text.RegularExpressions.Regex.Replace(clean, @"^Свойство\s+(?=не выгружается|должно)", "");
            clean = System.Text.RegularExpressions.Regex.Replace(clean, @"\s+в свойстве\s*(?=:)", "");
            clean = System.Text.RegularExpressions.Regex.Replace(clean, @"\s{2,}", " ").Replace(" :", ":");
            clean = System.Text.RegularExpressions.Regex.Replace(clean, @"—\s*$", "").Trim();
            clean = System.Text.RegularExpressions.Regex.Replace(clean, @"^(Нет параметра|Не заполнен параметр|Не заполнен)\s*", "");
            clean = System.Text.RegularExpressions.Regex.Replace(clean, @"—?\s*из него выгружается свойство\s*$", "").Trim().Trim('—', ' ', ':');
            rest = clean;
        }

        /// <summary>
        /// Any option left at its default is not set, so the run inherits font, size and colour
        /// from the document.
        /// </summary>
        static Run R(string t, Brush fg = null, bool bold = false, double size = 0, Brush bg = null, bool mono = false)
        {
            var r = new Run(t);
            if (fg != null) r.Foreground = fg;
            if (bg != null) r.Background = bg;
            if (bold) r.FontWeight = FontWeights.SemiBold;
            if (size > 0) r.FontSize = size;
            if (mono) r.FontFamily = new FontFamily("Consolas");
            return r;
        }
        static Paragraph P(double bottom = 4)
        {
            return new Paragraph { Margin = new Thickness(0, 0, 0, bottom) };
        }
        static Run Chip(Kind k, string text)
        {
            // Thin spaces (U+2009) pad the text so the background colour shows a little past the
            // letters.
            return R("\u2009" + text + "\u2009", k.Fg, true, 12, k.Bg);
        }

        /// <summary>
        /// The facts and errs lists must not be null, but ids may be. An empty errs list skips the
        /// summary and the table, and only the first idLimit ids are listed, followed by the number
        /// of ids left out.
        /// </summary>
        public static FlowDocument Build(string title, IEnumerable<string> facts, IList<string> errs, IList<string> ids, int idLimit = 200)
        {
            var doc = new FlowDocument
            {
                PagePadding = new Thickness(0),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13.5,
                Foreground = Light
            };

            var head = P(6);
            head.Inlines.Add(R(title, Light, true, 15));
            foreach (var f in facts.Where(x => !string.IsNullOrEmpty(x)))
            {
                head.Inlines.Add(R("   ·   ", Muted));
                head.Inlines.Add(R(f, Muted));
            }
            doc.Blocks.Add(head);

            if (errs.Count > 0)
            {
                // Summary line with the count up front, then one chip per problem type
                var summary = P(8);
                summary.Inlines.Add(R("Проблем: " + errs.Count.ToString() + "   ", Light, true));
                foreach (var g in errs.GroupBy(KindOf).OrderBy(x => Array.IndexOf(Order, x.Key)))
                {
                    summary.Inlines.Add(Chip(g.Key, g.Key.Title + " " + g.Count()));
                    summary.Inlines.Add(R("  "));
                }
                doc.Blocks.Add(summary);

                var table = new Table
                {
                    CellSpacing = 0,
                    BorderBrush = Line,
                    BorderThickness = new Thickness(0, 1, 0, 0)
                };
                // Star widths are relative shares of the 7.7 total, so the first column gets
                // 1.2/7.7, about 16% of the width.
                foreach (var w in new[] { 1.2, 1.9, 2.4, 2.2 })
                    table.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });

                var rows = new TableRowGroup();
                var headerRow = new TableRow();
                foreach (var h in new[] { "Проблема", "Параметр Revit", "Свойство IFC", "Пояснение" })
                    headerRow.Cells.Add(new TableCell(new Paragraph(R(h, Muted, true, 12)) { Margin = new Thickness(0, 4, 8, 4) }));
                rows.Rows.Add(headerRow);

                // OrderBy is stable, so messages of the same kind keep their input order.
                foreach (var s in errs.OrderBy(x => Array.IndexOf(Order, KindOf(x))))
                {
                    Kind k = KindOf(s);
                    string param, prop, note;
                    Split(s, out param, out prop, out note);
                    var row = new TableRow();
                    row.Cells.Add(C(Chip(k, k.Title)));
                    row.Cells.Add(param.Length > 0 ? C(R(param, Light, true)) : C(R("—", Muted)));
                    if (prop.Length > 0)
                    {
                        // The dot is always present, so i is at least 1; for "Pset.Name", "Pset."
                        // is shown muted and "Name" bright.
                        int i = prop.IndexOf('.');
                        row.Cells.Add(C(R(prop.Substring(0, i + 1), Muted, false, 12.5, null, true),
                                       R(prop.Substring(i + 1), Light, false, 12.5, null, true)));
                    }
                    else row.Cells.Add(C(R("—", Muted)));
                    // When neither column got a value, the whole original message is shown so that
                    // nothing is lost; otherwise the cleaned remainder is shown muted.
                    row.Cells.Add(param.Length == 0 && prop.Length == 0 ? C(R(s, Light)) : C(R(note, Muted)));
                    rows.Rows.Add(row);
                }
                table.RowGroups.Add(rows);
                doc.Blocks.Add(table);

                // A local function is in scope for the whole block, so the calls above it compile.
                // Each cell's top border draws the line between rows.
                TableCell C(params Inline[] ins)
                {
                    var para = new Paragraph { Margin = new Thickness(0, 4, 8, 4) };
                    foreach (var i in ins) para.Inlines.Add(i);
                    return new TableCell(para) { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0) };
                }
            }

            if (ids != null && ids.Count > 0)
            {
                var idLine = P(0);
                idLine.Margin = new Thickness(0, 8, 0, 0);
                idLine.Inlines.Add(R("ElementId (" + ids.Count + "):  ", Muted, true, 12));
                // With 250 ids and the default limit, the label shows 250 and the text lists 200
                // ids followed by " … ещё 50".
                idLine.Inlines.Add(R(
                    string.Join(", ", ids.Take(idLimit)) + (ids.Count > idLimit ? " … ещё " + (ids.Count - idLimit) : ""),
                    Light, false, 12.5, null, true));
                doc.Blocks.Add(idLine);
            }
            return doc;
        }

        // A tooltip of coloured lines: a label before a colon is muted and bold,
        // a line starting with ⚠ is highlighted, the rest is plain.
        public static FlowDocument Lines(string title, IEnumerable<string> lines)
        {
            var doc = new FlowDocument
            {
                PagePadding = new Thickness(0),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13.5,
                Foreground = Light
            };
            // A null or empty title adds no heading.
            if (!string.IsNullOrEmpty(title))
            {
                var h = P(6);
                h.Inlines.Add(R(title, Light, true, 15));
                doc.Blocks.Add(h);
            }
            foreach (var line in lines)
            {
                var p = P(3);
                // The ⚠ test runs before the label split, so a warning line is drawn entirely in
                // the accent colour even when it has a label.
                if (line.StartsWith("⚠", StringComparison.Ordinal)) p.Inlines.Add(R(line, Accent));
                else
                {
                    int i = line.IndexOf(": ", StringComparison.Ordinal);
                    // Requiring i > 0 skips lines that begin with ": ", and requiring i < 30 keeps
                    // a colon deep inside a sentence from splitting it. For example, "Вид: 3D"
                    // gives i = 3, a muted label "Вид: " and the value "3D".
                    if (i > 0 && i < 30)
                    {
                        p.Inlines.Add(R(line.Substring(0, i + 1) + " ", Muted, true));
                        p.Inlines.Add(R(line.Substring(i + 2), Light));
                    }
                    else p.Inlines.Add(R(line, Light));
                }
                doc.Blocks.Add(p);
            }
            return doc;
        }
    }
}
