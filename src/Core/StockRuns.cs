using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>A trip to make: what to take, from where, for which building, and how much. The result of <see cref="StockRuns.Choose"/>.</summary>
public sealed class StockRun
{
    /// <summary>The building that keeps the item.</summary>
    public string To = "";

    /// <summary>
    /// The building it comes from.
    /// </summary>
    public string From = "";

    /// <summary>What is to be moved, which may be another food than what the line asked for: the middle branch lets any of the settlement's food satisfy a wildcard line.</summary>
    public string Item = "";

    /// <summary>The line this run is for: the keep-list line it's satisfying, which for the wildcard may be a different food than the item carried (middle branch).</summary>
    public string Need = "";

    public int Amount;
}

/// <summary>
/// Deciding what a settler is to fetch for a building that keeps a
/// stock: from a building with something to spare, to one that is
/// short.
/// <para/>
/// This is the inner edges of the colony's demand system. A Town Hall keeps
/// others' supplies.
/// </summary>
public static class StockRuns
{
    /// <summary>
    /// Most a settler carries on one run.
    /// </summary>
    public const int MaxCarry = 20;

    /// <summary>What stops two settlers who see the same need at once from going for it together.</summary>
    public static string ClaimKey(string buildingId, string item)
    {
        // The same building and item always give the same key, so two settlers check one claim.
        return "stock:" + buildingId + ":" + item;
    }

    /// <summary>
    /// The nearest unclaimed need there is a source for, fetched from the
    /// source that makes the shortest way.
    /// </summary>
    /// <param name="claimed">A callback, since the claim lives on the zone and this stays against it.</param>
    /// <param name="fits">The same squeeze as carrying is called.</param>
    public static StockRun Choose(IReadOnlyList<StockNeed> needs, IReadOnlyList<StockSource> sources, GroundPoint me, Func<string, bool> claimed, Func<string, bool> isFood, Func<string, string, bool> fits = null)
    {
        if (needs == null || sources == null)
        {
            return null;
        }

        // Needs are tried nearest first, and the first one with a source wins, even if a farther
        // need has a shorter run.
        foreach (StockNeed need in needs.Where(n => n.Missing > 0).OrderBy(n => Distance(me, n.At)))
        {
            if (claimed != null && claimed(ClaimKey(need.BuildingId, need.Item)))
            {
                continue;
            }

            // The wildcard matches any food but the very item already being taken there.
            // Anything else would be moving it between the two same piles forever.
            bool food = need.Item == StockList.AnyFood;
            StockSource? best = null;
            float bestWay = float.MaxValue;
            foreach (StockSource source in sources)
            {
                // A building never fetches from itself.
                if (source.Spare <= 0 || source.BuildingId == need.BuildingId)
                {
                    continue;
                }

                // The wildcard takes any food; a named line takes only its exact item, and fits
                // can veto either.
                if ((food ? isFood == null || !isFood(source.Item) : source.Item != need.Item) || (fits != null && !fits(need.BuildingId, source.Item)))
                {
                    continue;
                }

                // Waiting is a walk like the run, so a barrel just down the
                // path outweighs the same food already waiting on the floor
                // across the colony: the settler was walking to those and
                // back every few minutes.
                float way = Distance(me, source.At) + Distance(source.At, need.At);
                // A source must beat the best by more than a hundredth of a metre, so near ties
                // keep the earlier source.
                if (way >= bestWay - 0.01f)
                {
                    continue;
                }

                bestWay = way;
                best = source;
            }

            if (best != null)
            {
                return new StockRun
                {
                    To = need.BuildingId,
                    From = best.Value.BuildingId,
                    Item = best.Value.Item,
                    Need = need.Item,
                    Amount = Math.Min(MaxCarry, Math.Min(need.Missing, best.Value.Spare))
                };
            }
        }

        return null;
    }

    private static float Distance(GroundPoint a, GroundPoint b)
    {
        // Only X and Z count, so height plays no part in any distance.
        return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
    }
}
