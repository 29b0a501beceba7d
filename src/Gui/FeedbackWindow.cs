/*
 * A window offering two feedback links, Discord and GitHub, and opening the chosen one in the
 * browser; static methods open the Guide and Discord-line pages too. All these paths share one
 * static cooldown, so a second page can't open until it runs out, and a refused request tells the
 * player how many seconds are left. A pressed link reports the answer to FeedbackAsker and closes
 * the window. A test press in a test world logs the link instead of opening it, though it still
 * uses up the cooldown.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Gui;

internal sealed class FeedbackWindow : WindowBase
{
    /// <summary>
    /// Static, so the buttons and the static Open methods all wait on the same cooldown.
    /// </summary>
    private static readonly ReportCooldown Cooldown = new();

    protected override string Title => "$vc_feedback_title";
    protected override float Width => 560f;
    /// <summary>
    /// Recomputed from Width on each read; the height comes from the same layout.
    /// </summary>
    private FeedbackBoxes At => SmallWindowLayout.Feedback(Width);
    protected override float Height => At.Height;

    private Button _discord;
    private Button _github;
    private bool _asking;

    /// <summary>
    /// Uses real time since startup, so a paused or slowed game doesn't stretch the wait.
    /// </summary>
    internal static bool Busy => Cooldown.Busy(Time.realtimeSinceStartup);
    /// <summary>
    /// False once closed, whatever the last Show set.
    /// </summary>
    internal bool Asking => IsOpen && _asking;

    public void Show(bool asking)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // Set before OpenOn, so everything that runs while opening sees this call's value.
        _asking = asking;
        OpenOn(player);
    }

    protected override void Build(Transform root)
    {
        FeedbackBoxes at = At;
        var fills = new System.Collections.Generic.List<GameObject>();
        UiKit.Lines(root, at.Subtitle, 15, 11, TextAnchor.MiddleCenter).text =
            UiKit.Colored("#cbb791", L("$vc_feedback_hint"));
        UiKit.Box(root, at.Tell, L("$vc_feedback_box"), fills);
        UiKit.Lines(root, at.TellBody, 17, 12, TextAnchor.UpperLeft).text =
            L("$vc_feedback_text");

        // The buttons always pass test: false, so they open the real page even in a test world.
        _discord = UiKit.BoxButton(root, L("$vc_feedback_discord"), at.Discord, () => Press(discord: true, test: false));
        _github = UiKit.BoxButton(root, L("$vc_feedback_github"), at.GitHub, () => Press(discord: false, test: false));
    }

    protected override void Opened()
    {
        // Opened by the ask, closing reads as not now; opened otherwise, as a plain close.
        CloseLabel(_asking ? "$vc_feedback_not_now" : "$vc_close");
    }

    protected override void Refresh()
    {
        // Both buttons are greyed while the cooldown runs, and enabled again on a later refresh.
        bool busy = Busy;
        _discord.interactable = !busy;
        _github.interactable = !busy;
    }

    /// <summary>
    ///     Opens the camp's Guide page, unless a page was just opened; a test in a test world only
    ///     logs it.
    /// </summary>
    internal static void OpenGuide(bool test)
    {
        double now = Time.realtimeSinceStartup;
        // TryStart starts the cooldown only when it is free; a refusal opens nothing and leaves
        // the cooldown running.
        if (!Cooldown.TryStart(now))
        {
            Log.Event($"Feedback: the camp's Guide refused, a page was just opened ({Cooldown.SecondsLeft(now)} s to wait)");
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Words.Format("$vc_feedback_wait", Cooldown.SecondsLeft(now)));
            return;
        }
        // The cooldown has already started here, so a logged test press still blocks the next
        // page.
        if (test && ZNet.instance != null && TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
        {
            Log.Event("Feedback (test): the camp's Guide would open " + FeedbackLinks.Guide);
            return;
        }
        Application.OpenURL(FeedbackLinks.Guide);
        Log.Event("Feedback: the camp's Guide opened");
    }

    /// <summary>Opens the camp's Discord line, the same way.</summary>
    internal static void OpenDiscordLine(bool test)
    {
        double now = Time.realtimeSinceStartup;
        if (!Cooldown.TryStart(now))
        {
            Log.Event($"Feedback: the camp's Discord line refused, a page was just opened ({Cooldown.SecondsLeft(now)} s to wait)");
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Words.Format("$vc_feedback_wait", Cooldown.SecondsLeft(now)), 0, null);
            return;
        }
        // The same test-world check as the Guide: only a test call in a test world skips the
        // browser.
        if (test && ZNet.instance != null && TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
        {
            Log.Event($"Feedback (test): the camp's Discord line would open {FeedbackLinks.Discord}");
            return;
        }
        Application.OpenURL(FeedbackLinks.Discord);
        Log.Event("Feedback: the camp's Discord line opened");
    }

    internal void Press(bool discord, bool test)
    {
        double now = Time.realtimeSinceStartup;
        string reply;
        // A refused press leaves the window open and records no answer.
        if (!Cooldown.TryStart(now))
        {
            reply = Words.Format("$vc_feedback_wait", Cooldown.SecondsLeft(now));
            Log.Event($"Feedback: {(discord ? "Discord" : "GitHub")} refused, a page was just opened ({Cooldown.SecondsLeft(now)} s to wait)");
        }
        else
        {
            // GitHub's link carries the mod's version and the game's version string.
            string link = discord ? FeedbackLinks.Discord : FeedbackLinks.GitHub(Plugin.PluginVersion, Version.GetVersionString());
            reply = L(discord ? "$vc_feedback_discord_opened" : "$vc_feedback_github_opened");
            if (test && ZNet.instance != null && TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
                Log.Event($"Feedback (test): {(discord ? "Discord" : "GitHub")} would open {link}");
            else
            {
                Application.OpenURL(link);
                Log.Event($"Feedback: {(discord ? "Discord" : "GitHub")} opened" + (_asking ? " from the ask" : ""));
            }
            // Called in the logged test case too, so a test press counts as answered.
            FeedbackAsker.Answered();
            Close();
        }
        // The reply, opened or wait, shows in the middle of the screen either way.
        if (Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, reply, 0, null);
    }
}
