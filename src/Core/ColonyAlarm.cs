/*
 * Turns a flare into an end time, tests whether that time is still ahead, and tells one guard how
 * to respond from his distances to the call and to his tower.
 */
namespace VikingColonies.Core
{
    /// <summary>The town-wide alarm a warning flare raises: guards near the call run to
    /// the hall for a few minutes, and a guard near his own tower in the attacked area
    /// may help.</summary>
    public static class ColonyAlarm
    {
        public const double Seconds = 300;
        public const float Radius = 30f;

        /// <summary>When a flare raised the alarm at 'now': the instant it stands to.</summary>
        public static double Until(double now) { return now + Seconds; }

        /// <summary>True while the alarm's moment has not passed - an unset instant (0)
        /// is not an alarm.</summary>
        public static bool Active(double until, double now) { return until > 0 && now < until; }

        /// <summary>What the alarm means for one guard.
        /// Alarm: the call is within Radius - he heads for the hall.
        /// Help: the colony is attacked, he is inside its area and within 'helpRadius'
        /// of his tower - he may join the fight.</summary>
        public static AlarmAnswer Answers(float fromAlarm, float fromTower, bool attackingColony, bool insideArea, float helpRadius)
        {
            // The call is tested first: a guard within Radius, 30 included, is told Alarm even
            // when he could also help at his tower, and only outside it is the Help test made.
            if (fromAlarm <= Radius) { return AlarmAnswer.Alarm; }
            if (attackingColony && insideArea && fromTower <= helpRadius) { return AlarmAnswer.Help; }
            return AlarmAnswer.None;
        }
    }
}
