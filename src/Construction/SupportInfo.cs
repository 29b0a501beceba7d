/*
 * Writes plain diagnostic lines about the support of the placed piece nearest a spot, giving
 * positions in a hut's local frame. It reads private WearNTear fields through Harmony reflection,
 * uses SupportProbe for the piece's current and needed support, and lists its enabled solid
 * colliders. It then repeats the game's overlap test for each support box and lists what each box
 * hits, followed by what the game's own lists say hold the piece.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VikingColonies.Construction
{
	// The support half of 'why floats': the piece standing nearest a spot, its support against
	// what it needs, its colliders, the game's support boxes and what those boxes find.
	internal static class SupportInfo
	{
		private static readonly FieldInfo BoundsField =
			AccessTools.Field(typeof(WearNTear), "m_bounds");

		private static readonly FieldInfo SupportCollidersField =
			AccessTools.Field(typeof(WearNTear), "m_supportColliders");

		private static readonly FieldInfo SupportValuesField =
			AccessTools.Field(typeof(WearNTear), "m_supportValue");

		// The layers the support check looks at, and the ground's, the same fields SupportProbe uses.
		private static readonly FieldInfo RayMaskField =
			AccessTools.Field(typeof(WearNTear), "s_rayMask");

		private static readonly FieldInfo TerrainLayerField =
			AccessTools.Field(typeof(WearNTear), "s_terrainLayer");

		/// <summary>
		/// One buffer serves every call. OverlapBoxNonAlloc fills at most 64 entries, so hits
		/// beyond that are not listed.
		/// </summary>
		private static readonly Collider[] s_hits = new Collider[64];

		// Everything the diagnostic writes about the piece nearest the spot, or a single line
		// saying no piece stands within two metres of it.
		public static List<string> Describe(Vector3 spot, Transform hut)
		{
			var lines = new List<string>();

			var near = new List<Piece>();
			// Pieces without a WearNTear are dropped, and the rest are ranked by the distance from
			// their transform position to the spot.
			Piece.GetAllPiecesInRadius(spot, 2f, near);
			var nearest = near.Select(p => p.GetComponent<WearNTear>()).Where(w => w != null)
				.OrderBy(w => Vector3.Distance(w.transform.position, spot)).FirstOrDefault();

			if (nearest == null)
			{
				lines.Add("no piece stands within 2 m of that spot");
				return lines;
			}

			// These are static fields, read with a null instance. A missing terrain value leaves
			// the nullable empty and prints "?".
			var mask = (int)RayMaskField.GetValue(null);
			var terrain = (int?)TerrainLayerField.GetValue(null);

			// Coordinates are relative to the hut, so they line up with the hut's layout.
			var local = hut.InverseTransformPoint(nearest.transform.position);
			lines.Add(FormattableString.Invariant(
				$"{Utils.GetPrefabName(nearest.gameObject)} at ({local.x:0.##}, {local.y:0.##}, {local.z:0.##}): support {SupportProbe.SupportOf(nearest):0}, it needs {SupportProbe.MaterialOf(nearest).MinSupport:0}"));

			// Each of the 32 bits is tested; a mask of 0b101 lists the names of layers 0 and 2.
			lines.Add("the support check sees the layers " +
			          string.Join(", ", Enumerable.Range(0, 32)
				          .Where(l => (mask & (1 << l)) != 0).Select(LayerMask.LayerToName)) +
			          "; the ground is layer " + (terrain != null ? LayerMask.LayerToName(terrain.Value) : "?"));

			foreach (var collider in nearest.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger))
			{
				var bounds = collider.bounds;
				// A box's size is multiplied by its lossy scale to give its world size. Other
				// shapes show only their type name.
				var shape = collider is BoxCollider box
					? FormattableString.Invariant($"box size {Scaled(box):0.##}")
					: collider.GetType().Name;

				lines.Add(FormattableString.Invariant(
					$"its collider {collider.name} ({shape}, layer {LayerMask.LayerToName(collider.gameObject.layer)}), bounds {bounds.size:0.##} at {Local(hut, bounds.center)}"));
			}

			// Each entry's position, rotation and size are read by field name through Traverse.
			if (BoundsField.GetValue(nearest) is IList boxes)
			{
				foreach (var b in boxes)
				{
					var traverse = Traverse.Create(b);

					var pos = traverse.Field("m_pos").GetValue<Vector3>();
					var rot = traverse.Field("m_rot").GetValue<Quaternion>();
					var size = traverse.Field("m_size").GetValue<Vector3>();

					// OverlapBox takes half extents, which is why the line labels size as a half
					// size.
					var count = Physics.OverlapBoxNonAlloc(pos, size, s_hits, rot, mask);
					var found = new List<string>();
					for (var i = 0; i < count; i++)
					{
						var hit = s_hits[i];

						// The piece's own colliders are skipped, so only what lies around it is
						// listed.
						if (hit.transform.IsChildOf(nearest.transform))
						{
							continue;
						}

						var support = hit.GetComponentInParent<WearNTear>();
						// The ground is checked first, then any WearNTear above the hit, marked
						// when its m_supports is off, and finally the raw collider name.
						var who = terrain.HasValue && hit.gameObject.layer == terrain.Value ? "the ground"
							: support != null ? FormattableString.Invariant(
								$"{Utils.GetPrefabName(support.gameObject)} at {Local(hut, support.transform.position)}{(support.m_supports ? "" : " (holds nothing up)")}")
							: hit.name;
						found.Add(who + " [" + LayerMask.LayerToName(hit.gameObject.layer) + "]");
					}

					lines.Add(FormattableString.Invariant(
						$"a support box at {Local(hut, pos)}, half size {size:0.##} (the game's), turned {rot.eulerAngles:0}: finds {(found.Count == 0 ? "nothing" : string.Join("; ", found))}"));
				}
			}

			// What the game itself says holds the piece up, where its lists can be read.
			if (SupportCollidersField.GetValue(nearest) is IList colliders && SupportValuesField.GetValue(nearest) is IList values)
			{
				for (var i = 0; i < colliders.Count; i++)
				{
					var collider = colliders[i] as Collider;
					var piece = collider != null ? collider.GetComponentInParent<WearNTear>() : null;

					lines.Add(FormattableString.Invariant(
						$"the game has it held by {(piece != null ? Utils.GetPrefabName(piece.gameObject) + " at " + Local(hut, piece.transform.position) : collider != null ? collider.name : "?")}{(i < values.Count ? FormattableString.Invariant($", {values[i]}") : "")}"));
				}
			}

			return lines;
		}

		private static Vector3 Scaled(BoxCollider box)
		{
			var scale = box.transform.lossyScale;
			// This is the collider's world size, since the box size is scaled by the whole parent
			// chain.
			return Vector3.Scale(box.size, scale);
		}

		private static string Local(Transform hut, Vector3 world)
		{
			var point = hut.InverseTransformPoint(world);
			// Two decimals in the invariant culture, so the output reads the same on every locale.
			return FormattableString.Invariant($"({point.x:0.##}, {point.y:0.##}, {point.z:0.##})");
		}
	}
}
