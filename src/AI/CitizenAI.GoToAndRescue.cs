/*
 * Keeps a colony citizen moving and out of trouble: it picks a hut to shelter in during a raid,
 * drives each walk step toward a goal, and pulls the citizen out when stuck on a roof, burning in
 * place, boxed in or wedged inside a hut. Walking goes through GoTo, which works with the door
 * helper (_doors) for corners and door searches and with the trap watch (_trapped) to track how
 * long the citizen has tried to move. The rescues, recalls and MakeWay all find a free spot,
 * teleport there with PlaceAt, and then tell _trapped where the citizen now stands. ChooseRefuge
 * fills the _refuge* fields that the sheltering code reads afterwards, and RefugeLoads reads other
 * citizens' _refugeId and _inside to spread them over the huts.
 */
using System;
using System.Collections.Generic;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using UnityEngine;


namespace VikingColonies.AI
{
    public partial class CitizenAI : BaseAI
    {
        /// <summary>
        /// Picks a refuge hut, or none, and records where inside it to stand. An empty _refugeId
        /// afterwards means the citizen stays outside.
        /// </summary>
        void ChooseRefuge()
        {
            // Stamped before any early return, so the time of the last attempt is recorded even
            // when the earlier choice stays.
            _refugeChosenAt = Time.time;
            CitizenRecord r = _citizen.Record;
            List<Refuge> huts = Refuges.For(r.ColonyId);
            // A threat point is passed only during an Attack with a known threat position; for any
            // other reason the huts are judged without one.
            GroundPoint? threat = _indoors == IndoorReason.Attack && _hasThreatPos
                ? Ground(_threatPos) : (GroundPoint?)null;
            // The own hut counts as the hut if the citizen is bedded down there.
            string bed = r.HasHome ? ResidenceModule.LonghouseOf(r.Home)
                       : r.IsEmployed ? r.Workplace : "";
            // Only in an Attack, and not once we're standing in a hut.
            Chaser? chaser = _indoors == IndoorReason.Attack && !_inside && !_doors.AtTheDoor
                ? ChaserNow() : (Chaser?)null;
            // Returns an index into huts, or a negative value when no hut will do. The current
            // _refugeId is passed in, and huts that _badRefuges marks as blocked right now are
            // filtered out by the predicate.
            int pick = IndoorRules.ChooseRefuge(huts, bed, Ground(transform.position), threat,
                id => _badRefuges.IsBlocked(id, Time.time), _refugeId,
                // Off when a test opts out.
                SpreadOffForTest ? null : RefugeLoads(r.ColonyId, huts),
                // the enemy already on our heels
                chaser,
                StandsIn);
            string where = pick >= 0 ? huts[pick].Id : "";
            // True when the picked hut is the longhouse of the current home or of the home
            // remembered at the last choice. An empty pick is never far.
            bool far = where.Length > 0 && (where == ResidenceModule.LonghouseOf(r.Home)
                                         || where == ResidenceModule.LonghouseOf(_refugeHome));
            // When NightBed reports no new spot, the method returns before any _refuge* field is
            // touched, so the earlier choice stays in force.
            if (!NightBed.NewSpot(where == _refugeId, far, r.Home, r.HomePos, _refugeHome, _refugeHomeAt)) return;
            // Without the chaser a hut would have been open: tell why they run on.
            if (where.Length == 0 && chaser != null
                && IndoorRules.ChooseRefuge(huts, bed, Ground(transform.position), threat,
                    id => _badRefuges.IsBlocked(id, Time.time), null, null, null, null) >= 0)
            {
                Log.Info($"{_citizen.CitizenName} runs on past the huts: the {_strongOne.GetHoverName()} "
                       + $"{Utils.DistanceXZ(_strongOne.transform.position, transform.position):0.0} m off would reach them at the door "
                       + $"(it runs {chaser.Value.Speed:0.0} m/s, reaches {chaser.Value.Reach:0.0} m).");
            }
            // The home and a copy of its position are kept, so the next call can tell whether the
            // home has changed. Cloning keeps later writes to the record's array from altering
            // this copy.
            _refugeHome = r.Home ?? "";
            _refugeHomeAt = r.HomePos != null ? (float[])r.HomePos.Clone() : null;
            _refugeId = where;
            // A new choice starts over: the citizen counts as not yet inside, and the refuge timer
            // and inside check restart.
            _inside = false;
            _refuge.Restart(Time.time);
            _withinCheckAt = 0f;
            if (where.Length == 0) return;           // outside they go
            // When the building can't be found, the floor falls back to the citizen's own height.
            var hutB = ColonyBuilding.FindById(where);
            // Everything inside the hut stands at its floor height.
            float floor = hutB != null ? hutB.transform.position.y : transform.position.y;

            GroundPoint? free = ShelterSpot(huts[pick].Chest, huts[pick].Door, huts[pick].Inward, _citizen.Id, floor, r.ColonyId);
            // Set when no free shelter spot was found and the door fallback below is used.
            _refugeNoSpot = !free.HasValue;
            var fires = StandWorld.Fires(r.ColonyId);
            var chestAt = new Vector3(huts[pick].Chest.X, floor, huts[pick].Chest.Z);
            var shield = hutB != null ? hutB.GetComponent<ConstructionModule>() : null;
            // Fallback: a point along the way in from the door, at IndoorStopDistance, that must
            // be clear of the colony's fires and must have no wall between it and the chest at
            // floor height.
            GroundPoint mark = free ?? IndoorRules.WayIn(huts[pick].Door, huts[pick].Inward,
                IndoorStopDistance,
                p => StandPlace.ClearOfFires(p.X, p.Z, fires, IndoorStopDistance)
                     && !WallToChest(shield, new Vector3(p.X, floor, p.Z), chestAt));
            _refugeSpot = new Vector3(mark.X, floor, mark.Z);
            // In the own longhouse the citizen goes to their own sleeping spot.
            if (r.HasHome && where == ResidenceModule.LonghouseOf(r.Home)
                && r.HomePos != null)
            {
                // In the own longhouse the sleeping spot wins over any shelter spot, and a found
                // bed clears the no-spot flag. When there is no bed, the spot chosen above stays.
                Vector3? bedAt = ResidenceModule.SleepSpotOf(r.Home, this);
                if (bedAt.HasValue)
                {
                    _refugeSpot = new Vector3(bedAt.Value.x, floor, bedAt.Value.z);
                    _refugeNoSpot = false;
                }
            }
            _refugeChest = new Vector3(huts[pick].Chest.X, floor, huts[pick].Chest.Z);
            _refugeDoor = new Vector3(huts[pick].Door.X, floor, huts[pick].Door.Z);
            // Inward reversed and flattened to the ground plane, so it points out of the hut
            // through the door.
            _refugeOutward = new Vector3(-huts[pick].Inward.X, 0f, -huts[pick].Inward.Z);
            Log.Info($"{_citizen.CitizenName} goes into the {(hutB != null ? hutB.TypeId : "hut")} {where} ({_indoors}).");
        }

