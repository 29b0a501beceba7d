/*
 * Prepares a builder's site and raises buildings, driven by calls that pass a frame time dt.
 * Ground shaping runs up to three planned passes of dig and raise spots. Each raise is paid for
 * with stone fetched beforehand and is checked after its pass, and a round of edge smoothing
 * follows. Ground that can't be read yet holds a pass back for a while. Tool handling keeps one
 * held tool in _tool with its kind and tier, rechecks it on timers and asks the player for what is
 * missing. Raise brings the missing part of an upgrade's cost to the site's chest, then works
 * until it asks the site to mark the raise done; ResetPrep clears the shared prep state for a new
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    // BuilderJob - the parts that get a builder ready to build: the ground work, the tools
    // and the walk to the hut they come from, and raising a building to its next level.
    public partial class BuilderJob : Job
    {
        // What stands in the way of a thing: what it is called
        static string ThingToken(ClearKind kind)
        {
            // Each ClearKind gets its own display token; any kind not listed here falls through to
            // the plant token.
            switch (kind)
            {
                case ClearKind.Item: return "$vc_thing_item";
                case ClearKind.Tree: return "$vc_thing_tree";
                case ClearKind.Log: return "$vc_thing_log";
                case ClearKind.Stump: return "$vc_thing_stump";
                case ClearKind.Rock: return "$vc_thing_rock";
                case ClearKind.Leftover: return "$vc_thing_leftover";
                default: return "$vc_thing_plant";
            }
        }

        // With spare time: carry what they hold back to the chest in the hut's building
        void DeliverHome(float dt)
        {
            // The tool goes away before the walk, and nothing more happens this tick while Reach
            // still returns false.
            PutToolAway();
            Citizen.Status = "$vc_status_delivering";
            if (!Reach(_hut.transform))
                return;
            Ai.Idle();
            // The timer only counts down once they stand at the hut, so a deposit is tried at most
            // once every 5 seconds; a timer already at or below zero lets the first try happen on
            // arrival.
            _recheckTimer -= dt;
            if (_recheckTimer > 0f)
                return;
            _recheckTimer = 5f;

            StorageModule.DepositResult result = _hut.Storage.TryDeposit(Citizen.Carry);
            // A busy chest saves nothing, and because the timer was already reset the next try
            // comes 5 seconds later.
            if (result == StorageModule.DepositResult.Busy)
                return;
            // The carry is saved after any deposit that went through, whether all of it went in or
            // only part.
            Citizen.SaveCarry();
            if (result == StorageModule.DepositResult.StorageFull)
                _keepCarry = true;  // the chest is full: they keep what they carry
        }

        // What still needs doing before the work can start: told once, when it changes
        void ReportPrepNeeds(string needs)
        {
            // Comparing against the last text means ReportNeeds only fires on a change; since
            // ResetPrep sets the text to "", a first call with "" after a reset reports nothing.
            if (needs == _prepNeeds)
                return;
            _prepNeeds = needs;
            ReportNeeds(needs);
        }

        // Has the ground the way the order asks - flattened in passes, then the edges
        // smoothed. false once the work is done (or there's no work)
        bool ShapeGround(BuildOrderRecord order, float dt)
        {
            if (!GroundShaper.Ready || float.IsNaN(order.Ground))
            {
                // The warning is given once while _toldNoShaper stays set; a NaN ground height in
                // the order means there is no height to shape to.
                if (!_toldNoShaper)
                    Log.Warn(Citizen.CitizenName + ": the ground can't be shaped here; the " +
                        _site.Building.TypeId + " is built on the ground as it is.");
                _toldNoShaper = true;
                return false;  // no shaper or no record: built as it stands
            }
            Citizen.Status = "$vc_status_flattening";
            // A pending _groundWait pauses all shaping: the builder idles while it counts down,
            // and the method still reports work in hand.
            if (_groundWait > 0f)
            {
                _groundWait -= dt;
                Ai.Idle();
                return true;
            }
            // Null _smoothSpots means the dig and raise passes are still running; null _groundOps
            // within that means the next pass has to be planned.
            if (_smoothSpots == null)
            {
                if (_groundOps == null)
                {
                    // the previous pass's raises are done: did the ground rise?
                    RaiseSettle settle = SettleRaises();
                    // LookAgain leaves the raise checks in place and settles them again after 6
                    // seconds. NeverRose sets the pass count to 3, so the next plan is empty and
                    // the work goes straight to smoothing.
                    if (settle == RaiseSettle.LookAgain)
                    {
                        _groundWait = 6f;
                        Ai.Idle();
                        return true;
                    }
                    if (settle == RaiseSettle.NeverRose)
                        _groundPass = 3;

                    // the ground they couldn't read before: drop what can be read now
                    if (_unreadWaiting)
                    {
                        // A point stays in the list while ShapeableGroundAt still gives NaN for
                        // it.
                        _unreadGround.RemoveAll(p => !float.IsNaN(SiteSurvey.ShapeableGroundAt(p.X, p.Z)));
                        if (UnreadGroundWaits())
                        {
                            _groundWait = 3f;
                            Ai.Idle();
                            return true;
                        }
                        _unreadWaiting = false;
                    }
                    // a new pass over the site's shape, up to three passes
                    _groundOps = _groundPass < 3 ? _site.GroundOps(order.Ground, _unreadGround)
                        : new System.Collections.Generic.List<GroundOp>();
                    // If the unread list holds points after planning and the wait rule says to
                    // wait, the new plan is thrown away and planned again after 3 seconds.
                    if (_groundPass < 3 && UnreadGroundWaits())
                    {
                        // the chosen spots can't be shaped yet either: wait, and look again
                        _groundOps = null;
                        _unreadWaiting = true;
                        _groundWait = 3f;
                        Ai.Idle();
                        return true;
                    }
                    // Example: passes 1 to 3 plan spots; on the next round the plan is empty,
                    // _groundPass becomes 4 and the "as flat" line is logged.
                    _groundPass++;
                    if (_groundOps.Count > 0)
                    {
                        Log.Info(string.Format("{0} flattens the {1} site to {2:0.00} (pass {3}): ",
                            Citizen.CitizenName, _site.Building.TypeId, order.Ground, _groundPass) +
                            string.Format("{0} spots, {1} to dig, {2} to raise ({3} {4})",
                            _groundOps.Count, _groundOps.Count(o => o.Dig),
                            _groundOps.Count(o => o.Raise), GroundPlan.Stone(_groundOps,
                            GroundShaper.StonePerCubicMetre), GroundShaper.StoneItem));
                    }
                    else
                    {
                        if (_groundPass > 3)
                            Log.Info(Citizen.CitizenName + ": the " + _site.Building.TypeId + " site is as flat as they get it");
                        // Smoothing follows only after a pass that had work. If the very first
                        // plan is empty, _groundPass is 1 and the smoothing list is empty; if pass
                        // 1 had spots and pass 2 none, _groundPass is 2 and the edges are
                        // smoothed.
                        _smoothSpots = _groundPass > 1 ? _site.SmoothSpots() : new System.Collections.Generic.List<Vec3>();
                    }
                }
                // Only the head of the list is worked; WorkGround removes it when its swing lands
                // or when it can't be reached.
                if (_groundOps.Count > 0)
                    return WorkGround(_groundOps[0], dt);
                // This is reached once this pass's spots have all been worked off, because an
                // empty plan would already have set _smoothSpots.
                if (_smoothSpots == null)
                {
                    _groundOps = null;  // this pass is done
                    _groundWait = 2f;   // a moment, before the next pass
                    return true;
                }
            }
            // Edge spots are handled one at a time like the ground spots; once they are all done
            // the tool is put away and false ends the ground work.
            if (_smoothSpots.Count > 0)
                return SmoothEdge(order, _smoothSpots[0], dt);
            PutToolAway();
            return false;
        }

        // One spot - fetch the stone that raises it first, then one swing with the right tool
        bool WorkGround(GroundOp op, float dt)
        {
            // The stone for this spot alone, from the same GroundPlan.Stone that gives the pass
            // total in the log.
            int stone = op.Raise ? GroundPlan.Stone(new[] { op }, GroundShaper.StonePerCubicMetre) : 0;
            // Until the carry holds this spot's stone, Fetch runs with GroundNeeds, which lists
            // the stone of every raise spot left in the pass.
            if (stone > 0 && Citizen.Carry.Count(GroundShaper.StoneItem) < stone)
            {
                PutToolAway();  // the hands for the stone
                Fetch(GroundNeeds, dt);
                return true;
            }
            // Clearing the fetch plan once the stone is in hand means the next fetch is planned
            // from scratch.
            _fetch = null;
            // A hoe must be available even for deep digs; only the tool to hold changes, a pickaxe
            // for DeepDig and a hoe otherwise, both at any tier.
            if (!HasTool(ToolKind.Hoe) || !HoldTool(op.DeepDig ? ToolKind.Pickaxe : ToolKind.Hoe, 0))
                return true;  // came through, or asked for them
            Vector3 at = CoreVectors.U(op.Position);
            // False means they are still on the way. When gone is set the spot can't be reached
            // and is dropped without levelling.
            if (!ReachFromSpot(at, out bool gone))
            {
                if (gone)
                {
                    Log.Info(string.Format("{0} can't get near the ground at {1}; it stays as it is",
                        Citizen.CitizenName, at));
                    _groundOps.RemoveAt(0);  // out of reach
                }
                return true;
            }
            // The callback runs only when the swing lands, so it first checks that this op is
            // still at the head; the list may have been emptied, replaced or set to null in the
            // meantime.
            SwingWhenReady(at, ColonyConfig.SecondsPerPiece.Value, dt, () =>
            {
                if (_groundOps == null || _groundOps.Count == 0 || _groundOps[0] != op)
                    return;
                GroundShaper.Level(at);
                Citizen.Gear.Wear(_tool, 1f);
                Progress();
                // Stone leaves the carry only when the swing lands. Remove may take fewer than
                // asked, and the number actually taken is what SettleRaises later weighs against
                // the risen ground.
                if (stone > 0)
                {
                    int taken = Citizen.Carry.Remove(GroundShaper.StoneItem, stone);
                    Citizen.SaveCarry();
                    if (taken > 0)  // checked after the pass: did the ground rise?
                        _raiseChecks.Add(new RaiseCheck(op, taken));
                }
                _groundOps.RemoveAt(0);
            });
            return true;
        }

        // Whether to wait for the ground that can't be read yet; once waited long enough,
        // the rest is levelled and those points are left as they are
        bool UnreadGroundWaits()
        {
            // With no unread points there is never anything to wait for.
            if (_unreadGround.Count == 0)
                return false;
            // Unread points are split into those whose ground isn't loaded and those loaded with
            // no game ground, and GroundRule.WhenUnread decides from both counts and the time
            // already waited.
            int unloaded = _unreadGround.Count(p => !SiteSurvey.GroundLoaded(p.X, p.Z));
            if (GroundRule.WhenUnread(unloaded, _unreadGround.Count - unloaded, _unreadWaited) == UnreadGround.Wait)
            {
                if (_unreadWaited <= 0f)
                    Log.Info(string.Format("{0}: the {1} site's ground can't all be read here ({2} points not loaded yet, ",
                        Citizen.CitizenName, _site.Building.TypeId, unloaded) +
                        string.Format("{0} with no game ground): waiting for it", _unreadGround.Count - unloaded));
                // Each wait adds 3 seconds, matching the 3-second _groundWait set by the caller,
                // so after four waits _unreadWaited holds 12.
                _unreadWaited += 3f;
                return true;
            }
            // The give-up message is logged once until ResetPrep clears _toldUnread.
            if (!_toldUnread)
                Log.Info(string.Format("{0}: the {1} site's ground still can't all be read after {2:0} s: ",
                    Citizen.CitizenName, _site.Building.TypeId, _unreadWaited) +
                    string.Format("the rest is levelled, {0} points left as they are", _unreadGround.Count));
            _toldUnread = true;
            return false;
        }

        /// <summary>
        /// Done lets the next pass be planned, LookAgain makes the caller wait and settle again,
        /// and NeverRose ends the passes.
        /// </summary>

        // The spots raised in the last pass: where the ground didn't rise, the stone comes
        // back - after one more look. If none of it rose, the site is built as it stands
        RaiseSettle SettleRaises()
        {
            // No raises were paid for in the last pass, so there is nothing to check.
            if (_raiseChecks.Count == 0)
                return RaiseSettle.Done;
            int paid = 0, returned = 0;
            var soil = new System.Collections.Generic.List<float>();
            var back = new System.Collections.Generic.List<int>();
            foreach (RaiseCheck check in _raiseChecks)
            {
                // Leftover reads how much fill the spot still lacks from the current ground, and
                // StoneBack turns that into the share of the paid stone to return.
                float left = GroundPlan.Leftover(check.Op, SiteSurvey.ShapeableGroundAt);
                int stone = GroundPlan.StoneBack(check.Paid, left, check.Op.Fill);
                soil.Add(left);
                back.Add(stone);
                paid += check.Paid;
                returned += stone;
            }
            // The first time any stone would come back, nothing is returned and the checks are
            // kept; the second call returns stone by whatever it reads then, and the flag is reset
            // for the next pass.
            if (returned > 0 && !_raiseLookedAgain)
            {
                // it didn't rise everywhere: look once more before giving any stone back
                _raiseLookedAgain = true;
                return RaiseSettle.LookAgain;
            }
            _raiseLookedAgain = false;
            // RaiseFailed judges the whole site from the totals paid and returned, before the
            // per-spot returns are made.
            bool failed = GroundPlan.RaiseFailed(paid, returned);
            for (int i = 0; i < _raiseChecks.Count; i++)
            {
                RaiseCheck check = _raiseChecks[i];
                if (back[i] > 0)
                {
                    // the stone that didn't raise the ground goes back into their carry
                    Citizen.Carry.Add(GroundShaper.StoneItem, back[i]);
                    Log.Info(string.Format("{0}: the ground at ({1:0.0}, {2:0.0}) still lacks {3:0.0} of {4:0.0} cubic metres; ",
                        Citizen.CitizenName, check.Op.Position.X, check.Op.Position.Z, soil[i], check.Op.Fill) +
                        string.Format("{0} of {1} {2} back", back[i], check.Paid, GroundShaper.StoneItem));
                }
            }
            // Cleared so the next pass's raises are judged on their own.
            _raiseChecks.Clear();
            // The carry is saved only when stone was actually added back.
            if (returned > 0)
                Citizen.SaveCarry();
            if (failed)
            {
                Log.Warn(Citizen.CitizenName + ": the ground of the " + _site.Building.TypeId +
                    " site doesn't rise where it's raised (another mod may shape the ground here): " +
                    string.Format("all {0} {1} back, and it's built on the ground as it is", paid, GroundShaper.StoneItem));
                return RaiseSettle.NeverRose;
            }
            return RaiseSettle.Done;
        }

        // The stone each spot to be raised costs
        System.Collections.Generic.List<System.Collections.Generic.IReadOnlyDictionary<string, int>> GroundNeeds()
        {
            // One single-entry cost per raise spot still in the pass, so dig-only spots ask for
            // nothing.
            return _groundOps.Where(o => o.Raise)
                .Select(o => (System.Collections.Generic.IReadOnlyDictionary<string, int>)
                    new System.Collections.Generic.Dictionary<string, int>
                        { { GroundShaper.StoneItem, GroundPlan.Stone(new[] { o }, GroundShaper.StonePerCubicMetre) } })
                .ToList();
        }

        // One edge spot - a swing with the hoe halfway between the ground and the grade
        bool SmoothEdge(BuildOrderRecord order, Vec3 spot, float dt)
        {
            // Smoothing always uses a hoe, at any tier.
            if (!HoldTool(ToolKind.Hoe, 0))
                return true;  // came through, or asked for them
            // The swing height lies halfway between the current ground and the grade: with ground
            // at 10.0 and a grade of 11.0 the hoe lands at 10.5.
            Vector3 at = new Vector3(spot.X, (SiteSurvey.GroundAt(spot.X, spot.Z) + order.Ground) / 2f, spot.Z);
            if (!ReachFromSpot(at, out bool gone))
            {
                if (gone)
                    _smoothSpots.RemoveAt(0);  // out of reach
                return true;
            }
            // A fixed 0.6-second swing here, where ground spots use the configured seconds per
            // piece.
            SwingWhenReady(at, 0.6f, dt, () =>
            {
                // The same head-of-list check as WorkGround; Vec3 spots are compared by Equals.
                if (_smoothSpots == null || _smoothSpots.Count == 0 || !_smoothSpots[0].Equals(spot))
                    return;
                GroundShaper.Smooth(at);
                Citizen.Gear.Wear(_tool, 1f);
                Progress();
                _smoothSpots.RemoveAt(0);
            });
            return true;
        }

        // The level they may work at: the hut's, or 1 without a hut
        int Level => _hut != null ? _hut.WorkLevel : 1;

        /// <summary>
        /// The highest tool tier allowed for this kind at the builder's level, as HutLevels gives
        /// it.
        /// </summary>
        int ToolCap(ToolKind kind) => HutLevels.ToolTierCap(kind, Level);

        // What to ask for when there's the item but not the level, or it's not even there
        string NeedText(ToolNeed need, ToolKind kind, int tier, int needsLevel,
                        string thing = null)
        {
            // A hut-level need with a known level asks for that level, naming the thing when
            // given. A hut-level need without one describes the tool; any other need describes the
            // tool up to the tier cap.
            if (need == ToolNeed.HutLevel && needsLevel > 0)
                return "$vc_builder_hut_level " + needsLevel + (thing != null ? " $vc_for " + thing : "") + " $vc_or_clear_yourself";
            if (need == ToolNeed.HutLevel)  // no item to ask for
                return BuilderTools.Describe(kind, tier) + " $vc_or_clear_yourself";
            return BuilderTools.Describe(kind, tier, ToolCap(kind));
        }

        // The tools at hand: the colony's stores plus their own usable or mendable ones
        System.Collections.Generic.List<ToolInfo> AtHand()
        {
            // Starts from the tools in the colony's stores, then adds each of their own builder
            // gear items that is unbroken or mendable; a missing drop prefab gives an empty prefab
            // name.
            var tools = BuilderTools.AtHand(ColonyStores());
            foreach (GearKind kind in s_builderKinds)
            {
                foreach (ItemDrop.ItemData item in Citizen.Gear.Owned(kind))
                    if (!GearItems.IsBroken(item) || GearItems.Mendable(item))
                        tools.Add(new ToolInfo(
                            item.m_dropPrefab != null ? item.m_dropPrefab.name : "",
                            item.m_shared.m_name, ToolKindOf(kind), GearItems.TierOf(item)));
            }
            return tools;
        }

        /// <summary>
        /// Any gear kind other than hoe or pickaxe counts as an axe.
        /// </summary>
        static ToolKind ToolKindOf(GearKind kind) => kind == GearKind.Hoe
            ? ToolKind.Hoe : kind == GearKind.Pickaxe ? ToolKind.Pickaxe : ToolKind.Axe;

        /// <summary>The gear kind a tool kind is kept as.</summary>
        static GearKind GearKindOf(ToolKind kind) => kind == ToolKind.Hoe
            ? GearKind.Hoe : kind == ToolKind.Pickaxe ? GearKind.Pickaxe : GearKind.Axe;

        // Has a tool of this kind - their own, or one in the colony's stores. false if there's none
        bool HasTool(ToolKind kind)
        {
            // The tool already in hand answers at once when it is of this kind.
            if (_tool != null && _toolKind == kind)
                return true;
            GearKind gear = GearKindOf(kind);
            if (Citizen.Gear.Held(gear) != null)
                return true;  // their own
            // A mendable broken tool of their own stops the search and asks for a repair; the
            // stores aren't looked at then.
            var broken = Citizen.Gear.BrokenMendable(gear);
            if (broken != null)
            {
                SayBroken(gear, broken);
                return false;
            }
            // The store search runs only when _hasToolCheck is ready; between checks the last
            // answer in _hasTool stands.
            if (_hasToolCheck.Ready(Time.time))
            {
                _hasToolCheck.Start(Time.time);
                _hasTool = BuilderTools.FindIn(ColonyStores(), kind, 0, ToolCap(kind)) != null;
            }
            // While none is found the need is said on every call; ReportPrepNeeds still reports
            // only on a change.
            if (!_hasTool)
                SayNeeds(BuilderTools.Describe(kind, 0, ToolCap(kind)));
            return _hasTool;
        }

        // Makes the hand hold a tool of this kind at least this tier: already holding it
        // (rechecked now and then; broken in hand, gone from hand - both mean take another).
        // false while it comes
        bool HoldTool(ToolKind kind, int tier)
        {
            // This fast path holds only between rechecks. Once _toolCheck is ready the full choice
            // below runs again, as it does when the tool is broken or no longer in the inventory.
            if (_tool != null && _toolKind == kind && _toolTier >= tier && !_toolCheck.Ready(Time.time)
                && !GearItems.IsBroken(_tool) && Citizen.Body.GetInventory().GetAllItems().Contains(_tool))
                return true;
            _toolCheck.Start(Time.time);

            SettlerGear gear = Citizen.Gear;
            GearKind kindOf = GearKindOf(kind);
            int cap = ToolCap(kind);
            // levelled is true only when the level has risen since the last call for this kind,
            // such as a first try at level 1 and now level 2; the very first call gives false.
            bool levelled = _toolLevels.TryGetValue(kind, out int tried) && Level > tried;
            _toolLevels[kind] = Level;

            // working with one of theirs: when the hut's level has risen, a better one is looked for
            ItemDrop.ItemData held = gear.Held(kindOf);
            if (held != null
                && GearRules.MayLookForBetter(false, false, levelled, false))
            {
                // A better tool within the tier cap replaces the held one, which goes back to the
                // hut after being unequipped if it was in hand.
                ItemDrop.ItemData better = gear.TakeBetter(held, cap, _hut, out _);
                if (better != null)
                {
                    if (_tool == held)
                        PutToolAway();  // set down - another one's at hand
                    gear.PutBack(held, _hut, out _);
                    held = better;
                }
            }

            // none, or not good enough: a broken one of theirs to mend, or one taken
            if (held == null || GearItems.TierOf(held) < tier)
            {
                // A good-enough mendable broken tool blocks taking another only when they hold
                // nothing of this kind.
                ItemDrop.ItemData broken = gear.BrokenMendable(kindOf);
                if (held == null && broken != null && GearItems.TierOf(broken) >= tier)
                {
                    PutToolAway();
                    SayBroken(kindOf, broken);
                    return false;
                }

                // From the tools in the stores, ForLevel tells whether the hut level or the item
                // itself is what's lacking; any answer but Ready becomes a request, with
                // neededLevel used in the hut-level text.
                ToolNeed choice = ToolChoice.ForLevel(BuilderTools.AtHand(ColonyStores()), kind, tier, Level,
                    out ToolInfo skipped, out int neededLevel);
                if (choice != ToolNeed.Ready)
                {
                    PutToolAway();
                    SayNeeds(NeedText(choice, kind, tier, neededLevel));
                    return false;
                }
                // busy means the storage is in use: they idle and ask nothing, while a plain miss
                // asks for the tool.
                ItemDrop.ItemData taken = gear.Take(kindOf, tier, cap, _hut, out bool busy);
                if (taken == null)
                {
                    PutToolAway();
                    if (busy)
                        Ai.Idle();  // waits its turn, does nothing meanwhile
                    else
                        SayNeeds(NeedText(ToolNeed.Tool, kind, tier, 0));
                    return false;
                }
                // Every other tool of theirs of this kind goes back to the hut, unequipped first
                // if it is in hand; ToList copies the list so the put-backs don't disturb the
                // loop.
                foreach (ItemDrop.ItemData other in gear.Owned(kindOf).Where(i => !ReferenceEquals(i, taken)).ToList())
                {
                    if (_tool == other)
                        PutToolAway();
                    gear.PutBack(other, _hut, out _);
                }
                held = taken;
            }

            // A tool in hand clears any need reported earlier.
            ReportPrepNeeds("");
            // Switching tools unequips the old one and records the new one's prefab name, kind and
            // tier, which the fast path above depends on.
            if (_tool != held)
            {
                PutToolAway();
                _tool = held;
                _toolPrefab = held.m_dropPrefab != null ? held.m_dropPrefab.name : "";
                _toolKind = kind;
                _toolTier = GearItems.TierOf(held);
                Log.Info(Citizen.CitizenName + " works with their own " + _toolPrefab);
            }
            EnsureTool();
            return true;
        }

        void SayNeeds(string needs)
        {
            WaitOnPlayer();
            Citizen.Status = "$vc_status_needs " + needs;
            ReportPrepNeeds(needs);
            Tell(needs);
            WaitForWhatsMissing();
        }

        // They wait for what's missing: free time near the hut when allowed, else idle
        void WaitForWhatsMissing()
        {
            // Free time near the hut only when waiting allows it and there is a hut; otherwise
            // they idle.
            if (WaitIsFreeTime() && _hut != null)
                Ai.FreeTime(_hut.transform.position);
            else
                Ai.Idle();
        }

        // A broken tool of theirs: said, and a repair asked for soon
        void SayBroken(GearKind kind, ItemDrop.ItemData broken)
        {
            WaitOnPlayer();
            // The status comes from the gear's stop text for this kind and broken item.
            Citizen.Status = Citizen.Gear.StopStatus(kind, broken);
            Ai.RepairSoon();
            WaitForWhatsMissing();
        }

        // Unequips the tool in hand, if any
        void PutToolAway()
        {
            // Only _tool and _toolPrefab are cleared. _toolKind and _toolTier keep their values,
            // but every check tests _tool for null first, so those old values never count.
            if (_tool == null)
                return;
            Humanoid body = Citizen.Body;
            if (body.IsItemEquiped(_tool))
                body.UnequipItem(_tool, false);
            _tool = null;
            _toolPrefab = "";
        }

        // Back to the start, for a new order
        void ResetPrep()
        {
            // Everything the prep steps share goes back to its starting value, and the tool is put
            // away last.
            EndThing();
            _things.Clear();
            _siteBlockers.Clear();
            _lookTimer = 0f;
            _prepWaiting = false;
            _prepLevel = 0;
            _prepBlocked = false;
            _prepNeeds = "";
            _groundOps = null;
            _smoothSpots = null;
            _groundPass = 0;
            _groundWait = 0f;
            _raiseChecks.Clear();
            _raiseLookedAgain = false;
            _unreadGround.Clear();
            _unreadWaited = 0f;
            _unreadWaiting = false;
            _toldUnread = false;
            _keepCarry = false;
            _asked = BuildState.Waiting;
            _askAgain.Clear();
            _toolCheck.Clear();
            _hasToolCheck.Clear();
            PutToolAway();
        }

        // Whether the order is an upgrade of a house site
        static bool IsHouseRaise(ConstructionModule site, BuildOrderRecord order)
        {
            // A missing site or order simply gives false.
            return site != null && site.IsHouse && order != null &&
                order.Kind == OrderKind.Upgrade;
        }

        // Takes on a house's raise: its plan, footprint, design heights and the materials it costs
        void TakeHouseRaise(ConstructionModule chosen)
        {
            // A house raise starts with an empty piece order and a cursor over it.
            _sitePlan = chosen.Plan;
            _order = new System.Collections.Generic.List<int>();
            _cursor = new BuildCursor(_order);
            _footprint = chosen.SiteFootprint;
            _siteFootprint = chosen.SiteFootprint;
            // The design heights lie 3 above and 1 below the building's position: at a y of 20
            // they are 23 and 19.
            _designTop = chosen.transform.position.y + 3f;
            _designBottom = chosen.transform.position.y - 1f;
            _takeAway = chosen.TakeAwayPlan;
            // The -1 values mark the take-away clearing and the raise work as not yet started.
            _clearTakeAway = -1;
            _raiseWorkSince = -1f;
            BuildOrderRecord raising = chosen.Order;
            // The materials are the item names in the raise cost at the order's target level, or
            // none when there is no order.
            _materials = new System.Collections.Generic.HashSet<string>(
                raising != null ? chosen.RaiseCost(raising.TargetLevel).Keys : System.Linq.Enumerable.Empty<string>());
        }

        // Raising a building to the order's level: the cost brought to the site's chest,
        // then worked on until the raise is reported done.
        void Raise(BuildOrderRecord order, float dt)
        {
            int target = order.TargetLevel;
            StorageModule chest = SiteStore;
            ColonyBuilding hut = _site.Building;
            // Without a chest or a hut there is nothing to raise, and they idle with a no-work
            // status.
            if (chest == null || hut == null)
            {
                if (Trace)
                    WhyForTest = string.Format("raise: no chest ({0}) or hut ({1})",
                        chest != null ? 1 : 0, hut != null ? 1 : 0);
                Citizen.Status = "$vc_status_no_work";
                Ai.Idle();
                return;
            }

            // what the chest still lacks of the level's cost
            System.Collections.Generic.Dictionary<string, int> lacking =
                Lacking(_site.RaiseCost(target), chest.SpareContents(false, true));
            // Lacking is the level's cost minus the chest's spare contents: a cost of 20 wood
            // against 12 spare gives 8 wood lacking.
            if (Trace)
                WhyForTest = string.Format("raise {0}: needs [{1}], carries {2}", target,
                    DescribeForTest(lacking), Citizen.Carry.Total);
            // Carrying any lacking item means the next step is to deliver it.
            if (lacking.Any(kv => Citizen.Carry.Count(kv.Key) > 0))
            {
                // the chest was full last time: wait a while before trying again
                if (Time.time < _raiseDepositPauseUntil)
                {
                    // Within the 10-second pause after a full chest they wait and report what is
                    // lacking instead of walking over again.
                    WaitOnPlayer();
                    if (Trace)
                        WhyForTest += "; the hut's chest is full";
                    Citizen.Status = "$vc_status_delivering_full";
                    ReportNeeds(DescribeItems(lacking));
                    WaitForWhatsMissing();
                    return;
                }
                Citizen.Status = "$vc_status_delivering";
                if (!Reach(chest.transform))
                {
                    if (Trace)
                        WhyForTest += "; walking to the hut's chest";
                    return;
                }
                Ai.Idle();
                // only what the cost lacks goes in: the rest of the carry is kept
                var keep = new System.Collections.Generic.Dictionary<string, int>();
                // Example: carrying 15 wood and 4 stone with 8 wood lacking keeps 7 wood and 4
                // stone, so at most 8 wood go in.
                foreach (string name in Citizen.Carry.ItemNames)
                {
                    int count = Citizen.Carry.Count(name);
                    int needed = lacking.TryGetValue(name, out int want) ? Mathf.Min(want, count) : 0;
                    if (count - needed > 0)
                        keep[name] = count - needed;
                }
                // The carry total before and after shows how much really went in, since the chest
                // may take only part.
                int before = Citizen.Carry.Total;
                StorageModule.DepositResult result = chest.TryDeposit(Citizen.Carry, keep, null);
                if (result == StorageModule.DepositResult.Busy)
                    return;
                Citizen.SaveCarry();
                int carried = before - Citizen.Carry.Total;
                if (carried > 0)
                {
                    Log.Info(string.Format("{0} brings {1} items to the {2} {3} for its level {4}",
                        Citizen.CitizenName, carried, hut.TypeId, hut.Id, target));
                    Progress();
                    _raiseFullSaid = false;
                }
                else if (result == StorageModule.DepositResult.StorageFull)
                {
                    // nothing went in: said once, then tried again after a pause
                    if (!_raiseFullSaid)
                        Log.Info(string.Format("{0} can't bring the {1} {2}'s level {3} cost: its chest is full",
                            Citizen.CitizenName, hut.TypeId, hut.Id, target));
                    _raiseFullSaid = true;
                    // A full chest sets the pause checked above.
                    _raiseDepositPauseUntil = Time.time + 10f;
                }
                // The fetch plan is cleared after every delivery attempt, so the next fetch is
                // planned from the chests as they are then.
                _fetch = null;
                return;
            }
            if (lacking.Count > 0)
            {
                // nothing of it carried yet: fetched from the colony's other chests
                _raiseWorkSince = -1f;
                // The plan is made once for the lacking items, over every colony chest except the
                // site's. Their own store offers its full contents, the others only their spare
                // ones, and the amount is limited by the carry capacity.
                if (_fetch == null)
                {
                    _stores = ColonyStores().Where(s => s != null && s != chest).ToList();
                    var stocked = _stores.Select(s => s == OwnStore ? s.Contents() : s.SpareContents(false)).ToList();
                    _fetch = MaterialPlanner.Plan(
                        new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyDictionary<string, int>> { lacking },
                        Citizen.Carry, ColonyConfig.BuilderCarryCapacity.Value, stocked);
                }
                // The trace so far is kept because Fetch may overwrite WhyForTest.
                string note = WhyForTest;
                Fetch(() => new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyDictionary<string, int>> { lacking }, dt);
                if (Trace)
                    WhyForTest = note + "; " + WhyForTest;
                return;
            }
            // the materials are there: to the work
            if (Trace)
                WhyForTest += "; working";
            ReportNeeds("");
            // The work spot is the centre of the house shape's cell (0, 0) when there is a shape.
            Vector3 at = _site.House != null && _site.House.Shape != null
                ? CoreVectors.U(_site.House.Shape.CentreOf(0, 0))
                : chest.transform.position;  // no house shape: at its chest
            // GoTo returns false while they are still walking to within 0.8 of the spot.
            if (!Ai.GoTo(at, 0.8f, false))
            {
                Citizen.Status = "$vc_status_raise_work";
                return;
            }
            Ai.Idle();
            Ai.Face(chest.transform.position);
            Citizen.Status = "$vc_status_raise_work";
            if (_raiseWorkSince < 0f)
            {
                _raiseWorkSince = Time.time;
                Log.Info(string.Format("{0} raises the {1} {2} to level {3}", Citizen.CitizenName, hut.TypeId, hut.Id, target));
            }
            // swings while working, one at a time
            if (_onSwingLands == null)
            {
                // A new swing with an empty callback starts only when none is pending and the body
                // isn't already attacking.
                if (!Citizen.Body.InAttack())
                    StartSwing(() => { });
            }
            // done once worked long enough
            if (Time.time - _raiseWorkSince < ClaimRenewSeconds)
                return;
            // After ClaimRenewSeconds of work the raise is reported done, and while the level
            // stays the same it is reported again at most every 10 seconds.
            if (_raiseReportedLevel == target && Time.time - _raiseReportedAt < 10f)
                return;  // reported recently for this level
            _raiseReportedLevel = target;
            _raiseReportedAt = Time.time;
            Log.Info(Citizen.CitizenName + " finished raising the " + hut.TypeId + " " + hut.Id);
            _site.RequestRaiseDone(target);
        }

        // The items as "count name" pairs, sorted by name
        static string DescribeForTest(IReadOnlyDictionary<string, int> items)
        {
            // Null items give an empty string.
            if (items == null)
                return "";
            // Ordinal order keeps the text stable: wood 8 and stone 3 give "3 stone,8 wood".
            return string.Join(",", items.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Value + " " + kv.Key).ToArray());
        }

        // What of the cost isn't covered by what's there
        static Dictionary<string, int> Lacking(IReadOnlyDictionary<string, int> cost, IReadOnlyDictionary<string, int> have)
        {
            // An item missing from have counts as zero, and only positive shortfalls are kept: a
            // cost of 20 wood with 25 wood in have leaves wood out.
            var lacking = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> item in cost)
            {
                int there = have != null && have.TryGetValue(item.Key, out int count) ? count : 0;
                if (item.Value - there > 0)
                    lacking[item.Key] = item.Value - there;
            }
            return lacking;
        }
    }
}
