/*
 * Decides which hits a settler ignores. The debug kill needs no attacker and at least 1e9 damage,
 * and tree hits use BuildingSafety's verdict gated by the settler's own flag. SettlerSize compares
 * a scale with the settler's own scale, one axis at a time.
 */
namespace VikingColonies.Core
{
    // Which hits a settler is safe from.
    public static class SettlerSafety
    {
        public const float CheatKillDamage = 1e9f;

        // No attacker and this much damage: the debug kill.
        public static bool CheatKill(float genericDamage, bool hasAttacker)
        {
            return !hasAttacker && genericDamage >= CheatKillDamage;
        }

        public static bool IsTreeHit(bool treeHit, bool impactHit, bool hasAttacker)
        {
            return BuildingSafety.IgnoresHit(treeHit, impactHit, hasAttacker);
        }

        public static bool IgnoresHit(bool safeFromTrees, bool treeHit, bool impactHit, bool hasAttacker)
        {
            // Both conditions must hold, so this check never ignores a hit on a settler who is not
            // marked safe from trees, whatever BuildingSafety says.
            return safeFromTrees && IsTreeHit(treeHit, impactHit, hasAttacker);
        }
    }

    // Whether a settler's size differs from his own beyond the tolerance. Three floats, so no Unity here.
    public static class SettlerSize
    {
        public const float Tolerance = 0.01f;

        public static bool Changed(float x, float y, float z, float ownX, float ownY, float ownZ)
        {
            // Each axis is checked alone, so being 0.02 off on one axis counts as changed, while
            // being 0.005 off on all three does not.
            return System.Math.Abs(x - ownX) > Tolerance
                || System.Math.Abs(y - ownY) > Tolerance
                || System.Math.Abs(z - ownZ) > Tolerance;
        }
    }
}
