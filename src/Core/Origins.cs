/*
 * Gives each person an origin as a localization token from a fixed list of ten: Pick draws one at
 * random, and FromId derives one from an id hashed with an "origin:" prefix, so the same id always
 * gives the same origin.
 */
using System;
using System.Collections.Generic;
namespace VikingColonies.Core
{
    // Where someone came from before they joined the camp.
    public static class Origins
    {
        static readonly string[] s_all =
        {
            "$vc_origin_coast", "$vc_origin_meadows_farm", "$vc_origin_forest_edge", "$vc_origin_burned_steading",
            "$vc_origin_swamps", "$vc_origin_mountains", "$vc_origin_nowhere", "$vc_origin_fishing_village",
            "$vc_origin_far_north", "$vc_origin_trader_cart"
        };
        public static IReadOnlyList<string> All { get { return s_all; } }
        public static string Pick(Random rng) { return s_all[rng.Next(s_all.Length)]; }
        public static string FromId(string id) { return s_all[Callings.Hash("origin:" + id) % (uint)s_all.Length]; }
    }
}
