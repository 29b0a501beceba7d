namespace VikingColonies.Core;

/// <summary>
/// Keeps a settler honest about what it has done to a target. Swings that leave the target
/// undamaged are counted; after a few empty ones on a target of its own, direct damage is
/// switched on, and after more the settler gives up.
/// </summary>
public sealed class SwingTracker
{
    public const int SwingsBeforeDirectDamage = 4;
    public const int SwingsBeforeGivingUp = 12;

    private int _emptySwings;   // swings that hit nothing else either

    public int SwingsWithoutDamage { get; private set; }

    public void Reset()
    {
        SwingsWithoutDamage = 0;
        _emptySwings = 0;
    }

    /// <summary>At the instant the weapon's trigger fired: whether to add the direct hit
    /// this swing -- direct damage is on or something else was hit, and the target was not.</summary>
    public static bool ShouldHitAtTrigger(bool directDamageOn, bool hitTarget, bool hitOther = false) =>
        (directDamageOn || hitOther) && !hitTarget;

    /// <summary>Call once when the swing's animation has finished.</summary>
    public SwingOutcome OnSwingFinished(bool targetDamaged, bool targetIsMine, bool directDamageOn,
        bool hitSomethingElse = false)
    {
        if (targetDamaged)
        {
            // Any damage to the target starts both counts over, including the empty swings.
            Reset();
            return default;
        }
        SwingsWithoutDamage++;
        // Swings that hit something else count toward giving up but not toward switching on direct
        // damage.
        if (!hitSomethingElse) _emptySwings++;

        // Only on a target of its own, and only once: when direct damage is already on this stays
        // false.
        var enable = !directDamageOn && targetIsMine
            && _emptySwings >= SwingsBeforeDirectDamage;
        return new SwingOutcome
        {
            EnableDirectDamage = enable,
            ApplyDirectHit = directDamageOn || enable || hitSomethingElse,
            GiveUp = SwingsWithoutDamage >= SwingsBeforeGivingUp,
        };
    }
}
