/*
 * Turns a settler's death into a logged report and lasting colony records, and logs tree and
 * impact hits that a settler refuses or survives. Once Register has subscribed OnDied to
 * ColonyEvents.CitizenDied, the owning machine reads the body's last HitData through a field
 * accessor, builds a DeathFacts report, raises a cairn with the carried load, sends the death
 * message and writes to the saga, the fallen list and the deeds. TreeHitPatches wraps
 * Character.RPC_Damage: the prefix either swallows a refused tree or impact hit or notes the
 * health before an allowed one, and the postfix logs the difference through CloseCall. LastReport
 * and LastCloseCall keep the latest line of each kind.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// What happens when a settler dies: the last hit is read into a death report, a cairn is
    /// raised with what they carried, a death message goes out, the saga and the list of the
    /// fallen remember them, and the colony's deeds count the loss.
    /// </summary>
    internal static class SettlerDeaths
    {
        /// <summary>
        /// Bound once, when the class is first used; it reads the private m_lastHit field of a
        /// Character.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> s_lastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        /// <summary>
        /// Empty until the first death; each death overwrites it with the newest formatted report.
        /// </summary>
        public static string LastReport { get; private set; } = "";

        /// <summary>
        /// Empty until the first close call; each CloseCall overwrites it.
        /// </summary>
        public static string LastCloseCall { get; private set; } = "";

        /// <summary>
        /// Each call adds another subscription, so calling Register twice would handle every death
        /// twice.
        /// </summary>
        public static void Register() => ColonyEvents.CitizenDied += OnDied;

        /// <summary>Logs a tree or impact hit on a settler, whether it was refused or survived.</summary>
        public static void CloseCall(Citizen citizen, float damage, bool blocked, float healthLeft)
        {
            LastCloseCall = DeathLine.CloseCall(citizen.CitizenName, damage, blocked, healthLeft);
            Log.Info(LastCloseCall);
        }

        private static void OnDied(Citizen citizen)
        {
            // Non-owners and bodiless settlers return at once, so the report, cairn, message and
            // records are written only where IsOwner holds.
            if (citizen == null || !citizen.IsOwner || citizen.Body == null) { return; }
            CitizenRecord record = citizen.Record;

            HitData hit = s_lastHit(citizen.Body);
            Character attacker = hit?.GetAttacker();
            // Players are named by their player name, other characters by m_name, which is
            // localized further down only for the report's Attacker field.
            string attackerName = attacker == null ? "" : attacker.IsPlayer()
                ? ((Player)attacker).GetPlayerName() : attacker.m_name;
            // With no last hit, the hit type, attacker and damage type are all empty strings and
            // Damage below is 0.
            string hitType = hit == null ? "" : hit.m_hitType.ToString();
            string damageType = hit == null ? "" : hit.m_damage.GetMajorityDamageType().ToString();

            DeathCause cause = DeathCauses.From(hitType, attackerName, damageType);
            // Only settlers whose job is "guard" get their cause passed through GuardDuty.Cause.
            if (record.Job == "guard")
            {
                cause = GuardDuty.Cause(cause);
            }

            // SecondsSinceHit is -1 while LastDamageTime is still negative infinity; otherwise a
            // death at Time.time 130.5 after damage at 128.0 gives 2.5.
            DeathFacts facts = new DeathFacts
            {
                Name = record.Name,
                Job = record.Job,
                Hut = HutOf(record),
                Colony = Short(record.ColonyId),
                Position = CoreVectors.V(citizen.transform.position),
                Cause = DeathMessages.CauseText(cause),
                HitType = hitType,
                Attacker = attackerName.Length > 0 ? Localization.instance.Localize(attackerName) : "",
                Damage = hit != null ? hit.GetTotalDamage() : 0f,
                DamageType = damageType,
                SecondsSinceHit = double.IsNegativeInfinity(citizen.LastDamageTime)
                    ? -1 : Time.time - citizen.LastDamageTime,
            };
            LastReport = DeathLine.Format(facts);
            Log.Event(LastReport);

            // One combined load is both put into the cairn and serialized into the log line.
            CarryLoad load = CarryLoad.Together(citizen.Carry, citizen.InHand);
            SettlerCairn cairn = SettlerCairn.Raise(
                citizen.transform.position, record.Name, record.Job, cause, load);
            // Raise can return null; then no cairn line is logged and the death message is told
            // there is no cairn.
            if (cairn != null)
            {
                Log.Event(string.Format("{0}'s cairn stands at ({1:0.0}, {2:0.0}) with {3}",
                    record.Name, cairn.transform.position.x, cairn.transform.position.z, load.Serialize()));
            }

            DeathMessages.Send(record.Name, record.Job, cause,
                citizen.transform.position, record.ColonyPos, cairn != null, record.Id);

            Saga.Record(record.ColonyId, "died", new[] { record.Name, cause.Token, cause.Arg });
            // Falls back to day 0 when EnvMan or ZNet is missing, so the fallen line is still
            // written.
            int day = EnvMan.instance != null && ZNet.instance != null
                ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
            // The full encoded record is kept only when the FallenReturn setting is on; otherwise
            // Record is an empty string.
            Fallen.Record(record.ColonyId, new FallenLine
            {
                Id = record.Id, Name = record.Name, Job = record.Job, Day = day,
                Cause = cause.Token, CauseArg = cause.Arg,
                Record = ColonyConfig.FallenReturn.Value ? record.Encode() : "",
            });
            Deeds.Count(record.ColonyId, "lost", 1);
        }

        /// <summary>The hut a settler worked at, for the death report.</summary>
        private static string HutOf(CitizenRecord record)
        {
            // A settler with no workplace gets an empty hut field.
            if (string.IsNullOrEmpty(record.Workplace))
            {
                return "";
            }

            // Skips null and invalid buildings; when no loaded building has the id, the report
            // still names the shortened id with "(not loaded)".
            ColonyBuilding hut = ColonyBuilding.All.FirstOrDefault(
                b => b != null && b.IsValid && b.Id == record.Workplace);
            return hut == null
                ? "hut " + Short(record.Workplace) + " (not loaded)"
                : hut.TypeId + " " + Short(hut.Id) + " (level " + hut.Level + ")";
        }

        /// <summary>
        /// Keeps at most the first 8 characters: "a1b2c3d4e5f6" becomes "a1b2c3d4", a shorter id
        /// stays as it is and null or empty gives "".
        /// </summary>
        private static string Short(string id) =>
            string.IsNullOrEmpty(id) ? "" : (id.Length > 8 ? id.Substring(0, 8) : id);
    }

    /// <summary>
    /// Tree and impact hits on a settler. Refused hits are swallowed and logged; an allowed hit
    /// is logged after the game has applied it, with the health it took and the health left.
    /// Hits with an attacker are left alone.
    /// </summary>
    [HarmonyPatch]
    internal static class TreeHitPatches
    {
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static bool Before(Character __instance, HitData hit, out float __state)
        {
            // -1 tells the postfix this call was not tracked, so every early return below leaves
            // the hit unlogged.
            __state = -1f;
            // Hits on characters this machine does not own, or that are already dead, go through
            // untouched.
            if (hit == null || !__instance.IsOwner() || __instance.IsDead())
            {
                return true;
            }
            Citizen citizen = __instance.GetComponent<Citizen>();
            if (citizen == null)
            {
                return true;
            }
            bool tree = hit.m_hitType == HitData.HitType.Tree;
            bool impact = hit.m_hitType == HitData.HitType.Impact;
            // Whether a hit counts is decided by SettlerSafety from its tree or impact type and
            // whether it has an attacker; anything else passes straight to the game.
            if (!SettlerSafety.IsTreeHit(tree, impact, hit.HaveAttacker()))
            {
                return true;
            }
            // Returning false makes Harmony skip the original RPC_Damage, so a refused hit deals
            // no damage; it is logged as blocked with the unchanged health.
            if (SettlerSafety.IgnoresHit(ColonyConfig.SettlersSafeFromTrees.Value, tree, impact,
                    hit.HaveAttacker()))
            {
                SettlerDeaths.CloseCall(citizen, hit.GetTotalDamage(), true, __instance.GetHealth());
                return false;
            }
            // The health before the hit is carried to the postfix through __state.
            __state = __instance.GetHealth();
            return true;
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPostfix]
        private static void After(Character __instance, float __state)
        {
            // Skips every call the prefix did not mark with a health value.
            if (__state < 0f)
            {
                return;
            }
            Citizen citizen = __instance.GetComponent<Citizen>();
            float left = __instance.GetHealth();
            if (citizen != null)
            {
                // Damage taken is health before minus health after: 80 before and 65 after logs 15
                // taken with 65 left.
                SettlerDeaths.CloseCall(citizen, __state - left, false, left);
            }
        }
    }
}
