/*
 * Converts between the game's ItemData and the GearItem record kept for a settler, and classifies
 * tools. From copies the fields that tell a tool apart into a record. ToItemData rebuilds a
 * one-item stack from the prefab, puts those fields back and caps the durability. The vc_gear
 * custom-data key carries a settler's gear id; it is kept out of the record and written only on
 * request. The remaining methods read kind, tier, wear and repairability from an item's shared
 * data.
 */
using System.Collections.Generic;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    // What an axe or a pickaxe is worth to the game, and how it is recorded for a settler.
    //
    // Unity's things stay here; the rules are VikingColonies.Core's, and are tested there.
    internal static class GearItems
    {
        /// <summary>The tool's prefab name.</summary>
        public const string CultivatorPrefab = "Cultivator";

        // What a gear entry names to be told apart: a prefab, a level, a colour.
        public static GearItem From(ItemDrop.ItemData item, string id)
        {
            // Everything else the maker wrote on it, bar the settler's own tag. Copied rather than
            // aliased: a later edit to the tool must not rewrite his register.
            var customData = new Dictionary<string, string>();
            // A null custom-data map yields an empty copy rather than null.
            if (item.m_customData != null)
            {
                foreach (var entry in item.m_customData)
                    if (entry.Key != "vc_gear") customData[entry.Key] = entry.Value;
            }
            // A missing drop prefab records an empty prefab name, which ToItemData then refuses.
            return new GearItem
            {
                Id = id ?? "",
                Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "",
                Quality = item.m_quality,
                Durability = item.m_durability,
                Variant = item.m_variant,
                CrafterId = item.m_crafterID,
                CrafterName = item.m_crafterName ?? "",
                WorldLevel = item.m_worldLevel,
                CustomData = customData,
            };
        }

        /// <summary>The game item a gear entry stands for, or null where there is none — a prefab
        /// that has gone missing, or no item database.</summary>
        public static ItemDrop.ItemData ToItemData(GearItem gear, bool tag)
        {
            // Returns null when there is no record, an empty prefab name, no ObjectDB, or a prefab
            // without an ItemDrop.
            if (gear == null || string.IsNullOrEmpty(gear.Prefab) || ObjectDB.instance == null) return null;
            var prefab = ObjectDB.instance.GetItemPrefab(gear.Prefab);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;

            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // The result is always a single item, and a recorded quality below 1 is raised to 1: 0
            // becomes 1, while 3 stays 3.
            item.m_stack = 1;
            item.m_quality = gear.Quality < 1 ? 1 : gear.Quality;
            item.m_variant = gear.Variant;
            item.m_crafterID = gear.CrafterId;
            item.m_crafterName = gear.CrafterName ?? "";
            item.m_worldLevel = gear.WorldLevel;

            // The maker's writing, as the settler had it. Replaced wholesale rather than merged:
            // the clone's own is empty, and what was recorded is what it was.
            item.m_customData = gear.CustomData != null
                ? new Dictionary<string, string>(gear.CustomData)
                : new Dictionary<string, string>();
            // The tag names a settler, and is only set when asked for.
            item.m_customData.Remove("vc_gear");
            // With tag set, the key holds the gear id, or an empty string if the id is null;
            // without tag, any key from the record has already been removed.
            if (tag) item.m_customData["vc_gear"] = gear.Id ?? "";

            // Set last, measured against the item as built here.
            item.m_durability = DurabilityOf(gear, item);
            return item;
        }

        /// <summary>The recorded durability, capped at the item's maximum; a negative record
        /// means a full one.</summary>
        public static float DurabilityOf(GearItem gear, ItemDrop.ItemData item)
        {
            var max = item.GetMaxDurability();
            // A negative record means full: with a maximum of 200, -1 gives 200, 350 gives 200,
            // and 50 stays 50.
            return gear.Durability < 0f ? max : UnityEngine.Mathf.Min(gear.Durability, max);
        }

        public static string TagOf(ItemDrop.ItemData item)
        {
            // No item, no custom data or no tag all give an empty string.
            return item != null && item.m_customData != null
                && item.m_customData.TryGetValue("vc_gear", out var id) ? id ?? "" : "";
        }

        public static GearKind KindOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return GearKind.None;
            var shared = item.m_shared;
            // The checks run in this order, so a tool with the axe skill is an axe
            // whatever build pieces it carries, and the cultivator name is consulted last.
            if (shared.m_skillType == Skills.SkillType.Axes) return GearKind.Axe;
            if (shared.m_skillType == Skills.SkillType.Pickaxes) return GearKind.Pickaxe;
            // What makes a hoe is its build pieces, not a prefab name.
            if (GroundShaper.IsGroundTable(shared.m_buildPieces)) return GearKind.Hoe;
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == CultivatorPrefab) return GearKind.Cultivator;
            return GearKind.None;
        }

        public static int TierOf(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null ? item.m_shared.m_toolTier : 0;
        }

        /// <summary>The game's own test, which Player counts a tool broken by.</summary>
        public static bool IsBroken(ItemDrop.ItemData item) =>
            item != null && item.m_shared != null
            && GearWear.Broken(item.m_durability, item.m_shared.m_useDurability);

        /// <summary>What the forge may do for him: only what the game would let a hand do.</summary>
        public static bool Mendable(ItemDrop.ItemData item) =>
            item != null && item.m_shared != null && item.m_shared.m_useDurability
            && item.m_shared.m_canBeReparied;

        /// <summary>
        /// The "N" format writes the Guid as 32 hex digits without hyphens; the first 8 follow "g",
        /// giving a nine-character id.
        /// </summary>
        public static string NewId() => "g" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}
