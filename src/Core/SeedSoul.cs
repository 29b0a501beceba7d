/*
 * Describes plants and the crops a field can grow, by name only. PlantInfo carries everything
 * known about a plant. CropCatalog filters plants down to pickable, non-vine plants with a seed,
 * grown form and yield, keeps one per piece name, and turns each into a CropInfo. It then splits
 * them by whether they cost more than their seed. CropLine is one row of the seed list, built
 * around a CropInfo.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // What each kind of plant needs and what it grows into, by name only.
    public sealed class PlantInfo
    {
        /// <summary>
        /// SeedCount is clamped so that zero or a negative count becomes 1. Every other value is
        /// stored as given.
        /// </summary>
        public PlantInfo(string piece, string seed, string nameToken, string grown, string yieldItem,
            bool isPickable, int biomes, float growRadius, bool isVine = false, bool isFood = false, int seedCount = 1, bool costsMore = false)
        {
            SeedCount = System.Math.Max(1, seedCount);
            CostsMore = costsMore;
            IsVine = isVine; IsFood = isFood;
            Piece = piece; Seed = seed; NameToken = nameToken; Grown = grown;
            YieldItem = yieldItem; IsPickable = isPickable; Biomes = biomes; GrowRadius = growRadius;
        }
        public string Piece { get; }
        public string Seed { get; }
        public string NameToken { get; }
        public string Grown { get; }
        public string YieldItem { get; }
        public bool IsPickable { get; }
        public int Biomes { get; }
        public float GrowRadius { get; }
        public bool IsVine { get; }
        public bool IsFood { get; }
        public int SeedCount { get; }
        public bool CostsMore { get; }

        /// <summary>
        /// The cost supplies the seed name, the seed count and whether more items are needed. These
        /// become Seed, SeedCount and CostsMore.
        /// </summary>
        public static PlantInfo FromRecipe(string piece, PlantCost cost, string nameToken, string grown, string yieldItem, bool isPickable, int biomes, float growRadius, bool isVine = false, bool isFood = false)
            => new PlantInfo(piece, cost.Seed, nameToken, grown, yieldItem, isPickable, biomes, growRadius, isVine, isFood, cost.Count, cost.MoreItems);
    }

    // One harvestable crop a seed can grow, named for the player's list: what gets planted,
    // what it becomes once grown, what it hands back, and what the player calls the yield.
    public sealed class CropInfo
    {
        public CropInfo(string piece, string seed, string grown, string yield, string nameToken,
            int biomes, float growRadius, bool isFood = false, int seedCount = 1, bool costsMore = false)
        {
            // As in PlantInfo, a seed count below 1 becomes 1.
            SeedCount = System.Math.Max(1, seedCount);
            CostsMore = costsMore;
            IsFood = isFood;
            Piece = piece; Seed = seed; Grown = grown; Yield = yield; NameToken = nameToken;
            Biomes = biomes; GrowRadius = growRadius;
        }
        // The plant's own name, its seed's, its grown form's and its yield's, the biomes it grows
        // in and its grow radius.
        public string Piece { get; }
        public string Seed { get; }
        public string Grown { get; }
        public string Yield { get; }
        public string NameToken { get; }
        public int Biomes { get; }
        public float GrowRadius { get; }
        public bool IsFood { get; }
        public int SeedCount { get; }
        public bool CostsMore { get; }
        // A plant that does not grow into something else.
        public bool IsBush => Piece == Grown;
    }

    // The crops a field can grow: pickable plants, not vines, with a seed, a grown form and a
    // yield, one for each piece.
    public static class CropCatalog
    {
        // Crops that cost nothing beyond their seed.
        public static IEnumerable<CropInfo> Crops(IEnumerable<PlantInfo> plants)
            => All(plants).Where(c => !c.CostsMore).ToList();

        // Crops that cost more than their seed alone.
        public static IEnumerable<CropInfo> CostingMore(IEnumerable<PlantInfo> plants)
            => All(plants).Where(c => c.CostsMore).ToList();

        /// <summary>
        /// The grouping is by exact, case-sensitive piece name, and only the first plant of each
        /// name survives. Two entries for the same piece give one crop, built from whichever came
        /// first. The callers copy the result with ToList, so each call filters once.
        /// </summary>
        static IEnumerable<CropInfo> All(IEnumerable<PlantInfo> plants)
            => plants.Where(p => p != null && p.IsPickable && !p.IsVine
                && !string.IsNullOrEmpty(p.Seed) && !string.IsNullOrEmpty(p.Grown) && !string.IsNullOrEmpty(p.YieldItem))
            .GroupBy(p => p.Piece, System.StringComparer.Ordinal)
            .Select(g => g.First())
            .Select(p => new CropInfo(p.Piece, p.Seed, p.Grown, p.YieldItem, p.NameToken, p.Biomes, p.GrowRadius, p.IsFood, p.SeedCount, p.CostsMore));
    }

    // One row of the seed list.
    public sealed class CropLine
    {
        public CropInfo Crop;
        public bool Offered;
        public bool Ticked;
        public bool CostsMore;
    }
}
