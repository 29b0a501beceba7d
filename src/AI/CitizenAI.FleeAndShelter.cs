/*
 * Decides, each time UpdateThreat runs, whether a citizen flees, fights or carries on, from the
 * enemies within 20 m, and feeds the result to the flee tracker. Flee then picks and re-picks a
 * shelter and runs to a spot at it. GoIndoors walks the citizen into a refuge hut, weighs hits
 * taken inside, and at night puts them to bed through LieInBed and GetUp. These methods share
 * state across calls: the last strong monster (_strongOne), the threat position, the chosen
 * shelter, the refuge fields and the bed fields. ChangeIndoors and GiveUpRefuge reset the refuge
 * fields so that the next GoIndoors starts afresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using StandPlace = VikingColonies.Core.StandPlace;

namespace VikingColonies.AI
{
    public partial class CitizenAI : BaseAI
    {
        private void UpdateThreat(bool onDuty)
        {
            // Both distances start at infinity, so the first threat found always wins. If
            // fightDistance is still infinite after the loop, no threat that counts as not weak
            // was seen.
            float nearDistance = float.PositiveInfinity, fightDistance = float.PositiveInfinity;
            Character nearest = null, nearestFightable = null;
            // The hall level reaches the weak checks only when settlers fight back. Otherwise they
            // get 0, and IsThreat then uses FleeTracker.IsWeak instead of WeakRules.
            int townHallLevel = HallRules.LevelOf(_citizen.ColonyId);
            bool fightBack = ColonyConfig.SettlersFightBack.Value;
            var passiveMobs = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs);

            // s_nearby is a reused list, so it is cleared before each fill or the last scan's
            // characters would stay in it.
            s_nearby.Clear();
            Character.GetCharactersInRange(transform.position, 20f, s_nearby);
            foreach (var other in s_nearby)
            {
                if (other == null) continue;

                var distance = Vector3.Distance(transform.position, other.transform.position);

                if (!IsThreat(_citizen.Body, other, distance, passiveMobs, fightBack ? townHallLevel : 0)) continue;

                // A threat that is not weak for this hall level is kept here. The nearest such one
                // becomes _strongOne, and any such threat makes the citizen flee rather than
                // fight.
                if (!WeakRules.IsWeakFor(Utils.GetPrefabName(other.gameObject), other.GetLevel(), fightBack ? townHallLevel : 0) && distance < fightDistance)
                {
                    fightDistance = distance;
                    nearestFightable = other;
                }

                // The threat position and name always follow the nearest threat of any kind, not
                // the strong one.
                if (distance >= nearDistance) continue;

                nearDistance = distance;
                nearest = other;

                _threatPos = other.transform.position;
                _hasThreatPos = true;

                _threatName = other.GetHoverName();
            }

            // Keep the strong monster last seen while it's still about.
            if (nearestFightable == null && _strongOne != null
                && DoorRace.StillAbout(_flee.Fleeing, !_strongOne.IsDead(), Vector3.Distance(transform.position, _strongOne.transform.position)))
                nearestFightable = _strongOne;

            // _strongOne carries over to later calls and is what ChaserNow measures.
            _strongOne = nearestFightable;

            // Both values are taken before this call changes anything, so the flee log and the hit
            // check below compare against the previous state.
            var wasCovered = _flee.Fleeing;
            var hadFought = _fightEndedAt;

            // Standing to fight is only possible off duty, for non-guards, when not lying in bed
            // and not indoors for the night or a raid.
            var stand = !onDuty && _citizen.Record.Job != "guard"
                && !_lying && _indoors != IndoorReason.Night && _indoors != IndoorReason.Raid;
            var nearTarget = nearest;
            var nearTargetDistance = nearDistance;
            StandUpChoice choice;
            // Any strong threat seen, or a flight already under way, forces Flee. Fighting is only
            // considered when every threat in range is weak.
            if (!stand || wasCovered || !float.IsPositiveInfinity(fightDistance))
                choice = StandUpChoice.Flee;
            else if (KeepsFighting(out var stickWith))
            {
                // a citizen who's already fighting keeps the fight through, wherever the monsters walk
                choice = StandUpChoice.Fight;
                nearTarget = _fightTarget;
                nearTargetDistance = stickWith;
            }
            else if (nearest == null)
            {
                // With no threat left, a running fight ends with its work resumed. hadFought is
                // read again so that the hit check below uses this new end time.
                if (Fighting)
                {
                    EndFight("it's gone", resume: true);
                    hadFought = _fightEndedAt;
                }
                choice = StandUpChoice.Flee;
            }
            else
                choice = DecideAbout(nearest, nearDistance, townHallLevel);
            if (choice == StandUpChoice.Fight)
            {
                // A fight is only restarted when its target changes, so repeated calls with the
                // same target leave the fight as it is.
                if (_fightTarget != nearTarget) StartFight(nearTarget, nearTargetDistance);
            }
            else if (Fighting)
            {
                // The half-health test only picks the log text. Fleeing always ends the fight
                // without resuming work.
                var hurt = _citizen.Body.GetHealthPercentage() <= 0.5f;
                EndFight(choice == StandUpChoice.Flee ? (hurt ? "breaks off at half health and flees" : "runs") : "carries on",
                    resume: choice != StandUpChoice.Flee);
            }
            if (choice == StandUpChoice.Flee)
            {
                var hitNow = _citizen.LastMonsterHitTime;
                // The last monster hit is passed on only when FightRules.HitCounts accepts it
                // against the last fight's end. Otherwise negative infinity stands for no hit.
                var blow = FightRules.HitCounts(_citizen.LastMonsterHitTime, hadFought) ? hitNow : double.NegativeInfinity;
                // The flee range comes from the citizen's trait, from a base of 12 m and the
                // distance to the strongest threat.
                _flee.Update(nearDistance, blow, Time.time, Traits.FleeRange(_citizen.TraitKind, 12f, fightDistance));
            }
            else
                _flee.Update(float.PositiveInfinity, double.NegativeInfinity, Time.time, 12f);

            // Logs only on the call where fleeing starts, and remembers what was fled from.
            if (_flee.Fleeing && !wasCovered)
            {
                Log.Info(_citizen.CitizenName + " flees from " + (_hasThreatPos ? _threatName : "an attack") + ".");
                if (nearest != null) NoteFleeFrom(nearest, townHallLevel);
            }

            // When fleeing ends, the shelter and threat position are forgotten so the next flight
            // chooses afresh. An error from resuming work goes to OnWorkError instead of escaping
            // the update.
            if (!_flee.Fleeing && wasCovered)
            {
                Log.Info(_citizen.CitizenName + " is safe again.");
                _haveShelter = false;
                _hasThreatPos = false;
                try
                {
                    _job?.Resume();
                }
                catch (Exception ex)
                {
                    OnWorkError(ex, "in their work");
                }
            }
        }

        /// <summary>
        /// Self, dead characters and non-enemies never count. Only characters with a MonsterAI
        /// count, and FleeTracker.Counts makes the final call from sleep, alertness, hunting,
        /// distance, the passive-mobs key, weakness and whether it targets this citizen.
        /// </summary>
        private static bool IsThreat(Character me, Character other, float distance, bool passiveEnemies, int hallLevel)
        {
            if (other == me || other.IsDead() || !IsEnemy(me, other)) return false;
            var monster = other.GetComponent<MonsterAI>();
            var name = Utils.GetPrefabName(other.gameObject);
            var weak = hallLevel > 0 ? WeakRules.IsWeakFor(name, other.GetLevel(), hallLevel) : FleeTracker.IsWeak(name, other.GetLevel());
            return monster != null && FleeTracker.Counts(monster.IsSleeping(), monster.IsAlerted(), MonsterTarget.Hunts(other), distance, passiveEnemies, weak, MonsterTarget.Of(other) == me);
        }

        private void Flee()
        {
            _citizen.Status = "$vc_status_fleeing";
            var chaser = ChaserNow();
            // The shelter is chosen again when FleeTracker says so. It weighs how far the threat
            // moved since the last choice, any hit since then, the threat's distance to the
            // shelter and the clearance needed, which is from the chaser's reach or else 5 m.
            if (FleeTracker.ChooseShelterAgain(_haveShelter,
                _hasThreatPos ? Vector3.Distance(_threatPos, _shelterChosenFrom) : 0f,
                _citizen.LastMonsterHitTime > _shelterChosenAt,
                _hasThreatPos ? Utils.DistanceXZ(_threatPos, _shelterTarget) : float.MaxValue,
                chaser.HasValue ? FleeTracker.ClearFor(chaser.Value.Reach) : 5f))
            {
                // Records where the threat was and when, for the next ChooseShelterAgain check.
                _shelterChosenFrom = _threatPos;
                _shelterChosenAt = Time.time;
                var inWalls = WallsNear(transform.position);
                var threat = _hasThreatPos ? Ground(_threatPos) : default(GroundPoint?);
                var decision = FleeTracker.ChooseShelter(Ground(transform.position),
                    GroundOf(_citizen.Record.ColonyPos),
                    GroundOf(_citizen.Record.WorkplacePos),
                    threat, chaser, _haveShelter ? _shelterKind : default(ShelterKind?),
                    inWalls);
                // A town hall maps to the colony position and a hut to the workplace position.
                // Anything else uses the decision's point at the citizen's current height.
                _shelterKind = decision.Kind;
                switch (decision.Kind)
                {
                    case ShelterKind.TownHall: _shelterTarget = Citizen.ToVector3(_citizen.Record.ColonyPos); break;
                    case ShelterKind.Hut: _shelterTarget = Citizen.ToVector3(_citizen.Record.WorkplacePos); break;
                    default: _shelterTarget = new Vector3(decision.Point.X, transform.position.y, decision.Point.Z); break;
                }
                // The place itself is often very near the monster (a cornered hut): the spot to
                // stand at has to be behind it from where it is now, not just free of clutter.
                _shelterSpot = _shelterTarget;
                if (decision.Kind != ShelterKind.AwayFromThreat)
                {
                    var chased = Ground(_shelterTarget);
                    // Prefers a free spot on the far side of the shelter from the threat, then any
                    // free spot nearby, then the target itself.
                    _shelterSpot = FreeSpotNear(_shelterTarget, anyway: true, skip: s => !FleeTracker.BehindShelter(Ground(s), chased, threat), walk: false, notHere: false) ?? FreeSpotNear(_shelterTarget, anyway: true) ?? _shelterTarget;
                }
                else
                {
                    // Running away: candidate spots are ranked while avoiding fire rings. A found
                    // spot becomes both target and standing spot.
                    var runAway = FleeTracker.RunAwayAsk(CoreVectors.V(transform.position), FleeTracker.RunAwayCandidates(CoreVectors.V(transform.position), CoreVectors.V(_shelterTarget)), FireRings());
                    var give = StandPlace.Rank(runAway, Stand);
                    if (give != null && give.Found) _shelterTarget = _shelterSpot = CoreVectors.U(give.Spot);
                    else if (!RescueSpot.ClearOfFires(_shelterTarget.x, _shelterTarget.z, FireRings()))
                    {
                        var chased = Ground(_shelterTarget);
                        // If no ranked spot exists and the target lies within a fire ring, the
                        // same behind-the-shelter search as for huts picks the spot.
                        _shelterSpot = FreeSpotNear(_shelterTarget, anyway: true, skip: s => !FleeTracker.BehindShelter(Ground(s), chased, threat), walk: false, notHere: false) ?? FreeSpotNear(_shelterTarget, anyway: true) ?? _shelterTarget;
                    }
                }
                _haveShelter = true;
            }
            var onTheWay = transform.position;
            // Once FleeTracker judges the citizen at the shelter they stand idle; until then they
            // run to the spot with a 1 m stop distance.
            if (FleeTracker.AtShelter(Utils.DistanceXZ(onTheWay, _shelterTarget),
                RescueSpot.ClearOfFires(onTheWay.x, onTheWay.z, FireRings()), Utils.DistanceXZ(onTheWay, _shelterSpot)))
                Idle();
            else
                GoTo(_shelterSpot, 1f, hurry: true);
        }

        /// <summary>
        /// Returns null when there is no strong monster, it is dead, or DoorRace says it does not
        /// race the citizen.
        /// </summary>
        private Chaser? ChaserNow()
        {
            var c = _strongOne;
            if (c == null || c.IsDead()) return null;
            // Reach and blow are computed once per monster and recomputed only when the strong
            // monster changes; the race verdict weighs the blow against the health left now.
            if (c != _reachFor) { _reachFor = c; _reach = ReachOf(c); _blow = BlowOf(c); }
            if (!DoorRace.Races(_blow, _citizen.Body.GetHealth())) return null;
            // A flyer is measured at its fast flying speed, a walker at the faster of run and
            // walk. The citizen is measured at the slower of its own two speeds.
            var speed = c.IsFlying() ? c.m_flyFastSpeed : Mathf.Max(c.m_runSpeed, c.m_speed);
            var mine = Mathf.Min(_citizen.Body.m_runSpeed, _citizen.Body.m_speed);
            return new Chaser(Ground(c.transform.position), speed, _reach, mine);
        }

        private bool StandsIn(string hutId)
        {
            // True when the citizen's position lies inside the walls of the given hut's
            // construction module.
            var module = ColonyBuilding.FindById(hutId)?.GetComponent<ConstructionModule>();
            return HouseGather.InsideWalls(module, transform.position);
        }

        private static List<Footprint> WallsNear(Vector3 at)
        {
            // Gathers the room footprints of valid, non-camp buildings whose room centre lies
            // within LegReach horizontally, each shrunk by half a metre.
            var walls = new List<Footprint>();
            foreach (var building in ColonyBuilding.All)
            {
                var module = building == null || !building.IsValid ? null : building.GetComponent<ConstructionModule>();
                if (module == null || module.IsCamp || module.RoomFootprint == null) continue;
                // The centre is put at the citizen's height, so only the horizontal distance is
                // compared.
                if (Utils.DistanceXZ(at, new Vector3(module.RoomFootprint.Centre.X, at.y, module.RoomFootprint.Centre.Z)) > LegReach) continue;
                walls.Add(module.RoomFootprint.Grow(-0.5f));
            }
            return walls;
        }


        internal static float ReachOf(Character monster)
        {
            // Only melee attacks count. Reach is the larger of AI range plus body radius and swing
            // range plus ray width. For example, AI range 2.5 with radius 0.5 gives 3, beating a
            // swing of 2 plus 0.3. The result is clamped to 2–9 m, so no melee attack gives 2.
            var reach = 0f;
            foreach (var attack in AttacksOf(monster))
            {
                var swing = attack.m_attack;
                if (swing == null || swing.m_attackType == Attack.AttackType.Projectile || swing.m_attackProjectile != null) continue;
                reach = Mathf.Max(reach, attack.m_aiAttackRange + monster.GetRadius(), swing.m_attackRange + swing.m_attackRayWidth);
            }
            return Mathf.Clamp(reach, 2f, 9f);
        }

        internal static float BlowOf(Character monster)
        {
            // Takes the strongest melee blow, total damage times multiplier, and adds 50% per
            // level above 1. For example, 40 damage at level 3 gives 40 × 2 = 80. With no melee
            // attack the result is 0.
            var blow = 0f;
            foreach (var attack in AttacksOf(monster))
            {
                var swing = attack.m_attack;
                if (swing == null || swing.m_attackType == Attack.AttackType.Projectile || swing.m_attackProjectile != null) continue;
                blow = Mathf.Max(blow, attack.m_damages.GetTotalDamage() * swing.m_damageMultiplier);
            }
            return blow * (1f + Mathf.Max(0, monster.GetLevel() - 1) * 0.5f);
        }

        internal static List<ItemDrop.ItemData.SharedData> AttacksOf(Character monster)
        {
            // Non-humanoid monsters yield an empty list, which makes ReachOf 2 and BlowOf 0.
            var list = new List<ItemDrop.ItemData.SharedData>();
            if (!(monster is Humanoid humanoid)) return list;
            var inv = humanoid.GetInventory();
            if (inv != null)
            {
                foreach (var item in inv.GetAllItems())
                    if (item?.m_shared != null) list.Add(item.m_shared);
            }
            // If it carries nothing, fall back on the items it can spawn with: its default
            // items, its random weapons and what its random sets draw from.
            if (list.Count > 0) return list;
            // Spawn items are collected as prefabs; only those with an ItemDrop and shared data
            // are added.
            var kinds = new List<GameObject>();
            if (humanoid.m_defaultItems != null) kinds.AddRange(humanoid.m_defaultItems);
            if (humanoid.m_randomWeapon != null) kinds.AddRange(humanoid.m_randomWeapon);
            if (humanoid.m_randomSets != null)
                foreach (var set in humanoid.m_randomSets)
                    if (set?.m_items != null) kinds.AddRange(set.m_items);
            foreach (var kind in kinds)
            {
                var drop = kind != null ? kind.GetComponent<ItemDrop>() : null;
                if (drop?.m_itemData?.m_shared != null) list.Add(drop.m_itemData.m_shared);
            }
            return list;
        }

        private void ChangeIndoors(IndoorReason reason)
        {
            // Any change of reason drops the refuge choice and the inside state and forces a fresh
            // walls check.
            var was = _indoors;
            _indoors = reason;
            _refugeId = "";
            _inside = false;
            _refuge.Restart(Time.time);
            _withinCheckAt = 0;
            if (reason == IndoorReason.Night)
            {
                try
                {
                    // The night notice goes to the job, and its errors are caught so the reason
                    // change still completes.
                    _job?.OnNight();
                }
                catch (Exception ex) { OnWorkError(ex, "in their work"); }
            }
            // Only a change from some reason back to None logs and resumes. Coming out after an
            // attack does not resume work here.
            if (reason != IndoorReason.None || was == IndoorReason.None) return;

            Log.Info(string.Format("{0} comes out ({1} is over).", _citizen.CitizenName, was));
            if (was == IndoorReason.Attack) return;

            try
            {
                _job?.Resume();
            }
            catch (Exception ex) { OnWorkError(ex, "in their work"); }
        }

        private bool GoIndoors()
        {
            // Under attack with a chaser, the refuge is re-chosen every second instead of every 5
            // s. With a chaser and no refuge, the first choice also waits until that second has
            // passed.
            var chaser = _indoors == IndoorReason.Attack && ChaserNow().HasValue;
            var recheck = chaser ? 1f : 5f;
            if ((_refugeId.Length == 0 && !chaser) || Time.time - _refugeChosenAt > recheck) ChooseRefuge();

            // False only when no refuge is chosen. True means this method handled the citizen's
            // movement this tick.
            if (_refugeId.Length == 0) return false;

            _citizen.Status = _indoors == IndoorReason.Night
                ? (_dawnHeld ? "$vc_status_waking" : IndoorRules.NightStatus(_lying))
                : "$vc_status_sheltering";

            var now = Time.time;
            // While lying at night the citizen stays idle and the bed is checked at most once a
            // second.
            if (_lying && _indoors == IndoorReason.Night)
            {
                Idle();
                if (now >= _lieCheckAt)
                {
                    _lieCheckAt = now + 1f;
                    var pose = _citizen.GetComponent<SettlerPose>();
                    var hasBed = _bed != null && _bed.m_spawnPoint != null;
                    var isMine = hasBed && _bed == ResidenceModule.BedOf(_citizen.Record.Home);
                    var day = Today();
                    var check = NightBed.WhileLying(hasBed, isMine, hasBed && BedFree(_bed),
                        pose != null && pose.Held, _letGoes.On(day));
                    if (check != BedCheck.Stay)
                    {
                        // A verdict that does not look again tonight marks the day as bedless.
                        // Otherwise a let-go is recorded for the day and a retry time is set.
                        // Either way the citizen gets up.
                        if (!NightBed.LooksAgainTonight(check)) _noBedDay = day;
                        else
                        {
                            if (check == BedCheck.LetGo) _letGoes.Add(day);
                            _lieTryAt = now + NightBed.RetryAfter(check);
                            Log.Info(_citizen.CitizenName + " " +
                                (check == BedCheck.LetGo ? "was let go of their bed"
                                 : hasBed ? "lost their bed: it's no longer their home" : "lost their bed: it's gone") +
                                "; they look for a bed again.");
                        }
                        GetUp();
                        return true;
                    }
                }
                // Returns before any walking, so a lying citizen never moves.
                _lieAsked = true;
                return true;
            }

            // GoTo is only called while the refuge is not settled. Arrival also needs the citizen
            // inside or with no wall to the chest, and the refuge must have a spot.
            var reached = !_refuge.Settled
                && GoTo(_refugeSpot, IndoorStopDistance, hurry: _indoors != IndoorReason.Night)
                && (_inside || !WallToChest(RefugeSite(), transform.position, _refugeChest))
                && !_refugeNoSpot;
            // The walls check runs only when not reached.
            var within = !reached && WithinRefuge(now);

            var stranded = Utils.DistanceXZ(transform.position, _refugeSpot);
            // The refuge tracker combines arrival, the walls check, the distances to door and spot
            // and the door state into this tick's step.
            var step = _refuge.Step(reached, within,
                Utils.DistanceXZ(transform.position, _refugeDoor),
                stranded, _doors.Passes, _doors.Busy, now);
            if (step.JustSettled)
            {
                Idle();
                Log.Info(string.Format("{0} can't get onto their spot in hut {1} ({2:0.0} m away); they stay where they are, at {3}.",
                    _citizen.CitizenName, _refugeId, stranded, transform.position));
            }

            // Stepping in records the time and allows 2 s to walk on to the spot.
            if (!step.In) _inside = false;
            else if (!_inside)
            {
                _inside = true;
                _insideSince = now;
                _settleUntil = now + 2f;
            }
            if (!_inside)
            {
                // Outside, the tracker may give up on this hut, but the method still reports that
                // it handled the tick.
                if (step.GivesUp) GiveUpRefuge("couldn't get into");
                return true;
            }

            // A hit while holed up: weigh whether to leave the hut.
            if (_indoors == IndoorReason.Attack && _citizen.LastMonsterHitTime > Math.Max(_insideSince, _hitWeighed))
            {
                // Storing the hit time means each hit is weighed once. Hits from before entering
                // are ignored by the Max.
                _hitWeighed = _citizen.LastMonsterHitTime;
                var from = _citizen.LastMonsterHitFrom;
                var frameOfIt = ColonyBuilding.FindById(_refugeId)?.GetComponent<ConstructionModule>();
                // True when whatever hit them stood inside the hut's walls.
                var behindAWall = HouseGather.InsideWalls(frameOfIt, from);
                var atTheDoor = IndoorRules.AtTheDoor(Ground(from), Ground(_refugeDoor), new GroundPoint(_refugeOutward.x, _refugeOutward.z), behindAWall);
                var hurtNow = _citizen.Body.GetHealthPercentage();
                if (IndoorRules.LeavesAfterHit(behindAWall, atTheDoor, hurtNow))
                {
                    // The reason text follows the same order as the tests: attacked inside, hurt
                    // at the door, or hit through the walls.
                    GiveUpRefuge((behindAWall ? "was attacked inside" : atTheDoor ? "is hurt to half by what stands at the door of" : "was hit through the walls of"));
                    return true;
                }
                Log.Info(string.Format("{0} stays in hut {1}: what hit them stands outside at its door ({2:0.0} m off), " +
                                       "and out is into it ({3:0}% health).",
                    _citizen.CitizenName, _refugeId, Utils.DistanceXZ(from, _refugeDoor), hurtNow * 100f));
            }

            // For a short while after stepping in they still walk on to their spot; then they stand still.
            if (!_refuge.Settled && now < _settleUntil && stranded > 0.3f) StepTowards(_refugeSpot);
            else
            {
                // At night, standing still is followed by an attempt to lie down.
                Idle();
                if (_indoors == IndoorReason.Night) LieInBed(stranded, now);
            }
            return true;
        }

        // A night's sleep: once they stand where they settled, at home, they lie in
        // their bed – if beds are enabled and the bed is free.
        private void LieInBed(float toSpot, float now)
        {
            var record = _citizen.Record;
            // Only the home longhouse counts, and only with beds enabled in the config.
            if (!ColonyConfig.SleepInBeds.Value || !record.HasHome || _refugeId != ResidenceModule.LonghouseOf(record.Home)) return;
            if (_lying) { _lieAsked = true; return; }
            // Only near their spot, every few seconds, and not on a day they found no bed.
            if (now < _lieTryAt || (toSpot > 1.2f && !_refuge.Settled) || _noBedDay == Today()) return;
            // Attempts are spaced 5 s apart, including when the pose refuses the bed below.
            _lieTryAt = now + 5f;
            var bed = ResidenceModule.BedOf(record.Home);
            if (bed == null || bed.m_spawnPoint == null) return;
            // Somebody in it already: no bed for them today.
            if (!BedFree(bed)) { _noBedDay = Today(); return; }
            var pose = _citizen.GetComponent<SettlerPose>();
            // If the pose cannot lie in the bed nothing is marked, and the attempt repeats after
            // the wait.
            if (pose == null || !pose.LieIn(bed, _refugeSpot)) return;
            _bed = bed;
            // The side spot is kept so GetUp can stand the citizen back there.
            _bedSide = _refugeSpot;
            _lying = true;
            _lieAsked = true;
            Log.Info(_citizen.CitizenName + " lies down in their bed.");
        }

        // A bed is free unless it has an owner or a player stands on it.
        private static bool BedFree(Bed bed)
        {
            if (bed == null || bed.m_spawnPoint == null) return false;
            var zdo = bed.GetComponent<ZNetView>();
            // A nonzero owner stored on the bed makes it taken.
            if (zdo != null && zdo.IsValid() && zdo.GetZDO().GetLong(ZDOVars.s_owner, 0L) != 0L) return false;
            foreach (var player in Player.GetAllPlayers())
                if (player != null && Vector3.Distance(player.transform.position, bed.m_spawnPoint.position) < 0.6f) return false;
            return true;
        }

        // The world's current day.
        private static int Today()
        {
            // Without the environment or network instance this returns 0, so every day then
            // compares equal.
            return EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
        }

        private void GetUp()
        {
            // Bed state is cleared before the pose is touched, so it is cleared even when there is
            // no pose.
            _lying = false;
            _bed = null;
            var pose = _citizen.GetComponent<SettlerPose>();
            if (pose == null) return;
            // A held pose is released back at the remembered bed side; otherwise the citizen
            // simply stands.
            if (pose.Held) pose.StandAt(_bedSide);
            else pose.Stand();
            Log.Info(_citizen.CitizenName + " gets up.");
        }

        internal bool LyingForTest => _lying;

        // Whether a wall stands between the spot and the middle of the refuge: the house's room
        // when it has one, else any structure in between.
        internal static bool WallToChest(ConstructionModule site, Vector3 from, Vector3 chest)
        {
            // For a house with a shape, only the room test is used and the chest position is
            // ignored.
            if (site != null && site.IsHouse && site.House != null && site.House.Shape != null)
                return HouseGather.OutsideRoom(site, from);
            return Walls.StructureBetween(from, chest, true);
        }

        // The frame of the hut they've gone into – null once it no longer stands.
        private ConstructionModule RefugeSite()
        {
            var building = ColonyBuilding.FindById(_refugeId);
            return building == null ? null : building.GetComponent<ConstructionModule>();
        }

        // Whether they stand within the refuge's walls, checked once a second.
        private bool WithinRefuge(float now)
        {
            // Between checks the cached answer is returned. ChangeIndoors and GiveUpRefuge set the
            // check time to 0 to force a fresh check.
            if (now < _withinCheckAt) return _withinWalls;
            _withinCheckAt = now + 1f;
            var building = ColonyBuilding.FindById(_refugeId);
            var module = building != null ? building.GetComponent<ConstructionModule>() : null;
            var foot = module != null ? module.SiteFootprint : null;
            var within = foot != null && foot.Contains(CoreVectors.V(transform.position));
            // IndoorRules judges from being on the site footprint, a wall to the chest and the
            // distance to the door.
            _withinWalls = IndoorRules.WithinWalls(within, within && WallToChest(module, transform.position, _refugeChest),
                Utils.DistanceXZ(transform.position, _refugeDoor));
            return _withinWalls;
        }

        private void GiveUpRefuge(string why)
        {
            Log.Info(_citizen.CitizenName + " " + why + " hut " + _refugeId + " and tries another.");
            // The hut is stored with the time it was given up, and the cleared id makes the next
            // GoIndoors choose another refuge.
            _badRefuges.Add(_refugeId, Time.time);
            _refugeId = "";
            _inside = false;
            _refuge.Restart(Time.time);
            _withinCheckAt = 0;
            RefugesGivenUp++;
        }

    }
}
