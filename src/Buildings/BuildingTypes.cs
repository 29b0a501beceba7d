/*
 * Fixed registry of the eleven building kinds, each built once as a static BuildingType. Lookups
 * by prefab name or id scan one array in order and return null when nothing matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Buildings;

/// <summary>All building kinds known to the mod.</summary>
public static class BuildingTypes {
    public const string TownHallId = "townhall";
    public const string LumberjackHutId = "lumberjack_hut";
    public const string BuilderHutId = "builder_hut";
    public const string LonghouseId = "longhouse";
    public const string ForagerHutId = "forager_hut";
    public const string FarmId = "farm";
    public const string WatchtowerId = "watchtower";
    public const string StorehouseId = "storehouse";
    public const string MeadHallId = "meadhall";
    public const string MinerHutId = "miner_hut";
    public const string SmelterHutId = "smelter_hut";

    /// <summary>
    /// The town hall carries no job id.
    /// </summary>
    public static readonly BuildingType TownHall = new BuildingType(TownHallId, "vc_colony_hall", "$vc_town_hall", null);

    // Huts with a job id house that worker; the others carry none.
    public static readonly BuildingType LumberjackHut = new BuildingType(LumberjackHutId, "vc_hut_lumberjack", "$vc_hut_lumberjack", "lumberjack");
    public static readonly BuildingType BuilderHut = new BuildingType(BuilderHutId, "vc_hut_builder", "$vc_hut_builder", "builder");
    public static readonly BuildingType Longhouse = new BuildingType(LonghouseId, "vc_hut_longhouse", "$vc_hut_longhouse", null);
    public static readonly BuildingType ForagerHut = new BuildingType(ForagerHutId, "vc_hut_forager", "$vc_hut_forager", "forager");
    public static readonly BuildingType Farm = new BuildingType(FarmId, "vc_hut_farm", "$vc_hut_farm", "farmer");
    public static readonly BuildingType Watchtower = new BuildingType(WatchtowerId, "vc_hut_watchtower", "$vc_hut_watchtower", "guard");
    public static readonly BuildingType Storehouse = new BuildingType(StorehouseId, "vc_hut_storehouse", "$vc_hut_storehouse", "courier");
    public static readonly BuildingType MeadHall = new BuildingType(MeadHallId, "vc_hut_meadhall", "$vc_hut_meadhall", "cook");
    public static readonly BuildingType MinerHut = new BuildingType(MinerHutId, "vc_hut_miner", "$vc_hut_miner", null);
    public static readonly BuildingType SmelterHut = new BuildingType(SmelterHutId, "vc_hut_smelter", "$vc_hut_smelter", null);

    /// <summary>
    /// This order is the order All exposes and the lookups scan. A kind left out of this array is
    /// invisible to All, ByPrefab and Get, even though its field exists.
    /// </summary>
    private static readonly BuildingType[] s_types = {TownHall, LumberjackHut, BuilderHut, Longhouse,
        ForagerHut, Farm, Watchtower, Storehouse, MeadHall, MinerHut, SmelterHut};

    /// <summary>
    /// The array itself is returned, typed as a read-only list, so no copy is made per call.
    /// </summary>
    public static IReadOnlyList<BuildingType> All => s_types;

    /// <summary>
    /// Matching is exact, case-sensitive equality; a null or unknown prefab name returns null,
    /// since no kind has a null prefab name.
    /// </summary>
    public static BuildingType ByPrefab(string prefabName) => s_types.FirstOrDefault(t => t.PrefabName == prefabName);

    /// <summary>
    /// Works the same way for ids; for example, Get(FarmId) returns Farm, whose job id is farmer.
    /// </summary>
    public static BuildingType Get(string id) => s_types.FirstOrDefault(t => t.Id == id);
}
