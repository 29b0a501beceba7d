/*
 * Previews the ring a guard tower placed at a point would add, at its own level and at level 5. Of
 * asks ColonyArea for both circles from the hall centre and the reach. It tests each circle with
 * AddsNewLand and records the outcome in Case. The properties then compare the two rings.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    ///     What a tower placed here would add to the colony's ground, at its level and at the fifth level.
    /// </summary>
    public sealed class TowerPreview
    {
        public const int EdgePoints = 72;
        public int Level = 1;
        /// <summary>
        /// Null when no ring fits at this level.
        /// </summary>
        public AreaCircle? Now;
        public AreaCircle? AtLevel5;
        public bool NewLandNow;
        public bool NewLandAtLevel5;
        public TowerAdds Case;

        /// <summary>
        ///     How much narrower the land ring must be than the watch ring before the watch ring shows.
        /// </summary>
        public const float SameRing = 0.25f;

        public static bool WatchRingShows(float? land, float watch)
        {
            // Example: a watch ring of 10 shows beside a land ring of 9.7 but not beside one of
            // 9.8, and it always shows when there is no land ring.
            return !land.HasValue || land.Value < watch - SameRing;
        }

        /// <summary>
        /// True when the level 5 ring comes out more than 0.01 short of its full radius.
        /// </summary>
        public bool Level5Cut => AtLevel5.HasValue && AtLevel5.Value.Radius < GuardLevels.Radius(5) - 0.01f;

        /// <summary>
        /// True when the level 5 ring is more than 0.5 wider, or when no ring fits now.
        /// </summary>
        public bool GrowsByLevel5 =>
            AtLevel5.HasValue && (!Now.HasValue || AtLevel5.Value.Radius > Now.Value.Radius + 0.5f);

        /// <summary>
        ///     What a tower would make of its ground: the ring its level stretches, the one reached at the fifth
        ///     level, and whether each adds new land.
        /// </summary>
        public static TowerPreview Of(GroundPoint at, ColonyAreaInfo colony,
            float maxReach, int level = 1)
        {
            // The level is clamped before use, so Level holds the clamped value.
            level = HutLevels.Clamp(level);
            var preview = new TowerPreview {
                Level = level,
                Now = ColonyArea.TowerCircle(colony.Hall.Centre, at, GuardLevels.Radius(level), maxReach),
                AtLevel5 = ColonyArea.TowerCircle(colony.Hall.Centre, at, GuardLevels.Radius(5),
                    maxReach)
            };
            preview.NewLandNow = preview.Now.HasValue && AddsNewLand(preview.Now.Value, colony);
            preview.NewLandAtLevel5 = preview.AtLevel5.HasValue && AddsNewLand(preview.AtLevel5.Value, colony);
            // Checked in order: no ring, no new land, a ring cut more than 0.01 short, and
            // otherwise the full ring.
            preview.Case = !preview.Now.HasValue ? TowerAdds.NoneFits
                : !preview.NewLandNow ? TowerAdds.NoNewLand
                : preview.Now.Value.Radius < GuardLevels.Radius(level) - 0.01f ? TowerAdds.Cut
                : TowerAdds.Full;
            return preview;
        }

        /// <summary>
        ///     Whether the ring reaches any ground the colony does not already draw, whatever its own reason for ending there.
        /// </summary>
        public static bool AddsNewLand(AreaCircle circle, ColonyAreaInfo colony)
        {
            // Samples only the edge, every 5 degrees over 72 points, and stops at the first point
            // held by neither the hall nor any tower.
            for (var i = 0; i < EdgePoints; i++)
            {
                double a = i * 2 * Math.PI / EdgePoints;
                var p = new GroundPoint(
                    circle.Centre.X + (float)Math.Cos(a) * circle.Radius,
                    circle.Centre.Z + (float)Math.Sin(a) * circle.Radius);
                if (colony.Hall.Holds(p)) continue;
                var inATower = false;
                foreach (var t in colony.Towers)
                    if (t.Holds(p))
                    {
                        inATower = true;
                        break;
                    }

                if (!inATower) return true;
            }

            return false;
        }
    }
}
