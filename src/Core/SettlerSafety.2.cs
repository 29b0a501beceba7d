namespace VikingColonies.Core
{
    // Which hits a settler ignores.
    public static class SettlerSafety
    {
        // Damage this large with no attacker is a cheat kill.
        public const float CheatKillDamage = 1e9f;

        public static bool CheatKill(float genericDamage, bool hasAttacker)
        {
            // Both conditions are needed: even a huge hit with an attacker still counts.
            return !hasAttacker && genericDamage >= CheatKillDamage;
        }

        // A falling tree or an impact, judged by the same rule buildings use.
        public static bool IsTreeHit(bool treeHit, bool impactHit, bool hasAttacker)
        {
            return BuildingSafety.IgnoresHit(treeHit, impactHit, hasAttacker);
        }

        // Only when the setting keeps settlers safe from trees.
        public static bool IgnoresHit(bool safeFromTrees, bool treeHit, bool impactHit,
            bool hasAttacker)
        {
            // The setting gates the whole check, so with it off, even tree hits land.
            return safeFromTrees && IsTreeHit(treeHit, impactHit, hasAttacker);
        }
    }
}
