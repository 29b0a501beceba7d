// Stand-in for the game's Humanoid: a character with an inventory, the items it has equipped, its default gear and its attacks.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [System.Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [System.Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;

    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public VisEquipment m_visEquipment;

    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;

    public Attack m_currentAttack;
    public Attack m_previousAttack;
    public float m_attackDrawTime;
    public bool m_currentAttackIsSecondary;
    public bool m_weaponLoaded = true;

    // A swing: its blow lands this long after it starts, and it is over after AttackDuration.
    private const float AttackTriggerDelay = 0.4f;
    private const float AttackDuration = 0.8f;

    // When the running attack's blow lands and when it is over (game time).
    private float m_attackTriggerAt = -1f;
    private float m_attackEndAt = -1f;
    private bool m_defaultItemsGiven;

    protected override void Awake()
    {
        base.Awake();
        // Each humanoid has its own bag (a copy made by Instantiate would share its original's).
        m_inventory = new Inventory("Inventory", null, 8, 4);
        if (m_visEquipment == null) m_visEquipment = GetComponent<VisEquipment>();
    }

    protected virtual void Start()
    {
        if (!m_defaultItemsGiven && !IsPlayer()) SetupEquipment();
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        UpdateAttack();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Gives the default items and one of each random choice, and equips them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupEquipment()
    {
        m_defaultItemsGiven = true;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        GiveDefaultItems();
    }

    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems ?? new GameObject[0]) GiveDefaultItem(prefab);
        if (m_randomWeapon != null && m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomShield != null && m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[Random.Range(0, m_randomShield.Length)]);
        if (m_randomArmor != null && m_randomArmor.Length > 0) GiveDefaultItem(m_randomArmor[Random.Range(0, m_randomArmor.Length)]);
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            foreach (GameObject prefab in m_randomSets[Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
        }
        if (m_randomItems != null)
        {
            foreach (RandomItem item in m_randomItems)
            {
                if (item != null && Random.value <= item.m_chance) GiveDefaultItem(item.m_prefab);
            }
        }
    }

    public ItemDrop.ItemData GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (!m_inventory.AddItem(item)) return null;
        if (item.IsEquipable()) EquipItem(item, false);
        return item;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        return m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item
            || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item || m_ammoItem == item;
    }

    // Puts the item in its slot (taking off what was there); false when it can't be worn or held.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        UpdateEquipmentStatusEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        UpdateEquipmentStatusEffects();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false);
        UnequipItem(m_helmetItem, false);
        UnequipItem(m_shoulderItem, false);
        UnequipItem(m_utilityItem, false);
        UnequipItem(m_ammoItem, false);
    }

    // The status effects of worn gear: each worn piece's own effect, and a set's effect while all its pieces are worn; the
    // effects of gear no longer worn come off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentStatusEffects()
    {
        var wanted = new HashSet<int>();
        var worn = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
        {
            if (item == null) continue;
            if (item.m_shared.m_equipStatusEffect != null) wanted.Add(item.m_shared.m_equipStatusEffect.NameHash());
            if (string.IsNullOrEmpty(item.m_shared.m_setName) || item.m_shared.m_setStatusEffect == null) continue;
            worn.TryGetValue(item.m_shared.m_setName, out int count);
            worn[item.m_shared.m_setName] = ++count;
            if (count >= item.m_shared.m_setSize) wanted.Add(item.m_shared.m_setStatusEffect.NameHash());
        }
        SEMan seman = GetSEMan();
        if (seman == null) return;
        foreach (int hash in m_equipmentEffects)
            if (!wanted.Contains(hash)) seman.RemoveStatusEffect(hash, true);
        foreach (int hash in wanted)
            if (!m_equipmentEffects.Contains(hash)) seman.AddStatusEffect(hash);
        m_equipmentEffects = wanted;
    }

    private HashSet<int> m_equipmentEffects = new HashSet<int>();

    // Puts the hand items away (kept as hidden items) and tells whether anything was put away ...
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        bool hid = false;
        if (m_rightItem != null)
        {
            m_hiddenRightItem = m_rightItem;
            m_rightItem = null;
            hid = true;
        }
        if (!onlyRightHand && m_leftItem != null)
        {
            m_hiddenLeftItem = m_leftItem;
            m_leftItem = null;
            hid = true;
        }
        return hid;
    }

    // ... and takes them out again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_hiddenRightItem != null && m_rightItem == null)
        {
            m_rightItem = m_hiddenRightItem;
            m_hiddenRightItem = null;
        }
        if (!onlyRightHand && m_hiddenLeftItem != null && m_leftItem == null)
        {
            m_leftItem = m_hiddenLeftItem;
            m_hiddenLeftItem = null;
        }
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public ItemDrop.ItemData GetLeftItem()
    {
        return m_leftItem;
    }

    // Starts the current weapon's attack: its blow lands after AttackTriggerDelay, and nothing else starts until it is over.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack) ?? weapon.m_shared.m_attack;
        m_previousAttack = m_currentAttack;
        m_currentAttack = attack.Clone();
        m_currentAttackIsSecondary = secondaryAttack;
        if (!m_currentAttack.Start(this, weapon, target))
        {
            m_currentAttack = null;
            return false;
        }
        m_attackTriggerAt = Time.time + AttackTriggerDelay;
        m_attackEndAt = Time.time + AttackDuration;
        return true;
    }

    private void UpdateAttack()
    {
        if (m_currentAttack == null) return;
        if (m_attackTriggerAt >= 0f && Time.time >= m_attackTriggerAt)
        {
            m_attackTriggerAt = -1f;
            OnAttackTrigger();
        }
        if (Time.time >= m_attackEndAt && m_attackTriggerAt < 0f)
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_currentAttack != null) m_currentAttack.OnAttackTrigger();
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    // How far a bow is drawn, from 0 to 1.
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null || weapon.m_shared.m_attack.m_attackType != Attack.AttackType.Projectile) return 0f;
        float duration = weapon.m_shared.m_attack.m_drawDurationMin;
        if (m_attackDrawTime <= 0f) return 0f;
        return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsWeaponLoaded()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        return weapon == null || weapon.m_shared.m_attack == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded;
    }

    // A raised shield takes the hit: true when the hit was blocked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (hit == null || !m_blocking || !hit.m_blockable) return false;
        ItemDrop.ItemData shield = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();
        if (shield == null) return false;
        float power = shield.GetBlockPower();
        float total = hit.GetTotalDamage();
        if (power >= total) return true;
        hit.ApplyModifier(total > 0f ? (total - power) / total : 0f);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRagdollCreated(Ragdoll ragdoll)
    {
    }

    /// <summary>Whether a dodge roll is under way; the stand-in never dodges.</summary>
    public virtual bool InDodge() => false;
}
