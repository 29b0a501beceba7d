/*
 * Turns scan findings into a verdict. Judge first lists the tools the work needs, then drops any
 * tool that something at hand already covers. It then checks each obstacle's tier against the
 * builder hut's cap. The verdict carries the site colour, which obstacles lie above the cap, and
 * the hut level that would allow them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // What the scan of a site comes to.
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
        public IReadOnlyList<KeyValuePair<ClearKind, int>> AboveLevel { get; set; }
        public int NeedsLevel { get; set; }
        public string OwnPiece { get; set; } = "";

        // Copied from the findings so they can be reported without re-scanning.
        public OwnPieceWhy OwnPieceWhy { get; set; }
        public string OwnPieceNewPiece { get; set; } = "";
        public int PutBacks { get; set; }
    }

    public static class SiteCheck
    {
        public static SiteVerdict Judge(SiteFindings findings, int builderHutLevel = 5,
            IEnumerable<ToolInfo> atHand = null)
        {
            var tools = new List<ToolKind>();
            if (findings.AxeTier >= 0) tools.Add(ToolKind.Axe);
            // A deep dig needs a pickaxe even with no rock, so it lifts the tier from -1 to 0;
            // otherwise the highest rock tier stands.
            int pickTier = System.Math.Max(findings.PickaxeTier, findings.DeepDig ? 0 : -1);
            if (pickTier >= 0) tools.Add(ToolKind.Pickaxe);

            bool flatten = findings.Dig || findings.Raise;
            if (flatten) tools.Add(ToolKind.Hoe);

            // Tools are dropped only when atHand is given, and null entries in it are ignored.
            if (atHand != null)
            {
                var held = atHand.Where(t => t != null).ToList();
                tools = tools.Where(tool => !Covered(findings, tool, builderHutLevel, held)).ToList();
            }

            // Any red reason makes the site Red even when there is work to clear. Example: no red
            // reason and one stump gives Yellow; nothing to clear and no digging or raising gives
            // Green.
            var red = findings.Red.Count > 0 ? findings.Red.First() : RedReason.None;
            bool any = findings.Clear.Count > 0 || flatten;

            var aboveLevel = new SortedDictionary<ClearKind, int>();
            int needs = 0;
            bool noTool = false;
            foreach (var piece in findings.Tiers)
            {
                // Tiers only ever receives kinds that ToolFor maps to a tool, so Value always has
                // a tool here.
                ToolKind tool = SiteCheck.ToolFor(piece.Key).Value;
                if (piece.Value <= HutLevels.ToolTierCap(tool, builderHutLevel)) continue;

                aboveLevel[piece.Key] = aboveLevel.TryGetValue(piece.Key, out int n) ? n + 1 : 1;

                // A level of 0 from LevelForTool sets noTool, which forces NeedsLevel to 0 for the
                // whole site. Otherwise the highest level wins, so pieces needing levels 2 and 4
                // give 4.
                int level = HutLevels.LevelForTool(tool, piece.Value);
                if (level == 0) noTool = true; else needs = System.Math.Max(needs, level);
            }

            return new SiteVerdict
            {
                Colour = red != RedReason.None ? SiteColour.Red : any ? SiteColour.Yellow : SiteColour.Green,
                Red = red,
                Clear = findings.Clear.ToList(),
                Flatten = flatten,
                Stone = findings.Raise ? findings.Stone : 0,
                Tools = tools,
                AxeTier = findings.AxeTier,
                PickaxeTier = pickTier,
                AboveLevel = aboveLevel.ToList(),
                NeedsLevel = noTool ? 0 : needs,
                OwnPiece = findings.OwnPiece ?? "",
                OwnPieceWhy = findings.OwnPieceWhy,
                OwnPieceNewPiece = findings.OwnPieceNewPiece ?? "",
                PutBacks = findings.PutBacks
            };
        }

        /// <summary>
        /// Takes the highest tier of this tool's obstacles that is within the hut's cap. Deep digs
        /// and ground work count as tier 0. It then asks ToolChoice.Best for a held tool. A tool
        /// whose obstacles all lie above the cap leaves needed at -1 and counts as covered.
        /// </summary>
        private static bool Covered(SiteFindings findings, ToolKind tool, int builderHutLevel, IReadOnlyList<ToolInfo> held)
        {
            int cap = HutLevels.ToolTierCap(tool, builderHutLevel);
            int needed = -1;
            foreach (var piece in findings.Tiers)
            {
                if (SiteCheck.ToolFor(piece.Key) != tool || piece.Value > cap) continue;
                if (piece.Value > needed) needed = piece.Value;
            }
            // Natural-stone cuts, deep digs
            if (tool == ToolKind.Pickaxe && findings.DeepDig) needed = System.Math.Max(needed, 0);

            // Digging or raising the ground
            if (tool == ToolKind.Hoe && (findings.Dig || findings.Raise)) needed = System.Math.Max(needed, 0);

            return needed < 0 || ToolChoice.Best(held, tool, needed, cap) != null;
        }

        /// <summary>
        /// Trees, logs and stumps need an axe and rocks need a pickaxe. Every other kind returns
        /// null, so it never enters Tiers.
        /// </summary>
        public static ToolKind? ToolFor(ClearKind kind)
        {
            if (kind == ClearKind.Tree || kind == ClearKind.Log || kind == ClearKind.Stump) return ToolKind.Axe;
            if (kind == ClearKind.Rock) return ToolKind.Pickaxe;
            return null;
        }
    }
}
