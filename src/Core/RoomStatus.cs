namespace VikingColonies.Core
{
    /// <summary>Where the search for a house's room stands.</summary>
    public enum RoomStatus
    {
        Unknown,
        Searching,
        Filling,
        Found,
        NoRoom,
        TooBig,
        Unsheltered
    }
}
