/*
 * Lets a building site be finished, mended, prepared or brought to a level without builders, and
 * writes the hover text for sites and builders. FinishNow and PrepareSiteNow first sweep the site
 * with ClearSiteNow. That sweep destroys or breaks whatever ThingsToClear finds, and PutAwayNow
 * moves loose items into colony chests. When the ground is to be shaped, placing waits in a
 * coroutine behind Flatten. The flags _finishingNow and _preparingNow are set for that time, and
 * GoingUpNow and BuildToLevelAtOnce read them. MatchesPlan keeps a per-prefab index of the plan
 * and tells planned pieces from leftovers in every sweep.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Core;
using UnityEngine;
using Footprint = VikingColonies.Core.Footprint;
using Words = VikingColonies.Config.Words;

namespace VikingColonies.Construction
{
    public partial class ConstructionModule : MonoBehaviour
    {
        /// The plan put up at once: what stands there already stays, what is in the way
        /// is cleared off first; what was left out is said.
        public int FinishNow()
        {
            // A true result from HouseGuard stops the call before anything is touched, and 0 is
            // reported.
            if (HouseGuard("finish"))
            {
                    return 0;
            }
            var order = Order;
            if (order == null)
            {
                    return 0;
            }
            // A site being taken down is never built up at once.
            if (order.Kind == OrderKind.Remove)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: is being taken down: not finished at once");
                return 0;
            }
            // While a flatten-then-place coroutine is running, a second call would start another
            // one over the same pieces.
            if (_finishingNow)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: already going up at once: not finished twice");
                return 0;
            }
            // The put-backs are taken down before the sweep so they are not left standing in the
            // pieces' way, and PutUp brings them back after placing.
            TakePutBacksDownNow();
            var cleared = ClearSiteNow();
            if (cleared > 0)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: {cleared} things cleared off the site at once");
            }
            List<Vector3> levels = new List<Vector3>();
            List<Vector3> smooths = new List<Vector3>();
            // PlanFlatten fills levels and smooths only when it returns true; when it returns
            // false the lists stay empty and nothing waits for the ground.
            bool flatten = PlanFlatten(order, levels, smooths);
            // The buried test runs only when no flattening is planned, so with flattening, pieces
            // that sit under the present ground still count.
            var toFinish = Plan.Where(p => CanFinish(p, !flatten)).ToList();
            // At most 12 left-out pieces are logged, each with the reason WhyNotFinish finds for
            // it.
            foreach (PlannedPiece fromLater in Plan.Where(p => !toFinish.Contains(p)).Take(12))
            {
                Log.Info($"{_building.TypeId} {_building.Id}: at once, {fromLater.Prefab} at {CoreVectors.U(fromLater.Position)} is left out: {WhyNotFinish(fromLater, !flatten)}");
            }
            if (!flatten)
            {
                // With no ground work, everything is placed in this same call, and the returned
                // count is what was put up.
                PutUp(toFinish);
                return toFinish.Count;
            }
            // The order moves to building before the coroutine starts. The flag is raised here and
            // cleared only in the coroutine's finally, so GoingUpNow stays true until placing is
            // over.
            RequestAdvance(BuildState.Building);
            _finishingNow = true;
            StartCoroutine(FlattenThenPutUp(levels, smooths, toFinish, order.Ground));
            // The count returned here is what is going to be placed once the ground is done, not
            // what stands yet.
            return toFinish.Count;
        }

        /// What FinishNow has to clear off the site: kept apart so it can be looked
        /// at on its own; the planned things do not count as being in the way.
        internal int ClearSiteForTest() { return ClearSiteNow(); }

        /// <summary>
        /// Returns how many things were dealt with. Things that are already gone, kept by a rule,
        /// or without a valid net view are not counted.
        /// </summary>
        private int ClearSiteNow()
        {
            if (HouseGuard("clearsite"))
            {
                return 0;
            }
            int cleared = 0;
            BuildOrderRecord mendOrder = Order;
            // suite is true only for repair orders, which keep loose items and also keep plants
            // unless SiteRules clears plants for a repair.
            bool suite = mendOrder != null && mendOrder.Kind == OrderKind.Repair;
            foreach (SiteThing thing in ThingsToClear())
            {
                if (thing.IsGone) continue;
                if (suite && ((thing.Kind == ClearKind.Plant && !SiteRules.ClearsPlants(mendOrder.Kind)) || thing.Kind == ClearKind.Item))
                {
                    continue;
                }
                // Anything with a hit area is broken by one hit instead of being destroyed. If the
                // root has no IDestructible, it is skipped and not counted.
                if (thing.Area != null)
                {
                    var destructible = thing.Root != null ? thing.Root.GetComponent<IDestructible>() : null;
                    if (destructible != null)
                    {
                        // The hit carries very high pickaxe damage and tool tier, and it is aimed
                        // downward at the thing's own collider. It is counted once dealt, whatever
                        // the hit does.
                        var hit = new HitData();
                        hit.m_damage.m_pickaxe = 1000000f;
                        hit.m_toolTier = 100;
                        hit.m_point = thing.Position;
                        hit.m_dir = Vector3.down;
                        hit.m_hitCollider = thing.Area;
                        destructible.Damage(hit);
                        cleared++;
                    }
                    continue;
                }
                // Loose items are only counted when PutAwayNow found them a chest. Otherwise they
                // stay lying and the sweep goes on.
                if (thing.Kind == ClearKind.Item)
                {
                    if (PutAwayNow(thing.Root))
                    {
                        cleared++;
                    }
                    continue;
                }
                var nview = thing.Root.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) continue;
                if (thing.Kind == ClearKind.Leftover)
                {
                    // A player's bed is never removed as a leftover.
                    if (PiecePlacer.IsPlayersBed(thing.Piece))
                    {
                        continue;
                    }
                    // Leftovers with WearNTear are removed through it after claiming ownership,
                    // and DropByFoot is called for the piece first. A leftover without WearNTear
                    // falls through to the plain destroy below.
                    var wear = thing.Root.GetComponent<WearNTear>();
                    if (wear != null)
                    {
                        nview.ClaimOwnership();
                        if (thing.Piece != null) PiecePlacer.DropByFoot(thing.Piece);
                        wear.Remove();
                        cleared++;
                        continue;
                    }
                }
                // Ownership is claimed first, so that this peer is the one destroying the net
                // object.
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(thing.Root);
                cleared++;
            }
            return cleared;
        }

        /// What is lying on the site is carried into a colony chest with room for it:
        /// the nearest builder huts first, then the town hall.
        private bool PutAwayNow(GameObject root)
        {
            // Only a valid networked item drop with a known drop prefab can be put away; anything
            // else returns false at once.
            var drop = root != null ? root.GetComponent<ItemDrop>() : null;
            var nview = root != null ? root.GetComponent<ZNetView>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_dropPrefab == null || nview == null || !nview.IsValid())
            {
                    return false;
            }
            string item = drop.m_itemData.m_dropPrefab.name;
            int stack = drop.m_itemData.m_stack;
            // The query runs only in the foreach. It yields this colony's builder huts nearest
            // first, and the town hall, when valid and with storage, is appended last.
            IEnumerable<StorageModule> places = ColonyBuilding.All
                .Where(b => b != null && b.IsValid && b.ColonyId == _building.ColonyId && b.TypeId == "builder_hut" && b.Storage != null)
                .OrderBy(b => Vector3.Distance(b.transform.position, transform.position))
                .Select(b => b.Storage);
            var townHall = ColonyBuilding.FindTownHall(_building.ColonyId);
            if (townHall != null && townHall.IsValid && townHall.Storage != null)
            {
                places = places.Concat(new[] { townHall.Storage });
            }
            foreach (StorageModule place in places)
            {
                // A chest is passed over when its room for the item is less than the whole stack.
                // For a stack of 20, a hut with room for 15 is skipped and the next one is tried.
                if (place.RoomFor(item) < stack)
                {
                    continue;
                }
                var load = new CarryLoad();
                load.Add(item, stack);
                place.TryDeposit(load, null);
                int left = load.Count(item);
                // Something was taken when fewer than the stack are left in the load. If nothing
                // was taken, the next chest is tried.
                if (left < stack)
                {
                    Vector3 at = root.transform.position;
                    // For a partial deposit, the original drop is destroyed and a clone of the
                    // item data is dropped at the same spot with the rest: 20 offered, 15 taken,
                    // so 5 are dropped again.
                    ItemDrop.ItemData packed = left > 0 ? drop.m_itemData.Clone() : null;
                    nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(root);
                    if (packed != null)
                    {
                        ItemDrop.DropItem(packed, left, at, Quaternion.identity);
                    }
                    Log.Info($"{_building.TypeId} {_building.Id}: {stack - left} {item} on the site put into {place.name}{(left > 0 ? $", {left} left lying" : "")}");
                    return true;
                }
            }
            // Reached when no chest took any of the stack; the drop is untouched and false is
            // returned.
            Log.Info($"{_building.TypeId} {_building.Id}: {stack} {item} on the site left where it lies (no chest with room)");
            return false;
        }

        /// Everything on the site that is not part of what is planned, the door landings included.
        internal List<SiteThing> ThingsToClear()
        {
            BuildOrderRecord order = Order;
            float siteY = transform.position.y;
            // The scan reaches 3 below the lower of the order's ground and the site's height, and
            // 12 above the site. Site y 30 and ground 28 give 25 to 42; a NaN ground gives 27 to
            // 42.
            float from = ((order != null && !float.IsNaN(order.Ground)) ? Mathf.Min(order.Ground, siteY) : siteY) - 3f;
            var things = new List<SiteThing>();
            var onto = new List<Piece>();
            // MatchesPlan is passed in, so pieces that stand where the plan has them are not
            // listed for clearing.
            SiteScanner.Scan(SiteFootprint, from, siteY + 12f, _building, null, MatchesPlan, true, things, onto);
            SiteScanner.AddDoorLandings(DoorLandings, from, siteY + 12f, _building, MatchesPlan, things);
            return things;
        }

        /// Whether a planned piece could be put up there and then: nothing of its own
        /// kind standing there, nothing else in the way. With buriedCheck, a piece
        /// that would be underground does not pass either.
        private bool CanFinish(PlannedPiece piece, bool buriedCheck)
        {
            // A piece that already stands in place is not put up again, and neither is an invalid
            // record.
            if (!piece.IsValid || PiecePlacer.FindStanding(piece) != null)
            {
                return false;
            }
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            // InTheWay gets this site and MatchesPlan, so its result is null unless something
            // stands in the prefab's space.
            if (prefab == null || PiecePlacer.InTheWay(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation), _building, MatchesPlan) != null)
            {
                return false;
            }
            if (!buriedCheck) return true;
            PiecePlacer.TopAndGround(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation), out float top, out float ground);
            // Top and ground of the prefab at that spot decide the buried test.
            return !BuildStance.Buried(top, ground);
        }

        /// The same test as CanFinish, but what it is that hinders, for the log.
        private string WhyNotFinish(PlannedPiece piece, bool buriedCheck)
        {
            // The checks run in the same order as in CanFinish, so the reason given is the first
            // one that fails.
            if (!piece.IsValid)
            {
                return "not a valid piece";
            }
            if (PiecePlacer.FindStanding(piece) != null)
            {
                return "one stands there already";
            }
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            if (prefab == null)
            {
                return "the game has no such piece";
            }
            var inTheWay = PiecePlacer.InTheWay(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation), _building, MatchesPlan);
            if (inTheWay != null)
            {
                return $"in the way: {Utils.GetPrefabName(inTheWay.gameObject)} at {inTheWay.transform.position}";
            }
            // "?" comes back when every check passes here although CanFinish had failed the piece,
            // or when no buried check was asked for.
            return buriedCheck ? "underground" : "?";
        }

        /// <summary>
        /// Puts up at once every planned piece that is missing and unhindered, without clearing the
        /// site, shaping ground or the buried test. Returns how many were placed; CanFinish has
        /// already dropped pieces without a prefab.
        /// </summary>
        public int MendNow()
        {
            if (HouseGuard("mend"))
            {
                    return 0;
            }
            // What is not standing yet, and can be put up there, is put up at once.
            var toMend = Plan.Where(p => CanFinish(p, false)).ToList();
            ClearSettlersFrom(toMend);
            // All pieces are placed under the colony's owner and tied to this building's id.
            long owner = ColonyOwner();
            foreach (PlannedPiece piece in toMend)
            {
                GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                if (prefab != null)
                {
                    PiecePlacer.Place(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation), _building.Id, owner);
                }
            }
            return toMend.Count;
        }

        /// Whoever stands where a piece is going up is made to step aside.
        private void ClearSettlersFrom(IEnumerable<PlannedPiece> pieces)
        {
            // A settler standing in the space of several pieces is told to make way only once,
            // toward the first of them.
            var moved = new HashSet<CitizenAI>();
            foreach (PlannedPiece piece in pieces)
            {
                GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                if (prefab == null) continue;
                foreach (CitizenAI settler in PiecePlacer.SettlersAt(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation)))
                {
                    if (moved.Add(settler))
                    {
                        settler.MakeWay(this, CoreVectors.U(piece.Position), true, "the " + _building.TypeId + " going up at once");
                    }
                }
            }
        }

        /// <summary>
        /// Places every planned piece not yet standing. Then it brings back the put-backs and asks
        /// for the order to be marked built, and the three steps run in that order.
        /// </summary>
        private void PutUp(IEnumerable<PlannedPiece> pieces)
        {
            // Only pieces still missing have their settlers moved; this list is built before
            // anything is placed.
            var toCheck = pieces.Where(p => PiecePlacer.FindStanding(p) == null).ToList();
            ClearSettlersFrom(toCheck);
            long owner = ColonyOwner();
            foreach (PlannedPiece piece in pieces)
            {
                // Standing is checked again piece by piece, so nothing found in place is placed a
                // second time.
                if (PiecePlacer.FindStanding(piece) != null) continue;
                GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                if (prefab != null)
                {
                    PiecePlacer.Place(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation), _building.Id, owner);
                }
            }
            PutBacksBackNow();
            RequestMarkBuilt(true);
        }

        /// <summary>
        /// The pieces were chosen before the ground work, and after it only pieces that stand
        /// already are dropped again.
        /// </summary>
        private IEnumerator FlattenThenPutUp(List<Vector3> levels, List<Vector3> smooths, List<PlannedPiece> pieces, float ground)
        {
            try
            {
                yield return Flatten(levels, smooths, ground);
                PutUp(pieces);
            }
            finally
            {
                // Runs even when PutUp throws, so _finishingNow does not stay set and block
                // FinishNow for good.
                _finishingNow = false;
            }
        }

        /// Whether the site is being put up at once right now.
        public bool GoingUpNow { get { return _finishingNow || _upgradingAtOnce || _preparingNow; } }

        /// The site made ready at once, without a builder: cleared and levelled, then the
        /// order goes on to building. Only the owner of this module does it.
        public void PrepareSiteNow()
        {
            if (HouseGuard("preparesite")) return;
            BuildOrderRecord order = Order;
            // Only the net view's owner prepares, and only once at a time. Orders that are done or
            // being taken down are left alone.
            if (_preparingNow || !IsValid || !_nview.IsOwner() || order == null || order.State == BuildState.Done || order.Kind == OrderKind.Remove)
            {
                    return;
            }
            // The sweep runs at once; only the levelling waits in the coroutine.
            int cleared = ClearSiteNow();
            var levels = new List<Vector3>();
            var smooths = new List<Vector3>();
            bool flatten = PlanFlatten(order, levels, smooths);
            Log.Info($"{_building.TypeId} {_building.Id}: the site prepared at once (creative): {cleared} things cleared, {levels.Count} spots levelled");
            StartCoroutine(PrepareThenBuild(flatten, levels, smooths, order.Ground));
        }

        /// <summary>
        /// The flag is raised on the coroutine's first step, which Unity runs inside
        /// StartCoroutine, so a second PrepareSiteNow in the same frame is already turned away.
        /// </summary>
        private IEnumerator PrepareThenBuild(bool flatten, List<Vector3> levels, List<Vector3> smooths, float ground)
        {
            _preparingNow = true;
            try
            {
                if (flatten)
                {
                    yield return Flatten(levels, smooths, ground);
                }
            }
            finally
            {
                // The flag is cleared before the order is advanced, and the order goes on to
                // building even when no flattening was needed, as long as the module is still
                // valid.
                _preparingNow = false;
            }
            if (IsValid)
            {
                RequestAdvance(BuildState.Building);
            }
        }

        /// Placed already built: finished at once, then upgraded at once until the level
        /// asked for is reached or an upgrade changes nothing, then mended.
        public IEnumerator BuildToLevelAtOnce(int level)
        {
            // Steps: wait for an order, finish at once, upgrade level by level, then mend after a
            // short pause.
            if (HouseGuard("buildtolevel"))
            {
                    yield break;
            }
            float waited = 0f;
            // The order is checked every half second until it shows up or CampCheckSeconds have
            // passed.
            while (IsValid && Order == null && waited < CampCheckSeconds)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            if (!IsValid || Order == null)
            {
                    yield break;
            }
            FinishNow();
            waited = 0f;
            // The wait lasts up to 180 seconds for the order to be done and no finishing coroutine
            // to run. This happens even when FinishNow placed nothing.
            while (IsValid && (_finishingNow || Order == null || Order.State != BuildState.Done) && waited < 180f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            while (IsValid && DesignLevel < level)
            {
                int was = DesignLevel;
                // After each upgrade the loop waits one frame, then up to 180 seconds for the
                // upgrade and any finishing to end. Asked for level 3 from level 1, it goes to 2,
                // then 3. If a step leaves the level where it was, the loop stops.
                UpgradeAtOnce(ZNet.GetUID(), true);
                yield return null;
                waited = 0f;
                while (IsValid && (_upgradingAtOnce || _finishingNow) && waited < 180f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                if (DesignLevel == was) break;
            }
            yield return new WaitForSeconds(2f);
            if (IsValid)
            {
                // MendNow then puts back any planned piece still missing.
                MendNow();
            }
            Log.Info($"{_building.TypeId} {_building.Id}: placed already built, level {DesignLevel} (asked for {level})");
        }

        /// The spots to level and to smooth before the plan goes up; false when the
        /// ground is not to be shaped for this order.
        private bool PlanFlatten(BuildOrderRecord order, List<Vector3> levels, List<Vector3> smooths)
        {
            // Shaping is skipped once an order has reached building or is done, when the order has
            // no ground height, or while GroundShaper is not ready.
            if (order.State == BuildState.Building || order.State == BuildState.Done || float.IsNaN(order.Ground) || !GroundShaper.Ready)
            {
                    return false;
            }
            Footprint footprint = SiteFootprint;
            if (footprint == null)
            {
                    return false;
            }
            // Both lists are only appended to, so each call needs fresh lists.
            levels.AddRange(GroundOps(order.Ground).Select(o => CoreVectors.U(o.Position)));
            // Each smooth spot is set at the height halfway between the present ground and the
            // order's ground: ground 10 and order ground 12 give 11.
            smooths.AddRange(SmoothSpots().Select(s => new Vector3(s.X, (SiteSurvey.GroundAt(s.X, s.Z) + order.Ground) / 2f, s.Z)));
            return true;
        }

        /// Every piece that belongs to this site is taken away. Returns how many were taken away.
        public int RemoveBuilderPieces()
        {
            var list = new List<Piece>();
            // Every piece within 40 units of the module whose site id is this building's is
            // destroyed, whether planned or not. Ownership is claimed first where another peer
            // owns it.
            Piece.GetAllPiecesInRadius(transform.position, 40f, list);
            int count = 0;
            foreach (Piece piece in list)
            {
                if (piece == null || PiecePlacer.SiteOf(piece.gameObject) != _building.Id) continue;
                var nview = piece.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && !nview.IsOwner()) nview.ClaimOwnership();
                ZNetScene.instance.Destroy(piece.gameObject);
                count++;
            }
            return count;
        }

        /// The same sweep, only leftovers: whatever is on the site and is not what is
        /// planned. This one takes them all away; without remove it counts what would go.
        public int RemoveLeftovers(bool remove = true)
        {
            var list = new List<Piece>();
            Piece.GetAllPiecesInRadius(transform.position, 40f, list);
            int count = 0;
            foreach (Piece piece in list)
            {
                // The module's own object is never counted, nor are pieces of other sites.
                if (piece == null || piece.gameObject == gameObject || PiecePlacer.SiteOf(piece.gameObject) != _building.Id)
                {
                    continue;
                }
                if (MatchesPlan(piece))
                {
                    continue;
                }
                // With remove false this only counts, so the same sweep can report what would go.
                if (!remove)
                {
                    count++;
                    continue;
                }
                var nview = piece.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && !nview.IsOwner()) nview.ClaimOwnership();
                Log.Info($"{_building.TypeId} {_building.Id}: removed the leftover {Utils.GetPrefabName(piece.gameObject)} at {piece.transform.position}");
                ZNetScene.instance.Destroy(piece.gameObject);
                count++;
            }
            return count;
        }

        /// <summary>
        /// True when a piece of the same prefab stands within 0.05 units of a planned spot: a
        /// planned wall at (1,0,2) matches one at (1,0,2.03) but not one at (1,0,2.1).
        /// </summary>
        public bool MatchesPlan(Piece piece)
        {
            var plan = Plan;
            // The prefab index is rebuilt only when Plan gives back a different object from the
            // one indexed. Invalid records are left out of it.
            if (!ReferenceEquals(plan, _planIndexed))
            {
                _planIndexed = plan as List<PlannedPiece>;
                _planByPrefab.Clear();
                foreach (PlannedPiece record in plan)
                {
                    if (record.IsValid)
                    {
                        if (!_planByPrefab.TryGetValue(record.Prefab, out var spots)) _planByPrefab[record.Prefab] = spots = new List<Vector3>();
                        spots.Add(CoreVectors.U(record.Position));
                    }
                }
            }
            return piece != null && _planByPrefab.TryGetValue(Utils.GetPrefabName(piece.gameObject), out var mine)
                   && mine.Any(p => Vector3.Distance(p, piece.transform.position) <= 0.05f);
        }

        /// What is to be said about a store when its work is done and it is not empty yet.
        private string ClosingLine()
        {
            switch (StoreChoice())
            {
                case StoreTakeDown.CouriersEmptyIt: return Words.Format("$vc_store_emptying", L(StoreHolds()));
                // When nothing in the storehouse chests is an item StorageModule counts as
                // carried, the gear line is chosen instead of the no-courier line.
                case StoreTakeDown.EmptyItYourself: return Words.Format(_building.Storehouse.Chests.SelectMany(c => c.Contents().Keys).All(i => !StorageModule.Carried(i)) ? "$vc_store_emptying_gear" : "$vc_store_emptying_no_courier", L(StoreHolds()));
                default:
                    return L("$vc_store_emptied");
            }
        }

        /// What the site says for itself on the spot: how far the order is, who builds it and what it needs.
        public string Describe()
        {
            var order = Order;
            if (order == null)
            {
                return L("$vc_built_before_builders");
            }
            // A finished house shows only its room line and nothing else, not even skipped pieces.
            if (IsHouse && order.State == BuildState.Done)
            {
                return HouseHuts.RoomLine(House, L, (token, n, more) => Words.Count(token, n, more));
            }
            var lines = new List<string>();
            if (order.State == BuildState.Done)
            {
                lines.Add(L("$vc_built"));
                // The closing-store line is added in orange under the built line while the store
                // is being closed.
                if (IsClosingStore) lines.Add("<color=orange>" + ClosingLine() + "</color>");
            }
            else
            {
                if (order.Kind == OrderKind.Upgrade)
                {
                    string old = Words.Count("$vc_upgrading_old", order.TakeAwayLeft);
                    lines.Add(order.PutBacksLeft > 0
                        ? Words.Pick("$vc_upgrading_own", order.Total, order.TargetLevel, order.DoneCount, order.Total, old, order.PutBacksLeft)
                        : Words.Pick("$vc_upgrading", order.Total, order.TargetLevel, order.DoneCount, order.Total, old));
                }
                else if (order.Kind == OrderKind.Remove)
                {
                    lines.Add(Words.Pick("$vc_taking_down", order.TakeAwayTotal, order.TakeAwayLeft, order.TakeAwayTotal));
                }
                else if (order.Kind == OrderKind.Repair)
                {
                    // Repairs show what is still open: a total of 20 with 12 done and 3 skipped
                    // gives 5.
                    lines.Add(Words.Count("$vc_repairing", order.Total - order.DoneCount - order.SkippedCount));
                }
                else
                {
                    lines.Add(Words.Pick("$vc_under_construction", order.Total, order.DoneCount, order.Total));
                }
                if (order.State == BuildState.Clearing)
                {
                    lines.Add(L("$vc_site_clearing"));
                }
                else if (order.State == BuildState.Shaping)
                {
                    lines.Add(L("$vc_site_shaping"));
                }
                // A builder is named only while the claim is live; otherwise the line tells
                // whether the colony has a builder hut to send one.
                if (order.HasLiveClaim(Now()))
                {
                    lines.Add(Words.Format("$vc_builder_is", NameOf(order.Builder)));
                }
                else
                {
                    lines.Add(L(HasBuilderHut() ? "$vc_waiting_for_builder" : "$vc_needs_builder"));
                }
                if (order.Needs.Length > 0)
                {
                    lines.Add(Words.Format("$vc_needs_list", L(order.Needs)));
                }
                if (order.Blocked.Length > 0)
                {
                    lines.Add(Words.Format("$vc_blocked_line", L(order.Blocked)));
                }
                // A paused order shows the orange paused line instead of the first-in-line line.
                if (order.Paused)
                {
                    lines.Add("<color=orange>" + L("$vc_order_paused_line") + "</color>");
                }
                else if (order.First > 0)
                {
                    lines.Add(L("$vc_order_first_line"));
                }
            }
            // Skipped pieces are listed in every state except a finished house.
            if (order.SkippedCount > 0)
            {
                lines.Add(Words.Count("$vc_skipped", order.SkippedCount));
            }
            return string.Join("\n", lines);
        }

        /// What a builder says: what they are doing now, and what is waiting after it.
        public static string DescribeBuilderWork(ColonyBuilding builderHut, Citizen builder)
        {
            double now = Now();
            var lines = new List<string>();
            // The current job is the first valid site whose order this builder claims with a claim
            // still live now.
            ConstructionModule current = builder == null ? null : s_all.FirstOrDefault(
                s => s != null && s.IsValid && s.Order is { } o && o.Builder == builder.Id && o.HasLiveClaim(now));
            if (current != null)
            {
                var order = current.Order;
                lines.Add(order.Kind == OrderKind.Remove
                    ? Words.Pick("$vc_working_on_takedown", order.TakeAwayLeft, L(current.Building.Type?.NameToken ?? ""), order.TakeAwayLeft)
                    : Words.Format("$vc_working_on", L(current.Building.Type?.NameToken ?? ""), order.DoneCount, order.Total));
            }
            // Counts every other valid site of the hut's colony whose order is not done, not only
            // those meant for this builder. With neither line, an empty string is returned.
            int waiting = s_all.Count(s => s != null && s.IsValid && s != current && s.Building.ColonyId == builderHut.ColonyId
                && s.Order is { } o && o.State != BuildState.Done);
            if (waiting > 0)
            {
                lines.Add(Words.Format("$vc_orders_waiting", waiting));
            }
            return string.Join("\n", lines);
        }

        private bool HasBuilderHut()
        {
            // Any valid builder hut of the same colony counts, wherever it stands.
            return ColonyBuilding.All.Any(b => b != null && b.IsValid && b.TypeId == "builder_hut" && b.ColonyId == _building.ColonyId);
        }

        private static string NameOf(string citizenId)
        {
            var citizen = Citizen.All.FirstOrDefault(c => c != null && c.Id == citizenId);
            // "?" is shown when no citizen with that id is found.
            return citizen != null ? citizen.CitizenName : "?";
        }

        private static string L(string token)
        {
            return Localization.instance.Localize(token);
        }

        public void RequestClaim(string builderId)
        {
            _nview.InvokeRPC(RpcClaim, builderId);
        }
    }
}
