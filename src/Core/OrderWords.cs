/*
 * Turns order data into panel wording and replant choices. KindToken and IsMaterials tell the
 * panel what an order is and what it asks for. ReplantChoice.Lines builds a row for each sapling,
 * showing whether the hut's axe tier, the biome mask and seed-only cost allow it and which hut
 * level would unlock it. ReplantChoice.Next then cycles through the ticked saplings with a
 * caller-held turn counter, so plantings rotate among the kinds.
 */
using System.Text.RegularExpressions;

namespace VikingColonies.Core
{
    /// <summary>What the order panel says about a board: what it asks for, and what kind of order it is.</summary>
    public static class OrderWords
    {
        /// <summary>A list of "<c>N Item</c>" terms separated by commas.</summary>
        private static readonly Regex s_materials = new Regex(@"^\d+ [^,\s]+(, \d+ [^,\s]+)*$");

        /// <summary>
        /// Any kind other than Upgrade, Repair or Remove falls to the new-build token.
        /// </summary>
        public static string KindToken(OrderKind kind)
        {
            switch (kind)
            {
                case OrderKind.Upgrade: return "$vc_order_level";
                case OrderKind.Repair: return "$vc_order_repair";
                case OrderKind.Remove: return "$vc_order_take_down";
                default: return "$vc_order_new";
            }
        }

        /// <summary>Whether this is the materials wording rather than a sentence of its own.</summary>
        public static bool IsMaterials(string needs)
        {
            // Null or empty input is never the materials wording.
            return !string.IsNullOrEmpty(needs) && s_materials.IsMatch(needs);
        }
    }

    /// <summary>One tree in the replant list, with why it is or is not offered.</summary>
    public sealed class ReplantLine
    {
        /// <summary>
        /// The sapling this row describes.
        /// </summary>
        public SaplingInfo Sapling;

        /// <summary>It grows in this hut's biome, the hut's axe reaches its tree, and it needs only its seed.</summary>
        public bool Offered;

        /// <summary>
        /// Offered and not switched off by the player.
        /// </summary>
        public bool Ticked;

        /// <summary>The hut level that reaches it — 0 when it is reachable already or does not need only its seed.</summary>
        public int NeedsLevel;

        /// <summary>
        /// Set when the sapling cannot grow in the hut's biome.
        /// </summary>
        public bool WrongBiome;

        /// <summary>
        /// Set when the sapling needs more than its seed.
        /// </summary>
        public bool CostsMore;
    }

    /// <summary>
    /// Builds the replant list and picks saplings in rotation. The unticked set stores the names
    /// the player switched off.
    /// </summary>
    public static class ReplantChoice
    {
        public static System.Collections.Generic.List<ReplantLine> Lines(System.Collections.Generic.IEnumerable<SaplingInfo> saplings, int hutLevel, int hutBiome, System.Collections.Generic.ICollection<string> unticked)
        {
            // This is the highest tree tier the hut's axe can reach at its level.
            var cap = HutLevels.ToolTierCap(ToolKind.Axe, hutLevel);
            var lines = new System.Collections.Generic.List<ReplantLine>();
            foreach (var sapling in saplings)
            {
                var reachable = sapling.TreeTier <= cap;
                var grows = Grows(sapling, hutBiome);
                // A sapling absent from the unticked set is ticked by default.
                var offered = reachable && grows && sapling.SeedOnly;
                lines.Add(new ReplantLine
                {
                    Sapling = sapling,
                    Offered = offered,
                    Ticked = offered && !unticked.Contains(sapling.Sapling),
                    NeedsLevel = reachable || !sapling.SeedOnly ? 0 : HutLevels.LevelForTool(ToolKind.Axe, sapling.TreeTier),
                    WrongBiome = !grows,
                    CostsMore = !sapling.SeedOnly
                });
            }

            return lines;
        }

        /// <summary>The next of the ticked saplings, taken in turn, that grows at the spot and has a seed at hand. <c>null</c> when none does.</summary>
        public static SaplingInfo Next(System.Collections.Generic.IReadOnlyList<SaplingInfo> ticked, int spotBiome, System.Func<string, bool> hasSeed, ref int turn)
        {
            var count = ticked.Count;
            for (var step = 0; step < count; step++)
            {
                // Adding count before the final modulo keeps a negative turn in range. Example:
                // count 3, turn 4 starts at index 1, then tries 2, then 0. With an empty list the
                // loop never runs, so there is no modulo by zero.
                var index = ((turn % count) + count + step) % count;
                var sapling = ticked[index];
                if (Grows(sapling, spotBiome) && hasSeed(sapling.Seed))
                {
                    // The next call starts just after the sapling chosen now.
                    turn = index + 1;
                    return sapling;
                }
            }

            return null;
        }

        public static System.Collections.Generic.HashSet<string> ParseUnticked(string saved)
        {
            // The text format belongs to TickList, and these two methods only pass through to it.
            return TickList.Parse(saved);
        }

        public static string SaveUnticked(System.Collections.Generic.IEnumerable<string> unticked)
        {
            return TickList.Save(unticked);
        }

        /// <summary>A sapling for any biome grows anywhere, and a spot with no biome takes any sapling.</summary>
        private static bool Grows(SaplingInfo sapling, int biome)
        {
            // Biomes is a bit mask, and -1 sets every bit. Example: a mask of 5 with a spot biome
            // of 4 shares a bit, so the sapling grows there.
            return sapling.Biomes == -1 || biome == 0
                   || (sapling.Biomes & biome) != 0;
        }
    }
}
