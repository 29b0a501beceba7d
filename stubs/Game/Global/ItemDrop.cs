// Stand-in for the game's ItemDrop: an item lying in the world (its stack kept in its ZDO), and the item's data (ItemData with its SharedData).
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24
        }

        // What all items of one kind share.
        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public int m_variants;
            public PieceTable m_buildPieces;
            public bool m_centerCamera;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public Material m_armorMaterial;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public string m_ammoType = "";
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // A copy with its own custom data; the shared data stays shared.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Ammo:
                case ItemType.Torch:
                case ItemType.Utility:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Tool:
                case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        public bool HavePrimaryAttack()
        {
            return m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        }

        public bool HaveSecondaryAttack()
        {
            return m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public float GetArmor()
        {
            return GetArmor(m_quality, m_worldLevel);
        }

        /// <summary>
        /// The worldLevel argument is ignored here, so armor grows only with quality, unlike the
        /// game, which also adds a bonus for the world level.
        /// </summary>
        public float GetArmor(int quality, float worldLevel)
        {
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, m_worldLevel);
        }

        // The base damage plus the per-level damage for each quality above the first.
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // The worldLevel argument is ignored here, so damage grows only with quality, unlike
            // the game, which also adds a bonus for the world level.
            HitData.DamageTypes damage = m_shared.m_damages;
            int levels = Mathf.Max(0, quality - 1);
            if (levels > 0)
            {
                HitData.DamageTypes extra = m_shared.m_damagesPerLevel;
                damage.m_damage += extra.m_damage * levels;
                damage.m_blunt += extra.m_blunt * levels;
                damage.m_slash += extra.m_slash * levels;
                damage.m_pierce += extra.m_pierce * levels;
                damage.m_chop += extra.m_chop * levels;
                damage.m_pickaxe += extra.m_pickaxe * levels;
                damage.m_fire += extra.m_fire * levels;
                damage.m_frost += extra.m_frost * levels;
                damage.m_lightning += extra.m_lightning * levels;
                damage.m_poison += extra.m_poison * levels;
                damage.m_spirit += extra.m_spirit * levels;
            }
            return damage;
        }

        public float GetBaseBlockPower()
        {
            return GetBaseBlockPower(m_quality);
        }

        public float GetBaseBlockPower(int quality)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public float GetBlockPower()
        {
            return GetBlockPower(m_quality);
        }

        public float GetBlockPower(int quality)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;

    public ZNetView m_nview;
    private bool m_isPiece;

    protected virtual void Awake()
    {
        if (!s_instances.Contains(this)) s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        // Each drop has its own item (a copy made by Instantiate would share its original's); the shared data stays shared.
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = PrefabOf(gameObject);
        Load();
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private static GameObject PrefabOf(GameObject go)
    {
        if (go == null) return null;
        if (ObjectDB.instance != null)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
            if (prefab != null) return prefab;
        }
        return go;
    }

    public static List<ItemDrop> GetAllInstances()
    {
        s_instances.RemoveAll(d => d == null);
        return s_instances;
    }

    // Reads the stack, durability, quality and variant back from the ZDO.
    public void Load()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = Mathf.Min(zdo.GetInt("stack", m_itemData.m_stack), Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt("variant", m_itemData.m_variant);
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel", m_itemData.m_worldLevel);
        m_itemData.m_pickedUp = zdo.GetBool("pickedUp", m_itemData.m_pickedUp);
        m_isPiece = zdo.GetBool("piece", m_isPiece);
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
        zdo.Set("pickedUp", m_itemData.m_pickedUp);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    public bool IsPiece()
    {
        return m_isPiece;
    }

    // A placed item (on a stand or a table) is part of the build and not picked up by walking by.
    public void MakePiece(bool isInitialPiece = false)
    {
        m_isPiece = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("piece", true);
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner() || !m_nview.HasOwner();
    }

    // Moves the stack into the picker's inventory (what fits) and removes the drop once all of it is taken.
    public bool Pickup(Humanoid character)
    {
        if (character == null || !CanPickup()) return false;
        Inventory inventory = character.GetInventory();
        if (inventory == null) return false;
        int before = m_itemData.m_stack;
        ItemData taken = m_itemData.Clone();
        if (inventory.AddItem(taken))
        {
            DestroyDrop();
            return true;
        }
        int fits = inventory.FindFreeStackSpace(m_itemData.m_shared.m_name, m_itemData.m_worldLevel);
        if (fits <= 0) return false;
        int moved = Mathf.Min(fits, before);
        ItemData part = m_itemData.Clone();
        part.m_stack = moved;
        if (!inventory.AddItem(part)) return false;
        SetStack(before - moved);
        return true;
    }

    private void DestroyDrop()
    {
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    // Drops amount of the item into the world at the position, as a new object of the item's prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    // A new drop made from its prefab: its data starts from the prefab's, kept in its ZDO.
    public static void OnCreateNew(ItemDrop item, bool dropped = true)
    {
        if (item == null) return;
        if (item.m_itemData.m_dropPrefab == null) item.m_itemData.m_dropPrefab = PrefabOf(item.gameObject);
        item.Save();
    }

    public static void OnCreateNew(GameObject go)
    {
        OnCreateNew(go != null ? go.GetComponent<ItemDrop>() : null);
    }

    public string GetHoverText()
    {
        string name = GetHoverName();
        return m_itemData.m_stack > 1 ? name + " x" + m_itemData.m_stack : name;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_itemData.m_shared.m_name) : m_itemData.m_shared.m_name;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || IsPiece()) return false;
        return Pickup(character);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }
}
