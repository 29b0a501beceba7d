/*
 * Shows a building's trees twelve rows to a page, each row with a fell toggle, a replant toggle
 * and a label. Build creates the twelve fixed rows once, and WindowBase calls Refresh on open and
 * every half second. Refresh reloads TreeList.For, clamps the page, fills or hides each row, and
 * caches the row's tree kind and sapling names in _kinds and _saplings. The toggle callbacks read
 * those caches by row index, so they act on what that row showed at the last refresh. The page
 * buttons change _page and refresh straight away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Gui
{
    /// <summary>Twelve trees a page, with page buttons only when there are more. Replant ticks every
    /// sapling of a tree kind together.</summary>
    internal sealed class TreesWindow : WindowBase
    {
        /// <summary>
        /// Also sets the size of the row caches and the toggle and label arrays, so every per-row
        /// array is indexed 0 to 11.
        /// </summary>
        private const int PerPage = 12;

        private const float HintHeight = 62f;
        private const float LineHeight = 34f;
        private const float FellX = 30f;
        private const float ReplantX = 78f;

        /// <summary>
        /// Written on every Refresh. Unused rows get "" and an empty array, so a late callback from
        /// a hidden row does nothing.
        /// </summary>
        private readonly string[] _kinds = new string[PerPage];
        private readonly string[][] _saplings = new string[PerPage][];

        private Toggle[] _fell;
        private Toggle[] _replant;
        private Text[] _labels;
        private Button _prev;
        private Button _next;
        private Text _pageText;
        private int _page;

        protected override string Title { get { return "$vc_trees_title"; } }
        protected override float Width { get { return 520f; } }

        /// <summary>
        /// The first row's y from the panel top: -(62 + 96) = -158.
        /// </summary>
        private float ListTop { get { return -(HintHeight + 96f); } }

        /// <summary>
        /// 158 + 12 × 34 + 100 = 666, which leaves room under the last row for the page buttons and
        /// the close button.
        /// </summary>
        protected override float Height { get { return -ListTop + PerPage * LineHeight + 100f; } }

        protected override void Build(Transform root)
        {
            UiKit.Label(root, L("$vc_trees_hint"), -HintHeight, Width - 60f, HintHeight, 15);

            // Both headers sit at -(62 + 66) = -128, one line above the first row at -158.
            var fellHead = UiKit.Label(root, L("$vc_trees_fell"), -(HintHeight + 66f), 60f, 26f, 14, bold: true, align: TextAnchor.MiddleCenter);
            var replantHead = UiKit.Label(root, L("$vc_trees_replant"), -(HintHeight + 66f), 70f, 26f, 14, bold: true, align: TextAnchor.MiddleCenter);
            // Adding 14, half the 28-wide toggle, centres each header over its toggle column.
            Place(fellHead, FellX + 14f);
            Place(replantHead, ReplantX + 14f);

            _fell = new Toggle[PerPage];
            _replant = new Toggle[PerPage];
            _labels = new Text[PerPage];

            for (var i = 0; i < PerPage; i++)
            {
                // Each lambda needs its own copy of the index. Capturing i directly would leave
                // every row's callback seeing the final loop value.
                var line = i;
                // Row i sits at -158 - 34i, so the twelfth row (i = 11) is at -532.
                var y = ListTop - LineHeight * i;

                _fell[i] = UiKit.Toggle(root, FellX, y, on => OnFell(line, on));
                _replant[i] = UiKit.Toggle(root, ReplantX, y, on => OnReplant(line, on));

                // After the two toggle columns.
                _labels[i] = UiKit.Label(root, "", y - 2f, Width - 170f, LineHeight, 15);
                var rect = _labels[i].GetComponent<RectTransform>();
                // The label starts centred and is pushed 45 right to clear the toggle columns.
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x + 45f, rect.anchoredPosition.y);
            }

            _prev = UiKit.Button(root, L("$vc_prev"), -140f, 70f, 110f, 32f, () => Turn(-1));
            _next = UiKit.Button(root, L("$vc_next"), 140f, 70f, 110f, 32f, () => Turn(1));
            // -(666 - 86) = -580 from the top, level with the page buttons.
            _pageText = UiKit.Label(root, "", -(Height - 86f), 120f, 30f, 16, align: TextAnchor.MiddleCenter);
        }

        private void Place(Text head, float fromLeft)
        {
            var rect = head.GetComponent<RectTransform>();
            // Toggles are placed from the left edge, but labels are anchored at the top centre, so
            // half the width is subtracted. For the fell header: 44 - 260 = -216.
            rect.anchoredPosition = new Vector2(fromLeft - Width / 2f, rect.anchoredPosition.y);
        }

        protected override void Opened()
        {
            // Every opening starts on the first page, even when the window is reopened on another
            // building.
            _page = 0;
        }

        protected override void Refresh()
        {
            var building = Building;
            // When the target is the Town Hall, Building is null, so the list is empty and all
            // rows are hidden.
            var all = building != null ? TreeList.For(building) : new List<TreeLine>();
            var mayClick = building != null && ColonyPermissions.LocalMayManage(building);

            var pages = ListPage.Pages(all.Count, PerPage);
            // Turn changes _page with no bounds, and the list can shrink between refreshes, so the
            // page is clamped here before slicing.
            _page = ListPage.Clamp(_page, all.Count, PerPage);
            var lines = ListPage.Slice(all, _page, PerPage);

            for (var i = 0; i < PerPage; i++)
            {
                var used = i < lines.Count;
                _fell[i].gameObject.SetActive(used);
                _replant[i].gameObject.SetActive(used);
                _labels[i].gameObject.SetActive(used);

                _kinds[i] = used ? lines[i].Kind : "";
                _saplings[i] = used ? lines[i].Saplings.Select(s => s.Sapling).ToArray() : new string[0];

                if (!used)
                {
                    continue;
                }

                var line = lines[i];
                // Uses SetIsOnWithoutNotify so that showing the current state does not fire OnFell
                // or OnReplant and send a request.
                _fell[i].SetIsOnWithoutNotify(line.Fell);
                _fell[i].interactable = mayClick && line.CanFell;
                _replant[i].SetIsOnWithoutNotify(line.Replant);
                _replant[i].interactable = mayClick && line.ReplantOffered;

                _labels[i].text = Name(line) + Why(line);
            }

            var paging = pages > 1;
            _prev.gameObject.SetActive(paging);
            _next.gameObject.SetActive(paging);
            _prev.interactable = _page > 0;
            // With pages = 3, Next is greyed on _page 2 and the text reads "3 / 3".
            _next.interactable = _page < pages - 1;
            _pageText.text = paging ? string.Format("{0} / {1}", _page + 1, pages) : "";
        }

        internal static string Name(TreeLine line)
        {
            // When the token is empty, the raw kind string is shown instead.
            return line.Token.Length > 0 ? L(line.Token) : line.Kind;
        }

        /// <summary>The orange reason text; empty when nothing's in the way.</summary>
        private static string Why(TreeLine line)
        {
            // The first matching case wins. A tree that cannot be felled reports only its level
            // need, even if it also has no sapling or is in the wrong biome.
            var reason =
                !line.CanFell
                    ? string.Format(L("$vc_replant_needs_level"), line.NeedsLevel)
                    : line.Saplings.Count == 0
                        ? L("$vc_trees_no_sapling")
                        : line.ReplantNeedsLevel > 0
                            ? string.Format(L("$vc_trees_replant_needs_level"), line.ReplantNeedsLevel)
                            : line.WrongBiome
                                ? string.Format(L("$vc_replant_grows_only"), BiomeText.Names(line.Sapling.Biomes))
                                : "";

            // Orange shows because UiKit.Label turns on rich text.
            return reason.Length > 0 ? " — <color=orange>" + reason + "</color>" : "";
        }

        private void Turn(int by)
        {
            _page += by;
            Refresh();
        }

        private void OnFell(int line, bool on)
        {
            var worker = Building != null ? Building.GetComponent<WorkerModule>() : null;
            // An empty kind marks a hidden row.
            if (worker != null && _kinds[line].Length > 0)
            {
                worker.RequestSetFell(_kinds[line], on);
            }
        }

        private void OnReplant(int line, bool on)
        {
            var worker = Building != null ? Building.GetComponent<WorkerModule>() : null;
            // _saplings entries are null only before the first Refresh. After that, unused rows
            // hold an empty array and the loop does nothing.
            if (worker == null || _saplings[line] == null)
            {
                return;
            }

            // One replant tick sends one request for each sapling of the tree kind.
            foreach (var sapling in _saplings[line])
            {
                worker.RequestSetTicked(sapling, on);
            }
        }

        internal void TurnForTest(int by)
        {
            Turn(by);
        }
    }
}
