namespace VikingColonies.Core
{
    // Whether a site holds up building: while it is busy, or while it waits and is not building.
    public static class SitePrep
    {
        /// <summary>
        /// Busy always holds up building; waiting holds it up in every state but Building.
        /// </summary>
        public static bool HoldsUpBuilding(BuildState state, bool busy, bool waiting)
        {
            return busy || (waiting && state != BuildState.Building);
        }
    }
}
