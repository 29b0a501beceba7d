namespace VikingColonies.Core
{
    /// <summary>One edge of a room cell that leads out of the room: the cell (X, Z), the step
    /// across the edge (Dx, Dz), and the door it passes through (-1: an open gap).</summary>
    public struct RoomEdge
    {
        public int X;
        public int Z;
        public int Dx;
        public int Dz;
        public int Door;
    }
}
