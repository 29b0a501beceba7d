namespace VikingColonies.Core
{
    /// <summary>How the roster is sorted.</summary>
    public enum RosterOrder
    {
        Name,
        Job,
        Mood,
        NeedsYou
    }
}
