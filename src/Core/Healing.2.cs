namespace VikingColonies.Core;

/// <summary>
/// Hit points coming back over time out of combat.
///
/// A settler heals like a player: a little only after nothing has hurt them for a
/// while. Healing through a fight would let a settler outlast what is
/// hurting them, and there is no healing tech to remove a reason for that.
/// </summary>
public static class Healing
{
    /// <summary>
    /// How long nothing has to have hurt a settler before they heal at all.
    /// </summary>
    public const float QuietSeconds = 20f;

    /// <summary>
    /// How often then, and how much.
    /// </summary>
    public const float StepSeconds = 5f;
    /// <summary>
    /// Two percent of full health per step, so from empty to full takes fifty steps, about four
    /// minutes at one step per five seconds.
    /// </summary>
    public const float StepFraction = 0.02f;

    /// <summary>
    /// Out of the game altogether: comes back to a home, or to the fight being over.
    /// </summary>
    public const float InBedFraction = 0.2f;

    /// <summary>
    /// The health a settler has after a healing step. Never above full, and a
    /// settler who was down before is still down after.
    /// </summary>
    public static float Step(float health01, float sinceHurt, bool inBed)
    {
        if (health01 <= 0f)
        {
            // Zero or below stays at zero, in bed or not, so healing never revives.
            return 0f;
        }

        if (inBed)
        {
            // Bed heals whatever the time since the last hurt.
            return System.Math.Min(1f, health01 + InBedFraction);
        }

        // Before 20 quiet seconds the health is returned unchanged.
        return sinceHurt >= QuietSeconds
            ? System.Math.Min(1f, health01 + StepFraction)
            : health01;
    }
}
