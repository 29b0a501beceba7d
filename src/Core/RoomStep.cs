namespace VikingColonies.Core
{
    /// <summary>What lies between two cells of a room: open floor, a wall, or a door.</summary>
    public enum RoomStep
    {
        Open,
        Blocked,
        Door
    }
}
