/*
 * Decides which wild objects are removed when a sign's site is cleared, using the site's footprint
 * grown by Margin. It also builds the sentence that reports how many of each kind went.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>Clearing a sign's site of wood and stone. Bigger than the pitch the sign covers: a tree overhanging the
    /// plank must go too.</summary>
    public static class TestSiteClearing
    {
        // How far past its sign's pitch the clearing reaches.
        public const float Margin = 2f;

        public static Footprint Area(Footprint site) { return site.Grow(Margin); }

        /// <summary>What a clearing removes: a planted one never; any other overlapping one that is not of the other kind.</summary>
        public static bool Clears(WildKind kind, Footprint area, Vec3 middle, float halfX, float halfZ, bool planted)
        {
            // The object's own box is centred on middle, unrotated, with half-extents halfX and
            // halfZ. A null area clears nothing.
            return !planted && kind != WildKind.Other && area != null &&
                area.Overlaps(new Footprint(middle, Quat.Identity, halfX, halfZ));
        }

        private static readonly string[] s_one = { "tree", "stump", "rock", "log" };

        /// <summary>A line naming what was cleared, or "" when nothing was.</summary>
        public static string Said(int[] counts, string what)
        {
            List<string> parts = new List<string>();
            // counts is read in the order of s_one, and extra entries are ignored. For example,
            // {2, 0, 1} gives "cleared 2 trees, 1 rock from the site of " followed by what.
            for (int i = 0; i < s_one.Length && i < counts.Length; i++)
            {
                if (counts[i] > 0) { parts.Add(counts[i] + " " + s_one[i] + (counts[i] == 1 ? "" : "s")); }
            }
            return parts.Count == 0 ? "" : "cleared " + string.Join(", ", parts) + " from the site of " + what;
        }
    }
}
