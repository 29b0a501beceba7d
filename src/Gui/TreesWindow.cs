/*
 * Shows the tree kinds a hut knows as a paged table with a fell tick and a replant tick on each
 * row. Build creates a fixed set of PerPage rows, toggles and paging buttons once. Refresh refills
 * them from TreeList.For for the current page and caches each row's kind and sapling names in
 * _kinds and _saplings. The toggle callbacks know only their row index, so they read those caches
 * to send requests to the hut's WorkerModule. The footer counts over every tree, not just the page
 * shown.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Gui
{
    /// <summary>The trees this hut knows about, with a fell tick and a replant tick each.</summary>
    internal sealed class TreesWindow : WindowBase
    {
        private const int PerPage = 12;
        private const float HintHeight = 62f;

        /// <summary>
        /// Indexed by row slot and rewritten on every Refresh; a hidden row holds an empty string
        /// and an empty array, so its callbacks send nothing.
        /// </summary>
        private readonly string[] _kinds = new string[PerPage];
        private readonly string[][] _saplings = new string[PerPage][];
        /// <summary>
        /// No bounds check here; Refresh passes _page through ListPage.Clamp before slicing.
        /// </summary>
        private void Turn(int by) { _page += by; Refresh(); }

        private Toggle[] _fell;
        private Toggle[] _replant;
        private UiKit.TableRow[] _rows;
        private Button _prev, _next;
        private Text _subtitle, _foot;
        private int _page;

        protected override string Title => "$vc_trees_title";
        protected override float Width => 560f;
        private TickListBoxes At => TickListLayout.For(Width, HintHeight, PerPage, 2, 90f);
        protected override float Height => At.Height;

        protected override void Build(Transform root)
        {
            var b = At;
            var white = new List<GameObject>();

            _subtitle = UiKit.Lines(root, b.Subtitle, 16, PerPage, TextAnchor.MiddleCenter);
            UiKit.Box(root, b.Box, L("$vc_trees_box"), white);

            UiKit.Lines(root, b.Hint, 15, 11, TextAnchor.UpperLeft)
                .text = UiKit.Colored("#cbb791", L("$vc_trees_hint"));

            var columns = new[] { TextAnchor.MiddleCenter, TextAnchor.MiddleCenter, TextAnchor.MiddleLeft };
            UiKit.TableHeadings(root, b.Table, new[] { L("$vc_trees_fell"), L("$vc_trees_replant"), L("$vc_col_tree") }, columns, white);

            _fell = new Toggle[PerPage];
            _replant = new Toggle[PerPage];
            _rows = new UiKit.TableRow[PerPage];
            for (var line = 0; line < PerPage; line++)
            {
                // A for loop variable is shared by every iteration, so each lambda needs its own
                // copy or all rows would act on the final index.
                var l = line;
                _rows[line] = UiKit.TableRowAt(root, b.Table, line, null, columns, white);
                var row = b.Table.Row(line);
                // Offsets by half of what the row height exceeds 28, e.g. Top 100 and Height 40
                // give 94.
                var topY = row.Top - (row.Height - 28f) / 2f;
                // Column 0 of TickListLayout is the fell tick and column 1 the replant tick,
                // measured from the window's horizontal centre.
                _fell[line] = UiKit.Toggle(root, Width / 2f + TickListLayout.TickLeft(b, 0), topY, on => OnFell(l, on));
                _replant[line] = UiKit.Toggle(root, Width / 2f + TickListLayout.TickLeft(b, 1), topY, on => OnReplant(l, on));
            }

            _foot = UiKit.Lines(root, b.Foot, 14, 11, TextAnchor.MiddleLeft);
            _prev = UiKit.BoxButton(root, L("$vc_prev"), b.Prev, () => Turn(-1));
            _next = UiKit.BoxButton(root, L("$vc_next"), b.Next, () => Turn(1));
        }

        /// <summary>
        /// Reopening always starts on the first page.
        /// </summary>
        protected override void Opened() { _page = 0; }

        protected override void Refresh()
        {
            var hut = Building;
            _subtitle.text = TickListWindow.HutSubtitle(hut);

            var all = hut != null ? TreeList.For(hut) : new List<TreeLine>();
            var mayManage = hut != null && ColonyPermissions.LocalMayManage(hut);

            var pages = ListPage.Pages(all.Count, PerPage);
            _page = ListPage.Clamp(_page, all.Count, PerPage);
            var page = ListPage.Slice(all, _page, PerPage);

            for (var i = 0; i < PerPage; i++)
            {
                var shown = i < page.Count;
                _fell[i].gameObject.SetActive(shown);
                _replant[i].gameObject.SetActive(shown);
                _rows[i].SetShown(shown);
                _kinds[i] = shown ? page[i].Kind : "";
                // All sapling names for the kind are kept, because one replant tick sets every one
                // of them.
                _saplings[i] = shown ? page[i].Saplings.Select(s => s.Sapling).ToArray() : new string[0];
                if (!shown) continue;

                var line = page[i];
                // Setting the value without notifying keeps a refresh from firing OnFell or
                // OnReplant and sending the current state back as a request.
                _fell[i].SetIsOnWithoutNotify(line.Fell);
                // A tick is usable only when the local player may manage this hut and the tree
                // itself allows it.
                _fell[i].interactable = mayManage && line.CanFell;
                _replant[i].SetIsOnWithoutNotify(line.Replant);
                _replant[i].interactable = mayManage && line.ReplantOffered;

                _rows[i].Cells[2].text = Name(line) + Why(line);
            }

            var paged = pages > 1;
            _prev.gameObject.SetActive(paged); _next.gameObject.SetActive(paged);
            // With 3 pages, Prev is disabled on page 0 and Next on page 2.
            _prev.interactable = _page > 0; _next.interactable = _page < pages - 1;

            var canFell = all.Count(l => l.CanFell);
            // canFell is passed twice, so the summary can show it both beside the fell count and
            // on its own.
            var summary = Words.Pick("$vc_trees_summary", canFell, all.Count(l => l.Fell), canFell, all.Count(l => l.Replant));
            _foot.text = UiKit.Colored("#cbb791", paged ? summary + "  ·  " + Words.Format("$vc_list_page", _page + 1, pages) : summary);
        }

        /// <summary>
        /// Uses the localized token when one exists, otherwise the raw kind name.
        /// </summary>
        internal static string Name(TreeLine line) => line.Token.Length > 0 ? L(line.Token) : line.Kind;

        /// <summary>Why a tree cannot be felled or replanted, shown after its name.</summary>
        private static string Why(TreeLine line)
        {
            // Only the first matching reason is shown, so a tree that cannot be felled shows its
            // level need even when it also has no sapling.
            var reason = !line.CanFell ? Words.Format("$vc_replant_needs_level", line.NeedsLevel)
                : line.Saplings.Count == 0 ? L("$vc_trees_no_sapling")
                : line.ReplantNeedsLevel > 0 ? Words.Format("$vc_trees_replant_needs_level", line.ReplantNeedsLevel)
                : line.ReplantCostsMore ? L("$vc_trees_replant_costs_more")
                : line.WrongBiome ? Words.Format("$vc_replant_grows_only", BiomeText.Names(line.SeedSapling.Biomes))
                : "";
            // An empty reason adds nothing, so rows with no blocker show only the name.
            return reason.Length > 0 ? "  ·  <color=orange>" + reason + "</color>" : "";
        }

        private void OnFell(int line, bool on)
        {
            var worker = Building != null ? Building.GetComponent<WorkerModule>() : null;
            // An empty kind marks a hidden row, and no request is sent for it.
            if (worker != null && _kinds[line].Length > 0) worker.RequestSetFell(_kinds[line], on);
        }

        private void OnReplant(int line, bool on)
        {
            var worker = Building != null ? Building.GetComponent<WorkerModule>() : null;
            if (worker == null || _saplings[line] == null) return;
            // Sends one request per sapling, each with the same on value.
            foreach (var sapling in _saplings[line]) worker.RequestSetTicked(sapling, on);
        }

        /// <summary>
        /// Exposes paging so tests can turn pages without clicking the buttons.
        /// </summary>
        internal void TurnForTest(int by) => Turn(by);
    }
}
