namespace VikingColonies.Core
{
    /// <summary>A chest a settler could take things to: which building, where it stands, what kind, and whether it has room.</summary>
    public struct ChestRoom
    {
        public string BuildingId;
        public GroundPoint At;
        public bool IsTownHall;
        public bool IsStorehouse;
        public bool HasRoom;
    }
}
