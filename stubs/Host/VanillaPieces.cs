// The host's part of the game's start: the hammer's pieces the mod names beyond the first few (stations, walls,
// beams, roofs, seats, tables, beds, stands, banners, rugs, chests, pastime props, the cart), as plain pieces with
// their cost, category, size, station, material and the component the mod reads.
using UnityEngine;

namespace Host
{
    public static class VanillaPieces
    {
        /// <summary>Adds the pieces to the scene and the hammer's table.</summary>
        public static void AddTo(ZNetScene scene, PieceTable hammer)
        {
            var workbench = scene.GetPrefab("piece_workbench").GetComponent<Piece>();

            // The first pieces' comfort (a fire, a bed, a table), the hive's cover and spawn points and honey, and what the
            // cooking stations cook.
            Comfort(scene.GetPrefab("fire_pit"), Piece.ComfortGroup.Fire);
            Comfort(scene.GetPrefab("bed"), Piece.ComfortGroup.Bed);
            Comfort(scene.GetPrefab("piece_table"), Piece.ComfortGroup.Table);
            var hive = scene.GetPrefab("piece_beehive").GetComponent<Beehive>();
            hive.m_name = "$piece_beehive";
            hive.m_honeyItem = ObjectDB.instance.GetItemPrefab("Honey")?.GetComponent<ItemDrop>();
            hive.m_coverPoint = Point(hive.transform, "CoverPoint", new Vector3(0f, 1f, 0f));
            hive.m_spawnPoint = Point(hive.transform, "SpawnPoint", new Vector3(0f, 0.5f, 0.6f));
            foreach (var name in new[] { "piece_cookingstation", "piece_cookingstation_iron" })
                Cooks(scene.GetPrefab(name), ("RawMeat", "CookedMeat", 25f), ("Fish9", "CookedFish", 25f));
            Cooks(scene.GetPrefab("piece_oven"), ("BreadDough", "Bread", 50f));
            Slots(scene.GetPrefab("piece_cookingstation"), 2, 1.5f);
            Slots(scene.GetPrefab("piece_cookingstation_iron"), 5, 1.5f);
            Slots(scene.GetPrefab("piece_oven"), 4, 1f);
            // The feast the preparation table makes, laid on a table as a piece of servings.
            Feast("piece_FeastMeadows", "$piece_feastmeadows", "FeastMeadows");
            // The beds: where one lies, on the bed's top.
            Point(scene.GetPrefab("bed").transform, "spawnpoint", new Vector3(0f, 0.5f, 0f));
            scene.GetPrefab("bed").GetComponent<Bed>().m_spawnPoint = scene.GetPrefab("bed").transform.Find("spawnpoint");

            // The workbench's reach and the ring shown round it (a projector of blank segments), the ballista's ammunition.
            var bench = workbench.GetComponent<CraftingStation>();
            bench.m_rangeBuild = 20f;
            var marker = new GameObject("AreaMarker");
            marker.transform.SetParent(workbench.transform, false);
            marker.SetActive(false);
            var ring = marker.AddComponent<CircleProjector>();
            ring.m_radius = bench.m_rangeBuild;
            ring.m_prefab = Segment();
            bench.m_areaMarker = marker;
            var turret = scene.GetPrefab("piece_turret").GetComponent<Turret>();
            turret.m_name = "$piece_turret";
            foreach (var bolt in new[] { "TurretBoltWood", "TurretBolt" })
            {
                var ammo = ObjectDB.instance.GetItemPrefab(bolt)?.GetComponent<ItemDrop>();
                if (ammo != null) turret.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = ammo });
            }

            // A bonfire: a big fire.
            var bonfire = VanillaPrefabs.BuildPiece("bonfire", "$piece_bonfire", hammer, new Vector3(2.5f, 1f, 2.5f), Piece.PieceCategory.Misc,
                ("Stone", 5), ("Wood", 5));
            bonfire.m_craftingStation = workbench.GetComponent<CraftingStation>();
            Comfort(bonfire.gameObject, Piece.ComfortGroup.Fire);
            var bigFire = bonfire.gameObject.AddComponent<Fireplace>();
            bigFire.m_name = "$piece_bonfire";
            bigFire.m_maxFuel = 20f;
            bigFire.m_burningRadius = 2f;
            bigFire.m_fuelItem = ObjectDB.instance.GetItemPrefab("Wood")?.GetComponent<ItemDrop>();

