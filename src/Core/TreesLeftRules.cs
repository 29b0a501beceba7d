/*
 * Sorts out why trunks stand. WhyBarred turns one trunk into a reason, Worst keeps the higher of
 * two reasons, and Status maps the result to a token.
 */
namespace VikingColonies.Core
{
    // Why a tree stands unfelled. `Status` puts it in words: a token the game
    // turns into the player's language.
    public static class TreesLeftRules
    {
        // One trunk against one settler's reach: off the list or beyond the level
        // cap, else within the axe's tier or not.
        public static TreesLeft WhyBarred(int treeTier, int axeTier, int levelCap, bool mayFell)
        {
            // The list and the level cap are checked before the axe, so a tree above the cap reads
            // as not on the list even when the axe would reach it.
            if (!mayFell || treeTier > levelCap) return TreesLeft.NotOnList;
            return treeTier <= axeTier ? TreesLeft.None : TreesLeft.NeedsAxe;
        }

        // The worse of two reasons.
        public static TreesLeft Worst(TreesLeft a, TreesLeft b) => a < b ? b : a;

        public static string Status(TreesLeft why)
        {
            switch (why)
            {
                case TreesLeft.NeedsAxe: return "$vc_status_trees_need_axe";
                case TreesLeft.NotOnList: return "$vc_status_no_trees_to_fell";
                case TreesLeft.ByBuildings: return "$vc_status_trees_by_buildings";
                case TreesLeft.ByAreas: return "$vc_status_trees_by_areas";
                case TreesLeft.Planted: return "$vc_status_only_planted_trees";
                // None and any unlisted reason both read as there being no trees.
                default: return "$vc_status_no_trees";
            }
        }
    }
}
