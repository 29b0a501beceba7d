// Stand-in for the game's DropOnDestroyed: what a thing leaves on the ground when it is destroyed.
using System.Collections.Generic;
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    // Drops the table's items where the thing stood.
    public void OnDestroyed()
    {
        Vector3 at = transform.position + Vector3.up * m_spawnYOffset;
        foreach (KeyValuePair<GameObject, int> drop in m_dropWhenDestroyed.GetDropList())
        {
            if (drop.Key == null) continue;
            for (int i = 0; i < drop.Value; i++)
            {
                GameObject go = Instantiate(drop.Key, at, Quaternion.identity);
                ItemDrop.OnCreateNew(go);
            }
        }
    }
}
