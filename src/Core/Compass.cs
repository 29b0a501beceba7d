/*
 * Maps a ground direction to one of eight compass name codes, in two wordings that share one
 * sector index.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>The eight arms of the settlement's compass.</summary>
    /// <remarks>'dx' runs east, 'dz' north; the sector is the octant the direction
    /// falls in, returned as a name code.</remarks>
    public static class Compass
    {
        static readonly string[] s_tokens =
        {
            "$vc_dir_n", "$vc_dir_ne", "$vc_dir_e", "$vc_dir_se",
            "$vc_dir_s", "$vc_dir_sw", "$vc_dir_w", "$vc_dir_nw"
        };

        static readonly string[] s_ways =
        {
            "$vc_way_n", "$vc_way_ne", "$vc_way_e", "$vc_way_se",
            "$vc_way_s", "$vc_way_sw", "$vc_way_w", "$vc_way_nw"
        };

        /// <summary>The 'to the N', 'to the NE', ... name code of a direction.</summary>
        public static string Token(float dx, float dz) { return s_tokens[Sector(dx, dz)]; }

        /// <summary>The shorter 'N', 'NE', ... name code of a direction.</summary>
        public static string WayToken(float dx, float dz) { return s_ways[Sector(dx, dz)]; }

        static int Sector(float dx, float dz)
        {
            double bearing = Math.Atan2(dx, dz) * 180.0 / Math.PI;   // 0 at north, 90 at east
            // Example: dx 1, dz 1 gives 45°, sector 1, NE; dx -1, dz 0 gives -90°, so -2, which
            // the double modulo turns into 6, W. A zero vector gives a bearing of 0, north, and
            // exact half-way bearings follow Math.Round's round-to-even.
            return ((int)Math.Round(bearing / 45.0) % 8 + 8) % 8;    // 45° per direction, north first
        }
    }
}
