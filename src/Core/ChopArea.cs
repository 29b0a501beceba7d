/*
 * Decides which wood a chopping site may take. Anything within the site's radius counts. Leftovers
 * of a tree the crew felled also count when they are not trees, lie close enough, and the caller
 * has a felled tree to measure from. All bounds are inclusive.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// Which wood counts for a chop site: what lies within its radius, and what
    /// is left over close to a tree the crew felled.
    /// </summary>
    public static class ChopArea
    {
        /// <summary>How far from a felled tree its leftovers still count.</summary>
        public const float LeftoverReach = 25f;

        /// <summary>How long after a fall it still counts as fresh.</summary>
        public const float LeftoverSeconds = 300f;

        /// <summary>How far from a felled tree its own stump counts.</summary>
        public const float OwnStumpReach = 1.5f;

        /// <summary>Whether a felled tree still counts as fresh.</summary>
        public static bool Fresh(float sinceFelled) { return sinceFelled <= LeftoverSeconds; }

        /// <summary>Whether something that is not a tree lies close enough to a felled tree to count as its leftover.</summary>
        public static bool IsLeftover(bool isTree, bool haveFelled, float fromFelled) { return !isTree && haveFelled && fromFelled <= LeftoverReach; }

        /// <summary>
        /// The same by kind: a tree or an unset kind never counts; a stump counts
        /// only right where the tree stood, anything else within the leftover reach.
        /// </summary>
        public static bool IsLeftover(ChopKind kind, bool haveFelled, float fromFelled)
        {
            // default(ChopKind) is treated as unset. A stump must be within 1.5 of the felled
            // tree, other kinds within 25, so 2 metres away counts for a log but not for a stump.
            return kind != ChopKind.Tree && kind != default(ChopKind) && haveFelled
                && fromFelled <= (kind == ChopKind.Stump ? OwnStumpReach : LeftoverReach);
        }

        /// <summary>Whether something counts for the site: within its radius, or a leftover of a felled tree.</summary>
        public static bool Counts(bool isTree, float fromHut, float radius, bool haveFelled, float fromFelled)
        {
            // The radius is checked first, so even a tree counts inside it; outside, only non-tree
            // leftovers can count.
            return fromHut <= radius || IsLeftover(isTree, haveFelled, fromFelled);
        }
    }
}
