/*
 * Gathers a problem report when the reporting window opens and sends it one of three ways when a
 * button is pressed. ReportWindow.Opened calls ReportProblem.Prepare, which writes the report's
 * file and keeps the report in a static field, so a later Press reuses it instead of gathering it
 * again. Press falls back to preparing a report itself if the window never did. Each press must
 * first pass a cooldown: the form and Discord share one, and the folder button has its own.
 * Refresh reads both cooldowns to grey out buttons and to clear a refusal line once its wait is
 * over. Every path returns a translated line for the window, and home-folder paths become a tilde
 * before they are logged or shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.DevTools;

namespace VikingColonies.Gui
{
    /// <summary>
    /// The three ways of reporting a problem from the Chieftain's Camp window: one that fills
    /// the GitHub bug-report form, one that copies the whole report for Discord, and one that
    /// points the game's folder at the file to read before any of it is sent.
    /// </summary>
    internal static class ReportProblem
    {
        /// <summary>
        /// The report made when the window opened, used by whichever way is pressed so it is
        /// not gathered again
        /// </summary>
        private static DevTools.BugReportCommand.Report _prepared;

        /// <summary>
        /// How quickly the report buttons can be pressed again; kept separate for the folder
        /// button, which does not look further than the file itself
        /// </summary>
        private static readonly ReportCooldown Cooldown = new ReportCooldown();
        /// <summary>
        /// Two instances rather than one, so opening the folder right after sending through the
        /// form is not refused, and the reverse.
        /// </summary>
        private static readonly ReportCooldown FolderCooldown = new ReportCooldown();

        /// <summary>
        /// Whether a report was just sent through the form or Discord, so another press is
        /// refused until the wait is over
        /// </summary>
        internal static bool Busy
        {
            // Uses real time since start, which game time scaling doesn't touch, so a paused or
            // slowed game still lets the wait run out.
            get { return Cooldown.Busy(Time.realtimeSinceStartup); }
        }

        /// <summary>
        /// Whether the folder was just looked at, so a second press is refused until it finishes
        /// </summary>
        internal static bool FolderBusy
        {
            get { return FolderCooldown.Busy(Time.realtimeSinceStartup); }
        }

        /// <summary>
        /// The report's file as the player reads it, the home folder made a tilde
        /// </summary>
        internal static string ShownPath
        {
            // Worked out again on every read from the current file path and home folder, with
            // whether the game runs on Windows passed along for BugReportPlace to use.
            get { return BugReportPlace.Shown(BugReportCommand.FilePath, Home, OnWindows); }
        }

        /// <summary>
        /// A message with the home folder made a tilde, so nothing shown carries the name the
        /// computer knows its user by
        /// </summary>
        internal static string Shown(string message)
        {
            return BugReportPlace.Scrubbed(message, Home, OnWindows);
        }

        private static string Home
        {
            // Read again on each use; this is the folder that the tilde stands for in every shown
            // path and message.
            get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
        }

        private static bool OnWindows
        {
            // Both the built player and the editor count as Windows, so runs in the editor take
            // the same Explorer path as the game.
            get { return Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor; }
        }

        /// <summary>Builds the report and writes the file, before any button is pressed; nothing of it is sent and nothing opens</summary>
        internal static BugReportCommand.Report Prepare(string openedFrom)
        {
            // Replaces whatever was kept from an earlier opening, so each opening of the window
            // writes and holds a fresh report.
            _prepared = BugReportCommand.Make();

            // FileError is null when the file was written; otherwise the error text has the home
            // folder scrubbed out before it reaches the log.
            Log.Event("Report a problem from " + openedFrom + ": the window opened, the report "
                + (_prepared.FileError == null ? "written to " + ShownPath : "not written: " + Shown(_prepared.FileError))
                + " (" + _prepared.Loaded + " here)");

            return _prepared;
        }

        /// <summary>
        /// Builds the report and opens the bug form on the computer's browser with the report put
        /// into the form's title and body, so the issue can be sent as it stands; the whole
        /// report is also copied to the clipboard in case the address's length cut it short,
        /// and the report's file is kept either way. Returns the line the window shows
        /// </summary>
        internal static string Run(string openedFrom, bool test = false)
        {
            string wait;
            // Run uses the cooldown shared by the form and Discord, so a press here also locks the
            // window's two send buttons.
            if (!TryStart(Cooldown, openedFrom, out wait)) return wait;
            // Unlike Press, this gathers a new report rather than reusing the one kept from the
            // window's opening.
            return Form(BugReportCommand.Make(), openedFrom, test);
        }

        /// <summary>
        /// Reports the problem the way the player chose, the bug form unless <paramref name="way"/> says otherwise
        /// </summary>
        internal static string Press(Way way, string openedFrom, bool test)
        {
            string wait;
            // The folder way is checked against its own cooldown and the other two against the
            // shared one; a refused press returns the wait line and does nothing else.
            if (!TryStart(way == Way.Folder ? FolderCooldown : Cooldown, openedFrom, out wait)) return wait;

            // Reuses the report from the window's opening; when none was kept, Prepare makes one
            // now and writes the file first.
            var report = _prepared ?? Prepare(openedFrom);
            switch (way)
            {
                case Way.Discord: return Discord(report, openedFrom, test);
                case Way.Folder: return Folder(openedFrom, test);
                // Way.Form and any other value land here, which is what makes the form the
                // default.
                default: return Form(report, openedFrom, test);
            }
        }

        /// <summary>Whether a press of this cooldown goes through, else the line to show instead</summary>
        private static bool TryStart(ReportCooldown guard, string openedFrom, out string wait)
        {
            // Taken once, so the check, the shown wait and the logged wait all use the same moment
            // and agree on the seconds left.
            var now = Time.realtimeSinceStartup;
            wait = null;

            if (guard.TryStart(now)) return true;

            // The seconds left fill the place in the translated wait line; wait stays null on the
            // passing path.
            wait = Words.Format("$vc_report_wait", guard.SecondsLeft(now));
            Log.Event(string.Format("Report a problem from {0}: refused, one was just made ({1} s to wait)",
                openedFrom, guard.SecondsLeft(now)));
            return false;
        }

        /// <summary>
        /// Whether this is a test press while a test world is up, so nothing is opened or copied
        /// and the result is only logged
        /// </summary>
        private static bool IsTest(bool test)
        {
            // All three must hold: a test flag in an ordinary world still opens and copies for
            // real, and a missing ZNet instance counts as not a test.
            return test && ZNet.instance != null && TestWorlds.IsTestWorld(ZNet.instance.GetWorldName());
        }

        /// <summary>Opens the bug form on the computer's browser, with the report copied as well</summary>
        private static string Form(BugReportCommand.Report report, string openedFrom, bool test)
        {
            // The address carries only the report's header and where the window was opened from;
            // the full text goes to the clipboard below.
            var address = BugForm.Address("1.9.0", Version.GetVersionString(false), report.Header, openedFrom);
            // The paste text is made from the whole report text, apart from the address, so the
            // clipboard holds all of it even when the address is cut short.
            var roll = BugForm.Paste(report.Text);

            // A test press logs the address, both lengths and the file's state, then returns the
            // same line a real press would, so a test sees the window's usual reply.
            if (IsTest(test))
            {
                Log.Event(string.Format("Report a problem (test): the form {0} ({1} characters); {2} characters to paste; ",
                    address, address.Length, roll.Length)
                    + report.Loaded + " here; the file " + (report.FileError == null ? "written" : "not written: " + Shown(report.FileError)));
                return L("$vc_report_opened");
            }

            // whether a clipboard program is installed isn't knowable from here, so the copy is
            // always made and always said
            GUIUtility.systemCopyBuffer = roll;
            // The copy is made before the browser is asked to open, so the text is already on the
            // clipboard when the form appears.
            Application.OpenURL(address);

            Log.Event(string.Format("Report a problem from {0}: the bug form opened, {1} characters copied ({2} here)",
                openedFrom, roll.Length, report.Loaded)
                + (report.FileError == null ? "" : "; the file couldn't be written: " + Shown(report.FileError)));
            return L("$vc_report_opened");
        }

        /// <summary>Opens the computer's browser at the Discord invite, the whole report copied like the bug form's</summary>
        private static string Discord(BugReportCommand.Report report, string openedFrom, bool test)
        {
            // Same paste text as the form's, but no address is built from the report, so the
            // clipboard is the only way the report travels here.
            var roll = BugForm.Paste(report.Text);

            if (IsTest(test))
            {
                Log.Event(string.Format("Report a problem (test): Discord would open {0}; {1} characters to paste",
                    "https://chat.example/colonies", roll.Length));
                return L("$vc_report_discord_opened");
            }

            GUIUtility.systemCopyBuffer = roll;
            Application.OpenURL("https://chat.example/colonies");

            Log.Event(string.Format("Report a problem from {0}: Discord opened, {1} characters copied",
                openedFrom, roll.Length));
            return L("$vc_report_discord_opened");
        }

        /// <summary>
        /// Points File Explorer at the report's file, or opens the folder holding it where
        /// Explorer isn't on the computer; nothing is sent from here
        /// </summary>
        private static string Folder(string openedFrom, bool test)
        {
            // Checked now rather than taken from the kept report, so a file deleted since the
            // window opened is seen as missing.
            var path = BugReportCommand.FilePath;
            // Whether the file is there decides both the Explorer arguments and which reply line
            // is shown.
            var writtenDown = File.Exists(path);

            if (IsTest(test))
            {
                // The test log shows paths with the tilde; the real calls below get the full path.
                Log.Event("Report a problem (test): " + (OnWindows
                    ? "File Explorer would open " + BugReportPlace.ExplorerArguments(BugReportPlace.Shown(path, Home, true), writtenDown)
                    : "the folder would open " + BugReportPlace.FolderAddress(BugReportPlace.Shown(path, Home, false))));
                return L(writtenDown ? "$vc_report_folder_opened" : "$vc_report_folder_no_file");
            }

            // Stays false off Windows and when Explorer fails to start, and both cases fall back
            // to opening the folder's address.
            var pointed = false;
            if (OnWindows)
            {
                try
                {
                    // The returned process handle is disposed at once; nothing here waits on
                    // Explorer.
                    using (Process.Start("explorer.exe", BugReportPlace.ExplorerArguments(path, writtenDown))) { }
                    pointed = true;
                }
                catch (Exception ex)
                {
                    Log.Warn("Report a problem: File Explorer didn't start (" + ex.Message
                        + "); opening the folder's address instead");
                }
            }
            // Reached off Windows or after Explorer threw; the folder's address is handed to
            // Application.OpenURL.
            if (!pointed) Application.OpenURL(BugReportPlace.FolderAddress(path));

            Log.Event("Report a problem from " + openedFrom + ": the folder opened"
                + (writtenDown ? ", the file selected" : ", the file isn't there"));
            // The folder opens either way, but the reply says whether the file was there.
            return L(writtenDown ? "$vc_report_folder_opened" : "$vc_report_folder_no_file");
        }

        /// <summary>
        /// Every reply and label goes through the game's localization as a $vc_ token.
        /// </summary>
        private static string L(string token) { return Localization.instance.Localize(token); }

        /// <summary>The three ways of reporting a problem, in front on the window</summary>
        internal enum Way { Form, Discord, Folder }
    }

    /// <summary>
    /// The small page of the window's reporting a problem: a line asking for the report to be
    /// checked first, the place the report's file is with the folder button beside it, the
    /// GitHub and Discord buttons, and a reply line under all.
    /// The window's height is all asked of <see cref="SmallWindowLayout.Report"/>.
    /// </summary>
    internal sealed class ReportWindow : WindowBase
    {
        /// <summary>
        /// Passed to every Prepare and Press, so the log lines name this window as where the report
        /// came from.
        /// </summary>
        private const string OpenedFrom = "the Chieftain's Camp window";

        /// <summary>The characters a path line takes before breaking</summary>
        private const int PathLine = 60;

        /// <summary>
        /// Set in Build and read by Opened, Refresh and Press, so Build must run before any of
        /// those.
        /// </summary>
        private Button _github;
        private Button _discord;
        private Button _folder;
        private Text _file;
        private Text _reply;

        /// <summary>Which way was refused on the last press, so showing it is dropped once it unlocks</summary>
        private Nullable<ReportProblem.Way> _refused;

        protected override string Title { get { return "$vc_report_problem"; } }

        /// <summary>Wide enough for the file's line</summary>
        protected override float Width { get { return 600f; } }

        /// <summary>
        /// Asked anew on each read; Build and Height both take their boxes from the same layout for
        /// this width.
        /// </summary>
        private ReportBoxes At { get { return SmallWindowLayout.Report(Width); } }
        protected override float Height { get { return At.Height; } }

        /// <summary>Opens this window on the chieftain, if there is one to open it for</summary>
        public void Show()
        {
            var player = Player.m_localPlayer;
            // Without a local player the call does nothing and the window stays closed.
            if (player == null) return;
            OpenOn(player);
        }

        protected override void Build(Transform root)
        {
            // The layout is read once so every piece of this build is placed from the same result.
            var at = At;
            var boxes = new List<GameObject>();

            UiKit.Lines(root, at.Subtitle, 15, 11, TextAnchor.MiddleCenter).text =
                UiKit.Colored("#cbb791", L("$vc_report_hint"));

            UiKit.Box(root, at.Report, L("$vc_report_box"), boxes);
            _file = UiKit.Lines(root, at.ReportBody, 15, 11, TextAnchor.UpperLeft);
            // Button presses always pass false for test; only a direct call to Press with true
            // takes the logged test path.
            _folder = UiKit.BoxButton(root, L("$vc_report_folder"), at.Folder, () => Press(ReportProblem.Way.Folder, false));

            UiKit.Box(root, at.Send, L("$vc_report_send_box"), boxes);
            UiKit.Lines(root, at.SendBody, 15, 11, TextAnchor.UpperLeft).text =
                UiKit.Colored("#cbb791", L("$vc_report_send_line"));
            _github = UiKit.BoxButton(root, L("$vc_report_github"), at.GitHub, () => Press(ReportProblem.Way.Form, false));
            _discord = UiKit.BoxButton(root, L("$vc_report_discord"), at.Discord, () => Press(ReportProblem.Way.Discord, false));

            // Left empty here; Opened clears it and Press fills it.
            _reply = UiKit.Lines(root, at.Reply, 15, 11, TextAnchor.UpperCenter);
        }

        /// <summary>The line showing beside the ways, for whatever a test sees of it; never read in the game</summary>
        internal string ReplyForTest
        {
            // Empty rather than null before Build has made the text.
            get { return _reply == null ? "" : _reply.text; }
        }

        protected override void Opened()
        {
            // writes the report's file here, so the file is on the computer whether or not any
            // button is ever pressed
            _reply.text = "";
            // Clearing the refused way along with the reply keeps Refresh from acting on a refusal
            // from an earlier opening.
            _refused = null;
            // Prepare both writes the file and keeps the report that later presses reuse, so every
            // opening starts from a fresh report.
            var failed = ReportProblem.Prepare(OpenedFrom).FileError;
            // A written file shows its tilde path broken at PathLine characters a line; a failure
            // shows the scrubbed error in orange instead.
            _file.text = L("$vc_report_text") + "\n" + (failed == null
                ? Words.Format("$vc_report_file", BugReportPlace.Wrapped(ReportProblem.ShownPath, PathLine))
                : UiKit.Colored("orange", Words.Format("$vc_report_file_failed", ReportProblem.Shown(failed))));
        }

        /// <summary>Each way locked while one is underway, the folder's own guard kept on its side; the answer to a refused press dropped once it unlocks</summary>
        protected override void Refresh()
        {
            // Read once so the form and Discord buttons always agree.
            var busy = ReportProblem.Busy;
            _github.interactable = !busy;
            _discord.interactable = !busy;
            _folder.interactable = !ReportProblem.FolderBusy;

            // Only a refusal line is cleared when its cooldown ends; a line from a press that went
            // through stays until the window opens again.
            if (_refused.HasValue && !Waits(_refused.Value))
            {
                _reply.text = "";
                _refused = null;
            }
        }

        private static bool Waits(ReportProblem.Way way) { return way == ReportProblem.Way.Folder ? ReportProblem.FolderBusy : ReportProblem.Busy; }

        /// <summary>Reports the problem the given way and shows its answer beside the buttons</summary>
        internal void Press(ReportProblem.Way way, bool test)
        {
            // Read before pressing: if this way was already waiting, the press is a refusal, and
            // its line must be dropped once the wait ends.
            var wasUnderway = Waits(way);
            var line = ReportProblem.Press(way, OpenedFrom, test);
            // Runs before _refused is set, so it can't clear the line about to be shown; it also
            // greys out the just-pressed buttons at once.
            Refresh();
            // A press that went through clears any earlier refusal, so Refresh leaves its line in
            // place.
            _refused = wasUnderway ? way : null;
            _reply.text = line;
        }
    }
}