        // How many others of the colony already head for each hut, and how many of them are nearer its door.
        Func<string, RefugeLoad> RefugeLoads(string colonyId, List<Refuge> huts)
        {
            // Both tables stay null until the returned function is first called. They are then
            // filled once and reused for every hut asked about in the same ChooseRefuge call.
            Dictionary<string, int> taken = null;
            Dictionary<string, int> ahead = null;
            // The own position is taken when RefugeLoads is called, not when the function runs.
            Vector3 me = transform.position;
            return id =>
            {
                if (taken == null)
                {
                    taken = new Dictionary<string, int>();
                    ahead = new Dictionary<string, int>();
                    var doors = new Dictionary<string, GroundPoint>();
                    foreach (Refuge hut in huts)
                        doors[hut.Id] = hut.Door;
                    // Only other citizens of the same colony that this machine owns are counted,
                    // and only if their AI has a refuge. Example: two others head for hut A, one
                    // already inside and one 3 m from its door while we stand 5 m from it, giving
                    // taken 2 and ahead 1.
                    foreach (Citizen other in Citizen.All)
                    {
                        if (other == null || other == _citizen || !other.IsOwner || other.ColonyId != colonyId) continue;
                        CitizenAI ai = other.GetComponent<CitizenAI>();
                        if (ai == null || ai._refugeId.Length == 0) continue;
                        string hutId = ai._refugeId;
                        taken[hutId] = (taken.TryGetValue(hutId, out int count) ? count : 0) + 1;
                        // A tie in distance counts as ahead. Refuges missing from huts still add
                        // to taken but never to ahead, because their door is unknown.
                        if (!ai._inside && doors.TryGetValue(hutId, out GroundPoint door)
                            && ColonyRules.Distance(Ground(other.transform.position), door) <= ColonyRules.Distance(Ground(me), door))
                            ahead[hutId] = (ahead.TryGetValue(hutId, out int before) ? before : 0) + 1;
                    }
                }
                // Huts nobody heads for give (0, 0).
                return new RefugeLoad(taken.TryGetValue(id, out int t) ? t : 0, ahead.TryGetValue(id, out int a) ? a : 0);
            };
        }

