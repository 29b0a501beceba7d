/*
 * Gives work radii for three building types and returns null for any other type.
 */
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    internal static class WorkAreas
    {
        /// <summary>
        /// Radius for a type id before any building exists: config values for lumberjack and
        /// forager huts, and the level-1 guard radius for a watchtower.
        /// </summary>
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
                return GuardLevels.Radius(1);
            }

            return null;
        }

        /// <summary>
        /// Radius of an actual building, taken from its job or, for a watchtower, from its current
        /// level; null when there is no hut.
        /// </summary>
        public static float? Of(ColonyBuilding hut)
        {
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
                return GuardLevels.Radius(hut.Level);
            }

            return null;
        }
    }
}
