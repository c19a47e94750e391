// Stand-in for the game's Localization (Valheim, not served by any registry): turns "$token" words of
// a text into the selected language's words; an unknown token stays as written. Words are added for
// the selected language (Jotunn's LocalizationManager pushes its translations here).
// Host-only addition: SetLanguage picks the language (the game reads it from its settings); words
// already added stay until the new language's words replace them (LocalizationManager.Apply).
using System.Collections.Generic;
using System.Text;

public class Localization
{
    static Localization m_instance;
    string m_language = "English";
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => m_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;

    /// <summary>Host-only: switches the language.</summary>
    public void SetLanguage(string language) => m_language = language;

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each "$token" (letters, digits, '_') with its word when one is known.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$')
            {
                result.Append(text[i]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            if (key.Length > 0 && m_translations.TryGetValue(key, out var word)) result.Append(word);
            else result.Append(text, i, end - i);
            i = end - 1;
        }
        return result.ToString();
    }
}
