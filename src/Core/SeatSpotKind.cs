namespace VikingColonies.Core
{
    /// <summary>What lies around a seat: clear floor, furniture, or something solid.</summary>
    public enum SeatSpotKind
    {
        Clear,
        Furniture,
        Solid
    }
}
