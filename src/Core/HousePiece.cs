/*
 * A placed build piece's prefab, position, angles and creator, with yaw read from the angles.
 */
namespace VikingColonies.Core
{
    public struct HousePiece
    {
        public string Prefab;
        public Vec3 Position;
        public Vec3 Angles;
        public long Creator;

        // The yaw of the piece: the Y of its angles.
        public float Yaw => Angles.Y;
    }
}
