// Stand-in for the game's Chair: a seat with the point a character sits at and the offset it stands up to.
using UnityEngine;

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    // Sitting is the player's part; the seat only tells whether one is near enough.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || human == null || m_attachPoint == null) return false;
        return Vector3.Distance(human.transform.position, m_attachPoint.position) <= m_useDistance + 1f;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
