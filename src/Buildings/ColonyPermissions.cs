using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VikingColonies.Core;

namespace VikingColonies.Buildings;

/// <summary>
/// Viking Colonies' own rule for who may manage a colony, over the game's mechanics as
/// they stand.
/// </summary>
/// <remarks>
/// <para>
/// Ownership comes from the creator the game stamps on the colony's hall, or from the
/// owner stamped on its structures. A player permitted on one of the owner's wards at
/// the spot in question is taken into account as well.
/// </para>
/// </remarks>
internal static class ColonyPermissions
{
    /// <summary>
    /// The ward list and its checks are not public, so they are reached through reflection; a
    /// missing member gives null.
    /// </summary>
    private static readonly FieldInfo s_allAreas =
        typeof(PrivateArea).GetField("m_allAreas", BindingFlags.Static | BindingFlags.NonPublic);
    private static readonly MethodInfo s_isInside =
        typeof(PrivateArea).GetMethod("IsInside", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo s_isPermitted =
        typeof(PrivateArea).GetMethod("IsPermitted", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo s_areaPiece =
        typeof(PrivateArea).GetField("m_piece", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>The player who owns this structure's colony, or 0 when nobody holds it.</summary>
    public static long OwnerOf(ColonyBuilding building)
    {
        if (building == null)
        {
            return 0;
        }
        return ColonyBuilding.OwnerOfColony(building.ColonyId);
    }

    /// <summary>True when <paramref name="player"/> may manage the colony this structure
    /// belongs to, judged from its owner and the owner's wards around the structure.</summary>
    public static bool MayManage(ColonyBuilding building, long player)
    {
        if (building == null)
        {
            return false;
        }
        long owner = OwnerOf(building);
        // The owner and a player with id 0 never go through the ward lookup; ColonyManagers
        // decides those cases alone.
        bool inTheWard = owner != 0 && player != 0 && player != owner
            && OnOwnersWard(building.transform.position, owner, player);
        return ColonyManagers.MayManage(owner, player, inTheWard);
    }

    /// <summary>Whether the local player may manage this colony. The local view of
    /// <see cref="MayManage"/>.</summary>
    public static bool LocalMayManage(ColonyBuilding building) =>
        Player.m_localPlayer != null && MayManage(building, Player.m_localPlayer.GetPlayerID());

    /// <summary>Whether the local player may build at <paramref name="at"/> in this colony,
    /// as <see cref="MayBuildAt"/> decides. True when there is no hall or no local player.</summary>
    public static bool LocalMayBuildAt(ColonyBuilding hall, UnityEngine.Vector3 at) =>
        hall == null || Player.m_localPlayer == null
            || MayBuildAt(hall, at, Player.m_localPlayer.GetPlayerID());

    /// <summary>Whether the given player may build at <paramref name="at"/>, judged from the
    /// colony's owner and the owner's wards on that spot. True when there is no hall.</summary>
    public static bool MayBuildAt(ColonyBuilding hall, UnityEngine.Vector3 at, long player)
    {
        if (hall == null)
        {
            return true;
        }
        long owner = OwnerOf(hall);
        // Checked at the building spot rather than at the hall, so a ward elsewhere in the colony
        // does not count here.
        bool inTheWard = owner != 0 && player != 0 && player != owner
            && OnOwnersWard(at, owner, player);
        return ColonyManagers.MayManage(owner, player, inTheWard);
    }

    /// <summary>MayManage for the player behind a network sender.</summary>
    public static bool SenderMayManage(ColonyBuilding building, long sender) =>
        MayManage(building, PlayerOf(sender));

    internal static long PlayerOf(long sender)
    {
        // The sender is this machine itself: it maps to the local player.
        if (ZNet.instance != null && sender == ZNet.GetUID())
        {
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        }
        // Other senders are matched through the client that owns a player's ZDO; a sender with no
        // loaded player maps to the player the host's list has at that computer, or 0.
        foreach (var player in Player.GetAllPlayers())
        {
            var znv = player != null ? player.GetComponent<ZNetView>() : null;
            if (znv != null && znv.IsValid() && znv.GetZDO().GetOwner() == sender)
            {
                return player.GetPlayerID();
            }
        }
        return ComputerPlayerMap.Asker(0, sender, Colony.ComputerPlayers.Known);
    }

    /// <summary>Whether a thing of <paramref name="thingsOwner"/> standing at <paramref name="at"/> may move into a
    /// colony of <paramref name="colonyOwner"/>, as <see cref="ColonyManagers.MayTakeIn"/> decides; the colony's owner
    /// permitted on a ward of the thing's owner there counts as that ward.</summary>
    public static bool MayTakeIn(long thingsOwner, long colonyOwner, UnityEngine.Vector3 at) =>
        ColonyManagers.MayTakeIn(thingsOwner, colonyOwner,
            thingsOwner != 0 && colonyOwner != 0 && thingsOwner != colonyOwner && OnOwnersWard(at, thingsOwner, colonyOwner));

    private static bool OnOwnersWard(UnityEngine.Vector3 at, long owner, long player)
    {
        // Returns false, meaning not on a ward, when the reflected field was not found.
        var areas = s_allAreas?.GetValue(null) as List<PrivateArea>;
        if (areas == null)
        {
            return false;
        }
        foreach (var area in areas)
        {
            if (area == null)
            {
                continue;
            }
            var piece = s_areaPiece.GetValue(area) as Piece;
            // Only wards created by the colony owner count, and the spot must lie inside with zero
            // extra radius and the player permitted on that ward.
            if (piece != null && piece.GetCreator() == owner
                && (bool)s_isInside.Invoke(area, new object[] { at, 0f })
                && (bool)s_isPermitted.Invoke(area, new object[] { player }))
            {
                return true;
            }
        }
        return false;
    }
}
