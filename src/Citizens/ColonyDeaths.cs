/*
 * Keeps the ids of dead settlers in memory and copies each new one into the local player's custom
 * data. Every call first loads the stored list for the current local player.
 */
using System.Collections.Generic;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// Which settlers never came back, by settler id. Kept in the local player's custom data
    /// and loaded from it once per player.
    /// </summary>
    internal static class ColonyDeaths
    {
        private const string CustomKey = "vc_dead";
        private static readonly HashSet<string> s_dead = new HashSet<string>();
        private static Player s_loadedFor;

        public static bool IsDead(string citizenId)
        {
            LoadFromPlayer();
            return !string.IsNullOrEmpty(citizenId) && s_dead.Contains(citizenId);
        }

        public static void Remember(string citizenId)
        {
            if (string.IsNullOrEmpty(citizenId)) { return; }
            LoadFromPlayer();
            s_dead.Add(citizenId);
            var me = Player.m_localPlayer;
            // Without a local player, the id is kept in memory but not saved.
            if (me == null) { return; }
            me.m_customData.TryGetValue(CustomKey, out var raw);
            me.m_customData[CustomKey] = DeathList.Add(raw, citizenId);
        }

        private static void LoadFromPlayer()
        {
            var me = Player.m_localPlayer;
            // The load happens once per Player object. The set is never cleared, so ids loaded for
            // an earlier player stay in it.
            if (me == null || ReferenceEquals(me, s_loadedFor)) { return; }
            s_loadedFor = me;
            if (me.m_customData.TryGetValue(CustomKey, out var raw))
            {
                foreach (var e in DeathList.Parse(raw)) { s_dead.Add(e); }
            }
        }
    }
}
