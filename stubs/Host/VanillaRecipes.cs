// The host's part of the game's start: what is crafted and worn out. The recipes of the game's tools, weapons and armour
// (the station and level they are crafted at and mended at, their cost), the wear and quality levels of what is
// crafted, and the armour sets and the status effects of a whole set or of a worn piece, as plain approximate values.
using UnityEngine;

namespace Host
{
    public static class VanillaRecipes
    {
        private static ZNetScene s_scene;
        private static ObjectDB s_db;

        /// <summary>Adds the recipes and status effects to the object database and gives the gear its wear.</summary>
        public static void AddTo(ZNetScene scene, ObjectDB db)
        {
            s_scene = scene;
            s_db = db;

            // Tools and weapons: durability, quality levels, damage gained a quality level.
            // The first axes cut a creature too (it takes no chop).
            var axeStone = Wear("AxeStone", 100f);
            axeStone.m_damages.m_slash = 12f;
            axeStone.m_damagesPerLevel.m_chop = 4f;
            axeStone.m_damagesPerLevel.m_slash = 4f;
            var axeFlint = Wear("AxeFlint", 150f);
            axeFlint.m_damages.m_slash = 20f;
            axeFlint.m_damagesPerLevel.m_chop = 5f;
            axeFlint.m_damagesPerLevel.m_slash = 5f;
            Wear("AxeBronze", 175f).m_damagesPerLevel.m_chop = 6f;
            Wear("AxeIron", 200f).m_damagesPerLevel.m_chop = 6f;
            Wear("AxeBlackMetal", 200f).m_damagesPerLevel.m_chop = 8f;
            Wear("PickaxeAntler", 100f).m_damagesPerLevel.m_pickaxe = 5f;
            Wear("PickaxeIron", 200f).m_damagesPerLevel.m_pickaxe = 6f;
            Wear("Club", 100f).m_damagesPerLevel.m_blunt = 6f;
            Wear("SwordBronze", 100f).m_damagesPerLevel.m_slash = 6f;
            var spear = Wear("SpearFlint", 100f);
            spear.m_skillType = Skills.SkillType.Spears;
            spear.m_damages.m_pierce = 20f;
            spear.m_damagesPerLevel.m_pierce = 6f;
            var bow = Wear("Bow", 100f);
            bow.m_skillType = Skills.SkillType.Bows;
            bow.m_damages.m_pierce = 22f;
            bow.m_damagesPerLevel.m_pierce = 6f;
            var crossbow = Wear("CrossbowArbalest", 200f);
            crossbow.m_skillType = Skills.SkillType.Crossbows;
            crossbow.m_damages.m_pierce = 90f;
            Wear("ShieldWood", 100f).m_skillType = Skills.SkillType.Blocking;
            foreach (var tool in new[] { "Hammer", "Hoe", "Cultivator" }) Wear(tool, 100f);
            // The first armour pieces: their protection and wear.
            Protect("ArmorBronzeChest", 8f, 1000f);
            Protect("HelmetBronze", 8f, 1000f);
            Protect("ArmorTrollLeatherChest", 6f, 600f);
            Protect("ArmorTunic7", 1f, 400f);
            Protect("CapeFeather", 1f, 1000f);

            // Sets: the troll hide set hides its wearer, the harvester's set helps the harvest; the feather cape slows a fall.
            Set("troll", Effect("SetEffect_TrollArmor"), "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide");
            Set("harvester", Effect("SetEffect_HarvesterArmor"), "HelmetStrawHat", "ArmorHarvester1", "ArmorHarvester2");
            Shared("CapeFeather").m_equipStatusEffect = Effect("SlowFall");

            // Recipes: at which station and level, from what. Gear made without a station is mended at the workbench.
            Recipe("AxeStone", null, 1, ("Wood", 5), ("Stone", 4));
            Recipe("AxeFlint", "piece_workbench", 1, ("Wood", 4), ("Flint", 6));
            Recipe("AxeBronze", "forge", 1, ("RoundLog", 4), ("Bronze", 8));
            Recipe("AxeIron", "forge", 2, ("RoundLog", 4), ("Iron", 20));
            Recipe("AxeBlackMetal", "forge", 2, ("FineWood", 6), ("BlackMetal", 20), ("LinenThread", 5));
            Recipe("PickaxeAntler", "piece_workbench", 1, ("Wood", 10));
            Recipe("PickaxeIron", "forge", 2, ("RoundLog", 3), ("Iron", 20));
            Recipe("Hammer", null, 1, ("Wood", 3), ("Stone", 2));
            Recipe("Hoe", "piece_workbench", 1, ("Wood", 5), ("Stone", 2));
            Recipe("Cultivator", "forge", 1, ("Copper", 5), ("Wood", 5));
            Recipe("Club", null, 1, ("Wood", 6));
            Recipe("Torch", null, 1, ("Wood", 1), ("Resin", 1));
            Recipe("SwordBronze", "forge", 1, ("Wood", 2), ("Bronze", 8), ("LeatherScraps", 2));
            Recipe("SpearFlint", "piece_workbench", 1, ("Wood", 5), ("Flint", 10), ("LeatherScraps", 2));
            Recipe("Bow", "piece_workbench", 1, ("Wood", 10), ("LeatherScraps", 8));
            Recipe("CrossbowArbalest", "blackforge", 1, ("YggdrasilWood", 10), ("BlackMetal", 10), ("Iron", 4));
            Recipe("ShieldWood", "piece_workbench", 1, ("Wood", 10), ("Resin", 4));
            Recipe("ArmorRagsChest", "piece_workbench", 1, ("LeatherScraps", 5));
            Recipe("ArmorRagsLegs", "piece_workbench", 1, ("LeatherScraps", 5));
            Recipe("ArmorLeatherChest", "piece_workbench", 1, ("DeerHide", 6));
            Recipe("ArmorLeatherLegs", "piece_workbench", 1, ("DeerHide", 6));
            Recipe("HelmetLeather", "piece_workbench", 1, ("DeerHide", 6));
            Recipe("ArmorTrollLeatherChest", "piece_workbench", 2, ("TrollHide", 5));
            Recipe("ArmorTrollLeatherLegs", "piece_workbench", 2, ("TrollHide", 5));
            Recipe("HelmetTrollLeather", "piece_workbench", 2, ("TrollHide", 5));
            Recipe("ArmorBronzeChest", "forge", 1, ("Bronze", 5), ("DeerHide", 2));
            Recipe("ArmorBronzeLegs", "forge", 1, ("Bronze", 5), ("DeerHide", 2));
            Recipe("HelmetBronze", "forge", 1, ("Bronze", 5), ("DeerHide", 2));
            Recipe("ArmorIronChest", "forge", 2, ("Iron", 20), ("DeerHide", 2));
            Recipe("ArmorIronLegs", "forge", 2, ("Iron", 20), ("DeerHide", 2));
            Recipe("HelmetIron", "forge", 2, ("Iron", 20), ("TrollHide", 2));
            Recipe("CapeDeerHide", "piece_workbench", 1, ("DeerHide", 4), ("BoneFragments", 5));
            Recipe("CapeTrollHide", "piece_workbench", 2, ("TrollHide", 10), ("BoneFragments", 10));
            Recipe("CapeWolf", "piece_workbench", 4, ("WolfPelt", 6), ("Silver", 4), ("WolfFang", 4));
            Recipe("CapeFeather", "piece_workbench", 4, ("Feathers", 10), ("ScaleHide", 5), ("Eitr", 20));
            Recipe("CapeAsh", "piece_workbench", 4, ("AskHide", 6), ("CharcoalResin", 10));
            // The kitchen's: dishes of the cauldron, the bread's dough and the feast at the preparation table.
            Recipe("CarrotSoup", "piece_cauldron", 1, ("Mushroom", 1), ("Carrot", 3));
            Recipe("QueensJam", "piece_cauldron", 1, ("Raspberry", 8), ("Blueberries", 6));
            Recipe("BreadDough", "piece_preptable", 1, ("BarleyFlour", 10));
            Recipe("FeastMeadows", "piece_preptable", 1, ("CookedMeat", 5), ("Raspberry", 10));
        }

