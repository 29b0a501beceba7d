/*
 * Gathers a bug report from a running game and writes it to a text file under the BepInEx root, or
 * hands off to the bug form. Make builds three sections in a fixed order: the header, the
 * colonies, and recent warnings. Each section goes through Section, which turns an exception into
 * a line of the report, so one failing section does not lose the others. A Report object carries
 * the text, header, loaded summary and any write error back to Run. Run then prints either where
 * the file went or why it couldn't be written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_bugreport: everything a bug report wants from a running game — the versions, the other mods, whether
    /// this is a server or a client and who's there, the colonies, and the mod's own last warnings and errors —
    /// written to BepInEx as VikingColonies-bugreport.txt, to attach with BepInEx/LogOutput.log.
    /// 'vc_bugreport form' opens the bug form with it filled in, as the Town Hall's Report a problem button does.
    /// </summary>
    internal sealed class BugReportCommand : ConsoleCommand
    {
        public override string Name => "vc_bugreport";
        public override string Help => "VikingColonies: 'vc_bugreport' writes BepInEx/VikingColonies-bugreport.txt to attach to a bug report (with BepInEx/LogOutput.log); 'vc_bugreport form' also opens the bug form with it filled in, as the Town Hall's Report a problem button does";
        public override bool IsCheat => false;

        /// <summary>The written report, under BepInEx's folder.</summary>
        public static string FilePath => Path.Combine(Paths.BepInExRootPath, "VikingColonies-bugreport.txt");

        /// <summary>What it found, with the same text written to the file.</summary>
        internal static Report Make()
        {
            var report = new Report();
            var text = new StringBuilder();
            // Starts from the Report's default, so if the colony section throws before its out
            // value is set, that default is kept.
            var loaded = report.Loaded;
            // The lambda stores the header on the report and also returns it as the section's
            // text.
            Section(text, "the versions and the start-up", () => report.Header = Header());
            Section(text, "the colonies", () => "\n" + DevReport.Text(true, out loaded));
            Section(text, "the mod's last warnings and errors", LastWarnings);
            report.Text = text.ToString();
            report.Loaded = loaded;
            // A failed write does not throw; its message goes into FileError and the text is still
            // returned.
            try { File.WriteAllText(FilePath, report.Text); }
            catch (Exception e) { report.FileError = e.Message; }
            return report;
        }

        public override void Run(string[] args)
        {
            // 'form' opens the bug form, filled in, instead of only writing the file.
            if ((args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "") == "form")
            { BuildCommand.Print("vc_bugreport: " + ReportProblem.Run("the console", args.Length > 1 && args[1].ToLowerInvariant() == "test")); return; }
            Report r = Make();
            BuildCommand.Print(r.FileError == null
                ? "vc_bugreport: written (" + r.Loaded + " here) to " + FilePath
                    + ". Attach it to your report with BepInEx/LogOutput.log (type it near the settler or building with the trouble: only what your game has loaded is in it). 'vc_bugreport form', or Report a problem in the Town Hall's window, opens the bug form with it filled in."
                : "vc_bugreport: couldn't write the report (" + ReportProblem.Shown(r.FileError) + "); attach BepInEx/LogOutput.log instead");
        }

        // A section that can't be read is said, not left out.
        private static void Section(StringBuilder text, string what, Func<string> build)
        {
            try
            { text.Append(build()); }
            catch (Exception e)
            { text.Append("(" + what + " couldn't be read: " + e.GetType().Name + ": " + e.Message + ")\n"); Log.Error("vc_bugreport: " + what + ": " + e); }
        }

        // The versions of the game and the mod, the other mods loaded this run with their versions, sorted,
        // what the start-up check found missing or failing, and whether this is a server or a client.
        private static string Header() => BugReport.Header("1.9.0", Version.GetVersionString(false),
            System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Chainloader.PluginInfos.Values, p => p?.Metadata != null && p.Metadata.GUID != "welvobex.vikingcolonies"), p => p.Metadata.Name + " " + p.Metadata.Version), m => m, StringComparer.OrdinalIgnoreCase),
            GameCheck.Missing, GameCheck.StartupFailures, Network());

        // The mod's own warnings and errors this session, with private paths scrubbed.
        private static string LastWarnings()
        {
            IReadOnlyList<string> remarks = Log.Recent;
            var text = new StringBuilder("\n");
            text.Append(remarks.Count == 0
                ? "No warnings or errors from the mod this session.\n"
                : "The mod's last warnings and errors:\n");
            foreach (string r in remarks)
                text.Append("  ").Append(Scrub(r).Replace("\r", "").Replace("\n", "\n    ")).Append('\n');
            return text.ToString();
        }

        // Paths made private before they're shared: the BepInEx, game and user profile folders.
        private static string Scrub(string line) => ReportPaths.Scrub(line,
            Paths.BepInExRootPath, Paths.GameRootPath, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        private static string Network()
        {
            ZNet z = ZNet.instance;
            if (z == null) return "at the main menu";
            // Peers are counted before the server test, but on a client the count is never used.
            int peers = z.GetPeers().Count;
            if (!z.IsServer()) return "a client on a server";
            // For example, one peer gives "hosting 1 other player" and three give "hosting 3 other
            // players".
            return peers == 0 ? "single player (or a server alone)" : "hosting " + peers + " other player" + (peers == 1 ? "" : "s");
        }

        internal sealed class Report
        {
            /// <summary>
            /// FileError stays null when the file was written, which is what Run checks.
            /// </summary>
            public string Text = "", Header = "", Loaded = "nothing loaded", FileError;
        }
    }
}
