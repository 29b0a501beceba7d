namespace VikingColonies.Core
{
    /// <summary>Where a settler rising from a seat stands up: straight back where they came from, where they sat down from, on the floor beside the seat, or on the seat's own spot.</summary>
    public enum GetUpOnto
    {
        Direct,
        WhereTheySat,
        FloorSide,
        SeatsOwn
    }
}
