// Stand-in for the game's Localization: the texts registered for the selected language; Localize turns each "$key" in a line into its text.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

public class Localization
{
    private static Localization m_instance;

    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    // What Localize has already worked out, line by line; emptied whenever a text changes.
    private readonly LRUCache<string> m_cache = new LRUCache<string>(5000);
    private readonly List<string> m_languages = new List<string> { "English" };
    private string m_language = "English";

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

    // Selects the language; the texts for it are those registered with AddWord (the game ships none here).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        if (string.IsNullOrEmpty(language)) return false;
        m_language = language;
        if (!m_languages.Contains(language)) m_languages.Add(language);
        m_cache.EvictAll();
        return true;
    }

    public void AddWord(string key, string text)
    {
        if (string.IsNullOrEmpty(key)) return;
        m_translations[key.StartsWith("$") ? key.Substring(1) : key] = text ?? "";
        m_cache.EvictAll();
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
