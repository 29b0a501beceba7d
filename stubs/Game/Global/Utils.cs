// Stand-in for the game's Utils: small helpers (flat distance, prefab names, unique ids, packing).
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    private static readonly System.Random s_random = new System.Random();

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The object's name without the "(Clone)" (and anything after) an instantiated copy gets.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        return name.TrimEnd();
    }

    public static long GenerateUID()
    {
        lock (s_random)
        {
            long uid;
            do
            {
                uid = s_random.NextInt64(1L, long.MaxValue);
            }
            while (uid == 0L);
            return uid;
        }
    }

    public static byte[] Compress(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(data, 0, data.Length);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        gzip.CopyTo(output);
        return output.ToArray();
    }

    public static Camera GetMainCamera() => Camera.main;

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) => camera.WorldToScreenPoint(point);

    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (parent == null) return null;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == name) return child;
            if (searchType == IterativeSearchType.DepthFirst)
            {
                Transform found = FindChild(child, name, searchType);
                if (found != null) return found;
            }
        }
        if (searchType == IterativeSearchType.BreadthFirst)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform found = FindChild(parent.GetChild(i), name, searchType);
                if (found != null) return found;
            }
        }
        return null;
    }
}
