namespace VikingColonies.Core
{
    /// <summary>Why an own piece holds up a hut, as a settler says it (None: it does not).</summary>
    public enum OwnPieceWhy
    {
        None,
        InTheWay,
        Full,
        HasItem,
        KeepsWhat,
        PlayersBed,
        NothingHoldsIt
    }
}
