/*
 * Turns pickable records into the forage kinds a forager can be sent for, and keeps which ones are
 * ticked as comma-separated tokens. ForageChoice reads the tokens against each kind's default: a
 * normal kind is saved under its item when unticked, and an off-by-default kind under plus and
 * item when ticked. ForagerBrain picks one action from a situation in fixed priority. Foraging
 * holds the timings and the rule for which pickables may be taken.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>
/// One thing found in the world by a pickable: its prefab, the item it gives,
/// and the biomes it grows in as a mask.
/// </summary>
public sealed class PickableInfo
{
    public PickableInfo(string prefab, string item, string itemName,
                        float respawnMinutes, bool isFood, bool isMaterial, int biomes)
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
    public float RespawnMinutes { get; }
    public bool IsFood { get; }
    public bool IsMaterial { get; }
    public int Biomes { get; }
}

/// <summary>One thing a forager may be sent for. <c>Item</c> is the token the
/// tick list saves; <c>Biomes</c> is a Heightmap.Biome mask.</summary>
public sealed class ForageKind
{
    public ForageKind(string item, string name, int biomes, bool isFood, bool offByDefault = false)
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

    /// <summary>Not ticked unless asked for; ticked saves as the <c>+</c> token.</summary>
    public bool OffByDefault { get; }
}

public static class ForageCatalog
{
    /// <summary>
    /// Ordinal comparison, so item names must match exactly.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> s_offByDefault =
        new(System.StringComparer.Ordinal) { "Flint", "Wood", "Frostwood" };

    // Biomes in the order their kinds are listed.
    static readonly int[] s_biomeOrder =
    {
        (int)Heightmap.Biome.Meadows, (int)Heightmap.Biome.BlackForest,
        (int)Heightmap.Biome.Swamp,   (int)Heightmap.Biome.Mountain,
        (int)Heightmap.Biome.Plains,  (int)Heightmap.Biome.Mistlands,
        (int)Heightmap.Biome.AshLands, (int)Heightmap.Biome.DeepNorth,
    };

    /// <summary>Every kind, one per item with the biomes merged, ordered by the
    /// first biome it grows in and then by item.</summary>
    public static IEnumerable<ForageKind> Kinds(IEnumerable<PickableInfo> pickables)
        => pickables
            .Where(p => p != null && p.RespawnMinutes > 0 && !string.IsNullOrEmpty(p.Item) && (p.IsFood || p.IsMaterial))
            .GroupBy(p => p.Item, System.StringComparer.Ordinal)
            .Select(g => new ForageKind(
                g.Key,
                g.First().ItemName,
                g.Aggregate(0, (mask, p) => mask | p.Biomes),
                g.Any(p => p.IsFood),
                s_offByDefault.Contains(g.Key)))
            .OrderBy(k => BiomeRank(k.Biomes))
            .ThenBy(k => k.Item, System.StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Index of the first listed biome present in the mask, and a mask with none of them ranks
    /// last. Example: Swamp with Plains ranks 2.
    /// </summary>
    static int BiomeRank(int biomes)
    {
        for (int i = 0; i < s_biomeOrder.Length; i++)
            if ((biomes & s_biomeOrder[i]) != 0) return i;
        return s_biomeOrder.Length;
    }
}

/// <summary>
/// Reading and writing the tick list, comma-separated.
/// </summary>
public static class TickList
{
    /// <summary>Item tokens, unordered.</summary>
    public static System.Collections.Generic.HashSet<string> Parse(string saved)
        => new((saved ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0),
               System.StringComparer.Ordinal);

    /// <summary>
    /// Drops empty tokens and duplicates and sorts ordinally, so the same set always saves as the
    /// same string.
    /// </summary>
    public static string Save(System.Collections.Generic.IEnumerable<string> names)
        => string.Join(",", names.Where(u => !string.IsNullOrEmpty(u)).Distinct(System.StringComparer.Ordinal).OrderBy(u => u, System.StringComparer.Ordinal));
}

/// <summary>
/// One row in the list: a kind, and whether it is ticked.
/// </summary>
public sealed class ForageLine
{
    public ForageKind Kind;
    public bool Ticked;
}

public static class ForageChoice
{
    /// <summary>The list shown: every kind, with <paramref name="saved"/>'s state.</summary>
    public static List<ForageLine> Lines(IEnumerable<ForageKind> kinds,
                                         ICollection<string> saved)
        => kinds.Select(k => new ForageLine { Kind = k, Ticked = IsTicked(k, saved) }).ToList();

    /// <summary>
    /// Ticked when the entry's presence matches the default: a normal kind while its entry is
    /// absent, an off-by-default kind only while its plus entry is present. Example: Flint is off
    /// by default, so a saved "+Flint" ticks it and a saved "Flint" does not.
    /// </summary>
    public static bool IsTicked(ForageKind kind, ICollection<string> saved)
        => saved.Contains(Entry(kind)) == kind.OffByDefault;

    /// <summary>
    /// The plus prefix keeps the two meanings apart, so a token saved for one kind of default is
    /// never read as the other.
    /// </summary>
    public static string Entry(ForageKind kind)
        => kind.OffByDefault ? "+" + kind.Item : kind.Item;

    /// <summary>Whether a tick state has to be saved: off-by-default kinds when
    /// ticked, the others when unticked.</summary>
    public static bool EntrySaved(ForageKind kind, bool ticked)
        => kind.OffByDefault ? ticked : !ticked;

    /// <summary>Whether the forager wants a pickable's item.</summary>
    public static bool Wants(string item, IEnumerable<ForageKind> kinds, ICollection<string> saved)
    {
        if (string.IsNullOrEmpty(item)) return false;
        // Only the first kind with exactly this item is used, and an item that is not listed is
        // never wanted.
        var kind = kinds.FirstOrDefault(k => k.Item == item);
        return kind != null && IsTicked(kind, saved);
    }
}

/// <summary>
/// What a forager does next.
/// </summary>
public static class ForagerBrain
{
    public static ForagerAction Decide(ForagerSituation s)
    {
        // Negative carry counts as zero.
        int carrying = System.Math.Max(0, s.CarryTotal);

        // Checks run in priority: no hut, then full storage, then night, then a full load, then
        // drops, then a pick target.
        if (!s.HasHut) return ForagerAction.Unemployed;

        // Carrying something with nowhere to put it.
        if (s.StorageFull && carrying > 0) return ForagerAction.WaitStorageFull;

        // At night he first takes home what he carries, and only rests empty-handed.
        if (s.IsNight)
            return carrying > 0 ? ForagerAction.Deposit : ForagerAction.Rest;

        // Capacity below 1 is treated as 1, so a single item is then a full load.
        if (carrying >= System.Math.Max(1, s.CarryCapacity)) return ForagerAction.Deposit;
        if (s.DropsNearby || s.JustPicked)                    return ForagerAction.Gather;
        if (s.HasPickTarget)                                  return ForagerAction.Pick;
        // Empty-handed with nothing to pick he waits; holding something, he deposits it instead.
        if (carrying <= 0)                                    return ForagerAction.WaitNothingToPick;
        return ForagerAction.Deposit;
    }
}

public static class Foraging
{
    public const float GatherRadius = 3f;

    public const float GatherSeconds = 20f;

    public const float DropWaitSeconds = 5f;

    /// <summary>
    /// Whether a pickable may be taken: it grows back, is wanted, is ready, and is
    /// not a crop planted on a field.
    /// </summary>
    public static bool IsHis(bool growsBack, bool wanted, bool ready, bool planted, bool onField)
        => growsBack && wanted && ready && !(planted && onField);
}

/// <summary>
/// Flags fixed at construction, with tend and carry false unless given.
/// </summary>
public struct LeisureChoices
{
    public LeisureChoices(bool seat, bool fire, bool partner, bool wet, bool tend = false,
                          bool carry = false)
    {
        Seat = seat;
        Fire = fire;
        Partner = partner;
        Wet = wet;
        Tend = tend;
        Carry = carry;
    }

    public bool Seat { get; }
    public bool Fire { get; }
    public bool Partner { get; }
    public bool Wet { get; }
    public bool Tend { get; }
    public bool Carry { get; }
}
