/*
 * A paged list of a colony's stock for a building window, showing ten rows per page. Build creates
 * the header, row labels, page buttons and page label and records them in Controls. Refresh reads
 * the building through the supplied delegate, gathers the stock with Lines and fills the current
 * page. Turn moves the page and refreshes at once, and Reset returns to the first page.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Gui;

internal sealed class ColonyStockTab
{
    private const int RowCount = 10;
    private const float RowsTop = -140f;
    private const float RowStep = 30f;

    /// <summary>
    /// Asked on every Refresh, so the tab follows whichever building the window shows; a null
    /// answer leaves the tab untouched.
    /// </summary>
    private readonly Func<ColonyBuilding> _building;
    private readonly List<GameObject> _controls = new();
    private readonly Text[] _labels = new Text[RowCount];
    private Text _header;
    private Text _page;
    private Button _prev;
    private Button _next;
    private int _pageIndex;

    public ColonyStockTab(Func<ColonyBuilding> building)
    {
        _building = building;
    }

    public IReadOnlyList<GameObject> Controls => _controls;

    public void Build(Transform root, float width, float height)
    {
        // Placed in full window coordinates, like the window's other pages.
        _controls.Clear();
        _header = UiKit.Label(root, "", -105f, width - 60f, 28f, 20);
        _controls.Add(_header.gameObject);
        for (int i = 0; i < RowCount; i++)
        {
            // Rows stack downward from RowsTop by RowStep: row 0 sits at -140 and row 9 at -410.
            _labels[i] = UiKit.Label(root, "", RowsTop - RowStep * i, width - 60f, 28f, 15);
            _controls.Add(_labels[i].gameObject);
        }

        _prev = UiKit.Button(root, L("$vc_prev"), RowsTop, 70f, 110f, 32f, () => Turn(-1));
        _next = UiKit.Button(root, L("$vc_next"), 140f, 70f, 110f, 32f, () => Turn(+1));
        // Centred between the two buttons.
        _page = UiKit.Label(root, "", -(height - 86f), 120f, RowStep, 16, false, TextAnchor.MiddleCenter);
        _controls.AddRange(new[] { _prev.gameObject, _next.gameObject, _page.gameObject });
    }

    public void Reset()
    {
        // Only the index is reset; labels keep their text until the next Refresh.
        _pageIndex = 0;
    }

    /// <summary>
    /// Shows the current page of the colony's combined stock.
    /// </summary>
    public void Refresh()
    {
        ColonyBuilding building = _building();
        if (building == null)
        {
            return;
        }

        List<StockLine> lines = Lines(building.ColonyId);

        _header.text = L("$vc_colony_stock_header");
        int pages = ListPage.Pages(lines.Count, RowCount);
        // Turn doesn't bound the index itself, so this clamp is what keeps the page within the
        // list, including after the stock shrinks.
        _pageIndex = ListPage.Clamp(_pageIndex, lines.Count, RowCount);
        IReadOnlyList<StockLine> page = ListPage.Slice(lines, _pageIndex, RowCount);

        for (int i = 0; i < RowCount; i++)
        {
            bool occupied = i < page.Count;
            // Rows past the page's items are hidden, except row 0 when the stock is empty, which
            // carries the empty-stock message instead.
            _labels[i].gameObject.SetActive(occupied || (i == 0 && lines.Count == 0));
            if (occupied)
            {
                _labels[i].text = Line(page[i]);
            }
            else if (i == 0 && lines.Count == 0)
            {
                _labels[0].text = L("$vc_colony_stock_empty");
            }
        }

        bool multiPage = pages > 1;
        _prev.gameObject.SetActive(multiPage);
        _next.gameObject.SetActive(multiPage);
        _prev.interactable = _pageIndex > 0;
        // Prev is disabled on the first page and Next on the last. With one page both are hidden
        // and the page label is blank, while index 1 of 3 pages reads 2 / 3.
        _next.interactable = _pageIndex < pages - 1;
        _page.text = multiPage ? $"{_pageIndex + 1} / {pages}" : "";
    }

    /// <summary>
    /// The colony's stock, totalled over the stores of every valid building in the colony.
    /// </summary>
    internal static List<StockLine> Lines(string colonyId)
    {
        var chests = new List<ChestCount>();
        // An empty colony id matches no building, so the result is built from no chests.
        if (!string.IsNullOrEmpty(colonyId))
        {
            foreach (ColonyBuilding building in ColonyBuilding.All)
            {
                if (building == null || !building.IsValid || building.ColonyId != colonyId)
                {
                    continue;
                }
                var totals = new Dictionary<string, int>();
                foreach (StorageModule store in building.Stores)
                {
                    foreach (System.Collections.Generic.KeyValuePair<string, int> pair in store.Contents())
                    {
                        // Counts add up across the building's stores: a store with 5 of an item
                        // and another with 3 give that building a total of 8.
                        totals[pair.Key] = (totals.TryGetValue(pair.Key, out int have) ? have : 0) + pair.Value;
                    }
                }
                if (totals.Count > 0)
                {
                    // A building with nothing stored adds no entry, and a building with no Type is
                    // named by an empty token.
                    chests.Add(new ChestCount(L(building.Type?.NameToken ?? ""), totals));
                }
            }
        }
        return ColonyStock.Totals(chests);
    }

    internal static string Line(StockLine line) =>
        string.Format(L("$vc_colony_stock_line"), line.Total, GrowWindow.ItemName(line.Item), line.MostAt);

    private void Turn(int by)
    {
        _pageIndex += by;
        Refresh();
    }

    private static string L(string token) => Localization.instance.Localize(token);
}
