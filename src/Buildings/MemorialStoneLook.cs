/*
 * Copies the rock around one of the game's runestones under the memorial stone prefab, replaces
 * the pillar's own model with it, and then renders the hammer icon from the result. Watch records
 * the piece and waits for the vanilla locations. Dress then tries the candidate locations in turn:
 * it loads each reference, finds its shown meshes with Stone and Shown, and builds the copy with
 * PutOn and Build. The first location that works stays loaded in static state, and references that
 * fail or are replaced are released. A stone that already wears a complete look is skipped.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using VikingColonies.Core;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Gives the memorial stone piece the look of one of the game's
    /// runestones. Once the vanilla locations are available, the rock
    /// around a location's runestone is copied under the piece as a child,
    /// the piece's own model, LODs and colliders are removed, and
    /// WearNTear is pointed at the copy.
    /// </summary>
    internal static class MemorialStoneLook
    {
        /// <summary>Name of the child object that holds the copied look.</summary>
        private const string LookName = "vc_runestone";

        /// <summary>The memorial stone being watched; null until it is registered.</summary>
        private static CustomPiece? s_piece;
        /// <summary>The location reference the look was taken from, kept loaded.</summary>
        private static SoftReferenceableAssets.SoftReference<GameObject>? s_held;
        /// <summary>Whether a reference is currently held.</summary>
        private static bool s_holding;
        /// <summary>Whether the stone's hammer picture has been taken.</summary>
        private static bool s_iconDone;

        /// <summary>Watch a memorial stone the mod has registered.</summary>
        public static void Watch(CustomPiece piece)
        {
            s_piece = piece;
            // The runestones are read from the locations, which can only be
            // read once the game has made them available.
            ZoneManager.OnVanillaLocationsAvailable += Dress;
        }

        private static void Dress()
        {
            var prefab = s_piece?.PiecePrefab;
            if (prefab == null || ZoneSystem.instance == null)
                return;
            if (Dressed(prefab))
                return;
            // Locations without a valid prefab reference are dropped before candidates are chosen,
            // and First below looks the chosen name up in this same list.
            var rocks = ZoneSystem.instance.m_locations.Where(l => l != null && l.m_prefab.IsValid).ToList();
            foreach (var name in MemorialLook.Candidates(rocks.Select(l => l.m_prefabName)))
            {
                var reference = rocks.First(l => l.m_prefabName == name).m_prefab;
                // This is set only after success. The finally block reads it to decide whether to
                // release this reference, and that covers the continue path and the exception path
                // as well.
                var held = false;
                try
                {
                    reference.Load();
                    var rock = Stone(reference.Asset, out var root);
                    // An empty rock or a failed copy moves on to the next candidate. The continue
                    // still runs the finally block, which releases the reference.
                    if (rock.Count == 0 || !PutOn(prefab, root!, rock))
                        continue;
                    // Hold this reference once the copy has worked, and let
                    // go of the one held before.
                    var previous = s_held;
                    var wasHolding = s_holding;
                    s_held = reference;
                    s_holding = held = true;
                    // The new reference is stored first. The old one is released only if it was
                    // held and is still loaded.
                    if (wasHolding && previous!.IsLoaded)
                        previous.Release();
                    Log.Info($"The memorial stone wears the runestone of '{name}' ({root!.name}, {rock.Count} part(s))");
                    // The icon is taken right after the look is built, while the copy is whole.
                    Icon(prefab);
                    return;
                }
                catch (Exception e)
                {
                    Log.Warn($"The memorial stone's runestone from '{name}' failed ({e.Message}); trying the next");
                }
                finally
                {
                    if (!held && reference.IsLoaded)
                        reference.Release();
                }
            }
            Log.Info("Found none of the game's runestones; the memorial stone keeps the look it has");
        }

        /// <summary>
        /// Whether the stone already carries a complete look, so it is not
        /// dressed twice.
        /// </summary>
        private static bool Dressed(GameObject prefab)
        {
            var existing = prefab.transform.Find(LookName);
            // A look whose meshes have gone null counts as not dressed, so Dress builds it again.
            return existing != null
                && existing.GetComponentsInChildren<MeshFilter>(true).All(f => f.sharedMesh != null);
        }

        /// <summary>
        /// The renderers shown around a location's runestone, taken at the
        /// runestone itself or the nearest parent below the location that
        /// shows any, with that object as their root.
        /// </summary>
        /// <returns>
        /// Its renderers, or an empty list when the location has no
        /// runestone or nothing shown around it.
        /// </returns>
        private static List<MeshRenderer> Stone(GameObject? place, out Transform? root)
        {
            root = null;
            var stone = place != null ? place.GetComponentInChildren<RuneStone>(true) : null;
            if (stone == null)
                return new List<MeshRenderer>();
            // Walk up from the runestone until an object shows any meshes.
            for (var step = stone.transform; step != null && step != place!.transform; step = step.parent)
            {
                // The loop stops before the location's own root, so meshes that are found only at
                // the top of the location are never taken.
                var meshes = Shown(step);
                if (meshes.Count > 0)
                {
                    root = step;
                    return meshes;
                }
            }
            // Nothing shown: the stone keeps the look it ships with.
            return new List<MeshRenderer>();
        }

        /// <summary>
        /// The mesh renderers under a root that are drawn at the finest
        /// detail: enabled, active up to the root, and with a mesh.
        /// </summary>
        private static List<MeshRenderer> Shown(Transform root)
        {
            IEnumerable<MeshRenderer> meshes = root.GetComponentsInChildren<MeshRenderer>(true);
            // Renderers that only appear at a coarser LOD are left out.
            var coarser = new HashSet<Renderer>();
            // LOD groups both below and above the root are checked, because the root may sit
            // inside a group that is defined higher up.
            foreach (var group in root.GetComponentsInChildren<LODGroup>(true)
                .Concat(root.GetComponentsInParent<LODGroup>(true))
                .Distinct())
            {
                var lods = group.GetLODs();
                if (lods.Length < 2)
                    continue;
                var finest = new HashSet<Renderer>(lods[0].renderers.Where(r => r != null));
                // A renderer is left out only when it appears in a coarser level and not in LOD 0.
                // For example, LOD0 {A} and LOD1 {A, B} leave out B and keep A.
                foreach (var r in lods.Skip(1).SelectMany(l => l.renderers)
                         .Where(r => r != null && !finest.Contains(r)))
                    coarser.Add(r);
            }
            meshes = meshes.Where(r => !coarser.Contains(r));
            // Renderers that are disabled, have an inactive object on the way to the root, or have
            // no mesh are dropped. The result can therefore be empty even when renderers exist.
            return meshes.Where(r => r.enabled && ActiveUpTo(r.transform, root) && r.GetComponent<MeshFilter>()?.sharedMesh != null).ToList();
        }

        /// <summary>Whether every object from a part up to its root is active.</summary>
        private static bool ActiveUpTo(Transform? t, Transform root)
        {
            for (; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                    return false;
                if (t == root)
                    return true;
            }
            // Reaching the top without meeting the root counts as active, so a part outside the
            // root is judged only by its own ancestors.
            return true;
        }

        /// <summary>
        /// Replace the pillar with the rock: the look is built under the
        /// prefab, then the prefab's own children, LODs, renderers, mesh
        /// filters and colliders are removed, and WearNTear's states all
        /// point at the look.
        /// </summary>
        /// <param name="prefab">The stone.</param>
        /// <param name="root">The rock's root.</param>
        /// <param name="stone">Its renderers.</param>
        /// <returns>Whether the look is on.</returns>
        private static bool PutOn(GameObject prefab, Transform root, List<MeshRenderer> stone)
        {
            var layer = LayerMask.NameToLayer("piece");
            var look = new GameObject(LookName) { layer = layer };
            look.transform.SetParent(prefab.transform, false);
            try
            {
                // The look is built before anything is removed. If building throws, the half-built
                // look is destroyed and the exception is rethrown, which leaves the prefab as it
                // was for the next candidate.
                Build(look, root, stone, layer);
            }
            catch
            {
                UnityEngine.Object.DestroyImmediate(look);
                throw;
            }
            // Everything of the pillar's own model goes: its children, LODs,
            // renderers, mesh filters and colliders.
            foreach (var child in prefab.transform.Cast<Transform>().Where(c => c != look.transform).ToList())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            // DestroyImmediate removes the components at once, so the icon rendered next shows
            // only the look.
            foreach (var group in prefab.GetComponents<LODGroup>())
                UnityEngine.Object.DestroyImmediate(group);
            foreach (var renderer in prefab.GetComponents<Renderer>())
                UnityEngine.Object.DestroyImmediate(renderer);
            foreach (var filter in prefab.GetComponents<MeshFilter>())
                UnityEngine.Object.DestroyImmediate(filter);
            foreach (var coll in prefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(coll);
            // Every wear state shows the look, and the pillar's fragments,
            // wet and snow variants are dropped.
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // All three wear states point at the same object, so the look stays shown whatever
                // the piece's health.
                wear.m_new = look;
                wear.m_worn = look;
                wear.m_broken = look;
                wear.m_fragmentRoots = null;
                wear.m_wet = null;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
                wear.m_nonSolidRenderers?.Clear();
            }
            return true;
        }

        /// <summary>The look's copies of the rock's meshes, and its collider.</summary>
        /// <param name="look">The look's object.</param>
        /// <param name="root">The rock's root.</param>
        /// <param name="stone">The rock's meshes.</param>
        /// <param name="layer">The piece layer.</param>
        private static void Build(GameObject look, Transform root, List<MeshRenderer> stone, int layer)
        {
            Bounds? ground = null;
            foreach (var part in stone)
            {
                var copy = new GameObject(part.name) { layer = layer };
                copy.transform.SetParent(look.transform, false);
                // Each part's offset from the root is rotated into the root's frame but not
                // divided by the root's scale. The part's world scale becomes the copy's local
                // scale, so the copy keeps the part's world size.
                copy.transform.localPosition = Quaternion.Inverse(root.rotation) * (part.transform.position - root.position);
                copy.transform.localRotation = Quaternion.Inverse(root.rotation) * part.transform.rotation;
                copy.transform.localScale = part.transform.lossyScale;
                var mesh = part.GetComponent<MeshFilter>().sharedMesh;
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = copy.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = part.sharedMaterials;
                renderer.shadowCastingMode = part.shadowCastingMode;
                renderer.receiveShadows = part.receiveShadows;
                // Bounds are gathered in the look's own space, before the look is lifted and
                // turned, so the collider added later lines up with the copies.
                var extent = InLook(mesh.bounds, copy.transform);
                if (ground.HasValue)
                {
                    var grown = ground.Value;
                    grown.Encapsulate(extent);
                    ground = grown;
                }
                else
                {
                    ground = extent;
                }
            }
            // Dress passes only a non-empty rock, so at least one part has set the bounds.
            var bounds = ground!.Value;
            // The look is lifted by what the rock's lowest point calls for.
            look.transform.localPosition = new Vector3(0, MemorialLook.Lift(bounds.min.y), 0);
            // The look is turned a quarter about the vertical.
            look.transform.localRotation = Quaternion.Euler(0, 90, 0);
            // One box covers the union of all parts and takes the place of the pillar's removed
            // colliders. It sits on the look, so it moves with the lift and the turn.
            var collider = look.AddComponent<BoxCollider>();
            collider.center = bounds.center;
            collider.size = bounds.size;
        }

        private static Bounds InLook(Bounds bounds, Transform part)
        {
            var to = Matrix4x4.TRS(part.localPosition, part.localRotation, part.localScale);
            var result = new Bounds(to.MultiplyPoint3x4(bounds.center), Vector3.zero);
            for (var i = 0; i < 8; i++)
            {
                // The bits of i pick the sign on each axis, which gives the eight box corners; for
                // example, i = 5 gives (+1, -1, +1). The transformed corners are enclosed, so a
                // rotated part gets a box that fits around it.
                var corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                result.Encapsulate(to.MultiplyPoint3x4(corner));
            }
            return result;
        }

        /// <summary>Take the hammer menu's picture from the look, while it is whole.</summary>
        private static void Icon(GameObject prefab)
        {
            // The picture is taken only once, and never when running headless.
            if (s_iconDone || GUIManager.IsHeadless())
                return;
            try
            {
                var icon = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
                // A null render keeps the piece's existing icon and leaves the flag unset, so a
                // later call can try again.
                if (icon == null)
                    return;
                s_piece!.Piece.m_icon = icon;
                s_iconDone = true;
            }
            catch (Exception e)
            {
                Log.Warn($"The memorial stone's hammer picture failed ({e.Message}); it keeps the pillar's");
            }
        }
    }
}
