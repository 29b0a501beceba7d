/*
 * Turns a biome bit mask into a list of names in a fixed order. The names are localized and joined
 * by Words.Join when the game's localization exists, and left as raw tokens joined by commas
 * otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using VikingColonies.Config;

namespace VikingColonies.Gui
{
    internal static class BiomeText
    {
        // Each biome's bit and its name token, in the order they are listed.
        private static readonly KeyValuePair<int, string>[] s_biomes =
        {
            new KeyValuePair<int, string>(1, "$biome_meadows"),
            new KeyValuePair<int, string>(8, "$biome_blackforest"),
            new KeyValuePair<int, string>(2, "$biome_swamp"),
            new KeyValuePair<int, string>(4, "$biome_mountain"),
            new KeyValuePair<int, string>(16, "$biome_plains"),
            new KeyValuePair<int, string>(512, "$biome_mistlands"),
            new KeyValuePair<int, string>(32, "$biome_ashlands"),
            new KeyValuePair<int, string>(64, "$biome_deepnorth"),
        };

        /// <summary>
        /// Bits are tested one by one, so mask 9 gives the meadows and black forest names; bits not
        /// in the table, such as 128, are ignored, and without localization a mask of 0 gives "".
        /// </summary>
        public static string Names(int mask)
        {
            if (Localization.instance != null)
            {
                return Words.Join(s_biomes.Where(b => (mask & b.Key) != 0)
                    .Select(b => Localization.instance.Localize(b.Value)));
            }
            return string.Join(", ", s_biomes.Where(b => (mask & b.Key) != 0).Select(b => b.Value));
        }
    }
}
