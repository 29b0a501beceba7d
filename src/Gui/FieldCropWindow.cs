/*
 * Lists the crops one field can be sown with, as tick rows for TickListWindow. Rows turns
 * FieldCrops.Lines into rows, feeding it the crop list, the field's biome and its current crop.
 * SetTicked turns a click into a crop request on the FieldMarker. Only a row that grows here and
 * is not the current choice can be clicked, and that is what keeps exactly one row ticked.
 */
using System;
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
    /// The list of things a field can be sown with. Opened from `FieldWindow`'s `Crop` button.
    ///
    /// The crops are `CropList`'s, laid out by `FieldCrops.Lines`. A ticked row means **what to
    /// plant**, one crop at a time; the first row is "farms", the way back to whatever the farm
    /// produces.
    ///
    /// The checked tick is not cleared by clicking it; "farms" is the way back out.
    internal sealed class FieldCropWindow : TickListWindow
    {
        // The key the "farms" row is listed under, since its own key is empty.
        private const string FarmsList = "*";

        protected override string Title => "$vc_field_crop_title";
        protected override float Width => 540f;

        protected override string HintToken => "$vc_field_crop_hint";
        protected override float HintHeight => 46f;
        protected override string HeadingToken => "$vc_tick_crops";
        protected override string ColumnToken => "$vc_col_crop";

        protected override string Subtitle()
        {
            // Shows the size and plot count, then the farm working the field or a short no-farm
            // note. Returns an empty string when the target is not a field.
            FieldMarker field = Marker;
            if (field == null) return "";
            ColonyBuilding farm = ColonyBuilding.FindById(field.FarmId);
            return Words.Format("$vc_field_size_value", field.Size, Words.Count("$vc_plots", field.PlotPositions().Count)) + "  ·  "
                + (farm != null ? FieldMarker.FarmLabel(farm) : L("$vc_field_no_farm_short"));
        }

        private FieldMarker Marker => Target as FieldMarker;

        protected override List<TickRow> Rows()
        {
            FieldMarker field = Marker;
            if (field == null) return new List<TickRow>();
            bool mayManage = field.LocalMayManage();
            // The biome the field is standing in, read off the terrain. `0` if there is no world
            // to ask.
            int biome = WorldGenerator.instance != null ? (int)WorldGenerator.instance.GetBiome(field.transform.position) : 0;

            // A row is enabled only with the manage right, a crop that grows here, and a row not
            // already chosen. A seed count above one is written before the seed name; for example,
            // 3 seeds give "3 " plus the item name. A row that cannot grow says whether it costs
            // more or does not grow here.
            return FieldCrops.Lines(CropList.Crops, biome, field.Crop, CropList.CostingMore)
                .Select(line => new TickRow
                {
                    Key = line.Key.Length == 0 ? FarmsList : line.Key,
                    Ticked = line.Chosen,
                    Enabled = mayManage && line.Grows && !line.Chosen,
                    Text = line.Crop == null
                        ? L("$vc_field_farms_list")
                        : L(line.Crop.NameToken) + " <color=#bbbbbb>(" + Words.Format("$vc_grow_seed", (line.Crop.SeedCount > 1 ? line.Crop.SeedCount + " " : "") + GrowWindow.ItemName(line.Crop.Seed)) + ")</color>"
                          + (line.Grows ? "" : "  ·  <color=orange>" + L(line.CostsMore ? "$vc_grow_costs_more" : "$vc_grow_not_here") + "</color>"),
                })
                .ToList();
        }

        // A key that names a crop is set directly; `FarmsList` is the way back to "whatever the farm
        // produces". Unlike a growing hut's ticks nothing here is ever cleared by switching one off —
        // a field is sown with one thing at a time, or with none.
        protected override void SetTicked(string key, bool on)
        {
            // Ticks turned off are ignored, and the "*" key maps back to the empty crop, which is
            // the farms row.
            if (!on) return;
            Marker?.RequestSetCrop(key == FarmsList ? "" : key);
        }
    }
}
