/*
 * Ranks two pieces of gear by value, then by ordinal name, then by quality, and answers whether
 * the first comes ahead.
 */
namespace VikingColonies.Core
{
    /// <summary>Which piece of gear is the better of two - the one rule every comparison in the mod shares.</summary>
    /// <remarks>Highest value first; a value tie falls to the lower name code; a value and name tie,
    /// to the higher quality - so the same pair of items always gives the same choice.</remarks>
    public static class GearOrder
    {
        /// <summary>True when the first piece is the better of the two.</summary>
        public static bool Before(float value, string prefab, int quality,
                                  float otherValue, string otherPrefab, int otherQuality)
        {
            if (value != otherValue) { return value > otherValue; }
            // Ordinal comparison goes by character codes, so the order is the same under every
            // culture: 'Axe' sorts before 'Sword', and any capital letter before any lower-case
            // one.
            int byName = string.CompareOrdinal(prefab, otherPrefab);
            return byName == 0 ? quality > otherQuality : byName < 0;
        }
    }
}
