/*
 * Picks the language whose texts are shown and finds its file. Shown turns the player's setting
 * into a language name and falls back to the game's language. Only names that pass IsFileName get
 * through. FileFor then matches that name against the folder's paths as the name plus .json, and
 * FileLine writes the log line for one player file after it was read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Which language's texts Viking Colonies shows: the one the player set, or the
    /// one the game is running in.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A setting that is blank, says <see cref="Game"/>, or is not a plain file name
    /// falls back to the game's own language, because the name is joined to a folder
    /// to find a file.
    /// </para>
    /// </remarks>
    public static class LanguageSetting
    {
        /// <summary>
        /// The setting word that asks for the game's own language. It is matched without regard to
        /// case, so game or GAME also fall back.
        /// </summary>
        public const string Game = "Game";

        /// <summary>The language to show.</summary>
        /// <param name="setting">The name as the player wrote it; may be blank.</param>
        /// <param name="gameLanguage">What the game is running in.</param>
        /// <param name="shipped">The languages that have a file; only read, to find the name as shipped.</param>
        public static string Shown(string setting, string gameLanguage, IEnumerable<string> shipped)
        {
            // A null setting is read as blank, and surrounding spaces are dropped before any test.
            string name = (setting ?? "").Trim();
            if (name.Length == 0 || name.Equals(Game, StringComparison.OrdinalIgnoreCase) || !IsFileName(name))
                return gameLanguage;
            // A case-blind match gives back the shipped spelling, so english comes back as English
            // if that is how it was shipped. With no match the player's own spelling stands.
            string shippedAs = shipped.FirstOrDefault(
                l => l.Equals(name, StringComparison.OrdinalIgnoreCase));
            return shippedAs ?? name;
        }

        /// <summary>True when the name could be a file name and nothing more.</summary>
        /// <remarks>
        /// Whatever passes this is joined to a folder, so what fails it must never be able
        /// to walk out of it. Letters, digits, underscores and dashes, and nothing else.
        /// </remarks>
        public static bool IsFileName(string name)
        {
            // The forty-character cap and the ASCII-only set keep out dots and both kinds of
            // slash, so a name such as ../x fails.
            return name.Length > 0
                   && name.Length <= 40
                   && name.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                                    || c == '_' || c == '-');
        }

        /// <summary>The file for a language, from the paths the folder holds.</summary>
        public static string FileFor(IEnumerable<string> paths, string language)
        {
            List<string> all = paths.ToList();
            // The file name is what follows the last slash of either kind. With neither,
            // LastIndexOf gives -1 and the whole path is kept.
            Func<string, string> name = p => p.Substring(Math.Max(p.LastIndexOf('/'), p.LastIndexOf('\\')) + 1);
            // An exact match wins over a case-blind one, so with both fr.json and FR.json present,
            // asking for fr gets fr.json. The result is null when neither matches.
            return all.FirstOrDefault(p => name(p) == language + ".json")
                   ?? all.FirstOrDefault(p => name(p).Equals(language + ".json", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>What one player file turned out to do, for the log.</summary>
        public static string FileLine(string language, PlayerFile file)
        {
            if (file.Error != null)
                return "VikingColonies: your " + language + " file was skipped: " + file.Error;
            int kept = file.Accepted.Count;
            string words = $"VikingColonies: {kept} {(kept == 1 ? "text" : "texts")} from your {language} file";
            if (file.Skipped.Count == 0)
                return words;
            // Only the first five skipped reasons are spelled out; with eight skipped, the line
            // ends with "and 3 more".
            string missed = string.Join("; ", file.Skipped.Take(5).ToArray());
            if (file.Skipped.Count > 5)
                missed += $"; and {file.Skipped.Count - 5} more";
            return $"{words} ({file.Skipped.Count} skipped: {missed})";
        }
    }
}
