using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>A tool a settler is carrying or standing by: what kind, and its tier.</summary>
public sealed class ToolInfo
{
    public ToolInfo(string prefab, string name, ToolKind kind, int tier)
    {
        Prefab = prefab ?? "";
        Name = name ?? "";
        Kind = kind;
        Tier = tier;
    }
    public string Prefab { get; }
    public string Name { get; }
    public ToolKind Kind { get; }
    public int Tier { get; }
}

/// <summary>
/// Which of a settler's tools a job uses: one of the right kind, at least good enough for
/// the work, and no better than the hut's level allows.
/// </summary>
public static class ToolChoice
{
    /// <summary>
    /// Whether the settler is ready for the work at this hut level. A tier above what the
    /// hut's level allows names the level that would allow it; otherwise the best tool at
    /// hand within that cap, or the need for one.
    /// </summary>
    public static ToolNeed ForLevel(IEnumerable<ToolInfo> atHand, ToolKind kind, int tier, int hutLevel,
        out ToolInfo tool, out int needsLevel)
    {
        tool = null;
        needsLevel = 0;
        var cap = HutLevels.ToolTierCap(kind, hutLevel);
        // Asking for more than the cap returns the level needed and no tool, even if a fitting
        // tool is carried.
        if (tier > cap)
        {
            needsLevel = HutLevels.LevelForTool(kind, tier);
            return ToolNeed.HutLevel;
        }
        tool = Best(atHand, kind, tier, cap);
        // Ready only with a tool between the asked tier and the cap.
        return tool == null ? ToolNeed.Tool : ToolNeed.Ready;
    }

    /// <summary>
    /// Of the tools a settler has, one of the right kind and at least
    /// <paramref name="minTier"/>, the highest tier first (ties to the smallest prefab
    /// id), or null.
    /// </summary>
    public static ToolInfo Best(IEnumerable<ToolInfo> tools, ToolKind kind, int minTier) =>
        GoodEnough(tools, kind, minTier).OrderByDescending(t => t.Tier).ThenBy(t => t.Prefab, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// The same, but no higher than <paramref name="maxTier"/>.
    /// </summary>
    public static ToolInfo Best(IEnumerable<ToolInfo> tools, ToolKind kind, int minTier, int maxTier) =>
        Best(GoodEnough(tools, kind, minTier).Where(t => t.Tier <= maxTier), kind, minTier);

    /// <summary>
    /// Of the tools a settler has, one of the right kind and at least
    /// <paramref name="minTier"/>, the LOWEST tier first (ties to the smallest prefab id),
    /// or null.
    /// </summary>
    public static ToolInfo Weakest(IEnumerable<ToolInfo> tools, ToolKind kind, int minTier) =>
        GoodEnough(tools, kind, minTier).OrderBy(t => t.Tier).ThenBy(t => t.Prefab, StringComparer.Ordinal)
            .FirstOrDefault();

    private static IEnumerable<ToolInfo> GoodEnough(IEnumerable<ToolInfo> tools, ToolKind kind, int minTier) =>
        tools.Where(t => t != null && t.Kind == kind && t.Tier >= minTier);
}
