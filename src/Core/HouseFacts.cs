namespace VikingColonies.Core
{
    /// <summary>What a room scan found at a spot where a house is to go, all that
    /// <see cref="HouseCheck"/> judges. For a status other than Found only the status, reason, cell
    /// count and ways in are filled.</summary>
    public sealed class HouseFacts
    {
        public RoomStatus Status;
        /// <summary>Why the room was not found, as the scan words it ("floor-tiles" ...).</summary>
        public string Why;
        public int Cells;
        public int WaysIn;
        public string TypeId;
        /// <summary>The chest the house is placed by faces a wall.</summary>
        public bool FacesWall;
        public bool StandFree;
        public int Beds;
        public int Chests;
        public bool Cauldron;
        public bool Table;
        public bool RoomTaken;
        public bool OverSite;
        public bool RoomStacked;
        public int DoorsPast;
        public bool PartOfHut;
        public bool BuiltMostOrOwns;
    }
}
