using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// A woodcutter's next action, decided afresh from what they see and carry: a full load goes to
    /// storage, the night is for resting, and by day they collect, plant and chop -- once the colony
    /// has enough wood, only what is left over.
    /// </summary>
    public static class LumberjackBrain
    {
        /// <summary>The axe tier that counts: the borrowed one, otherwise the carried one, 0 without either.</summary>
        public static int AxeTier(int? borrowedTier, int? carriedTier) => borrowedTier ?? carriedTier ?? 0;

        public static LumberjackAction Decide(LumberjackSituation s)
        {
            // Seeds held back for planting do not count as load, so they neither fill it nor are
            // deposited.
            int carrying = Math.Max(0, s.CarryTotal - s.ReservedSeeds);
            // Without a hall no other rule applies.
            if (!s.HasHall) return LumberjackAction.Unemployed;
            // Full storage is checked before the night, so a loaded woodcutter waits instead of
            // resting.
            if (s.StorageFull && carrying > 0) return LumberjackAction.WaitStorageFull;
            if (s.IsNight)
                return carrying > 0 ? LumberjackAction.Deposit : LumberjackAction.Rest;
            // A full load goes to storage before anything else is started.
            if (carrying >= Math.Max(1, s.CarryCapacity)) return LumberjackAction.Deposit;

            bool canPlant = s.PlantSpotPending && !s.ReplantBlocked;
            // With enough wood only leftovers are worked on.
            if (s.EnoughWood)
            {
                if (canPlant && s.HasSeedForPlantSpot) return LumberjackAction.Plant;
                if (s.DropsNearby && s.DropIsLeftover) return LumberjackAction.Collect;
                if (s.HasChopTarget && s.ChopTargetIsLeftover) return LumberjackAction.Chop;
                return carrying > 0 ? LumberjackAction.Deposit : LumberjackAction.WaitEnoughWood;
            }
            // Drops nearby are collected before another tree is started.
            if (s.DropsNearby) return LumberjackAction.Collect;
            if (canPlant && s.HasSeedForPlantSpot) return LumberjackAction.Plant;
            if (s.HasChopTarget) return LumberjackAction.Chop;
            if (carrying > 0) return LumberjackAction.Deposit;
            // With a plant spot but seed only in storage, the action goes to storage.
            if (canPlant && s.SeedInStorage) return LumberjackAction.Deposit;
            // Reached only with nothing carried, nothing to chop and nothing planted.
            return LumberjackAction.WaitNoTrees;
        }
    }
}
