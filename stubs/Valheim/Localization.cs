// Stand-in for the game's Localization: $keys in a text become their translation from a table the host may fill, else the key's name.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance = new Localization();

    public string m_language = "English";
    // Keys without the leading "$".
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return Regex.Replace(text, @"\$[A-Za-z0-9_]+", m =>
        {
            string key = m.Value.Substring(1);
            return m_translations.TryGetValue(key, out string translated) ? translated : key;
        });
    }
}
