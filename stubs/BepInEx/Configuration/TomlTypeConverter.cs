// Stand-in for BepInEx 5's config value conversion, written for this project: setting values to and from their text in the .cfg file.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// BepInEx 5 exposes this converter publicly, lets callers add converters and supports more
    /// types, such as other integer widths, decimal, Color, Vector3 and Quaternion.
    /// </summary>
    internal static class TomlTypeConverter
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static bool CanConvert(Type type) =>
            type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long)
            || type == typeof(float) || type == typeof(double) || type == typeof(KeyboardShortcut) || type == typeof(Vector2);

        public static string Serialize(object value, Type type)
        {
            switch (value)
            {
                case string s: return Escape(s);
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(Invariant);
                case double d: return d.ToString(Invariant);
                case Vector2 v: return $"{{\"x\":{Decimal(v.x)},\"y\":{Decimal(v.y)}}}";
                case IFormattable formattable when !type.IsEnum: return formattable.ToString(null, Invariant);
                default: return value?.ToString() ?? "";
            }
        }

        public static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, Invariant);
            if (type == typeof(long)) return long.Parse(text, NumberStyles.Integer, Invariant);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, Invariant);
            if (type == typeof(double)) return double.Parse(text, NumberStyles.Float, Invariant);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            // BepInEx 5 reads and writes vectors through Unity's JsonUtility. Here the JSON is
            // split by hand.
            if (type == typeof(Vector2))
            {
                var v = new Vector2();
                foreach (string[] pair in text.Trim('{', '}', ' ').Split(',').Select(p => p.Split(':')))
                {
                    string name = pair[0].Trim(' ', '"', '\'').ToLowerInvariant();
                    float number = float.Parse(pair[1], NumberStyles.Float, Invariant);
                    if (name == "x") v.x = number;
                    else if (name == "y") v.y = number;
                }
                return v;
            }
            throw new ArgumentException($"Type {type} is not supported by the config system.");
        }

        private static string Decimal(float f)
        {
            string s = f.ToString(Invariant);
            return s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? s + ".0" : s;
        }

        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");

        private static string Unescape(string s)
        {
            var result = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char next = s[++i];
                    c = next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next;
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
