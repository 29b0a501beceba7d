using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // What was found at one building site: what must be cleared and with which
    // tool tier, whether the ground must be dug or raised, and why it cannot
    // be built on at all.
    public sealed class SiteFindings
    {
        readonly SortedDictionary<ClearKind, int> _clear = new SortedDictionary<ClearKind, int>();
        readonly SortedSet<RedReason> _red = new SortedSet<RedReason>();
        readonly List<KeyValuePair<ClearKind, int>> _tiers = new List<KeyValuePair<ClearKind, int>>();

        public IReadOnlyDictionary<ClearKind, int> Clear { get { return _clear; } }
        public IReadOnlyCollection<RedReason> Red { get { return _red; } }

        // One entry per clearable object met, with the tool tier it needs.
        public IReadOnlyList<KeyValuePair<ClearKind, int>> Tiers { get { return _tiers; } }

        public bool Dig { get; set; }
        public bool DeepDig { get; set; }
        public bool Raise { get; set; }
        public int Stone { get; set; }
        public float Floor { get; set; }
        public float ReachBelow { get; set; }
        public float Natural { get; set; }
        public float Target { get; set; }

        // The unbreakable objects in the way, by name.
        public List<string> Unbreakable { get; } = new List<string>();

        // The highest tier met for each tool, or -1 when none is needed.
        public int AxeTier { get; private set; } = -1;
        public int PickaxeTier { get; private set; } = -1;

        // One object's tally, and the tier of the tool it needs.
        public void Add(ClearKind kind, int toolTier = 0)
        {
            // Every kind is tallied in Clear, even kinds that need no tool.
            int n; _clear[kind] = (_clear.TryGetValue(kind, out n) ? n : 0) + 1;
            // A negative tier is raised to 0, so a needed tool never reports -1.
            toolTier = Math.Max(0, toolTier);
            ToolKind? tool = SiteCheck.ToolFor(kind);
            if (tool == ToolKind.Axe) AxeTier = Math.Max(AxeTier, toolTier);
            if (tool == ToolKind.Pickaxe) PickaxeTier = Math.Max(PickaxeTier, toolTier);
            // Only tool-bound kinds enter Tiers. Judge relies on this when it calls
            // ToolFor(...).Value.
            if (tool != null) _tiers.Add(new KeyValuePair<ClearKind, int>(kind, toolTier));
        }

        public void AddRed(RedReason reason)
        {
            // None is never stored, so an empty Red means the site is not red.
            if (reason != RedReason.None)
                _red.Add(reason);
        }
    }

    public enum SiteColour { Green, Yellow, Red }
    public enum RedReason
    {
        None,

        /// <summary>
        /// The order matters: SortedSet lists Red by enum order, and Judge reports the first one.
        /// </summary>
        Resource, Built,

        Slope, Unbuildable, Reach,
    }

    // Judge()'s reading of a site: one colour, and the clearing and tools it
    // asks for.
    public sealed class SiteVerdict
    {
        public SiteColour Colour { get; set; }
        public RedReason Red { get; set; }
        public IReadOnlyList<KeyValuePair<ClearKind, int>> Clear { get; set; }
        public bool Flatten { get; set; }
        public int Stone { get; set; }
        public IReadOnlyList<ToolKind> Tools { get; set; }
        public int AxeTier { get; set; }
        public int PickaxeTier { get; set; }

        // The objects above what the hut level's tools can take, and the hut
        // level that can; 0 when no level can.
        public IReadOnlyList<KeyValuePair<ClearKind, int>> AboveLevel { get; set; }
        public int NeedsLevel { get; set; }
    }

    // Green builds, Yellow needs clearing first, Red cannot be built on.
    public static class SiteCheck
    {
        // `atHand` is every tool available; null leaves every needed tool listed.
        public static SiteVerdict Judge(SiteFindings findings,
            int builderHutLevel = 5, IEnumerable<ToolInfo> atHand = null)
        {
            List<ToolInfo> held;
            var names = new List<ToolKind>();
            if (findings.AxeTier >= 0) names.Add(ToolKind.Axe);
            // A deep dig needs a pickaxe even when no rock was met.
            int pick = Math.Max(findings.PickaxeTier, findings.DeepDig ? 0 : -1);
            if (pick >= 0) names.Add(ToolKind.Pickaxe);
            if (findings.Dig || findings.Raise) names.Add(ToolKind.Hoe);

            if (atHand != null)
            {
                // With atHand given, null entries are dropped. An empty collection means nothing
                // is held, unlike null.
                held = atHand.Where(t => t != null).ToList();
                // A tool at hand that meets the site's demand is not asked for.
                names = names.Where(tool => !Covered(findings, tool,
                    builderHutLevel, held)).ToList();
            }

            // With several reasons, only the lowest in enum order is shown, for example Resource
            // before Slope.
            RedReason r = findings.Red.Count > 0 ? findings.Red.First() : RedReason.None;
            // Any tally, even of kinds without a tool, makes a non-red site yellow.
            bool ramp = findings.Clear.Count > 0 || findings.Dig || findings.Raise;

            // Objects above what the hut level's tools can take, and the level
            // that can.
            var blocked = new SortedDictionary<ClearKind, int>();
            int needsLevel = 0;
            bool noLevelCan = false;
            foreach (var met in findings.Tiers)
            {
                // .Value is safe here, because Add only puts tool-bound kinds into Tiers.
                ToolKind tool = SiteCheck.ToolFor(met.Key).Value;
                if (met.Value <= HutLevels.ToolTierCap(tool, builderHutLevel))
                    continue;
                blocked[met.Key] = blocked.TryGetValue(met.Key, out var b) ? b + 1 : 1;
                int helps = HutLevels.LevelForTool(tool, met.Value);
                // A single object that no level can handle forces NeedsLevel to 0, whatever the
                // other objects need.
                if (helps == 0) noLevelCan = true; else needsLevel = Math.Max(needsLevel, helps);
            }

            return new SiteVerdict
            {
                Colour = r != RedReason.None ? SiteColour.Red
                    : ramp ? SiteColour.Yellow : SiteColour.Green,
                Red = r,
                Clear = findings.Clear.ToList(),
                Flatten = findings.Dig || findings.Raise,
                Stone = findings.Raise ? findings.Stone : 0,
                Tools = names,
                AxeTier = findings.AxeTier,
                PickaxeTier = pick,
                AboveLevel = blocked.ToList(),
                NeedsLevel = noLevelCan ? 0 : needsLevel,
            };
        }

        // Whether a held tool meets the highest tier this tool is needed for,
        // within the cap the hut level sets. Objects above the cap are not
        // counted here.
        static bool Covered(SiteFindings findings, ToolKind tool,
            int builderHutLevel, IReadOnlyList<ToolInfo> held)
        {
            int cap = HutLevels.ToolTierCap(tool, builderHutLevel);
            int need = -1;
            foreach (var met in findings.Tiers)
                if (SiteCheck.ToolFor(met.Key) == tool && met.Value <= cap)
                    need = Math.Max(need, met.Value);
            if (tool == ToolKind.Pickaxe && findings.DeepDig) need = Math.Max(need, 0);
            if (tool == ToolKind.Hoe && (findings.Dig || findings.Raise)) need = Math.Max(need, 0);
            // -1 means this tool has no demand under the cap, so it is treated as covered.
            if (need < 0) return true;
            return ToolChoice.Best(held, tool, need, cap) != null;
        }

        // The tool an object needs: trees, logs and stumps the axe, rock the pickaxe.
        public static ToolKind? ToolFor(ClearKind kind)
        {
            switch (kind)
            {
                case ClearKind.Tree:
                case ClearKind.Log:
                case ClearKind.Stump:
                    return ToolKind.Axe;
                case ClearKind.Rock:
                    return ToolKind.Pickaxe;
                default:
                    return null;
            }
        }
    }
}
