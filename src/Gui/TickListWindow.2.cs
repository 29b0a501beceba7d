/*
 * Shows the subclass's rows as a fixed set of tick boxes and labels, one page at a time, with
 * previous and next buttons and a page counter. Build creates the controls once, and Refresh fills
 * them from Rows() for the current page. The keys of visible lines are kept in _keys, so a tick on
 * a line reaches SetTicked with that row's key. Opening the window resets to the first page.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Core;

namespace VikingColonies.Gui;

/// A paged list of tick boxes; subclasses supply the rows and handle ticks.
internal abstract class TickListWindow : WindowBase
{
    /// <summary>
    /// Build creates exactly this many lines, and every page reuses them.
    /// </summary>
    private const int PerPage = 12;
    protected sealed class TickRow
    {
        public bool Ticked;
        public bool Enabled;
        public string Key = "";
        public string Text = "";
    }
    /// Hint text above the list.
    protected abstract string HintToken { get; }
    protected abstract float HintHeight { get; }
    protected abstract float LineHeight { get; }
    protected abstract List<TickRow> Rows();
    protected abstract void SetTicked(string key, bool on);

    private Toggle[] _ticks = null!;
    private Text[] _labels = null!;
    private Button _prev = null!;
    private Button _next = null!;
    private Text _pageText = null!;
    /// <summary>
    /// Empty for unused lines, so OnTick ignores ticks on them.
    /// </summary>
    private readonly string[] _keys = new string[PerPage];
    private int _page;

    private float ListTop => -62f - HintHeight - 6f;
    /// <summary>
    /// Example: with HintHeight 40 and LineHeight 30, the list top is -108 and the height is 108 +
    /// 360 + 100 = 568.
    /// </summary>
    protected override float Height => -ListTop + LineHeight * PerPage + 100f;

    protected override void Build(Transform root)
    {
        UiKit.Label(root, L(HintToken), -62f, Width - 60f, HintHeight, 16);
        _ticks = new Toggle[PerPage];
        _labels = new Text[PerPage];
        for (var line = 0; line < PerPage; line++)
        {
            // Each callback needs its own copy of the line index, or every toggle would report the
            // loop's final value.
            var captured = line;
            var y = ListTop - LineHeight * line;
            _ticks[line] = UiKit.Toggle(root, 30f, y, on => OnTick(captured, on));
            _labels[line] = UiKit.Label(root, "", y - 2f, Width - 130f, LineHeight, 16);
        }
        _prev = UiKit.Button(root, L("$vc_prev"), -140f, 70f, 110f, 32f, () => Turn(-1));
        _next = UiKit.Button(root, L("$vc_next"), 140f, 70f, 110f, 32f, () => Turn(1));
        _pageText = UiKit.Label(root, "", -(Height - 86f), 120f, 30f, 16, false,
            TextAnchor.MiddleCenter);
    }

    protected override void Opened() => _page = 0;

    protected override void Refresh()
    {
        // Without a target the list is empty, which hides every line and the paging controls.
        var rows = Target != null ? Rows() : new List<TickRow>();
        var pages = ListPage.Pages(rows.Count, PerPage);
        // The page is clamped against the current row count before slicing, because rows may have
        // shrunk or Turn may have stepped past the end.
        _page = ListPage.Clamp(_page, rows.Count, PerPage);
        var slice = ListPage.Slice(rows, _page, PerPage);
        for (var line = 0; line < PerPage; line++)
        {
            var used = line < slice.Count;
            _ticks[line].gameObject.SetActive(used);
            _labels[line].gameObject.SetActive(used);
            _keys[line] = used ? slice[line].Key : "";
            if (used)
            {
                _ticks[line].interactable = slice[line].Enabled;
                // This sets the box without raising its change event, so a refresh does not call
                // SetTicked.
                _ticks[line].SetIsOnWithoutNotify(slice[line].Ticked);
                _labels[line].text = slice[line].Text;
            }
        }
        var paged = pages > 1;
        _prev.gameObject.SetActive(paged);
        _next.gameObject.SetActive(paged);
        _prev.interactable = _page > 0;
        // Example: with 3 pages, next is usable only on pages 0 and 1.
        _next.interactable = _page < pages - 1;
        _pageText.text = paged ? $"{_page + 1} / {pages}" : "";
    }

    private void Turn(int by)
    {
        // The page is not bounded here; the clamp in Refresh corrects it.
        _page += by;
        Refresh();
    }

    private void OnTick(int line, bool on)
    {
        var key = _keys[line];
        if (!string.IsNullOrEmpty(key)) SetTicked(key, on);
    }

    internal void TurnForTest(int by) => Turn(by);
}
