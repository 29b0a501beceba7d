/*
 * A side panel shows a column of conditional buttons and a hover box that prints the text of the
 * button under the pointer. Attach builds the panel hidden. Add appends buttons, each wired to set
 * the hover box on pointer enter and reset it on exit. Refresh shows or hides the panel, then
 * places only the buttons whose condition holds right now, in add order, packed into consecutive
 * rows. Buttons beyond the layout's row count stay hidden even when their condition holds.
 */
namespace VikingColonies.Gui;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The creative bar: a side panel with a column of buttons and a box that
/// shows the text of the button pointed at. Each button shows only while its
/// condition holds, as many as the column has rows.
/// </summary>
internal sealed class CreativeBar
{
    private readonly GameObject _panel;
    private readonly Text _hover;
    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Rectangles for this panel height, including the row count and each row's button rectangle.
    /// </summary>
    private readonly Core.CreativeBarBoxes _at;
    private sealed class Entry
    {
        public Button Button = null!;
        public Func<bool> ShownIf = null!;
    }

    private CreativeBar(Transform root, float height)
    {
        _at = Core.CreativeBarLayout.For(height);
        _panel = UiKit.SidePanel(root, "CreativeBar", 210f, height);
        var controls = new List<GameObject>();
        UiKit.Box(_panel.transform, _at.Box, L("$vc_creative_tag"), controls);
        UiKit.Box(_panel.transform, _at.Hover, L("$vc_creative_hover_box"), controls);
        _hover = UiKit.Lines(
            _panel.transform, _at.HoverBody, 14, 11, TextAnchor.UpperLeft);
        // Starts on the accent-point text, so the box is never blank.
        ShowHover(null);
        _panel.SetActive(false);
    }

    public static CreativeBar Attach(Transform root, float windowHeight)
    {
        return new CreativeBar(root, windowHeight);
    }

    /// <summary>
    /// What the hover box says: the pointed button's text, or the accent
    /// point when none was named or nothing is pointed at.
    /// </summary>
    private void ShowHover(string? token)
    {
        _hover.text = token == null
            ? UiKit.Colored("#cbb791", L("$vc_creative_point"))
            : L(token);
    }

    /// <summary>
    /// Adds a button down the column, top to bottom in add order. <paramref name="hoverToken"/>
    /// is the text the box prints while its button is pointed at; null shows the accent point.
    /// </summary>
    public Button Add(
        string labelToken, string? hoverToken, Action onClick, Func<bool> shownIf)
    {
        // Placed at row 0 at first; Refresh moves the button to its real row once it is shown.
        var button = UiKit.BoxButton(
            _panel.transform, L(labelToken), _at.Button(0), onClick);
        var trigger = button.gameObject.AddComponent<EventTrigger>();
        var show = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
        show.callback.AddListener(_ => ShowHover(hoverToken));
        var clear = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
        clear.callback.AddListener(_ => ShowHover(null));
        trigger.triggers.Add(show);
        trigger.triggers.Add(clear);
        _entries.Add(new Entry { Button = button, ShownIf = shownIf });
        return button;
    }

    public void Refresh(bool visible)
    {
        if (_panel == null) { return; }
        // Only a change of visibility toggles the panel and resets the hover text, so repeated
        // refreshes leave the box alone.
        if (_panel.activeSelf != visible)
        {
            _panel.SetActive(visible);
            ShowHover(null);
        }
        if (!visible) { return; }
        var row = 0;
        foreach (var entry in _entries)
        {
            bool shown;
            // A condition that throws counts as false. One failing check hides its own button and
            // the rest are still laid out.
            try
            {
                shown = entry.ShownIf();
            }
            catch (Exception)
            {
                shown = false;
            }
            // Rows fill from the top. With 6 rows and 8 conditions true, the seventh and eighth
            // buttons stay hidden.
            shown = shown && row < _at.Rows;
            if (entry.Button.gameObject.activeSelf != shown)
            {
                entry.Button.gameObject.SetActive(shown);
                // Resetting here covers a button that disappears while the pointer is over it.
                if (!shown) { ShowHover(null); }
            }
            if (shown)
            {
                // Shown buttons are repositioned on every refresh, so when a button above is
                // hidden, the ones below move up a row.
                UiKit.Put(entry.Button.GetComponent<RectTransform>(), _at.Button(row));
                row++;
            }
        }
    }

    private static string L(string token) => Localization.instance.Localize(token);
}
