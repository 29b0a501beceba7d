// Stand-in for the game's StatusEffect: a named effect on a character that lasts a while.
using UnityEngine;

public class StatusEffect : Object
{
    public string m_name = "";
    public float m_ttl;
    public Sprite m_icon;

    internal float m_time;

    public int NameHash() => name.GetStableHashCode();

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual void ResetTime() => m_time = 0f;
}
