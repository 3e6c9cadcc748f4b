/*
 * A small JSON reader and writer for the settings files and the update manifest. Parse gives
 * Dictionary<string, object> for objects, List<object> for arrays, double for every number, and
 * string, bool or null; it throws FormatException on bad input. Write serialises dictionaries,
 * any list, strings, bools, double, long and null; indent 0 writes one line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace IxtaTix
{
    /// <summary>Минимальный JSON: разбор и запись.</summary>
    public static class MiniJson
    {
        /// <summary>
        /// The invariant culture keeps '.' as the decimal point when numbers are parsed and
        /// written, whatever the machine's regional settings.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static object Parse(string text)
        {
            // A null text is rejected here. An empty or whitespace-only text fails inside Value,
            // with the position at the end of the text.
            if (text == null) throw new FormatException("JSON: пустой текст.");
            int i = 0;
            object v = Value(text, ref i);
            Ws(text, ref i);
            // Text left after the value and its trailing whitespace is an error, so "{} x" fails
            // at position 3.
            if (i < text.Length) throw Bad(i);
            return v;
        }

        /// <summary>
        /// Parse errors carry the zero-based character index where reading stopped.
        /// </summary>
        static FormatException Bad(int i) { return new FormatException("JSON: ошибка в позиции " + i + "."); }

        /// <summary>
        /// Only these four JSON whitespace characters are skipped. Other Unicode spaces stop the
        /// scan and then fail as unexpected input.
        /// </summary>
        static void Ws(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
        }

        static object Value(string s, ref int i)
        {
            // Value dispatches on the first non-space character. Each branch leaves i just past
            // the value it consumed, which lets objects and arrays recurse into Value for their
            // members.
            Ws(s, ref i);
            if (i >= s.Length) throw Bad(i);
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                // The loop below always expects a key first, so an empty object is handled here,
                // before it.
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    // Keys must be quoted strings, so {a:1} fails at the 'a'.
                    if (i >= s.Length || s[i] != '"') throw Bad(i);
                    string k = Str(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Bad(i);
                    i++;
                    // A repeated key overwrites the earlier value, so {"a":1,"a":2} gives a = 2.0.
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                    // After a comma the loop demands another member, so a trailing comma as in
                    // {"a":1,} fails at the '}'.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw Bad(i);
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Ws(s, ref i);
                // An empty array is handled here, because the loop below always reads a value
                // first.
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw Bad(i);
                }
            }
            if (c == '"') return Str(s, ref i);
            // Literals must match exactly and in lower case. Anything else, including a bare word,
            // falls through to Num and fails there.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            return Num(s, ref i);
        }

        static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            // On a match i moves past the word. On a mismatch i stays where it was, so the next
            // literal can be tried at the same place.
            i += w.Length;
            return true;
        }

        static double Num(string s, ref int i)
        {
            // The JSON number grammar is checked by hand before the exact span goes to
            // double.Parse: an optional minus, an integer part without leading zeros, an optional
            // fraction and an optional exponent, each needing at least one digit. "-0.5e+3" passes
            // and yields -500, while "01", "1.", ".5", "+1" and "1e" are rejected.
            int start = i;
            if (i < s.Length && s[i] == '-') i++;
            int intStart = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            // s[intStart] is read only after at least one digit was found, so it stays in range.
            // "0" alone passes and "00" does not.
            if (i == intStart || (s[intStart] == '0' && i - intStart > 1)) throw Bad(start);
            if (i < s.Length && s[i] == '.')
            {
                i++; int fracStart = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                if (i == fracStart) throw Bad(start);
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                int expStart = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                if (i == expStart) throw Bad(start);
            }
            // Every number comes back as a double, so "3" gives 3.0 and callers convert to
            // integers themselves.
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, Inv);
        }

        static string Str(string s, ref int i)
        {
            // Str reads from the opening quote to the closing one, decoding escapes, and leaves i
            // just past the closing quote.
            var sb = new StringBuilder();
            i++;    // открывающая кавычка
            while (true)
            {
                if (i >= s.Length) throw Bad(i);
                char c = s[i++];
                if (c == '"') return sb.ToString();
                // JSON requires control characters below U+0020 to be escaped, so a literal tab or
                // newline inside a string is an error at its own position.
                if (c < ' ') throw Bad(i - 1);
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw Bad(i);
                char esc = s[i++];
                switch (esc)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, Inv, out code)) throw Bad(i);
                        sb.Append((char)code); i += 4; break;
                    // Any other escape letter, such as \x, is rejected at the letter's position.
                    default: throw Bad(i - 1);
                }
            }
        }

        // ---- запись ----

        public static string Write(object value, int indent = 2)
        {
            // indent is the number of spaces per nesting level. With indent 0 or below everything
            // goes on one line, with no space after the colon.
            var sb = new StringBuilder();
            Emit(sb, value, indent, 0);
            return sb.ToString();
        }

        static void Line(StringBuilder sb, int indent, int level)
        {
            // With indent 2 at level 1 this adds a newline and two spaces. With no indent, nothing
            // is written between items.
            if (indent <= 0) return;
            sb.Append('\n').Append(' ', indent * level);
        }

        static void Emit(StringBuilder sb, object v, int indent, int level)
        {
            if (v == null) { sb.Append("null"); return; }
            // A string is enumerable, so it is tested before the enumerable case, where it would
            // otherwise come out as an array of characters.
            if (v is string) { Quote(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is double)
            {
                double d = (double)v;
                // NaN и бесконечность в JSON не записать.
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", Inv));
                return;
            }
            // Only double and long are written as numbers. An int or decimal reaches the fallback
            // at the end and is quoted, so 5 becomes "5".
            if (v is long) { sb.Append(((long)v).ToString(Inv)); return; }
            // Dictionaries are enumerable too, so they are tested first. Keys are written as
            // invariant text, in the dictionary's enumeration order.
            var dict = v as IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry kv in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Line(sb, indent, level + 1);
                    Quote(sb, Convert.ToString(kv.Key, Inv));
                    sb.Append(indent > 0 ? ": " : ":");
                    Emit(sb, kv.Value, indent, level + 1);
                }
                // The closing newline is added only after at least one member, so an empty
                // dictionary is written as {}.
                if (!first) Line(sb, indent, level);
                sb.Append('}');
                return;
            }
            var list = v as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object x in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Line(sb, indent, level + 1);
                    Emit(sb, x, indent, level + 1);
                }
                if (!first) Line(sb, indent, level);
                sb.Append(']');
                return;
            }
            // Any other object is written as its invariant-culture text, in quotes.
            Quote(sb, Convert.ToString(v, Inv));
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", Inv));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
