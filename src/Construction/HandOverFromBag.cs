/*
 * Moves building materials from a player's inventory into a chest for a construction site. The
 * site's remaining shortfall is first reduced by what colony stores and the current builder
 * already carry. Each item is then limited by what the bag holds and, for a chest with a keep
 * list, by what that list still lacks. Items leave the bag only after the chest is claimed. The
 * chest's deposit leaves behind what it refuses, and that remainder goes back to the bag or onto
 * the ground. Each outcome returns a localised message for the player.
 */
using System.Collections.Generic;
using System.Linq;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Puts what the player carries and a building site still needs into a chest.
    /// </summary>
    internal static class HandOverFromBag
    {
        /// <summary>
        /// Hands the bag over to 'chest': what the site still needs and is not yet available to
        /// its builders is taken from the inventory and deposited there. Returns what was said
        /// to the player; what the chest does not take goes back to the bag.
        /// </summary>
        public static string ToChest(Player player, ConstructionModule site, StorageModule chest)
        {
            var storage = site != null ? site.Building : null;
            // Any missing argument, an invalid site, or a site being taken down all give the same
            // message.
            if (player == null || site == null || !site.IsValid || storage == null || chest == null || site.IsTakingDown)
                return L("$vc_handover_no_order");

            var shortfall = site.RemainingNeeds();
            var carried = HandOver.Available(BuilderTools.StoresForBuilders(storage.ColonyId, site.transform.position, storage), BuilderCarries(site));
            // Nothing is short once stores and the builder's carry are counted, so the bag is
            // never touched.
            if (NeedsTally.Shortfall(shortfall, carried).Count == 0)
                return L("$vc_handover_nothing_needed");

            var bag = player.GetInventory();
            // An empty result means the bag holds none of what is still short, within the
            // keep-list limit.
            var amounts = HandOver.Amounts(shortfall, carried, InBag(bag), null, KeepDeficit(chest, shortfall.Keys));
            if (amounts.Count == 0)
                return L("$vc_handover_none_in_bag");

            // Nothing has left the bag when this refuses.
            if (chest.Claim() != StorageModule.Access.Ready)
                return L("$vc_handover_busy");

            // The hand records the counts actually taken, which can be lower than asked when
            // RemoveItem fails.
            var hand = new CarryLoad();
            foreach (var pair in amounts)
            {
                hand.Add(pair.Key, TakeFromBag(bag, pair.Key, pair.Value));
            }

            // What the chest does not keep goes back to the bag, or to the player's feet.
            var remaining = hand.ItemNames.ToDictionary(item => item, item => hand.Count(item));
            chest.TryDeposit(hand);
            foreach (var item in hand.ItemNames)
            {
                remaining[item] -= hand.Count(item);
                PutBack(bag, item, hand.Count(item), player.transform.position);
            }
            // Items the chest took none of are dropped from the report; ToList copies the keys
            // because remaining changes inside the loop.
            foreach (var gone in remaining.Where(m => m.Value <= 0).Select(m => m.Key).ToList())
            {
                remaining.Remove(gone);
            }
            // The chest accepted nothing, so everything has gone back and the player is told the
            // chest is full.
            if (remaining.Count == 0)
                return L("$vc_handover_full");

            Log.Info($"{player.GetPlayerName()} handed over {string.Join(", ", remaining.Select(m => $"{m.Value.ToString()} {m.Key}"))} for {storage.TypeId} {storage.Id}");
            return Words.Format("$vc_handover_done", L(PiecePlacer.DescribeItems(remaining)));
        }

        /// <summary>
        /// What the order's current builder carries: his own carry while this machine owns him,
        /// the record's otherwise. Null when the order has no live claim or the builder is not found.
        /// </summary>
        internal static Dictionary<string, int> BuilderCarries(ConstructionModule site)
        {
            var order = site != null ? site.Order : null;
            // Without a claim that is live at the current time, no builder's carry counts.
            if (order == null || !order.HasLiveClaim(ConstructionModule.Now())) return null;

            var builder = Citizen.All.FirstOrDefault(c => c != null && c.Id == order.Builder);
            if (builder == null) return null;

            // The live Carry is read only when this machine owns the citizen; otherwise the
            // record's serialized carry is decoded.
            var load = builder.IsOwner ? builder.Carry : CarryLoad.Deserialize(builder.Record.Carry);
            return load.ItemNames.ToDictionary(item => item, load.Count);
        }

        /// <summary>
        /// What the chest's keep list still lacks of the given items, after what already lies in
        /// it. Null for a builder hut or a chest without a keep list.
        /// </summary>
        private static Dictionary<string, int> KeepDeficit(StorageModule chest, IEnumerable<string> items)
        {
            var store = chest.GetComponent<ColonyBuilding>();
            // A builder hut gets no keep-list limit.
            if (store != null && store.TypeId == "builder_hut") return null;

            var keep = chest.Keep;
            if (keep == null) return null;
            var has = chest.Contents();
            var deficit = new Dictionary<string, int>();
            foreach (var item in items)
            {
                // For example, keep 20 with 12 already in the chest gives 8; an item at or above
                // its keep amount gets no entry.
                var want = keep.Kept(item) - (has.TryGetValue(item, out var n) ? n : 0);
                if (want > 0) deficit[item] = want;
            }
            return deficit;
        }

        /// <summary>
        /// What the bag carries, by prefab — never equipped stacks, never what has no prefab.
        /// </summary>
        private static Dictionary<string, int> InBag(Inventory bag)
        {
            var have = new Dictionary<string, int>();
            foreach (var stack in bag.GetAllItems())
            {
                // Equipped stacks are skipped so that worn gear is never handed over; stacks are
                // summed by drop-prefab name.
                if (stack.m_dropPrefab == null || stack.m_equipped) continue;
                var item = stack.m_dropPrefab.name;
                have[item] = (have.TryGetValue(item, out var n) ? n : 0) + stack.m_stack;
            }
            return have;
        }

        /// <summary>Takes up to 'amount' of a prefab out of the bag, stack by stack.</summary>
        private static int TakeFromBag(Inventory bag, string prefab, int amount)
        {
            var took = 0;
            // ToList takes a snapshot because RemoveItem changes the inventory during the loop;
            // only removals that RemoveItem reports are counted.
            foreach (var stack in bag.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && !i.m_equipped).ToList())
            {
                if (took >= amount) break;
                var n = System.Math.Min(stack.m_stack, amount - took);
                if (bag.RemoveItem(stack, n)) took += n;
            }
            return took;
        }

        /// <summary>
        /// Gives 'amount' of a prefab back to the bag where it fits and drops anything left at
        /// the player's feet.
        /// </summary>
        private static void PutBack(Inventory bag, string prefab, int amount, UnityEngine.Vector3 at)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return;

            var name = drop.m_itemData.m_shared.m_name;
            // AddItem may place fewer than asked, so the change in count by shared name measures
            // what fit. The loop stops when nothing fits or after 100 tries.
            for (var attempt = 0; amount > 0 && attempt < 100; attempt++)
            {
                var before = bag.CountItems(name);
                bag.AddItem(go, amount);
                var got = bag.CountItems(name) - before;
                if (got <= 0) break;
                amount -= got;
            }
            // The rest is dropped one metre above the spot as a single cloned stack of 'amount'.
            if (amount > 0)
                ItemDrop.DropItem(drop.m_itemData.Clone(), amount, at + UnityEngine.Vector3.up, UnityEngine.Quaternion.identity);
        }

        /// <summary>A localisation token, resolved now.</summary>
        private static string L(string token)
        {
            return Localization.instance.Localize(token);
        }
    }
}