            // The other crafting stations.
            var forge = Station("forge", "$piece_forge", hammer, new Vector3(2f, 1.5f, 1.5f), workbench, ("Stone", 4), ("Coal", 4), ("Wood", 10), ("Copper", 6));
            var stonecutter = Station("piece_stonecutter", "$piece_stonecutter", hammer, new Vector3(1.5f, 1.2f, 1.5f), workbench, ("Wood", 10), ("Iron", 2), ("Stone", 4));
            Station("piece_artisanstation", "$piece_artisanstation", hammer, new Vector3(2f, 1.2f, 1f), workbench, ("Wood", 10), ("FineWood", 4));
            Station("blackforge", "$piece_blackforge", hammer, new Vector3(2f, 1.5f, 1.5f), workbench, ("Copper", 5), ("BlackMarble", 10), ("YggdrasilWood", 5));
            Station("piece_magetable", "$piece_magetable", hammer, new Vector3(2f, 1.2f, 1f), workbench, ("YggdrasilWood", 5), ("Sap", 4), ("BlackCore", 2));

            // Wood: poles, beams, walls, stairs, roofs.
            Wood("wood_pole", "$piece_woodpole", hammer, workbench, new Vector3(0.2f, 1f, 0.2f), ("Wood", 1));
            Wood("wood_beam", "$piece_woodbeam", hammer, workbench, new Vector3(2f, 0.2f, 0.2f), ("Wood", 2));
            Wood("wood_beam_1", "$piece_woodbeam", hammer, workbench, new Vector3(1f, 0.2f, 0.2f), ("Wood", 1));
            Wood("wood_wall_half", "$piece_woodwallhalf", hammer, workbench, new Vector3(2f, 1f, 0.2f), ("Wood", 1));
            Wood("wood_stair", "$piece_woodstair", hammer, workbench, new Vector3(1.5f, 2f, 2f), ("Wood", 2));
            Wood("wood_roof_45", "$piece_woodroof45", hammer, workbench, new Vector3(2f, 0.2f, 2f), ("Wood", 2));
            Wood("wood_roof_top", "$piece_woodrooftop", hammer, workbench, new Vector3(2f, 0.2f, 2f), ("Wood", 2));
            Wood("wood_wall_roof_a", "$piece_woodwallroof", hammer, workbench, new Vector3(2f, 1f, 0.2f), ("Wood", 2));
            Wood("wood_wall_log_4x0.5", "$piece_woodwalllog", hammer, workbench, new Vector3(4f, 0.5f, 0.5f), ("RoundLog", 2))
                .GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.HardWood;

            // Stone.
            var stoneWall = VanillaPrefabs.BuildPiece("stone_wall_1x1", "$piece_stonewall1x1", hammer, new Vector3(1f, 1f, 1f), Piece.PieceCategory.BuildingStonecutter, ("Stone", 3));
            stoneWall.m_craftingStation = stonecutter.GetComponent<CraftingStation>();
            stoneWall.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone;

            // Seats: a chair, a bench of two.
            Seats(Furniture("piece_chair", "$piece_chair", hammer, workbench, new Vector3(0.6f, 1f, 0.6f), Piece.ComfortGroup.Chair, ("Wood", 4)), 0f);
            Seats(Furniture("piece_bench01", "$piece_bench01", hammer, workbench, new Vector3(2f, 0.6f, 0.6f), Piece.ComfortGroup.Chair, ("Wood", 8)), -0.5f, 0.5f);

