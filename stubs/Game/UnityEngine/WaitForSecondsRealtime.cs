// Stand-in for UnityEngine.WaitForSecondsRealtime: a coroutine waits this many seconds of unscaled time.
namespace UnityEngine
{
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double waitUntil = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0) waitUntil = Time.unscaledTimeAsDouble + waitTime;
                // This reads unscaled frame time, where Unity's version reads
                // realtimeSinceStartup.
                if (Time.unscaledTimeAsDouble < waitUntil) return true;
                waitUntil = -1;
                return false;
            }
        }
    }
}
