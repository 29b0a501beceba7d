namespace VikingColonies.Core
{
    public enum RedReason
    {
        None,

        /// <summary>
        /// The order matters: SortedSet lists Red by enum order, and Judge reports the first one.
        /// </summary>
        Scanning, Water, TooSteep, TooHigh, Unbreakable, Ward, Grave, NoBuild, CantFloat,

        Blocked, BlockedByHouse, HouseInTheWay, OtherBuilding, OtherSite, OwnPiece,

        OutsideColony, NotYourColony, NeedsBuilderHut, SmeltersHutNeedsCamp2,

        OnlyOneStorehouse, OnlyOneMeadHall, OnlyOneMinerHut, OnlyOneSmeltersHut,

        NoRoomHere, RoomTooBig, Unsheltered, FloorTileRoof, ChestFacesWall, NoWayIn, RoomTaken,

        RoomStacked, TooManyDoors, PartOfHut, NotYourHouse, NoBed, NoCauldronOrTable, NoOtherChest,
    }
}
