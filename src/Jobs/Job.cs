/*
 * Base for job brains: it holds the citizen and its AI and leaves Tick to each subclass.
 * WaitsForRoom asks the building's WorkerModule whether this citizen must wait, and it keeps the
 * last answer so that only changes get logged. WaitNear uses a per-job JobWait to choose between
 * free time and standing close by. The lifecycle hooks do nothing by default.
 */
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Jobs;

/// <summary>
/// A job's brain: ticked on the owner while the worker holds the job.
/// </summary>
public abstract class Job
{
    protected Job(Citizen citizen, CitizenAI ai)
    {
        Citizen = citizen;
        Ai = ai;
    }

    protected Citizen Citizen { get; }
    protected CitizenAI Ai { get; }

    public abstract void Tick(float dt);

    /// <summary>
    /// True while the worker has to wait because the building's work level doesn't
    /// cover them yet. The change is logged once when it turns, and the worker spends
    /// the wait in free time by the building.
    /// </summary>
    protected bool WaitsForRoom(ColonyBuilding hut)
    {
        // A missing or invalid hut yields no module, and that counts as not waiting, so the worker
        // carries on with the job.
        var slots = hut != null && hut.IsValid ? hut.GetComponent<WorkerModule>() : null;
        var waiting = slots != null && slots.Waits(Citizen.Id);
        // The flag starts false, so the first tick that isn't waiting logs nothing. Only a turn in
        // either direction writes a line.
        if (waiting != _waitingForRoom)
        {
            _waitingForRoom = waiting;
            Log.Info(waiting
                ? $"{Citizen.CitizenName} waits: the {hut.TypeId} {hut.Id} works as level {hut.WorkLevel} of {hut.Level}"
                : $"{Citizen.CitizenName} works again at the {hut?.TypeId} {hut?.Id}");
        }
        if (!waiting) return false;

        Citizen.Status = "$vc_status_waits_room";
        // Free time is centred on the hut, so the worker stays near it while waiting.
        Ai.FreeTime(hut.transform.position);
        return true;
    }

    private bool _waitingForRoom;

    /// <summary>True while this worker waits for its building's level to cover them.</summary>
    public bool WaitingForRoom => _waitingForRoom;

    /// <summary>
    /// Each job instance has its own JobWait, so the rhythm of free time is kept per worker.
    /// </summary>
    private readonly JobWait _wait = new();

    /// <summary>
    /// Whether this stretch of waiting is spent as free time.
    /// </summary>
    protected bool WaitIsFreeTime() => _wait.Waited(UnityEngine.Time.time);

    /// <summary>
    /// Waits near a spot between spells of work: free time when it's due,
    /// otherwise standing close by.
    /// </summary>
    protected void WaitNear(UnityEngine.Vector3 near, float reach)
    {
        // When it isn't free time, GoTo returns true once the worker is within reach, and only
        // then does the worker idle.
        if (WaitIsFreeTime()) Ai.FreeTime(near);
        else if (Ai.GoTo(near, reach)) Ai.Idle();
    }

    public virtual void Resume() { }

    /// <summary>
    /// By default this reports that nothing is left to finish before night.
    /// </summary>
    public virtual bool FinishingBeforeNight(float dt) => false;

    public virtual void OnNight() { }

    public virtual void Stop() { }
}
