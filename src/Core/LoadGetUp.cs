namespace VikingColonies.Core
{
    /// <summary>How a settler seated when the world was saved gets up on load: at the saved spot, beside the seat, or staying put.</summary>
    public enum LoadGetUp
    {
        Saved,
        BySeat,
        Stay
    }
}
