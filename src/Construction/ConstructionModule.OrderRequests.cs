/*
 * Carries a colony hut's construction order between peers. Public Request and Report methods send
 * RPCs, and private On handlers run on the peer that owns the site's ZDO, check the sender and the
 * order's state, then change the order through Change or write ZDO keys directly. Builders claim
 * the site and report pieces, needs and blockers, while owners ask for upgrades, priority, pausing
 * and take-down. Creative actions finish, upgrade, repair or supply a site at once; the
 * _upgradingAtOnce, _finishingNow and _preparingNow flags keep these instant runs from
 * overlapping. Take-down keeps the old order under PrevOrderKey so it can be cancelled until it
 * finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    public partial class ConstructionModule : MonoBehaviour
    {
        /// <summary>The builder walks away; if he had the site he lets it go.</summary>
        public void RequestRelease(string builderId) =>
            _nview.InvokeRPC(RpcRelease, builderId);

        /// <summary>A builder tells the site how one piece went.</summary>
        public void ReportPiece(int index, int outcome) =>
            _nview.InvokeRPC(RpcPiece, index, outcome);

        /// <summary>What is short for the site right now (empty when nothing).</summary>
        public void ReportNeeds(string needs) =>
            _nview.InvokeRPC(RpcNeeds, needs ?? "");

        /// <summary>Why nothing can be done at the site right now (empty when something can).</summary>
        public void ReportBlocked(string what) =>
            _nview.InvokeRPC(RpcBlocked, what ?? "");

        /// <summary>A colony asks the owner of this piece of the world to make the site.</summary>
        public void RequestCreateOrder() => _nview.InvokeRPC(RpcCreate);

        /// <summary>Builders ask to finish the order.</summary>
        public void RequestMarkBuilt(bool allPiecesPlaced) =>
            _nview.InvokeRPC(RpcMarkBuilt, allPiecesPlaced);

        /// <summary>Builders move the order to another state.</summary>
        public void RequestAdvance(BuildState to) =>
            _nview.InvokeRPC(RpcState, (int)to);

        /// <summary>An owner asks to raise the hut by one level.</summary>
        public void RequestUpgrade() => _nview.InvokeRPC(RpcUpgrade, DesignLevel + 1);

        /// <summary>An owner asks for the camp to start its work.</summary>
        public void RequestStartCamp() => _nview.InvokeRPC(RpcStartCamp);

        /// <summary>An owner asks for the upgrade to be done at once.</summary>
        public void RequestUpgradeNow() => _nview.InvokeRPC(RpcUpgradeNow);

        /// <summary>An owner takes an upgrade back.</summary>
        public void RequestCancelUpgrade() => OwnerSend.Invoke(_nview, RpcCancelUpgrade);

        /// <summary>An owner asks to knock the hut down with the builders.</summary>
        public void RequestTakeDown() => _nview.InvokeRPC(RpcTakeDown);

        /// <summary>An owner takes a take-down back before the builders reach it.</summary>
        public void RequestCancelTakeDown() => OwnerSend.Invoke(_nview, RpcCancelTakeDown);

        /// <summary>
        /// These test hooks call the private handlers directly, skipping RPC routing; the long
        /// argument plays the part of the sending peer's id.
        /// </summary>
        internal void TakeDownForTest(long sender) => OnTakeDown(sender);

        internal void CreateForTest(long sender) => OnCreate(sender);

        internal void CreateOrderForTest() => CreateOrder();

        internal bool CreateUpgradeForTest(int target) => CreateUpgrade(target);

        internal bool TryStartCampForTest(out string why) => TryStartCamp(out why);

        internal void StartCampForTest(long sender) => OnStartCamp(sender);

        internal void UpgradeAtOnceForTest(long sender) => UpgradeAtOnce(sender, false);

        /// <summary>
        /// Writes the given string unchecked into the vc_house key, so tests can see how code that
        /// reads that key copes with a value it cannot parse.
        /// </summary>
        internal void DamageHouseForTest(string garbage) => _nview.GetZDO().Set("vc_house", garbage);

        /// <summary>
        /// A builder reports the index of a piece he has taken away from the take-down list.
        /// </summary>
        public void ReportTaken(int index) =>
            _nview.InvokeRPC(RpcTaken, index);

        /// <summary>How one piece was put back at the place.</summary>
        public void ReportPutBack(int index, PutBackState state, string kept = "") =>
            SendPutBack(index, (int)state, kept);

        /// <summary>A put-back could not be carried out.</summary>
        public void ReportPutBackFailed(int index) => SendPutBack(index, -1, "");

        /// <summary>The piece was not taken away after all.</summary>
        public void ReportPutBackNotTaken(int index) => SendPutBack(index, -2, "");

        /// <summary>Every answer carries the stamp of the order it answers.</summary>
        private void SendPutBack(int index, int state, string kept) =>
            _nview.InvokeRPC(RpcPutBack, index, state, kept ?? "", Order?.Stamp ?? 0L);

        /// <summary>Asks for the order to be done first.</summary>
        public void RequestFirst() => OwnerSend.Invoke(_nview, RpcFirst);

        /// <summary>Asks for the order's rank back to its place in the queue.</summary>
        public void RequestNotFirst() => OwnerSend.Invoke(_nview, RpcNotFirst);

        /// <summary>Asks for the order to be set aside, or taken back from where it was.</summary>
        public void RequestPause(bool paused) => OwnerSend.Invoke(_nview, RpcPause, paused);

        /// <summary>Asks for a half-done site to be left as it is.</summary>
        public void RequestLeaveAsIs() => OwnerSend.Invoke(_nview, RpcLeaveAsIs);

        /// <summary>
        /// What the colony still has to find for this site; empty when nothing
        /// is waiting or builders build free.
        /// </summary>
        public Dictionary<string, int> RemainingNeeds()
        {
            // Stays empty when there is no order, when the order is Done, or when builders build
            // free, so callers such as Supply add nothing in those cases.
            var needs = new Dictionary<string, int>();
            BuildOrderRecord order = Order;
            if (order == null || order.State == BuildState.Done || Creative.BuildersFree()) return needs;
            if (IsHouse)
            {
                // For a house only an upgrade order costs anything, namely the cost of the raise
                // to its target level; other house orders need nothing.
                if (order.Kind != OrderKind.Upgrade) return needs;
                // The result is copied into a new dictionary, so callers may add to it without
                // changing RaiseCost's data.
                return RaiseCost(order.TargetLevel).ToDictionary(kv => kv.Key, kv => kv.Value);
            }
            IReadOnlyList<PlannedPiece> plan = Plan;
            // The loop is bounded by both the plan length and the order's Total. With a plan of 10
            // pieces and a Total of 8, only indices 0 to 7 are counted, and only the open, valid
            // ones.
            for (int i = 0; i < plan.Count && i < order.Total; i++)
                if (order.IsOpen(i) && plan[i].IsValid)
                    NeedsTally.Add(needs, PiecePlacer.Needs(plan[i].Prefab));
            return needs;
        }

        /// <summary>Game time in seconds; the local clock where there is no network.</summary>
        public static double Now() =>
            ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        private void OnClaim(long sender, string builder)
        {
            Change(order =>
            {
                // The claim is refused for a Done or paused order, or when TryClaim fails, for
                // example because another builder holds the site.
                if (order.State == BuildState.Done || order.Paused || !order.TryClaim(builder, Now()))
                    return false;
                if (order.State == BuildState.Waiting)
                {
                    // Take-down orders and houses have no ground to prepare, so the first claim
                    // moves them straight from Waiting to Building.
                    if (order.Kind == OrderKind.Remove || IsHouse)
                        order.Advance(BuildState.Building);
                    else
                    {
                        order.Advance(BuildState.Clearing);
                        // NaN marks a ground height not yet surveyed, so the survey runs only once
                        // per order and is kept across later claims.
                        if (float.IsNaN(order.Ground))
                            order.Ground = SiteSurvey.Target(Plan, transform.position);
                    }
                }
                return true;
            });
        }

        private void OnState(long sender, int state)
        {
            Change(order =>
            {
                // The state arrives as an int over the network, so it is checked against
                // BuildState before the cast; Advance's own result decides whether the move is
                // allowed.
                if (!Enum.IsDefined(typeof(BuildState), state) || order.State == BuildState.Done
                    || !order.Advance((BuildState)state))
                    return false;
                Log.Info($"{_building.TypeId} {_building.Id}: {(BuildState)state}");
                return true;
            });
        }

        private void OnRelease(long sender, string builder)
        {
            Change(order =>
            {
                // The lambda always reports a change; Release is passed the builder's id and is
                // left to ignore a builder who does not hold the site.
                order.Release(builder);
                return true;
            });
        }

        private void OnPiece(long sender, int index, int outcome)
        {
            Change(order =>
            {
                // Built marks the piece done. Fell is logged only when MarkFailed returns true,
                // which its log text ties to a third fall. Gone is ignored once the order is Done,
                // and Underground applies only to a piece that is still open.
                if (outcome == PieceDone) order.MarkDone(index);
                else if (outcome == PieceFailed
                    && order.MarkFailed(index))
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: piece {index} is skipped after falling 3 times");
                }
                else if (outcome == PieceGone && order.State != BuildState.Done)
                    order.MarkGone(index);
                else if (outcome == PieceUnderground && order.IsOpen(index))
                {
                    order.MarkSkipped(index); // would land in the ground
                    Log.Info($"{_building.TypeId} {_building.Id}: piece {index} would be underground here; left out");
                }
                return true;
            });
        }

        private void OnBlocked(long sender, string what)
        {
            Change(order =>
            {
                // An unchanged reason, or a Done order, gives false, so repeated reports of the
                // same reason do not count as changes.
                if (order.Blocked == what || order.State == BuildState.Done) return false;
                order.Blocked = what;
                return true;
            });
        }

        private void OnNeeds(long sender, string needs)
        {
            Change(order =>
            {
                // Repeated reports of the same needs string give false, as does any report on a
                // Done order.
                if (order.Needs == needs || order.State == BuildState.Done) return false;
                order.Needs = needs;
                return true;
            });
        }

        private void OnCreate(long sender)
        {
            // HouseGuard runs first and can stop the request on its own; the check after it allows
            // only the owner to create an order, and only while none exists.
            if (HouseGuard("build")) return;
            if (IsValid && _nview.IsOwner() && Order == null && Allowed(sender))
                CreateOrder();
        }

        /// <summary>Whether the sender may manage this site; tells him so when not.</summary>
        private bool Allowed(long sender)
        {
            // On refusal the sender is told by a message aimed at him alone, so every handler that
            // calls this also answers the peer who asked.
            if (ColonyPermissions.SenderMayManage(_building, sender)) return true;
            Tell(sender, "$vc_not_your_colony");
            return false;
        }

        /// <summary>
        /// Uses the targeted overload of InvokeRPC, so only the given peer receives the token.
        /// </summary>
        private void Tell(long sender, string token) => _nview.InvokeRPC(sender, RpcMessage, token);

        /// <summary>
        /// Runs on the receiving client: the token is localized there, in that player's language,
        /// before it is shown.
        /// </summary>
        private void OnMessage(long sender, string token) => Gui.Windows.Reply(Localization.instance.Localize(token));

        /// <summary>
        /// The town hall's raise-all asks this hut to order its upgrade to the
        /// given level; the owner of the hut's zone checks the hall's list.
        /// </summary>
        public void RequestRaiseAllOrder(int target) =>
            OwnerSend.Invoke(_nview, RpcRaiseAllOrder, target);

        private void OnRaiseAllOrder(long sender, int target)
        {
            // The target must be exactly one above the current DesignLevel, so a hut at level 2
            // accepts only 3. Camps are never raised this way.
            if (!IsValid || !_nview.IsOwner() || target != DesignLevel + 1 || IsCamp) return;
            var town = ColonyBuilding.FindTownHall(_building.ColonyId);
            ZNetView hall = town != null ? town.GetComponent<ZNetView>() : null;
            // The sender must own the town hall's ZDO; a request from any other peer is dropped
            // without a reply.
            if (hall == null || !hall.IsValid() || hall.GetZDO().GetOwner() != sender) return;
            RaiseList list = RaiseList.Decode(hall.GetZDO().GetString("vc_raise_all", ""));
            // The hall's list must reach the target and name this hut. With a target of 3, a list
            // at level 4 passes, but a list at level 2 stops here.
            if (list == null || list.Level < target || !list.Huts.Exists(h => h.Id == _building.Id)) return;
            if (UpgradeCheck() != UpgradeLock.None) return;
            UpgradePreview looked = PreviewUpgrade();
            if (looked == null || looked.Site.Colour == SiteColour.Red) return;
            // The counter rises only when CreateUpgrade reports success, so refused or failed
            // raises are not counted.
            if (!CreateUpgrade(target)) return;
            _nview.GetZDO().Set("vc_raise_took", RaiseOrdersTaken + 1);
            Log.Event($"raiseall: {_building.TypeId} {_building.Id} ordered to level {target}");
        }

        /// <summary>How many raise-all orders this hut has taken.</summary>
        public int RaiseOrdersTaken =>
            IsValid ? _nview.GetZDO().GetInt("vc_raise_took", 0) : 0;

        private void OnUpgrade(long sender, int target)
        {
            // The target is the sender's DesignLevel + 1 and must match the owner's value, so a
            // request made against a level that has since changed is dropped.
            if (!IsValid || !_nview.IsOwner() || target != DesignLevel + 1 || !Allowed(sender)) return;
            UpgradeLock lockedUp = UpgradeCheck();
            if (lockedUp != UpgradeLock.None)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: upgrade to level {target} refused ({lockedUp})");
                Tell(sender, "$vc_upgrade_refused");
                return;
            }
            UpgradePreview looked = PreviewUpgrade();
            // A missing preview means there is no design for the next level; a red site is refused
            // and the cause is logged.
            if (looked == null || looked.Site.Colour == SiteColour.Red)
            {
                Log.Info(
                    $"{_building.TypeId} {_building.Id}: upgrade to level {target} refused ({looked?.Site.Red.ToString() ?? "no design"})");
                Tell(sender, "$vc_upgrade_refused");
                return;
            }
            CreateUpgrade(target);
        }

        private void OnUpgradeNow(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !Allowed(sender)) return;
            // An upgrade at once is allowed on a test world for anyone who may manage the site;
            // elsewhere Creative.OwnerAccepts must agree.
            bool testWorld = ZNet.instance != null && TestWorlds.IsTestWorld(ZNet.instance.GetWorldName());
            if (!testWorld && !Creative.OwnerAccepts(_building, sender))
            {
                Log.Info($"{_building.TypeId} {_building.Id}: an upgrade at once from {sender} refused: not a test world, not creative");
                Tell(sender, "$vc_creative_refused");
                return;
            }
            // Passes creative as false, so the lock and preview checks inside UpgradeAtOnce are
            // skipped for this path.
            UpgradeAtOnce(sender, false);
        }

        private void UpgradeAtOnce(long sender, bool creative)
        {
            if (HouseGuard("upgradeatonce")) return;
            // The checks run in this order: house guard, take-down, a run already going, then
            // other instant work. Only a run of this same kind is queued; finishing or preparing
            // work is refused as busy.
            if (IsTakingDown)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: is being taken down: not upgraded at once");
                Tell(sender, "$vc_upgrade_lock_takedown");
                return;
            }
            if (_upgradingAtOnce)
            {
                // Already under way: this request runs once that one ends.
                _upgradesWaiting++;
                return;
            }
            if (_finishingNow || _preparingNow)
            {
                BusyRefusalsForTest++;
                Tell(sender, "$vc_creative_busy");
                return;
            }
            // A camp with no order yet starts its work first.
            if (IsCamp && Order == null && !TryStartCamp(out _)) return;
            // An upgrade order already running is finished at once as it stands; only without one
            // is a new one created, after the checks below.
            if (!IsUpgrading)
            {
                // Only creative upgrades of non-camp huts are checked here, and each cause gets
                // its own message.
                if (creative && !IsCamp)
                {
                    UpgradeLock locked = UpgradeCheck(true);
                    if (locked != UpgradeLock.None)
                    {
                        Log.Info($"{_building.TypeId} {_building.Id}: creative upgrade refused ({locked})");
                        Tell(sender, CreativeLockToken(locked));
                        return;
                    }
                    UpgradePreview looked = PreviewUpgrade();
                    if (looked == null || looked.Site.Colour == SiteColour.Red)
                    {
                        Log.Info(
                            $"{_building.TypeId} {_building.Id}: creative upgrade refused ({looked?.Site.Red.ToString() ?? "no design"})");
                        Tell(sender, looked == null ? "$vc_upgrade_refused" : SiteText.RedToken(looked.Site.Red));
                        return;
                    }
                }
                // Level 5 is the ceiling here: a hut at DesignLevel 5 is never given a new
                // upgrade, and a failed CreateUpgrade ends the request with no message.
                if (DesignLevel >= 5 || !CreateUpgrade(DesignLevel + 1)) return;
            }
            // The old pieces are removed before the coroutine starts, and their count is passed on
            // for the log.
            int removed = TakeAwayAllNow();
            StartCoroutine(UpgradeAtOnceRun(sender, creative, removed));
        }

        private IEnumerator UpgradeAtOnceRun(long sender, bool creative, int removed)
        {
            // The flag stays set for the whole run, so requests that arrive meanwhile are counted
            // in _upgradesWaiting.
            _upgradingAtOnce = true;
            try
            {
                // Polls every 0.5 s for at most 180 s, which is 360 checks, while the finish step
                // runs or the order is not Done; it stops early if the view becomes invalid.
                yield return FinishAfterRemoval(removed);
                // Wait for the new order to finish going up too.
                for (float waited = 0f;
                     IsValid && (_finishingNow || (Order != null && Order.State != BuildState.Done))
                             && waited < 180f;
                     waited += 0.5f)
                    yield return new WaitForSeconds(0.5f);
            }
            finally
            {
                // Clearing the flag in finally means an exception during the wait cannot leave it
                // set.
                _upgradingAtOnce = false;
            }
            // Each waiting request starts a new run with this run's sender and creative flag. By
            // then the order is Done, so with two waiting requests a level 2 hut goes on to 3,
            // then to 4.
            if (_upgradesWaiting > 0 && IsValid)
            {
                _upgradesWaiting--;
                UpgradeAtOnce(sender, creative);
            }
        }

        /// <summary>The token a creative upgrade's refusal is told by, one message per cause.</summary>
        private static string CreativeLockToken(UpgradeLock locked)
        {
            // Locks not listed here, such as an upgrade already running, all share the running
            // message.
            switch (locked)
            {
                case UpgradeLock.MaxLevel: return "$vc_upgrade_lock_max";
                case UpgradeLock.NotFinished: return "$vc_upgrade_lock_unfinished";
                case UpgradeLock.TakingDown: return "$vc_upgrade_lock_takedown";
                case UpgradeLock.TownHallTooLow: return "$vc_creative_hall_limit";
                case UpgradeLock.House: return "$vc_upgrade_lock_house";
                case UpgradeLock.RoomShort: return "$vc_creative_room_short";
                default: return "$vc_upgrade_lock_running";
            }
        }

        /// <summary>Asks the owner to prepare the site at once where builders build free.</summary>
        public void RequestPrepareNow()
        {
            // Routed to the site's owner only while the view is valid; otherwise nothing is sent.
            if (IsValid) _nview.InvokeRPC(RpcPrepareNow);
        }

        private void OnPrepareNow(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !Creative.BuildersFree()) return;
            BuildOrderRecord order = Order;
            // Only sites in Clearing or Shaping can be prepared at once, and only where builders
            // build free.
            if (order == null || (order.State != BuildState.Clearing
                                  && order.State != BuildState.Shaping)) return;
            PrepareSiteNow();
        }

        /// <summary>Asks the owner for a creative action on this hut.</summary>
        public void RequestCreative(CreativeAction action)
        {
            if (IsValid) _nview.InvokeRPC(RpcCreative, (int)action);
        }

        private void OnCreative(long sender, int action)
        {
            // The action arrives as an int, so it is checked against CreativeAction before the
            // cast; permission is checked before the creative rules.
            if (!IsValid || !_nview.IsOwner()
                || !Enum.IsDefined(typeof(CreativeAction), action) || !Allowed(sender))
                return;
            var chosen = (CreativeAction)action;
            CreativeRefusal refused = Creative.Refusal(_building, sender);
            if (refused != CreativeRefusal.None)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: creative {chosen} from {sender}: refused ({refused})");
                Tell(sender, Creative.RefusalWords(refused));
                return;
            }
            // Supply has its own refusal because RemainingNeeds gives nothing where builders build
            // free, so there would be nothing to add.
            if (chosen == CreativeAction.Supply && !Creative.SupplyNeeded())
            {
                Log.Info($"{_building.TypeId} {_building.Id}: creative Supply from {sender}: refused (builders build free here)");
                Tell(sender, "$vc_creative_supply_free");
                return;
            }
            Log.Info($"{_building.TypeId} {_building.Id}: creative {chosen} from {sender}");
            switch (chosen)
            {
                case CreativeAction.Build: CreativeBuild(sender); break;
                case CreativeAction.Upgrade:
                    // Houses are raised through their own path, while other huts take the creative
                    // UpgradeAtOnce, which applies the lock and preview checks.
                    if (IsHouse) RaiseAtOnce(sender);
                    else UpgradeAtOnce(sender, true);
                    break;
                case CreativeAction.Repair: CreativeRepair(sender); break;
                case CreativeAction.Supply: Supply(sender); break;
            }
        }

        private void CreativeBuild(long sender)
        {
            // Refused while pieces are going up, and each refusal is counted for tests.
            if (GoingUpNow)
            {
                BusyRefusalsForTest++;
                Tell(sender, "$vc_creative_busy");
                return;
            }
            BuildOrderRecord order = Order;
            // Nothing is finished when there is no order, when it is Done, or when it is a
            // take-down.
            if (order == null || order.State == BuildState.Done || order.Kind == OrderKind.Remove)
            {
                Tell(sender, "$vc_creative_nothing");
                return;
            }
            // A house upgrade has no pieces to replace, so its raise is finished directly.
            if (IsHouse && order.Kind == OrderKind.Upgrade) { FinishRaiseNow(); return; }
            // A hut upgrade first removes the old pieces, then finishes after FinishAfterRemoval's
            // two-frame wait. Build and repair orders finish at once.
            if (order.Kind == OrderKind.Upgrade)
            {
                int removed = TakeAwayAllNow();
                StartCoroutine(FinishAfterRemoval(removed));
            }
            else FinishNow();
        }

        private void CreativeRepair(long sender)
        {
            // Repair is refused while the hut is being taken down, and refused as busy while
            // pieces are going up.
            if (IsTakingDown)
            {
                Tell(sender, "$vc_upgrade_lock_takedown");
                return;
            }
            if (GoingUpNow)
            {
                BusyRefusalsForTest++;
                Tell(sender, "$vc_creative_busy");
                return;
            }
            // MendNow is called first, then CheckForRepair; afterwards any open repair order is
            // finished at once. The nothing message is sent only when neither mended anything.
            int mended = MendNow();
            CheckForRepair();
            BuildOrderRecord order = Order;
            if (order != null && order.Kind == OrderKind.Repair && order.State != BuildState.Done)
                FinishNow();
            else if (mended == 0)
                Tell(sender, "$vc_creative_nothing");
        }

        /// <summary>
        /// Fills the builder hut's chest, then the town hall's, with what the
        /// colony's open orders still lack beyond what its storage holds.
        /// </summary>
        private void Supply(long sender)
        {
            // Only a builder hut with storage can supply; any other hut returns with no message.
            if (_building.TypeId != "builder_hut" || _building.Storage == null) return;
            var missing = new Dictionary<string, int>();
            // Sums what every open, non-take-down order of the same colony still needs, across all
            // modules in s_all, not only this one.
            foreach (ConstructionModule module in s_all)
            {
                if (module == null || !module.IsValid || module._building.ColonyId != _building.ColonyId) continue;
                BuildOrderRecord order = module.Order;
                if (order == null || order.State == BuildState.Done || order.Kind == OrderKind.Remove) continue;
                NeedsTally.Add(missing, module.RemainingNeeds());
            }
            // What the hut's storage already holds is taken off the colony's total once. If the
            // orders need 30 of an item and storage holds 12, then 18 are added.
            Dictionary<string, int> held = _building.Storage.Contents();
            Inventory inventory = GetComponent<Container>()?.GetInventory();
            ColonyBuilding town = ColonyBuilding.FindTownHall(_building.ColonyId);
            ZNetView hall = town != null ? town.GetComponent<ZNetView>() : null;
            // The town hall's chest is used only when this peer owns the hall's view; otherwise
            // any overflow counts as not fitting.
            Inventory hallInventory = hall != null && hall.IsValid() && hall.IsOwner()
                ? town.GetComponent<Container>()?.GetInventory()
                : null;
            int moved = 0, full = 0;
            foreach (KeyValuePair<string, int> need in missing)
            {
                int want = need.Value - (held.TryGetValue(need.Key, out int h) ? h : 0);
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(need.Key) : null;
                // Items whose name has no item prefab, and needs already covered by storage, are
                // skipped.
                if (want <= 0 || prefab == null) continue;
                for (int k = 0; k < want; k++)
                {
                    // Items are added one by one, to this hut's chest first and then to the
                    // hall's; each one that fits in neither is counted in full.
                    if (inventory != null && inventory.AddItem(prefab, 1)) moved++;
                    else if (hallInventory != null && hallInventory.AddItem(prefab, 1)) moved++;
                    else full++;
                }
            }
            Log.Info($"{_building.TypeId} {_building.Id}: supplied {moved} items for the colony's orders; {full} didn't fit");
            // The message shows whether anything did not fit, then whether anything was moved;
            // only a run that moved nothing and had no leftovers reports nothing to do.
            Tell(sender, full > 0 ? "$vc_supply_full" : moved > 0 ? "$vc_supply_done" : "$vc_creative_nothing");
        }

        /// <summary>Waits two frames after the removal, then finishes the order.</summary>
        private System.Collections.IEnumerator FinishAfterRemoval(int removed)
        {
            // While this flag is set, UpgradeAtOnce refuses other instant work as busy and
            // UpgradeAtOnceRun keeps waiting.
            _finishingNow = true;
            yield return null;
            yield return null;
            _finishingNow = false;
            // FinishNow returns the number of pieces it queued; that number goes only into the log
            // line.
            int queued = FinishNow();
            Log.Info($"{_building.TypeId} {_building.Id}: upgrading at once to level {Order?.TargetLevel}: {removed} old pieces removed, {queued} going up");
        }

        private void OnFirst(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !Allowed(sender)) return;
            Change(order =>
            {
                if (order.State == BuildState.Done) return false;
                // First holds the time it was set rather than a yes or no, and setting it also
                // resumes a paused order.
                order.First = Now();
                order.Paused = false;
                Log.Info($"{_building.TypeId} {_building.Id}: its order is to be done first");
                return true;
            });
        }

        private void OnNotFirst(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !Allowed(sender)) return;
            Change(order =>
            {
                // A First of zero or below means the order is not marked first, so there is
                // nothing to undo.
                if (order.First <= 0) return false;
                order.First = 0; // has its place in the queue back
                Log.Info($"{_building.TypeId} {_building.Id}: its order is no longer first");
                return true;
            });
        }

        private void OnPause(long sender, bool paused)
        {
            if (!IsValid || !_nview.IsOwner() || !Allowed(sender)) return;
            Change(order =>
            {
                // Setting the state it already has changes nothing, and a Done order cannot be
                // paused.
                if (order.State == BuildState.Done || order.Paused == paused) return false;
                order.Paused = paused;
                // Pausing lets go of the builder holding the site, and OnClaim refuses paused
                // orders, so nobody takes it again until it is resumed.
                if (paused) order.Release(order.Builder);
                Log.Info($"{_building.TypeId} {_building.Id}: its order is " + (paused ? "set aside" : "resumed"));
                return true;
            });
        }

        private void OnTakeDown(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || !Allowed(sender)) return;
            // A house needs no builders: it stops being a hut at once.
            if (IsHouse) { StopBeingHut(); return; }
            // When the hut cannot be taken down now, it may still be allowed once its store is
            // empty. Depending on StoreChoice, the couriers empty it first or the request is
            // refused. If neither applies, the request ends with no message.
            if (!MayTakeDown)
            {
                if (MayTakeDownOnceEmpty)
                {
                    if (StoreChoice() == StoreTakeDown.CouriersEmptyIt)
                    {
                        // The log line is written only the first time the store starts closing;
                        // repeated requests just set the flag again and answer the sender.
                        if (!IsClosingStore)
                            Log.Info($"{_building.TypeId} {_building.Id}: to be taken down once its couriers have emptied its store ({StoreHolds()})");
                        _nview.GetZDO().Set("vc_store_closing", true);
                        Tell(sender, "$vc_takedown_emptying");
                        return;
                    }
                    StoreFullRefusalsForTest++;
                    Log.Info($"{_building.TypeId} {_building.Id}: not taken down: chests inside hold {StoreHolds()}");
                    Tell(sender, "$vc_takedown_store_not_empty");
                }
                return;
            }
            StartTakeDown(sender);
        }

        /// <summary>
        /// While the store is being emptied: takes the hut down once it is
        /// empty, or opens the store again.
        /// </summary>
        internal void TakeDownOnceEmptied()
        {
            // Runs only on the owner, while the store is closing and no finish is in progress;
            // TakeDownRules decides between taking the hut down, reopening the store, or waiting.
            if (!IsValid || !_nview.IsOwner() || !IsClosingStore || _finishing) return;
            ClosingStep step = TakeDownRules.WhileClosing(
                StoreEmpty, MayTakeDownOnceEmpty,
                Order != null && Order.Kind == OrderKind.Repair && Order.State != BuildState.Done, IsTakingDown);
            if (step == ClosingStep.TakeDown)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: its couriers emptied its store; taken down now");
                // Sender 0 marks a take-down no player asked for, so StartTakeDown sends no
                // message if zones are not loaded.
                StartTakeDown(0);
            }
            else if (step == ClosingStep.Reopen)
            {
                _nview.GetZDO().Set("vc_store_closing", false);
                Log.Info($"{_building.TypeId} {_building.Id}: its store opens again (another order came, or it is taken down already)");
            }
        }

        /// <summary>A house stops being a hut: an already built take-down order finishes it.</summary>
        private void StopBeingHut()
        {
            // Does nothing if a finish is running or a take-down has already started, so repeated
            // requests do not write the keys again.
            if (_finishing || IsTakingDown) return;
            ZDO zdo = _nview.GetZDO();
            // The old order is kept under PrevOrderKey and the take-away list is emptied before
            // the built take-down order is written.
            zdo.Set(PrevOrderKey, zdo.GetString(OrderKey));
            zdo.Set(TakeAwayKey, new byte[0]);
            // The take-down order has zero pieces and is marked built at once, so
            // FinishTakeDownSoon has nothing left for builders to do.
            BuildOrderRecord remove = BuildOrderRecord.ForRemove(0, 1, Now());
            remove.MarkBuilt();
            zdo.Set(OrderKey, remove.Encode());
            Log.Info($"vc_house: {_building.Id} stops being a hut");
            StartCoroutine(FinishTakeDownSoon());
        }

        /// <summary>
        /// Records the standing pieces of this site for the builders to take
        /// away and replaces the order with a take-down order.
        /// </summary>
        private void StartTakeDown(long sender)
        {
            Footprint footprint = SiteFootprint;
            // If any corner of the footprint lies in a zone that is not loaded, the take-down is
            // refused, because pieces there could not be found.
            if (footprint != null && ZoneSystem.instance != null
                && footprint.Corners().Any(c => !ZoneSystem.instance.IsZoneLoaded(CoreVectors.U(c))))
            {
                Log.Info($"{_building.TypeId} {_building.Id}: not taken down: part of it isn't loaded");
                if (sender != 0) Tell(sender, "$vc_takedown_not_loaded");
                return;
            }
            if (IsClosingStore) _nview.GetZDO().Set("vc_store_closing", false);
            IReadOnlyList<PlannedPiece> plan = Plan;
            var standing = new List<Piece>();
            // Standing pieces are gathered within the plan's radius. Planned pieces found standing
            // are recorded first, then the leftover pieces that belong to this site.
            Piece.GetAllPiecesInRadius(transform.position, PlanRadius(plan), standing);
            var records = new List<PlannedPiece>();
            foreach (PlannedPiece plannedPiece in plan)
                if (plannedPiece.IsValid
                    && PiecePlacer.FindStanding(plannedPiece, standing) != null)
                    records.Add(new PlannedPiece(records.Count, plannedPiece.Prefab,
                        plannedPiece.Position, plannedPiece.Rotation));
            foreach (Piece standingPiece in standing)
            {
                // The hut's own object and any colony building are skipped, as are pieces whose
                // site is not this one.
                if (standingPiece == null || standingPiece.gameObject == gameObject
                    || standingPiece.GetComponent<ColonyBuilding>() != null
                    || PiecePlacer.SiteOf(standingPiece.gameObject) != _building.Id)
                    continue;
                if (!MatchesPlan(standingPiece)) // planned ones are recorded above
                    records.Add(new PlannedPiece(records.Count, Utils.GetPrefabName(standingPiece.gameObject),
                        CoreVectors.V(standingPiece.transform.position),
                        CoreVectors.Q(standingPiece.transform.rotation)));
            }
            ZDO zdo = _nview.GetZDO();
            zdo.Set(PrevOrderKey, zdo.GetString(OrderKey)); // kept so the take-down can be cancelled
            // When nothing stands, an empty byte array is stored instead of an encoded list.
            zdo.Set(TakeAwayKey, records.Count > 0 ? PlanStore.Pack(PlanCodec.Encode(records)) : new byte[0]);
            // The take-down order's piece count matches the records just stored, so report indices
            // line up with TakeAwayKey.
            BuildOrderRecord remove = BuildOrderRecord.ForRemove(records.Count, 1, Now());
            zdo.Set(OrderKey, remove.Encode());
            Log.Info($"{_building.TypeId} {_building.Id}: to be taken down ({records.Count} pieces)");
            NoteDropsBefore(plan);
            // With no pieces to report, Change is called with a lambda that always returns true,
            // so the take-down order goes through Change once.
            if (records.Count == 0) Change(_ => true);
        }

        private void OnCancelTakeDown(long sender)
        {
            if (!IsValid || !_nview.IsOwner() || _finishing || !Allowed(sender)) return;
            // While the store is only closing, cancelling just clears the flag; the order is left
            // as it was.
            if (IsClosingStore && !IsTakingDown)
            {
                _nview.GetZDO().Set("vc_store_closing", false);
                Log.Info($"{_building.TypeId} {_building.Id}: take-down cancelled while its store was being emptied");
                return;
            }
            // Only a started take-down is undone: the saved order is restored and both the saved
            // copy and the take-away list are cleared.
            if (!IsTakingDown) return;
            ZDO zdo = _nview.GetZDO();
            zdo.Set(OrderKey, zdo.GetString(PrevOrderKey));
            zdo.Set(PrevOrderKey, "");
            zdo.Set(TakeAwayKey, new byte[0]);
            Log.Info($"{_building.TypeId} {_building.Id}: take-down cancelled (what came down goes back as a repair)");
        }
    }
}
