using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>
/// What a character should do about the materials her next builds will need.
/// </summary>
public sealed class MaterialPlan
{
    /// Source chests to visit, in store order. Empty when nothing is wanted, or when
    /// there is nowhere to take from.
    public List<FetchStep> Steps = new();

    /// What fetching cannot solve for the next build: needed, and neither carried nor
    /// in any store. Empty when the next build can be done.
    public Dictionary<string, int> Missing = new();
}

/// <summary>
/// What a character should do about the materials her next builds will need,
/// beyond carrying what is there when they get to it.
///
/// She takes toward the next builds' worth, as much as she can carry, not just what the
/// first build is missing, so one walk can cover several builds.
/// </summary>
public static class MaterialPlanner
{
    /// <summary>Whether she already has every material the work needs.</summary>
    public static bool CanBuild(IReadOnlyDictionary<string, int> needs, CarryLoad carried) =>
        needs.All(n => carried.Count(n.Key) >= n.Value);

    /// <summary>
    /// The pickup that serves the most work. <paramref name="upcoming"/> is in build
    /// order; <paramref name="carried"/> what she has on her; <paramref name="capacity"/>
    /// what she can hold; <paramref name="stores"/> the sources it may come from -- in
    /// order, each taken from as far as it goes.
    ///
    /// Packing runs on counts: the first build is always taken, later ones only while
    /// their counts still fit within the capacity.
    /// </summary>
    public static MaterialPlan Plan(
        IReadOnlyList<IReadOnlyDictionary<string, int>> upcoming,
        CarryLoad carried,
        int capacity,
        IReadOnlyList<IReadOnlyDictionary<string, int>> stores)
    {
        // Steps and Missing start empty, so an empty build list returns a plan with no work and
        // nothing reported missing.
        var plan = new MaterialPlan();
        if (upcoming.Count == 0)
        {
            // Nothing to build: there is nothing worth coming for.
            return plan;
        }

        // Take up to what she can carry, builds in order. The first build always counts;
        // the rest stop at the first one that would go over the capacity.
        var motivating = new Dictionary<string, int>();
        // Running total of counts, not of item weights: every unit of any item counts as one
        // against the capacity.
        int weight = 0;
        for (int b = 0; b < upcoming.Count; b++)
        {
            int bWeight = upcoming[b].Values.Sum();
            // The first build is let through even when it alone is over the capacity, so a large
            // build still gets fetched toward; the loop stops at the first later build that would
            // not fit, and any builds after it are not tried.
            if (b > 0 && weight + bWeight > capacity)
            {
                break;
            }

            foreach (var need in upcoming[b])
            {
                // Sums the same item across builds, so wood 4 and wood 3 in two packed builds
                // become one want of 7.
                motivating[need.Key] = Get(motivating, need.Key) + need.Value;
            }

            weight += bWeight;
        }

        // Walk the stores, taking toward what is wanted less what she is already
        // carrying. Chest order is storage order; the items are alphabetical, for
        // certainty.
        var left = stores.Select(s => s.ToDictionary(kv => kv.Key, kv => kv.Value)).ToList();
        foreach (var want in motivating.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // What she already carries comes off the want before any chest is touched; the loop
            // skips the item when she carries as much or more.
            int needed = want.Value - carried.Count(want.Key);
            for (int i = 0; i < left.Count && needed > 0; i++)
            {
                // Takes from the copy in left, so a chest emptied by one step is not counted
                // again; the stores passed in are left untouched.
                int take = Math.Min(needed, Get(left[i], want.Key));
                if (take > 0)
                {
                    // The store index is the position in stores, which is what the later ordering
                    // sorts by.
                    plan.Steps.Add(new FetchStep(i, want.Key, take));
                    left[i][want.Key] -= take;
                    needed -= take;
                }
            }
        }

        // Visit the stores in order, so she does not cross back and forth between them.
        plan.Steps = plan.Steps.OrderBy(step => step.Store).ToList();

        // Missing is reckoned for the next build alone, against what she carries and
        // everything in the stores.
        foreach (var need in upcoming[0])
        {
            // Counts the full original stores, not what the fetch steps took from them, so planned
            // pickups never make an item look missing.
            int have = carried.Count(need.Key) + stores.Sum(s => Get(s, need.Key));
            if (have < need.Value)
            {
                // Only the shortfall is reported: needs 10, carries 3, stores hold 4, so Missing
                // gets 3.
                plan.Missing[need.Key] = need.Value - have;
            }
        }

        return plan;
    }

    /// <summary>
    /// Two overloads, because a Dictionary and an IReadOnlyDictionary argument would otherwise need
    /// a cast at every call.
    /// </summary>
    private static int Get(IReadOnlyDictionary<string, int> items, string key) =>
        items.TryGetValue(key, out int n) ? n : 0;

    private static int Get(Dictionary<string, int> items, string key) =>
        items.TryGetValue(key, out int n) ? n : 0;
}
