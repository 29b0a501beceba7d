// The host's part of the game's start: the wild the mod's settlers work (the game's trees with their stumps, logs and
// drops, the saplings and crops the cultivator plants, berry bushes and pickables, rocks), as plain objects with their
// health, tool tier, drops, grow times and biomes.
using UnityEngine;

namespace Host
{
    public static class VanillaWild
    {
        private static ZNetScene s_scene;
        private static ObjectDB s_db;

        /// <summary>Adds the wild to the scene, and the saplings and crops to the cultivator's table.</summary>
        public static void AddTo(ZNetScene scene, ObjectDB db, PieceTable cultivator)
        {
            s_scene = scene;
            s_db = db;
            const Heightmap.Biome woods = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest;

            // Trees: health, the axe tier they need, the seed they drop, their stump and their logs (a log splits in two halves,
            // the halves into their wood).
            var beech = scene.GetPrefab("Beech1").GetComponent<TreeBase>();
            beech.m_stubPrefab = Stump("Beech_Stub", 0, ("Wood", 1));
            Tree("Birch1", 200f, 2, "BirchSeeds", "Birch_Stub", "Birch_log", ("Wood", 10));
            Tree("Birch2", 200f, 2, "BirchSeeds", "Birch_Stub", "Birch_log", ("Wood", 10));
            Tree("Oak1", 400f, 2, "Acorn", "Oak_Stub", "Oak_log", ("FineWood", 10), ("Wood", 6));
            Tree("FirTree", 100f, 0, "FirCone", "FirTree_Stub", "FirTree_log", ("Wood", 10));
            Tree("Pinetree_01", 150f, 0, "PineCone", "Pinetree_01_Stub", "PineTree_log", ("RoundLog", 6), ("Wood", 4));
            Tree("SwampTree1", 400f, 2, "AncientSeed", "SwampTree1_Stub", "SwampTree1_log", ("ElderBark", 8), ("Wood", 6));
            Tree("YggaShoot1", 300f, 4, "Sap", "YggaShoot_Stub", "yggashoot_log", ("YggdrasilWood", 10));
            // A small beech: a bush of a tree, down in a few blows, giving its wood at once.
            var small = VanillaPrefabs.Networked("Beech_small1", new Vector3(0.3f, 3f, 0.3f)).AddComponent<Destructible>();
            small.m_destructibleType = DestructibleType.Tree;
            small.m_health = 20f;
            small.m_damages.m_pickaxe = HitData.DamageModifier.Ignore;
            small.gameObject.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Table(("Wood", 2));

            // Saplings the cultivator plants from a tree's seed.
            Sapling("Beech_Sapling", "$piece_sapling_beech", cultivator, "BeechSeeds", "Beech1", woods);
            Sapling("Birch_Sapling", "$piece_sapling_birch", cultivator, "BirchSeeds", "Birch1", woods);
            Sapling("Oak_Sapling", "$piece_sapling_oak", cultivator, "Acorn", "Oak1", woods);
            Sapling("FirTree_Sapling", "$piece_sapling_fir", cultivator, "FirCone", "FirTree", woods | Heightmap.Biome.Mountain);
            Sapling("PineTree_Sapling", "$piece_sapling_pine", cultivator, "PineCone", "Pinetree_01", woods);

            // Crops on cultivated ground: the vegetables and their seed plants, the grains of the plains, the mist's mushrooms.
            const Heightmap.Biome fields = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Swamp
                | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;
            Crop("sapling_turnip", "$piece_sapling_turnip", cultivator, "TurnipSeeds", "Pickable_Turnip", "Turnip", 1, fields);
            Crop("sapling_onion", "$piece_sapling_onion", cultivator, "OnionSeeds", "Pickable_Onion", "Onion", 1, fields);
            Crop("sapling_seedcarrot", "$piece_sapling_seedcarrot", cultivator, "Carrot", "Pickable_SeedCarrot", "CarrotSeeds", 3, fields);
            Crop("sapling_seedturnip", "$piece_sapling_seedturnip", cultivator, "Turnip", "Pickable_SeedTurnip", "TurnipSeeds", 3, fields);
            Crop("sapling_seedonion", "$piece_sapling_seedonion", cultivator, "Onion", "Pickable_SeedOnion", "OnionSeeds", 3, fields);
            Crop("sapling_barley", "$piece_sapling_barley", cultivator, "Barley", "Pickable_Barley", "Barley", 2, Heightmap.Biome.Plains);
            Crop("sapling_flax", "$piece_sapling_flax", cultivator, "Flax", "Pickable_Flax", "Flax", 2, Heightmap.Biome.Plains);
            Crop("sapling_jotunpuffs", "$piece_sapling_jotunpuffs", cultivator, "MushroomJotunPuffs", "Pickable_Mushroom_JotunPuffs", "MushroomJotunPuffs", 3,
                Heightmap.Biome.Mistlands);
            Crop("sapling_magecap", "$piece_sapling_magecap", cultivator, "MushroomMagecap", "Pickable_Mushroom_Magecap", "MushroomMagecap", 3,
                Heightmap.Biome.Mistlands);

            // What grows wild and is picked: berry bushes that bear again, a dandelion, a thistle, a mushroom.
            Pickable("RaspberryBush", "Raspberry", 1, 300f, new Vector3(1f, 1f, 1f));
            Pickable("BlueberryBush", "Blueberries", 1, 300f, new Vector3(1f, 1f, 1f));
            Pickable("CloudberryBush", "Cloudberry", 1, 300f, new Vector3(0.5f, 0.3f, 0.5f));
            Pickable("Pickable_Thistle", "Thistle", 1, 240f, new Vector3(0.3f, 0.5f, 0.3f));
            Pickable("Pickable_Mushroom", "Mushroom", 1, 240f, new Vector3(0.3f, 0.3f, 0.3f));
            Pickable("Pickable_Flint", "Flint", 1, 240f, new Vector3(0.3f, 0.2f, 0.3f));
            Pickable("Pickable_Branch", "Wood", 1, 240f, new Vector3(1f, 0.2f, 0.2f));
            scene.GetPrefab("Pickable_Dandelion").GetComponent<Pickable>().m_itemPrefab = db.GetItemPrefab("Dandelion");

            // Rocks the pickaxe breaks into stone.
            Rock("rock4_forest", new Vector3(4f, 3f, 4f), ("Stone", 6));
            Rock("rock4_coast", new Vector3(4f, 3f, 4f), ("Stone", 6));
        }

