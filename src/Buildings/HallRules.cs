/*
 * Binds the hall-level rules in TownHallLevels to the colony config and to the live world. Every
 * query builds HallSettings again from the config, so a changed setting applies on the next call.
 * A colony's level comes from its town hall or from its buildings, and its perks, radius and
 * upgrade cost follow from that level. RadiusAt instead reads the current colony areas by
 * position.
 */
#nullable enable
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// The town hall's levels, as the game will meet them: the perks the
    /// tuning says a level brings, the level a colony is at, and what the
    /// next one costs. The rules themselves are Core's; this binds them to
    /// the config and to the world.
    /// </summary>
    internal static class HallRules
    {
        public static HallSettings Settings()
        {
            // The settings are read again on each call and are not cached; nothing here keeps them
            // between calls.
            return new HallSettings(
                enabled: ColonyConfig.HallLevels.Value,
                baseRadius: ColonyConfig.ColonyRadius.Value,
                radiusPerLevel: ColonyConfig.HallRadiusPerLevel.Value,
                settlersAtLevel1: ColonyConfig.SettlersAtLevel1.Value,
                settlersPerLevel: ColonyConfig.SettlersPerLevel.Value,
                maxSettlers: ColonyConfig.MaxSettlers.Value);
        }

        /// <summary>What a hall of this level is worth.</summary>
        public static HallPerks PerksAt(int level)
        {
            return TownHallLevels.Perks(level, Settings());
        }

        /// <summary>
        /// The level of a colony: that of its town hall when one stands,
        /// otherwise the best colony level any of its buildings holds, and
        /// one when there is none.
        /// </summary>
        public static int LevelOf(string? colonyId)
        {
            if (string.IsNullOrEmpty(colonyId))
                return 1;
            var hall = ColonyBuilding.FindTownHall(colonyId);
            // A standing hall decides the level, even when a building reports a higher colony
            // level.
            if (hall != null)
                return TownHallLevels.Clamp(hall.Level);
            // Starting at one makes a colony with no matching valid buildings level one. For
            // example, buildings at levels 2 and 3 give 3, before clamping.
            var best = 1;
            foreach (var b in ColonyBuilding.All)
                if (b != null && b.IsValid && b.ColonyId == colonyId)
                    best = System.Math.Max(best, b.ColonyLevel);
            return TownHallLevels.Clamp(best);
        }

        public static HallPerks PerksOf(string? colonyId)
        {
            return PerksAt(LevelOf(colonyId));
        }

        /// <summary>How far a colony's own line runs.</summary>
        public static float RadiusOf(string? colonyId)
        {
            return PerksOf(colonyId).Radius;
        }

        /// <summary>
        /// How far the colony whose hall stands at this place reaches, read
        /// from the current colony areas; a place no colony is centred at
        /// gets the first level's radius.
        /// </summary>
        public static float RadiusAt(Vector3 hallAt)
        {
            foreach (var area in ColonyAreas.Current())
            {
                var c = area.Hall.Centre;
                // Only X and Z are compared, each within 1 unit. A hall at (100.4, 5, 200.9)
                // matches a centre at (100, 201), and height never matters.
                if (System.Math.Abs(c.X - hallAt.x) < 1f && System.Math.Abs(c.Z - hallAt.z) < 1f)
                    return area.Hall.Radius;
            }
            return PerksAt(1).Radius;
        }

        /// <summary>The resources the next upgrade asks for, to the level given.</summary>
        public static List<KeyValuePair<string, int>> Cost(int level)
        {
            // Each level's cost is a config string, parsed here into item and amount pairs.
            return TownHallLevels.ParseCost(ColonyConfig.HallLevelCost(level));
        }
    }
}
