/*
 * Adds up each item's count across all chests into one line per item, remembering which chest
 * holds the single biggest stack of it, and returns the lines ordered by total, largest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>What one chest holds, item by item.</summary>
public sealed class ChestCount
{
    public ChestCount(string where, IReadOnlyDictionary<string, int> items)
    {
        Where = where ?? "";
        Items = items ?? new Dictionary<string, int>();
    }
    public string Where { get; }
    public IReadOnlyDictionary<string, int> Items { get; }
}

/// <summary>One line of the colony's stock, biggest first.</summary>
public sealed class StockLine
{
    public string Item = "";
    public int Total;
    public string MostAt = "";
    public int MostCount;
}

/// <summary>
/// What the colony holds in total, and where the most of each item is.
/// </summary>
public static class ColonyStock
{
    public static List<StockLine> Totals(IEnumerable<ChestCount> chests)
    {
        var lines = new Dictionary<string, StockLine>();
        // A null sequence gives an empty list rather than throwing.
        if (chests == null) return lines.Values.ToList();
        foreach (var chest in chests)
        {
            if (chest == null) continue;
            foreach (var item in chest.Items)
            {
                // Empty item names and counts of zero or below are skipped, so they neither add to
                // a total nor claim the biggest stack.
                if (string.IsNullOrEmpty(item.Key) || item.Value <= 0) continue;
                if (!lines.TryGetValue(item.Key, out var line)) lines[item.Key] = line = new StockLine { Item = item.Key };
                line.Total += item.Value;
                // Strictly greater keeps the first chest seen on a tie: two chests with 5 each
                // leave MostAt at the earlier one.
                if (item.Value > line.MostCount)
                {
                    line.MostCount = item.Value;
                    line.MostAt = chest.Where;
                }
            }
        }
        // Equal totals fall back to ordinal item order, so the list comes out the same each time.
        return lines.Values.OrderByDescending(l => l.Total).ThenBy(l => l.Item, StringComparer.Ordinal).ToList();
    }
}
