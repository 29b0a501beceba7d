// Stand-in for UnityEngine.Collider: a physics shape on a GameObject; Physics' queries answer from its shape.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public float contactOffset { get; set; } = 0.01f;

        public bool hasModifiableContacts { get; set; }

        public Rigidbody attachedRigidbody => gameObject?.GetComponentInParent<Rigidbody>(true);

        /// <summary>World-space box around the shape.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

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
        internal virtual Vector3 ClosestPointShape(Vector3 p) => transform.position;

        /// <summary>A sphere of the given radius (0 for a ray) swept from origin along the unit direction: where it first touches.</summary>
        internal virtual bool CastShape(Vector3 origin, Vector3 direction, float maxDistance, float radius,
            out float distance, out Vector3 point, out Vector3 normal)
        {
            return CastSphereAgainstSphere(transform.position, 0f, origin, direction, maxDistance, radius, out distance, out point, out normal);
        }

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
