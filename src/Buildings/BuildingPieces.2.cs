using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Registers every building as a hammer piece, built for wood and, for the
    /// hall, stone.
    ///
    /// Each wraps an existing chest prefab (the hall is the chest, huts the wood
    /// chest) and adds the colony modules its type needs. The huts, the field
    /// marker and the memorial stone need the town hall's crafting station.
    ///
    /// All costs are configurable. A cost changed in the config file, or arriving
    /// from the server, reaches the registered piece too.
    /// </summary>
    internal static class BuildingPieces
    {
        public static void Register()
        {
            // Ids, base prefabs, description tokens and container sizes per building; the numbers
            // are the chest's width and height, so a hut holds 6×3 = 18 slots and the longhouse
            // 4×2 = 8. A failed clone returns null, and every later step tolerates that.
            CustomPiece hall = Register(BuildingTypes.TownHall, "piece_chest",        "$vc_town_hall_desc",      6, 4, ColonyConfig.HallWoodCost,       ColonyConfig.HallStoneCost);
            CustomPiece lumberjack = Register(BuildingTypes.LumberjackHut, "piece_chest_wood", "$vc_hut_lumberjack_desc", 6, 3, ColonyConfig.LumberjackHutWoodCost, null);
            CustomPiece builder = Register(BuildingTypes.BuilderHut, "piece_chest_wood", "$vc_hut_builder_desc",    6, 3, ColonyConfig.BuilderHutWoodCost,    null);
            CustomPiece longhouse = Register(BuildingTypes.Longhouse, "piece_chest_wood", "$vc_hut_longhouse_desc", 4, 2, ColonyConfig.LonghouseWoodCost,     null);
            CustomPiece forager = Register(BuildingTypes.ForagerHut, "piece_chest_wood", "$vc_hut_forager_desc",    6, 3, ColonyConfig.ForagerHutWoodCost,    null);
            CustomPiece farm = Register(BuildingTypes.Farm, "piece_chest_wood", "$vc_hut_farm_desc",                6, 3, ColonyConfig.FarmWoodCost,          null);
            CustomPiece tower = Register(BuildingTypes.Watchtower, "piece_chest_wood", "$vc_hut_watchtower_desc",   6, 3, ColonyConfig.WatchtowerWoodCost,    null);
            CustomPiece store = Register(BuildingTypes.Storehouse, "piece_chest_wood", "$vc_hut_storehouse_desc",   6, 3, ColonyConfig.StorehouseWoodCost,    null);

            // Costs are read once at registration; these hooks rewrite them when the server's
            // values arrive and once the pieces are registered, which is when the wood and stone
            // prefabs can be resolved.
            SynchronizationManager.OnConfigurationSynchronized += (sender, e) => ApplyCosts();
            PieceManager.OnPiecesRegistered += ApplyCosts;

            // The huts are tied to the hall's own station, so they can be placed only in range of
            // a built town hall. If the hall failed to register this is null and the huts keep
            // whatever station the config gave them.
            CraftingStation hallStation = hall?.PiecePrefab.GetComponent<CraftingStation>();
            if (lumberjack != null) lumberjack.Piece.m_craftingStation = hallStation;
            if (builder != null) builder.Piece.m_craftingStation = hallStation;
            if (longhouse != null) longhouse.Piece.m_craftingStation = hallStation;
            if (forager != null) forager.Piece.m_craftingStation = hallStation;
            if (farm != null) farm.Piece.m_craftingStation = hallStation;
            if (tower != null) tower.Piece.m_craftingStation = hallStation;
            if (store != null) store.Piece.m_craftingStation = hallStation;

            // These two run after the hall exists because they need its station too.
            RegisterFieldMarker(hallStation);
            RegisterMemorialStone(hallStation);
        }

        /// <summary>
        /// The memorial stone.
        ///
        /// It is not a building: it carries no colony modules, only its own
        /// component. It is cloned from a grausten pillar base, or the stone
        /// pillar where that is missing, and built from the hammer's Misc tab.
        ///
        /// It takes no wear from missing support. The stone is the configurable
        /// cost; with it at zero the piece is free.
        /// </summary>
        private static void RegisterMemorialStone(CraftingStation hallStation)
        {
            ConfigEntry<int> stoneCost = ColonyConfig.MemorialStoneCost;
            // A missing config entry counts as zero, which makes the stone free.
            int cost = stoneCost?.Value ?? 0;

            PieceConfig config = new PieceConfig
            {
                Name          = "$vc_memorial",
                Description   = "$vc_memorial_desc",
                PieceTable    = PieceTables.Hammer,
                Category      = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
            };
            // Zero or a negative number adds no requirement instead of a zero-amount one.
            if (cost > 0) config.AddRequirement("Stone", cost, true);

            CustomPiece piece = new CustomPiece("vc_memorial", "Piece_grausten_pillarbase_tapered", config);
            // The grausten base may not exist in every game build, so the plain stone pillar is
            // the fallback.
            if (piece.PiecePrefab == null)
            {
                Log.Info("Could not clone 'Piece_grausten_pillarbase_tapered'; the memorial stone is the stone pillar.");
                piece = new CustomPiece("vc_memorial", "stone_pillar", config);
            }
            if (piece.PiecePrefab == null)
            {
                Log.Error("Could not clone a stone for the memorial stone; it is disabled.");
                return;
            }
            // With no cost, any resources the cloned pillar carried are cleared; otherwise the
            // clone would still charge its base recipe.
            if (cost <= 0) piece.Piece.m_resources = new Piece.Requirement[0];

            piece.PiecePrefab.AddComponent<MemorialStone>();

            WearNTear wear = piece.PiecePrefab.GetComponent<WearNTear>();
            // The piece is not flagged to skip support wear, so it can still take damage from
            // missing support.
            if (wear != null) wear.m_noSupportWear = false;
            // Buildable only at the town hall's station.
            piece.Piece.m_craftingStation = hallStation;
            InMiscTab(piece);

            PieceManager.Instance.AddPiece(piece);
            // Registered even with a null entry so that ApplyCosts keeps it free and leaves it in
            // the list.
            s_costed.Add(new Costed { Piece = piece, Wood = null, Stone = stoneCost });
            if (stoneCost != null)
                stoneCost.SettingChanged += (sender, e) => ApplyCosts();
            Log.Info("memorial stone registered");
        }

        /// <summary>
        /// The field marker, a colony's claim on a patch of ground.
        ///
        /// A plain sign whose sign component is taken off; its text widget is
        /// handed to the marker. It is built at a configurable wood cost.
        /// </summary>
        private static void RegisterFieldMarker(CraftingStation hallStation)
        {
            ConfigEntry<int> cost = ColonyConfig.FieldWoodCost;
            // A missing entry is free, as with the memorial stone.
            int amount = cost?.Value ?? 0;

            PieceConfig config = new PieceConfig
            {
                Name          = "$vc_field_marker",
                Description   = "$vc_field_marker_desc",
                PieceTable    = PieceTables.Hammer,
                Category      = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
            };
            if (amount > 0) config.AddRequirement("Wood", amount, true);

            CustomPiece piece = new CustomPiece("vc_field_marker", "sign", config);
            if (piece.PiecePrefab == null)
            {
                Log.Error("Could not clone 'sign'; the field marker is disabled.");
                return;
            }
            // Clears the sign's own recipe when the marker is free.
            if (amount <= 0) piece.Piece.m_resources = new Piece.Requirement[0];

            // The marker takes over the sign's text widget; the sign itself goes.
            Sign sign = piece.PiecePrefab.GetComponent<Sign>();
            // The component is added before the sign is destroyed so the text widget reference is
            // copied while the sign still holds it.
            FieldMarker marker = piece.PiecePrefab.AddComponent<FieldMarker>();
            if (sign != null)
            {
                marker.TextWidget = sign.m_textWidget;
                // DestroyImmediate is used because this is a prefab edit at load time; a deferred
                // Destroy would leave the sign on the prefab until the end of the frame.
                Object.DestroyImmediate(sign);
            }
            WearNTear wear = piece.PiecePrefab.GetComponent<WearNTear>();
            if (wear != null) wear.m_noSupportWear = false;
            // Buildable only at the town hall's station.
            piece.Piece.m_craftingStation = hallStation;
            InMiscTab(piece);

            PieceManager.Instance.AddPiece(piece);
            s_costed.Add(new Costed { Piece = piece, Wood = cost, Stone = null });
            if (cost != null) cost.SettingChanged += (sender, e) => ApplyCosts();
            Log.Info("field marker registered");
        }

        /// <summary>Holds every resourced piece, with the config entry behind
        /// each cost, so a changed cost can be pushed into the built piece.</summary>
        private static readonly List<Costed> s_costed = new List<Costed>();

        /// <summary>
        /// Pairs a piece with the entries its cost reads from; a null entry means that resource is
        /// never charged.
        /// </summary>
        private sealed class Costed
        {
            public CustomPiece Piece;
            public ConfigEntry<int> Wood;
            public ConfigEntry<int> Stone;
        }

        /// <summary>
        /// Rewrites the registered pieces' requirements from the config file
        /// (or the server's mirror of it).
        ///
        /// Called whenever a cost changes, when the server's values arrive and
        /// when the pieces are registered, so the recipe always shows what the
        /// config says. A piece whose resource item cannot be found yet keeps
        /// its current requirements.
        /// </summary>
        internal static void ApplyCosts()
        {
            foreach (Costed costed in s_costed)
            {
                // Pieces whose clone failed were never added, but a piece can lose its Piece
                // component, so this is checked on every pass.
                if (costed.Piece == null || costed.Piece.Piece == null) continue;

                List<Piece.Requirement> needs = new List<Piece.Requirement>();
                // If either item prefab is not loaded yet, the whole piece is skipped rather than
                // given a partial recipe, so wood alone never replaces a wood-and-stone cost. A
                // later call retries it.
                if (!Need(needs, "Wood", costed.Wood?.Value ?? 0)) continue;
                if (!Need(needs, "Stone", costed.Stone?.Value ?? 0)) continue;
                costed.Piece.Piece.m_resources = needs.ToArray();
            }
        }

        private static bool Need(List<Piece.Requirement> needs, string item, int amount)
        {
            // Zero or negative means "not needed" and counts as success.
            if (amount <= 0) return true;
            ItemDrop drop = PrefabManager.Cache.GetPrefab<ItemDrop>(item);
            if (drop == null) return false;
            // m_recover returns the resources when the piece is deconstructed.
            needs.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
            return true;
        }

        /// <summary>
        /// Puts a piece in the hammer's "Misc" tab by setting its usage tag.
        /// </summary>
        private static void InMiscTab(CustomPiece piece)
        {
            // The usage tag drives which hammer tab shows the piece; UsageTag1 is the one used for
            // Misc here.
            if (piece?.Piece != null) piece.Piece.m_usage = Piece.UsageTagFlags.UsageTag1; // Misc.
        }

        private static CustomPiece Register(BuildingType type, string basePiece, string descriptionToken, int width, int height,
                                            ConfigEntry<int> woodCost, ConfigEntry<int> stoneCost)
        {
            int wood = woodCost?.Value ?? 0;
            int stone = stoneCost?.Value ?? 0;

            PieceConfig config = new PieceConfig
            {
                Name = type.NameToken,
                Description = descriptionToken,
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
            };
            if (wood > 0) config.AddRequirement("Wood", wood, true);
            if (stone > 0) config.AddRequirement("Stone", stone, true);

            // The clone keeps the base chest's components, including the Container the lines below
            // depend on.
            CustomPiece piece = new CustomPiece(type.PrefabName, basePiece, config);
            if (piece.PiecePrefab == null)
            {
                Log.Error("Could not clone '" + basePiece + "'; " + type.Id + " is disabled.");
                return null;
            }
            // Clears the base chest's recipe only when nothing is charged; otherwise the config
            // requirements above stand.
            if (wood <= 0 && stone <= 0) piece.Piece.m_resources = new Piece.Requirement[0];

            // Both base pieces are chests, so the Container is assumed present and is not
            // null-checked.
            Container container = piece.PiecePrefab.GetComponent<Container>();
            container.m_name = type.NameToken;
            container.m_width = width;
            container.m_height = height;

            AddModules(piece.PiecePrefab, type);

            // The town hall alone keeps the chest's support wear setting; every other building
            // turns it off.
            if (type.Id != BuildingTypes.TownHallId)
            {
                WearNTear wear = piece.PiecePrefab.GetComponent<WearNTear>();
                if (wear != null) wear.m_noSupportWear = false;
            }

            InMiscTab(piece);
            PieceManager.Instance.AddPiece(piece);
            // Each building subscribes to its own entries, so one changed cost re-applies every
            // costed piece.
            s_costed.Add(new Costed { Piece = piece, Wood = woodCost, Stone = stoneCost });
            if (woodCost != null) woodCost.SettingChanged += (sender, e) => ApplyCosts();
            if (stoneCost != null) stoneCost.SettingChanged += (sender, e) => ApplyCosts();
            Log.Info(type.Id + " registered");
            return piece;
        }

        /// <summary>
        /// Every building gets storage, stock and an identity carrying its type id. The hall adds
        /// hall and construction modules and a station; every other building adds construction and
        /// hut membership; job, residence, field, storehouse and tower modules follow by type.
        /// </summary>
        private static void AddModules(GameObject prefab, BuildingType type)
        {
            prefab.AddComponent<StorageModule>();
            prefab.AddComponent<StockModule>();
            ColonyBuilding identity = prefab.AddComponent<ColonyBuilding>();
            identity.TypeId = type.Id;

            if (type.Id == BuildingTypes.TownHallId)
            {
                prefab.AddComponent<TownHallModule>();
                prefab.AddComponent<ConstructionModule>();
                // The radius is read once here, so a later change to ColonyRadius does not resize
                // the hall's station on this prefab.
                AddStation(prefab, type.NameToken,
                           ColonyRules.HutBuildRange(ColonyConfig.ColonyRadius.Value),
                           ColonyConfig.ColonyRadius.Value);
            }
            if (type.Id != BuildingTypes.TownHallId)
            {
                prefab.AddComponent<ConstructionModule>();
                prefab.AddComponent<HutMembership>();
            }
            if (!string.IsNullOrEmpty(type.JobId)) prefab.AddComponent<WorkerModule>();
            if (type.Id == BuildingTypes.LonghouseId) prefab.AddComponent<ResidenceModule>();
            if (type.Id == BuildingTypes.FarmId) prefab.AddComponent<FieldsModule>();
            if (type.Id == BuildingTypes.StorehouseId)
            {
                prefab.AddComponent<StorehouseModule>();
                prefab.AddComponent<CourierDispatch>();
            }
            if (type.Id == BuildingTypes.WatchtowerId)
            {
                // A station under the town hall's name, with no range of its own.
                AddStation(prefab, BuildingTypes.TownHall.NameToken, 0f, 0f);
                prefab.AddComponent<WatchtowerModule>();
            }
        }

        /// <summary>
        /// A crafting station on a building that needs neither roof nor fire
        /// and shows no basic recipes.
        ///
        /// The town hall's build range follows the colony radius and its
        /// discover range is the radius itself; a watchtower passes zero for both.
        /// </summary>
        private static void AddStation(GameObject prefab, string name, float range, float discoverRange)
        {
            CraftingStation station = prefab.AddComponent<CraftingStation>();
            station.m_name = name;
            // Assumes the prefab has a Piece, which every cloned hammer piece here does.
            station.m_icon = prefab.GetComponent<Piece>().m_icon;
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            station.m_showBasicRecipies = false;
            station.m_rangeBuild = range;
            station.m_discoverRange = discoverRange;
        }
    }
}
