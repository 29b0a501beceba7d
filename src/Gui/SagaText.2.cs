using System;
using System.Linq;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    /// <summary>
    /// One saga entry, said the way the window tells it. The kinds are stored
    /// as the tokens they say, so a phrase is changed by editing its line
    /// rather than its code; a kind this build does not know — set by a
    /// version that named more — is still told, in its own words.
    /// </summary>
    internal static class SagaText
    {
        public static string Line(SagaEntry entry)
        {
            Localization loc = Localization.instance;
            // Every word is localized, so words stored as tokens read in the player's language and
            // plain words pass through.
            string[] words = entry.Args.Select(a => loc.Localize(a)).ToArray();

            // A death with three words carries its cause as a phrase of its
            // own: the second word is filled in with the third.
            if (entry.Kind == "died" && entry.Args.Count >= 3)
                words = new[] { words[0], Format(loc.Localize(entry.Args[1]), loc.Localize(entry.Args[2])) };

            string token = "$vc_saga_" + entry.Kind;
            // A repelled raid that carries words says who repelled it.
            if (entry.Kind == "repelled" && entry.Args.Count > 0) token = "$vc_saga_repelled_by";
            string format = loc.Localize(token);
            // An empty result, or one starting with "[", is taken as an unknown token, and the
            // entry is told generically.
            if (string.IsNullOrEmpty(format) || format.StartsWith("["))
                return Unknown(entry.Day, words);

            // The day is always placeholder {0} and the words follow from {1}; a format that fails
            // falls back to the generic line.
            return Format(format, new object[] { entry.Day }.Concat(words).ToArray()) ?? Unknown(entry.Day, words);
        }

        private static string Unknown(int day, string[] words)
            => string.Format(Localization.instance.Localize("$vc_saga_unknown"), day, string.Join(" ", words));

        /// <summary>A translator's line the game cannot use — wrong placeholders, wrong numbers — is told as missing, not as a crash.</summary>
        private static string Format(string format, params object[] args)
        {
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                // Null tells the caller to use its fallback; only a format error is caught,
                // nothing else.
                return null;
            }
        }
    }
}
