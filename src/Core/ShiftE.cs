namespace VikingColonies.Core
{
    /// <summary>
    /// Whether alt with E opens a building's window: not on a held key, only for the local player
    /// looking at a building that is also the nearest one, and not mid-attack or mid-dodge.
    /// </summary>
    public static class ShiftE
    {
        /// <summary>
        /// Every condition must hold; a held key never opens a window, even with everything else
        /// true.
        /// </summary>
        public static bool OpensWindow(bool alt, bool hold, bool localPlayer,
            bool onBuilding, bool nearestIsBuilding, bool attacking, bool dodging) =>
            alt && !hold && localPlayer && onBuilding && nearestIsBuilding && !attacking && !dodging;
    }
}
