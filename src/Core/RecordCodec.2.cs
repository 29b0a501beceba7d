/*
 * Turns key/value pairs into one line of text and back, and parses numbers in the invariant
 * culture. Encode escapes each key and value before joining them, and Decode splits on raw
 * separators and then unescapes. The two only round-trip because Escape leaves no bare '|' or '='
 * inside a field.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VikingColonies.Core
{
    /// <summary>
    /// How a piece's state is written as one piece of text: "key=value" fields
    /// joined with '|', the '\', '|', '=' and newline inside a value escaped.
    /// Numbers are never written in the current culture.
    /// </summary>
    public static class RecordCodec
    {
        public static string Encode(IEnumerable<KeyValuePair<string, string>> fields)
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, string> field in fields)
            {
                if (sb.Length > 0)
                    sb.Append('|');
                // A null value is written as empty. The key is escaped too, so a key containing
                // '=' survives as "\e".
                sb.Append(Escape(field.Key)).Append('=').Append(Escape(field.Value ?? ""));
            }
            return sb.ToString();
        }

        public static Dictionary<string, string> Decode(string text)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(text))
                return result;
            // Splitting on every '|' is correct only because Escape turned each '|' inside a key
            // or value into "\p".
            foreach (string field in text.Split('|'))
            {
                int sep = field.IndexOf('=');
                // A field with no '=' or with an empty key is dropped. For a repeated key, the
                // last value wins.
                if (sep > 0)
                    result[Unescape(field.Substring(0, sep))] = Unescape(field.Substring(sep + 1));
            }
            return result;
        }

        public static string Escape(string s)
        {
            // Backslashes are doubled first. Otherwise the backslashes the later replacements add
            // would be doubled again. For example, "a|b" becomes "a\pb".
            return s.Replace("\\", "\\\\").Replace("|", "\\p").Replace("=", "\\e").Replace("\n", "\\n");
        }

        public static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone backslash at the very end is kept as it is.
                if (c != '\\' || i + 1 >= s.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char marker = s[++i];
                // Any other marker, including a second backslash, is kept literally, so "\\" gives
                // one backslash.
                sb.Append(marker == 'p' ? '|' : marker == 'e' ? '=' : marker == 'n' ? '\n' : marker);
            }
            return sb.ToString();
        }

        /// <summary>A float array as one field: "1.5,2,0.25". Inverse of ParseFloats.</summary>
        public static string FormatFloats(float[] values)
        {
            return values == null
                ? ""
                : string.Join(",", System.Linq.Enumerable.Select(values, v => v.ToString("R", CultureInfo.InvariantCulture)));
        }

        public static bool TryParseFinite(string text, out float value)
        {
            // Text that parses to NaN or infinity counts as a failure.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public static bool TryParseFinite(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>"1.5,2,0.25" into three floats, or null if anything is wrong.</summary>
        public static float[] ParseFloats(string text, int count)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            string[] parts = text.Split(',');
            // A wrong count fails the whole parse, so "1,2" asked for three values gives null.
            if (parts.Length != count)
                return null;
            var values = new float[count];
            for (int i = 0; i < count; i++)
            {
                if (!TryParseFinite(parts[i], out values[i]))
                    return null;
            }
            return values;
        }

        public static int ParseInt(string text, int fallback)
        {
            // Null, malformed or out-of-range text all give the fallback.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
        }

        public static string FormatInt(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string Get(Dictionary<string, string> fields, string key)
        {
            // A missing key reads the same as a stored empty value.
            return fields.TryGetValue(key, out string v) ? v : "";
        }
    }
}
