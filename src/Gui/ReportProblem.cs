using UnityEngine;
using VikingColonies.Core;
using VikingColonies.DevTools;

namespace VikingColonies.Gui
{
    /// <summary>
    /// "Report a problem…": one button wherever one opens. It opens a bug form
    /// in the browser, prefilled with the version, the report's header and
    /// where it was opened, and copies the rest of the report to the
    /// clipboard for the player to paste. At most one report per cooldown.
    /// </summary>
    internal static class ReportProblem
    {
        /// <summary>
        /// Static, so the cooldown is shared by every place the button appears, not kept per
        /// window.
        /// </summary>
        private static readonly ReportCooldown Cooldown = new ReportCooldown();

        /// <summary>True while a report is being kept out quietly.</summary>
        internal static bool Busy => Cooldown.Busy(Time.realtimeSinceStartup);

        /// <summary>
        /// Makes the report, opens the form, says what to do with it. Within
        /// the cooldown it only says how long to wait.
        /// </summary>
        internal static string Run(string openedFrom, bool test = false)
        {
            double now = Time.realtimeSinceStartup;
            // A refused attempt is logged too, so a player pressing repeatedly leaves a trace of
            // each press.
            if (!Cooldown.TryStart(now))
            {
                string left = string.Format(Localization.instance.Localize("$vc_report_wait"), Cooldown.SecondsLeft(now));
                Log.Event($"Report a problem from {openedFrom}: refused, one was just made ({Cooldown.SecondsLeft(now)} s to wait)");
                return left;
            }

            BugReportCommand.Report report = BugReportCommand.Make();
            string address = BugForm.Address("1.5.1",
                                             Version.GetVersionString(false), report.Header, openedFrom);
            string pasted = BugForm.Paste(report.Text);
            // A test run on a test world makes the report and the address but neither copies nor
            // opens the browser, so automated checks leave the clipboard and desktop alone.
            if (test && ZNet.instance != null && TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                Log.Event($"Report a problem (test): the form {address} ({address.Length} characters); "
                          + $"{pasted.Length} characters to paste; " + report.Loaded + " here; the file "
                          + (report.FileError == null ? "written" : "not written: " + report.FileError));
                return Localization.instance.Localize("$vc_report_opened");
            }

            // The text is copied before the form opens, so it is ready to paste once the browser
            // shows the form.
            GUIUtility.systemCopyBuffer = pasted;
            Application.OpenURL(address);
            // A report file that could not be written does not stop the form; the error only goes
            // to the log.
            Log.Event($"Report a problem from {openedFrom}: the bug form opened, {pasted.Length} characters copied ({report.Loaded} here)"
                      + (report.FileError == null ? "" : "; the file couldn't be written: " + report.FileError));
            return Localization.instance.Localize("$vc_report_opened");
        }
    }
}
