/*
 * Decides whether a watch's progress line is written: a first or changed line at once, and an
 * unchanged one only after SameLineEvery seconds.
 */
namespace VikingColonies.Core
{
    // How often a watch's log progress line is said again when it does not change: a vc_goto
    // that cannot be met says the same line every second, and a watch must not write the same
    // sentence a second in its own log for the watch's whole length. A change of line is said
    // at once.
    public static class WatchRules
    {
        public const double SameLineEvery = 5.0;

        public static bool ShouldLog(string line, string last, double secondsSinceLast)
        {
            return last == null || line != last || secondsSinceLast >= SameLineEvery;
        }
    }
}
