namespace VikingColonies.Core
{
    /// <summary>What a work order asks builders to do.</summary>
    public enum OrderKind
    {
        Build,
        Upgrade,
        Repair,
        Remove,
        CampWork
    }
}
