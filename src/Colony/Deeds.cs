/*
 * Adds an amount to a named deed tally on a colony's town hall, doing nothing for an empty colony
 * id, an amount below one, or a hall that is missing, invalid or lacks a TownHallModule.
 */
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    internal static class Deeds
    {
        public static void Count(string colonyId, string kind, int amount = 1)
        {
            if (string.IsNullOrEmpty(colonyId) || amount < 1)
            {
                return;
            }
            ColonyBuilding colonyBuilding = ColonyBuilding.FindTownHall(colonyId);
            TownHallModule townHallModule = (colonyBuilding != null && colonyBuilding.IsValid) ? colonyBuilding.GetComponent<TownHallModule>() : null;
            if (!(townHallModule == null))
            {
                townHallModule.CountDeed(kind, amount);
            }
        }
    }
}
