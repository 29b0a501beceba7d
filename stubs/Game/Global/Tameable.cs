// Stand-in for the game's Tameable: a creature that can be fed and tamed (taming time kept in its ZDO).
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;

    private ZNetView m_nview;
    private Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, m_tamingTime);
    }

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return false;
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding);
        return (ZNet.instance.GetTime() - new System.DateTime(fed)).TotalSeconds > m_fedDuration;
    }

    /// <summary>Makes the creature tame at once.</summary>
    private void Tame()
    {
        if (m_character == null || m_character.IsTamed()) return;
        m_character.SetTamed(true);
    }
}