            // Tables.
            Furniture("piece_table_round", "$piece_table_round", hammer, workbench, new Vector3(2f, 1f, 2f), Piece.ComfortGroup.Table, ("Wood", 4));
            Furniture("piece_table_oak", "$piece_table_oak", hammer, workbench, new Vector3(3f, 1f, 1.5f), Piece.ComfortGroup.Table, ("FineWood", 10));
            Furniture("piece_table_runed", "$piece_table_runed", hammer, workbench, new Vector3(3f, 1f, 1.5f), Piece.ComfortGroup.Table, ("FineWood", 12), ("Iron", 2));
            Furniture("piece_table_runed_small", "$piece_table_runed_small", hammer, workbench, new Vector3(1.5f, 1f, 1.5f), Piece.ComfortGroup.Table, ("FineWood", 6), ("Iron", 1));
            Furniture("piece_blackmarble_table", "$piece_blackmarble_table", hammer, workbench, new Vector3(2f, 1f, 1f), Piece.ComfortGroup.Table, ("BlackMarble", 8));

            // Beds, rugs, banners, a hanging door.
            var bed = Furniture("piece_bed02", "$piece_bed02", hammer, workbench, new Vector3(2f, 1f, 2.5f), Piece.ComfortGroup.Bed, ("FineWood", 40), ("Iron", 8), ("WolfPelt", 5), ("Feathers", 10));
            bed.m_comfort = 2;
            bed.gameObject.AddComponent<Bed>().m_spawnPoint = Point(bed.transform, "spawnpoint", new Vector3(0f, 1f, 0f));
            Furniture("rug_deer", "$piece_rug_deer", hammer, workbench, new Vector3(2f, 0.05f, 3f), Piece.ComfortGroup.Carpet, ("DeerHide", 4));
            Furniture("rug_wolf", "$piece_rug_wolf", hammer, workbench, new Vector3(2f, 0.05f, 3f), Piece.ComfortGroup.Carpet, ("WolfPelt", 4));
            Furniture("piece_banner02", "$piece_banner", hammer, workbench, new Vector3(1f, 2f, 0.1f), Piece.ComfortGroup.Banner, ("FineWood", 2), ("LeatherScraps", 2));
            var cloth = Furniture("piece_cloth_hanging_door", "$piece_cloth_hanging_door", hammer, workbench, new Vector3(2f, 2f, 0.1f), Piece.ComfortGroup.None,
                ("JuteRed", 4), ("Wood", 2));
            cloth.m_category = Piece.PieceCategory.BuildingWorkbench;
            cloth.gameObject.AddComponent<Door>().m_name = "$piece_cloth_hanging_door";

            // Stands: an item stand on a wall, one lying flat, an armour stand.
            Furniture("itemstand", "$piece_itemstand", hammer, workbench, new Vector3(0.5f, 0.5f, 0.2f), Piece.ComfortGroup.None, ("FineWood", 3))
                .gameObject.AddComponent<ItemStand>().m_name = "$piece_itemstand";
            Furniture("itemstandh", "$piece_itemstandh", hammer, workbench, new Vector3(0.5f, 0.2f, 0.5f), Piece.ComfortGroup.None, ("FineWood", 3))
                .gameObject.AddComponent<ItemStand>().m_name = "$piece_itemstandh";
            var armorStand = Furniture("ArmorStand", "$piece_armorstand", hammer, workbench, new Vector3(1f, 2f, 1f), Piece.ComfortGroup.None, ("FineWood", 8), ("BronzeNails", 8))
                .gameObject.AddComponent<ArmorStand>();
            foreach (var slot in new[] { ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder })
                armorStand.m_slots.Add(new ArmorStand.ArmorStandSlot { m_slot = slot });

            // Chests: a personal one, a black metal one.
            VanillaPrefabs.Chest("piece_chest_private", "$piece_chestprivate", hammer, 3, 2, workbench, ("FineWood", 12), ("Iron", 1));
            scene.GetPrefab("piece_chest_private").GetComponent<Container>().m_privacy = Container.PrivacySetting.Private;
            VanillaPrefabs.Chest("piece_chest_blackmetal", "$piece_chestblackmetal", hammer, 8, 4, forge, ("FineWood", 10), ("Tar", 2), ("BlackMetal", 6));

