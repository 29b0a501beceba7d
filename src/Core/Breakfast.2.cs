using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>A chest a settler might stand at for breakfast.</summary>
public struct BreakfastChest
{
    public BreakfastChest(string id, GroundPoint at, bool townHall, bool hasFood, bool storehouse = false)
    {
        Id = id ?? "";
        At = at;
        TownHall = townHall;
        HasFood = hasFood;
        Storehouse = storehouse;
    }

    public string Id { get; }
    public GroundPoint At { get; }
    public bool TownHall { get; }
    public bool HasFood { get; }

    /// <summary>A Storehouse chest.</summary>
    public bool Storehouse { get; }
}

/// <summary>
/// Where everyone goes to eat, once a day: each settler after its own stagger to a chest
/// holding food.
/// </summary>
public static class Breakfast
{
    public const float SeatNear = 8f;       // [m] find a spot for whoever is already there
    public const float Spread = 60f;        // [s] the stagger, fixed per settler

    /// <summary>The stagger for one settler: under a minute, fixed per settler so
    /// the order never reshuffles.</summary>
    public static float Delay(string id)
    {
        // FNV-1a hash over the id's characters, so the same id always gives the same delay.
        uint h = 2166136261u;
        var s = id ?? "";
        for (int i = 0; i < s.Length; i++) unchecked { h = (h ^ s[i]) * 16777619u; }
        // h mod 600 over ten gives 0.0 to 59.9 seconds in tenths.
        return (h % 600u) / 10f;
    }

    /// <summary>The chest a settler goes to for breakfast, among those holding food: the
    /// Storehouses first, then the nearest, then the Town Hall's on a tie; empty if none.</summary>
    public static string Chest(IEnumerable<BreakfastChest> chests, GroundPoint me) =>
        chests.Where(c => c.HasFood).OrderByDescending(c => c.Storehouse)
            .ThenBy(c => Math.Round(ColonyRules.Distance(c.At, me), 1)).ThenByDescending(c => c.TownHall)
            .Select(c => c.Id).FirstOrDefault() ?? "";
}
