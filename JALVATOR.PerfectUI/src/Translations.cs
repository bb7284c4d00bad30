/*
 * Looks up UI text in the game's selected language, or English if none is available, caching the
 * table until the language changes; falls back to English when the language has no table or its
 * length differs from English's; Check lists tables whose length differs from Key's count,
 * returning null if none.
 */
using System.Collections.Generic;

namespace JALVATOR.PerfectUI
{
    internal static partial class Translations
    {
        private static string _language;
        private static string[] _texts;

        internal static string Get(Key key)
        {
            string language = Localization.instance?.GetSelectedLanguage() ?? "English";
            if (language != _language || _texts == null)
            {
                _language = language;
                if (!Languages.TryGetValue(language, out _texts) || _texts.Length != Languages["English"].Length)
                    _texts = Languages["English"];
            }

            // Each Key's numeric value is an array index, so every table's order must follow Key.
            return _texts[(int)key];
        }

        internal static string Check()
        {
            int expected = System.Enum.GetValues(typeof(Key)).Length;
            var bad = new List<string>();
            foreach (KeyValuePair<string, string[]> kv in Languages)
                if (kv.Value.Length != expected)
                    bad.Add(kv.Key + " " + kv.Value.Length);
            return bad.Count == 0 ? null : "texts missing (expected " + expected + "): " + string.Join(", ", bad);
        }
    }
}
