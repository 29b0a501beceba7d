/*
 * The rule for a colony building's chest under attack: only a player's hits count on it, and a
 * monster does not pick it as the building to go for.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// Which hits a colony building (its chest) takes, and whether a monster may aim at one.
    /// </summary>
    public static class ColonyChestHits
    {
        /// <summary>Only a player's hits count on a colony building.</summary>
        public static bool Counts(bool attackerIsPlayer) => attackerIsPlayer;

        /// <summary>A monster may aim at a building that is not a colony's.</summary>
        public static bool MonsterAims(bool colonyBuilding) => !colonyBuilding;
    }
}
