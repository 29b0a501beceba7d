// Stand-in for the game's Door: a door whose state (0 shut, 1 or -1 open one way or the other) is kept in its ZDO and toggled by use;
// an open door's leaf (its box) stands turned a quarter round on its hinge, at the doorway's side, out of the doorway;
// each frame the leaf follows the state its ZDO holds (a door loaded open, or set by another machine).
using UnityEngine;

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public GameObject m_doorObject;
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;

    public ZNetView m_nview;
    private int m_stateValue;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    // A shut door swings open forward (true) or back (false); an open one shuts.
    private void RPC_UseDoor(long sender, bool forward)
    {
        if (!CanInteract()) return;
        SetState(GetState() != 0 ? 0 : forward ? 1 : -1);
    }

    public int GetState()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : m_stateValue;
    }

    public void SetState(int state)
    {
        m_stateValue = state;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_state, state);
        Swing(state);
    }

    private (Vector3 center, Vector3 size)? m_shut;
    private int m_swung;

    private void Update()
    {
        if (GetState() != m_swung) Swing(GetState());
    }

    // The hinge is the leaf's left edge; open, the leaf reaches from it to the side it opened to.
    private void Swing(int state)
    {
        m_swung = state;
        BoxCollider leaf = GetComponent<BoxCollider>();
        if (leaf == null) return;
        m_shut ??= (leaf.center, leaf.size);
        (Vector3 c, Vector3 s) = m_shut.Value;
        leaf.center = state == 0 ? c : new Vector3(c.x - s.x / 2f + s.z / 2f, c.y, c.z + state * s.x / 2f);
        leaf.size = state == 0 ? s : new Vector3(s.z, s.y, s.x);
    }

    public bool CanInteract()
    {
        return !(m_canNotBeClosed && GetState() != 0);
    }

    // Opens away from the user, or shuts an open door; a locked door needs its key in the user's bag.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !CanInteract()) return false;
        if (m_keyItem != null && GetState() == 0)
        {
            if (character == null || !character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name)) return true;
        }
        if (GetState() != 0)
        {
            SetState(0);
            return true;
        }
        Vector3 toUser = character != null ? character.transform.position - transform.position : -transform.forward;
        SetState(Vector3.Dot(transform.forward, toUser) < 0f ? 1 : -1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        string text = GetHoverName() + (GetState() != 0 ? "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_door_close" : "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_door_open");
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
