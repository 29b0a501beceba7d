using VikingColonies.AI;

namespace VikingColonies.Jobs
{
    // One citizen's active task. All real state lives with the Citizen, so a job can pick up
    // where it left off.
    public abstract class Job
    {
        /// <summary>
        /// The job only holds references; the citizen and AI stay owned by whoever created the job.
        /// </summary>
        protected Citizens.Citizen Citizen { get; }
        protected CitizenAI Ai { get; }

        /// <summary>
        /// Both are stored as given; a job built with null citizen or AI fails later, on its first
        /// Tick.
        /// </summary>
        protected Job(Citizens.Citizen citizen, CitizenAI ai)
        {
            Citizen = citizen;
            Ai = ai;
        }

        // Called every frame while this is the citizen's job. Do one small thing per tick.
        public abstract void Tick(float dt);

        // Time to work again; whatever the job was in the middle of is still there to be done.
        public virtual void Resume() { }

        // Sundown. Return true once the job has reached a safe stopping point; false for a job
        // with nothing to finish.
        public virtual bool FinishingBeforeNight(float dt) => false;

        // Night proper.
        public virtual void OnNight() { }

        // This citizen has put the job down. State whose reason is gone must not survive it.
        public virtual void Stop() { }
    }
}
