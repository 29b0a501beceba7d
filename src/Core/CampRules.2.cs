using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// When a camp may be brought to its next level: never past its hall's level, never while work is
    /// under way, and only with a builder hut able to build that level.
    /// </summary>
    public static class CampRules
    {
        /// <summary>The first level a camp has once set up.</summary>
        public const int FirstLevel = 1;

        /// <summary>How long to wait before looking at a refused spot again.</summary>
        public const double RedRecheckSeconds = 60.0;

        /// <summary>
        /// The next level a camp may be brought to: last improved to <paramref name="campLevel"/> by
        /// a hall standing at <paramref name="hallLevel"/>, with <paramref name="busy"/> work under
        /// way. A camp may not outlevel its hall. Zero = not at this time.
        /// </summary>
        public static int NextLevel(int hallLevel, int campLevel, bool busy, int builderHutLevel)
        {
            int next = HallAllows(hallLevel, campLevel, busy);
            // Builder hut level 0 counts as having no hut, so the check stops before MayBuild is
            // asked.
            return next > 0 && builderHutLevel > 0 && HutLevels.MayBuild(builderHutLevel, next, false)
                ? next
                : 0;
        }

        /// <summary>
        /// True when the hall would allow the next level but no builder hut can build it.
        /// </summary>
        public static bool WaitsForBuilder(int hallLevel, int campLevel, bool busy, int builderHutLevel)
        {
            // Both calls use the same inputs, so this is true only when the hall alone would allow
            // a level.
            return HallAllows(hallLevel, campLevel, busy) > 0
                && NextLevel(hallLevel, campLevel, busy, builderHutLevel) == 0;
        }

        /// <summary>
        /// The level the hall itself would allow, ignoring who is present to do the work: zero while
        /// busy, before the camp is set up, or when the camp already stands as high as it may go.
        /// </summary>
        private static int HallAllows(int hallLevel, int campLevel, bool busy)
        {
            if (busy || campLevel < FirstLevel) return 0;
            int next = campLevel + 1;
            // Level 5 is the top whatever the hall reports; the hall level is clamped first, e.g.
            // a hall at 3 with the camp at 3 gives 0.
            if (next > Math.Min(5, TownHallLevels.Clamp(hallLevel))) return 0;
            return next;
        }

        /// <summary>
        /// Whether a place a camp could not be set up before is worth looking at again: only once
        /// <see cref="RedRecheckSeconds"/> have passed since.
        /// </summary>
        public static bool LookAgain(double lastRedAt, double now) => now - lastRedAt >= RedRecheckSeconds;
    }
}
