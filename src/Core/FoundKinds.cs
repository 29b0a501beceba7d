/*
 * Builds the set of item prefab names a colony watches for, and filters item lists against it.
 * Tracked merges a fixed ore and metal list with forage, sapling and table items into one ordinal
 * set; Among then keeps only the names from a given list that are in that set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // What an expedition can bring home of the wilds - the ITEMS a colony
    // remembers (ColonyKnowledge's found=NAME): ores, metals and scrap, plus the
    // foraged goods, saplings and seeds and whatever item lists the caller adds.
    public static class FoundKinds
    {
        // The ores, scrap and metals, by their prefab names.
        static readonly string[] s_oresAndMetals =
        {
            "CopperOre", "CopperScrap", "Copper", "TinOre", "Tin", "Bronze",
            "IronOre", "IronScrap", "Iron", "SilverOre", "Silver", "BlackMetalScrap", "BlackMetal",
            "FlametalOre", "Flametal", "FlametalOreNew", "FlametalNew"
        };

        // The tracked set: the ores and metals above, every forage item that is
        // not off by default, every sapling's seed and sapling, and the items
        // from the given tables; blank names are skipped, the rest trimmed.
        public static HashSet<string> Tracked(IEnumerable<ForageKind> forage, IEnumerable<SaplingInfo> saplings,
            IEnumerable<string> fromTables)
        {
            var tracked = new HashSet<string>(s_oresAndMetals, StringComparer.Ordinal);
            // Forage kinds flagged OffByDefault are left out, and each sapling contributes both
            // its seed name and its sapling name.
            var items = (forage ?? Enumerable.Empty<ForageKind>()).Where(k => !k.OffByDefault).Select(k => k.Item)
                .Concat((saplings ?? Enumerable.Empty<SaplingInfo>()).SelectMany(s => new[] { s.Seed, s.Sapling }))
                .Concat(fromTables ?? Enumerable.Empty<string>());
            foreach (var item in items)
                if (!string.IsNullOrWhiteSpace(item)) tracked.Add(item.Trim());
            return tracked;
        }

        // Which of a list of item prefab names ARE tracked, each once, in the
        // order given.
        public static List<string> Among(IEnumerable<string> inChests, ICollection<string> tracked)
        {
            // Matching uses the passed collection's own comparer. Null names are dropped and
            // repeats removed, so ["Iron","Iron","Stone"] with only Iron tracked gives ["Iron"].
            return (inChests ?? Enumerable.Empty<string>()).Where(i => i != null && tracked.Contains(i)).Distinct(StringComparer.Ordinal).ToList();
        }
    }
}
