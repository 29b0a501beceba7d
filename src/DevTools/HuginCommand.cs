/*
 * Turns on the raven hints and Hugin tips for the local player as for a new character, then runs a
 * coroutine that takes every line Hugin lands with. Everything is put back on 'off', logout or
 * quit. HuginCommand only passes 'on', 'off' and 'morning' to HuginReader and prints its answer.
 * Start saves both settings, the player's heard lines and id before clearing them, and Stop
 * restores from that copy; s_running being set marks that a copy is held. Private members of
 * Player and Raven are reached through Harmony's AccessTools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Config;

namespace VikingColonies.DevTools
{
    internal sealed class HuginCommand : ConsoleCommand
    {
        public override string Name => "vc_hugin";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_hugin on|off': the raven hints and Hugin's tips on, as for a new " +
            "character, and every line Hugin brings heard a few seconds after Hugin lands; 'off' puts the settings " +
            "and what this character had heard back; 'morning': the next morning, the clock running (not held as " +
            "'tod' holds it)";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name))
                return;
            // Anything but the three verbs, including no verb, prints the usage line.
            var verb = args.Length > 0 ? args[0] : "";
            Construction.BuildCommand.Print(
                verb == "on" ? HuginReader.Start() : verb == "off" ? HuginReader.Stop() :
                verb == "morning" ? HuginReader.Morning() : "vc_hugin on|off|morning");
        }
    }

    /// <summary>
    /// On, the raven hints and Hugin's tips are turned on as for a new character, this character's heard lines are
    /// forgotten, and every line Hugin brings is heard a few seconds after he lands near the player; off puts the
    /// settings and this character's heard lines back the way they were.
    /// </summary>
    internal static class HuginReader
    {
        /// <summary>
        /// Resolved once when the class is first used; the heard set is the player's live set, so
        /// clearing it changes the character itself.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> s_heard = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_shownTutorials");
        private static readonly AccessTools.FieldRef<Raven, Raven.RavenText> s_current = AccessTools.FieldRefAccess<Raven, Raven.RavenText>("m_currentText");
        private static readonly AccessTools.FieldRef<Raven, bool> s_hasTalked = AccessTools.FieldRefAccess<Raven, bool>("m_hasTalked");
        private static readonly MethodInfo s_isSpawned = AccessTools.Method(typeof(Raven), "IsSpawned");
        private static readonly MethodInfo s_isAway = AccessTools.Method(typeof(Raven), "IsAway");
        private static readonly MethodInfo s_isFlying = AccessTools.Method(typeof(Raven), "IsFlying");
        private static readonly AccessTools.FieldRef<Raven, GameObject> s_ground = AccessTools.FieldRefAccess<Raven, GameObject>("m_groundObject");

        /// <summary>
        /// A line is taken only once Hugin has held it landed for 4 seconds and the player is
        /// within 20 m.
        /// </summary>
        private const float ReadAfterSeconds = 4f;
        private const float NearMetres = 20f;

        private static Coroutine s_running;
        private static bool s_hintsWas, s_tipsWas;
        private static List<string> s_heardWas;
        /// <summary>
        /// Stop restores heard lines only onto a player with this id, so a different character in
        /// the meantime keeps its own.
        /// </summary>
        private static long s_playerId;
        private static int s_read;

        public static string Start()
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return "vc_hugin: no player";
            // A second Start would overwrite the saved copy with the already cleared state, so it
            // is refused.
            if (s_running != null)
                return "vc_hugin: already on";

            var heard = s_heard(player);
            s_hintsWas = Raven.m_tutorialsEnabled;
            s_tipsWas = ColonyConfig.HuginTips.Value;
            // Copied into a list before the live set is cleared below, otherwise the lines would
            // be lost.
            s_heardWas = heard.ToList();
            s_playerId = player.GetPlayerID();

            Gui.HuginTips.ForgetLandings();
            heard.Clear();
            Gui.HuginTips.Unqueue(null);
            Raven.m_tutorialsEnabled = true;
            ColonyConfig.HuginTips.Value = true;
            s_read = 0;
            // s_read counts lines taken in this run and is reported by Stop.
            s_running = Plugin.Instance.StartCoroutine(Loop());

            var answer = $"vc_hugin: on (raven hints were {(s_hintsWas ? "on" : "off")}, tips {(s_tipsWas ? "on" : "off")}; {s_heardWas.Count} lines heard before, forgotten for now)";
            Log.Event(answer);
            return answer;
        }

        public static string Stop()
        {
            if (s_running == null)
                return "vc_hugin: not on";
            // The coroutine reference is cleared even when the plugin is gone, so Start can run
            // again.
            if (Plugin.Instance != null)
                Plugin.Instance.StopCoroutine(s_running);
            s_running = null;

            // Counted before the queue is cleared below, so the answer says how many were still
            // waiting.
            var undone = Gui.HuginTips.Waiting();
            var player = Player.m_localPlayer;
            if (player != null && player.GetPlayerID() == s_playerId)
            {
                var heard = s_heard(player);
                heard.Clear();
                foreach (var k in s_heardWas) heard.Add(k);
            }
            Gui.HuginTips.Unqueue(null);
            Raven.m_tutorialsEnabled = s_hintsWas;
            ColonyConfig.HuginTips.Value = s_tipsWas;

            var answer = $"vc_hugin: off ({s_read} lines heard, {undone} still waiting; the settings and what was heard put back)";
            Log.Event(answer);
            return answer;
        }

        public static string Morning()
        {
            if (EnvMan.instance == null || ZNet.instance == null)
                return "vc_hugin: no world";
            double day = EnvMan.instance.m_dayLengthSec;
            double t = ZNet.instance.GetTimeSeconds();
            // The next dawn, not today's: a command run at 05:12 asks for tomorrow, and running it at dusk for the next morning.
            double dawn = Math.Floor(t / day) * day + 0.25 * day;
            // Dawn is a quarter into each day: with an 1800 s day and t = 4000, floor gives 3600
            // and dawn 4050, still ahead; at t = 4100 that dawn has passed, so it becomes 5850.
            if (dawn < t)
                dawn += day;
            EnvMan.instance.m_debugTimeOfDay = false; // Not a time-of-day test: let it run, as it does for anyone.
            ZNet.instance.SetNetTime(dawn);
            return $"vc_hugin: morning of day {EnvMan.instance.GetDay(dawn)}, the clock running";
        }

        /// <summary>
        /// Keeps the first raven that is not Munin; a destroyed Unity object compares equal to
        /// null, so a fresh search runs after Hugin is gone.
        /// </summary>
        private static Raven Hugin()
        {
            if (s_hugin == null)
                s_hugin = UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsSortMode.None).FirstOrDefault(r => r != null && !r.m_isMunin);
            return s_hugin;
        }

        private static Raven s_hugin;

        /// <summary>
        /// Builds a log phrase: landed, away, flying or between; the line held; whether he talked;
        /// distance rounded to 5 m (37 m logs 35 m) or 'far off' past 1000 m; then any monster in
        /// range, missing ground, raid or hints off.
        /// </summary>
        private static string State(Raven raven, Player player)
        {
            if (raven == null)
                return "not made yet";
            var where = (bool)s_isSpawned.Invoke(raven, null) ? "landed"
                : (bool)s_isAway.Invoke(raven, null) ? "away" : (bool)s_isFlying.Invoke(raven, null) ? "flying" : "between";
            var text = s_current(raven);
            float distance = Vector3.Distance(player.transform.position, raven.transform.position);
            return where + ", with " + (text != null ? text.m_key : "nothing")
                + (s_hasTalked(raven) ? ", talked" : "")
                + ", " + (distance > 1000f ? "far off" : string.Format("{0:0} m from the player", Mathf.Round(distance / 5f) * 5f))
                + (LootSpawner.IsMonsterInRange(raven.transform.position, raven.m_enemyCheckDistance) ? ", a monster near" : "")
                + (s_ground(raven) == null ? ", no ground" : "")
                + (RandEventSystem.InEvent() ? ", a raid on" : "")
                + (Raven.m_tutorialsEnabled ? "" : ", hints off");
        }

        private static System.Collections.IEnumerator Loop()
        {
            Raven.RavenText landedWith = null;
            float landedAt = 0f;
            // Starts far in the past so the first report isn't held back by the five-second gap.
            float toldAt = -99f;
            string told = "";
            while (true)
            {
                yield return new WaitForSeconds(0.5f);

                var player = Player.m_localPlayer;
                var raven = Hugin();

                // While lines wait, say what Hugin is doing whenever that changes, at most every five seconds.
                if (player != null && Gui.HuginTips.Waiting() > 0 && Time.time - toldAt >= 5f)
                {
                    var situation = State(raven, player);
                    if (situation != told)
                    { Log.Event($"vc_hugin: Hugin is {situation} ({Gui.HuginTips.Waiting()} waiting)"); told = situation; toldAt = Time.time; }
                }

                // Whenever Hugin isn't landed the landing is forgotten, so the four-second wait
                // starts over on his next landing.
                if (player == null || raven == null || !(bool)s_isSpawned.Invoke(raven, null))
                { landedWith = null; continue; }

                var current = s_current(raven);
                // A line he has already talked is skipped until he holds another.
                if (current == null || s_hasTalked(raven))
                    continue;

                // A new line restarts the timer, so each line gets its own four seconds.
                if (current != landedWith)
                { landedWith = current; landedAt = Time.time; }
                if (Time.time - landedAt < ReadAfterSeconds || Vector3.Distance(player.transform.position, raven.transform.position) > NearMetres)
                    continue;
                raven.Interact(player, hold: false, alt: false); // Someone ashore, as for anyone who comes up to him.
                s_read++;
                // Cleared after taking so the next line is timed afresh even if it is the same
                // object.
                landedWith = null;
            }
        }

        /// <summary>Puts the settings and heard lines back on logout.</summary>
        [HarmonyPatch]
        private static class PutBackOnLogoutHook
        {
            /// <summary>
            /// Runs before Logout so the saved settings and lines go back while the player still
            /// exists; a failure is logged instead of thrown into the logout.
            /// </summary>
            [HarmonyPatch(typeof(Game), "Logout")]
            [HarmonyPrefix]
            private static void PutBack() { try { if (s_running != null) Stop(); } catch (Exception e) { Log.Warn($"vc_hugin: couldn't put things back: {e.Message}"); } }
        }

        [HarmonyPatch]
        private static class PutBackOnQuitHook
        {
            /// <summary>
            /// The same restore on quit, for when the game closes without a logout.
            /// </summary>
            [HarmonyPatch(typeof(Game), "OnApplicationQuit")]
            [HarmonyPrefix]
            private static void PutBack() { try { if (s_running != null) Stop(); } catch (Exception e) { Log.Warn($"vc_hugin: couldn't put things back: {e.Message}"); } }
        }
    }
}
