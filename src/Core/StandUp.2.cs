using System;

namespace VikingColonies.Core;

/// <summary>
/// Standing up for yourself.
///
/// Settlers run from everything. They did fight, but started at once and
/// lost the fight as often as they won it, so fighting was switched off and
/// the colony runs harder instead. Somewhere between the two sits this:
/// running from every monster means running from a Greydwarf forever,
/// and a colony that runs from nothing can keep out nothing.
///
/// So a settler stands up only to something they can manage, and only when
/// the choice is being made for something close enough to matter. Standing
/// up costs something: the mood of wanting to be somewhere else, and health.
/// A settler who stands too long gives way.
/// </summary>
public static class StandUp
{
    /// <summary>
    /// Only for something close enough to be for them. Out of this and
    /// they don't have to stay standing around, they walk back down home.
    /// </summary>
    public const float GoToFight = 8f;

    /// <summary>
    /// Below half health they stop standing up and go, however weak it is.
    /// Standing still is a blow every second. Going gets them out of it.
    /// </summary>
    public const float BreakOffHealth = 0.5f;

    /// <summary>
    /// Checked as a prefix, so a status that starts with this token also counts as fighting.
    /// </summary>
    public const string FightingStatus = "$vc_status_fighting_off";

    /// <summary>
    /// A settler standing for something at their level doesn't see it through to being overwhelmed.
    /// They look again at what a fight is worth as soon as they are taking it
    /// out: it is no longer for them, or it won't go.
    /// </summary>
    public static bool LookAgainNow(bool fighting, float health01)
    {
        // At exactly half health they already look again, matching the flee check in Decide.
        return fighting && health01 <= BreakOffHealth;
    }

    /// <summary>
    /// The line saying why they were standing, cleared only once they truly had no other work.
    /// Anything else means finding something to do.
    /// </summary>
    public static string StatusAfterFight(string status, bool employed)
    {
        // Any status not from a fight gives null, meaning leave the status as it is.
        if (status == null || !status.StartsWith(FightingStatus, StringComparison.Ordinal))
        {
            return null;
        }

        return employed ? "$vc_status_working" : "$vc_status_jobless";
    }

    /// <summary>
    /// Stand or run, for one thing that is coming. Pure: what the settler
    /// knows goes in, what they do comes out.
    /// </summary>
    /// <param name="weakForColony">Decides whether this is something the colony handles. False for anything tougher or of unknown strength.</param>
    /// <param name="goesForMe">Said to be for this settler, or already after them.</param>
    /// <param name="hitFromAfar">Hit by something out of reach, which they run from.</param>
    /// <param name="distance">Metres away.</param>
    /// <param name="health01">Their health, 0 to 1.</param>
    /// <param name="standingGround">Means the settler already stands up for others, because an earlier standoff reached the point where the colony took a stand.</param>
    public static StandUpChoice Decide(bool weakForColony, bool goesForMe, float distance, bool hitFromAfar, float health01, bool standingGround, Trait trait, bool raidOrAlarm, bool fightBackSetting)
    {
        // During a raid or a whole-colony alarm the colony is already
        // standing up, and going for anything itself would leave a
        // shelter unguarded.
        if (!weakForColony || raidOrAlarm || !fightBackSetting || hitFromAfar || health01 <= BreakOffHealth)
        {
            // Any one of these forces a flee; the order below is reached only for a weak creature,
            // outside a raid, with fighting on and health above half.
            return StandUpChoice.Flee;
        }

        if (goesForMe)
        {
            // Timid settlers don't run to any targeting regardless of distance.
            if (trait == Trait.Timid && !standingGround)
            {
                // Standing ground overrides timidity: a timid settler stands once the colony has
                // taken a stand.
                return StandUpChoice.Flee;
            }

            // Close enough to be their business: they run towards it.
            // Further off than that they don't follow around the world. They
            // stay in the colony until it comes home, and then they stand up.
            return distance <= GoToFight ? StandUpChoice.Fight : StandUpChoice.CarryOn;
        }

        // A Brave settler can stand up to and take on a near spawn.
        if (trait == Trait.Brave && distance <= 3f)
        {
            // Three metres sits inside GoToFight, so a brave settler fights something close that
            // is not after them.
            return StandUpChoice.Fight;
        }

        // Not after them and not close: they carry on only if the colony is already standing firm,
        // otherwise they run.
        return standingGround
            ? StandUpChoice.CarryOn
            : StandUpChoice.Flee;
    }
}
