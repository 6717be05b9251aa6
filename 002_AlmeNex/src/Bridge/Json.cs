/*
 * Reads and writes JSON for the bridge using plain .NET values: JsonObject for objects,
 * List<object> for arrays, double for numbers, plus string, bool and null. JsonReader is a
 * recursive descent parser: each method takes the text and a shared ref index, consumes one
 * construct and leaves the index just past it. Nesting depth is passed down so that deep input is
 * refused rather than overflowing the stack. Failures are JsonExceptions whose message carries the
 * 0-based character position. JsonWriter turns the same kinds of values back into compact text, so
 * anything the reader returns can be written again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlmeNex.Bridge
{
    /// <summary>A JSON object that keeps its keys in the order they were first set.</summary>
    public sealed class JsonObject : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// order and values always hold the same keys. order records each key once, in the order it
        /// was first set, while values holds its current value.
        /// </summary>
        private readonly List<string> order = new List<string>();
        /// <summary>
        /// The Ordinal comparer makes keys case-sensitive, so "a" and "A" are separate keys.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);

        public int Count
        {
            get { return order.Count; }
        }

        public IEnumerable<string> Keys
        {
            // Returns the internal list itself, so it reflects keys added later.
            get { return order; }
        }

        /// <summary>The value under a key, or null when the key is absent.</summary>
        public object this[string key]
        {
            get
            {
                object value;
                // A key set to null and an absent key both give null here; Has or TryGet tell them
                // apart.
                return values.TryGetValue(key, out value) ? value : null;
            }
        }

        /// <summary>Sets a value; a key that is already there keeps its place.</summary>
        public JsonObject Set(string key, object value)
        {
            // For example, Set("a",1), Set("b",2), Set("a",3) leaves the order a, b with a = 3. A
            // null key throws, as Dictionary does not take one.
            if (!values.ContainsKey(key))
            {
                order.Add(key);
            }
            values[key] = value;
            return this;
        }

        /// <summary>Sets a value unless it is null, so that an absent value leaves the key out.</summary>
        public JsonObject SetIfPresent(string key, object value)
        {
            return value == null ? this : Set(key, value);
        }

        public bool Has(string key)
        {
            return values.ContainsKey(key);
        }

        public bool TryGet(string key, out object value)
        {
            return values.TryGetValue(key, out value);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            foreach (string key in order)
            {
                // Adding a new key while enumerating changes the order list, and its enumerator
                // then throws. Replacing the value of an existing key does not.
                yield return new KeyValuePair<string, object>(key, values[key]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Text that is not JSON, with where the reader stopped.</summary>
    public sealed class JsonException : Exception
    {
        /// <summary>
        /// Carries only a message; Fault puts the position into it.
        /// </summary>
        public JsonException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Reads JSON text: objects as JsonObject, arrays as List&lt;object&gt;, every number as
    /// double, strings, booleans and null.
    /// </summary>
    public static class JsonReader
    {
        /// <summary>Deeper nesting than this is refused, so no body can exhaust the stack.</summary>
        private const int MaxDepth = 256;

        /// <summary>
        /// Empty or whitespace-only text fails with "unexpected end of the text" at 0. A null text
        /// throws NullReferenceException in Space.
        /// </summary>
        public static object Parse(string text)
        {
            int at = 0;
            object value = Value(text, ref at, 0);
            Space(text, ref at);
            // Trailing whitespace is allowed but nothing else, so "1 2" fails at 2.
            if (at < text.Length)
            {
                throw Fault("unexpected text after the value", at);
            }
            return value;
        }

        private static object Value(string text, ref int at, int depth)
        {
            Space(text, ref at);
            if (at >= text.Length)
            {
                throw Fault("unexpected end of the text", at);
            }
            // The top value has depth 0, and each object member or array item adds 1. Depths 0 to
            // 256 are allowed: 257 nested arrays parse, while a 258th level is refused.
            if (depth > MaxDepth)
            {
                throw Fault("nesting is too deep", at);
            }
            // The first character picks the kind. For 't', 'f' and 'n', Word then checks the whole
            // word, so "nul" fails.
            char c = text[at];
            switch (c)
            {
                case '{':
                    return Object(text, ref at, depth);
                case '[':
                    return Array(text, ref at, depth);
                case '"':
                    return String(text, ref at);
                case 't':
                    return Word(text, ref at, "true", true);
                case 'f':
                    return Word(text, ref at, "false", false);
                case 'n':
                    return Word(text, ref at, "null", null);
                default:
                    // A leading '+' or '.' is not a number start and ends up as an unexpected
                    // character.
                    if (c == '-' || (c >= '0' && c <= '9'))
                    {
                        return Number(text, ref at);
                    }
                    throw Fault("unexpected character '" + c + "'", at);
            }
        }

        private static JsonObject Object(string text, ref int at, int depth)
        {
            var result = new JsonObject();
            // Steps past the '{'.
            at++;
            Space(text, ref at);
            if (at < text.Length && text[at] == '}')
            {
                at++;
                return result;
            }
            while (true)
            {
                Space(text, ref at);
                // This is also where a trailing comma fails: in {"a":1,} the '}' arrives where a
                // quoted name was expected.
                if (at >= text.Length || text[at] != '"')
                {
                    throw Fault("a name in quotes was expected", at);
                }
                string key = String(text, ref at);
                Space(text, ref at);
                if (at >= text.Length || text[at] != ':')
                {
                    throw Fault("':' was expected", at);
                }
                at++;
                // A duplicate name keeps its first position but takes the last value:
                // {"a":1,"b":2,"a":3} gives a = 3, b = 2 in that order.
                result.Set(key, Value(text, ref at, depth + 1));
                Space(text, ref at);
                if (at < text.Length && text[at] == ',')
                {
                    at++;
                    continue;
                }
                if (at < text.Length && text[at] == '}')
                {
                    at++;
                    return result;
                }
                throw Fault("',' or '}' was expected", at);
            }
        }

        private static List<object> Array(string text, ref int at, int depth)
        {
            var result = new List<object>();
            at++;
            Space(text, ref at);
            if (at < text.Length && text[at] == ']')
            {
                at++;
                return result;
            }
            while (true)
            {
                // In "[1,]" the value after the comma is ']', which fails as an unexpected
                // character.
                result.Add(Value(text, ref at, depth + 1));
                Space(text, ref at);
                if (at < text.Length && text[at] == ',')
                {
                    at++;
                    continue;
                }
                if (at < text.Length && text[at] == ']')
                {
                    at++;
                    return result;
                }
                throw Fault("',' or ']' was expected", at);
            }
        }

        private static string String(string text, ref int at)
        {
            var result = new StringBuilder();
            // Steps past the opening quote; the closing quote is consumed on return.
            at++;
            while (true)
            {
                if (at >= text.Length)
                {
                    throw Fault("unterminated string", at);
                }
                char c = text[at++];
                if (c == '"')
                {
                    return result.ToString();
                }
                // Raw characters below 0x20 are refused and must be escaped. DEL and non-ASCII
                // characters are kept as they are.
                if (c < ' ')
                {
                    throw Fault("control character in a string", at - 1);
                }
                if (c != '\\')
                {
                    result.Append(c);
                    continue;
                }
                if (at >= text.Length)
                {
                    throw Fault("unterminated string", at);
                }
                char escape = text[at++];
                switch (escape)
                {
                    case '"': result.Append('"'); break;
                    case '\\': result.Append('\\'); break;
                    case '/': result.Append('/'); break;
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    case 'u':
                        int code;
                        if (at + 4 > text.Length
                            || !int.TryParse(text.Substring(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        {
                            throw Fault("bad \\u escape", at);
                        }
                        result.Append((char)code);
                        at += 4;
                        break;
                    default:
                        // The position reported is the escape letter itself.
                        throw Fault("bad escape '\\" + escape + "'", at - 1);
                }
            }
        }

        private static double Number(string text, ref int at)
        {
            // On entry, text[at] is '-' or a digit, as Value checked.
            int start = at;
            if (text[at] == '-')
            {
                at++;
            }
            // JSON allows no leading zeros: "0" stands alone before a fraction or exponent.
            if (at < text.Length && text[at] == '0')
            {
                // For "012", only the '0' is taken. The caller then meets '1': Parse reports text
                // after the value, and an array reports that ',' or ']' was expected.
                at++;
            }
            else if (!Digits(text, ref at))
            {
                throw Fault("a digit was expected", at);
            }
            if (at < text.Length && text[at] == '.')
            {
                at++;
                if (!Digits(text, ref at))
                {
                    throw Fault("a digit was expected after '.'", at);
                }
            }
            if (at < text.Length && (text[at] == 'e' || text[at] == 'E'))
            {
                at++;
                if (at < text.Length && (text[at] == '+' || text[at] == '-'))
                {
                    at++;
                }
                if (!Digits(text, ref at))
                {
                    throw Fault("a digit was expected in the exponent", at);
                }
            }
            // The substring follows the JSON grammar, which NumberStyles.Float accepts. Integers
            // beyond 2^53 lose precision: 9007199254740993 becomes 9007199254740992.
            double value = double.Parse(text.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (double.IsInfinity(value))
            {
                // A number such as 1e400 parses to infinity and is refused. 1e-400 becomes 0 and
                // is accepted.
                throw Fault("number out of range", start);
            }
            return value;
        }

        private static bool Digits(string text, ref int at)
        {
            int start = at;
            while (at < text.Length && text[at] >= '0' && text[at] <= '9')
            {
                at++;
            }
            // Reports whether at least one digit was taken; at is left after the last one.
            return at > start;
        }

        private static object Word(string text, ref int at, string word, object value)
        {
            // Text too short for the word compares unequal, so "tru" at the end fails. "trueX"
            // passes here, and the caller fails on the 'X'.
            if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0)
            {
                throw Fault("unexpected word", at);
            }
            at += word.Length;
            return value;
        }

        private static void Space(string text, ref int at)
        {
            // Only the four JSON whitespace characters are skipped; any other, such as a form
            // feed, becomes an error where it appears.
            while (at < text.Length && (text[at] == ' ' || text[at] == '\t' || text[at] == '\n' || text[at] == '\r'))
            {
                at++;
            }
        }

        private static JsonException Fault(string message, int at)
        {
            // at counts UTF-16 units from 0, as in "invalid JSON at character 5: ':' was
            // expected".
            return new JsonException("invalid JSON at character " + at.ToString(CultureInfo.InvariantCulture) + ": " + message);
        }
    }

    /// <summary>Writes values as compact JSON text.</summary>
    public static class JsonWriter
    {
        public static string Write(object value)
        {
            var text = new StringBuilder();
            Append(text, value);
            return text.ToString();
        }

        private static void Append(StringBuilder text, object value)
        {
            // Case order matters: string and JsonObject are both enumerable, so they must match
            // before IEnumerable, or they would come out as arrays.
            switch (value)
            {
                case null:
                    text.Append("null");
                    break;
                case string s:
                    Quote(text, s);
                    break;
                case bool b:
                    text.Append(b ? "true" : "false");
                    break;
                case double d:
                    Number(text, d);
                    break;
                case float f:
                    // A float is widened to double first, so 0.1f is written as
                    // 0.10000000149011612.
                    Number(text, f);
                    break;
                case int _:
                case long _:
                case short _:
                case byte _:
                case uint _:
                case ulong _:
                case decimal _:
                    // Written by invariant Convert.ToString without quotes, so 1.50m gives 1.50
                    // and 1234567L gives 1234567.
                    text.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
                case JsonObject obj:
                    text.Append('{');
                    bool first = true;
                    foreach (KeyValuePair<string, object> pair in obj)
                    {
                        if (!first)
                        {
                            text.Append(',');
                        }
                        first = false;
                        Quote(text, pair.Key);
                        text.Append(':');
                        Append(text, pair.Value);
                    }
                    text.Append('}');
                    break;
                case IEnumerable sequence:
                    text.Append('[');
                    bool head = true;
                    foreach (object item in sequence)
                    {
                        if (!head)
                        {
                            text.Append(',');
                        }
                        head = false;
                        Append(text, item);
                    }
                    text.Append(']');
                    break;
                default:
                    // Any other value is written as its invariant text in quotes. For example, the
                    // char 'x' gives "x" and an enum gives its name.
                    Quote(text, Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        private static void Number(StringBuilder text, double value)
        {
            // JSON has no NaN or infinity; such a value is written as null.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                text.Append("null");
                return;
            }
            // "R" gives text that reads back to the same double: 3.0 gives 3, and 1e21 gives
            // 1E+21, which is still valid JSON.
            text.Append(value.ToString("R", CultureInfo.InvariantCulture));
        }

        private static void Quote(StringBuilder text, string value)
        {
            text.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            text.Append(c);
                        }
                        break;
                }
            }
            text.Append('"');
        }
    }
}
