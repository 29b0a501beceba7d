/*
 * Logs the players whose character ZDO is loaded here, each with the player id stored on that ZDO,
 * then the number of players and of distinct ids. Run checks for a test world and parses the
 * optional MIN SECONDS, then starts Look as a coroutine on the plugin; Look polls Seen once a
 * second until it sees MIN players or the time runs out.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Test tool (vc_players): the players whose character is loaded here, each with the player id
    /// its character ZDO carries, then how many players and how many distinct ids.
    /// <br/><b>Without arguments it looks once, right now.</b> With MIN SECONDS it waits until it
    /// sees MIN players or SECONDS have passed.
    /// </summary>
    internal sealed class PlayersCommand : ConsoleCommand
    {
        public override string Name => "vc_players";
        public override string Help =>
            "VikingColonies (test worlds): 'vc_players [MIN SECONDS]' logs each player in the world whose character " +
            "is loaded here, 'vc_players: NAME id N', then 'vc_players: N players, M ids'; " +
            "with MIN SECONDS, once it sees MIN players or after SECONDS";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            // With fewer than two arguments, least and seconds stay 0, so one look is reported; a
            // single argument is ignored, as is anything past the second. NumberStyles.None
            // rejects signs, spaces and separators, so "-1 5" or "+3 5" is refused.
            var least = 0;
            var seconds = 0;
            // Strictly the 2-argument form, whole numbers only. Without arguments: one look.
            if (args != null && args.Length >= 2
                && (!int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out least)
                    || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out seconds)))
            {
                Log.Event("vc_players: refused: 'vc_players [MIN SECONDS]', two whole numbers");
                return;
            }
            // seconds is clamped to 0–600. least is not clamped, so 0 or less ends the wait at
            // once.
            Plugin.Instance.StartCoroutine(Look(least, Mathf.Clamp(seconds, 0, 600)));
        }

        private static IEnumerator Look(int least, int seconds)
        {
            // The wait uses real time, so the game's time scale does not affect it. The first look
            // happens before any wait.
            var end = Time.realtimeSinceStartup + seconds;
            var seen = Seen();
            while (seen.Count < least && Time.realtimeSinceStartup < end)
            {
                yield return new WaitForSecondsRealtime(1f);
                seen = Seen();
            }
            // A player whose id matches another's is still listed, so a count of ids below the
            // count of players shows shared ids.
            var ids = new HashSet<long>();
            foreach (var pair in seen)
            {
                ids.Add(pair.Value);
                Log.Event($"vc_players: {pair.Key} id {pair.Value}");
            }
            Log.Event($"vc_players: {seen.Count} players, {ids.Count} ids");
        }

        private static List<KeyValuePair<string, long>> Seen()
        {
            var seen = new List<KeyValuePair<string, long>>();
            if (ZNet.instance == null || ZDOMan.instance == null) return seen;
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                // Players with no character id, with a ZDO not loaded here, or with a zero player
                // id are left out and count toward neither total.
                var character = info.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(info.m_characterID);
                var id = character != null ? character.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                if (id != 0L) seen.Add(new KeyValuePair<string, long>(info.m_name, id));
            }
            return seen;
        }
    }
}
