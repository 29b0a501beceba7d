// Stand-in for UnityEngine.SphereCollider: a sphere (center, radius) in its transform's space.
using System;

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        internal float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
            }
        }

        public override Bounds bounds
        {
            get
            {
                var r = WorldRadius;
                return new Bounds(WorldCenter, new Vector3(r, r, r) * 2f);
            }
        }

        internal override Vector3 ClosestPointShape(Vector3 p)
        {
            var c = WorldCenter;
            var r = WorldRadius;
            var d = p - c;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }

        internal override bool CastShape(Vector3 origin, Vector3 direction, float maxDistance, float castRadius,
            out float distance, out Vector3 point, out Vector3 normal) =>
            CastSphereAgainstSphere(WorldCenter, WorldRadius, origin, direction, maxDistance, castRadius, out distance, out point, out normal);
    }
}
