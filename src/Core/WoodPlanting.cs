/*
 * Decides when a replanter should hunt for a bare spot, picks the next spot from a list the caller
 * has already ordered, and keeps failed spots aside for a while so they are passed over. Next asks
 * Skipped first and the caller's keeps test second, and returns the first spot that survives both.
 * Skipped folds positions into whole-metre X and Z keys and leaves the timing to a TargetBlacklist
 * built with SkipSeconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    // Replanting felled woods: whether a replanter looks for a bare spot, which spot
    // comes next, and spots that could not be planted, set aside for a while.
    public static class WoodPlanting
    {
        // How long a spot that could not be planted now is set aside.
        public const double SkipSeconds = 300.0;

        // A replanter who works woods looks for a bare spot only when there is nothing to
        // chop, nothing to drop and no spot already waiting.
        public static bool LooksForBareSpot(bool replanting, bool worksWoods, bool hasChopTarget, bool hasDrop, int pendingSpots)
        {
            return replanting && worksWoods && !hasChopTarget && !hasDrop && pendingSpots == 0;
        }

        // The first spot in the given order that is not set aside and that ``keeps`` accepts.
        public static Vec3? Next(IEnumerable<Vec3> spotsInOrder, Func<Vec3, bool> keeps, Skipped skipped, double now)
        {
            foreach (Vec3 spot in spotsInOrder)
            {
                // A null Skipped sets nothing aside, and a set-aside spot never reaches keeps, so
                // that test runs only on live candidates.
                if (skipped != null && skipped.Has(spot, now)) continue;
                if (!keeps(spot)) continue;
                return spot;
            }
            return null;
        }

        // Whether a sapling already stands inside any of the worked woods.
        public static bool Growing(IEnumerable<Footprint> woods, IEnumerable<Vec3> saplings)
        {
            List<Footprint> worked = (woods ?? Enumerable.Empty<Footprint>()).Where(w => w != null).ToList();
            // Null woods and null footprints are dropped; with none left the answer is false and
            // saplings are never read.
            if (worked.Count == 0) return false;
            return (saplings ?? Enumerable.Empty<Vec3>()).Any(s => worked.Any(w => w.Contains(s)));
        }

        // Spots set aside for a while, keyed to the whole metre.
        public sealed class Skipped
        {
            public void Add(Vec3 spot, double now)
            {
                _spots.Add(Key(spot), now);
            }

            public bool Has(Vec3 spot, double now)
            {
                return _spots.IsBlocked(Key(spot), now);
            }

            private static string Key(Vec3 spot)
            {
                // Height is ignored, and X and Z are rounded half to even: spots at (10.4, y, 3.5)
                // and (9.6, y, 4.4) both key as "10,4", so a failure blocks its neighbours in the
                // same metre.
                return ((int)Math.Round(spot.X)).ToString(CultureInfo.InvariantCulture)
                    + "," + ((int)Math.Round(spot.Z)).ToString(CultureInfo.InvariantCulture);
            }

            private readonly TargetBlacklist _spots = new TargetBlacklist(WoodPlanting.SkipSeconds);
        }
    }
}
