/*
 * Rules for a knocked-down body, from going down to getting back to work. GetsUp and MayHelp
 * decide when it rises and when others may come to help, and AfterUp and PutAtCamp choose where it
 * goes. Saved, IsDown and the two load checks carry the time down across a save, where any value
 * above zero means down.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>A body that was knocked down: when it gets up, and where it goes then.</summary>
    public static class KnockOut
    {
        /// <summary>The shortest time down, in seconds.</summary>
        public const float MinSeconds = 30f;
        /// <summary>How long nothing has to threaten before getting up, in seconds.</summary>
        public const float CalmSeconds = 15f;
        /// <summary>The longest time down, in seconds.</summary>
        public const float MaxSeconds = 180f;
        /// <summary>How far the nearest threat has to be before others may help, in metres.</summary>
        public const float CalmDistance = 20f;
        public const float UpHealth = 0.25f;
        /// <summary>The share of health needed to go back to work.</summary>
        public const float WorkHealth = 0.75f;
        const float JustDown = 0.01f;

        /// <summary>True once down for the longest time, or for the shortest with no threat for a while.</summary>
        public static bool GetsUp(float downFor, float sinceThreat)
        {
            // A body down 40 s with 20 s of calm gets up. One down 40 s with 10 s of calm does
            // not, until 180 s have passed, whatever the threats.
            return downFor >= MaxSeconds || (downFor >= MinSeconds && sinceThreat >= CalmSeconds);
        }

        public static bool MayHelp(float nearestThreat)
        {
            // The test is strict, so a threat at exactly 20 m still keeps help away.
            return nearestThreat > CalmDistance;
        }

        /// <summary>At most one saga line a day.</summary>
        public static bool SagaDue(int lastDay, int today)
        {
            return today > lastDay;
        }

        public static bool BackToWork(float health01)
        {
            return health01 >= WorkHealth;
        }

        public static KnockPhase AfterUp(bool wayHome)
        {
            return wayHome ? KnockPhase.GoingHome : KnockPhase.Resting;
        }

        public static bool PutAtCamp(KnockPhase phaseWhenDowned)
        {
            return phaseWhenDowned == KnockPhase.GoingHome;
        }

        /// <summary>True when the saved time means the body is down.</summary>
        public static bool IsDown(float saved)
        {
            return saved > 0f;
        }

        /// <summary>What is saved of the time down: never zero, never more than the longest.</summary>
        public static float Saved(float downFor)
        {
            // The lower bound JustDown keeps a body that went down this instant above zero, so
            // IsDown still reads it as down after loading.
            return Math.Min(MaxSeconds, Math.Max(JustDown, downFor));
        }

        /// <summary>
        /// For a body saved as down, UpAtCampOnLoad and LiesOnAfterTakeOver always disagree: it
        /// gets up at camp unless taken over, and lies on when taken over.
        /// </summary>
        public static bool UpAtCampOnLoad(float saved, bool takenOver)
        {
            return IsDown(saved) && !takenOver;
        }

        public static bool LiesOnAfterTakeOver(float saved, bool takenOver)
        {
            return IsDown(saved) && takenOver;
        }
    }
}
