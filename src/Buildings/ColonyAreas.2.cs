using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Gathers the world's colonies and their borders for the pure rules.
    ///
    /// A colony's hall circle is its town hall's; where that is not loaded,
    /// the widest circle its huts report stands in for it.
    /// </summary>
    internal static class ColonyAreas
    {
        private static List<ColonyAreaInfo> s_current;
        private static int s_frame = -1;

        /// <summary>
        /// The world's colonies and their circles, gathered at most once per frame.
        /// </summary>
        public static List<ColonyAreaInfo> Current()
        {
            // Memoised on Time.frameCount, so every caller in one frame shares one list; a
            // building placed mid-frame shows up next frame.
            if (s_current != null && s_frame == Time.frameCount) return s_current;
            s_current = Gather();
            s_frame = Time.frameCount;
            return s_current;
        }

        private static List<ColonyAreaInfo> Gather()
        {
            Dictionary<string, ColonyAreaInfo> byId = new Dictionary<string, ColonyAreaInfo>();

            foreach (ColonyBuilding building in ColonyBuilding.All)
            {
                if (building == null || !building.IsValid) continue;
                string id = building.ColonyId;
                // Buildings not yet in a colony have an empty id and are skipped.
                if (id.Length == 0) continue;

                // A hut counts only while it knows its hall's position and the
                // hall has not been lost.
                if (!building.IsTownHall && (!building.HasColonyPos || ColonyGrace.IsLost(building.HallLostAt)))
                    continue;

                // A hut places the hall circle at the hall position it remembers.
                Vector3 center = building.IsTownHall ? building.transform.position : building.ColonyPos;
                // A hut reads the hall's radius from the colony level it holds.
                float radius = HallRules.PerksAt(building.IsTownHall ? building.Level : building.ColonyLevel).Radius;

                if (!byId.TryGetValue(id, out ColonyAreaInfo info))
                {
                    // The first building seen for a colony sets the hall circle, whatever its
                    // kind.
                    byId[id] = info = new ColonyAreaInfo { ColonyId = id, Hall = new AreaCircle(Ground(center), radius) };
                }
                else if (building.IsTownHall || (!info.HallLoaded && radius > info.Hall.Radius))
                {
                    info.Hall = new AreaCircle(Ground(center), radius);
                }

                // Once set, later huts can no longer replace the hall's own circle.
                if (building.IsTownHall) byId[id].HallLoaded = true;
            }

            foreach (WatchtowerModule tower in WatchtowerModule.All)
            {
                // A tower with no circle, or one whose colony has no hall circle gathered, adds
                // nothing.
                AreaCircle? circle = tower == null ? (AreaCircle?)null : tower.Circle;
                if (circle.HasValue && byId.TryGetValue(tower.Building.ColonyId, out ColonyAreaInfo info))
                    info.Towers.Add(circle.Value);
            }

            return byId.Values.ToList();
        }

        /// <summary>The colony whose circles this point lies in, if any.</summary>
        public static string ColonyAt(Vector3 at)
        {
            // Only ground position counts; height is dropped before choosing.
            return ColonyArea.ChooseColony(Ground(at), Current());
        }

        /// <summary>The circles one colony's border is made of: hall first, then watchtowers.</summary>
        public static List<AreaCircle> CirclesOf(string colonyId)
        {
            List<AreaCircle> circles = new List<AreaCircle>();
            ColonyAreaInfo info = Current().FirstOrDefault(c => c.ColonyId == colonyId);
            if (info == null) return circles;
            circles.Add(info.Hall);
            circles.AddRange(info.Towers);
            return circles;
        }

        /// <summary>
        /// The colony hall's position: the town hall's own while one is loaded;
        /// otherwise the position a hut remembers for it, unless the hall is lost.
        /// </summary>
        public static Vector3? HallPosition(string colonyId)
        {
            if (string.IsNullOrEmpty(colonyId)) return null;
            ColonyBuilding townHall = ColonyBuilding.FindTownHall(colonyId);
            if (townHall != null) return townHall.transform.position;
            // Falls back to the first hut with a remembered position still in grace; huts are not
            // checked to agree.
            ColonyBuilding hut = ColonyBuilding.All.FirstOrDefault(b =>
                b != null && b.IsValid && b.ColonyId == colonyId && b.HasColonyPos
                && !ColonyGrace.IsLost(b.HallLostAt));
            return hut == null ? (Vector3?)null : hut.ColonyPos;
        }

        /// <summary>
        /// The colony building for a point inside a colony: the town hall when
        /// it is loaded; otherwise the colony's nearest building.
        /// </summary>
        public static ColonyBuilding BuildingAt(Vector3 at)
        {
            string colony = ColonyAt(at);
            if (colony == null) return null;
            // With no hall loaded, the nearest building by ground distance stands in; null if the
            // colony has none loaded.
            return ColonyBuilding.FindTownHall(colony)
                ?? ColonyBuilding.All
                    .Where(b => b != null && b.IsValid && b.ColonyId == colony)
                    .OrderBy(b => Utils.DistanceXZ(b.transform.position, at))
                    .FirstOrDefault();
        }

        /// <summary>
        /// Drops the height so areas are tested on the ground plane, as x and z.
        /// </summary>
        public static GroundPoint Ground(Vector3 v)
        {
            return new GroundPoint(v.x, v.z);
        }
    }
}
