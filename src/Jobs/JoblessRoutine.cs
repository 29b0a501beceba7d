/*
 * Runs each tick for a citizen without a job, in priority order. A citizen with no colony idles.
 * One heading to work walks to her workplace. A non-empty carry goes to the Town Hall chest.
 * Otherwise she takes free time or stands at a cached spot by her hall. Delivery gives up after 60
 * s and then pauses for 300 s, and a full chest is handed to FullChestRun. All this state lives in
 * the instance, so each citizen needs her own.
 */
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Jobs;

/// <summary>
/// What a citizen does when she holds no job: she heads out to her workplace when
/// she is about to start, hands in what she's carrying at the Town Hall, and waits
/// by her hall the rest of the time. Owner-only.
/// </summary>
internal sealed class JoblessRoutine
{
    /// <summary>
    /// This is the number of seconds a single delivery attempt may run before she gives up and
    /// pauses.
    /// </summary>
    private const float DropOffPatience = 60f;

    // The spot by her hall, picked once and kept for 30 s.
    private UnityEngine.Vector3 _spot, _spotFor;
    /// <summary>
    /// Negative infinity makes the first call to Spot always pick a fresh spot.
    /// </summary>
    private float _spotAt = float.NegativeInfinity;

    public void Tick(CitizenAI ai, Citizen citizen, bool headingToWork)
    {
        var record = citizen.Record;
        if (!record.HasColony)
        {
            citizen.Status = "$vc_status_no_colony"; // loose in the world
            ai.Idle();
            return;
        }

        // This applies only when a workplace position is known; otherwise she falls through to the
        // jobless steps.
        if (headingToWork && record.WorkplacePos != null)
        {
            citizen.Status = "$vc_status_heading_to_work";
            if (ai.GoTo(Citizen.ToVector3(record.WorkplacePos), 4f)) ai.Idle();
            return;
        }

        // When DropOff returns false (paused, no usable hall, or gave up), she falls through and
        // waits by the hall with her load still on her.
        if (citizen.Carry.Total > 0 && DropOff(ai, citizen)) return;

        citizen.Status = "$vc_status_jobless";
        if (record.ColonyPos == null) { ai.Idle(); return; }

        var hall = Citizen.ToVector3(record.ColonyPos);
        if (ColonyConfig.FreeTime.Value) ai.FreeTime(hall);
        else if (ai.GoTo(Spot(ai, citizen, hall), 1.5f)) ai.Idle();
    }

    /// <summary>Her resting spot by her hall, kept for 30 s.</summary>
    private Vector3 Spot(CitizenAI ai, Citizen citizen, Vector3 hall)
    {
        // Reusing the spot needs the same hall and less than 30 s since the pick. For example, a
        // spot picked at 100 s is reused until just before 130 s.
        if (_spotFor == hall && Time.time - _spotAt < 30f) return _spot;
        _spotFor = hall;
        _spotAt = Time.time;
        var spots = JoblessSpot.Candidates(new GroundPoint(hall.x, hall.z), citizen.Id);
        // Without a zone system, the hall's own height serves as the ground height.
        var ground = (ZoneSystem.instance != null) ? ZoneSystem.instance.GetGroundHeight(hall) : hall.y;
        StandAsk ask = JoblessSpot.Ask(CoreVectors.V(hall), ground, spots,
            StandWorld.Fires(citizen.ColonyId), StandWorld.Doors());
        // The first candidate at hall height is the fallback for Pick, so Candidates must return
        // at least one spot.
        _spot = ai.Stand.Pick(ask, new Vector3(spots[0].X, hall.y, spots[0].Z), citizen.transform.position);
        return _spot;
    }

    private bool DropOff(CitizenAI ai, Citizen citizen)
    {
        // During a pause she keeps her load and skips delivery entirely.
        if (Time.time < _dropOffPausedUntil) return false;
        var townHall = ColonyBuilding.FindTownHall(citizen.Record.ColonyId);
        // Once a run to another chest is under way, it takes over the tick.
        if (_fullChest.Tick(citizen, ai, townHall, null,
            "$vc_status_delivering_hall_full")) return true;
        if (townHall == null || !townHall.IsValid || townHall.Storage == null) return false;

        // The first tick of an attempt starts the patience clock; -1 means no attempt is running.
        if (_dropOffSince < 0f) _dropOffSince = Time.time;
        citizen.Status = "$vc_status_delivering";
        // For example, an attempt started at 10 s is given up at just after 70 s, and the pause
        // then lasts until 370 s.
        if (Time.time - _dropOffSince > DropOffPatience)
        {
            Log.Info($"{citizen.CitizenName} couldn't put their load in the Town Hall's chest; they keep it for now");
            Pause();
            return false;
        }
        // While the chest is out of reach she keeps walking, and the tick counts as used.
        if (!ReachRules.MayTake(ai.Reach(townHall.transform.position, ReachKind.Chest, _dropOffClock,
            "the Town Hall's chest", "put the load in"))) return true;

        ai.Idle();
        var outcome = townHall.Storage.TryDeposit(citizen.Carry);
        // A Busy result keeps the attempt and its clock running, so a long wait can still run into
        // the 60 s limit.
        if (outcome == StorageModule.DepositResult.Busy) return true; // another settler at it is just a wait
        // The carry is saved after every deposit that wasn't Busy, whatever the outcome.
        citizen.SaveCarry();
        // A full chest with no other chest chosen leads to a pause. Any other outcome ends the
        // attempt and resets the clock.
        if (outcome == StorageModule.DepositResult.StorageFull
            && !_fullChest.Choose(citizen, townHall)) Pause();
        else _dropOffSince = -1f;
        return true;
    }

    private void Pause()
    {
        _dropOffSince = -1f;
        _dropOffPausedUntil = Time.time + 300f; // don't hammer a chest with no room in it
    }

    private readonly ReachClock _dropOffClock = new();
    private float _dropOffSince = -1f;      // when the current walk to the Town Hall chest began
    private float _dropOffPausedUntil;      // after the chest has refused her: no walking back at it for a while
    private readonly FullChestRun _fullChest = new();   // delivering elsewhere when the hall's chest is full
}
