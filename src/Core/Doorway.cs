/*
 * Holds a door opening's middle point, facing, floor height and opening height as values fixed at
 * construction.
 */
namespace VikingColonies.Core
{
    // A door's opening: its middle, the way it faces, the height of its floor and of the opening.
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
