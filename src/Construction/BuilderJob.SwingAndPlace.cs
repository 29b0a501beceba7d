/*
 * Drives a builder settler's work frame by frame. It reaches chests, going round to an open side
 * when a wall is between. It walks to a free ring spot within reach of a planned piece, waits for
 * occupants to step aside, and swings the hammer so that a piece is placed or taken down only when
 * the swing lands. StartSwing stores the deed in _onSwingLands; LandSwing runs it through
 * SwingLog's callback, or FinishSwing runs it when the swing ends without a landing report, and
 * ResetSwing clears it so it runs at most once. Placed pieces go into _watching so WatchPlaced can
 * later tell the site whether they still stand, while taken-down pieces that match the plan are
 * held in _keptDown until ReopenKept puts them back. Missing materials are reported to the site,
 * to nearby players, and with a note naming the colony store that keeps the most.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Builder settler work: goes to the construction site carrying materials, places pieces
    /// one by one through PiecePlacer, cleans out trees and rocks in the way, demolishes
    /// removal plans, and goes back to the hut between tasks.
    /// </summary>
    public partial class BuilderJob : Job
    {
        /// <summary>
        /// Walks to a chest, going round to its open side when a wall stands between.
        /// </summary>
        /// <param name="chest">The chest to reach.</param>
        /// <returns>True when the chest is near enough to take from.</returns>
        private bool Reach(Transform chest)
        {
            // The chest's instance id keys all per-chest state (_chestRound steps, _roundSpots,
            // _behindTold), so the same chest keeps its approach decisions across frames.
            string key = chest.GetInstanceID().ToString();
            if (_chestRound.IsNew(key))
            {
                // The open side is looked up before _chestRound picks the first goal, so FirstGoal
                // knows whether a round spot exists; the spot is stored only when GoRound is
                // chosen.
                bool open = OpenSideOf(chest, out Vector3 side);
                if (_chestRound.FirstGoal(key, open) == ChestGoal.OpenSide)
                {
                    _roundSpots[key] = side;
                    Log.Info($"{Citizen.CitizenName} goes to the chest at {chest.position} by its open side, {side}");
                }
            }

            // Going round needs both the _chestRound step and a stored spot; without a stored spot
            // the builder heads straight for the chest.
            bool round = _chestRound.GoingRound(key) && _roundSpots.ContainsKey(key);
            Vector3 goal = round ? _roundSpots[key] : chest.position;
            // A round spot is walked to with a fixed 0.8 m stop distance, the chest itself with
            // the stop distance of the chest reach rule.
            if (Ai.GoTo(goal, round ? 0.8f : ReachRules.For(ReachKind.Chest).Stop))
            {
                // Arrived: with a wall between, the builder goes round.
                bool wall = _chestRound.ChecksOnArrival(key) && Walls.StructureBetween(Citizen.transform.position, chest.position, true);
                if (_chestRound.AtReach(key, wall) == ChestStep.GoRound)
                {
                    // With no open side to go to, going round is marked failed for this chest and
                    // the builder takes from where they stand.
                    if (OpenSideOf(chest, out Vector3 side))
                    {
                        Log.Info($"{Citizen.CitizenName} is by the chest at {chest.position} with a wall between; goes round to {side}");
                        _chestRound.WentRound(key);
                        _roundSpots[key] = side;
                        // The stuck tracker is reset on every change of goal or arrival, so time
                        // spent on the old goal doesn't count toward being stuck on the new one.
                        _walkStuck.Reset();
                        // Returns false so the next frames walk to the new round spot before
                        // anything is taken.
                        return false;
                    }
                    _chestRound.Failed(key);
                }
                TellIfBehind(chest, key);
                _walkStuck.Reset();
                return true;
            }

            // While the AI passes a door, neither the stuck tracker nor the take-from-here
            // fallback runs, and the take-from-here message is rearmed.
            if (Ai.UsingDoor)
            {
                // Stepping through a door isn't stuck and isn't standing off.
                _toldFromHere = false;
                _walkStuck.Reset();
                return false;
            }
            float distance = Utils.DistanceXZ(Citizen.transform.position, goal);
            // _walkStuck is fed the remaining flat distance and the current time each frame and
            // reports whether the walk counts as stuck.
            bool stuck = _walkStuck.Update(distance, Time.time);
            // Going round the wall and getting stuck: go back and take from there.
            if (stuck && round)
            {
                Log.Info($"{Citizen.CitizenName} can't get round to the chest at {chest.position}; takes from where they can");
                _chestRound.Failed(key);
                _walkStuck.Reset();
                return false;
            }
            // MoveRules.DeliverFromHere decides from being stuck and the distance whether the
            // chest counts as reached from here; the message is logged only on the first frame of
            // such a stretch.
            if (MoveRules.DeliverFromHere(stuck, distance))
            {
                if (!_toldFromHere)
                {
                    Log.Info($"{Citizen.CitizenName} can't get closer to the chest and reaches it from {distance:0.0} m away");
                }
                _toldFromHere = true;
                return true;
            }
            // Any frame that isn't a from-here delivery rearms the message for the next time.
            _toldFromHere = false;
            if (stuck)
            {
                // When stuck on a direct walk only the status changes; the walk goes on next
                // frame.
                Citizen.Status = "$vc_status_cant_reach_hut";
            }
            return false;
        }

        /// <summary>Says once that someone took from the chest from behind it.</summary>
        private void TellIfBehind(Transform chest, string key)
        {
            // The offset from chest to builder is compared with the chest's forward direction on
            // the flat plane to tell whether the builder stands behind it.
            Vector3 from = Citizen.transform.position - chest.position;
            if (!ChestSides.Behind(from.x, from.z, chest.forward.x, chest.forward.z))
            {
                return;
            }
            // When _behindTold.Add reports the key as already present nothing is logged, so each
            // chest gets at most one such line.
            if (!_behindTold.Add(key))
            {
                return;
            }
            // A ConstructionModule with an order on the chest's object picks the message about its
            // hut being built.
            ConstructionModule over = chest.GetComponent<ConstructionModule>();
            if (over != null && over.Order != null)
            {
                Log.Info($"{Citizen.CitizenName} reaches the chest at {chest.position} from behind it while its hut is being built (standing at {Citizen.transform.position})");
            }
            else
            {
                Log.Info($"{Citizen.CitizenName} takes from the chest at {chest.position} from behind it (standing at {Citizen.transform.position})");
            }
        }

        /// <summary>
        /// Places pending plan pieces, walking to a free spot within reach of each first.
        /// </summary>
        private void Build(BuildOrderRecord order, float dt)
        {
            // _piece must index the site's plan on entry; setting it to -1 below drops the current
            // piece.
            PlannedPiece piece = _site.Plan[_piece];
            Citizen.Status = BuildingStatus(order);
            Vector3 at = piece.Position.U();
            // Spots are first sought within the work distance derived from the builder's reach,
            // then within the full configured reach.
            float workDistance = BuildStance.WorkDistance(ColonyConfig.BuilderReach.Value);
            // The ring of spots around the footprint centre is rechecked only when it reports
            // being due at the module's current time.
            if (_ring.Due(ConstructionModule.Now()))
            {
                CheckRing(_ring, _footprint.Centre);
            }
            // The previous _spot is passed in as the current choice, together with the spot-free
            // test and the bodies around the ring.
            _spot = _ring.Choose(piece.Position, workDistance, Citizen.transform.position.V(), SpotFree, RingBodies(), _spot);
            if (_spot < 0)
            {
                // Every spot taken: widen out to any free one within reach.
                _spot = _ring.Choose(piece.Position, ColonyConfig.BuilderReach.Value, Citizen.transform.position.V(), SpotFree, RingBodies(), -1);
            }
            if (_spot < 0)
            {
                // No approach at all: wait, and try the piece again later.
                WaitOnPlayer(0, true);
                Citizen.Status = "$vc_status_cant_reach_site";
                Ai.Idle();
                _badSpots.Clear();
                _piece = -1;
                return;
            }
            // A plan piece whose prefab name doesn't resolve is dropped rather than retried.
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            if (prefab == null)
            {
                _piece = -1;
                return;
            }
            Vector3 eyes = Citizen.transform.position;
            // A swing in progress is noted now, so the builder doesn't walk off mid-swing.
            bool swinging = Citizen.Body.InAttack();
            bool inside = _footprint.Contains(eyes.V());
            // Covers tests whether the builder's own body is inside where the piece would go; that
            // sends the builder to a spot even when in reach.
            bool standing = PiecePlacer.Covers(prefab, at, piece.Rotation.U(), Citizen.Body);
            // Out of reach, or standing where the piece goes: walk to a spot first.
            if (!BuildStance.InPlace(eyes.V(), piece.Position, BuildStance.WorkDistance(ColonyConfig.BuilderReach.Value), inside) || standing)
            {
                if (swinging)
                {
                    return;
                }
                // The reason is logged only when it changes, and at most 20 times (see LogWalk).
                LogWalk(inside
                          ? "standing inside the building"
                          : standing
                              ? "standing where the piece goes"
                              : "too far from the piece", piece);
                // WithWay returns the spot index actually walked to, from the chosen one, the
                // piece and where the builder stands; it becomes _spot, so _spots is indexed with
                // it.
                _spot = WithWay(_spot, piece.Position, eyes);
                Vector3 spot = _spots[_spot];
                if (!Ai.GoTo(spot, 0.8f))
                {
                    // Stuck on the way for several seconds: the spot is dropped instead of
                    // retried forever.
                    if (_walkStuck.Update(Utils.DistanceXZ(eyes, spot), Time.time))
                    {
                        // The spot goes into _badSpots, and _spot = -1 makes the next frame choose
                        // afresh.
                        _badSpots.Add(_spot);
                        _spot = -1;
                        _walkStuck.Reset();
                    }
                    return;
                }
            }
            // In place: the stuck tracker restarts so the next walk starts from a clean count.
            _walkStuck.Reset();

            Ai.Idle();
            // The look point is held at eye height, so facing turns the builder only around the
            // vertical axis.
            Vector3 look = new Vector3(at.x, eyes.y, at.z);
            Ai.Face(look);

            // Someone standing where the piece has to go is asked to step aside; when nobody
            // does, the piece is put aside for a while.
            if (PiecePlacer.Occupied(prefab, at, piece.Rotation.U(), Citizen.Body))
            {
                Citizen.Status = "$vc_status_waiting_space";
                // The first frame of waiting on this piece only starts the clock and logs who is
                // in the way; asking to move starts on a later frame.
                if (_spaceLogged != _piece)
                {
                    _spaceLogged = _piece;
                    _spaceSince = Time.time;
                    _spaceSteps = 0;
                    Log.Info($"{Citizen.CitizenName} waits for {PiecePlacer.Occupants(prefab, at, piece.Rotation.U(), Citizen.Body)} " +
                             $"to move out of where {piece.Prefab} #{_piece} goes");
                    return;
                }
                List<CitizenAI> settlers = PiecePlacer.SettlersAt(prefab, at, piece.Rotation.U(), Citizen.Body);
                // SpaceWait.Next picks the step from the seconds since the last step, how many
                // steps were taken and whether settlers stand there; with no settlers among the
                // occupants, nobody is asked to move.
                SpaceStep step = SpaceWait.Next(Time.time - _spaceSince, _spaceSteps, settlers.Count > 0);
                switch (step)
                {
                    case SpaceStep.AskToMove:
                    case SpaceStep.MoveOut:
                        foreach (CitizenAI settler in settlers)
                        {
                            // The bool tells each settler whether this is the MoveOut step rather
                            // than AskToMove; each step restarts the clock for the next one.
                            settler.MakeWay(_site, at, step == SpaceStep.MoveOut, Citizen.CitizenName);
                        }
                        _spaceSteps++;
                        _spaceSince = Time.time;
                        break;
                    case SpaceStep.PutAside:
                        // The piece is held back for TellPlayerRange seconds; the same constant is
                        // the telling radius in Tell.
                        _asideUntil[_piece] = Time.time + TellPlayerRange;
                        Log.Info($"{Citizen.CitizenName} puts {piece.Prefab} #{_piece} aside while someone stands there and works on other pieces");
                        // Clearing _spaceLogged means that coming back to this piece starts the
                        // wait over, with a fresh log line.
                        _spaceLogged = -1;
                        _piece = -1; // back in line when the way is clear; the next piece goes up meanwhile
                        break;
                }
                return;
            }

            // Swing rhythm: wait for the timer, the end of the last swing, and facing the piece.
            _swingTimer -= dt;
            if (_swingTimer > 0f || Citizen.Body.InAttack() || !Ai.IsFacing(look))
            {
                return;
            }
            // The pause is seconds per piece over crafting speed; e.g. 3 s per piece at a skill
            // speed of 1.5 gives 2 s between swings.
            _swingTimer = ColonyConfig.SecondsPerPiece.Value / Citizen.SkillSpeed(WorkSkill.Crafting);
            // The index is captured so PlaceNow can tell whether _piece moved on before the hammer
            // landed.
            int index = _piece;
            // The piece goes up when the hammer lands (see StartSwing).
            StartSwing(() => { if (PlaceNow(index)) Citizen.Practise(WorkSkill.Crafting); });
        }

        /// <summary>
        /// Starts the hammer swing: attack animation, and when the landing is reported
        /// (or no attack starts at all), the deed is done.
        /// </summary>
        /// <param name="onLands">What landing the hammer completes.</param>
        private void StartSwing(Action onLands)
        {
            // The deed, the not-yet-landed flag and the start time feed FinishSwing's check for a
            // swing that ends without a landing report.
            _onSwingLands = onLands;
            _swingPlaced = false;
            _swingStarted = Time.time;
            StartTrace();
            // When the attack starts, SwingLog calls LandSwing when the hit lands; when it doesn't
            // start, the deed runs at once.
            if (Citizen.Body.StartAttack(null, false))
            {
                SwingLog.BeginSwing(Citizen, LandSwing, null);
                return;
            }
            LandSwing(); // not attacking at all: nothing to wait for
        }

        /// <summary>
        /// The hammer has landed: tells the log, then completes the deed that was waiting for
        /// it (see StartSwing).
        /// </summary>
        private void LandSwing()
        {
            SwingLog.EndSwing(Citizen);
            // The deed is taken and the swing state cleared before invoking it, so neither a later
            // FinishSwing nor a new swing started by the deed runs it twice.
            Action lands = _onSwingLands;
            ResetSwing();
            lands?.Invoke();
        }

        /// <summary>
        /// Clears trees, rocks and pieces out of the way.
        /// </summary>
        private void Clear(float dt)
        {
            PutToolAway();
            // The builder's own pieces in the way come down first.
            if (TakeOwnPieceFirst(dt))
            {
                return;
            }
            Piece target = _clear;
            // The site's order is used only while the site is valid; otherwise pending is null and
            // the status falls back to the plain strings.
            BuildOrderRecord pending = _site != null && _site.IsValid ? _site.Order : null;
            // Taking down a piece of a removal order shows that order's progress, other take-away
            // work shows taking down, and anything else shows clearing.
            Citizen.Status = _clearTakeAway >= 0 && pending?.Kind == OrderKind.Remove
                                 ? BuildingStatus(pending)
                                 : _clearTakeAway >= 0
                                     ? "$vc_status_taking_down"
                                     : "$vc_status_clearing";
            Vector3 at = target.transform.position;
            // Nothing is swung at until ReachFromSpot reports the target in reach.
            if (!ReachFromSpot(at, out bool unreachable))
            {
                if (unreachable)
                {
                    // The unreachable thing is stamped with the time in _badThings under its
                    // SiteThing key, and the clear target and its take-away index are dropped.
                    _badThings.Add(SiteThing.KeyOf(target.gameObject, null), Time.time);
                    Log.Info($"{Citizen.CitizenName} can't get near {Utils.GetPrefabName(target.gameObject)} at {at}; it stays in the way for now");
                    _clear = null;
                    _clearTakeAway = -1;
                }
                return;
            }
            // The take-away index is captured at swing start, so the deed uses the index in force
            // when the swing began even if _clearTakeAway changes meanwhile.
            int takeAway = _clearTakeAway;
            SwingWhenReady(at, ColonyConfig.SecondsPerPiece.Value / Citizen.SkillSpeed(WorkSkill.Crafting), dt,
                           () => { if (TakeDown(target, takeAway)) Citizen.Practise(WorkSkill.Crafting); });
        }

        /// <summary>
        /// Walks to a spot within hammer reach of a point.
        /// </summary>
        /// <param name="at">The point to reach.</param>
        /// <param name="unreachable">True when no approach was found.</param>
        /// <returns>True when the point is within hammer reach.</returns>
        private bool ReachFromSpot(Vector3 at, out bool unreachable)
        {
            unreachable = false;
            Vector3 eyes = Citizen.transform.position;
            float workDistance = BuildStance.WorkDistance(ColonyConfig.BuilderReach.Value);
            // Reach is measured in 3D from one metre above the feet; e.g. a target 1 m up and 3 m
            // away on the flat is 3 m from there, so a work distance of 3 covers it.
            if (Vector3.Distance(eyes + Vector3.up, at) <= workDistance)
            {
                return true;
            }
            // No new walk starts mid-swing.
            if (Citizen.Body.InAttack())
            {
                return false;
            }
            if (_ring.Due(ConstructionModule.Now()))
            {
                CheckRing(_ring, _footprint.Centre);
            }
            // Unlike Build, no previous spot is passed, so a spot is chosen afresh on each call.
            int pick = _ring.Choose(at.V(), workDistance, eyes.V(), SpotFree, RingBodies(), -1);
            if (pick < 0)
            {
                pick = _ring.Choose(at.V(), ColonyConfig.BuilderReach.Value, eyes.V(), SpotFree, RingBodies(), -1);
            }
            // No spot within either radius: the caller is told the point is unreachable.
            if (pick < 0)
            {
                unreachable = true;
                return false;
            }
            pick = WithWay(pick, at.V(), eyes);
            // Arriving at the spot counts as in reach even when the 3D check above would still
            // fail.
            if (Ai.GoTo(_spots[pick], 0.8f))
            {
                _walkStuck.Reset();
                return true;
            }
            // Being stuck on the way puts the spot in _badSpots, as Build does.
            if (_walkStuck.Update(Utils.DistanceXZ(eyes, _spots[pick]), Time.time))
            {
                _badSpots.Add(pick);
                _walkStuck.Reset();
            }
            return false;
        }

        /// <summary>
        /// Faces a point in reach and swings once per pause.
        /// </summary>
        /// <param name="at">The point to swing at.</param>
        /// <param name="pause">Seconds to rest between swings.</param>
        /// <param name="dt">Seconds since the last frame.</param>
        /// <param name="onLands">What landing the hammer completes.</param>
        private void SwingWhenReady(Vector3 at, float pause, float dt, Action onLands)
        {
            Ai.Idle();
            Vector3 eyes = Citizen.transform.position;
            Vector3 look = new Vector3(at.x, eyes.y, at.z);
            Ai.Face(look);
            // The timer is cut by dt on every call, including calls that only wait on facing.
            _swingTimer -= dt;
            // A deed still landing holds the next swing off.
            if (_swingTimer > 0f || _onSwingLands != null || Citizen.Body.InAttack() || !Ai.IsFacing(look))
            {
                return;
            }
            // The pause restarts at each swing, so the next swing comes no sooner than pause
            // seconds after this one started.
            _swingTimer = pause;
            StartSwing(onLands);
        }

        /// <summary>
        /// Takes down a piece that's in the way, or one an order removes.
        /// </summary>
        /// <param name="target">The piece to take.</param>
        /// <param name="takeAway">The plan index of the removal target this clears the way to (-1 when a construction piece was in the way instead).</param>
        private bool TakeDown(Piece target, int takeAway = -1)
        {
            // What the cleared piece was kept for, before the clearing state is reset.
            int kept = _clear == target ? _clearKeptFor : -1;
            // The clearing state is reset only when the piece is the current clear target; taking
            // down any other piece leaves it as is.
            if (_clear == target)
            {
                _clear = null;
                _clearTakeAway = -1;
                _clearKeptFor = -1;
            }
            // A player's bed is a spawn point and stays.
            if (target != null && PiecePlacer.IsPlayersBed(target))
            {
                Log.Info($"{Citizen.CitizenName} leaves the player's bed at {target.transform.position} standing (a spawn point)");
                // Setting target to null skips the removal below but still lets a take-away index
                // count toward the order.
                target = null;
            }
            // A piece that matches the plan is noted so that it can go back up later.
            int replaceIndex = target != null && takeAway < 0 && _site != null && _site.IsValid && _site.MatchesPlan(target)
                                   ? PlanIndexOf(target)
                                   : -1;
            if (target != null)
            {
                Vector3 there = target.transform.position;
                // The spot and time go into _falls before the piece is removed.
                _falls.Add(there.V(), Time.time);
                Log.Info($"{Citizen.CitizenName} took down {Utils.GetPrefabName(target.gameObject)} at {there}");
                Progress();
                // Ownership of the piece's network object is claimed when another peer holds it,
                // before the piece is removed.
                ZNetView zn = target.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid() && !zn.IsOwner())
                {
                    zn.ClaimOwnership();
                }
                PiecePlacer.DropByFoot(target);
                // Pieces with WearNTear go through its Remove(false); others are destroyed through
                // ZNetScene.
                WearNTear wear = target.GetComponent<WearNTear>();
                if (wear != null)
                {
                    wear.Remove(false);
                }
                else
                {
                    ZNetScene.instance.Destroy(target.gameObject);
                }
                _cursor?.Restart(); // everything may have changed (an order may have been given up)
            }
            // The removal counts toward the order.
            if (takeAway >= 0 && _site != null && _site.IsValid)
            {
                // ReportTaken runs even when the bed was left standing, so the order still
                // advances past it.
                _site.ReportTaken(takeAway);
            }
            if (replaceIndex >= 0)
            {
                // The plan index is kept with what the cleared piece was kept for, which is -1
                // unless it was the clear target.
                _keptDown.Add(replaceIndex, kept);
                // e.g. a timer at 20 s drops to 3 s, while one already at 1 s stays at 1 s.
                _standingTimer = Mathf.Min(_standingTimer, 3f); // again soon instead of after the usual spacing
            }
            return target != null;
        }

        /// <summary>
        /// Puts kept pieces that were taken down back on the plan once they're due.
        /// </summary>
        private void ReopenKept(BuildOrderRecord order)
        {
            // _keptDown.Due gets a test for indices already in the order's TakenAway; each index
            // it yields is reported back to the site with code 2.
            foreach (int index in _keptDown.Due(order.TakenAway.Contains))
            {
                // The index is checked against the plan's length before naming the prefab;
                // otherwise the word piece is used.
                Log.Info($"{Citizen.CitizenName}: the kept {(_site.Plan.Count > index ? _site.Plan[index].Prefab : "piece")} #{index} of {_site.Building.TypeId} he took down goes back on the list");
                _site.ReportPiece(index, 2); // back on the plan
            }
        }

        /// <summary>Index in the plan of the planned piece the given piece stands for, or -1.</summary>
        private int PlanIndexOf(Piece piece)
        {
            // FindStanding gets a one-piece list, so a non-null result means that piece stands
            // where entry i goes; invalid entries are skipped and the first match wins.
            List<Piece> one = new List<Piece> {piece};
            IReadOnlyList<PlannedPiece> plan = _site.Plan;
            for (int i = 0; i < plan.Count; i++)
            {
                if (plan[i].IsValid && PiecePlacer.FindStanding(plan[i], one) != null)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reports a blocked target once, until things change.
        /// </summary>
        /// <param name="what">Which kind of thing has been given up for now.</param>
        private void ReportBlocked(string what)
        {
            // Repeats of the same kind are dropped; with no site nothing is reported and
            // _reportedBlocked keeps its old value.
            if (what == _reportedBlocked || _site == null)
            {
                return;
            }
            _reportedBlocked = what;
            _site.ReportBlocked(what);
        }

        /// <summary>
        /// Places a planned piece once the hammer lands.
        /// </summary>
        /// <param name="index">The plan index the swing started on (guards against the plan shifting meanwhile).</param>
        private bool PlaceNow(int index)
        {
            // index != _piece means the builder moved on to another piece while the hammer was in
            // the air, so nothing is placed.
            if (_site == null || !_site.IsValid || index != _piece)
            {
                return false;
            }
            PlannedPiece piece = _site.Plan[index];
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            Dictionary<string, int> needs = NeedsOf(piece);
            // _piece is cleared and the cursor restarted before the checks, so a failed placement
            // still sends the builder on to choose again.
            _piece = -1;
            _cursor.Restart(); // the plan changes
            // Checked again as the hammer lands: the materials, and that the piece isn't standing already.
            if (prefab == null || !MaterialPlanner.CanBuild(needs, Citizen.Carry) || PiecePlacer.FindStanding(piece, SitePieces()) != null)
            {
                return false;
            }
            Vector3 at = piece.Position.U();
            Quaternion rotation = piece.Rotation.U();
            // A piece with another building's piece in the way is given up rather than placed anyway.
            if (PiecePlacer.InTheWay(prefab, at, rotation, _site.Building, _site.MatchesPlan) != null)
            {
                return false;
            }
            // The expected support is read before placing, for the watch entry and the detail log.
            SupportProbe.WouldHold(prefab, at, rotation, out float expected);
            GameObject placed = PiecePlacer.Place(prefab, at, rotation, _site.Building.Id, _site.ColonyOwner());
            // Materials leave the carry only after Place returns, by exactly the piece's needs,
            // and the carry is saved at once.
            foreach (string material in needs.Keys)
            {
                Citizen.Carry.Remove(material, needs[material]);
            }
            Citizen.SaveCarry();
            // WatchPlaced checks a while later whether it still stands.
            _watching.Add(new Watched {Index = index, Piece = placed, Until = Time.time + 5f, Support = expected, PlacedAt = Time.time, GameSupport = float.NaN});
            // If this piece was the one waited on for space, that wait is over.
            if (_spaceLogged == index)
            {
                _spaceLogged = -1;
            }
            Progress();
            Record(piece, BuildOutcome.Placed, expected);
            Citizen.CountDeed("raised", 1);
            return true;
        }

        /// <summary>
        /// Acts on the swing ending, once a landing was expected.
        /// </summary>
        private void FinishSwing()
        {
            // _wasInAttack holds the previous frame's attack state, so PlaceAfterSwing can see the
            // swing end between frames.
            bool inAttack = Citizen.Body.InAttack();
            // A swing that ended without reporting its landing takes effect now.
            if (_onSwingLands != null
                && BuildSwing.PlaceAfterSwing(_wasInAttack, inAttack, _swingPlaced, Time.time - _swingStarted))
            {
                // The notice is logged only for the first such swing.
                if (!_toldNoLanding)
                {
                    Log.Info($"{Citizen.CitizenName}'s hammer swing didn't report landing; it takes effect as the swing ends.");
                }
                _toldNoLanding = true;
                LandSwing();
            }
            _wasInAttack = inAttack;
        }

        /// <summary>
        /// Logs the hammer's attack settings once and traces how the settler moves during
        /// the first three swings (displacement, turning, speed).
        /// </summary>
        private void StartTrace()
        {
            // Only the first three swings are traced; the hammer's attack settings are logged on
            // the first.
            if (_swingsTraced >= 3)
            {
                return;
            }
            if (_swingsTraced == 0)
            {
                // The first inventory item IsHammer accepts supplies the attack data; without one,
                // only the trace runs.
                Attack attack = Citizen.Body.GetInventory().GetAllItems().FirstOrDefault(IsHammer)?.m_shared.m_attack;
                if (attack != null)
                {
                    Log.Info($"{Citizen.CitizenName}'s hammer swing: type {attack.m_attackType}, animation '{attack.m_attackAnimation}', range {attack.m_attackRange}, " +
                             $"recoil {attack.m_recoilPushback}, chain {attack.m_attackChainLevels}, speed factor {attack.m_speedFactor}/{attack.m_speedFactorRotation}");
                }
            }
            _swingsTraced++;
            _trace.Clear();
            _traceStart = Time.time;
            // Each trace covers 3 s from the swing start, measured from the position and yaw held
            // here.
            _traceUntil = Time.time + 3f;
            _traceNext = 0f;
            _tracePos = Citizen.transform.position;
            _traceYaw = Citizen.transform.eulerAngles.y;
        }
        private void TraceSwing()
        {
            // _traceUntil at 0 means no trace is running.
            if (_traceUntil <= 0f)
            {
                return;
            }
            if (Time.time >= _traceUntil)
            {
                // When the 3 s are up, all samples go out in one line and the trace stops.
                Log.Info($"{Citizen.CitizenName} swing {_swingsTraced} motion: {string.Join("; ", _trace)}");
                _traceUntil = 0f;
                return;
            }
            if (Time.time < _traceNext)
            {
                return;
            }
            // Samples are taken at most every 0.1 s, so a 3 s trace holds about 30 entries.
            _traceNext = Time.time + 0.1f;
            Vector3 delta = Citizen.transform.position - _tracePos;
            // DeltaAngle gives the signed turn in -180..180, so turning from 350 to 10 degrees
            // reads as 20, not -340.
            float turned = Mathf.DeltaAngle(_traceYaw, Citizen.transform.eulerAngles.y);
            Rigidbody body = Citizen.GetComponent<Rigidbody>();
            // Without a Rigidbody the speed reads 0.
            float speed = body != null ? body.linearVelocity.magnitude : 0f;
            _trace.Add($"{Time.time - _traceStart:0.0}s {(Citizen.Body.InAttack() ? "swing" : "-")} moved {delta.x:0.00},{delta.z:0.00} turned {turned:0} speed {speed:0.0}");
        }

        /// <summary>
        /// Logs why a walk toward a spot starts.
        /// </summary>
        /// <param name="reason">Why the builder walks.</param>
        /// <param name="piece">The piece being walked toward.</param>
        private void LogWalk(string reason, PlannedPiece piece)
        {
            // The same reason as last time isn't logged again; the very first walk is always
            // logged.
            if (reason == _lastWalkReason && _walksLogged > 0)
            {
                return;
            }
            _lastWalkReason = reason;
            // After 20 logged walks the reason is still tracked but nothing more is logged.
            if (_walksLogged >= 20)
            {
                return;
            }
            _walksLogged++;
            Log.Info($"{Citizen.CitizenName} walks to a spot: {reason} ({piece.Prefab} #{piece.Index}, {Vector3.Distance(Citizen.transform.position, piece.Position.U()):0.0} m away)");
        }

        /// <summary>
        /// Clears the swing state without acting on it.
        /// </summary>
        private void ResetSwing()
        {
            // _swingPlaced true marks the swing as dealt with for FinishSwing.
            _onSwingLands = null;
            _swingPlaced = true;
        }

        /// <summary>The pieces around the site, gathered at most once per frame.</summary>
        private List<Piece> SitePieces()
        {
            // Within one frame every caller gets the same list; it is refilled in place on the
            // next frame, so callers must not keep it.
            if (_sitePiecesFrame == Time.frameCount)
            {
                return _sitePieces;
            }
            _sitePiecesFrame = Time.frameCount;
            _sitePieces.Clear();
            // The radius is the footprint's half-diagonal plus 12 m; e.g. halves of 3 and 4 give 5
            // + 12 = 17 m.
            float radius = Mathf.Sqrt(_footprint.HalfX * _footprint.HalfX + _footprint.HalfZ * _footprint.HalfZ) + 12f;
            Piece.GetAllPiecesInRadius(_footprint.Centre.U(), radius, _sitePieces);
            return _sitePieces;
        }

        /// <summary>
        /// Notes pieces fallen and pieces kept in place a while after placement, reports both.
        /// </summary>
        private void WatchPlaced()
        {
            // Walking backwards lets entries be removed without skipping the next one.
            for (int i = _watching.Count - 1; i >= 0; i--)
            {
                Watched watched = _watching[i];
                // A destroyed piece reads as null.
                bool gone = watched.Piece == null;
                // A second after placement, the game's own support reading is taken.
                if (!gone && float.IsNaN(watched.GameSupport) && Time.time >= watched.PlacedAt + 1f)
                {
                    // -1 marks a piece with no WearNTear; the entry is written back so the reading
                    // is kept.
                    WearNTear wear = watched.Piece.GetComponent<WearNTear>();
                    watched.GameSupport = wear != null ? SupportProbe.SupportOf(wear) : -1f;
                    _watching[i] = watched;
                }
                // An entry ends when the piece is gone or its 5 s watch is over.
                if (gone || Time.time >= watched.Until)
                {
                    _watching.RemoveAt(i);
                    // Without a valid site the entry is just dropped.
                    if (_site == null || !_site.IsValid)
                    {
                        continue;
                    }
                    // The site is told 1 for a fallen piece and 0 for one still standing.
                    _site.ReportPiece(watched.Index, gone ? 1 : 0);
                    if (gone)
                    {
                        PlannedPiece piece = _site.Plan[watched.Index];
                        _falls.Add(piece.Position, Time.time);
                        GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                        float top = 0f;
                        float ground = 0f;
                        if (prefab != null)
                        {
                            PiecePlacer.TopAndGround(prefab, piece.Position.U(), piece.Rotation.U(), out top, out ground);
                        }
                        // The top is logged signed relative to the ground; e.g. a top at 2.5 with
                        // ground at 3.0 reads -0.50.
                        Log.Info($"{Citizen.CitizenName}: {piece.Prefab} #{piece.Index} fell {Time.time - watched.PlacedAt:0.0} s after placing " +
                                 $"(expected support {watched.Support:0}, game said {(float.IsNaN(watched.GameSupport) ? "-" : watched.GameSupport.ToString("0"))} after 1 s; " +
                                 $"its top {top - ground:+0.00;-0.00} m from the ground)");
                        Record(piece, BuildOutcome.Fell, watched.Support);
                        _cursor?.Restart();
                    }
                }
            }
        }

        /// <summary>
        /// With no work: carried leftovers go into the hut's storage; with nothing carried,
        /// the builder spends free time by the hut.
        /// </summary>
        private void Idle(float dt)
        {
            Citizen.Status = "$vc_status_no_work";
            // Without a hut the builder just idles.
            if (_hut == null)
            {
                Ai.Idle();
                return;
            }
            if (Citizen.Carry.Total == 0)
            {
                // With nothing carried, free time is spent around the hut.
                Ai.FreeTime(_hut.transform.position);
                return;
            }

            Citizen.Status = "$vc_status_delivering";
            if (!Reach(_hut.transform))
            {
                return;
            }
            Ai.Idle();
            // Deposits are tried every 5 s, not every frame.
            _recheckTimer -= dt;
            if (_recheckTimer > 0f)
            {
                return;
            }
            _recheckTimer = 5f;
            int before = Citizen.Carry.Total;
            // A Busy store leaves the timer at 5 s, so the next try waits the full span without
            // saving the carry.
            if (_hut.Storage.TryDeposit(Citizen.Carry, null, null) == StorageModule.DepositResult.Busy)
            {
                return;
            }
            // The carry is saved after any other result, and the drop in the total says how many
            // items went in.
            Citizen.SaveCarry();
            if (Citizen.Carry.Total != before)
            {
                Log.Info($"{Citizen.CitizenName} put {before - Citizen.Carry.Total} leftover items in their hut (still carrying {Citizen.Carry.Total})");
            }
        }

        /// <summary>
        /// Status text for an order: which kind of work this is, on which hut, how far along.
        /// </summary>
        private string BuildingStatus(BuildOrderRecord order)
        {
            // Remove orders show the pieces left; build and repair orders show done out of total.
            return order.Kind != OrderKind.Remove
                       ? $"{(order.Kind == OrderKind.Repair ? "$vc_status_repairing" : "$vc_status_building")} {_site.Building.Type?.NameToken} " +
                         $"({order.DoneCount}/{order.Total})"
                       : $"$vc_status_taking_down_hut {_site.Building.Type?.NameToken} ({order.TakeAwayLeft} $vc_pieces_left)";
        }

        /// <summary>
        /// The display name from the prefab's Piece component, falling back to the prefab name.
        /// </summary>
        private static string PieceName(PlannedPiece piece)
        {
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            Piece component = prefab != null ? prefab.GetComponent<Piece>() : null;
            return component != null ? component.m_name : piece.Prefab;
        }

        private static string DescribeItems(Dictionary<string, int> items) => PiecePlacer.DescribeItems(items);

        /// <summary>
        /// Names the colony building that keeps the most of a missing material, and whether
        /// it holds it for its own order. Recomputed every few seconds, not every frame.
        /// </summary>
        private string KeptNote(string needs, Dictionary<string, int> missing, float dt)
        {
            // The note is reused while the needs text is unchanged and under 5 s old; a changed
            // needs text recomputes it at once.
            _keptNoteTimer -= dt;
            if (needs == _keptNoteFor && _keptNoteTimer > 0f)
            {
                return _keptNote;
            }
            _keptNoteFor = needs;
            _keptNoteTimer = 5f;
            _keptNote = "";
            // Materials go in name order and the first one some store keeps names the note, so the
            // result is stable between recomputes.
            foreach (string material in missing.Keys.OrderBy(k => k))
            {
                // Every other colony store that holds the material counts.
                List<KeptChest> others = new List<KeptChest>();
                foreach (StorageModule chest in ColonyStores())
                {
                    // Null stores and the builder's own store are skipped.
                    if (chest == null || chest == OwnStore)
                    {
                        continue;
                    }
                    int kept = chest.Contents().TryGetValue(material, out int count) ? count : 0;
                    if (kept <= 0)
                    {
                        continue;
                    }
                    // For SiteStore spareHeld is 0; for other stores it is Spare with the third
                    // argument true minus Spare with it false, e.g. 10 against 4 gives 6.
                    bool open = chest == SiteStore;
                    int spareRoom = chest.Spare(material, false, open);
                    int spareHeld = open ? 0 : chest.Spare(material, false, true) - spareRoom;
                    others.Add(new KeptChest(chest.GetComponent<ColonyBuilding>()?.Type?.NameToken, kept, spareRoom, spareHeld));
                }
                // StockRules.MostKept picks among the stores; a pick without a building name gives
                // no note, and the next material is tried.
                KeptChest? best = StockRules.MostKept(others);
                if (best != null && !string.IsNullOrEmpty(best.Value.Building))
                {
                    string inWhich = best.Value.Building;
                    // The item's display name comes from the game's object database, falling back
                    // to the raw material name.
                    string item = ObjectDB.instance?.GetItemPrefab(material)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? material;
                    _keptNote = best.Value.ForItsOrder
                                    ? $" ($vc_needs_more {item} $vc_needs_held_in {inWhich} $vc_needs_for_its_order)"
                                    : $" ($vc_needs_more {item} $vc_needs_kept_in {inWhich})";
                    break;
                }
            }
            return _keptNote;
        }

        /// <summary>Reports the missing-materials list to the site once, until it changes.</summary>
        private void ReportNeeds(string needs)
        {
            // Repeats of the same list are dropped; with no site nothing is remembered either.
            if (needs == _reportedNeeds || _site == null)
            {
                return;
            }
            _reportedNeeds = needs;
            _site.ReportNeeds(needs);
        }

        /// <summary>Says what the hut needs, once to every player within earshot.</summary>
        private void Tell(string needs)
        {
            // The needs text and _told go to NearTells with TellPlayerRange as the radius around
            // the builder.
            NearTells.ToPlayersNear(Citizen.transform.position, TellPlayerRange, _told,
                                    needs, MessageHud.MessageType.TopLeft, "vc_tip_needs",
                                    TellWords.Format("$vc_builder_needs_msg", Citizen.CitizenName, needs));
        }

        /// <summary>
        /// Counts an outcome and logs it when the tally says to, with summary lines now and then.
        /// </summary>
        /// <param name="piece">The piece this is about.</param>
        /// <param name="outcome">What happened to it.</param>
        /// <param name="support">The support the planner expected (for the detail lines).</param>
        private void Record(PlannedPiece piece, BuildOutcome outcome, float support)
        {
            // _tally.Record decides per outcome whether this gets a detail line, a summary line or
            // nothing.
            switch (_tally.Record(outcome))
            {
                case SwingLogKind.Detail:
                    Log.Info($"{Citizen.CitizenName} {(outcome == BuildOutcome.Placed ? "placed" : "saw fall")} {piece.Prefab} #{piece.Index} " +
                             $"at {piece.Position} (expected support {support:0})");
                    break;
                case SwingLogKind.Summary:
                    Log.Info($"{Citizen.CitizenName}: {_tally.Placed} pieces placed, {_tally.Fell} fell");
                    break;
            }
        }
    }
}
