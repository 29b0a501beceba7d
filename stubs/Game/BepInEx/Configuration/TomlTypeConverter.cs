// Stand-in for BepInEx.Configuration.TomlTypeConverter: turns setting values into the text the file holds and back.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (value == null) return "";
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            // A type with no converter still gives its ToString text in this stub, where BepInEx
            // throws an InvalidOperationException.
            return value.ToString();
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            value ??= "";
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
        }

        public static bool CanConvert(Type type) =>
            type == typeof(string) || type.IsEnum || type.IsPrimitive || type == typeof(decimal);

        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            var result = new System.Text.StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length) { result.Append(text[i]); continue; }
                var next = text[++i];
                result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return result.ToString();
        }
    }
}
