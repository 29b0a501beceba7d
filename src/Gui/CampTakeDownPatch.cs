/*
 * A prefix on Player.RemovePiece holds back the first hammer hit on a Town Hall Module. It lets a
 * second hit on the same hall within a time window go through. It repeats the game's own raycast
 * and removal checks, so it steps in only when the game would actually remove the hall. Any other
 * piece, or a remove the game refuses, passes through untouched. The armed hall and the end of the
 * window live in two static fields shared across calls, so the guard tracks one hall at a time.
 */
namespace VikingColonies.Gui;

using System.Linq;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Taking a camp with the hammer. The camp's walls are pieces like any other,
/// so a hit lands on whichever it is; on the Town Hall Module the remove waits
/// for one confirming second. The first says how many settlers have been
/// called and how long they have before the place is gone; a second within
/// the window comes down. Past it, the first asks again.
/// </summary>
[HarmonyPatch]
internal static class CampTakeDownPatch
{
    /// <summary>
    /// Accessors to private Player fields: the layer mask used by the remove raycast, and the flag
    /// that waives placement cost, which GameRefuses also uses to skip the workbench check.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, int> s_removeMask =
        AccessTools.FieldRefAccess<Player, int>("m_removeRayMask");

    private static readonly AccessTools.FieldRef<Player, bool> s_noPlacementCost =
        AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");

    /// <summary>
    /// Time.time until which a second hit confirms. It is set to zero after a confirmed remove.
    /// </summary>
    private static float s_armedUntil;
    /// <summary>
    /// ZDOID of the armed hall. A hit on a different hall re-arms the guard for that hall instead
    /// of confirming.
    /// </summary>
    private static ZDOID s_armedFor = ZDOID.None;

    /// <summary>
    /// Returning true lets the game's remove run. When the aimed piece is a
    /// Town Hall Module the game would remove, the first hit is held back and
    /// the player is told what the second one will do.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    [HarmonyPrefix]
    private static bool BeforeRemove(Player __instance, ref bool __result)
    {
        // Removes by other players, and any remove while no camera exists, go straight to the
        // game.
        if (__instance != Player.m_localPlayer || GameCamera.instance == null) { return true; }
        var piece = AimedPiece(__instance);
        var hall = piece != null ? piece.GetComponent<Buildings.TownHallModule>()
            : null;
        // If the game would refuse anyway, its own remove runs and refuses, and the guard is not
        // armed.
        if (hall == null || GameRefuses(__instance, piece!).Length > 0) { return true; }
        if (Ask(hall, Time.time, out var said)) { return true; }
        __instance.Message(MessageHud.MessageType.Center, said);
        // The original is skipped, and __result false reports that nothing was removed.
        __result = false;
        return false;
    }

    /// <summary>
    /// The two-step guard: true when this is the confirming second hit on the
    /// same hall within the window; otherwise it arms the window and returns
    /// the line to show.
    /// </summary>
    internal static bool Ask(Buildings.TownHallModule hall, float now, out string said)
    {
        said = "";
        // A hall with no ZNetView or ZDO is keyed as ZDOID.None.
        var zdo = hall.GetComponent<ZNetView>()?.GetZDO();
        var uid = zdo != null ? zdo.m_uid : ZDOID.None;
        // A hit confirms only if it lands on the same hall and Confirmed accepts the stored end
        // time against now.
        if (uid == s_armedFor && Core.CampTakeDown.Confirmed(s_armedUntil, now))
        {
            // Disarming makes the next hit start the two-step over.
            s_armedUntil = 0;
            Log.Event("Camp take-down: the second remove, it comes down");
            return true;
        }
        s_armedFor = uid;
        s_armedUntil = Core.CampTakeDown.ArmUntil(now);
        // Roster entries not marked missing count as living. For example, a roster of 4 with 1
        // missing reports 3.
        var living = hall.Roster.Entries
            .Count(e => !e.IsMissing);
        var graceDays = Config.ColonyConfig.TownHallGraceDays.Value;
        said = Core.CampTakeDown.Line(
            living,
            graceDays,
            Config.Words.L,
            (token, n, args) => Config.Words.Count(token, n, args));
        Log.Event($"Camp take-down: asked first ({living} settlers, {graceDays} grace days): {said}");
        return false;
    }

    /// <summary>
    /// The game's own gates on removing a piece: can it go, is there no build
    /// ban, is there a ward, a workbench in range when one is owed, is it in
    /// the world, and can it be removed now. Empty when the game would take
    /// the hit.
    /// </summary>
    internal static string GameRefuses(Player player, Piece piece)
    {
        var point = piece.transform.position;
        if (!piece.m_canBeRemoved) { return "can't be removed"; }
        if (Location.IsInsideNoBuildLocation(point)) { return "no building here"; }
        if (!PrivateArea.CheckAccess(point, 0f, false, false)) { return "a ward"; }
        // The workbench rule applies only when all of these hold: costs are not waived, the piece
        // names a station, no station of that name is in range of the player, and the world lacks
        // the no-workbench key.
        if (!s_noPlacementCost(player)
            && piece.m_craftingStation != null
            && !CraftingStation.HaveBuildStationInRange(
                piece.m_craftingStation.m_name, player.transform.position)
            && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) { return "no workbench near"; }
        if (piece.GetComponent<ZNetView>() == null) { return "not in the world"; }
        // BeforeRemove only tests whether the returned string is empty. The wording serves only as
        // a readable reason.
        if (!piece.CanBeRemoved()) { return "its chest isn't empty"; }
        return "";
    }

    private static Piece? AimedPiece(Player player)
    {
        var camera = GameCamera.instance.transform;
        // Casts up to 50 units from the camera along its facing, using the game's remove mask.
        if (!Physics.Raycast(
                camera.position, camera.forward, out var hit, 50f, s_removeMask(player)))
        {
            return null;
        }
        // A hit at or beyond the player's max place distance from the eye counts as no piece. For
        // example, a hit 9 away with a maximum of 8 returns null.
        if (Vector3.Distance(hit.point, player.m_eye.position) >= player.m_maxPlaceDistance)
        {
            return null;
        }
        // The Piece is searched from the hit collider up through its parents, so a collider on a
        // child object still finds it.
        return hit.collider.GetComponentInParent<Piece>();
    }
}
