/*
 * Splits what a body carries into what the colony still needs and the rest. KeepFor caps each
 * carried item at the amount still needed. AnyToPutBack asks the load, through Beyond, whether
 * anything lies past those kept amounts.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// What the colony lets them fetch, kept in terms of what it could yet need,
    /// rather than asking them to bring the same back out that they fetched.
    /// </summary>
    /// <remarks>
    /// <para>
    /// No player-visible wording and no game type.
    /// </para>
    /// </remarks>
    public static class Leftovers
    {
        /// <summary>
        /// What stays of what they are carrying back: no more of each than the colony
        /// still needs, and nothing for what nothing wants.
        /// </summary>
        public static Dictionary<string, int> KeepFor(CarryLoad carrying, System.Collections.Generic.IReadOnlyDictionary<string, int> stillNeeded)
        {
            var keep = new Dictionary<string, int>();
            if (carrying == null || stillNeeded == null) return keep;
            foreach (string item in carrying.ItemNames)
            {
                // Carrying 12 wood with 5 still needed keeps 5. An item missing from the needs, or
                // needed at 0 or less, gets no entry at all.
                int want = stillNeeded.TryGetValue(item, out int n) ? Math.Min(n, carrying.Count(item)) : 0;
                if (want > 0) keep[item] = want;
            }
            return keep;
        }

        /// <summary>True when there is something to put back rather than carry in.</summary>
        public static bool AnyToPutBack(CarryLoad carrying, System.Collections.Generic.IReadOnlyDictionary<string, int> stillNeeded)
        {
            return carrying != null && carrying.Beyond(KeepFor(carrying, stillNeeded)).Total > 0;
        }
    }
}
