// Stand-in helper for the game's drop spawning (DropTable.DropData items put into the world where a tree, log or
// rock breaks): one of each item the table lists.
using UnityEngine;

internal static class DestructibleDrops
{
    public static void Drop(DropTable table, Vector3 at)
    {
        if (table?.m_drops == null) return;
        foreach (DropTable.DropData drop in table.m_drops)
        {
            if (drop.m_item == null) continue;
            Vector3 spot = at + new Vector3(Random.Range(-0.5f, 0.5f), 0.5f, Random.Range(-0.5f, 0.5f));
            Object.Instantiate(drop.m_item, spot, Quaternion.identity);
        }
    }

    /// <summary>Puts a copy of the prefab there (a stub, a log, a grown plant).</summary>
    public static GameObject Spawn(GameObject prefab, Vector3 at, Quaternion rotation)
    {
        return prefab != null ? Object.Instantiate(prefab, at, rotation) : null;
    }

    public static void Remove(GameObject go)
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Object.Destroy(go);
    }
}
