using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VikingColonies.Gui;

/// <summary>
/// A panel along the window's right edge that holds the test-world buttons; each button shows itself by its
/// own rule and describes what it does while hovered.
/// </summary>
internal sealed class CreativeBar
{
    private const float BarWidth = 210f;
    private const float ButtonHeight = 34f;
    private const float Gap = 6f;
    /// <summary>
    /// Buttons begin 52 below the panel's top, under the title label at -16.
    /// </summary>
    private const float Top = 52f;

    private readonly GameObject _panel;
    private readonly Text _hover;
    private readonly List<Entry> _entries = new();

    private CreativeBar(Transform root, float height)
    {
        _panel = GUIManager.Instance.CreateWoodpanel(root, new Vector2(1f, 1f), new Vector2(1f, 1f),
                                                     Vector2.zero, BarWidth, height, false);
        _panel.name = "CreativeBar";
        var panel = _panel.GetComponent<RectTransform>();
        // The pivot at the left edge with an x offset of 8 puts the panel just outside the
        // window's right edge.
        panel.pivot = new Vector2(0f, 1f);
        panel.anchoredPosition = new Vector2(8f, 0f);
        UiKit.Label(_panel.transform, Localization.instance.Localize("$vc_creative_tag"), -16f, BarWidth - 20f, 30f, 20, true, TextAnchor.MiddleCenter);
        // The hover text is placed 120 above the panel's bottom.
        _hover = UiKit.Fitted(UiKit.Label(_panel.transform, "", -(height - 120f), BarWidth - 24f, 100f, 15));
        _panel.SetActive(false);
    }

    /// <param name="windowHeight">The window's, so the panel is as long as the page it sits beside.</param>
    public static CreativeBar Attach(Transform root, float windowHeight) => new(root, windowHeight);

    /// <summary>
    /// Adds one testing button; <paramref name="shownIf"/> decides whether it shows, and hovering it
    /// names what it does.
    /// </summary>
    public Button Add(string labelToken, string hoverToken, Action onClick, Func<bool> shownIf)
    {
        // Placed at the top here; Refresh moves it into its row.
        Button button = UiKit.TopButton(_panel.transform, Localization.instance.Localize(labelToken), 0f, -Top, BarWidth - 30f,
                                        ButtonHeight, onClick);
        var events = button.gameObject.AddComponent<EventTrigger>();
        var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
        enter.callback.AddListener(_ => _hover.text = Localization.instance.Localize(hoverToken));
        var exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
        exit.callback.AddListener(_ => _hover.text = "");
        events.triggers.Add(enter);
        events.triggers.Add(exit);
        _entries.Add(new Entry { Button = button, ShownIf = shownIf });
        return button;
    }

    /// <summary>Shows or hides the panel and stacks the buttons that are shown from the top down.</summary>
    public void Refresh(bool visible)
    {
        if (_panel == null)
        {
            return;
        }
        if (_panel.activeSelf != visible)
        {
            _panel.SetActive(visible);
        }
        if (!visible)
        {
            return;
        }

        int row = 0;
        foreach (Entry entry in _entries)
        {
            bool shown;
            try
            {
                // A rule that throws hides its button instead of breaking the panel's refresh.
                shown = entry.ShownIf();
            }
            catch (System.Exception)
            {
                shown = false;
            }
            // SetActive is called only on a change, which avoids needless layout work each
            // refresh.
            if (entry.Button.gameObject.activeSelf != shown)
            {
                entry.Button.gameObject.SetActive(shown);
            }
            if (shown)
            {
                // Row n sits at -(52 + 40·n): the button's 34 plus a 6 gap, so hidden buttons
                // leave no holes.
                entry.Button.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -(Top + row * (ButtonHeight + Gap)));
                row++;
            }
        }
    }

    private sealed class Entry
    {
        public Button Button;
        public Func<bool> ShownIf;
    }
}
