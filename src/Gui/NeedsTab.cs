/*
 * Shows a hut's delivery requests as a paged list. Build lays out a header, a fixed set of row
 * labels, a "bring" footer and page buttons, and it must run before Refresh, which writes into
 * them. Refresh takes the hut from the supplied delegate and reuses a cached CourierDispatch
 * report for up to two seconds. It slices one page of the report's lines into the rows and moves
 * the footer up under the last row in use. Line and State word a single request, and Bring words
 * the footer. Turn only shifts the page index and leaves the bounds to Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    // “Needs” page of a hut window: what the hut's carriers are asked to bring and where each
    // request stands, a page of rows at a time.
    internal sealed class NeedsTab
    {
        /// <summary>
        /// Rows per page. _labels is sized by it, and each page slice is this many lines long.
        /// </summary>
        private const int RowCount = 9;
        private const float BringHeight = 48f;              // room for the “bring” line to wrap
        private const float ReportSeconds = 2f;             // no need to ask the carriers every frame
        /// <summary>
        /// Bring names at most this many entries and marks any further ones with an ellipsis.
        /// </summary>
        private const int BringShown = 6;

        /// <summary>
        /// Called on every Refresh, so the tab follows whichever hut the delegate returns at that
        /// moment. It may return null.
        /// </summary>
        private readonly Func<ColonyBuilding> _building;
        /// <summary>
        /// Cleared and refilled by Build, so building again does not leave the old widgets listed.
        /// </summary>
        private readonly List<GameObject> _controls = new List<GameObject>();
        private readonly Text[] _labels = new Text[RowCount];
        private Text _header;
        private Text _bring;
        private Text _page;
        private Button _prev;
        private Button _next;
        private int _pageIndex;
        /// <summary>
        /// Kept from Build so Refresh can reposition the footer through FootAfter.
        /// </summary>
        private HutListBoxes _at;

        /// <summary>
        /// The cached report, the hut it was taken for and the time it was taken. Starting at
        /// negative infinity makes the first Refresh always ask.
        /// </summary>
        private NeedsReport _report;
        private ColonyBuilding _reportFor;
        private float _reportAt = float.NegativeInfinity;

        public NeedsTab(Func<ColonyBuilding> building)
        {
            _building = building;
        }

        public IReadOnlyList<GameObject> Controls
        {
            get { return _controls; }
        }

        public void Build(Transform root)
        {
            _controls.Clear();
            HutListBoxes at = _at = HutWindowLayout.List(RowCount, BringHeight);

            _header = UiKit.Lines(root, at.Header, 17, 12, TextAnchor.UpperLeft);
            _controls.Add(_header.gameObject);
            for (int i = 0; i < RowCount; i++)
            {
                _labels[i] = UiKit.Lines(root, at.Row(i), 15, 11, TextAnchor.MiddleLeft);
                _controls.Add(_labels[i].gameObject);
            }

            _bring = UiKit.Lines(root, at.Foot, 16, 11, TextAnchor.UpperLeft);
            _prev = UiKit.BoxButton(root, L("$vc_prev"), at.Prev, delegate { Turn(-1); });
            _next = UiKit.BoxButton(root, L("$vc_next"), at.Next, delegate { Turn(1); });
            _page = UiKit.Lines(root, at.Page, 15, 11, TextAnchor.MiddleCenter);
            _controls.AddRange(new[] { _bring.gameObject, _prev.gameObject, _next.gameObject, _page.gameObject });
        }

        /// <summary>
        /// Sends the view back to the first page and drops the cached report, so the next Refresh
        /// asks the carriers again instead of waiting out ReportSeconds.
        /// </summary>
        public void Reset()
        {
            _pageIndex = 0;
            _report = null;
        }

        public void Refresh()
        {
            ColonyBuilding hut = _building();
            CourierDispatch dispatch =
                hut != null ? hut.GetComponent<CourierDispatch>() : null;
            if (dispatch == null)
            {
                // Without a dispatch component there is nothing to report, and the widgets keep
                // whatever they showed last.
                return;
            }

            // The report is asked for again only when it is stale or belongs to another hut.
            if (_report == null || _reportFor != hut || Time.time - _reportAt >= ReportSeconds)
            {
                // With a report taken at 10.0 s, a refresh at 11.5 s reuses it and one at 12.0 s
                // asks again; switching to another hut asks at once.
                _report = dispatch.Needs();
                _reportFor = hut;
                _reportAt = Time.time;
            }

            WorkerModule crew = hut.GetComponent<WorkerModule>();
            List<Citizen> arrived;
            List<RosterEntry> coming;
            // The header counts both citizens already at work and roster entries still on their
            // way. A missing WorkerModule, or a false return from Workers, short-circuits before
            // the out lists are read, and the orange no-courier header is shown.
            bool anyone = crew != null && crew.Workers(out arrived, out coming) && arrived.Count + coming.Count > 0;
            _header.text = anyone ? L("$vc_needs_header") : "<color=orange>" + L("$vc_needs_no_courier") + "</color>";

            List<NeedLine> lines = _report.Lines;
            int pages = ListPage.Pages(lines.Count, RowCount);
            // Turn steps the index and calls Refresh, so the stored index always passes through
            // ListPage.Clamp before it is used to slice.
            _pageIndex = ListPage.Clamp(_pageIndex, lines.Count, RowCount);
            IReadOnlyList<NeedLine> shown = ListPage.Slice(lines, _pageIndex, RowCount);
            for (int i = 0; i < RowCount; i++)
            {
                bool occupied = i < shown.Count;
                // Unused rows are hidden, except row 0, which stays visible to carry the "none"
                // text when the report has no lines at all.
                _labels[i].gameObject.SetActive(occupied || (i == 0 && lines.Count == 0));
                if (occupied)
                {
                    _labels[i].text = Line(shown[i], dispatch);
                }
                else if (i == 0 && lines.Count == 0)
                {
                    _labels[0].text = L("$vc_needs_none");
                }
            }

            _bring.text = Bring(_report.Bring);
            // The footer is placed after the rows actually shown, so a short last page does not
            // leave a gap above it.
            UiKit.Put(_bring.rectTransform, _at.FootAfter(shown.Count));
            // The page buttons and the counter appear only when there is more than one page, and
            // each button is disabled at its own end of the range.
            bool turning = pages > 1;
            _prev.gameObject.SetActive(turning);
            _next.gameObject.SetActive(turning);
            _prev.interactable = _pageIndex > 0;
            _next.interactable = _pageIndex < pages - 1;
            _page.text = turning ? Words.Format("$vc_list_page", _pageIndex + 1, pages) : "";
        }

        // One request: the site, what it needs and where that stands.
        internal static string Line(NeedLine line, CourierDispatch dispatch)
        {
            // A site that no longer resolves by id, or that has no type, is named "?" rather than
            // failing the row.
            ColonyBuilding site = ColonyBuilding.FindById(line.Site);
            string name = site != null && site.Type != null ? L(site.Type.NameToken) : "?";
            return Words.Format("$vc_needs_line", name, line.Amount, StockTab.EntryName(line.Item), State(line, dispatch));
        }

        // Each state joined with “; ”.
        private static string State(NeedLine line, CourierDispatch dispatch)
        {
            // Whole chooses between the "all" wording and the counted one. With Amount 10, Coming
            // 10 gives the all-coming text, while Coming 4 gives the text that shows 4.
            bool Whole(int n)
            {
                return n >= line.Amount;
            }

            // States are added in a fixed order: coming, no room, waiting, elsewhere, missing. A
            // line with none of them yields an empty string.
            List<string> states = new List<string>();
            if (line.Coming > 0)
            {
                // With no dispatch, or an empty courier name, a generic courier word stands in.
                string courier = dispatch != null ? dispatch.CourierName(line.Courier) : "";
                if (courier.Length == 0)
                {
                    courier = L("$vc_needs_a_courier");
                }
                states.Add(Whole(line.Coming) ? Words.Format("$vc_needs_coming_all", courier) : Words.Format("$vc_needs_coming", courier, line.Coming));
            }
            if (line.NoRoom)
            {
                states.Add(L("$vc_needs_no_room"));
            }
            if (line.Waiting > 0)
            {
                states.Add(Whole(line.Waiting) ? L("$vc_needs_waiting_all") : Words.Format("$vc_needs_waiting", line.Waiting));
            }
            if (line.Elsewhere > 0)
            {
                ColonyBuilding stored = ColonyBuilding.FindById(line.ElsewhereAt);
                string name = stored != null && stored.Type != null ? L(stored.Type.NameToken) : "?";
                states.Add(Whole(line.Elsewhere) ? Words.Format("$vc_needs_elsewhere_all", name) : Words.Format("$vc_needs_elsewhere", line.Elsewhere, name));
            }
            if (line.Missing > 0)
            {
                // Only the missing part is coloured orange, the same colour the header uses for
                // its warning.
                states.Add(Whole(line.Missing)
                    ? "<color=orange>" + L("$vc_needs_missing_all") + "</color>"
                    : "<color=orange>" + Words.Format("$vc_needs_missing", line.Missing) + "</color>");
            }
            return string.Join("; ", states.ToArray());
        }

        // What the report asks to bring, the first few by name.
        internal static string Bring(IReadOnlyList<KeepEntry> bring)
        {
            // Null and empty both give the "nothing to bring" text.
            if (bring == null || bring.Count == 0)
            {
                return L("$vc_needs_bring_none");
            }
            // With eight entries, the first six are worded as an amount and an item and joined,
            // and an ellipsis follows because 8 exceeds BringShown.
            string items = Words.Join(bring.Take(BringShown).Select(delegate (KeepEntry b) { return Words.Format("$vc_amount_item", b.Amount, StockTab.EntryName(b.Item)); }));
            return Words.Format("$vc_needs_bring", items + (bring.Count > BringShown ? "…" : ""));
        }

        private void Turn(int by)
        {
            // There is no bounds check here, because Refresh clamps the index and the buttons are
            // disabled at either end.
            _pageIndex += by;
            Refresh();
        }

        /// <summary>
        /// Resolves $ tokens through the game's Localization instance.
        /// </summary>
        private static string L(string token)
        {
            return Localization.instance.Localize(token);
        }
    }
}
