using System;
using System.Collections.Generic;
using System.Linq;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.Construction
{
    // Something on a site that may be cleared away.
    internal sealed class SiteThing
    {
        public SiteThing(GameObject root, ClearKind kind, int tier, Collider area, Piece piece)
        {
            Root = root;
            Kind = kind;
            // A negative tier is raised to zero, so no tool requirement falls below the lowest
            // tier.
            Tier = Math.Max(0, tier);
            Area = area;
            Piece = piece;
            Key = KeyOf(root, area);
        }
        public GameObject Root { get; }
        public ClearKind Kind { get; }
        public int Tier { get; }

        // The collider that counts, where a rock has several and each one is cleared on
        // its own. Null where the thing is all of a piece.
        public Collider Area { get; }

        // The piece, where the thing is a piece.
        public Piece Piece { get; }
        public string Key { get; }

        // Gone where its object was destroyed, or where its own collider is disabled or inactive.
        public bool IsGone => Root == null || (Area != null && (!Area.enabled || !Area.gameObject.activeInHierarchy));
        public Vector3 Position => Area != null ? Area.bounds.center : Root.transform.position;

        public static string KeyOf(GameObject root, Collider area)
        {
            ZNetView znet = root.GetComponent<ZNetView>();
            // The network id is used where there is one, so the same thing keeps its key across
            // scans; the instance id stands in only where there is no valid view. A rock part adds
            // its collider's id, so each part of one rock has its own key.
            string rooted = znet != null && znet.IsValid() ? znet.GetZDO().m_uid.ToString() : root.GetInstanceID().ToString();
            return area == null ? rooted : rooted + "/" + area.GetInstanceID();
        }
    }

    // Reads the site: what is in the way, what may be cleared, and what holds it there.
    // Nothing here removes a thing.
    internal static class SiteScanner
    {
        private static int s_solidLayers;
        private static bool s_warnedFull;

        /// <summary>
        /// A full buffer means further colliders in the box are silently dropped; the warning is
        /// given once per session.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[1024];

        // Roots already looked at during this scan, so one thing is not met twice.
        private static readonly HashSet<GameObject> s_seen = new HashSet<GameObject>();

        // Roots that are none of the known kinds; their colliders are still tested for
        // being unbreakable.
        private static readonly HashSet<GameObject> s_unknown = new HashSet<GameObject>();

        private static readonly List<SiteThing> s_landing = new List<SiteThing>();
        private static readonly List<Piece> s_landingBlockers = new List<Piece>();

        public static void Scan(Footprint site, float bottom, float top, ColonyBuilding hut, GameObject ignore,
            Func<Piece, bool> matchesPlan, bool items, List<SiteThing> clear, List<Piece> blockers,
            List<Collider> unbreakable = null, List<Collider> graves = null, List<Collider> heldRocks = null)
        {
            clear.Clear(); blockers.Clear(); unbreakable?.Clear(); graves?.Clear(); heldRocks?.Clear(); s_rockHolds.Clear();
            s_seen.Clear(); s_unknown.Clear();
            Vector3 center = new Vector3(site.Centre.X, (bottom + top) / 2f, site.Centre.Z);
            // The box is at least 1 m tall, so a flat site with bottom equal to top still finds
            // what stands on it.
            Vector3 halfExtents = new Vector3(site.HalfX, Mathf.Max(0.5f, (top - bottom) / 2f), site.HalfZ);

            // Triggers are gathered too, and SiteRules.Counts decides below whether a trigger
            // matters.
            int found = Physics.OverlapBoxNonAlloc(center, halfExtents, s_hits, CoreVectors.U(site.Rotation), Physics.AllLayers, QueryTriggerInteraction.Collide);
            if (found == s_hits.Length && !s_warnedFull)
            {
                s_warnedFull = true;
                Log.Warn($"A building site holds more than {s_hits.Length} colliders; only the first are looked at.");
            }

            // Outside an existing building the site id is empty, and every "same site" test below
            // then fails.
            string thisSite = hut != null ? hut.Id : string.Empty;

            for (int i = 0; i < found; i++)
            {
                Collider hit = s_hits[i];
                if (hit == null) continue;
                // The terrain itself is no obstacle.
                if (hit.GetComponentInParent<Heightmap>() != null) continue;
                // Without a network view a collider can only be unbreakable scenery.
                ZNetView bare = hit.GetComponentInParent<ZNetView>();
                if (bare == null || !bare.IsValid())
                {
                    // Scenery that is part of the ignored object, such as the ghost itself, is
                    // never reported as unbreakable.
                    if (unbreakable != null && (ignore == null || !hit.transform.IsChildOf(ignore.transform)) && Unbreakable(hit)) unbreakable.Add(hit);
                    continue;
                }

                GameObject root = bare.gameObject;
                if (root == ignore) continue;

                if (hut != null && root == hut.gameObject) continue;

                if (root.GetComponent<Character>() != null) continue;

                MineRock5 mineRock5 = root.GetComponent<MineRock5>();
                MineRock mineRock = root.GetComponent<MineRock>();
                // Mine rocks are tested per collider, before the seen set, so every enabled solid
                // part of one rock is met and may be cleared on its own.
                if (mineRock5 != null || mineRock != null)
                {
                    if (hit.isTrigger || !hit.enabled) continue;
                    RockFound(root, hit, hit, mineRock5 != null ? mineRock5.m_minToolTier : mineRock.m_minToolTier, site, thisSite, matchesPlan, clear, blockers, heldRocks);
                    continue;
                }

                if (!SiteRules.Counts(hit.isTrigger, root.GetComponent<Piece>() != null)) continue;
                // Graves and crates are only reported, never cleared; a trigger collider of one is
                // not counted.
                if (IsGraveOrCrate(root)) { if (graves != null && !hit.isTrigger) graves.Add(hit); continue; }
                // A root already found unknown still has each further collider tested, since any
                // one of them may be large solid scenery.
                if (s_unknown.Contains(root)) { if (unbreakable != null && Unbreakable(hit)) unbreakable.Add(hit); continue; }
                // Every other root is classified once, by its first collider that counts.
                if (!s_seen.Add(root)) continue;
                if (!Known(root)) { s_unknown.Add(root); if (unbreakable != null && Unbreakable(hit)) unbreakable.Add(hit); continue; }

                Classify(root, hit, site, thisSite, matchesPlan, items, clear, blockers, heldRocks);
            }
        }

        // What holds a rock: a piece of somebody else's touching it, or a piece of this plan.
        private sealed class RockHold { public Piece Another; public bool Own; }
        private static readonly Dictionary<GameObject, RockHold> s_rockHolds = new Dictionary<GameObject, RockHold>();
        private static readonly Collider[] s_touching = new Collider[64];
        private static int s_pieceMask;

        // How far beyond a rock's collider a piece still counts as touching it.
        private const float RestsOnReach = 0.2f;

        private static void RockFound(GameObject root, Collider hit, Collider part, int tier, Footprint site, string thisSite,
            Func<Piece, bool> matchesPlan, List<SiteThing> clear, List<Piece> blockers, List<Collider> heldRocks)
        {
            RockHold hold = HoldOf(root, thisSite, matchesPlan);
            switch (SiteRules.Rock(hold.Another != null, hold.Own, Reaches(site.Grow(-0.5f), hit.bounds)))
            {
                case RockOnSite.Clear: clear.Add(new SiteThing(root, ClearKind.Rock, tier, part, null)); break;
                // A rock held by someone else's piece blocks the site, and that piece is listed
                // once as the blocker however many of the rock's parts are hit.
                case RockOnSite.Blocks: if (!blockers.Contains(hold.Another)) blockers.Add(hold.Another); heldRocks?.Add(hit); break;
            }
        }

        private static RockHold HoldOf(GameObject root, string thisSite, Func<Piece, bool> matchesPlan)
        {
            // A rock's hold is worked out once per scan and shared by all its parts, because every
            // collider of the rock is searched for touching pieces.
            if (s_rockHolds.TryGetValue(root, out RockHold hold)) return hold;
            hold = new RockHold();
            if (s_pieceMask == 0) s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            foreach (Collider part in root.GetComponentsInChildren<Collider>())
            {
                if (part == null || part.isTrigger || !part.enabled) continue;
                Bounds bounds = part.bounds;
                // The search box is each collider's axis-aligned bounds grown by RestsOnReach (0.2
                // m) on every side, so a piece resting on the rock counts as touching it.
                int touching = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents + Vector3.one * RestsOnReach, s_touching, Quaternion.identity, s_pieceMask, QueryTriggerInteraction.Ignore);
                for (int t = 0; t < touching && hold.Another == null; t++)
                {
                    if (s_touching[t] == null) continue;
                    Piece other = s_touching[t].GetComponentInParent<Piece>();
                    ZNetView otherNet = other != null ? other.GetComponent<ZNetView>() : null;
                    if (other == null || otherNet == null || !otherNet.IsValid() || PiecePlacer.IsWildVegetation(other) || PiecePlacer.IsLooseItem(other)) continue;
                    string otherSite = PiecePlacer.SiteOf(other.gameObject);
                    bool mine = thisSite.Length > 0 && otherSite == thisSite;
                    // The building that owns this site is skipped, so it never holds a rock
                    // against its own site.
                    if (thisSite.Length > 0 && other.GetComponent<ColonyBuilding>()?.Id == thisSite) continue;
                    if (matchesPlan != null && matchesPlan(other)) hold.Own = true;
                    else if (!mine && !SiteRules.IsLeftover(otherSite, thisSite, ColonyBuilding.FindById(otherSite) != null)) hold.Another = other;
                }
                // The first piece of somebody else found decides the hold; the search stops there.
                if (hold.Another != null) break;
            }
            s_rockHolds[root] = hold;
            return hold;
        }

        public static bool Reaches(Footprint footprint, Bounds bounds)
        {
            // The thing is taken as an axis-aligned box from its bounds, whatever its real
            // rotation.
            return footprint.Overlaps(new Footprint(CoreVectors.V(bounds.center), Quat.Identity, bounds.extents.x, bounds.extents.z));
        }

        // A grave is told by its tombstone, a loose crate by being a Container that is no piece.
        private static bool IsGraveOrCrate(GameObject root)
        {
            return root.GetComponent<TombStone>() != null || (root.GetComponent<Container>() != null && root.GetComponent<Piece>() == null);
        }

        // A piece, an item, a tree, a log, a destructible, a pickable or a plant.
        private static bool Known(GameObject root)
        {
            return root.GetComponent<Piece>() != null || root.GetComponent<ItemDrop>() != null
                || root.GetComponent<TreeBase>() != null || root.GetComponent<TreeLog>() != null
                || root.GetComponent<Destructible>() != null || root.GetComponent<Pickable>() != null
                || root.GetComponent<Plant>() != null;
        }

        // Solid scenery that no tool clears, judged on its size and its height above the ground.
        private static bool Unbreakable(Collider hit)
        {
            if (s_solidLayers == 0) s_solidLayers = LayerMask.GetMask("static_solid", "Default");
            // Only enabled colliders on the static_solid or Default layers can be unbreakable.
            if (!hit.enabled || (s_solidLayers & 1 << hit.gameObject.layer) == 0) return false;
            Bounds bounds = hit.bounds;
            bool moving = hit.attachedRigidbody != null && !hit.attachedRigidbody.isKinematic;
            // Without a zone system the height is taken from the collider's own bottom, so its
            // full height counts.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(bounds.center) : bounds.min.y;
            return SiteRules.Unbreakable(hit.isTrigger, moving, Mathf.Max(bounds.size.x, bounds.size.z), bounds.max.y - ground);
        }

        // Whether any of the given colliders lies inside the footprint; each one found is
        // described in names.
        public static bool ReachesIn(Footprint inside, float bottom, float top, List<Collider> things, List<string> names)
        {
            if (things.Count == 0) return false;
            Vector3 center = new Vector3(inside.Centre.X, (bottom + top) / 2f, inside.Centre.Z);
            // Each half size is kept to at least 0.05 m across and 0.5 m high, so a thin or flat
            // footprint still finds something.
            Vector3 halfExtents = new Vector3(Mathf.Max(0.05f, inside.HalfX), Mathf.Max(0.5f, (top - bottom) / 2f), Mathf.Max(0.05f, inside.HalfZ));
            int found = Physics.OverlapBoxNonAlloc(center, halfExtents, s_hits, CoreVectors.U(inside.Rotation), Physics.AllLayers, QueryTriggerInteraction.Ignore);
            bool any = false;
            for (int i = 0; i < found; i++)
            {
                if (!things.Contains(s_hits[i])) continue;
                any = true;
                Bounds bounds = s_hits[i].bounds;
                names.Add($"{s_hits[i].transform.root.name} ({bounds.center.x:0}, {bounds.center.z:0}), {Mathf.Max(bounds.size.x, bounds.size.z):0.0} m across");
            }
            return any;
        }

        // What stands in front of the doors and is to be cleared, each thing once.
        public static void AddDoorLandings(IEnumerable<Footprint> landings, float bottom, float top, ColonyBuilding hut, Func<Piece, bool> matchesPlan, List<SiteThing> clear)
        {
            // Seeded with what is already to be cleared, so a thing both on the site and before a
            // door is listed once.
            HashSet<string> seen = new HashSet<string>(clear.Select(t => t.Key));
            foreach (Footprint landing in landings)
            {
                // Loose items are left out here, and blockers before a door are not passed on.
                Scan(landing, bottom, top, hut, null, matchesPlan, false, s_landing, s_landingBlockers);
                foreach (SiteThing thing in s_landing)
                {
                    if (SiteRules.ClearsInFrontOfDoor(thing.Kind) && seen.Add(thing.Key)) clear.Add(thing);
                }
            }
        }

        // A piece is judged first, whatever else it is beside it.
        private static void Classify(GameObject root, Collider hit, Footprint site, string thisSite, Func<Piece, bool> matchesPlan, bool items, List<SiteThing> clear, List<Piece> blockers, List<Collider> heldRocks)
        {
            // On-site is judged by the root's position alone, not its colliders.
            bool onSite = site.Contains(CoreVectors.V(root.transform.position));

            Piece piece = root.GetComponent<Piece>();
            // Wild vegetation and loose items are pieces, but are judged by their other parts
            // below rather than as pieces.
            if (PiecePlacer.IsWildVegetation(piece)) piece = null;
            if (PiecePlacer.IsLooseItem(piece)) piece = null;

            if (piece != null)
            {
                // A plant not placed by a player is cleared as growth, but only when it stands on
                // the site.
                if (root.GetComponent<Plant>() != null && !piece.IsPlacedByPlayer())
                {
                    if (onSite) clear.Add(new SiteThing(root, ClearKind.Plant, 0, null, null));
                    return;
                }

                string otherSite = PiecePlacer.SiteOf(root);
                // Already part of this site.
                if (otherSite.Length > 0 && otherSite == thisSite) return;

                // A field marker belonging to this site stays.
                FieldMarker fieldMarker = root.GetComponent<FieldMarker>();
                if (SiteRules.OwnField(fieldMarker != null, fieldMarker != null ? fieldMarker.FarmId : string.Empty, thisSite)) return;

                // A piece of the plan standing where the plan has it is kept.
                if (matchesPlan != null && matchesPlan(piece)) return;

                // A leftover piece no building still holds is cleared, but never a player's bed.
                if (SiteRules.IsLeftover(otherSite, thisSite, ColonyBuilding.FindById(otherSite) != null) && !PiecePlacer.IsPlayersBed(piece))
                {
                    clear.Add(new SiteThing(root, ClearKind.Leftover, 0, null, piece));
                }
                else blockers.Add(piece);
                return;
            }

            ItemDrop item = root.GetComponent<ItemDrop>();
            if (item != null)
            {
                // Items are cleared only when the caller asks for it and the item lies on the
                // site.
                if (items && onSite && CanCarryOff(item.m_itemData))
                {
                    clear.Add(new SiteThing(root, ClearKind.Item, 0, null, null));
                }
                return;
            }

            TreeBase tree = root.GetComponent<TreeBase>();
            if (tree != null)
            {
                if (onSite) clear.Add(new SiteThing(root, ClearKind.Tree, tree.m_minToolTier, null, null));
                return;
            }

            TreeLog log = root.GetComponent<TreeLog>();
            if (log != null)
            {
                if (SiteRules.InTheWay(ClearKind.Log, onSite, Touches(site, hit.bounds)))
                {
                    clear.Add(new SiteThing(root, ClearKind.Log, log.m_minToolTier, null, null));
                }
                return;
            }

            Destructible destructible = root.GetComponent<Destructible>();
            // A destructible that a pickaxe hurts and an axe does not is a rock.
            if (destructible != null && destructible.GetDestructibleType() != DestructibleType.Tree && IsRock(destructible))
            {
                RockFound(root, hit, null, destructible.m_minToolTier, site, thisSite, matchesPlan, clear, blockers, heldRocks);
                return;
            }

            if (destructible != null && destructible.GetDestructibleType() == DestructibleType.Tree)
            {
                // A stump is in the way only when it reaches half a metre inside the footprint's
                // edge.
                if (SiteRules.InTheWay(ClearKind.Stump, onSite, Touches(site.Grow(-0.5f), hit.bounds)))
                {
                    clear.Add(new SiteThing(root, ClearKind.Stump, destructible.m_minToolTier, null, null));
                }
                return;
            }

            // What is left is what grows or stands there, and only what stands on the
            // site is cleared.
            if (!onSite) return;
            if (destructible != null)
            {
                clear.Add(new SiteThing(root, ClearKind.Plant, 0, null, null));
                return;
            }
            if (root.GetComponent<Pickable>() != null || root.GetComponent<Plant>() != null)
            {
                clear.Add(new SiteThing(root, ClearKind.Plant, 0, null, null));
            }
        }

        private static bool CanCarryOff(ItemDrop.ItemData item)
        {
            // Worn items count only where the item uses durability at all.
            return SiteRules.CanCarryOff(item.m_shared.m_maxStackSize, item.m_quality, item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability(), !string.IsNullOrEmpty(item.m_crafterName));
        }

        private static bool IsRock(Destructible destructible)
        {
            // Destructibles that both axe and pickaxe hurt are not rocks, and fall through to the
            // cases below.
            return Hurts(destructible.m_damages.m_pickaxe) && !Hurts(destructible.m_damages.m_chop);
        }

        private static bool Hurts(HitData.DamageModifier modifier)
        {
            return modifier != HitData.DamageModifier.Immune && modifier != HitData.DamageModifier.Ignore;
        }

        // Its mid-point on the site, or any of its bounds' corners there.
        private static bool Touches(Footprint site, Bounds bounds)
        {
            if (site.Contains(CoreVectors.V(bounds.center))) return true;
            foreach (float x in new[] { bounds.min.x, bounds.max.x })
            foreach (float z in new[] { bounds.min.z, bounds.max.z })
            {
                if (site.Contains(new Vec3(x, bounds.center.y, z))) return true;
            }
            return false;
        }

        // The colony building whose area holds the point.
        public static ColonyBuilding ColonyFor(Vector3 chest)
        {
            return ColonyAreas.BuildingAt(chest);
        }

        // The builder level of the colony at the point.
        public static int BuilderLevelFor(Vector3 chest)
        {
            return ConstructionModule.ColonyBuilderLevel(ColonyFor(chest)?.ColonyId);
        }

        // The tools in the stores of the colony at the point, none outside a colony.
        public static System.Collections.Generic.List<ToolInfo> ToolsAtHandFor(Vector3 chest)
        {
            string colonyId = ColonyFor(chest)?.ColonyId;
            return string.IsNullOrEmpty(colonyId)
                ? new System.Collections.Generic.List<ToolInfo>()
                : BuilderTools.AtHand(BuilderTools.ColonyStores(colonyId, null, chest));
        }

        // The placement rules: water, no-build locations, wards, the colony's area, the
        // storehouse limit and other unfinished sites.
        public static void CheckPlace(SiteFindings findings, Footprint site, Vector3 chest, ConstructionModule self, BuildingType type = null)
        {
            // The water test uses the chest point alone, not the corners.
            if (chest.y < ZoneSystem.instance.m_waterLevel) findings.AddRed(RedReason.Water);
            List<Vector3> across = new List<Vector3> { CoreVectors.U(site.Centre) };
            across.AddRange(site.Corners().Select(c => CoreVectors.U(c)));
            // Each test runs for the centre and every corner, so one reason may be added more than
            // once.
            foreach (Vector3 corner in across)
            {
                if (Location.IsInsideNoBuildLocation(corner)) findings.AddRed(RedReason.NoBuild);
                // A ward the player has no access to on the footprint.
                if (!PrivateArea.CheckAccess(corner, 0f, false, false)) findings.AddRed(RedReason.Ward);
            }
            // The centre and every corner must lie inside the colony's own circles.
            ColonyBuilding colony = ColonyFor(chest);
            List<AreaCircle> circles = colony != null ? ColonyAreas.CirclesOf(colony.ColonyId) : null;
            // With no colony at the point the site is always outside; otherwise the centre and
            // every corner must lie in the colony's circles.
            if (colony == null || across.Any(p => !ColonyArea.Contains(circles, ColonyAreas.Ground(p))))
            {
                findings.AddRed(RedReason.OutsideColony);
            }
            // A new storehouse is judged against the colony's storehouses and its builder's hut.
            if (colony != null && self == null && type != null && type.Id == "storehouse")
            {
                string colonyId = colony.ColonyId;
                int before = ColonyBuilding.All.Where(b => b != null && b.IsValid && b.IsStorehouse && b.ColonyId == colonyId).Count();
                bool builder = ColonyBuilding.All.Any(b => b != null && b.IsValid && b.TypeId == "builder_hut" && b.ColonyId == colonyId);
                findings.AddRed(StorehouseRules.PlaceRed(before, builder));
            }
            // And not across another unfinished site.
            foreach (ConstructionModule other in ConstructionModule.All)
            {
                if (other == null || other == self || !other.IsValid) continue;
                BuildOrderRecord otherOrder = other.Order;
                // A finished site or one without an order never blocks a new one.
                if (otherOrder == null || otherOrder.State == BuildState.Done) continue;
                Footprint otherSite = other.SiteFootprint;
                if (otherSite != null && otherSite.Overlaps(site)) findings.AddRed(RedReason.OtherSite);
            }
        }
    }
}
