// The host's part of the game's start: the game's own prefabs the mod reads, clones and builds with, as plain objects
// carrying the components the mod reads (no art), put into ZNetScene and ObjectDB.
using System.Collections.Generic;
using UnityEngine;

namespace Host
{
    public static class VanillaPrefabs
    {
        private static GameObject s_container;
        private static ZNetScene s_scene;
        private static ObjectDB s_db;

        /// <summary>Makes the game's prefabs and adds them to the loaded world's ZNetScene and ObjectDB.</summary>
        public static void AddTo(ZNetScene scene, ObjectDB db)
        {
            s_scene = scene;
            s_db = db;
            if (s_container == null)
            {
                s_container = new GameObject("VanillaPrefabs");
                s_container.SetActive(false);
                Object.DontDestroyOnLoad(s_container);
            }

            // Items, by type.
            foreach (var name in new[] { "Wood", "Stone", "Resin", "Flint", "LeatherScraps", "Iron", "Bronze", "BeechSeeds", "CarrotSeeds", "Feathers" })
                Item(name, ItemDrop.ItemData.ItemType.Material, 50);
            // Raw meat is no meal until it is cooked.
            Item("RawMeat", ItemDrop.ItemData.ItemType.Material, 20);
            foreach (var name in new[] { "CookedMeat", "Raspberry", "Mushroom" })
                Item(name, ItemDrop.ItemData.ItemType.Consumable, 20).m_itemData.m_shared.m_food = 10f;
            foreach (var name in new[] { "TrophyEikthyr", "TrophyBonemass", "TrophyBoar" })
                Item(name, ItemDrop.ItemData.ItemType.Trophy, 20);
            foreach (var name in new[] { "ArrowWood", "BoltBone" })
                Item(name, ItemDrop.ItemData.ItemType.Ammo, 100);
            Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1).m_itemData.m_shared.m_damages.m_blunt = 12f;
            Item("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1).m_itemData.m_shared.m_damages.m_slash = 35f;
            var axeFlint = Item("AxeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1).m_itemData.m_shared;
            axeFlint.m_toolTier = 1;
            axeFlint.m_skillType = Skills.SkillType.Axes;
            axeFlint.m_damages.m_chop = 30f;
            var axeStone = Item("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1).m_itemData.m_shared;
            axeStone.m_skillType = Skills.SkillType.Axes;
            axeStone.m_damages.m_chop = 20f;
            var pickaxe = Item("PickaxeAntler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1).m_itemData.m_shared;
            pickaxe.m_skillType = Skills.SkillType.Pickaxes;
            pickaxe.m_damages.m_pickaxe = 30f;
            Item("Bow", ItemDrop.ItemData.ItemType.Bow, 1);
            Item("CrossbowArbalest", ItemDrop.ItemData.ItemType.Bow, 1);
            Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield, 1);
            Item("HelmetBronze", ItemDrop.ItemData.ItemType.Helmet, 1);
            foreach (var name in new[] { "ArmorBronzeChest", "ArmorTunic7", "ArmorTrollLeatherChest" })
                Item(name, ItemDrop.ItemData.ItemType.Chest, 1);
            Item("CapeFeather", ItemDrop.ItemData.ItemType.Shoulder, 1);
            VanillaItems.AddTo(s_db);

            // The build tools and their piece tables.
            var hammer = Tool("Hammer");
            var cultivator = Tool("Cultivator");
            var hoe = Tool("Hoe");

            // The ground tools' operations: the cultivator's cultivate and replant-grass, the hoe's level and raise.
            GroundOp("cultivate_v2", "$piece_cultivate", cultivator).m_paintType = TerrainModifier.PaintType.Cultivate;
            GroundOp("replant_v2", "$piece_replant", cultivator).m_paintType = TerrainModifier.PaintType.Reset;
            var level = GroundOp("mud_road_v2", "$piece_mud_road", hoe);
            level.m_level = true;
            level.m_paintType = TerrainModifier.PaintType.Dirt;
            var raise = GroundOp("raise_v2", "$piece_raise", hoe, ("Stone", 2));
            raise.m_raise = true;
            raise.m_raiseDelta = 0.5f;
            raise.m_paintType = TerrainModifier.PaintType.Dirt;

            // Stations and pieces the hammer builds.
            var workbench = BuildPiece("piece_workbench", "$piece_workbench", hammer, new Vector3(2f, 1f, 1f), Piece.PieceCategory.Crafting, ("Wood", 10));
            workbench.gameObject.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            Chest("piece_chest", "$piece_chest", hammer, 6, 4, workbench, ("Wood", 10), ("Bronze", 1));
            Chest("piece_chest_wood", "$piece_chestwood", hammer, 5, 2, workbench, ("Wood", 10));
            var sign = BuildPiece("sign", "$piece_sign", hammer, new Vector3(1f, 0.5f, 0.1f), Piece.PieceCategory.Furniture, ("Wood", 1));
            sign.m_craftingStation = workbench.GetComponent<CraftingStation>();
            sign.gameObject.AddComponent<Sign>();
            BuildPiece("woodwall", "$piece_woodwall", hammer, new Vector3(2f, 2f, 0.2f), Piece.PieceCategory.BuildingWorkbench, ("Wood", 2));
            BuildPiece("wood_floor", "$piece_woodfloor", hammer, new Vector3(2f, 0.2f, 2f), Piece.PieceCategory.BuildingWorkbench, ("Wood", 2));
            BuildPiece("wood_roof", "$piece_woodroof", hammer, new Vector3(2f, 0.2f, 2f), Piece.PieceCategory.BuildingWorkbench, ("Wood", 2));
            BuildPiece("wood_door", "$piece_wooddoor", hammer, new Vector3(2f, 2f, 0.2f), Piece.PieceCategory.BuildingWorkbench, ("Wood", 4))
                .gameObject.AddComponent<Door>();
            BuildPiece("bed", "$piece_bed", hammer, new Vector3(1f, 0.5f, 2f), Piece.PieceCategory.Furniture, ("Wood", 8))
                .gameObject.AddComponent<Bed>();
            BuildPiece("wood_pole2", "$piece_woodpole", hammer, new Vector3(0.2f, 2f, 0.2f), Piece.PieceCategory.BuildingWorkbench, ("Wood", 1));
            BuildPiece("wood_pole_log_4", "$piece_woodpole", hammer, new Vector3(0.4f, 4f, 0.4f), Piece.PieceCategory.BuildingWorkbench, ("Wood", 2));
            BuildPiece("stone_floor_2x2", "$piece_stonefloor", hammer, new Vector3(2f, 0.2f, 2f), Piece.PieceCategory.BuildingStonecutter, ("Stone", 6));
            BuildPiece("stone_pillar", "$piece_stonepillar", hammer, new Vector3(1f, 2f, 1f), Piece.PieceCategory.BuildingStonecutter, ("Stone", 5));
            BuildPiece("Piece_grausten_pillarbase_tapered", "$piece_grausten_pillarbase", hammer, new Vector3(1f, 1f, 1f), Piece.PieceCategory.BuildingStonecutter, ("Stone", 4));
            BuildPiece("guard_stone", "$piece_guardstone", hammer, new Vector3(1f, 2f, 1f), Piece.PieceCategory.Misc, ("Stone", 5))
                .gameObject.AddComponent<PrivateArea>();
            var fire = BuildPiece("fire_pit", "$piece_firepit", hammer, new Vector3(1.5f, 0.5f, 1.5f), Piece.PieceCategory.Misc, ("Stone", 5), ("Wood", 2))
                .gameObject.AddComponent<Fireplace>();
            fire.m_name = "$piece_firepit";
            fire.m_fuelItem = s_db.GetItemPrefab("Wood")?.GetComponent<ItemDrop>();
            var torch = BuildPiece("piece_walltorch", "$piece_walltorch", hammer, new Vector3(0.3f, 0.6f, 0.3f), Piece.PieceCategory.Furniture, ("Wood", 1), ("Resin", 1))
                .gameObject.AddComponent<Fireplace>();
            torch.m_name = "$piece_walltorch";
            torch.m_fuelItem = s_db.GetItemPrefab("Resin")?.GetComponent<ItemDrop>();
            BuildPiece("piece_turret", "$piece_turret", hammer, new Vector3(2f, 2f, 2f), Piece.PieceCategory.Misc, ("Wood", 10))
                .gameObject.AddComponent<Turret>();
            BuildPiece("piece_beehive", "$piece_beehive", hammer, new Vector3(1f, 1f, 1f), Piece.PieceCategory.Misc, ("Wood", 10))
                .gameObject.AddComponent<Beehive>();

            // The kitchen's stations and table, which the Mead Hall's designs hold from level 2 up.
            Item("Tin", ItemDrop.ItemData.ItemType.Material, 50);
            var cauldron = BuildPiece("piece_cauldron", "$piece_cauldron", hammer, new Vector3(1f, 0.8f, 1f), Piece.PieceCategory.Crafting, ("Tin", 10))
                .gameObject.AddComponent<CraftingStation>();
            cauldron.m_name = "$piece_cauldron";
            var preptable = BuildPiece("piece_preptable", "$piece_preptable", hammer, new Vector3(2f, 1f, 1f), Piece.PieceCategory.Crafting, ("Wood", 10), ("Tin", 4))
                .gameObject.AddComponent<CraftingStation>();
            preptable.m_name = "$piece_preptable";
            preptable.m_craftRequireFire = false;
            BuildPiece("piece_cookingstation", "$piece_cookingstation", hammer, new Vector3(2f, 1f, 0.5f), Piece.PieceCategory.Food, ("Wood", 2))
                .gameObject.AddComponent<CookingStation>().m_name = "$piece_cookingstation";
            BuildPiece("piece_cookingstation_iron", "$piece_cookingstation_iron", hammer, new Vector3(2f, 1f, 0.5f), Piece.PieceCategory.Food, ("Iron", 2))
                .gameObject.AddComponent<CookingStation>().m_name = "$piece_cookingstation_iron";
            var oven = BuildPiece("piece_oven", "$piece_oven", hammer, new Vector3(2f, 2f, 2f), Piece.PieceCategory.Food, ("Stone", 15), ("Iron", 4))
                .gameObject.AddComponent<CookingStation>();
            oven.m_name = "$piece_oven";
            oven.m_requireFire = false;
            oven.m_useFuel = true;
            oven.m_fuelItem = s_db.GetItemPrefab("Wood")?.GetComponent<ItemDrop>();
            BuildPiece("piece_table", "$piece_table", hammer, new Vector3(1f, 1f, 1f), Piece.PieceCategory.Furniture, ("Wood", 4));
            VanillaPieces.AddTo(s_scene, hammer);

            // Plants the cultivator places, and what each grows into.
            var carrot = Item("Carrot", ItemDrop.ItemData.ItemType.Consumable, 50);
            carrot.m_itemData.m_shared.m_food = 10f;
            var pickableCarrot = Networked("Pickable_Carrot", new Vector3(0.3f, 0.3f, 0.3f)).AddComponent<Pickable>();
            pickableCarrot.m_itemPrefab = carrot.gameObject;
            var carrotPlant = BuildPiece("sapling_carrot", "$piece_sapling_carrot", cultivator, new Vector3(0.5f, 0.5f, 0.5f), Piece.PieceCategory.Misc, ("CarrotSeeds", 1))
                .gameObject.AddComponent<Plant>();
            carrotPlant.m_name = "$piece_sapling_carrot";
            carrotPlant.m_growTime = 4000f;
            carrotPlant.m_growTimeMax = 5000f;
            carrotPlant.m_needCultivatedGround = true;
            carrotPlant.m_grownPrefabs = new[] { pickableCarrot.gameObject };

            // The wild: trees, logs and pickables.
            var logHalf = Networked("beech_log_half", new Vector3(0.5f, 0.5f, 2f));
            var logHalfTree = logHalf.AddComponent<TreeLog>();
            logHalfTree.m_dropWhenDestroyed = Drops("Wood", 5);
            var log = Networked("beech_log", new Vector3(0.5f, 0.5f, 4f));
            var logTree = log.AddComponent<TreeLog>();
            logTree.m_subLogPrefab = logHalf;
            logTree.m_subLogPoints = Halves(log);
            logTree.m_dropWhenDestroyed = Drops("Wood", 10);
            var beech = Networked("Beech1", new Vector3(0.6f, 8f, 0.6f)).AddComponent<TreeBase>();
            beech.m_logPrefab = log;
            beech.m_dropWhenDestroyed = Drops("BeechSeeds", 1);
            var dandelion = Networked("Pickable_Dandelion", new Vector3(0.3f, 0.3f, 0.3f)).AddComponent<Pickable>();
            // In the game the dandelion pickable yields dandelions; this stub hands out the
            // raspberry item instead.
            dandelion.m_itemPrefab = s_db.GetItemPrefab("Raspberry");
            dandelion.m_respawnTimeMinutes = 240f;
            VanillaWild.AddTo(s_scene, s_db, cultivator);

            // Creatures and the player's body.
            Creature("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, 40f);
            Creature("Boar", "$enemy_boar", Character.Faction.AnimalsVeg, 10f);
            Creature("Greyling", "$enemy_greyling", Character.Faction.ForestMonsters, 20f);
            // The deer has an animal's brain, not a monster's.
            Creature("Deer", "$enemy_deer", Character.Faction.AnimalsVeg, 10f);
            var deer = s_scene.m_prefabs.Find(p => p.name == "Deer");
            Object.DestroyImmediate(deer.GetComponent<MonsterAI>());
            deer.AddComponent<AnimalAI>();
            // The boar is an animal players can tame.
            s_scene.m_prefabs.Find(p => p.name == "Boar").AddComponent<Tameable>();
            var player = Networked("Player", Vector3.zero);
            player.layer = LayerMask.NameToLayer("character");
            player.AddComponent<CapsuleCollider>();
            player.AddComponent<Rigidbody>();
            player.AddComponent<ZSyncAnimation>();
            player.AddComponent<VisEquipment>();
            var body = player.AddComponent<Player>();
            body.m_name = "Human";
            body.m_faction = Character.Faction.Players;
            body.m_health = 25f;
            VanillaCreatures.AddTo(s_scene);

            // An effect without a network view.
            var effect = new GameObject("fx_GP_Activation");
            effect.transform.SetParent(s_container.transform, false);
            s_scene.m_nonNetViewPrefabs.Add(effect);

            // The looks the mod's pieces are dressed from, and the ground tools' pieces.
            VanillaLooks.AddTo(s_scene, s_db, hammer, cultivator, hoe);

            // What is crafted and worn out: recipes, wear, sets.
            VanillaRecipes.AddTo(s_scene, s_db);
            VanillaItems.NotThroughPortals(s_db);
        }

        internal static GameObject Networked(string name, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_container.transform, false);
            go.AddComponent<ZNetView>().m_persistent = true;
            if (size != Vector3.zero) go.AddComponent<BoxCollider>().size = size;
            s_scene.m_prefabs.Add(go);
            return go;
        }

        /// <summary>Where a 4 m log's two halves lie when it splits: a point at the middle of each half.</summary>
        internal static Transform[] Halves(GameObject log)
        {
            var points = new Transform[2];
            for (var i = 0; i < 2; i++)
            {
                points[i] = new GameObject("half" + i).transform;
                points[i].SetParent(log.transform, false);
                points[i].localPosition = new Vector3(0f, 0f, i == 0 ? -1f : 1f);
            }
            return points;
        }

        internal static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type, int maxStack)
        {
            var go = Networked(name, new Vector3(0.3f, 0.3f, 0.3f));
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_dropPrefab = go;
            s_db.m_items.Add(go);
            return drop;
        }

        private static PieceTable Tool(string name)
        {
            var table = new GameObject("_" + name + "PieceTable");
            table.transform.SetParent(s_container.transform, false);
            var pieces = table.AddComponent<PieceTable>();
            s_scene.m_nonNetViewPrefabs.Add(table);
            var tool = Item(name, ItemDrop.ItemData.ItemType.Tool, 1);
            tool.m_itemData.m_shared.m_buildPieces = pieces;
            return pieces;
        }

        internal static Piece BuildPiece(string name, string displayName, PieceTable table, Vector3 size, Piece.PieceCategory category,
            params (string item, int amount)[] costs)
        {
            var go = Networked(name, size);
            go.layer = LayerMask.NameToLayer("piece");
            // A building part is centred on its pivot; anything else stands on it, as the game's furniture does.
            if (category != Piece.PieceCategory.BuildingWorkbench && category != Piece.PieceCategory.BuildingStonecutter && size != Vector3.zero)
                go.GetComponent<BoxCollider>().center = new Vector3(0f, size.y / 2f, 0f);
            var piece = go.AddComponent<Piece>();
            piece.m_name = displayName;
            piece.m_category = category;
            var resources = new List<Piece.Requirement>();
            foreach (var (item, amount) in costs)
            {
                var drop = s_db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                if (drop != null) resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
            }
            piece.m_resources = resources.ToArray();
            go.AddComponent<WearNTear>();
            table.m_pieces.Add(go);
            return piece;
        }

        /// <summary>A ground tool's operation: a piece (no network view) whose TerrainOp shapes or paints where it is put.</summary>
        private static TerrainOp.Settings GroundOp(string name, string displayName, PieceTable table, params (string item, int amount)[] costs)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_container.transform, false);
            var piece = go.AddComponent<Piece>();
            piece.m_name = displayName;
            var resources = new List<Piece.Requirement>();
            foreach (var (item, amount) in costs)
            {
                var drop = s_db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                if (drop != null) resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
            }
            piece.m_resources = resources.ToArray();
            var op = go.AddComponent<TerrainOp>();
            s_scene.m_nonNetViewPrefabs.Add(go);
            table.m_pieces.Add(go);
            return op.m_settings;
        }

        internal static void Chest(string name, string displayName, PieceTable table, int width, int height, Piece station,
            params (string item, int amount)[] costs)
        {
            var piece = BuildPiece(name, displayName, table, new Vector3(1.5f, 1f, 1f), Piece.PieceCategory.Furniture, costs);
            piece.m_craftingStation = station.GetComponent<CraftingStation>();
            var container = piece.gameObject.AddComponent<Container>();
            container.m_name = displayName;
            container.m_width = width;
            container.m_height = height;
        }

        internal static GameObject Creature(string name, string displayName, Character.Faction faction, float health)
        {
            var go = Networked(name, Vector3.zero);
            go.layer = LayerMask.NameToLayer("character");
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<ZSyncAnimation>();
            var character = go.AddComponent<Humanoid>();
            character.m_name = displayName;
            character.m_faction = faction;
            character.m_health = health;
            go.AddComponent<MonsterAI>();
            return go;
        }

        private static DropTable Drops(string item, int amount)
        {
            var table = new DropTable();
            var prefab = s_db.GetItemPrefab(item);
            for (var i = 0; i < amount && prefab != null; i++) table.m_drops.Add(new DropTable.DropData { m_item = prefab });
            return table;
        }
    }
}
