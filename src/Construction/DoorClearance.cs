/*
 * Checks whether a door can be walked through. Obstacles finds solid objects in a box around the
 * doorway and names each one with its side and distance. Steps casts rays down a metre in front of
 * the door and a metre behind it, and reports how high the ground is against a level below the
 * doorway. DoorsOf gathers the doors of a site to check: hut door leaves for a house, otherwise
 * built plan pieces whose prefab has a Door.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
	/// <summary>
	/// Whether a front door can be walked through: what stands in a box around the open
	/// doorway, and how high the ground is a metre either side of it. The mask is read off the
	/// engine's own ignore table, once: everything the character layer collides with, bar the
	/// terrain.
	/// </summary>
	internal static class DoorClearance
	{
		private const float HalfWidth = 0.4f;
		private const float Reach = 2f;
		private const float Bottom = -0.6f;
		private const float Top = 0.7f;
		public const float HighStep = 0.4f;
		private static int s_mask;
		/// <summary>
		/// A shared buffer of 64. OverlapBoxNonAlloc fills at most that many, so any colliders past
		/// 64 go unreported.
		/// </summary>
		private static readonly Collider[] s_hits = new Collider[64];

		/// <summary>
		/// Everything solid inside the box around the doorway, each named once. Characters,
		/// the door itself and the hut it belongs to are not counted.
		/// </summary>
		public static List<string> Obstacles(Door door, ColonyBuilding hut)
		{
			List<string> found = new List<string>();
			if (door == null)
			{
				return found;
			}
			// A mask of 0 means it has not been built yet, so the layer scan runs only on the
			// first call.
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
				// Terrain is removed from the mask, so uneven ground is judged by Steps and not
				// listed as an obstacle.
				s_mask &= ~(1 << LayerMask.NameToLayer("terrain"));
			}
			Transform frame = door.transform;

			// The box runs from Bottom to Top around the door's height, HalfWidth to either
			// side and Reach in front and behind.
			Vector3 centre = frame.position + Vector3.up * ((Bottom + Top) / 2f);
			// Half extents are 0.4 by 0.65 by 2, around a centre 0.05 m above the door. The box
			// therefore spans 0.8 m across, from 0.6 m below to 0.7 m above the door position, and
			// 2 m in front and behind.
			Vector3 half = new Vector3(HalfWidth, (Top - Bottom) / 2f, Reach);
			int n = Physics.OverlapBoxNonAlloc(centre, half, s_hits, frame.rotation, s_mask, QueryTriggerInteraction.Ignore);
			HashSet<GameObject> named = new HashSet<GameObject>();
			for (int i = 0; i < n; i++)
			{
				Collider c = s_hits[i];
				// Parts of the door itself and anything belonging to a Character are skipped.
				if (c == null || c.transform.IsChildOf(frame) || c.GetComponentInParent<Character>() != null)
				{
					continue;
				}
				ZNetView view = c.GetComponentInParent<ZNetView>();
				// An object is grouped by its ZNetView owner, or else by its transform root.
				GameObject root = view != null ? view.gameObject : c.transform.root.gameObject;
				if (hut != null && root == hut.gameObject)
				{
					continue;
				}
				// Several colliders of one object give a single entry.
				if (named.Add(root))
				{
					// The signed distance of the closest point along the door's forward axis: zero
					// or above is reported as front, below zero as back.
					float across = Vector3.Dot(c.ClosestPoint(frame.position) - frame.position, frame.forward);
					found.Add(string.Format("{0} ({1} side, {2:0.0} m from the door)", Name(root, c), across >= 0 ? "front" : "back", Mathf.Abs(across)));
				}
			}
			return found;
		}

		/// <summary>
		/// Where the ground is a metre either side of the opening, measured from the bottom of
		/// the doorway less HighStep. The largest step either way is handed back in
		/// <paramref name="highest"/>; a side with nothing to stand on is written as "?".
		/// </summary>
		public static string Steps(Door door, out float highest)
		{
			highest = 0f;
			if (door == null)
			{
				return "";
			}
			Transform frame = door.transform;
			// floor is the door height less 1.0 m. The ray starts back at door height and reaches
			// 5 m down, so ground level with the doorway bottom reads +0.4, which is HighStep.
			float floor = frame.position.y + Bottom - HighStep;
			List<string> done = new List<string>();
			foreach (float sign in new[] { 1f, -1f })
			{
				Vector3 at = frame.position + frame.forward * sign;
				at.y = floor + 1f;
				if (!Physics.Raycast(at, Vector3.down, out RaycastHit hit, 5f, LayerMask.GetMask("terrain", "piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore))
				{
					// Nothing at all to stand on a metre either side of the opening.
					done.Add("?");
					continue;
				}
				float high = hit.point.y - floor;
				// Keeps whichever reading is larger in size and keeps its sign. If both rays miss,
				// highest stays 0.
				if (Mathf.Abs(high) > Mathf.Abs(highest))
				{
					highest = high;
				}
				// The sign is always shown, as in +0.4 or -0.2. With one miss, the result reads
				// like "+0.4 / ?".
				done.Add(string.Format("{0:+0.0;-0.0}", high));
			}
			return string.Join(" / ", done);
		}

		private static string Name(GameObject root, Collider hit)
		{
			// A Piece is named by its prefab. Anything else falls back to the collider name and
			// its layer when it has no prefab name.
			if (root.GetComponent<Piece>() != null)
			{
				return Utils.GetPrefabName(root);
			}
			string prefab = Utils.GetPrefabName(root);
			return string.IsNullOrEmpty(prefab) ? hit.name + " (" + LayerMask.LayerToName(hit.gameObject.layer) + ")" : prefab;
		}

		/// <summary>
		/// The doors of the site: on a house the leaves of its hut doors, otherwise the
		/// standing pieces of the plan that are doors.
		/// </summary>
		public static List<Door> DoorsOf(ConstructionModule site)
		{
			List<Door> list = new List<Door>();
			if (site == null)
			{
				return list;
			}
			if (site.IsHouse)
			{
				// Hut doors with no leaf are left out.
				return HutDoors.Of(site).Where((HutDoor way) => way.Leaf != null).Select((HutDoor way) => way.Leaf).ToList();
			}
			// Only valid planned pieces whose prefab has a Door and that stand built are listed;
			// one not found standing is skipped.
			foreach (PlannedPiece p in site.Plan.Where((PlannedPiece p) => p.IsValid))
			{
				GameObject prefab = PiecePlacer.Prefab(p.Prefab);
				if (prefab == null || prefab.GetComponent<Door>() == null)
				{
					continue;
				}
				Piece built = PiecePlacer.FindStanding(p);
				if (built != null)
				{
					list.Add(built.GetComponent<Door>());
				}
			}
			return list;
		}
	}
}
