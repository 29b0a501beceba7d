// Stand-in for the game's UITooltip: a hover text on a UI element (shown by writing nothing; the texts are kept).
using System.Runtime.CompilerServices;
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_text = "";
    public string m_topic = "";

    private static UITooltip m_current;
    private static GameObject m_tooltip;
    private static GameObject m_hovered;
    private float m_showTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverStart(GameObject go)
    {
        m_current = this;
        m_hovered = go;
        m_showTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (m_current == this) m_showTimer += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideTooltip()
    {
        if (m_tooltip != null) Object.Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
        m_hovered = null;
    }

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
    }
}
