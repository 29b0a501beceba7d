/*
 * Predicts whether a piece would hold at a given pivot and rotation before it is placed, by
 * repeating the game's support-box test. MaterialOf and SupportOf read game values through
 * reflection, and SupportInfo uses both as well. WouldHold turns each solid hit inside the boxes
 * from PieceShape into the ground, an outright hold, or a SupportContact, and leaves the totalling
 * and the comparison to SupportRule. The hit buffer is static and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
	// The game's own support check, read from game code: colliders found in a piece's support boxes
	// count when they are not triggers and not on an attached body; the ground or a collider on no
	// piece holds it, and supporting pieces add up against what the piece needs.
	internal static class SupportProbe
	{
		private static readonly FieldInfo RayMaskField =
			AccessTools.Field(typeof(WearNTear), "s_rayMask");

		private static readonly FieldInfo TerrainLayerField =
			AccessTools.Field(typeof(WearNTear), "s_terrainLayer");

		/// <summary>
		/// m_support is the live value that only the owning client keeps.
		/// </summary>
		private static readonly FieldInfo SupportField =
			AccessTools.Field(typeof(WearNTear), "m_support");

		private static readonly MethodInfo MaterialPropertiesMethod =
			AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");

		// One piece's material, as the game's GetMaterialProperties gives it through its four out values.
		public static SupportMaterial MaterialOf(WearNTear piece)
		{
			// Reflection writes the four out values back into this array, in the order the
			// SupportMaterial constructor takes them.
			var args = new object[] { 0f, 0f, 0f, 0f };
			MaterialPropertiesMethod.Invoke(piece, args);
			return new SupportMaterial((float)args[0], (float)args[1], (float)args[2], (float)args[3]);
		}

		// What a placed piece is holding: its own m_support on the owner, the synced value elsewhere,
		// and its full support when it has no valid owner.
		public static float SupportOf(WearNTear piece)
		{
			var material = MaterialOf(piece);
			var view = piece.GetComponent<ZNetView>();

			// No view, an invalid view or an unowned piece is treated as fully supported.
			if (view == null || !view.IsValid() || !view.HasOwner())
			{
				return material.MaxSupport;
			}

			if (view.IsOwner())
			{
				return (float)SupportField.GetValue(piece);
			}

			// A non-owner reads the synced value, which falls back to MaxSupport when it is not
			// set.
			return view.GetZDO().GetFloat(ZDOVars.s_support, material.MaxSupport);
		}

		/// <summary>
		/// Only the first 256 colliders a box overlaps are seen.
		/// </summary>
		private static readonly Collider[] s_hits = new Collider[256];

		// Given where a piece's pivot and its rotation would put it, yes when what the game's
		// method would count in its support boxes gives it more support than it needs.
		//
		// What a collider counts for is the game's own test, WearNTear.UpdateSupport: not a
		// trigger, not an attached body's.
		public static bool WouldHold(GameObject prefab, Vector3 position, Quaternion rotation, out float support)
		{
			// Support is set first so every early return leaves it defined; a prefab without
			// WearNTear returns true with 0.
			support = 0f;

			var wear = prefab.GetComponent<WearNTear>();

			if (wear == null)
			{
				return true; // Nothing that needs support.
			}

			var material = MaterialOf(wear);
			// The centre of mass is the pivot plus the rotated m_comOffset; supporters below use
			// the same formula.
			var com = position + rotation * wear.m_comOffset;

			var mask = (int)RayMaskField.GetValue(null);
			if (mask == 0)
			{
				// Empty until the game fills it in; the game's layer list stands in.
				mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
			}

			var terrain = (int?)TerrainLayerField.GetValue(null);
			var groundBed = false;
			var contacts = new List<SupportContact>();

			// Each box is overlapped separately, so a collider reaching into two boxes adds a
			// contact for each.
			foreach (var box in PieceShape.Of(prefab).SupportBoxesAt(position, rotation))
			{
				var count = Physics.OverlapBoxNonAlloc(box.Center, box.Half, s_hits, box.Rotation, mask);

				for (var i = 0; i < count; i++)
				{
					var hit = s_hits[i];

					if (hit.attachedRigidbody != null || hit.isTrigger)
					{
						continue;
					}

					if (terrain.HasValue && hit.gameObject.layer == terrain.Value)
					{
						// The ground only sets the flag and scanning goes on; what it is worth is
						// left to SupportRule.Evaluate.
						groundBed = true;
						continue;
					}

					// A collider on no piece at all holds it fully.
					var supporter = hit.GetComponentInParent<WearNTear>();

					if (supporter == null)
					{
						// This returns at once, skipping every box still to be checked.
						support = material.MaxSupport;
						return true;
					}

					// A piece that supports nothing adds nothing.
					if (!supporter.m_supports)
					{
						continue;
					}

					var otherCom = supporter.transform.position + supporter.transform.rotation * supporter.m_comOffset;

					// Each contact records the supporter's current support, the distance from
					// SupportRule, and the offset from this piece's centre of mass to the support
					// point.
					contacts.Add(new SupportContact(
						SupportOf(supporter),
						SupportRule.ContactDistance(com.V(), otherCom.V(), supporter.transform.position.V(), wear.m_forceCorrectCOMCalculation),
						(SupportPoint(com, otherCom, hit) - com).V()));
				}
			}

			// Evaluate turns the material, the ground flag and the contacts into one value, and
			// Holds compares that value against the material.
			support = SupportRule.Evaluate(material, groundBed, contacts);
			return SupportRule.Holds(material, support);
		}

		// The game's support point for one collider: the closest point on it to the piece's centre
		// of mass, except on a mesh that isn't convex, which answers from a cast straight down and
		// falls back to halfway between the two centres of mass when that misses.
		private static Vector3 SupportPoint(Vector3 com, Vector3 otherCom, Collider collider)
		{
			if (collider is MeshCollider mesh && !mesh.convex)
			{
				// The cast checks only this mesh, from the centre of mass down to 10 m. A mesh top
				// 3 m below gives that hit point, while one 12 m below misses and the midpoint is
				// used.
				if (!mesh.Raycast(new Ray(com, Vector3.down), out var ground, 10f))
				{
					return (com + otherCom) * 0.5f;
				}

				return ground.point;
			}

			return collider.ClosestPoint(com);
		}
	}
}