        /// <summary>The world's vegetation list: which of the wild's prefabs grow in which biomes.</summary>
        public static void AddVegetation(ZoneSystem zones, ZNetScene scene)
        {
            if (zones == null || scene == null) return;
            const Heightmap.Biome meadows = Heightmap.Biome.Meadows, forest = Heightmap.Biome.BlackForest;
            foreach (var (name, biomes) in new[]
            {
                ("Beech1", meadows), ("Beech_small1", meadows), ("Birch1", meadows | Heightmap.Biome.Plains), ("Birch2", meadows | Heightmap.Biome.Plains),
                ("Oak1", meadows), ("FirTree", forest | Heightmap.Biome.Mountain), ("Pinetree_01", forest), ("SwampTree1", Heightmap.Biome.Swamp),
                ("YggaShoot1", Heightmap.Biome.Mistlands), ("RaspberryBush", meadows), ("BlueberryBush", forest),
                ("CloudberryBush", Heightmap.Biome.Plains), ("Pickable_Dandelion", meadows), ("Pickable_Mushroom", meadows | forest),
                ("Pickable_Thistle", forest), ("Pickable_Flint", meadows | forest), ("Pickable_Branch", meadows | forest),
                ("Pickable_Stone", meadows | forest), ("rock4_forest", forest), ("rock4_coast", meadows),
            })
            {
                var prefab = scene.GetPrefab(name);
                if (prefab != null) zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = name, m_prefab = prefab, m_biome = biomes });
            }
        }

        private static void Tree(string name, float health, int tier, string seed, string stump, string log, params (string item, int amount)[] wood)
        {
            var tree = VanillaPrefabs.Networked(name, new Vector3(0.6f, 8f, 0.6f)).AddComponent<TreeBase>();
            tree.m_health = health;
            tree.m_minToolTier = tier;
            tree.m_dropWhenDestroyed = Table((seed, 1));
            tree.m_stubPrefab = Stump(stump, tier, ("Wood", 1));
            var half = VanillaPrefabs.Networked(log + "_half", new Vector3(0.5f, 0.5f, 2f)).AddComponent<TreeLog>();
            half.m_health = health * 0.4f;
            half.m_minToolTier = tier;
            var halfWood = new (string item, int amount)[wood.Length];
            for (var i = 0; i < wood.Length; i++) halfWood[i] = (wood[i].item, Mathf.Max(1, wood[i].amount / 2));
            half.m_dropWhenDestroyed = Table(halfWood);
            var whole = VanillaPrefabs.Networked(log, new Vector3(0.5f, 0.5f, 4f)).AddComponent<TreeLog>();
            whole.m_health = health * 0.6f;
            whole.m_minToolTier = tier;
            whole.m_subLogPrefab = half.gameObject;
            whole.m_subLogPoints = VanillaPrefabs.Halves(whole.gameObject);
            whole.m_dropWhenDestroyed = Table(wood);
            tree.m_logPrefab = whole.gameObject;
        }

        /// <summary>A stump: what a felled tree leaves, a destructible of the tree kind that gives a little wood.</summary>
        private static GameObject Stump(string name, int tier, params (string item, int amount)[] drops)
        {
            var stump = VanillaPrefabs.Networked(name, new Vector3(0.8f, 0.6f, 0.8f));
            var wood = stump.AddComponent<Destructible>();
            wood.m_destructibleType = DestructibleType.Tree;
            wood.m_health = 40f;
            wood.m_minToolTier = tier;
            wood.m_damages.m_pickaxe = HitData.DamageModifier.Ignore;
            stump.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Table(drops);
            return stump;
        }

        private static void Sapling(string name, string displayName, PieceTable cultivator, string seed, string tree, Heightmap.Biome biomes)
        {
            var plant = VanillaPrefabs.BuildPiece(name, displayName, cultivator, new Vector3(0.3f, 0.5f, 0.3f), Piece.PieceCategory.Misc, (seed, 1))
                .gameObject.AddComponent<Plant>();
            plant.m_name = displayName;
            plant.m_growTime = 3000f;
            plant.m_growTimeMax = 5000f;
            plant.m_growRadius = 2f;
            plant.m_biome = biomes;
            plant.m_grownPrefabs = new[] { s_scene.GetPrefab(tree) };
        }

        private static void Crop(string name, string displayName, PieceTable cultivator, string seed, string grown, string yield, int amount,
            Heightmap.Biome biomes)
        {
            var pickable = Pickable(grown, yield, amount, 0f, new Vector3(0.3f, 0.3f, 0.3f));
            var plant = VanillaPrefabs.BuildPiece(name, displayName, cultivator, new Vector3(0.5f, 0.5f, 0.5f), Piece.PieceCategory.Misc, (seed, 1))
                .gameObject.AddComponent<Plant>();
            plant.m_name = displayName;
            plant.m_growTime = 4000f;
            plant.m_growTimeMax = 5000f;
            plant.m_growRadius = 0.5f;
            plant.m_needCultivatedGround = true;
            plant.m_biome = biomes;
            plant.m_grownPrefabs = new[] { pickable.gameObject };
        }

        private static Pickable Pickable(string name, string item, int amount, float respawnMinutes, Vector3 size)
        {
            var pickable = VanillaPrefabs.Networked(name, size).AddComponent<Pickable>();
            pickable.m_itemPrefab = s_db.GetItemPrefab(item);
            pickable.m_amount = amount;
            pickable.m_respawnTimeMinutes = respawnMinutes;
            return pickable;
        }

        private static void Rock(string name, Vector3 size, params (string item, int amount)[] drops)
        {
            var rock = VanillaPrefabs.Networked(name, size).AddComponent<MineRock5>();
            rock.m_name = "$piece_rock";
            rock.m_health = 120f;
            rock.m_dropItems = Table(drops);
        }

        /// <summary>A drop table giving each item this many times.</summary>
        private static DropTable Table(params (string item, int amount)[] drops)
        {
            var table = new DropTable();
            foreach (var (item, amount) in drops)
            {
                var prefab = s_db.GetItemPrefab(item);
                for (var i = 0; i < amount && prefab != null; i++) table.m_drops.Add(new DropTable.DropData { m_item = prefab });
            }
            return table;
        }
    }
}
