/*
 * Reads JSON text into Dictionary<string, object>, List<object>, string, double, bool and null,
 * and writes those types, plus other string-keyed dictionaries, enumerables and numeric types,
 * back to text. Parse drives the private Reader, a forward-only cursor whose ReadValue looks at
 * one character and hands off to the object, array, string, number or literal reader; those
 * recurse back through ReadValue with a growing depth. Write recurses through WriteValue under the
 * same MaxDepth limit. Every syntax error becomes a JsonFormatException carrying the character
 * index. Select and the As helpers pick values out of a parsed tree without throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TriMesh.Core
{
    /// <summary>
    /// A small JSON reader and writer.
    ///
    /// A bad document must surface as a JsonFormatException rather than a crash. Plain dictionaries
    /// and lists go in. Plain dictionaries, lists, strings, doubles, booleans and null come out.
    /// </summary>
    public static class Json
    {
        /// <summary>How deep an object may be nested before it is treated as hostile.</summary>
        public const int MaxDepth = 64;

        public static object Parse(string text)
        {
            if (text == null)
                throw new JsonFormatException("no text to read", 0);

            Reader reader = new Reader(text);
            reader.SkipWhitespace();
            // An empty or all-whitespace text reaches ReadValue already at the end and fails with
            // "message ended early".
            object value = reader.ReadValue(0);
            reader.SkipWhitespace();
            // Whitespace may follow the value, but anything else is an error, so "1 2" or "{}x"
            // fails at the index of the extra text.
            if (!reader.AtEnd)
                throw new JsonFormatException("unexpected text after the end of the message", reader.Position);
            return value;
        }

        public static string Write(object value)
        {
            StringBuilder sb = new StringBuilder();
            WriteValue(sb, value, 0);
            return sb.ToString();
        }

        private static void WriteValue(StringBuilder sb, object value, int depth)
        {
            // Depth counts the containers entered, so a list or dictionary that contains itself
            // fails here once it passes MaxDepth instead of recursing without end. Position 0
            // means nothing when writing.
            if (depth > MaxDepth)
                throw new JsonFormatException("value nested too deeply to write", 0);

            if (value == null)
            {
                sb.Append("null");
                return;
            }

            // Strings are matched before the IEnumerable branch, since a string is itself
            // enumerable and would otherwise be taken as an array.
            string s = value as string;
            if (s != null) { WriteString(sb, s); return; }

            if (value is bool) { sb.Append((bool)value ? "true" : "false"); return; }

            if (IsNumber(value))
            {
                // Every numeric type, decimal and long included, is written through a double.
                WriteNumber(sb, Convert.ToDouble(value, CultureInfo.InvariantCulture));
                return;
            }

            // Dictionaries must also be matched before IEnumerable, because a dictionary is
            // enumerable too. Only dictionaries with string keys and object values match here.
            IDictionary<string, object> dict = value as IDictionary<string, object>;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> p in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, p.Key);
                    sb.Append(':');
                    WriteValue(sb, p.Value, depth + 1);
                }
                sb.Append('}');
                return;
            }

            IEnumerable items = value as IEnumerable;
            if (items != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in items)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, item, depth + 1);
                }
                sb.Append(']');
                return;
            }

            // Anything not matched above is refused, including char, enums and arbitrary objects.
            throw new ArgumentException("cannot write a " + value.GetType().Name + " as JSON");
        }

        private static bool IsNumber(object value)
        {
            return value is double || value is float || value is int || value is long || value is short
                || value is byte || value is uint || value is ulong || value is ushort || value is sbyte || value is decimal;
        }

        /// <summary>
        /// Whole numbers are written without a point or an exponent. Only values that are not whole,
        /// or too large to print exactly, keep their decimal form.
        /// </summary>
        private static void WriteNumber(StringBuilder sb, double d)
        {
            // JSON has no NaN or infinity, so these are written as null.
            if (double.IsNaN(d) || double.IsInfinity(d))
            {
                sb.Append("null");
                return;
            }
            // Whole values below 2^53 in magnitude fit a long exactly, so 3.0 is written 3 and
            // -0.0 is written 0. Values like 2.5 or 1e20 fall through to the round-trip format,
            // which gives 2.5 and 1E+20.
            if (d == Math.Floor(d) && Math.Abs(d) < 9007199254740992d)
            {
                sb.Append(((long)d).ToString(CultureInfo.InvariantCulture));
                return;
            }
            sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Walks keys through a parsed document, returning null the moment anything along the way is
        /// not the shape the caller was expecting, so a bad document cannot throw here.
        /// </summary>
        public static object Select(object root, params string[] path)
        {
            // An empty path returns root itself. A missing key, or a step through a list, number
            // or string, gives null, which looks the same as a stored null.
            object node = root;
            foreach (string key in path)
            {
                IDictionary<string, object> obj = node as IDictionary<string, object>;
                if (obj == null) return null;
                object next;
                if (!obj.TryGetValue(key, out next)) return null;
                node = next;
            }
            return node;
        }

        public static Dictionary<string, object> AsObject(object value) { return value as Dictionary<string, object>; }
        public static List<object> AsArray(object value) { return value as List<object>; }
        public static string AsString(object value) { return value as string; }

        public static double? AsNumber(object value)
        {
            // Parse only produces doubles, so an int or long passed in here gives null.
            return value is double ? (double?)value : null;
        }

        public static bool? AsBool(object value)
        {
            return value is bool ? (bool?)value : null;
        }

        /// <summary>
        /// Deep copies, since a caller must be able to edit a document without disturbing one it was
        /// handed.
        /// </summary>
        public static object DeepCopy(object value)
        {
            // Only Dictionary<string, object> and List<object>, the shapes Parse builds, are
            // rebuilt. The copied dictionary compares keys ordinally, as Parse's does.
            Dictionary<string, object> obj = value as Dictionary<string, object>;
            if (obj != null)
            {
                Dictionary<string, object> copy = new Dictionary<string, object>(obj.Count, StringComparer.Ordinal);
                foreach (KeyValuePair<string, object> p in obj) copy[p.Key] = DeepCopy(p.Value);
                return copy;
            }
            List<object> arr = value as List<object>;
            if (arr != null)
            {
                List<object> copy = new List<object>(arr.Count);
                foreach (object item in arr) copy.Add(DeepCopy(item));
                return copy;
            }
            // Strings, doubles, booleans and null are immutable, so they are shared.
            return value;
        }

        private sealed class Reader
        {
            private readonly string text;
            /// <summary>
            /// Index of the next unread character. It only ever moves forward.
            /// </summary>
            private int pos;

            public Reader(string text) { this.text = text; }
            public int Position { get { return pos; } }
            public bool AtEnd { get { return pos >= text.Length; } }

            public void SkipWhitespace()
            {
                while (pos < text.Length)
                {
                    char c = text[pos];
                    // Only the four JSON whitespace characters are skipped.
                    if (c != ' ' && c != '\t' && c != '\n' && c != '\r') break;
                    pos++;
                }
            }

            public object ReadValue(int depth)
            {
                // The outermost value is depth 0 and each object or array adds one for its
                // members, so a value reached at depth 65 is refused before it is read.
                if (depth > MaxDepth)
                    throw new JsonFormatException("message nested too deeply", pos);
                if (AtEnd)
                    throw new JsonFormatException("message ended early", pos);

                // Dispatch uses the first character alone. The literal and number readers check
                // the rest.
                char c = text[pos];
                switch (c)
                {
                    case '{': return ReadObject(depth);
                    case '[': return ReadArray(depth);
                    case '"': return ReadString();
                    case 't': ReadLiteral("true"); return true;
                    case 'f': ReadLiteral("false"); return false;
                    case 'n': ReadLiteral("null"); return null;
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber();
                        throw new JsonFormatException("unexpected character '" + c + "'", pos);
                }
            }

            private Dictionary<string, object> ReadObject(int depth)
            {
                // Keys compare ordinally, so names differing only in case are separate members.
                Dictionary<string, object> obj = new Dictionary<string, object>(StringComparer.Ordinal);
                pos++; // {
                SkipWhitespace();
                // An empty object is handled before the loop, because the loop demands a quoted
                // name first.
                if (Peek() == '}') { pos++; return obj; }

                while (true)
                {
                    SkipWhitespace();
                    // After a comma the next member must start with a quote, so a trailing comma
                    // as in {"a":1,} fails here.
                    if (Peek() != '"') throw new JsonFormatException("expected a name in quotes", pos);
                    string key = ReadString();
                    SkipWhitespace();
                    Expect(':');
                    SkipWhitespace();
                    // A repeated name overwrites the earlier value, so the last one wins.
                    obj[key] = ReadValue(depth + 1);
                    SkipWhitespace();
                    char c = Peek();
                    if (c == ',') { pos++; continue; }
                    if (c == '}') { pos++; return obj; }
                    throw new JsonFormatException("expected , or }", pos);
                }
            }

            private List<object> ReadArray(int depth)
            {
                List<object> list = new List<object>();
                pos++; // [
                SkipWhitespace();
                // Handled separately for the same reason as in ReadObject. A trailing comma as in
                // [1,] reaches ReadValue at ']' and fails as an unexpected character.
                if (Peek() == ']') { pos++; return list; }

                while (true)
                {
                    SkipWhitespace();
                    list.Add(ReadValue(depth + 1));
                    SkipWhitespace();
                    char c = Peek();
                    if (c == ',') { pos++; continue; }
                    if (c == ']') { pos++; return list; }
                    throw new JsonFormatException("expected , or ]", pos);
                }
            }

            private string ReadString()
            {
                // Callers have already seen the opening quote at pos.
                pos++; // opening quote
                StringBuilder sb = new StringBuilder();
                while (true)
                {
                    if (AtEnd) throw new JsonFormatException("text in quotes never ended", pos);
                    // pos now points past c, which is why errors from here on report pos - 1.
                    char c = text[pos++];
                    if (c == '"') return sb.ToString();
                    if (c == '\\')
                    {
                        if (AtEnd) throw new JsonFormatException("text in quotes never ended", pos);
                        char e = text[pos++];
                        switch (e)
                        {
                            case '"':  sb.Append('"'); break;
                            case '\\': sb.Append('\\'); break;
                            case '/':  sb.Append('/'); break;
                            case 'b':  sb.Append('\b'); break;
                            case 'f':  sb.Append('\f'); break;
                            case 'n':  sb.Append('\n'); break;
                            case 'r':  sb.Append('\r'); break;
                            case 't':  sb.Append('\t'); break;
                            case 'u':  sb.Append(ReadHex4()); break;
                            default:   throw new JsonFormatException("unknown escape \\" + e, pos - 1);
                        }
                        continue;
                    }
                    // Raw control characters are not allowed inside JSON strings and must be
                    // escaped.
                    if (c < ' ') throw new JsonFormatException("control character inside quotes", pos - 1);
                    sb.Append(c);
                }
            }

            private char ReadHex4()
            {
                // All four digits must be present before any is read, so text ending mid-escape
                // fails here rather than indexing past the end.
                if (pos + 4 > text.Length) throw new JsonFormatException("short \\u escape", pos);
                int value = 0;
                for (int i = 0; i < 4; i++)
                {
                    char c = text[pos++];
                    int digit;
                    if (c >= '0' && c <= '9') digit = c - '0';
                    else if (c >= 'a' && c <= 'f') digit = c - 'a' + 10;
                    else if (c >= 'A' && c <= 'F') digit = c - 'A' + 10;
                    else throw new JsonFormatException("bad \\u escape", pos - 1);
                    // Each digit shifts in four bits: for 0041, value goes 0, 0, 4, then 0x41,
                    // giving 'A'.
                    value = (value << 4) | digit;
                }
                return (char)value;
            }

            private object ReadNumber()
            {
                int start = pos;
                if (Peek() == '-') pos++;
                // A leading zero stands alone, so for 012 only 0 is read and the remaining 12 is
                // left for the caller to reject.
                if (Peek() == '0') pos++;
                else if (IsDigit(Peek())) { while (IsDigit(Peek())) pos++; }
                else throw new JsonFormatException("bad number", start);

                if (Peek() == '.')
                {
                    pos++;
                    // A point needs at least one digit after it, so "1." fails.
                    if (!IsDigit(Peek())) throw new JsonFormatException("bad number", start);
                    while (IsDigit(Peek())) pos++;
                }
                char e = Peek();
                if (e == 'e' || e == 'E')
                {
                    pos++;
                    char sign = Peek();
                    if (sign == '+' || sign == '-') pos++;
                    // An exponent needs digits after its optional sign, so "1e" or "1e+" fails.
                    if (!IsDigit(Peek())) throw new JsonFormatException("bad number", start);
                    while (IsDigit(Peek())) pos++;
                }

                // The scanned slice follows JSON number grammar, which NumberStyles.Float accepts.
                // The invariant culture keeps '.' as the decimal point whatever the machine's
                // settings.
                return double.Parse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            private void ReadLiteral(string word)
            {
                // Only as much of text as remains is compared, so a cut-off word such as "tru" at
                // the end is unequal and throws. Text after a complete word, as in "truex", is
                // left for the caller to reject.
                if (string.CompareOrdinal(text, pos, word, 0, word.Length) != 0)
                    throw new JsonFormatException("unexpected word", pos);
                pos += word.Length;
            }

            private void Expect(char c)
            {
                if (Peek() != c) throw new JsonFormatException("expected " + c, pos);
                pos++;
            }

            /// <summary>
            /// '\0' at the end matches none of the characters callers look for, so a truncated text
            /// becomes a JsonFormatException instead of an index error.
            /// </summary>
            private char Peek() { return AtEnd ? '\0' : text[pos]; }

            private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }
        }
    }

    /// <summary>A message was not the document it claimed to be.</summary>
    public sealed class JsonFormatException : FormatException
    {
        /// <summary>
        /// The position goes into the message so it shows in logs, and is also kept in Position for
        /// callers.
        /// </summary>
        public JsonFormatException(string message, int position)
            : base(message + " (at character " + position + ")")
        {
            Position = position;
        }

        public int Position { get; private set; }
    }
}