        internal bool RaidAtHome => RaidAtColony();

        /// <summary>
        /// A citizen with a live GuardJob is on duty unless it still waits for room. Without one,
        /// only a record employed as "guard" is considered, and GuardDuty decides from job
        /// presence, the config switch, whether the tower exists and the error pause.
        /// </summary>
        bool OnGuardDuty()
        {
            if (_job is GuardJob guard)
                return !guard.WaitingForRoom
                    && GuardDuty.OnDuty(guard.Armed, ColonyConfig.GuardsEnabled.Value, guard.HurtNow());
            CitizenRecord r = _citizen.Record;
            return r.IsEmployed && r.Job == "guard"
                && GuardDuty.NeedsBrain(_job != null, true, ColonyConfig.GuardsEnabled.Value, TowerHere(), _errors.Paused(Time.time));
        }

        bool TowerHere()
        {
            ColonyBuilding tower = ColonyBuilding.FindById(_citizen.Record.Workplace);
            // Requires a workplace building that is still valid; a missing or invalid one counts
            // as no tower.
            return tower != null && tower.IsValid;
        }

        bool RaidAtColony()
        {
            // The test switch stands in for a raid wherever the citizen has a colony.
            if (RaidForTest) return _citizen.Record.HasColony;
            float[] colonyAt = _citizen.Record.ColonyPos;
            RandomEvent raid = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            // Needs a running random event and a three-part colony position. The raid centre and
            // the colony are compared on the ground plane, with the colony's height passed
            // separately.
            return raid != null && colonyAt != null && colonyAt.Length == 3
                && IndoorRules.RaidCovers(new GroundPoint(raid.m_pos.x, raid.m_pos.z), raid.m_eventRange,
                                          new GroundPoint(colonyAt[0], colonyAt[2]), colonyAt[1]);
        }

        /// <summary>
        /// Drops the height, keeping x and z.
        /// </summary>
        static GroundPoint Ground(Vector3 v) => new GroundPoint(v.x, v.z);

        static GroundPoint? GroundOf(float[] p)
        {
            // A null or wrong-length array gives no point instead of throwing.
            if (p == null || p.Length != 3) return null;
            return new GroundPoint(p[0], p[2]);
        }

        static bool AreaLoaded(float[] pos)
        {
            // False for a malformed position or before the scene exists. Only then is the area's
            // readiness asked.
            return pos != null && pos.Length == 3 && ZNetScene.instance != null
                && ZNetScene.instance.IsAreaReady(Citizen.ToVector3(pos));
        }

