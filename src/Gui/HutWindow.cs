/*
 * Drives the management window for one colony building. Build makes every control of every tab
 * once, and Refresh redraws the open tab from the building's modules. Show picks a tab and falls
 * back to the hut tab when the building has no fields, areas, store or mead hall. It then switches
 * each tab's control list on or off, rebuilds the visible tab row and gamepad order, and calls
 * Refresh. Buttons never change state here: they send requests to the worker, construction,
 * watchtower, guard-post, field and area objects, and the next Refresh reads the outcome back.
 * Opened clears messages, page indexes, the cached preview and the take-down arming before showing
 * the hut tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using VikingColonies;

/// <summary>
/// The hut window: whoever lives in the hut, and on a farm the fields.
/// </summary>
namespace VikingColonies.Gui {
  /// <summary>
  /// The overridden hooks (Build, Opened, Refresh, BuildCreative, StepTab, TabRow, OpenTab) and the
  /// members Building, IsOpen and Close come from WindowBase. Everything shown is read from
  /// Building on each refresh rather than kept here.
  /// </summary>
  internal sealed class HutWindow : WindowBase {
    /// <summary>
    /// Rows per page of the Work areas table. _areaButtons and _areaIds are sized by it, and
    /// RefreshAreas slices its row list by it. With 9 rows there are two pages, the first with 7
    /// rows and the second with 2.
    /// </summary>
    private const int AreaRows = 7;
    private readonly List<UiKit.TableRow> _areaRows = new List<UiKit.TableRow>();
    private readonly Button[] _areaButtons = new Button[AreaRows];
    /// <summary>
    /// Holds the area id behind each visible row, or an empty string for a blank row, so a row's
    /// button can find its area after the list has been rebuilt and reordered.
    /// </summary>
    private readonly string[] _areaIds =
        Enumerable.Repeat("", AreaRows).ToArray();
    private readonly List<GameObject> _areasControls = new List<GameObject>();
    private Text _areasHeader, _areasMessage, _areasPage, _areasNone;
    private Toggle _areasTick;
    private Button _areasPrev, _areasNext;
    /// <summary>
    /// Zero-based page of the areas list. TurnAreas moves it by one, and RefreshAreas clamps it
    /// back into range before using it, so stepping past either end does no harm.
    /// </summary>
    private int _areasPageIndex;

    private enum Tab { Hut, Fields, Areas, Stock, ColonyStock, Needs, Kitchen }
    private Tab _tab = Tab.Hut;
    private Button _openTab, _hutTab, _fieldsTab, _areasTab, _stockTab,
        _colonyStockTab, _needsTab, _kitchenTab;
    /// <summary>
    /// The tabs now visible, in on-screen order. Show rebuilds it, and StepTab moves through it by
    /// position.
    /// </summary>
    private readonly List<Tab> _tabOrder = new List<Tab>();
    private Image _tabMark;
    /// <summary>
    /// The label colour a tab button is created with. Show restores it on every tab that is not the
    /// current one.
    /// </summary>
    private Color _tabWords = Color.white;
    private Text _subtitle;
    private StockTab _stock;
    private ColonyStockTab _colonyStock;
    private NeedsTab _needs;
    private KitchenTab _kitchen;

    private UiKit.PlacedBox _workerBox, _jobBox, _levelBox, _buildingBox;
    private Text _workerText, _jobText, _levelText, _buildingText;
    /// <summary>
    /// The slots from the last Place call. Refresh also uses them to move the cancel button onto
    /// the upgrade or take-down slot.
    /// </summary>
    private HutBoxes _at;
    private Text _message;
    private Button _recall, _role, _orders, _post, _autoHire, _build, _upgrade,
        _cancelUpgrade, _replant, _woodLimit, _handOver, _takeDown;
    /// <summary>
    /// Time.time until which a take-down click counts as the confirming second click. Zero, or any
    /// time already past, means disarmed.
    /// </summary>
    private float _takeDownArmedUntil;
    /// <summary>
    /// Whether the take-down tooltip was last set for a house. The tooltip is set again only when
    /// this differs from the shown building and the set succeeds.
    /// </summary>
    private bool _takeDownTipHouse;
    private const float TakeDownConfirmSeconds = 5f;
    private Button _pick, _grow, _hire, _fire;

    /// <summary>
    /// Null while the window is closed, so other code can ask which building, if any, is on screen.
    /// </summary>
    internal ColonyBuilding OpenHut =>
        IsOpen ? Building : null;

    /// <summary>
    /// With no building the title falls back to the lumberjack hut's token. With a building whose
    /// Type is null it is empty.
    /// </summary>
    protected override string Title =>
        Building != null ? Building.Type?.NameToken ?? "" : "$vc_hut_lumberjack";
    protected override float Width => 760f;
    protected override float Height => 740f;

    private readonly List<GameObject> _hutControls = new List<GameObject>();
    private readonly List<GameObject> _fieldsControls = new List<GameObject>();
    private readonly List<GameObject> _stockFrame = new List<GameObject>();
    private readonly List<GameObject> _colonyStockFrame = new List<GameObject>();
    private readonly List<GameObject> _needsFrame = new List<GameObject>();
    // Working out the upgrade preview is costly and the window refreshes
    // often, so it is remembered for two seconds. The button asks again on
    // the click, so a stale answer acts on nothing.
    private UpgradePreview _preview;
    private int _previewLevel;
    /// <summary>
    /// Starting at -100 makes the first Preview call always recompute, since Time.time minus -100
    /// is at least 100 seconds, well past the two-second limit.
    /// </summary>
    private float _previewAt = -100f;
    private const float PreviewSeconds = 2f;

    /// <summary>
    /// Runs once per window build. The control lists are cleared and _placedFor is reset first, so
    /// a rebuild neither keeps stale objects nor skips Place for a shape it saw before.
    /// </summary>
    protected override void Build(Transform root) {
      _hutControls.Clear();
      _fieldsControls.Clear();
      _areasControls.Clear();
      _stockFrame.Clear();
      _colonyStockFrame.Clear();
      _needsFrame.Clear();
      _placedFor = null;
      _hutTab = TabButton(root, "$vc_tab_hut", Tab.Hut);
      _fieldsTab = TabButton(root, "$vc_tab_fields", Tab.Fields);
      _areasTab = TabButton(root, "$vc_tab_areas", Tab.Areas);
      _stockTab = TabButton(root, "$vc_tab_stock", Tab.Stock);
      _colonyStockTab = TabButton(root, "$vc_tab_colony_stock", Tab.ColonyStock);
      _needsTab = TabButton(root, "$vc_tab_needs", Tab.Needs);
      _kitchenTab = TabButton(root, "$vc_tab_kitchen", Tab.Kitchen);
      _tabMark = UiKit.Strip(root, UiKit.Gold);
      // The subtitle sits under the tab row on every tab. Refresh fills it with the level before
      // it branches to the open tab.
      _subtitle = UiKit.Lines(root,
          new UiBox(0f, -100f, Width - 60f, 24f),
          15, 11, TextAnchor.MiddleCenter);
      _workerBox = UiKit.Box(root, L("$vc_worker"), _hutControls);
      _jobBox = UiKit.Box(root, L("$vc_hut_box_job"), _hutControls);
      _levelBox = UiKit.Box(root, L("$vc_level"), _hutControls);
      _buildingBox = UiKit.Box(root, L("$vc_hut_box_building"), _hutControls);
      // Every hut-tab text and button starts in this placeholder 140 by 30 box. Place moves them
      // to their real slots on the first Refresh.
      var column = new UiBox(0f, 0f, 140f, 30f);
      _workerText = UiKit.Lines(root, column, 16, 11, TextAnchor.UpperLeft);
      _jobText = UiKit.Lines(root, column, 16, 11, TextAnchor.UpperLeft);
      _levelText = UiKit.Lines(root, column, 16, 11, TextAnchor.UpperLeft);
      _buildingText = UiKit.Lines(root, column, 16, 11, TextAnchor.UpperLeft);
      _message = UiKit.Lines(root, column, 16, 11, TextAnchor.MiddleCenter);
      // Does nothing without a construction module. Otherwise it asks the site for its create
      // order and tells the local player in the centre of the screen.
      _build = UiKit.BoxButton(root, L("$vc_build_button"), column, () => {
        var site = Site();
        if (site == null) return;
        site.RequestCreateOrder();
        if (Player.m_localPlayer != null)
          Player.m_localPlayer.Message(MessageHud.MessageType.Center,
              L("$vc_build_ordered"));
      });
      _hire = UiKit.BoxButton(root, L("$vc_hire"), column, () => Worker()?.RequestHire());
      _fire = UiKit.BoxButton(root, L("$vc_fire"), column, () => Worker()?.RequestFire());
      // Flips auto-hire by requesting the opposite of the worker's current flag. The label is
      // updated from the flag on the next Refresh.
      _autoHire = UiKit.BoxButton(root, L("$vc_autohire_on"), column, () => {
        var worker = Worker();
        if (worker != null) worker.RequestSetAutoHire(!worker.AutoHire);
      });
      // Starts with no label. Refresh names it as an upgrade or a raise, and OnUpgrade sends a
      // house to OnRaise.
      _upgrade = UiKit.BoxButton(root, "", column,
          OnUpgrade);
      _cancelUpgrade = UiKit.BoxButton(root, L("$vc_upgrade_cancel"), column, () => {
        var site = Site();
        if (site == null) return;
        // Taking down is cancelled by what began it, an upgrade by its own.
        if (site.IsTakingDown || site.IsClosingStore) site.RequestCancelTakeDown();
        else site.RequestCancelUpgrade();
      });
      _recall = UiKit.BoxButton(root, L("$vc_recall"), column, OnRecall);
      // From Warrior it asks for Archer, and from any other role it asks for Warrior. It does
      // nothing when the building has no watchtower module.
      _role = UiKit.BoxButton(root, "", column, () => {
        var watchtower = Building != null
            ? Building.GetComponent<WatchtowerModule>() : null;
        if (watchtower != null) watchtower.RequestSetRole(
            watchtower.Role == GuardRole.Warrior ? GuardRole.Archer
                                                 : GuardRole.Warrior);
      });
      // From HoldPost it asks for Patrol, and from any other orders it asks for HoldPost.
      _orders = UiKit.BoxButton(root, "", column, () => {
        var watchtower = Building != null
            ? Building.GetComponent<WatchtowerModule>() : null;
        if (watchtower != null) watchtower.RequestSetOrders(
            watchtower.Orders == GuardOrders.HoldPost ? GuardOrders.Patrol
                                                     : GuardOrders.HoldPost);
      });
      _post = UiKit.BoxButton(root, L("$vc_post_back"), column, () => {
        var watchtower = Building != null
            ? Building.GetComponent<WatchtowerModule>() : null;
        if (watchtower == null) return;
        // A marker is unlinked; without one, the tower's own chosen post is cleared.
        var post = GuardPost.For(Building.Id);
        if (post != null) post.RequestUnlink(Building.Id);
        else watchtower.RequestClearPost();
      });
      // Cycles the wood limit by asking for whatever WoodLimit.Next gives after the current value.
      // The label is rebuilt on the next Refresh.
      _woodLimit = UiKit.BoxButton(root, "", column, () => {
        var worker = Worker();
        if (worker != null) worker.RequestSetWoodLimit(
            WoodLimit.Next(worker.WoodLimit));
      });
      _takeDown = UiKit.BoxButton(root, L("$vc_takedown"), column, OnTakeDown);
      // The hand-over result goes straight onto the hut tab's message line rather than into the
      // centre-screen message.
      _handOver = UiKit.BoxButton(root, L("$vc_handover"), column, () => {
        _message.text = HandOver();
      });
      UiKit.Tooltip(_hire, "hire"); UiKit.Tooltip(_fire, "fire");
      UiKit.Tooltip(_autoHire, "autohire"); UiKit.Tooltip(_recall, "recall_hut");
      UiKit.Tooltip(_role, "role"); UiKit.Tooltip(_orders, "orders");
      UiKit.Tooltip(_post, "post"); UiKit.Tooltip(_woodLimit, "wood_limit");
      UiKit.Tooltip(_takeDown, "takedown"); UiKit.Tooltip(_handOver, "handover_hut");
      // Building is read into a local before Close is called, so the window opened next gets this
      // building whatever Close does to it.
      _replant = UiKit.BoxButton(root, L("$vc_trees_button"), column, () => {
        var hut = Building;
        Close();
        if (hut != null) Windows.Trees.Open(hut);
      });
      _pick = UiKit.BoxButton(root, L("$vc_pick_button"), column, () => {
        var hut = Building;
        Close();
        if (hut != null) Windows.Pick.Open(hut);
      });
      _grow = UiKit.BoxButton(root, L("$vc_grow_button"), column, () => {
        var farm = Building;
        Close();
        if (farm != null) Windows.Grow.Open(farm);
      });
      // These are gathered into _hutControls so Show can switch the whole hut tab as one group.
      // Refresh still hides the ones that do not fit the building.
      foreach (var control in new Component[]
                   { _workerText, _jobText, _levelText, _buildingText,
                     _message, _build, _hire, _fire, _autoHire, _upgrade,
                     _cancelUpgrade, _recall, _replant, _woodLimit, _handOver,
                     _takeDown, _pick, _grow,
                     _role, _orders, _post })
        _hutControls.Add(control.gameObject);
      // The fields and areas tabs add their own controls to their own lists. Stock, colony stock
      // and needs get a framing box here, and the tab objects supply their inner controls.
      BuildFields(root);
      BuildAreas(root);
      UiKit.Box(root, HutWindowLayout.Content, L("$vc_tab_stock"), _stockFrame);
      // The tab reads Building through a delegate, so it always sees the building now shown. Its
      // add action closes this window and opens the stock-add window on that hut.
      _stock = new StockTab(() => Building, hut => {
        Close();
        Windows.StockAdd.Open(hut);
      });
      _stock.Build(root, CampWindowLayout.KeepList(HutWindowLayout.Content,
          6, false), true);
      UiKit.Box(root, HutWindowLayout.Content, L("$vc_tab_colony_stock"), _colonyStockFrame);
      _colonyStock = new ColonyStockTab(() => Building);
      _colonyStock.Build(root);
      UiKit.Box(root, HutWindowLayout.Content, L("$vc_tab_needs"), _needsFrame);
      _needs = new NeedsTab(() => Building);
      _needs.Build(root);
      // The kitchen has no frame list of its own, so Show switches only the controls that _kitchen
      // reports.
      _kitchen = new KitchenTab(() => Building);
      _kitchen.Build(root, HutWindowLayout.Content);
    }

    /// <summary>
    /// Tell the base window where the tab row starts and which tab button is current. Show updates
    /// _openTab on each call.
    /// </summary>
    protected override Selectable TabRow => _hutTab;
    protected override Selectable OpenTab => _openTab;

    /// <summary>
    /// GamepadMap.StepTab gets the number of visible tabs and the current one's position. A
    /// negative answer means no move and is reported as false. For tabs Hut and Stock with Hut
    /// current, a step of 1 gives index 1 and shows Stock.
    /// </summary>
    protected override bool StepTab(int step) {
      var now = GamepadMap.StepTab(_tabOrder.Count, _tabOrder.IndexOf(_tab), step);
      if (now < 0) return false;
      Show(_tabOrder[now]);
      return true;
    }


    /// <summary>
    /// All tab buttons are made at the same spot, and Show moves them into slots. Each call
    /// overwrites _tabWords with the fitted label's colour, so the colour kept is the last
    /// button's.
    /// </summary>
    private Button TabButton(Transform root, string token, Tab tab) {
      var button = UiKit.TopButton(root, L(token), 0f, -62f, 150f, 34f,
          () => Show(tab));
      _tabWords = UiKit.Fitted(button.GetComponentInChildren<Text>()).color;
      return button;
    }

    protected override void Opened() {
      // The cached preview is dropped so the first refresh for this building cannot show another
      // building's upgrade.
      _preview = null;
      _message.text = "";
      if (_fieldsMessage != null) _fieldsMessage.text = "";
      _fieldsPageIndex = 0;
      if (_areasMessage != null) _areasMessage.text = "";
      _areasPageIndex = 0;
      _stock?.Reset();
      _colonyStock?.Reset();
      _needs?.Reset();
      _kitchen?.Reset();
      // Disarms any take-down left armed from an earlier opening, so one click on a fresh window
      // only arms.
      _takeDownArmedUntil = 0f;
      var openSite = Site();
      // A house is asked to rescan, with "window" as the reason, each time the window opens on it.
      if (openSite != null && openSite.IsHouse) openSite.AskRescan("window");
      Show(Tab.Hut);
    }

    /// <summary>
    /// Shows a reply on every panel's message line, so it lands on whichever
    /// panel is on top.
    /// </summary>
    internal void ShowMessage(string text) {
      _message.text = text;
      if (_fieldsMessage != null) _fieldsMessage.text = text;
      if (_areasMessage != null) _areasMessage.text = text;
      // The stock and kitchen tabs keep their own message lines. They are null-checked because
      // they exist only once Build has run.
      _stock?.ShowMessage(text);
      _kitchen?.ShowMessage(text);
    }

    /// <summary>
    /// Requests for a tab the building does not have become the hut tab. With a null Building every
    /// optional tab falls back, and only Hut and Stock buttons remain.
    /// </summary>
    private void Show(Tab tab) {
      // A site with nothing to grow in has no fields tab.
      var farm = Building != null && Building.TypeId == "farm";
      var hasStore = Building != null && Building.IsStorehouse;
      if (tab == Tab.Fields && !farm) tab = Tab.Hut;
      var drawsAreas = TakesAreas(Building);
      if (tab == Tab.Areas && !drawsAreas) tab = Tab.Hut;
      var hasFeasts = Building != null && Building.IsMeadHall;
      // Colony stock and needs share one condition: both belong only to a storehouse.
      if ((tab == Tab.ColonyStock || tab == Tab.Needs) && !hasStore) tab = Tab.Hut;
      if (tab == Tab.Kitchen && !hasFeasts) tab = Tab.Hut;
      _tab = tab;
      foreach (var control in _fieldsControls) control.SetActive(tab == Tab.Fields);
      foreach (var control in _areasControls) control.SetActive(tab == Tab.Areas);
      // _stock, _colonyStock, _needs and _kitchen are used without null checks, so Show must not
      // run before Build has made them.
      foreach (var control in _stockFrame.Concat(_stock.Controls)) control.SetActive(tab == Tab.Stock);
      foreach (var control in _colonyStockFrame.Concat(_colonyStock.Controls)) control.SetActive(tab == Tab.ColonyStock);
      foreach (var control in _needsFrame.Concat(_needs.Controls)) control.SetActive(tab == Tab.Needs);
      foreach (var control in _kitchen.Controls) control.SetActive(tab == Tab.Kitchen);

      foreach (var control in _hutControls) control.SetActive(tab == Tab.Hut);
      // Buttons run Hut, then Fields on a farm, Areas on lumberjack and forager huts, Needs on a
      // store, Kitchen in a mead hall, Stock always, and Colony stock last on a store. A
      // storehouse gets Hut, Needs, Stock, Colony stock.
      var order = new List<KeyValuePair<Button, Tab>>
          { new KeyValuePair<Button, Tab>(_hutTab, Tab.Hut) };
      if (farm) order.Add(new KeyValuePair<Button, Tab>(_fieldsTab, Tab.Fields));
      if (drawsAreas) order.Add(new KeyValuePair<Button, Tab>(_areasTab, Tab.Areas));
      if (hasStore) order.Add(new KeyValuePair<Button, Tab>(_needsTab, Tab.Needs));
      if (hasFeasts) order.Add(new KeyValuePair<Button, Tab>(_kitchenTab, Tab.Kitchen));
      order.Add(new KeyValuePair<Button, Tab>(_stockTab, Tab.Stock));
      if (hasStore) order.Add(new KeyValuePair<Button, Tab>(_colonyStockTab, Tab.ColonyStock));
      // Buttons left out of the order are hidden. Ones in it are shown and placed below.
      _fieldsTab.gameObject.SetActive(farm);
      _areasTab.gameObject.SetActive(drawsAreas);
      _kitchenTab.gameObject.SetActive(hasFeasts);
      _colonyStockTab.gameObject.SetActive(hasStore);
      _needsTab.gameObject.SetActive(hasStore);
      _tabOrder.Clear();
      foreach (var entry in order) _tabOrder.Add(entry.Value);
      // One slot per visible tab, filled in list order, so the row closes up around hidden tabs.
      var slots = HutWindowLayout.Tabs(order.Count);
      for (var i = 0; i < order.Count; i++) {
        var button = order[i].Key;
        var current = order[i].Value == tab;
        UiKit.Put(button.GetComponent<RectTransform>(), slots[i]);
        // The current tab is not clickable. Its disabled colour is copied from the normal colour
        // so it does not grey out, and gold words and the strip mark it instead.
        button.interactable = !current;
        var block = button.colors;
        block.disabledColor = block.normalColor;
        button.colors = block;
        button.GetComponentInChildren<Text>().color = current
            ? UiKit.Gold : _tabWords;
        // The marker strip sits one unit below the current slot, 16 units narrower than it and 3
        // units high.
        if (current) UiKit.Put(_tabMark.rectTransform,
            slots[i].X, slots[i].Bottom + 1f, slots[i].Width - 16f, 3f);
        if (current) _openTab = button;
      }
      if (tab == Tab.Stock) HuginTips.Show("vc_tip_stock");
      if (tab == Tab.Kitchen) HuginTips.Show("vc_tip_kitchen");
      // Redraws at once so the new tab shows content without waiting for the next timed refresh.
      Refresh();
    }

    // Taking down asks first: a second click within a few seconds confirms.
    // A store that is still full has to be emptied first.
    private void OnTakeDown() {
      var site = Site();
      // Without a site, or when MayTakeDownOnceEmpty is false, clicks do nothing on either path.
      if (site == null || !site.MayTakeDownOnceEmpty) return;
      // A house skips the store question entirely. It has its own confirm label and its own
      // top-left message, and its arming lasts five seconds.
      if (site.IsHouse) {
        if (Time.time >= _takeDownArmedUntil) {
          _takeDownArmedUntil = Time.time + TakeDownConfirmSeconds;
          UiKit.SetLabel(_takeDown, L("$vc_house_stop_sure"));
        } else {
          _takeDownArmedUntil = 0f;
          if (Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                Words.Format("$vc_house_stopped",
                    L(Colony.Saga.HutWord(site.Building))));
          site.RequestTakeDown();
        }
        return;
      }
      // StoreChoice decides what happens to the store's contents. EmptyItYourself stops here with
      // a message naming what it holds, and nothing is armed, so a later click starts again from
      // the first step.
      var action = site.StoreChoice();
      if (action == StoreTakeDown.EmptyItYourself) {
        _message.text = Words.Format("$vc_takedown_store_full",
            L(site.StoreHolds()));
        return;
      }
      // The first click arms and warns how many of the player's own pieces would fall. With one
      // piece the message names it; with 3 it names one and counts the other 2.
      if (Time.time >= _takeDownArmedUntil) {
        _takeDownArmedUntil = Time.time + TakeDownConfirmSeconds;
        UiKit.SetLabel(_takeDown, L("$vc_takedown_sure"));
        int fall = site.OwnPiecesThatWouldFall(out var name);
        if (fall > 0) {
          _message.text = fall == 1
              ? Words.Format("$vc_takedown_own_falls_single", L(name))
              : Words.Format("$vc_takedown_own_falls", L(name), fall - 1);
        }
        return;
      }
      // A second click inside the window disarms and sends the request. The message says whether
      // couriers will empty the store first or the take-down is simply ordered.
      _takeDownArmedUntil = 0f;
      _message.text = L(action == StoreTakeDown.CouriersEmptyIt
          ? "$vc_takedown_emptying" : "$vc_takedown_ordered");
      site.RequestTakeDown();
    }

    // A worker who wandered off is brought back under this roof, and the
    // status line says so.
    private void OnRecall() {
      var worker = Worker();
      // Only a worker loaded nearby can be recalled. For one away, missing or unknown the click
      // does nothing, and Refresh keeps the button greyed for the same reason.
      if (worker == null ||
          worker.FindWorker(out var citizen, out _) != WorkerModule.WorkerState.Loaded) return;
      citizen.RequestRecallToHut();
      _message.text = Words.Format("$vc_recalling_hut", citizen.CitizenName);
    }

    /// <summary>
    /// The open tab's contents; on the hut tab the worker, the job, the level
    /// and the building, with the buttons that fit them.
    /// </summary>
    protected override void Refresh() {
      if (Building != null)
        _subtitle.text = Words.Format("$vc_hall_header", Building.Level, 5);
      // The other tabs redraw themselves and return, so the hut tab's texts keep their old values
      // while hidden.
      if (_tab == Tab.Fields) { RefreshFields(); return; }
      if (_tab == Tab.Areas) { RefreshAreas(); return; }
      if (_tab == Tab.Stock) { _stock.Refresh(); return; }
      if (_tab == Tab.ColonyStock) { _colonyStock.Refresh(); return; }
      if (_tab == Tab.Needs) { _needs.Refresh(); return; }
      if (_tab == Tab.Kitchen) { _kitchen.Refresh(); return; }
      var worker = Worker();
      // A hut has a worker, a house beds, a store the colony's chests.
      var habitat = Building != null
          ? Building.GetComponent<ResidenceModule>()
          : null;
      var store = Building != null ? Building.Storehouse : null;
      // A building with no worker, residence or store shows nothing new on the hut tab. Its texts
      // and buttons stay as they were.
      if (worker == null && habitat == null && store == null) return;

      var isLumberjack = Building.TypeId == "lumberjack_hut";
      var isForager = Building.TypeId == "forager_hut";
      var isFarm = Building.TypeId == "farm";
      var isBuilder = Building.TypeId == "builder_hut";
      var watchtower = Building.GetComponent<WatchtowerModule>();
      var post = watchtower != null ? GuardPost.For(Building.Id) : null;
      // Kind combines whether a post marker is linked to this tower and whether the tower has its
      // own chosen post. It chooses the post line and whether the post button shows.
      var kind = GuardPostLink.Kind(post != null, watchtower != null
          && watchtower.PostAt.HasValue);
      var status = "";
      Citizen named = null;
      RosterEntry away = null;
      // FindWorker fills named or away depending on the state it returns, and only the matching
      // one is read below. Without a worker module the state is None, which shows the no-worker
      // line.
      var state = worker != null ? worker.FindWorker(out named, out away)
          : WorkerModule.WorkerState.None;
      switch (state) {
        case WorkerModule.WorkerState.Loaded: {
          // What the worker is good at, how skilled, and what it has killed.
          var credit = new List<string>();
          // Credits are a calling that matches the job, the job's skill level rounded to a whole
          // number, and kills. With any of them the name is followed by the joined credits in
          // brackets before the status.
          if (Callings.Matches(named.Record.Calling, named.Record.Job))
            credit.Add(L("$vc_good_at_" + named.Record.Calling));
          var skill = WorkSkills.ForJob(named.Record.Job);
          if (skill != WorkSkill.None)
            credit.Add(L(WorkSkills.Token(skill)) + " " +
                named.Record.Level(skill).ToString("0"));
          if (named.Record.Kills > 0)
            credit.Add(Words.Count("$vc_kills", named.Record.Kills));
          var memory = credit.Count > 0 ? " (" + Words.Join(credit) + ")" : "";
          status = named.LabelName + memory + "  ·  "
              + WorkerStatus(named.Id, named.Status);
          break;
        }
        case WorkerModule.WorkerState.Elsewhere:
          status = Citizen.RowName(away) + "  ·  " + ElsewhereStatus(away);
          break;
        case WorkerModule.WorkerState.Unknown:
          status = L("$vc_unknown");
          break;
        default:
          status = L("$vc_no_worker");
          break;
      }
      // A building with several places replaces the single-worker line with WorkersLine's list, so
      // the loaded or away details above are not shown for it.
      if (worker != null && worker.Capacity > 1) status = WorkersLine(worker);

      // A building in someone else's colony is not theirs to change.
      var mayManage = ColonyPermissions.LocalMayManage(Building);
      // Reasons are checked in order: no colony, then days of grace left, then permission. Only a
      // building the local player may manage, in a colony and out of grace, gets an empty string.
      var notYours = string.IsNullOrEmpty(Building.ColonyId)
          ? L("$vc_build_near_town_hall")
          : Building.GraceDaysLeft > 0
              ? Words.Count("$vc_hall_gone_grace", Building.GraceDaysLeft)
              : mayManage
                  ? ""
                  : L("$vc_not_your_colony");
      var level = Building.Level;
      // The buttons that belong to the building's job.
      var jobButtons = isLumberjack
          ? new[] { _replant, _woodLimit }
          : isForager ? new[] { _pick }
          : isFarm ? new[] { _grow }
          : isBuilder ? new[] { _handOver }
          : watchtower != null
              ? GuardPostLink.ShowsByTower(kind) ? new[] { _role, _orders, _post }
                                                 : new[] { _role, _orders }
              : new Button[] { };
      // The job box shows for a building with job buttons or a store. A residence alone, or a hut
      // with no job buttons, has no job box.
      var operated = jobButtons.Length > 0 || store != null;
      Place(worker != null, operated, jobButtons);
      _jobBox.SetShown(operated);
      _jobText.gameObject.SetActive(operated);
      _workerBox.Heading.text = L(worker == null ? "$vc_beds"
          : store != null ? "$vc_couriers"
          : worker.Capacity > 1 ? "$vc_guards" : "$vc_worker");
      _jobBox.Heading.text = L(store != null ? "$vc_store" : "$vc_hut_box_job");
      _workerText.text = worker != null ? status
          : habitat != null ? habitat.Describe()
          : "";
      // Lumberjack and forager huts add their area summary under the job line. A builder hut
      // describes its own builder only when that builder is loaded.
      _jobText.text = isLumberjack ? TreesLine(Building) + "\n" + AreasLine(Building)
          : isForager ? PickLine(Building) + "\n" + AreasLine(Building)
          : isFarm ? GrowLine(Building)
          : isBuilder ? BuilderLine(state == WorkerModule.WorkerState.Loaded
                ? named
                : null)
          : watchtower != null
              ? UiKit.Colored("#cbb791", L("$vc_hut_job_watch")) + "\n"
                  + PostLine(watchtower, post, kind)
          : store != null ? Words.Format("$vc_store_chests", store.Chests.Count)
          : "";
      var site = Site();
      _buildingText.text = site != null ? site.Describe() : "";
      // A finished building without a door sign, in a colony without one,
      // hints that one can be put up.
      if (site != null && site.IsBuilt
          && DoorSignText.MarkOf(Building.TypeId) != null
          && ColonyPermissions.LocalMayManage(Building)
          && !DoorSignWriter.HasSign(Building.Id)
          && !DoorSignWriter.ColonyHasSign(Building.ColonyId))
        _buildingText.text += "\n" + UiKit.Colored("#cbb791",
            L("$vc_door_sign_hint"));
      // building means the site already has an order. closing means a store is being emptied
      // before coming down.
      var building = site != null && site.Order != null;
      var closing = site != null && site.IsClosingStore;
      var isHouse = site != null && site.IsHouse;
      // A hut or store being taken down holds the same slot as an upgrade and
      // offers the same way out of it.
      var cancellable = building && (isHouse ? site.IsUpgrading
          : site.CanCancelUpgrade || site.IsTakingDown || closing);
      // An upgrade offer is for non-houses with an order, nothing to cancel, nothing running and a
      // level under 5.
      var canUpgrade = building && !isHouse && !cancellable && !site.IsUpgrading
          && !site.IsTakingDown && level < 5;
      // A raise is offered only when RaiseCheck(false) already reports no lock, so the button
      // appears only when a click would go through.
      var raise = building && isHouse && !site.IsUpgrading && !site.IsTakingDown
          && level < 5 && site.RaiseCheck(false) == UpgradeLock.None;

      var lines = new List<string>();
      if (notYours.Length > 0) lines.Add(UiKit.Colored("orange", notYours));
      if (worker != null) lines.Add(UiKit.Colored("#cbb791", PerksLine(Building)));
      // When a house cannot raise, it still shows its raise checklist as long as it is below level
      // 5 and not raising, so the player can see what is missing.
      if (canUpgrade)
        lines.Add(UpgradeLine(site, level) + NextLevelTools.After(Building));
      else if (isHouse && level < 5 && !site.IsUpgrading)
        // The raise's own checklist: what a level above asks of the house.
        lines.Add(RaiseLines(site, level));
      // A house working below its built level gets that warning in place of the level-5 note.
      // Otherwise level 5 says the cap is reached.
      if (isHouse && Building.WorkLevel < level)
        lines.Add(UiKit.Colored("orange", WorksAsLine(site, level)));
      else if (level >= 5)
        lines.Add(UiKit.Colored("#cbb791", L("$vc_upgrade_lock_max")));
      // What is wrong with the house now, below what a raise would still
      // ask of it: the two are different questions.
      var problem = isHouse ? site.HouseProblem : "";
      // The mend problem is shown as its own line. Any other problem is wrapped in the general
      // house-problem wording.
      if (problem == "$vc_house_problem_mend")
        lines.Add(UiKit.Colored("orange", L(problem)));
      else if (problem.Length > 0)
        lines.Add(UiKit.Colored("orange",
            Words.Format("$vc_house_problem_line", L(problem))));
      if (isHouse) PutBackLines(site, lines);
      // Sections are separated by a blank line, while lines within a section keep single breaks.
      _levelText.text = string.Join("\n\n", lines.ToArray());

      // The auto-hire label is rewritten from the flag on every refresh, so it follows changes
      // made elsewhere.
      if (worker != null) UiKit.SetLabel(_autoHire, L(worker.AutoHire
          ? "$vc_autohire_on" : "$vc_autohire_off"));
      // Hire, fire, auto-hire and recall only where there is a worker.
      foreach (var box in new[] { _hire, _fire, _autoHire, _recall })
        box.gameObject.SetActive(worker != null);
      // Recall needs management rights and a worker loaded nearby, matching the checks in
      // OnRecall.
      _recall.interactable = mayManage && state == WorkerModule.WorkerState.Loaded;
      // An order not yet given is the only choice here.
      _build.gameObject.SetActive(site != null && site.Order == null);
      // One slot, two meanings: cancelling an upgrade, or cancelling a
      // take-down or a store closing.
      _cancelUpgrade.gameObject.SetActive(cancellable);
      // It takes the take-down slot when cancelling a take-down or closing, and the upgrade slot
      // otherwise. canTakeDown, canUpgrade and raise hide the button whose slot it takes, so the
      // two never overlap.
      if (cancellable) {
        var left = site.IsTakingDown || closing;
        UiKit.SetLabel(_cancelUpgrade,
            L(left ? "$vc_takedown_cancel" : "$vc_upgrade_cancel"));
        UiKit.Put(_cancelUpgrade.GetComponent<RectTransform>(),
            left ? _at.TakeDown : _at.Upgrade);
      }
      _replant.gameObject.SetActive(isLumberjack);
      _handOver.gameObject.SetActive(isBuilder);
      // Take-down is hidden once it has begun. Cancelling it then goes through the cancel button.
      var canTakeDown = site != null && site.MayTakeDownOnceEmpty
          && !site.IsTakingDown && !closing;
      _takeDown.gameObject.SetActive(canTakeDown);
      _takeDown.interactable = mayManage;
      // Read on every refresh, so the label drops back to its plain form once the confirm window
      // lapses without a second click.
      var armed = Time.time < _takeDownArmedUntil;
      UiKit.SetLabel(_takeDown,
          L(ButtonHelp.TakeDownLabel(isHouse, armed)));
      if (isHouse != _takeDownTipHouse
          && UiKit.Tooltip(_takeDown, ButtonHelp.TakeDownTip(isHouse)))
        _takeDownTipHouse = isHouse;
      _woodLimit.gameObject.SetActive(isLumberjack && worker != null);
      if (isLumberjack && worker != null) {
        // A limit of zero or less is shown as no limit.
        UiKit.SetLabel(_woodLimit, worker.WoodLimit > 0
            ? Words.Format("$vc_wood_limit", worker.WoodLimit)
            : L("$vc_wood_limit_none"));
        _woodLimit.interactable = mayManage;
      }
      _pick.gameObject.SetActive(isForager);
      _grow.gameObject.SetActive(isFarm);
      _role.gameObject.SetActive(watchtower != null);
      _orders.gameObject.SetActive(watchtower != null);
      _post.gameObject.SetActive(watchtower != null
          && GuardPostLink.ShowsByTower(kind));
      if (watchtower != null) {
        UiKit.SetLabel(_role, L(watchtower.Role == GuardRole.Archer
            ? "$vc_role_archer" : "$vc_role_warrior"));
        UiKit.SetLabel(_orders, L(watchtower.Orders == GuardOrders.HoldPost
            ? "$vc_orders_hold" : "$vc_orders_patrol"));
        // One chained assignment sets all three tower buttons from the same permission.
        _role.interactable = _orders.interactable = _post.interactable
            = mayManage;
      }
      // A single button serves both the upgrade and the house raise. It is labelled with the level
      // it would reach, so level 2 reads as 3.
      _upgrade.gameObject.SetActive(canUpgrade || raise);
      if (canUpgrade)
        UiKit.SetLabel(_upgrade, Words.Format("$vc_upgrade_button", level + 1));
      else if (raise)
        UiKit.SetLabel(_upgrade, Words.Format("$vc_raise_button", level + 1));

      // Applied last, so these buttons follow management rights whatever was set above.
      foreach (var box in new[] { _hire, _fire, _autoHire, _build, _upgrade,
          _cancelUpgrade }) box.interactable = mayManage;
    }

    /// <summary>
    /// Lays out the hut tab's boxes and buttons for the given shape, only
    /// when the shape changes.
    /// </summary>
    private void Place(bool workers, bool job, Button[] jobButtons) {
      void At(Button button, UiBox box) =>
          UiKit.Put(button.GetComponent<RectTransform>(), box);
      // The key joins the two flags and the job buttons' ids, for example "True True -41,-57", so
      // another hut's as many buttons still move. An unchanged key skips all the moves.
      var shape = $"{workers} {job} {string.Join(",", jobButtons.Select(b => b.GetInstanceID()))}";
      if (shape == _placedFor) return;
      _placedFor = shape;
      _at = HutWindowLayout.Hut(workers, job, jobButtons.Length);
      _workerBox.Place(_at.Worker);
      _jobBox.Place(_at.Job);
      _levelBox.Place(_at.Level);
      _buildingBox.Place(_at.Building);
      UiKit.Put(_workerText.rectTransform, _at.WorkerBody);
      UiKit.Put(_jobText.rectTransform, _at.JobBody);
      UiKit.Put(_levelText.rectTransform, _at.LevelBody);
      UiKit.Put(_buildingText.rectTransform, _at.BuildingBody);
      UiKit.Put(_message.rectTransform, _at.Reply);
      At(_hire, _at.Hire);
      At(_fire, _at.Fire);
      At(_autoHire, _at.AutoHire);
      At(_recall, _at.Recall);
      At(_upgrade, _at.Upgrade);
      At(_build, _at.Build);
      At(_takeDown, _at.TakeDown);
      // Job buttons fill the JobButtons slots in array order. Buttons not in the array are not
      // moved, and Refresh hides them.
      for (var i = 0; i < jobButtons.Length; i++) At(jobButtons[i], _at.JobButtons[i]);
    }

    // The shape the boxes were last placed for, so they move only when it changes.
    private string _placedFor;

    /// <summary>What the next level needs, or what stands in its way.</summary>
    private string UpgradeLine(ConstructionModule site, int level) {
      // Checks run in order: a lock, then no design, then a site coloured Red, and only then the
      // materials. The first one that fails becomes the whole orange line.
      var locked = site.UpgradeCheck();
      if (locked != UpgradeLock.None)
        return "<color=orange>" + GatesOrLock(site, locked, level) + "</color>";
      var preview = Preview(site, level);
      if (preview == null)
        return "<color=orange>" + L("$vc_upgrade_no_design") + "</color>";
      if (preview.Site.Colour == SiteColour.Red)
        return "<color=orange>" + Words.Format("$vc_upgrade_lock_site",
            SiteText.Describe(preview.Site, 0f, false)) + "</color>";
      var materials = preview.Needs.Count > 0
          ? PiecePlacer.DescribeItems(preview.Needs) : L("$vc_upgrade_nothing");
      var text = Words.Format("$vc_upgrade_needs", level + 1, L(materials));
      // Put-back and above-level notes are added on their own lines only when SiteText returns
      // something.
      var putBack = SiteText.PutBackLine(preview.Site);
      if (putBack.Length > 0) text += "\n" + putBack;
      var above = SiteText.AboveLevel(preview.Site);
      return above.Length > 0
          ? text + "\n<color=orange>" + above + "</color>"
          : text;
    }

    /// <summary>A finished house's raise: what the next level asks of the
    /// house, its materials, and any gate still in the way.</summary>
    private string RaiseLines(ConstructionModule site, int level) {
      // measured reports whether the house facts were really taken. The lock line below is checked
      // only when they were, so an unmeasured house shows its needs without a gate.
      var facts = site.HouseFactsNow(out var measured);
      var lines = new List<string>();
      // Each need for the next level is one line, coloured by whether it is met.
      foreach (var need in HouseLevels.Needs(
          site.Building.TypeId, level + 1, facts))
        lines.Add(UiKit.Colored(need.Met ? "#9ccc65" : "orange",
            NeedText(need)));
      var cost = site.RaiseCost(level + 1);
      lines.Add(Words.Format("$vc_raise_materials",
          cost.Count > 0 ? L(PiecePlacer.DescribeItems(cost))
          : L("$vc_upgrade_nothing")));
      var locked = measured ? site.RaiseCheck(false) : UpgradeLock.None;
      if (locked != UpgradeLock.None)
        lines.Add(UiKit.Colored("orange", GatesOrLock(site, locked, level)));
      return string.Join("\n", lines.ToArray());
    }

    /// <summary>The pieces of a house waiting to be put back, and what the
    /// first of them waits for.</summary>
    private static void PutBackLines(ConstructionModule site, List<string> lines) {
      var records = site.HousePutBacks;
      // A house with nothing to put back adds no lines at all.
      if (records.Count == 0) return;
      HouseBreaks.Summary(records, out var waiting, out var abandoned);
      if (waiting > 0)
        lines.Add(Words.Count("$vc_house_putback_left", waiting));
      var record = HouseBreaks.WaitingFor(records);
      if (record != null)
        lines.Add(UiKit.Colored("orange", Words.Format(
            "$vc_house_putback_missing", L(record.WaitsFor),
            L(record.Name))));
      if (abandoned > 0) lines.Add(UiKit.Colored("orange",
          Words.Count("$vc_house_putback_gaveup", abandoned)));
    }

    // The upgrade preview, kept for a short while since the window refreshes
    // often.
    private UpgradePreview Preview(ConstructionModule site,
        int level) {
      // The cache is used only for the same level within two seconds. A preview made at level 2 at
      // time 10 is reused until time 12, and a level change recomputes it at once.
      if (_preview != null && _previewLevel == level
          && Time.time - _previewAt < PreviewSeconds) return _preview;
      _preview = site.PreviewUpgrade();
      _previewLevel = level;
      _previewAt = Time.time;
      return _preview;
    }

    /// <summary>The level a house works as, and what it falls short of.</summary>
    private string WorksAsLine(ConstructionModule site, int level) {
      // It looks at the first need falling short of the level just above the working one. When
      // that need is met, the room wording is used instead of naming a want. A house built to 3
      // that works as 2 is checked against level 3.
      var own = site.Building.WorkLevel;
      var first = HouseLevels.FirstShort(site.Building.TypeId,
          own + 1, site.HouseFactsNow(out _));
      return Words.Format("$vc_works_as", own, first.Met
          ? L("$vc_works_as_room") : NeedWant(first));
    }

    /// <summary>
    /// Room, beds, chests and comfort show have against want. Any other kind is the kitchen, which
    /// lists the missing pieces until it is met.
    /// </summary>
    private static string NeedText(HouseNeed need) {
      switch (need.Kind) {
        case HouseNeedKind.Room:
          return Words.Format("$vc_raise_room", need.Have, need.Want);
        case HouseNeedKind.Beds:
          return Words.Format("$vc_raise_beds", need.Have, need.Want);
        case HouseNeedKind.Chests:
          return Words.Format("$vc_raise_chests", need.Have, need.Want);
        case HouseNeedKind.Comfort:
          return Words.Format("$vc_raise_comfort", need.Have, need.Want);
        default:
          return need.Met
              ? L("$vc_raise_kitchen_ready")
              : Words.Format("$vc_raise_kitchen",
                    KitchenWords(need.Missing));
      }
    }

    /// <summary>What a level wants, said without how it stands, for the line
    /// that names what is still to come.</summary>
    private static string NeedWant(HouseNeed need) {
      switch (need.Kind) {
        case HouseNeedKind.Room: return Words.Format("$vc_want_room", need.Want);
        case HouseNeedKind.Beds: return Words.Count("$vc_want_beds", need.Want);
        case HouseNeedKind.Chests:
          return Words.Count("$vc_want_chests", need.Want);
        case HouseNeedKind.Comfort:
          return Words.Format("$vc_want_comfort", need.Want);
        default: return KitchenWords(need.Missing);
      }
    }

    /// <summary>
    /// A null list gives an empty string. "table" has its own token, and every other entry is named
    /// by its piece.
    /// </summary>
    private static string KitchenWords(string[] missing) =>
        string.Join(", ", (missing ?? new string[0])
            .Select(m => m == "table" ? L("$vc_raise_table") : L(PieceWord(m)))
            .ToArray());

    /// <summary>
    /// Uses the piece's display name when the prefab has a Piece with a name. Otherwise it falls
    /// back to the prefab name itself.
    /// </summary>
    private static string PieceWord(string prefabName) {
      var prefab = PiecePlacer.Prefab(prefabName);
      Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
      return piece != null && !string.IsNullOrEmpty(piece.m_name)
          ? piece.m_name : prefabName;
    }

    private void OnRaise(ConstructionModule site) {
      // The gate is checked again at click time, since the button could have been drawn from an
      // older state.
      var locked = site.RaiseCheck(false);
      string message;
      if (locked != UpgradeLock.None) {
        message = GatesOrLock(site, locked, Building.Level);
      } else {
        site.RequestRaise();
        message = L("$vc_raise_ordered");
      }
      if (Player.m_localPlayer != null)
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
    }

    /// <summary>Orders the next level's upgrade, or a house's raise.</summary>
    private void OnUpgrade() {
      var site = Site();
      if (site == null) return;
      if (site.IsHouse) { OnRaise(site); return; }
      var target = Building.Level + 1;
      var locked = site.UpgradeCheck();
      string message;
      if (locked != UpgradeLock.None) {
        message = GatesOrLock(site, locked, Building.Level);
      } else {
        // The click always takes a fresh preview rather than the cached one. After the request the
        // cache is cleared, so the next refresh recomputes it.
        var preview = site.PreviewUpgrade();
        if (preview == null) {
          message = L("$vc_upgrade_no_design");
        } else if (preview.Site.Colour == SiteColour.Red) {
          message = Words.Format("$vc_upgrade_lock_site",
              SiteText.Describe(preview.Site, 0f, false));
        } else {
          site.RequestUpgrade();
          _preview = null;
          message = Words.Format("$vc_upgrade_ordered", target);
        }
      }
      if (Player.m_localPlayer != null)
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
    }

    /// <summary>
    /// Only lumberjack and forager huts work in areas.
    /// </summary>
    private static bool TakesAreas(ColonyBuilding hut) =>
        hut != null && (hut.TypeId == "lumberjack_hut"
            || hut.TypeId == "forager_hut");

    private void TurnAreas(int by) {
      // No bounds check here: RefreshAreas clamps the index when Refresh draws the page.
      _areasPageIndex += by;
      Refresh();
    }

    /// <summary>
    /// The colony's work areas, those of this hut first, then the ones it was
    /// given that are not loaded, then the rest, a page at a time.
    /// </summary>
    private void RefreshAreas() {
      var hut = Building;
      var worker = Worker();
      if (hut == null || worker == null) return;
      var mayManage = ColonyPermissions.LocalMayManage(hut);
      var given = worker.GivenAreas;
      // The header is areas given out of the capacity allowed at the hut's working level.
      _areasHeader.text = Words.Format("$vc_areas_count",
          given.Count, AreaAssignment.Capacity(hut.WorkLevel));
      _areasTick.SetIsOnWithoutNotify(worker.AreasOnly);
      _areasTick.interactable = mayManage;
      // Only first posts with a shape in the hut's own colony count, nearest the hut first. A hut
      // with an empty colony id sees none.
      var loaded = AreaPost.All.Where(p => p.IsFirst && p.HasShape
          && hut.ColonyId.Length > 0 && p.ColonyId == hut.ColonyId)
          .OrderBy(p => Utils.DistanceXZ(
              CoreVectors.U(p.Shape.Centre), hut.transform.position))
          .ToList();
      var rows = loaded.Where(p => p.HutId == hut.Id)
          .Select(p => new AreaRow { Head = p, Id = p.Id }).ToList();
      // Ids given to this hut whose posts are not loaded come after its own loaded areas. They
      // have no Head, and the rest of the colony's areas come last.
      rows.AddRange(given.Where(id => loaded.All(p => p.Id != id))
          .Select(id => new AreaRow { Id = id }));
      rows.AddRange(loaded.Where(p => p.HutId != hut.Id)
          .Select(p => new AreaRow { Head = p, Id = p.Id }));
      // Pages and the clamp use the full row count. For 15 rows and 7 per page there are 3 pages,
      // and index 5 is clamped to 2.
      var pages = ListPage.Pages(rows.Count, AreaRows);
      _areasPageIndex = ListPage.Clamp(_areasPageIndex, rows.Count, AreaRows);
      var shown = ListPage.Slice(rows, _areasPageIndex, AreaRows);
      _areasNone.gameObject.SetActive(rows.Count == 0);
      for (var i = 0; i < AreaRows; i++) {
        var occupied = i < shown.Count;
        _areaIds[i] = occupied ? shown[i].Id : "";
        _areaRows[i].SetShown(occupied);
        if (!occupied) { _areaButtons[i].gameObject.SetActive(false); continue; }
        var post = shown[i].Head;
        // A given area that is not loaded gets no button and is shown as this hut's own.
        if (post == null) {
          _areaButtons[i].gameObject.SetActive(false);
          _areaRows[i].Set(new[] { UiKit.Colored("#cbb791",
              L("$vc_area_row_not_loaded")), "", "",
              UiKit.Colored("#9ccc65", L("$vc_areas_this_hut")) });
          continue;
        }
        var onThis = post.HutId == hut.Id;
        var onAnother = !onThis && post.HutId.Length > 0;
        // GiveRefusal also sets away, the distance text shown for free areas. It is replaced below
        // for areas held by another hut.
        var refuse = AreaWindow.GiveRefusal(post, hut, out var away);
        var size = string.Format("{0:0} × {1:0} m",
            Mathf.Abs(post.Width), Mathf.Abs(post.Length));
        // The worked-by column reads this hut for its own areas and kept for a kept board.
        // Otherwise it reads nobody, the other hut's worker or type name, or a generic other-hut
        // word when that hut is not found.
        var who = !onThis
            ? post.Use != AreaUse.Kept
                ? post.HutId.Length != 0
                    ? ColonyBuilding.FindById(post.HutId) is ColonyBuilding other
                        ? OtherHut(other) : L("$vc_areas_other_hut")
                    : UiKit.Colored("#cbb791", L("$vc_area_nobody_short"))
                : UiKit.Colored("#cbb791", L("$vc_area_board_kept"))
            : UiKit.Colored("#9ccc65", L("$vc_areas_this_hut"));
        if (onAnother)
          away = Words.Format("$vc_metres",
              Utils.DistanceXZ(hut.transform.position,
                  CoreVectors.U(post.Shape.Centre)).ToString("0"));
        // The distance is coloured orange only for a free area that this hut would be refused.
        var away2 = refuse == null || onThis || onAnother
            ? away : UiKit.Colored("orange", away);
        _areaRows[i].Set(new[] { post.AreaName(), size, away2, who });
        // The button shows to a manager for an own area, which can be given back, or a free area
        // not refused, which can be taken. Areas of other huts never get one.
        _areaButtons[i].gameObject.SetActive(mayManage
            && (onThis || (!onAnother && refuse == null)));
        UiKit.SetLabel(_areaButtons[i], L(onThis
            ? "$vc_area_take_back" : "$vc_area_give"));
      }
      // Prev and next show only with more than one page, and each is greyed at its end of the
      // list.
      var paged = pages > 1;
      _areasPrev.gameObject.SetActive(paged);
      _areasNext.gameObject.SetActive(paged);
      _areasPrev.interactable = _areasPageIndex > 0;
      _areasNext.interactable = _areasPageIndex < pages - 1;
      _areasPage.text = paged ? Words.Format("$vc_list_page",
          _areasPageIndex + 1, pages) : "";
    }

    private static string OtherHut(ColonyBuilding other) {
      // The other hut's worker name is preferred, with its type name as the fallback.
      var name = AreaWindow.WorkerName(other);
      return name.Length > 0 ? name : L(other.Type?.NameToken ?? "");
    }

    private void OnAreaButton(int row) {
      var hut = Building;
      // The post is looked up afresh by id at click time. A post held by another hut is left
      // alone.
      var post = AreaPost.Find(_areaIds[row]);
      if (hut == null || post == null) return;
      // Given back, or taken if nobody has it.
      if (post.HutId == hut.Id) post.RequestGive("");
      else if (post.HutId.Length == 0) post.RequestGive(hut.Id);
    }

    /// <summary>
    /// Flattens the open areas tab into one line: header, tick state, each filled row's cells with
    /// its button label in brackets, and the empty note. Markup is stripped.
    /// </summary>
    internal string AreasTabTextForTest() {
      if (!IsOpen || _tab != Tab.Areas) return "no Work areas tab open";
      var lines = new List<string> { Plain(_areasHeader.text),
          "Only in its areas " + (_areasTick.isOn ? "ticked" : "not ticked") };
      for (var i = 0; i < AreaRows; i++) {
        if (_areaIds[i].Length == 0) continue;
        lines.Add($"row {i + 1}: " + string.Join(" · ",
            _areaRows[i].Cells.Select(c => Plain(c.text))
                .Where(c => c.Length > 0)) +
            (_areaButtons[i].gameObject.activeSelf
                 ? " [" + Plain(_areaButtons[i].GetComponentInChildren<Text>().text)
                        + "]" : ""));
      }
      if (_areasNone.gameObject.activeSelf) lines.Add(Plain(_areasNone.text));
      return string.Join(" | ", lines);
    }

    /// <summary>
    /// Removes anything between angle brackets, so "&lt;color=orange&gt;x&lt;/color&gt;" becomes
    /// "x".
    /// </summary>
    private static string Plain(string text) => Regex.Replace(
        text ?? "", "<[^>]+>", "");

    /// <summary>
    /// A Head of null marks an area given to the hut but not loaded.
    /// </summary>
    private struct AreaRow { public AreaPost Head; public string Id; }

    private static string GatesOrLock(ConstructionModule site, UpgradeLock locked,
        int level) {
      // For the three gate locks, every gate still open is listed, each formatted with the target
      // level and joined by the "then" token. When no gate remains, the plain lock text is used
      // instead.
      if (locked == UpgradeLock.TownHallTooLow
          || locked == UpgradeLock.BuilderTooLow
          || locked == UpgradeLock.NoBuilderHut) {
        var needs = UpgradeGates.Tokens(UpgradeGates.Open(level,
            ConstructionModule.HighestBuilderHutLevel(site.Building.ColonyId),
            site.Building.TypeId == "builder_hut",
            Buildings.HallRules.PerksOf(site.Building.ColonyId).HutCap))
            .Select(token => Words.Format(token, level + 1)).ToList();
        if (needs.Count > 0)
          return Words.Format("$vc_needs_list",
              string.Join(L("$vc_gates_then"), needs));
      }
      return LockText(locked, level + 1);
    }

    /// <summary>
    /// Each lock maps to its own token. An unlisted lock gives an empty string.
    /// </summary>
    private static string LockText(UpgradeLock locked, int target) {
      switch (locked) {
        case UpgradeLock.MaxLevel: return L("$vc_upgrade_lock_max");
        case UpgradeLock.NotFinished: return L("$vc_upgrade_lock_unfinished");
        case UpgradeLock.Upgrading: return L("$vc_upgrade_lock_running");
        case UpgradeLock.NoBuilderHut: return L("$vc_upgrade_lock_nobuilder");
        case UpgradeLock.BuilderTooLow: return Words.Format("$vc_upgrade_lock_builder", target);
        case UpgradeLock.TakingDown: return L("$vc_upgrade_lock_takedown");
        case UpgradeLock.TownHallTooLow:
          return Words.Format("$vc_upgrade_lock_hall", target, target);
        case UpgradeLock.House: return L("$vc_upgrade_lock_house");
        case UpgradeLock.RoomShort: return Words.Format("$vc_upgrade_lock_room", target);
      }
      return "";
    }

    /// <summary>What the building's level gives it, in words.</summary>
    private static string PerksLine(ColonyBuilding hut) {
      var level = hut.WorkLevel;
      // Rows count as zero for a building without storage. Words.Pick gets cap ahead of the other
      // arguments and again after them.
      var cap = hut.Storage != null ? hut.Storage.Rows : 0;
      var axe = ToolName(ToolKind.Axe, HutLevels.ToolTierCap(ToolKind.Axe, level));
      if (hut.TypeId == "lumberjack_hut")
        return Words.Pick("$vc_perks_lumberjack", cap,
            LumberjackJob.WorkRadiusOf(hut).ToString("0"), axe, cap);
      if (hut.TypeId == "forager_hut")
        return Words.Pick("$vc_perks_forager", cap,
            ForagerJob.WorkRadiusOf(hut).ToString("0"), cap);
      if (hut.TypeId == "farm")
        return Words.Pick("$vc_perks_farm", cap, FieldAssignment.Capacity(level), cap);
      if (hut.IsStorehouse)
        return Words.Pick("$vc_perks_storehouse", cap,
            CourierJob.LoadAt(hut), cap);
      if (hut.IsMeadHall)
        return Words.Count("$vc_perks_meadhall", cap);
      if (hut.TypeId == "watchtower")
        return Words.Pick("$vc_perks_watchtower",
            cap, GuardLevels.Radius(level).ToString("0"), cap);
      // Any type not matched above falls to the builder's wording, naming its axe and pickaxe
      // tiers.
      return Words.Pick("$vc_perks_builder", cap,
          ToolName(ToolKind.Axe, HutLevels.ToolTierCap(ToolKind.Axe, level)),
          ToolName(ToolKind.Pickaxe, HutLevels.ToolTierCap(ToolKind.Pickaxe, level)),
          cap);
    }

    private static string ToolName(ToolKind kind, int tier) {
      // Names the weakest known tool of that kind at the tier. With none known, the tier number
      // itself is shown.
      var tool = ToolChoice.Weakest(BuilderTools.Known.Where(t => t.Tier == tier),
          kind, tier);
      return tool == null ? tier.ToString() : L(tool.Name);
    }

    /// <summary>The crops offered and ticked, the farm's fields over its cap,
    /// and the plots they hold.</summary>
    private static string GrowLine(ColonyBuilding farm) {
      var crops = CropList.For(farm);
      var onIt = farm.GetComponent<FieldsModule>();
      var fields = onIt != null ? onIt.Fields() : new List<FieldMarker>();
      if (fields.Count == 0) return L("$vc_grow_no_field");
      // Plots sum Size times Size minus one over the fields, so fields of size 3 and 5 give 8 plus
      // 24, which is 32.
      var ground = fields.Sum(f => f.Size * f.Size - 1);
      var offered = crops.Count(l => l.Offered);
      return Words.Pick("$vc_grow_summary_fields",
          offered, crops.Count(l => l.Ticked), offered,
          fields.Count, onIt != null ? onIt.Capacity : 1,
          Words.Count("$vc_plots", ground));
    }

    /// <summary>
    /// The work areas given to a hut: the size of each, how far and which
    /// way it lies, and what is kept in it.
    /// </summary>
    internal static string AreasLine(ColonyBuilding hut) {
      var worker = hut != null ? hut.GetComponent<WorkerModule>() : null;
      var given = worker != null ? worker.GivenAreas : new List<string>();
      // Each given area is one line: not loaded, corner missing, or its size, distance, compass
      // way and kept counts.
      if (given.Count == 0) return UiKit.Colored("#cbb791", L("$vc_area_hut_none"));
      var lines = new List<string>();
      foreach (var id in given) {
        var post = AreaPost.Find(id);
        if (post == null || !post.HasShape) {
          lines.Add(UiKit.Colored("#cbb791", L("$vc_status_area_not_loaded")));
          continue;
        }
        if (post.Waiting) {
          lines.Add(UiKit.Colored("orange", L("$vc_area_corner_gone")));
          continue;
        }
        // With no shape the offset is zero, giving a distance of 0 and the compass token for a
        // zero offset.
        var far = post.Shape != null
            ? CoreVectors.U(post.Shape.Centre) - hut.transform.position
            : Vector3.zero;
        var role = post.Use == AreaUse.Wood ? "$vc_area_hut_wood" : "$vc_area_hut_garden";
        lines.Add(SafeText.Format(L(role), new object[] {
            Mathf.Abs(post.Width).ToString("0"),
            Mathf.Abs(post.Length).ToString("0"),
            Utils.DistanceXZ(Vector3.zero, far).ToString("0"),
            L(Compass.WayToken(far.x, far.z)),
            AreaWindow.CountsKept(post)}));
      }
      return string.Join("\n", lines);
    }

    /// <summary>What a forager hut is pointed at, and how many of it.
    /// </summary>
    private static string PickLine(ColonyBuilding hut) {
      var lines = ForageList.For(hut);
      // Words.Pick receives the total lines, the ticked count and the total again.
      var ticked = lines.Count(l => l.Ticked);
      return Words.Pick("$vc_pick_summary", lines.Count, ticked, lines.Count);
    }

    /// <summary>What a builder hut's own builder is at.
    /// </summary>
    private string BuilderLine(Citizen builder) {
      var line = ConstructionModule.DescribeBuilderWork(Building, builder);
      return !string.IsNullOrEmpty(line) ? line
          : UiKit.Colored("#cbb791", L("$vc_hut_job_builder_none"));
    }

    /// <summary>Which trees the hut will take, and whether it will put back what it takes.</summary>
    private static string TreesLine(ColonyBuilding hut) {
      var lines = TreeList.For(hut);
      // Only trees that can be felled count toward the total, and the replant state is appended
      // after a dot.
      var counting = lines.Count(l => l.CanFell);
      return Words.Pick("$vc_trees_summary", counting,
          lines.Count(l => l.Fell), counting, lines.Count(l => l.Replant))
          + " · " + L(ReplantToken(hut));
    }

    private static string ReplantToken(ColonyBuilding hut) {
      // The replant state comes from the two config values and whether a Cultivator is in the
      // colony or owned. Any state other than the two named ones reads as off.
      var needs = ColonyConfig.ReplantNeedsCultivator.Value;
      var skilled = BuilderTools.InColonyOrOwned(hut, "Cultivator");
      var state = ReplantRules.State(ColonyConfig.ReplantEnabled.Value, needs, skilled);
      if (state == ReplantState.NeedsCultivator) return "$vc_replant_needs_cultivator";
      if (state == ReplantState.On) return "$vc_replant_on";
      return "$vc_replant_off";
    }

    private WorkerModule Worker() =>
        Building != null ? Building.GetComponent<WorkerModule>() : null;

    /// <summary>
    /// The worker's line: an idle reason coloured, so it is found without a
    /// hunt; otherwise the plain status.
    /// </summary>
    private static string WorkerStatus(string citizenId, string status) {
      // Look runs before the idle reason is read. With no reason the plain localised status is
      // shown; otherwise the reason line is coloured orange or the softer colour, as IdleReasons
      // decides.
      IdleWatch.Look();
      var reason = IdleWatch.Listed(citizenId);
      if (reason == IdleReason.None) return L(status);
      var colour = IdleReasons.IsOrange(reason) ? "orange" : "#cbb791";
      return UiKit.Colored(colour,
          L(IdleReasons.Line(IdleWatch.StatusOf(citizenId))));
    }

    /// <summary>
    /// A citizen away but not missing shows its status with a far-away note. A missing one shows
    /// the day it was last seen.
    /// </summary>
    private static string ElsewhereStatus(RosterEntry e) =>
        !e.IsMissing
            ? WorkerStatus(e.CitizenId, e.Status) + " (" + L("$vc_far_away") + ")"
            : "<color=orange>" + L("$vc_status_missing") + "</color> ("
                + Words.Format("$vc_last_seen", e.MissingSinceDay) + ")";

    /// <summary>Where the tower's post is, how far and which way, and whether
    /// a marker lies beyond the tower's reach.
    /// </summary>
    private string PostLine(WatchtowerModule tower, GuardPost marker,
        PostKind kind) {
      var home = tower.transform.position;
      // A chosen post uses the tower's own point and a marker uses the marker's position. Any
      // other kind has no point and gets its bare line token.
      var point = kind == PostKind.Chosen ? tower.PostAt
          : kind == PostKind.Marker ? marker.transform.position
                                    : (Vector3?)null;
      if (point == null) return L(GuardPostLink.LineToken(kind));
      var away = point.Value - home;
      var dist = Utils.DistanceXZ(point.Value, home);
      var line = Words.Format(GuardPostLink.LineToken(kind),
          dist.ToString("0"), L(Compass.WayToken(away.x, away.z)));
      // Only a marker can lie beyond the tower's radius. A chosen post never gets the orange note.
      return kind == PostKind.Marker
          && GuardPostLink.Beyond(dist, tower.Radius)
          ? line + " " + UiKit.Colored("orange",
              L("$vc_gpost_beyond"))
          : line;
    }

    /// <summary>
    /// One row per worker, loaded or away, with the skill and kills of each
    /// loaded one, under a count of the places filled.
    /// </summary>
    private static string WorkersLine(WorkerModule worker) {
      // When Workers reports failure, the line is unknown and no count is shown.
      if (!worker.Workers(out var workers, out var away))
        return L("$vc_unknown");
      var lines = new List<string>();
      foreach (var citizen in workers) {
        var skill = WorkSkills.ForJob(citizen.Record.Job);
        var earned = citizen.Record.Kills > 0
            ? ", " + Words.Count("$vc_kills", citizen.Record.Kills) : "";
        var skilled = skill != WorkSkill.None
            ? $" ({L(WorkSkills.Token(skill))} " +
              citizen.Record.Level(skill).ToString("0") + earned + ")" : "";
        lines.Add(citizen.LabelName + skilled + "  ·  "
            + WorkerStatus(citizen.Id, citizen.Status));
      }
      foreach (var entry in away)
        lines.Add(Citizen.RowName(entry) + "  ·  " + ElsewhereStatus(entry));
      // The header counts loaded plus away against capacity, so 2 loaded and 1 away of 3 places
      // reads 3 of 3.
      var header = Words.Format("$vc_places_count",
          workers.Count + away.Count, worker.Capacity);
      return lines.Count == 0
          ? header + ", " + L("$vc_no_worker")
          : header + "\n" + string.Join("\n", lines.ToArray());
    }

    /// <summary>
    /// Hands what the current order needs over from the player's inventory
    /// into the hut's chest, and says how that went.
    /// </summary>
    internal string HandOver() {
      var hut = Building;
      if (hut == null) return "";
      var worker = Worker();
      var who = "";
      // who is the loaded citizen's id, or the away entry's id, or empty. CurrentFor uses it to
      // pick the order whose needs are handed over.
      if (worker != null
          && worker.FindWorker(out var citizen, out var away) !=
              WorkerModule.WorkerState.None)
        who = citizen != null ? citizen.Id : away?.CitizenId ?? "";

      return HandOverFromBag.ToChest(Player.m_localPlayer,
          ConstructionModule.CurrentFor(hut, who), hut.Storage);
    }

    private ConstructionModule Site() =>
        Building != null ? Building.GetComponent<ConstructionModule>() : null;

    /// <summary>
    /// The creative buttons: finish the build, upgrade, repair, and supply
    /// the builder hut.
    /// </summary>
    protected override void BuildCreative(CreativeBar bar) {
      // Each entry is a label, a hover text, an action and a predicate for when it is offered.
      // Build is offered for an unfinished, non-removal order while nothing is going up now.
      bar.Add("$vc_creative_build", "$vc_creative_build_hover",
          () => Site()?.RequestCreative(CreativeAction.Build),
          () => { var order = Site()?.Order;
              return order != null && order.State != BuildState.Done
                  && order.Kind != OrderKind.Remove
                  && Site().GoingUpNow == false; });
      // Upgrade and repair need a built site that is not coming down. Upgrade also needs the level
      // under 5.
      bar.Add("$vc_creative_upgrade", "$vc_creative_upgrade_hover",
          () => Site()?.RequestCreative(CreativeAction.Upgrade),
          () => Site() != null && Site().IsBuilt && !Site().IsTakingDown
              && Building.Level < 5);
      bar.Add("$vc_creative_repair", "$vc_creative_repair_hover",
          () => Site()?.RequestCreative(CreativeAction.Repair),
          () => Site() != null && Site().IsBuilt && !Site().IsTakingDown);
      // Supply is offered only on a builder hut while Creative reports a need.
      bar.Add("$vc_creative_supply", "$vc_creative_supply_hover",
          () => Site()?.RequestCreative(CreativeAction.Supply),
          () => Building != null && Building.TypeId == "builder_hut"
              && Creative.SupplyNeeded());
    }

    /// <summary>
    /// A farm's fields: the colony's field markers nearest first, who works
    /// each, and a button to take or leave it.
    /// </summary>
    private const int FieldRows = 7;
    private readonly List<UiKit.TableRow> _fieldRows = new List<UiKit.TableRow>();
    private readonly Button[] _fieldButtons = new Button[FieldRows];
    /// <summary>
    /// Unlike _areaIds these start as null and are filled with ids or empty strings on the first
    /// fields refresh.
    /// </summary>
    private readonly string[] _fieldIds = new string[FieldRows];
    private Text _fieldsHeader, _fieldsMessage, _fieldsPage, _fieldsNone;
    private Toggle _autoToggle;
    private Button _fieldsPrev, _fieldsNext;
    private int _fieldsPageIndex;

    private void BuildAreas(Transform root) {
      _areaRows.Clear();
      // The areas tab reuses the fields layout with its own row count, so both tabs line up alike.
      var layout = HutWindowLayout.Fields(AreaRows);
      UiKit.Box(root, layout.Box, L("$vc_tab_areas"), _areasControls);
      _areasHeader = UiKit.Lines(root, layout.Count, 18, 12,
          TextAnchor.UpperLeft);
      // The tick's x is offset by half the window width from the layout's left edge. Changing it
      // asks the worker to keep to its areas.
      _areasTick = UiKit.Toggle(root, Width / 2f + layout.AutoTick.Left,
          layout.AutoTick.Top, on => {
            Worker()?.RequestSetAreasOnly(on);
          });
      var label = UiKit.Lines(root, layout.AutoLabel, 16, 11,
          TextAnchor.MiddleLeft); label.text = L("$vc_area_hut_only");
      _areasControls.AddRange(new GameObject[] { _areasHeader.gameObject,
          _areasTick.gameObject, label.gameObject });
      // Five columns: name, size, distance right-aligned, worked by, and an empty heading over the
      // row buttons.
      var widths = new[] { TextAnchor.MiddleLeft, TextAnchor.MiddleLeft,
          TextAnchor.MiddleRight, TextAnchor.MiddleLeft, TextAnchor.MiddleLeft };
      UiKit.TableHeadings(root, layout.Table, new[] { L("$vc_col_area"), L("$vc_col_size"),
          L("$vc_col_far"), L("$vc_col_worked_by"), "" }, widths, _areasControls);
      for (var i = 0; i < AreaRows; i++) {
        var row = UiKit.TableRowAt(root, layout.Table, i, null, widths, _areasControls);
        _areaRows.Add(row);
        var rowIndex = i;
        // The loop index is copied into rowIndex so each button's closure keeps its own row.
        _areaButtons[i] = UiKit.BoxButton(root, "", layout.Assign[i],
            () => OnAreaButton(rowIndex));
        _areasControls.Add(_areaButtons[i].gameObject);
      }
      // The empty-list note sits over the first table row and is shown only when there are no
      // rows.
      _areasNone = UiKit.Lines(root, layout.Table.Row(0), 15, 11,
          TextAnchor.MiddleLeft); _areasNone.text = L("$vc_areas_none");
      _areasMessage = UiKit.Lines(root, layout.Message, 15, 11,
          TextAnchor.MiddleCenter);
      _areasPrev = UiKit.BoxButton(root, L("$vc_prev"), layout.Prev,
          () => TurnAreas(-1));
      _areasNext = UiKit.BoxButton(root, L("$vc_next"), layout.Next,
          () => TurnAreas(1));
      _areasPage = UiKit.Lines(root, layout.Page, 15, 11, TextAnchor.MiddleCenter);
      _areasControls.AddRange(new GameObject[] { _areasNone.gameObject,
          _areasMessage.gameObject, _areasPrev.gameObject,
          _areasNext.gameObject, _areasPage.gameObject });
    }

    private void BuildFields(Transform root) {
      _fieldRows.Clear();
      var layout = HutWindowLayout.Fields(FieldRows);
      UiKit.Box(root, layout.Box, L("$vc_tab_fields"), _fieldsControls);
      _fieldsHeader = UiKit.Lines(root, layout.Count, 18, 12,
          TextAnchor.UpperLeft);
      // Changing this tick asks the fields module to assign fields on its own. RefreshFields sets
      // it without notifying, so drawing it never sends a request.
      _autoToggle = UiKit.Toggle(root, Width / 2f + layout.AutoTick.Left,
          layout.AutoTick.Top, on => {
            Fields()?.RequestSetAutoAssign(on);
          });
      var label = UiKit.Lines(root, layout.AutoLabel, 16, 11,
          TextAnchor.MiddleLeft); label.text = L("$vc_fields_auto");
      _fieldsControls.AddRange(new GameObject[] { _fieldsHeader.gameObject,
          _autoToggle.gameObject, label.gameObject });
      var widths = new[] { TextAnchor.MiddleLeft, TextAnchor.MiddleLeft,
          TextAnchor.MiddleRight, TextAnchor.MiddleLeft, TextAnchor.MiddleLeft };
      UiKit.TableHeadings(root, layout.Table, new[] { L("$vc_col_field"), L("$vc_col_size"),
          L("$vc_col_far"), L("$vc_col_worked_by"), "" }, widths, _fieldsControls);
      for (var i = 0; i < FieldRows; i++) {
        var row = UiKit.TableRowAt(root, layout.Table, i, null, widths, _fieldsControls);
        _fieldRows.Add(row);
        var index = i;
        // index is copied per pass so each button's closure holds its own row.
        _fieldButtons[i] = UiKit.BoxButton(root, "", layout.Assign[i],
            () => OnFieldButton(index));
        _fieldsControls.Add(_fieldButtons[i].gameObject);
      }
      _fieldsNone = UiKit.Lines(root, layout.Table.Row(0), 15, 11,
          TextAnchor.MiddleLeft);
      _fieldsNone.text = L("$vc_fields_none");
      _fieldsMessage = UiKit.Lines(root, layout.Message, 15, 11,
          TextAnchor.MiddleCenter);
      _fieldsPrev = UiKit.BoxButton(root, L("$vc_prev"), layout.Prev,
          () => TurnFields(-1));
      _fieldsNext = UiKit.BoxButton(root, L("$vc_next"), layout.Next,
          () => TurnFields(1));
      _fieldsPage = UiKit.Lines(root, layout.Page, 15, 11, TextAnchor.MiddleCenter);
      _fieldsControls.AddRange(new GameObject[] { _fieldsNone.gameObject,
          _fieldsMessage.gameObject, _fieldsPrev.gameObject,
          _fieldsNext.gameObject, _fieldsPage.gameObject });
    }

    private FieldsModule Fields() =>
        Building != null ? Building.GetComponent<FieldsModule>() : null;

    private void TurnFields(int by) {
      // The page is not checked here; RefreshFields clamps it when it draws.
      _fieldsPageIndex += by;
      Refresh();
    }

    private void RefreshFields() {
      var farm = Building;
      var fields = Fields();
      if (farm == null || fields == null) return;
      var mayManage = ColonyPermissions.LocalMayManage(farm);
      var construction = farm.GetComponent<ConstructionModule>();
      // A farm with no construction module always counts as working. Otherwise FieldAssignment
      // decides from whether it is built and whether it is upgrading.
      var works = construction == null || FieldAssignment.Works(
          construction.IsBuilt, construction.IsUpgrading);
      var mine = fields.Fields();
      _fieldsHeader.text = Words.Format("$vc_fields_count",
          mine.Count, fields.Capacity);
      _autoToggle.SetIsOnWithoutNotify(fields.AutoAssign);
      _autoToggle.interactable = mayManage;
      // Only the farm's own colony's markers, nearest the farm first.
      var all = FieldMarker.All
          .Where(m => m != null && m.IsValid && farm.ColonyId.Length > 0
              && m.ColonyId == farm.ColonyId)
          .OrderBy(m => Utils.DistanceXZ(m.transform.position, farm.transform.position))
          .ToList();
      var pages = ListPage.Pages(all.Count, FieldRows);
      _fieldsPageIndex = ListPage.Clamp(_fieldsPageIndex, all.Count, FieldRows);
      var shown = ListPage.Slice(all, _fieldsPageIndex, FieldRows);
      _fieldsNone.gameObject.SetActive(all.Count == 0);
      for (var i = 0; i < FieldRows; i++) {
        var occupied = i < shown.Count;
        _fieldIds[i] = occupied ? shown[i].Id : "";
        _fieldRows[i].SetShown(occupied);
        _fieldButtons[i].gameObject.SetActive(occupied);
        if (!occupied) continue;
        var marker = shown[i];
        var onThis = marker.FarmId == farm.Id;
        // Worked-by reads this farm, another farm's label, a generic other-farm word when that
        // farm is not found, or no farm.
        var who = onThis ? L("$vc_fields_this_farm")
            : marker.FarmId.Length != 0
                ? (ColonyBuilding.FindById(marker.FarmId) is ColonyBuilding other
                       ? FieldMarker.FarmLabel(other) : L("$vc_fields_other_farm"))
                : L("$vc_field_no_farm_short");
        var away = Utils.DistanceXZ(marker.transform.position, farm.transform.position);
        _fieldRows[i].Set(new[] { marker.CropName(),
            string.Format("{0}×{1}", marker.Size, marker.Size),
            Words.Format("$vc_metres", away.ToString("0")),
            onThis ? UiKit.Colored("#9ccc65", who) : who });
        UiKit.SetLabel(_fieldButtons[i], L(onThis ? "$vc_fields_leave" : "$vc_fields_assign"));
        // A manager can always leave this farm's own fields. Taking one needs a working farm below
        // capacity, so at 2 of 2 every take button is greyed.
        _fieldButtons[i].interactable = mayManage
            && (onThis || (works && mine.Count < fields.Capacity));
      }
      var paged = pages > 1;
      _fieldsPrev.gameObject.SetActive(paged);
      _fieldsNext.gameObject.SetActive(paged);
      _fieldsPrev.interactable = _fieldsPageIndex > 0;
      _fieldsNext.interactable = _fieldsPageIndex < pages - 1;
      _fieldsPage.text = paged ? Words.Format("$vc_list_page", _fieldsPageIndex + 1, pages) : "";
    }

    private void OnFieldButton(int row) {
      var farm = Building;
      // The marker is looked up by id at click time. A row whose id has gone does nothing.
      var marker = FieldMarker.All.FirstOrDefault(
          m => m != null && m.Id == _fieldIds[row]);
      if (farm == null || marker == null) return;
      // Left if it is this farm's, taken otherwise.
      marker.RequestAssign(marker.FarmId == farm.Id ? "" : farm.Id);
    }

    // Shows a tab by name, for tests.
    internal void ShowTabForTest(string tab) {
      // The feasts flag is set on the kitchen before Show, so the kitchen tab opens on the right
      // page.
      if (tab == "kitchen" || tab == "feasts")
        _kitchen?.ShowFeastsForTest(tab == "feasts");
      // Unknown names open the hut tab. Show's own fallbacks still apply, so asking for fields on
      // a non-farm lands on the hut tab.
      Show(tab == "fields" ? Tab.Fields : tab == "areas" ? Tab.Areas
          : tab == "stock" ? Tab.Stock : tab == "needs" ? Tab.Needs
          : tab == "colonystock" ? Tab.ColonyStock
          : tab == "kitchen" || tab == "feasts" ? Tab.Kitchen : Tab.Hut);
    }

    // Clicks a row of the Kitchen page, for tests.
    internal string KitchenRowClickForTest(string page) {
      ShowTabForTest(page == "feasts" ? "feasts" : "kitchen");
      // Show falls back to the hut tab when the building is not a mead hall, so the tab is checked
      // again here before the kitchen is touched.
      if (_tab != Tab.Kitchen) return "no Kitchen tab: not a Mead Hall";
      return _kitchen.RowClickForTest();
    }

    // Picks the first thing the chooser holds, whatever it is.
    internal string KitchenChooseFirstForTest() =>
        _tab != Tab.Kitchen ? "" : _kitchen.ChooseFirstForTest();
  }
}
