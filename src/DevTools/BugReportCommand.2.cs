using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;

namespace VikingColonies.DevTools {
    /// <summary>
    /// <c>vc_bugreport</c> — writes a file with what a bug report needs (the versions of
    /// the game, the mod and its add-ons, what else is in the game, the colonies as the game
    /// has them now, and the mod's last warnings) next to the log the game writes; optionally
    /// opens the bug form (<c>vc_bugreport form</c>, or Report a problem in the Town Hall's
    /// window) with it filled in.
    /// </summary>
    internal sealed class BugReportCommand : ConsoleCommand {
        public override string Name => "vc_bugreport";
        public override string Help => "VikingColonies: 'vc_bugreport' writes BepInEx/VikingColonies-bugreport.txt to attach to a bug report (with BepInEx/LogOutput.log); 'vc_bugreport form' also opens the bug form with it filled in, as the Town Hall's Report a problem button does";
        public override bool IsCheat => false;

        public static string FilePath => Path.Combine(Paths.BepInExRootPath, "VikingColonies-bugreport.txt");

        internal sealed class Report { public string Text = ""; public string Header = ""; public string Loaded = "nothing loaded"; public string FileError; }

        /// <summary>Builds the report's text and writes it to <see cref="FilePath"/>.</summary>
        internal static Report Make() {
            Report report = new Report();
            StringBuilder text = new StringBuilder();
            // Starts as the default so that, if the colonies section throws before its out value
            // is set, the report still says "nothing loaded".
            string loaded = report.Loaded;
            // The header is kept on the report as well as in the text, so callers can use it
            // without the rest.
            Section(text, "the versions and the start-up", () => report.Header = Header());
            Section(text, "the colonies", () => "\n" + DevReport.Text(true, out loaded));
            Section(text, "the mod's last warnings and errors", () => LastWarnings());
            report.Text = text.ToString();
            // Set after all sections run, since the lambda above writes it through the out
            // parameter.
            report.Loaded = loaded;
            // A failed write is kept as a message rather than thrown, so the caller can still use
            // the text.
            try {
                File.WriteAllText(FilePath, report.Text);
            } catch (Exception e) {
                report.FileError = e.Message;
            }
            return report;
        }

        public override void Run(string[] args) {
            // With no arguments this is empty and the plain report is written; the test flag is
            // read only after "form".
            string first = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (first == "form") {
                BuildCommand.Print("vc_bugreport: " + ReportProblem.Run("the console", args.Length > 1 && args[1].ToLowerInvariant() == "test"));
                return;
            }
            Report report = Make();
            BuildCommand.Print(report.FileError == null
                ? $"vc_bugreport: written ({report.Loaded} here) to {FilePath} — attach it to your report with BepInEx/LogOutput.log (type it near the settler or building with the trouble: only what your game has loaded is in it). "
                  + "'vc_bugreport form', or Report a problem in the Town Hall's window, opens the bug form with it filled in."
                : $"vc_bugreport: couldn't write the report ({report.FileError}); attach BepInEx/LogOutput.log instead");
        }

        /// <summary>
        /// Each section is built on its own, so one failing part leaves a note in its place and the
        /// others still appear.
        /// </summary>
        private static void Section(StringBuilder text, string what, Func<string> build) {
            try {
                text.Append(build());
            } catch (Exception e) {
                text.Append("(" + what + " couldn't be read: " + e.GetType().Name + ": " + e.Message + ")\n");
                Log.Error($"vc_bugreport: {what}: {e}");
            }
        }

        private static string Header() {
            var plugins = Chainloader.PluginInfos.Values
                .Where(p => p?.Metadata != null && p.Metadata.GUID != "welvobex.vikingcolonies")
                .Select(p => $"{p.Metadata.Name} {p.Metadata.Version}")
                .OrderBy(m => m, StringComparer.OrdinalIgnoreCase);
            return BugReport.Header("1.5.1", Version.GetVersionString(), plugins, GameCheck.Missing, GameCheck.StartupFailures, Network());
        }

        private static string LastWarnings() {
            IReadOnlyList<string> lines = Log.Recent;
            StringBuilder text = new StringBuilder("\n");
            text.Append(lines.Count == 0 ? "No warnings or errors from the mod this session.\n" : "The mod's last warnings and errors:\n");
            foreach (string line in lines) {
                // Carriage returns are dropped and continuation lines indented further, so a
                // multi-line entry such as a stack trace stays under its bullet.
                text.Append("  ").Append(Scrub(line).Replace("\r", "").Replace("\n", "\n    ")).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>Replaces the BepInEx folder, the game folder and the user's home folder in a log line with short placeholders.</summary>
        private static string Scrub(string line) {
            // Home is replaced last, because the BepInEx and game folders usually lie inside it
            // and would otherwise lose their placeholders.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string text = line.Replace(Paths.BepInExRootPath, "<BepInEx>").Replace(Paths.GameRootPath, "<game>");
            return string.IsNullOrEmpty(home) ? text : text.Replace(home, "~");
        }

        /// <summary>Whether the player is at the main menu, a client, hosting others or alone, as the game itself reports it.</summary>
        private static string Network() {
            if (ZNet.instance == null) {
                return "at the main menu";
            }
            // The peers are counted before the server check, but the count is only used when
            // hosting.
            int others = ZNet.instance.GetPeers().Count;
            if (!ZNet.instance.IsServer()) {
                return "a client on a server";
            }
            return others > 0 ? $"hosting {others} other player{(others == 1 ? "" : "s")}" : "single player (or a server alone)";
        }
    }
}
