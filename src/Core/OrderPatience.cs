/*
 * Decides when a builder may give up on an order. MoveOn uses the time since progress, MayLeave
 * lists the cases where leaving is allowed at all, and BestStaffedLevel supplies the hut level
 * that MoveOn compares against.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// How long an order must have nothing done on it before a settler may move on to
    /// another.
    /// </summary>
    public static class OrderPatience
    {
        /// <summary>Seconds without progress before moving on.</summary>
        public const double WaitSeconds = 60;

        /// <summary>How long an order stays set aside.</summary>
        public const double AsideSeconds = 300;

        /// <summary>
        /// Whether to move on: nothing done for long enough, and either another order
        /// waits or the order needs a builder's hut level that someone has.
        /// </summary>
        public static bool MoveOn(double sinceProgress, double waitSeconds, bool anotherOrder,
            int needsLevel, int highestBuilderHutLevel)
        {
            // Both parts must hold: 70 s idle against a wait of 60 with no other order moves on
            // only if the order needs a level, say 2, and a staffed hut has level 2 or more.
            return sinceProgress >= waitSeconds
                && (anotherOrder
                    || (needsLevel > 0 && highestBuilderHutLevel >= needsLevel));
        }

        /// <summary>
        /// Whether a settler may leave an order: one not at his own hut, not its first build,
        /// one that needs a hut level, a hopeless one, or when another is ready.
        /// </summary>
        public static bool MayLeave(bool ownSite, OrderKind kind, int needsLevel = 0, bool hopeless = false,
            bool otherReady = false)
            => !ownSite || kind != OrderKind.Build || needsLevel > 0 || hopeless || otherReady;

        /// <summary>The highest hut level with someone building in it; 0 for none.</summary>
        public static int BestStaffedLevel(IEnumerable<KeyValuePair<int, bool>> builderHuts)
        {
            // Huts marked false are skipped, and with none staffed the result stays 0, which never
            // meets a level requirement in MoveOn.
            int best = 0;
            foreach (var hut in builderHuts)
                if (hut.Value && hut.Key > best) best = hut.Key;
            return best;
        }
    }
}
