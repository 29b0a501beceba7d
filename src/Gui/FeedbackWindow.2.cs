/*
 * A window that answers the feedback ask by opening either the Discord or the GitHub page. Both
 * buttons go through Press, which is held back by a cooldown shared by every instance. A press
 * that opens a page records the ask as answered through FeedbackAsker.Answered and closes the
 * window. Show marks whether the window came from the ask, which changes the close button's label.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Gui;

/// <summary>The answer window: Discord or GitHub, one step away either way.</summary>
internal sealed class FeedbackWindow : WindowBase
{
    /// <summary>
    /// Static, so the wait between opened pages spans every window instance; it is timed with
    /// realtimeSinceStartup, which doesn't follow the game's time scale.
    /// </summary>
    private static readonly ReportCooldown Cooldown = new();

    private Button _discord;
    private Button _github;
    private Text _hint;
    private bool _asking;

    protected override string Title => "$vc_feedback_title";
    protected override float Width => 560f;
    protected override float Height => 300f;

    internal static bool Busy => Cooldown.Busy(Time.realtimeSinceStartup);

    internal bool Asking => IsOpen && _asking;

    public void Show(bool asking)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        // Set before OpenOn so that Opened can pick the close label for this opening.
        _asking = asking;
        OpenOn(player);
    }

    protected override void Build(Transform root)
    {
        UiKit.Label(root, L("$vc_feedback_text"), -64f, Width - 80f, 84f, 18,
                    alignment: TextAnchor.UpperCenter);
        _discord = UiKit.Button(root, L("$vc_feedback_discord"), -128f, 125f, 230f, 40f, () => Press(discord: true));
        _github = UiKit.Button(root, L("$vc_feedback_github"), 128f, 125f, 230f, 40f, () => Press(discord: false));
        _hint = UiKit.Fitted(UiKit.Label(root, "", -(Height - 85f), Width - 60f, 30f, 15, false, TextAnchor.MiddleCenter));
    }

    protected override void Opened()
    {
        CloseLabel(_asking ? "$vc_feedback_not_now" : "$vc_close");
        _hint.text = L("$vc_feedback_hint");
    }

    protected override void Refresh()
    {
        // Both buttons stay disabled while the cooldown is busy, so a second page can't be opened
        // too soon.
        bool busy = Busy;
        _discord.interactable = !busy;
        _github.interactable = !busy;
    }

    /// <summary>
    /// Opens Discord or GitHub unless a page was opened a moment ago; once one opens, the ask is recorded
    /// as answered and the window closes.
    /// </summary>
    internal void Press(bool discord, bool test = false)
    {
        double now = Time.realtimeSinceStartup;
        string note;
        if (!Cooldown.TryStart(now))
        {
            note = string.Format(L("$vc_feedback_wait"), Cooldown.SecondsLeft(now));
            Log.Event($"Feedback: {(discord ? "Discord" : "GitHub")} refused, a page was just opened " +
                      $"({Cooldown.SecondsLeft(now)} s to wait)");
        }
        else
        {
            // The GitHub link is built from the mod's version and the game's version string.
            string url = discord ? "https://discord.gg/example" : FeedbackLinks.GitHub("1.5.1", Version.GetVersionString(false));
            note = L(discord ? "$vc_feedback_discord_opened" : "$vc_feedback_github_opened");
            // A test press in a test world only logs the page it would open, but it still counts
            // as answered and closes the window.
            if (test && ZNet.instance != null && TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                Log.Event($"Feedback (test): {(discord ? "Discord" : "GitHub")} would open {url}");
            }
            else
            {
                Application.OpenURL(url);
                Log.Event($"Feedback: {(discord ? "Discord" : "GitHub")} opened{(_asking ? " from the ask" : "")}");
            }
            FeedbackAsker.Answered();
            Close();
        }
        // The note appears in the centre of the screen either way, whether the page opened or the
        // press was refused.
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, note);
        }
    }
}
