using System.Collections.Generic;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Buildings;

/// <summary>
/// The Town Hall's rules as this client reads them: its settings, the level of each
/// colony, and its cost.
/// </summary>
internal static class HallRules
{
    /// <summary>The hall's settings, read from config.</summary>
    public static HallSettings Settings() => new HallSettings(
        ColonyConfig.HallLevels.Value,
        ColonyConfig.ColonyRadius.Value,
        ColonyConfig.HallRadiusPerLevel.Value,
        ColonyConfig.SettlersAtLevel1.Value,
        ColonyConfig.SettlersPerLevel.Value,
        ColonyConfig.MaxSettlers.Value);

    /// <summary>What a colony at this level has unlocked.</summary>
    public static HallPerks PerksAt(int level) => TownHallLevels.Perks(level, Settings());

    /// <summary>The level of a colony, read from its Town Hall.</summary>
    public static int LevelOf(string colonyId)
    {
        // With no colony, the level falls back to 1.
        if (string.IsNullOrEmpty(colonyId))
        {
            return 1;
        }

        var hall = ColonyBuilding.FindTownHall(colonyId);
        if (hall != null)
        {
            // The hall's own upgrade level wins; the colony level stamped on structures is used
            // only when no hall is loaded.
            return TownHallLevels.Clamp(hall.Level);
        }

        // A colony whose hall was lost is still tracked by its huts: the strongest hut
        // remembers the level, so a wrecked hall does not give upgrades away.
        int level = 1;
        // Without a hall, the highest level stamped on any valid loaded structure is used; with
        // nothing loaded the result is 1.
        foreach (var b in ColonyBuilding.All)
        {
            if (b != null && b.IsValid && b.ColonyId == colonyId)
            {
                level = System.Math.Max(level, b.ColonyLevel);
            }
        }
        return TownHallLevels.Clamp(level);
    }

    /// <summary>What a colony has unlocked, read from its Town Hall.</summary>
    public static HallPerks PerksOf(string colonyId) => PerksAt(LevelOf(colonyId));

    /// <summary>The wander radius and minimap footprint of a colony.</summary>
    public static float RadiusOf(string colonyId) => PerksOf(colonyId).Radius;

    /// <summary>The footprint of the colony whose hall stands at this point, from the cached colony
    /// areas — the hall a citizen wanders around and builds its huts within, at the level the scan
    /// resolved for it. A hall the scan has not reached yet falls back to the base footprint.</summary>
    public static float RadiusAt(UnityEngine.Vector3 hallAt)
    {
        // Matched by X and Z within one unit, so a hall standing at a different height still
        // matches.
        foreach (var area in ColonyAreas.Current())
        {
            if (System.Math.Abs(area.Hall.Centre.X - hallAt.x) < 1f
                && System.Math.Abs(area.Hall.Centre.Z - hallAt.z) < 1f)
            {
                return area.Hall.Radius;
            }
        }
        // The level 1 footprint is used until the scan has covered this hall.
        return PerksAt(1).Radius;
    }

    /// <summary>The materials to upgrade to this level from the one below, from config.</summary>
    public static List<KeyValuePair<string, int>> Cost(int level) =>
        TownHallLevels.ParseCost(ColonyConfig.HallLevelCost(level));
}
