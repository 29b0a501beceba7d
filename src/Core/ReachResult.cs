namespace VikingColonies.Core
{
    /// <summary>Whether a settler has reached a thing: there, able to do it from here, still on the way, or walled off.</summary>
    public enum ReachResult
    {
        OnTheWay,
        There,
        FromHere,
        Walled
    }
}
