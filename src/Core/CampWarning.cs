/*
 * Works out where dangers lie around a planned camp and turns them into the Camp window's warning
 * line and a debug log line. Samples gives x/z offsets, rings 10 apart out to the largest reach,
 * for probing around the spot. Line and LogLine read each danger's distance and x/z offset from a
 * CampSiteFacts, where positive infinity means that danger was not found. SampleAgain keeps the
 * work from being redone until he has moved at least MoveAgain metres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace VikingColonies.Core
{
    /// <summary>
    /// What the Camp window tells the builder about a spot: the dangers near it,
    /// sampled in rings out from the middle of it, each with its distance and way.
    /// </summary>
    public static class CampWarning
    {
        /// <summary>The line's order: the Black Forest, the water, and a nest.</summary>
        public static readonly CampDanger[] Kinds = { CampDanger.Forest, CampDanger.Water, CampDanger.Nest };

        /// <summary>How far out each danger is looked for.</summary>
        public const float ForestReach = 70f;
        public const float WaterReach = 50f;
        public const float NestReach = 80f;

        /// <summary>The rings are this far apart, eight ways round each.</summary>
        public const float StepMetres = 10f;

        /// <summary>The line is worked out again once he is this far from the last spot.</summary>
        public const float MoveAgain = 2f;

        /// <summary>Eight ways round, N NE E SE S SW W NW.</summary>
        public const int Ways = 8;

        /// <summary>
        /// Water and Forest have their own reach; any other kind, Nest included, falls through to
        /// NestReach.
        /// </summary>
        public static float Reach(CampDanger kind)
        {
            return kind == CampDanger.Water ? WaterReach
                 : kind == CampDanger.Forest ? ForestReach
                 : NestReach;
        }

        /// <summary>Worth working the line out again? Only once he has moved on far enough.</summary>
        public static bool SampleAgain(float movedMetres)
        {
            // The bound is inclusive, so a move of exactly 2 metres already triggers a new sample.
            return movedMetres >= MoveAgain;
        }

        /// <summary>The sample points, dead centre first then each ring its eight ways.</summary>
        public static float[][] Samples()
        {
            // A float[2] starts as {0, 0}, so the first sample is the spot itself.
            var samples = new List<float[]> { new float[2] };
            // The largest reach is 80, so the loop makes rings at 10, 20 … 80: eight rings of
            // eight points plus the centre, 65 samples in all.
            double reach = Math.Max(ForestReach, Math.Max(WaterReach, NestReach));
            // The extra 0.01 keeps a ring that lands exactly on the reach from being lost to
            // rounding in the running sum.
            for (float radius = StepMetres; radius <= reach + 0.01f; radius += StepMetres)
                for (int k = 0; k < Ways; k++)
                {
                    // Sin gives x and Cos gives z, so k = 0 lies on +Z and k = 2 on +X, the same
                    // order as N, NE, E in the short names.
                    double angle = k * 2.0 * Math.PI / Ways;
                    // Rounding to three places turns leftovers such as 10 × sin(π) ≈ 1e-15 into a
                    // clean 0.
                    samples.Add(new[]
                    {
                        Round(radius * Math.Sin(angle)),
                        Round(radius * Math.Cos(angle))
                    });
                }
            return samples.ToArray();
        }

        /// <summary>Each danger found, the nearest first, as localization keys with their distance and way.</summary>
        public static string[][] Line(CampSiteFacts f)
        {
            // Dangers at positive infinity are dropped; OrderBy is stable, so equal distances keep
            // the Forest, Water, Nest order.
            var near = Kinds.Where(k => !float.IsPositiveInfinity(f.Distance(k))).OrderBy(f.Distance).ToList();
            var words = new List<string[]>();
            for (int k = 0; k < near.Count; k++)
            {
                CampDanger kind = near[k];
                string dist = Metres(f.Distance(kind));
                string way = Compass.WayToken(f.Dx(kind), f.Dz(kind));
                // Water at 12 m and a nest at 40 m give {"$vc_campwarn_water", "12", way} then
                // {"$vc_campwarn_and", "$vc_campwarn_kind_nest", "40", way}.
                words.Add(k == 0
                    ? new[] { "$vc_campwarn_" + Name(kind), dist, way }
                    : new[] { "$vc_campwarn_and", "$vc_campwarn_kind_" + Name(kind), dist, way });
            }
            return words.ToArray();
        }

        /// <summary>The same facts for the debug log: what he saw, where.</summary>
        public static string LogLine(CampSiteFacts f)
        {
            return "Camp site: Black Forest " + Short(f, CampDanger.Forest)
                 + ", water " + Short(f, CampDanger.Water)
                 + ", nest " + Short(f, CampDanger.Nest);
        }

        /// <summary>
        /// Math.Round rounds halves to even, so 12.5 gives "12" and 13.5 gives "14"; the invariant
        /// culture keeps the digits plain.
        /// </summary>
        public static string Metres(float d) { return Math.Round((double)d).ToString("0", CultureInfo.InvariantCulture); }

        private static string Short(CampSiteFacts f, CampDanger k)
        {
            // Gives "none" for a danger not found, else text such as "12 m NE".
            return float.IsPositiveInfinity(f.Distance(k)) ? "none"
                : Metres(f.Distance(k)) + " m " + ShortWay(f.Dx(k), f.Dz(k));
        }

        private static readonly string[] s_short = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        private static string ShortWay(float dx, float dz)
        {
            // Atan2(dx, dz) measures from +Z towards +X; dividing by 45 and rounding picks the
            // nearest way, so dx = 1, dz = 1 gives 45°, that is 1, NE.
            int way = (int)Math.Round(Math.Atan2(dx, dz) * 180.0 / Math.PI / 45.0) % Ways;
            // C# % keeps the sign, so dx = -1, dz = 0 gives -2; adding Ways first turns that into
            // 6, W.
            return s_short[(way + Ways) % Ways];
        }

        /// <summary>The one word that names each danger in its keys.</summary>
        private static string Name(CampDanger k)
        {
            // Any kind but water or forest is named "nest", as in Reach.
            return k == CampDanger.Water ? "water" : k == CampDanger.Forest ? "forest" : "nest";
        }

        /// <summary>
        /// Rounds to three decimal places.
        /// </summary>
        private static float Round(double v) { return (float)Math.Round(v, 3); }
    }
}
