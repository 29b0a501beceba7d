/*
 * Builds and refreshes the field panel. Build places text blocks and buttons in the boxes that
 * TickListLayout.Field gives for this width, and Refresh rewrites them from the FieldMarker the
 * window targets. The buttons only send requests to the marker (crop, size, farm) or hand off to
 * the crop window, so any change appears on a later Refresh. CountPlots sorts the field's plot
 * positions into growing, ripe and bare by matching them against every plant and pickable in the
 * world. A player the marker says may not manage the field sees every button disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Gui
{
    /// The "work here" window of a field (`FieldMarker`).
    ///
    /// A field is not a building: there is no durability, no hammer, nothing to repair. So this
    /// window has its own layout (`FieldBoxes`). Its job is to say what the field is for, who is
    /// working it, and to let someone with build access change the crop or its size.
    ///
    /// `Crop` opens the list of things the field can be set to (`FieldCropWindow`), and `+`/`−`
    /// step its size. Nothing here is typed.
    ///
    /// The plot count it reports is `FieldMarker.PlotPositions`, not the patches.
    internal sealed class FieldWindow : WindowBase
    {
        private Text _subtitle, _field, _farm, _message;
        private Button _crop, _smaller, _bigger, _assign, _leave;

        protected override string Title => "$vc_field_marker";
        protected override float Width => 460f;

        /// <summary>
        /// Recomputed on each read; Width is constant, so Build and Height always get the same
        /// boxes.
        /// </summary>
        private FieldBoxes At => TickListLayout.Field(Width);
        protected override float Height => At.Height;

        /// <summary>
        /// Null when the target is not a field; Refresh and every handler check for that before
        /// using it.
        /// </summary>
        private FieldMarker Marker => Target as FieldMarker;

        protected override void Build(Transform root)
        {
            FieldBoxes at = At;
            List<GameObject> sections = new List<GameObject>();

            _subtitle = UiKit.Lines(root, at.Subtitle, 16, 12, TextAnchor.UpperCenter);

            UiKit.Box(root, at.Field, L("$vc_field_box"), sections);
            _field = UiKit.Lines(root, at.FieldBody, 15, 11, TextAnchor.UpperLeft);
            _crop = UiKit.BoxButton(root, L("$vc_field_crop_button"), at.Crop, OnCrop);
            // The new size is only requested, and the text changes once Refresh reads Marker.Size
            // back.
            _smaller = UiKit.BoxButton(root, "−", at.Smaller, delegate { Marker?.RequestSetSize(FieldSizes.Smaller(Marker.Size)); });
            _bigger = UiKit.BoxButton(root, "+", at.Bigger, delegate { Marker?.RequestSetSize(FieldSizes.Bigger(Marker.Size)); });

            UiKit.Box(root, at.WorkedBy, L("$vc_field_worked_by"), sections);
            _farm = UiKit.Lines(root, at.WorkedByBody, 15, 11, TextAnchor.UpperLeft);
            _assign = UiKit.BoxButton(root, L("$vc_field_assign"), at.Assign, OnAssign);
            // Leave sits in the same box as Assign, and Refresh shows exactly one of them, so the
            // two never overlap. An empty farm id is the request to leave.
            _leave = UiKit.BoxButton(root, L("$vc_field_leave"), at.Assign, delegate { Marker?.RequestAssign(""); });
            UiKit.Tooltip(_leave, "field_leave");

            _message = UiKit.Lines(root, at.Reply, 16, 11, TextAnchor.UpperCenter);
        }

        /// <summary>
        /// Clears any reply left over from an earlier opening of the window.
        /// </summary>
        protected override void Opened() { _message.text = ""; }

        internal void ShowMessage(string text) { _message.text = text; }

        protected override void Refresh()
        {
            FieldMarker field = Marker;
            if (field == null) return;
            bool mayManage = field.LocalMayManage();
            // A FarmId that FindById cannot resolve is treated the same as no farm in the checks
            // below.
            ColonyBuilding farm = ColonyBuilding.FindById(field.FarmId);
            List<Vector3> plots = field.PlotPositions();

            string whose;
            // The farm line is chosen in this order: no colony; a found farm, shown in green with
            // its horizontal distance rounded to whole units; a colony with no farms at all; or a
            // colony that has farms, none of which resolves from this field's FarmId.
            if (field.ColonyId.Length == 0)
            {
                whose = UiKit.Colored("orange", L("$vc_field_not_in_colony"));
            }
            else if (farm != null)
            {
                whose = UiKit.Colored("#9ccc65",
                    Words.Format("$vc_field_farm_value", FieldMarker.FarmLabel(farm),
                        Utils.DistanceXZ(farm.transform.position, field.transform.position).ToString("0")));
            }
            else if (FieldMarker.FarmsOf(field.ColonyId).Count == 0)
            {
                whose = UiKit.Colored("orange", L("$vc_field_no_farm_none"));
            }
            else
            {
                whose = UiKit.Colored("orange", L("$vc_field_no_farm_full"));
            }

            CountPlots(plots, out int growing, out int ripe, out int bare);

            _subtitle.text = UiKit.Colored("#cbb791",
                L("$vc_field_line_plots") + ": " + Words.Format("$vc_field_plots_value", growing, ripe, bare));
            _field.text = Words.Format("$vc_label_value", L("$vc_field_line_crop"), field.CropName())
                + "\n" + Words.Format("$vc_label_value", L("$vc_field_line_size"),
                    Words.Format("$vc_field_size_value", field.Size, Words.Count("$vc_plots", plots.Count)));
            _farm.text = whose;

            // All five buttons first follow the manage right. The two size buttons are then
            // narrowed so they also stop at the first and last entries of FieldSizes.All.
            Button[] title = { _crop, _smaller, _bigger, _assign, _leave };
            foreach (Button b in title) b.interactable = mayManage;
            _smaller.interactable = mayManage && field.Size > FieldSizes.All[0];
            _bigger.interactable = mayManage && field.Size < FieldSizes.All[FieldSizes.All.Length - 1];

            // Only one of the two is shown: to choose a farm, or to leave it.
            _assign.gameObject.SetActive(field.FarmId.Length == 0);
            _leave.gameObject.SetActive(field.FarmId.Length > 0);
        }

        // What the plots hold, counted from the plants and pickables found near each of them.
        // A plot is counted once, whatever else is near it.
        private static void CountPlots(List<Vector3> plots, out int growing, out int ripe, out int bare)
        {
            // Plants are counted before pickables, so a plot with both counts as growing. Example:
            // take 5 plots, plants near plots 0 and 1, a pickable that can be picked near plot 3
            // and another pickable near plot 0. That gives growing 2, ripe 1, bare 2.
            growing = ripe = 0;
            const float near = 0.8f;
            HashSet<int> occupied = new HashSet<int>();

            foreach (Plant plant in WorldScan.Plants())
            {
                if (plant == null) continue;
                // FindIndex takes the first plot within 0.8 horizontally, so a plant lying between
                // two close plots counts only for the earlier one.
                int at = plots.FindIndex(p => Utils.DistanceXZ(p, plant.transform.position) <= near);
                if (at >= 0 && occupied.Add(at)) growing++;
            }
            foreach (Pickable pick in WorldScan.Pickables())
            {
                if (pick == null) continue;
                int at = plots.FindIndex(p => Utils.DistanceXZ(p, pick.transform.position) <= near);
                // Skips anything near no plot, and any plot already counted.
                if (at < 0 || !occupied.Add(at)) continue;
                if (pick.CanBePicked()) ripe++;
                else growing++;
            }
            // occupied holds each counted plot index once, so bare never goes below zero.
            bare = plots.Count - occupied.Count;
        }

        // Close this window before the crop window opens on the same field.
        private void OnCrop()
        {
            // Takes the field before closing, then opens the crop window on it. With no field, the
            // window just closes.
            FieldMarker field = Marker;
            Close();
            if (field != null) Windows.FieldCrop.OpenOn(field);
        }

        private void OnAssign()
        {
            FieldMarker field = Marker;
            if (field == null) return;
            // The shared rule (`FieldAssignment.Choose`) picks a farm of the colony for this field;
            // when it finds none, that is said plainly.
            string assignTo = FieldAssignment.Choose(
                FieldMarker.FarmsOf(field.ColonyId, field), CoreVectors.V(field.transform.position));
            if (assignTo.Length == 0) { _message.text = L("$vc_field_no_farm_room"); return; }
            // Only a request; the Assign/Leave swap happens when Refresh sees FarmId set.
            field.RequestAssign(assignTo);
        }
    }
}
