/*
 * Finds a place where an arriving citizen can appear. Core.ArrivalSpot.StandAt searches around the
 * walkable point, testing each candidate with HasRoom for a clear capsule and with StandHeight for
 * dry, uncovered ground. Without a ZoneSystem both checks are skipped and the point is used as it
 * is.
 */
using UnityEngine;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// Where an arriving citizen can stand: on dry ground, with room for its body.
    /// </summary>
    internal static class ArrivalStand
    {
        /// <summary>
        /// Built on first use; zero means the mask has not been made yet.
        /// </summary>
        private static int s_roomMask;

        /// <summary>A spot by the walkable point with room and dry ground to stand on, or null where there is none; the point itself where there is no terrain.</summary>
        internal static Vector3? At(Vector3 walkable)
        {
            if (ZoneSystem.instance == null) return walkable; // No terrain to be out of.
            var spot = Core.ArrivalSpot.StandAt(new Core.GroundPoint(walkable.x, walkable.z), walkable.y, (p, y) => HasRoom(new Vector3(p.X, y, p.Z)), p => StandHeight(p), out var point, out var height);
            return spot ? (Vector3?)new Vector3(point.X, height, point.Z) : null;
        }

        /// <summary>Room for a body's capsule at the spot, against pieces, static geometry and vehicles.</summary>
        internal static bool HasRoom(Vector3 spot)
        {
            if (s_roomMask == 0)
                s_roomMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "vehicle");
            // The capsule's ends sit 0.5 and 1.6 m above the spot with a 0.4 m radius, so it spans
            // about 0.1 to 2.0 m and the floor itself is not tested. Triggers are ignored.
            return !Physics.CheckCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * 1.6f, 0.4f, s_roomMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Whether a point is within half a metre of the height a body stands at there.</summary>
        internal static bool OnTheGround(Vector3 point)
        {
            if (ZoneSystem.instance == null) return true;
            var height = StandHeight(new Core.GroundPoint(point.x, point.z));
            return height.HasValue && Mathf.Abs(point.y - height.Value) < 0.5f;
        }

        /// <summary>The ground's height at a point, or null where something solid stands over the ground there or the ground is at the water's edge.</summary>
        private static float? StandHeight(Core.GroundPoint p)
        {
            var ground = new Vector3(p.X, 0, p.Z);
            var height = ZoneSystem.instance.GetGroundHeight(ground);
            // Ground at 30.0 under a solid height of 30.5 is rejected as covered, and ground no
            // more than 0.3 m above the water level is rejected as shore.
            if (ZoneSystem.instance.GetSolidHeight(ground) - height > 0.3f || height <= ZoneSystem.instance.m_waterLevel + 0.3f) return null;
            return height;
        }
    }
}
