using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using VikingColonies.Config;
using VikingColonies.Core;
using TMPro;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// While a command file is allowed (see <see cref="ColonyConfig.CommandFile"/>): runs new
    /// lines from BepInEx/VikingColonies-commands.txt and writes the echo to VikingColonies-commands-out.txt,
    /// checked at most once a second.
    /// </summary>
    internal sealed class DevRunner : MonoBehaviour
    {
        private const float FileCheckSeconds = 1f;

        public static string CommandsPath =>
            Path.Combine(BepInEx.Paths.BepInExRootPath, "VikingColonies-commands.txt");

        public static string OutputPath =>
            Path.Combine(BepInEx.Paths.BepInExRootPath, "VikingColonies-commands-out.txt");

        /// <summary>A liveness line for a session loop.</summary>
        public static string HeartbeatPath =>
            Path.Combine(BepInEx.Paths.BepInExRootPath, "VikingColonies-heartbeat.txt");

        /// <summary>Seconds between automatic 'vc_report' writes; <c>0</c> is off.</summary>
        public static float ReportEvery { get; set; }

        /// <summary>What a 'vc_run' flow is doing now, so the game's own window says so; absent when no flow is running.</summary>
        public static string RunStatusPath =>
            Path.Combine(BepInEx.Paths.BepInExRootPath, "VikingColonies-run-status.txt");

        /// <summary>The game speed set on the console (<c>vc_speed 10</c>); <c>1</c> is normal.</summary>
        public static int Speed { get; private set; } = 1;

        public static string SetSpeed(int speed)
        {
            // Speed is shared by all who play a world, so it is only changed when this game is the
            // server and no peer is connected.
            bool solo = ZNet.instance != null && ZNet.instance.IsServer() &&
                        ZNet.instance.GetPeers().Count == 0;
            if (!solo)
            {
                return "vc_speed: only in a single-player world (everyone shares one game speed).";
            }
            // GameSpeed.Clamp bounds the asked speed, so the echo reports the speed that was
            // really set, not the one typed.
            Speed = GameSpeed.Clamp(speed);
            Apply(Speed);
            return $"vc_speed: the game runs {Speed}x" + (Speed == 1 ? " (normal)." : "; 'vc_speed 1' sets it back.");
        }

        // The time scale lives on Game (not Time) and is set every frame, so Time.timeScale
        // alone would be undone straight away.
        private static readonly FieldInfo s_gameTimeScale =
            AccessTools.Field(typeof(Game), "m_timeScale");

        /// <summary>
        /// Both Game's own scale and Time.timeScale are set; Time.timeScale is left alone while it
        /// is 0, so a paused game stays paused.
        /// </summary>
        private static void Apply(float speed)
        {
            if (s_gameTimeScale != null && Game.instance != null)
            {
                // A static field is read without an instance, an instance field on Game.instance.
                s_gameTimeScale.SetValue(s_gameTimeScale.IsStatic ? null : Game.instance, speed);
            }
            if (Time.timeScale > 0f) Time.timeScale = speed;
        }

        /// <summary>
        /// Seconds between heartbeat lines at normal speed; above 1x the line is written every
        /// second.
        /// </summary>
        const float HeartbeatSeconds = 5f;

        // The game's own popup window (UnifiedPopup), looked up by name. When IsVisible, its
        // instance holds the header and the body text.
        private static bool s_popupLooked;
        private static MethodInfo s_popupVisible;
        private static FieldInfo s_popupInstance, s_popupHeader, s_popupBody;

        private void Update()
        {
            Heartbeat();
            Banner();
            // In the menu or while no player is spawned, the speed goes back to 1 and any auto
            // report stops, so a new world never starts fast.
            if (Player.m_localPlayer == null)
            {
                if (Speed != 1)
                {
                    Speed = 1;
                    Apply(1f);
                }
                ReportEvery = 0f;   // one run at a time; stop an auto 'vc_report' on a new run
                return;
            }
            // Boot can refill the game's own TimeScale after it is first set (the Dev buttons).
            if (Speed != 1 && Time.timeScale > 0f && Math.Abs(Time.timeScale - Speed) > 0.01f)
            {
                Time.timeScale = Speed;
            }
            if (ReportEvery > 0f)
            {
                // Unscaled time, so a report every 60 s stays 60 real seconds at 10x.
                _reportTimer -= Time.unscaledDeltaTime;
                if (_reportTimer <= 0f)
                {
                    _reportTimer = ReportEvery;
                    try { DevReport.Write(); } catch (Exception error) { Log.Warn("vc_report auto: " + error.Message); }
                }
            }
            // The command file is read at most once a second of real time, whatever the game
            // speed.
            _fileTimer -= Time.unscaledDeltaTime;
            if (_fileTimer > 0f) return;
            _fileTimer = FileCheckSeconds;
            RunCommandFile();
        }

        /// <summary>
        /// A liveness line for a session loop (VikingColonies-heartbeat.txt): the time, the frame,
        /// the world, any popup, the world time and the time scale. It is off unless
        /// <see cref="ColonyConfig.CommandFile"/> allows the other command files, so a player's install writes no file.
        /// </summary>
        private void Heartbeat()
        {
            _heartbeatTimer -= Time.unscaledDeltaTime;
            if (_heartbeatTimer > 0f || !ColonyConfig.CommandFile.Value) return;
            // At 1x a line every 5 s; faster, every 1 s, so a session loop still sees game time
            // move often enough.
            _heartbeatTimer = Speed > 1 ? 1f : HeartbeatSeconds;
            string popup = PopupText();
            // A popup is logged once when it appears or changes, not on every heartbeat.
            if (popup != _popupTold)
            {
                if (popup.Length > 0) Log.Event("Dev: a popup is showing: " + popup);
                _popupTold = popup;
            }
            try
            {
                // Outside a world the name is "menu" and the world time -1.
                bool inWorld = Player.m_localPlayer != null && ZNet.instance != null;
                File.WriteAllText(HeartbeatPath, Core.Heartbeat.Text(DateTime.Now, Time.frameCount,
                    inWorld ? ZNet.instance.GetWorldName() : "menu", popup,
                    inWorld ? ZNet.instance.GetTimeSeconds() : -1,
                    Time.timeScale));
            }
            catch (Exception) { }
        }

        // The game's own popup window when one is up ("" otherwise): the header and the body
        // text. Looked up once.
        private static string PopupText()
        {
            try
            {
                // The lookup runs once even when it fails; after that a missing type or member
                // makes every call return "".
                if (!s_popupLooked)
                {
                    s_popupLooked = true;
                    Type type = AccessTools.TypeByName("UnifiedPopup");
                    s_popupVisible = type != null ? AccessTools.Method(type, "IsVisible") : null;
                    s_popupInstance = type != null ? AccessTools.Field(type, "instance") : null;
                    s_popupHeader = type != null ? AccessTools.Field(type, "headerText") : null;
                    s_popupBody = type != null ? AccessTools.Field(type, "bodyText") : null;
                }
                // Anything but a true from IsVisible counts as no popup.
                if (s_popupVisible == null || !(s_popupVisible.Invoke(null, null) is bool visible && visible)) return "";
                object popup = s_popupInstance?.GetValue(null);
                string header = ((s_popupHeader?.GetValue(popup)) as TMP_Text)?.text ?? "";
                string body = ((s_popupBody?.GetValue(popup)) as TMP_Text)?.text ?? "";
                // Line breaks become " / " so the popup fits on one log line; Trim removes the " -
                // " left when the header or body is empty.
                string text = (header + " - " + body).Replace("\r", "").Replace("\n", " / ").Trim(' ', '-');
                // A visible popup with no text still reads as "a popup"; text is cut to 200
                // characters.
                return text.Length == 0 ? "a popup" : (text.Length > 200 ? text.Substring(0, 200) : text);
            }
            catch (Exception) { return ""; }
        }

        private static void RunCommandFile()
        {
            // Runs only with the config switch on, a console present and cheats enabled.
            if (!ColonyConfig.CommandFile.Value || Console.instance == null || !Console.instance.IsCheatsEnabled()) return;
            if (!File.Exists(CommandsPath)) return;
            string world = Player.m_localPlayer != null && ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            CommandFileState state = CommandFile.In(world);
            // Refuse still reads and clears the file so each line gets one refusal, while Ignore
            // leaves the file untouched.
            if (state == CommandFileState.Ignore) return;   // no other world's command file, and no refusal per second
            List<string> commands;
            try
            {
                commands = CommandFile.Parse(File.ReadAllText(CommandsPath));
                // An empty file is left as it is, so nothing is rewritten every second.
                if (commands.Count == 0) return;
                // If clearing throws, no line runs; the same lines are read again on the next
                // pass.
                File.WriteAllText(CommandsPath, ""); // clear first, so a rejected line is not retried next second
            }
            catch (IOException) { return; }   // the writer has it open; next pass reads the lines, or a later save
            foreach (string cmd in commands)
            {
                var resultLines = new List<string>
                {
                    "[" + BugReport.Clock(DateTime.Now) + "] > " + cmd,
                };
                if (state == CommandFileState.Refuse)
                {
                    resultLines.Add("  refused: the command file runs only in a test world (its name must start with VCTest); this is " + world);
                }
                else if (!CommandFile.IsAllowed(cmd))
                {
                    resultLines.Add("  refused: only vc_ commands and a few harmless dev commands run from the file");
                }
                else
                {
                    // Capturing is on only around this call, so TerminalCapture collects just this
                    // command's console lines.
                    Captured.Clear();
                    Capturing = true;
                    try { Console.instance.TryRunCommand(cmd, false, false); }
                    catch (Exception error) { Captured.Add("error: " + error.Message); }
                    finally { Capturing = false; }
                    resultLines.AddRange(Captured.Select(c => "  " + c));
                }
                Log.Event("Command file: " + string.Join(" | ", resultLines));
                // The output file is appended to, never cleared here, so earlier echoes stay.
                try { File.AppendAllText(OutputPath, string.Join("\n", resultLines) + "\n"); }
                catch (IOException error) { Log.Warn("Command file output: " + error.Message); }
            }
        }

        internal static readonly List<string> Captured = new List<string>();
        internal static bool Capturing;

        private string _popupTold = "";

        /// <summary>The run banner, while a fresh vc_run status is there.</summary>
        private void Banner()
        {
            // Checked once a second of real time, like the command file.
            _bannerTimer -= Time.unscaledDeltaTime;
            if (_bannerTimer > 0f) return;
            _bannerTimer = FileCheckSeconds;
            // With the switch off, a banner that is up is taken down and the status file is not
            // read.
            if (!ColonyConfig.CommandFile.Value)
            {
                if (_bannerUp) SetBanner(null, 0);
                return;
            }
            RunStatus status = null;
            try
            {
                if (File.Exists(RunStatusPath))
                {
                    // The file is opened sharing read, write and delete, so the script writing or
                    // removing the status is not blocked.
                    using (var stream = new FileStream(RunStatusPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        status = RunStatus.Parse(reader.ReadToEnd());
                    }
                }
            }
            catch (Exception) { return; }   // next pass
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A missing, unparsable or stale status takes the banner down.
            SetBanner(status != null && status.IsFresh(now) ? status : null, now);
        }

        private void SetBanner(RunStatus status, long now)
        {
            try
            {
                if (status == null)
                {
                    if (_banner != null) _banner.enabled = false;
                    if (_bannerUp) Log.Event("Dev: the run banner is down");
                    _bannerUp = false;
                    return;
                }
                // The RunBanner component is added on first use and then only enabled or disabled.
                if (_banner == null) _banner = gameObject.AddComponent<RunBanner>();
                _banner.Show(status.Lines(now));
                _banner.enabled = true;
                // Up and down are logged only when the state changes.
                if (!_bannerUp) Log.Event("Dev: the run banner is up (" + status.Scenario + ")");
                _bannerUp = true;
            }
            catch (Exception) { }
        }

        private RunBanner _banner;
        private bool _bannerUp;
        private float _reportTimer;
        private float _fileTimer;
        private float _heartbeatTimer;
        private float _bannerTimer;
    }

    /// <summary>Collects the console output our command line runs produce (Terminal.AddString).</summary>
    [HarmonyPatch(typeof(Terminal), "AddString", typeof(string))]
    internal static class TerminalCapture
    {
        [HarmonyPostfix]
        private static void After(string text)
        {
            // Runs for every console line; only lines written while a file command runs are kept.
            if (DevRunner.Capturing) DevRunner.Captured.Add(text);
        }
    }
}
