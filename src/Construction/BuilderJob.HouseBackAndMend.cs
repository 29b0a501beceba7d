/*
 * Drives a builder's two chores: putting back the missing pieces that colony house sites record,
 * and mending damaged woodwork. PutHouseBack runs each tick. When no put-back is in hand it looks
 * for one through ChooseHouseBack, at most every ten seconds and never while a mend is in
 * progress; ChooseHouseBack claims the nearest workable record and fills the shared _houseBack
 * fields. Each later tick finds the record again through HouseBackRecord, renews the claim, gets
 * any lacking materials from loose drops (CollectHouseDrops) or the colony's stores
 * (FetchForHouseBack), walks to the spot and swings. PutHouseBackNow places the piece, and
 * EndHouseBack clears the shared state. Mend follows the same walk-and-swing pattern for one
 * damaged piece at a time, with MendNow doing the repair and counting deeds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    /// <summary>The builder's work about the colony: put back the missing pieces
    /// of houses, and mend damaged woodwork in the colony's buildings.</summary>
    public partial class BuilderJob : Job
    {
        /// <summary>Puts the hammer in hand, adding one to the inventory when there
        /// is none.</summary>
        private void EnsureTool()
        {
            var body = Citizen.Body;
            var inv = body.GetInventory();
            // The cached _tool is reused while it is still in the inventory, and it is held
            // without a durability top-up; otherwise the cache is cleared and the inventory is
            // searched again.
            if (_tool != null && inv.GetAllItems().Contains(_tool)) { Hold(body, _tool, false); return; }
            _tool = null;
            var hammer = inv.GetAllItems().FirstOrDefault(IsHammer);
            if (hammer == null)
            {
                // With no hammer in the inventory, one is added but not held on this call; a later
                // call finds it through IsHammer and equips it. When the prefab lookup fails,
                // nothing is added.
                var prefab = ObjectDB.instance.GetItemPrefab("Hammer");
                if (prefab != null) inv.AddItem(prefab, 1);
                return;
            }
            // A freshly found hammer is held with mend set, so its durability is refilled.
            Hold(body, hammer, true);
        }
        private static void Hold(Humanoid body, ItemDrop.ItemData item, bool mend)
        {
            // The durability refill comes before the early return, so it happens even when the
            // item is already equipped or the hands are busy.
            if (mend && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
                item.m_durability = item.GetMaxDurability();
            // Already in hand, or the hands are busy: there is nothing to do.
            if (body.IsItemEquiped(item) || SettlerPose.HandsBusy(body)) return;
            body.EquipItem(item, false);
        }
        /// <summary>
        /// Matching is by the drop prefab's name, so an item without a drop prefab never counts as
        /// a hammer.
        /// </summary>
        private static bool IsHammer(ItemDrop.ItemData item) =>
            item.m_dropPrefab != null && item.m_dropPrefab.name == "Hammer";
        /// <summary>
        /// Gives a key for an object: the ZDO uid when it has a valid ZNetView, else the Unity
        /// instance id, and an empty string for null. _badDrops and _badMends are keyed by it.
        /// </summary>
        private static string IdOf(GameObject go)
        {
            var zn = go != null ? go.GetComponent<ZNetView>() : null;
            if (zn != null && zn.IsValid()) return zn.GetZDO().m_uid.ToString();
            return go != null ? go.GetInstanceID().ToString() : "";
        }

        /// <summary>Where the builder stood at the last put-back (null until there
        /// has been one).</summary>
        internal Vector3? LastHouseBackFromForTest { get; private set; }

        /// <summary>Where the last put-back placed its piece.</summary>
        internal Vector3 LastHouseBackAtForTest { get; private set; }

        /// <summary>Put back the nearest missing piece of a house: choose one every
        /// so often unless already on the way to one, fetch its materials when they
        /// are not carried, walk there and swing. False when there is nothing to do.</summary>
        private bool PutHouseBack(float dt)
        {
            // A null site means no put-back is underway, so one has to be chosen first.
            if (_houseBackSite == null)
            {
                // Mending comes first: while a mend target is set, no new put-back is looked for.
                if (_mend != null || Time.time < _houseBackNextLook) return false;
                // The next look is set before choosing, so a look that finds nothing still waits
                // ten seconds. ChooseHouseBack can push it to sixty seconds when it meets a
                // shortage, because it writes the same field afterwards.
                _houseBackNextLook = Time.time + 10f;
                if (!ChooseHouseBack()) return false;
            }
            var site = _houseBackSite;
            // The record is looked up afresh each tick rather than kept, so a record the house has
            // dropped or closed ends the work here.
            var putBack = HouseBackRecord();
            if (putBack == null || !putBack.Open)              // the owner took it back
            {
                EndHouseBack(false, "it no longer waits to be put back");
                return false;
            }
            // The limit counts from _houseBackSince, which ChooseHouseBack sets when it takes the
            // put-back, so it bounds the whole job: claim wait, fetching, walking and swings.
            if (Time.time - _houseBackSince > HouseBackMostSeconds)  // a stuck door
            {                                                    // or ground that won't sit
                // Released, not failed: a later look may yet manage it.
                EndHouseBack(true, "it took too long; looked at again later");
                return false;
            }
            Citizen.Status = "$vc_status_house_putback " + putBack.Name;
            // Another builder holds the claim: wait a short while in case it frees
            // up, else give the put-back up.
            if (putBack.ClaimBy != Citizen.Id)
            {
                // The put-back is dropped without a release report when HouseBreaks.Free says it
                // is not free for this builder, or when ten seconds have passed since it was
                // chosen. _houseBackAskedAt is set only when the put-back is taken. Otherwise the
                // builder idles and stays busy.
                if (!HouseBreaks.Free(putBack, Citizen.Id, ConstructionModule.Now()) ||
                    Time.time - _houseBackAskedAt > 10f)
                {
                    EndHouseBack(false, "another builder has it");
                    return false;
                }
                Ai.Idle();
                return true;
            }
            // The claim is renewed every ClaimRenewSeconds by reporting Claim to the site again.
            if (Time.time >= _houseBackRenewAt)
            {
                _houseBackRenewAt = Time.time + ClaimRenewSeconds;
                site.ReportHouseBack(HouseReport(putBack, HouseBackResult.Claim));
            }
            var cost = HouseBackCost(putBack.Prefab);
            // When the carry does not cover the cost, a nearby drop being collected keeps the
            // builder busy. Otherwise the stores are fetched from, which can end the put-back on a
            // shortage.
            if (!MaterialPlanner.CanBuild(cost, Citizen.Carry))
            {
                // Loose drops beside the break first, then the colony's stores.
                if (CollectHouseDrops(putBack, cost)) return true;
                return FetchForHouseBack(putBack, cost);
            }
            // With the materials carried, any leftover fetch plan is dropped, so a later shortage
            // is planned from scratch.
            _houseBackFetch = null;
            PutToolAway();
            var pieceAt = CoreVectors.U(putBack.Position);
            // Measured from about chest height to the piece.
            var holdFrom = Citizen.transform.position;
            var reach = ColonyConfig.BuilderReach.Value;
            // Distance runs from one unit above the builder's feet to the piece, and is compared
            // with both the work distance and the plain reach.
            var dist = Vector3.Distance(holdFrom + Vector3.up, pieceAt);
            // Inside the work distance the builder swings without walking; beyond it, the walk
            // goes to _houseBackSpot, which is not the piece itself.
            if (dist > BuildStance.WorkDistance(reach))
            {
                // A settler deep in their swing finishes it before walking on.
                if (Citizen.Body.InAttack()) return true;
                var arrived = Ai.GoTo(_houseBackSpot, 0.8f, false);
                // Using a door restarts the stuck watch, so time spent at a door is not taken for
                // being stuck.
                if (Ai.UsingDoor) _walkStuck.Reset();
                // Stuck is judged only while not yet arrived, from the horizontal distance to the
                // work spot over time.
                var legStuck = !arrived && _walkStuck.Update(
                    Utils.DistanceXZ(holdFrom, _houseBackSpot), Time.time);
                // Being stuck within reach counts as arriving. For example, with reach 3 and the
                // piece 2.5 away, a stuck builder still swings.
                if (legStuck && dist <= reach)
                {
                    arrived = true;                     // close enough to swing at
                    legStuck = false;
                    _walkStuck.Reset();
                }
                // The put-back fails when the builder reached the spot but the piece is still
                // beyond reach, or is stuck out of reach. It reports Failed and ends without a
                // release and without a log reason, since the failure was logged just above.
                if ((arrived && dist > reach) || legStuck)
                {
                    Log.Info(Citizen.CitizenName + " puts back " + putBack.Prefab + " at " + At(pieceAt) +
                             " in " + site.Building.Id + ": failed (can't get near it)");
                    site.ReportHouseBack(HouseReport(putBack, HouseBackResult.Failed));
                    EndHouseBack(false, "");
                    return false;
                }
                // Still on the way: keep walking on the next tick.
                if (!arrived) return true;
            }
            _walkStuck.Reset();
            // The swing time is SecondsPerPiece divided by the crafting skill speed; for example,
            // 4 s at speed 2 gives 2 s. The callback practises Crafting only when the piece was
            // actually placed.
            SwingWhenReady(pieceAt, ColonyConfig.SecondsPerPiece.Value /
                Citizen.SkillSpeed(WorkSkill.Crafting), dt,
                () => { if (PutHouseBackNow()) Citizen.Practise(WorkSkill.Crafting); });
            return true;
        }

        /// <summary>Pick the house to go to: the nearest with a put-back waiting whose
        /// room is loaded, whose next put-back is known, not standing already and not
        /// blocked, and whose materials the colony's stores and the loose drops beside
        /// it cover.</summary>
        /// <returns>Whether a house to put something back in was taken.</returns>
        private bool ChooseHouseBack()
        {
            // One time value is taken for every site in this pass.
            var now = ConstructionModule.Now();
            var me = Citizen.transform.position;
            // Store contents are read lazily, once per call, and shared by every site tried, since
            // the stores do not depend on which house is looked at.
            List<IReadOnlyDictionary<string, int>> stocks = null;
            // Only valid house sites with a shape pass, and none more than 96 above the builder;
            // sites lower down are not bounded. Sites are tried nearest first, so the first one
            // passing every check below is taken.
            foreach (var site in ConstructionModule.All.Where(site => site.IsValid && site.IsHouse &&
                         site.transform.position.y - Citizen.transform.position.y <= 96f &&
                         site.House != null && site.House.Shape != null).OrderBy(
                             site => Vector3.Distance(me, site.transform.position)))
            {
                // Read here, never stored: the data loads on zone streaming, the
                // builder stays.
                var loaded = site.HousePutBacks;
                // A site is skipped when none of its records is open or its room is not loaded.
                if (!loaded.Any(r => r.Open) || !HouseGather.RoomLoaded(site.House.Shape)) continue;
                // Each put-back's box in the house's frame, for picking the next one.
                var origin = site.transform.position;
                var turn = site.transform.rotation;
                // One probe per record, in the same order as loaded, so the index HouseBreaks.Next
                // returns points into loaded; a negative index means nothing to pick there.
                var probes = loaded.Select(r => PiecePlacer.BoxIn(new PlannedPiece(0, r.Prefab, r.Position, r.Rotation), origin, turn)).ToList();
                var ri = HouseBreaks.Next(loaded, probes, Citizen.Id, now);
                if (ri < 0) continue;
                var putBack = loaded[ri];
                // A kind the game does not know is reported Unknown and skipped.
                if (PiecePlacer.Prefab(putBack.Prefab) == null) { site.ReportHouseBack(HouseReport(putBack, HouseBackResult.Unknown)); continue; }
                // A piece already standing is reported Back, so the house can close its record,
                // and the search moves on.
                if (PiecePlacer.FindPutBack(putBack) != null)  // it stands already
                {
                    Log.Info(Citizen.CitizenName + ": " + putBack.Prefab + " at " + At(CoreVectors.U(putBack.Position)) +
                             " in " + site.Building.Id + " stands there again: nothing to put back");
                    site.ReportHouseBack(HouseReport(putBack, HouseBackResult.Back));
                    continue;
                }
                // Building, kind and position make the key for both the sixty-second block and the
                // last shortage message.
                var blockedKey = site.Building.Id + "|" + putBack.Prefab + "|" + At(CoreVectors.U(putBack.Position));
                // A put-back found blocked is passed over for sixty seconds after it was seen.
                if (_houseBackBlockedUntil.TryGetValue(blockedKey, out var tillWhen) && Time.time < tillWhen) continue;
                var prefab = PiecePlacer.Prefab(putBack.Prefab);
                // Blockage is checked before setting out, so a trip to a piece that would be
                // refused is not made.
                var blocked = HouseBackBlocked(site, putBack, prefab);
                if (blocked != null)
                {
                    Log.Info(Citizen.CitizenName + " puts back " + PiecePlacer.Whose(putBack.Creator) + " " +
                             putBack.Prefab + " at " + At(CoreVectors.U(putBack.Position)) + " in " +
                             site.Building.Id + ": failed (" + blocked + "), seen before setting out");
                    site.ReportHouseBack(HouseReport(putBack, HouseBackResult.Failed));
                    _houseBackBlockedUntil[blockedKey] = Time.time + 60f;
                    continue;
                }
                var cost = HouseBackCost(putBack.Prefab);
                if (stocks == null) stocks = HouseBackStocks(HouseBackStores());
                // Loose drops beside the break count as stock too.
                var carry = new List<IReadOnlyDictionary<string, int>>(stocks) { HouseDropsNear(site, putBack, cost, out _) };
                // What is missing is measured against what the builder carries plus every stock in
                // the list.
                var missing = HouseBreakRules.Missing(cost, Citizen.Carry, carry);
                if (missing.Count > 0)
                {
                    // Said only when the list changed since it was last said.
                    var words = DescribeItems(missing);
                    // The shortage is logged only when its wording differs from the last one
                    // logged for this put-back, and the new wording is then remembered.
                    if (!_houseBackShortSaid.TryGetValue(blockedKey, out var said) || said != words)
                        Log.Info(Citizen.CitizenName + " would put back " + putBack.Prefab + " at " +
                                 At(CoreVectors.U(putBack.Position)) + " in " + site.Building.Id +
                                 ": the colony lacks " + words + "; mends meanwhile");
                    _houseBackShortSaid[blockedKey] = words;
                    site.ReportHouseBack(HouseReport(putBack, HouseBackResult.Needs, words));
                    // This overrides the ten-second wait PutHouseBack set, though the loop still
                    // goes on to farther houses in this same call.
                    _houseBackNextLook = Time.time + 60f;   // no re-checks in between
                    continue;
                }
                // Taking the put-back resets every per-put-back field, and the later steps rely on
                // them starting fresh.
                _houseBackSite = site;
                _houseBackPrefab = putBack.Prefab;
                _houseBackAt = CoreVectors.U(putBack.Position);
                _houseBackSince = Time.time;
                // Both clocks start now: _houseBackSince bounds the whole job, and
                // _houseBackAskedAt bounds the wait for the claim.
                _houseBackAskedAt = Time.time;
                _houseBackRenewAt = Time.time + ClaimRenewSeconds;
                _houseBackMakeWayAsked = false;
                _houseBackFetch = null;
                _houseBackDrop = null;
                _houseBackDropLook = 0f;
                _houseBackSpot = MendSpot(_houseBackAt, site.Building);
                _walkStuck.Reset();
                // Claim is reported here; until the record's ClaimBy shows this builder,
                // PutHouseBack idles for up to ten seconds.
                site.ReportHouseBack(HouseReport(putBack, HouseBackResult.Claim));
                Log.Info(Citizen.CitizenName + " goes to put back " +
                         PiecePlacer.Whose(putBack.Creator) + " " + putBack.Prefab + " at " +
                         At(_houseBackAt) + " in " + site.Building.Id);
                return true;
            }
            return false;
        }

        /// <summary>One swing at the put-back: place the piece when the builder still
        /// holds the claim, the spot is clear and the materials are carried. True when
        /// the piece was put back.</summary>
        private bool PutHouseBackNow()
        {
            var site = _houseBackSite;
            var putBack = HouseBackRecord();
            // When the site is gone, the record is closed or the claim belongs to someone else,
            // the swing does nothing. The next PutHouseBack tick then deals with the state.
            if (site == null || putBack == null || !putBack.Open || putBack.ClaimBy != Citizen.Id) return false;
            var prefab = PiecePlacer.Prefab(putBack.Prefab);
            if (prefab == null)
            {
                site.ReportHouseBack(HouseReport(putBack, HouseBackResult.Unknown));
                EndHouseBack(false, "");
                return false;
            }
            var at = CoreVectors.U(putBack.Position);
            var turn = CoreVectors.U(putBack.Rotation);
            var what = PiecePlacer.Whose(putBack.Creator) + " " + putBack.Prefab + " at " + At(at) + " in " + site.Building.Id;
            // Checked again at swing time, because someone may have built the piece after it was
            // chosen.
            if (PiecePlacer.FindPutBack(putBack) != null)
            {
                Log.Info(Citizen.CitizenName + " puts back " + what + ": it stands there already");
                site.ReportHouseBack(HouseReport(putBack, HouseBackResult.Back));
                EndHouseBack(false, "");
                return false;
            }
            // Settlers standing where the piece goes are asked to make way first.
            if (PiecePlacer.Occupied(prefab, at, turn, Citizen.Body))
            {
                Citizen.Status = "$vc_status_waiting_space";
                foreach (var settler in PiecePlacer.SettlersAt(prefab, at, turn, Citizen.Body))
                    settler.MakeWay(site, at, _houseBackMakeWayAsked, Citizen.CitizenName);
                _houseBackMakeWayAsked = true;
                return false;
            }
            // Blockage is checked again at swing time, because the world may have changed since
            // the put-back was chosen.
            var blocked = HouseBackBlocked(site, putBack, prefab);
            if (blocked != null)
            {
                Log.Info(Citizen.CitizenName + " puts back " + what + ": failed (" + blocked + ")");
                site.ReportHouseBack(HouseReport(putBack, HouseBackResult.Failed));
                EndHouseBack(false, "");
                return false;
            }
            var cost = HouseBackCost(putBack.Prefab);
            // Short materials end this swing but not the put-back; the next PutHouseBack tick sees
            // the shortage and gathers again.
            if (!MaterialPlanner.CanBuild(cost, Citizen.Carry)) return false;
            // The piece is placed with the record's rotation and creator, then given the values
            // the record kept.
            PiecePlacer.SetKeptValues(PiecePlacer.Place(prefab, at, turn, "", putBack.Creator), putBack.Kept);
            // Materials are taken from the carry only after the piece is placed, and the carry is
            // then saved.
            foreach (var need in cost) Citizen.Carry.Remove(need.Key, need.Value);
            Citizen.SaveCarry();
            site.ReportHouseBack(HouseReport(putBack, HouseBackResult.Back));
            Log.Info(Citizen.CitizenName + " puts back " + what + ": back");
            LastHouseBackFromForTest = Citizen.transform.position;
            LastHouseBackAtForTest = at;
            Progress();
            // No reason and no release: the Back report above already settles the record.
            EndHouseBack(false, "");
            return true;
        }

        /// <summary>Why the put-back's piece would refuse its place (null when it
        /// would not): an unknown kind, one of the house's own pieces standing in its
        /// hole, another piece in the way, or nothing to hold it up.</summary>
        private static string HouseBackBlocked(ConstructionModule site, PutBackRecord putBack, GameObject prefab)
        {
            // Checks run in order and the first reason found is returned. An unknown kind is
            // caught before any position is read.
            if (prefab == null) return "a kind the game doesn't know";
            var at = CoreVectors.U(putBack.Position);
            var turn = CoreVectors.U(putBack.Rotation);
            // One of the house's own pieces already stands where the put-back goes.
            var site_pieces = site.HousePieces;
            // standing receives the house piece found in the hole, and its kind names the reason.
            if (HouseBreakRules.InItsHole(putBack, site_pieces, site.HousePutBacks,
                    h => HouseGather.InTheHole(putBack, h), HouseGather.StandsNow,
                    out var standing))
                return standing.Prefab + " stands in its hole";
            // The test given matches a candidate against the house's own recorded pieces.
            var blocker = PiecePlacer.InTheWay(prefab, at, turn, site.Building,
                p => site_pieces.Any(h => HouseGather.Matches(p, h)));
            if (blocker != null) return Utils.GetPrefabName(blocker.gameObject) + " is there now";
            // The game's own support rules: a piece over empty air is refused.
            if (!SupportProbe.WouldHold(prefab, at, turn, out _))
                return "nothing would hold it";
            return null;
        }

        /// <summary>The put-back being worked: the house's own record of the piece, found
        /// again each use (null when the house no longer holds it or its building is not
        /// there).</summary>
        private PutBackRecord HouseBackRecord()
        {
            var site = _houseBackSite;
            if (site == null || !site.IsValid || !site.IsHouse || site.Building == null) return null;
            var pb = site.HousePutBacks;
            // The record is found by kind and position, not by a stored index, so it is still
            // found after the list changes order; null when it is no longer there.
            var i = HouseBreaks.IndexOf(pb, _houseBackPrefab, CoreVectors.V(_houseBackAt));
            return i >= 0 ? pb[i] : null;
        }

        /// <summary>
        /// Clears the current put-back. An empty reason skips the log line, and release decides
        /// whether a Release report goes to a still-valid site. _houseBackNextLook is left alone,
        /// so the next look keeps whatever wait was set.
        /// </summary>
        private void EndHouseBack(bool release, string why)
        {
            var site = _houseBackSite;
            if (site != null && why.Length > 0)
                Log.Info(Citizen.CitizenName + " lets the " + _houseBackPrefab + " at " + At(_houseBackAt) + " be: " + why);
            // releasing hands the put-back to another builder at once, not after
            // the old claim runs out
            if (release && site != null && site.IsValid)
                site.ReportHouseBack(new HouseBackReport { Who = Citizen.Id, Prefab = _houseBackPrefab,
                    Position = CoreVectors.V(_houseBackAt), Result = HouseBackResult.Release });
            _houseBackSite = null;
            _houseBackPrefab = "";
            _houseBackFetch = null;
            _houseBackDrop = null;
            _houseBackMakeWayAsked = false;
        }

        /// <summary>
        /// Builds a report for one record from this builder; a null text becomes empty.
        /// </summary>
        private HouseBackReport HouseReport(PutBackRecord putBack, HouseBackResult result, string text = "") => new HouseBackReport { Who = Citizen.Id,
            Prefab = putBack.Prefab,
            Position = putBack.Position,
            Result = result,
            Text = text ?? ""
        };

        /// <summary>What putting a kind back spends: nothing when builders build
        /// free, else the piece's own needs.</summary>
        private static Dictionary<string, int> HouseBackCost(string prefab) => Creative.BuildersFree()
            ? new Dictionary<string, int>()
            : PiecePlacer.Needs(prefab);

        /// <summary>Every store a builder fetches from, as the colony's stores rule
        /// orders them from where the builder stands.</summary>
        private List<StorageModule> HouseBackStores() =>
            BuilderTools.ColonyStores(Citizen.ColonyId, _hut, Citizen.transform.position);

        /// <summary>Those stores' contents, in that same order (the plan's steps count
        /// into this sequence): the hut's own store counts whole, the rest only what
        /// they can spare.</summary>
        private List<IReadOnlyDictionary<string, int>> HouseBackStocks(List<StorageModule> stores) =>
            stores.Select(s => (IReadOnlyDictionary<string, int>)(s == OwnStore ? s.Contents() : s.SpareContents(false))).ToList();

        /// <summary>The dropped items near a put-back's spot that its cost asks for,
        /// what they amount to, and the nearest of a kind still lacking — all in one
        /// scan over the world's drops.</summary>
        private Dictionary<string, int> HouseDropsNear(ConstructionModule site, PutBackRecord putBack, IReadOnlyDictionary<string, int> cost, out ItemDrop nearest)
        {
            var by = new Dictionary<string, int>();
            nearest = null;
            // An empty cost needs no scan: the result is empty and nearest stays null.
            if (cost.Count == 0) return by;
            var at = CoreVectors.U(putBack.Position);
            // Drop heights are judged against the house shape's origin height, or against the
            // piece's own height when the house has no shape.
            var floor = site.House != null && site.House.Shape != null ? site.House.Shape.Origin.Y : at.y;
            // Spots where a lost container's contents lie: not loose stock.
            var kept = HouseBreakRules.SpillSpots(site.HousePutBacks, HeldThings);
            // spaceLeft holds the nearest distance found so far among kinds still lacking.
            var spaceLeft = float.MaxValue;
            foreach (var drop in WorldScan.Drops())
            {
                if (drop == null || drop.IsPiece()) continue;
                var dist = Vector3.Distance(drop.transform.position, at);
                // Only drops within 4 of the piece count.
                if (dist > 4f) continue;                           // beside it, not across the colony
                if (!DropRules.WithinReach(drop.transform.position.y, floor)) continue;
                if (HouseBreakRules.NearSpill(CoreVectors.V(drop.transform.position), kept)) continue;
                var item = Utils.GetPrefabName(drop.gameObject);
                if (!cost.TryGetValue(item, out var wanted)) continue;
                // Drops whose grab just failed are skipped while _badDrops still blocks their key.
                if (_badDrops.IsBlocked(IdOf(drop.gameObject), Time.time)) continue;  // a just-failed grab
                by[item] = (by.TryGetValue(item, out var sofar) ? sofar : 0) + drop.m_itemData.m_stack;
                // Nearest of the kinds still lacking.
                if (Citizen.Carry.Count(item) >= wanted || dist >= spaceLeft) continue;
                spaceLeft = dist;
                nearest = drop;
            }
            return by;
        }

        /// <summary>Whether a piece of this kind holds a container.</summary>
        private static bool HeldThings(string prefab)
        {
            var prefab2 = PiecePlacer.Prefab(prefab);
            // A kind counts as holding things when its prefab has a Container on itself or a
            // child.
            return prefab2 != null && prefab2.GetComponentInChildren<Container>() != null;
        }

        /// <summary>Take the put-back's materials straight off nearby drops: one drop
        /// at a time, only what is still lacking of its kind, looked for every few
        /// seconds. Returns whether the builder is busy with it.</summary>
        private bool CollectHouseDrops(PutBackRecord putBack, IReadOnlyDictionary<string, int> cost)
        {
            // The nearby drops are scanned again only every three seconds while no drop is
            // targeted.
            if (_houseBackDrop == null)
            {
                if (Time.time < _houseBackDropLook) return false;
                _houseBackDropLook = Time.time + 3f;
                HouseDropsNear(_houseBackSite, putBack, cost, out _houseBackDrop);
                if (_houseBackDrop == null) return false;
            }
            var item = Utils.GetPrefabName(_houseBackDrop.gameObject);
            // neededEach is the cost's count for this kind, or 0 when the cost does not ask for
            // it.
            var mine = cost.TryGetValue(item, out var neededEach) ? neededEach : 0;
            var stack = _houseBackDrop.m_itemData.m_stack;
            // The amount comes from the drop's stack, the need and what is already carried.
            // Nothing to take drops the target, and the caller goes on to the stores.
            var takeAmount = HouseBreakRules.TakeFromDrop(stack, mine, Citizen.Carry.Count(item));
            if (takeAmount <= 0) { _houseBackDrop = null; return false; }
            Citizen.Status = "$vc_status_fetching";
            // A successful pick-up clears the target and the look time, so the next tick scans at
            // once, and drops the fetch plan because the carry has changed. A failed pick-up keeps
            // the target; either way the builder stays busy.
            if (PickUp(_houseBackDrop, out _, takeAmount))
            {
                _houseBackDrop = null;
                _houseBackDropLook = 0f;
                _houseBackFetch = null;
            }
            return true;
        }

        /// <summary>Fetch the put-back's materials from the colony's stores by a plan
        /// of steps, one store at a time. When the stores cannot cover the cost the
        /// shortage is reported to the house and the put-back released.
        /// Returns whether the builder is busy with it.</summary>
        private bool FetchForHouseBack(PutBackRecord putBack, IReadOnlyDictionary<string, int> cost)
        {
            // After each take the builder idles through a pause before the next step.
            if (Time.time < _fetchPauseUntil) { Ai.Idle(); return true; }
            if (_houseBackFetch == null)
            {
                // The stores are captured together with the plan, so the plan's store indexes keep
                // matching this list even if the stores change later.
                _houseBackStores = HouseBackStores();
                _houseBackFetch = MaterialPlanner.Plan(new List<IReadOnlyDictionary<string, int>> { cost }, Citizen.Carry,
                    ColonyConfig.BuilderCarryCapacity.Value, HouseBackStocks(_houseBackStores));
                // A shortage, or a plan with no steps, reports Needs and releases the put-back. It
                // also holds off new looks for sixty seconds, since ending the put-back clears the
                // site and the next tick would otherwise choose again.
                if (_houseBackFetch.Missing.Count > 0 || _houseBackFetch.Steps.Count == 0)
                {
                    var words = DescribeItems(_houseBackFetch.Missing);
                    _houseBackSite.ReportHouseBack(HouseReport(putBack, HouseBackResult.Needs, words));
                    // No new look until the shortage has had time to change.
                    _houseBackNextLook = Time.time + 60f;
                    EndHouseBack(true, "the colony lacks " + words + " now");
                    return false;
                }
            }
            Citizen.Status = "$vc_status_fetching";
            var step = _houseBackFetch.Steps[0];
            var stores = _houseBackStores;
            // A step whose store index falls outside the captured list drops the plan, and the
            // next call makes a new one.
            var store = step.Store < stores.Count ? stores[step.Store] : null;
            if (store == null) { _houseBackFetch = null; return true; }
            // The builder walks to the store until it is reached, then stands still to take.
            if (!Reach(store.transform)) return true;
            Ai.Idle();           // takes at the store, not on the way
            // Taking waits until the store's claim is granted.
            if (store.Claim() != StorageModule.Access.Ready) return true;
            var got = 0;
            // Items are taken one at a time, up to the step's amount, stopping at the first
            // failure. The hut's own store passes mine as true.
            for (var i = 0; i < step.Amount; i++)
            {
                var mine = store == OwnStore;
                if (!store.TryTakeItem(step.Item, Citizen.Carry, mine, true)) break;
                got++;
            }
            // The carry is saved and progress noted only when something was taken.
            if (got > 0)
            {
                Citizen.SaveCarry();
                Progress();
            }
            var storeBuilding = store.GetComponent<ColonyBuilding>();
            Log.Info($"{Citizen.CitizenName} fetched {got} of {step.Amount} {step.Item} " +
                     $"from the {(storeBuilding != null ? storeBuilding.TypeId : "?")} storage " +
                     $"to put back {putBack.Prefab} (now carrying {Citizen.Carry.Total})");
            // The step is removed even when fewer items came than planned.
            _houseBackFetch.Steps.RemoveAt(0);
            // getting short, or done with the plan, makes a new plan
            if (got < step.Amount || _houseBackFetch.Steps.Count == 0) _houseBackFetch = null;
            // The pause before the next step depends on how much was taken.
            _fetchPauseUntil = Time.time + StockRules.FetchPause(got);
            return true;
        }

        /// <summary>Where the builder stood at the last mend, for tests; null until
        /// there has been one.</summary>
        internal Vector3? LastMendFromForTest { get; private set; }

        /// <summary>The spot the last mend took place at: the piece's own position.</summary>
        internal Vector3 LastMendAtForTest { get; private set; }

        /// <summary>Mend one damaged woodwork piece in the colony's buildings; false
        /// when nothing needs it. Looked for only every so often (a scan of
        /// every piece in the world), not every swing.</summary>
        private bool Mend(float dt)
        {
            // The current target is kept while it still needs mending; otherwise it is cleared
            // and, when the look timer is ready, a new scan is made.
            if (_mend == null || !RepairRules.NeedsMending(_mend.GetHealthPercentage()))
            {
                _mend = null;
                if (!_mendLook.Ready(Time.time)) return false;
                _mendLook.Start(Time.time);
                // FindDamaged also gives the hut name for the status and the site the piece
                // belongs to.
                _mend = FindDamaged(out _mendHut, out var site);
                var at = _mend != null && site != null ? site.Id : "";
                // A change of site, including to none, reports what was mended at the previous
                // one, then starts counting for the new site.
                if (at != _mendSite)    // moved to another hut: tell what was mended at the last
                {
                    TellMended();
                    _mendSite = at;
                    _mendWord = Saga.HutWord(site);
                }
                if (_mend == null) return false;
                // Work points that failed for the previous piece are forgotten for the new one.
                _badMendSpots.Clear();
                _mendSpot = MendSpot(_mend.transform.position, site);
                _walkStuck.Reset();
                Log.Info($"{Citizen.CitizenName} mends the {Utils.GetPrefabName(_mend.gameObject)} at {_mend.transform.position} " +
                         $"({_mend.GetHealthPercentage() * 100f:0}% whole)");
            }
            PutToolAway();
            Citizen.Status = "$vc_status_mending " + _mendHut;
            // The walk goes to the work point (MendSpot); reach is measured to the piece.
            var target = _mend.transform.position;
            var holdFrom = Citizen.transform.position;
            var reach = ColonyConfig.BuilderReach.Value;
            var dist = Vector3.Distance(holdFrom + Vector3.up, target);
            if (dist > BuildStance.WorkDistance(reach))
            {
                if (Citizen.Body.InAttack()) return true;
                var arrived = Ai.GoTo(_mendSpot, 0.8f, false);
                if (Ai.UsingDoor) _walkStuck.Reset();
                var legStuck = !arrived && _walkStuck.Update(
                    Utils.DistanceXZ(holdFrom, _mendSpot), Time.time);
                // As with put-backs, being stuck within reach counts as arriving.
                if (legStuck && dist <= ColonyConfig.BuilderReach.Value)
                {
                    arrived = true;                     // close enough to swing at
                    legStuck = false;
                    _walkStuck.Reset();
                }
                // One stand won't open: try another work point before giving the
                // piece up.
                if (legStuck && _mendSpotAt >= 0)
                {
                    _badMendSpots.Add(_mendSpotAt);
                    _walkStuck.Reset();
                    if (ChooseMendSpot(target, out var alt))
                    {
                        Log.Info($"{Citizen.CitizenName} can't get to {At(_mendSpot)} to mend the " +
                                 $"{Utils.GetPrefabName(_mend.gameObject)}; they try {At(alt)}");
                        _mendSpot = alt;
                        return true;
                    }
                }
                // Giving up records the piece in _badMends with the time and clears the target, so
                // the next look chooses again.
                if ((arrived && dist > ColonyConfig.BuilderReach.Value) || legStuck)
                {
                    Log.Info($"{Citizen.CitizenName} can't get near the " +
                             $"{Utils.GetPrefabName(_mend.gameObject)} at {target}; they leave it for now");
                    _badMends.Add(IdOf(_mend), Time.time);
                    _mend = null;
                    _walkStuck.Reset();
                    return false;
                }
                if (!arrived) return true;
            }
            _walkStuck.Reset();
            // The piece is captured when the swing starts, so the callback repairs that piece even
            // if _mend changes before the swing lands.
            var tool = _mend;   // the piece being mended when the swing started
            SwingWhenReady(target, ColonyConfig.SecondsPerPiece.Value / Citizen.SkillSpeed(WorkSkill.Crafting), dt,
                () => { if (MendNow(tool)) Citizen.Practise(WorkSkill.Crafting); });
            return true;
        }

        /// <summary>Repair the piece now: one swing's worth of mending. True when
        /// something was mended; only pieces damaged enough count toward the
        /// builder's deeds.</summary>
        private bool MendNow(WearNTear target)
        {
            // Health is read before the repair; a null target counts as whole.
            var before = target != null ? target.GetHealthPercentage() : 1f;
            // A failed repair counts nothing.
            if (target == null || !target.Repair()) return false;
            // Only pieces damaged enough beforehand count toward _mendedHere and the builder's own
            // deeds, while the colony's count below takes every successful repair.
            if (RepairRules.CountsForSaga(before))
            {
                _mendedHere++;
                Citizen.CountDeed("mended", 1);
            }
            Deeds.Count(Citizen.ColonyId, "mended", 1);
            Log.Info($"{Citizen.CitizenName} mended the {Utils.GetPrefabName(target.gameObject)} at {target.transform.position}");
            LastMendFromForTest = Citizen.transform.position;
            LastMendAtForTest = target.transform.position;
            // The target is cleared only if it is still the one repaired, so Mend looks for the
            // next piece.
            if (_mend == target) _mend = null;     // mended — next look for more
            return true;
        }
    }
}
