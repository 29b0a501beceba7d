// Stand-in for UnityEngine.CapsuleCollider: a capsule (center, radius, height, direction 0=X 1=Y 2=Z) in its transform's space.
using System;

namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public int direction { get; set; } = 1;

        /// <summary>World segment ends and radius of the capsule.</summary>
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Shape(transform, center, radius, height, direction, out a, out b, out r);
        }

        internal static void Shape(Transform t, Vector3 center, float radius, float height, int direction, out Vector3 a, out Vector3 b, out float r)
        {
            var s = t.lossyScale;
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            var axisScale = MathF.Abs(s[direction]);
            var other = direction == 0 ? MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))
                : direction == 2 ? MathF.Max(MathF.Abs(s.x), MathF.Abs(s.y))
                : MathF.Max(MathF.Abs(s.x), MathF.Abs(s.z));
            r = radius * other;
            var half = MathF.Max(height * axisScale * 0.5f, r) - r;
            var c = t.TransformPoint(center);
            var dir = (t.rotation * axis).normalized;
            a = c - dir * half;
            b = c + dir * half;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out var r);
                var bounds = new Bounds(a, new Vector3(r, r, r) * 2f);
                bounds.Encapsulate(new Bounds(b, new Vector3(r, r, r) * 2f));
                return bounds;
            }
        }

        internal override Vector3 ClosestPointShape(Vector3 p)
        {
            Segment(out var a, out var b, out var r);
            return ClosestOnCapsule(a, b, r, p);
        }

        internal static Vector3 ClosestOnCapsule(Vector3 a, Vector3 b, float r, Vector3 p)
        {
            var onSegment = ClosestOnSegment(a, b, p);
            var d = p - onSegment;
            return d.sqrMagnitude <= r * r ? p : onSegment + d.normalized * r;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            var len = ab.sqrMagnitude;
            if (len < 1E-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        internal override bool CastShape(Vector3 origin, Vector3 direction, float maxDistance, float castRadius,
            out float distance, out Vector3 point, out Vector3 normal)
        {
            Segment(out var a, out var b, out var r);
            return CastCapsule(a, b, r, origin, direction, maxDistance, castRadius, out distance, out point, out normal);
        }

        internal static bool CastCapsule(Vector3 a, Vector3 b, float capsuleRadius, Vector3 origin, Vector3 dir, float maxDistance, float castRadius,
            out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f; point = default; normal = default;
            var r = capsuleRadius + castRadius;
            if ((ClosestOnSegment(a, b, origin) - origin).sqrMagnitude <= r * r) return false; // starts inside
            var ba = b - a;
            var oa = origin - a;
            var baba = Vector3.Dot(ba, ba);
            var bard = Vector3.Dot(ba, dir);
            var baoa = Vector3.Dot(ba, oa);
            var rdoa = Vector3.Dot(dir, oa);
            var oaoa = Vector3.Dot(oa, oa);
            var t = -1f;
            var qa = baba - bard * bard;
            if (baba > 1E-12f && qa > 1E-12f)
            {
                var qb = baba * rdoa - baoa * bard;
                var qc = baba * oaoa - baoa * baoa - r * r * baba;
                var h = qb * qb - qa * qc;
                if (h >= 0f)
                {
                    var tc = (-qb - MathF.Sqrt(h)) / qa;
                    var y = baoa + tc * bard;
                    if (y > 0f && y < baba) t = tc;
                }
            }
            if (t < 0f)
            {
                var best = float.MaxValue;
                foreach (var cap in new[] { a, b })
                {
                    if (CastSphereAgainstSphere(cap, capsuleRadius, origin, dir, maxDistance, castRadius, out var d, out _, out _) && d < best) best = d;
                }
                if (best == float.MaxValue) return false;
                t = best;
            }
            if (t < 0f || t > maxDistance) return false;
            distance = t;
            var at = origin + dir * t;
            normal = (at - ClosestOnSegment(a, b, at)).normalized;
            point = at - normal * castRadius;
            return true;
        }
    }
}
