/*
 * Picks which planned piece a builder puts up next and which old or leftover piece he takes down
 * first. It also fetches materials from colony chests, picks up dropped ones and puts fallen
 * pieces back on the order. ChoosePiece asks the cursor for an open piece that CanPlace accepts.
 * CanPlace either allows the piece, refuses it and records the blocker's name in `_inTheWay`, or
 * sets `_clear` to something to take down first. ChooseDoorway and ChooseTakeAway share
 * StandingOld, fill `_clear` only while it is empty, and are each held back by their own retry
 * cooldown. Fetch makes one plan from PieceNeeds through PlanFetch and works through it one store
 * visit at a time; CollectFallenMaterials keeps `_drop` across ticks until PickUp is done with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    public partial class BuilderJob : Job
    {
        /// <summary>
        /// Returns true with `_piece` set to a placeable plan index, or false while the builder
        /// waits; on false it puts the reason in the citizen's status.
        /// </summary>
        bool ChoosePiece(BuildOrderRecord order)
        {
            var plan = _site.Plan;
            // After a try that went nowhere it waits a little while before the same piece is tried again. The cursor would go
            // and ask it once more at once — after giving it up as unreachable, and on the older form of this walking the
            // area straight back out (a restart) — and that is what made a builder do the whole dance again, several times a
            // second, while a piece he could not get to stood there.
            if (_cursor.Stuck && !_stuckRetry.Ready(Time.time)) { WaitOnPlayer(); Ai.Idle(); return false; }

            // The first test keeps the cursor to pieces that are open in the order, not watched
            // and not put aside. The second calls CanPlace, which can set `_clear` or record a
            // blocker as it refuses, so a -1 here can still leave the builder with a take-down to
            // do.
            var next = _cursor.Next(i => order.IsOpen(i) && !IsWatched(i) && !PutAside(i), i => CanPlace(plan[i]), ProbesPerTick);
            if (next >= 0)
            {
                // A try succeeding is progress: whatever was going wrong before is fixed. `_inTheWay` is what the report
                // reads, read in `BuildingStatus`: not clearing it once something has gone on built would leave the first
                // blocking piece this builder named in the report for a wall he already put up.
                if (_inTheWay.Count == 0) ReportBlocked("");
                if (next != _piece) _spaceLogged = -1;  // A new piece: the log is per place.
                _piece = next;
                // Dropping the fetch plan makes Fetch plan again for the new piece, which
                // PieceNeeds puts first.
                _fetch = null;
                // The stuck count shared with PickUp starts again from zero, so earlier failed
                // walks do not count against the new piece.
                _walkStuck.Reset();
                return true;
            }
            Ai.Idle();
            // Watched pieces take over the status, and the stuck branch below does not run, so the
            // retry cooldown is not started on this path.
            if (_watching.Count > 0)
            {
                Citizen.Status = BuildingStatus(order);
            }
            else if (_cursor.Stuck && _cursor.LastTried >= 0)
            {
                // Only a refusal for a named blocker leaves an entry in `_inTheWay`. A refusal for
                // any other reason leaves none, and that is how the two messages below are told
                // apart.
                bool blocked = _inTheWay.TryGetValue(_cursor.LastTried, out string what);
                // The flag passed is true only when no blocker is named for the last piece tried.
                WaitOnPlayer(hopeless: !blocked);
                if (blocked)
                {
                    Citizen.Status = "$vc_status_in_the_way " + what;
                    // The report keeps this name until a piece is chosen while `_inTheWay` is
                    // empty.
                    ReportBlocked(what);
                }
                else
                {
                    // Nothing is in the way of it, so not waiting for a player to take things down: the cursor is out of reach or
                    // has nothing under it to stand on, and what it is waiting for is named, so the player sees why.
                    Citizen.Status = "$vc_status_no_support " + PieceName(plan[_cursor.LastTried]);
                }
                // ...and only again once the cooldown is over rather than every tick: each try walks the whole site for what is
                // in the way of it and what is held up underneath the building, which is where a builder's frame rate went while
                // one of these was stuck.
                _stuckRetry.Start(Time.time);
            }
            return false;
        }

        /// <summary>
        /// This is a linear search over `_watching`. It serves as a cursor filter here and to skip
        /// pieces in CheckStanding and PieceNeeds, so a watched piece is never chosen, checked for
        /// falling or fetched for.
        /// </summary>
        bool IsWatched(int index) => _watching.Any(w => w.Index == index);

        /// <summary>
        /// Chooses the old piece to go for next. Does nothing while there is a `_clear` or while the retry cooldown runs.
        /// </summary>
        void ChooseTakeAway(BuildOrderRecord order)
        {
            if (_clear != null || !_takeAwayRetry.Ready(Time.time)) return;
            // The cooldown starts before anything is searched, so even a pass that finds nothing
            // waits a full cooldown before the site is walked again.
            _takeAwayRetry.Start(Time.time);
            var pieces = SitePieces();
            var standing = new Dictionary<int, Piece>();
            // StandingOld fills `standing` with the live Piece for each take-away index that is
            // still standing, and that map turns the chosen index back into a Piece below.
            var old = StandingOld(order, pieces, standing);
            if (old.Count == 0) return;

            // Removal is always a take a piece down; letting the site's own pieces into the order as blockers would make a
            // builder dismantle a half-done structure of their own.
            var up = order.Kind == OrderKind.Remove
                ? new List<PieceBox>()
                : pieces.Where(p => p != null && _site.MatchesPlan(p)).Select(PiecePlacer.BoxOf).ToList();
            // RemovalOrder.Next gets the old boxes, the boxes of the site's own pieces that match
            // the plan, and OnGround. It returns an index into `_takeAway`, or -1 when nothing can
            // go now.
            int pick = RemovalOrder.Next(old, up, OnGround, order.BuildHandled);
            if (pick < 0) return;
            // The Piece and its take-away index are set together here. A supporting new piece sets
            // the index to -1 instead, and a leftover of another building sets only `_clear`.
            _clear = standing[pick];
            _clearTakeAway = pick;
            Log.Info(Citizen.CitizenName + " takes down the old " + Utils.GetPrefabName(_clear.gameObject) + " at " + _clear.transform.position);
        }

        /// <summary>
        /// The first piece of the new building that this old piece holds up. Returns whether there is one.
        /// </summary>
        bool KeptOnlyOn(Piece old, out Piece kept)
        {
            // Candidates are the site's plan-matching pieces other than the old one, less any that
            // `_badThings` still blocks, so a piece given up on lately is never named as held up.
            var pieces = SitePieces().Where(p => p != null && p != old && _site.MatchesPlan(p)
                && !_badThings.IsBlocked(SiteThing.KeyOf(p.gameObject, null), Time.time)).ToList();
            // HeldUpBy answers with indices into the list it was given, which is why `pieces` is
            // kept as a list and read back with `held[0]`; only the first held piece is returned.
            var held = RemovalOrder.HeldUpBy(PiecePlacer.BoxOf(old), pieces.Select(PiecePlacer.BoxOf).ToList(), OnGround);
            kept = held.Count > 0 ? pieces[held[0]] : null;
            return kept != null;
        }

        /// <summary>
        /// Returns each old piece that is still standing and not lately given up on, as its
        /// take-away index paired with its box; `standing` gets the live Piece for the same
        /// indices. Indices already in `order.TakenAway` are skipped without a lookup.
        /// </summary>
        List<KeyValuePair<int, PieceBox>> StandingOld(BuildOrderRecord order, List<Piece> pieces, Dictionary<int, Piece> standing)
        {
            var old = new List<KeyValuePair<int, PieceBox>>();
            for (int i = 0; i < _takeAway.Count; i++)
            {
                if (order.TakenAway.Contains(i)) continue;
                var p = PiecePlacer.FindStanding(_takeAway[i], pieces);
                // An old piece that can no longer be found is reported to the site as taken,
                // whatever removed it.
                if (p == null) { _site.ReportTaken(i); continue; }

                // An old piece that was given up on lately is left for now, and the rest of the order goes on.
                if (_badThings.IsBlocked(SiteThing.KeyOf(p.gameObject, null), Time.time)) continue;
                standing[i] = p;
                old.Add(new KeyValuePair<int, PieceBox>(i, PiecePlacer.BoxOf(p)));
            }
            return old;
        }

        /// <summary>
        /// Chooses an old piece from a doorway, when the building began with some standing and any remain. Returns whether it
        /// did. Does nothing while there is a `_clear`: when one is being carried to the site's fire the answer cannot change,
        /// because nothing else gets an order until it is out.
        /// </summary>
        bool ChooseDoorway(BuildOrderRecord order)
        {
            // Doorways apply only to upgrade orders that still have old pieces to take away; any
            // other order kind returns false at once.
            if (_clear != null || order.Kind != OrderKind.Upgrade || _takeAway.Count == 0 || !_doorwayRetry.Ready(Time.time)) return false;
            _doorwayRetry.Start(Time.time);
            var pieces = SitePieces();
            var standing = new Dictionary<int, Piece>();
            var old = StandingOld(order, pieces, standing);
            // The doorway set is worked out on the first pass that reaches here, from the old
            // pieces standing then. After that it is only trimmed.
            if (_doorway == null) _doorway = DoorwayPieces(old, standing);
            // Keys whose piece is not in `standing` this pass are removed from the kept set,
            // whether the piece is gone or was lately given up on.
            _doorway.RemoveWhere(key => !standing.ContainsKey(key));
            // An empty set still leaves `_doorway` non-null, so it is not worked out again.
            if (_doorway.Count == 0) return false;

            // Unlike in ChooseTakeAway, the site's own pieces always count here, because only
            // upgrades get this far.
            var up = pieces.Where(p => p != null && _site.MatchesPlan(p)).Select(PiecePlacer.BoxOf).ToList();
            int pick = RemovalOrder.NextDoorway(old, _doorway, up, OnGround);
            if (pick < 0) return false;

            _clear = standing[pick];
            _clearTakeAway = pick;
            Log.Info(Citizen.CitizenName + " takes down the old " + Utils.GetPrefabName(_clear.gameObject) + " at " + _clear.transform.position
                + " first: the doorways come first");
            return true;
        }

        /// <summary>
        /// Which of the building's old standing pieces are doors, or stand in a doorway of the new plan.
        /// </summary>
        HashSet<int> DoorwayPieces(List<KeyValuePair<int, PieceBox>> old, Dictionary<int, Piece> standing)
        {
            // Only valid planned pieces whose prefab has a Door give a doorway box. A prefab that
            // cannot be found yields null through `?.` and is left out.
            var up = _site.Plan.Where(p => p.IsValid
                && PiecePlacer.Prefab(p.Prefab)?.GetComponent<Door>() != null).Select(PiecePlacer.PlannedBox).ToList();
            var set = new HashSet<int>();
            foreach (var o in old)
            {
                // An old piece counts if it is itself a door, or if RemovalOrder.InDoorway puts
                // its box in one of those planned doorway boxes.
                if (standing[o.Key].GetComponent<Door>() != null || RemovalOrder.InDoorway(o.Value, up)) set.Add(o.Key);
            }
            return set;
        }

        /// <summary>
        /// Whether a piece of the old building that is to be taken down stands where this planned piece goes.
        /// </summary>
        bool OldPieceInTheWayOf(PlannedPiece piece)
        {
            var prefab = PiecePlacer.Prefab(piece.Prefab);
            // With no prefab there is nothing to test, so no old piece counts as in the way.
            if (prefab == null) return false;
            var blocker = PiecePlacer.OldPieceInTheWay(prefab, piece.Position.U(), piece.Rotation.U(), _site.Building, _takeAway, out int index);
            // True only when an old piece is found and OldPieceStays returns false for it.
            return blocker != null && !OldPieceStays(blocker, index);
        }

        bool OldPieceStays(Piece old, int index)
        {
            // With no site or no order, the taken-away test below is false.
            var a = _site != null ? _site.Order : null;
            // TakeDownRules.OldPieceBlocks receives two facts: whether the old piece is a player's
            // bed, and whether its take-away index is already in the order's TakenAway.
            return TakeDownRules.OldPieceBlocks(PiecePlacer.IsPlayersBed(old),
                a != null && a.TakenAway.Contains(index));
        }
        /// <summary>
        /// Whether this old piece is on the ground (or at most slightly above it) rather than on another part of the building.
        /// </summary>
        static bool OnGround(PieceBox box)
        {
            // The box's lowest point is compared with the ground under the middle of its
            // footprint, plus FootprintMargin. Example: a box over X 2 to 6 and Z 0 to 4 samples
            // ground at (4, 2); with ground at 10 it counts as on the ground when Min.Y is at most
            // 10 plus the margin.
            return box.Min.Y <= SiteSurvey.GroundAt((box.Min.X + box.Max.X) / 2, (box.Min.Z + box.Max.Z) / 2) + FootprintMargin;
        }

        /// <summary>
        /// The checks run in this order: model, already standing, buried, old pieces of the
        /// building, other blockers, held rocks, then support. Only the last can return true, apart
        /// from the fetch-first case in the old-piece branch.
        /// </summary>
        bool CanPlace(PlannedPiece piece)
        {
            var prefab = PiecePlacer.Prefab(piece.Prefab);
            if (prefab == null) { _site.ReportPiece(piece.Index, ConstructionModule.PieceFailed); return false; }
            if (PiecePlacer.FindStanding(piece, SitePieces()) != null) { _site.ReportPiece(piece.Index, ConstructionModule.PieceDone); return false; }   // Double placement is worse than a missing block.

            // A piece that would be in the ground needs the ground levelled first: placing it sinks it into the mound (the mound
            // never moves), and the half-sunk piece then blocks every other placement that reaches it.
            var position = piece.Position.U();
            var rot = piece.Rotation.U();
            PiecePlacer.TopAndGround(prefab, position, rot, out float top, out float ground);
            // Buried is judged from the top and ground heights that TopAndGround worked out for
            // this prefab, position and rotation.
            if (BuildStance.Buried(top, ground)) { _site.ReportPiece(piece.Index, ConstructionModule.PieceUnderground); return false; }

            // Sites with no old pieces to take away go straight to the general blocker test.
            if (_takeAway.Count > 0)
            {
                // A piece sitting where this one goes belongs to the old building being taken down, not to the terrain.
                var oldInTheWay = PiecePlacer.OldPieceInTheWay(prefab, position, rot, _site.Building, _takeAway, out int blockerIndex);
                if (oldInTheWay != null && OldPieceStays(oldInTheWay, blockerIndex))
                {
                    // The log line is written only the first time this piece is found blocked, but
                    // the name in `_inTheWay` is rewritten on every try. The same holds for the
                    // later blocker cases.
                    if (!_inTheWay.ContainsKey(piece.Index))
                        Log.Info(Citizen.CitizenName + ": " + piece.Prefab + " #" + piece.Index + " of " + _site.Building.TypeId
                            + " would go into the old " + Utils.GetPrefabName(oldInTheWay.gameObject) + " at " + oldInTheWay.transform.position + ", which stays (a player's bed); waiting");
                    _inTheWay[piece.Index] = oldInTheWay.m_name;
                    return false;
                }
                if (oldInTheWay != null)
                {
                    // Returning true makes this the current piece, so its needs come first when
                    // Fetch plans again.
                    if (!MaterialPlanner.CanBuild(NeedsOf(piece), Citizen.Carry)) return true;   // Fetch first: taking the old piece down is pointless while nothing can go up.
                    // Only one take-down at a time: while `_clear` is set the piece is simply
                    // refused.
                    if (_clear == null)
                    {
                        // Whatever rests on the old piece in the way goes first; then a piece of the new building that only it
                        // holds up, unless that is a player's bed; otherwise the old piece itself.
                        var standing = new Dictionary<int, Piece>();
                        // `standing` turns the index TopOf returns back into a Piece. An answer
                        // equal to `blockerIndex` means nothing old is found resting on it, and
                        // the branches below are tried instead.
                        int upper = RemovalOrder.TopOf(StandingOld(_site.Order, SitePieces(), standing), blockerIndex);
                        if (upper != blockerIndex && standing.TryGetValue(upper, out var supporting))
                        {
                            _clear = supporting;
                            _clearTakeAway = upper;
                            Log.Info(Citizen.CitizenName + " takes down the old " + Utils.GetPrefabName(supporting.gameObject)
                                + " at " + supporting.transform.position + " first: it rests on the old "
                                + Utils.GetPrefabName(oldInTheWay.gameObject) + " in the way of " + piece.Prefab + " #" + piece.Index);
                        }
                        else if (KeptOnlyOn(oldInTheWay, out var kept) && PiecePlacer.IsPlayersBed(kept))
                        {
                            if (!_inTheWay.ContainsKey(piece.Index))
                                Log.Info(Citizen.CitizenName + ": " + piece.Prefab + " #" + piece.Index + " waits: the old "
                                    + Utils.GetPrefabName(oldInTheWay.gameObject) + " in its way holds up a player's bed");
                            _inTheWay[piece.Index] = kept.m_name;
                            return false;
                        }
                        else if (KeptOnlyOn(oldInTheWay, out kept))
                        {
                            // Taken down now and put up again after, once the old piece under it is gone.
                            _clear = kept;
                            // -1 marks that this Piece is not on the take-away list.
                            // `_clearKeptFor` keeps the old piece it was cleared for.
                            _clearTakeAway = -1;
                            _clearKeptFor = blockerIndex;
                            Log.Info(Citizen.CitizenName + " takes down " + Utils.GetPrefabName(kept.gameObject) + " at " + kept.transform.position + " first: it rests "
                                + "on the old " + Utils.GetPrefabName(oldInTheWay.gameObject) + " alone, in the way of " + piece.Prefab + " #" + piece.Index + "; it goes up again after");
                        }
                        else
                        {
                            _clear = oldInTheWay;
                            _clearTakeAway = blockerIndex;
                            Log.Info(Citizen.CitizenName + " takes down the old " + Utils.GetPrefabName(oldInTheWay.gameObject)
                                + " at " + oldInTheWay.transform.position + " to put up " + piece.Prefab + " #" + piece.Index);
                        }
                    }
                    // Every outcome of the old-piece branch refuses the piece on this try.
                    return false;
                }
            }

            // With old pieces dealt with, the test turns to any other piece standing where this
            // one goes, with `_site.MatchesPlan` passed along.
            var blocking = PiecePlacer.InTheWay(prefab, position, rot, _site.Building, _site.MatchesPlan);
            if (blocking != null) 
            { 
                if (!_inTheWay.ContainsKey(piece.Index)) 
                    Log.Info(Citizen.CitizenName + ": " + piece.Prefab + " #" + piece.Index + " of " + _site.Building.TypeId + " would go into " 
                        + Utils.GetPrefabName(blocking.gameObject) + " at " + blocking.transform.position + "; waiting"); 
                _inTheWay[piece.Index] = blocking.m_name;
                // The blocker's site id, together with whether FindById still finds a building for
                // it, decides below whether it counts as a leftover.
                var blockingSite = PiecePlacer.SiteOf(blocking.gameObject);

                // A leftover of another colony building is taken down like an old piece of this building, so the ground is
                // freed for it. Nothing of a player's goes down over that: a leftover bed is a bed, not rubble.
                if (_clear == null && SiteRules.IsLeftover(blockingSite, _site.Building.Id, ColonyBuilding.FindById(blockingSite) != null) && !PiecePlacer.IsPlayersBed(blocking)
                    && !HouseGather.IsRoomPiece(blocking) && !_badThings.IsBlocked(SiteThing.KeyOf(blocking.gameObject, null), Time.time))
                {
                    _clear = blocking;
                    Log.Info(Citizen.CitizenName + " takes down " + Utils.GetPrefabName(blocking.gameObject) + " at " + blocking.transform.position 
                        + ", a leftover of an old colony building, to make room");
                }
                return false;
            }
            // Into a rock the ground was levelled around.
            if (PiecePlacer.IntoAny(prefab, position, rot, _heldRocks)) { if (!_inTheWay.ContainsKey(piece.Index)) Log.Info(Citizen.CitizenName + ": " + piece.Prefab + " #" + piece.Index + " of " + _site.Building.TypeId + " would go into a rock another building rests on; waiting");  _inTheWay[piece.Index] = "$vc_thing_rock"; return false; }
            // Nothing is in the way any more, so the blocker name kept for this piece is dropped
            // and the report stops showing it.
            _inTheWay.Remove(piece.Index);

            float worst;
            // The support probe decides last: the piece is placeable only if it would hold where
            // it is planned.
            return SupportProbe.WouldHold(prefab, position, rot, out worst);
        }

        void CheckStanding(BuildOrderRecord order, float dt)
        {
            _standingTimer -= dt;
            // The timer runs down by the frame time and is reset only when it reaches zero, so the
            // check below runs once every StandingCheckSeconds.
            if (_standingTimer > 0f) return;
            _standingTimer = StandingCheckSeconds;
            // Not while the area has no pieces loaded: a player away from home would otherwise send every placed piece back.
            if (!ZNetScene.instance.IsAreaReady(_site.transform.position)) return;

            var plan = _site.Plan;
            // Each piece the order counts as done is looked for again. One that is no longer
            // standing is reported Fallen, which puts it back on the list.
            foreach (int index in order.Done)
            {
                // Indices past the end of the plan are skipped so the plan is never indexed out of
                // range; watched pieces are skipped too.
                if (index >= plan.Count || IsWatched(index)) continue;
                if (PiecePlacer.FindStanding(plan[index], SitePieces()) == null)
                {
                    Log.Info(Citizen.CitizenName + ": " + plan[index].Prefab + " #" + index + " of " + _site.Building.TypeId + " is gone; it goes back on the list");
                    _site.ReportPiece(index, ConstructionModule.PieceGone);
                }
            }
        }

        Dictionary<string, int> NeedsOf(PlannedPiece piece)
        {
            // With builders free, every piece asks for nothing, so no fetch is planned for it and
            // CanBuild gets an empty need.
            return Creative.BuildersFree() ? new Dictionary<string, int>()
                : PiecePlacer.Needs(piece.Prefab);
        }

        /// <summary>
        /// The needs come as a function rather than a list, so they are gathered only when a new
        /// plan is actually made. Each call does at most one store visit.
        /// </summary>
        void Fetch(Func<List<IReadOnlyDictionary<string, int>>> upcoming, float dt)
        {
            if (Time.time < _fetchPauseUntil) { if (Trace)  WhyForTest = "fetch: a pause";  Ai.Idle();  return;  } // A pause after the work, not after the walk: returning empty-handed is work too.
            if (_fetch == null) PlanFetch(upcoming());

            if (Trace) WhyForTest = "fetch: " + _fetch.Steps.Count + " steps, missing [" + DescribeForTest(_fetch.Missing) + "]"
                + (_fetch.Steps.Count > 0 ? ", next " + _fetch.Steps[0].Amount + " " + _fetch.Steps[0].Item + " from store " + _fetch.Steps[0].Store + " of " + _stores.Count : "");

            if (_fetch.Missing.Count > 0)
            {
                // What no chest holds is waited for, and named where the player can see it; the plan is made again now and then.
                WaitOnPlayer();
                string names = DescribeItems(_fetch.Missing);
                Citizen.Status = "$vc_status_needs " + names + KeptNote(names, _fetch.Missing, dt);
                ReportNeeds(names);
                Tell(names);    // On the name plate, where someone can see it rather than only in the log.
                WaitForWhatsMissing();
                // The plan is thrown away at most once every five seconds, so the chests are read
                // again on that beat rather than every tick; at dt 0.02 that is 250 ticks.
                _recheckTimer -= dt;
                if (_recheckTimer > 0f) return;
                _recheckTimer = 5f;
                _fetch = null;
                return;
            }

            // Nothing is missing, so any earlier needs note is cleared from the report.
            ReportNeeds("");
            // An empty plan is dropped so that the next call plans again.
            if (_fetch.Steps.Count == 0) { _fetch = null; return; }

            Citizen.Status = "$vc_status_fetching";
            var step = _fetch.Steps[0];
            // `step.Store` indexes `_stores` as it stood when the plan was made; an index past its
            // end counts as no store.
            var store = step.Store < _stores.Count ? _stores[step.Store] : null;
            // A store demolished or rebuilt since the plan was made: plan again.
            if (store == null) { _fetch = null; return; }

            // Walks like every other job.
            if (!Reach(store.transform)) { if (Trace) WhyForTest += "; walking to it (" + Utils.DistanceXZ(Citizen.transform.position, store.transform.position).ToString("0.0") + " m, door " + (Ai.UsingDoor ? 1 : 0) + ")"; return; }
            Ai.Idle();
            // Claimed like every other colony job, so a second builder waits its turn at a busy store rather than opening it.
            if (store.Claim() != StorageModule.Access.Ready) { if (Trace) WhyForTest += "; its chest busy"; return; }
            int got = 0;
            while (got < step.Amount && store.TryTakeItem(step.Item, Citizen.Carry, store == OwnStore, true, store == SiteStore)) got++;
            // The carry is saved and progress noted only when something came.
            if (got > 0) { Citizen.SaveCarry(); Progress(); }
            var storeBuilding = store.GetComponent<ColonyBuilding>(); 
            Log.Info(Citizen.CitizenName + " fetched " + got + " of " + step.Amount + " " + step.Item + " from the "
                + (storeBuilding != null ? storeBuilding.TypeId : "?") + " storage (now carrying " + Citizen.Carry.Total + ")");
            _fetch.Steps.RemoveAt(0);
            // The step is used up either way. A short take drops the whole plan, so the next call
            // reads the chests again rather than walking to later steps planned on amounts that no
            // longer hold.
            if (got < step.Amount) _fetch = null;

            // More than one walk with no work between them adds up to hours of idling: a pause after a fetch, sized with
            // what came back.
            _fetchPauseUntil = Time.time + StockRules.FetchPause(got);
        }

        /// <summary>
        /// What planning needs, gathered before it is started: the current piece first — whatever else is planned, this one is
        /// the work in front of the builders — then what comes after it in the order. Pieces already up are skipped: their
        /// materials went into the building when they were put up.
        /// </summary>
        List<IReadOnlyDictionary<string, int>> PieceNeeds()
        {
            var order = _site.Order;
            var plan = _site.Plan;
            // `_piece` must be a valid plan index here, because it is read without a check.
            var needs = new List<IReadOnlyDictionary<string, int>> { NeedsOf(plan[_piece]) };
            // `_order` gives the sequence. At most UpcomingPieces further pieces are added, taking
            // only those that are open and not watched.
            foreach (int i in _order.Where(i => i != _piece && order.IsOpen(i) && !IsWatched(i)).Take(UpcomingPieces))
            {
                needs.Add(NeedsOf(plan[i]));
            }
            return needs;
        }

        void PlanFetch(List<IReadOnlyDictionary<string, int>> upcoming)
        {
            // The stores are read again on every plan, so the step indices of the new plan and
            // `_stores` refer to the same list.
            _stores = ColonyStores();
            // The hut's own chest gives all it holds; the others only what they can spare.
            var contents = _stores.Select(s => s == OwnStore ? s.Contents() : s.SpareContents(false, s == SiteStore)).ToList();
            // The planner gets the needs in order, the current carry, the configured carry
            // capacity and what each store can give.
            _fetch = MaterialPlanner.Plan(upcoming, Citizen.Carry, ColonyConfig.BuilderCarryCapacity.Value, contents);
        }

        /// <summary>
        /// The chest of the builder's own hut.
        /// </summary>
        StorageModule OwnStore => _hut != null ? _hut.Storage : null;

        /// <summary>
        /// This is null when there is no site or its building is gone. Fetch and PlanFetch compare
        /// stores with it by reference.
        /// </summary>
        StorageModule SiteStore => _site != null && _site.Building != null ? _site.Building.Storage : null;

        List<StorageModule> ColonyStores()
        {
            // The colony, hut, builder position and site building are passed to BuilderTools,
            // which returns the stores.
            return BuilderTools.ColonyStores(Citizen.ColonyId, _hut, Citizen.transform.position, _site != null ? _site.Building : null);
        }

        /// <summary>
        /// Picks up materials this build needs that lie on the ground at the site. Returns whether it is busy with that.
        /// </summary>
        bool CollectFallenMaterials(float dt)
        {
            // The ground is scanned only while no pile is held, and then at most every three
            // seconds. A pile once found is kept across ticks until PickUp says there is nothing
            // left to walk to.
            if (_drop == null)
            {
                _dropScanTimer -= dt;
                if (_dropScanTimer > 0f) return false;
                _dropScanTimer = 3f;
                _drop = FindDrop();
                if (_drop == null) return false;
            }
            Citizen.Status = "$vc_status_fetching";
            // The gave-up flag is not needed here: a blacklisted pile is let go like a taken one,
            // and FindDrop skips it while `_badDrops` blocks it.
            if (PickUp(_drop, out _)) _drop = null;
            return true;
        }

        /// <summary>
        /// Walks to a dropped pile, claims it and adds it to the load. Returns whether there is nothing left to walk to:
        /// taken, gone, or given up on. `gaveUp` is true when the pile was given up on because it could not be reached.
        /// `most` is how many of it to take at most.
        /// </summary>
        bool PickUp(ItemDrop drop, out bool gaveUp, int most = int.MaxValue)
        {
            gaveUp = false;
            if (drop == null) return true;
            var position = drop.transform.position;
            if (!Ai.GoTo(position, 1.2f))
            {
                // Could not get there: once the walk is stuck the pile is blacklisted for a while and given up on.
                if (!_walkStuck.Update(Vector3.Distance(Citizen.transform.position, position), Time.time)) return false;
                _badDrops.Add(IdOf(drop.gameObject), Time.time);
                _walkStuck.Reset();
                gaveUp = true;
                return true;
            }

            _walkStuck.Reset();    // Arrived: the next one gets a fresh count.

            var znet = drop.GetComponent<ZNetView>();
            // A drop with no valid network view counts as gone.
            if (znet == null || !znet.IsValid()) return true;
            // Only the owner changes the stack, so ownership is asked for and false keeps this
            // pile until a later call finds it owned.
            if (!znet.IsOwner()) { drop.RequestOwn(); return false; }

            drop.Load();
            int stack = drop.m_itemData.m_stack;
            // A stack of 30 with `most` of 12 takes 12 and leaves 18 lying. With the default
            // `most` the whole stack is taken and the drop is destroyed.
            int take = Mathf.Min(stack, most);
            if (take <= 0) return true;
            Citizen.Carry.Add(Utils.GetPrefabName(drop.gameObject), take);
            Citizen.SaveCarry();
            Log.Info(Citizen.CitizenName + " picked up " + take + " " + Utils.GetPrefabName(drop.gameObject)
                + " (now carrying " + Citizen.Carry.Total + ")" + (take < stack ? ", " + (stack - take) + " left lying" : ""));
            if (take < stack) drop.SetStack(stack - take);
            else ZNetScene.instance.Destroy(drop.gameObject);
            Progress();
            return true;
        }

        /// <summary>
        /// A dropped pile on the site that holds what this job needs — near enough to be on the site rather than elsewhere in
        /// the colony, within reach of the ground the site stands on, and where something of the site fell lately.
        /// </summary>
        ItemDrop FindDrop()
        {
            var centre = _footprint.Centre.U();
            // The radius grows with the footprint. Half-extents of 5 and 3 give 5 × RingSpacing +
            // 4 metres around the centre.
            float radius = Mathf.Max(_footprint.HalfX, _footprint.HalfZ) * RingSpacing + 4f;
            // Height is measured against the site's own origin, not the ground under the pile.
            float ground = _site.transform.position.y;
            foreach (var drop in WorldScan.Drops())
            {
                if (drop == null || drop.IsPiece()) continue;
                if (Vector3.Distance(drop.transform.position, centre) > radius) continue;
                // A pile that has come to rest well below or above the site is not lying in it. Not climbed to either — see
                // DropRules.WithinReach.
                if (!DropRules.WithinReach(drop.transform.position.y, ground)) continue;
                if (!_materials.Contains(Utils.GetPrefabName(drop.gameObject))) continue;
                if (_badDrops.IsBlocked(IdOf(drop.gameObject), Time.time)) continue;
                // The narrowest test comes last: a pile with no recent fall of the site within 3
                // metres of it is left where it is.
                if (!_falls.Near(drop.transform.position.V(), 3f, Time.time)) continue;
                // The first pile that passes every test, in scan order, is the one returned.
                return drop;
            }
            return null;
        }
    }
}
