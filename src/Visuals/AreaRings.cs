/*
 * Draws colony ground each frame as workbench-style ground circles, with every circle going
 * through one pooled Ring method. Update first zeroes the per-frame counts. Placement rings
 * (colony land, a ghost's work area or its tower and watch rings, or a guard marker's tower
 * rings), the hovered hut's ring and quick start's work rings then each ask Ring for circles. Ring
 * hands out the next projector from that pool key's list and clones the workbench's area marker
 * only when the list runs short. Any pooled projector not asked for this frame is switched off
 * afterwards, so a ring vanishes as soon as nothing draws it. Watch rings are tinted blue per
 * projector and kept in pools of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Visuals
{
    /// <summary>Shows colony ground as rings on the ground. With a hut's piece selected in the hammer, the land of
    /// nearby colonies and the hut's work area round its placement ghost appear. A watchtower shows its land ring
    /// and, in blue, the ring its guard would watch. A hovered hut shows its work area for a moment.</summary>
    internal sealed class AreaRings : MonoBehaviour
    {
        /// <summary>
        /// Looked up once; the ?. at each use leaves the ghost null, and so draws no ghost rings,
        /// should this lookup give null.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PlacementGhost =
            AccessTools.Field(typeof(Player), "m_placementGhost");

        /// <summary>The tower and watch radii drawn this frame; null while none is drawn.</summary>
        internal static float? ShownTowerRing;
        /// <summary>
        /// Set only when the watch ring is actually drawn round a tower ghost; Update puts both
        /// back to null before anything is drawn.
        /// </summary>
        internal static float? ShownWatchRing;

        /// <summary>The colour of the watch rings.</summary>
        internal static readonly Color GuardBlue = new Color(0.42f, 0.68f, 1f, 1f);

        /// <summary>What the CircleProjector's own renderers were last tinted with, so it can be seen whether the
        /// tint is taking or the renderers do not accept the colour. Blank while nothing has been recoloured.</summary>
        internal static string TintedWith = "";
        /// <summary>
        /// The lists only ever grow; entries at or past this frame's count in _used are switched
        /// off rather than destroyed, ready for the next frame.
        /// </summary>
        private readonly Dictionary<int, List<CircleProjector>> _pools = new Dictionary<int, List<CircleProjector>>();
        private readonly Dictionary<int, int> _used = new Dictionary<int, int>();   // rings drawn this frame, per radius
        /// <summary>
        /// Stays null while the marker cannot be found, so every later ring request tries the
        /// lookup again.
        /// </summary>
        private GameObject _template;                   // a workbench's circle, cloned for each ring needed
        /// <summary>
        /// Keeps the missing-marker warning to a single log line however many rings are asked for.
        /// </summary>
        private bool _warned;
        /// <summary>
        /// How many renderers each ring had when it was last tinted; a ring is recoloured again
        /// only if that count has changed.
        /// </summary>
        private readonly Dictionary<CircleProjector, int> _tinted = new Dictionary<CircleProjector, int>();
        /// <summary>
        /// The shader and property each ring's tint went through, copied back into TintedWith when
        /// a repeat tint is skipped.
        /// </summary>
        private readonly Dictionary<CircleProjector, string> _tintedHow = new Dictionary<CircleProjector, string>();

        internal enum RingKind { Land, Watch }

        /// <summary>The hovered hut keeps its ring for a moment after the pointer leaves, long enough to look away.</summary>
        private const float HoverLingerSeconds = 2f;

        /// <summary>How far from the player a colony's land ring is still drawn.</summary>
        private const float AreaSearchRange = 200f;

        /// <summary>
        /// Kept after the pointer leaves; the linger countdown, not clearing this field, is what
        /// ends its ring.
        /// </summary>
        private ColonyBuilding _hovered;
        private float _hoverLinger;

        /// <summary>Rings are reused from a pool rather than cloned per frame.</summary>
        private const int KindPool = 100000;   // key offset per kind: a kind and its radius make its own pool

        private void Update()
        {
            // Every Ring call below takes the next projector from its pool and bumps this count,
            // so it must start at zero each frame.
            _used.Clear();
            ShownTowerRing = null;
            ShownWatchRing = null;
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                ShowPlacementRings(player);
                ShowHoverRing(player);
                // These go through the overload without a kind, so they are pooled per whole unit
                // of radius, like a ghost's work area.
                foreach (KeyValuePair<Vector3, float> ring in Construction.QuickStartPlanner.WorkRings(player.transform.position))
                    Ring(ring.Key, ring.Value);
            }
            // Rings not drawn this frame go back in their pools.
            foreach (KeyValuePair<int, List<CircleProjector>> pool in _pools)
            {
                int drawn;
                // A pool that nothing asked for this frame has no entry here, so drawn stays 0 and
                // every ring in it is hidden.
                _used.TryGetValue(pool.Key, out drawn);
                for (int i = drawn; i < pool.Value.Count; i++)
                    if (pool.Value[i] != null) pool.Value[i].gameObject.SetActive(false);
            }
        }

        /// <summary>With a hut's piece selected, the land of every colony nearby is drawn, and round the placement
        /// ghost the hut's work area. A watchtower shows instead the land ring it would give and, in blue, the
        /// ring its guard would watch.</summary>
        private void ShowPlacementRings(Player player)
        {
            // Outside placement mode nothing is drawn here, and Update's hiding pass then clears
            // any rings left over from placing.
            if (!player.InPlaceMode()) return;
            Piece selected = player.GetSelectedPiece();
            // A guard marker shows the rings of the towers it could be linked to.
            if (selected != null && Utils.GetPrefabName(selected.gameObject) == "vc_guard_marker")
            {
                ShowPostRings(player);
                return;
            }
            BuildingType selectedType = selected != null ? BuildingTypes.ByPrefab(Utils.GetPrefabName(selected.gameObject)) : null;
            // A town hall selection draws nothing here, and neither does a piece that is not a
            // colony building at all.
            if (selectedType == null || selectedType.Id == "townhall") return;

            Vector3 me = player.transform.position;
            // The land of every colony nearby: its hall's ring and its towers' rings.
            foreach (ColonyAreaInfo existing in ColonyAreas.Current())
            {
                // RingNear drops any circle whose centre is 200 units or more from the player,
                // measured flat, and sets the rest onto solid ground.
                RingNear(existing.Hall, me);
                foreach (AreaCircle tower in existing.Towers) RingNear(tower, me);
            }
            // Colony land is drawn even without a ghost; only the rings centred on the ghost need
            // it to exist and be active.
            GameObject ghost = PlacementGhost?.GetValue(player) as GameObject;
            if (ghost == null || !ghost.activeInHierarchy) return;
            if (selectedType.Id == "watchtower")
            {
                // The land the tower would give where it stands now; nothing is drawn where it would give none.
                TowerPreview preview = ColonyAreas.TowerAt(ghost.transform.position);
                // Null when the tower would give no land there, which also hands a null land
                // radius to the watch check below.
                ShownTowerRing = preview?.Now?.Radius;
                if (ShownTowerRing.HasValue)
                    Ring(ghost.transform.position, ShownTowerRing.Value, RingKind.Land);
                // And the ground its guard would watch, at the current guard level.
                float watch = GuardLevels.Radius(CreativePlacing.Level);
                // WatchRingShows gets the land radius, null or not, together with the watch
                // radius, and decides whether the blue ring is drawn.
                if (TowerPreview.WatchRingShows(ShownTowerRing, watch))
                { Ring(ghost.transform.position, watch, RingKind.Watch); ShownWatchRing = watch; }
            }
            else
            {
                // Any other hut gets its base work range as an untinted ring pooled per whole
                // unit; a type with no range draws nothing.
                float? range = WorkAreas.Base(selectedType.Id);
                if (range.HasValue) Ring(ghost.transform.position, range.Value);
            }
        }

        /// <summary>A guard marker in the hammer shows the watch rings of the towers of the colony at the marker:
        /// the tower it would be linked to, or all of them when none would be chosen.</summary>
        private void ShowPostRings(Player player)
        {
            GameObject ghost = PlacementGhost?.GetValue(player) as GameObject;
            if (ghost == null || !ghost.activeInHierarchy) return;
            Vector3 at = ghost.transform.position;
            // A marker outside any colony gets an empty tower list and so draws no rings.
            ColonyBuilding colony = SiteScanner.ColonyFor(at);
            List<PostTower> towers = colony != null ? GuardPost.TowersOf(colony.ColonyId) : new List<PostTower>();
            // Choose picks a tower id for the marker's ground point; the predicate tells it
            // whether any valid guard post already names that tower. An empty result means no
            // tower was chosen, and then every tower of the colony is drawn.
            string linked = GuardPostLink.Choose(towers, new GroundPoint(at.x, at.z),
                id => GuardPost.All.Any(p => p != null && p.IsValid && p.TowerId == id));
            foreach (PostTower tower in towers)
                if (linked.Length == 0 || tower.Id == linked)
                    RingNear(new AreaCircle(tower.At, tower.Radius), at, RingKind.Watch);
        }

        /// <summary>A hovered hut with a work area shows its ring round itself, lingering a moment after the
        /// pointer leaves. A watchtower's ring is drawn blue.</summary>
        private void ShowHoverRing(Player player)
        {
            GameObject hover = player.GetHoverObject();
            ColonyBuilding hut = hover != null ? hover.GetComponentInParent<ColonyBuilding>() : null;
            // Only a hut that has a work area takes over the hover; pointing at anything else just
            // runs the countdown down.
            if (hut != null && WorkAreas.Of(hut).HasValue)
            {
                _hovered = hut;
                // Renewed every frame the hut stays hovered, so the two seconds count from the
                // moment the pointer leaves.
                _hoverLinger = HoverLingerSeconds;
            }
            else _hoverLinger -= Time.deltaTime;

            // A hut whose own ring is replaced by its given areas shows nothing, even while it is
            // hovered.
            if (_hovered != null && _hoverLinger > 0f
                    && WorksRoundItself(_hovered))
                Ring(_hovered.transform.position, WorkAreas.Of(_hovered).GetValueOrDefault(),
                    _hovered.TypeId == "watchtower" ? RingKind.Watch : RingKind.Land);
        }

        /// <summary>Whether the hut's ring is its own ground: a hut without a worker, a job that takes no given
        /// areas, or one whose given areas still leave its ring showing.</summary>
        private static bool WorksRoundItself(ColonyBuilding hut)
        {
            WorkerModule module = hut.GetComponent<WorkerModule>();
            // A hut with no WorkerModule, or whose job does not accept assigned areas, always
            // counts as working round itself.
            if (module == null || !AreaAssignment.Accepts(module.JobId)) return true;
            return AreasOnly.RingShows(module.GivenAreas.Count, module.AreasOnly);
        }

        /// <summary>The test's door onto whether a hut's ring is drawn round itself.</summary>
        internal static bool RingShowsForTest(ColonyBuilding hut)
        {
            return WorksRoundItself(hut);
        }

        /// <summary>A circle within reach of the player, set on the solid ground at its centre.</summary>
        private void RingNear(AreaCircle circle, Vector3 me, RingKind kind = RingKind.Land)
        {
            // The centre starts at the player's height so that the range check compares horizontal
            // distance only.
            Vector3 centre = new Vector3(circle.Centre.X, me.y, circle.Centre.Z);
            if (Utils.DistanceXZ(centre, me) >= AreaSearchRange) return;
            float height;
            // With no zone system, or no solid height found, the ring stays at the player's
            // height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(centre, out height, 1000))
                centre.y = height;
            Ring(centre, circle.Radius, kind);
        }

        /// <summary>A ring of the given kind; watch rings are tinted blue.</summary>
        private void Ring(Vector3 center, float radius, RingKind kind)
        {
            // Land rings pass a null tint and keep the marker's own colour.
            Color? tint = kind == RingKind.Watch ? GuardBlue : (Color?)null;
            Ring(center, radius, tint, kind);
        }

        /// <summary>The prefab's <see cref="CircleProjector"/> renderers are tinted in place.</summary>
        private void Tint(CircleProjector ring, Color colour)
        {
            // Renderers on inactive children are counted and tinted too.
            Renderer[] renderers = ring.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return;
            // A ring already tinted with the same renderers is not tinted again.
            int count;
            string how;
            // Example: a ring tinted when it had 3 renderers and still having 3 is skipped, and
            // TintedWith is set back to that ring's route so it reports the ring now being drawn.
            if (_tinted.TryGetValue(ring, out count) && count == renderers.Length)
            {
                if (_tintedHow.TryGetValue(ring, out how)) TintedWith = how;
                return;
            }
            how = "";
            foreach (Renderer renderer in renderers)
            {
                // Renderer.materials gives this renderer its own material instances, so the
                // template's shared materials and the land rings cloned from it keep their colour.
                foreach (Material material in renderer.materials)
                {
                    // Every colour property the shader has is set; how keeps the last of _Color
                    // and _TintColor that took, and stays blank if the shader has neither.
                    if (material.HasProperty("_Color")) { material.color = colour; how = material.shader.name + " _Color"; }
                    if (material.HasProperty("_TintColor")) { material.SetColor("_TintColor", colour); how = material.shader.name + " _TintColor"; }
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", colour);
                }
            }
            _tinted[ring] = renderers.Length;
            _tintedHow[ring] = how;
            // Logged only when the tint route changes, not once for every newly tinted ring.
            if (TintedWith != how)
                Log.Info("The guards' watch ring tinted through "
                    + (how.Length > 0 ? how : "nothing: its segments' shader has no colour")
                    + " (" + renderers.Length + " parts)");
            TintedWith = how;
        }

        private CircleProjector CreateRing(float radius)
        {
            if (_template == null)
            {
                // The ring is the workbench's own area marker.
                GameObject marker = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
                CraftingStation station = marker != null ? marker.GetComponent<CraftingStation>() : null;
                _template = station != null ? station.m_areaMarker : null;
                if (_template == null)
                {
                    if (!_warned) Log.Warn("Workbench area marker not found; colony rings are disabled.");
                    _warned = true;
                    return null;
                }
            }
            GameObject instance = UnityEngine.Object.Instantiate(_template);
            instance.name = "vc_area_ring";
            // The projector may sit on a child of the clone; a clone without one is destroyed and
            // nothing is drawn.
            CircleProjector projector = instance.GetComponentInChildren<CircleProjector>(true);
            if (projector == null) { UnityEngine.Object.Destroy(instance); return null; }
            // The radius is set only here and never changed on a pooled projector, which is why
            // the radius is part of the pool key.
            projector.m_radius = radius;
            return projector;
        }

        /// <summary>Rings are pooled per radius, since a projector's radius is set when it is created.</summary>
        private void Ring(Vector3 center, float radius, Color? tint = null, RingKind? kind = null)
        {
            // Example: a watch radius of 17.3 becomes round(34.6) / 2 = 17.5.
            radius = kind != null ? Mathf.Round(radius * 2f) / 2f : Mathf.Round(radius); // rings of a kind are pooled per half unit, others per whole unit
            // Watch (kind 1) at 17.5 gives 100000 × 2 + 35 = 200035, and land at 10 gives 100020.
            // Rings with no kind use the whole-unit radius, so 12.4 gives 12. Keeping kinds apart
            // means a blue-tinted projector is never handed out as a land ring.
            int key = kind != null ? KindPool * (1 + (int)kind) + Mathf.RoundToInt(radius * 2f) : Mathf.RoundToInt(radius);
            if (!_pools.TryGetValue(key, out List<CircleProjector> pool))
                _pools[key] = pool = new List<CircleProjector>();
            _used.TryGetValue(key, out int used);
            if (used >= pool.Count || pool[used] == null)
            {
                CircleProjector ring = CreateRing(radius);
                // Without a template the count is not advanced, and this ring is simply not drawn.
                if (ring == null) return;
                // A dead pooled ring (destroyed without the list noticing) is replaced rather than drawn again.
                if (used < pool.Count) pool[used] = ring; else pool.Add(ring);
            }
            CircleProjector projector = pool[used];
            _used[key] = used + 1;
            projector.transform.position = center;
            projector.gameObject.SetActive(true);
            // Tint runs on every use, but its per-ring record makes the repeats return early.
            if (tint != null) Tint(projector, tint.Value);
        }
    }
}
