// The engine stand-in's own ground (no Unity type): the world's terrain as a collider, flat at height 0 or at the
// height Physics.GroundHeight gives for (x, z). Rays and sweeps hit it from above.
using System;

namespace UnityEngine
{
    internal sealed class GroundCollider : Collider
    {
        internal static float HeightAt(float x, float z) => Physics.GroundHeight != null ? Physics.GroundHeight(x, z) : 0f;

        public override Bounds bounds => new Bounds(new Vector3(0f, -500f, 0f), new Vector3(1E+06f, 1000f, 1E+06f));

        internal override Vector3 ClosestPointShape(Vector3 p)
        {
            var h = HeightAt(p.x, p.z);
            return p.y <= h ? p : new Vector3(p.x, h, p.z);
        }

        internal Vector3 NormalAt(float x, float z)
        {
            if (Physics.GroundHeight == null) return Vector3.up;
            const float e = 0.25f;
            var dx = HeightAt(x + e, z) - HeightAt(x - e, z);
            var dz = HeightAt(x, z + e) - HeightAt(x, z - e);
            return new Vector3(-dx, 2f * e, -dz).normalized;
        }

        internal override bool CastShape(Vector3 origin, Vector3 direction, float maxDistance, float radius,
            out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f; point = default; normal = default;
            // The swept sphere's lowest point travels along origin - radius.
            var start = origin - new Vector3(0f, radius, 0f);
            float Above(Vector3 p) => p.y - HeightAt(p.x, p.z);
            if (Above(start) < 0f) return false; // starts under the ground
            var limit = float.IsInfinity(maxDistance) || maxDistance > 100000f ? 100000f : maxDistance;
            float hitT;
            if (Physics.GroundHeight == null)
            {
                if (direction.y >= 0f) return false;
                hitT = -start.y / direction.y;
                if (hitT > limit) return false;
            }
            else
            {
                // March along the ray (up to 2 km), then bisect the step that crosses the ground.
                limit = MathF.Min(limit, 2000f);
                var step = 0.5f;
                var prev = 0f;
                hitT = -1f;
                for (var t = step; ; t += step)
                {
                    if (t > limit) t = limit;
                    if (Above(start + direction * t) <= 0f)
                    {
                        float lo = prev, hi = t;
                        for (var i = 0; i < 24; i++)
                        {
                            var mid = (lo + hi) * 0.5f;
                            if (Above(start + direction * mid) <= 0f) hi = mid;
                            else lo = mid;
                        }
                        hitT = hi;
                        break;
                    }
                    if (t >= limit) break;
                    prev = t;
                    if (t > 200f) step = 2f;
                }
                if (hitT < 0f) return false;
            }
            distance = hitT;
            var at = start + direction * hitT;
            point = new Vector3(at.x, HeightAt(at.x, at.z), at.z);
            normal = NormalAt(at.x, at.z);
            return true;
        }
    }
}
