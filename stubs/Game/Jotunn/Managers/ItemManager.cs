// Stand-in for Jotunn.Managers.ItemManager: tells the mods when the game's items are registered.
using System;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        /// <summary>Raised once the game's item database holds the vanilla and the added items.</summary>
        public static event Action OnItemsRegistered;

        // ---- The host's part. ----

        /// <summary>The host raises this once the game's item database is up.</summary>
        public static void RaiseItemsRegistered() => EventRaiser.Raise(OnItemsRegistered, nameof(OnItemsRegistered));
    }
}
