// Stand-in for the game's Beehive: a hive in its biome that makes one honey every m_secPerUnit seconds of game time, up to m_maxHoney (kept in its ZDO).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Honey builds only on the ZDO owner's machine, checked once a second. Seconds since the stored
/// lastTime (kept in milliseconds) add to "product", and each whole m_secPerUnit becomes one honey
/// level, capped at m_maxHoney. With m_secPerUnit 10, a product of 23 gives 2 levels and leaves 3.
/// Interact drops one item per level and empties the hive.
/// </summary>
public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public ItemDrop m_honeyItem;
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
    public Transform m_spawnPoint;
    public Transform m_coverPoint;
    public float m_maxCover = 0.25f;

    public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateBees), 0f, 1f);
    }

    private double Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckBiome()
    {
        return (Heightmap.FindBiome(transform.position) & m_biome) != 0;
    }

    // Bees need open air: no more cover over the hive than m_maxCover.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveFreeSpace()
    {
        if (m_maxCover <= 0f) return true;
        Cover.GetCoverForPoint(m_coverPoint != null ? m_coverPoint.position : transform.position + Vector3.up, out float cover, out bool underRoof);
        return cover < m_maxCover;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetHoneyLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
    }

    private void SetHoneyLevel(int level)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, Mathf.Clamp(level, 0, m_maxHoney));
    }

    public void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        double now = Now();
        ZDO zdo = m_nview.GetZDO();
        double last = zdo.GetLong("lastTime", 0L) / 1000.0;
        if (last <= 0.0) last = now;
        zdo.Set("lastTime", (long)(now * 1000.0));
        if (!CheckBiome() || !HaveFreeSpace()) return;
        float product = zdo.GetFloat("product", 0f) + (float)(now - last);
        if (product > m_secPerUnit)
        {
            int units = (int)(product / m_secPerUnit);
            SetHoneyLevel(GetHoneyLevel() + units);
            product -= units * m_secPerUnit;
        }
        zdo.Set("product", product);
    }

    // Takes the honey out: it drops by the hive.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        int level = GetHoneyLevel();
        if (level <= 0 || m_honeyItem == null) return false;
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < level; i++) ItemDrop.OnCreateNew(Instantiate(m_honeyItem.gameObject, at, Quaternion.identity));
        SetHoneyLevel(0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        string text = GetHoverName() + " ( " + GetHoneyLevel() + " / " + m_maxHoney + " )";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
