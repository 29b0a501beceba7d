/*
 * A tab lists one colony's pooled stock, ten rows to a page, with previous and next buttons. Build
 * creates the header, rows, buttons and page label once and records them in Controls so a caller
 * can show or hide them together; Refresh must not run before Build. Each Refresh reads the
 * current building from the supplied function and rebuilds the whole list from that colony's
 * buildings. It then clamps the page, so a list that shrank never leaves the view past its end.
 */
namespace VikingColonies.Gui;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One colony's pooled stock: each hut's stores added up per item, then
/// totalled across the colony, the list shown in pages.
/// </summary>
internal sealed class ColonyStockTab
{
    private const int RowCount = 10;

    /// <summary>
    /// Called on every refresh, so the tab follows whatever building the function returns at that
    /// moment. A null result makes Refresh do nothing.
    /// </summary>
    private readonly Func<Buildings.ColonyBuilding?> _building;
    private readonly List<GameObject> _controls = new();
    private readonly Text[] _labels = new Text[RowCount];
    private Text _header = null!;
    private Text _page = null!;
    private Button _prev = null!;
    private Button _next = null!;
    /// <summary>
    /// Zero-based. Turn can push it out of range, and the following Refresh clamps it back.
    /// </summary>
    private int _pageIndex;

    public ColonyStockTab(Func<Buildings.ColonyBuilding?> building)
    {
        _building = building;
    }

    public IReadOnlyList<GameObject> Controls => _controls;

    public void Build(Transform root)
    {
        // Clearing first keeps a second Build from leaving stale objects in Controls.
        _controls.Clear();
        var lists = Core.HutWindowLayout.List(RowCount, 0f);
        _header = UiKit.Lines(root, lists.Header, 17, 12, TextAnchor.UpperLeft);
        _controls.Add(_header.gameObject);
        for (int i = 0; i < RowCount; i++)
        {
            _labels[i] = UiKit.Lines(root, lists.Row(i), 15, 11, TextAnchor.MiddleLeft);
            _controls.Add(_labels[i].gameObject);
        }
        _prev = UiKit.BoxButton(root, L("$vc_prev"), lists.Prev, () => Turn(-1));
        _next = UiKit.BoxButton(root, L("$vc_next"), lists.Next, () => Turn(1));
        _page = UiKit.Lines(root, lists.Page, 15, 11, TextAnchor.MiddleCenter);
        _controls.Add(_prev.gameObject);
        _controls.Add(_next.gameObject);
        _controls.Add(_page.gameObject);
    }

    public void Reset()
    {
        _pageIndex = 0;
    }

    public void Refresh()
    {
        var building = _building();
        if (building == null) { return; }
        var lines = Lines(building.ColonyId);
        _header.text = L("$vc_colony_stock_header");
        // Pages, Clamp and Slice all get the same row count, so the page label, the buttons and
        // the shown slice agree.
        var pages = Core.ListPage.Pages(lines.Count, RowCount);
        _pageIndex = Core.ListPage.Clamp(_pageIndex, lines.Count, RowCount);
        var shown = Core.ListPage.Slice(lines, _pageIndex, RowCount);
        for (int i = 0; i < RowCount; i++)
        {
            var used = i < shown.Count;
            // On an empty list, row 0 stays visible to hold the empty-stock message. Every other
            // unused row is hidden.
            _labels[i].gameObject.SetActive(used || i == 0 && lines.Count == 0);
            if (used)
            {
                _labels[i].text = Line(shown[i]);
            }
            else if (i == 0 && lines.Count == 0)
            {
                _labels[0].text = L("$vc_colony_stock_empty");
            }
        }
        var paged = pages > 1;
        _prev.gameObject.SetActive(paged);
        _next.gameObject.SetActive(paged);
        // Prev is disabled on the first page and next on the last. With a single page both buttons
        // are hidden and the page label is cleared.
        _prev.interactable = _pageIndex > 0;
        _next.interactable = _pageIndex < pages - 1;
        // The page is shown one-based: index 0 of 3 pages prints page 1 of 3.
        _page.text = paged ? Config.Words.Format("$vc_list_page", _pageIndex + 1, pages) : "";
    }

    /// <summary>
    /// Every valid hut of the colony with something in its stores, its stores'
    /// contents added per item, then totalled across the huts.
    /// </summary>
    internal static List<Core.StockLine> Lines(string colonyId)
    {
        var chests = new List<Core.ChestCount>();
        // An empty colony id yields no chests, so Totals receives an empty list.
        if (!string.IsNullOrEmpty(colonyId))
        {
            foreach (var hut in Buildings.ColonyBuilding.All)
            {
                // Null entries, invalid buildings and buildings of other colonies are skipped.
                if (hut == null || !hut.IsValid || hut.ColonyId != colonyId) { continue; }
                var contents = new Dictionary<string, int>();
                foreach (var store in hut.Stores)
                {
                    foreach (var entry in store.Contents())
                    {
                        // Counts of one item across a building's several stores add up. For
                        // example, 5 wood in one store and 3 in another give 8 for that building.
                        contents[entry.Key] = contents.TryGetValue(entry.Key, out var n)
                            ? n + entry.Value : entry.Value;
                    }
                }
                // A building with nothing stored adds no chest. Its label is the localized type
                // name, or the localized empty token when it has no type.
                if (contents.Count > 0) { chests.Add(new Core.ChestCount(L(hut.Type?.NameToken ?? ""), contents)); }
            }
        }
        return Core.ColonyStock.Totals(chests);
    }

    internal static string Line(Core.StockLine line)
    {
        // Fills the line token with the total, the item's display name and the MostAt value.
        return Config.Words.Format("$vc_colony_stock_line",
            line.Total, GrowWindow.ItemName(line.Item), line.MostAt);
    }

    private void Turn(int by)
    {
        // There is no bound check here. The buttons are disabled at either end, and Refresh clamps
        // the index.
        _pageIndex += by;
        Refresh();
    }

    private static string L(string token) => Localization.instance.Localize(token);
}
