/*
 * Lists a Growing Hut's crops as tick rows. Rows builds them from CropList.For on the window's
 * building, and SetTicked forwards each click, on or off, to the building's WorkerModule as a
 * request. Unlike the field's crop list, a tick here can also be turned off.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Gui
{
    /// Which crops a Growing Hut grows.
    ///
    /// The rows are what `CropList.For` gives for this hut. A crop the hut is not offered is
    /// listed but cannot be ticked, and says why.
    internal sealed class GrowWindow : TickListWindow
    {
        protected override string Title => "$vc_grow_title";
        protected override float Width => 540f;

        protected override string HintToken => "$vc_grow_hint";
        protected override float HintHeight => 66f;
        protected override string HeadingToken => "$vc_tick_crops";
        protected override string ColumnToken => "$vc_col_crop";

        protected override List<TickRow> Rows()
        {
            // Read once, before the rows are built: only someone who may manage the building
            // may change its ticks.
            bool mayManage = ColonyPermissions.LocalMayManage(Building);

            return CropList.For(Building)
                .Select(line => new TickRow
                {
                    Key = line.Crop.Piece,
                    Ticked = line.Ticked,
                    Enabled = line.Offered && mayManage,
                    Text = L(line.Crop.NameToken) + " <color=#bbbbbb>("
                           + Words.Format("$vc_grow_seed", (line.Crop.SeedCount > 1 ? line.Crop.SeedCount + " " : "") + ItemName(line.Crop.Seed))
                           + ")</color>"
                           + (line.Offered ? "" : "  ·  <color=orange>" + L(line.CostsMore ? "$vc_grow_costs_more" : "$vc_grow_not_here") + "</color>"),
                })
                .ToList();
        }

        protected override void SetTicked(string crop, bool on)
        {
            // Without a building or a WorkerModule, the click is dropped.
            var worker = Building != null ? Building.GetComponent<WorkerModule>() : null;
            if (worker != null) worker.RequestSetGrowTicked(crop, on);
        }

        // The item's display name, or the prefab name itself when the game has no such item.
        internal static string ItemName(string item)
        {
            // Looks the item up in ObjectDB and translates its shared name. With no ObjectDB,
            // prefab or ItemDrop, it falls back to the raw name. The field crop list uses this
            // too.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return itemDrop != null ? L(itemDrop.m_itemData.m_shared.m_name) : item;
        }
    }
}
