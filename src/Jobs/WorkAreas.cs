/*
 * Maps a building type id to its working radius in two forms. Base gives the configured radius
 * before any building exists. Of gives a placed building's radius, taken from the job classes for
 * the huts and from GuardLevels for the watchtower. Both return null for every other type, so
 * callers must treat a missing value as no working area. Both methods must keep the same list of
 * type ids.
 */
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// The single definition of a colony building's working radius: lumberjack and forager huts
    /// and the watchtower have one, every other kind has none.
    /// </summary>
    internal static class WorkAreas
    {
        /// <summary>The configured base working radius of a building kind, or none for a kind with no working reach.</summary>
        public static float? Base(string typeId)
        {
            if (typeId == "lumberjack_hut")
            {
                return ColonyConfig.WorkRadius.Value;
            }
            if (typeId == "forager_hut")
            {
                return ColonyConfig.ForagerWorkRadius.Value;
            }
            if (typeId == "watchtower")
            {
                // Base uses the watchtower's level 1 radius, while Of uses the tower's current
                // work level.
                return GuardLevels.Radius(1);
            }
            return null;
        }

        /// <summary>The working radius of a placed workplace, or none for a kind with no working reach.</summary>
        public static float? Of(ColonyBuilding hut)
        {
            // A null hut gives null, the same answer as a type with no working reach.
            if (hut == null)
            {
                return null;
            }
            if (hut.TypeId == "lumberjack_hut")
            {
                return LumberjackJob.WorkRadiusOf(hut);
            }
            if (hut.TypeId == "forager_hut")
            {
                return ForagerJob.WorkRadiusOf(hut);
            }
            if (hut.TypeId == "watchtower")
            {
                return GuardLevels.Radius(hut.WorkLevel);
            }
            return null;
        }
    }
}
