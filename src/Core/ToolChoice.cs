/*
 * Picks which tool a hut takes for a job, within the tier its hut level allows. ForLevel compares
 * the asked tier with the HutLevels cap. When the tier fits, it calls Best bounded by the asked
 * tier and the cap. Weakest names the tool to hand back. ToolSpeed turns chop values into a
 * rounded percent and says whether the next level lifts the axe cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    ///     A tool at hand: its prefab, name, kind and tier.
    /// </summary>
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

    public static class ToolChoice
    {
        /// <summary>
        ///     What this hut may take for a job: the tool itself, or why it cannot yet, and the level a shared job
        ///     asks of every hut alike.
        /// </summary>
        public static ToolNeed ForLevel(IEnumerable<ToolInfo> atHand, ToolKind kind, int tier, int hutLevel,
            out ToolInfo tool, out int needsLevel)
        {
            tool = null;
            needsLevel = 0;
            var cap = HutLevels.ToolTierCap(kind, hutLevel);
            // A tier above the cap returns no tool, together with the level that would allow it.
            if (tier > cap)
            {
                needsLevel = HutLevels.LevelForTool(kind, tier);
                return ToolNeed.HutLevel;
            }

            // Best is bounded by the asked tier and the cap, so a hut never takes a tool above its
            // level; null means none fits.
            tool = Best(atHand, kind, tier, cap);
            return tool == null ? ToolNeed.Tool : ToolNeed.Ready;
        }

        /// <summary>
        ///     The highest tier tool of the kind at or above a tier, lowest prefab name of a tie. Nothing if there is none.
        /// </summary>
        public static ToolInfo Best(IEnumerable<ToolInfo> tools, ToolKind kind, int minTier)
        {
            // Ordinal prefab order breaks ties the same way whatever the input order or culture.
            return GoodEnough(tools, kind, minTier).OrderByDescending(t => t.Tier).ThenBy(t => t.Prefab, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        public static ToolInfo Best(IEnumerable<ToolInfo> tools, ToolKind kind, int minTier, int maxTier)
        {
            return Best(GoodEnough(tools, kind, minTier).Where(t => t.Tier <= maxTier), kind, minTier);
        }

        /// <summary>
        ///     The weakest tool still good enough for a tier, to put back when a stronger one comes in, lowest prefab name of them.
        /// </summary>
        public static ToolInfo Weakest(IEnumerable<ToolInfo> tools, ToolKind kind, int minTier)
        {
            return GoodEnough(tools, kind, minTier).OrderBy(t => t.Tier).ThenBy(t => t.Prefab, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        static IEnumerable<ToolInfo> GoodEnough(IEnumerable<ToolInfo> tools, ToolKind kind, int minTier)
        {
            // Null entries are skipped.
            return tools.Where(t => t != null && t.Kind == kind && t.Tier >= minTier);
        }
    }

    /// <summary>
    ///     By how much a stronger tool hastens a chop.
    /// </summary>
    public static class ToolSpeed
    {
        /// <summary>
        ///     How much more the next chop gives than the current one, as a percent rounded to the nearest five, halves
        ///     away from zero. 0 when the current chop is none or the next is not more.
        /// </summary>
        public static int PercentFaster(float chopNow, float chopNext)
        {
            if (chopNow <= 0f || chopNext <= chopNow) return 0;
            // Example: 2 to 2.25 is 12.5 percent, which is 2.5 steps of five; that rounds away
            // from zero to 3, giving 15.
            return (int)(Math.Round((chopNext - chopNow) * 100d / chopNow / 5d, MidpointRounding.AwayFromZero) * 5);
        }

        /// <summary>
        ///     Whether reaching the next level gives the colony a sturdier axe than the current one does, read from
        ///     the two tiers, so a level that reaches the same top axe reads as nothing at all.
        /// </summary>
        public static bool NextLevelRaisesAxe(int level)
        {
            // Only levels 1 to 4 can report a raise.
            return level >= 1 && level < 5 &&
                   HutLevels.ToolTierCap(ToolKind.Axe, level + 1) > HutLevels.ToolTierCap(ToolKind.Axe, level);
        }
    }
}
