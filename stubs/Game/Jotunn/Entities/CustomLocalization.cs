// Stand-in for Jotunn.Entities.CustomLocalization: a table of texts by language and key.
using System;
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _texts = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Adds texts (key to text, keys without "$") to a language; a key already there gets the new text.</summary>
        public void AddTranslation(string language, Dictionary<string, string> texts)
        {
            if (string.IsNullOrEmpty(language)) throw new ArgumentException("A language is needed", nameof(language));
            if (texts == null) throw new ArgumentNullException(nameof(texts));
            if (!_texts.TryGetValue(language, out var table)) _texts[language] = table = new Dictionary<string, string>();
            foreach (var text in texts) table[text.Key] = text.Value;
        }

        public void AddTranslation(ref string language, Dictionary<string, string> texts) => AddTranslation(language, texts);

        public bool TryTranslate(string language, string key, out string text)
        {
            text = null;
            return language != null && _texts.TryGetValue(language, out var table) && table.TryGetValue(key, out text);
        }

        public IReadOnlyDictionary<string, string> GetTranslations(string language) =>
            language != null && _texts.TryGetValue(language, out var table) ? table : new Dictionary<string, string>();
    }
}
