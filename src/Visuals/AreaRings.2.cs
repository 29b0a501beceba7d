using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using VikingColonies.Buildings;
using VikingColonies.Core;
using VikingColonies.Jobs;
using UnityEngine;

namespace VikingColonies.Visuals
{
    /// <summary>
    /// Circles on the ground where the work is, in the vanilla area-marker ring's own look: while you stand in
    /// placement mode with a colony building, every nearby hall's and tower's area and the radius the selected
    /// building will work in where the ghost sits; and the area of a colony building you look at. Rings are
    /// instantiated from the workbench's area-marker prefab with their radius set, pooled and never parented.
    /// </summary>
    internal sealed class AreaRings : MonoBehaviour
    {
        private const float HoverLingerSeconds = 2f;

        /// <summary>Colony areas whose centre lies further away than this are not drawn.</summary>
        private const float AreaSearchRange = 200f;

        private static readonly FieldInfo PlacementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");

        private readonly Dictionary<int, List<CircleProjector>> _pools = new Dictionary<int, List<CircleProjector>>();
        private readonly Dictionary<int, int> _used = new Dictionary<int, int>();
        private GameObject _template;
        private bool _warned;
        private ColonyBuilding _hovered;
        private float _hoverLinger;

        private void Update()
        {
            // Pool use is counted again every frame. Rings not claimed this frame are switched off
            // below.
            _used.Clear();
            var player = Player.m_localPlayer;
            if (player != null)
            {
                ShowPlacementRings(player);
                ShowHoverRing(player);
            }
            foreach (var kv in _pools)
            {
                _used.TryGetValue(kv.Key, out int used);
                for (int i = used; i < kv.Value.Count; i++)
                    if (kv.Value[i] != null) kv.Value[i].gameObject.SetActive(false);
            }
        }

        private void ShowPlacementRings(Player player)
        {
            if (!player.InPlaceMode()) return;
            var piece = player.GetSelectedPiece();
            var type = piece != null ? BuildingTypes.ByPrefab(Utils.GetPrefabName(piece.gameObject)) : null;
            // A town hall gets no rings while it is placed.
            if (type == null || type.Id == "townhall") return;

            var me = player.transform.position;
            foreach (var colony in ColonyAreas.Current())
            {
                // Every hall's and tower's ring within range shows while placing, whatever the
                // building type.
                RingNear(colony.Hall, me);
                foreach (var tower in colony.Towers)
                    RingNear(tower, me);
            }
            var area = VikingColonies.Jobs.WorkAreas.Base(type.Id);
            if (!area.HasValue) return;
            // The ghost is read through reflection from a private field. If the field is not
            // found, the accessor is null and no ghost ring is drawn.
            var ghost = PlacementGhost?.GetValue(player) as GameObject;
            if (ghost != null && ghost.activeInHierarchy) Ring(ghost.transform.position, area.Value);
        }

        /// <summary>What you look at: a colony building's own area, lingering a moment after you look away.</summary>
        private void ShowHoverRing(Player player)
        {
            var hovered = player.GetHoverObject();
            var building = hovered != null ? hovered.GetComponentInParent<ColonyBuilding>() : null;
            if (building != null && WorkAreas.Of(building).HasValue)
            {
                _hovered = building;
                _hoverLinger = HoverLingerSeconds;
            }
            else _hoverLinger -= Time.deltaTime;
            // GetValueOrDefault gives a radius of 0 if the remembered building has since lost its
            // area.
            if (_hovered != null && _hoverLinger > 0f) Ring(_hovered.transform.position, WorkAreas.Of(_hovered).GetValueOrDefault());
        }

        /// <summary>A colony area's circle, set down on the ground, when its centre is within range.</summary>
        private void RingNear(AreaCircle circle, Vector3 me)
        {
            // Start at the player's height so the range test is flat. The 1000 passed to
            // GetSolidHeight is handed straight to the game; it is not a value this code defines.
            var c = new Vector3(circle.Centre.X, me.y, circle.Centre.Z);
            if (Utils.DistanceXZ(c, me) >= AreaSearchRange) return;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(c, out float height, 1000)) c.y = height;
            Ring(c, circle.Radius);
        }

        /// <summary>A pooled circle at <paramref name="center"/>, pools slotted to the nearest metre of radius.</summary>
        private void Ring(Vector3 center, float radius)
        {
            // The radius is fixed when a ring is made, so rings are pooled by whole metres. A
            // radius of 9.6 reuses a 10 m ring made at whatever radius first filled that slot.
            int slot = Mathf.RoundToInt(radius);
            if (!_pools.TryGetValue(slot, out var pool)) _pools[slot] = pool = new List<CircleProjector>();
            _used.TryGetValue(slot, out int index);
            // A pooled ring destroyed from outside shows as null and is rebuilt in its place.
            if (index >= pool.Count || pool[index] == null)
            {
                var made = CreateRing(radius);
                if (made == null) return;
                if (index < pool.Count) pool[index] = made; else pool.Add(made);
            }
            var ring = pool[index];
            _used[slot] = index + 1;
            ring.transform.position = center;
            ring.gameObject.SetActive(true);
        }

        private CircleProjector CreateRing(float radius)
        {
            if (_template == null)
            {
                var workbench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
                var station = workbench != null ? workbench.GetComponent<CraftingStation>() : null;
                _template = station != null ? station.m_areaMarker : null;
                // The lookup is tried again on each call until it succeeds, but the warning is
                // logged only once.
                if (_template == null)
                {
                    if (!_warned) Log.Warn("Workbench area marker not found; colony rings are disabled.");
                    _warned = true;
                    return null;
                }
            }

            var go = Instantiate(_template);
            go.name = "vc_area_ring";
            var projector = go.GetComponentInChildren<CircleProjector>(true);
            // A copy without a projector is destroyed at once, so no stray object is left behind.
            if (projector == null) { Destroy(go); return null; }
            projector.m_radius = radius;
            return projector;
        }
    }
}
