/*
 * A timer that can be started again: NaN marks it unstarted, so a new or cleared Cooldown is ready
 * at once. A now earlier than the start counts as ready, so a clock set back can't block it. With
 * 5 s, started at 10, it is ready from 15.
 */
namespace VikingColonies.Core
{
    // Ready when it was never started or was cleared, when the clock went back, or once the given seconds have
    // passed since Start.
    public sealed class Cooldown
    {
        public Cooldown(double seconds) { _seconds = seconds; }

        public bool Ready(double now) { return double.IsNaN(_started) || now < _started || now - _started >= _seconds; }
        public void Start(double now) { _started = now; }
        public void Clear()           { _started = double.NaN; }

        private readonly double _seconds;
        private double _started = double.NaN;
    }
}
