/*
 * Turns a guard's moment into one action by a fixed order of priorities, and separately decides
 * whether he drops what he carries. Both take everything they need as arguments.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// What a guard does about the moment he is in - a plain function of it.
    /// </summary>
    public static class GuardBrain
    {
        /// <summary>
        /// Whether he drops what he holds: when loading is not allowed and he
        /// is on an errand, or holds something outside his rounds and free time.
        /// </summary>
        public static bool DropsWhatHeHolds(bool loadingAllowed, bool onErrand, bool holding,
                                            bool onRounds, bool inFreeTime)
        {
            // With loading allowed he never drops. Otherwise an errand always makes him drop, and
            // holding does only off rounds and outside free time.
            return !loadingAllowed && (onErrand || (holding && !onRounds && !inFreeTime));
        }

        public static GuardAction Decide(GuardSituation s)
        {
            // The first match wins: no weapon outranks even retreat, a target outranks loading,
            // and a due round outranks going back to the post.
            if (!s.HasWeapon) return GuardAction.NeedsWeapon;
            if (s.Retreating) return GuardAction.Retreat;
            if (s.HasTarget) return GuardAction.Fight;
            if (s.Loading) return GuardAction.Loading;
            if (s.Patrolling || s.PatrolDue) return GuardAction.Patrol;
            if (!s.AtPost) return GuardAction.ReturnToPost;
            return GuardAction.OnWatch;
        }
    }
}
