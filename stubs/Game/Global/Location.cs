// Stand-in for the game's Location: a placed location (a dungeon entrance, a village) and the radius round it where nothing may be built.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    protected virtual void Awake()
    {
        if (!s_allLocations.Contains(this)) s_allLocations.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location != null && location.m_noBuild && Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius) return true;
        }
        return false;
    }

    public static Location GetLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location != null && Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius) return location;
        }
        return null;
    }
}
