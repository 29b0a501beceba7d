namespace VikingColonies.Core
{
    /// <summary>The colony's difficulty preset: follow the world's own preset, one of the three
    /// presets, or Custom when the settings match none of them.</summary>
    public enum Difficulty
    {
        FollowWorld,
        Relaxed,
        Normal,
        Hardcore,
        Custom
    }
}
