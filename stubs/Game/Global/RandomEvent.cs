// Stand-in for the game's RandomEvent: a raid, where it is and how far it reaches.
using UnityEngine;

public class RandomEvent
{
    public string m_name = "";
    public float m_eventRange = 60f;
    public float m_duration = 60f;
    public Vector3 m_pos = Vector3.zero;
    public float m_time;
}
