using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Buildings
{
    /// <summary>One buildable thing: the colony hall, or a hut with its job.</summary>
    public sealed class BuildingType
    {
        public BuildingType(string id, string prefabName, string nameToken, string jobId)
        {
            Id = id;
            PrefabName = prefabName;
            NameToken = nameToken;
            JobId = jobId;
        }

        public string Id { get; }
        public string PrefabName { get; }
        public string NameToken { get; }

        /// <summary>The job the hut's worker does. Null where there is none.</summary>
        public string JobId { get; }
    }

    /// <summary>
    /// Every building this mod adds, and each one's job.
    ///
    /// The hall and the longhouse carry no job.
    /// </summary>
    public static class BuildingTypes
    {
        /// <summary>
        /// These ids are compared against stored building ids, so changing one detaches buildings
        /// already placed in a world.
        /// </summary>
        public const string TownHallId = "townhall";
        public const string LumberjackHutId = "lumberjack_hut";
        public const string BuilderHutId = "builder_hut";
        public const string LonghouseId = "longhouse";
        public const string ForagerHutId = "forager_hut";
        public const string FarmId = "farm";
        public const string WatchtowerId = "watchtower";
        public const string StorehouseId = "storehouse";

        /// <summary>The colony hall, the camp's heart.</summary>
        public static readonly BuildingType TownHall = new BuildingType(
            TownHallId, "vc_colony_hall", "$vc_town_hall", null);

        /// <summary>The lumberjack's hut.</summary>
        public static readonly BuildingType LumberjackHut = new BuildingType(
            LumberjackHutId, "vc_hut_lumberjack", "$vc_hut_lumberjack", "lumberjack");

        /// <summary>The builder's hut.</summary>
        public static readonly BuildingType BuilderHut = new BuildingType(
            BuilderHutId, "vc_hut_builder", "$vc_hut_builder", "builder");

        /// <summary>Houses the colony's residents; it has no job.</summary>
        public static readonly BuildingType Longhouse = new BuildingType(
            LonghouseId, "vc_hut_longhouse", "$vc_hut_longhouse", null);

        /// <summary>The forager's hut.</summary>
        public static readonly BuildingType ForagerHut = new BuildingType(
            ForagerHutId, "vc_hut_forager", "$vc_hut_forager", "forager");

        /// <summary>The farmer's hut, which works the colony's marked fields.</summary>
        public static readonly BuildingType Farm = new BuildingType(
            FarmId, "vc_hut_farm", "$vc_hut_farm", "farmer");

        /// <summary>The guard's watchtower.</summary>
        public static readonly BuildingType Watchtower = new BuildingType(
            WatchtowerId, "vc_hut_watchtower", "$vc_hut_watchtower", "guard");

        /// <summary>Keeps the colony's stock; its worker is the courier.</summary>
        public static readonly BuildingType Storehouse = new BuildingType(
            StorehouseId, "vc_hut_storehouse", "$vc_hut_storehouse", "courier");

        /// <summary>
        /// Lookup order; ByPrefab and Get return the first match, so ids and prefab names must stay
        /// unique.
        /// </summary>
        private static readonly BuildingType[] s_types =
        {
            TownHall, LumberjackHut, BuilderHut, Longhouse, ForagerHut, Farm, Watchtower, Storehouse,
        };

        public static IReadOnlyList<BuildingType> All => s_types;

        public static BuildingType ByPrefab(string prefabName)
        {
            return s_types.FirstOrDefault(t => t.PrefabName == prefabName);
        }

        public static BuildingType Get(string id)
        {
            return s_types.FirstOrDefault(t => t.Id == id);
        }
    }
}
