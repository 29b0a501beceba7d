using System;

namespace VikingColonies.Core
{
    // How fast a settler works: the meal factor, the calling bonus when doing
    // their calling, the trait's factor and the mood, multiplied together.
    public static class WorkPace
    {
        public static float Factor(bool hungry, float hungrySpeed,
            bool inCalling, float callingBonus, Trait trait, float mood = 1f)
        {
            // A negative bonus or mood is clamped to zero first. A bonus of 0.25, Hardworking and
            // mood 1 give 1.25 × 1.1 = 1.375 when fed.
            float value = Meals.WorkSpeed(hungry, hungrySpeed)
                * (inCalling ? 1f + Math.Max(0f, callingBonus) : 1f)
                * Traits.WorkFactor(trait)
                * Math.Max(0f, mood);
            // A minimum, whatever the sum of its reductions comes to.
            return Math.Max(0.1f, value);
        }
    }
}
