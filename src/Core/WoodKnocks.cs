/*
 * Sorts each knock heard during a felling check as the felled target, a fall within 8 s of the
 * last felling, or a roll or split. A check passes when there are no falls and at most 3 rolls and
 * splits together.
 */
namespace VikingColonies.Core
{
    /// <summary>What a knock a felling job's settler makes is taken to be: the tree he felled, a fall soon after, or a roll or split.</summary>
    public enum KnockKind
    {
        Felled,
        Fall,
        RollOrSplit,
    }

    public static class WoodKnocks
    {
        /// <summary>How long after the last felling a knock still counts as its fall.</summary>
        public const float FallSeconds = 8f;

        /// <summary>The most rolls and splits a check lets pass.</summary>
        public const int RollCeiling = 3;

        public static KnockKind Classify(bool wasTarget, float downAt, float lastFelledAt)
        {
            if (wasTarget)
            {
                return KnockKind.Felled;
            }
            // Example: a tree felled at 10 s with a knock at 17 s gives a Fall, and a knock at 19
            // s gives a RollOrSplit. Any knock timed before the last felling also counts as a
            // Fall.
            return downAt - lastFelledAt <= FallSeconds ? KnockKind.Fall : KnockKind.RollOrSplit;
        }

        /// <summary>Whether a check passes: no falls, and at most the ceiling's rolls and splits together.</summary>
        public static bool Passes(int falls, int rollsOrSplits)
        {
            return falls == 0 && rollsOrSplits <= RollCeiling;
        }
    }
}
