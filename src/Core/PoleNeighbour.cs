namespace VikingColonies.Core
{
    /// <summary>What a dance pole stands next to.</summary>
    public enum PoleNeighbour
    {
        None,
        Floor,
        Wall,
        Roof,
        Other
    }
}
