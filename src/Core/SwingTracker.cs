/*
 * Decides, from how each swing ended, when an attacker switches to dealing damage directly and
 * when it gives up. The caller reports every finished swing to OnSwingFinished and acts on the
 * returned flags. ShouldHitAtTrigger decides, hit by hit, whether to apply damage directly.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// What one finished swing amounted to: whether direct damage now counts
    /// on every hit, whether a hit needs doing, and whether the activity
    /// should be given up. Written out separately so the escalation is
    /// tested without the game.
    /// </summary>
    public struct SwingOutcome
    {
        /// <summary>
        /// True when direct damage should be switched on from now on.
        /// </summary>
        public bool EnableDirectDamage;

        /// <summary>
        /// True when a hit should be done directly: direct damage already
        /// counts on every hit, this swing has just earned it, or the swing
        /// hit something else.
        /// </summary>
        public bool ApplyDirectHit;

        /// <summary>
        /// True when this swing is the last one that should be tried.
        /// </summary>
        public bool GiveUp;
    }

    /// <summary>
    /// Counts the swings that did no damage to the target and decides when
    /// to fall back to direct damage and when to give up.
    /// </summary>
    public sealed class SwingTracker
    {
        public const int SwingsBeforeDirectDamage = 4;
        public const int SwingsBeforeGivingUp = 12;

        /// <summary>
        /// Counts the swings that did no damage and hit nothing else, and only these earn direct
        /// damage. SwingsWithoutDamage counts every swing that did no damage, toward giving up.
        /// </summary>
        private int _emptySwings;

        public int SwingsWithoutDamage { get; private set; }

        public void Reset()
        {
            SwingsWithoutDamage = 0;
            _emptySwings = 0;
        }

        public static bool ShouldHitAtTrigger(bool directDamageOn, bool hitTarget, bool hitOther = false)
        {
            // A hit is applied directly only when the swing missed the target and either direct
            // damage is on or the swing struck something else.
            return (directDamageOn || hitOther) && !hitTarget;
        }

        public SwingOutcome OnSwingFinished(bool targetDamaged, bool targetIsMine, bool directDamageOn, bool hitSomethingElse = false)
        {
            // Any damage to the target clears both counters and returns every flag as false.
            if (targetDamaged)
            {
                Reset();
                return default(SwingOutcome);
            }

            SwingsWithoutDamage++;
            if (!hitSomethingElse) { _emptySwings++; }

            // Direct damage is earned only when targetIsMine is true, direct damage is off, and
            // four swings have hit nothing. Swings that hit something else don't count toward
            // those four. Giving up comes at the twelfth swing without damage of either kind.
            bool enable = !directDamageOn && targetIsMine && _emptySwings >= SwingsBeforeDirectDamage;
            return new SwingOutcome
            {
                EnableDirectDamage = enable,
                ApplyDirectHit = directDamageOn || enable || hitSomethingElse,
                GiveUp = SwingsWithoutDamage >= SwingsBeforeGivingUp
            };
        }
    }
}
