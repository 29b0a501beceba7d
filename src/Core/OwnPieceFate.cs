namespace VikingColonies.Core
{
    /// <summary>What becomes of a player's own piece where a hut goes: it stays, it is in the way, it is put back afterwards, or the work waits on it.</summary>
    public enum OwnPieceFate
    {
        Stays,
        InTheWay,
        PutBack,
        Waits
    }
}
