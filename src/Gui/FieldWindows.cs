/*
 * Three panels for colony fields. FieldWindow shows a field marker's crop, size, farm and plot
 * counts, and sends size, crop and farm requests. FieldCropWindow picks the marker's one crop or
 * the farm-list option. GrowWindow ticks the crops a farm grows. Each panel reads its target, a
 * field marker or a colony building, on every refresh and only sends Request calls, so what it
 * shows changes once the marker or module updates. Buttons are made once in Build, and Refresh
 * sets whether each can be clicked or is shown, from the local player's manage permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace VikingColonies.Gui
{
    /// <summary>The field-marker panel: read it, then ±, crop and assign/leave.</summary>
    internal sealed class FieldWindow : WindowBase
    {
        /// <summary>
        /// Holds the crop, size, farm and plot lines; Refresh rebuilds all four lines at once.
        /// </summary>
        private Text _info;
        private Text _message;
        private Button _crop;
        private Button _smaller, _bigger;
        private Button _assign, _leave;

        protected override string Title =>
            "$vc_field_marker";

        protected override float Width =>
            460f;

        protected override float Height =>
            400f;

        /// <summary>
        /// Null when the window's target is not a field marker, so every handler below checks it
        /// before acting.
        /// </summary>
        private Colony.FieldMarker Marker =>
            Target as Colony.FieldMarker;

        /// <summary>
        /// The size buttons send the next smaller or bigger entry from FieldSizes; because of the
        /// ?. call, the argument, Marker.Size included, is only read while a marker is there.
        /// </summary>
        protected override void Build(Transform root)
        {
            _info = UiKit.Label(root, "", -70f, Width - 60f, 170f, 18);
            _message = UiKit.Fitted(UiKit.Label(root,
                "", -250f, Width - 60f, 26f, 16, false,
                TextAnchor.MiddleCenter));
            _crop = UiKit.Button(root, L("$vc_field_crop_button"),
                -110f, 130f, 180f, 36f, OnCrop);
            _smaller = UiKit.Button(root, "−", 45f, 130f, 60f, 36f,
                () => Marker?.RequestSetSize(Core.FieldSizes.Smaller(Marker.Size)));
            _bigger = UiKit.Button(root, "+", 115f, 130f, 60f, 36f,
                () => Marker?.RequestSetSize(Core.FieldSizes.Bigger(Marker.Size)));
            // Assign and Leave sit on the same spot (0, 80); Refresh shows only one of them at a
            // time.
            _assign = UiKit.Button(root, L("$vc_field_assign"),
                0f, 80f, 220f, 36f, OnAssign);
            // An empty farm id is the request to leave the current farm.
            _leave = UiKit.Button(root, L("$vc_field_leave"),
                0f, 80f, 220f, 36f, () =>
                    Marker?.RequestAssign(""));
        }

        protected override void Opened()
        {
            // Clears any message left over from the last time the panel was open.
            _message.text = "";
        }

        internal void ShowMessage(string text)
        {
            _message.text = text;
        }

        protected override void Refresh()
        {
            Colony.FieldMarker marker = Marker;
            // Without a marker the texts keep their last values.
            if (marker == null)
                return;
            bool mayManage = marker.LocalMayManage();
            Buildings.ColonyBuilding farm =
                Buildings.ColonyBuilding.FindById(marker.FarmId);
            List<Vector3> plots = marker.PlotPositions();

            // Four cases: the marker is in no colony; its farm is found by FarmId, shown with the
            // ground distance rounded to whole units; the colony has no farms at all; or farms
            // exist but none is found for this marker's FarmId.
            string where;
            if (marker.ColonyId.Length == 0)
                where = "<color=orange>" +
                    L("$vc_field_not_in_colony") + "</color>";
            else if (farm != null)
                where = string.Format(L("$vc_field_farm_value"),
                    Colony.FieldMarker.FarmLabel(farm),
                    Utils.DistanceXZ(farm.transform.position,
                        marker.transform.position)
                        .ToString("0"));
            else if (Colony.FieldMarker.FarmsOf(marker.ColonyId, null).Count == 0)
                where = "<color=orange>" +
                    L("$vc_field_no_farm_none") + "</color>";
            else
                where = "<color=orange>" +
                    L("$vc_field_no_farm_full") + "</color>";

            CountPlots(plots, out int growing, out int ripe, out int bare);
            // The size line shows the chosen size next to the number of plot positions it gives.
            _info.text =
                "<b>" + L("$vc_field_line_crop") + ":</b> " +
                marker.CropName() + "\n<b>" +
                L("$vc_field_line_size") + ":</b> " +
                string.Format(L("$vc_field_size_value"),
                    marker.Size, plots.Count) +
                "\n<b>" + L("$vc_field_line_farm") + ":</b> " + where +
                "\n<b>" + L("$vc_field_line_plots") + ":</b> " +
                string.Format(L("$vc_field_plots_value"),
                    growing, ripe, bare);

            // Every button follows the permission first; then the size buttons are narrowed, so −
            // is off at the first entry of FieldSizes.All and + is off at the last.
            foreach (Button button in
                new[] { _crop, _smaller, _bigger, _assign, _leave })
                button.interactable = mayManage;
            _smaller.interactable = mayManage
                && marker.Size > Core.FieldSizes.All[0];
            _bigger.interactable = mayManage
                && marker.Size < Core.FieldSizes.All[
                    Core.FieldSizes.All.Length - 1];
            // Assign shows while the marker has no farm id and Leave once it has one, so the two
            // never show together.
            _assign.gameObject.SetActive(marker.FarmId.Length == 0);
            _leave.gameObject.SetActive(marker.FarmId.Length > 0);
        }

        /// <summary>Splits the plots into growing / ripe / bare.
        /// Each plot counts once, by the thing on it.</summary>
        private static void CountPlots(List<Vector3> plots,
            out int growing, out int ripe, out int bare)
        {
            // Each plant or pickable is matched to the first plot within 0.8 units on the ground
            // plane. The used set keeps a plot from counting twice. Plants go first, so a plot
            // holding both counts as growing. Example: 9 plots, 3 plants on separate plots, a ripe
            // pickable on a fourth plot and another pickable on a plant's plot give growing 3,
            // ripe 1, bare 5.
            growing = ripe = 0;
            const float Near = 0.8f;
            HashSet<int> used = new HashSet<int>();
            foreach (Plant plant in Jobs.WorldScan.Plants())
            {
                if (plant == null)
                    continue;
                int index = plots.FindIndex(p =>
                    Utils.DistanceXZ(p, plant.transform.position) <= Near);
                if (index >= 0 && used.Add(index))
                    ++growing;
            }
            foreach (Pickable pick in Jobs.WorldScan.Pickables())
            {
                if (pick == null)
                    continue;
                int index = plots.FindIndex(p =>
                    Utils.DistanceXZ(p, pick.transform.position) <= Near);
                if (index < 0 || !used.Add(index))
                    continue;
                // A pickable that can't be picked yet counts as growing, not ripe.
                if (pick.CanBePicked())
                    ++ripe;
                else
                    ++growing;
            }
            // Bare is whatever no plant or pickable claimed.
            bare = plots.Count - used.Count;
        }

        private void OnCrop()
        {
            // Marker is taken before Close so the crop window opens on this same marker.
            Colony.FieldMarker marker = Marker;
            Close();
            if (marker != null)
                Windows.FieldCrop.OpenOn(marker);
        }

        private void OnAssign()
        {
            Colony.FieldMarker marker = Marker;
            if (marker == null)
                return;
            // Choose gets the colony's farms from FarmsOf for this marker, plus the marker's
            // position converted by CoreVectors.V. An empty id means no farm had room; the panel
            // then stays open and shows the message.
            string farm = Core.FieldAssignment.Choose(
                Colony.FieldMarker.FarmsOf(marker.ColonyId, marker),
                Construction.CoreVectors.V(
                    marker.transform.position));
            if (farm.Length == 0)
            {
                _message.text = L("$vc_field_no_farm_room");
                return;
            }
            marker.RequestAssign(farm);
        }
    }

    /// <summary>Which crops a marker grows: one at a time, or
    /// every crop the near farm carries.</summary>
    internal sealed class FieldCropWindow : TickListWindow
    {
        /// <summary>
        /// Row key for the farm-list option, whose own key is empty; SetTicked turns it back into
        /// an empty crop.
        /// </summary>
        private const string FarmsList = "*";

        protected override string Title =>
            "$vc_field_crop_title";

        protected override float Width =>
            540f;

        protected override string HintToken =>
            "$vc_field_crop_hint";

        protected override float HintHeight =>
            46f;

        protected override float LineHeight =>
            30f;

        private Colony.FieldMarker Marker =>
            Target as Colony.FieldMarker;

        protected override List<TickRow> Rows()
        {
            Colony.FieldMarker marker = Marker;
            if (marker == null)
                return new List<TickRow>();
            bool mayManage = marker.LocalMayManage();
            // Biome 0 is used when there is no WorldGenerator.
            int biome = WorldGenerator.instance != null
                ? (int)WorldGenerator.instance.GetBiome(
                    marker.transform.position)
                : 0;
            return Core.FieldCrops.Lines(Jobs.CropList.Crops, biome,
                marker.Crop).Select(line =>
            {
                string text;
                // A line with no crop is the farm-list option.
                if (line.Crop == null)
                    text = L("$vc_field_farms_list");
                else
                {
                    string seed = string.Format(
                        L("$vc_grow_seed"),
                        (line.Crop.SeedCount > 1
                            ? line.Crop.SeedCount + " "
                            : "") + GrowWindow.ItemName(line.Crop.Seed));
                    string note = line.Grows ? ""
                        : " — <color=orange>" + L("$vc_grow_not_here") +
                          "</color>";
                    text = L(line.Crop.NameToken) + " <color=#bbbbbb>(" +
                        seed + ")</color>" + note;
                }
                // A chosen row is disabled, so the crop changes only by ticking another row.
                // SetTicked therefore acts only on ticks and never on unticks.
                return new TickRow
                {
                    Key = line.Key.Length == 0 ? FarmsList : line.Key,
                    Ticked = line.Chosen,
                    Enabled = mayManage && line.Grows && !line.Chosen,
                    Text = text
                };
            }).ToList();
        }

        protected override void SetTicked(string key, bool on)
        {
            if (on)
                Marker?.RequestSetCrop(
                    key == FarmsList ? "" : key);
        }
    }

    /// <summary>Which crops a farm grows, with what each takes.</summary>
    internal sealed class GrowWindow : TickListWindow
    {
        protected override string Title =>
            "$vc_grow_title";

        protected override float Width =>
            540f;

        protected override string HintToken =>
            "$vc_grow_hint";

        protected override float HintHeight =>
            66f;

        protected override float LineHeight =>
            30f;

        protected override List<TickRow> Rows()
        {
            // One row per crop line for the building, keyed by the crop's piece name. Rows the
            // building does not offer stay listed but disabled.
            bool mayManage =
                Buildings.ColonyPermissions.LocalMayManage(Building);
            return Jobs.CropList.For(Building).Select(line => new TickRow
            {
                Key = line.Crop.Piece,
                Ticked = line.Ticked,
                Enabled = line.Offered && mayManage,
                Text = L(line.Crop.NameToken) + " <color=#bbbbbb>(" +
                    string.Format(L("$vc_grow_seed"),
                        (line.Crop.SeedCount > 1
                            ? line.Crop.SeedCount + " " : "") +
                        ItemName(line.Crop.Seed)) + ")</color>" +
                    (line.Offered ? ""
                        : " — <color=orange>" + L("$vc_grow_not_here") +
                          "</color>")
            }).ToList();
        }

        protected override void SetTicked(string crop, bool on)
        {
            Buildings.ColonyBuilding building = Building;
            Buildings.WorkerModule module = building != null
                ? building.GetComponent<Buildings.WorkerModule>() : null;
            // Without a WorkerModule on the building the tick is dropped.
            if (module != null)
                module.RequestSetGrowTicked(crop, on);
        }

        /// <summary>A seed's real name, in the viking's language.</summary>
        internal static string ItemName(string item)
        {
            // Falls back to the raw item name when ObjectDB, the prefab or its ItemDrop is
            // missing.
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab != null
                ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null
                ? L(drop.m_itemData.m_shared.m_name)
                : item;
        }
    }
}
