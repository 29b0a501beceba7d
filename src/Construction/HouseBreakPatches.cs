/*
 * Reports to a construction site when one of the pieces it keeps is destroyed, using Harmony hooks
 * on WearNTear. A prefix and a finalizer around the remove RPC keep the piece's instance id in a
 * shared set for the length of that call. The Destroy prefix reads that mark to tell a removal by
 * hand from damage. HouseBreakRules.PutBack decides from the mark and from whether a keeper was
 * found; a refusal that has a keeper is only logged.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Watches 'WearNTear.Destroy()': a destroyed piece that belongs to a building site is
    /// reported to that site as broken, unless a player took it down by hand.
    /// </summary>
    internal static class HouseBreakPatches
    {
        /// <summary>
        /// The pieces a player is taking down by hand on this machine: marked around the delete
        /// RPC, so the mark covers the 'Destroy()' it runs.
        /// </summary>
        private static readonly HashSet<int> s_byHand = new HashSet<int>();

        /// <summary>Marks the piece for the duration of the delete RPC.</summary>
        [HarmonyPatch]
        private static class RemoveRpcHook
        {
            [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
            [HarmonyPrefix]
            private static void Mark(WearNTear __instance)
            {
                if (__instance != null) s_byHand.Add(__instance.GetInstanceID());
            }

            [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
            [HarmonyFinalizer]
            private static void Unmark(WearNTear __instance)
            {
                // A finalizer runs even when the RPC throws, so no mark is left behind to make a
                // later break look like a removal by hand.
                if (__instance != null) s_byHand.Remove(__instance.GetInstanceID());
            }
        }

        /// <summary>Reports broken pieces to the building site that keeps them.</summary>
        [HarmonyPatch]
        private static class DestroyHook
        {
            [HarmonyPatch(typeof(WearNTear), "Destroy")]
            [HarmonyPrefix]
            private static void Broke(WearNTear __instance, HitData hitData)
            {
                // Does no work while no construction site exists.
                if (__instance == null || ConstructionModule.All.Count == 0) return;

                // Any failure is logged and swallowed, so the exception never escapes the prefix
                // and the game's own Destroy still runs.
                try
                {
                    var piece = __instance.GetComponent<Piece>();
                    // Pieces that carry a ColonyBuilding themselves are never reported.
                    if (piece == null || piece.GetComponent<ColonyBuilding>() != null) return;

                    var store = HouseGather.KeeperOf(piece);
                    // A false result covers both a removal by hand and a piece with no keeper;
                    // only the first case is logged.
                    if (!HouseBreakRules.PutBack(s_byHand.Contains(__instance.GetInstanceID()), store != null))
                    {
                        if (store != null) Log.Info("vc_house: " + Utils.GetPrefabName(piece.gameObject) + " at " + At(piece) + " in " + store.Building.Id + " taken down by hand: it leaves the room's list");
                        return;
                    }

                    store.ReportBroken(piece, hitData);
                }
                catch (Exception exception)
                {
                    Log.Warn("vc_house: a broken piece's report failed (" + exception.GetType().Name + ": " + exception.Message + ")");
                }
            }
        }

        private static string At(Piece piece)
        {
            return string.Format("({0:0.0}, {1:0.0})", piece.transform.position.x, piece.transform.position.z);
        }
    }
}
