using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>
/// What a building's settlers need kept in it to do their job,
/// as a keep list.
///
/// A farm kept empty of seed is the Hamlet's farm: nobody on the colony sees an
/// empty barrel, so nobody fetches one, and the assignment is never finished,
/// the crops are never planted, and a crop does not grow out of nothing.
/// Treating the seed as a keep line is what makes the tier-one farm work.
///
/// It is derived from what is planted rather than stored with it, for the
/// same reason crafting stations are found rather than recorded: a field
/// keeps fifteen plots of turnip and so keeps fifteen turnip seeds with it,
/// and a barrel chosen on the menu is counted too, because one the colony is
/// to be tending is one it is to be planting in.
/// </summary>
public sealed class FieldSeeds
{
    /// <summary>A field and the crops it plants: how many plots and what grows in each.</summary>
    public FieldSeeds(int plots, IEnumerable<CropInfo> crops)
    {
        Plots = Math.Max(0, plots);
        // Crops with no seed name are dropped, so they never count towards the share of plots.
        Crops = (crops ?? new CropInfo[0]).Where(c => c != null && !string.IsNullOrEmpty(c.Seed)).ToList();
    }

    public int Plots { get; }

    public IReadOnlyList<CropInfo> Crops { get; }
}

public static class WorkingStock
{
    /// <summary>A lumberjack keeps the saplings of the trees it fells for itself.</summary>
    public static Dictionary<string, int> OfLumberjack(IEnumerable<string> replantSeeds, int each = 10)
    {
        var lines = new Dictionary<string, int>();
        foreach (string seed in replantSeeds ?? new string[0])
        {
            if (!string.IsNullOrEmpty(seed))
            {
                // A repeated seed is set once, not added up.
                lines[seed] = each;
            }
        }

        return lines;
    }

    /// <summary>A camp's settlers live off what they gather and cook, and a storehouse is not theirs: only a building with a home in it holds a working stock.</summary>
    public static bool HoldsOrder(bool isCamp, bool isStorehouse)
    {
        return !isCamp && !isStorehouse;
    }

    /// <summary>
    /// What a farm keeps for its settlers: enough of each seed to put every
    /// plot to one of the crops on it, not half of each plot to each of
    /// them.
    /// </summary>
    public static Dictionary<string, int> OfFarm(IEnumerable<FieldSeeds> fields)
    {
        var lines = new Dictionary<string, int>();
        foreach (FieldSeeds field in fields ?? new FieldSeeds[0])
        {
            if (field == null || field.Plots == 0 || field.Crops.Count == 0)
            {
                continue;
            }

            // Plots shared over crops rounded up: 15 plots with 2 crops gives 8 each.
            int each = (field.Plots + field.Crops.Count - 1) / field.Crops.Count;
            // A bush has no seed item and spends none, so it gets no line.
            foreach (CropInfo crop in field.Crops.Where(c => !c.IsBush))
            {
                // Lines from several fields add up, and each plot share is scaled by the crop's
                // seed count.
                lines[crop.Seed] = (lines.TryGetValue(crop.Seed, out int held) ? held : 0) + each * crop.SeedCount;
            }
        }

        return lines;
    }
}
