/*
 * Shows one colony building in a tabbed window: a hut tab with a status text and action buttons, a
 * fields tab for farms, a stock tab, and colony-stock and needs tabs for storehouses. Build
 * creates every control once and files it under a tab, either in a list kept here or in a tab
 * helper's Controls. Show switches tabs by setting each group active or inactive, then calls
 * Refresh, which hands off to the refresh of the tab on screen. Buttons call Request methods on
 * the building's modules rather than changing state here, and Refresh reads those modules back to
 * set labels, visibility and whether a control can be pressed, gated on
 * ColonyPermissions.LocalMayManage. Two short-lived pieces of state live in the window: a cached
 * upgrade preview that lasts two seconds and a five-second take-down confirmation.
 */
using System.Collections.Generic;
using System.Linq;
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
    /// <summary>The worker's hut: who works there, hire, let go.</summary>
    internal sealed class HutWindow : WindowBase
    {
        /// <summary>
        /// Fields is only reachable for a farm, and ColonyStock and Needs only for a storehouse;
        /// Show turns any other request into Hut.
        /// </summary>
        private enum Tab { Hut, Fields, Stock, ColonyStock, Needs }

        /// <summary>
        /// The tab last passed through Show; Refresh uses it to pick which panel to redraw.
        /// </summary>
        private Tab _tab;
        private Button _hutTab;
        private Button _fieldsTab;
        private Button _stockTab;
        private Button _colonyStockTab;
        private Button _needsTab;
        private StockTab _stock;
        private ColonyStockTab _colonyStock;
        private NeedsTab _needs;
        private Text _message;
        private Button _recall;
        private Button _role;
        private Button _orders;
        private Button _post;
        private Text _info;
        private Button _autoHire;
        private Button _build;
        private Button _upgrade;
        private Button _cancelUpgrade;
        private Button _replant;
        private Button _woodLimit;
        private Button _handOver;
        private Button _takeDown;
        /// <summary>
        /// Time.time until which a second press of the take-down button counts as yes; 0 means not
        /// armed. Example: a press at t=100 arms it until 105, a press at 103 orders the take-down,
        /// and a press at 106 only arms it again.
        /// </summary>
        private float _takeDownArmedUntil;
        private const float TakeDownConfirmSeconds = 5f;
        private Button _pick;
        private Button _grow;
        /// <summary>
        /// Every hut-tab control, switched on and off together by Show.
        /// </summary>
        private readonly List<GameObject> _hutControls = new List<GameObject>();
        private Button _hire;
        private Button _fire;
        /// <summary>
        /// Cached result of PreviewUpgrade, with the level it was made for and when, so UpgradeLine
        /// does not recompute it on every refresh.
        /// </summary>
        private VikingColonies.Construction.UpgradePreview _preview;
        private int _previewLevel;
        /// <summary>
        /// Starting far in the past means the age test in Preview fails on first use.
        /// </summary>
        private float _previewAt = -100f;
        private const float PreviewSeconds = 2f;
        /// <summary>
        /// Rows per fields page; the three arrays below are sized to match, and every loop over
        /// them runs to FieldRows.
        /// </summary>
        private const int FieldRows = 7;
        /// <summary>
        /// Row layout: row r sits at -210 - 34·r, so row 6 lands at -414.
        /// </summary>
        private const float FieldRowsTop = -210f;
        private const float FieldRowStep = 34f;
        private readonly List<GameObject> _fieldsControls = new List<GameObject>();
        private readonly Text[] _fieldLabels = new Text[7];
        private readonly Button[] _fieldButtons = new Button[7];
        /// <summary>
        /// Marker id shown in each row at the last RefreshFields, empty for unused rows;
        /// OnFieldButton looks the marker up by this id, so a click acts on what the row displayed.
        /// </summary>
        private readonly string[] _fieldIds = new string[7];
        private Text _fieldsHeader;
        private Text _fieldsMessage;
        private Text _fieldsPage;
        private Toggle _autoToggle;
        private Button _fieldsPrev;
        private Button _fieldsNext;
        /// <summary>
        /// Zero-based page of the fields list; TurnFields moves it freely and RefreshFields clamps
        /// it.
        /// </summary>
        private int _fieldsPageIndex;

        /// <summary>
        /// Uses the building type's NameToken, or an empty title if the type is missing; with no
        /// building at all it falls back to the lumberjack hut token.
        /// </summary>
        protected override string Title =>
            Building != null ? Building.Type?.NameToken ?? "" : "$vc_hut_lumberjack";

        protected override float Width => 460f;
        protected override float Height => 580f;

        /// <summary>
        /// Runs once per window build: clears the control lists so nothing is registered twice,
        /// then creates all controls for all tabs up front; which of them are seen is decided later
        /// by Show and Refresh.
        /// </summary>
        protected override void Build(Transform root)
        {
            _hutControls.Clear();
            _fieldsControls.Clear();
            // The tab x positions and widths here are only a starting layout, since Show
            // overwrites both through PlaceTab on every switch; FieldRowStep also serves as the
            // tab button height of 34.
            _hutTab = UiKit.TopButton(root, L("$vc_tab_hut"), -85f, -62f, 160f, FieldRowStep, () => Show(Tab.Hut));
            _fieldsTab = UiKit.TopButton(root, L("$vc_tab_fields"), 85f, -62f, 160f, FieldRowStep, () => Show(Tab.Fields));
            _stockTab = UiKit.TopButton(root, L("$vc_tab_stock"), 85f, -62f, 160f, FieldRowStep, () => Show(Tab.Stock));
            _colonyStockTab = UiKit.TopButton(root, L("$vc_tab_colony_stock"), 150f, -62f, 140f, FieldRowStep, () => Show(Tab.ColonyStock));
            _needsTab = UiKit.TopButton(root, L("$vc_tab_needs"), -55f, -62f, 105f, FieldRowStep, () => Show(Tab.Needs));
            // Tab widths stay fixed, so each label is fitted to shrink its text to the button
            // instead.
            foreach (var b in new[] { _hutTab, _fieldsTab, _stockTab, _colonyStockTab, _needsTab })
                UiKit.Fitted(b.GetComponentInChildren<Text>());

            // Holds the whole multi-line status built in Refresh; best fit lets long text drop
            // from size 18 down to 12 before it overflows.
            _info = UiKit.Label(root, "", -105f, Width - 60, 235f, 18);
            _info.resizeTextForBestFit = true;
            _info.resizeTextMinSize = 12;
            _info.resizeTextMaxSize = 18;
            _message = UiKit.Fitted(UiKit.Label(root, "", -344f, Width - 60, 26f, 16, anchor: TextAnchor.MiddleCenter));
            // Shown by Refresh only when the building has a construction module but no order yet;
            // the confirmation goes to the centre of the screen only when a local player exists.
            _build = UiKit.Button(root, L("$vc_build_button"), 0f, 130f, 150f, 36f, () =>
            {
                var at = Site();
                if (at == null)
                {
                    return;
                }
                at.RequestCreateOrder();
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, L("$vc_build_ordered"));
                }
            });
            // The null-conditional makes both buttons do nothing on a building without a
            // WorkerModule.
            _hire = UiKit.Button(root, L("$vc_hire"), -150f, 80f, 130f, 36f, () => Worker()?.RequestHire());
            _fire = UiKit.Button(root, L("$vc_fire"), 0f, 80f, 130f, 36f, () => Worker()?.RequestFire());
            // Sends the opposite of the current setting; the button label is rewritten from
            // AutoHire on the next Refresh.
            _autoHire = UiKit.Button(root, L("$vc_autohire_on"), 150f, 80f, 150f, 36f, () =>
            {
                var w = Worker();
                if (w != null)
                {
                    w.RequestSetAutoHire(!w.AutoHire);
                }
            });
            // Build, Upgrade and Cancel share one slot at (0, 130); Refresh shows Build only
            // without an order and Upgrade only when Cancel is hidden, so at most one of the three
            // appears.
            _upgrade = UiKit.Button(root, "", 0f, 130f, 220f, 36f, OnUpgrade);
            _cancelUpgrade = UiKit.Button(root, L("$vc_upgrade_cancel"), 0f, 130f, 220f, 36f, () =>
            {
                var at = Site();
                if (at == null)
                {
                    return;
                }
                // One button serves two cancels: while a take-down or store closing runs it
                // cancels that, otherwise the upgrade, and Refresh labels it to match.
                if (at.IsTakingDown || at.IsClosingStore)
                {
                    at.RequestCancelTakeDown();
                }
                else
                {
                    at.RequestCancelUpgrade();
                }
            });
            _recall = UiKit.Button(root, L("$vc_recall"), 145f, 180f, 140f, 36f, OnRecall);
            // Flips between the two roles: Archer becomes Warrior, and any other role becomes
            // Archer.
            _role = UiKit.Button(root, "", -145f, 180f, 140f, 36f, () =>
            {
                var tower = Building != null ? Building.GetComponent<WatchtowerModule>() : null;
                if (tower != null)
                {
                    tower.RequestSetRole(tower.Role == GuardRole.Archer
                        ? GuardRole.Warrior : GuardRole.Archer);
                }
            });
            // Same flip for orders: HoldPost becomes Patrol, anything else becomes HoldPost.
            _orders = UiKit.Button(root, "", 0f, 180f, 140f, 36f, () =>
            {
                var tower = Building != null ? Building.GetComponent<WatchtowerModule>() : null;
                if (tower != null)
                {
                    tower.RequestSetOrders(tower.Orders == GuardOrders.HoldPost
                        ? GuardOrders.Patrol : GuardOrders.HoldPost);
                }
            });
            // Toggles the guard post: clears it when one is set, otherwise sets it to where the
            // local player stands now; without a local player nothing happens.
            _post = UiKit.Button(root, "", -150f, 25f, 160f, 36f, () =>
            {
                var tower = Building != null ? Building.GetComponent<WatchtowerModule>() : null;
                if (tower == null || Player.m_localPlayer == null)
                {
                    return;
                }

                if (tower.PostAt.HasValue)
                {
                    tower.RequestClearPost();
                }
                else
                {
                    tower.RequestSetPost(Player.m_localPlayer.transform.position);
                }
            });
            // Steps the limit to the next value that WoodLimit.Next gives for the current one.
            _woodLimit = UiKit.Button(root, "", 0f, 180f, 140f, 36f, () =>
            {
                var w = Worker();
                if (w != null)
                {
                    w.RequestSetWoodLimit(WoodLimit.Next(w.WoodLimit));
                }
            });
            _takeDown = UiKit.Button(root, L("$vc_takedown"), 150f, 25f, 140f, 36f, OnTakeDown);
            // The text HandOver returns, including an empty string, replaces the message line.
            _handOver = UiKit.Button(root, L("$vc_handover"), -145f, 180f, 140f, 36f,
                () => _message.text = HandOver());
            // Replant, hand-over and role buttons share the slot at (-145, 180); Refresh picks
            // which show by building type and modules.
            _replant = UiKit.Button(root, L("$vc_trees_button"), -145f, 180f, 140f, 36f, () =>
            {
                // The building is kept in a local before Close, and that local is what the next
                // window opens on.
                var hut = Building;
                Close();
                if (hut != null)
                {
                    Windows.Trees.Open(hut);
                }
            });
            _pick = UiKit.Button(root, L("$vc_pick_button"), -80f, 180f, 220f, 36f, () =>
            {
                var hut = Building;
                Close();
                if (hut != null)
                {
                    Windows.Pick.Open(hut);
                }
            });
            _grow = UiKit.Button(root, L("$vc_grow_button"), -80f, 180f, 220f, 36f, () =>
            {
                var farm = Building;
                Close();
                if (farm != null)
                {
                    Windows.Grow.Open(farm);
                }
            });
            // Only controls in this list are hidden on other tabs; the tab buttons are left out so
            // the strip stays visible everywhere.
            foreach (var control in new Component[] { _info, _message, _build, _hire, _fire, _autoHire, _upgrade, _cancelUpgrade, _recall, _replant, _woodLimit, _handOver, _takeDown, _pick, _grow, _role, _orders, _post })
            {
                _hutControls.Add(control.gameObject);
            }

            BuildFields(root);
            // The stock tab gets a getter for the current building and a callback that closes this
            // window and opens the add-stock window on the same hut.
            _stock = new StockTab(
                () => Building,
                hut => { Close(); Windows.StockAdd.Open(hut); });
            _stock.Build(root, Width, Height);
            _colonyStock = new ColonyStockTab(() => Building);
            _colonyStock.Build(root, Width, Height);
            _needs = new NeedsTab(() => Building);
            _needs.Build(root, Width, Height);
        }

        /// <summary>
        /// Clears every transient bit of the previous visit (preview cache, messages, fields page,
        /// sub-tab state, take-down arming) and always starts on the hut tab.
        /// </summary>
        protected override void Opened()
        {
            _preview = null;
            _message.text = "";
            if (_fieldsMessage != null)
            {
                _fieldsMessage.text = "";
            }
            _fieldsPageIndex = 0;
            _stock?.Reset();
            _colonyStock?.Reset();
            _needs?.Reset();
            _takeDownArmedUntil = 0f;
            Show(Tab.Hut);
        }

        /// <summary>
        /// Copies the text to the hut message line, the fields message line and the stock tab, so
        /// it is seen whichever of those tabs is open.
        /// </summary>
        internal void ShowMessage(string text)
        {
            _message.text = text;
            if (_fieldsMessage != null)
            {
                _fieldsMessage.text = text;
            }
            _stock?.ShowMessage(text);
        }

        private void Show(Tab tab)
        {
            // A farm is recognised by TypeId "farm", a storehouse by IsStorehouse; these two
            // decide which extra tabs exist.
            var farm = Building != null && Building.TypeId == "farm";
            var storehouse = Building != null && Building.IsStorehouse;
            if (tab == Tab.Fields && !farm)
            {
                tab = Tab.Hut;
            }
            if ((tab == Tab.ColonyStock || tab == Tab.Needs) && !storehouse)
            {
                tab = Tab.Hut;
            }

            // The tab is stored after redirection, so Refresh never draws a tab the building does
            // not have.
            _tab = tab;
            foreach (var c in _fieldsControls)
            {
                c.SetActive(tab == Tab.Fields);
            }
            foreach (var c in _stock.Controls)
            {
                c.SetActive(tab == Tab.Stock);
            }
            foreach (var c in _colonyStock.Controls)
            {
                c.SetActive(tab == Tab.ColonyStock);
            }
            foreach (var c in _needs.Controls)
            {
                c.SetActive(tab == Tab.Needs);
            }
            foreach (var c in _hutControls)
            {
                c.SetActive(tab == Tab.Hut);
            }
            // The fields tab button is shown only for farms, the colony stock and needs buttons
            // only for storehouses; hut and stock buttons stay on for every building.
            _fieldsTab.gameObject.SetActive(farm);
            _colonyStockTab.gameObject.SetActive(storehouse);
            _needsTab.gameObject.SetActive(storehouse);
            // The buttons share the row, so their widths have to add up.  Widths
            // stay unscaled; fonts fit to width instead.
            if (storehouse)
            {
                // A storehouse shows all four tabs, and four fit the window edge
                // to edge without crowding – so the whole strip moves back in
                // rather than showing a margin at the left that nothing else has.
                PlaceTab(_hutTab, -165f, 105f);
                PlaceTab(_needsTab, -55f, 105f);
                PlaceTab(_stockTab, 55f, 105f);
                PlaceTab(_colonyStockTab, 165f, 105f);
            }
            else
            {
                // Farm: three 140-wide tabs at -150, 0 and 150 span -220 to 220. Other buildings:
                // two 160-wide tabs at ±85 span -165 to 165. The fields tab is placed even when
                // hidden.
                PlaceTab(_hutTab, farm ? -150f : -85f, farm ? 140f : 160f);
                PlaceTab(_fieldsTab, 0f, 140f);
                PlaceTab(_stockTab, farm ? 150f : 85f, farm ? 140f : 160f);
            }
            // The open tab's button cannot be pressed, which marks it as the current one.
            _hutTab.interactable = tab != Tab.Hut;
            _fieldsTab.interactable = tab != Tab.Fields;
            _stockTab.interactable = tab != Tab.Stock;
            _colonyStockTab.interactable = tab != Tab.ColonyStock;
            _needsTab.interactable = tab != Tab.Needs;
            if (tab == Tab.Stock)
            {
                HuginTips.Show("vc_tip_stock");
            }
            // Redraws at once so the newly shown tab never displays content from the previous one.
            Refresh();
        }

        /// <summary>
        /// Moves only x and width; y and height keep the values Build gave them.
        /// </summary>
        private static void PlaceTab(Button tab, float x, float width)
        {
            var r = tab.GetComponent<RectTransform>();
            r.anchoredPosition = new Vector2(x, r.anchoredPosition.y);
            r.sizeDelta = new Vector2(width, r.sizeDelta.y);
        }

        /// <summary>
        /// Nothing happens when there is no site or it may not be taken down. A store that must be
        /// emptied by hand gets a message naming what it holds and is never armed. Otherwise the
        /// first press arms, and a press inside the five seconds orders it.
        /// </summary>
        private void OnTakeDown()
        {
            var site = Site();
            if (site == null || !site.MayTakeDownOnceEmpty)
            {
                return;
            }
            var way = site.StoreChoice();
            if (way == StoreTakeDown.EmptyItYourself)
            {
                _message.text = string.Format(L("$vc_takedown_store_full"),
                    L(site.StoreHolds()));
                return;
            }
            // Destructive: ask once, then the same button means yes.
            if (Time.time >= _takeDownArmedUntil)
            {
                _takeDownArmedUntil = Time.time + TakeDownConfirmSeconds;
                UiKit.SetLabel(_takeDown, L("$vc_takedown_sure"));
                return;
            }
            // Disarm before ordering, so the label reverts and a further press has to arm again.
            _takeDownArmedUntil = 0f;
            // The message tells whether couriers will empty the store first or the take-down was
            // simply ordered.
            _message.text = L(way == StoreTakeDown.CouriersEmptyIt
                ? "$vc_takedown_emptying" : "$vc_takedown_ordered");
            site.RequestTakeDown();
        }

        /// <summary>
        /// Recall needs the worker loaded nearby, since only then does FindWorker hand back a
        /// Citizen to call; away or unknown workers are left alone.
        /// </summary>
        private void OnRecall()
        {
            var worker = Worker();
            if (worker == null
                || worker.FindWorker(out var citizen, out _) != WorkerModule.WorkerState.Loaded)
            {
                return;
            }
            citizen.RequestRecallToHut();
            _message.text = string.Format(L("$vc_recalling_hut"), citizen.CitizenName);
        }

        /// <summary>
        /// Stock, colony-stock, needs and fields tabs redraw themselves and return; everything
        /// below builds the hut tab.
        /// </summary>
        protected override void Refresh()
        {
            if (_tab == Tab.Fields)
            {
                RefreshFields();
                return;
            }

            if (_tab == Tab.Stock)
            {
                _stock.Refresh();
                return;
            }

            if (_tab == Tab.ColonyStock)
            {
                _colonyStock.Refresh();
                return;
            }

            if (_tab == Tab.Needs)
            {
                _needs.Refresh();
                return;
            }

            var worker = Worker();
            var residence = Building != null
                ? Building.GetComponent<ResidenceModule>() : null;
            var storehouse = Building != null ? Building.Storehouse : null;
            // With no worker, residence or storehouse the method returns before touching any
            // control, so the hut tab keeps whatever it showed last.
            if (worker == null && residence == null && storehouse == null)
            {
                return;
            }
            var isLumberjack = Building.TypeId == "lumberjack_hut";
            var isForager = Building.TypeId == "forager_hut";
            var isFarm = Building.TypeId == "farm";
            var who = "";
            Citizen citizen = null;
            RosterEntry away = null;
            // Without a WorkerModule the state is NoWorker, so the switch below ends in the
            // no-worker text.
            var state = worker != null
                ? worker.FindWorker(out citizen, out away) : WorkerModule.WorkerState.NoWorker;
            switch (state)
            {
                // Builds "Name (perks) — status", where the perks are the calling when it matches
                // the job, the job skill as a whole number, and the kill count when above zero;
                // with none of these the brackets are left out.
                case WorkerModule.WorkerState.Loaded:
                    var perkParts = new System.Collections.Generic.List<string>();
                    var job = citizen.Record.Job;
                    if (Callings.Matches(citizen.Record.Calling, job))
                    {
                        perkParts.Add(L("$vc_good_at_" + citizen.Record.Calling));
                    }
                    var skill = WorkSkills.ForJob(job);
                    if (skill != WorkSkill.None)
                    {
                        perkParts.Add($"{L(WorkSkills.Token(skill))} {citizen.Record.Level(skill):0}");
                    }
                    if (citizen.Record.Kills > 0)
                    {
                        perkParts.Add(string.Format(L("$vc_kills"), citizen.Record.Kills));
                    }
                    var perkLine = perkParts.Count > 0
                        ? " (" + string.Join(", ", perkParts) + ")" : "";
                    who = $"{citizen.CitizenName}{perkLine} — {L(citizen.Status)}";
                    break;
                case WorkerModule.WorkerState.Elsewhere:
                    who = $"{away.Name} — {L(away.Status)} ({L("$vc_far_away")})";
                    break;
                case WorkerModule.WorkerState.Unknown:
                    who = L("$vc_unknown");
                    break;
                default:
                    who = L("$vc_no_worker");
                    break;
            }
            // Only those who may manage the hut get working buttons.
            var mayManage = ColonyPermissions.LocalMayManage(Building);
            // With no colony the line asks for a town hall nearby; with grace days left it shows
            // the countdown, using the singular token for exactly 1; otherwise it warns only
            // players who may not manage.
            var colonyLine = !string.IsNullOrEmpty(Building.ColonyId)
                ? (Building.GraceDaysLeft > 0
                    ? $"\n\n<color=orange>{string.Format(L(Building.GraceDaysLeft == 1 ? "$vc_hall_gone_grace_one" : "$vc_hall_gone_grace"), Building.GraceDaysLeft)}</color>"
                    : mayManage ? "" : $"\n\n<color=orange>{L("$vc_not_your_colony")}</color>")
                : $"\n\n<color=orange>{L("$vc_build_near_town_hall")}</color>";
            var treeLine = isLumberjack ? "\n" + TreesLine(Building) : "";
            var pickLine = isForager ? "\n" + PickLine(Building) : "";
            var growLine = isFarm ? "\n" + GrowLine(Building) : "";
            // The builder description gets the citizen only when the worker is loaded; for away or
            // missing workers it is passed null.
            var builderLine = Building.TypeId == "builder_hut"
                ? Line(ConstructionModule.DescribeBuilderWork(
                    Building,
                    state == WorkerModule.WorkerState.Loaded ? citizen : null))
                : "";
            var site = Site();
            var siteLine = site != null ? "\n\n" + site.Describe() : "";
            var level = Building.Level;
            var hasOrder = site != null && site.Order != null;
            var closing = site != null && site.IsClosingStore;
            // Cancel shows whenever an order exists and it can be cancelled, a take-down runs, or
            // the store is closing. Upgrade needs an order, no cancel showing, nothing running,
            // and level below 5: a level 4 building can offer 5, a level 5 one never does.
            var showCancelOrder = hasOrder && (site.CanCancelUpgrade || site.IsTakingDown || closing);
            var showUpgrade = hasOrder && !showCancelOrder && !site.IsUpgrading
                && !site.IsTakingDown && level < 5;
            // A reason it cannot go ahead yet shows you what IS wanted.
            var upgradeLine = showUpgrade ? "\n\n" + UpgradeLine(site, level) : "";
            if (worker != null && worker.Capacity > 1)
            {
                // Several places means a list.  Shown as one worker, the rest
                // would be invisible – and "hire anyway" would be a mystery.
                who = WorkersLine(worker);
            }
            // A worker building names its staff (couriers for a storehouse), a residence shows its
            // beds, and a building with neither gets no line here.
            var residents = worker != null
                ? "\n<b>" + L(storehouse != null ? "$vc_couriers" : "$vc_worker") + ":</b> " + who
                : residence != null
                    ? $"\n<b>{L("$vc_beds")}:</b> {residence.Describe()}" : "";
            if (storehouse != null)
            {
                residents += $"\n<b>{L("$vc_store")}:</b> " +
                    string.Format(L("$vc_store_chests"), storehouse.Chests.Count);
            }
            // The perks summary follows the level only for buildings that have a WorkerModule.
            var perks = worker != null ? " — " + PerksLine(Building) : "";
            // The info text reads: level, perks, staff or beds plus store, the
            // lumberjack/forager/farm line, builder work, site description, upgrade needs and
            // finally the colony warning.
            _info.text = string.Format("<b>{0}:</b> {1}{2}{3}{4}{5}{6}{7}{8}",
                L("$vc_level"), level, perks, residents,
                treeLine + pickLine + growLine, builderLine, siteLine, upgradeLine,
                colonyLine);
            if (worker != null)
            {
                UiKit.SetLabel(_autoHire, L(worker.AutoHire ? "$vc_autohire_on" : "$vc_autohire_off"));
            }
            // Hire, fire, auto-hire and recall exist only for buildings with a WorkerModule.
            foreach (var b in new[] { _hire, _fire, _autoHire, _recall })
            {
                b.gameObject.SetActive(worker != null);
            }
            _recall.interactable = mayManage && state == WorkerModule.WorkerState.Loaded;
            _build.gameObject.SetActive(site != null && site.Order == null);
            _cancelUpgrade.gameObject.SetActive(showCancelOrder);
            if (showCancelOrder)
            {
                UiKit.SetLabel(_cancelUpgrade, L(site.IsTakingDown || closing
                    ? "$vc_takedown_cancel" : "$vc_upgrade_cancel"));
            }
            _replant.gameObject.SetActive(isLumberjack);
            _handOver.gameObject.SetActive(Building.TypeId == "builder_hut");
            // The button disappears once there is nothing under it left to take
            // down.
            var mayTakeDown = site != null && site.MayTakeDownOnceEmpty
                && !site.IsTakingDown && !closing;
            _takeDown.gameObject.SetActive(mayTakeDown);
            _takeDown.interactable = mayManage;
            // The label follows the arming window each time Refresh runs, so it turns back to the
            // plain text once the five seconds are over.
            UiKit.SetLabel(_takeDown, L(Time.time < _takeDownArmedUntil
                ? "$vc_takedown_sure" : "$vc_takedown"));
            _woodLimit.gameObject.SetActive(isLumberjack && worker != null);
            if (isLumberjack && worker != null)
            {
                // A limit of 0 or below shows the no-limit text; a positive limit is written into
                // the token.
                UiKit.SetLabel(_woodLimit, worker.WoodLimit > 0
                    ? string.Format(L("$vc_wood_limit"), worker.WoodLimit)
                    : L("$vc_wood_limit_none"));
                _woodLimit.interactable = mayManage;
            }
            _pick.gameObject.SetActive(isForager);
            _grow.gameObject.SetActive(isFarm);
            var towerModule = Building.GetComponent<WatchtowerModule>();
            _role.gameObject.SetActive(towerModule != null);
            _orders.gameObject.SetActive(towerModule != null);
            _post.gameObject.SetActive(towerModule != null);
            if (towerModule != null)
            {
                UiKit.SetLabel(_role, L(towerModule.Role == GuardRole.Archer
                    ? "$vc_role_archer" : "$vc_role_warrior"));
                UiKit.SetLabel(_orders, L(towerModule.Orders == GuardOrders.HoldPost
                    ? "$vc_orders_hold" : "$vc_orders_patrol"));
                UiKit.SetLabel(_post, L(towerModule.PostAt.HasValue
                    ? "$vc_post_by_tower" : "$vc_post_here"));
                // All three guard buttons share the one permission check.
                _role.interactable = _orders.interactable = _post.interactable = mayManage;
            }
            _upgrade.gameObject.SetActive(showUpgrade);
            if (showUpgrade)
            {
                // The button names the target level, one above the current one.
                UiKit.SetLabel(_upgrade, string.Format(L("$vc_upgrade_button"), level + 1));
            }

            // This last pass sets interactable for the main action buttons after their visibility
            // was chosen above.
            foreach (var b in new[] { _hire, _fire, _autoHire, _build, _upgrade, _cancelUpgrade })
            {
                b.interactable = mayManage;
            }
        }

        /// <summary>
        /// Checks in order and stops at the first problem: an upgrade lock, no design for the next
        /// level, a red site, and otherwise the list of items needed, with any shape warning from
        /// SiteText.AboveLevel on an extra line.
        /// </summary>
        private string UpgradeLine(ConstructionModule site, int level)
        {
            var locked = site.UpgradeCheck();
            if (locked != UpgradeLock.None)
            {
                return $"<color=orange>{LockText(locked, level + 1)}</color>";
            }
            // Goes through the cache, so a refresh repeated within two seconds at the same level
            // reuses the preview.
            var preview = Preview(site, level);
            if (preview == null)
            {
                return $"<color=orange>{L("$vc_upgrade_no_design")}</color>";
            }
            if (preview.Site.Colour == SiteColour.Red)
            {
                return $"<color=orange>{string.Format(L("$vc_upgrade_lock_site"), SiteText.Describe(preview.Site))}</color>";
            }
            // With an empty needs list the upgrade-nothing token is shown instead of an item list.
            var wants = preview.Needs.Count > 0
                ? PiecePlacer.DescribeItems(preview.Needs) : L("$vc_upgrade_nothing");
            var shape = SiteText.AboveLevel(preview.Site);
            var text = string.Format(L("$vc_upgrade_needs"), level + 1, L(wants));
            return shape.Length > 0 ? $"{text}\n<color=orange>{shape}</color>" : text;
        }

        /// <summary>
        /// Reuses the cached preview while it exists, was made for the same level and is under two
        /// seconds old. Example: made at t=10 for level 2, it serves until t=12; a refresh at level
        /// 3 recomputes at once.
        /// </summary>
        private VikingColonies.Construction.UpgradePreview Preview(ConstructionModule site, int level)
        {
            if (_preview != null && _previewLevel == level
                && Time.time - _previewAt < PreviewSeconds)
            {
                return _preview;
            }
            _preview = site.PreviewUpgrade();
            _previewLevel = level;
            _previewAt = Time.time;
            return _preview;
        }

        /// <summary>
        /// Repeats the same checks as UpgradeLine in the same order, but on a fresh PreviewUpgrade
        /// instead of the cache, and reports the result in the centre of the screen when a local
        /// player exists.
        /// </summary>
        private void OnUpgrade()
        {
            var site = Site();
            if (site == null)
            {
                return;
            }
            var next = Building.Level + 1;
            // The same check as the line above: the sign is dated, so standing
            // in the hall must not be able to order what the sign refuses.
            var locked = site.UpgradeCheck();
            string text;
            if (locked != UpgradeLock.None)
            {
                text = LockText(locked, next);
            }
            else
            {
                var preview = site.PreviewUpgrade();
                if (preview == null)
                {
                    text = L("$vc_upgrade_no_design");
                }
                else if (preview.Site.Colour == SiteColour.Red)
                {
                    text = string.Format(L("$vc_upgrade_lock_site"), SiteText.Describe(preview.Site));
                }
                else
                {
                    site.RequestUpgrade();
                    // Drops the cache so the next refresh builds a preview for the new state
                    // instead of reusing the old one for up to two seconds.
                    _preview = null;
                    text = string.Format(L("$vc_upgrade_ordered"), next);
                }
            }
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
            }
        }

        /// <summary>
        /// Maps each lock to its token; builder and town hall locks get the target level, the hall
        /// token twice. Any other value gives an empty string.
        /// </summary>
        private static string LockText(UpgradeLock locked, int target)
        {
            switch (locked)
            {
                case UpgradeLock.MaxLevel: return L("$vc_upgrade_lock_max");
                case UpgradeLock.NotFinished: return L("$vc_upgrade_lock_unfinished");
                case UpgradeLock.Upgrading: return L("$vc_upgrade_lock_running");
                case UpgradeLock.NoBuilderHut: return L("$vc_upgrade_lock_nobuilder");
                case UpgradeLock.BuilderTooLow: return string.Format(L("$vc_upgrade_lock_builder"), target);
                case UpgradeLock.TakingDown: return L("$vc_upgrade_lock_takedown");
                case UpgradeLock.TownHallTooLow: return string.Format(L("$vc_upgrade_lock_hall"), target, target);
                default: return "";
            }
        }

        /// <summary>
        /// Picks a perks format by building type; any type not matched here, builder huts included,
        /// uses the builder format with axe and pickaxe.
        /// </summary>
        private static string PerksLine(ColonyBuilding hut)
        {
            var level = hut.Level;
            // Storage rows count as 0 when the building has no storage.
            var rows = hut.Storage != null ? hut.Storage.Rows : 0;
            var axe = ToolName(ToolKind.Axe, HutLevels.ToolTierCap(ToolKind.Axe, level));
            if (hut.TypeId == "lumberjack_hut")
            {
                return string.Format(L("$vc_perks_lumberjack"),
                    LumberjackJob.WorkRadiusOf(hut).ToString("0"), axe, rows);
            }
            if (hut.TypeId == "forager_hut")
            {
                return string.Format(L("$vc_perks_forager"),
                    ForagerJob.WorkRadiusOf(hut).ToString("0"), rows);
            }
            if (hut.TypeId == "farm")
            {
                return string.Format(L("$vc_perks_farm"), FieldAssignment.Capacity(level), rows);
            }
            if (hut.IsStorehouse)
            {
                return string.Format(L("$vc_perks_storehouse"),
                    CourierJob.LoadAt(hut), rows);
            }
            if (hut.TypeId == "watchtower")
            {
                return string.Format(L("$vc_perks_watchtower"),
                    GuardLevels.Radius(level).ToString("0"), rows);
            }
            var pickaxe = ToolName(ToolKind.Pickaxe, HutLevels.ToolTierCap(ToolKind.Pickaxe, level));
            return string.Format(L("$vc_perks_builder"), axe, pickaxe, rows);
        }

        /// <summary>
        /// Looks only at known tools of exactly the given tier and takes the weakest of the kind;
        /// when none fits, the bare tier number is shown.
        /// </summary>
        private static string ToolName(ToolKind kind, int tier)
        {
            var tools = BuilderTools.Known.Where(tl => tl.Tier == tier);
            var tool = ToolChoice.Weakest(tools, kind, tier);
            return tool == null ? tier.ToString() : L(tool.Name);
        }

        /// <summary>
        /// Prefixes a newline only to non-empty text, so an empty builder description leaves no
        /// blank line.
        /// </summary>
        private static string Line(string text)
        {
            return string.IsNullOrEmpty(text) ? "" : "\n" + text;
        }

        /// <summary>
        /// Without any own field it returns the no-field text. Otherwise it formats ticked crops,
        /// offered crops, field count, capacity and the sum of Size·Size − 1 over own fields: sizes
        /// 3 and 5 give 8 + 24 = 32.
        /// </summary>
        private static string GrowLine(ColonyBuilding farm)
        {
            var crops = CropList.For(farm);
            var fieldsHere = farm.GetComponent<FieldsModule>();
            var own = fieldsHere != null
                ? fieldsHere.Fields() : new System.Collections.Generic.List<FieldMarker>();
            if (own.Count == 0)
            {
                return L("$vc_grow_no_field");
            }
            return string.Format(L("$vc_grow_summary_fields"),
                crops.Count(c => c.Ticked), crops.Count(c => c.Offered),
                own.Count, fieldsHere != null ? fieldsHere.Capacity : 1,
                own.Sum(f => f.Size * f.Size - 1));
        }

        /// <summary>
        /// Ticked entries out of the whole forage list.
        /// </summary>
        private static string PickLine(ColonyBuilding hut)
        {
            var chosen = ForageList.For(hut);
            return string.Format(L("$vc_pick_summary"),
                chosen.Count(l => l.Ticked), chosen.Count);
        }

        /// <summary>
        /// Counts trees marked to fell, trees that can be felled and trees marked to replant,
        /// followed by the replant state.
        /// </summary>
        private static string TreesLine(ColonyBuilding hut)
        {
            var list = TreeList.For(hut);
            return string.Format(L("$vc_trees_summary"),
                list.Count(l => l.Fell), list.Count(l => l.CanFell), list.Count(l => l.Replant))
                + " · "
                + L(ReplantToken(hut));
        }

        /// <summary>
        /// Combines the two config values with whether the colony has a Cultivator; any state other
        /// than NeedsCultivator or On reads as off.
        /// </summary>
        private static string ReplantToken(ColonyBuilding hut)
        {
            var cultivator = BuilderTools.InColony(hut, "Cultivator");
            switch (ReplantRules.State(ColonyConfig.ReplantEnabled.Value,
                ColonyConfig.ReplantNeedsCultivator.Value, cultivator))
            {
                case ReplantState.NeedsCultivator:
                    return "$vc_replant_needs_cultivator";
                case ReplantState.On:
                    return "$vc_replant_on";
                default:
                    return "$vc_replant_off";
            }
        }

        private WorkerModule Worker()
        {
            return Building != null ? Building.GetComponent<WorkerModule>() : null;
        }

        /// <summary>One line a head, so a long stall reads as a list – "{0}/{1}
        /// workers" on a single line had the second worker and "hire anyway" off
        /// the bottom of the window with no way to see them.</summary>
        private static string WorkersLine(WorkerModule worker)
        {
            // When the worker list cannot be read, the whole block is the unknown text.
            if (!worker.Workers(out var loaded, out var away))
            {
                return L("$vc_unknown");
            }
            var lines = new List<string>();
            foreach (var citizen in loaded)
            {
                var skill = WorkSkills.ForJob(citizen.Record.Job);
                // Kills sit inside the skill brackets, so a worker whose job has no skill shows
                // neither.
                var slain = citizen.Record.Kills > 0
                    ? $", {string.Format(L("$vc_kills"), citizen.Record.Kills)}" : "";
                var level = skill == WorkSkill.None
                    ? "" : $" ({L(WorkSkills.Token(skill))} {citizen.Record.Level(skill):0}{slain})";
                lines.Add($"{citizen.CitizenName}{level} — {L(citizen.Status)}");
            }
            foreach (var record in away)
            {
                lines.Add($"{record.Name} — {L(record.Status)} ({L("$vc_far_away")})");
            }
            // The heading counts loaded and away workers against Capacity: one loaded and one away
            // in three places formats 2 and 3.
            var heading = string.Format(L("$vc_places_count"),
                loaded.Count + away.Count, worker.Capacity);
            // With no workers at all the no-worker text stays on the heading line instead of a
            // list.
            return lines.Count == 0
                ? $"{heading}, {L("$vc_no_worker")}"
                : $"{heading}\n" + string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Finds which citizen the build work is for, the loaded citizen or else the away entry's
        /// id (empty with no worker), and passes the matching current construction and the hut
        /// storage to HandOverFromBag.ToChest, whose text is returned for the message line.
        /// </summary>
        internal string HandOver()
        {
            var hut = Building;
            if (hut == null)
            {
                return "";
            }
            var worker = Worker();
            var looking = "";
            if (worker != null
                && worker.FindWorker(out var citizen, out var away) != WorkerModule.WorkerState.NoWorker)
            {
                looking = citizen != null ? citizen.Id : away != null ? away.CitizenId : "";
            }
            return HandOverFromBag.ToChest(
                Player.m_localPlayer, ConstructionModule.CurrentFor(hut, looking), hut.Storage);
        }

        private ConstructionModule Site()
        {
            return Building != null ? Building.GetComponent<ConstructionModule>() : null;
        }

        /// <summary>
        /// Each creative action has an enabled test. Build needs an unfinished order that is not a
        /// removal and is not going up now. Upgrade and repair need a built site not being taken
        /// down, upgrade also level below 5. Supply is for builder huts only and only while supply
        /// is needed.
        /// </summary>
        protected override void BuildCreative(CreativeBar bar)
        {
            bar.Add("$vc_creative_build", "$vc_creative_build_hover",
                () => Site()?.RequestCreative(CreativeAction.Build),
                () =>
                {
                    var site = Site();
                    return site?.Order != null && site.Order.State != BuildState.Done
                        && site.Order.Kind != OrderKind.Remove && !site.GoingUpNow;
                });
            bar.Add("$vc_creative_upgrade", "$vc_creative_upgrade_hover",
                () => Site()?.RequestCreative(CreativeAction.Upgrade),
                () => Site() != null && Site().IsBuilt && !Site().IsTakingDown
                    && Building.Level < 5);
            bar.Add("$vc_creative_repair", "$vc_creative_repair_hover",
                () => Site()?.RequestCreative(CreativeAction.Repair),
                () => Site() != null && Site().IsBuilt && !Site().IsTakingDown);
            bar.Add("$vc_creative_supply", "$vc_creative_supply_hover",
                () => Site()?.RequestCreative(CreativeAction.Supply),
                () => Building != null && Building.TypeId == "builder_hut"
                    && Creative.SupplyNeeded());
        }

        private void BuildFields(Transform root)
        {
            // Builds the fields-tab controls and adds each one to _fieldsControls so Show can
            // switch them as a group.
            _fieldsHeader = UiKit.Label(root, "", -105f, Width - 60, 28f, 20);

            _autoToggle = UiKit.Toggle(root, 30f, -138f, on => Fields()?.RequestSetAutoAssign(on));
            var autoLabel = UiKit.Label(root, L("$vc_fields_auto"), -140f, Width - 130f, 28f, 16);

            _fieldsControls.Add(_fieldsHeader.gameObject);
            _fieldsControls.Add(_autoToggle.gameObject);
            _fieldsControls.Add(autoLabel.gameObject);

            for (var row = 0; row < FieldRows; row++)
            {
                // A per-row copy, so each button's lambda keeps its own row index instead of the
                // loop variable.
                int captured = row;
                var y = FieldRowsTop - FieldRowStep * row;
                _fieldLabels[row] = UiKit.Label(root, "", y - 2f, Width - 150f, 30f, 15);
                var labelRect = _fieldLabels[row].GetComponent<RectTransform>();
                // The label is moved 45 left so its text does not run under the row's button at x
                // 170.
                labelRect.anchoredPosition = new Vector2(labelRect.anchoredPosition.x - 45f, labelRect.anchoredPosition.y);

                _fieldButtons[row] = UiKit.TopButton(root, "", 170f, y, 90f, 30f, () => OnFieldButton(captured));
                _fieldsControls.Add(_fieldLabels[row].gameObject);
                _fieldsControls.Add(_fieldButtons[row].gameObject);
            }

            _fieldsMessage = UiKit.Fitted(UiKit.Label(root, "", -452f, Width - 60, 24f, 15, anchor: TextAnchor.MiddleCenter));
            _fieldsPrev = UiKit.Button(root, L("$vc_prev"), -140f, 70f, 110f, 32f, () => TurnFields(-1));
            _fieldsNext = UiKit.Button(root, L("$vc_next"), 140f, 70f, 110f, 32f, () => TurnFields(1));
            // The page label is placed from the window bottom: at height 580 it sits at y -494.
            _fieldsPage = UiKit.Label(root, "", -(Height - 86f), 120f, 30f, 16, anchor: TextAnchor.MiddleCenter);

            _fieldsControls.Add(_fieldsMessage.gameObject);
            _fieldsControls.Add(_fieldsPrev.gameObject);
            _fieldsControls.Add(_fieldsNext.gameObject);
            _fieldsControls.Add(_fieldsPage.gameObject);
        }

        private FieldsModule Fields()
        {
            return Building != null ? Building.GetComponent<FieldsModule>() : null;
        }

        /// <summary>
        /// No bounds check here; RefreshFields clamps the page index before using it.
        /// </summary>
        private void TurnFields(int by)
        {
            _fieldsPageIndex += by;
            Refresh();
        }

        /// <summary>
        /// Returns without drawing when the building or its FieldsModule is missing.
        /// </summary>
        private void RefreshFields()
        {
            var farm = Building;
            var fields = Fields();
            if (farm == null || fields == null)
            {
                return;
            }

            var mayManage = ColonyPermissions.LocalMayManage(farm);
            var site = farm.GetComponent<ConstructionModule>();
            // Without a construction module the farm counts as working; otherwise
            // FieldAssignment.Works decides from built and upgrading.
            var working = site == null || FieldAssignment.Works(site.IsBuilt, site.IsUpgrading);
            var assigned = fields.Fields();
            _fieldsHeader.text = string.Format(L("$vc_fields_count"), assigned.Count, fields.Capacity);
            // Sets the toggle without notify, so drawing it does not send RequestSetAutoAssign
            // back.
            _autoToggle.SetIsOnWithoutNotify(fields.AutoAssign);
            _autoToggle.interactable = mayManage;

            // This colony’s fields, nearest first, one page at a time.
            var all = FieldMarker.All
                .Where(m => m != null && m.IsValid && farm.ColonyId.Length > 0 && m.ColonyId == farm.ColonyId)
                .OrderBy(m => Utils.DistanceXZ(m.transform.position, farm.transform.position))
                .ToList();
            var pages = ListPage.Pages(all.Count, FieldRows);
            // The index is clamped to the current list before slicing, so a page left over from a
            // longer list is pulled back into range.
            _fieldsPageIndex = ListPage.Clamp(_fieldsPageIndex, all.Count, FieldRows);
            var visible = ListPage.Slice(all, _fieldsPageIndex, FieldRows);

            for (var row = 0; row < FieldRows; row++)
            {
                var has = row < visible.Count;
                // Row ids are refreshed together with the rows, keeping OnFieldButton in line with
                // the labels.
                _fieldIds[row] = has ? visible[row].Id : "";
                _fieldButtons[row].gameObject.SetActive(has);
                // With no fields at all, row 0's label stays on to show the none text and every
                // other row is hidden.
                _fieldLabels[row].gameObject.SetActive(has || (row == 0 && all.Count == 0));
                if (!has)
                {
                    if (row == 0 && all.Count == 0)
                    {
                        _fieldLabels[0].text = L("$vc_fields_none");
                    }
                    continue;
                }

                var marker = visible[row];
                // The owner reads this farm, another farm's label (or a generic one if that farm
                // is not found), or no farm when the marker has an empty FarmId.
                var mine = marker.FarmId == farm.Id;
                string owner;
                if (mine)
                {
                    owner = L("$vc_fields_this_farm");
                }
                else if (marker.FarmId.Length > 0)
                {
                    var otherFarm = ColonyBuilding.FindById(marker.FarmId);
                    owner = otherFarm is null ? L("$vc_fields_other_farm") : FieldMarker.FarmLabel(otherFarm);
                }
                else
                {
                    owner = L("$vc_field_no_farm_short");
                }
                var distance = Utils.DistanceXZ(marker.transform.position, farm.transform.position);
                _fieldLabels[row].text = $"{marker.CropName()} {marker.Size}×{marker.Size}, {distance:0} m — {owner}";
                UiKit.SetLabel(_fieldButtons[row], L(mine ? "$vc_fields_leave" : "$vc_fields_assign"));
                // Leaving an own field only needs permission; taking one also needs a working farm
                // with room. Example: capacity 2 with 2 assigned disables every assign button.
                _fieldButtons[row].interactable = mayManage && (mine || (working && assigned.Count < fields.Capacity));
            }

            // Prev and next appear only with more than one page, and each is disabled at its end.
            var multi = pages > 1;
            _fieldsPrev.gameObject.SetActive(multi);
            _fieldsNext.gameObject.SetActive(multi);
            _fieldsPrev.interactable = _fieldsPageIndex > 0;
            _fieldsNext.interactable = _fieldsPageIndex < pages - 1;
            _fieldsPage.text = multi ? $"{_fieldsPageIndex + 1} / {pages}" : "";
        }

        /// <summary>
        /// Acts on the marker whose id the row held at the last refresh: an own field is released
        /// with an empty farm id, any other is asked for this farm.
        /// </summary>
        private void OnFieldButton(int row)
        {
            var farm = Building;
            var marker = FieldMarker.All.FirstOrDefault(m => m != null && m.Id == _fieldIds[row]);
            if (farm == null || marker == null)
            {
                return;
            }

            marker.RequestAssign(marker.FarmId == farm.Id ? "" : farm.Id);
        }

        /// <summary>
        /// Maps "fields" and "stock", and any other name to the hut tab; Show still redirects
        /// fields on a non-farm.
        /// </summary>
        internal void ShowTabForTest(string tab)
        {
            Show(tab == "fields" ? Tab.Fields : tab == "stock" ? Tab.Stock : Tab.Hut);
        }
    }
}
