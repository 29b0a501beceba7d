using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// What a piece occupies, in its prefab root's own frame: the boxes of its solid colliders and
    /// the extents over them.
    /// </summary>
    internal sealed class PieceShape
    {
        /// <summary>
        /// A part reaching more than this from its centre on any axis is left out of the extents
        /// and of the boxes; a box collider is held to twice this on its full size, which is the
        /// same limit.
        /// </summary>
        private const float LargestPart = 10f;

        public Bounds Extents { get; private set; }

        /// <summary>
        /// The boxes of the active parts that are not too large, in the prefab's own frame. A mesh,
        /// sphere or capsule is reported as an axis-aligned box around its corners.
        /// </summary>
        public IEnumerable<WorldBox> ColliderBoxes()
        {
            // Boxes are given in the prefab's own frame, so a caller places them itself.
            foreach (var part in _wholeBoxes)
                yield return new WorldBox
                {
                    Center = part.Center,
                    Half = part.Size * 0.5f,
                    Rotation = part.Rotation,
                    Layer = part.Layer,
                };

            for (var i = 0; i < _wholeOtherCorners.Count; i++)
            {
                var points = _wholeOtherCorners[i];
                // Starting from the first corner rather than the origin keeps the origin out of
                // the box when the part sits away from it.
                var box = new Bounds(points[0], Vector3.zero);
                for (var c = 1; c < points.Length; c++)
                    box.Encapsulate(points[c]);
                // The box is axis-aligned in the prefab's frame, so its rotation is the identity
                // whatever the part's own rotation was.
                yield return new WorldBox { Center = box.center, Half = box.extents, Rotation = Quaternion.identity,
                                            Mesh = true, Layer = _wholeOtherLayers[i] };
            }
        }

        /// <summary>
        /// Whether the piece is one box and nothing else; then its centre, half size and turn in
        /// the prefab's own frame.
        /// </summary>
        public bool OneBox(out Vector3 offset, out Vector3 size, out Quaternion toLocal)
        {
            bool one = _wholeBoxes.Count == 1 && _wholeOtherCorners.Count == 0;
            LocalBox part = one ? _wholeBoxes[0] : default;
            offset = part.Center;
            size = part.Size * 0.5f;
            toLocal = one ? part.Rotation : Quaternion.identity;
            return one;
        }

        public static PieceShape Of(GameObject prefab)
        {
            // Keyed by name, so two prefabs sharing a name share the first one's shape.
            if (!s_cache.TryGetValue(prefab.name, out var shape))
                s_cache[prefab.name] = shape = new PieceShape(prefab);
            return shape;
        }

        /// <summary>A collider's box in the prefab root's own frame.</summary>
        private readonly List<LocalBox> _boxes = new();
        /// <summary>
        /// Parts that are not boxes are kept as their eight corners already carried into the root's
        /// frame.
        /// </summary>
        private readonly List<Vector3[]> _otherCorners = new();
        private readonly List<LocalBox> _wholeBoxes = new();
        private readonly List<Vector3[]> _wholeOtherCorners = new();
        /// <summary>
        /// Runs in step with _wholeOtherCorners: entry i of each belongs to the same part.
        /// </summary>
        private readonly List<int> _wholeOtherLayers = new();
        private PieceShape(GameObject prefab)
        {
            var root = prefab.transform;
            var first = true;
            var acrossParts = true;
            var outer = default(Bounds);      // every solid collider
            var acrossWhole = default(Bounds); // only the active colliders that are not too large

            // Inactive children are included here; whether they count is decided per part below.
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger) continue;
                // A part under a Rigidbody moves on its own, so it is no part of the footprint.
                if (collider.GetComponentInParent<Rigidbody>() != null) continue;

                // Carries points from the collider's frame into the root's, cancelling the root's
                // own position, rotation and scale.
                var toRoot = root.worldToLocalMatrix * collider.transform.localToWorldMatrix;
                var corners = LocalCorners(collider);
                // A collider that is not a box, mesh, sphere or capsule, or a mesh collider
                // without a mesh, adds nothing.
                if (corners == null) continue;
                for (var i = 0; i < corners.Length; i++)
                    corners[i] = toRoot.MultiplyPoint3x4(corners[i]);
                var rendered = ActiveUpTo(collider.transform, root);

                if (collider is BoxCollider box)
                {
                    // The size with the scale of every transform up to the root applied, and the
                    // rotation kept apart, so a box stays a box.
                    var s = toRoot.GetColumn(0).magnitude;
                    var y = toRoot.GetColumn(1).magnitude;
                    var z = toRoot.GetColumn(2).magnitude;
                    var info = new LocalBox
                    {
                        Center = toRoot.MultiplyPoint3x4(box.center),
                        Size = Vector3.Scale(new Vector3(s, y, z), box.size),
                        Rotation = Quaternion.Inverse(root.rotation) * collider.transform.rotation,
                        Layer = collider.gameObject.layer,
                    };
                    _boxes.Add(info);
                    // Size is the full width, so against twice LargestPart this is the same test
                    // SmallEnough makes on half-widths.
                    if (rendered && Mathf.Max(info.Size.x, info.Size.y, info.Size.z) <= 2f * LargestPart)
                        _wholeBoxes.Add(info);
                }
                else
                {
                    _otherCorners.Add(corners);
                    if (rendered && SmallEnough(corners))
                    {
                        _wholeOtherCorners.Add(corners);
                        _wholeOtherLayers.Add(collider.gameObject.layer);
                    }
                }

                // Every solid part widens the outer bounds, active or not, large or not.
                foreach (var corner in corners)
                {
                    if (first) outer = new Bounds(corner, Vector3.zero);
                    else outer.Encapsulate(corner);
                    first = false;
                }

                // Only active, not too large parts widen acrossWhole; this is the same test that
                // filled the whole lists above.
                if (IsWhole(collider, root, corners))
                    foreach (var corner in corners)
                    {
                        if (acrossParts) acrossWhole = new Bounds(corner, Vector3.zero);
                        else acrossWhole.Encapsulate(corner);
                        acrossParts = false;
                    }

            }
            // When no part qualifies, the extents fall back to every solid part rather than being
            // left empty.
            Extents = acrossParts ? outer : acrossWhole;
        }

        /// <summary>
        /// Whether a collider counts towards the piece's extents: it is active up to the root and
        /// not too large.
        /// </summary>
        private static bool IsWhole(Collider collider, Transform root, Vector3[] corners)
        {
            if (!ActiveUpTo(collider.transform, root)) return false;
            return SmallEnough(corners);
        }

        /// <summary>
        /// Whether every object from <paramref name="t"/> up to, but not including,
        /// <paramref name="root"/> is active.
        /// </summary>
        internal static bool ActiveUpTo(Transform t, Transform root)
        {
            // The root's own active flag is never checked, so an inactive prefab root still counts
            // as active.
            for (; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// Whether the box around the corners reaches no further than <see cref="LargestPart"/>
        /// from its centre on any axis.
        /// </summary>
        private static bool SmallEnough(Vector3[] corners)
        {
            // Expects at least one corner; LocalCorners always gives eight.
            var box = new Bounds(corners[0], Vector3.zero);
            for (var i = 1; i < corners.Length; i++) box.Encapsulate(corners[i]);
            return Mathf.Max(box.extents.x, box.extents.y, box.extents.z) <= LargestPart;
        }

        /// <summary>
        /// The eight corners of a collider's bounding box in its own frame, for a box, a mesh, a
        /// sphere or a capsule; null for anything else.
        /// </summary>
        private static Vector3[] LocalCorners(Collider collider)
        {
            Vector3 center, half;
            switch (collider)
            {
                case BoxCollider box:
                    center = box.center;
                    half = box.size * 0.5f;
                    break;
                // A mesh collider with no mesh falls to the default and is skipped.
                case MeshCollider mesh when mesh.sharedMesh != null:
                    center = mesh.sharedMesh.bounds.center;
                    half = mesh.sharedMesh.bounds.extents;
                    break;
                case SphereCollider sphere:
                    center = sphere.center;
                    half = Vector3.one * sphere.radius;
                    break;
                case CapsuleCollider capsule:
                    center = capsule.center;
                    half = Vector3.one * capsule.radius;
                    // A capsule is at least as long as its diameter, e.g. radius 0.5 and height
                    // 0.6 give 0.5 along its axis, not 0.3.
                    half[capsule.direction] = Mathf.Max(capsule.radius, capsule.height * 0.5f);
                    break;
                default:
                    return null;
            }

            var corners = new Vector3[8];
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, so the eight values of i give the
            // eight corners.
            for (var i = 0; i < 8; i++)
                corners[i] = center + new Vector3(
                    (i & 1) == 0 ? -half.x : half.x,
                    (i & 2) == 0 ? -half.y : half.y,
                    (i & 4) == 0 ? -half.z : half.z);
            return corners;
        }

        /// <summary>
        /// A piece's shape is measured once per prefab name and reused.
        /// </summary>
        private static readonly Dictionary<string, PieceShape> s_cache = new();

        private struct LocalBox
        {
            public Vector3 Center;
            public Vector3 Size;
            public Quaternion Rotation;
            public int Layer;
        }

        public struct WorldBox
        {
            public Vector3 Center;
            public Vector3 Half;
            public Quaternion Rotation;
            /// <summary>Filled from a mesh or a capsule, whose corners bound it as much as they can.</summary>
            public bool Mesh;
            public int Layer;
        }

        /// <summary>
        /// The piece's boxes placed at a given position and rotation in the world, slightly padded.
        /// </summary>
        public IEnumerable<WorldBox> SupportBoxesAt(Vector3 position, Quaternion rotation)
        {
            // Each box is widened by 0.15 on every side, 0.3 across in all.
            foreach (var part in _wholeBoxes)
                yield return new WorldBox
                {
                    Center = position + rotation * part.Center,
                    Half = part.Size * 0.5f + Vector3.one * 0.15f,
                    Rotation = rotation * part.Rotation,
                    Layer = part.Layer,
                };
            for (var i = 0; i < _wholeOtherCorners.Count; i++)
            {
                var points = _wholeOtherCorners[i];
                // The corners are turned first, then boxed in world axes, so the box can be larger
                // than the part once rotated.
                var box = new Bounds(position + rotation * points[0], Vector3.zero);
                for (var c = 1; c < points.Length; c++)
                    box.Encapsulate(position + rotation * points[c]);
                // Widened by 0.3 across, the same 0.15 per side as the box parts above.
                yield return new WorldBox { Center = box.center, Half = (box.size + Vector3.one * 0.3f) * 0.5f,
                                            Rotation = Quaternion.identity, Mesh = true, Layer = _wholeOtherLayers[i] };
            }
        }
    }
}
