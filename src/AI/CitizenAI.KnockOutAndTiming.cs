/*
 * Carries a citizen through a knock-out, a walk to its colony, leaving for good, its own timing at
 * dusk, dawn and after a raid, and the mending of looping ways. KnockOutNow sets the phase to Down
 * and resets the clocks that KnockDownTick reads each tick. When KnockOut.GetsUp agrees,
 * GetUpFromKnock moves the citizen to GoingHome or Resting, and KnockHomeTick returns it to Up
 * once its health allows. Travel and MoveToCampEdge report arrivals through routed calls. The
 * timing methods keep per-citizen start times that OwnMoment compares with a wait drawn from the
 * citizen's id, the day and the colony seed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using Color = UnityEngine.Color;

namespace VikingColonies.AI
{
public partial class CitizenAI : BaseAI
{
    internal KnockPhase KnockPhaseNow => _knock;

    /// <summary>
    /// Whether the walking map runs straight from one point to the other;
    /// when it does not, why says what is in the way.
    /// </summary>
    private bool StraightOnMap(Vector3 from, Vector3 to, bool say, out string why)
    {
        // The reason is set before the first check so that every early false carries one; a filter
        // that cannot be had leaves "no walking map".
        why = "no walking map";
        if (!WalkingMapQuery.Filter(m_pathAgentType, out NavMeshQueryFilter filter)) return false;
        // Both ends are snapped onto the walking map within StepReach; if either finds no point,
        // the answer is false.
        if (!NavMesh.SamplePosition(from, out NavMeshHit near, StepReach, filter) ||
            !NavMesh.SamplePosition(to, out NavMeshHit far, StepReach, filter))
        {
            why = "an end off the map";
            return false;
        }
        // The far end must land within half a metre of the target across the ground; a target 0.8
        // m off the mesh gives "its end 0.8 m off the map" when say is set.
        if (Utils.DistanceXZ(far.position, to) > 0.5f)
        {
            why = say ? $"its end {Utils.DistanceXZ(far.position, to):0.0} m off the map" : "its end off the map";
            return false;
        }
        // NavMesh.Raycast returns true when it meets an edge before reaching the far point, so
        // false here means the straight line is open.
        if (!NavMesh.Raycast(near.position, far.position, out NavMeshHit edge, filter)) return true;
        // The say flag picks a reason with coordinates, or else a fixed short string.
        why = say ? $"an edge at ({edge.position.x:0.0}, {edge.position.y:0.0}, {edge.position.z:0.0})" : "an edge";
        return false;
    }

    /// <summary>
    /// Takes the citizen down where it stands: ends its fight, its free time
    /// and its breakfast, puts out its burning, and from then on it lies
    /// still until it gets up. Called the moment it drops.
    /// </summary>
    internal void KnockOutNow()
    {
        Character c = _citizen.Body;
        // Never at 0 (the game kills a character that hits 0, however it
        // happened): the knock-out never drops it however hard the hit.
        c.SetHealth(1f);
        // The phase the citizen had before this drop is read here, before _knock is overwritten
        // with Down further on. PutAtCamp and the log line both judge by it.
        KnockPhase plan = _knock;
        // Starts as where it fell and is replaced by wherever PlaceAt puts it, so the log and the
        // message give the final spot.
        Vector3 at = transform.position;
        // fromWho is empty when a player dropped it or nothing hit it; it goes to the saga and the
        // knock message.
        string cause = KnockCause(out string fromWho);
        if (Fighting)
        {
            EndFight("knocked out", false);
        }
        _freeTime.End();
        // A citizen already lying down is stood up first; the rest pose is set again further down.
        if (_lying) GetUp();
        if (_breakfast.Running) _breakfast.Interrupt();
        // When it is to be put at the camp, it is; otherwise, when where it
        // fell is in water or fire, it is put on a free spot nearby, or else
        // by the town hall.
        bool placed = false;
        // The placed flag lets a successful move to the camp skip the water-and-fire check.
        // Without a town hall or a free spot, that check still runs.
        if (KnockOut.PutAtCamp(plan))
        {
            Vector3? home = TownHallSpot();
            if (home.HasValue)
            {
                Vector3? camp = FreeSpotNear(home.Value, true);
                if (camp.HasValue)
                {
                    at = PlaceAt(camp.Value);
                    placed = true;
                }
            }
        }
        if (!placed && InWaterOrFire(at))
        {
            // First looks for a spot near where it fell, then near the town hall; if both fail, it
            // stays where it fell.
            Vector3? ashore = FreeSpotNear(at, true);
            if (!ashore.HasValue)
            {
                Vector3? home = TownHallSpot();
                if (home.HasValue) ashore = FreeSpotNear(home.Value, true);
            }
            if (ashore.HasValue) at = PlaceAt(ashore.Value);
        }
        c.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
        // Fresh clocks: down time from zero, tick and calm measured from now, and a save time of 0
        // so the first tick saves at once.
        _knock = KnockPhase.Down;
        _downFor = 0f;
        _downTickAt = Time.time;
        _calmSince = Time.time;
        _knockSaveAt = 0f;
        // The downed record is written now, so the state is stored even before the first tick.
        _citizen.SetDowned(KnockOut.Saved(0f));
        StopMoving();
        if (IsAlerted()) SetAlerted(false);
        _citizen.GetComponent<SettlerPose>()?.Hold(SettlerPose.Kind.Rest);
        _citizen.Status = "$vc_status_knocked_out";
        Log.Event($"{_citizen.CitizenName} is knocked out ({cause}) " +
                  $"at ({at.x:0.0}, {at.z:0.0}): down" +
                  (plan == KnockPhase.GoingHome ? ", put at the camp" : ""));
        // Day 0 stands in when the network or the environment is not there.
        int day = ZNet.instance != null && EnvMan.instance != null
            ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
        if (KnockOut.SagaDue(_citizen.KnockedDay, day))
        {
            // Once per day at most when the fights keep coming back: saying
            // the same thing for every one of them is no saying it at all.
            _citizen.SetKnockedDay(day);
            Saga.Tell(_citizen, _citizen.ColonyId, "knocked", new[] { _citizen.CitizenName, fromWho });
        }
        // Unlike the saga, this message goes out for every knock.
        DeathMessages.SendKnocked(_citizen.CitizenName, _citizen.Record.Job, fromWho, at, _citizen.Record.ColonyPos, _citizen.Record.Byname);
    }

    /// <summary>
    /// What dropped the citizen, for saying where it stood: the last thing
    /// that hit it, and its attacker when that was not a player.
    /// </summary>
    private string KnockCause(out string attacker)
    {
        // The last hit taken by the body, or null when it has none.
        HitData last = s_lastHit(_citizen.Body);
        Character who = last?.GetAttacker();
        // A player or a missing attacker both leave the attacker empty, and callers cannot tell
        // the two apart.
        attacker = who != null && !who.IsPlayer() ? who.m_name : "";
        // Gives the hit type, followed by " by " and the localized attacker name when there is
        // one; with no hit, it gives "no last hit".
        return last != null ? last.m_hitType + (attacker.Length > 0 ? " by " + Localization.instance.Localize(attacker) : "") : "no last hit";
    }

    /// <summary>
    /// Whether dropping where it stands cannot be a knock: it is in the
    /// water, near a fire, or in something burning.
    /// </summary>
    private bool InWaterOrFire(Vector3 at)
    {
        if (_citizen.Body.InWater()) return true;
        // Ground below the water level counts even when the body is not yet reported in water, for
        // example on a shallow seabed.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at) < ZoneSystem.instance.m_waterLevel) return true;
        // ClearOfFires answers false when a fire ring is too close to this spot.
        if (!RescueSpot.ClearOfFires(at.x, at.z, FireRings())) return true;
        // Any burning area that reaches within 1 m of the spot is enough.
        return EffectArea.IsPointInsideArea(at, EffectArea.Type.Burning, 1f) != null;
    }

    /// <summary>
    /// One tick of the knock-out: a citizen that is down lies where it fell
    /// until the fight is well out of reach, then gets up on its own. Returns
    /// true when the tick has taken the body for the knock (the caller stops
    /// there), false when there is nothing in the knock to do just now.
    /// Restored citizens taken over by this computer are picked up here too.
    /// </summary>
    private bool KnockDownTick(float dt)
    {
        // Runs once per copy of the citizen; KnockRunElsewhere and AsFreshCopyForTest clear the
        // flag so it runs again.
        if (!_knockLoaded)
        {
            _knockLoaded = true;
            // The flag is read and cleared together, so it shapes only this first pass.
            bool otherMachine = _knockRunElsewhere;
            _knockRunElsewhere = false;
            // Both branches need phase Up, which a fresh copy has, while DownedSeconds on the
            // citizen keeps the saved time down.
            if (_knock == KnockPhase.Up && KnockOut.LiesOnAfterTakeOver(_citizen.DownedSeconds, otherMachine))
            {
                _knock = KnockPhase.Down;
                // The down time resumes from the saved seconds. A citizen saved at 120 s carries
                // on from 120 s, not from 0.
                _downFor = _citizen.DownedSeconds;
                _downTickAt = Time.time;
                _calmSince = Time.time;
                _knockSaveAt = 0f;
                _citizen.GetComponent<SettlerPose>()?.Hold(SettlerPose.Kind.Rest);
                Log.Event($"{_citizen.CitizenName} is down, taken over by this computer: lying on ({_downFor:0} s down)");
            }
            else if (_knock == KnockPhase.Up && KnockOut.UpAtCampOnLoad(_citizen.DownedSeconds, otherMachine))
            {
                // The area unloaded while it lay: it is brought up at the
                // camp, resting.
                _citizen.SetDowned(0f);
                _citizen.GetComponent<SettlerPose>()?.Stand();
                Vector3? home = TownHallSpot();
                if (home.HasValue)
                {
                    Vector3? camp = FreeSpotNear(home.Value, true);
                    if (camp.HasValue) PlaceAt(camp.Value);
                }
                // Health is brought to at least a quarter, the same floor as a normal get-up.
                RaiseTo(0.25f);
                // Resting, not GoingHome: it is already by the town hall, so KnockHomeTick only
                // waits on its health.
                _knock = KnockPhase.Resting;
                Log.Event($"{_citizen.CitizenName} was still down when the area unloaded: up at the camp, resting");
            }
        }
        // After the first pass, only a Down citizen is handled here.
        if (_knock != KnockPhase.Down) return false;
        // Stopped every tick so that nothing else walks a body that is down.
        StopMoving();
        float step = Time.time - _downTickAt;
        // A step longer than 5 s is dropped. After a 30 s stall nothing is added, while a normal
        // 0.02 s frame adds its length.
        if (step <= 5f) _downFor += step;
        _downTickAt = Time.time;
        // The hostile scan runs at most once a second.
        if (Time.time >= _knockLookAt)
        {
            _knockLookAt = Time.time + 1f;
            // Any threat within 20 m restarts the calm clock; NearestHostile gives Infinity when
            // there is none.
            if (NearestHostile() <= 20f) _calmSince = Time.time;
            // Something may have stood the body up meanwhile: it is held on
            // the ground while it is down.
            SettlerPose held = _citizen.GetComponent<SettlerPose>();
            if (held != null && held.Current != SettlerPose.Kind.Rest) held.Hold(SettlerPose.Kind.Rest);
        }
        // Saved every 2 s, so a reload loses at most about two seconds of down time.
        if (Time.time >= _knockSaveAt)
        {
            _knockSaveAt = Time.time + 2f;
            _citizen.SetDowned(KnockOut.Saved(_downFor));
        }
        _citizen.Status = "$vc_status_knocked_out";
        // KnockOut.GetsUp weighs the time down against the time without a threat; the reason given
        // is "3 minutes down" from 180 s, and "calm" otherwise.
        if (KnockOut.GetsUp(_downFor, Time.time - _calmSince))
        {
            GetUpFromKnock(_downFor >= 180f ? "3 minutes down" : "calm");
        }
        // True even on the tick that got it up: the caller stops here, and the new phase is taken
        // up on the next tick.
        return true;
    }

    /// <summary>
    /// The citizen was run on another machine meanwhile: the knock is looked
    /// at afresh on the next tick.
    /// </summary>
    private void KnockRunElsewhere()
    {
        // Phase Up is needed by both branches of the first pass, so the knock is judged again from
        // the saved seconds.
        _knock = KnockPhase.Up;
        _knockLoaded = false;
        _knockRunElsewhere = true;
    }

    /// <summary>
    /// The test's stand-in for a fresh copy of the citizen: the knock is
    /// looked at again on the next tick.
    /// </summary>
    internal void AsFreshCopyForTest()
    {
        // Same as KnockRunElsewhere but without the other-machine flag, so the first pass sees
        // otherMachine as false.
        _knock = KnockPhase.Up;
        _knockLoaded = false;
    }

    internal void EndKnockOutForTest()
    {
        // Returns early only when the phase is Up and the citizen is not marked downed; GoingHome
        // and Resting are ended too. Health is not raised.
        if (_knock == KnockPhase.Up && !_citizen.Downed) return;
        _knock = KnockPhase.Up;
        _citizen.SetDowned(0f);
        _citizen.GetComponent<SettlerPose>()?.Stand();
        _job?.Resume();
        Log.Info(_citizen.CitizenName + "'s knock-out is ended for the test");
    }

    /// <summary>
    /// A player helping a citizen up: only when no hostile is within the
    /// help range (see KnockOut.MayHelp). Returns whether the citizen got up.
    /// </summary>
    internal bool HelpUp()
    {
        // A citizen marked downed while the phase is still Up, for example before its first tick
        // has run, counts as Down so it can be helped at once.
        if (_knock == KnockPhase.Up && _citizen.Downed) _knock = KnockPhase.Down;
        // GoingHome and Resting are refused. The distance is Infinity when no threat is within 20
        // m.
        if (_knock != KnockPhase.Down || !KnockOut.MayHelp(NearestHostile())) return false;
        GetUpFromKnock("helped up by a player");
        return true;
    }

    private void GetUpFromKnock(string why)
    {
        _citizen.SetDowned(0f);
        _citizen.GetComponent<SettlerPose>()?.Stand();
        // Health is raised to at least 25 percent so the citizen does not stand at 1.
        RaiseTo(0.25f);
        Vector3? home = TownHallSpot();
        // It walks home only when more than 5 m from the town hall; at 3 m it rests where it is.
        bool walkHome = home.HasValue && Vector3.Distance(home.Value, transform.position) > 5f;
        // With no town hall at all, it goes straight to Resting.
        _knock = home.HasValue ? KnockOut.AfterUp(walkHome) : KnockPhase.Resting;
        // The walk clock restarts so that HomeGiveUpSeconds counts from this get-up.
        _homeWalked = 0f;
        _homeTickAt = Time.time;
        Log.Event($"{_citizen.CitizenName} gets up ({why}) after {_downFor:0} s: " +
                  (_knock == KnockPhase.GoingHome ? "going home hurt" : "resting"));
    }

    /// <summary>
    /// One tick of a citizen going home hurt or resting: back at the town
    /// hall the walking stops, and once its health allows it is on its feet
    /// and at work again; before that it rests, sitting. Returns whether the
    /// phase is this one, so the tick of the right phase takes the body.
    /// </summary>
    private bool KnockHomeTick()
    {
        // In any other phase it returns false, so the knock-down tick or the normal behaviour
        // takes the body.
        if (_knock != KnockPhase.GoingHome && _knock != KnockPhase.Resting) return false;
        Vector3? home = TownHallSpot();
        if (_knock == KnockPhase.GoingHome)
        {
            _citizen.Status = "$vc_status_hurt_going_home";
            // If the town hall is gone, the citizen rests wherever it is, starting next tick.
            if (!home.HasValue)
            {
                _knock = KnockPhase.Resting;
                return true;
            }
            // Time spent walking; a gap of more than a few seconds between
            // ticks is not counted.
            float step = Time.time - _homeTickAt;
            if (step <= 5f) _homeWalked += step;
            _homeTickAt = Time.time;
            bool reached = GoTo(home.Value, 4f, false);
            // The give-up applies only while not yet there. If no free spot is found, it keeps
            // walking and tries again each tick.
            if (!reached && _homeWalked > HomeGiveUpSeconds)
            {
                // No way home in time: put at a free spot by the town hall.
                Vector3? camp = FreeSpotNear(home.Value, true);
                if (camp.HasValue)
                {
                    PlaceAt(camp.Value);
                    Log.Event($"{_citizen.CitizenName} found no way home in {HomeGiveUpSeconds:0} s: put at the camp");
                    reached = true;
                }
            }
            if (!reached) return true;
            // Falls through to the resting part in the same tick.
            Idle();
            _knock = KnockPhase.Resting;
            Log.Event($"{_citizen.CitizenName} is home and rests");
        }
        // Resting: back to work once its health allows (KnockOut.BackToWork).
        float health = _citizen.Body.GetHealthPercentage();
        // On false the caller's usual behaviour runs this same tick, with the job resumed.
        if (KnockOut.BackToWork(health))
        {
            _knock = KnockPhase.Up;
            _citizen.GetComponent<SettlerPose>()?.Stand();
            _job?.Resume();
            Log.Event($"{_citizen.CitizenName} is back at work ({health:0.00} health)");
            return false;
        }
        _citizen.Status = "$vc_status_resting_hurt";
        Idle();
        SettlerPose pose = _citizen.GetComponent<SettlerPose>();
        // It sits only from the Free pose, so a pose held for something else is left alone.
        if (pose != null && pose.Current == SettlerPose.Kind.None) pose.SitGround();
        return true;
    }

    /// <summary>
    /// Raises the citizen's health to the given share of its maximum, when
    /// it is below that.
    /// </summary>
    private void RaiseTo(float fraction)
    {
        // Never lowers health. With a maximum of 100, a citizen at 10 goes to 25, while one at 40
        // stays at 40.
        Humanoid body = _citizen.Body;
        if (body.GetHealthPercentage() < fraction)
            body.SetHealth(body.GetMaxHealth() * fraction);
    }

    /// <summary>
    /// The distance to the nearest threat within 20 m, or Mathf.Infinity when there is none.
    /// </summary>
    private float NearestHostile()
    {
        float nearest = Mathf.Infinity;
        // The PassiveMobs global key is read once and passed to every IsThreat call.
        bool nightKey = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs);
        // s_nearby is a shared static list, cleared before each use.
        s_nearby.Clear();
        Character.GetCharactersInRange(transform.position, 20f, s_nearby);
        // Asked as if the citizen were up, so that lying down does not change
        // who counts as a threat (see KnockOutHooks.AsIfUp).
        KnockOutHooks.AsIfUp = true;
        // The finally block puts AsIfUp back even if IsThreat throws, so the flag never stays on.
        try
        {
            foreach (Character other in s_nearby)
            {
                if (other == null) continue;
                float sd = Vector3.Distance(transform.position, other.transform.position);
                // IsThreat is asked only about characters nearer than the best found so far.
                if (sd < nearest && IsThreat(_citizen.Body, other, sd, nightKey, 0)) nearest = sd;
            }
        }
        finally
        {
            KnockOutHooks.AsIfUp = false;
        }
        return nearest;
    }

    private void Travel(CitizenRecord r)
    {
        Vector3 dest = Citizen.ToVector3(r.ColonyPos);
        _citizen.Status = "$vc_status_on_way";
        // Arrived is judged on the distance across the ground only, ignoring height.
        if (LeftBehind.Arrived(Utils.DistanceXZ(transform.position, dest)))
        {
            // Walked there: the citizen is marked as arrived.
            Idle();
            // False marks a walked arrival; MoveToCampEdge passes true for a moved one.
            _citizen.MarkReached(false);
            // Counted with the others that arrived on foot.
            LeftBehindWatch.ArrivedOnFootCount++;
            Log.Event($"vc_leftbehind: {r.Name} arrived on foot");
            // A null id is sent as an empty string.
            ZRoutedRpc.instance?.InvokeRoutedRPC("vc_LeftBehindArrived", r.Id ?? "");
        }
        else
        {
            // Past its time with no player near: ask, at most every ten
            // seconds, for the citizen to be moved to the camp.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            if (LeftBehind.TimeUp(r.Arrives, now) &&
                !Player.IsPlayerInRange(transform.position, LeaveSeconds) &&
                Time.time >= _askMoveAt)
            {
                // The ten-second gate keeps the request from repeating every tick.
                _askMoveAt = Time.time + 10f;
                ZRoutedRpc.instance?.InvokeRoutedRPC("vc_LeftBehindMove", r.Id ?? "");
            }
            // It keeps walking while the move is pending.
            GoTo(dest, 4f);
        }
    }

    /// <summary>
    /// Puts the citizen at the given spot by the camp's edge, on the arrival
    /// stand there when its area is loaded, and marks it as arrived. Does
    /// nothing while a player is near.
    /// </summary>
    internal void MoveToCampEdge(Vector3 spot)
    {
        // Someone is by: it keeps walking, and arrives on foot.
        if (Player.IsPlayerInRange(transform.position, LeaveSeconds)) return;
        // Snapped to the arrival stand when the area is loaded: where it is
        // free to stand, not buried in a wall.
        if (ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(spot))
        {
            // The stand is looked up 0.3 m below the spot, and the result is lifted back by the
            // same 0.3 m.
            Vector3? stand = ArrivalStand.At(spot - Vector3.up * 0.3f);
            if (stand.HasValue) spot = stand.Value + Vector3.up * 0.3f;
        }
        CitizenRecord r = _citizen.Record;
        _citizen.MarkReached(true);
        // PlaceAt returns the spot actually used, and that spot is what the log line and _trapped
        // get.
        Vector3 at = PlaceAt(spot);
        _trapped.Arrived(at.x, at.z);
        Log.Event($"vc_leftbehind: {r.Name} moved to the camp's edge at ({at.x:0}, {at.z:0})");
        ZRoutedRpc.instance?.InvokeRoutedRPC("vc_LeftBehindArrived", r.Id ?? "");
    }

    private void LeaveForGood(CitizenRecord r)
    {
        // The way off is away from the nearest town hall. Out of every
        // player's sight the citizen is gone at once; with a player by, it
        // walks off for a minute first.
        _citizen.Status = "$vc_status_leaving";
        // A negative _leavingSince marks the first call; the direction and the target are fixed
        // only then.
        if (_leavingSince < 0f)
        {
            _leavingSince = Time.time;
            ColonyBuilding nearest = null;
            foreach (ColonyBuilding b in ColonyBuilding.TownHalls())
                if (nearest == null || Utils.DistanceXZ(b.transform.position, transform.position) <
                                       Utils.DistanceXZ(nearest.transform.position, transform.position))
                    nearest = b;
            // Away from the nearest town hall, or along the citizen's facing when there is none.
            Vector3 dir = nearest != null ? transform.position - nearest.transform.position : transform.forward;
            dir.y = 0f;
            // Standing on the town hall's own spot gives a near-zero vector; world forward is used
            // instead so normalizing does not fail.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            // The target is 80 m out along that direction.
            _leaveTo = transform.position + dir.normalized * 80f;
        }
        bool watched = Player.IsPlayerInRange(transform.position, LeaveSeconds);
        // It is destroyed at once when unseen, or after LeaveSeconds of walking while seen.
        if (!watched || Time.time - _leavingSince >= LeaveSeconds)
        {
            Log.Info(r.Name + " has left for good (" + (watched ? "after a minute's walk" : "out of everyone's sight") + ")");
            ZNetScene.instance.Destroy(gameObject);
        }
        else GoTo(_leaveTo, 2f, false);
    }

    internal IndoorReason IndoorsForTest => _indoors;

    /// <summary>
    /// The day's length in seconds (0 when it is not known), from EnvMan.
    /// </summary>
    private static float DayLength =>
        EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 0f;

    internal bool EveningBegunForTest => _eveningBegun;

    /// <summary>
    /// How long this citizen waits today for its own moment (OwnMoment.Wait).
    /// </summary>
    private float MomentWait(Moment moment) =>
        OwnMoment.Wait(moment, _citizen.Record.Id, Today(), ColonyRandom.Seed, DayLength);

    /// <summary>
    /// Says once, in the log, why a citizen is doing something late.
    /// </summary>
    private void NoteWait(Moment moment, double began, float wait)
    {
        // Silent for the same moment with the same start; a new day or a new raid end logs again.
        if (_notedMoment == moment && _notedAt == began) return;
        _notedMoment = moment;
        _notedAt = began;
        Log.Info($"{_citizen.CitizenName} waits for their own moment ({moment}, {wait:0} s)");
    }

    /// <summary>
    /// Whether it is night for this citizen: each goes in a little before
    /// nightfall, and one that went in for the night comes out a little
    /// after sunrise, at its own moment.
    /// </summary>
    private bool NightForThem(bool night)
    {
        // Cleared on every call; it is set again only when the dawn hold applies.
        _dawnHeld = false;
        if (night || EnvMan.instance == null)
        {
            // At night the daytime clock is reset, so the next morning's wait starts fresh.
            _daySeenAt = -1f;
            return night;
        }
        float fraction = EnvMan.instance.GetDayFraction();
        float length = DayLength;
        // From 0.7 of the day onward, GoesInEarly decides whether this citizen already counts it
        // as night.
        if (fraction >= 0.7f)
            return OwnMoment.GoesInEarly(fraction, MomentWait(Moment.GoingIn), length);
        // Only a citizen that is inside for the night stays in past sunrise.
        if (_indoors != IndoorReason.Night || !_inside) return false;
        // Set on the first daytime call, so the dawn wait runs from when day was first seen.
        if (_daySeenAt < 0f) _daySeenAt = Time.time;
        // Not everyone at once: each stays in its own while past sunrise.
        float wait = MomentWait(Moment.Dawn);
        if (!OwnMoment.StaysInAtDawn(fraction, Time.time - _daySeenAt, wait, length))
            return false;
        NoteWait(Moment.Dawn, Today(), wait);
        _dawnHeld = true;
        return true;
    }

    /// <summary>
    /// Says, when a citizen goes in for the night before nightfall, how early
    /// it went.
    /// </summary>
    private void NoteGoingIn(IndoorReason reason)
    {
        // Logged only for a fresh going-in for the night before nightfall. At 0.72 of the day,
        // 0.75 minus 0.72 leaves 0.03 of a day, which DaySeconds turns into seconds.
        if (reason != IndoorReason.Night || _indoors == IndoorReason.Night ||
            EnvMan.instance == null || EnvMan.IsNight()) return;
        Log.Info($"{_citizen.CitizenName} goes in at their own moment " +
                 $"({OwnMoment.DaySeconds(0.75f - EnvMan.instance.GetDayFraction(), DayLength):0} s before nightfall)");
    }

    /// <summary>
    /// After a raid, a citizen that sheltered inside stays there until its
    /// own moment, so not everyone comes out at once. One on duty is not held.
    /// </summary>
    private IndoorReason AfterRaid(IndoorReason reason, bool onDuty)
    {
        // The hold applies only when it sheltered for a raid, now has no reason to be in, is
        // inside and is not on duty. Every other case clears the start time.
        if (onDuty || _indoors != IndoorReason.Raid || reason != IndoorReason.None || !_inside)
        {
            _raidOverAt = -1f;
            return reason;
        }
        // The wait runs from the first call after the raid ended.
        if (_raidOverAt < 0f) _raidOverAt = Time.time;
        float wait = MomentWait(Moment.RaidEnd);
        if (!OwnMoment.StaysAfterRaid(_indoors, reason, Time.time - _raidOverAt, wait)) return reason;
        NoteWait(Moment.RaidEnd, _raidOverAt, wait);
        // Returning Raid keeps the citizen sheltering for this tick.
        return IndoorReason.Raid;
    }

    /// <summary>
    /// Whether the evening has begun for this citizen: not everyone in one
    /// motion, each waits its own while, measured from when the evening was
    /// first seen.
    /// </summary>
    private bool EveningStartedForThem(float fraction)
    {
        // Set on the first call, so the wait runs from when the evening was first seen.
        if (_eveningSeenAt < 0f) _eveningSeenAt = Time.time;
        float wait = MomentWait(Moment.Evening);
        if (OwnMoment.EveningStarted(fraction, Time.time - _eveningSeenAt, wait, DayLength))
            return true;
        NoteWait(Moment.Evening, Today(), wait);
        return false;
    }

    /// <summary>
    /// When the found way to the goal leaves its tile and comes back into
    /// it, asks the way again in two legs, through where it came in or where
    /// it first left, and takes the shorter one that joins up.
    /// </summary>
    private void MendTileLoop(Vector3 goal)
    {
        // The agent's current way as a live list; it is rewritten in place further on.
        List<Vector3> path = s_path(this);
        Pathfinding map = Pathfinding.instance;
        if (path == null || path.Count < 2 || map == null) return;
        s_loopPoints.Clear();
        foreach (Vector3 p in path) s_loopPoints.Add(CoreVectors.V(p));
        float tile = map.m_tileSize;
        // Enters and leaves each mark a kind of loop; the split points they give are used only
        // when that kind was found.
        bool enters = TileLoops.Split(s_loopPoints, tile, out Vec3 splitAt);
        bool leaves = TileLoops.SplitLeaving(s_loopPoints, tile, out Vec3 leaveAt);
        if (!enters && !leaves)
        {
            TileLoopsForTest?.Add($"{_citizen.CitizenName} to ({goal.x:0.0}, {goal.z:0.0}): {path.Count} corners from ({path[0].x:0.0}, {path[0].z:0.0}), " +
                $"in {TileLoops.Entered(s_loopPoints, tile)}, long {TileLoops.Long(s_loopPoints)}: no split" +
                (TileLoops.Long(s_loopPoints) ? $"; {WayLength(path[0], path):0.0} m, at each crossing {CrossingsForTest(map, path)}" : ""));
            return;
        }
        // Ask refuses a retry made too soon after the last try, or for a goal whose legs were
        // already turned down.
        if (!TileLoops.Ask(enters && TileLoops.ReEntered(s_loopPoints, tile) >= 0,
            _tileLoopTriedAt, CoreVectors.V(_tileLoopKeptFor), _tileLoopKeptAt, CoreVectors.V(goal), Time.time))
        {
            TileLoopsForTest?.Add($"{_citizen.CitizenName} to ({goal.x:0.0}, {goal.z:0.0}): left alone " +
                $"(tried {Time.time - _tileLoopTriedAt:0.0} s ago, legs not taken {(_tileLoopKeptAt < 0 ? "-" : (Time.time - _tileLoopKeptAt).ToString("0.0"))} s ago)");
            return; // asked too recently, or the legs already came back asking too
        }
        TileLoopsTriedForTest++;
        _tileLoopTriedAt = Time.time;
        Vector3 start = path[0];
        Vector3 end = path[path.Count - 1];
        float wayLength = WayLength(start, path);
        // -1 marks an unasked or failed split, and Pick and LeaveAlone read it that way.
        float split = enters ? Legs(map, start, splitAt, end, s_firstLeg, s_secondLeg) : -1f;
        bool askLeaving = TileLoops.AskLeaving(leaves, wayLength, split);
        float left = askLeaving ? Legs(map, start, leaveAt, end, s_leftFirstLeg, s_leftSecondLeg) : -1f;
        // Pick gives 0 for keeping the way, 1 for the split where it came in, and 2 for the split
        // where it first left.
        int take = TileLoops.Pick(wayLength, split, left);
        TileLoopsForTest?.Add($"{_citizen.CitizenName} to ({goal.x:0.0}, {goal.z:0.0}), {wayLength:0.0} m: " +
            (enters ? $"split where it came in at ({splitAt.X:0.0}, {splitAt.Z:0.0}) {LegsSaid(split)}" : "no split where it came in") + ", " +
            (askLeaving ? $"where it first left at ({leaveAt.X:0.0}, {leaveAt.Z:0.0}) {LegsSaid(left)}" : leaves ? "where it first left not asked" : "none where it first left") + ": " +
            (take == 1 ? "taken where it came in" : take == 2 ? "taken where it first left" : "not taken") +
            (take == 0 && TileLoops.Long(s_loopPoints) ? $"; at each crossing {CrossingsForTest(map, path)}" : ""));
        if (take == 0)
        {
            // When LeaveAlone agrees, the goal and the time are kept so that Ask refuses this goal
            // for a while.
            if (TileLoops.LeaveAlone(enters, split, askLeaving, left))
            {
                _tileLoopKeptFor = goal;
                _tileLoopKeptAt = Time.time;
            }
            return;
        }
        List<Vector3> firstLeg = take == 1 ? s_firstLeg : s_leftFirstLeg;
        List<Vector3> secondLeg = take == 1 ? s_secondLeg : s_leftSecondLeg;
        Vec3 at = take == 1 ? splitAt : leaveAt;
        float way = take == 1 ? split : left;
        // A successful mend clears both clocks, so the next way can be judged at once.
        _tileLoopKeptAt = _tileLoopTriedAt = -1f;
        path.Clear();
        path.AddRange(firstLeg);
        // Starts at 1: the second leg's first corner joins the first leg's last, so copying it
        // would add a point twice.
        for (int i = 1; i < secondLeg.Count; i++) path.Add(secondLeg[i]);
        TileLoopsMendedForTest++;
        // One line per destination, not one per mending.
        if (Utils.DistanceXZ(goal, _tileLoopToldFor) < 1f) return;
        _tileLoopToldFor = goal;
        Log.Info($"{_citizen.CitizenName}'s way to ({goal.x:0.0}, {goal.z:0.0}) went the long way {(take == 1 ? "into its tile" : "out of its tile and back")} of the walking map: " +
            $"asked again from ({at.X:0.0}, {at.Z:0.0}), {way:0.0} m for {wayLength:0.0}");
    }

    /// <summary>
    /// Asks the two legs of a way through the split point: their length
    /// together, or negative when either is not found or they do not join.
    /// </summary>
    private float Legs(Pathfinding map, Vector3 start, Vec3 split, Vector3 end, List<Vector3> first, List<Vector3> second)
    {
        Vector3 at = CoreVectors.U(split);
        TileLoopsLegAsksForTest++;
        // Each GetPath fills the given list; a failed ask or an empty list gives -1.
        if (!map.GetPath(start, at, first, m_pathAgentType, false, true, false) || first.Count == 0) return -1f;
        TileLoopsLegAsksForTest++;
        if (!map.GetPath(at, end, second, m_pathAgentType, false, true, false) || second.Count == 0) return -1f;
        // The length runs from the start through the first leg, then from that leg's end through
        // the second leg.
        return TileLoops.LegsJoin(CoreVectors.V(first[first.Count - 1]), split, CoreVectors.V(second[0]), CoreVectors.V(second[second.Count - 1]), CoreVectors.V(end))
            ? WayLength(start, first) + WayLength(first[first.Count - 1], second) : -1f;
    }

    /// <summary>
    /// Any length that is not positive, zero included, reads as "no legs that join".
    /// </summary>
    private static string LegsSaid(float legs) => legs > 0f ? $"{legs:0.0} m" : "no legs that join";
}
}
