// Stand-in for Jotunn.Managers.LocalizationManager: the mods' texts by language, handed to the game's localization.
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager s_instance;

        public static LocalizationManager Instance => s_instance ??= new LocalizationManager();

        /// <summary>Raised once the added texts of the game's language are in the game's localization.</summary>
        public static event Action OnLocalizationAdded;

        private readonly CustomLocalization _localization = new CustomLocalization();

        // Hooks the game's language set-up, as Jotunn's patch on Localization.SetupLanguage does: each set-up gets the
        // mods' texts of that language, English beneath.
        private LocalizationManager()
        {
            Localization.OnLanguageSetUp += LoadAndSetupModLanguages;
        }

        /// <summary>The texts the mods add (one table for all mods here).</summary>
        public CustomLocalization GetLocalization() => _localization;

        /// <summary>The text of a "$key" or "key" in the game's language, else in English; false when neither has it.</summary>
        public bool TryTranslate(string word, out string translated)
        {
            var key = word != null && word.StartsWith("$") ? word.Substring(1) : word;
            var language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            if (key != null && (_localization.TryTranslate(language, key, out translated) || _localization.TryTranslate("English", key, out translated)))
                return true;
            translated = word;
            return false;
        }

        // ---- The host's part. ----

        /// <summary>
        /// The host calls this once the game's localization has set up its language: the English texts, then those of
        /// the language, go into it, and OnLocalizationAdded is raised.
        /// </summary>
        public static void RaiseLocalizationAdded()
        {
            Instance.LoadAndSetupModLanguages();
            EventRaiser.Raise(OnLocalizationAdded, nameof(OnLocalizationAdded));
        }

        /// <summary>Puts the added English texts, then those of the game's language, into the game's localization.</summary>
        private void LoadAndSetupModLanguages()
        {
            var game = Localization.instance;
            if (game == null) return;
            var language = game.GetSelectedLanguage();
            foreach (var name in language == "English" ? new[] { "English" } : new[] { "English", language })
                foreach (var text in _localization.GetTranslations(name))
                    game.AddWord(text.Key, text.Value);
        }
    }
}
