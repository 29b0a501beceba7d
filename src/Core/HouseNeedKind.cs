namespace VikingColonies.Core
{
    /// <summary>What a house level asks for.</summary>
    public enum HouseNeedKind
    {
        Room,
        Beds,
        Chests,
        Comfort,
        Stations
    }
}
