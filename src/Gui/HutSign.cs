/*
 * Keeps one shared instance of each dialog window and sends text replies to whichever window
 * should show them. When a window's panel is first built, a WindowDriver is added to it, so
 * Unity's per-frame Update drives that window's Tick and the panel's OnDestroy reports back to the
 * window. HutSignPart only groups the objects that make up one small sign.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Core;

namespace VikingColonies.Gui;

// One of a sign's small signs: its box, its fade, its icon and the mark on it.
internal sealed class HutSignPart
{
    public GameObject Root;
    public RectTransform Rect;
    public CanvasGroup Fade;
    public Image Icon;
    public Text Mark;
}

// Ticks the window it was given, for as long as its panel exists.
internal sealed class WindowDriver : MonoBehaviour
{
    public WindowBase Window;

    /// <summary>
    /// Unity calls Update only while the panel's GameObject is active, so a hidden window is not
    /// ticked.
    /// </summary>
    private void Update() => Window?.Tick(Time.deltaTime);

    private void OnDestroy() => Window?.OnPanelDestroyed();
}

internal static class Windows
{
    public static readonly HutWindow Hut = new();
    public static readonly TownHallWindow TownHall = new();
    public static readonly TreesWindow Trees = new();
    public static readonly PickWindow Pick = new();
    public static readonly GrowWindow Grow = new();
    public static readonly FieldWindow Field = new();
    public static readonly FieldCropWindow FieldCrop = new();
    public static readonly GuardPostWindow GuardPost = new();
    public static readonly AreaWindow Area = new();
    public static readonly StockAddWindow StockAdd = new();
    public static readonly FeedbackWindow Feedback = new();
    public static readonly ReportWindow Report = new();

    /// <summary>
    /// A window missing from this array is never seen by AnyOpen or ForgetBuilt.
    /// </summary>
    public static readonly WindowBase[] All =
        [Hut, TownHall, Trees, Pick, Grow, Field, FieldCrop, GuardPost, Area, StockAdd, Feedback, Report];

    // Replies go to whatever's open, or to the player's message area otherwise.
    public static void Reply(string text)
    {
        // Replies.Place decides from which of the two windows is open. In the default case with no
        // local player, the text is shown nowhere.
        switch (Core.Replies.Place(Hut.IsOpen, TownHall.IsOpen))
        {
            case ReplyPlace.HutWindow:
                Hut.ShowMessage(text);
                break;
            case ReplyPlace.HallWindow:
                TownHall.ShowMessage(text);
                break;
            default:
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
                break;
        }
    }

    public static void StockReply(string text)
    {
        // Only the town hall has its own stock message line. A hut window, or no window, goes
        // through Reply as usual.
        if (Core.Replies.Place(Hut.IsOpen, TownHall.IsOpen) == ReplyPlace.HallWindow)
            TownHall.ShowStockMessage(text);
        else
            Reply(text);
    }

    public static bool AnyOpen() => Array.Exists(All, w => w.IsOpen);

    public static void ForgetBuilt()
    {
        // Forget closes each window and destroys its panel, so the next open builds the panel
        // afresh.
        foreach (WindowBase window in All) window.Forget();
    }
}
