/*
 * Places construction pieces and answers questions about them: it resolves names to prefabs a
 * build tool offers, matches planned pieces to standing ones, runs overlap tests against pieces
 * and characters, spawns site-tagged pieces, and gives costs and world boxes. The set of buildable
 * names is read from every item's build-piece table in ObjectDB. It is cached and read again when
 * ObjectDB changes or when an unknown name is asked for, within limits. Pieces placed here carry
 * their site id under SiteKey; SiteOf reads it back, and the overlap tests use it to tell site
 * pieces apart. The static buffers are reused, so a result read from one is only good until the
 * next call that fills it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Core;
using Object = UnityEngine.Object;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Reading and placing ghost pieces, shared by the build-site poking and hut enlargement.
    /// </summary>
    internal static class PiecePlacer
    {
        /// <summary>Pieces put up for a site carry the site's id under this ZDO key.</summary>
        public const string SiteKey = "vc_site";

        /// <summary>
        /// s_near is filled by FindStanding(planned), and s_one by TakeAwayIndexOf.
        /// </summary>
        private static readonly List<Piece> s_near = new List<Piece>();
        private static readonly List<Piece> s_one = new List<Piece>();
        // Shared scratch buffer for the overlap tests.
        private static readonly Collider[] s_blockHits = new Collider[64];
        /// <summary>
        /// This caches resource costs per prefab name; it only stores names whose prefab resolved.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, int>> s_needs = new Dictionary<string, Dictionary<string, int>>();
        /// <summary>
        /// Both layer masks are computed on first use; zero means not yet computed.
        /// </summary>
        private static int s_characterMask;
        private static int s_pieceMask;

        /// <summary>
        /// Which prefabs a player could actually build: the pieces on any build tool's list.
        /// </summary>
        private static BuildablePieces s_buildable;
        /// <summary>
        /// s_buildableFrom is the ObjectDB the cached set was built from; if the live instance
        /// differs, the set is read again.
        /// </summary>
        private static ObjectDB s_buildableFrom;
        private static float s_buildableReadAt = -1000f;
        /// <summary>
        /// Each refused name is warned about only once.
        /// </summary>
        private static readonly HashSet<string> s_refusedWarned = new HashSet<string>();
        // Names that have already forced a re-read of the build tools' lists.
        private static readonly HashSet<string> s_rereadFor = new HashSet<string>();

        // Bigger than the piece itself, because meshes don't reach their colliders everywhere.
        private const float OccupiedMargin = 0.05f;

        /// <summary>
        /// Returns null for an empty name, a missing scene, or a name on no build tool's list. A
        /// warning is logged only when the scene actually has that prefab.
        /// </summary>
        public static GameObject Prefab(string name)
        {
            if ((Object)ZNetScene.instance == null || string.IsNullOrEmpty(name)) return null;

            // Only what a build tool offers counts as a piece.
            if (Buildable(name)) return ZNetScene.instance.GetPrefab(name);

            if ((Object)ZNetScene.instance.GetPrefab(name) != null && s_refusedWarned.Add(name))
                Log.Warn("'" + name + "' isn't a piece on any build tool's list: a builder won't put it up (a design or a saved plan names it)");
            return null;
        }

        private static bool Buildable(string name)
        {
            var objectDb = ObjectDB.instance;
            // The set counts as changed when it was never built or was built from another ObjectDB
            // instance.
            bool changed = s_buildable == null || (Object)s_buildableFrom != (Object)objectDb;
            if (!changed && s_buildable.Allows(name)) return true;
            // Within ten seconds of the last read, only a name not retried before (and no more
            // than 200 of them) may force another read of the lists.
            if (!changed && Time.time - s_buildableReadAt < 10f)
            {
                // After ten seconds any miss may force a reread; inside that window, only a name's
                // first miss can do so, for at most 200 names.
                if (s_rereadFor.Count >= 200 || !s_rereadFor.Add(name)) return false;
            }
            var tables = new List<IEnumerable<string>>();
            if ((Object)objectDb != null)
            {
                foreach (var item in objectDb.m_items)
                {
                    // Each item's shared data may hold a build-piece table; null entries in it are
                    // skipped.
                    var table = (Object)item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                    if ((Object)table != null && table.m_pieces != null)
                        tables.Add(table.m_pieces.Where(p => (Object)p != null).Select(p => p.name).ToList());
                }
            }
            s_buildable = new BuildablePieces(tables);
            s_buildableFrom = objectDb;
            s_buildableReadAt = Time.time;
            return s_buildable.Allows(name);
        }

        public static Piece FindStanding(PlannedPiece planned)
        {
            s_near.Clear();
            // Only pieces within 0.5 units of the planned position are considered.
            Piece.GetAllPiecesInRadius(CoreVectors.U(planned.Position), 0.5f, s_near);
            return FindStanding(planned, s_near);
        }

        /// <summary>Same, among pieces the caller has already found.</summary>
        public static Piece FindStanding(PlannedPiece planned, IReadOnlyList<Piece> candidates)
        {
            var target = CoreVectors.U(planned.Position);
            var rot = CoreVectors.U(planned.Rotation);
            foreach (var p in candidates)
            {
                if ((Object)p == null) continue;
                // A candidate must be within 0.05 units, pass DesignDiff.SamePiece on distance and
                // angle, and have the planned prefab name. The first candidate that passes is
                // returned.
                if (Vector3.Distance(p.transform.position, target) > 0.05f) continue;
                if (!DesignDiff.SamePiece(Vector3.Distance(p.transform.position, target), Quaternion.Angle(p.transform.rotation, rot))) continue;
                if (Utils.GetPrefabName(p.gameObject) == planned.Prefab) return p;
            }
            return null;
        }

        /// <summary>First piece the ghost would intrude on, or null. `hut` is the site's own building.</summary>
        public static Piece InTheWay(GameObject prefab, Vector3 position, Quaternion rotation, ColonyBuilding hut, Func<Piece, bool> matchesPlan)
        {
            if (s_pieceMask == 0) s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            var shape = PieceShape.Of(prefab).Extents;
            // The box is shrunk by 0.15 per axis but never below 0.05, so neighbours that merely
            // touch don't count. Example: extents (1, 0.1, 2) become (0.85, 0.05, 1.85).
            var half = Vector3.Max(shape.extents - Vector3.one * 0.15f, Vector3.one * OccupiedMargin);
            // The non-alloc query fills at most the 64 slots of s_blockHits; further hits are not
            // seen.
            int count = Physics.OverlapBoxNonAlloc(position + rotation * shape.center, half, s_blockHits, rotation, s_pieceMask);
            string siteId = hut != null ? hut.Id : "";
            for (int i = 0; i < count; i++)
            {
                var piece = s_blockHits[i].GetComponentInParent<Piece>();
                // Wild vegetation and loose items never block.
                if ((Object)piece == null || IsWildVegetation(piece) || IsLooseItem(piece)) continue;
                // SiteRules decides, given whether the piece is the hut itself, the site that
                // placed it, this site's id, and whether it matches the plan.
                if (SiteRules.IsInTheWay((Object)hut != null && (Object)piece.gameObject == (Object)hut.gameObject, SiteOf(piece.gameObject), siteId, matchesPlan(piece))) return piece;
            }
            return null;
        }

        /// <summary>Whether the ghost overlaps any of these colliders (triggers ignored).</summary>
        public static bool IntoAny(GameObject prefab, Vector3 position, Quaternion rotation, List<Collider> things)
        {
            if (things == null || things.Count == 0) return false;
            var shape = PieceShape.Of(prefab).Extents;
            var half = Vector3.Max(shape.extents - Vector3.one * 0.15f, Vector3.one * OccupiedMargin);
            // All layers are tested, triggers are ignored, and a collider counts only if it is the
            // same object as one in the list.
            int count = Physics.OverlapBoxNonAlloc(position + rotation * shape.center, half, s_blockHits, rotation, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (things.Contains(s_blockHits[i])) return true;
            }
            return false;
        }

        /// <summary>Whether this is a bed the take-down rules say must be left standing.</summary>
        public static bool IsPlayersBed(Piece piece)
        {
            if ((Object)piece == null || (Object)piece.GetComponent<Bed>() == null) return false;
            var nview = piece.GetComponent<ZNetView>();
            // The owner is 0 when the bed has no valid network view.
            long owner = (Object)nview != null && nview.IsValid() ? nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
            return TakeDownRules.LeaveStanding(true, owner);
        }

        public static bool Occupied(GameObject prefab, Vector3 position, Quaternion rotation, Character ignore)
            => CharactersAt(prefab, position, rotation).Any(c => (Object)c != (Object)ignore);

        public static string Occupants(GameObject prefab, Vector3 position, Quaternion rotation, Character ignore)
            => string.Join(", ", CharactersAt(prefab, position, rotation).Where(c => (Object)c != (Object)ignore).Select(c => c.GetHoverName()).Distinct());

        public static List<CitizenAI> SettlersAt(GameObject prefab, Vector3 position, Quaternion rotation, Character ignore)
            => CharactersAt(prefab, position, rotation)
                .Where(c => (Object)c != (Object)ignore)
                .Select(c => c.GetComponent<CitizenAI>())
                .Where(ai => (Object)ai != null)
                .ToList();

        /// <summary>Is THIS body inside this ghost's collider boxes.</summary>
        public static bool Covers(GameObject prefab, Vector3 position, Quaternion rotation, Character who)
            => CharactersAt(prefab, position, rotation).Contains(who);

        /// <summary>
        /// Each collider box is grown by OccupiedMargin. If the shape has no collider boxes, the
        /// whole extents are used without a margin. A character is listed once even if it overlaps
        /// several boxes.
        /// </summary>
        private static List<Character> CharactersAt(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (s_characterMask == 0)
                s_characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");

            var shape = PieceShape.Of(prefab);
            var found = new List<Character>();
            bool any = false;
            foreach (var box in shape.ColliderBoxes())
            {
                any = true;
                AddCharacters(found, Physics.OverlapBox(position + rotation * box.Center, box.Half + Vector3.one * OccupiedMargin,
                    rotation * box.Rotation, s_characterMask));
            }
            if (!any)
            {
                var bounds = shape.Extents;
                AddCharacters(found, Physics.OverlapBox(position + rotation * bounds.center, bounds.extents, rotation, s_characterMask));
            }
            return found;
        }

        private static void AddCharacters(List<Character> found, Collider[] hits)
        {
            foreach (var c in hits)
            {
                var ch = c.GetComponentInParent<Character>();
                if ((Object)ch != null && !found.Contains(ch)) found.Add(ch);
            }
        }

        public static void TopAndGround(GameObject prefab, Vector3 position, Quaternion rotation, out float top, out float ground)
        {
            var bounds = PieceShape.Of(prefab).Extents;
            top = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick min or max for x, y and z; e.g. i = 5 (binary 101)
                // gives max x, min y, max z.
                var corner = new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x, (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                top = Mathf.Max(top, (position + rotation * corner).y);
            }
            // The ground height is sampled at the piece's position only, not at its corners.
            ground = ZoneSystem.instance.GetGroundHeight(position);
        }

        /// <summary>Instantiates a piece credited to its creator and tagged with its site, with the placement effect and wear registration.</summary>
        public static GameObject Place(GameObject prefab, Vector3 position, Quaternion rotation, string siteId, long creator)
        {
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var piece = go.GetComponent<Piece>();
            // A creator of 0 leaves the piece uncredited.
            if ((UnityEngine.Object)piece != null && creator != 0)
            {
                piece.SetCreator(creator, default(Splatform.PlatformUserID));
            }
            var nview = go.GetComponent<ZNetView>();
            if ((UnityEngine.Object)nview != null && nview.IsValid())
            {
                // A null site id is stored as "", which SiteOf also returns for untagged objects.
                nview.GetZDO().Set(SiteKey, siteId ?? "");
            }
            var wear = go.GetComponent<WearNTear>();
            if ((UnityEngine.Object)wear != null) wear.OnPlaced();
            if ((UnityEngine.Object)piece != null) piece.m_placeEffect.Create(position, rotation, go.transform);
            return go;
        }

        /// <summary>How much of each resource a piece of this prefab needs, from its prefab's requirements.</summary>
        public static Dictionary<string, int> Needs(string prefabName)
        {
            // Later calls for a name return this same dictionary object, so a caller that changes
            // it changes the cache.
            if (s_needs.TryGetValue(prefabName, out var result)) return result;
            result = new Dictionary<string, int>();

            var prefab = Prefab(prefabName);
            var piece = (Object)prefab != null ? prefab.GetComponent<Piece>() : null;
            if ((Object)piece != null)
            {
                foreach (var cost in piece.m_resources)
                {
                    // Entries without an item or with a non-positive amount are skipped; repeated
                    // resources are summed, e.g. wood 4 and wood 2 give 6.
                    if ((Object)cost.m_resItem == null || cost.m_amount <= 0) continue;
                    string res = Utils.GetPrefabName(cost.m_resItem.gameObject);
                    result[res] = (result.TryGetValue(res, out int amount) ? amount : 0) + cost.m_amount;
                }
            }

            // An unresolved prefab yields an empty result that isn't cached, so a later call can
            // still succeed.
            if ((Object)prefab != null)
            {
                s_needs[prefabName] = result;
            }
            return result;
        }

        public static string DescribeItems(IReadOnlyDictionary<string, int> items)
            => string.Join(", ", items.Select(kv =>
            {
                var obj = (UnityEngine.Object)ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv.Key) : null;
                var drop = (UnityEngine.Object)obj != null ? obj.GetComponent<ItemDrop>() : null;
                // Each entry becomes "count name", using the item's shared name when its prefab is
                // found and the raw key otherwise.
                return string.Format("{0} {1}", kv.Value, (UnityEngine.Object)drop != null ? drop.m_itemData.m_shared.m_name : kv.Key);
            }));

        /// <summary>The world box of a standing piece, from its prefab's shape.</summary>
        public static PieceBox BoxOf(Piece piece)
        {
            var prefab = (UnityEngine.Object)ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(piece.gameObject)) : null;
            // The scene prefab's shape is used when it exists, and the piece's own object
            // otherwise.
            return BoxAt(PieceShape.Of((UnityEngine.Object)prefab != null ? prefab : piece.gameObject).Extents,
                piece.transform.position, piece.transform.rotation);
        }

        /// <summary>The world box of a planned piece; a point when its prefab is unknown.</summary>
        public static PieceBox PlannedBox(PlannedPiece planned)
        {
            var prefab = Prefab(planned.Prefab);
            // An unknown prefab gives a zero-size box at the planned position.
            if ((Object)prefab == null) return new PieceBox(planned.Position, planned.Position);
            return BoxAt(PieceShape.Of(prefab).Extents, CoreVectors.U(planned.Position), CoreVectors.U(planned.Rotation));
        }

        /// <summary>
        /// Returns the axis-aligned box around the eight rotated corners, so a rotated piece gets a
        /// larger box; a 2×2 square turned 45° spans about 2.83.
        /// </summary>
        private static PieceBox BoxAt(Bounds shape, Vector3 position, Quaternion rotation)
        {
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? shape.min.x : shape.max.x, (i & 2) == 0 ? shape.min.y : shape.max.y, (i & 4) == 0 ? shape.min.z : shape.max.z);
                var world = position + rotation * corner;
                min = Vector3.Min(min, world);
                max = Vector3.Max(max, world);
            }
            return new PieceBox(CoreVectors.V(min), CoreVectors.V(max));
        }

        /// <summary>A piece of this hut, due to be taken away, that the ghost would intrude on; `index` is its place in the list, or -1.</summary>
        public static Piece OldPieceInTheWay(GameObject prefab, Vector3 position, Quaternion rotation, ColonyBuilding hut, IReadOnlyList<PlannedPiece> takeAway, out int index)
        {
            index = -1;
            // Only pieces tagged with this hut's id are considered, and the first overlapping one
            // that matches a take-away entry is returned.
            if ((Object)hut == null || takeAway.Count == 0) return null;
            if (s_pieceMask == 0) s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            var shape = PieceShape.Of(prefab).Extents;
            var half = Vector3.Max(shape.extents - Vector3.one * 0.15f, Vector3.one * OccupiedMargin);
            int count = Physics.OverlapBoxNonAlloc(position + rotation * shape.center, half, s_blockHits, rotation, s_pieceMask);
            for (int i = 0; i < count; i++)
            {
                var piece = s_blockHits[i].GetComponentInParent<Piece>();
                if ((Object)piece == null || SiteOf(piece.gameObject) != hut.Id) continue;
                index = TakeAwayIndexOf(piece, takeAway);
                if (index >= 0) return piece;
            }
            index = -1;
            return null;
        }

        public static int TakeAwayIndexOf(Piece piece, IReadOnlyList<PlannedPiece> takeAway)
        {
            // The single piece is wrapped in s_one so FindStanding's matching can be reused; the
            // first matching index wins.
            s_one.Clear();
            s_one.Add(piece);
            for (int i = 0; i < takeAway.Count; i++)
            {
                if ((Object)FindStanding(takeAway[i], s_one) != null) return i;
            }
            return -1;
        }

        /// <summary>Trees, rocks, pickables and plants nobody placed.</summary>
        public static bool IsWildVegetation(Piece piece)
        {
            // Anything placed by a player or carrying WearNTear is never wild vegetation.
            if ((Object)piece == null || piece.IsPlacedByPlayer() || (Object)piece.GetComponent<WearNTear>() != null) return false;
            return (Object)piece.GetComponent<TreeBase>() != null || (Object)piece.GetComponent<Destructible>() != null
                || (Object)piece.GetComponent<Pickable>() != null || (Object)piece.GetComponent<Plant>() != null;
        }

        public static bool IsLooseItem(Piece piece)
        {
            var drop = (Object)piece != null ? piece.GetComponent<ItemDrop>() : null;
            if ((Object)drop == null) return false;
            var nview = piece.GetComponent<ZNetView>();
            // isPiece needs both a valid network view and the drop reporting itself as a piece;
            // SiteRules makes the decision.
            bool isPiece = (Object)nview != null && nview.IsValid() && drop.IsPiece();
            return SiteRules.IsLooseItem(true, isPiece, piece.IsPlacedByPlayer());
        }

        /// <summary>The id of the site that put this object up, or "".</summary>
        public static string SiteOf(GameObject go)
        {
            // Returns "" when there is no valid network view or the key was never set.
            var nview = (Object)go != null ? go.GetComponent<ZNetView>() : null;
            if ((Object)nview == null || !nview.IsValid()) return "";
            return nview.GetZDO().GetString(SiteKey, "");
        }
    }
}
