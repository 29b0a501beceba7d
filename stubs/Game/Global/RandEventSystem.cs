// Stand-in for the game's RandEventSystem: the raid running now, if any (none start by themselves here).
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    private RandomEvent m_activeEvent;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;

    public void SetActiveEvent(RandomEvent ev) => m_activeEvent = ev;

    public static bool HaveActiveEvent() => instance != null && instance.m_activeEvent != null;

    /// <summary>Whether the local player is inside the running raid's range.</summary>
    public static bool InEvent()
    {
        RandomEvent ev = instance != null ? instance.m_activeEvent : null;
        Player player = Player.m_localPlayer;
        return ev != null && player != null && Utils.DistanceXZ(player.transform.position, ev.m_pos) < ev.m_eventRange;
    }
}
