/*
 * Invokes a networked RPC on an object's view, first claiming ownership when its ZDO has no owner.
 * Both entry points go through Send. Invoke hands a freshly claimed ownership back when the object
 * lies outside the active area, while ToSettler keeps it.
 */
using UnityEngine;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Sends an RPC to whoever owns the building's zone, claiming it when
    /// nobody does.
    /// </summary>
    internal static class OwnerSend
    {
        public static void Invoke(ZNetView nview, string rpc, params object[] args)
        {
            Send(nview, rpc, true, args);
        }

        /// <summary>
        /// Like Invoke, but an ownership claimed here is kept, even far away.
        /// </summary>
        public static void ToSettler(ZNetView nview, string rpc, params object[] args)
        {
            Send(nview, rpc, false, args);
        }

        private static void Send(ZNetView nview, string rpc, bool giveBackFar, object[] args)
        {
            if (nview == null || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();
            // Read before claiming, so only a claim made by this very call can be given back.
            bool unclaimed = !zdo.HasOwner();
            if (unclaimed) nview.ClaimOwnership();
            nview.InvokeRPC(rpc, args);
            // A zone that was free goes back once the call is made, when it
            // lies outside the active area.
            if (unclaimed && giveBackFar && nview.IsValid() && zdo.IsOwner()
                && ZNetScene.instance != null
                && ZNetScene.instance.OutsideActiveArea(nview.transform.position))
                zdo.SetOwner(0L);
        }
    }
}
