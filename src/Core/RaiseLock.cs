namespace VikingColonies.Core
{
    /// <summary>Why the Town Hall cannot be raised a level now (None: it can).</summary>
    public enum RaiseLock
    {
        None,
        Off,
        Already,
        MaxLevel,
        NoTrophy,
        UnknownItem,
        Materials
    }
}
