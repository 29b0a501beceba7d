namespace VikingColonies.Core
{
    /// <summary>What an area post does about its corners: keep them, or take over because a corner or the first post is lost or no longer lists it.</summary>
    public enum CornerStep
    {
        Keep,
        CornerLost,
        FirstLost,
        NotListed
    }
}
