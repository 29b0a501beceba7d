/*
 * Base class for windows that list things on pages of twelve rows, each with a tick box and one
 * text column. Subclasses supply the tokens for the heading, column and hint, produce the rows,
 * and store a tick through SetTicked. Build creates the controls once. Refresh asks for all rows,
 * clamps the page, fills the visible rows and records each row's key, so that a click on a tick
 * box can be mapped back to its entry in OnTick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    // A window that keeps a list of things, a page of rows and a tick box on each.
    internal abstract class TickListWindow : WindowBase
    {
        /// <summary>
        /// Sets the number of table rows, tick boxes and key slots, and is passed to the layout.
        /// </summary>
        private const int PerPage = 12;

        private Toggle[] _ticks;
        private UiKit.TableRow[] _rows;
        private Button _prev;
        private Button _next;
        private Text _subtitle;
        private Text _foot;
        private int _page;

        protected abstract string HintToken { get; }
        protected abstract float HintHeight { get; }
        protected abstract string HeadingToken { get; }
        protected abstract string ColumnToken { get; }

        protected abstract List<TickRow> Rows();
        protected abstract void SetTicked(string key, bool on);

        /// <summary>
        /// Key behind each visible row, refreshed with the page; unused rows hold an empty string
        /// so OnTick ignores them.
        /// </summary>
        private readonly string[] _keys = new string[PerPage];

        /// <summary>
        /// Recomputed on each access from the current Width and HintHeight.
        /// </summary>
        private TickListBoxes At => TickListLayout.For(Width, HintHeight, PerPage, 1);

        protected override float Height => At.Height;

        protected override void Build(Transform root)
        {
            TickListBoxes at = At;
            List<GameObject> controls = new List<GameObject>();

            _subtitle = UiKit.Lines(root, at.Subtitle, 16, PerPage, TextAnchor.MiddleCenter);

            UiKit.Box(root, at.Box, L(HeadingToken), controls);
            UiKit.Lines(root, at.Hint, 15, 11, TextAnchor.UpperLeft).text =
                UiKit.Colored("#cbb791", L(HintToken));

            TextAnchor[] anchors = { TextAnchor.MiddleCenter, TextAnchor.MiddleLeft };
            UiKit.TableHeadings(root, at.Table, new[] { "", L(ColumnToken) }, anchors, controls);
            _ticks = new Toggle[PerPage];
            _rows = new UiKit.TableRow[PerPage];
            for (int line = 0; line < PerPage; line++)
            {
                int row = line;
                _rows[row] = UiKit.TableRowAt(root, at.Table, row, null, anchors, controls);
                UiBox place = at.Table.Row(row);
                // The y offset centres a 28-high tick box in its row, e.g. a row height of 40
                // places it 6 below the row top.
                _ticks[row] = UiKit.Toggle(root,
                    Width / 2f + TickListLayout.TickLeft(at, 0),
                    place.Top - (place.Height - 28f) / 2f,
                    on => OnTick(row, on));
            }
            _foot = UiKit.Lines(root, at.Foot, 14, 11, TextAnchor.MiddleLeft);

            _prev = UiKit.BoxButton(root, L("$vc_prev"), at.Prev, () => Turn(-1));
            _next = UiKit.BoxButton(root, L("$vc_next"), at.Next, () => Turn(1));
        }

        /// <summary>
        /// Each opening starts on the first page.
        /// </summary>
        protected override void Opened() => _page = 0;

        protected virtual string Subtitle() => HutSubtitle(Building);

        /// <summary>
        /// Empty when the hut or its type is missing; otherwise the localised type name joined to a
        /// header formatted from the hut's level.
        /// </summary>
        internal static string HutSubtitle(Buildings.ColonyBuilding hut)
            => hut != null && hut.Type != null
                ? L(hut.Type.NameToken) + "  ·  " + Words.Format("$vc_hall_header", hut.Level, 5)
                : "";

        protected override void Refresh()
        {
            _subtitle.text = Subtitle();

            // With no target the list is empty: every row hides and the footer counts zero of
            // zero.
            List<TickRow> all = Target != null ? Rows() : new List<TickRow>();
            int pages = ListPage.Pages(all.Count, PerPage);
            _page = ListPage.Clamp(_page, all.Count, PerPage);
            IReadOnlyList<TickRow> shown = ListPage.Slice(all, _page, PerPage);

            for (int row = 0; row < PerPage; row++)
            {
                bool used = row < shown.Count;
                _ticks[row].gameObject.SetActive(used);
                _rows[row].SetShown(used);
                _keys[row] = used ? shown[row].Key : "";
                if (!used)
                {
                    continue;
                }
                _ticks[row].interactable = shown[row].Enabled;
                // Sets the state without notifying, so showing stored ticks does not call back
                // into SetTicked.
                _ticks[row].SetIsOnWithoutNotify(shown[row].Ticked);
                _rows[row].Cells[1].text = shown[row].Text; 
            }

            bool paging = pages > 1;
            _prev.gameObject.SetActive(paging);
            _next.gameObject.SetActive(paging);
            _prev.interactable = _page > 0;
            _next.interactable = _page < pages - 1;

            // The footer counts ticks across all pages, not just the shown one, e.g. "5 of 14"
            // followed by page "2 / 2" when paging.
            string count = Words.Format("$vc_ticked_count", all.Count(r => r.Ticked), all.Count);
            _foot.text = UiKit.Colored("#cbb791", paging
                ? count + "  ·  " + Words.Format("$vc_list_page", _page + 1, pages) : count);
        }

        private void Turn(int by)
        {
            _page += by;
            Refresh();
        }

        private void OnTick(int line, bool on)
        {
            string key = _keys[line];
            if (!string.IsNullOrEmpty(key))
            {
                SetTicked(key, on);
            }
        }

        internal void TurnForTest(int by) => Turn(by);

        /// <summary>
        /// Toggles the first visible row whose text starts with the label, ignoring case. Setting
        /// isOn fires the toggle's callback, so SetTicked runs as for a real click. Returns
        /// "greyed" for a disabled row and null when the window is closed or no row matches.
        /// </summary>
        internal string ClickTickForTest(string label)
        {
            if (!IsOpen)
            {
                return null;
            }
            for (int row = 0; row < PerPage; row++)
            {
                if (!_ticks[row].gameObject.activeSelf
                    || !_rows[row].Cells[1].text.StartsWith(label,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!_ticks[row].interactable)
                {
                    return "greyed";
                }
                _ticks[row].isOn = !_ticks[row].isOn;
                return _ticks[row].isOn ? "ticked" : "unticked";
            }
            return null;
        }

        /// <summary>
        /// One listed entry: Key is handed to SetTicked, Text fills the column, and Enabled false
        /// greys the tick box.
        /// </summary>
        protected sealed class TickRow
        {
            public string Key = "";
            public string Text = "";
            public bool Ticked;
            public bool Enabled;
        }
    }
}
