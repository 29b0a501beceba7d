/*
 * Base for the per-citizen brain of a job. It holds the citizen and his AI, both given once at
 * construction, and exposes the hooks its owner calls around the work cycle: Tick while he works,
 * Resume on his return, FinishingBeforeNight and OnNight around sunset, and Stop when the job is
 * handed off. Every hook except Tick has an empty or false default, so a brain overrides only what
 * it needs.
 */
namespace VikingColonies.Jobs;

using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;

/// <summary>
/// One job's brain, ticked while the citizen works. Subclasses implement Tick().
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

    /// <summary>
    /// Called when he goes back to work.
    /// Default: nothing to re-take.
    /// </summary>
    public virtual void Resume()
    {
    }

    /// <summary>
    /// The sun is about to set with him carrying something: say whether he's closer to
    /// his workplace now than to the drop-off strip. Default: carries nothing.
    /// </summary>
    public virtual bool FinishingBeforeNight(float dt) => false;

    /// <summary>
    /// The sun has just gone down on him: leave him with a plan for what he does now.
    /// Default: keep doing what he's doing.
    /// </summary>
    public virtual void OnNight()
    {
    }

    /// <summary>
    /// The job has been handed to someone else (or the brain is being replaced):
    /// drop the claim on the workplace so it can be picked again.
    /// </summary>
    public virtual void Stop()
    {
    }

    public abstract void Tick(float dt);
}
