/*
 * Shows and edits one building's keep-in-stock list as a tab of fixed rows, each with a name and
 * amount label and buttons to lower, raise or drop the amount. Build creates every control once
 * from a KeepListLayout. Refresh then reads the building returned by the provider on each call and
 * fills the current page, greying controls when the local player may not manage the building.
 * Clicks never change the list directly: they send requests to the building's StockModule, and the
 * new amounts appear on a later Refresh. The message line holds either the full-list note or a
 * reply from a click.
 */
using System;
using BepInEx;
using Object = UnityEngine.Object;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    internal sealed class StockTab
    {
        /// <summary>
        /// Every control Build creates, exposed through Controls so the owner can show or hide the
        /// tab as one group; Build clears it first so a rebuild drops the old objects.
        /// </summary>
        private readonly List<GameObject> _controls = new List<GameObject>();
        /// <summary>
        /// Called on every refresh and click instead of being stored, so the tab always acts on
        /// whichever building the provider returns now; a null building turns each handler into a
        /// no-op.
        /// </summary>
        private readonly Func<ColonyBuilding> _building;
        private readonly Action<ColonyBuilding> _openAdd;

        public IReadOnlyList<GameObject> Controls => _controls;

        /// <summary>
        /// Taken from the label array's length, which Build sizes from the layout, so it is zero
        /// until Build runs.
        /// </summary>
        private int Rows => _labels.Length;

        private Text[] _labels = new Text[0];
        private Button[] _less = new Button[0];
        private Button[] _more = new Button[0];
        private Button[] _remove = new Button[0];
        /// <summary>
        /// Item key shown in each row of the current page, filled by Refresh and read by Step and
        /// Remove; an empty string marks an unused row so its clicks are ignored.
        /// </summary>
        private string[] _items = new string[0];

        private Text _header;
        private Text _message;
        private Button _add;
        private Text _page;
        private Button _prev;
        private Button _next;
        private Text _hint;
        private Button _takeRest;
        private int _pageIndex;
        private KeepListLayout _at;

        public StockTab(Func<ColonyBuilding> building, Action<ColonyBuilding> openAdd)
        {
            _building = building;
            _openAdd = openAdd;
        }

        /// <summary>
        /// Refresh uses the header, message and button fields without null checks, so Build must
        /// run before it; a boxed layout gets smaller fonts and a tinted hint that shrinks to fit.
        /// </summary>
        public void Build(Transform root, KeepListLayout at, bool boxed)
        {
            _controls.Clear();
            _at = at;
            _labels = new Text[at.Rows];
            _less = new Button[at.Rows];
            _more = new Button[at.Rows];
            _remove = new Button[at.Rows];
            _items = new string[at.Rows];

            _header = Place(UiKit.Label(root, "", 0f, 100f, 20f, boxed ? 16 : 20, false,
                TextAnchor.UpperLeft), at.Count);
            Text hint = _hint = Place(UiKit.Label(root, boxed ? UiKit.Colored("#cbb791",
                L("$vc_stock_hint")) : L("$vc_stock_hint"), 0f, 100f, 20f, boxed ? 14 : 15, false,
                TextAnchor.UpperLeft), at.Hint);
            if (boxed)
            {
                hint.resizeTextForBestFit = true;
                hint.resizeTextMinSize = 11;
                hint.resizeTextMaxSize = 14;
            }
            _controls.Add(_header.gameObject);
            _controls.Add(hint.gameObject);

            for (int i = 0; i < Rows; i++)
            {
                // Each closure needs its own copy of the index; capturing the loop variable would
                // give every button the value Rows once the loop ends.
                int row = i;
                _labels[i] = Place(UiKit.Label(root, "", 0f, 100f, 20f, 15, false, TextAnchor.UpperLeft),
                    at.Label(i));
                if (boxed)
                {
                    UiKit.Fitted(_labels[i]);
                }
                _less[i] = MakeButton(root, "−", at.Less(i), () => Step(row, up: false));
                _more[i] = MakeButton(root, "+", at.More(i), () => Step(row, up: true));
                _remove[i] = MakeButton(root, "×", at.Remove(i), () => Remove(row));
                UiKit.Tooltip(_less[i], "stock_step");
                UiKit.Tooltip(_more[i], "stock_step");
                UiKit.Tooltip(_remove[i], "stock_remove");
                _controls.AddRange(new[]
                    { _labels[i].gameObject, _less[i].gameObject, _more[i].gameObject,
                      _remove[i].gameObject });
            }

            _add = MakeButton(root, L("$vc_stock_add"), at.Add, OnAdd);
            _takeRest = MakeButton(root, "", at.TakeRest, OnTakeRest);
            UiKit.Tooltip(_takeRest, "take_rest");
            UiKit.Fitted(_takeRest.GetComponentInChildren<Text>());

            _message = UiKit.Fitted(Place(UiKit.Label(root, "", 0f, 100f, 20f, 15, false,
                TextAnchor.MiddleCenter), at.Message));
            _prev = MakeButton(root, L("$vc_prev"), at.Prev, () => Turn(-1));
            _next = MakeButton(root, L("$vc_next"), at.Next, () => Turn(1));
            _page = Place(UiKit.Label(root, "", 0f, 100f, 20f, 16, false,
                TextAnchor.MiddleCenter), at.Page);

            _controls.AddRange(new[]
                { _add.gameObject, _takeRest.gameObject, _message.gameObject, _prev.gameObject,
                  _next.gameObject, _page.gameObject });
        }

        private static Text Place(Text label, UiBox at)
        {
            UiKit.Put(label.rectTransform, at);
            return label;
        }

        private static Button MakeButton(Transform root, string label, UiBox at, System.Action onClick)
            => UiKit.TopButton(root, label, at.X, at.Top, at.Width, at.Height, onClick);

        /// <summary>
        /// Returns to the first page and clears any reply, but redraws nothing, so Refresh has to
        /// follow for the rows to change.
        /// </summary>
        public void Reset()
        {
            _pageIndex = 0;
            if (_message != null)
            {
                _message.text = "";
            }
            HintOrReply();
        }

        /// <summary>
        /// Redraws the page from live data: header count, one line per entry with held against
        /// wanted, button states from the manage permission, the take-rest switch, the full-list
        /// note and the paging controls.
        /// </summary>
        public void Refresh()
        {
            ColonyBuilding building = _building();
            StockModule stock = building != null ? building.Stock : null;
            // With no stock module or storage the controls keep whatever they last showed.
            if (stock == null || building.Storage == null)
            {
                return;
            }
            bool mayManage = ColonyPermissions.LocalMayManage(building);
            StockList list = stock.List;
            int max = stock.MaxEntries;
            _header.text = Words.Format("$vc_stock_count", list.Entries.Count, max);

            Dictionary<string, int> held = building.Storage.Contents();
            int pages = ListPage.Pages(list.Entries.Count, Rows);
            // The page index goes through ListPage.Clamp against the current entry count before
            // slicing, so the stored index is corrected here after entries are removed.
            _pageIndex = ListPage.Clamp(_pageIndex, list.Entries.Count, Rows);
            IReadOnlyList<KeepEntry> shown = ListPage.Slice(list.Entries, _pageIndex, Rows);

            for (int i = 0; i < Rows; i++)
            {
                bool used = i < shown.Count;
                _items[i] = used ? shown[i].Item : "";
                foreach (Button button in new[] { _less[i], _more[i], _remove[i] })
                {
                    button.gameObject.SetActive(used);
                }
                // Row 0's label stays visible on an empty list to carry the "none" text, while its
                // buttons stay hidden.
                _labels[i].gameObject.SetActive(used || (i == 0 && list.Entries.Count == 0));
                if (!used)
                {
                    if (i == 0 && list.Entries.Count == 0)
                    {
                        _labels[0].text = L("$vc_stock_none");
                    }
                    continue;
                }
                KeepEntry entry = shown[i];
                int count = StockRules.Held(held, list, entry.Item, StorageModule.IsFood);
                // Below target the held count turns orange, e.g. 3 held of 10 gives
                // "<color=orange>3</color> / 10", while 10 held gives plain "10 / 10".
                string amount = count < entry.Amount
                    ? $"<color=orange>{count}</color> / {entry.Amount}"
                    : $"{count} / {entry.Amount}";
                _labels[i].text = EntryName(entry.Item) + ": " + amount;
                // The buttons keep amounts between 1 and 999: minus greys at 1, plus greys at 999.
                _less[i].interactable = mayManage && entry.Amount > 1;
                _more[i].interactable = mayManage && entry.Amount < 999;
                _remove[i].interactable = mayManage;
            }

            bool full = list.Entries.Count >= max;
            _add.interactable = mayManage && !full;
            bool shows = ShowsTakeRest(building);
            _takeRest.gameObject.SetActive(shows);
            RectTransform addPlace = _add.GetComponent<RectTransform>();
            // Only x changes: with the take-rest switch shown the add button moves to AddBeside,
            // otherwise it returns to its own layout x.
            addPlace.anchoredPosition = new Vector2(shows ? _at.AddBeside : _at.Add.X,
                addPlace.anchoredPosition.y);
            if (shows)
            {
                UiKit.SetLabel(_takeRest, L(stock.CouriersTakeRest
                    ? "$vc_stock_take_rest_on" : "$vc_stock_take_rest_off"));
                _takeRest.interactable = mayManage;
            }
            // The note is built on every refresh; a town hall passes 1 as its level and other
            // buildings pass their work level.
            string note = Words.Format("$vc_stock_full", max,
                building.IsTownHall ? 1 : building.WorkLevel);
            if (full)
            {
                _message.text = note;
            }
            else if (_message.text == note)
            {
                _message.text = "";
            }

            bool paging = pages > 1;
            _prev.gameObject.SetActive(paging);
            _next.gameObject.SetActive(paging);
            _prev.interactable = _pageIndex > 0;
            // With 3 pages, index 2 greys Next and index 0 greys Prev.
            _next.interactable = _pageIndex < pages - 1;
            _page.text = paging ? $"{_pageIndex + 1} / {pages}" : "";
            HintOrReply();
        }

        public void ShowMessage(string text)
        {
            if (_message != null)
            {
                _message.text = text;
            }
            HintOrReply();
        }

        /// <summary>
        /// Applies only when the layout puts replies over the hint: the hint hides while a message
        /// is shown and comes back once the message is empty.
        /// </summary>
        private void HintOrReply()
        {
            if (_hint != null && _message != null && _at.ReplyOverHint)
            {
                _hint.enabled = string.IsNullOrEmpty(_message.text);
            }
        }

        internal static string EntryName(string item)
            => item == "*food" ? L("$vc_stock_any_food") : GrowWindow.ItemName(item);

        /// <summary>
        /// Size of a Shift step: 10 for "*food", the prefab's max stack size (at least 1) for a
        /// known item, and 5 when ObjectDB is not ready or the prefab has no ItemDrop.
        /// </summary>
        internal static int StackOf(string item)
        {
            if (item == "*food")
            {
                return 10;
            }
            ItemDrop drop = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>() : null;
            return drop != null ? Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 5;
        }

        /// <summary>
        /// Refuses when there is no stock module, or when a positive amount would add an item not
        /// yet kept to a full list; otherwise it sends the request and returns true without waiting
        /// for its outcome.
        /// </summary>
        internal static bool SetForTest(ColonyBuilding building, string item, int amount)
        {
            StockModule stock = building != null ? building.Stock : null;
            if (stock == null)
            {
                return false;
            }
            StockList list = stock.List;
            if (amount > 0 && list.Kept(item) == 0 && list.Entries.Count >= stock.MaxEntries)
            {
                return false;
            }
            stock.RequestEntry(item, amount);
            return true;
        }

        private void Step(int row, bool up)
        {
            ColonyBuilding building = _building();
            StockModule stock = building != null ? building.Stock : null;
            string item = _items[row];
            if (stock == null || string.IsNullOrEmpty(item))
            {
                return;
            }
            // Holding Shift asks for a step of a whole stack instead of one.
            bool stack = Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
            int before = stock.List.Kept(item);
            stock.RequestStep(item, up, stack);
            // The logged result is worked out locally with StockList.Step from the amount before
            // the request; the amount actually kept is decided by RequestStep and may differ.
            Log.Info($"Keep in stock: {(up ? "+" : "−")} on {item} at {building.name}: " +
                     $"{before} -> {StockList.Step(before, up, stack, StackOf(item))} as this computer sees it" +
                     $"{(stack ? " (Shift: a stack of " + StackOf(item) + ")" : "")}");
        }

        private void Remove(int row)
        {
            ColonyBuilding building = _building();
            StockModule stock = building != null ? building.Stock : null;
            string item = _items[row];
            if (stock == null || string.IsNullOrEmpty(item))
            {
                return;
            }
            // An amount of 0 asks the stock module to drop the entry.
            stock.RequestEntry(item, 0);
        }

        /// <summary>
        /// Shown only when CourierRules gives this kind of building the switch and the building's
        /// colony has a storehouse.
        /// </summary>
        internal static bool ShowsTakeRest(ColonyBuilding building)
            => building != null
               && CourierRules.HasTakeRestSwitch(building.IsTownHall, building.TypeId == "builder_hut",
                   building.IsStorehouse)
               && ColonyBuilding.FindStorehouse(building.ColonyId) != null;

        private void OnTakeRest()
        {
            ColonyBuilding building = _building();
            StockModule stock = building != null ? building.Stock : null;
            if (stock == null)
            {
                return;
            }
            // The new state is the opposite of the locally read value, and the confirmation
            // appears at once; the button label follows only on a later Refresh.
            bool on = !stock.CouriersTakeRest;
            stock.RequestSetTakeRest(on);
            ShowMessage(L(on ? "$vc_stock_take_rest_now_on" : "$vc_stock_take_rest_now_off"));
        }

        private void OnAdd()
        {
            ColonyBuilding building = _building();
            if (building != null)
            {
                _openAdd(building);
            }
        }

        /// <summary>
        /// Turning does no bounds check of its own; Refresh passes the new index through
        /// ListPage.Clamp.
        /// </summary>
        private void Turn(int by)
        {
            _pageIndex += by;
            Refresh();
        }

        private static string L(string token) => Localization.instance.Localize(token);
    }
}
