namespace VikingColonies.Core
{
    /// <summary>
    /// Fixed arrival distances for each walk purpose; ByHut at 4 is the widest, and ToSpot at 0.8
    /// the tightest.
    /// </summary>
    public static class WalkStops
    {
        public const float WorkTarget = 1.5f;

        public const float ByHut = 4f;

        public const float ToSpot = 0.8f;

        public const float OwnSpot = 1.5f;

        public const float Dropped = 1.2f;
    }
}
