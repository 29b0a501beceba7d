/*
 * Runs each tick for a settler with no job and picks one action in priority order: idle with no
 * colony, walk to a new workplace, deliver carried goods, then free time or wait at his own spot.
 * Delivery state lives in the instance and has to carry across ticks for one settler. The drop-off
 * start time measures the patience window, and the pause time blocks new tries for 300 seconds
 * after he gives up. FullChestRun is chosen when a deposit reports a full chest, and it gets the
 * first say on each later delivery tick.
 */
namespace VikingColonies.Jobs;

using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;

// The settler with no job: heading to a new workplace, he walks there; carrying goods,
// he takes them to the Town Hall's chest first; otherwise he spends free time around
// his colony, or (with free time off in the config) waits at his own spot there.
internal sealed class JoblessRoutine
{
    private const float DropOffReach = 2.5f;           // reach to settle his load in the Town Hall's chest
    private const float DropOffPatience = 60f;         // seconds of trying before keeping a load for now
    private readonly ReachClock _dropOffClock = new();
    private float _dropOffSince = -1f; // when he started carrying goods to the Town Hall
    private float _dropOffPausedUntil; // after giving up, wait a while instead of trying every tick
    private readonly FullChestRun _fullChest = new();

    public void Tick(CitizenAI ai, Citizen citizen, bool headingToWork)
    {
        var rec = citizen.Record;
        if (!rec.HasColony)
        {
            citizen.Status = "$vc_status_no_colony";
            ai.Idle();
            return;
        }

        // Heading to work takes priority over delivering a load. GoTo returning true means he has
        // arrived, and he then idles there.
        if (headingToWork && rec.WorkplacePos != null)
        {
            citizen.Status = "$vc_status_heading_to_work";
            if (ai.GoTo(Citizen.ToVector3(rec.WorkplacePos), 3f, false))
            {
                ai.Idle();
            }
            return;
        }

        // A load he carries goes to the colony first.
        if (citizen.Carry.Total > 0 && DropOff(ai, citizen))
        {
            return;
        }

        citizen.Status = "$vc_status_jobless";
        if (rec.ColonyPos == null)
        {
            ai.Idle();
            return;
        }
        if (ColonyConfig.FreeTime.Value)
        {
            ai.FreeTime(Citizen.ToVector3(rec.ColonyPos));
            return;
        }
        // He walks to his own spot near the colony and waits there.
        GroundPoint at = JoblessSpot.For(new(rec.ColonyPos[0], rec.ColonyPos[2]), citizen.Id);
        if (ai.GoTo(new Vector3(at.X, rec.ColonyPos[1], at.Z), 1.5f, false))
        {
            ai.Idle();
        }
    }

    // Takes his load to the Town Hall's chest. After DropOffPatience seconds of trying,
    // he keeps hold of the goods and pauses before trying again.
    private bool DropOff(CitizenAI ai, Citizen citizen)
    {
        // During a pause he isn't delivering, so Tick goes on to free time or waiting.
        if (Time.time < _dropOffPausedUntil) return false;
        ColonyBuilding townHall = ColonyBuilding.FindTownHall(citizen.Record.ColonyId);
        // Asked first, even with a null hall; when it claims the tick nothing else in DropOff
        // runs.
        if (_fullChest.Tick(citizen, ai, townHall, null, "$vc_status_delivering_hall_full"))
        {
            return true;
        }
        if (townHall == null || !townHall.IsValid || townHall.Storage == null) return false;

        // The patience clock starts on his first real try, not when he picked up the load.
        if (_dropOffSince < 0f) _dropOffSince = Time.time;
        citizen.Status = "$vc_status_delivering";
        // Example: a first try at time 100 runs out on a tick at 160.5; he then keeps the load and
        // doesn't try again until 460.5.
        if (Time.time - _dropOffSince > DropOffPatience)
        {
            // He couldn't reach the chest in time: he keeps the load for now.
            Log.Info(citizen.CitizenName + " couldn't put their load in the Town Hall's chest; they keep it for now");
            Pause();
            return false;
        }

        // While the reach can't take yet, the tick still counts as delivering, so he doesn't drift
        // off to idle on the way.
        if (!ReachRules.MayTake(ai.Reach(townHall.transform.position, DropOffReach, _dropOffClock, false, "the Town Hall's chest", "put the load in"))) return true;
        ai.Idle();
        var result = townHall.Storage.TryDeposit(citizen.Carry);
        // On Busy the patience clock keeps running across the retries.
        if (result == StorageModule.DepositResult.Busy)
        {
            return true; // the chest is busy; try again next tick
        }
        // Saved after every deposit that wasn't busy, whether or not the chest was full.
        citizen.SaveCarry();
        // A full chest with no run chosen by FullChestRun means a pause. Otherwise the patience
        // clock restarts, either for the next load or for the run Choose set up.
        if (result == StorageModule.DepositResult.StorageFull && !_fullChest.Choose(citizen, townHall))
        {
            Pause();
        }
        else
        {
            _dropOffSince = -1f; // the clock starts over
        }
        return true;
    }

    /// <summary>His goods stay with him: wait a while before trying again so it
    /// isn't a fresh 60-second wait every idle cycle.</summary>
    private void Pause()
    {
        _dropOffSince = -1f;
        // 300 seconds is five times DropOffPatience.
        _dropOffPausedUntil = Time.time + 300f;
    }
}
