/*
 * Reads the game's Cultivator pieces into a cached catalog of crops and bushes, but only on first
 * use after the game's object and scene databases exist. Every public member calls Build first and
 * gets fresh empty collections until it succeeds. After that, the same static lists and set are
 * served for the rest of the session. Farms get their plantable lines by pairing that catalog with
 * their hut's biome and their own unticked set.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;


namespace VikingColonies.Jobs
{
    /// <summary>
    /// What a farmer may plant. Read off the game once it is there, rather than kept in a table: the pieces a
    /// Cultivator has, what each one grows, and what a seed costs. A piece with no seed is left out.
    /// </summary>
    internal static class CropList
    {
        /// <summary>
        /// A non-null value is what marks the catalog as built, and all three collections are
        /// filled in the same successful Build call.
        /// </summary>
        private static List<CropInfo> s_crops;
        private static List<CropInfo> s_costingMore;
        private static HashSet<string> s_grown;
        /// <summary>
        /// Items a pickable may yield that are never treated as a crop; a bush that drops one of
        /// these is skipped.
        /// </summary>
        private static readonly HashSet<string> s_notCrops = new HashSet<string>{ "Wood", "Stone", "Flint" };

        // Built on first use, once the game's prefabs are there to read. Until then it is empty.
        public static IReadOnlyList<CropInfo> Crops { get { return Build() ? s_crops : new List<CropInfo>(); } }

        // The crops whose seed costs more than the crop itself gives back.
        public static IReadOnlyList<CropInfo> CostingMore { get { return Build() ? s_costingMore : new List<CropInfo>(); } }

        public static bool CostsMore(string piece)
        {
            // An empty piece name returns false straight away, without triggering Build.
            return (piece.Length > 0) && CostingMore.Any(c => c.Piece == piece);
        }

        // Everything a farmer may leave in the ground: a bush, and every pickable prefab a crop grows to.
        public static ICollection<string> GrownPrefabs { get { return Build() ? s_grown : new HashSet<string>(); } }

        /// <summary>
        /// The crops a farm can plant back, each with whether its ticks plant it.
        /// </summary>
        public static List<CropLine> For(ColonyBuilding farm)
        {
            // Both the crops and the costing-more list go to CropChoice, so it can tell them apart
            // per farm.
            return Build() ? CropChoice.Lines(s_crops, ReplantList.HutBiome(farm), Unticked(farm), s_costingMore) : new List<CropLine>();
        }

        /// <summary>
        /// What a farm will not replant.
        /// </summary>
        public static HashSet<string> Unticked(ColonyBuilding farm)
        {
            WorkerModule module = farm != null ? farm.GetComponent<WorkerModule>() : null;
            // With no farm or no WorkerModule, a new empty set is returned, so nothing counts as
            // unticked.
            return module != null ? module.GrowUnticked : new HashSet<string>();
        }

        /// <summary>
        /// A bush a colonist can plant and pick again once it has grown back, such as a berry bush.
        /// </summary>
        private static PlantInfo Bush(GameObject pieceObject, Piece piece)
        {
            Pickable pickable = pieceObject != null ? pieceObject.GetComponent<Pickable>() : null;
            // Anything with a Plant component is a sapling and goes through the crop path in Build
            // instead, so a piece yields at most one entry.
            if (pickable == null || piece == null || pieceObject.GetComponent<Plant>() != null || pickable.m_itemPrefab == null)
            {
                return null;
            }

            if (pickable.m_respawnTimeMinutes <= 0f)
            {
                return null; // taken once, then gone — there is nothing left to plant back
            }

            // A piece whose resources hold no seed gets no cost and is left out.
            PlantCost cost = Cost(piece);
            if (cost == null)
            {
                return null;
            }

            string item = pickable.m_itemPrefab.name;
            if (s_notCrops.Contains(item))
            {
                return null;
            }

            ItemDrop drop = pickable.m_itemPrefab.GetComponent<ItemDrop>();
            string product = drop != null ? drop.m_itemData.m_shared.m_name : piece.m_name;
            bool food = drop != null && drop.m_itemData.m_shared.m_food > 0f;
            // A bush is picked where it stands, so the piece's own prefab is also its grown
            // prefab; it is passed with biome 0, a 0.5 grow radius and no vines.
            return PlantInfo.FromRecipe(pieceObject.name, cost, product, pieceObject.name, item, true, 0, 0.5f, false, food);
        }

        private static PlantCost Cost(Piece piece)
        {
            if (piece == null || piece.m_resources == null)
            {
                return null;
            }

            // Names and amounts are parallel lists in resource order, with null standing for a
            // missing item so the positions still line up.
            List<string> names = piece.m_resources.Select(r => r.m_resItem != null ? r.m_resItem.name : null).ToList();
            List<int> amounts = piece.m_resources.Select(r => r.m_amount).ToList();
            PlantCost cost = PlantRecipe.Read(names, amounts);
            // Returning null here is how a piece with no seed is dropped from both the bush and
            // the crop path.
            return cost.Seed != null ? cost : null;
        }

        private static bool Build()
        {
            if (s_crops != null)
            {
                return true;
            }

            // Both must exist before the Cultivator's piece table can be read; a false result
            // leaves s_crops null so the next call tries again.
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return false; // the game's prefabs have not been loaded yet; ask again later
            }

            GameObject cultivator = ObjectDB.instance.GetItemPrefab("Cultivator");
            // If the Cultivator has no ItemDrop, the null-conditional makes the table null instead
            // of throwing.
            PieceTable table = cultivator != null ? cultivator.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table == null)
            {
                return false; // not loaded yet, or not found; try again later
            }

            List<PlantInfo> plants = new List<PlantInfo>();
            foreach (GameObject pieceObject in table.m_pieces)
            {
                Plant plant = pieceObject != null ? pieceObject.GetComponent<Plant>() : null;
                Piece piece = pieceObject != null ? pieceObject.GetComponent<Piece>() : null;

                PlantInfo bush = Bush(pieceObject, piece);
                if (bush != null)
                {
                    plants.Add(bush);
                }

                PlantCost cost = plant != null && plant.m_grownPrefabs != null ? Cost(piece) : null;
                if (cost == null)
                {
                    continue;
                }

                // Only the first non-null grown prefab supplies the crop's item, product and food
                // flag.
                GameObject grownObject = plant.m_grownPrefabs.FirstOrDefault(g => g != null);
                Pickable pickable = grownObject != null ? grownObject.GetComponent<Pickable>() : null;
                // An empty item name is passed when the grown prefab has nothing to pick.
                string item = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : "";
                ItemDrop drop = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
                // Without an ItemDrop, the product falls back to the piece's own name.
                string product = drop != null ? drop.m_itemData.m_shared.m_name : piece.m_name;
                bool food = drop != null && drop.m_itemData.m_shared.m_food > 0f;

                plants.Add(PlantInfo.FromRecipe(
                    pieceObject.name,
                    cost,
                    product,
                    grownObject != null ? grownObject.name : "",
                    item,
                    pickable != null,
                    (int)plant.m_biome,
                    plant.m_growRadius,
                    plant.m_attachDistance > 0f || plant.m_growRadiusVines > 0f,
                    food));
            }

            // CropCatalog decides which entries are plain crops and which cost more than their
            // seed; the two lists are kept separately.
            s_crops = CropCatalog.Crops(plants).ToList();
            s_costingMore = CropCatalog.CostingMore(plants).ToList();

            // A bush a farmer may leave in the ground is its own grown prefab.
            List<CropInfo> everything = s_crops.Concat(s_costingMore).ToList();
            // The set starts with the bushes from both lists; the loop below adds crops' pickable
            // grown prefabs.
            s_grown = new HashSet<string>(everything.Where(c => c.IsBush).Select(c => c.Grown));

            // The pickable prefabs each crop grows to.
            foreach (GameObject pieceObject in table.m_pieces)
            {
                Plant plant = pieceObject != null ? pieceObject.GetComponent<Plant>() : null;
                if (plant == null || plant.m_grownPrefabs == null)
                {
                    continue;
                }

                // Crops in either list count, so the reapable prefabs of crops that cost more are
                // listed as well.
                if (everything.All(c => c.Piece != pieceObject.name))
                {
                    continue; // not a crop, so nothing of its grows to reap
                }

                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    if (grown != null && grown.GetComponent<Pickable>() != null)
                    {
                        // Every pickable variant is added, not only the first one used for the
                        // crop's data.
                        s_grown.Add(grown.name);
                    }
                }
            }

            // A crop needing more than one seed is logged as, for example, "Piece for 2 Seed", and
            // a one-seed crop as just its piece name.
            Log.Info($"Crop list: {s_crops.Count} crops ({string.Join(", ", s_crops.Select(c => c.Piece + (c.SeedCount > 1 ? $" for {c.SeedCount} {c.Seed}" : "")))})" +
                     (s_costingMore.Count > 0 ? $"; not planted, they take more than their seed: {string.Join(", ", s_costingMore.Select(c => c.Piece))}" : ""));
            return true;
        }
    }
}