            // Pastime props: an archery target, a training dummy (a character that takes blows), a maypole, a map table.
            Furniture("piece_ArcheryTarget", "$piece_archerytarget", hammer, workbench, new Vector3(1.2f, 1.6f, 0.3f), Piece.ComfortGroup.None, ("Wood", 8), ("LeatherScraps", 2))
                .m_category = Piece.PieceCategory.Misc;
            var dummy = Furniture("piece_TrainingDummy", "$piece_trainingdummy", hammer, workbench, new Vector3(0.8f, 2f, 0.8f), Piece.ComfortGroup.None, ("Wood", 10), ("LeatherScraps", 4));
            dummy.m_category = Piece.PieceCategory.Misc;
            var target = dummy.gameObject.AddComponent<Character>();
            target.m_name = "$piece_trainingdummy";
            target.m_faction = Character.Faction.TrainingDummy;
            target.m_health = 10000f;
            Furniture("piece_maypole", "$piece_maypole", hammer, workbench, new Vector3(0.5f, 6f, 0.5f), Piece.ComfortGroup.None, ("FineWood", 10), ("Dandelion", 10))
                .m_category = Piece.PieceCategory.Misc;
            var map = Furniture("piece_cartographytable", "$piece_cartographytable", hammer, workbench, new Vector3(2f, 1f, 1f), Piece.ComfortGroup.None,
                ("FineWood", 10), ("Bronze", 2), ("RawMeat", 5), ("Raspberry", 10));
            map.m_category = Piece.PieceCategory.Misc;
            map.gameObject.AddComponent<MapTable>();

