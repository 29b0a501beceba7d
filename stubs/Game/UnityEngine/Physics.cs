// Stand-in for UnityEngine.Physics: ray casts, sweeps and overlap tests answered from the live colliders' shapes and
// from the ground (flat at 0, or Physics.GroundHeight). No simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        private static readonly List<Collider> colliders = new List<Collider>();
        private static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();
        private static readonly bool[,] ignoredLayers = new bool[32, 32];
        private static GameObject ground;

        /// <summary>The host's hook: ground height at (x, z); null means flat ground at height 0.</summary>
        public static Func<float, float, float> GroundHeight;

        /// <summary>The host's hook: whether the ground answers queries at all.</summary>
        public static bool GroundEnabled = true;

        /// <summary>The GameObject holding the ground collider (layer "terrain"), made when first asked for.</summary>
        public static GameObject Ground
        {
            get
            {
                if (ground == null)
                {
                    ground = new GameObject("Terrain");
                    ground.layer = Math.Max(0, LayerMask.NameToLayer("terrain"));
                    ground.AddComponent<GroundCollider>();
                }
                return ground;
            }
        }

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool queriesHitTriggers { get; set; } = true;

        public static bool queriesHitBackfaces { get; set; }

        public static bool autoSyncTransforms { get; set; }

        public static bool autoSimulation { get; set; } = true;

        internal static void Register(Collider collider)
        {
            colliders.Add(collider);
            Changes++;
        }

        /// <summary>Goes up each time a collider is made, gone, switched on or off, or moved (not one on a body that moves
        /// on its own, under a Rigidbody): what is read from the colliders is read again after it.</summary>
        internal static int Changes { get; private set; }

        internal static void Changed() => Changes++;

        /// <summary>The transform moved, or its object was switched on or off or is gone: a change when a collider stands
        /// on it or below it and no Rigidbody above carries it.</summary>
        internal static void Touched(Transform t)
        {
            if (colliders.Count > 0 && t.gameObject != null && t.gameObject.GetComponentInParent<Rigidbody>(true) == null && Holds(t)) Changes++;
        }

        private static bool Holds(Transform t)
        {
            foreach (var c in t.gameObject.components)
                if (c is Collider) return true;
            foreach (var child in t.children)
                if (Holds(child)) return true;
            return false;
        }

        /// <summary>The live colliders, for the walking map the game's Pathfinding builds from them.</summary>
        internal static List<Collider> Registered()
        {
            colliders.RemoveAll(c => c.destroyed);
            return colliders;
        }

        /// <summary>
        /// Does nothing in this stub, while Unity pushes pending Transform changes into its physics
        /// scene here.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// Advances nothing in this stub, while Unity steps its simulation by the given time, so no
        /// body moves and no contact message comes from this call.
        /// </summary>
        public static void Simulate(float step) { }

        // ---- Ignoring ----

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore)
            {
                ignoredPairs.Add((collider1, collider2));
                ignoredPairs.Add((collider2, collider1));
            }
            else
            {
                ignoredPairs.Remove((collider1, collider2));
                ignoredPairs.Remove((collider2, collider1));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignoredPairs.Contains((collider1, collider2));

        public static void IgnoreLayerCollision(int layer1, int layer2) => IgnoreLayerCollision(layer1, layer2, true);

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
        {
            ignoredLayers[layer1, layer2] = ignore;
            ignoredLayers[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1, layer2];

        // ---- Candidates ----

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            if (GroundEnabled) _ = Ground;
            colliders.RemoveAll(c => c.destroyed);
            var hitTriggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            foreach (var c in colliders)
            {
                if (!c.enabled || c.gameObject == null || c.gameObject.building || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !hitTriggers) continue;
                if (c is GroundCollider && !GroundEnabled) continue;
                list.Add(c);
            }
            return list;
        }

        // ---- Rays and sweeps ----

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return hits;
            foreach (var c in Candidates(layerMask, query))
                if (c.CastShape(origin, dir, maxDistance, radius, out var distance, out var point, out var normal))
                    hits.Add(new RaycastHit(c, point, normal, distance));
            // Hits come back nearest first, so RaycastAll, SphereCastAll and the NonAlloc forms
            // list them by distance, and a results array that is too small keeps the nearest ones;
            // Unity gives no order for these.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static List<RaycastHit> CapsuleSweep(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // Spheres along the capsule's segment, each swept; the nearest hit per collider counts.
            var best = new Dictionary<Collider, RaycastHit>();
            // Only five spheres are swept, unlike Unity's exact capsule sweep: on a segment 4 long
            // with radius 0.25 the sample centres sit 1 apart, leaving gaps of 0.5 between spheres
            // where a thin collider can slip through unhit.
            const int samples = 5;
            for (var i = 0; i < samples; i++)
            {
                var p = Vector3.Lerp(point1, point2, i / (float)(samples - 1));
                foreach (var hit in Cast(p, direction, radius, maxDistance, layerMask, query))
                    if (!best.TryGetValue(hit.collider, out var old) || hit.distance < old.distance) best[hit.collider] = hit;
            }
            var list = new List<RaycastHit>(best.Values);
            list.Sort((a, b) => a.distance.CompareTo(b.distance));
            return list;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            var n = Math.Min(hits.Count, results.Length);
            for (var i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        /// <summary>
        /// Sweeps a sphere with the largest half extent as its radius and ignores orientation,
        /// unlike Unity, which sweeps the oriented box; halfExtents (1, 0.1, 0.1) sweep a sphere of
        /// radius 1, so hits come earlier and wider than Unity's.
        /// </summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(center, direction, MathF.Max(halfExtents.x, MathF.Max(halfExtents.y, halfExtents.z)), maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        // ---- Overlaps ----

        private static List<Collider> Overlapping(Func<Collider, bool> touches, int layerMask, QueryTriggerInteraction query)
        {
            var list = new List<Collider>();
            foreach (var c in Candidates(layerMask, query))
                if (touches(c)) list.Add(c);
            return list;
        }

        private static int Fill(List<Collider> found, Collider[] results)
        {
            var n = Math.Min(found.Count, results.Length);
            for (var i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        private static bool TouchesCapsule(Collider c, Vector3 p0, Vector3 p1, float radius)
        {
            if (c is SphereCollider s)
            {
                var center = s.WorldCenter;
                var r = s.WorldRadius + radius;
                return (CapsuleCollider.ClosestOnSegment(p0, p1, center) - center).sqrMagnitude <= r * r;
            }
            // Spheres sampled along the segment stand in for Unity's exact capsule test: a segment
            // 20 long with radius 0.5 gives 20 / 0.5 + 2 = 42, clamped to 16 samples 1.33 apart,
            // wider than the diameter of 1, so a thin collider between samples is missed.
            var samples = Math.Max(2, Math.Min(16, (int)((p1 - p0).magnitude / MathF.Max(0.05f, radius)) + 2));
            for (var i = 0; i < samples; i++)
                if (c.TouchesSphere(Vector3.Lerp(p0, p1, i / (float)(samples - 1)), radius)) return true;
            return false;
        }

        private static bool TouchesBox(Collider c, Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            var inv = Quaternion.Inverse(orientation);
            Vector3 ClosestInBox(Vector3 p)
            {
                var local = inv * (p - center);
                local = new Vector3(Mathf.Clamp(local.x, -halfExtents.x, halfExtents.x), Mathf.Clamp(local.y, -halfExtents.y, halfExtents.y),
                    Mathf.Clamp(local.z, -halfExtents.z, halfExtents.z));
                return center + orientation * local;
            }
            switch (c)
            {
                case SphereCollider s:
                {
                    var sc = s.WorldCenter;
                    var r = s.WorldRadius;
                    return (ClosestInBox(sc) - sc).sqrMagnitude <= r * r;
                }
                case CapsuleCollider cap:
                {
                    cap.Segment(out var a, out var b, out var r);
                    // Nine points along the other capsule's segment stand in for Unity's exact
                    // capsule-versus-box test.
                    for (var i = 0; i <= 8; i++)
                    {
                        var p = Vector3.Lerp(a, b, i / 8f);
                        if ((ClosestInBox(p) - p).sqrMagnitude <= r * r) return true;
                    }
                    return false;
                }
                case Collider box when box.AsBox(out var boxCenter, out var boxSize):
                {
                    var t = box.transform;
                    var s = t.lossyScale;
                    var boxHalf = Vector3.Scale(boxSize * 0.5f, new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z)));
                    return BoxesOverlap(center, halfExtents, orientation, t.TransformPoint(boxCenter), boxHalf, t.rotation);
                }
                case GroundCollider ground:
                {
                    // Only the box's 8 corners and its centre are compared with the ground height,
                    // so a bump rising into a face between them is missed, unlike Unity's exact
                    // test against terrain.
                    for (var i = 0; i < 9; i++)
                    {
                        var corner = i == 8 ? Vector3.zero : new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x,
                            (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                        var p = center + orientation * corner;
                        if (p.y <= GroundCollider.HeightAt(p.x, p.z)) return true;
                    }
                    return false;
                }
                default:
                {
                    // Any other shape is tested by its axis-aligned bounds, which can report an
                    // overlap near a rotated or mesh shape's empty corners where Unity's exact
                    // test would not.
                    var b = c.bounds;
                    return BoxesOverlap(center, halfExtents, orientation, b.center, b.extents, Quaternion.identity);
                }
            }
        }

        /// <summary>Separating-axis test of two oriented boxes.</summary>
        private static bool BoxesOverlap(Vector3 ca, Vector3 ha, Quaternion ra, Vector3 cb, Vector3 hb, Quaternion rb)
        {
            var axesA = new[] { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            var axesB = new[] { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            var d = cb - ca;
            bool Separated(Vector3 axis)
            {
                if (axis.sqrMagnitude < 1E-10f) return false;
                axis = axis.normalized;
                var pa = ha.x * MathF.Abs(Vector3.Dot(axesA[0], axis)) + ha.y * MathF.Abs(Vector3.Dot(axesA[1], axis)) + ha.z * MathF.Abs(Vector3.Dot(axesA[2], axis));
                var pb = hb.x * MathF.Abs(Vector3.Dot(axesB[0], axis)) + hb.y * MathF.Abs(Vector3.Dot(axesB[1], axis)) + hb.z * MathF.Abs(Vector3.Dot(axesB[2], axis));
                return MathF.Abs(Vector3.Dot(d, axis)) > pa + pb;
            }
            foreach (var a in axesA) if (Separated(a)) return false;
            foreach (var b in axesB) if (Separated(b)) return false;
            foreach (var a in axesA)
                foreach (var b in axesB)
                    if (Separated(Vector3.Cross(a, b))) return false;
            return true;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(c => c.TouchesSphere(position, radius), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlapping(c => c.TouchesSphere(position, radius), layerMask, queryTriggerInteraction), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(c => c.TouchesSphere(position, radius), layerMask, queryTriggerInteraction).Count > 0;

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(c => TouchesCapsule(c, point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlapping(c => TouchesCapsule(c, point0, point1, radius), layerMask, queryTriggerInteraction), results);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(c => TouchesCapsule(c, start, end, radius), layerMask, queryTriggerInteraction).Count > 0;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(c => TouchesBox(c, center, halfExtents, orientation), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) =>
            OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlapping(c => TouchesBox(c, center, halfExtents, orientation), mask, queryTriggerInteraction), results);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents) => CheckBox(center, halfExtents, Quaternion.identity);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(c => TouchesBox(c, center, halfExtents, orientation), layermask, queryTriggerInteraction).Count > 0;

        /// <summary>
        /// Ignores position and rotation and uses the collider where it stands, unlike Unity, which
        /// places the collider at the given pose for this query.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) => collider.ClosestPoint(point);
    }
}
