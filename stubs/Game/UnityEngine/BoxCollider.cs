// Stand-in for UnityEngine.BoxCollider: a box (center, size) in its transform's space.
using System;

namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var half = size * 0.5f;
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                    b.Encapsulate(transform.TransformPoint(center + corner));
                }
                return b;
            }
        }

        internal override Vector3 ClosestPointShape(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p) - center;
            var half = size * 0.5f;
            var clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return transform.TransformPoint(clamped + center);
        }

        internal override bool CastShape(Vector3 origin, Vector3 direction, float maxDistance, float radius,
            out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f; point = default; normal = default;
            var scale = transform.lossyScale;
            var o = transform.InverseTransformPoint(origin) - center;
            var d = transform.InverseTransformVector(direction);
            var half = size * 0.5f;
            // A swept sphere meets the box grown by its radius (corners taken square).
            var grow = new Vector3(radius / Safe(scale.x), radius / Safe(scale.y), radius / Safe(scale.z));
            half += grow;
            if (MathF.Abs(o.x) <= half.x && MathF.Abs(o.y) <= half.y && MathF.Abs(o.z) <= half.z) return false; // starts inside
            var tMin = float.NegativeInfinity;
            var tMax = float.PositiveInfinity;
            var axis = -1;
            var sign = 0f;
            for (var i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1E-12f)
                {
                    if (MathF.Abs(o[i]) > half[i]) return false;
                    continue;
                }
                var t1 = (-half[i] - o[i]) / d[i];
                var t2 = (half[i] - o[i]) / d[i];
                var s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin < 0f || tMin > maxDistance) return false;
            distance = tMin;
            var localNormal = Vector3.zero;
            localNormal[axis] = sign;
            normal = (transform.rotation * localNormal).normalized;
            point = origin + direction * tMin - normal * radius;
            return true;
        }

        private static float Safe(float s) => MathF.Abs(s) < 1E-6f ? 1f : MathF.Abs(s);
    }
}
