namespace VikingColonies.Core
{
    /// <summary>
    /// What a felled piece counts for when placement reads the supply rings.
    /// </summary>
    public static class ChopArea
    {
        /// <summary>How close to a felled drop a leftover must lie to count.</summary>
        public const float LeftoverReach = 25f;

        /// <summary>
        /// Whether a find that is not a tree counts as a leftover: only once a felling has been seen,
        /// and within <see cref="LeftoverReach"/> of the nearest felled drop.
        /// </summary>
        public static bool IsLeftover(bool isTree, bool haveFelled, float fromFelled)
        {
            return !isTree && haveFelled && fromFelled <= LeftoverReach;
        }

        /// <summary>
        /// Whether a chopped bit counts as a supply for a place that far from the district: inside the
        /// circle, or as a leftover near a felled drop.
        /// </summary>
        /// <param name="isTree">What the scan found there: a felled tree.</param>
        /// <param name="fromHut">Metres from the district location.</param>
        /// <param name="radius">That location's circle.</param>
        /// <param name="haveFelled">Whether the sweep has seen any felling in the open.</param>
        /// <param name="fromFelled">Metres from the nearest felled drop.</param>
        public static bool Counts(bool isTree, float fromHut, float radius, bool haveFelled, float fromFelled)
        {
            // Inside the circle counts even for trees; outside, only non-tree leftovers near a
            // seen felling count.
            return fromHut <= radius || IsLeftover(isTree, haveFelled, fromFelled);
        }
    }
}
