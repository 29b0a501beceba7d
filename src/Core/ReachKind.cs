namespace VikingColonies.Core
{
    /// <summary>The kinds of thing a settler reaches for, each with its own reach.</summary>
    public enum ReachKind
    {
        Chest,
        CarryChest,
        Station,
        CookStation
    }
}
