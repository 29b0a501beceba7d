using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Which kind of tree a prefab name belongs to - beech, birch, fir, pine, oak,
    /// ancient, yggdrasil, snowfir, ashwood - for a rule that is made of kinds rather
    /// than of prefabs. A known word at the head of the name decides it; any other
    /// name is stripped of trailing digits and known endings until it stops shrinking.
    /// </summary>
    public static class TreeKinds
    {
        private static readonly KeyValuePair<string, string>[] s_known =
        {
            new KeyValuePair<string, string>("beech", "beech"),
            new KeyValuePair<string, string>("birch", "birch"),
            new KeyValuePair<string, string>("firtree", "fir"),
            new KeyValuePair<string, string>("pinetree", "pine"),
            new KeyValuePair<string, string>("oak", "oak"),
            // Swamp trees are the ancient kind.
            new KeyValuePair<string, string>("swamptree", "ancient"),
            new KeyValuePair<string, string>("yggashoot", "yggdrasil"),
            new KeyValuePair<string, string>("snowfirtree", "snowfir"),
        };

        // Endings that name the same tree as the name without them.
        private static readonly string[] s_suffixes = { "_small", "_aut", "_old", "_" };

        // Every prefab starting with this is ashwood.
        private const string AshlandsStem = "ashlands";

        /// <summary>The kind a prefab belongs to, or "" for a null or empty name.</summary>
        public static string Of(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "";
            string lower = prefab.ToLowerInvariant();
            foreach (KeyValuePair<string, string> k in s_known)
                if (lower.StartsWith(k.Key, StringComparison.Ordinal) && WordEnds(prefab, k.Key.Length)) return k.Value;
            if (lower.StartsWith(AshlandsStem, StringComparison.Ordinal)) return "ashwood";

            // Any other name is its own kind once trailing digits and the known
            // endings are stripped, repeated until the name stops shrinking.
            string name = prefab;
            for (bool shrunk = true; shrunk;)
            {
                shrunk = false;
                // Digits are trimmed before the endings: "Beech_small2" with no known head becomes
                // "Beech_small" and then "Beech".
                string stripped = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                foreach (string suffix in s_suffixes)
                    if (stripped.Length > suffix.Length && stripped.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        stripped = stripped.Substring(0, stripped.Length - suffix.Length);
                // The loop stops once a pass changes nothing; a name that would be stripped to
                // nothing keeps its last form.
                if (stripped != name && stripped.Length > 0)
                {
                    name = stripped;
                    shrunk = true;
                }
            }
            return name.Trim();
        }

        /// <summary>
        /// Whether <c>name[at]</c> (or the end of the name) ends the word rather than
        /// continuing it: a digit, an underscore, a space or an upper-case letter does.
        /// </summary>
        private static bool WordEnds(string name, int at)
            => at >= name.Length || char.IsDigit(name[at]) || name[at] == '_'
               || name[at] == ' ' || char.IsUpper(name[at]);

        /// <summary>
        /// The <c>$vc_tree_*</c> token for a kind, or "" for a kind not known here.
        /// </summary>
        public static string Token(string kind)
        {
            // Only the listed kinds and ashwood have tokens; a kind derived from stripping gets
            // "".
            if (kind != "ashwood" && !s_known.Any(k => k.Value == kind)) return "";
            return "$vc_tree_" + kind;
        }
    }
}