            // The cart: a container on wheels.
            var cart = VanillaPrefabs.BuildPiece("Cart", "$tool_cart", hammer, new Vector3(1.5f, 1.5f, 2.5f), Piece.PieceCategory.Misc, ("Wood", 20), ("BronzeNails", 10));
            cart.m_craftingStation = workbench.GetComponent<CraftingStation>();
            cart.gameObject.AddComponent<Vagon>();
            var load = cart.gameObject.AddComponent<Container>();
            load.m_name = "$tool_cart";
            load.m_width = 6;
            load.m_height = 3;
        }

        private static void Comfort(GameObject prefab, Piece.ComfortGroup group)
        {
            var piece = prefab.GetComponent<Piece>();
            piece.m_comfortGroup = group;
            piece.m_comfort = 1;
        }

        /// <summary>A segment of a ring drawn on the ground: a blank flat box (no art) on a plain material.</summary>
        private static GameObject Segment()
        {
            var segment = new GameObject("AreaMarkerSegment");
            segment.SetActive(false);
            Object.DontDestroyOnLoad(segment);
            var corners = new Vector3[8];
            for (var k = 0; k < 8; k++)
                corners[k] = new Vector3(((k & 1) - 0.5f) * 0.6f, ((k >> 1) & 1) * 0.05f, (((k >> 2) & 1) - 0.5f) * 0.1f);
            // The mesh gets its eight corners but no triangles, so this segment draws nothing,
            // unlike the game's area marker segments, which show as a ring on the ground.
            segment.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "segment", vertices = corners };
            segment.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "segment_mat" };
            return segment;
        }

        private static Transform Point(Transform parent, string name, Vector3 at)
        {
            var point = new GameObject(name);
            point.transform.SetParent(parent, false);
            point.transform.localPosition = at;
            return point.transform;
        }

        /// <summary>
        /// A cooking station's slots, in a row along it on its top, the point what is done drops at, and what is left on too
        /// long turns into (coal).
        /// </summary>
        private static void Slots(GameObject prefab, int count, float along)
        {
            var station = prefab.GetComponent<CookingStation>();
            var height = prefab.GetComponent<BoxCollider>().size.y;
            station.m_slots = new Transform[count];
            for (var i = 0; i < count; i++)
            {
                var x = count > 1 ? -along / 2f + along * i / (count - 1) : 0f;
                station.m_slots[i] = Point(prefab.transform, "slot" + i, new Vector3(x, height, 0f));
            }
            station.m_spawnPoint = Point(prefab.transform, "spawnpoint", new Vector3(0f, height, 0.6f));
            station.m_overCookedItem = ObjectDB.instance.GetItemPrefab("Coal")?.GetComponent<ItemDrop>();
        }

        /// <summary>A laid feast (not on the hammer): a piece made of its feast item, whose servings are that item's.</summary>
        private static void Feast(string name, string displayName, string item)
        {
            var go = VanillaPrefabs.Networked(name, new Vector3(1f, 0.3f, 1f));
            go.layer = LayerMask.NameToLayer("piece");
            go.GetComponent<BoxCollider>().center = new Vector3(0f, 0.15f, 0f);
            var food = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>();
            var piece = go.AddComponent<Piece>();
            piece.m_name = displayName;
            piece.m_category = Piece.PieceCategory.Feasts;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = food, m_amount = 1, m_recover = true } };
            go.AddComponent<WearNTear>();
            go.AddComponent<global::Feast>().m_foodItem = food;
        }

        /// <summary>What a cooking station turns into what, and how long it takes (seconds).</summary>
        private static void Cooks(GameObject prefab, params (string from, string to, float seconds)[] conversions)
        {
            var station = prefab.GetComponent<CookingStation>();
            foreach (var (from, to, seconds) in conversions)
            {
                var raw = ObjectDB.instance.GetItemPrefab(from)?.GetComponent<ItemDrop>();
                var cooked = ObjectDB.instance.GetItemPrefab(to)?.GetComponent<ItemDrop>();
                if (raw != null && cooked != null)
                    station.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked, m_cookTime = seconds });
            }
        }

        private static Piece Station(string name, string displayName, PieceTable hammer, Vector3 size, Piece workbench,
            params (string item, int amount)[] costs)
        {
            var piece = VanillaPrefabs.BuildPiece(name, displayName, hammer, size, Piece.PieceCategory.Crafting, costs);
            if (name != "forge" && name != "blackforge") piece.m_craftingStation = workbench.GetComponent<CraftingStation>();
            var station = piece.gameObject.AddComponent<CraftingStation>();
            station.m_name = displayName;
            station.m_craftRequireFire = false;
            return piece;
        }

        private static Piece Wood(string name, string displayName, PieceTable hammer, Piece workbench, Vector3 size, params (string item, int amount)[] costs)
        {
            var piece = VanillaPrefabs.BuildPiece(name, displayName, hammer, size, Piece.PieceCategory.BuildingWorkbench, costs);
            piece.m_craftingStation = workbench.GetComponent<CraftingStation>();
            return piece;
        }

        private static Piece Furniture(string name, string displayName, PieceTable hammer, Piece workbench, Vector3 size, Piece.ComfortGroup comfort,
            params (string item, int amount)[] costs)
        {
            var piece = VanillaPrefabs.BuildPiece(name, displayName, hammer, size, Piece.PieceCategory.Furniture, costs);
            piece.m_craftingStation = workbench.GetComponent<CraftingStation>();
            piece.m_comfortGroup = comfort;
            if (comfort != Piece.ComfortGroup.None) piece.m_comfort = 1;
            return piece;
        }

        /// <summary>A seat on the piece at each of these offsets along it: the point a character sits at, half a metre up.</summary>
        private static void Seats(Piece piece, params float[] along)
        {
            foreach (var x in along)
            {
                var seat = new GameObject("seat");
                seat.transform.SetParent(piece.transform, false);
                seat.transform.localPosition = new Vector3(x, 0f, 0f);
                var point = new GameObject("attach");
                point.transform.SetParent(seat.transform, false);
                point.transform.localPosition = new Vector3(0f, 0.5f, 0f);
                var chair = seat.AddComponent<Chair>();
                chair.m_name = piece.m_name;
                chair.m_attachPoint = point.transform;
            }
        }
    }
}
