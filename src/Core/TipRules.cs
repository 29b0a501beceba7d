/*
 * Turns game state into yes-or-no decisions for the guided start's tips; each method is a pure
 * test of its arguments and keeps no state. TipsForPlaced combines two of those tests into flags
 * for a piece just placed.
 */
namespace VikingColonies.Core
{
    // When the guided start shows a tip.
    public static class TipRules
    {
        // The mood reason for having no home, which does not get a mood tip.
        public const string NoHomeToken = "$vc_mood_nohome";

        // Whether it is night, the colony has settlers, and the player is within the colony's reach of the hall.
        public static bool NightNearColony(bool night, float distanceToTownHall, float colonyRadius, int settlers)
        {
            return night && settlers > 0 && distanceToTownHall <= colonyRadius;
        }

        // Whether settlers have nothing to sit by while the colony has a fire.
        public static bool FreeTimeTip(bool nothingToSitBy, bool colonyHasFire)
        {
            return nothingToSitBy && colonyHasFire;
        }

        // Whether the worst mood reason gets a tip: any but having no home.
        public static bool MoodTip(MoodReason? worst)
        {
            return worst != null && worst.Value.Token != NoHomeToken;
        }

        // Whether a job gets a worker tip: when its hut stands and the job counts as a worker's.
        public static bool WorkerTip(string job, bool hutStands)
        {
            return hutStands && GuidedStart.CountsAsWorker(job);
        }

        // Whether placing a hut should point to the builder's hut: only when it is not one and the colony has none.
        public static bool NeedsBuilderTip(bool isBuilderHut, bool colonyHasBuilderHut)
        {
            return !isBuilderHut && !colonyHasBuilderHut;
        }

        public static PlacedTips TipsForPlaced(bool isBuilderHut, bool isStorehouse, bool colonyHasBuilderHut, bool placedBuilt)
        {
            var tips = PlacedTips.None;
            // The builder tip is skipped once the placed piece is built, while the storehouse flag
            // is set regardless, so both flags can come back together.
            if (!placedBuilt && NeedsBuilderTip(isBuilderHut, colonyHasBuilderHut))
            {
                tips |= PlacedTips.Builder;
            }
            if (isStorehouse)
            {
                tips |= PlacedTips.Storehouse;
            }
            return tips;
        }
    }
}
