using System.Collections.Generic;

namespace VikingColonies.Core
{
    // Where a newcomer came from: one line, as a localization token.
    public static class Origins
    {
        /// <summary>
        /// Appending a token reshuffles the origins FromId gives existing ids, because the modulus
        /// is taken over the array length.
        /// </summary>
        static readonly string[] s_all = {
            "$vc_origin_coast", "$vc_origin_meadows_farm", "$vc_origin_forest_edge",
            "$vc_origin_burned_steading", "$vc_origin_swamps", "$vc_origin_mountains",
            "$vc_origin_nowhere", "$vc_origin_fishing_village", "$vc_origin_far_north",
            "$vc_origin_trader_cart",
        };

        // All the tokens.
        public static IReadOnlyList<string> All { get { return s_all; } }

        public static string Pick(System.Random rng)
        {
            return s_all[rng.Next(s_all.Length)];
        }

        // One settler's origin from their id: same id, same line, every time.
        public static string FromId(string id)
        {
            // The "origin:" salt keeps the origin independent of the hash Callings and Traits use
            // for the same id.
            return s_all[Callings.Hash("origin:" + id) % (uint)s_all.Length];
        }
    }
}
