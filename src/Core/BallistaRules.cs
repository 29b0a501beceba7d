/*
 * Sizes a ballista reload from the ammo count, the magazine size and the spare stock.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>How many bolts a ballista's worker loads at once.</summary>
    /// <remarks>Never overfilled.</remarks>
    public static class BallistaRules
    {
        /// <summary>How much to load: nothing while the count is at least half the magazine
        /// (or the magazine is unknown), else what fills it (max - ammo), capped at the
        /// spare the store has.</summary>
        public static int ToLoad(int ammo, int max, int spare)
        {
            // Example: max 10 with ammo 5 loads nothing, since 5 times 2 is 10; ammo 4 with spare
            // 3 loads min(6, 3) = 3, and a negative spare loads 0.
            if (max <= 0 || ammo * 2 >= max) { return 0; }
            return Math.Max(0, Math.Min(max - ammo, spare));
        }
    }
}
