// Stand-in for the game itself: Localization, which replaces $tokens in text with the words registered for the
// selected language (the game's own English words for the vanilla tokens the mod shows, then Jotunn's LocalizationManager
// adds the mods' with AddWord; English words first, as a fallback).
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // The game's own words (English) for the vanilla tokens that the mod shows: biomes, key hints, the rename prompt.
    private static readonly Dictionary<string, string> GameWords = new Dictionary<string, string>
    {
        { "biome_meadows", "Meadows" }, { "biome_blackforest", "Black Forest" }, { "biome_swamp", "Swamp" },
        { "biome_mountain", "Mountain" }, { "biome_plains", "Plains" }, { "biome_mistlands", "Mistlands" },
        { "biome_ashlands", "Ashlands" }, { "biome_deepnorth", "Deep North" }, { "biome_ocean", "Ocean" },
        { "KEY_Use", "E" }, { "KEY_AltPlace", "Left Shift" }, { "hud_rename", "Rename" },
    };

    public string GetSelectedLanguage() => m_language;

    /// <summary>Selects a language and drops the words of the previous one (they are added again for the new one); the
    /// game's own words come first.</summary>
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        foreach (KeyValuePair<string, string> word in GameWords) m_translations[word.Key] = word.Value;
        return true;
    }

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces every $token (letters, digits, '_' and '.') with its word; tokens without a word stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$')
            {
                sb.Append(text[i++]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_' || text[end] == '.'))
                end++;
            string key = text.Substring(i + 1, end - i - 1);
            while (key.EndsWith(".") && !m_translations.ContainsKey(key)) // a sentence's full stop after a token
            {
                key = key.Substring(0, key.Length - 1);
                end--;
            }
            if (key.Length > 0 && m_translations.TryGetValue(key, out string word))
                sb.Append(Localize(word));
            else
                sb.Append(text, i, end - i);
            i = end;
        }
        return sb.ToString();
    }

    /// <summary>Localizes the text, then puts the words in place of $1, $2...</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++)
            result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}
