/*
 * Builds the tick rows for a stock building and turns each tick into a stock entry request. Rows
 * collects item keys from the current list, the stores of buildings in the same colony, the local
 * player's inventory, and every key shown since the window opened. It keeps only carried items,
 * puts the food row first and sorts the rest by display name. _shown is cleared in Opened and only
 * grows afterwards, so rows stay put while the window is open. SetTicked sends each click to Tick,
 * which requests a full stack, or 0 to remove the entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    /// <summary>
    /// The stock building's add-an-item list: one row per item, checked or not, ticking one on and
    /// off without leaving it.
    ///
    /// The rows are the food entry, then every carried item already on the list, in the stores of
    /// the colony's buildings, or in the local player's inventory, plus what it showed before since
    /// this opened, so a row does not vanish under the cursor while its tick is being clicked.
    /// </summary>
    internal sealed class StockAddWindow : TickListWindow
    {
        /// <summary>
        /// Every key shown since Opened; it never shrinks until the window opens again.
        /// </summary>
        private readonly HashSet<string> _shown = new HashSet<string>();

        protected override string Title => "$vc_stock_add_title";
        protected override float Width => 480f;

        protected override string HintToken => "$vc_stock_add_hint";
        protected override float HintHeight => 56f;

        protected override string HeadingToken => "$vc_tick_items";
        protected override string ColumnToken => "$vc_col_item";

        protected override string Subtitle()
        {
            // Empty when there is no building or type.
            if (Building == null || Building.Type == null) { return ""; }
            return L("$vc_tab_stock") + "  ·  " + L(Building.Type.NameToken);
        }

        protected override void Opened()
        {
            base.Opened();
            _shown.Clear();
        }

        protected override List<TickRow> Rows()
        {
            var building = Building;
            var stock = building != null ? building.Stock : null;
            // No stock module means no rows.
            if (stock == null) { return new List<TickRow>(); }

            bool mayManage = ColonyPermissions.LocalMayManage(building);
            var list = stock.List;
            // Each row passes this flag to TickUsable along with its tick and the manage
            // permission.
            bool full = list.Entries.Count >= stock.MaxEntries;

            // The food entry is left out here because it is always added as the first row.
            var colony = new HashSet<string>(list.Entries.Select(e => e.Item).Where(i => i != "*food"));
            foreach (var other in ColonyBuilding.All)
            {
                if (other == null || !other.IsValid || other.Storage == null) { continue; }
                // When this building has an empty ColonyId, only its own stores are read.
                if (other != building && (building.ColonyId.Length == 0 || other.ColonyId != building.ColonyId)) { continue; }

                foreach (var store in other.Stores)
                {
                    colony.UnionWith(store.Contents().Keys.Where(StorageModule.Carried));
                }
            }
            // what can be carried at all, among everything stored here, in the bag, or shown before
            colony = new HashSet<string>(
                StockList.AddChoices(colony, Bag(), _shown)
                    .Where(StorageModule.Carried));
            // Remembered so the next rebuild keeps these rows.
            _shown.UnionWith(colony);

            // Food always comes first; the other rows are sorted by display text, case-insensitive
            // in the current culture.
            var rows = new List<TickRow> { Row("*food", list, mayManage, full) };
            rows.AddRange(colony
                .Select(i => Row(i, list, mayManage, full))
                .OrderBy(r => r.Text, StringComparer.CurrentCultureIgnoreCase));
            return rows;
        }

        /// <summary>Every item in the local player's own pockets, as far as the mod can see.</summary>
        private static IEnumerable<BagItem> Bag()
        {
            // With no local player the bag adds nothing.
            var inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            if (inventory == null) { yield break; }

            foreach (var item in inventory.GetAllItems())
            {
                // Items without a drop prefab or shared data are skipped; the key is the prefab's
                // name, paired with its max stack size.
                if (item?.m_dropPrefab != null && item.m_shared != null)
                {
                    yield return new BagItem(item.m_dropPrefab.name, item.m_shared.m_maxStackSize);
                }
            }
        }

        private static TickRow Row(string item, StockList list, bool mayManage, bool full)
        {
            // Ticked when the list keeps more than zero of the item.
            bool ticked = list.Kept(item) > 0;
            return new TickRow
            {
                Key = item,
                Text = StockTab.EntryName(item),
                Ticked = ticked,
                Enabled = StockList.TickUsable(ticked, full, mayManage),
            };
        }

        protected override void SetTicked(string key, bool on)
        {
            // With no building the null stock makes Tick do nothing.
            Tick(Building != null ? Building.Stock : null, key, on);
        }

        /// <summary>
        /// Ticks or un-ticks an item on the stock module: a stack of it when ticked, 0 to remove
        /// the entry.
        /// </summary>
        internal static void Tick(StockModule stock, string key, bool on)
        {
            if (stock != null)
            {
                // A tick asks for StackOf(key); an untick asks for 0.
                stock.RequestEntry(key, on ? StockTab.StackOf(key) : 0, true);
            }
        }
    }
}
