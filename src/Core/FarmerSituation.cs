namespace VikingColonies.Core
{
    /// <summary>What FarmerBrain.Decide needs to know about a farmer and his fields at one moment.</summary>
    public struct FarmerSituation
    {
        public bool HasHut;
        public bool HasField;
        public bool IsNight;
        public int CarryTotal;
        public int SeedsInHand;
        public int CarryCapacity;
        public bool StorageFull;
        public bool DropsNearby;
        public bool RipeCrop;
        public bool PlantablePlot;
        public bool SeedToPlant;
        public bool UncultivatedPlot;
        public bool HasCultivator;
    }
}
