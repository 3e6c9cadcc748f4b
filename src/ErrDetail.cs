/*
 * Sorts raw export error strings into six problem kinds by their opening words, pulls a Revit
 * parameter and an IFC property out of each, and renders them as WPF FlowDocuments. KindOf is the
 * single classifier: Short, Split and Build all call it, so a new message shape needs only a
 * branch there to be grouped, coloured and ordered everywhere. Build puts the parts in sequence: a
 * header, per-kind chips, a table whose rows come from Split, then the ElementId list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace IxtaTix
{
    /// <summary>Рекомендация по каждой строке ошибки экспорта — и рендер этих рекомендаций.
    ///
    /// Строки ошибок — сырой вывод pyRevit: одни и те же по смыслу случаи бывают написаны
    /// десятком способов («Не заполнен параметр X», «X у элемента пуст», «Нет параметра X
    /// (или класса)») — поэтому ветки матчим по префиксу и берём только безопасные слова.
    /// Не распознанные строки возвращаем как есть: всякий, кто добавит новое сообщение,
    /// получит его сырым, а не промолчит.
    /// </summary>
    public static class ErrDetail
    {
        /// <summary>
        /// Takes 0xRRGGBB: each shift plus byte cast keeps the low eight bits, so red is bits
        /// 16–23, green 8–15 and blue 0–7. Freezing makes the brush immutable, so these static
        /// instances can be shared by every document built.
        /// </summary>
        private static Brush B(uint rgb)
        {
            var b = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            b.Freeze();
            return b;
        }

        public static readonly Brush Light = B(0xEFE2CC), Muted = B(0xA89A82), Accent = B(0xFC5C02), Line = B(0x3D3325);

        /// <summary>
        /// Kinds are compared by reference in GroupBy and Array.IndexOf, so only the static
        /// instances below should ever come out of KindOf.
        /// </summary>
        public class Kind
        {
            public string Title;
            public Brush Fg;
            public Brush Bg;
        }

        private static readonly Kind NoParam = new Kind { Title = "нет параметра",   Fg = B(0xFFB3A6), Bg = B(0x5A2219) };
        private static readonly Kind Empty   = new Kind { Title = "не заполнен",     Fg = B(0xFFC58A), Bg = B(0x55320F) };
        private static readonly Kind NoMap   = new Kind { Title = "нет в маппинге",  Fg = B(0xD7B8FF), Bg = B(0x3B2A55) };
        private static readonly Kind Cls     = new Kind { Title = "класс IFC",       Fg = B(0x9FD0FF), Bg = B(0x1D3A55) };
        private static readonly Kind Mat     = new Kind { Title = "материал / классификация", Fg = B(0x9FE0C8), Bg = B(0x1D4A3C) };
        private static readonly Kind Value   = new Kind { Title = "значение",        Fg = B(0xF3D27A), Bg = B(0x4F4115) };
        /// <summary>
        /// Sets the display order of chips and table rows; a kind missing from this array would get
        /// index -1 and sort ahead of all others.
        /// </summary>
        private static readonly Kind[] Order = { NoParam, Empty, NoMap, Cls, Mat, Value };

        /// <summary>Раскладка «Код · Параметр Revit · Свойство IFC · Пояснение»:
        /// берём из строки только то, что уверенно указывает на конкретное место.
        /// Параметр — всегда в кавычках или после «в параметре »; свойство — только
        /// <c>Pset.Property</c> (латиницей, через точку).
        /// Всё остальное осталось бы в боковой колонке и только дублировало строку.</summary>
        private static readonly Regex Quoted = new Regex("«([^»]+)»");
        /// <summary>
        /// This pins the quoted name to the words before it, and Split removes the whole match, so
        /// those lead-in words leave the note along with the name.
        /// </summary>
        private static readonly Regex ParamRef = new Regex("(?:в параметре|очистите параметр)\\s*«([^»]+)»");
        /// <summary>
        /// Both sides of the dot must start with a Latin letter, so Cyrillic text and numbers such
        /// as 1.5 are not taken; \w admits underscores, so "Pset_WallCommon.FireRating" matches
        /// whole.
        /// </summary>
        private static readonly Regex PropRef = new Regex(@"\b([A-Za-z][\w]*)\.([A-Za-z][\w]*)\b");

        /// <summary>
        /// Checks run top to bottom and the first hit wins, so "Нет параметра «Класс»" is NoParam
        /// although it mentions a class. Null becomes empty, and anything unmatched falls through
        /// to Value.
        /// </summary>
        public static Kind KindOf(string err)
        {
            var e = (err ?? "").TrimStart();
            if (e.StartsWith("Нет параметра", StringComparison.Ordinal)) return NoParam;
            if (e.StartsWith("Не заполнен", StringComparison.Ordinal) || e.Contains("параметр пуст")) return Empty;
            if (e.StartsWith("Нет набора свойств", StringComparison.Ordinal)
                || e.StartsWith("Нет свойства", StringComparison.Ordinal)
                || e.StartsWith("Нет в маппинге", StringComparison.Ordinal)
                || (e.StartsWith("Свойство", StringComparison.Ordinal) && e.Contains("не выгружается")))
                return NoMap;
            if (e.StartsWith("Класс", StringComparison.Ordinal) || e.StartsWith("Тип IFC", StringComparison.Ordinal)) return Cls;
            if (e.StartsWith("Нет нужного материала", StringComparison.Ordinal)
                || e.StartsWith("Нет нужной классификации", StringComparison.Ordinal)) return Mat;
            return Value;
        }

        /// <summary>Короткая сводка для самой строки реестра: «не заполнен 3, нет параметра 2».</summary>
        public static string Short(IList<string> errs)
        {
            // One kind alone gives just its title with no count, and an empty list gives an empty
            // string; two "Не заполнен…" and one "Нет параметра…" give "не заполнен 2, нет
            // параметра 1".
            var groups = errs.GroupBy(e => KindOf(e).Title).OrderByDescending(x => x.Count()).ToList();
            return groups.Count == 1 ? groups[0].Key
                : string.Join(", ", groups.Select(x => x.Key + " " + x.Count()));
        }

        /// <summary>«Нет параметра «Класс»» → код «нет параметра», объект-параметр: «Класс».
        /// Из сообщения убирается уже раскладанное, чтобы не дублировалось в комментарии.</summary>
        public static void Split(string err, out string param, out string prop, out string rest)
        {
            param = ""; prop = ""; rest = err ?? "";
            var kind = KindOf(rest);

            var q = Quoted.Match(rest);
            // A quoted name counts as the parameter only for the missing and empty kinds, and only
            // when the quote opens within the first 40 characters, close to the lead-in words.
            if (q.Success && q.Index < 40 && (kind == NoParam || kind == Empty)) param = q.Groups[1].Value;

            var m = ParamRef.Match(rest);
            string fragment = null;
            // ParamRef is consulted only when the quote rule found nothing; fragment keeps the
            // whole match so it can be removed.
            if (param.Length == 0 && m.Success) { param = m.Groups[1].Value; fragment = m.Value; }

            var p = PropRef.Match(rest);
            if (p.Success) prop = p.Value;

            // Если параметр найден по «в параметре «X»», режем весь фрагмент,
            // иначе — только сам параметр в кавычках.
            var r = rest;
            if (fragment != null) r = r.Replace(fragment, "").Trim();
            else if (param.Length > 0) r = r.Replace("«" + param + "»", "").Trim();
            // For "Свойство Pset_WallCommon.FireRating не выгружается" this leaves "Свойство  не
            // выгружается"; the next steps strip the leading word, so the note becomes "не
            // выгружается".
            if (prop.Length > 0) r = r.Replace(prop, "").Trim();
            r = Regex.Replace(r, @"\(свойство\s*\)", "");
            r = Regex.Replace(r, @"^Свойство\s+(?=не выгружается|должно)", "");
            r = Regex.Replace(r, @"\s+в свойстве\s*(?=:)", "");
            r = Regex.Replace(r, @"\s{2,}", " ").Replace(" :", ":");
            r = Regex.Replace(r, @"—\s*$", "").Trim();
            // The longer prefix must precede the shorter one because alternatives are tried in
            // order. Trace: "Не заполнен параметр «Класс»" is "Не заполнен параметр" once the name
            // is removed, and this step leaves an empty note.
            r = Regex.Replace(r, @"^(Нет параметра|Не заполнен параметр|Не заполнен)\s*", "");
            rest = Regex.Replace(r, @"—?\s*из него выгружается свойство\s*$", "").Trim().Trim('—', ' ', ':');
        }

        // ---- рендер ---------------------------------------------------------------------

        private static Run R(string t, Brush fg = null, bool bold = false, double size = 0, Brush bg = null, bool mono = false)
        {
            var r = new Run(t);
            if (fg != null) r.Foreground = fg;
            if (bg != null) r.Background = bg;
            if (bold) r.FontWeight = FontWeights.SemiBold;
            if (size > 0) r.FontSize = size;
            if (mono) r.FontFamily = new FontFamily("Consolas");
            return r;
        }

        private static Paragraph P(double bottom = 4)
        {
            return new Paragraph { Margin = new Thickness(0, 0, 0, bottom) };
        }

        private static Run Chip(Kind k, string text)
        {
            // Тонкие пробелы по краям внутри фона — чтобы цвет чипа не упирался в слово.
            return R("\u2009" + text + "\u2009", k.Fg, true, 12, k.Bg);
        }

        /// <summary>Карточка ошибки: заголовок с признаками элемента, сводка по видам
        /// проблем, таблица проблем и список ElementId.</summary>
        public static FlowDocument Build(string title, IEnumerable<string> facts, IList<string> errs, IList<string> ids, int idLimit = 200)
        {
            var doc = new FlowDocument { PagePadding = new Thickness(0), FontFamily = new FontFamily("Segoe UI"), FontSize = 13.5, Foreground = Light };

            var head = P(6);
            head.Inlines.Add(R(title, Light, true, 15));
            foreach (var f in facts.Where(x => !string.IsNullOrEmpty(x))) { head.Inlines.Add(R("   ·   ", Muted)); head.Inlines.Add(R(f, Muted)); }
            doc.Blocks.Add(head);

            if (errs.Count > 0)
            {
                var summary = P(8);
                summary.Inlines.Add(R("Проблем: " + errs.Count + "   ", Light, true));
                // One chip per kind present, in Order sequence, for example "нет параметра 2"
                // before "не заполнен 3".
                foreach (var g in errs.GroupBy(KindOf).OrderBy(x => Array.IndexOf(Order, x.Key)))
                { summary.Inlines.Add(Chip(g.Key, g.Key.Title + " " + g.Count())); summary.Inlines.Add(R("  ")); }
                doc.Blocks.Add(summary);

                // Таблица «Код · Параметр Revit · Свойство IFC · Пояснение»: глазам удобнее
                // сравнивать колонки, чем прыгать строка-за-строкой между разделами.
                var table = new Table { CellSpacing = 0, BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0) };
                // Star widths are relative: the four columns share the width as 1.2, 1.9, 2.4 and
                // 2.2 parts of 7.7.
                foreach (var w in new[] { 1.2, 1.9, 2.4, 2.2 }) table.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
                var rows = new TableRowGroup();
                var headerRow = new TableRow();
                foreach (var t in new[] { "Проблема", "Параметр Revit", "Свойство IFC", "Пояснение" })
                    headerRow.Cells.Add(new TableCell(new Paragraph(R(t, Muted, true, 12)) { Margin = new Thickness(0, 4, 8, 4) }));
                rows.Rows.Add(headerRow);
                // OrderBy is stable, so messages of one kind keep their input order within the
                // table.
                foreach (var e in errs.OrderBy(x => Array.IndexOf(Order, KindOf(x))))
                {
                    var k = KindOf(e);
                    string param, prop, note;
                    Split(e, out param, out prop, out note);
                    var row = new TableRow();
                    row.Cells.Add(C(Chip(k, k.Title)));
                    row.Cells.Add(param.Length > 0 ? C(R(param, Light, true)) : C(R("—", Muted)));
                    if (prop.Length > 0)
                    {
                        // A PropRef match always has a letter on both sides of the dot, so i is at
                        // least 1; the set prefix with its dot is muted and the property name
                        // bright, both monospace.
                        var i = prop.IndexOf('.');
                        row.Cells.Add(C(R(prop.Substring(0, i + 1), Muted, false, 12.5, null, true),
                                        R(prop.Substring(i + 1), Light, false, 12.5, null, true)));
                    }
                    else row.Cells.Add(C(R("—", Muted)));
                    // When nothing was pulled out, the raw message goes into the explanation
                    // column unchanged, so an unrecognised message never shows an empty note.
                    row.Cells.Add(param.Length == 0 && prop.Length == 0 ? C(R(e, Light)) : C(R(note, Muted)));
                    rows.Rows.Add(row);
                }
                table.RowGroups.Add(rows);
                doc.Blocks.Add(table);

                // Every data cell gets the same padding and top border; the header row builds its
                // cells separately without borders.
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
                // Shows at most idLimit ids and counts the rest: 250 ids with the default 200 end
                // with "… ещё 50".
                idLine.Inlines.Add(R(string.Join(", ", ids.Take(idLimit)) + (ids.Count > idLimit ? " … ещё " + (ids.Count - idLimit) : ""), Light, false, 12.5, null, true));
                doc.Blocks.Add(idLine);
            }
            return doc;
        }

        /// <summary>Произвольные строки — по левое поле под тем же визуальным языком.</summary>
        public static FlowDocument Lines(string title, IEnumerable<string> lines)
        {
            var doc = new FlowDocument { PagePadding = new Thickness(0), FontFamily = new FontFamily("Segoe UI"), FontSize = 13.5, Foreground = Light };
            if (!string.IsNullOrEmpty(title)) { var h = P(6); h.Inlines.Add(R(title, Light, true, 15)); doc.Blocks.Add(h); }
            foreach (var line in lines)
            {
                var p = P(3);
                // Lines starting with the warning sign are shown whole in the accent colour and
                // skip label splitting.
                if (line.StartsWith("⚠", StringComparison.Ordinal)) { p.Inlines.Add(R(line, Accent)); doc.Blocks.Add(p); continue; }
                var i = line.IndexOf(": ", StringComparison.Ordinal);
                // Text before the first ": " becomes a label only when that separator is at index
                // 1 to 29; "Вид: 3D" gives a bold muted "Вид: " and a light "3D".
                if (i > 0 && i < 30) { p.Inlines.Add(R(line.Substring(0, i + 1) + " ", Muted, true)); p.Inlines.Add(R(line.Substring(i + 2), Light)); }
                else p.Inlines.Add(R(line, Light));
                doc.Blocks.Add(p);
            }
            return doc;
        }
    }
}
