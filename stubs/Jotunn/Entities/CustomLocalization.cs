// Stand-in for Jotunn's CustomLocalization: a plug-in's texts per language; those of the game's selected language go
// into the game's Localization as they are added and again whenever the language changes.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> texts)
        {
            if (!m_languages.TryGetValue(language, out Dictionary<string, string> words)) m_languages[language] = words = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in texts) words[pair.Key] = pair.Value;
            if (Localization.instance.GetSelectedLanguage() == language) Apply(language);
        }

        internal void Apply(string language)
        {
            if (!m_languages.TryGetValue(language, out Dictionary<string, string> words) && !m_languages.TryGetValue("English", out words)) return;
            foreach (KeyValuePair<string, string> pair in words) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}
