using System.Globalization;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools {
    /// <summary>
    /// <c>vc_report</c> — writes the test-world report (every colony's buildings and
    /// settlers) to a file beside the others in BepInEx;
    /// <c>vc_report auto &lt;seconds&gt;</c> keeps rewriting it while the world runs, so the
    /// testers always have it to attach, without pressing anything mid-play.
    /// </summary>
    internal sealed class ReportCommand : ConsoleCommand {
        public override string Name => "vc_report";
        public override string Help => "VikingColonies (test worlds): 'vc_report' writes every colony's buildings and settlers to BepInEx/VikingColonies-report.txt; "
                                       + "'vc_report auto <seconds>' keeps rewriting it; 'vc_report off' stops that";
        public override bool IsCheat => true;

        public override void Run(string[] args) {
            string first = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (first == "auto") {
                // A missing or unreadable number gives 10 s; anything below 1 s, including zero or
                // negative, becomes 1 s.
                float interval = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)
                    ? Mathf.Max(1f, seconds) : 10f;
                // Zero means off; the runner reads this value to decide when to rewrite.
                DevRunner.ReportEvery = interval;
                BuildCommand.Print($"vc_report: rewritten every {interval:0} s");
            } else if (first == "off") {
                DevRunner.ReportEvery = 0f;
                BuildCommand.Print("vc_report: no longer rewritten by itself");
            }
            // The report is written once right away in every case, including after "off" or an
            // unknown word.
            BuildCommand.Print(DevReport.Write());
        }
    }
}
