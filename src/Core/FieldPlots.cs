/*
 * Rules for where farm plots lie and which ones are in use. FieldPlots decides which spots are
 * left out, merges plot rules so that no two stand within 0.8 m of each other, and tests flat
 * distance to plots. PlotIndex buckets plots into a square grid once. Its lookups and MarkStanding
 * then search only the 3×3 cells around a spot. The taken flags are kept by plot index until
 * ClearStanding resets them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public static class FieldPlots
    {
        public const float OnPlotTolerance = 0.4f;
        public const float Spacing = 1.25f;

        // Whether a spot is left out: on the colony's own farm with no site being worked, that is
        // being inside the walls; otherwise, being on a site's margin.
        public static bool LeftOut(bool onSiteMargin, bool insideWalls, bool ownFarm, bool siteBusy)
            => ownFarm && !siteBusy ? insideWalls : onSiteMargin;

        // A site somebody is to go and work on: one being built or upgraded, and not yet done.
        public static bool SiteBusy(OrderKind kind, bool done)
            => !done && (kind == OrderKind.Build || kind == OrderKind.Upgrade);

        /// <summary>
        /// Distance on the ground plane. Y (height) is ignored.
        /// </summary>
        static double Flat(Vec3 a, Vec3 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

        // One colony's list of plot rules: the earlier rules first, a later one dropped where a rule
        // already kept stands on its spot.
        public static List<PlotRule> Merge(IEnumerable<PlotRule> earlier, IEnumerable<PlotRule> later)
        {
            var merged = new List<PlotRule>();
            // The first rule kept wins its spot, and earlier rules come first. A later rule at
            // (0.5, 0.5) beside a kept one at (0, 0) is 0.71 m away and is dropped. The same holds
            // within one list, and null rules are skipped.
            const double near = 0.8f;
            foreach (PlotRule rule in (earlier ?? Enumerable.Empty<PlotRule>()).Concat(later ?? Enumerable.Empty<PlotRule>()))
            {
                if (rule == null || merged.Any(k => Flat(k.At, rule.At) <= near)) continue;
                merged.Add(rule);
            }
            return merged;
        }

        // Whether a spot lies within OnPlotTolerance of one of the plots, measured flat.
        public static bool OnPlot(Vec3 at, IEnumerable<Vec3> plots)
            => plots.Any(p => (p.X - at.X) * (p.X - at.X) + (p.Z - at.Z) * (p.Z - at.Z) <= OnPlotTolerance * OnPlotTolerance);
    }

    // A grid over a colony's plots: finds the plot at a spot, and keeps which plots have a plant
    // standing on them.
    public sealed class PlotIndex
    {
        readonly IReadOnlyList<Vec3> _plots;
        readonly float _tolerance;
        readonly float _cell;
        readonly bool[] _taken;
        /// <summary>
        /// Grid cell key mapped to the indices of the plots in that cell.
        /// </summary>
        readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();

        public PlotIndex(IReadOnlyList<Vec3> plots, float tolerance)
        {
            _plots = plots ?? new List<Vec3>();
            _tolerance = tolerance;
            // The cell size is twice the tolerance, and never below 0.01 so that a zero tolerance
            // does not divide by zero. Anything within the tolerance, or within twice it, then
            // lies in the same or a neighbouring cell, so the 3×3 search misses nothing.
            _cell = Math.Max(0.01f, tolerance * 2f);
            // One flag per plot, matched by index to _plots.
            _taken = new bool[_plots.Count];
            for (int i = 0; i < _plots.Count; i++)
            {
                long key = Key(Cell(_plots[i].X), Cell(_plots[i].Z));
                List<int> list;
                if (!_cells.TryGetValue(key, out list)) _cells[key] = list = new List<int>();
                list.Add(i);
            }
        }

        public int Count => _plots.Count;

        // The nearest plot to a spot inside `tolerance`, ties taken the lowest index, found in a few
        // cells' worth of plots rather than all of them. -1 when there is none.
        public int IndexOf(Vec3 at)
        {
            int best = -1;
            // Starting at the tolerance squared, with <= below, lets a plot exactly at the
            // tolerance match.
            float bestD = _tolerance * _tolerance;
            int cx = Cell(at.X), cz = Cell(at.Z);
            for (int x = cx - 1; x <= cx + 1; x++)
            for (int z = cz - 1; z <= cz + 1; z++)
            {
                List<int> list;
                if (!_cells.TryGetValue(Key(x, z), out list)) continue;
                foreach (int i in list)
                {
                    Vec3 p = _plots[i];
                    float d = (p.X - at.X) * (p.X - at.X) + (p.Z - at.Z) * (p.Z - at.Z);
                    // A plot replaces the current best when it is strictly nearer, or equally near
                    // with a lower index.
                    if (d <= bestD && (best < 0 || d < bestD || i < best)) { best = i; bestD = d; }
                }
            }
            return best;
        }

        // Marks every plot within twice the tolerance of a standing plant.
        public void MarkStanding(Vec3 at)
        {
            // The reach of twice the tolerance equals the cell size, so the neighbouring cells
            // cover it.
            double reach = _tolerance * 2d;
            int cx = Cell(at.X), cz = Cell(at.Z);
            for (int x = cx - 1; x <= cx + 1; x++)
            for (int z = cz - 1; z <= cz + 1; z++)
            {
                List<int> list;
                if (!_cells.TryGetValue(Key(x, z), out list)) continue;
                foreach (int i in list)
                {
                    Vec3 p = _plots[i];
                    double dx = p.X - at.X, dz = p.Z - at.Z;
                    if (dx * dx + dz * dz <= reach * reach) _taken[i] = true;
                }
            }
        }

        /// <summary>
        /// Any out-of-range index, such as the -1 from IndexOf, reads as not taken.
        /// </summary>
        public bool IsTaken(int plot) => plot >= 0 && plot < _taken.Length && _taken[plot];

        /// <summary>
        /// Clearing the flags before marking again keeps plants that are gone from leaving their
        /// plots marked.
        /// </summary>
        public void ClearStanding() => Array.Clear(_taken, 0, _taken.Length);

        /// <summary>
        /// Floor, not truncation, sends negative coordinates to the cell below. With a cell size of
        /// 0.8, -0.3 falls in cell -1, not 0.
        /// </summary>
        int Cell(float v) => (int)Math.Floor(v / _cell);
        /// <summary>
        /// x fills the high 32 bits and z, as uint, the low 32 bits, so every pair of cells gets
        /// its own key.
        /// </summary>
        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
    }
}
