/*
 * Reads and writes a small subset of JSON as plain .NET values. Parse walks the text with one
 * position index passed by ref through Value, which looks at the next non-space character and
 * hands off to Obj, Arr, Str or Num. Those methods recurse back into Value, advance the index past
 * what they read, and throw FormatException with the position on anything unexpected. For writing,
 * Quote and Number make literals, and Canonical builds one fixed text per value with object keys
 * sorted, so parsed values can be compared as strings. Str and Num read a field from a parsed
 * object, falling back to defaults instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BiggerLobbies.Utils
{
    /// <summary>Just enough JSON for the take records and item data: objects become
    /// Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, and values string, double, bool or
    /// null.</summary>
    public static class MiniJson
    {
        /// <summary>A JSON string literal, quotes included.</summary>
        public static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>The shortest text that reads back as the same double, whatever the machine's
        /// culture.</summary>
        public static string Number(double d) => d.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>Throws FormatException on text that isn't one JSON value.</summary>
        public static object Parse(string json)
        {
            string s = json ?? "";
            int i = 0;
            object v = Value(s, ref i);
            // Trailing whitespace is allowed, but any other leftover text throws. For example, "1
            // 2" fails at index 2.
            Skip(s, ref i);
            if (i != s.Length) throw new FormatException($"Unexpected '{s[i]}' at {i}");
            return v;
        }

        /// <summary>"" when the key is missing; a value that isn't a string in its JSON form.</summary>
        public static string Str(Dictionary<string, object> o, string key) =>
            !o.TryGetValue(key, out var v) || v == null ? "" : v as string ?? Canonical(v);

        /// <summary>0 when the key is missing or isn't a number.</summary>
        public static double Num(Dictionary<string, object> o, string key) =>
            o.TryGetValue(key, out var v) && v is double d ? d : 0;

        /// <summary>One text for equal data: object keys in ordinal order, no spaces.</summary>
        public static string Canonical(object v) => v switch
        {
            null => "null",
            string s => Quote(s),
            double d => Number(d),
            bool b => b ? "true" : "false",
            Dictionary<string, object> o => "{" + string.Join(",", o.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => Quote(kv.Key) + ":" + Canonical(kv.Value))) + "}",
            List<object> a => "[" + string.Join(",", a.Select(Canonical)) + "]",
            _ => throw new ArgumentException("Not a JSON value: " + v.GetType().Name),
        };

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            // Empty or whitespace-only text ends up here.
            if (i >= s.Length) throw new FormatException("Unexpected end of JSON");
            char c = s[i];
            if (c == '{') return Obj(s, ref i);
            if (c == '[') return Arr(s, ref i);
            if (c == '"') return Str(s, ref i);
            // A number must start with - or a digit, so a leading + or . is rejected as
            // unexpected.
            if (c == '-' || char.IsDigit(c)) return Num(s, ref i);
            // The literals are matched by exact ordinal prefix. Text straight after one, as in
            // "nullx", is left for the caller's next check to reject.
            foreach (var (word, value) in new (string, object)[] { ("true", true), ("false", false), ("null", null) })
                if (string.CompareOrdinal(s, i, word, 0, word.Length) == 0) { i += word.Length; return value; }
            throw new FormatException($"Unexpected '{c}' at {i}");
        }

        private static Dictionary<string, object> Obj(string s, ref int i)
        {
            var o = new Dictionary<string, object>();
            // The index is on the opening brace, so stepping past it reaches the first key or the
            // closing brace.
            i++;
            Skip(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return o; }
            while (true)
            {
                Skip(s, ref i);
                // Keys must be quoted: {a:1} throws here, and so does a trailing comma, as in
                // {"a":1,}.
                if (i >= s.Length || s[i] != '"') throw new FormatException($"Expected a key at {i}");
                string key = Str(s, ref i);
                Skip(s, ref i);
                Expect(s, ref i, ':');
                // A repeated key keeps the last value given for it.
                o[key] = Value(s, ref i);
                Skip(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                Expect(s, ref i, '}');
                return o;
            }
        }

        private static List<object> Arr(string s, ref int i)
        {
            var a = new List<object>();
            i++;
            Skip(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return a; }
            while (true)
            {
                // A trailing comma, as in [1,], makes Value meet ] and throw.
                a.Add(Value(s, ref i));
                Skip(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                Expect(s, ref i, ']');
                return a;
            }
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException($"Expected '{c}' at {i}");
            i++;
        }

        private static string Str(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (i < s.Length && s[i] != '"')
            {
                // Unescaped characters, control characters included, are taken as they are.
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash at the very end leaves the loop, and Expect below then throws for
                // the missing closing quote.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int cp))
                            throw new FormatException($"Bad \\u escape at {i}");
                        sb.Append((char)cp);
                        i += 4;
                        break;
                    case '"': case '\\': case '/': sb.Append(e); break;
                    default: throw new FormatException($"Bad escape '\\{e}' at {i - 1}");
                }
            }
            Expect(s, ref i, '"');
            return sb.ToString();
        }

        private static double Num(string s, ref int i)
        {
            int start = i;
            if (s[i] == '-') i++;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '+' || s[i] == '-')) i++;
            if (!double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                throw new FormatException($"Bad number at {start}");
            return d;
        }
    }
}
