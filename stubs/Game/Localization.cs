// Stand-in for the game's Localization: replaces each $token with the word registered for it (no game here).
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static readonly Regex s_token = new Regex(@"\$(\w+)");
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance { get; } = new Localization();

    public void AddWord(string key, string value)
    {
        m_words[key] = value;
    }

    // Tokens nobody registered stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return s_token.Replace(text, m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}
