// Stand-in for the game's CharacterAnimEvent: the animation event receiver on a character's visual; it turns the head towards the object to look at.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    public bool m_headRotation = true;
    public Transform m_head;
    public Transform m_lookAt;
    public float m_lookWeight = 0.5f;
    public float m_bodyLookWeight = 0.1f;
    public float m_headLookWeight = 1f;
    public float m_eyeLookWeight;
    public float m_lookClamp = 0.5f;

    // The head turns to the object to look at (when there is one and a head to turn).
    protected virtual void LateUpdate()
    {
        if (!m_headRotation || m_head == null || m_lookAt == null) return;
        Vector3 dir = m_lookAt.position - m_head.position;
        if (dir.sqrMagnitude < 0.0001f) return;
        Quaternion look = Quaternion.LookRotation(dir.normalized);
        m_head.rotation = Quaternion.Slerp(m_head.rotation, look, Mathf.Clamp01(m_lookWeight * m_headLookWeight));
    }
}
