/*
 * Turns a settler's death, raised through ColonyEvents.CitizenDied once Register subscribes, into
 * a cause, a log report, a cairn, a death message and a fallen-list entry, in that order. The
 * cause comes from the body's private last hit, read through Harmony's field access, and a guard's
 * cause is passed through GuardDuty. Only the peer that owns the settler does any of this. The
 * last death report and the last survived hit are kept in static strings.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Citizens;

/// <summary>
/// Handles a settler's death. The cause is read from her last hit (m_lastHit). Then the
/// death is logged, her cairn is raised, the death message goes out, and the death is
/// entered in her colony's fallen list.
/// </summary>
internal static class SettlerDeaths
{
    /// <summary>
    /// May be null when the body was never hit; every field read from it then falls back to an
    /// empty string or zero.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, HitData> s_lastHit
        = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

    /// <summary>The last settler death report written.</summary>
    public static string LastReport { get; private set; } = "";

    /// <summary>The last hit a settler survived, as logged.</summary>
    public static string LastCloseCall { get; private set; } = "";

    public static void Register()
    {
        ColonyEvents.CitizenDied += OnDied;
    }

    public static void CloseCall(Citizen citizen, float damage, bool blocked, float healthLeft)
    {
        // Overwritten by each survived hit, so only the latest is kept.
        LastCloseCall = DeathLine.CloseCall(citizen.CitizenName, damage, blocked, healthLeft);
        Log.Info(LastCloseCall);
    }

    private static void OnDied(Citizen citizen)
    {
        // Without the owning peer and a body there is no last hit to read, so nothing is done.
        if (citizen == null || !citizen.IsOwner || citizen.Body == null)
        {
            return;
        }

        CitizenRecord record = citizen.Record;

        HitData hit = s_lastHit(citizen.Body);
        Character attacker = hit?.GetAttacker();
        // Players are named by player name, everything else by m_name, which is localized for the
        // report below.
        string attackerName = attacker == null ? "" : (attacker.IsPlayer() ? ((Player)attacker).GetPlayerName() : attacker.m_name);
        string hitType = hit != null ? hit.m_hitType.ToString() : "";
        string damageType = hit != null ? hit.m_damage.GetMajorityDamageType().ToString() : "";

        DeathCause cause = DeathCauses.From(hitType, attackerName, damageType);
        if (record.Job == "guard")
        {
            cause = GuardDuty.Cause(cause);
        }

        LastReport = DeathLine.Format(new DeathFacts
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
            SecondsSinceHit = double.IsNegativeInfinity(citizen.LastDamageTime) ? -1 : Time.time - citizen.LastDamageTime,
        });
        Log.Event(LastReport);

        // What the settler carried and her own gear go into her cairn.
        CarryLoad carried = CarryLoad.Together(citizen.Carry, citizen.InHand);
        // The gear is taken off the settler here, and the same list is handed to the cairn.
        List<GearItem> kept = citizen.Gear.TakeAllForCairn();
        SettlerCairn cairn = SettlerCairn.Raise(citizen.transform.position, record.Name, record.Job, cause, carried, kept, record.Byname);
        // The same selection Raise made, used only to name her gear in the log.
        List<GearItem> burned = GearLoss.ForCairn(kept);
        if (cairn != null)
        {
            // Logged only when a cairn stands, with its position and the serialized load.
            Log.Event($"{record.Name}'s cairn stands at ({cairn.transform.position.x:0.0}, {cairn.transform.position.z:0.0}) with {carried.Serialize()}"
                + (burned.Count > 0 ? " and their own " + string.Join(", ", burned.Select(g => g.Prefab)) : ""));
        }

        // Whether a cairn was made is passed on, so the message can tell of one or not.
        DeathMessages.Send(record.Name, record.Job, cause, citizen.transform.position, record.ColonyPos, cairn != null, record.Id, record.Byname);
        int day = EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
        Fallen.Record(record.ColonyId, new FallenLine
        {
            Id = record.Id,
            Name = record.Name,
            Job = record.Job,
            Day = day,
            Cause = cause.Token,
            CauseArg = cause.Arg,
            By = record.Byname,
            Record = VikingColonies.Config.ColonyConfig.FallenReturn.Value ? record.Encode() : "",
        });
    }

    private static string HutOf(CitizenRecord record)
    {
        if (string.IsNullOrEmpty(record.Workplace))
        {
            return "";
        }

        // Only loaded buildings are searched; an id that matches none gives, for example, "hut
        // abcdef12 (not loaded)".
        ColonyBuilding hut = ColonyBuilding.All.FirstOrDefault(b => b != null && b.IsValid && b.Id == record.Workplace);
        return hut != null ? $"{hut.TypeId} {Short(hut.Id)} (level {hut.Level})" : $"hut {Short(record.Workplace)} (not loaded)";
    }

    /// <summary>
    /// Keeps the first eight characters: "abcdef123456" becomes "abcdef12", and shorter ids stay
    /// whole.
    /// </summary>
    private static string Short(string id) => string.IsNullOrEmpty(id) ? "" : (id.Length > 8 ? id.Substring(0, 8) : id);
}
