/*
 * Clears a cooking station's overcook flag only for the length of each UpdateCooking call, and
 * only while Holds says the hall's cook has the food. The prefix saves the flag and asks Holds,
 * and the finalizer restores the flag. Holds also has the station's owner publish the hold and the
 * hall's position in the ZDO. Peers fall back on those values while no hall is resolved for the
 * station.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// Keeps finished food from burning on a cooking station while its Mead Hall's cook
    /// holds it, by switching off overcooking for the duration of the station's update.
    ///
    /// The owner mirrors the hold and the hall's position into the station's ZDO, so a
    /// station whose hall has not been resolved yet can fall back on that shared state.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
    internal static class CookingPatches
    {
        /// <summary>
        /// Reads the station's private network view, which carries the shared ZDO.
        /// </summary>
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> s_view =
            AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");

        /// <summary>
        /// When each hall-less station was first seen, so the wait for its hall can time
        /// out. Removed per station when its hall resolves.
        /// </summary>
        private static readonly Dictionary<CookingStation, float> s_firstSeen = new Dictionary<CookingStation, float>();

        private static void Prefix(CookingStation __instance, out bool __state)
        {
            __state = __instance.m_canOvercookItems;
            // Holds runs only when overcooking was already on, so a station set not to overcook is
            // left untouched.
            if (__state && Holds(__instance)) __instance.m_canOvercookItems = false;
        }

        /// <summary>
        /// As a Harmony finalizer this runs even when UpdateCooking throws, so the saved flag is
        /// always put back.
        /// </summary>
        private static void Finalizer(CookingStation __instance, bool __state) =>
            __instance.m_canOvercookItems = __state;

        internal static bool Holds(CookingStation station)
        {
            var view = s_view.Invoke(station);
            // Without a valid view there is no shared state, so the food is not held.
            if (view == null || !view.IsValid()) return false;
            var zdo = view.GetZDO();

            var hall = MeadHallModule.Of(station);
            if (hall != null)
            {
                var holds = CookRules.HoldsDone(true, hall.HasCook);

                if (view.IsOwner())
                {
                    // Stored in the ZDO so every peer sees the owner's state; only written
                    // when it changes, since every write syncs to every peer.
                    if (zdo.GetBool("vc_cook_holds", false) != holds) zdo.Set("vc_cook_holds", holds);
                    var position = hall.transform.position;
                    // The hall position is rewritten only when it has moved more than 0.1 m, which
                    // keeps syncs rare.
                    if ((zdo.GetVec3("vc_cook_hall", Vector3.zero) - position).sqrMagnitude > 0.01f)
                        zdo.Set("vc_cook_hall", position);
                }

                // A resolved hall ends any wait already started for this station.
                s_firstSeen.Remove(station);
                return holds;
            }

            // No hall resolved for this station: wait for the recorded hall's zone to load
            // and fall back on the shared hold in the meantime.
            if (!s_firstSeen.TryGetValue(station, out var firstSeen))
            {
                // Past 64 entries, destroyed stations are dropped before a new one is added, since
                // Unity compares them equal to null.
                if (s_firstSeen.Count > 64)
                {
                    foreach (var gone in s_firstSeen.Keys.Where(s => s == null).ToList()) s_firstSeen.Remove(gone);
                }
                firstSeen = Time.time;
            }
            var target = zdo.GetVec3("vc_cook_hall", Vector3.zero);
            // A zero position means no hall was recorded. It counts as loaded, as does a missing
            // zone system.
            var loaded = target == Vector3.zero || ZoneSystem.instance == null ||
                ZoneSystem.instance.IsZoneLoaded(target);
            s_firstSeen[station] = firstSeen = CookRules.HallWaitFrom(firstSeen, loaded, Time.time);
            return CookRules.HoldsWithoutHall(zdo.GetBool("vc_cook_holds", false), Time.time - firstSeen);
        }
    }
}
