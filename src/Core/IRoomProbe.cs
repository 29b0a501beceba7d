namespace VikingColonies.Core
{
    /// <summary>What a room search asks of the ground, cell by cell on the room's grid: whether a
    /// cell has floor, whether it is roofed, what lies across the edge to a neighbour (and which
    /// door, when it is a door), and whether that crossing is wide enough to pass.</summary>
    public interface IRoomProbe
    {
        bool Floor(int x, int z);
        bool Roofed(int x, int z);
        RoomStep Step(int x, int z, int dx, int dz, out int door);
        bool Wide(int x, int z, int dx, int dz);
    }
}
