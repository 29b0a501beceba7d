/*
 * Turns $vc_ tokens into shown text through the game's Localize, and fills placeholders through
 * SafeText.Format. Count and Pick choose a counted word's form through Plurals.KeyFor, in the
 * shown language, among the keys the Localization's dictionary really has. Count passes n as the
 * first placeholder, followed by the rest; e.g. Count("$vc_x", 3, "wheat") fills with [3,
 * "wheat"]. Pick fills only with the arguments it is given. Join turns null items into an empty
 * line. Every call needs Localization.instance to be set.
 */
using System.Collections.Generic;
using System.Linq;
using VikingColonies.Core;

namespace VikingColonies.Config
{
    /// <summary>
    /// The player-facing words. Every window, button, tab, label, tooltip and chat line is a language word
    /// (<c>$vc_*</c> in <c>Translations/English.json</c>), found through the game's own <c>Localize</c> and
    /// called through this, with placeholders filled in and counted words picked for their number.
    /// </summary>
    internal static class Words
    {
        /// <summary>The language the mod's words are shown in.
        /// See <see cref="PlayerTranslations.ShownLanguage"/>.</summary>
        public static string ShownLanguage => PlayerTranslations.ShownLanguage;

        /// <summary>A language word, unchanged from the game's dictionary.</summary>
        public static string L(string token) => Localization.instance.Localize(token);

        /// <summary>A language word, with the given placeholders, as <see cref="SafeText.Format"/> does.</summary>
        public static string Format(string token, params object[] args) => SafeText.Format(L(token), args);

        /// <summary>A counted word, in the form picked for <paramref name="n"/>, filled with it and the rest of
        /// the placeholders, in that order.</summary>
        public static string Count(string token, long n, params object[] more) =>
            SafeText.Format(L(FormFor(token, n)), new object[] { n }.Concat(more).ToArray());

        /// <summary>A counted word, in the form picked for <paramref name="n"/>, filled with the given placeholders.</summary>
        public static string Pick(string token, long n, params object[] args) =>
            SafeText.Format(L(FormFor(token, n)), args);

        /// <summary>A language word, filled with the given placeholders.</summary>
        public static string Many(string token, params object[] args) => SafeText.Format(L(token), args);

        /// <summary>The key of a counted word's form for <paramref name="n"/>.</summary>
        public static string FormOf(string token, long n) => FormFor(token, n);

        /// <summary>Names of things in a line, with <c>$vc_list_sep</c> between them.</summary>
        public static string Join(IEnumerable<string> items) => string.Join(L("$vc_list_sep"), (items ?? Enumerable.Empty<string>()).ToArray());

        /// <summary>Names of things in a line, with <c>$vc_list_sep</c> between them and <c>$vc_list_last</c>
        /// before the last.</summary>
        public static string List(IList<string> items) => WordList.Join(items, L("$vc_list_sep"), L("$vc_list_last"));

        /// <summary>A counted word's key for <paramref name="n"/> in the shown language, among the keys the
        /// dictionary has.</summary>
        private static string FormFor(string token, long n)
        {
            // The Localization's own dictionary is read through reflection, so the forms checked
            // are the ones the language now holds.
            var words = PlayerTranslations.Words(Localization.instance);
            // The dictionary's keys carry no $, so the token is trimmed before the lookup and the
            // $ is put back for Localize.
            return "$" + Plurals.KeyFor(token.TrimStart('$'), ShownLanguage, n, words.ContainsKey);
        }
    }
}
