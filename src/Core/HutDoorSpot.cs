namespace VikingColonies.Core
{
    /// <summary>A way into a hut: where it is, the flat facing into the room, the door it is
    /// (-1: an open doorway), and whether it leads out of the house.</summary>
    public struct HutDoorSpot
    {
        public Vec3 At;
        public Vec3 Forward;
        public int Door;
        public bool LeadsOut;
    }
}
