/*
 * Builds the extra line a hut's upgrade text shows when the next level lets its workers use a
 * faster axe. Only builder and lumberjack huts qualify. The axe at the current level's tool tier
 * cap is compared with the axe at the next level's cap, and the percentage comes from their direct
 * chop values. A builder hut whose pickaxe cap also rises gets the wording that names both tools.
 * Every case that does not qualify returns an empty string, and the real line starts with a
 * newline so it can be appended to existing text.
 */
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Gui
{
    internal static class NextLevelTools
    {
        // The better axe (and at a builder hut, pickaxe) the next level allows, and how much
        // faster it chops.
        public static string After(ColonyBuilding hut)
        {
            if (hut == null)
            {
                return "";
            }
            bool builder = hut.TypeId == "builder_hut";
            if (!builder && hut.TypeId != "lumberjack_hut")
            {
                return "";
            }
            int level = hut.Level;
            if (!ToolSpeed.NextLevelRaisesAxe(level))
            {
                return "";
            }
            ToolInfo axe = BuilderTools.OfTier(ToolKind.Axe, HutLevels.ToolTierCap(ToolKind.Axe, level));
            ToolInfo next = BuilderTools.OfTier(ToolKind.Axe, HutLevels.ToolTierCap(ToolKind.Axe, level + 1));
            // Chop gives 0 for an unknown tool item, so PercentFaster always receives a number
            // rather than a null.
            int percent = ToolSpeed.PercentFaster(Chop(axe), Chop(next));
            // No gain, no line.
            if (percent <= 0)
            {
                return "";
            }
            string line = Words.Format("$vc_upgrade_tool_faster", L(next.Name), percent);
            // Only a builder hut's line can name a pickaxe.
            int stoneLevel = HutLevels.ToolTierCap(ToolKind.Pickaxe, level);
            int nextStoneLevel = HutLevels.ToolTierCap(ToolKind.Pickaxe, level + 1);
            // The pickaxe is looked up only when the next level's pickaxe cap is strictly higher
            // than the current one.
            ToolInfo stone = builder && nextStoneLevel > stoneLevel ? BuilderTools.OfTier(ToolKind.Pickaxe, nextStoneLevel) : null;
            if (stone != null)
            {
                line = Words.Format("$vc_upgrade_tools_faster", L(next.Name), percent, L(stone.Name));
            }
            return "\n" + UiKit.Colored("#cbb791", line);
        }

        // The tool's direct chop; 0 when its item is not known.
        private static float Chop(ToolInfo tool)
        {
            // A null tool, a missing ObjectDB, an unknown prefab, or a prefab without an ItemDrop
            // all end in 0.
            GameObject prefab = tool == null || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(tool.Prefab);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop == null ? 0f : Chopper.DirectChop(drop.m_itemData);
        }

        private static string L(string token)
        {
            return Localization.instance.Localize(token);
        }
    }
}