        private static ItemDrop.ItemData.SharedData Shared(string item) =>
            s_db.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>Gear that wears as it is used: its durability, more a quality level, four quality levels.</summary>
        private static ItemDrop.ItemData.SharedData Wear(string item, float durability)
        {
            var drop = s_db.GetItemPrefab(item).GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_useDurability = true;
            shared.m_useDurabilityDrain = 1f;
            shared.m_maxDurability = durability;
            shared.m_durabilityPerLevel = durability / 2f;
            shared.m_maxQuality = 4;
            drop.m_itemData.m_durability = durability;
            return shared;
        }

        private static void Protect(string item, float armour, float durability)
        {
            var drop = s_db.GetItemPrefab(item).GetComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_armor = armour;
            drop.m_itemData.m_shared.m_useDurability = true;
            drop.m_itemData.m_shared.m_maxDurability = durability;
            drop.m_itemData.m_durability = durability;
        }

        /// <summary>A status effect by name, kept in the object database.</summary>
        private static StatusEffect Effect(string name)
        {
            var effect = new SE_Stats();
            effect.name = name;
            effect.m_name = "$se_" + name.ToLowerInvariant();
            s_db.m_StatusEffects.Add(effect);
            return effect;
        }

        private static void Set(string name, StatusEffect effect, params string[] pieces)
        {
            foreach (var piece in pieces)
            {
                var shared = Shared(piece);
                shared.m_setName = name;
                shared.m_setSize = pieces.Length;
                shared.m_setStatusEffect = effect;
            }
        }

        private static void Recipe(string item, string station, int level, params (string item, int amount)[] costs)
        {
            var recipe = new Recipe();
            recipe.name = "Recipe_" + item;
            recipe.m_item = s_db.GetItemPrefab(item).GetComponent<ItemDrop>();
            var bench = s_scene.GetPrefab(station ?? "piece_workbench")?.GetComponent<CraftingStation>();
            recipe.m_craftingStation = station != null ? bench : null;
            recipe.m_repairStation = station != null ? null : bench;
            recipe.m_minStationLevel = level;
            var resources = new System.Collections.Generic.List<Piece.Requirement>();
            foreach (var (name, amount) in costs)
            {
                var drop = s_db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                if (drop != null) resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_amountPerLevel = amount / 2 });
            }
            recipe.m_resources = resources.ToArray();
            s_db.m_recipes.Add(recipe);
        }
    }
}
