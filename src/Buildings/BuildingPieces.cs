/*
 * Registers the colony's build pieces with Jotunn: chest-based buildings cloned from vanilla
 * chests and given colony components, plus a memorial stone, a field marker, a guard post and an
 * area post cloned from stone, sign and pole prefabs. Each piece whose cost comes from a config
 * entry is recorded in a shared list. ApplyCosts rewrites those pieces' requirement arrays from
 * that list when pieces are registered, when configuration synchronises or when a cost setting
 * changes. The town hall's crafting station is passed to most other pieces, so placing them needs
 * a town hall nearby. A shared set of hidden prefab names, filled during registration, is read by
 * a Harmony postfix that strips those pieces from piece-table lists after each refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Visuals;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Static registry shared across the file: Register fills s_costed and s_hidden, and ApplyCosts
    /// and the HiddenPieces patch read them later.
    /// </summary>
    internal static class BuildingPieces
    {
        /// <summary>
        /// The town hall is registered first because its CraftingStation is handed to the other
        /// buildings afterwards. Every Register call may return null when cloning fails, which is
        /// why each later step checks for null.
        /// </summary>
        public static void Register()
        {
            // The town hall is a 6×4 chest with both wood and stone costs. It keeps the workbench
            // from its config, since it is the only building whose station is not replaced below.
            CustomPiece townHall = Register(BuildingTypes.TownHall, "piece_chest", "$vc_town_hall_desc", 6, 4, ColonyConfig.HallWoodCost, ColonyConfig.HallStoneCost);

            CustomPiece lumberjackHut = Register(BuildingTypes.LumberjackHut, "piece_chest_wood", "$vc_hut_lumberjack_desc", 6, 3, ColonyConfig.LumberjackHutWoodCost, null);
            CustomPiece builderHut = Register(BuildingTypes.BuilderHut, "piece_chest_wood", "$vc_hut_builder_desc", 6, 3, ColonyConfig.BuilderHutWoodCost, null);
            // The longhouse has a smaller 4×2 container; the other huts are 6×3.
            CustomPiece longhouse = Register(BuildingTypes.Longhouse, "piece_chest_wood", "$vc_hut_longhouse_desc", 4, 2, ColonyConfig.LonghouseWoodCost, null);
            CustomPiece foragerHut = Register(BuildingTypes.ForagerHut, "piece_chest_wood", "$vc_hut_forager_desc", 6, 3, ColonyConfig.ForagerHutWoodCost, null);
            CustomPiece farm = Register(BuildingTypes.Farm, "piece_chest_wood", "$vc_hut_farm_desc", 6, 3, ColonyConfig.FarmWoodCost, null);
            CustomPiece watchtower = Register(BuildingTypes.Watchtower, "piece_chest_wood", "$vc_hut_watchtower_desc", 6, 3, ColonyConfig.WatchtowerWoodCost, null);
            CustomPiece storehouse = Register(BuildingTypes.Storehouse, "piece_chest_wood", "$vc_hut_storehouse_desc", 6, 3, ColonyConfig.StorehouseWoodCost, null);
            CustomPiece meadHall = Register(BuildingTypes.MeadHall, "piece_chest_wood", "$vc_hut_meadhall_desc", 6, 3, ColonyConfig.MeadHallWoodCost, null);
            // The miner and smelter huts pass no cost entries, so Register gives them an empty
            // requirement array. Their last argument decides whether they are buildable; when
            // false, they are disabled and added to the hidden set.
            CustomPiece minerHut = Register(BuildingTypes.MinerHut, "piece_chest_wood", "$vc_hut_miner_desc", 6, 3, null, null, MinerHutRules.Open);
            CustomPiece smelterHut = Register(BuildingTypes.SmelterHut, "piece_chest_wood", "$vc_hut_smelter_desc", 6, 3, null, null, SmelterRules.Open);

            // Costs come down from the server with the configuration, so this is
            // what keeps them agreeing.
            SynchronizationManager.OnConfigurationSynchronized += (sender, e) => ApplyCosts();

            // A second pass once pieces are registered. Need returns false for an item the prefab
            // cache doesn't know, which leaves that piece's requirements untouched, so running
            // again at this point gives every piece another chance to get its costs.
            PieceManager.OnPiecesRegistered += ApplyCosts;

            // Raising one stands on the town hall; no workbench of its own.
            CraftingStation hallStation = townHall == null ? null : townHall.PiecePrefab.GetComponent<CraftingStation>();
            // These assignments overwrite the workbench set through each PieceConfig. If the town
            // hall failed to register, hallStation is null and the huts need no station at all.
            if (lumberjackHut != null) lumberjackHut.Piece.m_craftingStation = hallStation;
            if (builderHut != null) builderHut.Piece.m_craftingStation = hallStation;
            if (longhouse != null) longhouse.Piece.m_craftingStation = hallStation;
            if (foragerHut != null) foragerHut.Piece.m_craftingStation = hallStation;
            if (farm != null) farm.Piece.m_craftingStation = hallStation;
            if (watchtower != null) watchtower.Piece.m_craftingStation = hallStation;
            if (storehouse != null) storehouse.Piece.m_craftingStation = hallStation;
            if (meadHall != null) meadHall.Piece.m_craftingStation = hallStation;
            if (minerHut != null) minerHut.Piece.m_craftingStation = hallStation;
            if (smelterHut != null) smelterHut.Piece.m_craftingStation = hallStation;

            // The field marker and memorial stone also need the town hall, while the guard post
            // and area post need no station.
            RegisterFieldMarker(hallStation);
            RegisterMemorialStone(hallStation);
            RegisterGuardPost();
            RegisterAreaPost();
        }

        // The scarecrow's own model, in place of the sign's.
        //
        // Returns false when the swap has failed, in which case the marker keeps the
        // sign's look.
        private static bool ApplyScarecrowLook(CustomPiece piece)
        {
            // ok becomes true only after every step has succeeded, so any exception caught below
            // reports failure.
            bool ok = false;
            GameObject look = null;
            try
            {
                GameObject scarecrow = ModAssets.Prefab("scarecrow");
                if (scarecrow == null)
                {
                    Log.Error("The model 'scarecrow' is missing; the field marker keeps the sign's look.");
                    return false;
                }

                GameObject marker = piece.PiecePrefab;
                WearNTear wear = marker.GetComponent<WearNTear>();

                // Before stripping: the sign's material, still in the prefab.
                Material signWood = WoodMaterial(marker, wear);
                if (signWood == null)
                {
                    Log.Error("The sign has no wood material; the field marker keeps the sign's look.");
                    return false;
                }

                // The strip-list, before the scarecrow instance is in under the marker.
                List<Transform> signModelParts = marker.transform.Cast<Transform>().ToList();

                // worldPositionStays is false, so the scarecrow sits at the marker's local origin
                // instead of keeping its own world position.
                look = UnityEngine.Object.Instantiate(scarecrow, marker.transform, false);
                look.name = "scarecrow";
                // Every object in the scarecrow is moved onto the "piece" layer so it is treated
                // like the rest of the built piece.
                int pieceLayer = LayerMask.NameToLayer("piece");
                foreach (Transform child in look.GetComponentsInChildren<Transform>(true))
                    child.gameObject.layer = pieceLayer;

                MeshRenderer mesh = look.GetComponentInChildren<MeshRenderer>(true);
                Collider[] colliders = look.GetComponentsInChildren<Collider>(true);
                // This throw happens before any sign part is destroyed, so the catch only has to
                // remove the new instance for the marker to keep its sign model intact.
                if (mesh == null || colliders.Length == 0)
                    throw new InvalidOperationException("the model has no mesh or no colliders");
                // ModAssets.Painted takes the sign's wood material, the scarecrow's own material
                // and a name, and its result becomes the mesh's shared material.
                mesh.sharedMaterial = ModAssets.Painted(signWood, mesh.sharedMaterial, "vc_field_marker");
                Sprite look_Icon = ModAssets.Icon("scarecrow");

                // What the clone brings that the scarecrow doesn't want under the marker.
                string removed = string.Join(", ", signModelParts.Select(t => t.name));
                // DestroyImmediate is used because the prefab is edited in place. The removal has
                // to take effect now, before the piece is added and cloned, not at the end of the
                // frame.
                foreach (Transform part in signModelParts)
                    UnityEngine.Object.DestroyImmediate(part.gameObject);
                // The sign's LOD groups and its root colliders would still describe the old model.
                // The scarecrow's own colliders, checked above, replace them.
                foreach (LODGroup lod in marker.GetComponents<LODGroup>())
                    UnityEngine.Object.DestroyImmediate(lod);
                foreach (Collider collider in marker.GetComponents<Collider>())
                    UnityEngine.Object.DestroyImmediate(collider);

                // The wear-and-tear looks, so as not to use the sign's.
                if (wear != null)
                {
                    // All three damage states point at the same scarecrow, so taking damage never
                    // swaps in a sign mesh. The wet, snow and fragment looks are cleared for the
                    // same reason.
                    wear.m_new = wear.m_worn = wear.m_broken = look;
                    wear.m_wet = null;
                    wear.m_snow = wear.m_snowWorn = wear.m_snowBroken = null;
                    wear.m_fragmentRoots = null;
                    wear.m_nonSolidRenderers?.Clear();
                }

                if (look_Icon != null)
                    piece.Piece.m_icon = look_Icon;

                Log.Info("field marker look: the scarecrow's own model in place of the sign's (" + removed + "), drawn with '" + signWood.name + "' on '" + (signWood.shader != null ? signWood.shader.name : "none") + "'" + (look_Icon != null ? ", its own icon" : ""));
                ok = true;
                return ok;
            }
            catch (Exception e)
            {
                Log.Error("The scarecrow couldn't be made the field marker's look, it keeps the sign's: " + e);
                // look is non-null only once the instance exists. Destroying it keeps a
                // half-attached model out of the prefab.
                if (look != null)
                    UnityEngine.Object.DestroyImmediate(look);
                return ok;
            }
        }

        // The prefab's own wood: the first material that isn't a snow one, a
        // 'Custom/Piece' one first.
        private static Material WoodMaterial(GameObject prefab, WearNTear wear)
        {
            // Null entries, when wear is null, are harmless: no renderer is null, so they never
            // match.
            HashSet<Renderer> snow = new HashSet<Renderer>
            {
                wear != null ? wear.m_snow : null,
                wear != null ? wear.m_snowWorn : null,
                wear != null ? wear.m_snowBroken : null,
            };
            // The search starts at wear.m_new when it is set, and otherwise at the whole prefab.
            // OrderByDescending on a bool puts true first and keeps hierarchy order otherwise. For
            // example, renderers [snow-shader, Custom/Piece, other] give the Custom/Piece
            // material. The result is null when no renderer qualifies.
            return (wear != null && wear.m_new != null ? wear.m_new : prefab).GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => !snow.Contains(r) && r.sharedMaterial != null && r.sharedMaterial.shader != null
                    && r.sharedMaterial.shader.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) < 0)
                .Select(r => r.sharedMaterial)
                .OrderByDescending(m => m.shader.name == "Custom/Piece")
                .FirstOrDefault();
        }

        private static void RegisterMemorialStone(CraftingStation hallStation)
        {
            ConfigEntry<int> stoneCost = ColonyConfig.MemorialStoneCost;
            // The cost is read once here only to build the initial config. A null entry counts as
            // zero, which makes the stone free.
            int stoneAmount = stoneCost != null ? stoneCost.Value : 0;

            PieceConfig cfg = new PieceConfig
            {
                Name = "$vc_memorial",
                Description = "$vc_memorial_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench
            };
            if (stoneAmount > 0)
                cfg.AddRequirement("Stone", stoneAmount, recover: true);

            // The first base prefab may be absent, so stone_pillar is tried with the same config
            // before the stone is given up.
            CustomPiece memorial = new CustomPiece("vc_memorial", "Piece_grausten_pillarbase_tapered", cfg);
            if (memorial.PiecePrefab == null)
            {
                Log.Info("Could not clone 'Piece_grausten_pillarbase_tapered'; the memorial stone is the stone pillar.");
                memorial = new CustomPiece("vc_memorial", "stone_pillar", cfg);
            }
            if (memorial.PiecePrefab == null)
            {
                Log.Error("Could not clone a stone for the memorial stone; it is disabled.");
                return;
            }
            // With no cost, the requirement array is emptied so the stone places for nothing.
            if (stoneAmount <= 0)
                memorial.Piece.m_resources = new Piece.Requirement[0];

            memorial.PiecePrefab.AddComponent<MemorialStone>();
            WearNTear mWear = memorial.PiecePrefab.GetComponent<WearNTear>();
            // False turns off wear from lacking support, so the stone doesn't decay when standing
            // unsupported.
            if (mWear != null) mWear.m_noSupportWear = false;

            // Raising one stands on the town hall; no workbench of its own.
            memorial.Piece.m_craftingStation = hallStation;
            InMiscTab(memorial);

            PieceManager.Instance.AddPiece(memorial);
            // Wood is null, so ApplyCosts only ever sets a stone requirement for this piece.
            s_costed.Add(new Costed { Piece = memorial, Wood = null, Stone = stoneCost });
            if (stoneCost != null)
                stoneCost.SettingChanged += (sender, e) => ApplyCosts();
            MemorialStoneLook.Watch(memorial);
            Log.Info("memorial stone registered");
        }

        // Cloned from the sign, with the scarecrow's look where that can be had.
        private static void RegisterFieldMarker(CraftingStation hallStation)
        {
            ConfigEntry<int> woodCost = ColonyConfig.FieldWoodCost;
            int woodAmount = woodCost != null ? woodCost.Value : 0;

            PieceConfig cfg = new PieceConfig
            {
                Name = "$vc_field_marker",
                Description = "$vc_field_marker_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench
            };
            if (woodAmount > 0)
                cfg.AddRequirement("Wood", woodAmount, recover: true);

            // The sign is the base; its Sign component is swapped for a FieldMarker below.
            CustomPiece marker = new CustomPiece("vc_field_marker", "sign", cfg);

            if (marker.PiecePrefab == null)
            {
                Log.Error("Could not clone 'sign'; the field marker is disabled.");
                return;
            }
            if (woodAmount <= 0)
                marker.Piece.m_resources = new Piece.Requirement[0];

            Sign sign = marker.PiecePrefab.GetComponent<Sign>();
            FieldMarker field_marker = marker.PiecePrefab.AddComponent<FieldMarker>();
            // ModAssets.Release runs after the swap whether or not the swap succeeded.
            bool look = ApplyScarecrowLook(marker);
            ModAssets.Release();
            if (sign != null)
            {
                // After a successful swap the sign's child objects are destroyed, so the sign's
                // text widget is handed to the FieldMarker only when the swap failed.
                if (!look) field_marker.TextWidget = sign.m_textWidget;

                // The Sign component is removed so the piece no longer acts as a sign; the
                // FieldMarker takes its place.
                UnityEngine.Object.DestroyImmediate(sign);
            }

            WearNTear wear = marker.PiecePrefab.GetComponent<WearNTear>();
            if (wear != null) wear.m_noSupportWear = false;

            // Raising one stands on the town hall; no workbench of its own.
            marker.Piece.m_craftingStation = hallStation;
            InMiscTab(marker);

            PieceManager.Instance.AddPiece(marker);
            s_costed.Add(new Costed { Piece = marker, Wood = woodCost, Stone = null });
            if (woodCost != null)
                woodCost.SettingChanged += (sender, e) => ApplyCosts();
            Log.Info("field marker registered");
        }

        private static void RegisterGuardPost()
        {
            PieceConfig cfg = new PieceConfig
            {
                Name = "$vc_guard_post_piece",
                Description = "$vc_guard_post_piece_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc
            };
            // These costs are fixed. The post is never added to s_costed, so ApplyCosts never
            // touches it.
            cfg.AddRequirement("Wood", 4, recover: true);
            cfg.AddRequirement("LeatherScraps", 1, recover: true);
            CustomPiece post = new CustomPiece("vc_guard_marker", "wood_pole2", cfg);
            if (post.PiecePrefab == null)
            {
                Log.Error("Could not clone 'wood_pole2'; the guard post is disabled.");
                return;
            }
            post.PiecePrefab.AddComponent<GuardPost>();
            GuardPostLook.Dress(post.PiecePrefab);
            WearNTear wear = post.PiecePrefab.GetComponent<WearNTear>();
            if (wear != null) wear.m_noSupportWear = false;

            // The post stands on its own; no workbench to build it on.
            post.Piece.m_craftingStation = null;
            InMiscTab(post);
            PieceManager.Instance.AddPiece(post);
            Log.Info("guard post registered");
        }

        // Cloned from the sign, hammer-placed in the misc tab.
        private static void RegisterAreaPost()
        {
            ConfigEntry<int> woodCost = ColonyConfig.AreaWoodCost;
            int woodAmount = woodCost != null ? woodCost.Value : 0;

            PieceConfig cfg = new PieceConfig
            {
                Name = "$vc_area_post",
                Description = "$vc_area_post_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc
            };
            if (woodAmount > 0)
                cfg.AddRequirement("Wood", woodAmount, recover: true);

            CustomPiece marker = new CustomPiece("vc_area_post", "sign", cfg);

            if (marker.PiecePrefab == null)
            {
                Log.Error("Could not clone 'sign'; the work area post is disabled.");
                return;
            }
            if (woodAmount <= 0)
                marker.Piece.m_resources = new Piece.Requirement[0];

            Sign sign = marker.PiecePrefab.GetComponent<Sign>();
            AreaPost area_post = marker.PiecePrefab.AddComponent<AreaPost>();
            // AreaPostLook.Dress reports whether its own look went in. As with the field marker,
            // the sign's text widget is kept only when it did not.
            bool look = AreaPostLook.Dress(marker);
            if (sign != null)
            {
                if (!look) area_post.TextWidget = sign.m_textWidget;
                UnityEngine.Object.DestroyImmediate(sign);
            }

            WearNTear wear = marker.PiecePrefab.GetComponent<WearNTear>();
            if (wear != null) wear.m_noSupportWear = false;

            // The config names no station and this clears the prefab's own, so the post can be
            // built anywhere.
            marker.Piece.m_craftingStation = null;
            InMiscTab(marker);

            PieceManager.Instance.AddPiece(marker);
            s_costed.Add(new Costed { Piece = marker, Wood = woodCost, Stone = null });
            if (woodCost != null)
                woodCost.SettingChanged += (sender, e) => ApplyCosts();
            Log.Info("work area post registered");
        }

        // Whether a piece prefab is kept out of the build menu.
        internal static bool IsHidden(string prefabName) => prefabName != null && s_hidden.Contains(prefabName);

        /// <summary>
        /// Holds one entry per piece that registered successfully, in registration order.
        /// ApplyCosts walks this list.
        /// </summary>
        private static readonly List<Costed> s_costed = new List<Costed>();
        /// <summary>
        /// Prefab names of pieces registered as not buildable; IsHidden and the HiddenPieces patch
        /// read it.
        /// </summary>
        private static readonly HashSet<string> s_hidden = new HashSet<string>();

        /// <summary>
        /// Either entry may be null, and a null entry is read as a cost of zero.
        /// </summary>
        private sealed class Costed
        {
            public CustomPiece Piece;
            public ConfigEntry<int> Wood;
            public ConfigEntry<int> Stone;
        }

        // Pushes the current costs onto the pieces' own requirements. Called when
        // the configuration synchronises, when the pieces are registered and every
        // time a cost setting changes.
        internal static void ApplyCosts()
        {
            // For example, Wood=10 and Stone=0 produce a single requirement of 10 wood,
            // recoverable; if both are 0, the piece becomes free.
            foreach (Costed costed in s_costed)
            {
                if (costed.Piece == null || costed.Piece.Piece == null)
                    continue;

                List<Piece.Requirement> needs = new List<Piece.Requirement>();
                // || short-circuits: an unknown Wood item skips the Stone lookup, and the piece
                // keeps whatever requirements it had before.
                if (!Need(needs, "Wood", costed.Wood != null ? costed.Wood.Value : 0)
                    || !Need(needs, "Stone", costed.Stone != null ? costed.Stone.Value : 0))
                    continue;

                // The whole array is replaced, so costs from the base piece or the initial config
                // do not survive.
                costed.Piece.Piece.m_resources = needs.ToArray();
            }
        }

        // Adds a requirement of an item known by name; false when it isn't.
        private static bool Need(List<Piece.Requirement> needs, string item, int amount)
        {
            // Zero or negative amounts add nothing and still count as success.
            if (amount <= 0)
                return true;    //it isn't asked for

            ItemDrop drop = PrefabManager.Cache.GetPrefab<ItemDrop>(item);
            if (drop == null)
                return false;   //this build doesn't know it

            needs.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
            return true;
        }

        /// <summary>
        /// Sets the piece's usage flag to Misc; it is null-safe for a missing piece.
        /// </summary>
        private static void InMiscTab(CustomPiece piece)
        {
            if (piece?.Piece != null)
                piece.Piece.m_usage = Piece.UsageTagFlags.Misc;
        }

        /// <summary>
        /// For example, the lumberjack hut passes a wood entry and no stone entry, so its config
        /// gets only a Wood requirement, and its container becomes 6×3 and is named with the hut's
        /// token.
        /// </summary>
        private static CustomPiece Register(BuildingType type, string basePiece, string descriptionToken, int width, int height, ConfigEntry<int> woodCost, ConfigEntry<int> stoneCost, bool buildable = true)
        {
            int woodAmount = woodCost != null ? woodCost.Value : 0;
            int stoneAmount = stoneCost != null ? stoneCost.Value : 0;

            PieceConfig cfg = new PieceConfig
            {
                Name = type.NameToken,
                Description = descriptionToken,
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Enabled = buildable
            };
            if (woodAmount > 0)
                cfg.AddRequirement("Wood", woodAmount, recover: true);
            if (stoneAmount > 0)
                cfg.AddRequirement("Stone", stoneAmount, recover: true);

            CustomPiece piece = new CustomPiece(type.PrefabName, basePiece, cfg);
            if (piece.PiecePrefab == null)
            {
                Log.Error("Could not clone '" + basePiece + "'; " + type.Id + " is disabled.");
                return null;
            }

            // With no cost at all, the requirement array is emptied so the cloned chest places for
            // free.
            if (woodAmount <= 0 && stoneAmount <= 0)
                piece.Piece.m_resources = new Piece.Requirement[0];

            // The Container comes from the base chest, which is what makes every building a
            // storage chest.
            Container container = piece.PiecePrefab.GetComponent<Container>();
            container.m_name = type.NameToken;
            container.m_width = width;
            container.m_height = height;

            AddModules(piece.PiecePrefab, type);

            // Only the town hall keeps the chest's own support-wear setting; every other building
            // gets no wear from lacking support.
            if (type.Id != "townhall")
            {
                WearNTear wear = piece.PiecePrefab.GetComponent<WearNTear>();
                if (wear != null)
                    wear.m_noSupportWear = false;
            }

            InMiscTab(piece);

            PieceManager.Instance.AddPiece(piece);
            // The piece is still added to the PieceManager, so it exists in the game; being in
            // s_hidden only keeps it out of the build menu.
            if (!buildable)
                s_hidden.Add(type.PrefabName);

            s_costed.Add(new Costed { Piece = piece, Wood = woodCost, Stone = stoneCost });
            if (woodCost != null)
                woodCost.SettingChanged += (sender, e) => ApplyCosts();
            if (stoneCost != null)
                stoneCost.SettingChanged += (sender, e) => ApplyCosts();

            Log.Info(type.Id + " registered");
            return piece;
        }

        /// <summary>
        /// Every building gets storage, stock and a ColonyBuilding tagged with its type id. Further
        /// modules depend on the id string and on whether the type has a job.
        /// </summary>
        private static void AddModules(GameObject prefab, BuildingType type)
        {
            prefab.AddComponent<StorageModule>();
            prefab.AddComponent<StockModule>();

            ColonyBuilding building = prefab.AddComponent<ColonyBuilding>();
            building.TypeId = type.Id;

            // With m_randomTarget false, the building is not picked as a random target.
            Piece self = prefab.GetComponent<Piece>();
            if (self != null)
                self.m_randomTarget = false;

            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
                wear.m_ashDamageImmune = true;

            if (type.Id == "townhall")
            {
                prefab.AddComponent<TownHallModule>();
                prefab.AddComponent<ConstructionModule>();

                // The town hall's station build range comes from ColonyRules.HutBuildRange applied
                // to the colony radius, and its discover range is the radius itself.
                AddStation(prefab, type.NameToken, ColonyRules.HutBuildRange(ColonyConfig.ColonyRadius.Value), ColonyConfig.ColonyRadius.Value);
            }

            if (type.Id != "townhall")
            {
                prefab.AddComponent<ConstructionModule>();

                prefab.AddComponent<HutMembership>();
            }

            // Only types with a non-empty job id get a WorkerModule.
            if (!string.IsNullOrEmpty(type.JobId))
                prefab.AddComponent<WorkerModule>();

            if (type.Id == "longhouse")
                prefab.AddComponent<ResidenceModule>();

            if (type.Id == "farm")
                prefab.AddComponent<FieldsModule>();

            if (type.Id == "storehouse")
            {
                prefab.AddComponent<StorehouseModule>();
                prefab.AddComponent<CourierDispatch>();
            }

            if (type.Id == "meadhall")
                prefab.AddComponent<MeadHallModule>();

            if (type.Id == "watchtower")
            {
                // The watchtower carries a station under the town hall's name, but with build and
                // discover ranges of zero.
                AddStation(prefab, BuildingTypes.TownHall.NameToken, 0f, 0f);
                prefab.AddComponent<WatchtowerModule>();
            }
        }

        private static void AddStation(GameObject prefab, string name, float range, float discoverRange)
        {
            // The station borrows the piece's icon and needs no roof or fire. m_showBasicRecipies
            // is false, so no basic recipes are listed at it.
            CraftingStation station = prefab.AddComponent<CraftingStation>();
            station.m_name = name;
            station.m_icon = prefab.GetComponent<Piece>().m_icon;
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            station.m_showBasicRecipies = false;
            station.m_rangeBuild = range;
            station.m_discoverRange = discoverRange;
        }

        // Keeps the hidden pieces out of the piece tables' available lists.
        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        internal static class HiddenPieces
        {
            /// <summary>
            /// Gives access to the piece table's private per-category lists, which the postfix has
            /// to filter as well.
            /// </summary>
            internal static readonly AccessTools.FieldRef<PieceTable, List<List<Piece>>> ByCategory = AccessTools.FieldRefAccess<PieceTable, List<List<Piece>>>("m_availablePiecesByCategory");

            [HarmonyPostfix]
            private static void AfterUpdateAvailable(PieceTable __instance)
            {
                // The early exit skips the filtering work when nothing was registered as hidden.
                if (s_hidden.Count == 0)
                    return;

                // Hidden pieces are removed both from the flat available set and from every
                // category list, so they appear in neither.
                __instance.m_availablePieces?.RemoveWhere(p => p != null && IsHidden(p.name));
                List<List<Piece>> byCategory = ByCategory(__instance);
                if (byCategory != null)
                    foreach (List<Piece> category in byCategory)
                        category?.RemoveAll(p => p != null && IsHidden(p.name));
            }
        }
    }
}
