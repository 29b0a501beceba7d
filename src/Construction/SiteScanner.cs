/*
 * Finds what stands inside a planned building site and sorts it into things to clear, pieces that
 * block, colliders that can't be taken down, graves and crates, and rocks held by another site; it
 * also checks whether a site may be placed at all. Scan runs one rotated box overlap over the site
 * and hands each networked root to RockFound or Classify, which file results into the caller's
 * lists. HoldOf, Unbreakable and DrawnAsGround refine rock and ground verdicts, and
 * AddDoorLandings reruns Scan on the areas in front of doors. All scratch buffers and caches are
 * static and shared, so these calls expect one caller at a time on the main thread. CheckPlace and
 * CheckRules turn water, no-build zones, wards, colony borders, per-type caps and overlapping
 * unfinished sites into red findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    // What stands within a site and what of it is to be cleared or stands in the way. SiteRules answers
    // the questions; the callers ask one thing at a time and act on the answer with their own tools.
    internal static class SiteScanner
    {
        /// <summary>
        /// Layer mask for "static_solid" and "Default", filled on the first Unbreakable call; zero
        /// means it hasn't been read yet.
        /// </summary>
        private static int s_solidLayers;
        /// <summary>
        /// Never reset, so the full-buffer warning is written at most once while the game runs.
        /// </summary>
        private static bool s_warnedFull;
        /// <summary>
        /// Margin in metres added on every side of a rock's bounds when looking for pieces that
        /// rest on or against it.
        /// </summary>
        private const float RestsOnReach = 0.2f;
        /// <summary>
        /// Mask for the "piece" and "piece_nonsolid" layers, filled on the first HoldOf call.
        /// </summary>
        private static int s_pieceMask;
        /// <summary>
        /// Upper limit on a parent's child count before DrawnAsGround gives up on the siblings.
        /// </summary>
        private const int SiblingsLookedAt = 64;

        /// <summary>
        /// Hit buffer shared by Scan and ReachesIn; each call overwrites it, so results must be
        /// read before the other method runs.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[1024];
        /// <summary>
        /// Roots already given a verdict during the current Scan, so each one is classified once
        /// even when it has many colliders.
        /// </summary>
        private static readonly HashSet<GameObject> s_seen = new HashSet<GameObject>();
        /// <summary>
        /// Roots seen in the current Scan that have none of the components Known looks for; their
        /// later colliders are only tested as unbreakable.
        /// </summary>
        private static readonly HashSet<GameObject> s_unknown = new HashSet<GameObject>();
        /// <summary>
        /// Scratch results for AddDoorLandings, refilled by Scan for every landing.
        /// </summary>
        private static readonly List<SiteThing> s_landing = new List<SiteThing>();
        /// <summary>
        /// Blockers found on a door landing end up here and are never read.
        /// </summary>
        private static readonly List<Piece> s_landingBlockers = new List<Piece>();

        // What else lies within this site and what stands in the way of putting it there. It asks the
        // building's own box, corners included, not a round bound around its centre.
        public static void Scan(Footprint site, float bottom, float top, ColonyBuilding hut, GameObject ignore,
            Func<Piece, bool> matchesPlan, bool items, List<SiteThing> clear, List<Piece> blockers,
            List<Collider> unbreakable = null, List<Collider> graves = null, List<Collider> heldRocks = null)
        {
            // Every output list and per-scan cache is emptied first, so results never carry over
            // from an earlier scan; the optional lists are emptied only when given.
            clear.Clear();
            blockers.Clear();
            unbreakable?.Clear();
            graves?.Clear();
            heldRocks?.Clear();
            s_rockHolds.Clear();
            s_seen.Clear();
            s_unknown.Clear();
            // The box sits at the middle of the given height band, centred on the footprint.
            Vector3 centre = new Vector3(site.Centre.X, (bottom + top) / 2f, site.Centre.Z);
            // Half-height is at least 0.5, so the box is always at least 1 m tall; for example
            // bottom 10 and top 10.6 give a half-height of 0.5 rather than 0.3.
            Vector3 half = new Vector3(site.HalfX, Mathf.Max(0.5f, (top - bottom) / 2f), site.HalfZ);
            // All layers and triggers are asked for here; triggers are filtered later by
            // SiteRules.Counts and by the rock and grave checks.
            int hitCount = Physics.OverlapBoxNonAlloc(centre, half, s_hits, CoreVectors.U(site.Rotation),
                -1, QueryTriggerInteraction.Collide);
            // A full buffer means more colliders may have been dropped; the scan still goes on
            // with the first 1024.
            if (hitCount == s_hits.Length && !s_warnedFull)
            {
                s_warnedFull = true; // one line at a site, not one on every look at it
                Log.Warn($"A building site holds more than {s_hits.Length} colliders; only the first are looked at.");
            }
            // With no hut the site id is empty, which makes the own-site comparisons further down
            // never match.
            string site_ = hut != null ? hut.Id : "";
            for (int i = 0; i < hitCount; i++)
            {
                Collider hit = s_hits[i];
                if (hit == null) continue;
                // Any collider under a Heightmap belongs to the terrain and is skipped before any
                // other test.
                if (hit.GetComponentInParent<Heightmap>() != null) continue; // the ground under the site is fine to build on
                ZNetView view = hit.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    // What isn't on the network may still be something that can't be taken down.
                    // Our own site's ground doesn't count.
                    if (unbreakable != null && (ignore == null || !hit.transform.IsChildOf(ignore.transform)) && Unbreakable(hit))
                        unbreakable.Add(hit);
                    // Colliders not on the network never reach the verdicts below, even when they
                    // are not unbreakable.
                    continue;
                }
                GameObject root = view.gameObject;
                // Both the object to ignore and the hut itself are skipped, so rebuilding in place
                // doesn't block on its own building.
                if (root == ignore) continue; // the hut being moved or upgraded
                if (hut != null && root == hut.gameObject) continue;
                // Living characters are skipped; they move and are never cleared as part of a
                // site.
                if (root.GetComponent<Character>() != null) continue;
                MineRock5 mineRock5 = root.GetComponent<MineRock5>();
                MineRock mineRock = root.GetComponent<MineRock>();
                if (mineRock5 != null || mineRock != null)
                {
                    // Every solid, enabled collider of a mine rock goes to RockFound with itself
                    // as the part, so one rock can add several clear entries, one per part;
                    // HoldOf's cache keeps the neighbour search to once per rock.
                    if (!hit.isTrigger && hit.enabled)
                        RockFound(root, hit, hit, mineRock5 != null ? mineRock5.m_minToolTier : mineRock.m_minToolTier, site, site_, matchesPlan, clear, blockers, heldRocks);
                    continue;
                }
                // Whether a collider counts is left to SiteRules.Counts, given whether it is a
                // trigger and whether its root is a piece.
                if (!SiteRules.Counts(hit.isTrigger, root.GetComponent<Piece>() != null)) continue;
                // A grave or a dropped crate is loot, not something standing where the house goes.
                if (IsGraveOrCrate(root))
                {
                    // Trigger colliders of a grave or crate are dropped rather than listed.
                    if (graves != null && !hit.isTrigger) graves.Add(hit);
                    continue;
                }
                // A whole root goes to one verdict, so the checks below run once a root rather than once a collider.
                if (s_unknown.Contains(root))
                {
                    if (unbreakable != null && Unbreakable(hit)) unbreakable.Add(hit);
                    continue;
                }
                // The first collider of a root decides; any later colliders of the same root are
                // passed over here.
                if (!s_seen.Add(root)) continue;
                if (Known(root)) Classify(root, hit, site, site_, matchesPlan, items, clear, blockers, heldRocks);
                else
                {
                    // Marked unknown so its other colliders go straight to the unbreakable test
                    // without reaching Known again.
                    s_unknown.Add(root);
                    if (unbreakable != null && Unbreakable(hit)) unbreakable.Add(hit);
                }
            }
        }

        // A rock is cleared with the site unless something of another site holds it; when it blocks,
        // the piece holding it is named.
        private static void RockFound(GameObject root, Collider hit, Collider part, int tier, Footprint site,
            string thisSite, Func<Piece, bool> matchesPlan, List<SiteThing> clear, List<Piece> blockers,
            List<Collider> heldRocks)
        {
            // The hold is cached per rock root, so the many parts of one rock share one answer.
            RockHold standing = HoldOf(root, thisSite, matchesPlan);
            // The site is shrunk with Grow(-0.5f) before testing, so a rock that only grazes the
            // edge doesn't count as reaching in; any verdict other than Clear or Blocks adds
            // nothing.
            switch (SiteRules.Rock(standing.Another != null, standing.Own, Reaches(site.Grow(-0.5f), hit.bounds)))
            {
                case RockOnSite.Clear:
                    clear.Add(new SiteThing(root, ClearKind.Rock, tier, part)); break;
                case RockOnSite.Blocks:
                    // A piece holding several rocks is listed once, while every held rock collider
                    // is recorded.
                    if (!blockers.Contains(standing.Another)) blockers.Add(standing.Another);
                    heldRocks?.Add(hit); break;
            }
        }

        // What stands against a rock: a piece of the plan, or a piece of another site. Read once per rock
        // and scan.
        private sealed class RockHold
        {
            public Piece Another;
            public bool Own;
        }

        /// <summary>
        /// Cache of rock holds keyed by rock root; emptied at the start of each Scan.
        /// </summary>
        private static readonly Dictionary<GameObject, RockHold> s_rockHolds = new Dictionary<GameObject, RockHold>();
        private static readonly Collider[] s_touching = new Collider[64];
        /// <summary>
        /// Names of colliders already logged as ground, so each name is reported once while the
        /// game runs.
        /// </summary>
        private static readonly HashSet<string> s_toldGround = new HashSet<string>();
        private static readonly List<Renderer> s_renderers = new List<Renderer>();

        private static RockHold HoldOf(GameObject root, string thisSite, Func<Piece, bool> matchesPlan)
        {
            // A rock already asked about during this scan returns the same answer without new
            // overlaps.
            if (s_rockHolds.TryGetValue(root, out RockHold cached)) return cached;
            RockHold held = new RockHold();
            if (s_pieceMask == 0) s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            foreach (Collider rock in root.GetComponentsInChildren<Collider>())
            {
                if (rock == null || rock.isTrigger || !rock.enabled) continue;
                Bounds b = rock.bounds;
                // The search box is the rock part's world-aligned bounds grown by the margin on
                // each side; extents of (1, 2, 1) become (1.2, 2.2, 1.2).
                int count = Physics.OverlapBoxNonAlloc(b.center, b.extents + Vector3.one * RestsOnReach,
                    s_touching, Quaternion.identity, s_pieceMask, QueryTriggerInteraction.Ignore);
                // The search stops at the first piece of another site, but plan pieces met before
                // it still mark Own.
                for (int j = 0; j < count && held.Another == null; j++)
                {
                    Piece piece = s_touching[j] != null ? s_touching[j].GetComponentInParent<Piece>() : null;
                    ZNetView pieceView = piece != null ? piece.GetComponent<ZNetView>() : null;
                    if (piece == null || pieceView == null || !pieceView.IsValid()) continue;
                    if (PiecePlacer.IsWildVegetation(piece) || PiecePlacer.IsLooseItem(piece)) continue;
                    string pieceSite = PiecePlacer.SiteOf(piece.gameObject);
                    // Computed before the hut test so it stays false when this scan has no site
                    // id.
                    bool ownsIt = thisSite.Length > 0 && pieceSite == thisSite;
                    if (thisSite.Length > 0 && piece.GetComponent<ColonyBuilding>()?.Id == thisSite) continue; // the hut on the footprint isn't in the way of its own plan
                    // A piece that fits the plan marks the rock as the plan's own and isn't
                    // counted as another site's.
                    if (matchesPlan != null && matchesPlan(piece)) { held.Own = true; continue; }
                    if (ownsIt) continue;
                    // A leftover of a site whose building can no longer be found is ignored unless
                    // it is a room piece, which still holds the rock.
                    if (SiteRules.IsLeftover(pieceSite, thisSite, ColonyBuilding.FindById(pieceSite) != null)
                        && !HouseGather.IsRoomPiece(piece)) continue;
                    held.Another = piece;
                }
                if (held.Another != null) break;
            }
            // The answer is stored even when nothing holds the rock, so empty holds are not
            // searched again.
            s_rockHolds[root] = held;
            return held;
        }

        // Whether a footprint reaches over the given bounds at all.
        public static bool Reaches(Footprint footprint, Bounds bounds)
            => footprint.Overlaps(new Footprint(CoreVectors.V(bounds.center), Quat.Identity, bounds.extents.x, bounds.extents.z));

        // A grave, or a container that isn't a built piece: meant to be loot.
        private static bool IsGraveOrCrate(GameObject root)
            => root.GetComponent<TombStone>() != null || (root.GetComponent<Container>() != null && root.GetComponent<Piece>() == null);

        // What's worth a verdict of its own.
        private static bool Known(GameObject root)
            => root.GetComponent<Piece>() != null || root.GetComponent<ItemDrop>() != null
               || root.GetComponent<TreeBase>() != null || root.GetComponent<TreeLog>() != null
               || root.GetComponent<Destructible>() != null || root.GetComponent<Pickable>() != null
               || root.GetComponent<Plant>() != null;

        // A solid thing off the network that can't be taken down, told apart from the ground itself.
        internal static bool Unbreakable(Collider hit)
        {
            if (s_solidLayers == 0) s_solidLayers = LayerMask.GetMask("static_solid", "Default");
            if (!hit.enabled || (s_solidLayers & (1 << hit.gameObject.layer)) == 0) return false;
            Bounds bounds = hit.bounds;
            bool physical = hit.attachedRigidbody != null && !hit.attachedRigidbody.isKinematic;
            // The game's own ground height under the collider rather than the collider's lowest point.
            float ground = bounds.min.y;
            // Ground height is read from above the collider's centre; when there is no ZoneSystem,
            // read stays true while the ground keeps the collider's lowest point.
            bool read = ZoneSystem.instance == null || ZoneSystem.instance.GetGroundHeight(new Vector3(bounds.center.x, 1000f, bounds.center.z), out ground);
            // A failed read falls back to the collider's lowest point, so the height below is then
            // the collider's own height.
            if (!read || ZoneSystem.instance == null) ground = bounds.min.y;
            // Width is the larger horizontal size of the bounds; height is measured from the
            // game's ground up to the collider's top.
            float across = Mathf.Max(bounds.size.x, bounds.size.z);
            float height = bounds.max.y - ground;
            if (!SiteRules.Unbreakable(hit.isTrigger, physical, across, height, false)) return false;
            // The renderer search runs only when the ground height was read, and only for
            // colliders already judged big enough to be unbreakable.
            bool draws = read && DrawnAsGround(hit);
            if (!SiteRules.IsGround(read, draws)) return true;
            // Whether or not the log line is written, a collider read as ground is reported as not
            // unbreakable.
            if (s_toldGround.Add(hit.name))
                Log.Info($"Site check: '{hit.name}' (layer {LayerMask.LayerToName(hit.gameObject.layer)}, {across:0.0} m across) is read as the ground, not a rock: "
                    + (draws ? "it is drawn with the game's ground material" : "the game's own ground isn't found under it"));
            return false;
        }

        // Whether the collider is drawn with a ground material: on its own parents, its children, or a
        // sibling that covers it.
        internal static bool DrawnAsGround(Collider hit)
        {
            s_renderers.Clear();
            // Parents are searched including inactive ones, and the collider's own object counts
            // among them.
            hit.GetComponentsInParent(true, s_renderers);
            if (GroundLook(s_renderers)) return true;
            s_renderers.Clear();
            // Children are searched including inactive ones.
            hit.GetComponentsInChildren(true, s_renderers);
            if (GroundLook(s_renderers)) return true;
            // A sibling under the same parent may carry the look; a parent too busy to look at, or one
            // holding a heightmap, doesn't count.
            Transform level = hit.transform.parent;
            // A parent over the sibling limit, or one that carries a heightmap, ends the search
            // with no.
            if (level == null || level.childCount > SiblingsLookedAt || level.GetComponent<Heightmap>() != null) return false;
            bool crowded = false;
            // Any child whose subtree holds a heightmap, including the collider's own subtree,
            // marks the parent as terrain and ends the search with no.
            for (int k = 0; k < level.childCount && !crowded; k++)
                crowded = level.GetChild(k).GetComponentInChildren<Heightmap>(true) != null;
            if (crowded) return false;
            // Siblings are compared against the collider's world bounds; a sibling with the ground
            // look only counts when SiteRules.Covers says its renderer covers these bounds.
            Bounds hugAll = hit.bounds;
            for (int i = 0; i < level.childCount; i++)
            {
                Transform sibling = level.GetChild(i);
                if (sibling == hit.transform) continue;
                s_renderers.Clear();
                // Only renderers on the sibling itself are read, not those on its children.
                sibling.GetComponents(s_renderers);
                foreach (Renderer look in s_renderers)
                {
                    if (look == null) continue;
                    Bounds b = look.bounds;
                    bool hugs = SiteRules.Covers(CoreVectors.V(b.center), CoreVectors.V(b.size), CoreVectors.V(hugAll.center), CoreVectors.V(hugAll.size));
                    // The look and the cover result are passed to SiteRules.NeighbourIsGround with
                    // both middle flags false; the first sibling it accepts ends the search with
                    // yes.
                    if (SiteRules.NeighbourIsGround(GroundLook(look), false, false, hugs)) return true;
                }
            }
            return false;
        }

        // A heightmap's own terrain renderer isn't asked.
        private static bool GroundLook(Renderer renderer)
        {
            if (renderer == null || renderer.GetComponent<Heightmap>() != null) return false;
            // A material counts when SiteRules.IsGroundLook accepts its shader name or its
            // material name; a missing shader is passed as null.
            foreach (Material look in renderer.sharedMaterials)
                if (look != null && SiteRules.IsGroundLook(look.shader != null ? look.shader.name : null, look.name)) return true;
            return false;
        }

        private static bool GroundLook(List<Renderer> renderers)
        {
            foreach (Renderer renderer in renderers)
                if (renderer != null && renderer.GetComponent<Heightmap>() == null)
                    if (GroundLook(renderer)) return true;
            return false;
        }

        // Whether any of the given things lies within the footprint, with a name for each for the log.
        public static bool ReachesIn(Footprint inside, float bottom, float top, List<Collider> things,
            List<string> names)
        {
            // An empty list returns false without touching the physics scene or the names list.
            if (things.Count == 0) return false;
            Vector3 centre = new Vector3(inside.Centre.X, (bottom + top) / 2f, inside.Centre.Z);
            // Each half-size is at least 0.05 across and 0.5 in height, so a footprint of zero
            // width still has a small box to test.
            Vector3 half = new Vector3(Mathf.Max(0.05f, inside.HalfX), Mathf.Max(0.5f, (top - bottom) / 2f), Mathf.Max(0.05f, inside.HalfZ));
            // Triggers are ignored here, and the shared hit buffer from Scan is overwritten.
            int count = Physics.OverlapBoxNonAlloc(centre, half, s_hits, CoreVectors.U(inside.Rotation),
                -1, QueryTriggerInteraction.Ignore);
            bool reaches = false;
            for (int i = 0; i < count; i++)
            {
                // Colliders are matched by reference, so only the same collider objects collected
                // earlier can match.
                if (!things.Contains(s_hits[i])) continue;
                reaches = true;
                Bounds b = s_hits[i].bounds; // the whole rock counts, not the part of it the site's box caught
                // Names are appended without clearing the list; a rock at (12.4, -3.7) that is
                // 4.25 m wide reads as its root name, then (12, -4), then 4.3 m across.
                names.Add($"{s_hits[i].transform.root.name} ({b.center.x:0}, {b.center.z:0}), {Mathf.Max(b.size.x, b.size.z):0.0} m across");
            }
            return reaches;
        }

        // What's in front of a door: the landing a body needs to open the door and walk in.
        public static void AddDoorLandings(IEnumerable<Footprint> landings, float bottom, float top,
            ColonyBuilding hut, Func<Piece, bool> matchesPlan, List<SiteThing> clear)
        {
            // Keys already in the clear list are taken first, so nothing found on the site is
            // added twice by a landing.
            HashSet<string> cleared = new HashSet<string>(clear.Select(t => t.Key));
            foreach (Footprint landing in landings)
            {
                // Each landing is scanned with items off and no object ignored; no unbreakable,
                // grave or held-rock lists are asked for.
                Scan(landing, bottom, top, hut, null, matchesPlan, false, s_landing, s_landingBlockers);
                foreach (SiteThing thing in s_landing)
                {
                    // Only kinds that SiteRules allows in front of a door are kept, and a key
                    // found on two overlapping landings is added once.
                    if (SiteRules.ClearsInFrontOfDoor(thing.Kind) && cleared.Add(thing.Key)) clear.Add(thing);
                }
            }
        }

        private static void Classify(GameObject root, Collider hit, Footprint site, string thisSite,
            Func<Piece, bool> matchesPlan, bool items, List<SiteThing> clear, List<Piece> blockers,
            List<Collider> heldRocks)
        {
            // Inside is judged from the root's pivot position, not its bounds, so a large object
            // whose pivot lies outside counts as outside.
            bool inside = site.Contains(CoreVectors.V(root.transform.position));
            Piece piece = root.GetComponent<Piece>();
            // Clearing piece here lets wild vegetation and loose items fall through to the item,
            // tree and plant checks below.
            if (PiecePlacer.IsWildVegetation(piece)) piece = null; // a wild tree/bush is vegetation, not building standing in the way
            if (PiecePlacer.IsLooseItem(piece)) piece = null;      // dropped in deconstruction/combat: loot, not building standing in the way
            if (piece != null)
            {
                // Wild vegetation is terrain: never something to demolish on a site, and never a gate of
                // the plan.
                if (root.GetComponent<Plant>() != null && !piece.IsPlacedByPlayer())
                {
                    // Wild plant pieces outside the site are neither cleared nor counted as
                    // blockers.
                    if (inside) clear.Add(new SiteThing(root, ClearKind.Plant, 0));
                    return;
                }
                string pieceSite = PiecePlacer.SiteOf(root);
                // An empty site id never matches, because the length test comes first.
                if (pieceSite.Length > 0 && pieceSite == thisSite) return; // our own plan, gone or still standing either way
                FieldMarker field = root.GetComponent<FieldMarker>();
                if (SiteRules.OwnField(field != null, field != null ? field.FarmId : "", thisSite)) return;
                // A piece that fits the plan is left standing and isn't a blocker.
                if (matchesPlan != null && matchesPlan(piece)) return;
                if (SiteRules.IsLeftover(pieceSite, thisSite, ColonyBuilding.FindById(pieceSite) != null)
                    && !PiecePlacer.IsPlayersBed(piece)
                    && !HouseGather.IsRoomPiece(piece))
                {
                    // A leftover of a site that's gone is taken down, not left standing in the way.
                    clear.Add(new SiteThing(root, ClearKind.Leftover, 0, null, piece));
                    return;
                }
                // Anything left is a blocker; a player's bed or a room piece of a lost site lands
                // here instead of being cleared.
                blockers.Add(piece);
                return;
            }
            // A dropped item within the site is carried off when the rules allow it.
            ItemDrop drop = root.GetComponent<ItemDrop>();
            if (drop != null)
            {
                // Items are taken only when the caller asks for them, and only when lying inside
                // by their pivot.
                if (items && inside && CanCarryOff(drop.m_itemData))
                    clear.Add(new SiteThing(root, ClearKind.Item, 0));
                return;
            }
            TreeBase tree = root.GetComponent<TreeBase>();
            if (tree != null)
            {
                // A standing tree is cleared only when its pivot is inside, and carries its tool
                // tier for felling.
                if (inside) clear.Add(new SiteThing(root, ClearKind.Tree, tree.m_minToolTier));
                return;
            }
            TreeLog log = root.GetComponent<TreeLog>();
            if (log != null)
            {
                // A log can be in the way when only its centre or a corner of its bounds lies on
                // the full site.
                if (SiteRules.InTheWay(ClearKind.Log, inside, Touches(site, hit.bounds))) clear.Add(new SiteThing(root, ClearKind.Log, log.m_minToolTier));
                return;
            }
            Destructible destructible = root.GetComponent<Destructible>();
            // A destructible rock is judged as a rock.
            if (destructible != null && destructible.GetDestructibleType() != DestructibleType.Tree && IsRock(destructible))
            { RockFound(root, hit, null, destructible.m_minToolTier, site, thisSite, matchesPlan, clear, blockers, heldRocks); return; }
            // Stumps are tested against the site shrunk with Grow(-0.5f), so one just past the
            // edge is left alone.
            if (destructible != null && destructible.GetDestructibleType() == DestructibleType.Tree)
            {
                if (SiteRules.InTheWay(ClearKind.Stump, inside, Touches(site.Grow(-0.5f), hit.bounds))) clear.Add(new SiteThing(root, ClearKind.Stump, destructible.m_minToolTier));
                return;
            }
            // Past this point only small vegetation remains, and it only matters inside.
            if (!inside) return; // smaller vegetation (a dead stick, a bush) standing outside a site isn't in anyone's way
            // Any other destructible, and any pickable or planted thing, inside is cleared as a
            // plant with tier 0; anything else is left alone.
            if (destructible != null) clear.Add(new SiteThing(root, ClearKind.Plant, 0));
            else if (root.GetComponent<Pickable>() != null || root.GetComponent<Plant>() != null)
                clear.Add(new SiteThing(root, ClearKind.Plant, 0));
        }

        // Whether a drop can be carried off by hand: its stack size, quality, wear and crafter mark decide.
        private static bool CanCarryOff(ItemDrop.ItemData item)
            => SiteRules.CanCarryOff(item.m_shared.m_maxStackSize, item.m_quality,
                item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability(),
                !string.IsNullOrEmpty(item.m_crafterName));

        // A rock is hurt by a pickaxe and not by chopping.
        private static bool IsRock(Destructible destructible)
            => Hurts(destructible.m_damages.m_pickaxe)
               && !Hurts(destructible.m_damages.m_chop);

        /// <summary>
        /// Every modifier except Immune and Ignore counts as hurting, so Resistant and
        /// VeryResistant still count.
        /// </summary>
        private static bool Hurts(HitData.DamageModifier modifier)
            => modifier != HitData.DamageModifier.Immune && modifier != HitData.DamageModifier.Ignore;

        // Whether the centre or any corner of the bounds lies within the site.
        private static bool Touches(Footprint site, Bounds bounds)
        {
            // The four corners are tested at the centre's height; a log 6 m long whose centre is
            // outside but whose corner reaches 1 m in still touches.
            if (site.Contains(CoreVectors.V(bounds.center))) return true;
            foreach (float x in new[] { bounds.min.x, bounds.max.x })
                foreach (float z in new[] { bounds.min.z, bounds.max.z })
                    if (site.Contains(new Vec3(x, bounds.center.y, z))) return true;
            return false;
        }

        public static ColonyBuilding ColonyFor(Vector3 chest)
            => ColonyAreas.BuildingAt(chest);

        /// <summary>
        /// With no colony at the chest a null colony id is passed on to
        /// ConstructionModule.ColonyBuilderLevel.
        /// </summary>
        public static int BuilderLevelFor(Vector3 chest)
            => ConstructionModule.ColonyBuilderLevel(ColonyFor(chest)?.ColonyId);

        public static List<ToolInfo> ToolsAtHandFor(Vector3 chest)
        {
            string colonyId = ColonyFor(chest)?.ColonyId;
            // Outside any colony a new empty list is returned, never null.
            if (!string.IsNullOrEmpty(colonyId)) return BuilderTools.AtHandInColony(colonyId, chest);
            return new List<ToolInfo>();
        }

        public static void CheckPlace(SiteFindings findings, Footprint site, Vector3 chest, ConstructionModule self,
            BuildingType type = null, bool upgrade = false)
        {
            // The centre and every corner of the footprint are all tested, so any one of them
            // outside or warded turns the site red.
            List<Vector3> points = new List<Vector3> { CoreVectors.U(site.Centre) };
            points.AddRange(site.Corners().Select(c => CoreVectors.U(c)));
            // The place rules run first, then every other active site is compared with this one.
            CheckRules(findings, chest, points, self, type, upgrade);
            // Another site's unfinished plan on part of this footprint: the two plans would work the same ground.
            foreach (ConstructionModule other in ConstructionModule.All)
            {
                if (other == null || other == self || !other.IsValid) continue;
                BuildOrderRecord otherOrder = other.Order;
                // Sites with no order or a finished order are skipped; only unfinished plans
                // conflict.
                if (otherOrder == null || otherOrder.State == BuildState.Done) continue;
                Footprint otherSite = other.SiteFootprint;
                // One red is added for each overlapping unfinished site.
                if (otherSite != null && otherSite.Overlaps(site)) findings.AddRed(RedReason.OtherSite);
            }
        }

        // Where the colony can build: water, no-build zones, wards, the colony's own area and the caps
        // on some building types.
        public static void CheckRules(SiteFindings findings, Vector3 chest, IList<Vector3> points, ConstructionModule self,
            BuildingType type, bool upgrade = false)
        {
            // Only the chest's height is tested against the water level, not the footprint points.
            if (chest.y < ZoneSystem.instance.m_waterLevel) findings.AddRed(RedReason.Water);
            foreach (Vector3 p in points)
            {
                // Each failing point adds its own red, so one site can add the same reason several
                // times.
                if (Location.IsInsideNoBuildLocation(p)) findings.AddRed(RedReason.NoBuild);
                if (!PrivateArea.CheckAccess(p, 0f, false, false)) findings.AddRed(RedReason.Ward);
            }
            // The colony is the one whose area holds the chest; with none, area stays null.
            ColonyBuilding inside = ColonyFor(chest);
            List<AreaCircle> area = inside != null ? ColonyAreas.CirclesOf(inside.ColonyId) : null;
            string own = self != null && self.Building != null ? self.Building.ColonyId : null;
            // SiteRules-style choice: ColonyArea.AsksBorder decides, from the upgrade flag and the
            // site's own colony, whether the strict chest-colony border applies or only the
            // own-colony test below.
            if (ColonyArea.AsksBorder(upgrade, own))
            {
                // Every point has to lie within the colony the chest stands in.
                if (inside == null || points.Any(p => !ColonyArea.Contains(area, ColonyAreas.Ground(p))))
                    findings.AddRed(RedReason.OutsideColony);
            }
            else
            {
                // A point outside the own colony only counts when it lies in another colony.
                List<AreaCircle> ownArea = ColonyAreas.CirclesOf(own);
                if (points.Any(p => !ColonyArea.Contains(ownArea, ColonyAreas.Ground(p))
                        && ColonyArea.OtherColony(own, ColonyAreas.ColonyAt(p))))
                    findings.AddRed(RedReason.OutsideColony);
            }
            // The cap checks run only for a new site (no module yet), inside a colony, with a
            // known type.
            if (inside != null && self == null && type != null && type.Id == "storehouse")
            {
                string colonyId = inside.ColonyId;
                // Storehouses counted are the valid ones in the same colony; whether a builder hut
                // exists there is passed alongside.
                int other = ColonyBuilding.All.Count(b => b != null && b.IsValid
                    && b.IsStorehouse && b.ColonyId == colonyId);
                bool anyBuilder = ColonyBuilding.All.Any(b => b != null && b.IsValid
                    && b.TypeId == "builder_hut" && b.ColonyId == colonyId);
                // Whatever StorehouseRules.PlaceRed returns is added as the finding.
                findings.AddRed(StorehouseRules.PlaceRed(other, anyBuilder));
            }
            if (inside != null && self == null && type != null && type.Id == "meadhall")
            {
                string colonyId = inside.ColonyId;
                findings.AddRed(MeadHallRules.PlaceRed(ColonyBuilding.All.Count(b => b != null && b.IsValid
                    && b.IsMeadHall && b.ColonyId == colonyId)));
            }
            if (inside != null && self == null && type != null && type.Id == "miner_hut")
            {
                string colonyId = inside.ColonyId;
                findings.AddRed(MinerHutRules.PlaceRed(ColonyBuilding.All.Count(b => b != null && b.IsValid
                    && b.IsMinerHut && b.ColonyId == colonyId)));
            }
            if (inside != null && self == null && type != null && type.Id == "smelter_hut")
            {
                string colonyId = inside.ColonyId;
                // The smelter count is checked against the hut cap from the colony's hall perks.
                findings.AddRed(SmelterRules.PlaceRed(ColonyBuilding.All.Count(b => b != null && b.IsValid
                    && b.IsSmelterHut && b.ColonyId == colonyId), HallRules.PerksOf(colonyId).HutCap));
            }
        }
    }
}
