// Stand-in for the game's SpawnArea: a spawner (such as a greydwarf nest) and the creatures it spawns.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_maxLevel = 1;
        public int m_minLevel = 1;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 256f;
    public float m_spawnRadius = 2f;
    public int m_maxNear = 3;
    public int m_maxTotal = 20;
}
