// Stand-in for the game's GameCamera: the player's camera, following the local player; nothing is rendered.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_height = 1.5f;
    private bool m_freeFly;

    protected virtual void Awake()
    {
        instance = this;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Sits behind and above the local player, looking the way they look. The mouse is captured while the player plays,
    // and free while a game window or a mod's window (Jotunn's input block) has it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        bool free = Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible() || TextInput.IsVisible()
            || UnifiedPopup.IsVisible() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible() || Jotunn.Managers.GUIManager.IsInputBlocked;
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
        if (m_freeFly || Player.m_localPlayer == null) return;
        Transform target = Player.m_localPlayer.transform;
        Vector3 look = Player.m_localPlayer.GetLookDir();
        transform.position = target.position + Vector3.up * m_height - look * m_distance;
        transform.rotation = Quaternion.LookRotation(look);
    }

    public static bool InFreeFly()
    {
        return instance != null && instance.m_freeFly;
    }

    public void ToggleFreeFly()
    {
        m_freeFly = !m_freeFly;
    }
}
