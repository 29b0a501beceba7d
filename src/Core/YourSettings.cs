/*
 * Supplies the steps behind the player's own settings: toggling how deaths are announced, stepping
 * the window size on a 0.05 grid, and building and cycling the language list. Size and SizeWords
 * both pass the scale through WindowScale.Clamp, and Next walks the list that Languages builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // The player's own settings: how deaths are announced, the window size and the language.
    public static class YourSettings
    {
        public const float SizeStep = 0.05f;

        public static DeathMessageStyle Next(DeathMessageStyle style)
        {
            // Any style other than CentreAndChat becomes CentreAndChat.
            return style == DeathMessageStyle.CentreAndChat ? DeathMessageStyle.ChatOnly : DeathMessageStyle.CentreAndChat;
        }

        // One step up or down from the current size, snapped to the step grid.
        public static float Size(float now, int way)
        {
            double steps = WindowScale.Clamp(now) / SizeStep;
            // From 1.00, steps is 20: up gives 21, so 1.05, and down gives 19, so 0.95. An
            // off-grid 1.02 goes to 1.05 or 1.00. The 0.0001 absorbs float error so an on-grid
            // value still moves a full step, and a way of zero counts as down.
            double next = way > 0 ? Math.Floor(steps + 0.0001) + 1.0 : Math.Ceiling(steps - 0.0001) - 1.0;
            return WindowScale.Clamp((float)Math.Round(next * SizeStep, 4));
        }

        public static string SizeWords(float scale)
        {
            return ((int)Math.Round(WindowScale.Clamp(scale) * 100.0)).ToString() + "%";
        }

        // "Game" first, then English and the shipped languages, then every valid .json file
        // name not already listed.
        public static List<string> Languages(IEnumerable<string> shipped, IEnumerable<string> files)
        {
            List<string> languages = new List<string> { "Game" };
            foreach (string language in new[] { "English" }.Concat(shipped ?? Enumerable.Empty<string>()))
            {
                if (!languages.Contains(language, StringComparer.OrdinalIgnoreCase))
                    languages.Add(language);
            }
            foreach (string path in files ?? Enumerable.Empty<string>())
            {
                // Takes the name after the last / or \, or the whole path when it has neither.
                string file = path.Substring(Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\')) + 1);
                if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                string name = file.Substring(0, file.Length - ".json".Length);
                if (LanguageSetting.IsFileName(name) && !languages.Contains(name, StringComparer.OrdinalIgnoreCase))
                    languages.Add(name);
            }
            return languages;
        }

        public static string Next(IList<string> languages, string now)
        {
            if (languages == null || languages.Count == 0) return "Game";
            int at = -1;
            for (int i = 0; i < languages.Count; i++)
            {
                if (string.Equals(languages[i], (now ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    at = i;
            }
            // Matching is trimmed and case-blind, and the last match wins; an unknown current
            // value picks the first entry, and the last entry wraps to the first.
            return at >= 0 ? languages[(at + 1) % languages.Count] : languages[0];
        }
    }
}
