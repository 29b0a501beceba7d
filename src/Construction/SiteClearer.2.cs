using System;
using UnityEngine;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Removes things standing on a building site: by hand, by chopping, or by hitting a rock.
    /// </summary>
    internal static class SiteClearer
    {
        /// <summary>
        /// Removes a thing by hand: a pickable is picked first, then whatever is left is destroyed.
        /// </summary>
        public static void ClearByHand(SiteThing thing, Humanoid by)
        {
            var root = thing.Root;
            if (root == null) return;

            // claim ownership so this peer may remove it
            var sync = root.GetComponent<ZNetView>();
            // Ownership is claimed first so this peer may remove the object.
            if (sync != null && sync.IsValid() && !sync.IsOwner()) sync.ClaimOwnership();

            var pick = root.GetComponent<Pickable>();
            if (pick != null && pick.CanBePicked())
                try
                {
                    pick.Interact(by, false, false);
                }
                catch (Exception e)
                {
                    Log.Warn($"Picking {Utils.GetPrefabName(root)} failed ({e.Message}); it is removed instead.");
                }

            // if it is still there, its destructible is destroyed, or failing that the object itself
            if (root == null || (sync != null && !sync.IsValid())) return;
            var wear = root.GetComponent<Destructible>();
            // A destructible is destroyed through itself; otherwise the object is removed over the
            // network.
            if (wear != null) wear.Destroy(null);
            else ZNetScene.instance.Destroy(root);
        }

        /// <summary>
        /// Hits a tree with an axe's chop damage and tool tier, one metre above its base, in the
        /// given fall direction or, failing one, away from the hitter.
        /// </summary>
        public static void Chop(SiteThing thing, ItemDrop.ItemData axe, Humanoid by, Vector3 fallDir)
        {
            var t = thing.Root != null ? thing.Root.GetComponent<IDestructible>() : null;
            if (t == null || axe == null) return;
            var point = thing.Root.transform.position;
            t.Damage(new HitData
            {
                m_damage = { m_chop = axe.m_shared.m_damages.m_chop },
                m_toolTier = (short)axe.m_shared.m_toolTier,
                m_point = point + Vector3.up,
                m_dir = fallDir != Vector3.zero ? fallDir : (point - by.transform.position).normalized,
                m_attacker = by.GetZDOID(),
            });
        }

        /// <summary>
        /// Hits a rock with a pickaxe's pickaxe damage and tool tier, at the thing's position and
        /// on its collider, away from the hitter.
        /// </summary>
        public static void HitRock(SiteThing thing, ItemDrop.ItemData pickaxe, Humanoid by)
        {
            var d = thing.Root != null ? thing.Root.GetComponent<IDestructible>() : null;
            if (d == null || pickaxe == null) return;
            var point = thing.Position;
            d.Damage(new HitData
            {
                m_damage = { m_pickaxe = pickaxe.m_shared.m_damages.m_pickaxe },
                m_toolTier = (short)pickaxe.m_shared.m_toolTier,
                m_point = point,
                m_dir = (point - by.transform.position).normalized,
                m_hitCollider = thing.Area,
                m_attacker = by.GetZDOID(),
            });
        }
    }
}
