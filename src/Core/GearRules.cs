/*
 * When a settler's tool is worth swapping for a better one from the hut's chest. On the way to
 * mending, only a broken piece is swapped; at work, a better one is looked for when the hut's
 * level has risen or when the work waits on a better tool.
 */
namespace VikingColonies.Core
{
    /// <summary>The rule for looking in the chest for a better tool than the one held.</summary>
    public static class GearRules
    {
        /// <summary>
        /// <paramref name="broken"/>: the held piece is broken. <paramref name="mending"/>: asked
        /// on the way to mending, where only a broken piece is swapped. <paramref name="levelled"/>:
        /// the hut's level has risen since the last look. <paramref name="workWaits"/>: the work
        /// is held up for want of a better tool.
        /// </summary>
        public static bool MayLookForBetter(bool broken, bool mending, bool levelled, bool workWaits)
            => mending ? broken : broken || levelled || workWaits;
    }
}
