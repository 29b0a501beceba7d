namespace VikingColonies.Core
{
    /// <summary>What HuginPace needs to know about the player's moment to tell whether a tip may be said or has gone stale.</summary>
    public struct PaceSituation
    {
        /// <summary>The tip is about a place.</summary>
        public bool HasPlace;
        public bool NearPlace;
        public bool InColony;
        public bool Night;
        public bool ColonyHasBuilderHut;
    }
}
