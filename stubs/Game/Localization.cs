// Stand-in for the game: the translation table and the language-change event.
using System;
using System.Collections.Generic;

public static class Localization
{
    /// <summary>Raised when the language changes; piece buttons subscribe to it in Setup.</summary>
    public static Action OnLanguageChange;

    /// <summary>Translations by token, without the leading "$" (as "item_wood" → "Wood").</summary>
    public static readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static void AddWord(string token, string text)
    {
        m_translations[token.TrimStart('$')] = text;
    }

    /// <summary>Translates a "$token"; anything else, or an unknown token, comes back as given.</summary>
    public static string Translate(string text)
    {
        if (string.IsNullOrEmpty(text) || text[0] != '$') return text;
        return m_translations.TryGetValue(text.Substring(1), out string word) ? word : text;
    }
}
