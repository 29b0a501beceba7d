using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Gui
{
    /// <summary>
    /// The Town Hall window: an overview of the colony, the settlers registry,
    /// the colony's work orders, its saga and deeds, and the camp's levels and
    /// stock. The hall is read afresh on every refresh.
    /// </summary>
    internal sealed class TownHallWindow : WindowBase
    {
        protected override string Title { get { return "$vc_town_hall"; } }
        protected override float Width { get { return 760f; } }
        protected override float Height { get { return 740f; } }
        // The close button belongs with its neighbours rather than over them.
        protected override float CloseX { get { return 0f; } }

        private readonly List<GameObject> _citizensControls = new List<GameObject>();
        private readonly List<GameObject> _sagaControls = new List<GameObject>();
        private readonly List<GameObject> _ordersControls = new List<GameObject>();
        private readonly List<GameObject> _campControls = new List<GameObject>();
        private enum CampPart { Levels, Stock }

        private const int RowsPerPage = 10;
        private const int SagaPerPage = 12;
        private const float RowsTop = -210f;
        private const float RowStep = 30f;
        private const float CitizenRowsTop = -275f;
        private enum Tab { Overview, People, Work, Saga, Camp }
        private Tab _tab = Tab.Overview;
        private CampPart _campPart = CampPart.Levels;

        // The five-tab bar stays up on every page, so there is one menu to learn
        // and nothing carries back from one tab to the next.
        private Button _overviewTab;
        private Button _citizensTab;
        private Button _sagaTab;
        private Button _ordersTab;
        private Button _hallTab;
        private Button _campLevels;
        private Button _campStock;
        private StockTab _stock;
        private HallTab _hall;
        // The player's own settings, under the keep list on the Camp tab's stock part.
        private YourSettingsBox _yours;

        private Text _deeds;
        private Text _header;
        private Text _summary;
        private Button _prev;
        private Button _next;
        private Button _recall;
        private Button _alarm;
        private Button _report;
        private Text _message;

        private int _citizenPage;

        private Text _saga;
        private Button _newer;
        private Button _older;
        private int _sagaPage;

        private Text _ordersHeader;
        private Text _ordersNeeds;
        private Text _orderDetail;
        private Button _orderPrev;
        private Button _orderNext;
        private Button _orderFirst;
        private Button _orderAside;
        private Button _orderCancel;
        // Load what they need, then hand it over. Works on the order whose file
        // is open, else the first one that can be handed to.
        private Button _orderHandOver;

        private const int OrdersPerPage = 8;
        private int _orderPage;
        private const float NeedsRefreshSeconds = 2f;

        private Button _creativeEat;

        // The Overview tab -- what a player reads first, in plain words.
        private const float CampPartTop = -36f;
        private readonly List<GameObject> _overviewControls = new List<GameObject>();
        private Text _ovSubtitle, _ovSettlers, _ovFood, _ovMood, _ovNewcomer;
        private Text _ovBuilders, _ovStore, _ovSteps;
        private Button _ovHandOver;

        protected override void Build(Transform root)
        {
            _citizensControls.Clear();
            _sagaControls.Clear();
            _ordersControls.Clear();
            _campControls.Clear();
            _rows.Clear(); _rowIds.Clear();
            _orderRows.Clear(); _orderIds.Clear();

            // Every page has all five tabs so there is one menu to learn.
            // Levels and Stock are the two parts of the Camp tab.
            _overviewTab = UiKit.TopButton(root, L("$vc_tab_overview"), -284f, -62f, 132f, 34f,
                () => Show(Tab.Overview));
            _citizensTab = UiKit.TopButton(root, L("$vc_tab_people"), -142f, -62f, 132f, 34f,
                () => Show(Tab.People));
            _ordersTab = UiKit.TopButton(root, L("$vc_tab_work"), 0f, -62f, 132f, 34f,
                () => Show(Tab.Work));
            _sagaTab = UiKit.TopButton(root, L("$vc_tab_saga"), 142f, -62f, 132f, 34f,
                () => Show(Tab.Saga));
            _hallTab = UiKit.TopButton(root, L("$vc_tab_hall"), 284f, -62f, 132f, 34f,
                () => Show(Tab.Camp));
            // The buttons stay their width; only the words become as big as will fit.
            foreach (Button tab in new[] { _overviewTab, _citizensTab, _ordersTab, _sagaTab, _hallTab })
            {
                Text tabText = tab.GetComponentInChildren<Text>();
                tabText.resizeTextForBestFit = true;
                // The minimum best-fit size borrows the SagaPerPage value of 12 as a font size.
                tabText.resizeTextMinSize = SagaPerPage;
                tabText.resizeTextMaxSize = tabText.fontSize;
            }

            BuildOverview(root);

            float labelW = Width - 60f;

            _header = UiKit.Label(root, "", -105f, labelW, 28f, 20);
            _summary = UiKit.Label(root, "", -135f, labelW, 135f, 16);
            _summary.resizeTextForBestFit = true;
            // Same borrowed minimum of 12 as the tab labels; the summary grows past one line, so
            // its box is 135 high.
            _summary.resizeTextMinSize = SagaPerPage;
            _summary.resizeTextMaxSize = 16;
            _citizensControls.Add(_header.gameObject);
            _citizensControls.Add(_summary.gameObject);

            for (int i = 0; i < RowsPerPage; i++)
            {
                int row = i;
                Button button = UiKit.TopButton(root, "", 0f, CitizenRowsTop - i * RowStep, Width - 70f, 28f,
                    () => Choose(row));
                // A rich-text line can be wider than its button, so the text is
                // sized to fit it, as the tab buttons already are.
                Text buttonText = button.GetComponentInChildren<Text>();
                buttonText.alignment = TextAnchor.MiddleLeft;
                buttonText.supportRichText = true;
                buttonText.fontSize = 15;
                buttonText.resizeTextForBestFit = true;
                buttonText.resizeTextMinSize = 11;
                buttonText.resizeTextMaxSize = 15;
                _rows.Add(button);
                _rowIds.Add("");
                _citizensControls.Add(button.gameObject);
            }

            _message = UiKit.Fitted(UiKit.Label(root, "", -581f, Width - 60f, 28f, 16, false, TextAnchor.MiddleCenter));
            _citizensControls.Add(_message.gameObject);

            _prev = UiKit.Button(root, L("$vc_prev"), -220f, 75f, 120f, 36f, () => TurnCitizenPage(-1));
            _next = UiKit.Button(root, L("$vc_next"), -90f, 75f, 120f, 36f, () => TurnCitizenPage(1));
            _recall = UiKit.Button(root, L("$vc_recall"), 160f, 75f, 180f, 36f, RecallChosen);
            _citizensControls.Add(_prev.gameObject);
            _citizensControls.Add(_next.gameObject);
            _citizensControls.Add(_recall.gameObject);

            float Pad = Width - 60f;           // both tabs' label block
            float sagaWidth = Pad * 0.6f;
            float deedsWidth = Pad - sagaWidth - 20f;
            _saga = UiKit.Label(root, "", -105f, sagaWidth, 470f, 15);
            // The saga column is moved left by half the width it gives up; with Width 760, Pad is
            // 700, the saga is 420 wide and moves by -140.
            Shift(_saga, -(Pad - sagaWidth) / 2f);
            _deeds = UiKit.Label(root, "", -105f, deedsWidth, 300f, 15);
            // The deeds column is moved right by half its spare width; with Pad 700 it is 260 wide
            // and moves by +220, leaving a 20 gap between the columns.
            Shift(_deeds, (Pad - deedsWidth) / 2f);
            _newer = UiKit.Button(root, L("$vc_newer"), -90f, 75f, 150f, 36f, () => TurnSagaPage(-1));
            _older = UiKit.Button(root, L("$vc_older"), 90f, 75f, 150f, 36f, () => TurnSagaPage(1));
            _sagaControls.Add(_saga.gameObject);
            _sagaControls.Add(_deeds.gameObject);
            _sagaControls.Add(_newer.gameObject);
            _sagaControls.Add(_older.gameObject);

            _ordersHeader = UiKit.Label(root, "", -105f, Width - 60f, 28f, 20);
            _ordersNeeds = UiKit.Label(root, "", -135f, Width - 220f, 50f, 16);
            // Set back to the left so the hand-over button fits beside it.
            RectTransform needsRect = _ordersNeeds.GetComponent<RectTransform>();
            // The needs label is 160 narrower than the header and moved 80 left, so its right edge
            // ends 160 short and leaves room for the 140-wide button.
            needsRect.anchoredPosition = new Vector2(needsRect.anchoredPosition.x - 80f, needsRect.anchoredPosition.y);
            _orderHandOver = UiKit.TopButton(root, L("$vc_handover"), Width / 2f - 100f, -135f, 140f, 32f, HandOverChosen);
            _ordersControls.Add(_ordersHeader.gameObject);
            _ordersControls.Add(_ordersNeeds.gameObject);
            _ordersControls.Add(_orderHandOver.gameObject);

            for (int i = 0; i < OrdersPerPage; i++)
            {
                int row = i;
                Button button = UiKit.TopButton(root, "", 0f, RowsTop - i * RowStep, Width - 70f, 28f,
                    () => ChooseOrder(row));
                // Shrinks to fit rather than clipping.
                Text buttonText = button.GetComponentInChildren<Text>();
                buttonText.alignment = TextAnchor.MiddleLeft;
                buttonText.resizeTextForBestFit = true;
                buttonText.resizeTextMinSize = 11;
                buttonText.resizeTextMaxSize = 15;
                buttonText.supportRichText = true;
                buttonText.fontSize = 15;
                _orderRows.Add(button);
                _orderIds.Add("");
                _ordersControls.Add(button.gameObject);
            }

            _orderDetail = UiKit.Label(root, "", -456f, Width - 60f, 125f, 15);
            _ordersControls.Add(_orderDetail.gameObject);

            _orderPrev = UiKit.Button(root, L("$vc_prev"), -268f, 75f, 76f, 36f, () => TurnOrderPage(-1));
            _orderNext = UiKit.Button(root, L("$vc_next"), -188f, 75f, 76f, 36f, () => TurnOrderPage(1));
            _orderFirst = UiKit.Button(root, L("$vc_order_do_first"), -80f, 75f, 120f, 36f, FirstChosen);
            _orderAside = UiKit.Button(root, L("$vc_order_set_aside"), 46f, 75f, 120f, 36f, AsideChosen);
            _orderCancel = UiKit.Button(root, L("$vc_order_cancel"), 190f, 75f, 150f, 36f, CancelChosen);
            foreach (Button button in new[] { _orderPrev, _orderNext, _orderFirst, _orderAside, _orderCancel })
                _ordersControls.Add(button.gameObject);

            // The Camp tab has two parts -- its own levels and upgrades, and
            // everything the colony keeps. The stock side is StockTab's own page.
            // Its owner reads the Town Hall this window is showing, so replacing
            // the Town Hall puts the next hall's stock on screen.
            _stock = new StockTab(() => Building, hall => { Close(); Windows.StockAdd.Open(hall); });
            _stock.Build(root, CampWindowLayout.Camp().Keep, true);
            _yours = new YourSettingsBox(ScaleToSetting, () => Target, OpenOn);
            _yours.Build(root, CampWindowLayout.Camp(), Width);

            // Its own levels, costs and upgrade, on a page of its own.
            _hall = new HallTab(() => Building);
            _hall.Build(root, CampWindowLayout.Camp());

            // The two parts of the Camp tab: its own levels and upgrades, or
            // everything the colony keeps.
            _campLevels = UiKit.TopButton(root, L("$vc_camp_part_levels"), -80f, -100f, 150f, 28f, () => ShowCampPart(CampPart.Levels));
            _campStock = UiKit.TopButton(root, L("$vc_tab_stock"), 80f, -100f, 150f, 28f, () => ShowCampPart(CampPart.Stock));
            _campControls.Add(_campLevels.gameObject);
            _campControls.Add(_campStock.gameObject);

            _alarm = UiKit.Button(root, "", CampWindowLayout.Alarm.X, 25f, CampWindowLayout.Alarm.Width,
                36f, () =>
            {
                TownHallModule townHall = Building != null ? Building.GetComponent<TownHallModule>() : null;
                if (townHall != null && Player.m_localPlayer != null)
                    townHall.RequestAlarm(!townHall.AlarmOn, Player.m_localPlayer.transform.position);
            });
            _report = UiKit.Button(root, L("$vc_report_problem"), CampWindowLayout.Report.X, 25f, CampWindowLayout.Report.Width, 30f,
                () => PressReport(false));
            Button feedback = UiKit.Button(root, L("$vc_feedback"), CampWindowLayout.Feedback.X, 25f, CampWindowLayout.Feedback.Width, 30f,
                PressFeedback);
            UiKit.Tooltip(_alarm, ButtonHelp.Alarm); UiKit.Tooltip(_recall, ButtonHelp.RecallSettler);
            UiKit.Tooltip(_ovHandOver, ButtonHelp.HandOver); UiKit.Tooltip(_orderHandOver, ButtonHelp.HandOver);
            UiKit.Tooltip(_orderFirst, ButtonHelp.DoFirst); UiKit.Tooltip(_orderAside, ButtonHelp.SetAside);
            // Longer words shrink to fit these smaller buttons.
            foreach (Button small in new[] { _report, feedback })
            {
                Text text = small.GetComponentInChildren<Text>();
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = 11;
                text.resizeTextMaxSize = 14;
            }

            Show(Tab.Overview);
        }

        private static void Shift(Text label, float x)
        {
            RectTransform rect = label.GetComponent<RectTransform>();
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x + x, rect.anchoredPosition.y);
        }


        // The shared action, here so tests can push it by hand.
        internal void PressReport(bool test)
        {
            string line = ReportProblem.Run("the Town Hall window", test);
            ShowReportButton();
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, line);
        }

        // The other half of it: not a crash to file but a word to say, from
        // inside the game.
        internal void PressFeedback()
        {
            Close();
            Windows.Feedback.Show(false);
        }

        // The button names what can be done; once a report is under way it says
        // so and stays dim.
        private void ShowReportButton()
        {
            bool gone = ReportProblem.Busy;
            // Once a report is under way the button is relabelled and dimmed until ReportProblem
            // is no longer busy.
            UiKit.SetLabel(_report, L(gone ? "$vc_report_done" : "$vc_report_problem"));
            _report.interactable = !gone;
        }

        // Opening it starts at the first page and says nothing left over from
        // the last time.
        protected override void Opened()
        {
            _citizenPage = 0;
            _sagaPage = 0;
            _orderPage = 0;
            _chosenId = "";
            _chosenOrder = "";
            // Negative infinity makes the first refresh after opening recount the needs at once
            // instead of showing the text left from the last time.
            _needsAt = float.NegativeInfinity;
            _message.text = "";
            _stock?.Reset();
            _hall?.Reset();
            _campPart = CampPart.Levels;

            Show(Tab.Overview);
        }

        /// <summary>
        /// Shows a line on the People tab and on both parts of the Camp tab.
        /// </summary>
        internal void ShowMessage(string text)
        {
            _message.text = text;
            _stock?.ShowMessage(text);
            _hall?.ShowMessage(text);
        }

        /// <summary>A stock reply: on the Camp tab's stock part only.</summary>
        internal void ShowStockMessage(string text) => _stock?.ShowMessage(text);

        private void Show(Tab tab)
        {
            _tab = tab;
            foreach (GameObject control in _overviewControls) control.SetActive(tab == Tab.Overview);
            foreach (GameObject control in _citizensControls) control.SetActive(tab == Tab.People);
            foreach (GameObject control in _sagaControls) control.SetActive(tab == Tab.Saga);
            foreach (GameObject control in _ordersControls) control.SetActive(tab == Tab.Work);
            foreach (GameObject control in _campControls) control.SetActive(tab == Tab.Camp);
            // StockTab and HallTab must already be built here; Show runs at the end of Build,
            // after both exist.
            foreach (GameObject control in _stock.Controls) control.SetActive(tab == Tab.Camp && _campPart == CampPart.Stock);
            foreach (GameObject control in _yours.Controls) control.SetActive(tab == Tab.Camp && _campPart == CampPart.Stock);
            foreach (GameObject control in _hall.Controls) control.SetActive(tab == Tab.Camp && _campPart == CampPart.Levels);

            // The current tab's button is dimmed and unpressable, so the tabs
            // double as the list of where you are.
            _overviewTab.interactable = tab != Tab.Overview;
            _citizensTab.interactable = tab != Tab.People;
            _sagaTab.interactable = tab != Tab.Saga;
            _ordersTab.interactable = tab != Tab.Work;
            _hallTab.interactable = tab != Tab.Camp;
            // The two Camp part buttons track the remembered part even on other tabs, where they
            // are hidden.
            _campLevels.interactable = _campPart != CampPart.Levels;
            _campStock.interactable = _campPart != CampPart.Stock;
            // The tip belongs on the page where the stock is.
            if (tab == Tab.Camp && _campPart == CampPart.Stock)
                HuginTips.Show("vc_tip_stock");

            // Build calls Show before any building may be set, so the refresh is skipped until
            // there is one.
            if (Building != null) Refresh();
        }

        // The Camp tab has two parts: its own levels and upgrades, or everything
        // the colony keeps. Separate pages so that each part has room.
        private void ShowCampPart(CampPart part)
        {
            _campPart = part;
            Show(Tab.Camp);
        }

        protected override void BuildCreative(CreativeBar bar)
        {
            bar.Add("$vc_creative_finish_all", "$vc_creative_finish_all_hover", () => HallModule()?.FinishAllNow(), () => HallModule() != null);
            // The level buttons are offered only between 1 and 5, so level up stops at 5 and level
            // down stops at 1.
            bar.Add("$vc_creative_level_up", "$vc_creative_level_hover", () => HallModule()?.RequestCreative(HallCreativeAction.SetLevel, Building.Level + 1), () => HallModule() != null && Building.Level < 5);
            bar.Add("$vc_creative_level_down", "$vc_creative_level_hover", () => HallModule()?.RequestCreative(HallCreativeAction.SetLevel, Building.Level - 1), () => HallModule() != null && Building.Level > 1);
            bar.Add("$vc_creative_add1", "$vc_creative_add_hover", () => HallModule()?.RequestCreative(HallCreativeAction.AddSettlers, 1), () => HallModule() != null);
            bar.Add("$vc_creative_add5", "$vc_creative_add_hover", () => HallModule()?.RequestCreative(HallCreativeAction.AddSettlers, 5), () => HallModule() != null);
            // Sends 1 to turn eating off and 0 to turn it on, read from the building's stored
            // flag.
            _creativeEat = bar.Add("$vc_creative_eat_button_off", "$vc_creative_eat_hover", () => HallModule()?.RequestCreative(HallCreativeAction.EatOff, !EatOff() ? 1 : 0), () =>
            {
                // The enabled check also renames the button, so its label follows the stored flag
                // each time the bar asks.
                if (HallModule() == null || !Creative.WorldNoBuildCost()) return false;
                UiKit.SetLabel(_creativeEat, L(EatOff() ? "$vc_creative_eat_button_on" : "$vc_creative_eat_button_off"));
                return true;
            });
            bar.Add("$vc_creative_camp_build", "$vc_creative_build_hover", () => CampSite()?.RequestCreative(CreativeAction.Build),
                () => { BuildOrderRecord testOrder = CampSite()?.Order; return testOrder != null && testOrder.State != BuildState.Done && testOrder.Kind != OrderKind.Remove; });
            bar.Add("$vc_creative_camp_repair", "$vc_creative_repair_hover", () => CampSite()?.RequestCreative(CreativeAction.Repair), () => CampSite() != null && CampSite().Order != null && CampSite().IsBuilt);
        }

        private TownHallModule HallModule()
        {
            return Building != null ? Building.GetComponent<TownHallModule>() : null;
        }

        private ConstructionModule CampSite()
        {
            return Building != null ? Building.GetComponent<ConstructionModule>() : null;
        }

        private bool EatOff()
        {
            ZNetView view = Building != null ? Building.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && view.GetZDO().GetInt("vc_colony_eat_off", 0) == 1;
        }

        protected override void Refresh()
        {
            TownHallModule townHall = Building != null ? Building.GetComponent<TownHallModule>() : null;
            // With no Town Hall on the building, nothing is refreshed, not even the alarm button.
            if (townHall == null) return;
            UiKit.SetLabel(_alarm, L(townHall.AlarmOn ? "$vc_alarm_clear" : "$vc_alarm_sound"));
            _alarm.interactable = ColonyPermissions.LocalMayManage(Building);
            ShowReportButton();

            if (_tab == Tab.Overview) RefreshOverview(townHall);
            else if (_tab == Tab.People) RefreshCitizens(townHall);
            else if (_tab == Tab.Saga) RefreshSaga(townHall);
            else if (_tab == Tab.Camp && _campPart == CampPart.Stock) { _stock.Refresh(); _yours.Refresh(); }
            else if (_tab == Tab.Camp) _hall.Refresh();
            else RefreshOrders();
        }

        /// <summary>
        /// The settlers: who is here, where each works, and what each is about.
        /// </summary>
        private void RefreshCitizens(TownHallModule townHall)
        {
            ColonyRoster roster = townHall.Roster;
            IReadOnlyList<RosterEntry> entries = roster.Entries;

            int idle = entries.Count(e => string.IsNullOrEmpty(e.Workplace));
            _header.text = string.Format(L("$vc_citizens_count"), entries.Count, idle);
            _summary.text = L("$vc_page_choose");

            // Clamped before the rows are read, so a roster that has shrunk since the page was
            // turned still shows its last page rather than an empty one.
            _citizenPage = RosterPage.ClampPage(_citizenPage, entries.Count, RowsPerPage);
            // A roster that shrinks can leave the choice behind.
            _chosenId = RosterPage.KeepChoice(_chosenId, entries);

            IReadOnlyList<RosterEntry> page = RosterPage.Rows(entries, _citizenPage, RowsPerPage);
            HashSet<string> HereNow = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
            // The day in the world, so "last seen" can be told in days.
            int Today = EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
            for (int i = 0; i < RowsPerPage; i++)
            {
                bool Live = i < page.Count;
                // Each of the RowsPerPage buttons is reused across pages; a row past the end of
                // the page is hidden and its id cleared, so Choose on it does nothing.
                _rows[i].gameObject.SetActive(Live);
                _rowIds[i] = Live ? page[i].CitizenId : "";
                if (Live)
                {
                    RosterEntry e = page[i];
                    string title = string.IsNullOrEmpty(e.Job) ? "" : JobDefinitions.TitleOf(e.Job);
                    string state = e.IsMissing
                        ? "<color=orange>" + L("$vc_status_missing") + "</color> (" + string.Format(L("$vc_last_seen"), e.MissingSinceDay) + ")"
                        : L(e.Status);
                    string seen = CitizenLine.SeenToken(e.LastSeenDay, Today);
                    // A workplace that is no longer there is not somewhere to be
                    // far from, so the word is left off rather than contradicted.
                    bool homeGone = !string.IsNullOrEmpty(e.Workplace) && ColonyBuilding.FindById(e.Workplace) == null;
                    // A missing member's state already carries how long they have
                    // been gone; a live one who is not here gets when they were seen.
                    if (!e.IsMissing && !HereNow.Contains(e.CitizenId) && (seen != "$vc_far_away" || !homeGone))
                        state += " <color=#c8c8c8>(" + string.Format(L(seen), e.LastSeenDay) + ")</color>";
                    string rest = CitizenLine.Format(e.Name, title, state, WorkplaceName(e.Workplace));
                    // The marker says which row the panel is about.
                    string highlight = e.CitizenId == _chosenId ? "<color=orange>▶</color> " : "   ";
                    UiKit.SetLabel(_rows[i], highlight + rest);
                }
            }

            int pages = RosterPage.Pages(entries.Count, RowsPerPage);
            _prev.interactable = _citizenPage > 0;
            _next.interactable = _citizenPage < pages - 1;

            Citizen chosen = ChosenCitizen(roster);
            // Both lookups run on the same id; a missing settler gives no live citizen, so at most
            // one of chosen and missing is set.
            RosterEntry missing = MissingChosen(townHall);
            // The panel runs to whatever its lines need.
            if (chosen != null)
                _summary.text = string.Join("\n", Page(chosen, townHall));

            // Recall fetches a citizen back, and brings back a missing one who
            // was kept -- both offered to those who may manage the hall.
            _recall.interactable = (chosen != null || missing != null) && ColonyPermissions.LocalMayManage(Building);
            UiKit.SetLabel(_recall,
                chosen != null ? string.Format(L("$vc_recall_who"), chosen.CitizenName)
                : missing != null ? string.Format(L("$vc_bring_back_who"), missing.Name)
                : L("$vc_recall"));
        }

        // The chosen settler's panel: the details, what they carry, and the
        // latest saga lines that name them.
        private static List<string> Page(Citizen citizen, TownHallModule townHall)
        {
            List<string> shown = new List<string>(Details(citizen));

            // Everything carried, not only what the plan is short of.
            Dictionary<string, int> Carried = new Dictionary<string, int>();
            // Every carried item is counted by name; a duplicate name in ItemNames just writes the
            // same count again.
            foreach (string item in citizen.Carry.ItemNames)
                Carried[item] = citizen.Carry.Count(item);
            shown.Add(Carried.Count > 0
                ? string.Format(L("$vc_page_carrying"), L(PiecePlacer.DescribeItems(Carried)))
                : L("$vc_page_carrying_nothing"));

            IReadOnlyList<SagaEntry> chapters = CampOverview.LinesNaming(townHall.Saga, citizen.CitizenName, 2);
            shown.Add(L("$vc_page_saga") + " " + (chapters.Count > 0
                ? string.Join("  ·  ", chapters.Select(SagaText.Line))
                : L("$vc_page_saga_none")));

            return shown;
        }

        // The details block, in words. What each word says goes through L so a
        // client on another language reads it in theirs -- but the joining is
        // CitizenLine's.
        private static string[] Details(Citizen citizen)
        {
            CitizenRecord record = citizen.Record;
            // An empty calling and the word "none" both read as having no calling.
            string calling = record.Calling.Length > 0 && record.Calling != "none" ? L("$vc_good_at_" + record.Calling) : L("$vc_calling_none");
            string personality = L(Traits.Token(citizen.TraitKind));
            // The day arithmetic is CitizenLine's, where EnvMan has no part.
            int Today = EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
            // An Arrived of -1 means the day is unknown, so the since-line is left empty rather
            // than counting from day -1.
            string since = record.Arrived == -1 ? "" : string.Format(L(CitizenLine.DaysToken(Today - record.Arrived)), Today - record.Arrived);

            int bedNumber = record.HasHome ? ResidenceModule.BedNumberOf(record.Home) : 0;
            string home = !record.HasHome ? L("$vc_no_home") : bedNumber > 0 ? string.Format(L("$vc_home_bed_n"), bedNumber) : L("$vc_home_bed");
            string[] lines = CitizenLine.Details(record.Name, calling, personality, record.Origin.Length > 0 ? L(record.Origin) : "", since, home);

            // What they are skilled at, and what they have done in a fight.
            string what = VikingColonies.Core.WorkSkills.Line(record, L);
            if (record.Kills > 0) what = (what.Length > 0 ? what + " · " : "") + string.Format(L("$vc_kills"), record.Kills);
            if (what.Length > 0) lines = lines.Concat(new[] { what }).ToArray();

            // The mood is a line of the panel -- or nothing at all, while it is
            // off or not yet known.
            if (!ColonyConfig.Mood.Value || record.Mood == -1)
                return lines;

            // The same reasons, in the same words, as elsewhere.
            string breakdown = VikingColonies.Core.MoodLevels.ReasonsLine(
                VikingColonies.Core.MoodLevels.Decode(record.WhyMood), L);
            return lines.Concat(new[] { string.Format(L("$vc_mood_details"), L(VikingColonies.Core.MoodLevels.Token(citizen.MoodLevel)), record.Mood, breakdown) }).ToArray();
        }

        private void RefreshSaga(TownHallModule townHall)
        {
            SagaLog saga = townHall.Saga;
            int pages = saga.PageCount(SagaPerPage);
            // With an empty saga pages can be zero, and Clamp with a maximum of -1 is resolved so
            // the page comes out as -1, then passed to Page.
            _sagaPage = Mathf.Clamp(_sagaPage, 0, pages - 1);

            IReadOnlyList<SagaEntry> entries = saga.Page(_sagaPage, SagaPerPage);
            _saga.text = entries.Count == 0 ? L("$vc_saga_empty") : string.Join("\n", entries.Select(SagaText.Line));
            _newer.interactable = _sagaPage > 0;
            _older.interactable = _sagaPage < pages - 1;

            _deeds.text = DeedsText(townHall.Deeds);
        }

        /// <summary>
        /// What the colony has done, in numbers -- today and all time, kept
        /// beside the saga but separate from it.
        /// </summary>
        private static string DeedsText(ColonyDeeds deeds)
        {
            int today = EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
            StringBuilder sb = new StringBuilder();
            sb.Append("<color=orange>" + L("$vc_deeds_heading") + "</color>\n");
            sb.Append("<color=#c8c8c8>" + L("$vc_deeds_today") + " · " + L("$vc_deeds_all") + "</color>\n");
            foreach (string kind in DeedKinds.All)
                sb.Append($"{L("$vc_deeds_" + kind)}: {deeds.Today(kind, today)} · {deeds.AllTime(kind)}\n");
            // Each deed line ends in a newline; the last one is trimmed so the block ends without
            // a blank line.
            return sb.ToString().TrimEnd('\n');
        }

        private List<ConstructionModule> OpenOrders()
        {
            return ConstructionModule.OpenOrders(Building != null ? Building.ColonyId : "");
        }

        // The open orders of this colony only.
        private void RefreshOrders()
        {
            List<ConstructionModule> sites = OpenOrders();

            int paused = sites.Count(s => s.Order.Paused);
            _ordersHeader.text = string.Format(L("$vc_orders_count"), sites.Count, paused);

            // The needs are recounted at most once every NeedsRefreshSeconds; in between, the
            // cached text is shown, because the count walks every open order and the stores.
            if (Time.time - _needsAt >= NeedsRefreshSeconds)
            {
                _needsAt = Time.time;
                _needsText = StillToBring(sites);
            }
            _ordersNeeds.text = _needsText;

            _orderPage = RosterPage.ClampPage(_orderPage, sites.Count, OrdersPerPage);
            // A chosen order can finish while this window is not looking.
            if (sites.All(s => s.Building.Id != _chosenOrder)) _chosenOrder = "";

            // The first one: a flag in its row.
            List<ConstructionModule> page = sites.Skip(_orderPage * OrdersPerPage).Take(OrdersPerPage).ToList();
            // The flagged order is the unpaused one with the greatest First value; a First of zero
            // means it was never put first, and a paused one is not flagged even if it was.
            ConstructionModule first = sites
                .Where(s => !s.Order.Paused && s.Order.First > 0d)
                .OrderByDescending(s => s.Order.First).FirstOrDefault();
            for (int i = 0; i < OrdersPerPage; i++)
            {
                bool live = i < page.Count;
                _orderRows[i].gameObject.SetActive(live);
                _orderIds[i] = live ? page[i].Building.Id : "";
                if (live)
                {
                    // Written on every refresh, not only on press: the list can
                    // change, and a marker left from the last press would mark a
                    // row that is no longer it.
                    string mark = (page[i].Building.Id == _chosenOrder ? "<color=orange>▶</color> " : "   ");
                    UiKit.SetLabel(_orderRows[i], mark + OrderLine(page[i], page[i] == first));
                }
            }

            // With no orders the detail says so; with orders, the next line overwrites it with the
            // chosen order or a prompt to choose.
            if (sites.Count == 0) _orderDetail.text = L("$vc_orders_none");
            ConstructionModule chosen = sites.FirstOrDefault(s => s.Building.Id == _chosenOrder);
            // With orders listed, the detail shows the chosen one or asks for a choice.
            if (sites.Count > 0) _orderDetail.text = chosen != null ? "<b>" + OrderTitle(chosen) + "</b>\n" + chosen.Describe() : L("$vc_orders_choose");

            int pages = RosterPage.Pages(sites.Count, OrdersPerPage);
            _orderPrev.interactable = _orderPage > 0;
            _orderNext.interactable = _orderPage < pages - 1;
            bool weCanEdit = chosen != null && ColonyPermissions.LocalMayManage(chosen.Building);
            BuildOrderRecord order = chosen?.Order;
            _orderFirst.interactable = weCanEdit;
            _orderAside.interactable = weCanEdit;
            UiKit.SetLabel(_orderFirst, L(order != null && order.First > 0d ? "$vc_order_not_first" : "$vc_order_do_first"));
            UiKit.SetLabel(_orderAside, L(order != null && order.Paused ? "$vc_order_resume" : "$vc_order_set_aside"));
            // Chosen is only dereferenced when weCanEdit is true, which already requires it to be
            // non-null.
            _orderCancel.interactable = weCanEdit && (chosen.CanCancelUpgrade || chosen.IsRepairing || chosen.IsTakingDown);
            // The camp's own site cannot be left half done, so it has no cancel.
            _orderCancel.gameObject.SetActive(chosen == null || !chosen.IsCamp);
            UiKit.SetLabel(_orderCancel, L(chosen != null && chosen.IsRepairing ? "$vc_order_leave_as_is"
                 : chosen != null && chosen.IsTakingDown ? "$vc_order_cancel_takedown"
                 : order != null && order.Kind == OrderKind.Upgrade ? "$vc_order_cancel" : "$vc_order_cancel_plain"));
        }

        /// <summary>The order's building by name, and what is being done to it.</summary>
        private static string OrderTitle(ConstructionModule site)
        {
            BuildOrderRecord order = site.Order;
            string kind = string.Format(L(OrderWords.KindToken(order.Kind)), order.TargetLevel);
            string name = site.IsCamp ? L("$vc_camp_name") : L(site.Building.Type?.NameToken ?? "");
            return name + ", " + kind;
        }

        private static string OrderLine(ConstructionModule site, bool firstOne)
        {
            BuildOrderRecord order = site.Order;
            string first = firstOne ? "<color=yellow>" + L("$vc_order_first_tag") + "</color> " : "";
            // A teardown counts what is left standing, not what has come down.
            string count = order.Kind == OrderKind.Remove
                ? string.Format(L("$vc_order_pieces_left"), order.TakeAwayLeft)
                : $"{order.DoneCount}/{order.Total}";
            // One line: how far the plan has got, then what stands between it and
            // the finish, or who is doing it.
            return first + OrderTitle(site) + " | " + count + " | " + OrderStatus(site, order);
        }

        private static string OrderStatus(ConstructionModule site, BuildOrderRecord order)
        {
            if (order.Paused)
                return "<color=orange>" + L("$vc_order_status_aside") + "</color>";

            // Materials that are already to hand make an order that needs
            // nothing else, unless someone is already on it.
            bool lookingForHelp = order.HasLiveClaim(ConstructionModule.Now());
            // Materials already covered read as ready only while nobody holds a live claim; once a
            // builder is on it, the status falls through to who is working.
            if (order.Needs.Length > 0 && !lookingForHelp && OrderWords.IsMaterials(order.Needs) && Covered(site))
                return L("$vc_order_status_has_now");
            if (order.Needs.Length > 0)
                return "<color=orange>" + string.Format(L("$vc_order_status_needs"), Short(L(order.Needs))) + "</color>";
            // Someone could be doing it and is not.
            if (order.Blocked.Length > 0)
                return "<color=orange>" + string.Format(L("$vc_order_status_blocked"), Short(L(order.Blocked))) + "</color>";
            if (order.HasLiveClaim(ConstructionModule.Now()))
            {
                Citizen worker = Citizen.All.FirstOrDefault(c => c != null && c.Id == order.Builder);
                string who = worker != null ? worker.CitizenName : "?";
                // Clearing the spot, shaping the ground, taking down or putting
                // up the pieces -- each has its own words.
                if (order.State == BuildState.Clearing) return string.Format(L("$vc_order_status_clearing"), who);
                if (order.State == BuildState.Shaping) return string.Format(L("$vc_order_status_shaping"), who);
                if (order.Kind == OrderKind.Remove) return string.Format(L("$vc_order_status_taking_down"), who);
                return string.Format(L("$vc_order_status_building"), who);
            }

            // Nobody on it, and not for want of anything: either the colony has
            // no builder's hut, or its hut is not high enough, or the builder is
            // simply busy elsewhere. Different news, so different words.
            int workersLevel = ConstructionModule.HighestBuilderHutLevel(site.Building.ColonyId);
            if (workersLevel == 0) return L("$vc_order_status_no_builder");
            // The builder's hut's own upgrades are not held back by its level.
            if (!HutLevels.MayBuild(workersLevel, order.TargetLevel) && site.Building.TypeId != "builder_hut")
                return "<color=orange>" + string.Format(L("$vc_order_status_needs_level"), order.TargetLevel) + "</color>";
            return L("$vc_order_status_waiting");
        }

        // What the builder already carries counts as well as the colony's stores.
        private static bool Covered(ConstructionModule site)
        {
            Dictionary<string, int> stores = BuilderTools.StoresForBuilders(site.Building.ColonyId, site.Building.transform.position, site.Building);
            stores = HandOver.Available(stores, HandOverFromBag.BuilderCarries(site));
            return NeedsTally.Shortfall(site.RemainingNeeds(), stores).Count == 0;
        }

        private static string Short(string text)
        {
            // Cuts text over 40 characters to 39 and an ellipsis, so the result is at most 40
            // characters long.
            return text.Length > 40 ? text.Substring(0, 39) + "…" : text;
        }

        /// <summary>
        /// What the active orders still lack together -- minus what is already
        /// in the colony's stores or in the builders' hands, because that is the
        /// point of the window: to say what to carry there. A paused order is
        /// left out.
        /// </summary>
        private string StillToBring(List<ConstructionModule> orders)
        {
            Dictionary<string, int> needed = new Dictionary<string, int>();
            foreach (ConstructionModule site in orders.Where(s => !s.Order.Paused))
                NeedsTally.Add(needed, site.RemainingNeeds());

            // Empty when there are no orders at all, so the Overview can tell no orders from
            // orders that need nothing.
            if (needed.Count == 0)
                return orders.Count > 0 ? L("$vc_orders_needs_none") : "";

            // What the builders carry counts as well -- the colony can work it
            // this very instant.
            Dictionary<string, int> available = BuilderTools.StoresForBuilders(Building.ColonyId, Building.transform.position, null);
            // Each unpaused order adds its builder's carried items to what is available, so two
            // orders whose builders carry the same item both count it.
            foreach (ConstructionModule site in orders.Where(s => !s.Order.Paused))
                available = HandOver.Available(available, HandOverFromBag.BuilderCarries(site));
            Dictionary<string, int> missing = NeedsTally.Shortfall(needed, available);

            return missing.Count > 0
                ? string.Format(L("$vc_orders_needs"), L(PiecePlacer.DescribeItems(missing)))
                : L("$vc_orders_needs_none");
        }

        private ConstructionModule ChosenOrder()
        {
            if (_chosenOrder.Length == 0) return null;
            return ConstructionModule.All.FirstOrDefault(s => s != null && s.IsValid && s.Building != null && s.Building.Id == _chosenOrder);
        }

        private void ChooseOrder(int row)
        {
            if (row < 0 || row >= _orderIds.Count || _orderIds[row].Length == 0) return;
            // Pressing the chosen row again clears the choice.
            _chosenOrder = _chosenOrder == _orderIds[row] ? "" : _orderIds[row];
            Refresh();
        }

        private void TurnOrderPage(int by)
        {
            _orderPage += by;
            Refresh();
        }

        /// <summary>
        /// Asks for the chosen order to be worked on first.
        /// </summary>
        private void FirstChosen()
        {
            ConstructionModule site = ChosenOrder();
            if (site == null || !ColonyPermissions.LocalMayManage(site.Building)) return;
            // On the order that is first already, the button takes the mark off.
            if (site.Order != null && site.Order.First > 0d) site.RequestNotFirst();
            else site.RequestFirst();
            SoonRecount();
        }

        private void SoonRecount()
        {
            // Backdates the last recount so the next refresh recounts about 0.6 seconds from now,
            // letting the request land before the needs are read again; NeedsRefreshSeconds of 2
            // gives a clock 1.4 seconds behind.
            _needsAt = Time.time - NeedsRefreshSeconds + 0.6f;
        }

        private void AsideChosen()
        {
            ConstructionModule site = ChosenOrder();
            BuildOrderRecord order = site?.Order;
            if (order == null || !ColonyPermissions.LocalMayManage(site.Building)) return;
            site.RequestPause(!order.Paused);
            SoonRecount();
        }

        /// <summary>
        /// Load what the chosen work needs out of the camp chest and hand it
        /// over there and then.
        /// </summary>
        private void HandOverChosen()
        {
            List<ConstructionModule> sites = OpenOrders();
            // Whichever one the player is looking at, else the first that can be
            // handed to.
            ConstructionModule site = ChosenOrder() ?? sites.FirstOrDefault(s => !s.Order.Paused && s.Order.Kind != OrderKind.Remove);
            string said = HandOverFromBag.ToChest(Player.m_localPlayer, site, Building != null ? Building.Storage : null);
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, said);
            // Count again at once.
            _needsAt = float.NegativeInfinity;
        }

        private void CancelChosen()
        {
            ConstructionModule site = ChosenOrder();
            if (site == null || !ColonyPermissions.LocalMayManage(site.Building)) return;
            if (site.IsRepairing) site.RequestLeaveAsIs();
            else if (site.IsTakingDown) site.RequestCancelTakeDown();
            else if (site.CanCancelUpgrade) site.RequestCancelUpgrade();
            else return;
            SoonRecount();
        }

        /// <summary>Tests: the order buttons, pressed without a mouse -- for the
        /// hut whose type is given, so a test can choose the hut rather than
        /// taking whichever one is first.</summary>
        internal bool OrderActionForTest(string hutType, string action)
        {
            // Picks the first open order of the given hut type; with none, nothing is pressed and
            // false is returned.
            ConstructionModule s = OpenOrders().FirstOrDefault(x => x.Building.TypeId == hutType);
            if (s == null) return false;
            _chosenOrder = s.Building.Id;
            switch (action)
            {
                case "first": FirstChosen(); break;
                // Aside and resume share one toggle, so each only presses it when the order is in
                // the opposite state.
                case "aside": if (!s.Order.Paused) AsideChosen(); break;
                case "resume": if (s.Order.Paused) AsideChosen(); break;
                case "cancel": CancelChosen(); break;
            }
            Refresh();
            return true;
        }
        private Citizen ChosenCitizen(ColonyRoster roster)
        {
            if (_chosenId.Length == 0) return null;
            RosterEntry missingEntry = roster.Get(_chosenId);
            // A missing settler's Citizen object may linger, so the roster's missing flag is
            // checked first so that they are never offered for recall.
            if (missingEntry == null || missingEntry.IsMissing) return null;
            return Citizen.All.FirstOrDefault(c => c != null && c.Id == _chosenId);
        }

        private void Choose(int row)
        {
            if (row < 0 || row >= _rowIds.Count || _rowIds[row].Length == 0) return;
            // Pressing the chosen row again clears the choice, and the last recall message is
            // cleared because it was about the previous pick.
            _chosenId = _chosenId == _rowIds[row] ? "" : _rowIds[row];
            _message.text = "";
            Refresh();
        }

        private void TurnCitizenPage(int by)
        {
            _citizenPage += by;
            Refresh();
        }

        private void TurnSagaPage(int by)
        {
            _sagaPage += by;
            Refresh();
        }

        /// <summary>
        /// The chosen settler's roster entry, when they are missing, may be
        /// brought back, and their keepsake is held by the hall.
        /// </summary>
        private RosterEntry MissingChosen(TownHallModule townHall)
        {
            if (_chosenId.Length == 0 || townHall == null) return null;
            RosterEntry entry = townHall.Roster.Get(_chosenId);
            // Reads the day without a time argument, unlike the other day lookups in this window.
            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            // Only offered to bring back when the roster allows it on this day and the hall still
            // holds their keepsake; either failing gives no entry.
            if (!ColonyRoster.MayBringBack(entry, today) || townHall.Keepsakes.Get(_chosenId) == null)
                return null;
            return entry;
        }

        private void RecallChosen()
        {
            TownHallModule townHall = Building != null ? Building.GetComponent<TownHallModule>() : null;
            // Brought back rather than recalled: the one missing is not here to
            // be recalled.
            RosterEntry missing = MissingChosen(townHall);
            // Bringing back is tried first; a manager without the right falls through to recall,
            // which then finds no live citizen and does nothing.
            if (missing != null && ColonyPermissions.LocalMayManage(Building))
            {
                townHall.RequestBringBack(missing.CitizenId);
                return;
            }

            Citizen citizen = townHall != null ? ChosenCitizen(townHall.Roster) : null;
            if (citizen == null || !ColonyPermissions.LocalMayManage(Building)) return;
            _message.text = string.Format(L("$vc_recalling"), citizen.CitizenName);
            citizen.RequestRecall();
        }

        // Pressing the buttons with a mouse works; these let a test walk around
        // the window the way a player does, instead of reaching past it.
        internal void ShowTabForTest(string tab)
        {
            switch (tab)
            {
                case "people": case "citizens": Show(Tab.People); break;
                case "orders": case "work": Show(Tab.Work); break;
                case "saga": Show(Tab.Saga); break;
                // Camp still opens on its levels side; a test asking for the
                // stock half says so by name.
                case "camp": case "hall": ShowCampPart(CampPart.Levels); break;
                case "stock": ShowCampPart(CampPart.Stock); break;
                default: Show(Tab.Overview); break;
            }
        }

        // A message about the hall's levels is shown on the Camp tab's levels
        // part, switching there first if another page is up.
        internal void ShowHallMessage(string text)
        {
            // Switches to the levels part first so the message lands where it can be seen.
            if (_tab != Tab.Camp || _campPart != CampPart.Levels)
                ShowCampPart(CampPart.Levels);
            _hall.ShowMessage(text);
        }

        /// <summary>Tests: choose a settler by name without a mouse.</summary>
        internal bool ChooseForTest(string name)
        {
            TownHallModule townHall = Building != null ? Building.GetComponent<TownHallModule>() : null;
            RosterEntry entry = townHall?.Roster.Entries.FirstOrDefault(e => e.Name == name);
            if (entry == null) return false;
            _chosenId = entry.CitizenId;
            Refresh();
            return true;
        }

        internal void RecallForTest()
        {
            RecallChosen();
        }

        /// <summary>Tests: choose a settler by id without a mouse.</summary>
        internal void ChooseIdForTest(string id)
        {
            _chosenId = id ?? "";
            Refresh();
        }

        /// <summary>Tests: Send away for the chosen settler, pressed as a player does: the first
        /// press asks again, the second sends them away.</summary>
        internal void SendAwayForTest()
        {
            _sendAwayAsked = !_sendAwayAsked;
            if (!_sendAwayAsked) HallModule()?.RequestSendAway(_chosenId);
        }

        private bool _sendAwayAsked;

        /// <summary>Tests: show the named settler ('first': the roster's first) on the People tab;
        /// false when nobody by that name is on the roster.</summary>
        internal bool ShowMeForTest(string name)
        {
            Show(Tab.People);
            TownHallModule townHall = HallModule();
            RosterEntry entry = name == "first"
                ? townHall?.Roster.Entries.FirstOrDefault()
                : townHall?.Roster.Entries.FirstOrDefault(e => e.Name == name);
            if (entry == null) return false;
            ChooseIdForTest(entry.CitizenId);
            return true;
        }

        /// <summary>Tests: click the first row of the People ('people') or Work ('work') tab, as
        /// a mouse would, and say what was clicked.</summary>
        internal string RowClickForTest(string which)
        {
            bool work = which == "work" || which == "orders";
            Show(work ? Tab.Work : Tab.People);
            List<Button> rows = work ? _orderRows : _rows;
            List<string> ids = work ? _orderIds : _rowIds;
            if (rows.Count == 0 || ids[0].Length == 0) return "no row on the " + (work ? "work" : "people") + " tab";
            rows[0].onClick.Invoke();
            return "clicked " + ids[0] + " on the " + (work ? "work" : "people") + " tab";
        }

        /// <summary>Tests: the People tab's order. This window lists by name only (RosterPage.Rows'
        /// order), so the press shows the People tab and says so.</summary>
        internal string PressSortForTest()
        {
            Show(Tab.People);
            return RosterOrder.Name.ToString().ToLowerInvariant();
        }

        /// <summary>Tests: the Quick start's main press: find spots while they are owed, place
        /// them once they are all set; says what it did.</summary>
        internal string PressQuickForTest()
        {
            if (Building == null) return "no camp";
            if (QuickStartPlanner.StageFor(Building.ColonyId) != QuickStartPlanner.Stage.Ready)
            {
                QuickStartPlanner.Start(Building);
                return "finding spots";
            }
            List<string[]> lines = QuickStartPlanner.PlaceAll(Player.m_localPlayer, Building);
            return lines.Count == 0 ? "placed" : string.Join("; ", lines.Select(l => string.Join(" ", l)));
        }

        /// <summary>Tests: press a row of the Your settings box ('hugin', 'size+', ...).</summary>
        internal string YoursForTest(string how)
        {
            ShowCampPart(CampPart.Stock);
            return _yours.PressForTest(how);
        }

        /// <summary>Tests: choose the order of the given building on the Work tab and press its
        /// Do first button; answers the button's words as they stood when pressed.</summary>
        internal string PressFirstForTest(string buildingId)
        {
            Show(Tab.Work);
            _chosenOrder = buildingId ?? "";
            Refresh();
            string words = _orderFirst.GetComponentInChildren<Text>().text;
            _orderFirst.onClick.Invoke();
            return words;
        }

        /// <summary>Tests: the Camp tab's raise-every-hut control (this window has one, on the
        /// levels part, for 'hall' and 'work' alike).</summary>
        internal RaiseAllControl RaiseAllForTest(string where)
        {
            ShowCampPart(CampPart.Levels);
            return _hall.RaiseAllForTest;
        }

        /// <summary>Tests: the line the raise-every-hut control's replies land on.</summary>
        internal string RaiseAllLineForTest(string where) => _hall.MessageForTest;

        /// <summary>Tests: that line, and whether it fits its box on one line.</summary>
        internal string RaiseAllLineFitForTest(string where, out bool fits)
        {
            Text line = _hall.MessageTextForTest;
            float wide = line.cachedTextGeneratorForLayout.GetPreferredWidth(line.text, line.GetGenerationSettings(Vector2.zero)) / line.pixelsPerUnit;
            fits = wide <= line.rectTransform.rect.width;
            return "width " + wide.ToString("0") + " of " + line.rectTransform.rect.width.ToString("0");
        }

        private readonly List<Button> _rows = new List<Button>();
        private readonly List<string> _rowIds = new List<string>();
        private string _chosenId = "";

        private readonly List<Button> _orderRows = new List<Button>();
        private readonly List<string> _orderIds = new List<string>();
        private string _chosenOrder = "";
        private string _needsText = "";
        private float _needsAt = float.NegativeInfinity;

        /// <summary>What the colony needs and how its people fare, in a few
        /// lines: settlers and beds, food and the hungry, mood, what the next
        /// newcomer waits for, and the storehouse's warning if it has one.
        /// </summary>
        public static string Summary(TownHallModule townHall)
        {
            ColonyNeeds needs = townHall.Needs();
            string colony = townHall.GetComponent<ColonyBuilding>()?.ColonyId ?? "";
            // Hunger only counts while settlers of this colony eat; otherwise it shows 0.
            int hungry = Creative.SettlersEat(colony)
                ? Citizen.All.Count(c => c != null && c.Record.ColonyId == colony && c.Record.Hungry) : 0;
            // Food held back for newcomers is shown beside the stock.
            int keptSow = townHall.GetComponent<StockModule>()?.List.Kept("*food") ?? 0;
            string foodText = keptSow > 0
                ? $"{needs.Food} ({string.Format(L("$vc_food_kept_newcomers"), keptSow)})"
                : needs.Food.ToString();
            // Settlers shown are capped at the bed count, so the first figure never exceeds the
            // second.
            string text = string.Format(L("$vc_colony_summary"), Math.Min(needs.Settlers, needs.Beds), needs.Beds, foodText,
                hungry > 0 ? $"<color=orange>{hungry}</color>" : "0");
            if (ColonyConfig.Mood.Value)
            {
                // The word turns orange below content; the number stays as is.
                int value = townHall.ColonyMoodValue();
                string word = L(VikingColonies.Core.MoodLevels.Token(needs.Mood));
                text += "   " + string.Format(L("$vc_colony_mood"),
                    (int)needs.Mood < 2 ? $"<color=orange>{word}</color>" : word, value);
            }
            string newcomer = NewcomerWaitLine(townHall, needs);
            string store = StorehouseLine(townHall, colony);
            return text + "\n" + string.Format(L("$vc_newcomer_next"), newcomer)
                + (store.Length > 0 ? "\n" + store : "");
        }

        /// <summary>What the next newcomer is waiting for, in plain words.</summary>
        private static string NewcomerWaitLine(TownHallModule townHall, ColonyNeeds needs)
        {
            NewcomerRules rules = townHall.NewcomerRules;
            switch (Newcomers.WaitsFor(needs, rules))
            {
                case NewcomerWait.Off: return L("$vc_newcomer_off");
                case NewcomerWait.Full: return string.Format(L("$vc_newcomer_full"), rules.MaxSettlers);
                case NewcomerWait.HallFull:
                    // Whether one more hall level would make room says so at
                    // once, rather than naming a limit nobody can raise.
                    int hallLevel = townHall.GetComponent<ColonyBuilding>().Level;
                    return string.Format(L(hallLevel < 5 && VikingColonies.Buildings.HallRules.PerksAt(hallLevel + 1).Settlers > rules.HallSettlers
                        ? "$vc_newcomer_hall_full" : "$vc_newcomer_full"), rules.HallSettlers);
                case NewcomerWait.Bed: return L("$vc_newcomer_needs_bed");
                case NewcomerWait.Food: return string.Format(L("$vc_newcomer_needs_food"), rules.FoodEach);
                case NewcomerWait.Tomorrow: return L("$vc_newcomer_tomorrow");
                case NewcomerWait.Morning: return L("$vc_newcomer_morning");
                case NewcomerWait.Mood: return L("$vc_newcomer_unhappy");
                default: return L("$vc_newcomer_soon");
            }
        }

        /// <summary>One line on the colony's storehouse when it is full or its
        /// couriers are left holding goods; empty otherwise.</summary>
        internal static string StorehouseLine(TownHallModule townHall, string colony)
        {
            ColonyBuilding store = ColonyBuilding.All.FirstOrDefault(b => b != null && b.IsValid && b.IsStorehouse && b.ColonyId == colony);
            ZNetView storeView = store != null ? store.GetComponent<ZNetView>() : null;
            bool full = storeView != null && storeView.IsValid() && storeView.GetZDO().GetBool("vc_store_full", false);
            var roster = townHall.Roster.Entries;
            int couriers = roster.Count(e => e.Job == "courier");
            // Couriers are holding when their roster status says so; the count decides between the
            // one and many wording.
            int holding = roster.Count(e => e.Job == "courier" && e.Status == "$vc_status_courier_holding");
            switch (StorehouseWarnings.For(store != null, full, couriers, holding))
            {
                case StorehouseWarning.Full:
                    string because = holding == 0 ? ""
                        : " " + (holding == 1 ? L("$vc_store_full_holding_one") : string.Format(L("$vc_store_full_holding"), holding));
                    return "<color=orange>" + L("$vc_store_full") + because + "</color>";
                case StorehouseWarning.Holding:
                    return "<color=orange>" + (holding == 1 ? L("$vc_store_holding_one") : string.Format(L("$vc_store_holding"), holding)) + "</color>";
                default: return "";
            }
        }

        /// <summary>The Danger line: the monsters that count near the colony (DangerBox), nearest
        /// kind first with how far and which way the nearest is, and the rule while the colony's
        /// first days last; empty when nothing counts.</summary>
        internal static string DangerLine(ColonyBuilding hall, string colony)
        {
            if (hall == null) return "";
            Vector3 at = hall.transform.position;
            float radius = HallRules.RadiusOf(colony);
            bool passive = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs);
            List<DangerSighting> seen = new List<DangerSighting>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.GetComponent<Citizen>() != null) continue;
                float dx = c.transform.position.x - at.x, dz = c.transform.position.z - at.z;
                BaseAI ai = c.GetBaseAI();
                bool monster = c.GetFaction() != Character.Faction.AnimalsVeg && c.GetFaction() != Character.Faction.Players;
                if (DangerBox.Counts(Mathf.Sqrt(dx * dx + dz * dz), radius)
                    && DangerBox.IsDanger(monster, c.IsTamed(), ai != null && ai.IsSleeping(), ai != null && ai.IsAlerted(),
                        ai != null && ai.GetTargetCreature() != null, passive))
                    seen.Add(new DangerSighting(c.m_name, dx, dz));
            }
            ZNetView view = hall.GetComponent<ZNetView>();
            bool firstDays = view != null && view.IsValid() && view.GetZDO().GetLong("vc_first_days_over", 0L) == 0L;
            DangerSummary summary = DangerBox.Summarize(seen, null, null, firstDays, null);
            if (!summary.Shows) return "";
            string kinds = string.Join(", ", summary.Kinds.Select(k => L(k.Key) + (k.Value > 1 ? " x" + k.Value : "")));
            return kinds + " — " + summary.NearestMetres + " m " + L(summary.NearestWay) + (summary.Rule ? "  " + L("$vc_danger_rule") : "");
        }

        private static string WorkplaceName(string buildingId)
        {
            if (string.IsNullOrEmpty(buildingId)) return "";
            ColonyBuilding building = ColonyBuilding.FindById(buildingId);
            // A workplace that cannot be found, or has no type, reads as far away.
            if (building == null || building.Type == null) return L("$vc_far_away");
            return L(building.Type.NameToken) + " " + string.Format(L("$vc_level_short"), building.Level);
        }



        // Two columns under the subtitle: settlers, food and mood on the left;
        // newcomers, builders and the storehouse on the right; the guided steps
        // beneath both.
        private void BuildOverview(Transform root)
        {
            _overviewControls.Clear();
            const float Gutter = 20f;
            // Splits the label width into two columns with a 20 gutter; at Width 760 each is 340
            // wide, centred at -180 and +180.
            float columnW = (Width - 60f - Gutter) / 2f;
            float leftX = -(columnW / 2f + Gutter / 2f), rightX = columnW / 2f + Gutter / 2f;

            _ovSubtitle = UiKit.Label(root, "", -100f, Width - 60f, 24f, 15, false, TextAnchor.MiddleCenter);

            _ovSettlers = Block(root, -132f, leftX, columnW, 70f);
            _ovFood = Block(root, -212f, leftX, columnW, 95f);
            _ovMood = Block(root, -317f, leftX, columnW, 140f);

            _ovNewcomer = Block(root, -132f, rightX, columnW, 95f);
            _ovBuilders = Block(root, -237f, rightX, columnW, 90f);
            // Beneath the builders' panel: hand over what they still need.
            _ovHandOver = UiKit.TopButton(root, L("$vc_handover"), rightX, -332f, 140f, 30f, HandOverFromOverview);
            _ovStore = Block(root, -377f, rightX, columnW, 80f);

            // The guided steps ride beneath both columns.
            _ovSteps = Block(root, -470f, 0f, Width - 60f, 100f);

            _overviewControls.AddRange(new[] { _ovSubtitle.gameObject, _ovSettlers.gameObject, _ovFood.gameObject,
                _ovMood.gameObject, _ovNewcomer.gameObject, _ovBuilders.gameObject, _ovHandOver.gameObject,
                _ovStore.gameObject, _ovSteps.gameObject });
        }

        private static Text Block(Transform root, float y, float x, float width, float height)
        {
            Text t = UiKit.Label(root, "", y, width, height, 15);
            Shift(t, x);
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = 11;
            t.resizeTextMaxSize = 15;
            return t;
        }

        private static string Heading(string token) { return "<color=orange>" + L(token) + "</color>"; }

        private void RefreshOverview(TownHallModule hallModule)
        {
            ColonyBuilding hall = hallModule.GetComponent<ColonyBuilding>();
            string colony = hall != null ? hall.ColonyId : "";
            int today = EnvMan.instance != null && ZNet.instance != null
                ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;

            _ovSubtitle.text = string.Format(L("$vc_camp_subtitle"), hall != null ? hall.Level : 1, 5, today);
            var needs = hallModule.Needs();
            var newcomers = hallModule.NewcomerRules;
            // The cap shown is the lower of the colony limit and the hall's limit.
            int cap = Math.Min(newcomers.MaxSettlers, newcomers.HallSettlers);
            string bedLine = needs.FreeBeds == 0 ? L("$vc_overview_no_bed_free")
                : needs.FreeBeds == 1 ? L("$vc_overview_one_bed_free")
                : string.Format(L("$vc_overview_beds_free"), needs.FreeBeds);
            _ovSettlers.text = Heading("$vc_overview_settlers") + "\n"
                + string.Format(L("$vc_overview_settlers_line"), needs.Settlers, cap) + "\n"
                + bedLine;

            int keptSow = hallModule.GetComponent<StockModule>()?.List.Kept("*food") ?? 0;
            string store = string.Format(L("$vc_overview_food_line"), needs.Food);
            if (keptSow > 0) store += "\n" + string.Format(L("$vc_food_kept_newcomers"), keptSow);
            List<string> hungry = Creative.SettlersEat(colony)
                ? Citizen.All.Where(c => c != null && c.Record.ColonyId == colony && c.Record.Hungry)
                    .Select(c => c.CitizenName).ToList() : new List<string>();
            // Who, and a count besides -- "nobody is hungry" is only said when
            // nobody is.
            IReadOnlyList<string> Named = CampOverview.FirstNames(hungry, 3, out int more);
            string names = string.Join(", ", Named) + (more > 0 ? " " + string.Format(L("$vc_overview_and_more"), more) : "");
            store += "\n" + (hungry.Count == 0
                ? L("$vc_overview_nobody_hungry")
                : "<color=orange>" + string.Format(L("$vc_overview_hungry"), hungry.Count, names) + "</color>");
            _ovFood.text = Heading("$vc_overview_food") + "\n" + store;

            // Mood is a feeling of the whole colony, shown beside the settlers
            // it belongs with.
            string mood;
            if (!VikingColonies.Config.ColonyConfig.Mood.Value)
            {
                // Mood is switched off in the settings.
                mood = L("$vc_overview_mood_off");
            }
            else
            {
                // The level and its value, and the weightiest reasons behind it.
                string word = L(VikingColonies.Core.MoodLevels.Token(needs.Mood));
                mood = string.Format(L("$vc_colony_mood"),
                    (int)needs.Mood < 2 ? $"<color=orange>{word}</color>" : word,
                    hallModule.ColonyMoodValue());
                IReadOnlyList<MoodReason> Pulling = CampOverview.WeightiestReasons(
                    Citizen.All.Where(c => c != null && c.Record.ColonyId == colony).Select(c => VikingColonies.Core.MoodLevels.Decode(c.Record.WhyMood)),
                    3);
                if (Pulling.Count > 0)
                    mood += "\n" + VikingColonies.Core.MoodLevels.ReasonsLine(Pulling, L);
            }
            _ovMood.text = Heading("$vc_overview_mood") + "\n" + mood;

            // What the next newcomer waits for.
            _ovNewcomer.text = Heading("$vc_overview_newcomer") + "\n" + NewcomerWaitLine(hallModule, needs);

            // Shares its clock and cached text with the Work tab, so a recount made on either tab
            // serves both.
            if (Time.time - _needsAt >= NeedsRefreshSeconds)
            {
                _needsAt = Time.time;
                _needsText = StillToBring(OpenOrders());
            }
            // Nothing to bring is said rather than left blank -- a blank panel
            // reads as a broken one.
            _ovBuilders.text = Heading("$vc_overview_builders") + "\n" + (_needsText.Length > 0 ? _needsText : L("$vc_overview_nothing_to_bring"));
            // The button is dimmed both when there are no orders, where the text is empty, and
            // when the orders need nothing, compared by the translated words.
            _ovHandOver.interactable = _needsText.Length > 0 && _needsText != L("$vc_orders_needs_none");

            string store_line = StorehouseLine(hallModule, colony);
            // The storehouse panel is hidden while there is no warning rather than showing an
            // empty heading.
            _ovStore.gameObject.SetActive(store_line.Length > 0);
            _ovStore.text = store_line.Length > 0 ? Heading("$vc_overview_storehouse") + "\n" + store_line : "";

            // The guided steps: the last one done and the next to do.
            StartFacts startFacts = hall != null ? HuginTips.StepFacts(hall) : null;
            StartStep next = startFacts != null ? GuidedStart.Next(startFacts) : StartStep.None;
            // The steps are shown only with the setting on, the game's tutorials on, and a next
            // step left; with no hall, next is None so the panel hides.
            bool shown = ColonyConfig.HuginTips.Value && Raven.m_tutorialsEnabled && next != StartStep.None;
            _ovSteps.gameObject.SetActive(shown);
            if (!shown) return;
            StartStep done = GuidedStart.LastDone(startFacts);
            string doneLine = done != StartStep.None
                ? string.Format(L("$vc_overview_step_done"), L(GuidedStart.Token(done))) + "\n" : "";
            string toDo = GuidedStart.LineToken(next);
            _ovSteps.text = Heading("$vc_overview_steps") + "\n" + doneLine
                + "<b>" + L(GuidedStart.Token(next)) + "</b>" + (toDo.Length > 0 ? ": " + L(toDo) : "");
        }

        // The same press as the Work tab's hand-over button, for whichever
        // order can take it.
        private void HandOverFromOverview()
        {
            // Clears the choice so the hand-over takes the first order that can receive, as the
            // Overview has no chosen order.
            _chosenOrder = "";
            HandOverChosen();
        }

    }
}
