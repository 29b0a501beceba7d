// Stand-in for the game's WorldGenerator: the world's biome and land height at each point, made from its seed
// (gentle meadow hills above the water; the mod's flat test worlds patch the height).
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    private readonly World m_world;
    private readonly float m_offsetX;
    private readonly float m_offsetY;

    private WorldGenerator(World world)
    {
        m_world = world;
        var random = new System.Random(world.m_seed);
        m_offsetX = random.Next(-10000, 10000);
        m_offsetY = random.Next(-10000, 10000);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
    }

    public static void Deitialize() => instance = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        return Heightmap.Biome.Meadows;
    }

    public float GetHeight(float wx, float wy)
    {
        Heightmap.Biome biome = GetBiome(wx, wy);
        return GetBiomeHeight(biome, wx, wy, out Color mask);
    }

    /// <summary>Rolling meadow: 40 m above zero, give or take 3 m, in waves a few hundred metres long.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false)
    {
        mask = Color.black;
        float x = (wx + m_offsetX) / 180f;
        float y = (wy + m_offsetY) / 220f;
        return 40f + 2f * Mathf.Sin(x) * Mathf.Cos(y) + Mathf.Sin(x * 0.37f + y * 0.61f);
    }
}
