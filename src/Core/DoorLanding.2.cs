using System;

namespace VikingColonies.Core
{
    // The stretch of ground built outside a door, so a settler has somewhere to
    // stand on the way in and out.
    //
    // It starts Overlap inside the edge of the hut's site, found by stepping out
    // from the door, and reaches Depth beyond that edge.
    public static class DoorLanding
    {
        public const float HalfWidth = 1.5f;
        public const float Depth = 3f;
        public const float Overlap = 0.5f;

        private const float MaxSearch = 20f;
        private const float SearchStep = 0.25f;

        public static Footprint For(Footprint site, Vec3 door, Vec3 outward)
        {
            // Flattened first so a tilted outward vector still gives a level landing.
            var direction = outward.Flat.Normalized;
            var edge = 0f;
            // Stops at MaxSearch even if the site never ends, so a bad footprint cannot loop
            // forever.
            while (edge < MaxSearch && site.Contains(door + direction * edge))
                edge += SearchStep;

            // Clamped to zero, so the landing never starts behind the door.
            var start = Math.Max(0f, edge - Overlap);
            var end = edge + Depth;
            var middle = door + direction * ((start + end) / 2f);
            // Yaw in degrees, measured from +Z towards +X.
            var yaw = (float)(Math.Atan2(direction.X, direction.Z) * 180.0 / Math.PI);
            // Kept at door height rather than ground height; the half length is half of the span
            // from start to end.
            return new Footprint(new Vec3(middle.X, door.Y, middle.Z), Quat.Yaw(yaw), HalfWidth, (end - start) / 2f);
        }
    }
}