        /// <summary>
        /// Takes one movement step toward point and returns true only once the citizen counts as
        /// arrived. It is meant to be called repeatedly, and each call may hand control to the door
        /// helper instead of walking.
        /// </summary>
        public bool GoTo(Vector3 point, float stopDistance, bool hurry = false)
        {
            LastWalkAt = Time.time;
            // A target within 1 m of the current goal keeps the goal, so small moves of the target
            // don't reset arrival state or the way-check timer. The first way check is offset by 0
            // to 0.5 s, keyed to the citizen's name, to stagger citizens.
            if (!_hasGoal || Utils.DistanceXZ(point, _goal) > 1f)
            {
                _goal = point;
                _hasGoal = true;
                _arrived = false;
                _arrivalNoted = false;
                _wayCheckAt = Time.time + ModRandom.Range("jitter", _citizen != null ? _citizen.CitizenName : "", 0f, 0.5f);
            }
            float stop = MoveRules.StopDistance(stopDistance);
            float dist = Utils.DistanceXZ(transform.position, point);
            // Only goals more than 4 m away count as wanting to be elsewhere.
            if (dist > 4f)
                _trapped.Wanting(transform.position.x, transform.position.z, Time.time);
            // While the door helper is passing a door on the way to this point, it owns the
            // movement and the step reports not arrived.
            if (_doors.Passing(point))
            {
                _arrived = false;
                return false;
            }
            // The wall check runs only on the step that first comes within stop distance, so a
            // goal that is close but behind a wall is not taken as reached.
            bool walled = !_arrived && MoveRules.Arrived(false, dist, stop) && WallBetweenForReach(point);
            _arrived = MoveRules.InReach(_arrived, dist, stop, walled);
            if (_arrived)
            {
                StopMoving();
                _trapped.Arrived(transform.position.x, transform.position.z);
                _doors.Arrived();
                NoteArrival();
                return true;
            }
            _running = MoveRules.ShouldRun(_running, dist, hurry);
            // The door helper may return an intermediate corner after leaving a door. If it
            // differs from the goal, this step walks that leg instead of the path.
            Vector3 corner = _doors.RoundAfterLeaving(transform.position, point);
            if (corner != point)
            {
                // When the corner leg can't be completed, the remembered door is dropped.
                if (WalkLeg(corner, 0.5f) && _doors.CornerFailed(transform.position, corner))
                    _doors.ForgetLeft();
                if (TrappedWatch.CountsAsTrying(false, dist))
                    _trapped.Walking(transform.position.x, transform.position.z, Time.time);
                return false;
            }
            // A walled goal is approached with the tighter IndoorStopDistance instead of the usual
            // stop distance.
            bool moving = PathTo(point, walled ? IndoorStopDistance : stop, _running);
            if (TrappedWatch.CountsAsTrying(moving, dist))
                _trapped.Walking(transform.position.x, transform.position.z, Time.time);
            // The path ended short of the goal: a door may be what's missing.
            if (!moving && Time.time >= _wayCheckAt
                && DoorRules.WayIsFor(CoreVectors.V(s_lastFindPathTarget(this)), CoreVectors.V(point)))
            {
                _wayCheckAt = Time.time + 2f;
                List<Vector3> path = s_path(this);
                // How far the path's last point falls short of the goal. With an empty path both
                // the gap and the hut are taken as none.
                float shortBy = path.Count > 0 ? Utils.DistanceXZ(path[path.Count - 1], point) : 0f;
                Footprint hut = path.Count > 0 ? _doors.WalledHut(path[path.Count - 1], point) : null;
                if (DoorRules.LookForDoorNow(shortBy, hut != null))
                {
                    if (_doors.Consider(point, true, _dt, true, shortBy, hut)) return false;
                    _wayCheckAt = Time.time + 6f;
                }
            }
            // Door handling also gets a chance when the path has failed, the goal is walled, or
            // DoorRules prefers trying a door first.
            if (!moving || walled || DoorRules.TryDoorFirst(moving, dist, stop))
            {
                if (_doors.Consider(point, moving, _dt, false, float.NaN, null)) return false;
            }
            if (!MoveRules.ReachedPathEnd(moving, dist, stop)) return false;
            _arrived = true;
            NoteArrival();
            StopMoving();
            // Arriving with a wall still in the way counts as trying to walk for the trap watch
            // rather than as a real arrival.
            if (WallInTheWay(point))
                _trapped.Walking(transform.position.x, transform.position.z, Time.time);
            else
                _trapped.Arrived(transform.position.x, transform.position.z);
            return true;
        }

