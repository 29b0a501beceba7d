namespace VikingColonies.Core
{
    // When the hints for a new player are shown.
    public static class TipRules
    {
        // At night, with settlers, the player is near the colony within its radius of the
        // great hall.
        public static bool NightNearColony(bool night, float distanceToTownHall, float colonyRadius, int settlers)
        {
            // Exactly at the radius still counts as near.
            return night && settlers > 0 && distanceToTownHall <= colonyRadius;
        }

        // The player needs the builder's hut early, so those see the hint; but only until one of
        // those has been placed here, since after that the remark is no longer wanted.
        public static bool NeedsBuilderTip(bool isBuilderHut, bool colonyHasBuilderHut)
        {
            return !isBuilderHut && !colonyHasBuilderHut;
        }

        // Which hints a newly placed piece brings up.
        public static PlacedTips TipsForPlaced(bool isBuilderHut, bool isStorehouse, bool colonyHasBuilderHut, bool placedBuilt)
        {
            var tips = PlacedTips.None;
            // A piece placed already built does not bring the builder hint.
            if (!placedBuilt && NeedsBuilderTip(isBuilderHut, colonyHasBuilderHut)) tips |= PlacedTips.Builder;
            if (isStorehouse) tips |= PlacedTips.Storehouse;
            return tips;
        }
    }
}
