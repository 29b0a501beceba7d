namespace VikingColonies.Core
{
    // A door's middle, the way it faces, its floor height and its height.
    public struct Doorway
    {
        public Doorway(Vec3 middle, Vec3 forward, float floorY, float height)
        {
            Middle = middle;
            Forward = forward;
            FloorY = floorY;
            Height = height;
        }

        public Vec3 Middle { get; }
        public Vec3 Forward { get; }
        public float FloorY { get; }
        public float Height { get; }
    }
}
