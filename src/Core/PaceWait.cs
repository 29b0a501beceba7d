namespace VikingColonies.Core
{
    /// <summary>Why the pace of the tips waits.</summary>
    public enum PaceWait
    {
        None,
        Pause,
        PlayerAway,
        OurLineWithHugin
    }
}
