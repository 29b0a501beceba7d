// Stand-in for the game's Cover: how sheltered a point is, from rays cast up and around it that hit something within reach.
using UnityEngine;

public static class Cover
{
    private const float Reach = 30f;
    private static Vector3[] s_rays;

    // The rays: straight up, and rings of twelve at 60, 30 and 0 degrees above the horizon.
    private static Vector3[] Rays()
    {
        if (s_rays != null) return s_rays;
        var rays = new System.Collections.Generic.List<Vector3> { Vector3.up };
        foreach (float elevation in new[] { 60f, 30f, 0f })
        {
            for (int i = 0; i < 12; i++)
            {
                float yaw = i * 30f;
                rays.Add(Quaternion.Euler(-elevation, yaw, 0f) * Vector3.forward);
            }
        }
        s_rays = rays.ToArray();
        return s_rays;
    }

    // The share of rays from the point that hit something, and whether the one straight up does.
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minDistance = 0.5f)
    {
        Vector3[] rays = Rays();
        int hits = 0;
        underRoof = false;
        for (int i = 0; i < rays.Length; i++)
        {
            Vector3 origin = startPos + rays[i] * minDistance;
            if (!Physics.Raycast(origin, rays[i], Reach)) continue;
            hits++;
            if (i == 0) underRoof = true;
        }
        coverPercentage = (float)hits / rays.Length;
    }
}
