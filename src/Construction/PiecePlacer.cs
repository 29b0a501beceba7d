/*
 * Places construction pieces for planned sites much as a player would, finds what already stands,
 * blocks or is held where a planned piece goes, and removes pieces again. Prefab lookups pass
 * through a build-tool allow list that is read from the ObjectDB and reread on demand. Placement
 * writes a site tag into each new piece's ZDO, and later queries read it back through SiteOf to
 * tell a site's own pieces from other sites' and from hand-placed ones. Overlap queries share
 * static scratch buffers, so each result is valid only until the next call and the class is meant
 * for the main thread. Signs, fuel and ammo survive a rebuild: KeptValues reads them into one
 * record and SetKeptValues writes that record onto the replacement.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Puts pieces down the way a player would (the piece's own placement effect, WearNTear settling in),
    /// tagging each new GameObject with the planned site it belongs to (ZDO string <see cref="SiteKey"/>),
    /// and answers what stands, blocks or is held where a piece goes.
    /// </summary>
    internal static class PiecePlacer
    {
        /// <summary>
        /// ZDO string key holding the site id that Place writes and SiteOf reads; an empty value
        /// means the piece belongs to no site.
        /// </summary>
        public const string SiteKey = "vc_site";
        /// <summary>
        /// Finds the bottom of the piece's solid colliders and the terrain height under its pivot,
        /// and lets TakeDownDrop.HeightOffset decide whether returned resources need a height
        /// offset. The offset is written onto m_returnResourceHeightOffset only when HeightOffset
        /// reports one. With no solid colliders, or with no ZoneSystem, NaN is passed along and
        /// HeightOffset decides.
        /// </summary>
        internal static void DropByFoot(Piece piece)
        {
            float lowest = float.NaN;
            foreach (Collider col in piece.GetComponentsInChildren<Collider>())
            {
                if (!col.enabled || col.isTrigger)
                {
                    continue;   // a trigger saying "a player stands here" is none of the ground's business
                }
                // The first solid collider seeds the minimum and later ones can only lower it. For
                // example, bottoms at 10.2 and 9.8 give 9.8.
                lowest = float.IsNaN(lowest) ? col.bounds.min.y : Mathf.Min(lowest, col.bounds.min.y);
            }
            Vector3 at = piece.transform.position;
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : float.NaN;
            if (TakeDownDrop.HeightOffset(at.y, lowest, ground, out float lift))
            {
                piece.m_returnResourceHeightOffset = lift;
            }
        }

        /// <summary>
        /// Layer masks are read lazily on first use; zero means "not read yet".
        /// </summary>
        private static int s_characterMask;
        private static int s_pieceMask;
        /// <summary>
        /// s_near is a scratch list reused by each FindStanding call. Physics hits are capped at 64
        /// by s_blockHits, so overlaps beyond that are never seen.
        /// </summary>
        private static readonly List<Piece> s_near = new List<Piece>();
        private static readonly Collider[] s_blockHits = new Collider[64];

        /// <summary>
        /// Returns the prefab only when some build tool lists it, so a name from a design or saved
        /// plan can't place arbitrary objects. An unknown name returns null silently. A real prefab
        /// that no tool lists returns null and is warned about once per name, because
        /// s_refusedWarned keeps every name it has seen.
        /// </summary>
        public static GameObject Prefab(string name)
        {
            if (ZNetScene.instance == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            // found by prefab name only, but a builder only hammers up what a build tool shows
            if (Buildable(name))
            {
                return ZNetScene.instance.GetPrefab(name);
            }
            if (ZNetScene.instance.GetPrefab(name) != null && s_refusedWarned.Add(name))
            {
                Log.Warn($"'{name}' isn't a piece on any build tool's list: a builder won't put it up " +
                    "(a design or a saved plan names it)");
            }
            return null;
        }
        /// <summary>Every piece any build tool in the ObjectDB lists, read once per ObjectDB; a name not on the
        /// list triggers a reread, throttled to once per 10 s for names already asked about and capped at 200 names.</summary>
        private static BuildablePieces s_buildable;
        private static ObjectDB s_buildableFrom;
        private static float s_buildableReadAt = -1000f;
        private static readonly HashSet<string> s_refusedWarned = new HashSet<string>();
        private static readonly HashSet<string> s_rereadFor = new HashSet<string>();
        /// <summary>
        /// Answers from the cached list when it is fresh and allows the name. On a miss it rereads
        /// the ObjectDB unless the last read is under 10 s old and the name was already asked
        /// about, or 200 names are already recorded. For example, a new name asked 3 s after a read
        /// triggers one reread, and the same name again at 5 s returns false without rereading.
        /// Nothing here empties s_rereadFor, so after 200 recorded names every miss within 10 s of
        /// a read returns false.
        /// </summary>
        private static bool Buildable(string name)
        {
            ObjectDB db = ObjectDB.instance;
            // A different ObjectDB instance, such as after a new world loads, always forces a full
            // reread regardless of the throttle.
            bool stale = s_buildable == null || s_buildableFrom != db;
            if (!stale && s_buildable.Allows(name))
            {
                return true;
            }
            if (!stale && Time.time - s_buildableReadAt < 10f && (s_rereadFor.Count >= 200 || !s_rereadFor.Add(name)))
            {
                return false;
            }
            // Each item with a build piece table contributes its non-null piece names. A null
            // ObjectDB yields an empty list, which allows nothing until the next reread.
            List<IEnumerable<string>> read = new List<IEnumerable<string>>();
            if (db != null)
            {
                foreach (GameObject item in db.m_items)
                {
                    PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                    if (table != null && table.m_pieces != null)
                    {
                        read.Add(table.m_pieces.Where(p => p != null).Select(p => p.name).ToList());
                    }
                }
            }
            s_buildable = new BuildablePieces(read);
            s_buildableFrom = db;
            s_buildableReadAt = Time.time;
            return s_buildable.Allows(name);
        }

        /// <summary>The piece already standing where this one should go, or <c>null</c>, searched among the
        /// pieces within half a metre of the planned position.</summary>
        public static Piece FindStanding(PlannedPiece planned)
        {
            // Only pieces within half a metre are gathered here, so the fire fallback in the list
            // overload can never reach farther than that through this entry point.
            s_near.Clear();
            Piece.GetAllPiecesInRadius(CoreVectors.U(planned.Position), 0.5f, s_near);
            return FindStanding(planned, s_near);
        }

        /// <summary>The piece already standing where this one should go, from an already-read list: same prefab
        /// at the same placement, or for a fireplace the nearest fire that passes the fire match.</summary>
        public static Piece FindStanding(PlannedPiece planned, IReadOnlyList<Piece> candidates)
        {
            Vector3 position = CoreVectors.U(planned.Position);
            Quaternion rotation = CoreVectors.U(planned.Rotation);
            foreach (Piece piece in candidates)
            {
                // A candidate must lie within OccupiedMargin (5 cm) and also pass
                // DesignDiff.SamePiece on distance and turn angle before its prefab name is
                // compared. The first such match in list order wins, not the nearest.
                if (piece == null || Vector3.Distance(piece.transform.position, position) > OccupiedMargin
                    || !DesignDiff.SamePiece(Vector3.Distance(piece.transform.position, position),
                        Quaternion.Angle(piece.transform.rotation, rotation)))
                {
                    continue;
                }
                if (Utils.GetPrefabName(piece.gameObject) == planned.Prefab)
                {
                    return piece;
                }
            }
            // Only fireplaces get a second, looser pass, because the exact same-prefab, same-pose
            // match has already failed for them.
            return IsFire(planned.Prefab) ? NudgedFire(planned, position, candidates) : null;
        }

        /// <summary>The nearest candidate that <see cref="DesignDiff.SameFire"/> accepts, or <c>null</c>.</summary>
        private static Piece NudgedFire(PlannedPiece planned, Vector3 position, IReadOnlyList<Piece> candidates)
        {
            // Keeps the closest candidate so far. A candidate at the same distance as the current
            // best is skipped, so on ties the earlier one in the list wins.
            Piece found = null;
            float nearest = float.MaxValue;
            foreach (Piece piece in candidates)
            {
                if (piece == null)
                {
                    continue;
                }
                float distance = Vector3.Distance(piece.transform.position, position);
                if (distance >= nearest)
                {
                    continue;
                }
                // DesignDiff.SameFire judges the distance, whether the prefab is the planned one,
                // and whether the piece carries any site tag. The distance check above only prunes
                // candidates that can't beat the current best.
                if (DesignDiff.SameFire(distance, Utils.GetPrefabName(piece.gameObject) == planned.Prefab,
                    SiteOf(piece.gameObject).Length > 0))
                {
                    found = piece;
                    nearest = distance;
                }
            }
            return found;
        }

        /// <summary>
        /// Caches per prefab name whether the prefab has a Fireplace component.
        /// </summary>
        private static readonly Dictionary<string, bool> s_isFire = new Dictionary<string, bool>();

        /// <summary>Whether this piece's prefab is a fireplace (any tier). Cached per prefab name.</summary>
        public static bool IsFire(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }
            if (s_isFire.TryGetValue(prefabName, out bool known))
            {
                return known;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            bool isFire = prefab != null && prefab.GetComponent<Fireplace>() != null;
            if (prefab != null)
            {
                s_isFire[prefabName] = isFire;   // only once the prefab resolved; a pre-zone-load miss must not stick
            }
            return isFire;
        }

        /// <summary>Describes the nearest piece within <paramref name="reach"/> of this spot whose prefab is the planned
        /// one or whose site tag is the one being tended: its prefab, distance, turn and whose site it belongs to.</summary>
        public static string WhatStandsInstead(PlannedPiece planned, IReadOnlyList<Piece> candidates, string siteId, float reach)
        {
            // Unlike FindStanding, this accepts any distance up to reach and any turn. It reports
            // the nearest piece that either has the planned prefab or carries this site's tag, so
            // a wrong piece of this site is described too.
            Vector3 position = CoreVectors.U(planned.Position);
            Quaternion rotation = CoreVectors.U(planned.Rotation);
            Piece found = null;
            float nearest = float.MaxValue;
            foreach (Piece piece in candidates)
            {
                if (piece == null)
                {
                    continue;
                }
                float distance = Vector3.Distance(piece.transform.position, position);
                // A distance equal to the best so far is skipped, so the earliest of equally near
                // pieces is the one described.
                if (distance > reach || distance >= nearest)
                {
                    continue;
                }
                if (Utils.GetPrefabName(piece.gameObject) == planned.Prefab || SiteOf(piece.gameObject) == siteId)
                {
                    found = piece;
                    nearest = distance;
                }
            }
            if (found == null)
            {
                // For example, a reach of 2.5 prints "nothing of its kind or of this site within
                // 2.5 m".
                return $"nothing of its kind or of this site within {reach:0.#} m";
            }
            string site = SiteOf(found.gameObject);
            // Produces text such as "wood_wall stands 0.12 m off, turned 90°, this site's". The
            // last part reads "site X's" for another site's tag and "not a site's" when the tag is
            // empty.
            return $"{Utils.GetPrefabName(found.gameObject)} stands {nearest:0.00} m off, turned {Quaternion.Angle(found.transform.rotation, rotation):0}°, " +
                (site == siteId ? "this site's" : site.Length > 0 ? $"site {site}'s" : "not a site's");
        }

        /// <summary>The first standing piece whose colliders overlap the new piece's shrunken box and that
        /// <see cref="SiteRules.IsInTheWay"/> counts as a blocker, or null. Wild vegetation and loose items never block.</summary>
        public static Piece InTheWay(GameObject prefab, Vector3 position, Quaternion rotation, ColonyBuilding hut,
            System.Func<Piece, bool> matchesPlan)
        {
            // piece layers only
            if (s_pieceMask == 0)
            {
                // Only the two piece layers are tested, so characters, terrain and loose physics
                // objects on other layers never register as blockers here.
                s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            }
            // Each half-extent shrinks by 15 cm but never below 5 cm, so neighbours that merely
            // touch faces don't overlap. For example, half-extents (1, 0.1, 2) become (0.85, 0.05,
            // 1.85). The box centre is the prefab's local centre turned into the world pose.
            Bounds shape = PieceShape.Of(prefab).Extents;
            Vector3 halfExtents = Vector3.Max(shape.extents - Vector3.one * 0.15f, Vector3.one * OccupiedMargin);
            int hits = Physics.OverlapBoxNonAlloc(position + rotation * shape.center, halfExtents, s_blockHits, rotation, s_pieceMask);
            string hutId = hut != null ? hut.Id : "";
            for (int i = 0; i < hits; i++)
            {
                // A hit is credited to the Piece it sits under. Vegetation and loose items are
                // dropped before the site rules are consulted.
                Piece piece = s_blockHits[i].GetComponentInParent<Piece>();
                if (piece == null || IsWildVegetation(piece) || IsLooseItem(piece))
                {
                    continue;
                }
                // mine is true only when the hit is the hut's own object. The blocker decision
                // itself belongs to SiteRules.IsInTheWay, which also gets the hit's site tag, the
                // hut id ("" without a hut) and the caller's plan match.
                bool mine = hut != null && piece.gameObject == hut.gameObject;
                if (SiteRules.IsInTheWay(mine, SiteOf(piece.gameObject), hutId, matchesPlan(piece)))
                {
                    return piece;
                }
            }
            return null;
        }

        /// <summary>Whether any of the given colliders lies where the piece would go, on any layer; triggers
        /// are ignored.</summary>
        public static bool IntoAny(GameObject prefab, Vector3 position, Quaternion rotation, List<Collider> things)
        {
            // A null or empty list short-circuits before any physics query runs.
            if (things == null || things.Count == 0)
            {
                return false;
            }
            // Uses the same shrunk box as InTheWay but tests every layer, so the given colliders
            // are found whatever layer they are on. Membership is a linear Contains over the
            // caller's list for each hit.
            Bounds shape = PieceShape.Of(prefab).Extents;
            Vector3 halfExtents = Vector3.Max(shape.extents - Vector3.one * 0.15f, Vector3.one * OccupiedMargin);
            int hits = Physics.OverlapBoxNonAlloc(position + rotation * shape.center, halfExtents, s_blockHits,
                rotation, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                if (things.Contains(s_blockHits[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This 5 cm figure does three jobs: the distance tolerance in FindStanding, the floor for
        /// shrunk half-extents, and the growth added to collider boxes when looking for characters.
        /// </summary>
        private const float OccupiedMargin = 0.05f;

        /// <summary>Whether anyone is where a piece would sit: its own collider boxes, not its bounding box, with a
        /// small margin.</summary>
        public static bool Occupied(GameObject prefab, Vector3 position, Quaternion rotation, Character ignore)
        {
            // The ignored character, usually the builder itself, doesn't count as occupying the
            // spot.
            return CharactersAt(prefab, position, rotation).Any(c => c != ignore);
        }

        /// <summary>Whether this piece is a bed that <see cref="TakeDownRules.LeaveStanding"/> keeps standing,
        /// judged by the owner stored on its ZDO.</summary>
        public static bool IsPlayersBed(Piece piece)
        {
            // Anything without a Bed component is never treated as a player's bed.
            if (piece == null || piece.GetComponent<Bed>() == null)
            {
                return false;
            }
            ZNetView view = piece.GetComponent<ZNetView>();
            // The owner falls back to 0 when the ZDO isn't valid. TakeDownRules.LeaveStanding then
            // decides what a zero owner means.
            long owner = view != null && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
            return TakeDownRules.LeaveStanding(true, owner);
        }

        /// <summary>Who's in the way, by name.</summary>
        public static string Occupants(GameObject prefab, Vector3 position, Quaternion rotation, Character ignore)
        {
            // Distinct merges equal hover names, so two characters with the same name are listed
            // once.
            return string.Join(", ", CharactersAt(prefab, position, rotation).Where(c => c != ignore).Select(c => c.GetHoverName()).Distinct());
        }

        /// <summary>The settlers (characters carrying a <see cref="CitizenAI"/>) standing where a piece would go,
        /// excluding <c>ignore</c>.</summary>
        public static List<CitizenAI> SettlersAt(GameObject prefab, Vector3 position, Quaternion rotation, Character ignore = null)
        {
            // Characters without a CitizenAI, such as players and creatures, are dropped, so the
            // result can be empty while Occupied is true.
            return CharactersAt(prefab, position, rotation)
                .Where(c => c != ignore)
                .Select(c => c.GetComponent<CitizenAI>())
                .Where(ai => ai != null)
                .ToList();
        }

        /// <summary>Whether <paramref name="who"/> specifically is standing where the piece would go.</summary>
        public static bool Covers(GameObject prefab, Vector3 position, Quaternion rotation, Character who)
        {
            return CharactersAt(prefab, position, rotation).Contains(who);
        }

        private static List<Character> CharactersAt(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            // Covers the character layers including networked, ghost and no-environment
            // characters.
            if (s_characterMask == 0)
            {
                s_characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
            }
            // Tests each collider box, grown by OccupiedMargin and turned by both the piece pose
            // and the box's own rotation. This means an L-shaped piece doesn't report someone
            // standing in its empty corner. Only a prefab with no collider boxes falls back to its
            // whole bounds, without the margin. Each call allocates a fresh list, unlike the
            // shared hit buffer.
            PieceShape shape = PieceShape.Of(prefab);
            List<Character> found = new List<Character>();
            bool tested = false;
            foreach (PieceShape.WorldBox box in shape.ColliderBoxes())       // the collider boxes, not the bounding box
            {
                tested = true;
                AddCharacters(found, Physics.OverlapBox(position + rotation * box.Center,
                    box.Half + Vector3.one * OccupiedMargin, rotation * box.Rotation, s_characterMask));
            }
            if (!tested)
            {
                Bounds extents = shape.Extents;
                AddCharacters(found, Physics.OverlapBox(position + rotation * extents.center,
                    extents.extents, rotation, s_characterMask));
            }
            return found;
        }

        /// <summary>
        /// A character with several colliders would be hit several times; the Contains check keeps
        /// each character once.
        /// </summary>
        private static void AddCharacters(List<Character> found, Collider[] hits)
        {
            foreach (Collider hit in hits)
            {
                Character who = hit.GetComponentInParent<Character>();
                if (who != null && !found.Contains(who))
                {
                    found.Add(who);
                }
            }
        }

        /// <summary>The highest point of the piece's collision box at this transform, and the ground
        /// under its middle: the two ends of a raise plan.</summary>
        public static void TopAndGround(GameObject prefab, Vector3 position, Quaternion rotation,
            out float top, out float ground)
        {
            // Takes the highest of the eight turned corners, because rotation can lift a low
            // corner above the unrotated top. Each bit of i picks min or max on one axis; for
            // example, i = 5 (binary 101) is (max.x, min.y, max.z).
            Bounds shape = PieceShape.Of(prefab).Extents;
            top = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? shape.min.x : shape.max.x,
                    (i & 2) == 0 ? shape.min.y : shape.max.y, (i & 4) == 0 ? shape.min.z : shape.max.z);
                top = Mathf.Max(top, (position + rotation * corner).y);
            }
            // Ground height is read under the pivot, not under the box centre, and
            // ZoneSystem.instance must exist when this is called.
            ground = ZoneSystem.instance.GetGroundHeight(position);
        }

        /// <summary>Instantiates the piece at the pose, tags it as part of this site, lets WearNTear
        /// settle in and plays the placement effect, no game menus involved.</summary>
        public static GameObject Place(GameObject prefab, Vector3 position, Quaternion rotation, string siteId, long creator)
        {
            // Order matters: the creator and site tag go onto the ZDO before WearNTear.OnPlaced
            // runs and before the effect plays, so the piece is tagged by the time it settles. A
            // creator of 0 leaves the piece without a creator, and a null siteId is stored as "".
            GameObject instance = Object.Instantiate(prefab, position, rotation);
            Piece piece = instance.GetComponent<Piece>();
            if (piece != null && creator != 0)
            {
                piece.SetCreator(creator, default(Splatform.PlatformUserID));
            }
            ZNetView view = instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set(SiteKey, siteId ?? "");
            }
            WearNTear wnt = instance.GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.OnPlaced();
            }
            if (piece != null)
            {
                piece.m_placeEffect.Create(position, rotation, instance.transform, 1f);
            }
            return instance;
        }

        /// <summary>What a piece costs, summed per item from its own <see cref="Piece.m_resources"/>,
        /// cached per prefab once the prefab resolves.</summary>
        private static readonly Dictionary<string, Dictionary<string, int>> s_needs = new Dictionary<string, Dictionary<string, int>>();
        /// <summary>
        /// Each item is summed over all its requirement entries; for example, Wood 2 and Wood 3
        /// give Wood 5. Entries without an item or with a non-positive amount are skipped. The
        /// cached dictionary itself is returned, so callers must not change it. A name that Prefab
        /// refuses yields an empty result that isn't cached.
        /// </summary>
        public static Dictionary<string, int> Needs(string prefabName)
        {
            if (s_needs.TryGetValue(prefabName, out Dictionary<string, int> cached))
            {
                return cached;
            }
            var needs = new Dictionary<string, int>();
            GameObject prefab = Prefab(prefabName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null)
            {
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    if (req.m_resItem == null || req.m_amount <= 0)
                    {
                        continue;
                    }
                    string item = Utils.GetPrefabName(req.m_resItem.gameObject);
                    needs[item] = needs.TryGetValue(item, out int prior) ? prior + req.m_amount : req.m_amount;
                }
            }
            if (prefab != null)
            {
                s_needs[prefabName] = needs;   // only once the prefab resolved; a pre-zone-load miss must not stick
            }
            return needs;
        }

        /// <summary>
        /// Turns counts into readable text such as "5 Wood", using the item's shared display name
        /// when the ObjectDB knows the key and the raw key otherwise. Entries follow the
        /// dictionary's enumeration order.
        /// </summary>
        public static string DescribeItems(IReadOnlyDictionary<string, int> items)
        {
            return string.Join(", ", items.Select(kv =>
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv.Key) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                return $"{kv.Value} {(drop != null ? drop.m_itemData.m_shared.m_name : kv.Key)}";
            }));
        }

        /// <summary>A placed piece's world-space box: the prefab's extents (the instance's own if the prefab
        /// can't be found) at the piece's pose, over all eight corners.</summary>
        public static PieceBox BoxOf(Piece piece)
        {
            // the prefab's extents are constant per prefab, whatever the instance
            GameObject collidee = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(piece.gameObject)) : null;
            // The prefab is looked up straight in ZNetScene rather than through Prefab, so a piece
            // no build tool lists still gets its prefab's extents.
            return BoxAt(PieceShape.Of(collidee != null ? collidee : piece.gameObject).Extents,
                piece.transform.position, piece.transform.rotation);
        }

        /// <summary>The world-space box a <i>planned</i> piece would have at its planned pose; an unresolvable
        /// prefab degenerates to its origin point.</summary>
        public static PieceBox PlannedBox(PlannedPiece planned)
        {
            GameObject prefab = Prefab(planned.Prefab);
            if (prefab == null)
            {
                // The box collapses to the planned position when the prefab can't be had,
                // including when no build tool lists it.
                return new PieceBox(planned.Position, planned.Position);
            }
            // BoxAt gives the axis-aligned world box around the turned prefab bounds.
            return BoxAt(PieceShape.Of(prefab).Extents, CoreVectors.U(planned.Position), CoreVectors.U(planned.Rotation));
        }

        /// <summary>A placed piece's extent in a site's frame, as <see cref="OwnPieceRules.BoxIn"/> computes it.</summary>
        public static PieceBox BoxIn(Piece piece, Vector3 origin, Quaternion turn)
        {
            // This lookup does go through Prefab, so a piece no build tool lists is measured by
            // its own instance's extents instead.
            GameObject prefab = Prefab(Utils.GetPrefabName(piece.gameObject));
            Bounds shape = PieceShape.Of(prefab != null ? prefab : piece.gameObject).Extents;
            return OwnPieceRules.BoxIn(CoreVectors.V(shape.min), CoreVectors.V(shape.max),
                CoreVectors.V(piece.transform.position), CoreVectors.Q(piece.transform.rotation),
                CoreVectors.V(origin), CoreVectors.Q(turn));
        }

        /// <summary>A planned piece's extent in a site's frame at its planned world pose.</summary>
        public static PieceBox BoxIn(PlannedPiece planned, Vector3 origin, Quaternion turn)
        {
            GameObject prefab = Prefab(planned.Prefab);
            // An unresolved prefab gives zero-size bounds, and OwnPieceRules.BoxIn receives the
            // planned pose unchanged in its own vector types.
            Bounds shape = prefab != null ? PieceShape.Of(prefab).Extents : new Bounds(Vector3.zero, Vector3.zero);
            return OwnPieceRules.BoxIn(CoreVectors.V(shape.min), CoreVectors.V(shape.max),
                planned.Position, planned.Rotation, CoreVectors.V(origin), CoreVectors.Q(turn));
        }

        /// <summary>Whether demolishing this piece would lose anything: stored items, an item or armor stand's
        /// attachments, a smelter's queue or output, a fermenter's batch, a cooking station's contents, a beehive's
        /// or sap collector's level, a map table's data, or a ward.</summary>
        public static bool HoldsThings(Piece piece, out OwnPieceWhy why)
        {
            // why reports the reason for a true result. The container check runs first, so any
            // stored item answers Full even on a stand that also has a container.
            why = OwnPieceWhy.Full;
            Container container = piece.GetComponentInChildren<Container>();
            Inventory inventory = container != null ? container.GetInventory() : null;
            if (inventory != null && inventory.NrOfItems() > 0)
            {
                return true;
            }
            ItemStand stand = piece.GetComponentInChildren<ItemStand>();
            ArmorStand armor = piece.GetComponentInChildren<ArmorStand>();
            // Item and armor stands without a container answer HasItem when an attachment is the
            // reason. If the ZDO is invalid after that, the method returns false with why still
            // set to HasItem.
            if (container == null && (stand != null || armor != null))
            {
                why = OwnPieceWhy.HasItem;
            }
            if (stand != null && stand.HaveAttachment() || armor != null && armor.GetNrOfAttachedItems() > 0)
            {
                return true;
            }
            ZNetView view = piece.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
            {
                return false;
            }
            // The ZDO-backed checks that follow report Full, and they are only reached when the
            // piece has a valid ZDO.
            why = OwnPieceWhy.Full;
            // A smelter counts while it has anything queued or any output waiting to spawn.
            if (piece.GetComponentInChildren<Smelter>() != null &&
                (zdo.GetInt(ZDOVars.s_queued, 0) > 0 || zdo.GetInt(ZDOVars.s_spawnAmount, 0) > 0))
            {
                return true;
            }
            if (piece.GetComponentInChildren<Fermenter>() != null && zdo.GetString(ZDOVars.s_content, "").Length > 0)
            {
                return true;
            }
            // CookJob.Filled returns the count of what a cooking station holds; a positive count
            // means there is something to lose.
            if (CookJob.Filled(piece.GetComponentInChildren<CookingStation>()) > 0)
            {
                return true;
            }
            if ((piece.GetComponentInChildren<Beehive>() != null || piece.GetComponentInChildren<SapCollector>() != null)
                && zdo.GetInt(ZDOVars.s_level, 0) > 0)
            {
                return true;
            }
            // The map table and ward checks answer KeepsWhat, because what is lost there is data
            // or a claim rather than items.
            why = OwnPieceWhy.KeepsWhat;
            // The ZDO byte array is only read when the piece has a MapTable, so other pieces skip
            // the read.
            byte[] content = piece.GetComponentInChildren<MapTable>() != null ? zdo.GetByteArray(ZDOVars.s_data, null) : null;
            if (content != null && content.Length != 0)
            {
                return true;
            }
            if (piece.GetComponentInChildren<PrivateArea>() != null)   // demolishing a ward lifts its claim
            {
                return true;
            }
            // None together with false is returned only when every check above passed.
            why = OwnPieceWhy.None;
            return false;
        }

        /// <summary>What a piece carries on its ZDO that a rebuild should bring along: each non-empty text field
        /// as "s.&lt;name&gt;", fuel as "f.fuel" and ammo as "i.ammo", encoded as one record; empty when there is none.</summary>
        private static readonly string[] s_keptTexts = { "text", "author", "authorDisplayName", "tag", "tagauthor", "ammoType" };
        /// <summary>
        /// The name array and key array are parallel: index i of one belongs with index i of the
        /// other, and SetKeptValues relies on this when it maps names back to keys. New entries
        /// must be added to both arrays at the same position.
        /// </summary>
        private static readonly int[] s_keptTextKeys = { ZDOVars.s_text, ZDOVars.s_author, ZDOVars.s_authorDisplayName, ZDOVars.s_tag, ZDOVars.s_tagauthor, ZDOVars.s_ammoType };
        public static string KeptValues(Piece piece)
        {
            ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
            {
                return "";
            }
            // Empty strings are left out. Fuel defaults to NaN and ammo to int.MinValue as the
            // markers for "not stored". For example, a sign with text "Hi" and no fuel or ammo
            // encodes just ("s.text", "Hi").
            var fields = new List<System.Collections.Generic.KeyValuePair<string, string>>();
            for (int i = 0; i < s_keptTexts.Length; i++)
            {
                string text = zdo.GetString(s_keptTextKeys[i], "");
                if (text.Length > 0)
                {
                    fields.Add(new System.Collections.Generic.KeyValuePair<string, string>("s." + s_keptTexts[i], text));
                }
            }
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, float.NaN);
            if (!float.IsNaN(fuel))
            {
                fields.Add(new System.Collections.Generic.KeyValuePair<string, string>("f.fuel", RecordCodec.FormatFloats(fuel)));
            }
            int ammo = zdo.GetInt(ZDOVars.s_ammo, int.MinValue);
            if (ammo != int.MinValue)
            {
                fields.Add(new System.Collections.Generic.KeyValuePair<string, string>("i.ammo", RecordCodec.FormatInt(ammo)));
            }
            // With no fields the result is "", which SetKeptValues treats as nothing to apply.
            return fields.Count > 0 ? RecordCodec.Encode(fields) : "";
        }

        /// <summary>Applies <see cref="KeptValues"/>' encoding onto a just-raised piece's ZDO: strings under "s.*",
        /// fuel under "f.fuel" when it parses as a finite number, ammo under "i.ammo".</summary>
        public static void SetKeptValues(GameObject go, string kept)
        {
            if (go == null || string.IsNullOrEmpty(kept))
            {
                return;
            }
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            foreach (System.Collections.Generic.KeyValuePair<string, string> field in RecordCodec.Decode(kept))
            {
                // The "s." prefix maps back through s_keptTexts. An unknown name gets index -1
                // and, having no other branch that takes it, is ignored.
                int at = field.Key.StartsWith("s.") ? System.Array.IndexOf(s_keptTexts, field.Key.Substring(2)) : -1;
                if (at >= 0)
                {
                    zdo.Set(s_keptTextKeys[at], field.Value);
                }
                else if (field.Key == "f.fuel" && RecordCodec.TryParseFinite(field.Value, out float fuel))
                {
                    zdo.Set(ZDOVars.s_fuel, fuel);
                }
                else if (field.Key == "i.ammo")
                {
                    // Unparseable ammo is written as 0 rather than skipped.
                    zdo.Set(ZDOVars.s_ammo, RecordCodec.ParseInt(field.Value, 0), false);
                }
            }
        }

        /// <summary>The piece still standing where a put-back record says one was, or <c>null</c>: the same
        /// <see cref="FindStanding"/> match, but a piece wearing any site's tag never counts.</summary>
        public static Piece FindPutBack(PutBackRecord putBack)
        {
            // The record is wrapped as a planned piece so the same 0.5 m search and the fire
            // fallback apply.
            Piece match = FindStanding(new PlannedPiece(0, putBack.Prefab, putBack.Position, putBack.Rotation));
            // Any site tag disqualifies the match, so a put-back never claims a piece that some
            // site placed.
            if (match == null || SiteOf(match.gameObject).Length > 0)
            {
                return null;
            }
            return match;   // unowned only
        }

        /// <summary>Removes the piece whole: claims its ZDO if needed, plays its destroyed effect and destroys it,
        /// without dropping anything.</summary>
        public static void TakeOffWhole(Piece piece)
        {
            if (piece == null)
            {
                return;
            }
            ZNetView view = piece.GetComponent<ZNetView>();
            // Ownership is claimed first when another peer holds the ZDO, so the destroy and its
            // effect come from this client.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }
            WearNTear wnt = piece.GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_destroyedEffect.Create(piece.transform.position, piece.transform.rotation);
            }
            // No resources are dropped here; pair this with DropMaterials when materials should
            // come back.
            ZNetScene.instance.Destroy(piece.gameObject);
        }

        /// <summary>Drops every recoverable resource the piece's cost list names, in its full amount, just above
        /// <paramref name="at"/>.</summary>
        public static void DropMaterials(string prefabName, Vector3 at)
        {
            // Goes through Prefab, so a name no build tool lists drops nothing.
            GameObject prefab = Prefab(prefabName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || piece.m_resources == null)
            {
                return;
            }
            foreach (Piece.Requirement req in piece.m_resources)
            {
                // Only entries flagged as recoverable drop, each in its full amount. An item
                // listed twice drops twice, as separate stacks.
                if (req.m_resItem == null || !req.m_recover || req.m_amount <= 0)
                {
                    continue;
                }
                // Each drop gets a copy of the item data, 0.3 m above the given point so it
                // doesn't start inside the ground.
                ItemDrop.DropItem(req.m_resItem.m_itemData.Clone(), req.m_amount, at + Vector3.up * 0.3f, Quaternion.identity);
            }
        }

        /// <summary>Whether a piece was placed by a player and carries no site tag.</summary>
        public static bool IsPlayersOwn(Piece piece)
        {
            // A player-placed piece that carries a site tag doesn't count as the player's own.
            return piece != null && piece.IsPlacedByPlayer() && SiteOf(piece.gameObject).Length == 0;
        }

        /// <summary>Names the creator of a piece when that player is found, otherwise "a player's".</summary>
        public static string Whose(long creator)
        {
            // Creator 0 and players not found both give "a player's"; a found player gives, for
            // example, "Astrid's".
            Player owner = creator != 0 ? Player.GetPlayer(creator) : null;
            return owner != null ? $"{owner.GetPlayerName()}'s" : "a player's";
        }

        /// <summary>The piece's bounds expressed as a world-space box at <c>position</c>/<c>rotation</c>,
        /// over all eight corners.</summary>
        private static PieceBox BoxAt(Bounds shape, Vector3 position, Quaternion rotation)
        {
            // Taking the min and max over all turned corners gives the axis-aligned box around a
            // rotated shape. For example, a 1 × 1 square turned 45° yields a box about 1.41 wide.
            Vector3 min = Vector3.positiveInfinity;
            Vector3 max = Vector3.negativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? shape.min.x : shape.max.x,
                    (i & 2) == 0 ? shape.min.y : shape.max.y, (i & 4) == 0 ? shape.min.z : shape.max.z);
                Vector3 world = position + rotation * corner;
                min = Vector3.Min(min, world);
                max = Vector3.Max(max, world);
            }
            return new PieceBox(CoreVectors.V(min), CoreVectors.V(max));
        }

        /// <summary>The piece of this same site that overlaps the new piece's box and stands in place of one of the
        /// planned pieces to take away, with that planned piece's index; or null and -1.</summary>
        public static Piece OldPieceInTheWay(GameObject prefab, Vector3 position, Quaternion rotation, ColonyBuilding hut,
            IReadOnlyList<PlannedPiece> takeAway, out int index)
        {
            index = -1;
            // Without a hut or anything to take away, the physics query is skipped entirely.
            if (hut == null || takeAway.Count == 0)
            {
                return null;
            }
            if (s_pieceMask == 0)
            {
                s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            }
            // Uses the same shrunk box and piece layers as InTheWay, so both see the same
            // overlaps.
            Bounds shape = PieceShape.Of(prefab).Extents;
            Vector3 halfExtents = Vector3.Max(shape.extents - Vector3.one * 0.15f, Vector3.one * OccupiedMargin);
            int hits = Physics.OverlapBoxNonAlloc(position + rotation * shape.center, halfExtents, s_blockHits, rotation, s_pieceMask);
            for (int i = 0; i < hits; i++)
            {
                Piece piece = s_blockHits[i].GetComponentInParent<Piece>();
                if (piece == null || SiteOf(piece.gameObject) != hut.Id)
                {
                    continue;          // never another site's, nor an untagged one
                }
                // The first overlapping same-site piece that matches some taken-away entry wins,
                // in physics hit order.
                index = TakeAwayIndexOf(piece, takeAway);
                if (index >= 0)
                {
                    return piece;
                }
            }
            index = -1;
            return null;
        }

        /// <summary>The index of the taken-away planned piece <paramref name="piece"/> is standing in place of
        /// (same placement), or -1.</summary>
        private static readonly List<Piece> s_one = new List<Piece>();
        /// <summary>
        /// Wraps the single piece in a reused one-element list so the list overload of FindStanding
        /// can test it against each taken-away entry. For a fireplace entry the looser fire match
        /// applies too.
        /// </summary>
        public static int TakeAwayIndexOf(Piece piece, IReadOnlyList<PlannedPiece> takeAway)
        {
            s_one.Clear();
            s_one.Add(piece);
            for (int i = 0; i < takeAway.Count; i++)
            {
                if (FindStanding(takeAway[i], s_one) != null)
                {
                    return i;
                }
            }
            return -1;
        }

        public static bool IsWildVegetation(Piece piece)
        {
            // Player-placed pieces and anything with WearNTear are never counted as vegetation,
            // whatever other components they carry.
            if (piece == null || piece.IsPlacedByPlayer() || piece.GetComponent<WearNTear>() != null)
            {
                return false;
            }
            // Trees, destructibles, pickables and plants qualify; any one of these is enough.
            return piece.GetComponent<TreeBase>() != null || piece.GetComponent<Destructible>() != null
                || piece.GetComponent<Pickable>() != null || piece.GetComponent<Plant>() != null;
        }

        /// <summary>Whether a piece is a loose item, as <see cref="SiteRules.IsLooseItem"/> judges an <see cref="ItemDrop"/>.</summary>
        public static bool IsLooseItem(Piece piece)
        {
            ItemDrop item = piece != null ? piece.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                return false;
            }
            ZNetView view = piece.GetComponent<ZNetView>();
            // persisted needs a valid view and an ItemDrop that reports itself as a piece. The
            // verdict is left to SiteRules.IsLooseItem together with whether a player placed it.
            bool persisted = view != null && view.IsValid() && item.IsPiece();
            return SiteRules.IsLooseItem(true, persisted, piece.IsPlacedByPlayer());
        }

        /// <summary>The site tag a piece was given at <see cref="Place"/>, or empty when this piece isn't part
        /// of any site (a hand-placed piece, or one without a valid ZDO).</summary>
        public static string SiteOf(GameObject go)
        {
            // A null object, a missing view or an invalid ZDO all read as untagged, the same as a
            // hand-placed piece.
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return "";
            }
            return view.GetZDO().GetString(SiteKey, "");
        }
    }
}
