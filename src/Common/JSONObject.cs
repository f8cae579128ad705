/*
 * Parses JSON text into a tree of JSONObject nodes and prints the tree back as JSON. The public
 * constructor starts a recursive descent in which every Parse and ParseString call moves one
 * shared position forward through the string. Each node carries a type tag that says which field
 * holds its value. Containers keep children in list and, for objects, the matching keys in a
 * parallel list. Any parse failure is caught once, at the top, and the root is reset to null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Alvotia.EasySocket.Common
{
    /// <summary>
    /// A parsed JSON value. Arrays and objects keep their children in list, objects their keys in
    /// the same order; numbers are held in n.
    /// </summary>
    public class JSONObject
    {
        /// <summary>
        /// The tag decides which field Print reads: _str for STRING, n for NUMBER, _b for BOOL,
        /// list (plus _keys for OBJECT) for containers, and nothing for NULL.
        /// </summary>
        private enum Type { NULL, STRING, NUMBER, OBJECT, ARRAY, BOOL }

        private Type _type = Type.NULL;
        /// <summary>
        /// Kept parallel to list: _keys[i] names list[i] when the node is an OBJECT; it stays empty
        /// for arrays.
        /// </summary>
        private readonly List<string> _keys = new List<string>();
        private string _str;
        private bool _b;

        public List<JSONObject> list = new List<JSONObject>();
        public double n;

        /// <summary>
        /// A float view of n, so precision beyond float is lost.
        /// </summary>
        public float f
        {
            get { return (float)n; }
        }

        /// <summary>
        /// A maxDepth of -2 parses every level. Past maxDepth a nested array or object is kept as its
        /// raw text when storeExcessLevels is set, else as null. Text that is not JSON gives null,
        /// or throws FormatException when strict is set.
        /// </summary>
        public JSONObject(string str, int maxDepth = -2, bool storeExcessLevels = false, bool strict = false)
        {
            var pos = 0;
            try
            {
                // Parse reads exactly one value, so the whitespace skip and length check turn
                // trailing text into an error; for "[1] 2" parsing stops at 3, the skip reaches 4,
                // and since 4 is not 5 a FormatException follows.
                Parse(this, str, ref pos, 0, maxDepth, storeExcessLevels);
                SkipSpace(str, ref pos);
                if (pos != str.Length) throw new FormatException("unexpected text at " + pos);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException)
            {
                if (strict) throw new FormatException("invalid JSON: " + e.Message, e);
                // Running out of input surfaces as IndexOutOfRangeException from s[pos] or
                // ArgumentOutOfRangeException from Substring, which is why those are caught too.
                // Reset to NULL makes Print give "null", since NULL ignores _str, n and _b.
                _type = Type.NULL;
                _keys.Clear();
                list.Clear();
            }
        }

        private JSONObject()
        {
        }

        private static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        }

        /// <summary>
        /// CompareOrdinal over word.Length chars returns non-zero when fewer chars remain, so a
        /// truncated "tru" at the end throws FormatException instead of reading past the string.
        /// </summary>
        private static void Expect(string s, ref int pos, string word)
        {
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0)
                throw new FormatException("expected " + word + " at " + pos);
            pos += word.Length;
        }

        private static void Parse(JSONObject obj, string s, ref int pos, int depth, int maxDepth, bool storeExcessLevels)
        {
            SkipSpace(s, ref pos);
            // Throws IndexOutOfRangeException when the input ends where a value is due, for
            // example on an empty string.
            var c = s[pos];
            if (c == '{' || c == '[')
            {
                // The opening bracket's index is kept so the whole container's raw text can be cut
                // out later if it proves too deep.
                var start = pos;
                obj._type = c == '{' ? Type.OBJECT : Type.ARRAY;
                var close = c == '{' ? '}' : ']';
                pos++;
                SkipSpace(s, ref pos);
                if (s[pos] == close)
                {
                    pos++;
                }
                else
                {
                    while (true)
                    {
                        if (obj._type == Type.OBJECT)
                        {
                            SkipSpace(s, ref pos);
                            obj._keys.Add(ParseString(s, ref pos));
                            SkipSpace(s, ref pos);
                            Expect(s, ref pos, ":");
                        }
                        var child = new JSONObject();
                        Parse(child, s, ref pos, depth + 1, maxDepth, storeExcessLevels);
                        obj.list.Add(child);
                        SkipSpace(s, ref pos);
                        // After every member comes either the closing bracket or a comma. With
                        // "[1,]" the comma is consumed, the next Parse meets ']' and falls into
                        // the number branch, and double.Parse("") throws.
                        if (s[pos] == close) { pos++; break; }
                        Expect(s, ref pos, ",");
                    }
                }
                // The depth check runs only after the whole subtree is parsed, so an over-deep
                // part must still be valid JSON and pos ends past it. With maxDepth 0 on
                // {"a":[1]}, the array at depth 1 becomes STRING "[1]" when storeExcessLevels is
                // set; otherwise it becomes NULL.
                if (maxDepth != -2 && depth > maxDepth)
                {
                    obj._type = storeExcessLevels ? Type.STRING : Type.NULL;
                    obj._str = s.Substring(start, pos - start);
                    obj._keys.Clear();
                    obj.list.Clear();
                }
            }
            else if (c == '"')
            {
                obj._type = Type.STRING;
                obj._str = ParseString(s, ref pos);
            }
            else if (c == 't' || c == 'f')
            {
                obj._type = Type.BOOL;
                obj._b = c == 't';
                Expect(s, ref pos, obj._b ? "true" : "false");
            }
            else if (c == 'n')
            {
                // Nothing to set: a new node is already NULL.
                Expect(s, ref pos, "null");
            }
            else
            {
                // Anything else is read as a number from a run of sign, digit, dot and exponent
                // chars; an unexpected char gives an empty run, so double.Parse throws
                // FormatException.
                var start = pos;
                while (pos < s.Length && "+-0123456789.eE".IndexOf(s[pos]) >= 0) pos++;
                obj._type = Type.NUMBER;
                obj.n = double.Parse(s.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Expects pos on the opening quote and leaves it just past the closing quote. A missing
        /// closing quote ends in IndexOutOfRangeException from s[pos].
        /// </summary>
        private static string ParseString(string s, ref int pos)
        {
            Expect(s, ref pos, "\"");
            var sb = new StringBuilder();
            while (s[pos] != '"')
            {
                var c = s[pos++];
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                c = s[pos++];
                switch (c)
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        sb.Append((char)int.Parse(s.Substring(pos, 4), NumberStyles.HexNumber));
                        pos += 4;
                        break;
                    case '"':
                    case '\\':
                    case '/':
                        sb.Append(c);
                        break;
                    default:
                        throw new FormatException("bad escape at " + pos);
                }
            }
            pos++;
            return sb.ToString();
        }

        private static void PrintString(StringBuilder sb, string str)
        {
            sb.Append('"');
            foreach (var c in str)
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
                        if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// The JSON text of this value; pretty puts each child on its own line, indented by tabs.
        /// </summary>
        public string Print(bool pretty)
        {
            var sb = new StringBuilder();
            Print(sb, pretty, 0);
            return sb.ToString();
        }

        private void Print(StringBuilder sb, bool pretty, int depth)
        {
            switch (_type)
            {
                case Type.STRING: PrintString(sb, _str); return;
                // The "R" format gives text that parses back to the same double.
                case Type.NUMBER: sb.Append(n.ToString("R", CultureInfo.InvariantCulture)); return;
                case Type.BOOL: sb.Append(_b ? "true" : "false"); return;
                case Type.NULL: sb.Append("null"); return;
            }
            sb.Append(_type == Type.OBJECT ? '{' : '[');
            for (var i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Pretty output puts each child on a new line indented by depth+1 tabs, so
                // elements of an array held by the root object get "\n\t\t".
                if (pretty) sb.Append('\n').Append('\t', depth + 1);
                if (_type == Type.OBJECT)
                {
                    PrintString(sb, _keys[i]);
                    sb.Append(pretty ? ": " : ":");
                }
                list[i].Print(sb, pretty, depth + 1);
            }
            // The closing bracket gets its own line only when there are children, so empty
            // containers print as [] and {}.
            if (pretty && list.Count > 0) sb.Append('\n').Append('\t', depth);
            sb.Append(_type == Type.OBJECT ? '}' : ']');
        }
    }
}
