/*
 * Pure yes/no rules for a settler that builds by swinging its tool: when the build is placed,
 * whether the settler holds still, and whether the game's own hit is skipped. The caller carries
 * the earlier attack state and the placed flag from one check to the next.
 */
namespace VikingColonies.Core
{
    // The rules of building by swinging the tool.
    public static class BuildSwing
    {
        // How long after the swing the build is placed anyway when no end of the attack was seen.
        public const float GiveUpSeconds = 3f;

        // The build is placed once: when the attack ends, or, when no attack was seen, once GiveUpSeconds have passed
        // since the swing.
        public static bool PlaceAfterSwing(bool wasInAttack, bool inAttack, bool placed, float secondsSinceSwing)
        {
            // Fires on the check where the attack goes from on to off. While neither this check
            // nor the last saw an attack, it fires once 3 s have passed: at 3.0 s, not at 2.9 s.
            // Once placed is true it never fires.
            return !placed && ((wasInAttack && !inAttack) || (!wasInAttack && !inAttack && secondsSinceSwing >= GiveUpSeconds));
        }

        // A settler that builds stays where it is while it swings.
        public static bool StaysPutWhileSwinging(bool isSettler, bool isBuilder)
        {
            return isSettler && isBuilder;
        }

        // A settler that builds, and is not fighting, skips the game's own hit.
        public static bool SkipsGameHit(bool isSettler, bool isBuilder, bool fighting)
        {
            return isSettler && isBuilder && !fighting;
        }
    }
}
