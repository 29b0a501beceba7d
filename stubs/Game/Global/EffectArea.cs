// Stand-in for the game's EffectArea: an area round a thing (a fire's heat and burning, a player base, no monsters) that points are tested against.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 0x10,
        NoMonsters = 0x20,
        WarmCozyArea = 0x40,
        PrivateProperty = 0x80
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public string m_statusEffect = "";
    public float m_radius = 1f;

    protected virtual void Awake()
    {
        if (!s_allAreas.Contains(this)) s_allAreas.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    public static List<EffectArea> GetAllAreas()
    {
        s_allAreas.RemoveAll(a => a == null);
        return s_allAreas;
    }

    // The area's reach: its sphere collider's radius when it has one, else its own radius.
    public float GetRadius()
    {
        SphereCollider sphere = GetComponent<SphereCollider>();
        if (sphere != null) return sphere.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z);
        return m_radius;
    }

    // The first active area of that type within radius of the point, or null.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in GetAllAreas())
        {
            if (!area.isActiveAndEnabled || (area.m_type & type) == 0) continue;
            if (Vector3.Distance(area.transform.position, p) <= area.GetRadius() + radius) return area;
        }
        return null;
    }

    public static List<EffectArea> GetAllAreas(Vector3 p, Type type, float radius = 0f)
    {
        var found = new List<EffectArea>();
        foreach (EffectArea area in GetAllAreas())
        {
            if (!area.isActiveAndEnabled || (area.m_type & type) == 0) continue;
            if (Vector3.Distance(area.transform.position, p) <= area.GetRadius() + radius) found.Add(area);
        }
        return found;
    }

    public static bool IsPointPlus025InsideBurningArea(Vector3 p)
    {
        return IsPointInsideArea(p + Vector3.up * 0.25f, Type.Burning) != null;
    }
}
