using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    /// <summary>The brain of a building that's built bit by bit: it remembers the plan and the state (all in its own
    /// network data), upgrades the building from the pieces the player left standing, and keeps repairing till it's
    /// whole. When its last pieces are taken away the building is gone, so it closes it by itself. Runs where its
    /// building runs, on whichever computer owns it now.</summary>
    public partial class ConstructionModule : MonoBehaviour
    {
        // ==================== taking the place down ====================

        /// <summary>Everything is gone: take a moment for the last pieces to settle, then close the place and move
        /// whatever is in its own chest into the town chest. Any stragglers that don't fit drop by the wall.</summary>
        private IEnumerator FinishTakeDownSoon()
        {
            if (_finishing) yield break;
            _finishing = true;
            yield return new WaitForSeconds(1f);
            // The stacks the pieces dropped are still in the world: claim what we can, then sweep what is here.
            foreach (ItemDrop drop in MaterialDrops())
            {
                var z = drop.GetComponent<ZNetView>();
                if (z != null && z.IsValid() && !z.IsOwner()) z.ClaimOwnership();
            }
            yield return new WaitForSeconds(0.5f);
            // Bringing the materials home below needs the Town Hall's inventory to be taken on this computer, which
            // may take a few beats: wait a little before closing the place.
            var hall = ColonyBuilding.FindTownHall(_building.ColonyId);
            for (var waited = 0f; waited < 5f; waited += 0.5f)
            {
                var chestOk = _building.Storage == null || _building.Storage.Claim() == StorageModule.Access.Ready;
                var hallChestOk = hall == null || hall.Storage == null || hall.Storage.Claim() == StorageModule.Access.Ready;
                if (chestOk && hallChestOk) break;
                yield return new WaitForSeconds(0.5f);
            }
            if (this == null || !IsValid) yield break;
            var storageOk = _building.Storage == null || _building.Storage.Claim() == StorageModule.Access.Ready;
            if (!_nview.IsOwner() || !storageOk)
            {
                // The takedown hangs on this place's own chest: try again later rather than stranding it for good.
                Log.Info($"{_building.TypeId} {_building.Id}: its last piece is down, but its chest isn't this computer's to empty yet; tried again in a minute");
                _finishing = false;
                yield break;
            }
            FinishTakeDown();
        }

        private void FinishTakeDown()
        {
            var container = GetComponent<Container>();
            var own = container != null ? container.GetInventory() : null;
            var hall = ColonyBuilding.FindTownHall(_building.ColonyId);
            var hallInv = hall != null && hall.Storage != null && hall.Storage.Claim() == StorageModule.Access.Ready
                ? hall.GetComponent<Container>()?.GetInventory() : null;
            if (own != null && own.NrOfItems() > 0)
            {
                var total = own.NrOfItems();
                if (hallInv != null)
                {
                    foreach (var item in own.GetAllItems().ToList())
                        if (hallInv.CanAddItem(item) && hallInv.AddItem(item)) own.RemoveItem(item);
                }
                if (own.NrOfItems() > 0)
                {
                    // The hall's chest was away, full, or took only part: the rest drops by the place it came from.
                    Log.Info($"{_building.TypeId} {_building.Id}: {own.NrOfItems()} of {total} stacks from its chest drop by it (the Town Hall's chest {(hallInv == null ? "wasn't free" : "is full")})");
                }
                foreach (var item in own.GetAllItems().ToList())
                {
                    ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up + ModRandom.InsideUnitSphere("cosmetic", "drop") * 0.5f, Quaternion.identity);
                    own.RemoveItem(item);
                }
            }
            SweepMaterials(hallInv);
            _building.GetComponent<WorkerModule>()?.LetGo();
            if (IsHouse)
            {
                var house = House;
                Saga.Tell(_building, _building.ColonyId, "houseleft", Saga.HutWord(_building), house?.By ?? "");
                Log.Info($"vc_house: {_building.Id} stopped being a hut pieces={HousePieces.Count}");
            }
            else Saga.Tell(_building, _building.ColonyId, "takendown", Saga.HutWord(_building));
            Log.Info($"{_building.TypeId} {_building.Id}: taken down");
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>The stacks of this place's materials lying around that this computer owns: they go into the
        /// hall's chest as far as it takes them.</summary>
        private void SweepMaterials(Inventory hallItems)
        {
            if (hallItems == null) return;
            var picked = 0;
            foreach (var drop in MaterialDrops())
            {
                var z = drop.GetComponent<ZNetView>();
                if (z == null || !z.IsValid() || !z.IsOwner()) continue;
                drop.Load();
                if (!hallItems.CanAddItem(drop.m_itemData)) continue;
                if (hallItems.AddItem(drop.m_itemData.Clone()))
                {
                    ZNetScene.instance.Destroy(drop.gameObject);
                    picked++;
                }
            }
            if (picked > 0) Log.Info($"{_building.TypeId} {_building.Id}: {picked} stacks of its materials picked up where it stood");
        }

        /// <summary>What's lying down where the hut stands before anything is built over it (a sweep takes only what
        /// was laid out later).</summary>
        private void NoteDropsBefore(IReadOnlyList<PlannedPiece> plan)
        {
            WorldScan.InvalidateDrops();
            _dropsBefore = new HashSet<ZDOID>(WorldScan.Drops()
                .Where(d => d != null && NearItsGround(d.transform.position, plan)).Select(IdOf)
                .Where(id => id != ZDOID.None));
        }

        /// <summary>Whether a point is on or near this place's own ground: by its footprint where the site has one,
        /// within its radius where it hasn't.</summary>
        private bool NearItsGround(Vector3 at, IReadOnlyList<PlannedPiece> plan)
        {
            var g = SiteFootprint?.Grow(0.5f);
            return g != null ? g.Grow(4f).Contains(at.V()) : Vector3.Distance(at, transform.position) <= PlanRadius(plan) + 4f;
        }

        /// <summary>The network id of a dropped stack, or none if it has no valid view.</summary>
        private static ZDOID IdOf(ItemDrop drop)
        {
            var z = drop != null ? drop.GetComponent<ZNetView>() : null;
            return z != null && z.IsValid() ? z.GetZDO().m_uid : ZDOID.None;
        }

        /// <summary>Stacks of what the pieces here (and the ones to take away) need, lying on this place's ground,
        /// as far as the takedown sweep takes them.</summary>
        private List<ItemDrop> MaterialDrops()
        {
            var plan = Plan;
            var materials = new HashSet<string>(plan.Concat(TakeAwayPlan).Where(p => p.IsValid)
                .SelectMany(p => PiecePlacer.Needs(p.Prefab).Keys));
            var ground = SiteFootprint?.Grow(0.5f);
            var radius = PlanRadius(plan);
            WorldScan.InvalidateDrops();
            return WorldScan.Drops().Where(d => d != null && !d.IsPiece()
                && materials.Contains(Utils.GetPrefabName(d.gameObject))
                && TakeDownSweep.Takes(
                    ground != null ? ground.Contains(d.transform.position.V()) : Vector3.Distance(d.transform.position, transform.position) <= radius,
                    _dropsBefore != null && !_dropsBefore.Contains(IdOf(d)), NearItsGround(d.transform.position, plan))).ToList();
        }

        // ==================== from the HUD (answered on the owner's computer) ====================

        private void OnCancelUpgrade(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !CanCancelUpgrade || !Allowed(sender)) return;
            var zdo = _nview.GetZDO();
            zdo.Set(PlanKey, zdo.GetByteArray(PrevPlanKey) ?? new byte[0]);
            zdo.Set(OrderKey, zdo.GetString(PrevOrderKey, ""));
            ClearUpgradeKeys(zdo);
            Log.Info($"{_building.TypeId} {_building.Id}: upgrade cancelled");
        }

        private void OnTaken(long sender, int index)
        {
            Change(order =>
            {
                if (order.Kind != OrderKind.Upgrade && order.Kind != OrderKind.Remove) return false;
                if (order.TakenAway.Contains(index)) return false;
                order.MarkTaken(index);
                return true;
            });
        }

        /// <summary>A put-back a worker reported. The report has to be of today's order (the stamp must match) and the
        /// record to still be open: a report made for an earlier order is not accepted.</summary>
        private void OnPutBack(long sender, int index, int state, string kept, long stamp)
        {
            Change(order =>
            {
                if (order.Kind != OrderKind.Upgrade || index < 0 || index >= order.PutBacks.Count) return false;
                if (!order.IsStamped(stamp))
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: a report on put-back {index} made for an earlier order: left alone");
                    return false;
                }
                var rec = order.PutBacks[index];
                if (!rec.Open) return false;
                var before = rec.State;
                var name = $"{_building.TypeId} {_building.Id}: {PiecePlacer.Whose(rec.Creator)} {rec.Prefab} at {rec.Position.U()}";
                if (state == -1)
                {
                    if (rec.MarkFailed()) Log.Info($"{name} is left out: it couldn't be put back ({rec.Failures} tries)");
                }
                else if (state == -2)
                {
                    if (!order.LeaveOut(index)) return false;
                    Log.Info($"{name} is left out");
                }
                else
                {
                    if (!order.MovePutBack(index, (PutBackState)state, kept)) return false;
                    Log.Info($"{name} {(rec.State == PutBackState.Down ? "is down, to go back after" : rec.State == PutBackState.Back ? (before == PutBackState.NotTaken ? "stands where it was" : "is put back") : "is left out")}");
                }
                if (before == PutBackState.Down && rec.State == PutBackState.Skipped)
                {
                    PiecePlacer.DropMaterials(rec.Prefab, rec.Position.U());
                    Log.Info($"{name}: its materials lie where it stood");   // it was taken down and won't go back
                }
                return true;
            });
        }

        // ==================== order bookkeeping (owner only) ====================

        /// <summary>Plans an upgrade to the next level from what is standing now: the pieces that fit the new drawing
        /// are kept, the rest built, and whatever the new drawing doesn't use is taken down. The player's own pieces
        /// in the way are noted to be put back. False if the upgrade can't be planned.</summary>
        private bool CreateUpgrade(int target)
        {
            if (HouseGuard("createupgrade")) return false;
            var next = NextLevelPlan(out var why);
            if (next == null || target != DesignLevel + 1)
            {
                Log.Warn($"{_building.TypeId} {_building.Id}: can't upgrade to level {target} ({why})");
                return false;
            }
            // Pieces the player built that stand in the way are lifted and set back afterwards.
            var standing = new List<Piece>();
            SiteSurvey.Look(next, transform.position, transform.rotation, this, null,
                MatchesPlan, GroundShaper.StonePerCubicMetre, new List<SiteThing>(), new List<Piece>(), true, null, standing);
            var diff = DesignDiff.Compare(Plan, next);
            var take = new List<PlannedPiece>();
            foreach (var index in diff.TakeAway)
                take.Add(new PlannedPiece(take.Count, Plan[index].Prefab, Plan[index].Position, Plan[index].Rotation));
            var zdo = _nview.GetZDO();
            zdo.Set(PrevPlanKey, zdo.GetByteArray(PlanKey) ?? new byte[0]);
            zdo.Set(PrevOrderKey, zdo.GetString(OrderKey, ""));
            zdo.Set(PlanKey, PlanStore.Pack(PlanCodec.Encode(next)));
            zdo.Set(TakeAwayKey, take.Count > 0 ? PlanStore.Pack(PlanCodec.Encode(take)) : new byte[0]);
            var order = new BuildOrderRecord
            {
                Kind = OrderKind.Upgrade,
                TargetLevel = target,
                Watched = true,
                Created = Now(),
                Total = next.Count,
                TakeAwayTotal = take.Count,
                Ground = SiteSurvey.UpgradeTarget(next, transform.position),
            };
            foreach (var index in diff.Kept)
                if (PiecePlacer.FindStanding(next[index]) != null) order.MarkKept(index);
            foreach (var piece in standing.Where(p => p != null).Take(500))
                order.PutBacks.Add(new PutBackRecord(Utils.GetPrefabName(piece.gameObject), piece.transform.position.V(),
                    piece.transform.rotation.Q(), piece.GetCreator(), piece.m_name));
            zdo.Set(OrderKey, order.Encode());
            Log.Info($"{_building.TypeId} {_building.Id}: upgrade to level {target}: {diff.Kept.Count} pieces kept, {take.Count} to take away, " +
                $"{diff.Build.Count} to build, {order.PutBacks.Count} of the player's pieces to put back; ground level {order.Ground:0.00}");
            return true;
        }

        /// <summary>Takes everything of an upgrade's extra drawing down right now, on this computer: every piece still
        /// standing is removed and every one is reported taken. Put-backs come down first. Returns how many pieces
        /// were taken down.</summary>
        private int TakeAwayAllNow()
        {
            TakePutBacksDownNow();
            var items = TakeAwayPlan;
            var taken = 0;
            for (var i = 0; i < items.Count; i++)
            {
                var piece = PiecePlacer.FindStanding(items[i]);
                if (piece != null && PiecePlacer.SiteOf(piece.gameObject) == _building.Id && !PiecePlacer.IsPlayersBed(piece))
                {
                    var z = piece.GetComponent<ZNetView>();
                    if (z != null && z.IsValid() && !z.IsOwner()) z.ClaimOwnership();
                    var chest = piece.GetComponent<Container>()?.GetInventory();
                    var wear = piece.GetComponent<WearNTear>();
                    if (chest != null && chest.NrOfItems() > 0 && wear != null)       // what it holds goes down before it's taken
                    {
                        PiecePlacer.DropByFoot(piece);
                        wear.Remove(false);
                    }
                    else ZNetScene.instance.Destroy(piece.gameObject);                // nothing in it: gone, no contents to drop
                    taken++;
                }
                ReportTaken(i);
            }
            return taken;
        }

        /// <summary>Lifts each of a live upgrade's put-backs that is still standing, keeping its values with it; one
        /// that holds something now, is slept in, or is gone is reported as not taken.</summary>
        private void TakePutBacksDownNow()
        {
            var order = Order;
            if (order == null || order.Kind != OrderKind.Upgrade) return;
            for (var index = 0; index < order.PutBacks.Count; index++)
            {
                var rec = order.PutBacks[index];
                if (rec.State != PutBackState.NotTaken) continue;
                var piece = PiecePlacer.FindPutBack(rec);
                string kept;
                if (piece == null || PiecePlacer.HoldsThings(piece, out _) || PiecePlacer.IsPlayersBed(piece))
                {
                    if (piece != null) Log.Info($"{_building.TypeId} {_building.Id}: {PiecePlacer.Whose(rec.Creator)} {rec.Prefab} holds something now (or is slept in): left standing");
                    ReportPutBackNotTaken(index);
                    continue;
                }
                kept = PiecePlacer.KeptValues(piece);
                PiecePlacer.TakeOffWhole(piece);
                ReportPutBack(index, PutBackState.Down, kept);
            }
        }

        /// <summary>Sets each open put-back of a live upgrade back at its place with its values, and says so.</summary>
        private void PutBacksBackNow()
        {
            var order = Order;
            if (order == null || order.Kind != OrderKind.Upgrade) return;
            for (var index = 0; index < order.PutBacks.Count; index++)
            {
                var rec = order.PutBacks[index];
                if (!rec.Open) continue;
                if (PiecePlacer.FindPutBack(rec) == null)
                {
                    var prefab = PiecePlacer.Prefab(rec.Prefab);
                    if (prefab == null || rec.State == PutBackState.NotTaken)
                    {
                        if (rec.State == PutBackState.NotTaken) ReportPutBackNotTaken(index);
                        else ReportPutBack(index, PutBackState.Skipped, "");
                        continue;
                    }
                    PiecePlacer.SetKeptValues(PiecePlacer.Place(prefab, rec.Position.U(), rec.Rotation.U(), "", rec.Creator), rec.Kept);
                }
                ReportPutBack(index, PutBackState.Back, "");
            }
        }

        /// <summary>An upgrade is finished: the upgrade keys are cleared and the building raises one level.</summary>
        private void FinishUpgrade(BuildOrderRecord order)
        {
            ClearUpgradeKeys(_nview.GetZDO());
            Deeds.Count(_building.ColonyId, "built", 1);
            if (IsCamp) { SetCampLevel(order.TargetLevel); return; }     // the Camp stands already; only its level changes
            _building.SetLevel(order.TargetLevel);
            if (IsHouse) RaisedSaga(order.TargetLevel);
            else Saga.Tell(_building, _building.ColonyId, "level", Saga.HutWord(_building), order.TargetLevel.ToString(CultureInfo.InvariantCulture));
            Log.Info($"{_building.TypeId} {_building.Id}: now level {order.TargetLevel}");
            if (IsHouse) LookAtHouse(true);
        }

        /// <summary>A hut that was being built is complete: count it and tell of it.</summary>
        private void FinishBuild(BuildOrderRecord order)
        {
            Deeds.Count(_building.ColonyId, "built", 1);
            if (IsCamp) { SetCampLevel(order.TargetLevel); return; }
            Saga.Tell(_building, _building.ColonyId, "built", Saga.HutWord(_building));
        }

        private static void ClearUpgradeKeys(ZDO zdo)
        {
            zdo.Set(TakeAwayKey, new byte[0]);
            zdo.Set(PrevPlanKey, new byte[0]);
            zdo.Set(PrevOrderKey, "");
        }

        private void OnMarkBuilt(long sender, bool allPiecesPlaced)
        {
            Change(order =>
            {
                if (order.Kind == OrderKind.Remove)
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: is being taken down: not marked built");
                    return false;
                }
                if (allPiecesPlaced)                                 // read which pieces are actually here now
                {
                    var plan = Plan;
                    var standing = new List<Piece>();
                    Piece.GetAllPiecesInRadius(transform.position, PlanRadius(plan), standing);
                    for (var i = 0; i < order.Total; i++)
                    {
                        if (i < plan.Count && plan[i].IsValid && PiecePlacer.FindStanding(plan[i], standing) != null) order.MarkDone(i);
                        else if (!order.Done.Contains(i)) order.MarkSkipped(i);
                    }
                    for (var i = 0; i < order.TakeAwayTotal; i++) order.MarkTaken(i);
                }
                var raiseUpgrade = order.Kind == OrderKind.Upgrade && order.State != BuildState.Done;
                var finishBuild = order.Kind == OrderKind.Build && order.State != BuildState.Done;
                order.MarkBuilt();
                Log.Info($"{_building.TypeId} {_building.Id}: counted as built");
                if (raiseUpgrade) FinishUpgrade(order);
                if (finishBuild) FinishBuild(order);
                return true;
            });
        }

        private void Change(Func<BuildOrderRecord, bool> change)
        {
            if (!IsValid || !_nview.IsOwner()) return;
            var order = BuildOrderRecord.Decode(_nview.GetZDO().GetString(OrderKey, ""));
            if (order == null) return;
            var before = change(order);
            before |= SkipUnbuildable(order);
            if (order.Kind == OrderKind.Remove && order.State != BuildState.Done && order.TakeAwayLeft == 0)
            {
                order.MarkBuilt();                                   // nothing left standing to take down: it's done
                _nview.GetZDO().Set(OrderKey, order.Encode());
                StartCoroutine(FinishTakeDownSoon());
                return;
            }
            if (order.State != BuildState.Done && order.Total > 0 && order.AllHandled)
            {
                order.MarkBuilt();
                Log.Info($"{_building.TypeId} {_building.Id}: " +
                    $"{(order.Kind == OrderKind.Repair ? "repaired" : "building finished")} " +
                    $"({order.DoneCount} of {order.Total} pieces, {order.SkippedCount} skipped)");
                if (order.Kind == OrderKind.Upgrade) FinishUpgrade(order);
                else if (order.Kind == OrderKind.Build) FinishBuild(order);
                before = true;
            }
            if (before) _nview.GetZDO().Set(OrderKey, order.Encode());
        }

        /// <summary>A piece whose index the plan cannot give can never be handled: left open it would keep the order
        /// from finishing forever, so it is skipped. A house's upgrade is left alone.</summary>
        private bool SkipUnbuildable(BuildOrderRecord order)
        {
            if (IsHouse && order.Kind == OrderKind.Upgrade) return false;
            var plan = Plan;
            var changed = false;
            for (var i = 0; i < order.Total; i++)
                if ((i >= plan.Count || !plan[i].IsValid) && order.IsOpen(i)) { order.MarkSkipped(i); changed = true; }
            return changed;
        }

        /// <summary>'Leave as it is': pieces that are still damaged are left standing damaged; the order counts as done
        /// once the rest have been mended.</summary>
        private void OnLeaveAsIs(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !IsRepairing || !Allowed(sender)) return;
            Change(order =>
            {
                var left = order.LeaveAsItIs();
                if (left > 0) Log.Info($"{_building.TypeId} {_building.Id}: repair left as it is ({left} pieces stay away)");
                return left > 0;
            });
        }

        /// <summary>The periodic look at the building: finishes a takedown that is done, moves design pieces once,
        /// clears old fires under the drawing, checks for repairs and paints the earth.</summary>
        private void RepairCheck()
        {
            var remove = IsValid && _nview.IsOwner() ? Order : null;   // the owner's own place only
            if (remove != null && remove.Kind == OrderKind.Remove && remove.State == BuildState.Done)
            {
                StartCoroutine(FinishTakeDownSoon());   // a finished takedown order: its ending happens now
                return;
            }
            if (!_designMovesLooked) MoveDesignPieces(out _);
            if (IsValid && _nview.IsOwner() && !string.IsNullOrEmpty(_building.ColonyId)) TakeDownOldFires();
            CheckForRepair();
            PaintEarthOnce();
        }

        /// <summary>A hut that is standing paints the earth that its own design floors, once per design level.</summary>
        private void PaintEarthOnce()
        {
            if (!IsValid || !_nview.IsOwner()) return;
            var order = Order;
            if (order == null || order.Kind == OrderKind.Remove || (order.State != BuildState.Done && order.Kind != OrderKind.Repair)) return;
            if (_nview.GetZDO().GetInt(EarthKey, 0) == DesignLevel) return;
            if (!GroundShaper.Ready || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(transform.position)) return;
            PaintEarthNow();
        }

        /// <summary>Test view of what <see cref="PaintEarthOnce"/> has left behind.</summary>
        internal bool EarthPaintedForTest => IsValid && _nview.GetZDO().GetInt(EarthKey, 0) == DesignLevel;

        /// <summary>Evens the open earth of the standing design. Returns the spots covered, or -1 if some of the
        /// design's ground can't be seen yet; then nothing is recorded and the next pass tries again.</summary>
        internal int PaintEarthNow()
        {
            if (HouseGuard("paintearth")) return 0;
            if (!IsValid || !_nview.IsOwner() || !GroundShaper.Ready) return 0;
            var spots = EarthSpots(Plan, transform.position, transform.rotation);
            if (spots == null) return -1;
            _nview.GetZDO().Set(EarthKey, DesignLevel);
            StartCoroutine(PaintSpots(spots));    // some spots at a time, between frames
            if (spots.Count > 0) Log.Info($"{_building.TypeId} {_building.Id}: the earth under its roof painted at {spots.Count} spots (level {DesignLevel})");
            return spots.Count;
        }

        /// <summary>Evens a design's earth four spots a frame, so a large pad doesn't hang a single frame.</summary>
        private static IEnumerator PaintSpots(List<Vector3> spots)
        {
            for (var i = 0; i < spots.Count; i++)
            {
                GroundShaper.Earth(spots[i]);
                if (i % 4 == 3) yield return null;
            }
        }

        /// <summary>Test-facing: evens the open earth of an explicit drawing standing at the given place and turning
        /// (the same route <see cref="PaintEarthNow"/> uses with the live drawing).</summary>
        internal static int PaintEarth(IReadOnlyList<PlannedPiece> plan, Vector3 origin, Quaternion rotation)
        {
            var spots = EarthSpots(plan, origin, rotation);
            if (spots == null) return -1;
            foreach (var vector in spots) GroundShaper.Earth(vector);
            return spots.Count;
        }

        /// <summary>Where a design's earth wants evening, each spot at the ground's height now; null while any of the
        /// area is unseen or not the owner's to change, so nothing is put down and nothing is recorded.</summary>
        private static List<Vector3> EarthSpots(IReadOnlyList<PlannedPiece> plan, Vector3 origin, Quaternion rotation)
        {
            var undo = Quaternion.Inverse(rotation);
            var turned = plan.Where(p => p.IsValid).Select(p => new PlannedPiece(p.Index, p.Prefab,
                    (undo * (p.Position.U() - origin)).V(), p.Rotation)).ToList();
            var spots = new List<Vector3>();
            foreach (var g in EarthFloor.Spots(turned, 1.5f))
            {
                var at = origin + rotation * new Vector3(g.X, 0, g.Z);
                var hm = Heightmap.FindHeightmap(at);
                if (hm == null || !GroundShaper.OwnsGround(at)) return null;          // not seen (or foreign ground): try again later
                if (!hm.IsCultivated(at))
                {
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    spots.Add(at);
                }
            }
            return spots;
        }

        /// <summary>Test-facing: makes the next check look at the design pieces again, as after a fresh load.</summary>
        internal void LoadedAgainForTest() { _designMovesLooked = false; }
    }
}
