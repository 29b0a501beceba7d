// Stand-in for the game's PrivateArea: a ward, the players it lets build and open doors inside its radius.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Wards register in a static list, and CheckAccess refuses a point inside any enabled ward that
/// the local player neither built nor is permitted by.
/// </summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private static readonly int s_permitted = "permitted".GetStableHashCode();
    private static readonly int s_enabled = "enabled".GetStableHashCode();

    public string m_name = "Ward";
    public float m_radius = 10f;

    private Piece m_piece;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    private bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_enabled, true);

    private bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    private List<long> GetPermitted()
    {
        var list = new List<long>();
        if (m_nview == null || !m_nview.IsValid()) return list;
        string text = m_nview.GetZDO().GetString(s_permitted, "");
        foreach (string part in text.Split(','))
            if (long.TryParse(part, out long id)) list.Add(id);
        return list;
    }

    private bool IsPermitted(long playerID)
    {
        if (m_piece != null && m_piece.GetCreator() == playerID) return true;
        return GetPermitted().Contains(playerID);
    }

    private void AddPermitted(long playerID, string playerName)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        List<long> list = GetPermitted();
        if (list.Contains(playerID)) return;
        list.Add(playerID);
        m_nview.GetZDO().Set(s_permitted, string.Join(",", list));
    }

    /// <summary>Whether the local player may act at the point: no enabled ward covers it that does not let him.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // flash and wardCheck are ignored here, while the game's ward flashes when it refuses.
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
            if (area.IsEnabled() && area.IsInside(point, radius) && !area.IsPermitted(me)) return false;
        return true;
    }
}
