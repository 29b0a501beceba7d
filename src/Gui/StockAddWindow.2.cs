using System.Collections.Generic;
using System.Linq;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    /// <summary>
    /// The window that puts something on a stores' list. Things already kept
    /// show ticked and can't be changed here; ticking another adds it at one
    /// pile — so there is no other control in the window.
    /// </summary>
    internal sealed class StockAddWindow : TickListWindow
    {
        protected override string Title => "$vc_stock_add_title";
        protected override float Width => 480f;
        protected override string HintToken => "$vc_stock_add_hint";
        protected override float HintHeight => 46f;
        protected override float LineHeight => 30f;

        protected override List<TickRow> Rows()
        {
            ColonyBuilding building = Building;
            StockModule stock = building != null ? building.Stock : null;
            if (stock == null) return new List<TickRow>();

            bool mayManage = ColonyPermissions.LocalMayManage(building);
            StockList list = stock.List;
            // A full list says so once, where the tab states it, rather than
            // switching off every row here one at a time.
            bool full = list.Entries.Count >= stock.MaxEntries;

            // What is already kept, and what this colony's stores carry — in
            // the game's names, alphabetically, with food first.
            HashSet<string> carried = new HashSet<string>(list.Entries.Select(e => e.Item).Where(i => i != "*food"));
            foreach (ColonyBuilding other in ColonyBuilding.All)
            {
                // A building with an empty colony id matches no other building, so unowned
                // buildings never pool their stores.
                if (other == null || !other.IsValid || other.Storage == null
                    || (other != building && (building.ColonyId.Length == 0 || other.ColonyId != building.ColonyId))) continue;
                foreach (StorageModule store in other.Stores)
                    carried.UnionWith(store.Contents().Keys.Where(StorageModule.Carried));
            }

            List<TickRow> rows = new List<TickRow> { Row("*food", list, mayManage, full) };
            // Only the carried items are sorted, so food stays first whatever its name sorts to.
            rows.AddRange(carried
                .Select(i => Row(i, list, mayManage, full))
                .OrderBy(r => r.Text, System.StringComparer.CurrentCultureIgnoreCase));
            return rows;
        }

        private static TickRow Row(string item, StockList list, bool mayManage, bool full)
        {
            bool kept = list.Kept(item) > 0;
            return new TickRow
            {
                Key = item,
                Text = StockTab.EntryName(item),
                Ticked = kept,
                Enabled = mayManage && !kept && !full,
            };
        }

        protected override void SetTicked(string key, bool on)
        {
            StockModule stock = Building != null ? Building.Stock : null;
            // Unticking does nothing, since kept rows are disabled and removal belongs to the
            // stock tab.
            if (!on || stock == null) return;   // a kept thing leaves by its own row's "×"

            StockList list = stock.List;
            // A new entry starts at one stack; the request is sent only if the list took it, so a
            // full list sends nothing.
            if (list.Add(key, StockTab.StackOf(key), stock.MaxEntries)) stock.RequestSet(list);
        }
    }
}
