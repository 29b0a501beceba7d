namespace VikingColonies.Core
{
    /// <summary>How a watchtower's guards fight.</summary>
    public enum GuardRole
    {
        Warrior,
        Archer
    }
}
