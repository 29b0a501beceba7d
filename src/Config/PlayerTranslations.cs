/*
 * Puts the mod's texts into the game's Localization each time a language is set up. Reflection
 * reaches the Localization's private dictionary and cache. Apply writes the shipped texts into
 * that dictionary, lays the player's checked file over them, and then clears the cache and the
 * built windows so the new words show. Apply is reached from AfterJotunn, from the SetupLanguage
 * postfix, and, through that postfix, from SettingChanged. Each entry point first stores the
 * language in GameLanguage.Current, and SafeApply keeps any failure inside the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using VikingColonies.Core;
using VikingColonies.Gui;

namespace VikingColonies.Config
{
    /// <summary>
    /// The file of other-language texts from the person playing: an <c>.json</c> (in <c>BepInEx/config/VikingColonies/Translations/</c>)
    /// of <c>"$key": "text"</c> lines, set in over the shipped texts whenever the game sets up its language.
    /// </summary>
    internal static class PlayerTranslations
    {
        /// <summary>The folder the player's text files are looked for in.</summary>
        public static string FolderPath => Path.Combine(Paths.ConfigPath, Path.Combine("VikingColonies", "Translations"));

        /// <summary>The language the mod's words are shown in: the player's <see cref="ColonyConfig.Language"/>, or the
        /// game's when that's empty.</summary>
        public static string ShownLanguage => LanguageSetting.Shown(ColonyConfig.Language?.Value, GameLanguage.Current, Config.Translations.Languages);

        /// <summary>The Localization's dictionary of texts, which its texts and keys go into.</summary>
        internal static Dictionary<string, string> Words(Localization loc) => s_words(loc);

        /// <summary>How many times texts have been put in by <see cref="Apply"/>.</summary>
        internal static int Applies { get; private set; }

        /// <summary>Sets in the texts for the shown language: when it isn't the game's own language, the shipped
        /// English texts and then that language's shipped texts; then, over those, the player's own file for that
        /// language, if there is one.</summary>
        public static void Apply(Localization loc, string gameLanguage)
        {
            var english = Config.Translations.EnglishTexts;
            // Without a Localization or the English texts nothing is written, and Applies isn't
            // counted.
            if (loc == null || english == null) return;
            Applies++;
            var words = s_words(loc);
            string shown = LanguageSetting.Shown(ColonyConfig.Language?.Value, gameLanguage, Config.Translations.Languages);

            // The texts shipped in the mod, over the English ones, when the shown language isn't the game's own.
            Dictionary<string, string> shippedTexts = Config.Translations.Shipped(shown);
            // English goes in first, so a key the shown language lacks still shows in English;
            // e.g. with German shown and an English game, a key missing from German.json keeps its
            // English text.
            if (shown != gameLanguage)
            {
                foreach (var word in english) words[word.Key] = word.Value;
                if (shippedTexts != null)
                    foreach (var word in shippedTexts) words[word.Key] = word.Value;
            }

            // The player's own texts, over those, after they're checked against the English ones.
            PlayerFile file = null;
            string path = null;
            // A folder that can't be listed is only logged; path stays null and the player's file
            // is skipped.
            try { path = Directory.Exists(FolderPath) ? LanguageSetting.FileFor(Directory.GetFiles(FolderPath, "*.json"), shown) : null; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Log.Warn($"VikingColonies: {FolderPath} couldn't be looked in ({e.Message})"); }
            if (path != null)
            {
                string text = null;
                // A read that fails still gives a PlayerFile, holding only the error, so it is
                // reported below as a warning.
                try { text = File.ReadAllText(path, new UTF8Encoding(false)); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException)
                { file = new PlayerFile { Error = $"couldn't be read ({e.Message})" }; }
                if (text != null) file = TranslationRules.CheckPlayerFile(english, text, shown);
            }
            // When no player file applies and the shown language has no shipped texts, the warning
            // is given once per language, because HashSet.Add returns false for a repeat.
            if (file != null)
            {
                foreach (var word in file.Accepted) words[word.Key] = word.Value;
                string line = LanguageSetting.FileLine(shown, file);
                if (file.Error != null) Log.Warn(line); else Log.Event(line);
            }
            else if (shown != gameLanguage && shippedTexts == null && s_warnedNoTexts.Add(shown))
                Log.Warn($"VikingColonies: Messages.Language is {shown}, but the mod has no {shown} texts and there's no {shown}.json in {FolderPath}: its words show in English");

            // The cache is cleared last, after every write, so no word localized before this call
            // stays shown.
            Forget(loc);
        }

        /// <summary>Like <see cref="Apply"/>, but one that fails is only said in the log.</summary>
        private static void SafeApply(Localization loc, string gameLanguage)
        {
            // Every exception is caught, so a failure here never leaves the Harmony postfix or the
            // Jotunn event that called it.
            try { Apply(loc, gameLanguage); }
            catch (Exception e) { Log.Warn($"VikingColonies: our texts couldn't be put in for {gameLanguage}: {e}"); }
        }

        /// <summary>Clears what remembers the words: the Localization's cache of localized words, then our
        /// built windows, which remember their text.</summary>
        internal static void Forget(Localization loc)
        {
            // With the field or its EvictAll method missing, nothing is evicted; the method is
            // looked up on the cache's runtime type.
            object cache = s_cache?.GetValue(loc);
            if (cache != null) AccessTools.Method(cache.GetType(), "EvictAll")?.Invoke(cache, null);
            Windows.ForgetBuilt();
        }

        /// <summary>From Jotunn's <c>OnLocalizationAdded</c>: takes the selected language and puts our texts in.</summary>
        public static void AfterJotunn()
        {
            Localization loc = Localization.instance;
            if (loc == null) return;
            // Current is set before applying, so ShownLanguage falls back to this language.
            GameLanguage.Current = loc.GetSelectedLanguage();
            SafeApply(loc, GameLanguage.Current);
        }

        /// <summary>From changing the setting: sets up the game's own language over again.</summary>
        public static void SettingChanged()
        {
            // Apply isn't called directly: SetupLanguage runs the postfix below, which applies the
            // texts; with no Localization nothing happens.
            Localization.instance?.SetupLanguage(GameLanguage.Current);
        }

        // The Localization's dictionary of texts.
        private static readonly AccessTools.FieldRef<Localization, Dictionary<string, string>> s_words =
            AccessTools.FieldRefAccess<Localization, Dictionary<string, string>>("m_translations");
        // The Localization's cache of localized words, cleared by <see cref="Forget"/>.
        private static readonly FieldInfo s_cache = AccessTools.Field(typeof(Localization), "m_cache");
        // Each language without texts is warned about once.
        private static readonly HashSet<string> s_warnedNoTexts = new HashSet<string>();

        /// <summary>Puts our texts in each time the game sets up a language, after Jotunn's patch.</summary>
        [HarmonyPatch]
        private static class SetupLanguageHook
        {
            /// <summary>
            /// Priority.Last and HarmonyAfter put this postfix after the others, Jotunn's included,
            /// so our texts are written last.
            /// </summary>
            [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("com.jotunn.jotunn")]
            private static void AfterSetup(Localization __instance, string language)
            {
                GameLanguage.Current = language;
                SafeApply(__instance, language);
            }
        }
    }
}
