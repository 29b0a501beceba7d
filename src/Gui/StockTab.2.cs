using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    /// <summary>
    /// The Stock tab: what the couriers keep stocked in each of this
    /// colony's buildings, beyond what building upkeep claims.
    /// </summary>
    internal sealed class StockTab
    {
        private const int RowCount = 6;
        private const float RowsTop = -190f;
        private const float RowStep = 34f;

        private readonly Func<ColonyBuilding> _building;
        private readonly Action<ColonyBuilding> _openAdd;
        private readonly List<GameObject> _controls = new List<GameObject>();
        private readonly Text[] _labels = new Text[RowCount];
        private readonly Button[] _less = new Button[RowCount];
        private readonly Button[] _more = new Button[RowCount];
        private readonly Button[] _remove = new Button[RowCount];
        private readonly string[] _items = new string[RowCount];
        private Text _header;
        private Text _message;
        private Text _page;
        private Button _add;
        private Button _prev;
        private Button _next;
        private Button _takeRest;
        private int _pageIndex;

        public StockTab(Func<ColonyBuilding> building, Action<ColonyBuilding> openAdd)
        {
            _building = building;
            _openAdd = openAdd;
        }

        public IReadOnlyList<GameObject> Controls => _controls;

        public void Build(Transform root, float width, float height, float top = 0f)
        {
            _controls.Clear();

            // The tab moves down whole when a window hands the top to a banner
            // above it; `top` shifts the tab's own marks by that much, so 0 is
            // the marks a window without one carries.
            float rowsTop = RowsTop + top;
            _header = UiKit.Label(root, "", -105f + top, width - 60f, 28f, 20);
            Text hint = UiKit.Label(root, L("$vc_stock_hint"), -137f + top, width - 60f, 46f, 15);
            _controls.Add(_header.gameObject);
            _controls.Add(hint.gameObject);

            // Buttons are placed relative to the right edge: with width 600, at 160, 206 and 252
            // from the centre.
            float controlsLeft = width / 2f - 30f;
            for (int row = 0; row < RowCount; row++)
            {
                // Copied per loop pass so each button's lambda keeps its own row, not the final
                // loop value.
                int captured = row;
                float rowY = rowsTop - RowStep * row;
                _labels[row] = UiKit.Label(root, "", rowY - 2f, width - 210f, 30f, 15);
                RectTransform labelRect = _labels[row].GetComponent<RectTransform>();
                // The label is narrowed by 210 and shifted left 75 so it ends before the three
                // buttons.
                labelRect.anchoredPosition = new Vector2(labelRect.anchoredPosition.x - 75f, labelRect.anchoredPosition.y);

                _less[row] = UiKit.TopButton(root, "−", controlsLeft - 110f, rowY, 40f, 30f, () => Step(captured, false));
                _more[row] = UiKit.TopButton(root, "+", controlsLeft - 64f, rowY, 40f, 30f, () => Step(captured, true));
                _remove[row] = UiKit.TopButton(root, "×", controlsLeft - 18f, rowY, 40f, 30f, () => Remove(captured));

                _controls.AddRange(new[] { _labels[row].gameObject, _less[row].gameObject, _more[row].gameObject, _remove[row].gameObject });
            }

            // Placed one row step below the last row, 8 further down: with top 0, -190 - 34 × 6 -
            // 8 = -402.
            _add = UiKit.TopButton(root, L("$vc_stock_add"), 0f, rowsTop - RowStep * RowCount - 8f, 160f, 32f, OnAdd);
            _takeRest = UiKit.TopButton(root, "", 95f, rowsTop - RowStep * RowCount - 8f, 210f, 32f, OnTakeRest);
            UiKit.Fitted(_takeRest.GetComponentInChildren<Text>());
            _message = UiKit.Fitted(UiKit.Label(root, "", rowsTop - RowStep * RowCount - 46f, width - 60f, 24f, 15, TextAnchor.MiddleCenter));

            _prev = UiKit.Button(root, L("$vc_prev"), -140f, 70f, 110f, 32f, () => Turn(-1));
            _next = UiKit.Button(root, L("$vc_next"), 140f, 70f, 110f, 32f, () => Turn(1));
            _page = UiKit.Label(root, "", -(height - 86f), 120f, 30f, 16, TextAnchor.MiddleCenter);
            _controls.AddRange(new[] { _add.gameObject, _takeRest.gameObject, _message.gameObject, _prev.gameObject, _next.gameObject, _page.gameObject });
        }

        /// <summary>Opened fresh: start from the top.</summary>
        public void Reset()
        {
            _pageIndex = 0;
            // The status line is cleared so a message from the last visit does not greet the next
            // one.
            if (_message != null) _message.text = "";
        }

        public void Refresh()
        {
            ColonyBuilding building = _building();
            StockModule stock = building != null ? building.Stock : null;
            // A building without storage has nothing to count against, so the tab keeps its last
            // contents.
            if (stock == null || building.Storage == null) return;

            // A member without building rights may see the stock the colony
            // has settled on but not flip it: the buttons show that.
            bool mayManage = ColonyPermissions.LocalMayManage(building);

            StockList list = stock.List;
            int max = stock.MaxEntries;
            _header.text = string.Format(L("$vc_stock_count"), list.Entries.Count, max);

            Dictionary<string, int> here = building.Storage.Contents();
            int pageCount = ListPage.Pages(list.Entries.Count, RowCount);
            _pageIndex = ListPage.Clamp(_pageIndex, list.Entries.Count, RowCount);
            IReadOnlyList<KeepEntry> shown = ListPage.Slice(list.Entries, _pageIndex, RowCount);

            for (int i = 0; i < RowCount; i++)
            {
                bool filled = i < shown.Count;
                // The item is remembered per row, so a click acts on what that row showed; empty
                // rows hold "" and their clicks do nothing.
                _items[i] = filled ? shown[i].Item : "";

                foreach (Button button in new[] { _less[i], _more[i], _remove[i] })
                    button.gameObject.SetActive(filled);
                _labels[i].gameObject.SetActive(filled || (i == 0 && list.Entries.Count == 0));

                if (!filled)
                {
                    if (i == 0 && list.Entries.Count == 0)
                        _labels[0].text = L("$vc_stock_none");
                    continue;
                }

                KeepEntry entry = shown[i];
                // Held is worked out by the stock rules so "*food" is counted over all food in the
                // store, not as an item.
                int held = StockRules.Held(here, list, entry.Item, StorageModule.IsFood);
                string count = held < entry.Amount
                    ? $"<color=orange>{held}</color> / {entry.Amount}"
                    : $"{held} / {entry.Amount}";
                _labels[i].text = EntryName(entry.Item) + ": " + count;

                // Amounts stay within 1 to 999 here; getting below one is done by removing the
                // entry.
                _less[i].interactable = mayManage && entry.Amount > 1;
                _more[i].interactable = mayManage && entry.Amount < 999;
                _remove[i].interactable = mayManage;
            }

            bool full = list.Entries.Count >= max;
            _add.interactable = mayManage && !full;

            // The "Take all" switch belongs to the town hall, the builder's
            // hut and the storehouses; while it shows, "Add" moves aside.
            bool takeRest = ShowsTakeRest(building);
            _takeRest.gameObject.SetActive(takeRest);
            RectTransform addRect = _add.GetComponent<RectTransform>();
            // Add sits centred alone, and moves left to -110 when the switch beside it at 95 is
            // shown.
            addRect.anchoredPosition = new Vector2(takeRest ? -110f : 0f, addRect.anchoredPosition.y);
            if (takeRest)
            {
                UiKit.SetLabel(_takeRest, L(stock.CouriersTakeRest ? "$vc_stock_take_rest_on" : "$vc_stock_take_rest_off"));
                _takeRest.interactable = mayManage;
            }
            // The town hall is given level 1 in the message, other buildings their own level.
            string fullMessage = string.Format(L("$vc_stock_full"), max, building.IsTownHall ? 1 : building.Level);
            if (full) _message.text = fullMessage;
            else if (_message.text == fullMessage) _message.text = "";

            bool many = pageCount > 1;
            _prev.gameObject.SetActive(many);
            _next.gameObject.SetActive(many);
            _prev.interactable = _pageIndex > 0;
            _next.interactable = _pageIndex < pageCount - 1;
            _page.text = many ? $"{_pageIndex + 1} / {pageCount}" : "";
        }

        /// <summary>The tab's status line, when the thing that just happened is about the tab rather than the colony.</summary>
        public void ShowMessage(string text)
        {
            if (_message != null) _message.text = text;
        }

        /// <summary>How one entry is named to the player. Food has no item of its own, so the colony's name for itself is used.</summary>
        internal static string EntryName(string item)
        {
            return item == "*food" ? L("$vc_stock_any_food") : GrowWindow.ItemName(item);
        }

        /// <summary>How big one pile of a thing is: the step of a shift-click, and what a new entry starts at.</summary>
        internal static int StackOf(string item)
        {
            if (item == "*food") return 10;

            // An unknown item or a missing item database falls back to 5; a stack size below 1 is
            // raised to 1.
            ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>() : null;
            return drop != null ? Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 5;
        }

        /// <summary>Sets one entry of a building's list as the player's clicks would, for the tests. False if the building has no stock.</summary>
        internal static bool SetForTest(ColonyBuilding building, string item, int amount)
        {
            StockModule stock = building != null ? building.Stock : null;
            if (stock == null) return false;

            StockList list = stock.List;
            // Zero or less removes the entry; a known item is set, and a new one is added only if
            // the list has room.
            if (amount <= 0)
                list.Remove(item);
            else if (list.Kept(item) > 0)
                list.SetAmount(item, amount);
            else if (!list.Add(item, amount, stock.MaxEntries))
                return false;

            stock.RequestSet(list);
            return true;
        }

        private void Step(int row, bool up)
        {
            ColonyBuilding building = _building();
            StockModule stock = building != null ? building.Stock : null;
            string item = _items[row];
            if (stock == null || string.IsNullOrEmpty(item)) return;

            StockList list = stock.List;
            // Shift steps by a whole stack, and no keyboard means single steps.
            bool byStack = Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
            // The list is changed locally and sent as a request, so it may not take effect until
            // the building applies it.
            list.SetAmount(item, StockList.Step(list.Kept(item), up, byStack, StackOf(item)));
            stock.RequestSet(list);
        }

        private void Remove(int row)
        {
            ColonyBuilding building = _building();
            StockModule stock = building != null ? building.Stock : null;
            string item = _items[row];
            if (stock == null || string.IsNullOrEmpty(item)) return;

            StockList list = stock.List;
            list.Remove(item);
            stock.RequestSet(list);
        }

        /// <summary>Whether this building's tab shows the "Take all" switch: the town hall, the builder's hut and the storehouses have it, once the colony has a storehouse.</summary>
        internal static bool ShowsTakeRest(ColonyBuilding building)
        {
            return building != null
                && CourierRules.HasTakeRestSwitch(building.IsTownHall, building.TypeId == "builder_hut", building.IsStorehouse)
                && ColonyBuilding.FindStorehouse(building.ColonyId) != null;
        }

        private void OnTakeRest()
        {
            ColonyBuilding building = _building();
            StockModule stock = building != null ? building.Stock : null;
            if (stock == null) return;

            // The message reports the value asked for; the switch's own label follows the
            // building's state on the next refresh.
            bool on = !stock.CouriersTakeRest;
            stock.RequestSetTakeRest(on);
            ShowMessage(L(on ? "$vc_stock_take_rest_now_on" : "$vc_stock_take_rest_now_off"));
        }

        private void OnAdd()
        {
            ColonyBuilding building = _building();
            if (building != null) _openAdd(building);
        }

        private void Turn(int by) { _pageIndex += by; Refresh(); }

        private static string L(string token) => Localization.instance.Localize(token);
    }
}
