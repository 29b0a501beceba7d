// The host's part of the game's start: the game's items the mod names (materials, seeds, food, trophies, tools and
// weapons, armour and the clothes settlers are dressed in), as plain item prefabs with plain approximate values.
using UnityEngine;

namespace Host
{
    public static class VanillaItems
    {
        /// <summary>Adds the items not made yet to the object database (and the scene), by kind.</summary>
        public static void AddTo(ObjectDB db)
        {
            // Materials: what pieces cost, what trees, rocks and creatures drop.
            foreach (var name in new[]
            {
                "DeerHide", "Dandelion", "Thistle", "RoundLog", "FineWood", "ElderBark", "YggdrasilWood", "Blackwood", "Frostwood",
                "Copper", "CopperOre", "CopperScrap", "TinOre", "BronzeNails", "IronOre", "IronScrap", "IronNails", "Chain",
                "Silver", "SilverOre", "BlackMetal", "BlackMetalScrap", "Flametal", "FlametalNew", "FlametalOre", "FlametalOreNew",
                "Gold", "Coal", "SurtlingCore", "GreydwarfEye", "TrollHide", "BoneFragments", "Guck", "Bloodbag", "Ooze",
                "WitheredBone", "Entrails", "Obsidian", "Crystal", "WolfPelt", "WolfClaw", "WolfFang", "FreezeGland", "Tar",
                "LinenThread", "Needle", "LoxPelt", "BlackMarble", "Eitr", "BlackCore", "ScaleHide", "Carapace", "JuteRed",
                "JuteBlue", "MechanicalSpring", "Softtissue", "Sap", "RoyalJelly", "Grausten", "CharredBone", "AskHide",
                "Charredskull", "CharcoalResin", "CelestialFeather", "MoltenCore", "NornThread", "MooseHide", "Ice", "FrostCore",
                "Fiddleheadfern", "MushroomSmokePuff", "BreadDough", "AsksvinMeat", "VoltureMeat", "VoltureEgg", "BugMeat",
                "MooseMeat", "Poteitr", "SpiceForests", "SpiceOceans", "SpiceMountains", "SpicePlains", "SpiceMistlands",
                "SpiceAshlands", "SpiceDeepNorth", "BarleyFlour",
            })
                Material(db, name, 50, 1f);
            // Seeds: what the cultivator plants, crops and saplings.
            foreach (var name in new[] { "TurnipSeeds", "OnionSeeds", "Barley", "Flax", "FirCone", "PineCone", "BirchSeeds", "Acorn", "AncientSeed" })
                Material(db, name, 100, 0.1f);

            // Food: health, stamina and how long it lasts (seconds).
            Food(db, "Blueberries", 8f, 25f, 600f);
            Food(db, "Cloudberry", 13f, 40f, 900f);
            Food(db, "Honey", 8f, 35f, 900f);
            Food(db, "Turnip", 18f, 10f, 1200f);
            Food(db, "Onion", 13f, 40f, 900f);
            Food(db, "MushroomMagecap", 25f, 25f, 900f);
            Food(db, "MushroomJotunPuffs", 25f, 25f, 900f);
            Food(db, "Vineberry", 30f, 30f, 900f);
            Food(db, "Bread", 23f, 70f, 1800f);
            Food(db, "CookedFish", 45f, 15f, 1800f);
            Food(db, "CarrotSoup", 15f, 45f, 1500f);
            Food(db, "QueensJam", 14f, 40f, 1200f);
            Food(db, "FeastMeadows", 35f, 35f, 3000f);
            var fish = VanillaPrefabs.Item("Fish9", ItemDrop.ItemData.ItemType.Fish, 1);
            fish.m_itemData.m_shared.m_weight = 5f;

            // Trophies.
            foreach (var name in new[] { "TrophyDeer", "TrophyTheElder", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader", "TrophyTroll", "TrophyNeck" })
                VanillaPrefabs.Item(name, ItemDrop.ItemData.ItemType.Trophy, 20).m_itemData.m_shared.m_weight = 2f;

            // Tools and weapons: kind, skill, tool tier, damage, wear.
            var axeBronze = Weapon("AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, 175f);
            axeBronze.m_toolTier = 2;
            axeBronze.m_damages.m_chop = 40f;
            axeBronze.m_damages.m_slash = 40f;
            var axeIron = Weapon("AxeIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, 200f);
            axeIron.m_toolTier = 3;
            axeIron.m_damages.m_chop = 60f;
            axeIron.m_damages.m_slash = 60f;
            var axeBlackMetal = Weapon("AxeBlackMetal", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, 200f);
            axeBlackMetal.m_toolTier = 4;
            axeBlackMetal.m_damages.m_chop = 80f;
            axeBlackMetal.m_damages.m_slash = 80f;
            var pickIron = Weapon("PickaxeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes, 200f);
            pickIron.m_toolTier = 3;
            pickIron.m_damages.m_pickaxe = 35f;
            pickIron.m_damages.m_pierce = 20f;
            var torch = Weapon("Torch", ItemDrop.ItemData.ItemType.Torch, Skills.SkillType.Clubs, 20f);
            torch.m_damages.m_blunt = 2f;
            torch.m_damages.m_fire = 10f;

            // Bows and what they shoot: the ammunition kind they take, their shot; the ballista's bolts.
            foreach (var (bow, ammo) in new[] { ("Bow", "$ammo_arrows"), ("CrossbowArbalest", "$ammo_bolts") })
            {
                var shared = db.GetItemPrefab(bow).GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_ammoType = ammo;
                shared.m_attack.m_attackType = Attack.AttackType.Projectile;
                shared.m_attack.m_attackRange = 40f;
                shared.m_aiAttackRange = 30f;
            }
            foreach (var (arrow, ammo, pierce) in new[] { ("ArrowWood", "$ammo_arrows", 22f), ("BoltBone", "$ammo_bolts", 32f) })
            {
                var shared = db.GetItemPrefab(arrow).GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_ammoType = ammo;
                shared.m_damages.m_pierce = pierce;
                shared.m_weight = 0.1f;
            }
            foreach (var (bolt, pierce) in new[] { ("TurretBoltWood", 70f), ("TurretBolt", 120f) })
            {
                var shared = VanillaPrefabs.Item(bolt, ItemDrop.ItemData.ItemType.Ammo, 100).m_itemData.m_shared;
                shared.m_ammoType = "$ammo_turretbolt";
                shared.m_damages.m_pierce = pierce;
                shared.m_weight = 0.1f;
            }

            // Armour: helmets, chests, legs and capes, with their armour and wear.
            Armour("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, 2f, 400f);
            Armour("HelmetTrollLeather", ItemDrop.ItemData.ItemType.Helmet, 6f, 600f);
            Armour("HelmetIron", ItemDrop.ItemData.ItemType.Helmet, 20f, 1000f);
            Armour("ArmorRagsChest", ItemDrop.ItemData.ItemType.Chest, 1f, 200f);
            Armour("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest, 2f, 400f);
            Armour("ArmorIronChest", ItemDrop.ItemData.ItemType.Chest, 20f, 1000f);
            Armour("ArmorRagsLegs", ItemDrop.ItemData.ItemType.Legs, 1f, 200f);
            Armour("ArmorLeatherLegs", ItemDrop.ItemData.ItemType.Legs, 2f, 400f);
            Armour("ArmorTrollLeatherLegs", ItemDrop.ItemData.ItemType.Legs, 6f, 600f);
            Armour("ArmorBronzeLegs", ItemDrop.ItemData.ItemType.Legs, 8f, 800f);
            Armour("ArmorIronLegs", ItemDrop.ItemData.ItemType.Legs, 20f, 1000f);
            foreach (var name in new[] { "CapeDeerHide", "CapeTrollHide", "CapeWolf", "CapeAsh" })
                Armour(name, ItemDrop.ItemData.ItemType.Shoulder, 1f, 1000f);
            // Clothes: hats and tunics, worn for their looks (one armour point).
            foreach (var name in new[]
            {
                "HelmetStrawHat", "HelmetFishingHat", "HelmetSweatBand", "HelmetHat1", "HelmetHat2", "HelmetHat3", "HelmetHat4",
                "HelmetHat5", "HelmetHat6", "HelmetHat7", "HelmetHat8", "HelmetHat9", "HelmetHat10",
            })
                Armour(name, ItemDrop.ItemData.ItemType.Helmet, 1f, 400f);
            foreach (var name in new[] { "ArmorTunic1", "ArmorTunic2", "ArmorTunic4", "ArmorTunic5", "ArmorTunic8", "ArmorTunic10", "ArmorHarvester1" })
                Armour(name, ItemDrop.ItemData.ItemType.Chest, 1f, 400f);
            Armour("ArmorHarvester2", ItemDrop.ItemData.ItemType.Legs, 1f, 400f);
            // The first chest pieces' look on the body, as the new ones have it.
            foreach (var name in new[] { "ArmorBronzeChest", "ArmorTunic7", "ArmorTrollLeatherChest" })
                Look(db.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared, name);
        }

        /// <summary>
        /// How a chest or leg piece looks on the body: its armour material carries the texture (blank, no art) the body
        /// model's material takes in the chest or legs slot.
        /// </summary>
        private static void Look(ItemDrop.ItemData.SharedData shared, string name)
        {
            string slot = shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ? "_ChestTex"
                : shared.m_itemType == ItemDrop.ItemData.ItemType.Legs ? "_LegsTex" : null;
            if (slot == null) return;
            shared.m_armorMaterial = new UnityEngine.Material(Shader.Find("Custom/Player")) { name = name + "_mat" };
            shared.m_armorMaterial.SetTexture(slot, new Texture2D(64, 64) { name = name + slot.ToLowerInvariant() });
        }

        /// <summary>Ores and metals don't go through a portal (once every item is made).</summary>
        public static void NotThroughPortals(ObjectDB db)
        {
            foreach (var name in new[]
            {
                "Copper", "CopperOre", "CopperScrap", "Tin", "TinOre", "Bronze", "Iron", "IronOre", "IronScrap", "Silver", "SilverOre",
                "BlackMetal", "BlackMetalScrap", "Flametal", "FlametalNew", "FlametalOre", "FlametalOreNew",
            })
            {
                var metal = db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                if (metal != null) metal.m_itemData.m_shared.m_teleportable = false;
            }
        }

        private static ItemDrop Material(ObjectDB db, string name, int maxStack, float weight)
        {
            if (db.GetItemPrefab(name) != null) return db.GetItemPrefab(name).GetComponent<ItemDrop>();
            var item = VanillaPrefabs.Item(name, ItemDrop.ItemData.ItemType.Material, maxStack);
            item.m_itemData.m_shared.m_weight = weight;
            return item;
        }

        private static void Food(ObjectDB db, string name, float health, float stamina, float seconds)
        {
            var shared = VanillaPrefabs.Item(name, ItemDrop.ItemData.ItemType.Consumable, 50).m_itemData.m_shared;
            shared.m_food = health;
            shared.m_foodStamina = stamina;
            shared.m_foodBurnTime = seconds;
            // Every food regenerates at 1 here, where the game gives each food its own rate.
            shared.m_foodRegen = 1f;
            shared.m_weight = 0.1f;
        }

        private static ItemDrop.ItemData.SharedData Weapon(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float durability)
        {
            var item = VanillaPrefabs.Item(name, type, 1);
            var shared = item.m_itemData.m_shared;
            shared.m_skillType = skill;
            shared.m_weight = 2f;
            shared.m_useDurability = true;
            shared.m_maxDurability = durability;
            item.m_itemData.m_durability = durability;
            return shared;
        }

        internal static ItemDrop.ItemData.SharedData Armour(string name, ItemDrop.ItemData.ItemType type, float armour, float durability)
        {
            var item = VanillaPrefabs.Item(name, type, 1);
            var shared = item.m_itemData.m_shared;
            shared.m_armor = armour;
            // Every armour piece weighs 1 here; in the game weight differs by piece, the iron
            // chest weighing 15.
            shared.m_weight = 1f;
            Look(shared, name);
            shared.m_useDurability = true;
            shared.m_maxDurability = durability;
            item.m_itemData.m_durability = durability;
            return shared;
        }
    }
}
