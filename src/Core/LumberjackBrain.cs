/*
 * Chooses the lumberjack's next action from a LumberjackSituation snapshot, one call per decision.
 * Wood counts what is carried minus seeds held back for planting. The checks run in a fixed order
 * where earlier ones win. Having no hall comes first, then a full store, then night, then a full
 * carry. After that, enough wood in stock limits work to planting, leftovers and depositing;
 * otherwise collecting, planting, chopping and depositing follow.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>Which part of the lumberjack loop runs, given what they can see.</summary>
    public static class LumberjackBrain
    {
        public static int AxeTier(int? borrowedTier, int? carriedTier)
        {
            // A borrowed axe's tier wins over a carried one; with neither the tier is 0.
            return borrowedTier ?? carriedTier.GetValueOrDefault();
        }

        public static LumberjackAction Decide(LumberjackSituation s)
        {
            // Reserved seeds are not wood to deposit; the floor at 0 covers more reserved seeds
            // than items carried.
            int wood = Math.Max(0, s.CarryTotal - s.ReservedSeeds);

            if (!s.HasHall)
            {
                return LumberjackAction.Unemployed;
            }
            // A full store only stops a settler who has wood to drop; an empty-handed one goes on
            // to the later checks.
            if (s.StorageFull && wood > 0)
            {
                return LumberjackAction.WaitStorageFull;
            }
            if (s.IsNight)
            {
                return wood > 0 ? LumberjackAction.Deposit : LumberjackAction.Rest;
            }
            // A carry capacity of 0 or less still counts one wood as a full load.
            if (wood >= Math.Max(1, s.CarryCapacity))
            {
                return LumberjackAction.Deposit;
            }

            bool canPlant = s.PlantSpotPending && !s.ReplantBlocked;

            // With enough wood stored, only planting, leftover drops and leftover trees are
            // worked; otherwise carried wood is dropped off or the settler waits.
            if (s.EnoughWood)
            {
                if (canPlant && s.HasSeedForPlantSpot)
                {
                    return LumberjackAction.Plant;
                }
                if (s.DropsNearby && s.DropIsLeftover)
                {
                    return LumberjackAction.Collect;
                }
                if (s.HasChopTarget && s.ChopTargetIsLeftover)
                {
                    return LumberjackAction.Chop;
                }
                return wood > 0 ? LumberjackAction.Deposit : LumberjackAction.WaitEnoughWood;
            }

            if (s.DropsNearby)
            {
                return LumberjackAction.Collect;
            }
            if (canPlant && s.HasSeedForPlantSpot)
            {
                return LumberjackAction.Plant;
            }
            // With a planting spot and only stored seed, a round hut chop target sends the settler
            // to the store first, which comes before chopping.
            if (canPlant && s.SeedInStorage && s.HasChopTarget && s.ChopTargetRoundHut)
            {
                return LumberjackAction.Deposit;
            }
            if (s.HasChopTarget)
            {
                return LumberjackAction.Chop;
            }
            if (wood > 0)
            {
                return LumberjackAction.Deposit;
            }
            // Reached with no trees to chop and nothing carried; the trip goes to the store
            // because seed is there and a spot is waiting.
            if (canPlant && s.SeedInStorage)
            {
                return LumberjackAction.Deposit;
            }
            return LumberjackAction.WaitNoTrees;
        }
    }
}
