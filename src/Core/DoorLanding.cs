/*
 * Builds the landing's footprint: it steps outward from the door until the site no longer contains
 * the point, then spans from Overlap inside that edge to Depth beyond it.
 */
namespace VikingColonies.Core
{
    using System;

    // The landing in front of a door: the stretch of ground outside a site a settler steps onto.
    public static class DoorLanding
    {
        public const float HalfWidth = 1.5f;
        public const float Depth = 3f;
        public const float Overlap = 0.5f;

        // Walked out from the door in quarter-metre steps until off the site (at most 20 m), the
        // landing starts Overlap back inside the site and reaches Depth beyond its edge, facing
        // outward.
        public static Footprint For(Footprint site, Vec3 door, Vec3 outward)
        {
            Vec3 way = outward.Flat.Normalized;
            float edge = 0f;
            // If the point never leaves the site, edge stops at 20.
            while (edge < 20f && site.Contains(door + way * edge))
            {
                edge += 0.25f;
            }

            // For a door 1.1 m inside, the first step outside is 1.25, so near is 0.75, far is
            // 4.25, the middle is 2.5 m out and half the length is 1.75. near is never below 0.
            float near = Math.Max(0f, edge - Overlap);
            float far = edge + Depth;
            Vec3 middle = door + way * ((near + far) / 2f);
            // Atan2(x, z) gives the same reading as WalkFacing.HeadingOf, north 0 and east 90. The
            // middle takes its height from the door.
            float yaw = (float)(Math.Atan2(way.X, way.Z) * 180.0 / Math.PI);
            return new Footprint(new Vec3(middle.X, door.Y, middle.Z), Quat.Yaw(yaw), HalfWidth, (far - near) / 2f);
        }
    }
}
