namespace VikingColonies.Core
{
    /// <summary>What ForagerBrain.Decide needs to know about a forager at one moment.</summary>
    public struct ForagerSituation
    {
        public bool HasHut;
        public bool IsNight;
        public int CarryTotal;
        public int CarryCapacity;
        public bool StorageFull;
        public bool DropsNearby;
        public bool JustPicked;
        public bool HasPickTarget;
    }
}
