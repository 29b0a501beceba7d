/*
 * Shows one building's courier needs report as a paged list of up to nine lines, with a header
 * saying whether the building has couriers and a line below listing what they have carried home.
 * Build creates the labels and paging buttons and records them in Controls; it must run before
 * Refresh, which writes into them. Refresh reads the current building through the supplied
 * delegate, takes a cached or fresh NeedsReport from its CourierDispatch, and fills the visible
 * rows. Line and State turn each NeedLine into localized text, and the paging buttons change the
 * page index and call Refresh again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    /// <summary>
    /// The colony's wants. One line per thing a building can't be stocked
    /// with: how many missing, whether the couriers are bringing it, whether
    /// there is room, whether the colony has it elsewhere. Whole numbers.
    /// Under them, what the couriers have been carrying home.
    /// </summary>
    internal sealed class NeedsTab
    {
        private const int RowCount = 9;
        private const float RowsTop = -140f;
        private const float RowStep = 30f;
        private const float ReportSeconds = 2f;
        private const int BringShown = 6;

        private readonly Func<ColonyBuilding> _building;
        private readonly List<GameObject> _controls = new();
        private readonly Text[] _labels = new Text[RowCount];
        private Text _header;
        private Text _bring;
        private Text _page;
        private Button _prev;
        private Button _next;
        private int _pageIndex;

        // The report is costly to build, so it is asked for at most this
        // often; opening the tab asks at once.
        private NeedsReport _report;
        private ColonyBuilding _reportFor;
        /// <summary>
        /// Starting at negative infinity makes the elapsed-time test pass on the very first
        /// Refresh, even if no Reset came before it.
        /// </summary>
        private float _reportAt = float.NegativeInfinity;

        public NeedsTab(Func<ColonyBuilding> building) { _building = building; }

        public IReadOnlyList<GameObject> Controls => _controls;

        public void Build(Transform root, float width, float height)
        {
            // Build can run again on a new root, so the list is emptied to drop controls from an
            // earlier build.
            _controls.Clear();

            _header = UiKit.Fitted(UiKit.Label(root, "", -105f, width - 60f, 28f, 18));
            _controls.Add(_header.gameObject);

            for (int i = 0; i < RowCount; i++)
            {
                _labels[i] = UiKit.Fitted(UiKit.Label(root, "", RowsTop - RowStep * i, width - 60f, 28f, 15));
                _controls.Add(_labels[i].gameObject);
            }

            _bring = UiKit.Fitted(UiKit.Label(root, "", -422f, width - 60f, 48f, 16));

            _prev = UiKit.Button(root, L("$vc_prev"), RowsTop, 70f, 110f, 32f, () => Turn(-1));
            _next = UiKit.Button(root, L("$vc_next"), 140f, 70f, 110f, 32f, () => Turn(1));
            _page = UiKit.Label(root, "", -(height - 86f), 120f, RowStep, 16, TextAnchor.MiddleCenter);
            _controls.AddRange(new[] { _bring.gameObject, _prev.gameObject, _next.gameObject, _page.gameObject });
        }

        /// <summary>Opened fresh: from the top.</summary>
        public void Reset()
        {
            _pageIndex = 0;
            // Dropping the cached report makes the next Refresh rebuild it at once instead of
            // waiting out ReportSeconds.
            _report = null;
        }

        public void Refresh()
        {
            ColonyBuilding building = _building();
            CourierDispatch dispatch = building != null ? building.GetComponent<CourierDispatch>() : null;
            // Without a CourierDispatch there is no report to read, so the labels keep whatever
            // they last showed.
            if (dispatch == null) return;

            // The report is rebuilt when there is none, when the tab now points at a different
            // building, or when ReportSeconds have passed: a report built at 10.0 s is reused at
            // 11.5 s and rebuilt at 12.0 s.
            if (_report == null || _reportFor != building || Time.time - _reportAt >= ReportSeconds)
            {
                _report = dispatch.Needs();
                _reportFor = building;
                _reportAt = Time.time;
            }

            WorkerModule workers = building.GetComponent<WorkerModule>();
            // Counts as having a courier only if Workers returns true and at least one worker is
            // either live or resting; the lists are read only after Workers succeeds.
            bool hasCourier = workers != null && workers.Workers(out List<Citizen> live, out List<RosterEntry> resting) && live.Count + resting.Count > 0;
            _header.text = hasCourier ? L("$vc_needs_header") : "<color=orange>" + L("$vc_needs_no_courier") + "</color>";

            List<NeedLine> lines = _report.Lines;
            int pageCount = ListPage.Pages(lines.Count, RowCount);
            // The report can shrink between rebuilds, and Turn moves the index without bounds, so
            // the index is clamped before slicing.
            _pageIndex = ListPage.Clamp(_pageIndex, lines.Count, RowCount);
            IReadOnlyList<NeedLine> shown = ListPage.Slice(lines, _pageIndex, RowCount);
            for (int i = 0; i < RowCount; i++)
            {
                bool filled = i < shown.Count;
                // Row 0 stays visible on an empty report so it can carry the "none" message.
                _labels[i].gameObject.SetActive(filled || (i == 0 && lines.Count == 0));
                if (filled)
                    _labels[i].text = Line(shown[i], dispatch);
                else if (i == 0 && lines.Count == 0)
                    _labels[0].text = L("$vc_needs_none");
            }

            _bring.text = Bring(_report.Bring);

            bool many = pageCount > 1;
            _prev.gameObject.SetActive(many);
            _next.gameObject.SetActive(many);
            _prev.interactable = _pageIndex > 0;
            // The last page is pageCount - 1, so with 3 pages Next is disabled on page index 2.
            _next.interactable = _pageIndex < pageCount - 1;
            _page.text = many ? $"{_pageIndex + 1} / {pageCount}" : "";
        }

        /// <summary>One line, as the player reads it.</summary>
        internal static string Line(NeedLine line, CourierDispatch dispatch)
        {
            ColonyBuilding where = ColonyBuilding.FindById(line.Site);
            string building = where != null && where.Type != null ? L(where.Type.NameToken) : "?";
            return string.Format(L("$vc_needs_line"), building, line.Amount, StockTab.EntryName(line.Item), State(line, dispatch));
        }

        /// <summary>What became of the gap, in the order it happens.</summary>
        private static string State(NeedLine line, CourierDispatch dispatch)
        {
            // A part counts as whole when its count covers the full gap: with Amount 5, Coming 5
            // uses the "coming all" wording and Coming 3 names the 3.
            bool Whole(int n) => n >= line.Amount;
            List<string> parts = new();

            if (line.Coming > 0)
            {
                string courier = dispatch != null ? dispatch.CourierName(line.Courier) : "";
                // An empty courier name falls back to a generic wording, so the phrase always
                // names someone.
                if (courier.Length == 0) courier = L("$vc_needs_a_courier");
                parts.Add(Whole(line.Coming) ? string.Format(L("$vc_needs_coming_all"), courier) : string.Format(L("$vc_needs_coming"), courier, line.Coming));
            }
            if (line.NoRoom)
            {
                parts.Add(L("$vc_needs_no_room"));
            }
            if (line.Waiting > 0)
            {
                parts.Add(Whole(line.Waiting) ? L("$vc_needs_waiting_all") : string.Format(L("$vc_needs_waiting"), line.Waiting));
            }
            if (line.Elsewhere > 0)
            {
                ColonyBuilding where = ColonyBuilding.FindById(line.ElsewhereAt);
                string building = where != null && where.Type != null ? L(where.Type.NameToken) : "?";
                parts.Add(Whole(line.Elsewhere) ? string.Format(L("$vc_needs_elsewhere_all"), building) : string.Format(L("$vc_needs_elsewhere"), line.Elsewhere, building));
            }
            if (line.Missing > 0)
            {
                parts.Add(Whole(line.Missing) ? "<color=orange>" + L("$vc_needs_missing_all") + "</color>" : "<color=orange>" + string.Format(L("$vc_needs_missing"), line.Missing) + "</color>");
            }

            // Parts keep the order added above; with none set, the state is an empty string.
            return string.Join("; ", parts.ToArray());
        }

        /// <summary>The tab's second line: what the couriers have been carrying home.</summary>
        internal static string Bring(IReadOnlyList<KeepEntry> bring)
        {
            // A null list is treated the same as an empty one.
            if (bring == null || bring.Count == 0) return L("$vc_needs_bring_none");

            // At most BringShown entries are listed, so with 8 entries the first 6 appear,
            // followed by "…".
            string listed = string.Join(", ", bring.Take(BringShown).Select(b => string.Format("{0} {1}", b.Amount, StockTab.EntryName(b.Item))).ToArray());
            return string.Format(L("$vc_needs_bring"), listed + (bring.Count > BringShown ? "…" : ""));
        }

        /// <summary>
        /// Refresh runs straight after the change, so the new page and the button states appear at
        /// once.
        /// </summary>
        private void Turn(int by) { _pageIndex += by; Refresh(); }

        private static string L(string token) => Localization.instance.Localize(token);
    }
}
