namespace VikingColonies.Core
{
    /// <summary>How a guard post was set: chosen, by a tower, or by a marker.</summary>
    public enum PostKind
    {
        Chosen,
        ByTower,
        Marker
    }
}
