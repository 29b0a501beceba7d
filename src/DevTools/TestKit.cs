/*
 * What the dev tests share for their set-up and clearing: removing an object for every computer,
 * waiting in quarter seconds until something comes true or the time runs out, and clearing the
 * trees, logs, bushes and rocks around a spot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>Helpers the dev tests share.</summary>
    internal static class TestKit
    {
        /// <summary>Removes an object for every computer, claiming its network object first if another computer owns it; one without a network object is destroyed here only.</summary>
        public static void Remove(GameObject go)
        {
            if (go == null) return;
            var view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || ZNetScene.instance == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            if (!view.IsOwner()) view.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Polls every quarter second until done is true or the seconds run out; running out is logged under the
        /// test's tag with what was waited for (and the spot, when one is given), and the test goes on either way.
        /// </summary>
        public static IEnumerator WaitUntil(Func<bool> done, float seconds, string what, string tag, Vector3? near = null)
        {
            for (float t = 0f; t < seconds; t += 0.25f)
            {
                if (done()) yield break;
                yield return new WaitForSeconds(0.25f);
            }
            if (done()) yield break;
            string where = near.HasValue ? $" at ({near.Value.x:0}, {near.Value.z:0})" : "";
            Log.Event($"{tag}: gave up waiting {seconds:0} s for {what}{where}");
        }

        /// <summary>Removes the trees, stumps, logs, bushes and rocks within a radius of a spot, but not keep; returns how many went.</summary>
        public static int ClearAround(Vector3 centre, float radius, GameObject keep = null)
        {
            var handled = new HashSet<GameObject>();
            int cleared = 0;
            foreach (var hit in Physics.OverlapSphere(centre, radius))
            {
                // Many colliders may share one object, found through the parent chain; each is
                // handled once.
                var view = hit != null ? hit.GetComponentInParent<ZNetView>() : null;
                if (view == null || !handled.Add(view.gameObject) || view.gameObject == keep) continue;
                var go = view.gameObject;
                bool wild = go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null
                    || go.GetComponent<Destructible>() != null || go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null;
                if (!wild) continue;
                Remove(go);
                cleared++;
            }
            return cleared;
        }
    }
}
