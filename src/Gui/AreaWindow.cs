/*
 * Shows one work area and the huts of its village that could take it, and sends give, keep and
 * take-back requests through the head pole. Build creates fixed widgets once from the boxes
 * TickListLayout works out for the width and four rows. Refresh then fills them from the head pole
 * each time the window redraws. ShowHuts pages the nearest-first list from HutsFor, asks
 * GiveRefusal why each hut can or can't take the area, and keeps each row's hut id so a Give click
 * can find the hut again. Plant, tree and free-spot counts come from world scans held in a static
 * cache for five seconds, which Opened empties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Jobs;
using static VikingColonies.Config.Words;

namespace VikingColonies.Gui
{
    // The work area window.

    internal sealed class AreaWindow : WindowBase
    {
        /// <summary>
        /// Hut rows per page; it sizes _give, _hutIds, the row list and the layout together.
        /// </summary>
        private const int Rows = 4;
        /// <summary>
        /// How long a cached count stays current, measured in Time.time seconds.
        /// </summary>
        private const float CountSeconds = 5f;

        private Text _subtitle;
        private Text _area;
        private Text _note;
        private Text _page;
        private Text _message;
        private Button _takeBack;
        private Button _keep;
        private Button _prev;
        private Button _next;
        private readonly List<UiKit.TableRow> _rows = new List<UiKit.TableRow>();
        private readonly Button[] _give = new Button[Rows];
        /// <summary>
        /// The hut id on each row, "" for an empty row; OnGive looks the hut up by this id at click
        /// time.
        /// </summary>
        private readonly string[] _hutIds = new string[Rows];
        /// <summary>
        /// Zero-based page; Turn can push it out of range and ShowHuts clamps it back.
        /// </summary>
        private int _pageIndex;

        protected override string Title { get { return "$vc_area_title"; } }
        protected override float Width { get { return 500f; } }
        /// <summary>
        /// Worked out again on each read from Width and Rows, so Height and Build always agree on
        /// the layout.
        /// </summary>
        private AreaBoxes At { get { return TickListLayout.Area(Width, Rows); } }
        protected override float Height { get { return At.Height; } }

        /// <summary>
        /// Null when the window's target is not an area pole; Refresh then changes nothing.
        /// </summary>
        private AreaPost Post { get { return Target as AreaPost; } }

        // The area belongs to the head pole; a mate pole shows and manages the head one.
        private AreaPost Head
        {
            get
            {
                AreaPost post = Post;
                // Null when the head pole is not loaded; Refresh shows that case in place of the
                // area.
                return post == null ? null : (post.IsFirst ? post : AreaPost.Find(post.HeadId));
            }
        }

        protected override void Build(Transform root)
        {
            AreaBoxes at = At;
            List<GameObject> boxes = new List<GameObject>();
            _rows.Clear();

            _subtitle = UiKit.Lines(root, at.Subtitle, 16, 12, TextAnchor.MiddleCenter);

            UiKit.Box(root, at.Area, L("$vc_area_box"), boxes);
            _area = UiKit.Lines(root, at.AreaBody, 15, 11, TextAnchor.UpperLeft);
            // Taking the area back is the reset; keeping it leaves the area as it is.
            _takeBack = UiKit.BoxButton(root, L("$vc_area_take_back"), at.TakeBack,
                () => { Head?.RequestGive(""); });
            _keep = UiKit.BoxButton(root, L("$vc_area_leave_kept"), at.Keep,
                () => { Head?.RequestKeep(true); });

            UiKit.Box(root, at.Give, L("$vc_area_give_to"), boxes);
            TextAnchor[] alignments = { TextAnchor.MiddleLeft, TextAnchor.MiddleLeft,
                TextAnchor.MiddleRight, TextAnchor.MiddleLeft };
            UiKit.TableHeadings(root, at.Table,
                new[] { L("$vc_area_col_worker"), L("$vc_area_col_hut"), L("$vc_area_col_far"), "" },
                alignments, boxes);
            for (int row = 0; row < Rows; row++)
            {
                // The for variable is shared by all iterations, so each lambda needs its own copy;
                // capturing row would make every button call OnGive(Rows).
                int index = row;
                _rows.Add(UiKit.TableRowAt(root, at.Table, row, null, alignments, boxes));
                _give[row] = UiKit.BoxButton(root, L("$vc_area_give"), at.GiveButtons[row],
                    () => OnGive(index));
            }
            _note = UiKit.Lines(root, at.Note, 15, 11, TextAnchor.MiddleCenter);

            _prev = UiKit.BoxButton(root, L("$vc_prev"), at.Prev, () => Turn(-1));
            _next = UiKit.BoxButton(root, L("$vc_next"), at.Next, () => Turn(1));
            _page = UiKit.Lines(root, at.Page, 15, 11, TextAnchor.MiddleCenter);

            _message = UiKit.Lines(root, at.Reply, 16, 11, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Emptying the count cache here makes a newly opened window scan the world at once rather
        /// than show counts up to five seconds old.
        /// </summary>
        protected override void Opened()
        {
            _message.text = "";
            _pageIndex = 0;
            s_counts.Clear();
        }

        internal void ShowMessage(string text) { _message.text = text; }

        /// <summary>
        /// Not bounded here; ShowHuts clamps the page on the following Refresh.
        /// </summary>
        private void Turn(int by)
        {
            _pageIndex += by;
            Refresh();
        }

        protected override void Refresh()
        {
            AreaPost pole = Post;
            if (pole == null) { return; }
            // What is shown is the head one's. A pole whose head is not loaded says so
            // where the area would be.
            AreaPost head = Head;
            // Permission comes from the pole that was opened, even when the head pole is shown.
            bool mayManage = pole.LocalMayManage();

            _subtitle.text = UiKit.Colored("#cbb791", pole.Board());
            if (head == null)
            {
                _area.text = UiKit.Colored("orange", L("$vc_area_first_not_loaded"));
                // With no head, both buttons are off and ShowHuts empties every row and hides the
                // arrows.
                _takeBack.interactable = _keep.interactable = false;
                ShowHuts(null, false);
                return;
            }

            _area.text = AreaText(head);
            // Each button is on only when pressing it would change the area: take back needs some
            // use, keep needs a use other than Kept.
            _takeBack.interactable = mayManage && head.Use != AreaUse.None;
            _keep.interactable = mayManage && head.Use != AreaUse.Kept;
            ShowHuts(head, mayManage);
        }

        internal string AreaText(AreaPost head)
        {
            // The given line is always first; size, placing tip and counts follow only once the
            // area has a shape.
            List<string> lines = new List<string> { GivenLine(head) };
            if (head.HasShape)
            {
                // Absolute values rounded by "0", so a Width of -12.4 and a Length of 8.6 read as
                // 12 and 9.
                lines.Add(SafeText.Format(L("$vc_area_size"),
                    Mathf.Abs(head.Width).ToString("0"), Mathf.Abs(head.Length).ToString("0")));
                // How the poles are placed.
                lines.Add(UiKit.Colored("#cbb791", L("$vc_area_size_tip")));
                string counts = Counts(head);
                if (counts.Length > 0) { lines.Add(counts); }
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// The checks run in order: no shape, waiting for a corner, kept, given to nobody, hut not
        /// loaded, then given with distance and direction.
        /// </summary>
        private string GivenLine(AreaPost head)
        {
            if (!head.HasShape)
            {
                return UiKit.Colored("orange", L("$vc_area_place_corner"));
            }
            if (head.Waiting)
            {
                // Taken back by removing a pole — for want of its corner.
                return UiKit.Colored("orange", L("$vc_area_corner_gone"));
            }
            if (head.Use == AreaUse.Kept)
            {
                return UiKit.Colored("#9ccc65", L("$vc_area_kept"));
            }

            ColonyBuilding hut = ColonyBuilding.FindById(head.HutId);
            if (head.HutId.Length == 0)
            {
                return UiKit.Colored("orange", L("$vc_area_given_nobody"));
            }
            if (hut == null)
            {
                // The hut is not loaded; the area stays given all the same.
                return UiKit.Colored("#9ccc65", L("$vc_area_refused_not_loaded"));
            }

            // The area's middle comes from its shape, or the pole itself without one; hut position
            // minus that middle gives the x and z for the direction word.
            Vector3 middle = head.Shape != null ? head.Shape.Centre.U() : head.transform.position;
            Vector3 toMiddle = hut.transform.position - middle;
            return UiKit.Colored("#9ccc65", SafeText.Format(L("$vc_area_given_to"), HutLabel(hut),
                Utils.DistanceXZ(hut.transform.position, middle).ToString("0"),
                L(Compass.WayToken(toMiddle.x, toMiddle.z))));
        }

        private static string HutLabel(ColonyBuilding hut)
        {
            // Kept to the hut and who's in it.
            string worker = WorkerName(hut);
            string hutName = L(hut.Type?.NameToken ?? "");
            return worker.Length > 0 ? SafeText.Format(L("$vc_area_hut_of"), worker, hutName) : hutName;
        }

        /// <summary>
        /// Returns "" for a null hut, a hut without a WorkerModule, or a hut with no worker;
        /// otherwise the loaded citizen's name or the roster entry's name when that worker is
        /// elsewhere.
        /// </summary>
        internal static string WorkerName(ColonyBuilding hut)
        {
            WorkerModule module = hut != null ? hut.GetComponent<WorkerModule>() : null;
            if (module == null)
            {
                return "";
            }

            Citizen citizen;
            RosterEntry away;
            switch (module.FindWorker(out citizen, out away))
            {
                case WorkerModule.WorkerState.Loaded:
                    return citizen.CitizenName;
                case WorkerModule.WorkerState.Elsewhere:
                    return away.Name;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Counts always go through the cache.
        /// </summary>
        private static string Counts(AreaPost head) { return CountsKept(head); }

        // What's in an area and what's free in it. Counted when the window opens and again
        // after five seconds, since counting every frame would be costly for a big area.
        // Looked up first.
        internal static string CountsKept(AreaPost head)
        {
            if (head == null) { return ""; }

            // The use is part of the key, so changing an area's use counts again at once instead
            // of showing the old use's numbers.
            string key = head.Id + "|" + AreaUses.Saved(head.Use);
            CountsSeen seen;
            if (s_counts.TryGetValue(key, out seen) && Time.time - seen.At < CountSeconds)
            {
                return seen.Text;
            }
            // Above 64 entries the whole cache is emptied, keeping it small when many areas are
            // viewed.
            if (s_counts.Count > 64) { s_counts.Clear(); }

            s_counts[key] = seen = new CountsSeen { At = Time.time, Text = CountsNow(head) };
            return seen.Text;
        }

        internal static string CountsNow(AreaPost head)
        {
            Footprint area = head.Shape;
            if (area == null) { return ""; }

            // Garden: every regrowing pickable inside the area is a plant, and those that can be
            // picked right now are ripe.
            if (head.Use == AreaUse.Garden)
            {
                int plants = 0;
                int ripe = 0;
                foreach (Pickable bush in WorldScan.Pickables())
                {
                    // Only pickables that grow back count as plants.
                    if (bush == null || bush.m_respawnTimeMinutes <= 0f) { continue; }
                    if (!area.Contains(bush.transform.position.V())) { continue; }
                    plants++;
                    if (bush.CanBePicked()) { ripe++; }
                }
                return SafeText.Format(L("$vc_area_counts_garden"),
                    Count("$vc_area_count_plants", plants),
                    Count("$vc_area_count_ripe", ripe));
            }

            // Wood: trees and saplings are counted, and they, along with stubs, make up the list
            // of occupied spots.
            if (head.Use == AreaUse.Wood)
            {
                List<Vec3> standing = new List<Vec3>();
                int trees = 0;
                int saplings = 0;

                foreach (TreeBase tree in UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
                {
                    if (tree == null) { continue; }
                    Vec3 spot = tree.transform.position.V();
                    if (!area.Contains(spot)) { continue; }
                    trees++;
                    standing.Add(spot);
                }
                foreach (Plant seedling in WorldScan.Plants())
                {
                    if (seedling == null) { continue; }
                    Vec3 spot = seedling.transform.position.V();
                    if (!area.Contains(spot)) { continue; }
                    saplings++;
                    standing.Add(spot);
                }
                // A stub isn't a tree but it's in the way of a new one the same way.
                foreach (Destructible stub in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
                {
                    // A stub is any Destructible whose object name contains "stub" in any case.
                    if (stub != null && stub.name.IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Vec3 spot = stub.transform.position.V();
                        if (area.Contains(spot)) { standing.Add(spot); }
                    }
                }

                // The planting spots that nothing stands near yet.
                int free = WoodSpots.Grid(area, head.transform.position.V(), 5f)
                    .Count(s => WoodSpots.Bare(s, standing, 2f));
                return SafeText.Format(L("$vc_area_counts_wood"),
                    Count("$vc_area_count_trees", trees),
                    Count("$vc_area_count_saplings", saplings),
                    Count("$vc_area_count_bare", free));
            }

            // Any other use, such as kept or none, gives "", so AreaText adds no counts line.
            return "";
        }

        private void ShowHuts(AreaPost head, bool mayManage)
        {
            // With no head the list is empty, so every row is hidden and there is one page and no
            // arrows.
            List<ColonyBuilding> huts = head == null ? new List<ColonyBuilding>() : HutsFor(head);
            int pages = ListPage.Pages(huts.Count, Rows);
            // Clamped every redraw because the hut list can shrink between redraws and Turn does
            // not check bounds.
            _pageIndex = ListPage.Clamp(_pageIndex, huts.Count, Rows);
            IReadOnlyList<ColonyBuilding> page = ListPage.Slice(huts, _pageIndex, Rows);

            // A hut that can't take the area is shown too, so it's clear why there's no
            // button there.
            for (int row = 0; row < Rows; row++)
            {
                bool filled = row < page.Count;
                _hutIds[row] = filled ? page[row].Id : "";
                _rows[row].SetShown(filled);
                if (!filled)
                {
                    _give[row].gameObject.SetActive(false);
                    continue;
                }

                ColonyBuilding hut = page[row];
                string far;
                // Null means the hut may take the area, "given" means it already has it, any other
                // word is a refusal; far becomes the third cell.
                string refusal = GiveRefusal(head, hut, out far);
                string worker = WorkerName(hut);
                string who = worker.Length > 0 ? worker : UiKit.Colored("#cbb791", L("$vc_area_row_no_worker"));
                // The worker is green on the hut that already has the area; the distance cell is
                // orange only for a real refusal.
                _rows[row].Set(new[] { refusal == "given" ? UiKit.Colored("#9ccc65", who) : who,
                    L(hut.Type?.NameToken ?? ""),
                    refusal != null && refusal != "given" ? UiKit.Colored("orange", far) : far, "" });
                _give[row].interactable = mayManage && refusal == null;
                // Hidden as well as disabled, so a row shows a Give button only when it can be
                // pressed; the hut already given to shows none.
                _give[row].gameObject.SetActive(mayManage && refusal == null);
            }

            _note.text = head != null && !head.HasShape ? UiKit.Colored("orange", L("$vc_area_place_corner_first")) : "";

            // Only when there are more huts than fit on the page are the arrows there at all.
            bool multiple = pages > 1;
            _prev.gameObject.SetActive(multiple);
            _next.gameObject.SetActive(multiple);
            _prev.interactable = _pageIndex > 0;
            _next.interactable = _pageIndex < pages - 1;
            // Shown one-based, so the first of three pages reads as 1 and 3.
            _page.text = multiple ? Words.Format("$vc_list_page", _pageIndex + 1, pages) : "";
        }

        // The buildings of the head pole's village whose job accepts an area, nearest first.
        internal static List<ColonyBuilding> HutsFor(AreaPost head)
        {
            // An area with no colony id matches no building; equal distances fall back to ordinal
            // id order so the rows don't swap between redraws.
            return ColonyBuilding.All
                .Where(b => b != null && b.IsValid && head.ColonyId.Length > 0 && b.ColonyId == head.ColonyId)
                .Where(b => AreaAssignment.Accepts(b.Type?.JobId))
                .OrderBy(b => Utils.DistanceXZ(b.transform.position, head.transform.position))
                .ThenBy(b => b.Id, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Checks run given, no corner, not built, too far, full; given comes first so the current
        /// hut reads as given even when it is now out of range or the corner is gone. far starts as
        /// the distance to the area's middle.
        /// </summary>
        internal static string GiveRefusal(AreaPost head, ColonyBuilding hut, out string far)
        {
            Footprint area = head.Shape;
            WorkerModule worker = hut.GetComponent<WorkerModule>();
            // The hut's work range plus the allowed distance, measured to the area's edge.
            float limit = WorkAreas.Of(hut).GetValueOrDefault() + ColonyConfig.AreaMaxDistance.Value;
            // Reach is measured to the area's edge, 0 from inside, while the shown distance is to
            // the middle, so a hut within the limit can show a distance above it.
            float reach = area != null
                ? EdgeDistance(area, hut.transform.position)
                : Utils.DistanceXZ(hut.transform.position, head.transform.position);
            Vector3 middle = area != null ? area.Centre.U() : head.transform.position;
            float distance = Utils.DistanceXZ(hut.transform.position, middle);
            far = string.Format("{0:0} m", distance);

            if (head.HutId == hut.Id)
            {
                return "given";
            }
            if (area == null || head.Waiting)
            {
                far = L("$vc_area_row_no_corner");
                return "no corner";
            }

            ConstructionModule build = hut.GetComponent<ConstructionModule>();
            // Still going up there is no work being done in it yet.
            if (build != null && !FieldAssignment.Works(build.IsBuilt, build.IsUpgrading))
            {
                far = L("$vc_area_refused_not_built");
                return "not built";
            }

            if (reach > limit)
            {
                far = SafeText.Format(L("$vc_area_row_too_far"), distance.ToString("0"));
                return "too far";
            }

            // The hut's limit of areas.
            int given = worker != null ? worker.GivenAreas.Count : 0;
            if (worker == null || !AreaAssignment.HasRoom(hut.WorkLevel, given, true))
            {
                far = SafeText.Format(L("$vc_area_row_areas"), given, AreaAssignment.Capacity(hut.WorkLevel));
                return "full";
            }

            return null;
        }

        // How far a point is off an area's outside edge, flat on the ground — 0 inside it.
        private static float EdgeDistance(Footprint area, Vector3 at)
        {
            // Turned into the area's own frame, then the overhang past each half-size is combined:
            // with HalfX 10, HalfZ 5 and a local point at 13, 9 the overhangs are 3 and 4, giving
            // 5.
            Vec3 local = area.Rotation.Inverse.Rotate(at.V() - area.Centre);
            float overX = Mathf.Max(0f, Mathf.Abs(local.X) - area.HalfX);
            float overZ = Mathf.Max(0f, Mathf.Abs(local.Z) - area.HalfZ);
            return Mathf.Sqrt(overX * overX + overZ * overZ);
        }

        private void OnGive(int row)
        {
            // A hut removed since the last redraw is not found and the click does nothing.
            ColonyBuilding hut = ColonyBuilding.FindById(_hutIds[row]);
            if (hut != null)
            {
                Head?.RequestGive(hut.Id);
            }
        }

        // Everything on the window, plain, for the dev tests.
        internal string TextForTest()
        {
            // Markup is stripped, area lines are joined by " / ", empty rows are skipped and empty
            // cells dropped.
            if (!IsOpen) { return "closed"; }
            List<string> lines = new List<string> { DevPlain(_subtitle.text),
                DevPlain(_area.text).Replace("\n", " / ") };
            for (int row = 0; row < Rows; row++)
            {
                if (_hutIds[row].Length > 0)
                {
                    lines.Add(string.Format("row {0}: {1} [Give {2}]", row + 1,
                        string.Join(" · ", _rows[row].Cells.Select(c => DevPlain(c.text))
                            .Where(c => c.Length > 0).ToArray()),
                        _give[row].interactable ? "on" : "off"));
                }
            }
            if (_note.text.Length > 0) { lines.Add(DevPlain(_note.text)); }
            lines.Add("Take it back " + (_takeBack.interactable ? "on" : "off")
                + ", Leave it as it is " + (_keep.interactable ? "on" : "off"));
            return string.Join(" | ", lines.ToArray());
        }

        /// <summary>
        /// Removes every angle-bracket tag, such as the colour tags from UiKit.Colored.
        /// </summary>
        private static string DevPlain(string text) { return Regex.Replace(text ?? "", "<[^>]+>", ""); }

        /// <summary>
        /// One cached count text and the Time.time it was made.
        /// </summary>
        private sealed class CountsSeen
        {
            public float At;
            public string Text;
        }
        /// <summary>
        /// Static, so every caller of CountsKept shares it; keyed by area id and saved use.
        /// </summary>
        private static readonly Dictionary<string, CountsSeen> s_counts = new Dictionary<string, CountsSeen>();
    }
}
