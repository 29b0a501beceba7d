/*
 * Joins a list of names into one phrase. Empty items are dropped and a single item stands alone;
 * with more, the leading items are joined with the separator before the translated pattern adds
 * the last.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // A list of items written as a sentence. The pattern that joins the last item to the
    // rest comes from the translations; when it cannot be used, the separator is used.
    public static class WordList
    {
        private const string DefaultSeparator = ", ";

        public static string Join(IList<string> items, string separator, string lastPattern)
        {
            List<string> shown = items == null
                ? new List<string>()
                : items.Where(i => !string.IsNullOrEmpty(i)).ToList();
            if (shown.Count == 0) return "";
            string last = shown[shown.Count - 1];
            if (shown.Count == 1) return last;

            string sep = separator ?? DefaultSeparator;
            string head = string.Join(sep, shown.Take(shown.Count - 1).ToArray());
            string joined = SafeText.Format(lastPattern, head, last);
            // An empty result, or the pattern coming back unchanged, falls back to the separator:
            // a, b, c with ", " gives "a, b, c".
            return string.IsNullOrEmpty(joined) || joined == lastPattern ? head + sep + last : joined;
        }
    }
}
