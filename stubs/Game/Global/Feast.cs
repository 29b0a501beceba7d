// Stand-in for the game's Feast: a laid feast whose servings left are kept in its ZDO's value (unset: full, -1: none left).
using UnityEngine;

public class Feast : MonoBehaviour
{
    public ItemDrop m_foodItem;
    public int m_eatStacks = 10;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public int GetStack()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return m_eatStacks;
        int stored = m_nview.GetZDO().GetInt(ZDOVars.s_value, 0);
        // 0 is a value never written: the feast is untouched.
        if (stored == 0) return m_eatStacks;
        return stored < 0 ? 0 : stored;
    }
}
