// Stand-in for the game's CircleProjector: the ring of marker objects drawn round an area (a station's range); the markers are placed, nothing is rendered.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each frame, places m_nrOfSegments copies of m_prefab evenly round a ring of m_radius at ground
/// height, rebuilding them when the count changes.
/// </summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    public LayerMask m_mask;

    private readonly List<GameObject> m_segments = new List<GameObject>();

    protected virtual void Start()
    {
        CreateSegments();
    }

    protected virtual void Update()
    {
        if (m_segments.Count != m_nrOfSegments) CreateSegments();
        for (int i = 0; i < m_segments.Count; i++)
        {
            if (m_segments[i] == null) continue;
            float angle = i * Mathf.PI * 2f / Mathf.Max(1, m_segments.Count);
            Vector3 at = transform.position + new Vector3(Mathf.Sin(angle) * m_radius, 0f, Mathf.Cos(angle) * m_radius);
            if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
            m_segments[i].transform.position = at;
        }
    }

    private void CreateSegments()
    {
        foreach (GameObject segment in m_segments)
        {
            if (segment != null) Destroy(segment);
        }
        m_segments.Clear();
        if (m_prefab == null) return;
        for (int i = 0; i < m_nrOfSegments; i++)
        {
            GameObject segment = Instantiate(m_prefab, transform);
            m_segments.Add(segment);
        }
    }
}
