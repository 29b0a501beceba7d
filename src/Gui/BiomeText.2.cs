/*
 * Turns a biome bit mask into a comma-separated list of localized biome names.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Gui
{
    internal static class BiomeText
    {
        /// <summary>
        /// Each key is one mask bit paired with a localization token; the array order, not the bit
        /// value, fixes the order of names in the output.
        /// </summary>
        private static readonly KeyValuePair<int, string>[] s_biomes =
        {
            new KeyValuePair<int, string>(1, "$biome_meadows"),
            new KeyValuePair<int, string>(8, "$biome_blackforest"),
            new KeyValuePair<int, string>(2, "$biome_swamp"),
            new KeyValuePair<int, string>(4, "$biome_mountain"),
            new KeyValuePair<int, string>(16, "$biome_plains"),
            new KeyValuePair<int, string>(512, "$biome_mistlands"),
            new KeyValuePair<int, string>(32, "$biome_ashlands"),
            new KeyValuePair<int, string>(64, "$biome_deepnorth")
        };

        public static string Names(int mask)
        {
            // Mask 9 gives meadows then black forest, and mask 0 gives an empty string; without a
            // Localization instance the raw tokens are returned.
            return string.Join(", ", s_biomes
                .Where(b => (mask & b.Key) != 0)
                .Select(b => Localization.instance != null ? Localization.instance.Localize(b.Value) : b.Value)
                .ToArray());
        }
    }
}
