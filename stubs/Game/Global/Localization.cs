// Stand-in for the game's Localization: the texts of the selected language, the game's own words and those added since;
// Localize turns each "$key" in a line into its text.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

public class Localization
{
    private static Localization m_instance;

    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    // The game's own words the stand-in holds (the host hands in its English ones); each language set-up starts from them.
    private readonly Dictionary<string, string> m_gameWords = new Dictionary<string, string>();
    // What Localize has already worked out, line by line; emptied whenever a text changes.
    private readonly LRUCache<string> m_cache = new LRUCache<string>(5000);
    private readonly List<string> m_languages = new List<string> { "English" };
    private string m_language = "English";

    /// <summary>
    /// The stand-in's hook in place of Jotunn's patch on <see cref="SetupLanguage"/>: raised once the game's own words of
    /// the language are in, for the stand-in Jotunn to add the mods' texts.
    /// </summary>
    internal static event Action OnLanguageSetUp;

    public static Localization instance
    {
        get
        {
            if (m_instance == null) m_instance = new Localization();
            return m_instance;
        }
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    public List<string> GetLanguages()
    {
        return m_languages;
    }

    // Selects the language and loads its words afresh: the game's own words the stand-in holds (English, standing for
    // every language), in place of all the texts before; then the stand-in Jotunn adds the mods' texts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        if (string.IsNullOrEmpty(language)) return false;
        m_language = language;
        if (!m_languages.Contains(language)) m_languages.Add(language);
        m_translations.Clear();
        foreach (var word in m_gameWords) m_translations[word.Key] = word.Value;
        m_cache.EvictAll();
        OnLanguageSetUp?.Invoke();
        return true;
    }

    public void AddWord(string key, string text)
    {
        if (string.IsNullOrEmpty(key)) return;
        m_translations[key.StartsWith("$") ? key.Substring(1) : key] = text ?? "";
        m_cache.EvictAll();
    }

    /// <summary>The host's part: one of the game's own words, in now and again at each language set-up.</summary>
    public void AddGameWord(string key, string text)
    {
        if (string.IsNullOrEmpty(key)) return;
        m_gameWords[key.StartsWith("$") ? key.Substring(1) : key] = text ?? "";
        AddWord(key, text);
    }

    public bool TryTranslate(string word, out string translated)
    {
        if (word != null && word.StartsWith("$")) word = word.Substring(1);
        return m_translations.TryGetValue(word ?? "", out translated);
    }

    // The text of one key (with or without its "$"); a key with no text comes back in brackets.
    public string Translate(string word)
    {
        return TryTranslate(word, out string translated) ? translated : "[" + (word != null && word.StartsWith("$") ? word.Substring(1) : word) + "]";
    }

    public string TranslateKey(string key)
    {
        return Translate(key);
    }

    // Replaces each "$key" (letters, digits and underscores after the "$") by its text.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        if (m_cache.TryGetValue(text, out string cached)) return cached;
        var result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '$' && i + 1 < text.Length && IsWordChar(text[i + 1]))
            {
                int end = i + 1;
                while (end < text.Length && IsWordChar(text[end])) end++;
                result.Append(Translate(text.Substring(i + 1, end - i - 1)));
                i = end;
                continue;
            }
            result.Append(c);
            i++;
        }
        string localized = result.ToString();
        m_cache.Put(text, localized);
        return localized;
    }

    // Localizes the text, then puts the (localized) words in place of $1, $2 ...
    public string Localize(string text, params string[] words)
    {
        string localized = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--)
        {
            localized = localized.Replace("$" + (i + 1), Localize(words[i]));
        }
        return localized;
    }

    private static bool IsWordChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_';
    }
}
