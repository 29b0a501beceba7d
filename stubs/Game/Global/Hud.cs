// Stand-in for the game's Hud: the player's screen overlay (crosshair, hover name, piece selection); nothing is drawn.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public Image m_crosshair;
    public Image m_crosshairBow;
    public GameObject m_pieceSelectionWindow;
    public bool m_userHidden;

    private bool m_pieceSelectionVisible;

    protected virtual void Awake()
    {
        instance = this;
        if (m_rootObject == null) m_rootObject = new GameObject("hudroot");
        if (m_hoverName == null) m_hoverName = new GameObject("HoverName").AddComponent<TextMeshProUGUI>();
    }

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        UpdateCrosshair(Player.m_localPlayer, 0f);
    }

    // Shows the name of what the player looks at.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        if (m_hoverName == null) return;
        GameObject hovering = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hovering != null ? hovering.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_pieceSelectionVisible;
    }

    public void TogglePieceSelection()
    {
        m_pieceSelectionVisible = !m_pieceSelectionVisible;
    }

    public static bool IsUserHidden()
    {
        return instance != null && instance.m_userHidden;
    }
}
