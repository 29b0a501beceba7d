/*
 * Maps a prefab name to a tree kind. Known name stems are matched first, then the Ashlands stem;
 * any other name is worn down by stripping trailing digits and known suffixes. Token gives the
 * translation token only for the known kinds and ashwood, and an empty string otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // What kind of tree a prefab is, by its name, and the token that names the
    // kind in the player's language. Game-free.
    public static class TreeKinds
    {
        private const string AshlandsStem = "ashlands";

        /// <summary>
        /// Name stem to kind. The first stem that matches and ends at a word boundary wins.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] s_known = new[]
        {
            new KeyValuePair<string, string>("beech", "beech"),
            new KeyValuePair<string, string>("birch", "birch"),
            new KeyValuePair<string, string>("firtree", "fir"),
            new KeyValuePair<string, string>("pinetree", "pine"),
            new KeyValuePair<string, string>("oak", "oak"),
            new KeyValuePair<string, string>("swamptree", "ancient"),
            new KeyValuePair<string, string>("yggashoot", "yggdrasil"),
            new KeyValuePair<string, string>("snowfirtree", "snowfir"),
        };

        private static readonly string[] s_suffixes = { "_small", "_aut", "_old", "_" };

        public static string Of(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "";
            // Matched in lower case, but WordEnds looks at the original name, so a capital right
            // after the stem still counts as a new word. "Beech_small" matches "beech" because '_'
            // follows, while a lower-case letter right after the stem fails the match.
            var inert = prefab.ToLowerInvariant();
            foreach (var k in s_known)
                if (inert.StartsWith(k.Key, StringComparison.Ordinal) && WordEnds(prefab, k.Key.Length)) return k.Value;
            // Any name beginning with this stem is ashwood, whether or not a word ends there.
            if (inert.StartsWith(AshlandsStem, StringComparison.Ordinal)) return "ashwood";
            // Otherwise strip trailing digits and known suffixes, over and over,
            // until nothing more comes off.
            var kind = prefab;
            bool stripped = true;
            while (stripped)
            {
                stripped = false;
                // One pass trims digits and then each suffix in turn. "Shrub_small2" loses "2" and
                // then "_small"; a second pass finds nothing more and gives "Shrub".
                var trimmed = kind.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                foreach (var suffix in s_suffixes)
                    if (trimmed.Length > suffix.Length && trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        trimmed = trimmed.Substring(0, trimmed.Length - suffix.Length);
                // The length check keeps an all-digit name such as "123" as it is rather than
                // emptying it.
                if (trimmed != kind && trimmed.Length > 0) { kind = trimmed; stripped = true; }
            }
            return kind.Trim();
        }

        // `at` is where the name reaches the next word: the end, or a word starts
        // afresh (a digit, '_', a space or a capital).
        private static bool WordEnds(string name, int at) =>
            at >= name.Length || char.IsDigit(name[at]) || name[at] == '_' || name[at] == ' ' || char.IsUpper(name[at]);

        /// <summary>
        /// An unknown kind such as "Shrub" gets "", so callers must handle an empty token.
        /// </summary>
        public static string Token(string kind) =>
            kind == "ashwood" || s_known.Any(k => k.Value == kind) ? "$vc_tree_" + kind : "";
    }
}
