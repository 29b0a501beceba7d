namespace VikingColonies.Core
{
    /// <summary>What came of putting items in a chest.</summary>
    public enum PutOutcome
    {
        Stored,
        NoRoom,
        Busy
    }
}