        static float NearestPlayer(Vector3 to)
        {
            // float.MaxValue when no player is present.
            float nearest = float.MaxValue;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null)
                    nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, to));
            }
            return nearest;
        }

        /// <summary>
        /// Returns true when the citizen was teleported off a roof. The time spent up high is
        /// measured from the first call that finds the citizen on a roof piece.
        /// </summary>
        bool RescueIfOnRoof()
        {
            Vector3 from = transform.position;
            float now = Time.time;
            float height = ZoneSystem.instance != null ? from.y - ZoneSystem.instance.GetGroundHeight(from) : 0f;
            // Counts as on the roof only above StepReach over the terrain and with a roof piece
            // underneath. Either failing resets the timer. Without a ZoneSystem the height is 0,
            // so it never counts.
            if (height <= StepReach || !OnRoofPiece(from))
            {
                _onRoofSince = -1f;
                return false;
            }
            if (_onRoofSince < 0f) _onRoofSince = now;
            if (!RoofRules.StuckUp(true, height, now - _onRoofSince)) return false;
            Vector3? hall = TownHallSpot();
            // The Town Hall's area must be loaded before a spot by it is looked for.
            if (!hall.HasValue || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(hall.Value)) return false;
            Vector3? spot = FreeSpotNear(hall.Value, true, null, false, true);
            // The same ShouldMoveOffRoof gate also limits the burning rescue below.
            if (!spot.HasValue || !_trapped.ShouldMoveOffRoof(now)) return false;
            Vector3 to = PlaceAt(spot.Value);
            _trapped.Moved(to.x, to.z, now);
            _onRoofSince = -1f;
            Rescues++;
            _rescuesHere++;
            Log.Info($"{_citizen.CitizenName} was up on a roof at {At(from)} ({height:0.0} m above the ground): moved to {At(to)} by the Town Hall.");
            Saga.Tell(_citizen, _citizen.ColonyId, "rescued", new[] { _citizen.CitizenName });
            return true;
        }

        /// <summary>
        /// Returns true when a citizen who kept burning in roughly one place was moved by the Town
        /// Hall and the fire taken off.
        /// </summary>
        bool RescueIfBurning()
        {
            Vector3 from = transform.position;
            float now = Time.time;
            SEMan effects = _citizen.Body != null ? _citizen.Body.GetSEMan() : null;
            bool burning = effects != null && effects.HaveStatusEffect(SEMan.s_statusEffectBurning);
            // The first burning call, or one after moving away from the recorded place, only
            // restarts the timer at the current spot. A call when not burning clears it with -1.
            if (!burning || _burningSince < 0f || !BurnRules.StillThere(from.x - _burningAt.x, from.z - _burningAt.z))
            {
                _burningSince = burning ? now : -1f;
                _burningAt = from;
                return false;
            }
            if (!BurnRules.StuckBurning(true, now - _burningSince)) return false;
            Vector3? hall = TownHallSpot();
            if (!hall.HasValue || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(hall.Value)) return false;
            Vector3? spot = FreeSpotNear(hall.Value, true, null, false, true);
            if (!spot.HasValue || !_trapped.ShouldMoveOffRoof(now)) return false;
            Vector3 to = PlaceAt(spot.Value);
            // Non-null here, since burning could only be true with a status effect manager.
            effects.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            _trapped.Moved(to.x, to.z, now);
            _burningSince = -1f;
            Rescues++;
            _rescuesHere++;
            Log.Info(_citizen.CitizenName + " kept burning at " + At(from) + ": moved to " + At(to) + " by the Town Hall, the fire put out.");
            Saga.Tell(_citizen, _citizen.ColonyId, "rescued", new[] { _citizen.CitizenName });
            return true;
        }

        static bool OnRoofPiece(Vector3 at)
        {
            // The layer mask is looked up once. Zero marks it as not yet fetched.
            if (s_roofMask == 0)
                s_roofMask = LayerMask.GetMask("piece");
            // Casts down from 0.3 m above the feet over IndoorStopDistance, hitting only the
            // "piece" layer.
            if (!Physics.Raycast(at + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, IndoorStopDistance, s_roofMask))
                return false;
            Piece piece = hit.collider != null ? hit.collider.GetComponentInParent<Piece>() : null;
            // A piece counts as a roof when its prefab name contains "roof" in any case.
            return piece != null
                && Utils.GetPrefabName(piece.gameObject).IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Teleports a citizen the trap watch suspects of being stuck to a free spot by the Town
        /// Hall, once the gates below allow it.
        /// </summary>
        void RescueIfBoxedIn()
        {
            Vector3 from = transform.position;
            float now = Time.time;
            Vector3? hall = TownHallSpot();
            // With no loaded Town Hall, or while sheltering for any reason, the trap watch is
            // reset at the current spot so the time doesn't pile up.
            if (!hall.HasValue || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(hall.Value)
                || _indoors != IndoorReason.None)
            {
                _trapped.Arrived(from.x, from.z);
                return;
            }
            bool overdue = _trapped.Overdue;
            Vector3? spot = FreeSpotNear(hall.Value, overdue, null, false, true);
            if (!spot.HasValue)
            {
                // Logged once per stuck spell; the flag clears only after a successful move. A
                // retry follows in 10 s.
                if (!_toldNoFreeSpot)
                    Log.Info($"{_citizen.CitizenName} may be boxed in at {At(from)} ({_trapped.WalkedFor:0} s trying to walk, "
                           + $"{_trapped.WantedFor:0} s wanting to be elsewhere), but there's no free spot by the Town Hall "
                           + $"out of sight ({_noSpotWhy}); they keep trying.");
                _toldNoFreeSpot = true;
                _trappedCheckAt = now + 10f;
                return;
            }
            // A spot too close to the current position doesn't count as a rescue, so the watch is
            // just reset.
            if (!TrappedWatch.WorthMoving(from.x, from.z, spot.Value.x, spot.Value.z))
            {
                _trapped.Arrived(from.x, from.z);
                return;
            }
            // The nearest player's distance is passed to ShouldMove. When it refuses, the check is
            // put off 10 s.
            if (!_trapped.ShouldMove(NearestPlayer(from), false, now))
            {
                _trappedCheckAt = now + 10f;
                return;
            }
            // Read before Moved is called, so the log reports the times from before the move.
            double walked = _trapped.WalkedFor;
            double wanted = _trapped.WantedFor;
            Vector3 to = PlaceAt(spot.Value);
            _trapped.Moved(to.x, to.z, now);
            _toldNoFreeSpot = false;
            Rescues++;
            _rescuesHere++;
            Log.Info($"{_citizen.CitizenName} was boxed in at {At(from)} (trying to walk for {walked:0} s, "
                   + $"wanting to be elsewhere for {wanted:0} s): moved to {At(to)} by the Town Hall.");
            Saga.Tell(_citizen, _citizen.ColonyId, "rescued", new[] { _citizen.CitizenName });
        }

        /// <summary>
        /// Moves a citizen that is wedged inside a hut's walls on the room side of its door to a
        /// spot 1.2 m inward from that door. Returns true when it moved them.
        /// </summary>
        bool RescueIfWedgedInHut()
        {
            float now = Time.time;
            if (!_trapped.ShouldMoveInsideHut(now)) return false;
            Vector3 at = transform.position;
            foreach (ColonyBuilding hut in ColonyBuilding.All)
            {
                ConstructionModule site = hut != null && hut.IsValid ? hut.GetComponent<ConstructionModule>() : null;
                Footprint room = site != null ? site.RoomFootprint : null;
                // Only valid buildings with a room footprint whose walls enclose the citizen are
                // considered.
                if (room == null || !HouseGather.InsideWalls(site, at)) continue;
                HutDoor? door = HutDoors.First(site);
                // A camp without a door is skipped. Any other building without a door gets side 0
                // and ends the search below.
                if (!door.HasValue && site.IsCamp) continue;
                int side = door.HasValue
                    ? room.InnerSide(CoreVectors.V(door.Value.At), CoreVectors.V(door.Value.Forward)) : 0;
                if (side == 0) return false;
                // A citizen on the other side of the door line is not wedged in this hut, and the
                // search moves on to the next building.
                if (!room.OnInnerSide(CoreVectors.V(door.Value.At), CoreVectors.V(door.Value.Forward), CoreVectors.V(at)))
                    continue;
                double walked = _trapped.WalkedFor;
                Vector3 to = PlaceAt(DoorUser.Spot(door.Value.At, door.Value.Forward, side, 1.2f));
                _trapped.Moved(to.x, to.z, now);
                Rescues++;
                _rescuesHere++;
                Log.Info($"{_citizen.CitizenName} was wedged inside the {hut.TypeId} at {At(at)} (trying to walk for {walked:0} s): "
                       + "moved to just inside its door at " + At(to) + ".");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Teleports to a free spot by the Town Hall on request and resets the trap watch there.
        /// Returns false and stays put when there is no Town Hall or no spot.
        /// </summary>
        internal bool Recall()
        {
            Vector3 from = transform.position;
            Vector3? hall = TownHallSpot();
            Vector3? spot = hall.HasValue ? FreeSpotNear(hall.Value, true, null, false, true) : null;
            if (!spot.HasValue)
            {
                Log.Info(_citizen.CitizenName + " was called back to the Town Hall, but there's no free spot by it ("
                       + _noSpotWhy + "); they stay at " + At(from) + ".");
                return false;
            }
            Vector3 to = PlaceAt(spot.Value);
            _trapped.Arrived(to.x, to.z);
            Log.Info(_citizen.CitizenName + " was called back from " + At(from) + " to " + At(to) + " by the Town Hall.");
            Saga.Tell(_citizen, _citizen.ColonyId, "recalled", new[] { _citizen.CitizenName });
            return true;
        }

        /// <summary>
        /// Like Recall, but to a spot outside the citizen's workplace building, with the building's
        /// position as the fallback point. There is no saga entry here.
        /// </summary>
        internal bool RecallToHut()
        {
            Vector3 from = transform.position;
            ColonyBuilding hut = ColonyBuilding.FindById(_citizen.Record.Workplace);
            if (hut == null) return false;
            Vector3? spot = SpotOutside(hut.GetComponent<ConstructionModule>(), hut.transform.position, false);
            if (!spot.HasValue)
            {
                Log.Info(_citizen.CitizenName + " was called back to their " + hut.TypeId
                       + ", but there's no free spot by it; they stay at " + At(from) + ".");
                return false;
            }
            Vector3 to = PlaceAt(spot.Value);
            _trapped.Arrived(to.x, to.z);
            Log.Info(_citizen.CitizenName + " was called back from " + At(from) + " to " + At(to) + " by their " + hut.TypeId + ".");
            return true;
        }

        internal Vector3? SpotOutsideForTest(ConstructionModule site, Vector3 near) => SpotOutside(site, near, false);

        // A free spot outside the site, in front of its door if it has one.
        Vector3? SpotOutside(ConstructionModule site, Vector3 near, bool walk = false)
        {
            Footprint ground = site != null ? site.SiteFootprint : null;
            HutDoor? door = site != null ? HutDoors.First(site) : (HutDoor?)null;
            int side = door.HasValue && ground != null
                ? ground.InnerSide(CoreVectors.V(door.Value.At), CoreVectors.V(door.Value.Forward)) : 0;
            if (side != 0)
            {
                var spots = new List<Vec3>(DoorRules.MakeWayDistances.Length);
                foreach (float distance in DoorRules.MakeWayDistances)
                    spots.Add(CoreVectors.V(DoorUser.Spot(door.Value.At, door.Value.Forward, -side, distance)));
                // With walk, the citizen's own position goes into the ranking. Without it, no
                // position is passed.
                StandResult found = StandPlace.Rank(DoorRules.OutsideAsk(CoreVectors.V(door.Value.At), spots,
                    StandWorld.Fires(_citizen.ColonyId), StandWorld.Bodies(_citizen, true, null),
                    walk ? CoreVectors.V(transform.position) : (Vec3?)null), Stand);
                if (found.Found) return CoreVectors.U(found.Spot);
                if (found.Open) return CoreVectors.U(found.OpenSpot);
            }
            // Without a usable door, or when ranking finds nothing, the search centres on near or
            // the outside door point. The test passed returns true for points inside the site
            // footprint.
            return FreeSpotNear(side != 0 ? DoorUser.Spot(door.Value.At, door.Value.Forward, -side, 1.2f) : near, true,
                at => ground != null && ground.Contains(CoreVectors.V(at)), walk, true);
        }

        /// <summary>
        /// Moves the citizen off a spot a builder needs. With now it teleports at once; otherwise
        /// the spot is only stored as the make-way goal, and the spot search uses walking. Returns
        /// false on an instance that doesn't own the citizen or when no spot is free.
        /// </summary>
        internal bool MakeWay(ConstructionModule site, Vector3 piece, bool now, string builder)
        {
            if (OwnZdo() == null) return false;
            Vector3 from = transform.position;
            // Camps search freely around the piece; other sites use the door-side search of
            // SpotOutside.
            Vector3? spot = site != null && site.IsCamp
                ? FreeSpotNear(piece, true, null, !now, true)
                : SpotOutside(site, piece, !now);
            if (!spot.HasValue)
            {
                Log.Info(_citizen.CitizenName + " would make way for " + builder + ", but there's no free spot to go to ("
                       + _noSpotWhy + "); they stay at " + At(from) + ".");
                return false;
            }
            // Whatever the citizen was doing for itself is ended first: free time, lying down and
            // breakfast.
            _freeTime.End();
            if (_lying) GetUp();
            if (_breakfast.Running) _breakfast.Interrupt();
            Vector3 to = spot.Value;
            if (now)
            {
                to = PlaceAt(to);
                _trapped.Arrived(to.x, to.z);
            }
            _makeWayTo = to;
            // The make-way goal holds for LegReach seconds from now.
            _makeWayUntil = Time.time + LegReach;
            _makingWay = true;
            Log.Info(now
                ? _citizen.CitizenName + " still stood where " + builder + " builds: moved from " + At(from) + " to " + At(to) + "."
                : _citizen.CitizenName + " makes way for " + builder + ": from " + At(from) + " to " + At(to) + ".");
            return true;
        }

        /// <summary>
        /// True only on the instance that holds the citizen's own ZDO, the same check MakeWay makes
        /// first.
        /// </summary>
        internal bool RunsHere => OwnZdo() != null;
    }
}
