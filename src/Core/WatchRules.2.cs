namespace VikingColonies.Core
{
    // A watched settler's pose is logged when it changes, and the same one again
    // only every few seconds.
    public static class WatchRules
    {
        // Seconds between repeats of a pose that has not changed.
        public const double SameLineEvery = 5.0;

        // True when this pose should be logged: the first pose, a new one, or the
        // same one after SameLineEvery seconds.
        public static bool ShouldLog(string line, string last, double secondsSinceLast)
        {
            // A null last means nothing has been logged yet, so the first pose is always logged.
            return last == null || line != last || secondsSinceLast >= SameLineEvery;
        }
    }
}
