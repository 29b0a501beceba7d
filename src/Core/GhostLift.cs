/*
 * Lifts a preview position by an offset without stacking lifts. If the position passed in is the
 * one last returned, the stored base is lifted again instead.
 */
namespace VikingColonies.Core
{
    public sealed class GhostLift
    {
        private Vec3 _base;

        private Vec3 _lifted;

        private bool _have;

        public Vec3 Lift(Vec3 position, float offset)
        {
            Vec3 start = _have && Vec3.Distance(position, _lifted) < 0.0005f ? _base : position;
            _base = start;
            _lifted = new Vec3(start.X, start.Y + offset, start.Z);
            _have = true;
            return _lifted;
        }

        public void Forget() => _have = false;
    }
}
