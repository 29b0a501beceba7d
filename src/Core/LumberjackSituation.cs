namespace VikingColonies.Core
{
    /// <summary>A snapshot of a lumberjack's moment, all that <see cref="LumberjackBrain.Decide"/> sees.</summary>
    public struct LumberjackSituation
    {
        public bool HasHall;
        public bool IsNight;
        public int CarryTotal;
        /// <summary>Carried seeds meant for pending plant spots, not counted as load.</summary>
        public int ReservedSeeds;
        public int CarryCapacity;
        public bool StorageFull;
        public bool DropsNearby;
        public bool DropIsLeftover;
        public bool PlantSpotPending;
        public bool HasSeedForPlantSpot;
        public bool SeedInStorage;
        public bool HasChopTarget;
        public bool ChopTargetIsLeftover;
        public bool ChopTargetRoundHut;
        public bool ReplantBlocked;
        public bool EnoughWood;
    }
}
