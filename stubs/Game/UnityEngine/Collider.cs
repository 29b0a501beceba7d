// Stand-in for UnityEngine.Collider: a physics shape on a GameObject; Physics' queries answer from its shape.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                Physics.Changed();
            }
        }

        private bool on = true;

        public bool isTrigger { get; set; }

        public float contactOffset { get; set; } = 0.01f;

        public bool hasModifiableContacts { get; set; }

        public Rigidbody attachedRigidbody => gameObject?.GetComponentInParent<Rigidbody>(true);

        /// <summary>The local box (center, size) of a box-shaped collider.</summary>
        internal virtual bool AsBox(out Vector3 boxCenter, out Vector3 boxSize)
        {
            boxCenter = default;
            boxSize = default;
            return false;
        }

        /// <summary>World-space box around the shape.</summary>
        public virtual Bounds bounds
        {
            get
            {
                // This stub ignores enabled and gives a zero-size box at the transform for any
                // shape without a box. Unity gives an empty bounds for a disabled collider and the
                // shape's true extent otherwise.
                if (!AsBox(out var center, out var size)) return new Bounds(transform.position, Vector3.zero);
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

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        /// <summary>The point of the shape nearest the given one (the point itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position) => ClosestPointShape(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!CastShape(ray.origin, ray.direction, maxDistance, 0f, out var distance, out var point, out var normal)) return false;
            hitInfo = new RaycastHit(this, point, normal, distance);
            return true;
        }

        /// <summary>Nearest point of the shape (the point itself when inside).</summary>
        internal virtual Vector3 ClosestPointShape(Vector3 p)
        {
            // A shape without a box answers with its transform position here. Unity returns the
            // nearest point on the actual sphere, capsule or convex mesh.
            if (!AsBox(out var center, out var size)) return transform.position;
            var local = transform.InverseTransformPoint(p) - center;
            var half = size * 0.5f;
            var clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return transform.TransformPoint(clamped + center);
        }

        /// <summary>A sphere of the given radius (0 for a ray) swept from origin along the unit direction: where it first touches.</summary>
        internal virtual bool CastShape(Vector3 origin, Vector3 direction, float maxDistance, float radius,
            out float distance, out Vector3 point, out Vector3 normal)
        {
            // Without a box, the shape is hit only as a single point at its transform position.
            // Unity's queries cast against the real geometry.
            if (!AsBox(out var center, out var size))
                return CastSphereAgainstSphere(transform.position, 0f, origin, direction, maxDistance, radius, out distance, out point, out normal);
            distance = 0f; point = default; normal = default;
            var scale = transform.lossyScale;
            var o = transform.InverseTransformPoint(origin) - center;
            var d = transform.InverseTransformVector(direction);
            var half = size * 0.5f;
            // A swept sphere meets the box grown by its radius (corners taken square).
            half += new Vector3(radius / Safe(scale.x), radius / Safe(scale.y), radius / Safe(scale.z));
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

        /// <summary>Whether a sphere at center with radius touches the shape.</summary>
        internal bool TouchesSphere(Vector3 center, float radius)
        {
            var closest = ClosestPointShape(center);
            return (closest - center).sqrMagnitude <= radius * radius;
        }

        internal static bool CastSphereAgainstSphere(Vector3 center, float sphereRadius, Vector3 origin, Vector3 direction, float maxDistance, float radius,
            out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f; point = default; normal = default;
            var r = sphereRadius + radius;
            var oc = origin - center;
            var c = oc.sqrMagnitude - r * r;
            if (c <= 0f) return false; // starts inside
            var b = Vector3.Dot(oc, direction);
            var h = b * b - c;
            if (h < 0f) return false;
            var t = -b - MathF.Sqrt(h);
            if (t < 0f || t > maxDistance) return false;
            distance = t;
            var at = origin + direction * t;
            normal = (at - center).normalized;
            point = at - normal * radius;
            return true;
        }
    }
}
