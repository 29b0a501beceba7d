using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// How long one of a builder's huts sits on a piece it cannot finish before
    /// it takes on something else.
    /// </summary>
    public static class OrderPatience
    {
        public const double WaitSeconds = 60;
        public const double AsideSeconds = 300;

        /// <summary>
        /// Whether the hut that has gone the whole wait without progress moves on:
        /// when there is another order to take, or when the piece needs a level
        /// that a staffed builder hut already has.
        /// </summary>
        public static bool MoveOn(double sinceProgress, double waitSeconds,
            bool anotherOrder, int needsLevel, int highestBuilderHutLevel)
        {
            // Past the wait, he moves on when another order is open, or when the piece needs a
            // level above 0 that a staffed hut reaches. && binds before ||.
            return sinceProgress >= waitSeconds
                && (anotherOrder || needsLevel > 0 && highestBuilderHutLevel >= needsLevel);
        }

        /// <summary>The level of the highest staffed builder hut; 0 for none.</summary>
        public static int BestStaffedLevel(IEnumerable<KeyValuePair<int, bool>> builderHuts)
        {
            // Entries are (level, staffed); unstaffed huts are ignored, and 0 is returned when
            // none is staffed.
            int best = 0;
            foreach (KeyValuePair<int, bool> hut in builderHuts)
                if (hut.Value && hut.Key > best)
                    best = hut.Key;
            return best;
        }
    }
}
