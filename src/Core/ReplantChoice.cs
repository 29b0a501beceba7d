using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// One row of what replanting offers: a sapling and whether it will be planted.
    /// </summary>
    public sealed class ReplantLine
    {
        public SaplingInfo Sapling;
        /// <summary>Within the axe tier the hut reaches and growing in its biome.</summary>
        public bool Offered;
        /// <summary>Offered and not unticked.</summary>
        public bool Ticked;
        /// <summary>0, or the hut level whose axe tier reaches this tree.</summary>
        public int NeedsLevel;
        public bool WrongBiome;
    }

    /// <summary>
    /// What replanting offers and what it plants next, by the axe tier the hut's level reaches.
    /// </summary>
    public static class ReplantChoice
    {
        /// <summary>
        /// A line for each sapling: whether it is offered, whether it is ticked, the level it
        /// needs, and whether it grows in the hut's biome.
        /// </summary>
        public static List<ReplantLine> Lines(IEnumerable<SaplingInfo> saplings, int hutLevel, int hutBiome,
            ICollection<string> unticked)
        {
            // Trees above this tier are shown with the level they need rather than offered.
            int limit = HutLevels.ToolTierCap(ToolKind.Axe, hutLevel);
            List<ReplantLine> lines = new List<ReplantLine>();
            foreach (SaplingInfo sapling in saplings)
            {
                bool reaches = sapling.TreeTier <= limit;
                bool grows = Grows(sapling, hutBiome);
                lines.Add(new ReplantLine
                {
                    Sapling = sapling,
                    Offered = reaches && grows,
                    Ticked = reaches && grows && !unticked.Contains(sapling.Sapling),
                    NeedsLevel = reaches ? 0 : HutLevels.LevelForTool(ToolKind.Axe, sapling.TreeTier),
                    WrongBiome = !grows,
                });
            }
            return lines;
        }

        /// <summary>
        /// What gets planted at one plot next.
        ///
        /// The ticked saplings are taken in turn starting at <paramref name="turn"/>, skipping any
        /// that do not grow there or have no seed, and the turn moves on past the one chosen so each
        /// type comes round before any repeats.
        /// </summary>
        public static SaplingInfo Next(IReadOnlyList<SaplingInfo> ticked, int spotBiome, Func<string, bool> hasSeed,
            ref int turn)
        {
            // With no ticked saplings the loop does not run and null is returned.
            int count = ticked.Count;
            for (int offset = 0; offset < count; offset++)
            {
                // Keeps the index in range when turn is negative: turn -1 with count 3 starts at
                // 2.
                int index = ((turn % count) + count + offset) % count;
                SaplingInfo sapling = ticked[index];
                if (!Grows(sapling, spotBiome) || !hasSeed(sapling.Seed))
                {
                    continue;
                }
                // May go past count; the modulo on the next call folds it back.
                turn = index + 1;
                return sapling;
            }
            return null;
        }

        public static HashSet<string> ParseUnticked(string saved)
        {
            return TickList.Parse(saved);
        }

        public static string SaveUnticked(IEnumerable<string> unticked)
        {
            return TickList.Save(unticked);
        }

        private static bool Grows(SaplingInfo s, int biome)
        {
            // -1 grows anywhere, and a biome of 0 accepts every sapling.
            return s.Biomes == -1 || biome == 0 || (s.Biomes & biome) != 0;
        }
    }
}
