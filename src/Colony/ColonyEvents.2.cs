/*
 * Static hub for colony events: the internal Raise methods pass a building or citizen to every
 * handler subscribed to the matching public event. Each handler runs inside its own try/catch, so
 * a listener that throws is logged and the remaining listeners still run.
 */
using System;
using HarmonyLib;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    public static class ColonyEvents
    {
        public static event Action<ColonyBuilding> BuildingPlaced;

        public static event Action<ColonyBuilding> BuildingDestroyed;

        public static event Action<Citizen> CitizenSpawned;

        public static event Action<Citizen> CitizenHired;

        public static event Action<Citizen> CitizenFired;

        public static event Action<Citizen> CitizenDied;

        internal static void RaiseBuildingPlaced(ColonyBuilding b)
        {
            Raise(BuildingPlaced, b);
        }

        internal static void RaiseBuildingDestroyed(ColonyBuilding b)
        {
            Raise(BuildingDestroyed, b);
        }

        internal static void RaiseCitizenSpawned(Citizen c)
        {
            Raise(CitizenSpawned, c);
        }

        internal static void RaiseCitizenHired(Citizen c)
        {
            Raise(CitizenHired, c);
        }

        internal static void RaiseCitizenFired(Citizen c)
        {
            Raise(CitizenFired, c);
        }

        internal static void RaiseCitizenDied(Citizen c)
        {
            Raise(CitizenDied, c);
        }

        private static void Raise<T>(Action<T> handlers, T arg)
        {
            // With no subscribers the event field is null, so returning here avoids invoking a
            // null delegate.
            if (handlers == null)
            {
                return;
            }
            // GetInvocationList lets each subscriber be called on its own; invoking the multicast
            // delegate directly would stop at the first exception and skip later handlers.
            foreach (Action<T> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(arg);
                }
                catch (Exception ex)
                {
                    Log.Error($"Colony event listener failed: {ex}");
                }
            }
        }
    }
}
