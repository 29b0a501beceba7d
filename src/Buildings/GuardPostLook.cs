/*
 * Dresses a post prefab or a placed post with copied props and lays them out around its pole.
 * Dress(GameObject) first lifts the pole with LiftPole, which then trims colliders and snap points
 * through ColliderToGround, and only then calls the private Dress(Transform, Look). Restyle calls
 * only that private Dress, on the marker prefab and on every GuardPost, and then refreshes each
 * post's highlight renderers. The private Dress clears the old parts, builds each new one with
 * Part and places it from bounds that LocalBounds measures in the root's space. Parts are told
 * apart from the post's own objects only by PartPrefix, which every measurement, lift and trim
 * relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.Buildings
{
	/// <summary>
	/// What is drawn into the guard post prefab: a shield against the pole with its
	/// middle near the pole's top, and by look either a stone base with a spear on
	/// each side (A), one spear with a banner beside it (B) or one spear with a
	/// burning torch on the ground (C).
	///
	/// Each part is copied out of a stock prefab, and only its visuals are taken: the
	/// meshes as they sat under the prefab's own origin, under one object that is
	/// moved and turned as a whole.
	///
	/// The prefabs are Jotunn's, so the dressing is done again when the look is changed.
	/// </summary>
	internal static class GuardPostLook
	{
		/// <summary>The parts put on the post carry this prefix in their names; everything else is left alone.</summary>
		internal const string PartPrefix = "vc_post_";

		/// <summary>How far the middle of the shield is below the pole's top.</summary>
		private const float ShieldUnderTop = 0.45f;

		/// <summary>The lowest the middle of the shield goes.</summary>
		private const float ShieldLowest = 0.75f;

		/// <summary>How far the shield stands off the pole.</summary>
		private const float ShieldOut = 0.01f;

		/// <summary>How far the pole is left going into the ground.</summary>
		private const float PoleInGround = 0.25f;

		/// <summary>The height the banner is scaled to.</summary>
		private const float BannerHeight = 0.9f;

		/// <summary>
		/// Restyle sets it, and Dress picks the parts by it: A puts the base and two spears, B a
		/// spear and a banner, C a spear and a torch.
		/// </summary>
		public enum Look
		{
			A, B, C
		}

		/// <summary>
		/// AsIs keeps the copy turned as the prefab holds it; Upright and FaceOut turn it in Part.
		/// </summary>
		internal enum Stand
		{
			AsIs, Upright, FaceOut
		}

		/// <summary>The look in use.</summary>
		public static Look Current = Look.A;

		/// <summary>How big the stone floor is drawn.</summary>
		private static readonly Vector3 BaseSize = new Vector3(1f, 0.14f, 0.7f);

		/// <summary>
		/// The renderers the post's WearNTear keeps for its highlight, refreshed from
		/// GetHighlightRenderers after its parts have changed.
		/// </summary>
		private static readonly AccessTools.FieldRef<WearNTear, List<Renderer>> WearRenderers =
			AccessTools.FieldRefAccess<WearNTear, List<Renderer>>("m_renderers");

		/// <summary>
		/// Invoked with no arguments, and its result is cast to a list of renderers and stored
		/// through WearRenderers.
		/// </summary>
		private static readonly MethodInfo HighlightRenderers = AccessTools.Method(typeof(WearNTear),
			"GetHighlightRenderers");

		/// <summary>Lifts the post prefab's pole and puts on the parts of the current look.</summary>
		public static void Dress(GameObject prefab)
		{
			// done before the parts are fitted, so they are laid to the lifted pole
			LiftPole(prefab.transform);
			// Restyle never calls LiftPole, so a look change only swaps the parts and keeps the
			// lift made here.
			Dress(prefab.transform, Current);
		}

		/// <summary>
		/// The pole goes down below its own origin. Everything on the prefab but the
		/// parts is moved up until no more than PoleInGround of it is below the origin,
		/// and the root's colliders with it.
		/// </summary>
		private static void LiftPole(Transform root)
		{
			// The post's own meshes only, since LocalBounds leaves out the parts when it measures
			// the root against itself.
			Bounds pole = LocalBounds(root, root);
			// Example: the pole reaches down to -1.0, so the lift is 1.0 - 0.25 = 0.75, and
			// afterwards only 0.25 of it lies below the origin. With no meshes the bounds are
			// empty, so the lift is 0. A second call finds the pole already at -0.25 and also
			// gives 0.
			float lift = pole.size == Vector3.zero ? 0 : Mathf.Max(0, -pole.min.y - PoleInGround);
			if (lift <= 0)
			{
				return;
			}
			// The list is taken first because the loop changes the children. Parts are skipped
			// because Dress places them against the pole after it has been lifted.
			foreach (Transform child in root.Cast<Transform>().Where(t => !t.name.StartsWith(PartPrefix)).ToList())
			{
				child.localPosition += Vector3.up * lift;
			}
			// Only the colliders on the root itself need moving here; colliders on children have
			// already moved with those children. Colliders that are neither boxes nor capsules are
			// left where they are.
			foreach (Collider c in root.GetComponents<Collider>())
			{
				switch (c)
				{
					case BoxCollider box:
						box.center += Vector3.up * lift;
						break;
					case CapsuleCollider cap:
						cap.center += Vector3.up * lift;
						break;
				}
			}
			Log.Info(FormattableString.Invariant($"guard post: its pole lifted {lift:0.00} m ({string.Join(", ", root.Cast<Transform>().Select(t => t.name))})"));
			// The lifted pole still reaches 0.25 below the origin, so its colliders and snap
			// points are then cut off at the ground.
			ColliderToGround(root);
		}

		/// <summary>
		/// Shortens the post's own upright box and capsule colliders that reach below
		/// the ground so that they end at it, and lifts snap points lying below the
		/// ground onto it. Other colliders are left as they are.
		/// </summary>
		private static void ColliderToGround(Transform root)
		{
			List<string> moved = new List<string>();
			// Inactive objects are included. Triggers and anything inside a part are left out.
			foreach (Collider c in root.GetComponentsInChildren<Collider>(true)
				.Where(c => !c.isTrigger && !InAPart(c.transform, root)))
			{
				// The collider's height scale relative to the root's, used to turn a depth
				// measured in root units into the collider's own units.
				float scale = c.transform.lossyScale.y / root.lossyScale.y;
				// only colliders standing the same way up as the post are shortened
				bool upright = Vector3.Angle(c.transform.up, root.up) < 1;
				// The scale check keeps the division in the dips step away from a zero or
				// near-zero scale.
				if (c is BoxCollider box && upright && scale > 0.0001f)
				{
					// The y of the box's bottom face centre, in the root's space.
					float bottom = root.InverseTransformPoint(
						c.transform.TransformPoint(box.center - Vector3.up * box.size.y / 2)).y;
					if (bottom < 0)
					{
						// how far the box reaches below the ground, in its own scale
						float dips = -bottom / scale;
						// Cutting the size by dips and raising the centre by half of it moves the
						// bottom up by dips and leaves the top where it was. Example: bottom -0.5
						// at relative scale 2 gives dips 0.25, so the box loses 0.25 locally,
						// which is 0.5 in root units.
						box.size -= Vector3.up * dips;
						box.center += Vector3.up * dips / 2;
						moved.Add(FormattableString.Invariant($"{c.name}'s box {dips * scale:0.00} m off its foot"));
					}
				}
				else if (c is CapsuleCollider cap && cap.direction == 1 && upright && scale > 0.0001f)
				{
					float bottom = root.InverseTransformPoint(
						c.transform.TransformPoint(cap.center - Vector3.up * cap.height / 2)).y;
					if (bottom < 0)
					{
						float dips = -bottom / scale;
						cap.height -= dips;
						cap.center += Vector3.up * dips / 2;
						moved.Add(FormattableString.Invariant($"{c.name}'s capsule {dips * scale:0.00} m off its foot"));
					}
				}
				else
				{
					// Logged for every collider that is not an upright box or a y capsule, or
					// whose scale is near zero. An upright box or capsule that doesn't reach below
					// the ground adds nothing to the log.
					moved.Add($"{c.name}'s {c.GetType().Name} left as it is");
				}
			}
			foreach (Transform snap in root.GetComponentsInChildren<Transform>(true)
				.Where(t => t.CompareTag("snappoint") && !InAPart(t, root)))
			{
				float under = root.InverseTransformPoint(snap.position).y;
				if (under < 0)
				{
					// Only y is changed, to 0 in the root's space; x and z stay the same.
					snap.position = root.TransformPoint(root.InverseTransformPoint(snap.position) - Vector3.up * under);
					moved.Add(FormattableString.Invariant($"snap point {snap.name} {-under:0.00} m up"));
				}
			}
			Log.Info("guard post: its colliders end at the ground (" +
				(moved.Count > 0 ? string.Join(", ", moved) : "none reached under it") + ")");
		}

		/// <summary>Changes the look of the marker prefab and of every guard post there is; returns how many posts were changed.</summary>
		public static int Restyle(Look look)
		{
			// Set first, so that later Dress(GameObject) calls use the new look as well.
			Current = look;
			int restyled = 0;
			// Only the marker prefab's parts are changed here; it is not lifted.
			GameObject prefab = PrefabManager.Instance.GetPrefab("vc_guard_marker");
			if (prefab != null)
			{
				Dress(prefab.transform, look);
			}
			foreach (GuardPost post in GuardPost.All)
			{
				// Destroyed posts still in the list compare equal to null and are not counted.
				if (post == null)
				{
					continue;
				}
				Dress(post.transform, look);
				// the game's highlight uses the renderers it kept, so they are taken
				// again for the new parts
				WearNTear wear = post.GetComponent<WearNTear>();
				if (wear != null)
				{
					// Without this the highlight would keep the destroyed parts' renderers and
					// miss the new ones.
					WearRenderers(wear) = (List<Renderer>)HighlightRenderers.Invoke(wear, null);
				}
				// Counts every live post, whether or not it has a WearNTear.
				restyled++;
			}
			return restyled;
		}

		private static void Dress(Transform root, Look look)
		{
			// The list is taken before destroying. DestroyImmediate removes the old parts at once,
			// so they cannot sit beside the new ones of the same name.
			foreach (Transform old in root.Cast<Transform>().Where(t => t.name.StartsWith(PartPrefix)).ToList())
			{
				UnityEngine.Object.DestroyImmediate(old.gameObject);
			}
			Bounds pole = LocalBounds(root, root);
			// With no pole meshes, the back is taken as 0.1 and the top as 2.
			float back = pole.size == Vector3.zero ? 0.1f : pole.max.z;
			float top = pole.size == Vector3.zero ? 2 : pole.max.y;
			// the middle of the shield under the pole's top, but never below ShieldLowest
			float at = Mathf.Max(ShieldLowest, top - ShieldUnderTop);
			List<string> shown = new List<string>();

			Transform shield = Part(root, "shield", "ShieldWood", Stand.FaceOut);
			if (shield != null)
			{
				// centred on the pole at the shield's height, its rim just off the pole's back
				Bounds board = LocalBounds(root, shield);
				float wide = RimZ(root, shield);
				// x centres the shield on 0, and y puts its middle at the shield's height. z moves
				// the rim found by RimZ to ShieldOut beyond the pole's back.
				shield.localPosition += new Vector3(-board.center.x, at - board.center.y,
					back + ShieldOut - wide);
				// Logs how far the rim stands from the shield's nearest side and the gap between
				// the shield and the pole.
				shown.Add(FormattableString.Invariant($"shield {board.size} rim {wide - board.min.z:0.00} m off its back, {LocalBounds(root, shield).min.z - back:0.00} m to the pole"));
			}
			if (look == Look.A)
			{
				// look A: a stone base with a spear leaning out on each side
				float foot = 0;
				Transform stone = Part(root, "base", "stone_floor_2x2", Stand.AsIs);
				if (stone != null)
				{
					SizeTo(root, stone, BaseSize);
					Bounds pen = LocalBounds(root, stone);
					// The stone is centred on x and sunk 0.04 into the ground, with its middle 0.1
					// in front of the pole's back.
					stone.localPosition += new Vector3(-pen.center.x, -0.04f - pen.min.y, back - 0.1f - pen.center.z);
					// 0.08 with the stone: the spear feet sit 0.02 below its top face. Without a
					// stone the feet stay at 0.
					foot = -0.04f + BaseSize.y - 0.02f;
					shown.Add($"base {LocalBounds(root, stone).size}");
				}
				foreach (float lean in new[] { -24.0f, 24.0f })
				{
					Transform spear = Part(root, "spear" + (lean < 0 ? "_l" : "_r"), "SpearFlint", Stand.Upright);
					if (spear == null)
					{
						continue;
					}
					// The tilt is put on before the bounds are taken, so the placing below works
					// on the leaning spear.
					spear.localRotation = Quaternion.AngleAxis(lean, Vector3.forward) * spear.localRotation;
					Bounds spearAt = LocalBounds(root, spear);
					// Both spears are centred on the pole's x and tilted opposite ways, with their
					// lowest points on the foot.
					spear.localPosition += new Vector3(-spearAt.center.x, foot - spearAt.min.y, back + 0.02f - spearAt.center.z);
					shown.Add($"spear {LocalBounds(root, spear).size}");
				}
			} else
			{
				// looks B and C: a single spear beside the pole
				Transform spear = Part(root, "spear", "SpearFlint", Stand.Upright);
				if (spear != null)
				{
					Bounds spearAt = LocalBounds(root, spear);
					// The spear stands on the ground 0.32 to the side of the pole, with its middle
					// 0.12 beyond the pole's back.
					spear.localPosition += new Vector3(
						0.32f - spearAt.center.x,
						-spearAt.min.y,
						back + 0.12f - spearAt.center.z);
					shown.Add($"spear {LocalBounds(root, spear).size}");
				}
				if (look == Look.B)
				{
					Transform banner = Part(root, "banner", "piece_banner01", Stand.FaceOut);
					if (banner != null)
					{
						if (LocalBounds(root, banner).size.y > ShieldOut)
						{
							// A uniform scale, so the banner keeps its shape. Example: a banner
							// 1.8 tall is scaled by 0.5. Banners 0.01 tall or less are not scaled.
							banner.localScale *= BannerHeight / LocalBounds(root, banner).size.y;
						}
						Bounds dyed = LocalBounds(root, banner);
						// With no spear, the banner is placed as though a spear's top stood 0.6
						// above the pole's top.
						Bounds spearAt = spear != null ? LocalBounds(root, spear) : new Bounds(new Vector3(0.32f, top + 0.6f, back + 0.12f), Vector3.zero);
						banner.localPosition += new Vector3(
							// its left edge against the spear and its top a little under the spear's
							spearAt.max.x + ShieldOut - dyed.min.x,
							spearAt.max.y - 0.12f - dyed.max.y,
							spearAt.center.z - dyed.center.z);
						shown.Add($"banner {LocalBounds(root, banner).size}");
					}
				}
				if (look == Look.C)
				{
					Transform torch = Part(root, "torch", "piece_groundtorch_wood", Stand.AsIs, withFlame: true);
					if (torch != null)
					{
						Bounds lit = LocalBounds(root, torch);
						// The torch stands on the ground on the other side from the spear, centred
						// at x -0.75 and at the pole's back in z.
						torch.localPosition += new Vector3(-0.75f - lit.center.x, -lit.min.y, back - lit.center.z);
						// lit was measured before the move, but moving does not change its size.
						shown.Add($"torch {lit.size} with {torch.GetComponentsInChildren<Light>(true).Length} light, {torch.GetComponentsInChildren<Component>(true).Count(IsParticles)} flames");
					}
				}
			}
			Log.Info(FormattableString.Invariant($"guard post look {look}: pole {pole.size} from {pole.min.y:0.00} to {top:0.00} m, shield's middle {at:0.00} m, ") +
				(shown.Count > 0 ? string.Join(", ", shown) : "no parts"));
		}

		/// <summary>
		/// One prop copied out of a stock prefab, without its lower LOD levels, hidden
		/// objects or particle renderers. The copy is a game object of its own holding
		/// only meshes (and, with a flame, the prefab's lights and particles), placed
		/// as they sat under the prefab's origin. An upright prop is turned with its
		/// longest way up and its head at the top; one that faces out is turned with
		/// its thinnest way forward and its back to the post.
		/// </summary>
		/// <param name="name">under this name on the post</param>
		/// <param name="prefabName">the item or piece the prop comes from</param>
		/// <param name="stand">how it is put on the post</param>
		/// <param name="withFlame">keep the prop's lit fire</param>
		/// <returns>the copy, or null if the prefab is not there</returns>
		internal static Transform Part(Transform root, string name, string prefabName, Stand stand, bool withFlame = false)
		{
			GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
			// When the prefab has a child named attach, that child is copied in place of the whole
			// prefab.
			Transform shape = (prefab != null ? prefab.transform.Find("attach") ?? prefab.transform : null);
			if (shape == null)
			{
				Log.Warn($"guard post look: no '{prefabName}' found; the post goes without it");
				return null;
			}
			// meshes below a LOD group's first level are simpler models of the same thing
			HashSet<Renderer> detail = new HashSet<Renderer>();
			foreach (LODGroup lod in shape.GetComponentsInChildren<LODGroup>(true))
			{
				LOD[] levels = lod.GetLODs();
				// Level 0 is skipped, so only the renderers of the lower levels are left out.
				for (int i = 1; i < levels.Length; i++)
				{
					foreach (Renderer r in levels[i].renderers)
					{
						if (r != null)
						{
							detail.Add(r);
						}
					}
				}
			}
			// the fireplace's lit objects count as shown even where they are switched off
			Fireplace fireplace = withFlame ? prefab.GetComponent<Fireplace>() : null;
			HashSet<GameObject> lit = new HashSet<GameObject>();
			if (fireplace != null)
			{
				if (fireplace.m_enabledObject != null)
				{
					lit.Add(fireplace.m_enabledObject);
				}
				// The high object is kept only when the low one is set as well.
				if (fireplace.m_enabledObjectHigh != null && fireplace.m_enabledObjectLow != null)
				{
					lit.Add(fireplace.m_enabledObjectHigh);
				}
			}

			GameObject copy = new GameObject(PartPrefix + name);
			copy.transform.SetParent(root, worldPositionStays: false);
			int meshes = 0;
			foreach (Renderer dressed in shape.GetComponentsInChildren<Renderer>(true))
			{
				// Only skinned renderers and renderers with a mesh filter give a mesh; the rest
				// are skipped.
				Mesh shown = dressed is SkinnedMeshRenderer skin ? skin.sharedMesh
					: dressed.GetComponent<MeshFilter>()?.sharedMesh;
				// Skips meshless, lower LOD, disabled, hidden and particle renderers.
				if (shown == null || detail.Contains(dressed) || !dressed.enabled ||
					!ShownIn(dressed.transform, shape, lit) || IsParticles(dressed))
				{
					continue;
				}
				// a skinned one is taken in its bind pose, as a plain mesh
				GameObject item = new GameObject(dressed.name);
				item.transform.SetParent(copy.transform, worldPositionStays: false);
				// Position and rotation are taken relative to the copied object. The world scale
				// is used, so any scale above the renderer is kept. The mesh and materials are
				// shared with the prefab.
				item.transform.localPosition = shape.InverseTransformPoint(dressed.transform.position);
				item.transform.localRotation = Quaternion.Inverse(shape.rotation) * dressed.transform.rotation;
				item.transform.localScale = dressed.transform.lossyScale;
				item.AddComponent<MeshFilter>().sharedMesh = shown;
				item.AddComponent<MeshRenderer>().sharedMaterials = dressed.sharedMaterials;
				meshes++;
			}
			// the flames are copied whole, keeping only their lights, particles and the
			// game's light scripts
			if (withFlame)
			{
				// Instantiated under an inactive parent, the copy stays inactive, so its scripts
				// don't start before they are removed.
				GameObject dormant = new GameObject("vc_asleep");      // inactive, so the copies wake nothing while they are stripped
				dormant.SetActive(false);
				foreach (Transform flame in shape.GetComponentsInChildren<Transform>(true).Where(IsFlame))
				{
					// A flame inside another flame is skipped, as it is copied along with the
					// outer one.
					if (!ShownIn(flame, shape, lit) || InAFlame(flame, shape))
					{
						continue;
					}
					GameObject part = UnityEngine.Object.Instantiate(flame.gameObject, dormant.transform, false);
					foreach (Component junk in part.GetComponentsInChildren<Component>(true))
					{
						// Only transforms, lights, particle components and LightLod or
						// LightFlicker are kept.
						if (!(junk is Transform) && !(junk is Light) && !IsParticles(junk) &&
							!KeptWithLight(junk))
						{
							UnityEngine.Object.DestroyImmediate(junk);
						}
					}
					part.transform.localPosition = shape.InverseTransformPoint(flame.position);
					// It stays inactive in the hierarchy until it is moved under the copy on the
					// next line. The local position set above stays, because worldPositionStays is
					// false.
					part.SetActive(true);
					part.transform.SetParent(copy.transform, worldPositionStays: false);
					// Flames count too, so a prop with only a flame is still kept.
					meshes++;
				}
				UnityEngine.Object.DestroyImmediate(dormant);
			}
			// Nothing could be drawn, so the empty copy is removed and the caller goes on without
			// this part.
			if (meshes == 0)
			{
				UnityEngine.Object.DestroyImmediate(copy);
				Log.Warn($"guard post look: '{prefabName}' has no meshes; the post goes without it");
				return null;
			}
			if (stand != Stand.AsIs)
			{
				// the longest way of the copy's bounds
				Vector3 bounds = LocalBounds(copy.transform, copy.transform).size;
				// Ties go to x, then y. Example: bounds (0.1, 2.0, 0.1) give 1, so y is the
				// longest way.
				int running = bounds.x >= bounds.y && bounds.x >= bounds.z ? 0 : bounds.y >= bounds.z ? 1 : 2;
				// one that faces out turns its thinnest way forward, an upright one its longest way up
				Vector3 way = stand == Stand.FaceOut ? ThinnestWay(copy.transform) : Axis(running);
				// Bounds and the thinnest way are measured in the copy's own space, before any
				// turn. The copy sits at the root's origin, so the checks below can measure in the
				// root's space.
				copy.transform.localRotation = Quaternion.FromToRotation(way,
					stand == Stand.FaceOut ? Vector3.forward : Vector3.up);
				// turned round when its back faces away from the post
				if (stand == Stand.FaceOut && BackFacesOut(root, copy.transform))
				{
					// Half a turn about y swaps front and back while keeping it upright.
					copy.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up)
						* copy.transform.localRotation;
				}
				// turned over when its head is at the bottom
				if (stand == Stand.Upright && HeadDown(root, copy.transform))
				{
					// Half a turn about z puts the head at the top; it also flips x.
					copy.transform.localRotation = Quaternion.AngleAxis(180, Vector3.forward)
						* copy.transform.localRotation;
				}
			}
			return copy.transform;
		}

		/// <summary>
		/// Whether more of the shield's vertices, weighed by how far they lie from its
		/// middle, are on the far side of the middle along z than on the near side.
		/// </summary>
		private static bool BackFacesOut(Transform root, Transform shield)
		{
			Bounds wood = LocalBounds(root, shield);
			float towards = 0, away = 0;
			foreach (MeshFilter dressed in shield.GetComponentsInChildren<MeshFilter>(true))
			{
				if (dressed.sharedMesh == null)
				{
					continue;
				}
				foreach (Vector3 point in dressed.sharedMesh.vertices)
				{
					// The distance from the middle along the root's z, with the far side positive;
					// each vertex counts as much as it lies out.
					float up = root.InverseTransformPoint(dressed.transform.TransformPoint(point)).z - wood.center.z;
					if (up > 0)
					{
						towards += up;
					}
					else
					{
						away -= up;
					}
				}
			}
			return towards > away;
		}

		/// <summary>
		/// Where the shield's rim is along z: the average z of the vertices lying
		/// farthest out from its middle, or the bounds' near side when it has none.
		/// </summary>
		private static float RimZ(Transform root, Transform shield)
		{
			Bounds wood = LocalBounds(root, shield);
			List<Vector3> outline = new List<Vector3>();
			foreach (MeshFilter dressed in shield.GetComponentsInChildren<MeshFilter>(true))
			{
				if (dressed.sharedMesh != null)
				{
					foreach (Vector3 point in dressed.sharedMesh.vertices)
					{
						outline.Add(root.InverseTransformPoint(dressed.transform.TransformPoint(point)));
					}
				}
			}
			if (outline.Count == 0)
			{
				return wood.min.z;
			}
			// Distance is measured in the xy plane only, from the middle of the bounds.
			float most = outline.Max(p => new Vector2(p.x - wood.center.x, p.y - wood.center.y).magnitude);
			// Takes the vertices at least 0.9 of the farthest distance out. Example: a farthest
			// distance of 0.5 keeps those 0.45 out or more, and returns the average of their z.
			return outline.Where(p => new Vector2(p.x - wood.center.x, p.y - wood.center.y).magnitude >= most * BannerHeight)
				.Average(p => p.z);
		}

		/// <summary>
		/// Whether the head is at the bottom of the copied spear rather than the top,
		/// read off how far its vertices spread out within the outer sixth of its
		/// height at each end: the head is the wider end.
		/// </summary>
		private static bool HeadDown(Transform root, Transform spear)
		{
			Bounds whole = LocalBounds(root, spear);
			// Spears 0.01 tall or less are taken as head up.
			if (whole.size.y < ShieldOut)
			{
				return false;
			}
			float towardsTop = 0, towardsBottom = 0;
			// Example: a spear 1.8 tall has bands 0.3 deep at each end.
			float band = whole.size.y / 6;
			foreach (MeshFilter dressed in spear.GetComponentsInChildren<MeshFilter>(true))
			{
				if (dressed.sharedMesh == null)
				{
					continue;
				}
				foreach (Vector3 point in dressed.sharedMesh.vertices)
				{
					Vector3 at = root.InverseTransformPoint(dressed.transform.TransformPoint(point));
					// Width is the sum of the x and z distances from the middle, and each end
					// keeps its widest vertex.
					float wide = Mathf.Abs(at.x - whole.center.x) + Mathf.Abs(at.z - whole.center.z);
					if (at.y < whole.min.y + band)
					{
						towardsBottom = Mathf.Max(towardsBottom, wide);
					}
					else if (at.y > whole.max.y - band)
					{
						towardsTop = Mathf.Max(towardsTop, wide);
					}
				}
			}
			return towardsBottom > towardsTop;
		}

		/// <summary>
		/// The way along which the part's vertices spread the least, turned so that
		/// its z is not negative.
		/// </summary>
		private static Vector3 ThinnestWay(Transform part)
		{
			List<float[]> dots = new List<float[]>();
			foreach (MeshFilter dressed in part.GetComponentsInChildren<MeshFilter>(true))
			{
				if (dressed.sharedMesh == null)
				{
					continue;
				}
				foreach (Vector3 point in dressed.sharedMesh.vertices)
				{
					// Points are taken in the part's own space, so the direction found is in that
					// space too.
					Vector3 at = part.InverseTransformPoint(dressed.transform.TransformPoint(point));
					dots.Add(new[] { at.x, at.y, at.z });
				}
			}
			// Gets the points as x, y and z triples, and reads the three numbers it returns as a
			// direction.
			float[] v = ShapeAxes.Thinnest(dots);
			// The sign is flipped so that z is not negative; BackFacesOut then decides which way
			// round the part goes.
			return v[2] >= 0 ? new Vector3(v[0], v[1], v[2]) : new Vector3(-v[0], -v[1], -v[2]);
		}

		private static Vector3 Axis(int i)
		{
			// 0 is x, 1 is y, and any other number is z.
			return i == 0 ? Vector3.right : (i == 1 ? Vector3.up : Vector3.forward);
		}

		/// <summary>Whether the transform lies, below the space, in one of the parts the post was dressed with.</summary>
		private static bool InAPart(Transform mesh, Transform space)
		{
			// The space itself is never tested, so a root with the prefix is not counted as a
			// part. When space is not above the transform, the walk goes on to the top of the
			// hierarchy.
			for (Transform above = mesh; above != null && above != space; above = above.parent)
			{
				if (above.name.StartsWith(PartPrefix))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>The bounds, in the space's coordinates, of all meshes under the given transform.</summary>
		internal static Bounds LocalBounds(Transform space, Transform under)
		{
			List<Vector3> points = new List<Vector3>();
			foreach (MeshFilter dressed in under.GetComponentsInChildren<MeshFilter>(true))
			{
				if (dressed.sharedMesh == null)
				{
					continue;
				}
				// the post's own bounds leave the parts put on it out
				if (under == space && InAPart(dressed.transform, space))
				{
					continue;
				}
				Bounds mine = dressed.sharedMesh.bounds;
				// the eight corners of each mesh's bounds
				for (int k = 0; k < 8; k++)
				{
					Vector3 corner = new Vector3(
						(k & 1) == 0 ? mine.min.x : mine.max.x,
						(k & 2) == 0 ? mine.min.y : mine.max.y,
						(k & 4) == 0 ? mine.min.z : mine.max.z);
					// Each corner of a mesh's own bounds is carried into space, so a turned mesh
					// is fully held, though the box can be larger than the mesh itself.
					points.Add(space.InverseTransformPoint(dressed.transform.TransformPoint(corner)));
				}
			}
			if (points.Count == 0)
			{
				// Empty gives a zero box at the origin, which callers test with size ==
				// Vector3.zero.
				return new Bounds(Vector3.zero, Vector3.zero);
			}
			// Growing from the first point, not from a default box, keeps the origin out of the
			// result.
			Bounds all = new Bounds(points[0], Vector3.zero);
			foreach (Vector3 p in points.Skip(1))
			{
				all.Encapsulate(p);
			}
			return all;
		}

		/// <summary>Scales a part so that its drawn size is the given one on every side.</summary>
		internal static void SizeTo(Transform root, Transform part, Vector3 size)
		{
			Vector3 now = LocalBounds(root, part).size;
			// Each side is scaled on its own. Example: a measured size of (2, 0.5, 2) and the base
			// size give factors (0.5, 0.28, 0.35). Sides 0.01 or smaller keep a factor of 1. The
			// root's axes match the part's own only when the part is not turned.
			part.localScale = Vector3.Scale(part.localScale, new Vector3(
				now.x > ShieldOut ? size.x / now.x : 1,
				now.y > ShieldOut ? size.y / now.y : 1,
				now.z > ShieldOut ? size.z / now.z : 1));
		}

		/// <summary>A particle system component, told by its type name.</summary>
		private static bool IsParticles(Component c)
		{
			// Told by the type's name, so both ParticleSystem and ParticleSystemRenderer count;
			// null never does.
			return c != null && c.GetType().Name.StartsWith("ParticleSystem");
		}

		/// <summary>An object that has a light or particles on it.</summary>
		private static bool IsFlame(Transform t)
		{
			return t.GetComponent<Light>() != null || t.GetComponents<Component>().Any(IsParticles);
		}

		/// <summary>The game's light scripts, which are kept on a copied flame.</summary>
		private static bool KeptWithLight(Component c)
		{
			string type = c != null ? c.GetType().Name : null;
			return type == "LightLod" || type == "LightFlicker";
		}

		/// <summary>Whether an object and everything above it up to the model is active, or one of the lit objects.</summary>
		private static bool ShownIn(Transform t, Transform model, HashSet<GameObject> lit)
		{
			for (Transform above = t; above != null; above = above.parent)
			{
				// The lit objects count as shown even where they are switched off. The walk stops
				// after the model is checked, so objects above the model don't matter.
				if (!above.gameObject.activeSelf && !lit.Contains(above.gameObject))
				{
					return false;
				}
				if (above == model)
				{
					break;
				}
			}
			return true;
		}

		/// <summary>Whether an object lies under another flame of the model, and so comes with that one.</summary>
		private static bool InAFlame(Transform t, Transform model)
		{
			// The walk begins at the parent and takes in the model itself, so an object is never
			// counted as inside itself.
			for (Transform above = t.parent; above != null && above != model.parent; above = above.parent)
			{
				if (IsFlame(above))
				{
					return true;
				}
			}
			return false;
		}
	}
}
