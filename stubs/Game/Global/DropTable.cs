// Stand-in for the game's DropTable: items dropped with their amounts and chances.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class DropTable
{
    [System.Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty()
    {
        return m_drops.Count == 0;
    }

    // Picks the drops: with the table's chance, between m_dropMin and m_dropMax picks weighted by m_weight, each a stack between its min and max.
    public List<KeyValuePair<GameObject, int>> GetDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return result;
        var pool = new List<DropData>(m_drops);
        int picks = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < picks && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in pool) total += d.m_weight;
            float roll = Random.Range(0f, total);
            int index = 0;
            for (float sum = 0f; index < pool.Count; index++)
            {
                sum += pool[index].m_weight;
                if (roll <= sum) break;
            }
            index = Mathf.Min(index, pool.Count - 1);
            DropData drop = pool[index];
            result.Add(new KeyValuePair<GameObject, int>(drop.m_item, Random.Range(drop.m_stackMin, drop.m_stackMax + 1)));
            if (m_oneOfEach) pool.RemoveAt(index);
        }
        return result;
    }
}
