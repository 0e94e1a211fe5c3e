#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// A utility class for converting between Valve Data Format (VDF) and .NET objects/JSON.
    /// Handles serialization and deserialization of VDF configuration files while preserving
    /// the proper formatting and structure.
    /// </summary>
    /// <remarks>
    /// VDF is a KeyValues-style format widely used in Steam configuration files.
    /// This converter handles:
    /// - Proper tab indentation and VDF formatting
    /// - Nested object structures
    /// - Arrays (mapped to VDF numbered indexes)
    /// - Type conversion (integer, decimal, bool, string)
    /// - Escaping of quotes and backslashes in values when writing, unescaping when reading
    /// </remarks>
    public static class XConvertVDF
    {
        /// <summary>
        /// Converts a .NET object to its VDF string representation.
        /// </summary>
        public static string SerializeObject(object value)
        {
            // A null object produces an empty string and not an empty VDF block.
            if (value == null) return string.Empty;
            var json = JToken.FromObject(value);
            var sb = new StringBuilder();
            WriteToken(sb, json, indentLevel: 0);
            return sb.ToString();
        }

        /// <summary>
        /// Converts an existing JToken to its VDF string representation.
        /// </summary>
        public static string SerializeJToken(JToken token)
        {
            if (token == null) return string.Empty;
            var sb = new StringBuilder();
            WriteToken(sb, token, indentLevel: 0);
            return sb.ToString();
        }

        /// <summary>
        /// Deserializes a VDF string into a JObject.
        /// </summary>
        public static JObject DeserializeObject(string vdf)
        {
            return DeserializeToJObject(vdf);
        }

        /// <summary>
        /// Deserializes a VDF string into a strongly typed .NET object.
        /// </summary>
        public static T? DeserializeObject<T>(string vdf)
        {
            // Blank input returns default(T) without parsing.
            if (string.IsNullOrWhiteSpace(vdf)) return default;

            var jObj = DeserializeToJObject(vdf);

            // A VDF file normally has a single root key that wraps everything. When that is the
            // case, the inner object is bound to T instead of the wrapper.
            if (jObj.Count == 1 && jObj.First is JProperty firstProp && firstProp.Value is { Type: JTokenType.Object })
            {
                return firstProp.Value.ToObject<T>();
            }

            return jObj.ToObject<T>();
        }

        /// <summary>
        /// Writes only the properties of an object; any other token at this level produces nothing.
        /// Each nesting level adds one tab.
        /// </summary>
        private static void WriteToken(StringBuilder sb, JToken token, int indentLevel)
        {
            var tabs = new string('\t', indentLevel);

            if (token.Type != JTokenType.Object) return;

            foreach (var prop in token.Children<JProperty>())
            {
                // Skip null values.
                if (prop.Value.Type == JTokenType.Null) continue;

                sb.Append(tabs);
                // Names are written without escaping, so a quote or backslash inside them ends up
                // unescaped in the output; values are escaped as reading unescapes them.
                sb.Append($"\"{prop.Name}\"");

                switch (prop.Value.Type)
                {
                    case JTokenType.Object:
                        sb.AppendLine();
                        sb.Append(tabs);
                        sb.AppendLine("{");
                        WriteToken(sb, prop.Value, indentLevel + 1);
                        sb.Append($"{tabs}");
                        sb.AppendLine("}");
                        break;

                    case JTokenType.Array:
                        sb.AppendLine();
                        sb.Append(tabs);
                        sb.AppendLine("{");
                        // Array elements are written as keys "0", "1", "2" and so on, because VDF
                        // has no array syntax. Reading them back gives a JObject with those keys,
                        // not a JArray.
                        int index = 0;
                        foreach (var item in prop.Value)
                        {
                            sb.Append($"{tabs}\t");
                            sb.Append($"\"{index}\"");
                            
                            if (item.Type != JTokenType.Object)
                            {
                                sb.Append($"\t\"{Escape(item)}\"");
                                sb.AppendLine();
                                index++;
                            }
                            else
                            {
                                sb.AppendLine();
                                sb.Append($"{tabs}\t");
                                sb.AppendLine("{");
                                // The depth is indentLevel + 2 because the element's block sits
                                // one tab inside the array's braces.
                                WriteToken(sb, item, indentLevel + 2);
                                sb.Append($"{tabs}\t");
                                sb.AppendLine("}");
                                index++;
                            }
                        }
                        sb.Append($"{tabs}");
                        sb.AppendLine("}");
                        break;

                    default:
                        // Scalars are written with JToken's ToString, so true becomes "True" and
                        // numbers use the invariant culture's format.
                        sb.Append($"\t\"{Escape(prop.Value)}\"");
                        sb.AppendLine();
                        break;
                }
            }
        }

        /// <summary>
        /// A value as VDF holds it: invariant culture, with backslashes and quotes escaped.
        /// </summary>
        private static string Escape(JToken value)
        {
            return FormattableString.Invariant($"{value}").Replace(@"\", @"\\").Replace(@"""", @"\""");
        }

        private static JObject DeserializeToJObject(string vdf)
        {
            // This removes everything from // to the end of the line; quoted text, found as the
            // tokens below find it, is matched first and kept, so a // inside a quoted value such
            // as a URL stays.
            vdf = Regex.Replace(vdf, @"(""(?:\\.|.)*?""(?=\s|{|}|$))|//.*", "$1"); // Remove comment lines starting with //

            var root = new JObject();
            var stack = new Stack<JContainer>();
            stack.Push(root);

            // Regex matches tokens. Supports quoted strings or raw non-space text (like true/false or numbers)
            // An escaped quote inside a quoted string never ends it.
            var tokens = new Regex(@"""((?:\\.|.)*?)""(?=\s|{|}|\r|\n|$)|([a-zA-Z0-9_\-\.]+)|([{}])");
            var matches = tokens.Matches(vdf);

            string? currentKey = null;

            foreach (Match match in matches)
            {
                var rawValue = match.Value;
                // Strip quotes if the token was quoted
                var value = rawValue.StartsWith("\"") ? match.Groups[1].Value : rawValue;

                // Tokens alternate between key and value. A "{" in place of a value opens a child
                // object under the pending key.
                switch (value)
                {
                    case "{":
                        if (currentKey == null) 
                            throw new JsonException("VDF Parse Error: Found '{' without a key.");
                        
                        var child = new JObject();
                        // A repeated key overwrites the earlier value; it does not merge with it.
                        if (stack.Peek() is JObject parentObj) parentObj[currentKey] = child;
                        stack.Push(child);
                        currentKey = null;
                        break;

                    case "}":
                        // An extra "}" would pop the root and leave the stack empty, so the next
                        // Peek or Pop throws InvalidOperationException.
                        stack.Pop();
                        break;

                    default:
                        if (currentKey == null)
                        {
                            // A key with no value at the end of the input is silently dropped.
                            currentKey = value; // Store the key and wait for the next token
                        }
                        else
                        {
                            // We have a key and a value
                            if (stack.Peek() is JObject currentObj) currentObj[currentKey] = ParseValue(value);
                            currentKey = null;
                        }
                        break;
                }
            }
            return root;
        }

        /// <summary>
        /// Infers JSON type from a VDF string token.
        /// </summary>
        private static JToken ParseValue(string value)
        {
            // Values are tried in order as integer, then decimal, then bool. So "1" becomes an
            // integer (64-bit ids included), "1.5" becomes a double parsed with the invariant
            // culture, and "true" becomes a bool.
            // Everything else stays a string with \" and \\ unescaped.
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long i)) return i;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double f)) return f;
            if (bool.TryParse(value, out bool b)) return b;
            return value.Replace(@"\""", @"""").Replace(@"\\", @"\");
        }
    }
}
