/*
 * Checks a player's own translation file against the mod's English texts. The file is read with
 * FlatJson; a file that doesn't read is kept out whole. Each text is taken when its key is one of
 * the mod's and it keeps the same {n} places as the English text, so a translated line can't
 * break the formatting that fills it in. Every other line is skipped with its reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VikingColonies.Core;

namespace VikingColonies.Config
{
    internal static class TranslationRules
    {
        private static readonly Regex Place = new Regex(@"\{(\d+)(?:[,:][^}]*)?\}");

        /// <summary>What a player's file gives over the English texts: its accepted texts by key
        /// (without the $), the lines skipped and why, or the error that keeps the whole file out.</summary>
        public static PlayerFile CheckPlayerFile(Dictionary<string, string> english, string text, string language)
        {
            var file = new PlayerFile();
            Dictionary<string, string> read = FlatJson.Read(text, out List<string> repeated, out string error);
            if (read == null)
            {
                file.Error = "it doesn't read as " + language + ".json: " + error;
                return file;
            }
            foreach (string key in repeated) file.Skipped.Add($"\"{key}\" is written twice (the last one is used)");
            foreach (KeyValuePair<string, string> line in read)
            {
                // The file may write its keys as the game shows them, with a $ in front.
                string key = line.Key.StartsWith("$", StringComparison.Ordinal) ? line.Key.Substring(1) : line.Key;
                if (english == null || !english.TryGetValue(key, out string original))
                {
                    file.Skipped.Add($"\"{line.Key}\" isn't one of the mod's texts");
                    continue;
                }
                if (!Places(original).SetEquals(Places(line.Value)))
                {
                    file.Skipped.Add($"\"{line.Key}\" doesn't keep the {{n}} places of the English text");
                    continue;
                }
                file.Accepted[key] = line.Value;
            }
            return file;
        }

        /// <summary>The numbers of the {n} places a text holds.</summary>
        private static HashSet<string> Places(string text)
        {
            return new HashSet<string>(Place.Matches(text ?? "").Cast<Match>().Select(m => m.Groups[1].Value));
        }
    }
}
