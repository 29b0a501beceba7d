/*
 * Handles how settlers move and where they are placed: walking in to the Town Hall on arrival,
 * stepping out of doorways, choosing free spots to stand on, and walking legs towards a point with
 * unsticking. Arrival runs through WalkIn each update until the settler reaches the hall or the
 * walk times out; PlaceByHall then uses FreeSpotNear and PlaceAt. Walking runs through WalkLeg,
 * which goes straight while LegClear allows it and otherwise hands over to PathTo, where hops and
 * sidesteps are tried. MakeWayFromDoorway and PlaceAt both end free time, wake a lying settler and
 * interrupt breakfast before they move anyone. The hop and sidestep counters that PathTo raises
 * are reported by Troubles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
namespace VikingColonies.AI {
  public partial class CitizenAI : BaseAI {
    // Steps a settler out of a doorway so someone waiting can use the door: the first spot off the door's
    // front that is free, clear of the fires and can be walked to.
    internal bool MakeWayFromDoorway(Door door, int waiterSide, string waiter) {
      // OwnZdo is null unless this peer owns the settler, so only the owner ever moves them out of
      // a doorway.
      if (OwnZdo() == null || door == null || Time.time < _pausedForTestUntil) return false;
      var me = transform.position;
      var doorAt = CoreVectors.V(door.transform.position);
      var doorFacing = CoreVectors.V(door.transform.forward);
      // Which side of the door the settler stands on; MakeWaySpots gets both this side and the
      // waiter's side to build its candidates.
      int mySide = DoorRules.SideOf(doorAt, doorFacing, CoreVectors.V(me));
      var fires = StandWorld.Fires(_citizen.ColonyId);
      // Candidates are tried in the order MakeWaySpots gives them, and the first one that passes
      // every check is taken.
      foreach (var candidate in DoorRules.MakeWaySpots(doorAt, doorFacing, mySide, waiterSide)) {
        var spot = DoorUser.Grounded(door, candidate);
        // The checks are joined with ||, so the path query in CanWalkTo runs only for spots that
        // already fit a body and are clear of the fires.
        if (!StandsFree(spot) || !StandPlace.ClearOfFires(spot.x, spot.z, fires, StepReach) || !CanWalkTo(spot)) continue;
        // Routines that would pull the settler elsewhere are stopped before the walk is set up, in
        // the same way PlaceAt does it.
        _freeTime.End();
        if (_lying) GetUp();
        if (_breakfast.Running) _breakfast.Interrupt();
        _doorwayAwayTo = spot;
        _doorwayAwayUntil = Time.time + 15f;                 // the walk to it, this long at most
        _makingWay = true;
        // The walk is aimed at a new goal, so the old path is dropped here, as it is after every
        // hop, sidestep or placement.
        ForgetPath();
        Log.Info($"{_citizen.CitizenName} makes way out of the {DoorUser.Describe(door)}'s doorway for {waiter}: from {At(me)} to {At(spot)}.");
        return true;
      }
      // Reached only when no candidate passes, and then nothing about the settler is changed.
      Log.Info($"{_citizen.CitizenName} would make way out of the {DoorUser.Describe(door)}'s doorway for {waiter}, but there's no free spot they can walk to; they stay at {At(me)}.");
      return false;
    }

    /// <summary>
    /// Asks IndoorRules.Spot with two tests: a strict one, HutTakes, and a looser one that only
    /// keeps the spot IndoorStopDistance from any fire. Every check uses the given floor height
    /// rather than the chest's own height. The result is tested again with HutTakes only to choose
    /// the log line: a returned spot that fails it is logged as the fallback.
    /// </summary>
    internal static GroundPoint? ShelterSpot(GroundPoint chest, GroundPoint door, GroundPoint inward,
                                             string settlerId, float floor, string colony) {
      var chestAt = new Vector3(chest.X, floor, chest.Z);
      var fires = StandWorld.Fires(colony);
      var shelter = IndoorRules.Spot(chest, door, inward, settlerId,
        p => HutTakes(new Vector3(p.X, floor, p.Z), chestAt, fires),
        p => StandPlace.ClearOfFires(p.X, p.Z, fires, IndoorStopDistance));
      if (shelter == null) Log.Info($"No shelter spot clear of the fires by the chest at ({chest.X:0.0}, {chest.Z:0.0}): they stop inside the walls");
      else if (!HutTakes(new Vector3(shelter.Value.X, floor, shelter.Value.Z), chestAt, fires)) Log.Info($"No shelter spot clear of the walls and furniture round the chest at ({chest.X:0.0}, {chest.Z:0.0}): the one as before");
      return shelter;
    }

    // Whether a spot inside a hut would take a settler, ranked the same way as every other spot they stand on.
    internal static bool HutTakes(Vector3 spot, Vector3 chest, List<FireRing> fires)
      => StandPlace.Rank(IndoorRules.ShelterAsk(CoreVectors.V(chest), CoreVectors.V(spot), fires), StandWorld.NoWays).Found;

    // Whether a standing body fits on the spot: a capsule from the feet up to head height, clear of pieces,
    // furniture and other bodies.
    static bool StandsFree(Vector3 spot) {
      // The mask is built on first use and then kept, with zero meaning it is not built yet.
      if (s_standMask == 0) s_standMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "vehicle");
      // The capsule's sphere centres sit 0.5 m and 1.6 m above the spot and its radius is 0.4 m,
      // so it covers 0.1 m to 2.0 m up. Starting 0.1 m up keeps the floor under the spot from
      // counting as in the way, and trigger colliders never block.
      return !Physics.CheckCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * 1.6f, 0.4f, s_standMask,
                                   QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Called on every update of free time. With the setting off, any wander under way is ended and
    /// the settler walks back to the anchor and idles once within 4 m. With the setting on, the
    /// routine ticks around the anchor.
    /// </summary>
    public void FreeTime(Vector3 anchor) {
      _freeTimeAsked = true;
      if (!ColonyConfig.FreeTime.Value) {                                  // the player turned it off
        if (_freeTime.Active) _freeTime.End();
        if (GoTo(anchor, 4f, false)) { Idle(); }                           // at home: just stand and wait
        return;
      }
      _freeTime.Tick(anchor);
    }
    /// <summary>
    /// True only when both evening settings are on, the day is in its evening phase, the settler
    /// has a colony and that colony has at least one usable refuge. EveningStartedForThem has the
    /// last word.
    /// </summary>
    bool Evening() {
      if (EnvMan.instance == null || !ColonyConfig.EveningGathering.Value
          || !ColonyConfig.SettlersGoIndoorsAtNight.Value) return false;
      var day = EnvMan.instance.GetDayFraction();
      // Outside the evening the mark is set back to -1, so nothing from one evening carries into
      // the next.
      if (TheDay.Phase(day, EnvMan.IsNight()) != DayPhase.Evening) { _eveningSeenAt = -1f; return false; }
      var rec = _citizen.Record;
      if (!rec.HasColony) return false;
      // With no usable refuge to go to, the evening does not change this settler's routine.
      if (Refuges.For(rec.ColonyId).Exists(h => h.Usable)) return EveningStartedForThem(day);
      return false;
    }

    // Works out this settler's mood now, for the tests.
    internal void WorkOutMoodForTest() { Citizens.MoodTracker.WorkOut(_citizen); }

    /// <summary>
    /// Runs on each update while a settler is arriving. The walk timer advances, the arriving
    /// status and origin are shown, and the settler walks towards the hall until within 4 m.
    /// Example: with no hall and no stored colony position, hall is null, so the early return is
    /// skipped. PlaceByHall then finds no centre and moves no one, and the settler settles where
    /// they stand.
    /// </summary>
    void WalkIn(CitizenRecord r, float dt) {
      _walkIn.Walk(dt);
      _citizen.Status = "$vc_status_arriving";             // still coming in, not settled yet
      ShowOrigin(r);
      var hall = TownHallSpot();
      bool there = hall.HasValue && GoTo(hall.Value, 4f, false);
      // The settler keeps walking only while there is a hall to walk to and the timer has not run
      // out.
      if (!there && !_walkIn.TimedOut && hall.HasValue) return;   // more walking, if there's time left
      if (!there) {                                        // no time left
        Log.Info($"{r.Name} didn't get to the Town Hall in {180f:0} s of walking; they are placed there.");
        PlaceByHall();
      }
      // Settling happens whether they walked in or were placed, and the arriving mark is cleared
      // before the origin text is taken down.
      Idle();
      _citizen.MarkArriving(false);                        // settled at the Town Hall: now about the colony's own business
      ClearOrigin(r);
      _citizen.GetComponent<Citizens.SettlerPose>()?.Gesture("emote_wave");   // waves, and carries on
      Log.Info($"{r.Name} has arrived at the Town Hall.");
    }

    // Stands a settler who has run out of walking time by the Town Hall: a free spot round it with no player
    // close by, or any free spot round it if there is none.
    void PlaceByHall() {
      // The first pass turns down spots with a player within LegReach; the second takes them
      // anyway. notHere counts the settler's own spot as taken, so they never land where they
      // already stand.
      var centre = TownHallSpot();
      var spot = centre == null ? null : FreeSpotNear(centre.Value, false, notHere: true) ?? FreeSpotNear(centre.Value, true, notHere: true);
      // With no spot in either pass the settler stays put, and WalkIn still marks them arrived.
      if (spot == null) return;
      var at = PlaceAt(spot.Value);
      // The stuck tracking is told the new position, so being placed there does not count as
      // standing still on a walk.
      _trapped.Arrived(at.x, at.z);
    }

    /// <summary>
    /// Writes only on the owning peer, and only when the text has changed, so the same value is not
    /// set again on every update.
    /// </summary>
    void ShowOrigin(CitizenRecord r) {                     // so a stranger can see where it has come from
      var zdo = OwnZdo();
      var words = LeftBehind.ArrivingWords(r);
      if (zdo != null && zdo.GetString("vc_doing", "") != words) zdo.Set("vc_doing", words);
    }
    /// <summary>
    /// The walk timer is reset before anything else, so it starts over even when the settler is not
    /// owned here.
    /// </summary>
    void ClearOrigin(CitizenRecord r) {
      _walkIn.Reset();                               // arrived (or placed there), the walk timer starts over
      var zdo = OwnZdo();
      var doing = zdo != null ? zdo.GetString("vc_doing", "") : "";
      if (zdo != null && doing.Length > 0) {
        // Only the arrival lines are cleared, the status is what replaces them.
        if (doing == r.Origin || doing == "$vc_from_old_camp") zdo.Set("vc_doing", "");
      }
    }

    ZDO OwnZdo() {
      var view = GetComponent<ZNetView>();
      // Null unless the view exists, is valid and is owned by this peer. Every caller that writes
      // through it therefore writes only as owner.
      return view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
    }
    // The free-time wander in hand.
    internal FreeTimeRoutine FreeTimeState => _freeTime;

    // Indoors, not walking about.
    internal bool IndoorsNow => _indoors != IndoorReason.None;

    // Puts a settler on a spot without walking them there. The height a fall is measured from is set to the
    // spot too, or the drop counts as a fall at landing.
    Vector3 PlaceAt(Vector3 spot) {
      _freeTime.End();                                       // no wandering on from the old place
      if (_lying) GetUp();                                   // they are meant standing there
      if (_breakfast.Running) _breakfast.Interrupt();        // the morning routine with them
      _makeWayUntil = 0f; _doorwayAwayUntil = 0f;            // no half-finished walk out of a doorway
      _doors.Reset();                                        // not caught with a door
      // The settler is put down 0.1 m above the spot, and this raised point is both where the fall
      // height is set and what is returned.
      var at = spot + Vector3.up * 0.1f;
      transform.position = at;
      var body = GetComponent<Rigidbody>();                  // move the physics body, or it is pulled back next step
      if (body != null) { body.position = at; body.linearVelocity = Vector3.zero; }
      s_maxAirAltitude(_citizen.Body) = at.y;
      // Any walk in progress is dropped and stopped, so the settler does not set off towards the
      // old goal from the new place.
      ForgetPath();
      StopMoving();
      return at;
    }
    /// <summary>
    /// The Town Hall building's position comes first. Otherwise the colony position stored on the
    /// record is used, but only when it holds exactly three numbers. With neither, the result is
    /// null.
    /// </summary>
    Vector3? TownHallSpot() {
      var hall = ColonyBuilding.FindTownHall(_citizen.ColonyId);
      var pos = _citizen.Record.ColonyPos;
      if (hall != null) return hall.transform.position;
      if (pos != null && pos.Length == 3) return new Vector3(pos[0], pos[1], pos[2]);
      return null;
    }

    // Where there is room to stand for one more settler: the spots in rings round the centre, the best free
    // of bodies and fires, or failing that one that is only open. `anyway` takes a spot even with a player
    // close to it; `skip` refuses a spot in advance; `walk` wants a way to it from here; `notHere` counts
    // this settler's own spot as taken.
    Vector3? FreeSpotNear(Vector3 centre, bool anyway, System.Func<Vector3, bool> skip = null,
                          bool walk = false, bool notHere = true) {
      // Spots are judged against the ground height under the centre and may sit at most 2 m off
      // it. Without ZoneSystem, the centre's own height is used instead.
      var ask = new StandAsk {
        Anchor = CoreVectors.V(centre),
        BandY = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(centre) : centre.y,
        MaxHeightOff = 2f, FloorGap = 0.3f,
        Candidates = StandPlace.Rings(CoreVectors.V(centre), s_freeSpotRings, 8),
        Fires = StandWorld.Fires(_citizen.ColonyId),
        Others = notHere ? BodiesAndMe() : StandWorld.Bodies(_citizen, true),
        OthersGap = FreeSpotBodyGap,
        Doors = StandWorld.Doors(),
        Own = at => (anyway || NearestPlayer(CoreVectors.U(at)) > LegReach)
                    && (skip == null || !skip(CoreVectors.U(at))),
        WayFrom = walk ? CoreVectors.V(transform.position) : (Vec3?)null,
        WayChecks = 4,
      };
      var found = StandPlace.Rank(ask, Stand);
      // A spot that passes every check is preferred; failing that, one that is only open is
      // returned. When there is neither, the tally of refusals is kept for logging and null is
      // returned.
      if (found.Found) return CoreVectors.U(found.Spot);
      if (found.Open) return CoreVectors.U(found.OpenSpot);
      _noSpotWhy = found.Tally();                       // what refused each check
      return null;
    }

    // Every other body's spot and this settler's own.
    List<Vec3> BodiesAndMe() {
      var bodies = StandWorld.Bodies(_citizen, true);
      bodies.Add(CoreVectors.V(transform.position));
      return bodies;
    }

    // What the placement asks of the world, made once.
    internal StandWorld Stand => _stand ?? (_stand = new StandWorld(this));
    // The colony's fires' rings.
    List<FireRing> FireRings() { return StandWorld.Fires(_citizen.ColonyId); }

    // What has gone wrong with one settler, as a list for the log. Empty when nothing has.
    internal string Troubles() {
      // Count adds an entry only for a nonzero number and picks singular or plural. Example: one
      // hop gives "1 hop", three sidesteps give "3 steps aside". Only one stuck line is added:
      // time spent walking wins over time spent wanting to move.
      var parts = new List<string>();
      void Count(int n, string one, string many) { if (n > 0) parts.Add($"{n} {(n == 1 ? one : many)}"); }
      Count(_errorsSeen, "error", "errors");
      Count(_rescuesHere, "rescue", "rescues");
      Count(RefugesGivenUp, "refuge given up", "refuges given up");
      Count(_hops, "hop", "hops");
      Count(_sidesteps, "step aside", "steps aside");
      if (_trapped.WalkedFor >= StuckReportSeconds) parts.Add($"walking {_trapped.WalkedFor:0} s without getting anywhere");
      else if (_trapped.WantedFor >= StuckReportSeconds) parts.Add($"wanting to be elsewhere {_trapped.WantedFor:0} s without getting anywhere");
      return string.Join(", ", parts);
    }
    static string At(Vector3 p) { return $"({p.x:0.0}, {p.y:0.0}, {p.z:0.0})"; }

    // Whether there is ground to step onto a pace in the given direction: no drop of more than 0.6 m and
    // nothing under water.
    static bool SafeStep(Vector3 me, Vector3 direction) {
      // A ray starts StepReach above the point one pace ahead and looks down 3 m for ground.
      // Missing it, finding a drop of more than 0.6 m below the feet, or finding ground below the
      // water level all make the step unsafe.
      if (s_wallMask == 0) s_wallMask = LayerMask.GetMask("piece");
      var ahead = me + direction * StepReach;
      var mask = s_wallMask | LayerMask.GetMask("terrain", "Default", "static_solid");
      return Physics.Raycast(ahead + Vector3.up * StepReach, Vector3.down,
                             out var hit, 3f, mask, QueryTriggerInteraction.Ignore)
             && hit.point.y > me.y - 0.6f && hit.point.y >= ZoneSystem.instance.m_waterLevel;
    }

    void LogMovementSettings() {
      // Logged once for each AI instance; the flag stays set from then on.
      if (_movementLogged) return;
      _movementLogged = true;
      var human = _citizen.Body;
      var body = GetComponent<Rigidbody>();
      var net = GetComponent<ZNetView>();
      Log.Info(
        $"{_citizen.CitizenName} movement: walk {human.m_walkSpeed}, jog {human.m_speed}, sprint {human.m_runSpeed}, " +
        $"turn {human.m_turnSpeed}/{human.m_runTurnSpeed}, turn-while-walking {m_moveMinAngle} deg, " +
        $"interpolation {(body != null ? body.interpolation.ToString() : "none")}, " +
        $"network {(net != null ? net.m_type + (net.m_distant ? " distant" : "") : "none")}, {_citizen.DescribeBody()}");
    }

    // One update of walking towards a point, with the same unsticking as GoTo, for the follow routine
    // which re-aims at a settler who keeps walking.
    internal bool WalkTowards(Vector3 point, float stopDistance) {
      // Uses the settler's current running state.
      return PathTo(point, stopDistance, _running);
    }

    // Walking with no unsticking, just the game's own steering.
    internal bool WalkPlain(Vector3 point, float stopDistance) { return MoveTo(_dt, point, stopDistance, false); }

    /// <summary>
    /// True only when MoveTo reports arrival. A hop or a sidestep always returns false, so callers
    /// keep calling until the goal is reached.
    /// </summary>
    bool PathTo(Vector3 point, float stopDistance, bool run) {
      var before = transform.position;
      // For 0.5 s after a sidestep starts, the settler only pushes sideways and the path and stuck
      // checks are skipped.
      if (Time.time < _sidestepUntil) {                                    // still sidestepping from last time
        MoveTowards(_sidestep, false);
        return false;
      }
      if (MoveTo(_dt, point, stopDistance, run)) return true;
      // The unstuck check gets the position from before this update's move, plus the distance left
      // to the goal, and picks a hop, a sidestep or nothing.
      switch (_unstuck.Check(before.x, before.z, Time.time, Utils.DistanceXZ(before, point))) {
        case UnstuckMove.Hop:
          _hops++;
          Log.Info($"{_citizen.CitizenName} hasn't moved for 3 s on the way to " +
                   $"({point.x:0.0}, {point.z:0.0}): they hop " +
                   $"(at ({before.x:0.0}, {before.y:0.0}, {before.z:0.0}))");
          _citizen.Body.Jump(false);
          ForgetPath();
          break;
        case UnstuckMove.Sidestep:
          var ahead = point - before; ahead.y = 0f;
          // The cross product of up with the flat heading points to the heading's right. Example:
          // walking towards +z gives +x, which the log calls right. If the goal is within 0.1 m,
          // the body's facing is used instead.
          var sideways = Vector3.Cross(Vector3.up, ahead.sqrMagnitude > 0.01f ? ahead.normalized : transform.forward);
          // The preferred side is tried first, then the other one. If neither has safe ground, no
          // sidestep is made this time.
          int side = SafeStep(before, sideways * _unstuck.Side) ? _unstuck.Side
                   : SafeStep(before, -sideways * _unstuck.Side) ? -_unstuck.Side : 0;
          if (side != 0) {
            _sidesteps++;
            _sidestep = sideways * side;
            _sidestepUntil = Time.time + 0.5f;
            ForgetPath();
            Log.Info($"{_citizen.CitizenName} still hasn't moved on the way to " +
                     $"({point.x:0.0}, {point.z:0.0}): they step to the " +
                     $"{(side > 0 ? "right" : "left")} " +
                     $"(at ({before.x:0.0}, {before.y:0.0}, {before.z:0.0}); {WhatsAround(before)})");
            MoveTowards(_sidestep, false);
          }
          break;
      }
      return false;
    }

    // What a body finds within touching: the objects making up the wall or furniture in its way, and where the
    // game's own way runs.
    string WhatsAround(Vector3 me) {
      // Overlapping colliders fill the static s_around buffer, so at most its length is looked at.
      // The settler's own colliders are skipped by comparing roots.
      var rings = UnityEngine.Physics.OverlapCapsuleNonAlloc(
        me + UnityEngine.Vector3.up * 0.7f, me + UnityEngine.Vector3.up * StepReach, 0.65f, s_around,
        UnityEngine.LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "terrain",
                                      "vehicle", "character", "character_net"),
        UnityEngine.QueryTriggerInteraction.Ignore);
      // A sorted set collapses several colliders on one object into one entry and keeps the log
      // line in a stable order.
      var seen = new SortedSet<string>();
      for (int i = 0; i < rings; i++) {
        var col = s_around[i];
        if (col == null || col.transform.root == transform.root) continue;
        var r = col.transform.root.position;
        seen.Add($"{Utils.GetPrefabName(col.transform.root.gameObject)} at ({r.x:0.0}, {r.y:0.0}, {r.z:0.0})");
      }
      var path = s_path(this);
      var way = path != null && path.Count > 0 ? $"path {path.Count} corners, next ({path[0].x:0.0}, {path[0].y:0.0}, {path[0].z:0.0})" : "no path";
      return "touching " + (seen.Count > 0 ? string.Join(", ", seen) : "nothing") + "; " + way;
    }

    // A jump on the spot.
    internal void Hop() { _citizen.Body.Jump(false); }

    // The way the game is walking towards, where the body would notice the path turning past this instant.
    internal Vector3 WayHeading() {
      // The game's current path corners are converted and passed on; with no path, null is passed
      // along with the body's facing.
      var path = s_path(this);
      return CoreVectors.U(DoorRules.WayHeading(CoreVectors.V(transform.position),
        path != null ? path.ConvertAll(CoreVectors.V) : null, CoreVectors.V(transform.forward)));
    }

    // Starts a new leg: straight walking allowed again and the way ahead checked afresh.
    internal void NewLegs() {
      // Clearing _legClearUntil makes the next LegClear call check the way again instead of giving
      // the cached answer.
      _legsOff = false;
      _legWatch.Start();
      _legClearUntil = 0f;
      _legWasStraight = false;
    }

    // The last step onto a spot: done once close enough for the time given, otherwise walked as a leg.
    internal bool StepOnto(Vector3 spot, float seconds) {
      // Once MoveRules.LastStepDone accepts the distance for the given time, no further step is
      // taken; otherwise a leg is walked that stops within 0.25 m.
      return MoveRules.LastStepDone(Utils.DistanceXZ(transform.position, spot), seconds) || WalkLeg(spot, 0.25f);
    }

    // One gentle step towards the spot, turning to face `face`.
    internal void StepFacing(Vector3 spot, Vector3 face) {
      var walk = spot - transform.position;
      walk.y = 0f;
      // The settler turns towards face even when there is no walking left to do.
      LookAt(face);
      if (_citizen.Body == null || walk.sqrMagnitude < 0.0001f) return;
      _citizen.Body.SetRun(false);
      // Walking speed is set to 0.4 of full, so the settler creeps onto the spot.
      _citizen.Body.SetMoveDir(walk.normalized * 0.4f);
    }

    // Whether the body can step straight onto a spot close by: within a pace, not too steep, not into or past
    // a fire, and nothing in the way of a body walking there.
    internal bool StepClear(Vector3 spot) {
      var me = transform.position;
      var walk = spot - me; walk.y = 0f;
      float span = walk.magnitude;
      // Spots within 0.05 m count as reached and clear without any further checks.
      if (span < 0.05f) return true;
      // The height allowed grows with distance. Example: a spot 1 m away may be up to 0.8 m higher
      // or lower, and one 0.2 m away only 0.4 m.
      if (span > StepReach || Mathf.Abs(spot.y - me.y) > 0.3f + 0.5f * span) return false;
      if (EffectArea.IsPointInsideArea(spot, EffectArea.Type.Burning, 1f) != null) return false;
      foreach (var place in VikingColonies.Colony.ColonyPlaces.Fires(_citizen.ColonyId)) {
        if (place == null || !place.Valid) continue;
        var ring = new FireRing(place.Position.x, place.Position.z, place.Radius);
        if (HutWay.PassesFire(CoreVectors.V(me), CoreVectors.V(spot), new List<FireRing> { ring })) return false;
      }
      // Walls and furniture in the way of the walk.
      if (s_legMask == 0) s_legMask = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small", "vehicle", "pathblocker");
      var from = me + Vector3.up * 0.75f;
      var to = me + Vector3.up * 1.45f;
      // The body's capsule, from 0.75 m to 1.45 m up with LegRadius, is swept the full horizontal
      // distance towards the spot.
      return !Physics.CapsuleCast(from, to, LegRadius, walk / span, span, s_legMask,
        QueryTriggerInteraction.Ignore);
    }

    // One pace of the leg: the body's own walking straight towards the point while the way ahead is clear, the
    // game's own pathing once it is not or the straight walk got stuck. True once the body is there.
    // `LastLegByGame` says which of the two is carrying the leg.
    internal bool WalkLeg(Vector3 aim, float stopDistance) {
      var me = transform.position;
      // Within one update the second LegClear call gives back the cached answer, so both calls
      // agree.
      LastLegByGame = _legsOff || !LegClear(me, aim);
      if (!_legsOff && LegClear(me, aim)) {
        // On a clear straight way, being within stopDistance ends the leg and stops the body.
        if (Utils.DistanceXZ(me, aim) <= stopDistance) {
          StopMoving();
          return true;
        }
        // Straight walking goes on until _legWatch sees no progress. After that _legsOff stays set
        // until NewLegs is called.
        if (!_legWatch.Stuck(me.x, me.z, Time.time)) {
          var walk = aim - me;
          walk.y = 0f;
          MoveTowards(walk.normalized, _running);
          _legWasStraight = true;
          return false;
        }
        _legsOff = true;                                   // stuck on the straight way: the game's own way from here
        ForgetPath();
        Log.Info($"{_citizen.CitizenName} is stopped on the straight way to ({aim.x:0.0}, {aim.z:0.0}) at {At(me)}: the game's own way from here");
      }
      // Coming off straight walking, any path from before it is stale, so it is dropped once
      // before pathing takes over.
      if (_legWasStraight) {                               // coming off a straight walk, drop the old way
        _legWasStraight = false;
        ForgetPath();
      }
      return PathTo(aim, stopDistance, _running);
    }

    // Whether the straight way to the aim is clear, asked again at most every 0.3 s for the same aim.
    bool LegClear(Vector3 me, Vector3 aim) {
      // The cached answer is reused for 0.3 s while the aim moves less than 0.3 m. The settler's
      // own position is not part of that test.
      if (Time.time < _legClearUntil && Utils.DistanceXZ(aim, _legAim) < 0.3f) return _legClear;
      _legAim = aim;
      _legClearUntil = Time.time + 0.3f;
      // The list is reused and refilled with the colony's valid fires each time the way is checked
      // again.
      _legFires.Clear();
      foreach (var place in VikingColonies.Colony.ColonyPlaces.Fires(_citizen.ColonyId)) {
        if (place != null && place.Valid) _legFires.Add(new FireRing(place.Position.x, place.Position.z, place.Radius));
      }
      _legClear = StraightClear(me, aim, _legFires, out _legWhy);
      return _legClear;
    }

    // Whether a body can walk in a straight line to the aim: a short enough leg, both ends on the ground, no
    // fire passed, nothing in the way, and ground all along with no water, no high step and nothing burning.
    // `why` says what stopped it.
    static bool StraightClear(Vector3 me, Vector3 aim, List<FireRing> fires, out string why) {
      // The checks run from cheap to costly: length, both ends near the ground, fires, one capsule
      // sweep, then ground sampled along the way. The first check that fails sets why and returns
      // false.
      why = "";
      var walk = aim - me;
      walk.y = 0f;
      float span = walk.magnitude;
      if (span > LegReach || ZoneSystem.instance == null) {
        why = $"too long a leg ({span:0.0} m)";
        return false;
      }
      if (span < 0.05f) return true;
      // The feet may be at most 0.3 m off the ground and the aim at most 0.5 m.
      float feet = me.y - ZoneSystem.instance.GetGroundHeight(me);
      float spotOff = aim.y - ZoneSystem.instance.GetGroundHeight(aim);
      if (Mathf.Abs(feet) > 0.3f || Mathf.Abs(spotOff) > 0.5f) {
        why = $"off the ground (feet {feet:0.00} m, the spot {spotOff:0.00} m)";
        return false;
      }
      if (HutWay.PassesFire(CoreVectors.V(me), CoreVectors.V(aim), fires)) {
        why = "past a fire";
        return false;
      }
      var direction = walk / span;
      if (s_legMask == 0) s_legMask = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small", "vehicle", "pathblocker");
      var from = me + Vector3.up * 0.75f;
      var to = me + Vector3.up * 1.45f;
      if (Physics.CapsuleCast(from, to, LegRadius, direction, out var hit, span, s_legMask, QueryTriggerInteraction.Ignore)) {
        why = $"{(hit.collider != null ? hit.collider.transform.root.name : "something")} {hit.distance:0.0} m along";
        return false;
      }
      float water = ZoneSystem.instance.m_waterLevel;
      float last = ZoneSystem.instance.GetGroundHeight(me);
      // Ground is sampled every metre, and the last sample is clamped to the aim. Example: span
      // 2.5 gives samples at 1, 2 and 2.5 m. Each sample must be at least 0.5 m above water and
      // within 0.5 m of the one before, and none may be in a burning area.
      for (float along = 1f; along < span + 1f; along++) {
        var at = me + direction * Mathf.Min(along, span);
        float ground = ZoneSystem.instance.GetGroundHeight(at);
        if (ground < water + 0.5f || Mathf.Abs(ground - last) > 0.5f) {
          why = ground < water + 0.5f ? "water" : $"a step of {Mathf.Abs(ground - last):0.00} m";
          return false;
        }
        if (EffectArea.IsPointInsideArea(at, EffectArea.Type.Burning, 1f) != null) {
          why = "a burning area";
          return false;
        }
        last = ground;
      }
      return true;
    }

    // A step towards a point, walking.
    internal void StepTowards(Vector3 point) {
      var walk = point - transform.position;
      walk.y = 0f;
      // Nothing is done when the point is within 0.01 m on the flat.
      if (walk.sqrMagnitude > 0.0001f) MoveTowards(walk.normalized, false);
    }

    // Whether the game has a way from here to the point.
    internal bool CanWalkTo(Vector3 point) { return HavePath(point); }

    // Whether the game's own way from `from` ends within `within` of `point`.
    internal bool WayEndsAt(Vector3 from, Vector3 point, float within) {
      // The path is written into the shared s_wayCheck list, and only its last corner is compared,
      // on the flat, with the point.
      return Pathfinding.instance != null
          && Pathfinding.instance.GetPath(from, point, s_wayCheck, m_pathAgentType, true, true, false)
          && s_wayCheck.Count > 0 && Utils.DistanceXZ(s_wayCheck[s_wayCheck.Count - 1], point) <= within;
    }

    // Whether the game has a way from `from` to `to` at all.
    internal bool WayReaches(Vector3 from, Vector3 to) {
      return Pathfinding.instance != null && Pathfinding.instance.HavePath(from, to, m_pathAgentType);
    }

    internal bool UsingDoor => _doors.Busy;
    internal Vector3 WalkGoal => _goal;
    internal bool WalkArrived => _arrived;

    // How many walks have reached their goal, and the last goal reached.
    internal int Arrivals { get; private set; }
    internal Vector3 ArrivedGoal { get; private set; }
    /// <summary>
    /// The latch makes each walk count once, however many updates report arrival while it stays
    /// set.
    /// </summary>
    void NoteArrival() {
      if (_arrivalNoted) return;
      _arrivalNoted = true;
      Arrivals++;
      ArrivedGoal = _goal;
    }
  }
}
