// Stand-in for the game's Bed: a bed a player claims as their spawn point (owner kept in its ZDO).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Owner id and name live in the ZDO, and id 0 means unclaimed. Interact claims an unclaimed bed
/// for a player and otherwise succeeds only for its owner. Without a valid ZDO nothing is stored.
/// </summary>
public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    public float m_monsterCheckRadius = 20f;

    public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    }

    public string GetOwnerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";
    }

    public void SetOwner(long uid, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, name ?? "");
    }

    public bool IsMine()
    {
        return Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();
    }

    // Claims an unowned bed for the player.
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat) return false;
        Player player = human as Player;
        if (player == null) return false;
        if (GetOwner() == 0L)
        {
            SetOwner(player.GetPlayerID(), player.GetPlayerName());
            return true;
        }
        return GetOwner() == player.GetPlayerID();
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string owner = GetOwnerName();
        string text = owner == "" ? "$piece_bed_unclaimed" : owner;
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (GetOwner() == 0L ? "$piece_bed_claim" : "$piece_bed_sleep");
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize("$piece_bed") : "$piece_bed";
    }
}
