using System;

namespace VikingColonies.Core
{
    // A settler on their way here who may never make it: past the limit of
    // walking, the walk counts as timed out.
    public sealed class WalkInWatch
    {
        public const float GiveUpSeconds = 180f;

        public float Walked { get; private set; }

        public bool TimedOut { get { return Walked >= GiveUpSeconds; } }

        // Seconds moved on the way here, and only then.
        public void Walk(float seconds) { Walked += Math.Max(0f, seconds); }

        // A settler who is here.
        public void Reset() { Walked = 0f; }
    }
}
