// IDLE WATCH
//
// Reads every roster once every few seconds and decides, per citizen, which
// 'why is this one waiting' reason holds, and for how long it has held.
//
// Nothing here is saved; the rosters are only read to list the citizens.

using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Core;

namespace VikingColonies.Gui {
    /// <summary>
    /// Throttled by the local game clock, Look first maps every active citizen by id, then walks
    /// each town hall's roster. For each entry it takes the status text from the live citizen when
    /// one is active, and from the roster entry otherwise. It derives a reason from that text, or
    /// Stuck for a missing entry, and passes it through s_hold together with world time. The held
    /// reason and the status text are then cached by citizen id. After the pass, ids that no roster
    /// listed are dropped from both caches and handed to s_hold.Keep, so Listed, StatusOf and
    /// HeldFor only read what the latest pass left behind.
    /// </summary>
    static class IdleWatch {
        public const float EverySeconds = 2f;
        private static readonly IdleHold s_hold = new IdleHold();
        private static readonly Dictionary<string, IdleReason> s_listed = new Dictionary<string, IdleReason>();
        private static readonly Dictionary<string, string> s_status = new Dictionary<string, string>();
        /// <summary>
        /// Starts well below zero so that the very first call passes the throttle, even though
        /// Time.time is near zero at startup.
        /// </summary>
        private static float s_lookedAt = -100f;
        private static double Now {
            // World time while the network is up, the game clock otherwise.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double) Time.time; }
        }


        public static void Look() {
            // With a pass at 10.0 seconds, a call at 11.5 returns early and one at 12.0 runs.
            if (Time.time - s_lookedAt < EverySeconds) {
                return;
            }
            s_lookedAt = Time.time;

            // If two citizens share an id, the later one in Citizen.All overwrites the earlier.
            Dictionary<string, Citizen> anywhere = new Dictionary<string, Citizen>();
            foreach (Citizen c in Citizen.All) {
                if (c != null && !string.IsNullOrEmpty(c.Id)) {
                    anywhere[c.Id] = c;
                }
            }

            List<string> seen = new List<string>();
            double now = Now;
            foreach (ColonyBuilding town in ColonyBuilding.TownHalls()) {
                TownHallModule th = town.GetComponent<TownHallModule>();
                if (th == null) {
                    continue;
                }
                foreach (RosterEntry entry in th.Roster.Entries) {
                    if (entry == null || string.IsNullOrEmpty(entry.CitizenId)) {
                        continue;
                    }

                    Citizen activated;
                    anywhere.TryGetValue(entry.CitizenId, out activated);
                    // A null status becomes an empty string, so the cached text is never null.
                    string calms = activated != null ? (activated.Record.Status ?? "") : (entry.Status ?? "");

                    IdleReason now2 = entry.IsMissing
                        ? IdleReason.Stuck
                        : IdleReasons.Of(calms);
                    // The last argument tells s_hold whether the citizen is known only through its
                    // roster entry.
                    IdleReason held = s_hold.See(entry.CitizenId, now2, now, activated == null);

                    s_listed[entry.CitizenId] = held;

                    // Only active citizens can show a tip, since its position comes from the live
                    // transform.
                    if (activated != null && IdleReasons.IsOrange(held)) {
                        // A builder that only needs something gets no tip.
                        if (!(entry.Job == "builder" && held == IdleReason.NeedsSomething)
                            && ColonyPermissions.LocalMayManage(town)) {
                            HuginTips.ShowNear(activated.transform.position, "vc_tip_idle");
                        }
                    }

                    s_status[entry.CitizenId] = calms;
                    seen.Add(entry.CitizenId);
                }
            }

            s_hold.Keep(seen);
            // The keys are copied first because removing entries while enumerating the dictionary
            // itself would throw.
            foreach (string id in new List<string>(s_listed.Keys)) {
                if (!seen.Contains(id)) {
                    s_listed.Remove(id);
                    s_status.Remove(id);
                }
            }
        }


        // The reason taken from the last look.
        public static IdleReason Listed(string citizenId) {
            IdleReason reason;
            return citizenId != null && s_listed.TryGetValue(citizenId, out reason)
                ? reason
                : IdleReason.None;
        }

        public static string StatusOf(string citizenId) {
            string content;
            return citizenId != null && s_status.TryGetValue(citizenId, out content) ? content : "";
        }

        /// <summary>
        /// This passes the current time rather than the time of the last look.
        /// </summary>
        public static double HeldFor(string citizenId) {
            return s_hold.HeldFor(citizenId, Now);
        }
    }
}
