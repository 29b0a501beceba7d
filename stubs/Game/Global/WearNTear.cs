// Stand-in for the game's WearNTear: a built piece's health; it takes damage, can be repaired or removed, and breaks
// (destroying itself and dropping its piece's resources) when its health runs out.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Health lives in the ZDO's health float, with m_health as both its default and its maximum; only
/// the owner writes it, and a hit that takes it to zero or below runs Destroy, which fires
/// m_onDestroyed, drops the piece's resources unless blocked and removes the object through
/// ZNetScene.
/// </summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient
    }

    public class BoundData
    {
        public Vector3 m_pos;
        public Quaternion m_rot;
        public Vector3 m_size;
    }

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    private static int s_rayMask;
    private static int s_terrainLayer;

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public Vector3 m_comOffset = Vector3.zero;
    public bool m_forceCorrectCOMCalculation;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_ashDamageImmune;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public Renderer m_snow;
    public Renderer m_snowWorn;
    public Renderer m_snowBroken;
    public GameObject[] m_fragmentRoots;
    public List<Renderer> m_nonSolidRenderers;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public Action m_onDestroyed;
    public Action m_onDamaged;

    private ZNetView m_nview;
    private Piece m_piece;
    private float m_support;
    private List<BoundData> m_bounds = new List<BoundData>();
    private List<Collider> m_supportColliders = new List<Collider>();
    private List<float> m_supportValue = new List<float>();
    private List<Renderer> m_renderers = new List<Renderer>();

    private void Awake()
    {
        s_allInstances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        GetMaterialProperties(out float maxSupport, out _, out _, out _);
        m_support = maxSupport;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<bool>("RPC_Remove", RPC_Remove);
            m_nview.Register("RPC_Repair", RPC_Repair);
            m_nview.Register<float>("RPC_HealthChanged", RPC_HealthChanged);
        }
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    public void OnPlaced()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    private float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 1f;

    /// <summary>Every piece stands fully supported here (no load is carried from piece to piece).</summary>
    public float GetSupport() => m_support;

    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone:
            case MaterialType.Marble:
            case MaterialType.Ashstone:
            case MaterialType.Ancient:
                maxSupport = 1000f; minSupport = 100f; horizontalLoss = 1f; verticalLoss = 0.125f;
                break;
            case MaterialType.Iron:
                maxSupport = 1500f; minSupport = 20f; horizontalLoss = 0.07f; verticalLoss = 0.07f;
                break;
            case MaterialType.HardWood:
                maxSupport = 140f; minSupport = 10f; horizontalLoss = 0.15f; verticalLoss = 0.1f;
                break;
            default:
                maxSupport = 100f; minSupport = 10f; horizontalLoss = 0.2f; verticalLoss = 0.125f;
                break;
        }
    }

    private float GetSupportColorValue()
    {
        GetMaterialProperties(out float maxSupport, out float minSupport, out _, out _);
        return Mathf.Clamp01((m_support - minSupport) / (maxSupport - minSupport));
    }

    private List<Renderer> GetHighlightRenderers()
    {
        m_renderers = new List<Renderer>(GetComponentsInChildren<Renderer>(true));
        return m_renderers;
    }

    public void Highlight() { }

    /// <summary>
    /// Empty here, so m_support stays at the material's maximum set in Awake; the game's WearNTear
    /// computes support from the pieces around it and can break a piece that loses it.
    /// </summary>
    public void UpdateSupport() { }

    /// <summary>Takes the hit on the owner (this machine).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // The hit is applied directly on this machine, unlike the game, which sends it to the
        // owner as an RPC.
        RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = GetHealth();
        if (health <= 0f) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hit, false);
    }

    private void RPC_HealthChanged(long sender, float health)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    /// <summary>Brings the piece back to full health; false when it is whole already.</summary>
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.InvokeRPC("RPC_Repair");
        return true;
    }

    private void RPC_Repair(long sender)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    /// <summary>Takes the piece down (as the hammer does), its resources dropped unless blocked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_Remove", blockDrop);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Remove(long sender, bool blockDrop)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Destroy(null, blockDrop);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_onDestroyed?.Invoke();
        if (!blockDrop && m_piece != null) m_piece.DropResources(hitData);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;
}
