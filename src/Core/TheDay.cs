/*
 * Turns the game's day fraction and night flag into a DayPhase.
 */
namespace VikingColonies.Core
{
    /// <summary>How late it is in the mind's own terms: the evening is read off the game's day clock, the night only off
    /// the game's flag.</summary>
    public static class TheDay
    {
        /// <summary>The evening: past this fraction of the day, within the game's own day clock.</summary>
        public const float EveningStart = 0.7f;

        /// <summary>The mind's phase for the game's clock. night is the game's own flag and wins.</summary>
        public static DayPhase Phase(float fraction, bool night)
        {
            if (night) { return DayPhase.Night; }
            // Evening lasts only from 0.7 up to 0.75. Later fractions without the night flag read
            // as Day again, so 0.8 gives Day.
            return fraction >= EveningStart && fraction < 0.75f ? DayPhase.Evening : DayPhase.Day;
        }
    }
}
