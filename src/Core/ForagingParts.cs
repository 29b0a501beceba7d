using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // A wild pickable as the game describes it: what it gives, how soon it grows back,
    // whether that is food or a material, and where it grows.
    public sealed class PickableInfo
    {
        public PickableInfo(string prefab, string item, string itemName, float respawnMinutes,
                            bool isFood, bool isMaterial, int biomes)
        {
            Prefab = prefab;
            Item = item;
            ItemName = itemName;
            RespawnMinutes = respawnMinutes;
            IsFood = isFood;
            IsMaterial = isMaterial;
            Biomes = biomes;
        }

        public string Prefab { get; }
        public string Item { get; }
        public string ItemName { get; }
        // How long it takes to grow back; nothing above zero means it does not.
        public float RespawnMinutes { get; }
        public bool IsFood { get; }
        public bool IsMaterial { get; }
        // The game's own biome mask.
        public int Biomes { get; }
    }

    // One thing a man may be sent to forage, with the biomes it grows in and whether it
    // is off unless the player ticks it.
    public sealed class ForageKind
    {
        public ForageKind(string item, string name, int biomes, bool isFood,
                          bool offByDefault = false)
        {
            OffByDefault = offByDefault;
            Item = item;
            Name = name;
            Biomes = biomes;
            IsFood = isFood;
        }

        public string Item { get; }
        public string Name { get; }
        public int Biomes { get; }
        public bool IsFood { get; }
        public bool OffByDefault { get; }
    }

    // What a man may forage, pure so it can be tested away from the game: a pickable
    // is in the catalogue when it regrows and carries food or a material, the catalogue
    // is the set of what they carry, sorted by the first biome it grows in, then by name.
    public static class ForageCatalog
    {
        public static IEnumerable<ForageKind> Kinds(IEnumerable<PickableInfo> pickables)
        {
            return (from p in pickables
                    where p != null && p.RespawnMinutes > 0 && !string.IsNullOrEmpty(p.Item)
                                    && (p.IsFood || p.IsMaterial)
                    group p by p.Item into g
                    select new ForageKind(g.Key, g.First().ItemName,
                                          g.Aggregate(0, (mask, p) => mask | p.Biomes),
                                          g.Any(p => p.IsFood), s_offByDefault.Contains(g.Key)))
                   .OrderBy(k => BiomeRank(k.Biomes))
                   .ThenBy(k => k.Item, StringComparer.Ordinal)
                   .ToList();
        }

        static int BiomeRank(int biomes)
        {
            for (int i = 0; i < s_biomeOrder.Length; i++)
                if ((biomes & s_biomeOrder[i]) != 0) return i;
            return s_biomeOrder.Length;
        }

        static readonly HashSet<string> s_offByDefault =
            new HashSet<string>(StringComparer.Ordinal)
        { "Flint", "Wood", "Frostwood" };

        // Biomes in the order the list shows them.
        static readonly int[] s_biomeOrder =
            { 0x1, 0x8, 0x2, 0x4, 0x10, 0x200, 0x20, 0x40 };
    }

    // One line of the foraging menu, on its own so the menu and its tests agree on
    // what is kept and what is ticked.
    public sealed class ForageLine
    {
        public ForageKind Kind;
        public bool Ticked;
    }

    public static class ForageChoice
    {
        public static List<ForageLine> Lines(IEnumerable<ForageKind> kinds,
            ICollection<string> saved)
        {
            return kinds.Select(k => new ForageLine { Kind = k, Ticked = IsTicked(k, saved) })
                .ToList();
        }

        // A line is ticked unless its entry says otherwise: for a thing on by default the
        // saved entry unticks it, for one off by default the entry, with a plus in front
        // of its name, ticks it.
        public static bool IsTicked(ForageKind kind, ICollection<string> saved)
        {
            // The entry's presence flips the default: a plain name unticks, a "+" name ticks.
            return saved.Contains(Entry(kind)) == kind.OffByDefault;
        }

        public static string Entry(ForageKind kind)
        {
            // The plus keeps the two meanings apart in one list.
            return kind.OffByDefault ? "+" + kind.Item : kind.Item;
        }

        // Whether a line's entry is written back: a default left as it is is not
        // written out, so the config only ever says what the player changed.
        public static bool EntrySaved(ForageKind kind, bool ticked)
        {
            // Only a change from the default is written, so the same entry rule reads it back.
            return kind.OffByDefault ? ticked : !ticked;
        }

        // Whether a man may fetch this item.
        public static bool Wants(string item, IEnumerable<ForageKind> kinds,
                                 ICollection<string> saved)
        {
            if (string.IsNullOrEmpty(item)) return false;
            // Only the first kind with this item is used.
            var kind = kinds.FirstOrDefault(k => k.Item == item);
            return kind != null && IsTicked(kind, saved);
        }
    }

    // The config's comma-separated list of entries, read and written in a stable order.
    public static class TickList
    {
        public static HashSet<string> Parse(string saved)
        {
            return new HashSet<string>(
                (saved ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0),
                StringComparer.Ordinal);
        }

        public static string Save(IEnumerable<string> names)
        {
            // Sorted ordinally and with duplicates removed, so the same set always writes the same
            // text.
            return string.Join(",", names.Where(u => !string.IsNullOrEmpty(u))
                                         .Distinct().OrderBy(u => u, StringComparer.Ordinal));
        }
    }
}
