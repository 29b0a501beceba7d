/*
 * Multiplies the hunger speed from Meals, one plus the calling bonus when in calling, the trait
 * factor and the mood; a negative bonus or mood counts as 0, and the result is floored at 0.1, so
 * mood 0 gives 0.1.
 */
using System;
namespace VikingColonies.Core
{
    // How quickly someone gets through their work: hunger, calling, trait and
    // mood each scale it, never below a tenth.
    public static class WorkPace
    {
        public static float Factor(bool hungry, float hungrySpeed, bool inCalling, float callingBonus, Trait trait, float mood = 1f)
        {
            float factor = Meals.WorkSpeed(hungry, hungrySpeed)
                * (inCalling ? 1f + Math.Max(0f, callingBonus) : 1f)
                * Traits.WorkFactor(trait)
                * Math.Max(0f, mood);
            return Math.Max(0.1f, factor);
        }
    }
}
