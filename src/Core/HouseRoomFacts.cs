namespace VikingColonies.Core
{
    /// <summary>What a house's room holds, as counted for its levels: its area, beds, chests,
    /// stations, whether it has a table, and its comfort (-1 until it could be read).</summary>
    public sealed class HouseRoomFacts
    {
        public int Area;
        public int Beds;
        public int Chests;
        public string[] Stations;
        public bool Table;
        public int Comfort;
    }
}
