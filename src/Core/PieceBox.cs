/*
 * A box given by two Vec3 corners, Min and Max, stored exactly as passed.
 */
namespace VikingColonies.Core
{
    public struct PieceBox
    {
        public PieceBox(Vec3 min, Vec3 max)
        {
            Min = min;
            Max = max;
        }

        public Vec3 Min { get; }
        public Vec3 Max { get; }
    }
}
