/*
 * Moves items from a player's inventory into a build site's chest, but only as much as the site
 * still lacks. ToChest first works out the remaining need, then subtracts what nearby builder
 * stores hold and what the site's builder is carrying (BuilderCarries). It then asks
 * HandOver.Amounts how much of the bag to give, capped by the chest's Keep list (KeepDeficit). If
 * the chest is free, the amounts are taken out of the bag into a CarryLoad and deposited; whatever
 * the chest refuses goes back into the bag or is dropped at the player's feet. Each outcome
 * returns a localized message, and only an actual gift is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Core;
using Object = UnityEngine.Object;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Put what the player is carrying straight into a build site's chest.
    /// </summary>
    internal static class HandOverFromBag
    {
        public static string ToChest(Player player, ConstructionModule site, StorageModule chest)
        {
            // Every missing piece of context gets the same "no order" reply, and so does a site
            // that is being taken down.
            if ((Object)player == null || (Object)site == null || !site.IsValid || (Object)site.Building == null || (Object)chest == null
                || site.IsTakingDown)
            {
                return L("$vc_handover_no_order");
            }

            var needs = site.RemainingNeeds();
            // The builder-store contents and the builder's own load are combined by
            // HandOver.Available, so items already on their way are not asked of the player.
            var carried = HandOver.Available(BuilderTools.StoresForBuilders(site.Building.ColonyId, site.transform.position, site.Building),
                BuilderCarries(site));

            // An empty shortfall means stores and carried loads already cover every remaining
            // need.
            if (NeedsTally.Shortfall(needs, carried).Count == 0)
            {
                return L("$vc_handover_nothing_needed");
            }

            var bag = player.GetInventory();
            // KeepDeficit returns null for a builder hut's chest or a chest without a Keep list;
            // otherwise it returns per-item gaps to the Keep amounts.
            var give = HandOver.Amounts(needs, carried, InBag(bag), null, KeepDeficit(chest, needs.Keys));

            if (give.Count == 0)
            {
                return L("$vc_handover_none_in_bag");
            }

            // A chest a settler is walking to would take these too, and this giver goes back empty.
            if (chest.Claim() != StorageClaim.Free)
            {
                return L("$vc_handover_busy");
            }

            var load = new CarryLoad();
            foreach (var kv in give)
            {
                // TakeFromBag can return less than asked when a removal fails, so the load records
                // the count actually taken.
                load.Add(kv.Key, TakeFromBag(bag, kv.Key, kv.Value));
            }

            // This snapshots the counts before depositing. Afterwards, whatever is still in the
            // load is treated as refused. Example: 10 wood taken, 4 left in the load, so given
            // becomes 6 and 4 go back.
            var given = load.ItemNames.ToDictionary(item => item, item => load.Count(item));
            chest.TryDeposit(load);
            foreach (var item in load.ItemNames)
            {
                given[item] -= load.Count(item);
                PutBack(bag, item, load.Count(item), player.transform.position); // whatever the chest couldn't take (full)
            }

            // What the chest couldn't take isn't a gift: don't say so.
            foreach (var item in given.Where(m => m.Value <= 0).Select(m => m.Key).ToList())
            {
                given.Remove(item);
            }
            // Empty here means the chest accepted none of what was taken.
            if (given.Count == 0)
            {
                return L("$vc_handover_full");
            }

            Log.Info(player.GetPlayerName() + " handed over " + string.Join(", ", given.Select(m => m.Value + " " + m.Key))
                + " for " + site.Building.TypeId + " " + site.Building.Id);
            // DescribeItems yields the items' shared-name tokens, so its result is localized again
            // before being inserted.
            return string.Format(L("$vc_handover_done"), L(PiecePlacer.DescribeItems(given)));
        }

        /// <summary>What this building's builders already carry toward this hut, for the count that says what's still needed.</summary>
        internal static Dictionary<string, int> BuilderCarries(ConstructionModule site)
        {
            // Returns null when there is no order, the order's claim is not live at Now(), or the
            // builder can't be found; in each case no builder load is counted.
            var order = (Object)site != null ? site.Order : null;
            if (order == null || !order.HasLiveClaim(ConstructionModule.Now())) return null;
            var builder = Citizen.All.FirstOrDefault(c => (Object)c != null && c.Id == order.Builder);
            if ((Object)builder == null) return null;
            // The instance that owns the citizen reads its live load; any other instance rebuilds
            // the load from the serialized record.
            var load = builder.IsOwner ? builder.Carry : CarryLoad.Deserialize(builder.Record.Carry);
            return load.ItemNames.ToDictionary(item => item, item => load.Count(item));
        }

        /// <summary>Only when the building has a Keep list; otherwise "to spare" would drain the building.</summary>
        private static Dictionary<string, int> KeepDeficit(StorageModule chest, IEnumerable<string> items)
        {
            // A builder's hut doesn't keep a Keep list (brought stuff is spent, not kept), and its chest isn't a store.
            var hut = chest.GetComponent<ColonyBuilding>();
            if ((Object)hut != null && hut.TypeId == "builder_hut") return null;

            var keep = chest.Keep;
            if (keep == null) return null;

            var have = chest.Contents();
            var deficit = new Dictionary<string, int>();
            foreach (var item in items)
            {
                int here;
                // Example: Keep 20 stone with 12 in the chest gives a deficit of 8; with 25 in the
                // chest, stone gets no entry at all.
                int d = keep.Kept(item) - (have.TryGetValue(item, out here) ? here : 0);
                if (d > 0) deficit[item] = d;
            }
            return deficit;
        }

        /// <summary>What a player is carrying and not wearing, stacked by prefab.</summary>
        private static Dictionary<string, int> InBag(Inventory bag)
        {
            var carried = new Dictionary<string, int>();
            foreach (var item in bag.GetAllItems())
            {
                // Items without a drop prefab and equipped items are skipped, so worn gear is
                // never counted or handed over.
                if ((Object)item.m_dropPrefab == (Object)null || item.m_equipped) continue;
                string prefab = item.m_dropPrefab.name;
                // Stacks of the same prefab are summed, e.g. 50 + 30 wood gives 80.
                carried[prefab] = (carried.TryGetValue(prefab, out int c) ? c : 0) + item.m_stack;
            }
            return carried;
        }

        private static int TakeFromBag(Inventory bag, string prefab, int amount)
        {
            int taken = 0;
            // The matching items are copied with ToList first because RemoveItem changes the
            // inventory during the loop.
            foreach (var item in bag.GetAllItems().Where(i => (Object)i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && !i.m_equipped).ToList())
            {
                if (taken >= amount) break;
                // Example: with 70 wanted and stacks of 50 and 30, it takes 50 and then 20.
                int take = Math.Min(item.m_stack, amount - taken);
                if (bag.RemoveItem(item, take))
                {
                    taken += take;
                }
            }
            return taken;
        }

        private static void PutBack(Inventory bag, string prefab, int amount, Vector3 at)
        {
            var resource = (Object)ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = (Object)resource != null ? resource.GetComponent<ItemDrop>() : null;
            if ((Object)drop == null) return;

            // stacking isn't guaranteed: count what goes in
            string token = drop.m_itemData.m_shared.m_name;
            // The bag is measured by shared-name count before and after each AddItem. The loop
            // stops once nothing more fits or after 100 tries.
            for (int tries = 0; amount > 0 && tries < 100; tries++)
            {
                int before = bag.CountItems(token);
                bag.AddItem(resource, amount);
                int added = bag.CountItems(token) - before;
                if (added <= 0) break;
                amount -= added;
            }
            // Whatever didn't fit is dropped one unit above the given position.
            if (amount > 0) ItemDrop.DropItem(drop.m_itemData.Clone(), amount, at + Vector3.up, Quaternion.identity);
        }

        private static string L(string token) => Localization.instance.Localize(token);
    }
}
