/*
 * Reduces a recipe's parallel lists of item names and amounts to a planting cost. The result is
 * the seed to use, how many one tree takes, and whether more than one item is needed. The first
 * named line supplies the seed until a line with a positive amount replaces it. That line also
 * sets the count, and later positive lines only count toward MoreItems.
 */
using System.Collections.Generic;
namespace VikingColonies.Core;

/// <summary>What planting a tree costs, read from its recipe — the seed it works from and how
/// many, and whether the recipe asks for more of another kind.</summary>
public sealed class PlantCost
{
    /// <summary>The seed it works from; null if the recipe has no line.</summary>
    public string? Seed;

    /// <summary>How many of that seed one tree takes, from the first line with a positive amount;
    /// 0 when there is none.</summary>
    public int Count;

    /// <summary>Whether the recipe asks for more than one kind.</summary>
    public bool MoreItems;
}

/// <summary>Reading a recipe's resource lines down to what planting takes.</summary>
public static class PlantRecipe
{
    /// <summary>Reads the lines. <see cref="PlantCost.Seed"/> is the first named line, replaced by
    /// the first line with a <i>positive</i> amount, which also gives the count; a 0-amount line is
    /// otherwise ignored.</summary>
    /// <param name="items">The recipe's resources, in data order.</param>
    /// <param name="amounts">Their amounts — the same length.</param>
    public static PlantCost Read(IList<string?> items, IList<int> amounts)
    {
        var cost = new PlantCost();
        int positive = 0;
        // amounts is indexed alongside items, so it must be at least as long.
        for (int i = 0; i < items.Count; i++)
        {
            // An unnamed line is skipped entirely, even with an amount.
            if (string.IsNullOrEmpty(items[i])) continue;
            if (cost.Seed == null) cost.Seed = items[i]; // the seed the recipe names, whatever it asks
            // A zero or negative amount can name the seed but never sets the count or counts
            // toward MoreItems.
            if (amounts[i] <= 0) continue;
            // Only the first positive line sets seed and count. With A×0, B×2 and C×1, the seed is
            // B and the count 2, and MoreItems is true because two lines are positive.
            if (positive++ == 0) { cost.Seed = items[i]; cost.Count = amounts[i]; }
        }
        // Two positive lines naming the same item still count as more than one.
        cost.MoreItems = positive > 1;
        return cost;
    }
}
