// Stand-in for the game's Floating: a body that floats on water; the water level is the zone system's sea level.
using UnityEngine;

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;

    // The water surface under the point, or -10000 where there is none (a point out of the water's reach).
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }

    public bool HaveLiquidLevel()
    {
        return GetLiquidLevel(transform.position) > transform.position.y - 2f && GetLiquidLevel(transform.position) > -10000f;
    }

    public bool IsInLiquid()
    {
        return transform.position.y + m_waterLevelOffset < GetLiquidLevel(transform.position);
    }
}
