/*
 * Lets the colony's own code announce building and citizen lifecycle changes to outside listeners.
 * Each internal Raise method forwards its argument to one generic helper, which calls every
 * subscribed handler in turn and logs any exception it catches, so later handlers still run.
 */
using System;
using VikingColonies.Buildings;
using VikingColonies.Citizens;

namespace VikingColonies.Colony
{
    // Small public event surface for other mods to subscribe to.
    // Every handler is isolated; a throwing subscriber never breaks placement
    // or citizen flow.
    public static class ColonyEvents
    {
        /// <summary>
        /// The events are public so other mods can subscribe, but only the internal Raise methods
        /// below fire them.
        /// </summary>
        public static event Action<ColonyBuilding> BuildingPlaced;
        public static event Action<ColonyBuilding> BuildingDestroyed;
        public static event Action<Citizen> CitizenSpawned;
        public static event Action<Citizen> CitizenHired;
        public static event Action<Citizen> CitizenFired;
        public static event Action<Citizen> CitizenDied;

        internal static void RaiseBuildingPlaced(ColonyBuilding colonyBuilding) { Raise(BuildingPlaced, colonyBuilding); }
        internal static void RaiseBuildingDestroyed(ColonyBuilding colonyBuilding) { Raise(BuildingDestroyed, colonyBuilding); }
        internal static void RaiseCitizenSpawned(Citizen citizen) { Raise(CitizenSpawned, citizen); }
        internal static void RaiseCitizenHired(Citizen citizen) { Raise(CitizenHired, citizen); }
        internal static void RaiseCitizenFired(Citizen citizen) { Raise(CitizenFired, citizen); }
        internal static void RaiseCitizenDied(Citizen citizen) { Raise(CitizenDied, citizen); }

        private static void Raise<T>(Action<T> handlers, T arg)
        {
            // An event with no subscribers is null, so this returns early instead of throwing.
            if (handlers == null) { return; }
            // Calling each entry of the invocation list separately is what lets a failure be
            // caught per handler. Invoking the multicast delegate directly would stop at the first
            // throw.
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { ((Action<T>) handler)(arg); }
                catch (Exception e) { Log.Error($"Colony event listener failed: {e}"); }
            }
        }
    }
}
