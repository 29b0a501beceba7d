/*
 * Reads the mod's texts for each language from DLL resources named
 * VikingColonies.Translations.<language>.json. Each language is read at most once and cached,
 * including as null when it is missing or fails. Register hands every shipped language to Jotunn
 * and then subscribes PlayerTranslations.AfterJotunn to OnLocalizationAdded. Register throws when
 * the English texts are absent. TextInEveryLanguage collects the distinct texts of one key from
 * the shipped languages, the player's files and the current localization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using VikingColonies.Core;

namespace VikingColonies.Config
{
    /// <summary>
    /// The mod's texts in each language, built into the DLL as <c>.json</c> resources: they go into Jotunn's
    /// dictionary, and <c>PlayerTranslations</c> sets the player's own texts in once the game decides its language.
    /// </summary>
    internal static class Translations
    {
        /// <summary>The languages whose texts may be shipped inside the DLL.</summary>
        public static readonly string[] Languages = { "English", "German", "Spanish", "Russian", "Chinese" };

        /// <summary>
        /// A language mapped to null has no texts or failed to read, and Shipped returns that null
        /// without trying again.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> s_shipped = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>The English texts built into the DLL.</summary>
        public static Dictionary<string, string> EnglishTexts => Shipped("English");

        /// <summary>Adds the shipped texts of each language to Jotunn's dictionary, and has the player's own
        /// texts set in once Jotunn has added its texts.</summary>
        public static void Register()
        {
            // The resource names are only logged, showing which texts the DLL holds.
            string[] texts = Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .Where(n => n.StartsWith("VikingColonies.Translations.", StringComparison.Ordinal)).ToArray();
            Log.Info("Texts built in: " + string.Join(", ", texts));
            // Registration stops here, since PlayerTranslations.Apply needs the English texts as
            // its base.
            if (Shipped("English") == null)
                throw new InvalidOperationException("the English texts aren't built into the DLL");

            foreach (string language in Languages)
            {
                // AddTranslation takes its name by ref, so a local copy is passed rather than the
                // loop variable.
                string jotunnName = language;
                Dictionary<string, string> texts1 = Shipped(jotunnName);
                if (texts1 != null) LocalizationManager.Instance.GetLocalization().AddTranslation(ref jotunnName, texts1);
            }

            LocalizationManager.OnLocalizationAdded += PlayerTranslations.AfterJotunn;
        }

        /// <summary>Every distinct text of a key: from each shipped language, from each of the player's files,
        /// and the one the game localizes now.</summary>
        public static List<string> TextInEveryLanguage(string key)
        {
            var found = new List<string>();
            void Take(string text)
            {
                // The first text found is kept in order, and empty texts and repeats are dropped;
                // e.g. "Farm" from English, then "Hof" from German and again "Hof" from a player
                // file give ["Farm", "Hof"].
                if (!string.IsNullOrEmpty(text) && !found.Contains(text)) found.Add(text);
            }
            foreach (string name in Languages)
            {
                if (Shipped(name) is Dictionary<string, string> texts && texts.TryGetValue(key, out string text)) Take(text);
            }
            string[] files;
            // A folder that can't be listed is logged and treated as holding no files.
            try { files = Directory.Exists(PlayerTranslations.FolderPath) ? Directory.GetFiles(PlayerTranslations.FolderPath, "*.json") : new string[0]; }
            catch (Exception e) { Log.Warn($"VikingColonies: {PlayerTranslations.FolderPath} couldn't be looked in for '{key}' ({e.Message})"); files = new string[0]; }
            foreach (string path in files)
            {
                try
                {
                    // Repeated keys and the parse error are ignored here; a file that doesn't
                    // parse gives null and adds nothing. Every call reads the files again.
                    if (FlatJson.Read(File.ReadAllText(path, new UTF8Encoding(false)), out List<string> _, out _) is Dictionary<string, string> parsed &&
                        parsed.TryGetValue(key, out string text)) Take(text);
                }
                catch (Exception e) { Log.Warn($"VikingColonies: {path} couldn't be read for '{key}' ({e.Message})"); }
            }
            // The key is taken without its $, which Localize needs.
            if (Localization.instance is Localization localization) Take(localization.Localize("$" + key));
            return found;
        }

        /// <summary>A language's texts built into the DLL as <c>VikingColonies.Translations.&lt;language&gt;.json</c>,
        /// read once: <b>null</b> when the DLL doesn't have them. Texts that don't read, or that have keys written
        /// twice, throw.</summary>
        internal static Dictionary<string, string> Shipped(string language)
        {
            // A cached null is returned too, so a missing or failed language is never looked up
            // twice.
            if (s_shipped.TryGetValue(language, out var cached)) return cached;
            Dictionary<string, string> texts = null;
            // Null is stored first, so if a read below throws, the next call returns null instead
            // of throwing again.
            s_shipped[language] = null;   // a read that throws isn't tried again
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("VikingColonies.Translations." + language + ".json"))
            {
                if (stream != null)
                {
                    string text;
                    using (var reader = new StreamReader(stream, new UTF8Encoding(false))) text = reader.ReadToEnd();
                    // Read gives null when the text doesn't parse, and lists in repeated every key
                    // that appears more than once.
                    texts = FlatJson.Read(text, out List<string> repeated, out string error);
                    if (texts == null) throw new InvalidDataException("the " + language + " texts don't read: " + error);
                    if (repeated.Count > 0) throw new InvalidDataException("the " + language + " texts have keys written twice: " + string.Join(", ", repeated.ToArray()));
                }
            }
            // A language without a resource ends up cached as null here.
            s_shipped[language] = texts;
            return texts;
        }
    }
}
