/*
 * The Mead Hall's Kitchen tab, shown in the hut window. It has two pages laid out by
 * KitchenLayout: the dishes, with how many of each the cook keeps ready and how many the hall
 * holds, and the feasts the cook can be asked to lay. A row click chooses a dish or feast, and the
 * card under the table says what it takes and carries its buttons: - and + on a dish (Shift: a
 * whole stack), lay and cancel on a feast. Clicks only send requests to the MeadHallModule; the
 * new amounts show on a later Refresh. The foot's button turns between the two pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    internal sealed class KitchenTab
    {
        /// <summary>One page's controls: its table rows, pager, card and foot.</summary>
        private sealed class Page
        {
            public readonly List<GameObject> Controls = new List<GameObject>();
            public UiKit.TableRow[] Rows = new UiKit.TableRow[0];
            public string[] Keys = new string[0];
            public Text PagerText, CardBody, CardMessage, FootBody;
            public Button Prev, Next, Left, Right, Turn;
            public int PageIndex;
            public string Chosen = "";
        }

        private readonly Func<ColonyBuilding> _building;
        private readonly List<GameObject> _controls = new List<GameObject>();
        private readonly Page _dishes = new Page();
        private readonly Page _feasts = new Page();
        private bool _onFeasts;

        public KitchenTab(Func<ColonyBuilding> building)
        {
            _building = building;
        }

        /// <summary>Both pages' controls; Refresh hides the page not shown.</summary>
        public IReadOnlyList<GameObject> Controls => _controls;

        private Page Shown => _onFeasts ? _feasts : _dishes;

        public void Build(Transform root, UiBox content)
        {
            _controls.Clear();
            BuildPage(root, _dishes, KitchenLayout.Dishes(content), "$vc_kitchen_dishes",
                new[] { L("$vc_kitchen_col_dish"), L("$vc_kitchen_col_keep"), L("$vc_kitchen_col_have") },
                "−", "+", () => StepChosen(false), () => StepChosen(true), "$vc_kitchen_to_feasts");
            BuildPage(root, _feasts, KitchenLayout.Feasts(content), "$vc_kitchen_feasts",
                new[] { L("$vc_kitchen_col_feast"), L("$vc_kitchen_col_state") },
                L("$vc_kitchen_lay"), L("$vc_kitchen_cancel"), LayChosen, CancelFeast, "$vc_kitchen_to_dishes");
            _controls.AddRange(_dishes.Controls);
            _controls.AddRange(_feasts.Controls);
        }

        private void BuildPage(Transform root, Page page, KitchenPage at, string heading, string[] columns,
            string left, string right, Action onLeft, Action onRight, string turnToken)
        {
            var controls = page.Controls;
            UiKit.Box(root, at.List, L(heading), controls);
            var align = columns.Select((c, i) => i == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter).ToArray();
            UiKit.TableHeadings(root, at.Table, columns, align, controls);
            page.Rows = new UiKit.TableRow[at.Table.Rows];
            page.Keys = new string[at.Table.Rows];
            for (int i = 0; i < at.Table.Rows; i++)
            {
                // Each click needs its own copy of the index.
                int row = i;
                page.Rows[i] = UiKit.TableRowAt(root, at.Table, i, () => Choose(page, row), align, controls);
                page.Keys[i] = "";
            }
            page.PagerText = UiKit.Lines(root, at.PagerText, 14, 11, TextAnchor.MiddleLeft);
            page.Prev = UiKit.BoxButton(root, L("$vc_prev"), at.Prev, () => Turn(page, -1));
            page.Next = UiKit.BoxButton(root, L("$vc_next"), at.Next, () => Turn(page, 1));

            UiKit.Box(root, at.Card, "", controls);
            page.CardBody = UiKit.Lines(root, at.CardBody, 15, 11, TextAnchor.UpperLeft);
            page.CardMessage = UiKit.Lines(root, at.CardMessage, 15, 11, TextAnchor.MiddleLeft);
            page.Left = UiKit.BoxButton(root, left, at.CardLeft, onLeft);
            page.Right = UiKit.BoxButton(root, right, at.CardRight, onRight);

            UiKit.Box(root, at.Foot, "", controls);
            page.FootBody = UiKit.Lines(root, at.FootBody, 14, 11, TextAnchor.UpperLeft);
            page.Turn = UiKit.BoxButton(root, L(turnToken), at.FootButton, () => { _onFeasts = !_onFeasts; Refresh(); });
            controls.AddRange(new[]
            {
                page.PagerText.gameObject, page.Prev.gameObject, page.Next.gameObject, page.CardBody.gameObject,
                page.CardMessage.gameObject, page.Left.gameObject, page.Right.gameObject, page.FootBody.gameObject,
                page.Turn.gameObject
            });
        }

        /// <summary>Back to the dishes' first page, nothing chosen and no reply; Refresh redraws.</summary>
        public void Reset()
        {
            _onFeasts = false;
            foreach (Page page in new[] { _dishes, _feasts })
            {
                page.PageIndex = 0;
                page.Chosen = "";
                if (page.CardMessage != null) page.CardMessage.text = "";
            }
        }

        public void ShowMessage(string text)
        {
            if (Shown.CardMessage != null) Shown.CardMessage.text = text;
        }

        private MeadHallModule Hall
        {
            get
            {
                ColonyBuilding building = _building();
                return building != null ? building.GetComponent<MeadHallModule>() : null;
            }
        }

        public void Refresh()
        {
            // Only the shown page's controls stay active; the owner's Show turned on both.
            foreach (GameObject control in _dishes.Controls) control.SetActive(!_onFeasts);
            foreach (GameObject control in _feasts.Controls) control.SetActive(_onFeasts);
            MeadHallModule hall = Hall;
            if (hall == null) return;
            bool mayManage = ColonyPermissions.LocalMayManage(_building());
            if (_onFeasts) RefreshFeasts(hall, mayManage);
            else RefreshDishes(hall, mayManage);
        }

        private void RefreshDishes(MeadHallModule hall, bool mayManage)
        {
            Page page = _dishes;
            KitchenList list = hall.List;
            List<string> rows = KitchenView.Rows(hall.Dishes(), list, GrowWindow.ItemName);
            Fill(page, rows, dish => new[] { GrowWindow.ItemName(dish), list.Amount(dish).ToString(), hall.CountOf(dish).ToString() });

            bool chosen = page.Chosen.Length > 0;
            int amount = chosen ? list.Amount(page.Chosen) : 0;
            page.CardBody.text = chosen
                ? Words.Format("$vc_label_value", GrowWindow.ItemName(page.Chosen), amount + " / " + hall.CountOf(page.Chosen))
                  + "\n" + Takes(KitchenRules.RecipeFor(page.Chosen, MeadHallModule.Recipes, hall.StationLevels()))
                : L("$vc_kitchen_choose_dish");
            page.Left.interactable = mayManage && chosen && amount > 0;
            page.Right.interactable = mayManage && chosen && amount < KitchenList.MaxAmount;
            page.FootBody.text = L(hall.HasCook ? "$vc_kitchen_hint" : "$vc_kitchen_no_cook");
        }

        private void RefreshFeasts(MeadHallModule hall, bool mayManage)
        {
            Page page = _feasts;
            string asked = hall.FeastAsked;
            List<string> rows = MeadHallModule.FeastRecipes.Select(r => r.Product).Distinct()
                .OrderBy(GrowWindow.ItemName, StringComparer.OrdinalIgnoreCase).ToList();
            Fill(page, rows, feast => new[] { GrowWindow.ItemName(feast), feast == asked ? L("$vc_kitchen_asked") : "" });

            bool chosen = page.Chosen.Length > 0;
            page.CardBody.text = chosen
                ? GrowWindow.ItemName(page.Chosen) + "\n"
                  + Takes(MeadHallModule.FeastRecipes.FirstOrDefault(r => r.Product == page.Chosen))
                : L("$vc_kitchen_choose_feast");
            // One feast is asked at a time: laying waits until none is asked, cancel needs one.
            page.Left.interactable = mayManage && chosen && asked.Length == 0;
            page.Right.interactable = mayManage && asked.Length > 0;
            page.FootBody.text = asked.Length > 0
                ? Words.Format("$vc_kitchen_feast_asked", GrowWindow.ItemName(asked))
                : L(hall.HasCook ? "$vc_kitchen_feast_hint" : "$vc_kitchen_no_cook");
        }

        /// <summary>Fills the page's rows from the keys of its current page, and its pager.</summary>
        private static void Fill(Page page, List<string> keys, Func<string, string[]> cells)
        {
            int perPage = page.Rows.Length;
            page.PageIndex = ListPage.Clamp(page.PageIndex, keys.Count, perPage);
            IReadOnlyList<string> shown = ListPage.Slice(keys, page.PageIndex, perPage);
            // A choice that has left the list is dropped.
            if (!keys.Contains(page.Chosen)) page.Chosen = "";
            for (int i = 0; i < perPage; i++)
            {
                bool used = i < shown.Count;
                page.Keys[i] = used ? shown[i] : "";
                page.Rows[i].SetShown(used);
                if (!used) continue;
                string[] words = cells(shown[i]);
                for (int c = 0; c < page.Rows[i].Cells.Length; c++)
                    page.Rows[i].Cells[c].text = c < words.Length ? words[c] : "";
                page.Rows[i].SetChosen(shown[i] == page.Chosen);
            }
            int pages = ListPage.Pages(keys.Count, perPage);
            page.Prev.gameObject.SetActive(pages > 1);
            page.Next.gameObject.SetActive(pages > 1);
            page.Prev.interactable = page.PageIndex > 0;
            page.Next.interactable = page.PageIndex < pages - 1;
            page.PagerText.text = keys.Count == 0 ? L("$vc_kitchen_none")
                : pages > 1 ? $"{page.PageIndex + 1} / {pages}" : "";
        }

        /// <summary>What a recipe takes and where it is made, or that it can't be made here.</summary>
        private static string Takes(KitchenRecipe recipe)
        {
            if (recipe == null) return UiKit.Colored("orange", L("$vc_kitchen_cant_make"));
            string items = string.Join(", ", recipe.Ingredients.Select(i => i.Amount + " " + GrowWindow.ItemName(i.Item)).ToArray());
            return Words.Format("$vc_kitchen_takes", items, GrowWindow.ItemName(recipe.Station), recipe.Level);
        }

        private void Choose(Page page, int row)
        {
            if (string.IsNullOrEmpty(page.Keys[row])) return;
            page.Chosen = page.Keys[row];
            if (page.CardMessage != null) page.CardMessage.text = "";
            Refresh();
        }

        private void Turn(Page page, int by)
        {
            // Refresh clamps the index to the pages there are.
            page.PageIndex += by;
            Refresh();
        }

        private void StepChosen(bool up)
        {
            MeadHallModule hall = Hall;
            string dish = _dishes.Chosen;
            if (hall == null || dish.Length == 0) return;
            // Holding Shift steps by a whole stack of the dish.
            bool stack = Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
            hall.RequestSetAmount(dish, KitchenView.Step(hall.List.Amount(dish), up, stack, StockTab.StackOf(dish)));
        }

        private void LayChosen()
        {
            MeadHallModule hall = Hall;
            if (hall != null && _feasts.Chosen.Length > 0) hall.RequestFeast(_feasts.Chosen);
        }

        private void CancelFeast()
        {
            Hall?.RequestCancelFeast();
        }

        internal void ShowFeastsForTest(bool feasts)
        {
            _onFeasts = feasts;
        }

        /// <summary>Clicks the first row of the shown page, as the player would.</summary>
        internal string RowClickForTest()
        {
            Page page = Shown;
            if (page.Rows.Length == 0 || page.Rows[0].Button == null || string.IsNullOrEmpty(page.Keys[0]))
                return "no row on the " + (_onFeasts ? "feasts" : "kitchen") + " page";
            page.Rows[0].Button.onClick.Invoke();
            return "clicked " + page.Keys[0] + " on the " + (_onFeasts ? "feasts" : "kitchen") + " page";
        }

        /// <summary>Chooses the first row of the shown page: the chosen key, or "" with no row.</summary>
        internal string ChooseFirstForTest()
        {
            Page page = Shown;
            if (page.Keys.Length == 0 || string.IsNullOrEmpty(page.Keys[0])) return "";
            Choose(page, 0);
            return page.Chosen;
        }

        private static string L(string token) => Localization.instance.Localize(token);
    }
}
