// Stand-in for the game's InventoryGui: the inventory window and the container open in it; nothing is drawn.
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;

    private Container m_currentContainer;
    private bool m_visible;

    protected virtual void Awake()
    {
        instance = this;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    // Opens the window, with the container (if any) in use.
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (container != null && container != m_currentContainer)
        {
            CloseContainer();
            m_currentContainer = container;
            container.SetInUse(true);
        }
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        CloseContainer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_currentContainer == null) return;
        m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    public bool IsContainerOpen()
    {
        return m_currentContainer != null;
    }
}
