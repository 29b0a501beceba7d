// Stand-in for Jotunn.Managers.ZoneManager: tells the mods when the game's locations can be read.
using System;

namespace Jotunn.Managers
{
    public class ZoneManager
    {
        /// <summary>Raised once the world's zone system holds the game's locations.</summary>
        public static event Action OnVanillaLocationsAvailable;

        // ---- The host's part. ----

        /// <summary>The host raises this once the world's zone system is up.</summary>
        public static void RaiseVanillaLocationsAvailable() =>
            EventRaiser.Raise(OnVanillaLocationsAvailable, nameof(OnVanillaLocationsAvailable));
    }
}
