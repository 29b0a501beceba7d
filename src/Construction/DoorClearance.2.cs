/*
 * Checks a door for what would stop a villager. Obstacles sweeps an oriented box through the
 * doorway and names each distinct object it finds there. Steps samples the ground a metre to
 * either side of the door. DoorsOf gathers the standing doors of a construction plan to feed into
 * both. The character collision mask and the hit buffer are static, so they are built once and
 * shared by every call.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

// What stops a villager using a door: what stands in the doorway, and how high the ground
// steps on either side of it.
namespace VikingColonies.Construction
{
    internal static class DoorClearance
    {
        // half the doorway's width
        private const float HalfWidth = 0.4f;
        /// <summary>
        /// How far the checked box reaches along the door's forward axis, used as a half-extent so
        /// it spans this distance both in front of and behind the door.
        /// </summary>
        private const float Reach = 2f;
        // the doorway's span, relative to the door's position
        private const float Bottom = -0.6f;
        private const float Top = 0.7f;
        // the highest step still counted as passable
        public const float HighStep = 0.4f;

        // every layer a character collides with, bar the terrain
        private static int s_mask;
        /// <summary>
        /// Shared overlap buffer: a single query reports at most 64 colliders, and any beyond that
        /// are not seen.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[64];

        public static List<string> Obstacles(Door door, ColonyBuilding hut)
        {
            List<string> found = new List<string>();
            if ((UnityEngine.Object)door == null)
            {
                return found;
            }
            // A mask of 0 doubles as "not built yet"; it is read once from the physics collision
            // matrix and reused for every later door.
            if (s_mask == 0)
            {
                int character = LayerMask.NameToLayer("character");
                for (int l = 0; l < 32; l++)
                {
                    if (!Physics.GetIgnoreLayerCollision(character, l))
                    {
                        s_mask |= 1 << l;
                    }
                }
                s_mask &= ~(1 << LayerMask.NameToLayer("terrain"));
            }
            Transform t = door.transform;
            // The centre sits (Bottom+Top)/2 = 0.05 above the door, and with a half-height of 0.65
            // the box spans -0.6 to 0.7, exactly the doorway. Half-extents of 0.4 and Reach make
            // it 0.8 m wide and 4 m deep.
            Vector3 center = t.position + Vector3.up * ((Bottom + Top) * 0.5f);
            Vector3 size = new Vector3(HalfWidth, 0.65f, Reach);
            int count = Physics.OverlapBoxNonAlloc(center, size, s_hits, t.rotation, s_mask,
                QueryTriggerInteraction.Ignore);
            HashSet<GameObject> seen = new HashSet<GameObject>();
            for (int i = 0; i < count; i++)
            {
                Collider c = s_hits[i];
                // Parts of the door itself and anything belonging to a character are never counted
                // as obstacles.
                if ((UnityEngine.Object)c == null || c.transform.IsChildOf(t)
                    || c.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                ZNetView v = c.GetComponentInParent<ZNetView>();
                // Colliders are grouped by their networked object, or by their transform root when
                // there is none, so a piece with many colliders is reported once.
                GameObject root = (UnityEngine.Object)v != null ? v.gameObject : c.transform.root.gameObject;
                if ((UnityEngine.Object)hut != null && root == hut.gameObject || !seen.Add(root))
                {
                    continue;
                }
                // The signed distance along the door's forward axis to the collider's nearest
                // point picks the side: a nearest point 1.2 m behind gives -1.2, reported as back
                // side, 1.2 m.
                float along = Vector3.Dot(c.ClosestPoint(t.position) - t.position, t.forward);
                found.Add(string.Format("{0} ({1} side, {2:0.0} m from the door)", Name(root, c),
                    along >= 0f ? "front" : "back", Mathf.Abs(along)));
            }
            return found;
        }

        public static string Steps(Door door, out float highest)
        {
            highest = 0f;
            if ((UnityEngine.Object)door == null)
            {
                return "";
            }
            Transform t = door.transform;
            // The reference ground lies 1 m below the door's position (Bottom -0.6, less 0.4).
            // Each ray starts 1 m above that, at door height, and reaches 5 m down.
            float ground = t.position.y + Bottom - 0.4f;
            int mask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid");
            List<string> read = new List<string>();
            foreach (float side in new float[] { 1f, -1f })
            {
                // Side 1 samples one metre in front of the door, and side -1 one metre behind it.
                Vector3 above = t.position + t.forward * side;
                above.y = ground + 1f;
                RaycastHit hit;
                if (!Physics.Raycast(above, Vector3.down, out hit, 5f, mask, QueryTriggerInteraction.Ignore))
                {
                    // A miss reads "?" and leaves highest unchanged.
                    read.Add("?");
                    continue;
                }
                // With the door at y 10 the reference is 9.0, so a hit at 9.3 reads +0.3. Highest
                // keeps the signed reading of largest size, so -0.5 outranks +0.3.
                float height = hit.point.y - ground;
                if (Mathf.Abs(height) > Mathf.Abs(highest))
                {
                    highest = height;
                }
                read.Add(height.ToString("+0.0;-0.0"));
            }
            return string.Join(" / ", read.ToArray());
        }

        private static string Name(GameObject root, Collider hit)
        {
            if (root.GetComponent<Piece>() != null)
            {
                return Utils.GetPrefabName(root);
            }
            // Outside a piece, the prefab name is used if it is non-empty; otherwise the
            // collider's own name plus its layer.
            string named = Utils.GetPrefabName(root);
            return !string.IsNullOrEmpty(named) ? named : hit.name + " (" + LayerMask.LayerToName(
                hit.gameObject.layer) + ")";
        }

        // every standing door the plan places
        public static List<Door> DoorsOf(ConstructionModule site)
        {
            List<Door> doors = new List<Door>();
            if ((UnityEngine.Object)site == null)
            {
                return doors;
            }
            // Only pieces whose prefab carries a Door are looked up, and those not yet standing
            // are left out of the list.
            foreach (PlannedPiece piece in site.Plan.Where(p => p.IsValid))
            {
                GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                if ((UnityEngine.Object)prefab == null || prefab.GetComponent<Door>() == null)
                {
                    continue;
                }
                Piece standing = PiecePlacer.FindStanding(piece);
                if ((UnityEngine.Object)standing != null)
                {
                    doors.Add(standing.GetComponent<Door>());
                }
            }
            return doors;
        }
    }
}
