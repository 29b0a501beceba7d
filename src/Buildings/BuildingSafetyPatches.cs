/*
 * Harmony prefix on WearNTear.Damage that decides whether a hit reaches the piece: returning false
 * skips the game's damage code, and true lets it run. Checks run in order: settler attackers
 * first, then tree or impact hits while SettlerLogs reports a settler log hitting, then Lands.
 * Lands asks ColonyChestHits about colony buildings, and asks BuildingSafety about tree and impact
 * hits on placed pieces, room pieces and markers. Test counters, and an optional record of each
 * piece's last attacker, show tests which branch ran.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Buildings;

/// <summary>
/// Settler hits can't damage building pieces, nor can logs felled by settlers. Colony buildings only
/// take hits that <see cref="ColonyChestHits"/> counts; tree and impact hits skip placed pieces,
/// room pieces of a site and colony markers as <see cref="BuildingSafety"/> decides.
/// </summary>
[HarmonyPatch]
internal static class BuildingSafetyPatches {
    // Test seams: counters and hit tracking let tests prove the patch reaches live code.
    internal static int MonsterChestHitsForTest;
    internal static int SettlerHitsBlockedForTest;
    // Hits are only recorded while a test turns tracking on.
    internal static bool TrackHitsForTest;
    private static readonly Dictionary<WearNTear, Character> s_lastHit = new();

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    [HarmonyPrefix]
    private static bool Damage(WearNTear __instance, HitData hit) {
        // A null hit is passed to the game unchanged.
        if (hit == null)
            return true;
        // Only hits with an attacker are tested as settler hits; IsSettler looks for a Citizen
        // component on the attacker.
        if (hit.HaveAttacker() && BuildingSafety.IgnoresSettlerHit(IsSettler(hit))) {
            SettlerHitsBlockedForTest++;
            return false;
        }
        // This runs before Lands, so a blocked log hit is counted here and never reaches the chest
        // or shield checks.
        if (BuildingSafety.IgnoresSettlerLogHit(SettlerLogs.HittingNow, hit.m_hitType == HitData.HitType.Tree,
                hit.m_hitType == HitData.HitType.Impact, hit.HaveAttacker())) {
            SettlerLogs.BlockedForTest++;
            return false;
        }
        var allowed = Lands(__instance, hit);
        // Only hits that will land are recorded, and nothing is recorded unless a test turns
        // tracking on.
        if (allowed && TrackHitsForTest && hit.HaveAttacker())
            s_lastHit[__instance] = hit.GetAttacker();
        return allowed;
    }

    private static bool Lands(WearNTear piece, HitData hit) {
        var stored = piece.GetComponent<ColonyBuilding>();
        // Any piece with a ColonyBuilding takes only hits that ColonyChestHits counts, judged by
        // whether the attacker is a Player. Blocked hits with no attacker are not counted.
        if (stored != null && !ColonyChestHits.Counts(hit.GetAttacker() is Player)) {
            if (hit.HaveAttacker()) MonsterChestHitsForTest++;
            return false;
        }

        if (!BuildingSafety.IgnoresHit(hit.m_hitType == HitData.HitType.Tree,
                hit.m_hitType == HitData.HitType.Impact, hit.HaveAttacker()))
            return true;
        // A placed piece (a colony building or part of a placed site), a colony marker, or a
        // site's room piece may be shielded.
        var placed = stored != null || PiecePlacer.SiteOf(piece.gameObject).Length > 0;
        // The marker test runs only for unplaced pieces, and the room test only when neither
        // applies, so a piece falls into at most one of the three cases.
        var marker = !placed && IsColonyMarker(piece);
        return !BuildingSafety.ShieldedFromFalls(placed,
            !placed && !marker && HouseGather.IsRoomPiece(piece.GetComponent<Piece>()), marker);
    }

    /// <summary>Colony world markers: area posts, field markers and guard posts.</summary>
    internal static bool IsColonyMarker(WearNTear piece)
        => piece.GetComponent<AreaPost>() != null || piece.GetComponent<FieldMarker>() != null
            || piece.GetComponent<GuardPost>() != null;

    internal static Character LastHitForTest(WearNTear piece)
        => piece != null && s_lastHit.TryGetValue(piece, out var hit) ? hit : null;

    /// <summary>
    /// Clearing drops the stored attacker references so they don't carry over between tests.
    /// </summary>
    internal static void StopTrackingForTest() {
        TrackHitsForTest = false;
        s_lastHit.Clear();
    }

    private static bool IsSettler(HitData hit) {
        var attacker = hit.GetAttacker();
        return attacker != null && attacker.GetComponent<Citizens.Citizen>() != null;
    }
}
