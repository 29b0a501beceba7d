/*
 * Adds up walking time toward a fixed limit: negative amounts add nothing, and TimedOut stays true
 * from 180 seconds until Reset sets it back to zero.
 */
using System;

namespace VikingColonies.Core
{
    public sealed class WalkInWatch
    {
        public const float GiveUpSeconds = 180f;

        public float Walked { get; private set; }
        public bool TimedOut { get { return Walked >= GiveUpSeconds; } }

        public void Walk(float seconds)
        {
            Walked += Math.Max(0f, seconds);
        }

        public void Reset()
        {
            Walked = 0f;
        }
    }
}
