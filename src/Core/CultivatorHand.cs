/*
 * Decides, from plain flags, when a field worker holds his cultivator, why he put it away and
 * which animation he swings, and times his swings on a plot. Lead sets how early the first swing
 * may start. SwingNow and Planned share one schedule: swing n falls due at lead plus n gaps and is
 * allowed only if it lands within the plot's time. Planned therefore counts exactly the swings
 * SwingNow will grant. OnTime and Timing judge a finished plot against the same landing allowance.
 */
using System;

namespace VikingColonies.Core
{
    // When a worker tending fields holds his cultivator, and how his swings are timed.
    public static class CultivatorHand
    {
        // The pause kept between two swings.
        public const float SwingGapSeconds = 1.2f;

        // How long a swing takes to land.
        public const float LandSeconds = 0.5f;

        // How long before the moment the first swing is aimed the worker may draw it.
        public const float MaxLeadSeconds = 0.3f;

        // How far over its time a swing the worker has begun may land.
        public const float LateSlackSeconds = 0.5f;

        // How long he keeps the tool after his last tool work.
        public const float GraceSeconds = 3f;

        // The swing animation used when the tool's own attack animation is missing.
        public const string HoeSwing = "swing_hoe";

        // Whether the worker holds his cultivator for the action he was steered to.
        public static bool Holds(FarmerAction action, bool hasCultivator, bool plotsToCultivate,
                                 bool plotsToPlant, float sinceToolWork, bool night)
        {
            // By night nothing is held.
            if (night)
            {
                return false;
            }

            // The checks run in this order, so night overrides everything. Cultivate holds the
            // tool even when hasCultivator is false, while Plant and the picking actions need it.
            if (action == FarmerAction.Cultivate)
            {
                return true;
            }

            if (hasCultivator && action == FarmerAction.Plant)
            {
                return true;
            }

            // Harvesting or gathering while plots still wait for the tool.
            if (hasCultivator && (plotsToCultivate || plotsToPlant) && Picking(action))
            {
                return true;
            }

            // Otherwise the tool stays out while fewer than GraceSeconds have passed since tool
            // work: 2.9 s keeps it and 3 s does not. A negative value also keeps it.
            return sinceToolWork < GraceSeconds;
        }

        private static bool Picking(FarmerAction action)
        {
            return action == FarmerAction.Harvest || action == FarmerAction.Gather;
        }

        // Why the tool was put away.
        public static string PutAwayWhy(bool plotsToCultivate, bool plotsToPlant, bool night, bool lastWasPlanting)
        {
            return PutAwayWhy(plotsToCultivate, plotsToPlant, night, lastWasPlanting, false);
        }

        // Why the tool was put away: it broke, night fell, the work is done, or other work
        // came first.
        public static string PutAwayWhy(bool plotsToCultivate, bool plotsToPlant, bool night,
                                        bool lastWasPlanting, bool broken)
        {
            // Reasons are checked in a fixed priority: broken, then night, then both plot lists
            // empty, then anything else.
            if (broken)
            {
                return "it broke";
            }
            if (night)
            {
                return "night";
            }
            if (!plotsToCultivate && !plotsToPlant)
            {
                return lastWasPlanting ? "planting is done" : "cultivating is done";
            }
            return "other work";
        }

        // What the worker is about to take his tool out for, in one word.
        public static string TakenOutFor(FarmerAction action)
        {
            // Every action other than Plant reads as cultivate.
            return action == FarmerAction.Plant ? "plant" : "cultivate";
        }

        // The animation to swing - the tool's own attack animation first, then the hoe
        // swing, or "" where neither exists.
        public static string SwingAnimation(string attackAnimation, Func<string, bool> has)
        {
            // has is asked about the attack animation only when one is named. It is always asked
            // about HoeSwing when that fails, so it must not be null.
            if (!string.IsNullOrEmpty(attackAnimation) && has(attackAnimation))
            {
                return attackAnimation;
            }
            return has(HoeSwing) ? HoeSwing : "";
        }

        // How a plot's work was timed, for the log.
        public static string Timing(float spent, float plotSeconds, bool pushedOff)
        {
            if (pushedOff)
            {
                return "pushed off, not timed";
            }
            return OnTime(spent, plotSeconds) ? "on time" : "late";
        }

        // How early the first swing may begin: scaled by the worker's draw speed and
        // bounded by the plot's time.
        public static float Lead(float draw, float plotSeconds)
        {
            // The draw speed is clamped to 0..1 and scales MaxLeadSeconds. The lead never exceeds
            // the plot's time less LandSeconds, so the first swing can still land. Example: draw
            // 0.5 on a 4 s plot gives min(0.15, 3.5) = 0.15; on a 0.6 s plot it gives min(0.15,
            // 0.1) = 0.1.
            return Math.Min(MaxLeadSeconds * Math.Max(0f, Math.Min(1f, draw)), Math.Max(0f, plotSeconds - LandSeconds));
        }

        // Whether the worker may swing now. The first swing is always allowed once due;
        // later ones only if they can land before the plot's time is up.
        public static bool SwingNow(float atPlot, float plotSeconds, int swingsDone, float lead, bool inAttack)
        {
            if (inAttack || swingsDone < 0)
            {
                return false;
            }
            // Swing n is due at lead + n × SwingGapSeconds. With lead 0.15 and a 4 s plot, swings
            // fall due at 0.15, 1.35, 2.55 and 3.75 s. The last is refused because it would land
            // at 4.25 s.
            float dueAt = lead + swingsDone * SwingGapSeconds;
            if (atPlot < dueAt)
            {
                return false;
            }
            return swingsDone == 0 || dueAt + LandSeconds <= plotSeconds;
        }

        // How many swings a plot is owed: as many as its time allows, and at least one.
        public static int Planned(float plotSeconds, float lead)
        {
            // Counts swings by the same rule as SwingNow. With lead 0.15 and a 4 s plot, the loop
            // passes at 1.85 and 3.05, fails at 4.25, and returns 3. A plot too short for any
            // landing still gets 1.
            int swings = 1;
            while (lead + swings * SwingGapSeconds + LandSeconds <= plotSeconds)
            {
                swings++;
            }
            return swings;
        }

        // Whether a job finished within its time plus the landing allowance.
        public static bool OnTime(float spent, float plotSeconds)
        {
            // With a 4 s plot, 4.5 s spent is on time and 4.6 s is late.
            return spent <= plotSeconds + LandSeconds;
        }
    }
}
