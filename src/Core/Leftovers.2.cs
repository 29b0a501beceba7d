using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// What of a carried load is still needed elsewhere and so is kept rather than put back.
    /// </summary>
    public static class Leftovers
    {
        /// <summary>
        /// What of the carry is still needed -- no more of any one kind than was carried.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, int> KeepFor(CarryLoad carrying,
            System.Collections.Generic.IReadOnlyDictionary<string, int> stillNeeded)
        {
            var keep = new System.Collections.Generic.Dictionary<string, int>();
            if (carrying == null || stillNeeded == null) return keep;
            foreach (string item in carrying.ItemNames)
            {
                int wanted = stillNeeded.TryGetValue(item, out int n) ? n : 0;
                // A kind not needed, or with a need of zero or less, is not kept.
                int take = wanted > 0 ? System.Math.Min(wanted, carrying.Count(item)) : 0;
                if (take > 0) keep[item] = take;
            }
            return keep;
        }

        /// <summary>Whether anything is carried beyond what is still needed.</summary>
        public static bool AnyToPutBack(CarryLoad carrying,
            System.Collections.Generic.IReadOnlyDictionary<string, int> stillNeeded) =>
            carrying != null && carrying.Beyond(KeepFor(carrying, stillNeeded)).Total > 0;
    }
}
