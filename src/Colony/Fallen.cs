/*
 * Records a settler's death on their colony's town hall when that hall is found and valid here;
 * otherwise the line is queued and logged, to be collected later for that colony id through
 * TakeWaiting.
 */
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    internal static class Fallen
    {
        /// <summary>
        /// One queue shared by all colonies, with lines added and taken by colony id.
        /// </summary>
        private static readonly FallenWaiting s_waiting = new FallenWaiting();

        public static void Record(string colonyId, FallenLine line)
        {
            if (string.IsNullOrEmpty(colonyId) || line == null)
            {
                return;
            }
            ColonyBuilding colonyBuilding = ColonyBuilding.FindTownHall(colonyId);
            TownHallModule townHallModule = (colonyBuilding != null && colonyBuilding.IsValid) ? colonyBuilding.GetComponent<TownHallModule>() : null;
            if (townHallModule != null)
            {
                townHallModule.RecordFallen(line);
                return;
            }
            s_waiting.Add(colonyId, line);
            Log.Info(line.Name + "'s death waits to be told to their camp (colony " + colonyId + "): it isn't loaded here");
        }

        public static global::System.Collections.Generic.IReadOnlyList<FallenLine> TakeWaiting(string colonyId)
        {
            return s_waiting.Take(colonyId);
        }
    }
}
