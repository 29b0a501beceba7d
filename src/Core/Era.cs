namespace VikingColonies.Core
{
    /// <summary>The game's biomes in the order they are reached; a later era compares greater, and None is before all.</summary>
    public enum Era
    {
        None,
        Meadows,
        BlackForest,
        Swamp,
        Mountains,
        Plains,
        Mistlands,
        Ashlands,
        DeepNorth
    }
}
