/*
 * Builds a saga line by translating each stored argument, reshaping the arguments for a few entry
 * kinds, then choosing a key from the kind and its arguments. The day always fills the first place
 * and the words follow. When the chosen key has no translation, or its places don't fit the words
 * given, the entry falls back to the unknown form so none of its words are lost.
 */
using System.Linq;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    /// <summary>
    /// Turns a saga entry into a line in the viewer's language. A line whose words don't fit
    /// its key's places stays readable, with the saga's "unknown thing" form around its words.
    /// </summary>
    internal static class SagaText
    {
        public static string Line(SagaEntry entry)
        {
            var loc = Localization.instance;
            // Arguments may hold tokens or plain text; each goes through Localize, in the stored
            // order.
            var words = entry.Args.Select(a => loc.Localize(a)).ToArray();

            // a death keeps two words: the first, and the third put into the second's words
            if (entry.Kind == "died" && entry.Args.Count >= 3)
            {
                // The second argument acts as a format and the third fills its place; a second
                // argument whose places don't fit one word gives a null second word.
                words = new[] { words[0], Format(loc.Localize(entry.Args[1]), loc.Localize(entry.Args[2])) };
            }

            // a byname: the deed's words, then the citizen's label
            if (entry.Kind == "byname" && entry.Args.Count >= 3)
            {
                // The deed token comes from the third argument and the label from the first two.
                words = new[] { loc.Localize(Bynames.DeedToken(entry.Args[2])), Citizen.LabelFor(entry.Args[0], entry.Args[1]) };
            }

            // The default key; each check below tests a different kind, so at most one of them
            // changes it, and the mended check builds on this default.
            var key = "$vc_saga_" + entry.Kind;

            // a fight whose killer went unremembered says how it began and how it ended
            // without the who
            if (entry.Kind == "knocked" && (entry.Args.Count < 2 || entry.Args[1].Length == 0))
            {
                // A missing second argument and an empty one both count as no killer.
                key = "$vc_saga_knocked_plain";
            }

            // a drive off that names who was driven off
            if (entry.Kind == "repelled" && entry.Args.Count > 0)
            {
                // Any argument at all picks the named form; with none the plain key stays.
                key = "$vc_saga_repelled_by";
            }

            if ((entry.Kind == "house" || entry.Kind == "houseleft") && (entry.Args.Count < 2 || entry.Args[1].Length == 0))
            {
                // Same rule as the knocked case: a missing or empty second argument picks the key
                // without a name.
                key = entry.Kind == "house" ? "$vc_saga_house_noname" : "$vc_saga_houseleft_noname";
            }

            // a mending names a count, the key taking the form for that count; a stored count
            // that isn't one leaves the fixed words
            long repairs;
            // Only a second argument that parses as a whole number changes the key; otherwise the
            // plain mended key is looked up.
            if (entry.Kind == "mended" && entry.Args.Count >= 2 && long.TryParse(entry.Args[1], out repairs))
            {
                key = Words.FormOf(key, repairs);
            }

            var translated = loc.Localize(key);
            // Checked before formatting, so an absent translation never reaches string.Format.
            if (PseudoText.Missing(key, translated))
            {
                return Unknown(entry.Day, words);
            }

            // The day goes first, so place 0 is the day and places 1 onward are the words; a key
            // with more places than words throws inside Format and falls back.
            return Format(translated, new object[] { entry.Day }.Concat(words).ToArray()) ?? Unknown(entry.Day, words);
        }

        /// <summary>The saga's "unknown thing" form: the day kept, every word of the line after it</summary>
        private static string Unknown(int day, string[] words)
        {
            return Words.Format("$vc_saga_unknown", day, string.Join(" ", words));
        }

        /// <summary>
        /// Puts arguments into the words with places for them: nothing where the words don't fit
        /// </summary>
        private static string Format(string format, params object[] args)
        {
            try
            {
                // Extra arguments are allowed by string.Format; only a place number past the last
                // argument or a badly written brace throws.
                return string.Format(format, args);
            }
            catch (System.FormatException)
            {
                return null;
            }
        }
    }
}
