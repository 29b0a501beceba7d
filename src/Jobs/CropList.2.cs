using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// The crops a hut can grow — what the hut panel's grow-control lists. The plants come from the
    /// game's own building: the Cultivator's pieces, where each seed is a Plant whose grown form
    /// carries its Pickable and the resource it yields.
    /// <para/>
    /// CropCatalog decides which of these plants are kept as crops.
    /// </summary>
    internal static class CropList
    {
        private static List<CropInfo> s_crops;                                    // every mature crop, null until built
        private static HashSet<string> s_grown;                                   // the grown form of each mature crop

        /// <summary>
        /// Every mature crop. Empty until the game's data is loaded.
        /// </summary>
        public static IReadOnlyList<CropInfo> Crops =>
            Build() ? s_crops : new List<CropInfo>();

        /// <summary>
        /// The grown forms the farm counts as mature crops. Empty until the game's data is loaded.
        /// </summary>
        public static ICollection<string> GrownPrefabs =>
            Build() ? s_grown : new HashSet<string>();

        /// <summary>
        /// The hut's crops, each with the biomes it grows in and whether this hut's worker grows
        /// it. The panel draws what it is sent.
        /// </summary>
        public static List<CropLine> For(ColonyBuilding farm) =>
            CropChoice.Lines(Crops, ReplantList.HutBiome(farm), Unticked(farm));

        /// <summary>
        /// The crops this hut's worker will not grow. Nothing when there is no worker.
        /// </summary>
        public static HashSet<string> Unticked(ColonyBuilding farm)
        {
            var worker = farm != null ? farm.GetComponent<WorkerModule>() : null;
            // The worker's own set is returned, not a copy, so a caller that changes it changes
            // what the worker grows.
            return worker != null ? worker.GrowUnticked : new HashSet<string>();
        }

        // ---- the Cultivator's bushes -------------------------------------
        // Crops that pick repeatedly, rather than being sown, grown and taken, are not a
        // Plant-with-grown-prefabs. They are a Pickable: take from the bush, wait, take again. The
        // Cultivator plants them too, so a crop the worker can tend can be one of them.
        private static readonly HashSet<string> s_notCrops = new HashSet<string> { "Wood", "Stone", "Flint" };   // picked up, not grown

        private static PlantInfo Bush(GameObject pieceObject, Piece piece)
        {
            Pickable pickable = pieceObject != null ? pieceObject.GetComponent<Pickable>() : null;
            // A piece with a Plant is a sown crop, handled in Build; it is refused here so it is
            // not listed twice.
            if (pickable == null || piece == null || pieceObject.GetComponent<Plant>() != null ||
                pickable.m_itemPrefab == null) return null;
            // Nothing comes back once it is taken, or nothing is needed to plant it: not a bush.
            if (pickable.m_respawnTimeMinutes <= 0f || piece.m_resources == null ||
                piece.m_resources.Length == 0 || piece.m_resources[0].m_resItem == null) return null;
            string berry = pickable.m_itemPrefab.name;
            // Checked by item prefab name, so a node that yields one of these counts as picked up
            // even though it respawns.
            if (s_notCrops.Contains(berry)) return null;    // stone, wood, flint: a node, not a bush
            ItemDrop berryDrop = pickable.m_itemPrefab.GetComponent<ItemDrop>();
            // Falls back to the piece's own name when the picked item carries no ItemDrop, so the
            // label is never null.
            string berryName = berryDrop != null ? berryDrop.m_itemData.m_shared.m_name
                                                 : piece.m_name;
            bool berryFood = berryDrop != null && berryDrop.m_itemData.m_shared.m_food > 0f;
            return new PlantInfo(
                piece: pieceObject.name,
                resource: piece.m_resources[0].m_resItem.name,
                label: berryName,
                grown: pieceObject.name,                // the bush is the crop — no grown form to flip to
                item: berry,
                hasUi: true,
                biome: 0,                               // a Pickable declares none
                growRadius: 0.5f,
                vine: false,                            // nor does it climb
                food: berryFood,
                seedCount: piece.m_resources[0].m_amount);  // what planting the bush costs
        }

        private static bool Build()
        {
            // The list is built once and kept; later calls return the cached result. A false
            // return leaves s_crops null so the next call tries again once the game's data is
            // loaded.
            if (s_crops != null) return true;
            if (ObjectDB.instance == null || ZNetScene.instance == null) return false;   // not yet loaded

            GameObject cultivator = ObjectDB.instance.GetItemPrefab("Cultivator");
            PieceTable table = cultivator != null ? cultivator.GetComponent<ItemDrop>()?
                                   .m_itemData.m_shared.m_buildPieces : null;
            if (table == null) return false;                                            // the tool is not here

            var plants = new List<PlantInfo>();
            foreach (GameObject seedObj in table.m_pieces)
            {
                Plant seed = seedObj != null ? seedObj.GetComponent<Plant>() : null;
                Piece seedPiece = seedObj != null ? seedObj.GetComponent<Piece>() : null;
                // Each piece is tried as a bush before the Plant check, because a bush has no
                // Plant and would otherwise be skipped by the continue below.
                PlantInfo bush = Bush(seedObj, seedPiece);
                if (bush != null) plants.Add(bush);
                // Unlike Bush, this reads m_resources.Length without a null check, so a Plant
                // piece is expected to carry a resources array.
                if (seed == null || seedPiece == null || seed.m_grownPrefabs == null ||
                    seedPiece.m_resources.Length == 0 ||
                    seedPiece.m_resources[0].m_resItem == null) continue;       // nothing grows, or no produce

                // The grown form this seed becomes. Pickable carries the item.
                GameObject grownObj = seed.m_grownPrefabs.FirstOrDefault(g => g != null);
                Pickable pickable = grownObj != null ? grownObj.GetComponent<Pickable>() : null;
                // An empty item and grown name mark a seed whose grown form yields nothing
                // pickable; hasUi stays false for it.
                string item = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : "";
                ItemDrop itemDrop = pickable != null && pickable.m_itemPrefab != null
                    ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
                string itemName = itemDrop != null ? itemDrop.m_itemData.m_shared.m_name
                                                   : seedPiece.m_name;
                bool itemFood = itemDrop != null && itemDrop.m_itemData.m_shared.m_food > 0f;

                plants.Add(new PlantInfo(
                    piece: seedObj.name,
                    resource: seedPiece.m_resources[0].m_resItem.name,
                    label: itemName,
                    grown: grownObj != null ? grownObj.name : "",
                    item: item,
                    hasUi: pickable != null,
                    biome: (int)seed.m_biome,
                    growRadius: seed.m_growRadius,
                    vine: seed.m_attachDistance > 0f || seed.m_growRadiusVines > 0f,
                    food: itemFood,
                    seedCount: 1));
            }

            // s_crops is assigned only after every piece has been read, so a failed or partial
            // pass never leaves a half-built list cached.
            s_crops = CropCatalog.Crops(plants).ToList();

            // The grown form of each crop that takes more than one seed, and of each bush, which
            // is its own grown form.
            s_grown = new HashSet<string>(
                s_crops.Where(c => c.SeedCount > 1 || c.Grown == c.Piece).Select(c => c.Grown));

            // Every pickable grown form of a kept crop's plant counts as grown too.
            foreach (GameObject pieceObject in table.m_pieces)
            {
                Plant plant = pieceObject != null ? pieceObject.GetComponent<Plant>() : null;
                if (plant == null || plant.m_grownPrefabs == null) continue;
                // The kept crops are matched by piece name, so a plant CropCatalog dropped adds
                // none of its grown forms here.
                if (s_crops.All(c => c.Piece != pieceObject.name)) continue;            // not a crop
                foreach (GameObject grown in plant.m_grownPrefabs)
                    if (grown != null && grown.GetComponent<Pickable>() != null)
                        s_grown.Add(grown.name);
            }
            // The log lists each crop's piece name, for example "Crop list: 2 crops (a, b)" when
            // two are kept.
            Log.Info($"Crop list: {s_crops.Count} crops ({string.Join(", ", s_crops.Select(c => c.Piece))})");
            return true;
        }
    }
}
