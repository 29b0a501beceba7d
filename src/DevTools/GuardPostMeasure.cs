/*
 * Checks a guard post's geometry, by gathering the vertices of the post's "vc_post_shield" and
 * "vc_post_base" children in the post's own space. From the shield's outermost vertices it takes
 * an angle against the pole's line. From the base's lowest vertex it takes the height above the
 * highest non-trigger collider found under the post. A post passes when the angle is at most
 * MostTurn and the gap lies between -MostUnder and MostOver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    internal static class GuardPostMeasure
    {
        /// <summary>
        /// Largest allowed shield angle, in degrees.
        /// </summary>
        public const float MostTurn = 3f;

        /// <summary>
        /// Largest allowed gap in metres with the base hovering above the surface.
        /// </summary>
        public const float MostOver = 0.03f;

        /// <summary>
        /// Largest allowed depth in metres with the base sunk into the surface.
        /// </summary>
        public const float MostUnder = 0.15f;

        public static bool Measure(Transform post, out string said)
        {
            float turn = Turn(post.Find("vc_post_shield"), post);
            float gap = Gap(post.Find("vc_post_base"), post);
            said = FormattableString.Invariant($"the base's lowest point {gap:0.00} m over what it stands on, the shield's rim turned {turn:0.0}° off the pole's line");
            // A missing part or missing ground yields NaN, and every NaN comparison is false. So
            // such a post always fails.
            return turn <= MostTurn && gap <= MostOver && gap >= -MostUnder;
        }

        private static List<Vector3> Points(Transform part, Transform space)
        {
            List<Vector3> points = new List<Vector3>();
            if (part == null) { return points; }
            // Inactive children are included. Each vertex goes from mesh space to world space and
            // then into the post's space.
            foreach (MeshFilter f in part.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) { continue; }
                foreach (Vector3 v in f.sharedMesh.vertices)
                {
                    points.Add(space.InverseTransformPoint(f.transform.TransformPoint(v)));
                }
            }
            return points;
        }

        private static float Turn(Transform shield, Transform post)
        {
            List<Vector3> all = Points(shield, post);
            // Fewer than eight vertices counts as no shield and returns NaN.
            if (all.Count < 8) { return float.NaN; }
            Vector3 middle = all.Aggregate(Vector3.zero, (Vector3 a, Vector3 p) => a + p) / all.Count;
            float most = all.Max(p => (p - middle).magnitude);
            // Keeps only vertices at 90% or more of the largest distance from the centroid, which
            // is the rim. Those are handed to ShapeAxes.Thinnest as x, y, z triples.
            float[] axis = ShapeAxes.Thinnest(all.Where(p => (p - middle).magnitude >= most * 0.9f).Select(p => new[] { p.x, p.y, p.z }).ToArray());
            // The angle comes from the axis's x against the absolute z, so the sign of the axis
            // doesn't matter. For example, an axis of (0.05, 0, 1) gives about 2.9°, which passes.
            return Mathf.Abs(Mathf.Atan2(axis[0], Mathf.Abs(axis[2])) * Mathf.Rad2Deg);
        }

        private static float Gap(Transform stone, Transform post)
        {
            List<Vector3> all = Points(stone, post);
            if (all.Count == 0) { return float.NaN; }
            // The vertex lowest in the post's local y is turned back into a world height.
            float lowest = post.TransformPoint(all.OrderBy(p => p.y).First()).y;
            float ground = float.NaN;
            // Casts from 1 m above the post's origin down 3 m. Triggers and the post's own
            // colliders are skipped. The highest remaining hit is kept as the ground.
            foreach (RaycastHit h in Physics.RaycastAll(post.position + Vector3.up * 1f, Vector3.down, 3f))
            {
                if (h.collider != null && !h.collider.isTrigger && !h.collider.transform.IsChildOf(post) && (float.IsNaN(ground) || h.point.y > ground))
                {
                    ground = h.point.y;
                }
            }
            // Positive means the base floats and negative means it is sunk. For example, 10.02
            // over 10.00 gives 0.02, which passes, while -0.20 fails.
            return lowest - ground;
        }
    }
}
