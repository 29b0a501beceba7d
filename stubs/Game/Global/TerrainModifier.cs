// Stand-in for the game's TerrainModifier: an older kind of terrain edit kept on a piece (its paint kinds and the
// live ones).
using System.Collections.Generic;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
        ClearVegetation
    }

    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public int m_sortOrder;
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public bool m_paintCleared = true;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;

    private void Awake()
    {
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static List<TerrainModifier> GetAllInstances() => s_instances;
}
