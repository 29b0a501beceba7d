/*
 * Decides whether an animal was hurt lately, is one of the game's own tameable kinds, or is being
 * tamed, each from plain timers and prefab names passed in.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// When an animal counts as hurt, as tameable and as being tamed.
    /// </summary>
    public static class TameRules
    {
        public const double HurtSeconds = 10.0;

        public static bool HurtRecently(double sinceHurt)
        {
            // Inclusive: exactly 10 s still counts as recent.
            return sinceHurt <= HurtSeconds;
        }

        /// <summary>
        /// The prefabs of the game's tameable animals.
        /// </summary>
        private static readonly HashSet<string> s_gameTameable =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "Boar", "Wolf", "Lox", "Hen", "Asksvin"
            };

        public static bool IsGameTameable(string prefab)
        {
            // A case-sensitive ordinal match on the prefab name; null or empty is never tameable.
            return !string.IsNullOrEmpty(prefab) && s_gameTameable.Contains(prefab);
        }

        /// <summary>
        /// An animal is being tamed while it was fed within fedDuration, or
        /// while its taming has begun (timeLeft below its bar).
        /// </summary>
        public static bool BeingTamed(float timeLeft, float tamingTime,
            double sinceFed, float fedDuration)
        {
            // A negative sinceFed counts as not fed. The taming bar counts only once timeLeft is
            // more than 0.01 below a positive tamingTime.
            return (sinceFed >= 0 && sinceFed <= fedDuration) ||
                   (tamingTime > 0f && timeLeft < tamingTime - 0.01f);
        }
    }
}
