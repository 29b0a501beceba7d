/*
 * Reduces any object with solid colliders to a trunk segment and a radius that a woodcutter can
 * aim at. TryGet turns the local shape of the largest child collider into world-space endpoints
 * and a thickness. TrunkRadius instead probes every collider with a ray at one height. Both skip
 * triggers and disabled colliders.
 */
using UnityEngine;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// A harvestable's shape as the lumber job sees it: a trunk centreline in world space
    /// plus a rough thickness.
    ///
    /// Nothing here knows what a "tree" is, so every target with a collider goes through
    /// the same path - there is no prefab name list to keep in sync with game content.
    /// </summary>
    internal static class ChopShape
    {
        public const float DefaultTrunkRadius = 0.4f;

        /// <summary>
        /// The target's centreline: the segment through the middle of its largest solid,
        /// enabled collider.
        /// </summary>
        public static bool TryGet(GameObject target, out Vector3 a, out Vector3 b, out float radius)
        {
            // A false return leaves both endpoints at the pivot with zero radius.
            a = b = target.transform.position;
            radius = 0f;

            Collider best = null;
            var bestVolume = 0f;
            foreach (var collider in target.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger || !collider.enabled) continue;
                var size = collider.bounds.size;
                // Colliders are ranked by the squared diagonal of their world bounds, and only a
                // strictly larger value replaces the pick, so on a tie the first one found stays.
                var volume = size.sqrMagnitude;
                if (volume <= bestVolume) continue;
                best = collider;
                bestVolume = volume;
            }
            if (best == null) return false;

            var t = best.transform;

            Vector3 centre, extent;
            switch (best)
            {
                case CapsuleCollider capsule:
                {
                    var direction = Axis(capsule.direction);
                    // The endpoints sit at the centres of the end caps: a height of 4 and a radius
                    // of 0.5 give 1.5 on either side of the centre.
                    var halfSpan = Mathf.Max(0f, capsule.height * 0.5f - capsule.radius);
                    a = t.TransformPoint(capsule.center - direction * halfSpan);
                    b = t.TransformPoint(capsule.center + direction * halfSpan);
                    radius = t.TransformVector(Axis((capsule.direction + 1) % 3) * capsule.radius).magnitude;
                    return true;
                }

                case BoxCollider box:
                    centre = box.center;
                    extent = box.size;
                    break;

                case MeshCollider mesh when mesh.sharedMesh != null:
                    centre = mesh.sharedMesh.bounds.center;
                    extent = mesh.sharedMesh.bounds.size;
                    break;

                // Spheres, other collider types and a mesh collider without a mesh report no
                // shape.
                default:
                    return false;
            }

            // The box's longest side, running from end to end.
            var axis =
                extent.x >= extent.y && extent.x >= extent.z ? 0 :
                extent.y >= extent.z ? 1 : 2;

            // Ties favour x, then y. A box sized (0.5, 6, 0.8) picks y, which puts the endpoints 3
            // on either side of its centre.
            var half = Axis(axis) * (extent[axis] * 0.5f);
            a = t.TransformPoint(centre - half);
            b = t.TransformPoint(centre + half);

            var ortho1 = (axis + 1) % 3;
            var ortho2 = (axis + 2) % 3;
            var r1 = t.TransformVector(Axis(ortho1) * (extent[ortho1] * 0.5f)).magnitude;
            var r2 = t.TransformVector(Axis(ortho2) * (extent[ortho2] * 0.5f)).magnitude;
            // For that box the half-widths are 0.4 along z and 0.25 along x, so at unit scale the
            // radius is 0.4.
            radius = Mathf.Max(r1, r2);
            return true;
        }

        /// <summary>The trunk's thickness at height: how far out it bulges there.</summary>
        public static float TrunkRadius(GameObject target, Vector3 trunk, Vector3 from, float height)
        {
            // Only the horizontal bearing counts. When the two points are under 0.1 m apart
            // horizontally, the probe comes in along world forward.
            var dir = from - trunk;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            dir.Normalize();

            // The 3 m limit stops the ray at the centreline, and the nearest hit over all
            // colliders wins: a first hit at 2.6 m gives 0.4, clamped to 0.1–2 m.
            var ray = new Ray(trunk + dir * 3f + Vector3.up * height, -dir);
            var nearest = float.MaxValue;
            foreach (var collider in target.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger || !collider.enabled) continue;
                if (!collider.Raycast(ray, out var hit, 3f)) continue;
                if (hit.distance < nearest) nearest = hit.distance;
            }
            // The ray starts 3 m out from the centreline, so what is left of those 3 m
            // after the first hit is the radius rather than the distance.
            return nearest == float.MaxValue
                ? DefaultTrunkRadius
                : Mathf.Clamp(3f - nearest, 0.1f, 2f);
        }

        /// <summary>
        /// Maps 0 to x, 1 to y and anything else to z, the index order Unity uses for capsule
        /// directions.
        /// </summary>
        private static Vector3 Axis(int index) =>
            index == 1 ? Vector3.up :
            index == 0 ? Vector3.right :
            Vector3.forward;
    }
}
