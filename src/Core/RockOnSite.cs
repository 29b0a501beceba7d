namespace VikingColonies.Core
{
    /// <summary>What a rock on a building site is: clear to break, blocking, or left alone.</summary>
    public enum RockOnSite
    {
        Clear,
        Blocks,
        LeftAlone
    }
}
