/*
 * Raising a house one level takes three steps. First a request carries the next level to the
 * owner. The owner then rescans the room, re-runs RaiseCheck and writes an Upgrade order with its
 * encoded cost into the ZDO. Finally, when a worker reports that level, the cost is paid from the
 * house's chest and the order is marked done. RaiseAtOnce follows the same rescan gate but skips
 * both the cost and the builder-hut cap, and finishes its order right away. The flag
 * _raiseScanning is shared by both paths, so only one raise rescan waits at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Raising a house: the house grows one level, and only after a rescan passes.
    /// </summary>
    public partial class ConstructionModule
    {
        #region Raising

        /// <summary>
        /// None, or the reason a raise can't start right now.  ignoreBuilderHut uses level 5 in place of the colony's highest builder hut.
        /// </summary>
        public UpgradeLock RaiseCheck(bool ignoreBuilderHut = false)
        {
            if (Order == null) return UpgradeLock.NotFinished;
            // The hut rules are checked before the room. When ignoreBuilderHut is set, 5 is passed
            // as the highest builder-hut level. Taking down and closing the store are passed
            // together as one flag.
            var locked = HutLevels.CanUpgrade(_building.Level, true, IsUpgrading, ignoreBuilderHut ? 5 : HighestBuilderHutLevel(_building.ColonyId), _building.TypeId == "builder_hut", IsTakingDown || IsClosingStore, Buildings.HallRules.PerksOf(_building.ColonyId).HutCap);
            if (locked != UpgradeLock.None) return locked;
            bool settled;
            var facts = HouseFactsNow(out settled);
            // The facts are judged against the next level's needs, so a level 2 house must meet
            // level 3. Facts that aren't settled also count as RoomShort.
            if (!settled || !HouseLevels.Meets(_building.TypeId, _building.Level + 1, facts)) return UpgradeLock.RoomShort;
            return UpgradeLock.None;
        }

        public void RequestRaise()
        {
            // Sending the exact target lets the owner drop the request if the level changed before
            // it arrived.
            _nview.InvokeRPC(RpcRaise, _building.Level + 1);
        }

        public void RequestRaiseDone(int level)
        {
            Buildings.OwnerSend.Invoke(_nview, RpcRaiseDone, level);
        }

        private void OnRaise(long sender, int target)
        {
            // If the house was raised meanwhile, target no longer equals Level + 1 and the request
            // is silently ignored.
            if (!IsValid || !_nview.IsOwner() || !IsHouse || target != _building.Level + 1 || !Allowed(sender)) return;
            if (_raiseScanning)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: raise to level {target} refused (already asked, its rescan runs)");
                Tell(sender, "$vc_upgrade_refused");
                return;
            }
            // The flag is set before RescanNow, which may call back at once with false. Because
            // the callback clears the flag first, every exit path frees it.
            _raiseScanning = true;
            RescanNow("raise", green =>
            {
                _raiseScanning = false;
                // The house may be gone or moved on by the time the rescan answers.
                if (!IsValid || !_nview.IsOwner() || !IsHouse || target != _building.Level + 1) return;
                if (!green)
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: raise to level {target} refused (the rescan didn't pass)");
                    Tell(sender, "$vc_upgrade_refused");
                    return;
                }
                _houseFactsAt = float.NegativeInfinity;          // the rescan just settled the pieces
                // The rules are checked again after the rescan, since the hut levels or the order
                // may have changed while it ran.
                var why = RaiseCheck();
                if (why != UpgradeLock.None)
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: raise to level {target} refused ({why})");
                    Tell(sender, "$vc_upgrade_refused");
                    return;
                }
                // CreateRaise fails only when the new level's cost can't be worked out.
                if (!CreateRaise(target, false)) Tell(sender, "$vc_upgrade_refused");
            });
        }

        // The record that asks the house to grow a level.  The cost is left empty when the raise is free or builders work for free; it returns false if the new level's cost can't be worked out.
        private bool CreateRaise(int target, bool free)
        {
            IReadOnlyDictionary<string, int> cost = new Dictionary<string, int>();
            // When BuildersFree is true, costing is skipped just as for a free raise.
            bool costed = Colony.Creative.BuildersFree();
            if (!free && !costed)
            {
                bool have;
                cost = WorkOutRaiseCost(target, out have);
                if (!have)
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: raise to level {target} refused (no design to cost it)");
                    return false;
                }
            }
            var zdo = _nview.GetZDO();
            // The current order string is kept under PrevOrderKey before the raise order
            // overwrites it.
            zdo.Set(PrevOrderKey, zdo.GetString(OrderKey, ""));
            // An empty string means no cost. Otherwise the cost is stored together with its target
            // level.
            zdo.Set("vc_house_raise_cost", free || costed ? "" : HouseRaise.EncodeCost(target, cost));
            var newOrder = new BuildOrderRecord { Kind = OrderKind.Upgrade, TargetLevel = target, Watched = true, Created = Now(), Total = 1 };
            zdo.Set(OrderKey, newOrder.Encode());
            Log.Info($"{_building.TypeId} {_building.Id}: raise ordered to level {target} (needs {PiecePlacer.DescribeItems(cost)})");
            return true;
        }

        // The worker says the wanted level is reached: take the cost from the house's chest and finish the raise, or log what's short.
        private void OnRaiseDone(long sender, int level)
        {
            if (!IsValid || !_nview.IsOwner() || !IsHouse) return;
            if (!HouseRaise.Accepts(Order, level))
            {
                Log.Info($"{_building.TypeId} {_building.Id}: raise to level {level} done: no such raise open");
                return;
            }
            // RaiseCost reads the stored cost for this level. An empty result means there is
            // nothing to take.
            var cost = RaiseCost(level);
            if (cost.Count > 0)
            {
                // Check, claim and take: any failure leaves the raise open.
                var chest = _building.Storage;
                var have = chest != null ? chest.SpareContents(false, true) : new Dictionary<string, int>();
                // The checks short-circuit in order: no chest, then not enough spare stock, then a
                // claim that isn't Ready, then a failed TakeAll. A claim is only tried once the
                // stock suffices.
                if (chest == null || !cost.All(item => have.TryGetValue(item.Key, out var n) && n >= item.Value) || chest.Claim() != Buildings.StorageModule.Access.Ready || !chest.TakeAll(cost))
                {
                    var gone = new Dictionary<string, int>();
                    foreach (var item in cost)
                    {
                        // If a cost of wood 10 meets 6 spare, 4 is recorded as missing. For an
                        // item that is absent, TryGetValue leaves n at 0, so all 10 are missing.
                        if (!have.TryGetValue(item.Key, out var n) || n < item.Value) gone[item.Key] = item.Value - n;
                    }
                    // An empty shortfall means the stock was enough, so the failure came from the
                    // claim or the take.
                    Log.Info($"{_building.TypeId} {_building.Id}: raise to level {level} short: " + (gone.Count > 0 ? PiecePlacer.DescribeItems(gone) : "its chest is busy"));
                    return;
                }
            }
            // The pay's taken: the raise lands.
            Change(o =>
            {
                // The order handed in is checked again before it is marked done. Returning false
                // leaves it as it is.
                if (!HouseRaise.Accepts(o, level)) return false;
                o.MarkDone(0);
                return true;
            });
        }

        // Finishes the open raise at once.
        private void FinishRaiseNow()
        {
            Change(o =>
            {
                // The order's own TargetLevel is used, so whatever raise is open gets finished.
                if (!HouseRaise.Accepts(o, o.TargetLevel)) return false;
                o.MarkDone(0);
                return true;
            });
        }

        // Instant raising, without cost and without the builder hut's cap.
        private void RaiseAtOnce(long sender)
        {
            if (_raiseScanning)
            {
                Log.Info($"{_building.TypeId} {_building.Id}: raise at once refused (already asked, its rescan runs)");
                Tell(sender, "$vc_upgrade_refused");
                return;
            }
            // The target is captured before the rescan so the callback can tell whether the level
            // moved on.
            int target = _building.Level + 1;
            _raiseScanning = true;
            RescanNow("raise", green =>
            {
                _raiseScanning = false;
                if (!IsValid || !_nview.IsOwner() || !IsHouse || target != _building.Level + 1) return;
                if (!green)
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: raise at once refused (the rescan didn't pass)");
                    Tell(sender, "$vc_upgrade_refused");
                    return;
                }
                _houseFactsAt = float.NegativeInfinity;
                var why = RaiseCheck(ignoreBuilderHut: true);
                if (why != UpgradeLock.None)
                {
                    Log.Info($"{_building.TypeId} {_building.Id}: raise at once refused ({why})");
                    // Unlike OnRaise, the refusal names the lock through CreativeLockToken.
                    Tell(sender, CreativeLockToken(why));
                    return;
                }
                // With free set, CreateRaise never enters the costing branch and always returns
                // true, so FinishRaiseNow always finds the order it just wrote.
                CreateRaise(target, true);
                FinishRaiseNow();
            });
        }

        internal void RaiseAtOnceForTest(long sender) => RaiseAtOnce(sender);

        // Tells the colony's saga the house's new level, with the house's builder when it has one.
        private void RaisedSaga(int level)
        {
            // With no house record or no builder, the shorter "level" message is used.
            var by = House?.By ?? "";
            // The invariant culture writes the number the same way on every computer.
            var n = level.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (by.Length > 0) Colony.Saga.Tell(_building, _building.ColonyId, "houselevel", Colony.Saga.HutWord(_building), by, n);
            else Colony.Saga.Tell(_building, _building.ColonyId, "level", Colony.Saga.HutWord(_building), n);
        }

        // A short text for one room need.
        internal static string DescribeShort(HouseNeed need)
            => need.Met ? "nothing short"
                : need.Kind == HouseNeedKind.Stations ? "kitchen still needs " + string.Join(", ", need.Missing ?? new string[0])
                : $"{need.Kind.ToString().ToLowerInvariant()} {need.Have} of {need.Want}";
        #endregion
    }
}
