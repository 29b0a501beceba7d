/*
 * A Harmony prefix on TreeLog.Damage replaces a blow's push force with LogSettle.BlowPush's
 * answer, telling it whether the attacker carries a Citizen component.
 */
using HarmonyLib;
using VikingColonies.Citizens;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// The push a blow gives a log, as the core's log rule decides it - whether a citizen struck it.
    /// </summary>
    internal static class SettlerLogPush
    {
        [HarmonyPatch]
        private static class Hook
        {
            [HarmonyPatch(typeof(TreeLog), "Damage")]
            [HarmonyPrefix]
            private static void NoPush(HitData hit)
            {
                // Null hits and zero or negative pushes are left alone, so BlowPush only ever sees
                // a positive force.
                if (hit == null || hit.m_pushForce <= 0f) return;
                Character attacker = hit.GetAttacker();
                hit.m_pushForce = LogSettle.BlowPush(
                    attacker != null && attacker.GetComponent<Citizen>() != null, hit.m_pushForce);
            }
        }
    }
}
