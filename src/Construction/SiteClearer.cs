/*
 * Removes or damages one site object for a worker. ClearByHand picks what can be picked and then
 * removes whatever is left. Chop and HitRock each deliver a single hit built from the tool's own
 * damage and tier, so one call is one blow.
 */
using UnityEngine;

namespace VikingColonies.Construction
{
    // Getting rid of one thing at a time, by hand.
    internal static class SiteClearer
    {
        // Picked if it can be picked, then removed: destroyed as a destructible where it is
        // one, otherwise taken out of the scene.
        public static void ClearByHand(SiteThing thing, Humanoid by)
        {
            GameObject root = thing.Root;
            if (root == null) return;
            ZNetView view = root.GetComponent<ZNetView>();
            // Ownership is claimed only when another peer holds it, so the pick and removal below
            // run as owner.
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
            Pickable pick = root.GetComponent<Pickable>();
            if (pick != null && pick.CanBePicked())
            {
                // A pick that throws is logged and the object is removed anyway.
                try { pick.Interact(by, false, false); }
                catch (System.Exception e)
                {
                    Log.Warn("Picking " + Utils.GetPrefabName(root) + " failed (" + e.Message + "); it is removed instead.");
                }
            }
            // Picking may already have removed it.
            if (root == null || view != null && !view.IsValid()) return;
            Destructible destructible = root.GetComponent<Destructible>();
            // Destroy(null) passes no hit, and objects that are not destructible are removed
            // through ZNetScene.
            if (destructible != null) destructible.Destroy(null);
            else ZNetScene.instance.Destroy(root);
        }

        // One chop at the thing with the axe's chop damage and tool tier, falling the given
        // way or away from the worker.
        public static void Chop(SiteThing thing, ItemDrop.ItemData axe, Humanoid by, Vector3 fallDir)
        {
            IDestructible toChop = thing.Root != null ? thing.Root.GetComponent<IDestructible>() : null;
            if (toChop == null || axe == null) return;
            Vector3 at = thing.Root.transform.position;
            HitData hit = new HitData();
            // Only the axe's chop damage is copied into the hit.
            hit.m_damage.m_chop = axe.GetDamage().m_chop;
            hit.m_toolTier = (short)axe.m_shared.m_toolTier;
            hit.m_point = at + Vector3.up;
            // The hit lands one metre above the root. With no fall direction given, it points from
            // the worker towards the thing.
            hit.m_dir = fallDir != Vector3.zero ? fallDir : (at - by.transform.position).normalized;
            hit.m_attacker = by.GetZDOID();
            toChop.Damage(hit);
        }

        // One blow at a rock with the pickaxe's pickaxe damage and tool tier.
        public static void HitRock(SiteThing thing, ItemDrop.ItemData pickaxe, Humanoid by)
        {
            IDestructible toHit = thing.Root != null ? thing.Root.GetComponent<IDestructible>() : null;
            if (toHit == null || pickaxe == null) return;
            Vector3 at = thing.Position;
            HitData hit = new HitData();
            // Only the pickaxe's pickaxe damage is copied. The hit lands at the thing's position
            // and names its Area collider.
            hit.m_damage.m_pickaxe = pickaxe.GetDamage().m_pickaxe;
            hit.m_toolTier = (short)pickaxe.m_shared.m_toolTier;
            hit.m_point = at;
            hit.m_dir = (at - by.transform.position).normalized;
            hit.m_hitCollider = thing.Area;
            hit.m_attacker = by.GetZDOID();
            toHit.Damage(hit);
        }
    }
}
