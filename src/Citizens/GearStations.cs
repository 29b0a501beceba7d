/*
 * Finds the bench a settler should take a worn tool to. Nearest reads the item's recipe for its
 * craft station, repair station and minimum level, then lists the live crafting stations, cached
 * for five seconds. It keeps those within the hall's radius that GearWear allows at their current
 * level. GearRules.PickStation then chooses among them by distance and by whether each bench is
 * one he rests at. The out values explain a null result to the caller, and the working lists are
 * static and cleared on every call.
 */
using System.Collections.Generic;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    // Where a settler may walk to have his tool looked at.
    //
    // What is left here is only which of the benches a man may use: close to the hall, and the
    // nearest of those that fit. Unity's things stay in this file; the rules are GearRules' and
    // GearWear's, and are tested there.
    internal static class GearStations
    {
        private const float ListSeconds = 5f;

        /// <summary>The nearest bench that will mend or sharpen <paramref name="item"/>, within
        /// the hall's radius. What it said when none would, is returned too — so the report
        /// names the thing he needs rather than "a repair place".</summary>
        public static CraftingStation Nearest(ItemDrop.ItemData item, string colonyId, UnityEngine.Vector3 from,
                                              System.Func<CraftingStation, bool> resting,
                                              out string stationName, out int levelNeeded,
                                              out bool levelShort, out bool onlyResting)
        {
            // This runs before the guards below, so stationName and levelNeeded are filled even
            // when no bench is returned.
            RecipeOf(item, out var craft, out var repair, out var minLevel);
            stationName = GearWear.RepairStationFor(craft, repair);
            levelNeeded = GearWear.LevelNeeded(minLevel);
            levelShort = false;
            onlyResting = false;
            if (item == null || item.m_shared == null || string.IsNullOrEmpty(colonyId)) return null;

            var hall = ColonyBuilding.FindTownHall(colonyId);
            if (hall == null) return null;
            var center = hall.transform.position;
            var radius = HallRules.RadiusOf(colonyId);
            var canRepair = item.m_shared.m_canBeReparied;

            s_fit.Clear();
            s_distances.Clear();
            s_resting.Clear();
            foreach (var station in Stations())
            {
                if (station == null) continue;
                // The radius test is on the ground plane around the hall, while the distance kept
                // below is a full 3D distance from the settler.
                if (Utils.DistanceXZ(station.transform.position, center) > radius) continue;
                var name = station.m_name ?? "";
                if (!GearWear.CanRepairAt(craft, repair, name, station.GetLevel(true),
                                          minLevel, item.m_worldLevel, Game.m_worldLevel, canRepair))
                {
                    // The bench would do at level 4: only its level is short.
                    if (GearWear.CanRepairAt(craft, repair, name, 4, minLevel, item.m_worldLevel, Game.m_worldLevel, canRepair))
                        levelShort = true;
                    continue;
                }
                // The three lists stay index-aligned; PickStation returns an index into them, or a
                // negative one when none fit.
                s_fit.Add(station);
                s_distances.Add(UnityEngine.Vector3.Distance(station.transform.position, from));
                s_resting.Add(resting != null && resting(station));
            }
            var pick = GearRules.PickStation(s_distances, s_resting, out onlyResting);
            // levelShort survives only when no bench fits at all; any fitting bench clears it.
            if (s_fit.Count > 0) levelShort = false;
            return pick < 0 ? null : s_fit[pick];
        }

        private static void RecipeOf(ItemDrop.ItemData item, out string craft, out string repair, out int minLevel)
        {
            var recipe = item != null && ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            craft = recipe != null && recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name ?? "" : "";
            repair = recipe != null && recipe.m_repairStation != null ? recipe.m_repairStation.m_name ?? "" : "";
            // With no recipe, both station names are empty and the minimum level is 1.
            minLevel = recipe != null ? recipe.m_minStationLevel : 1;
        }

        // Listing every crafting station is costly, so the list is kept for a few seconds.
        private static readonly List<CraftingStation> s_stations = new List<CraftingStation>();
        /// <summary>
        /// Negative infinity makes the first call always build a fresh list.
        /// </summary>
        private static float s_listedAt = float.NegativeInfinity;
        private static List<CraftingStation> Stations()
        {
            // The cache is reused only while it is under five seconds old and the clock does not
            // read earlier than the stamp.
            if (UnityEngine.Time.time - s_listedAt < ListSeconds && UnityEngine.Time.time >= s_listedAt)
            {
                // Stations destroyed since the listing compare equal to null in Unity and are
                // dropped.
                s_stations.RemoveAll(s => s == null);
                return s_stations;
            }
            s_listedAt = UnityEngine.Time.time;
            s_stations.Clear();
            foreach (var station in UnityEngine.Object.FindObjectsByType<CraftingStation>(
                        UnityEngine.FindObjectsSortMode.None))
            {
                var nv = station != null ? station.GetComponentInParent<ZNetView>() : null;
                // Only stations under a valid ZNetView are kept.
                if (nv != null && nv.IsValid()) s_stations.Add(station);
            }
            return s_stations;
        }

        // His match list, his bench distances and whether each bench is where he sleeps — reused
        // across a whole order pass rather than allocated per worn tool.
        private static readonly List<CraftingStation> s_fit = new List<CraftingStation>();
        private static readonly List<float> s_distances = new List<float>();
        private static readonly List<bool> s_resting = new List<bool>();
    }
}
