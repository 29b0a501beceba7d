/*
 * Reads each zone's heightmap as a square grid with an odd number of points a side. For each point
 * it adds level and smoothing, clamps the sum to ±Reach, and counts the point as a spot when the
 * result is beyond the limit. Spots are grouped per zone into an Area holding their bounding box
 * and worst change. The Result also tracks where the single worst point is, and sorts Areas worst
 * first. Line turns a Result into one log sentence and adds the zones Check left unread to those
 * the caller could not read.
 */
namespace VikingColonies.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    // How far a test world's terrain has been moved off flat, judged from each zone's heightmap
    // data: the level and the smoothing the building put into it at every point. A zone whose
    // data does not fit a square heightmap is counted as unread rather than half-read.
    //
    // Pure on purpose: the reading, the comparison and the words.
    public static class GroundCheck
    {
        // How far up or down ground may be from where it was put and still count as flat.
        public const float Limit = 0.5f;

        // The size of one of the game's ground zones, in metres, and the most a point's change
        // is counted as, either way.
        public const float ZoneSize = 64f;
        /// <summary>
        /// A change beyond Reach is counted as Reach, so a reported worst never exceeds 8 m either
        /// way.
        /// </summary>
        public const float Reach = 8f;

        // One zone's heightmap: the zone's centre, and per point the level and the smoothing the
        // building put into it, read from the bottom row up.
        public sealed class Zone
        {
            public readonly float X;
            public readonly float Z;
            /// <summary>
            /// Level and Smooth must have the same length, a perfect square with an odd side; Check
            /// skips any zone where they don't.
            /// </summary>
            public readonly float[] Level;
            public readonly float[] Smooth;

            public Zone(float x, float z, float[] level, float[] smooth)
            {
                X = x;
                Z = z;
                Level = level;
                Smooth = smooth;
            }
        }
        
        // One zone that was moved off flat.
        public sealed class Area
        {
            /// <summary>
            /// The bounds start inverted, so the first spot found sets all four.
            /// </summary>
            public float MinX = float.MaxValue;
            public float MaxX = float.MinValue;
            public float MinZ = float.MaxValue;
            public float MaxZ = float.MinValue;
            /// <summary>
            /// Worst keeps its sign, which Line turns into "under" or "over".
            /// </summary>
            public float Worst;
            public int Spots;
        }

        /// <summary>
        /// Zones counts every zone given, read or not; Unread counts those skipped; Spots is the
        /// total over all Areas.
        /// </summary>
        public sealed class Result
        {
            public int Zones;
            public int Spots;
            public int Unread;
            public float Worst;
            public float WorstX;
            public float WorstZ;
            public readonly List<Area> Areas = new List<Area>();

            /// <summary>
            /// True whenever no point passed the limit, even if every zone went unread.
            /// </summary>
            public bool Level => Spots == 0;
        }

        public static Result Check(IEnumerable<Zone> zones, float limit = Limit)
        {
            var r = new Result();
            foreach (var z in zones)
            {
                r.Zones++;
                // n is the side length, rounded from the square root; the test below rejects any
                // length that isn't exactly n × n.
                int n = (int)Math.Round(Math.Sqrt(z.Level.Length));
                int strip = n - 1;

                // A square heightmap with an odd number of points a side has a middle point. A
                // heightmap this does not fit is left out of the reading, and counted.
                if (strip < 2 || strip % 2 != 0 || n * n != z.Level.Length
                    || z.Smooth.Length != z.Level.Length)
                {
                    r.Unread++;
                    continue;
                }

                // With 65 points a side, strip is 64 and step is 1 m; with 33 a side, step is 2 m.
                // A strip below 2 means fewer than 3 points a side.
                float step = ZoneSize / strip;
                var worked = new Area();
                for (int i = 0; i < z.Level.Length; i++)
                {
                    // Level and Smooth are added per point, and a value exactly at the limit
                    // counts as flat. 0.4 + 0.3 = 0.7 > 0.5 is a spot, and 9 + 1 is clamped to 8.
                    float delta = Math.Max(-Reach, Math.Min(Reach, z.Level[i] + z.Smooth[i]));
                    if (Math.Abs(delta) <= limit)
                    {
                        continue;
                    }

                    // Point i is column i % n and row i / n, counted from the zone's middle.
                    float px = z.X + ((i % n) - strip / 2) * step;
                    // For n = 65, i = 0 lands at (X − 32, Z − 32) and i = 4224 at (X + 32, Z +
                    // 32), so the grid spans the zone centred on X, Z.
                    float pz = z.Z + ((i / n) - strip / 2) * step;

                    worked.Spots++;
                    worked.MinX = Math.Min(worked.MinX, px);
                    worked.MaxX = Math.Max(worked.MaxX, px);
                    worked.MinZ = Math.Min(worked.MinZ, pz);
                    worked.MaxZ = Math.Max(worked.MaxZ, pz);
                    // The test is strictly greater, so of two equal sizes the first one found is
                    // kept, here and in the overall worst below.
                    if (Math.Abs(delta) > Math.Abs(worked.Worst))
                    {
                        worked.Worst = delta;
                    }

                    if (Math.Abs(delta) > Math.Abs(r.Worst))
                    {
                        r.Worst = delta;
                        r.WorstX = px;
                        r.WorstZ = pz;
                    }
                }

                // A zone with no spots adds no Area, so Areas.Count is the number of zones off
                // flat.
                if (worked.Spots > 0)
                {
                    r.Spots += worked.Spots;
                    r.Areas.Add(worked);
                }
            }

            // The worst zone first.
            r.Areas.Sort((a, b) => Math.Abs(b.Worst).CompareTo(Math.Abs(a.Worst)));
            // List.Sort is not stable, so zones whose worst values are equal may come in any
            // order.
            return r;
        }

        // One line for the game's log: whether the ground of the world was left level, and if
        // not, how many spots are off, in which zones, by how much and where. Zones whose data
        // could not be read - here or on the game's side (`unreadData`) - are counted together.
        // `height` is what the limit is measured against, named beside it.
        public static string Line(string world, float height, Result r, int unreadData = 0, int shown = 5)
        {
            // Shows size and direction: -0.75 gives "0.75 m under".
            Func<float, string> metres = v => FormattableString.Invariant(
                $"{Math.Abs(v):0.00} m {(v < 0 ? "under" : "over")}");
            // Adds an s to the noun unless n is exactly one: 1 zone, 0 zones, 2 zones.
            Func<int, string, string> count = (n, what) => n + " " + what + (n == 1 ? "" : "s");
            // Coordinates are rounded to whole metres.
            Func<float, string> at = v => FormattableString.Invariant($"{v:0}");
            string alive = FormattableString.Invariant($"its own {height:0.00} m by more than {Limit:0.00} m");

            string line = "Flat test world: ground check of " + world + ": ";
            if (r.Level)
            {
                line += "level (" + count(r.Zones, "zone") + " changed, nothing off " + alive + ")";
            }
            else
            {
                // Only the first `shown` Areas are listed, each as its x range, z range and worst
                // change; the rest are summed up as "and N more".
                line += "OFF, " + count(r.Spots, "spot") + " off " + alive + " in "
                    + count(r.Areas.Count, "zone") + ", worst " + metres(r.Worst)
                    + " at (" + at(r.WorstX) + ", " + at(r.WorstZ) + "): "
                    + string.Join(", ", r.Areas.Take(shown).Select(a => "(" + at(a.MinX) + ".." + at(a.MaxX)
                        + ", " + at(a.MinZ) + ".." + at(a.MaxZ) + ") " + metres(a.Worst)))
                    + (r.Areas.Count > shown ? $" and {r.Areas.Count - shown} more" : "");
            }

            // Zones unread here and zones unread by the caller are added into one count: 2 here
            // and 1 given make 3.
            int unread = unreadData + r.Unread;
            return line + (unread > 0 ? "; " + count(unread, "zone") + "'s data not read" : "");
        }
    }
}
