// Stand-in for the MiniJSON plug-in (MiniJSON.Json, and the copy the game uses from the global namespace):
// JSON text <-> Dictionary<string, object> / List<object> / string / long / double / bool / null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MiniJSON
{
    public static partial class Json
    {
        /// <summary>Parses JSON; returns null when the text is not valid JSON.</summary>
        public static object Deserialize(string json)
        {
            if (json == null) return null;
            try
            {
                var p = new Parser(json);
                var v = p.Value();
                p.Space();
                return p.AtEnd ? v : null;
            }
            catch (FormatException) { return null; }
        }

        public static bool IsJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var t = text.TrimStart();
            return (t[0] == '{' || t[0] == '[') && Deserialize(text) != null;
        }

        public static string Serialize(object obj)
        {
            var sb = new StringBuilder();
            Write(sb, obj);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object v)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                case string s: Quote(sb, s); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case char c: Quote(sb, c.ToString()); break;
                case IDictionary d:
                    sb.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry e in d)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Quote(sb, e.Key.ToString()); sb.Append(':'); Write(sb, e.Value);
                    }
                    sb.Append('}');
                    break;
                case IList l:
                    sb.Append('[');
                    for (int i = 0; i < l.Count; i++) { if (i > 0) sb.Append(','); Write(sb, l[i]); }
                    sb.Append(']');
                    break;
                case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); break;
                case double db: sb.Append(db.ToString("R", CultureInfo.InvariantCulture)); break;
                case decimal m: sb.Append(m.ToString(CultureInfo.InvariantCulture)); break;
                case Enum en: sb.Append(Convert.ToInt64(en)); break;
                case IConvertible n when n is sbyte || n is byte || n is short || n is ushort || n is int || n is uint || n is long || n is ulong:
                    sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
                default: Quote(sb, v.ToString()); break;
            }
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        sealed class Parser
        {
            readonly string s;
            int i;
            public Parser(string s) { this.s = s; }
            public bool AtEnd => i >= s.Length;
            public void Space() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
            char Next() { if (i >= s.Length) throw new FormatException(); return s[i++]; }
            void Expect(string word) { if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) throw new FormatException(); i += word.Length; }

            public object Value()
            {
                Space();
                if (AtEnd) throw new FormatException();
                switch (s[i])
                {
                    case '{':
                        i++;
                        var d = new Dictionary<string, object>();
                        Space();
                        if (i < s.Length && s[i] == '}') { i++; return d; }
                        while (true)
                        {
                            Space();
                            if (Next() != '"') throw new FormatException();
                            var key = String();
                            Space();
                            if (Next() != ':') throw new FormatException();
                            d[key] = Value();
                            Space();
                            var c = Next();
                            if (c == '}') return d;
                            if (c != ',') throw new FormatException();
                        }
                    case '[':
                        i++;
                        var l = new List<object>();
                        Space();
                        if (i < s.Length && s[i] == ']') { i++; return l; }
                        while (true)
                        {
                            l.Add(Value());
                            Space();
                            var c = Next();
                            if (c == ']') return l;
                            if (c != ',') throw new FormatException();
                        }
                    case '"': i++; return String();
                    case 't': Expect("true"); return true;
                    case 'f': Expect("false"); return false;
                    case 'n': Expect("null"); return null;
                    default: return Number();
                }
            }

            string String()
            {
                var sb = new StringBuilder();
                while (true)
                {
                    char c = Next();
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    c = Next();
                    switch (c)
                    {
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            if (i + 4 > s.Length) throw new FormatException();
                            sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                        default: sb.Append(c); break;
                    }
                }
            }

            object Number()
            {
                int start = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                var t = s.Substring(start, i - start);
                if (t.Length == 0) throw new FormatException();
                if (t.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
                throw new FormatException();
            }
        }
    }
}

/// <summary>The game's global copy of MiniJSON's Json (used without a using directive).</summary>
public static partial class Json
{
    public static object Deserialize(string json) => MiniJSON.Json.Deserialize(json);
    public static string Serialize(object obj) => MiniJSON.Json.Serialize(obj);
    public static bool IsJson(string text) => MiniJSON.Json.IsJson(text);
}
