// Stand-in for the game's Localization: "$key" tokens in a text are replaced by the selected language's words.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization s_instance;
    /// <summary>
    /// Unlike the game, which loads the selected language's words when the instance is first used,
    /// this stub starts with an empty table, so every "$key" localizes to "[key]" until AddWord
    /// fills it.
    /// </summary>
    public static Localization instance => s_instance ?? (s_instance = new Localization());
    public static Localization m_instance => s_instance;
    public static event System.Action OnLanguageChange;

    public string m_language = "English";
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
        OnLanguageChange?.Invoke();
    }
    public void AddWord(string key, string value) => m_translations[key] = value;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string Translate(string word) => m_translations.TryGetValue(word, out string translated) ? translated : "[" + word + "]";

    public string Localize(string text, params string[] words)
    {
        string localized = Localize(text);
        for (int i = 0; i < words.Length; i++) localized = localized.Replace("$" + (i + 1), Localize(words[i]));
        return localized;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$') { sb.Append(text[i]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            sb.Append(Translate(key));
            i = end - 1;
        }
        return sb.ToString();
    }
}
