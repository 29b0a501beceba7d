/*
 * Sorts settlers' status strings into idle reasons, ranks and counts them, and builds summary
 * lines of decreasing length. A status is a token, optionally followed by a space and an argument.
 * Of looks the token up in a fixed table, and tokens in the working set or tokens it does not know
 * give None. NeedsYouOrder and Count both follow WorstFirst, so the roster and the counted parts
 * list reasons in the same order. IsOrange groups Stuck, NeedsTool and NeedsSomething, and that
 * group sets the count's Orange flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core {
    /// <summary>
    /// Holds the result of Count. Total counts every non-None reason, and Orange is set when any of
    /// them is orange. Parts holds one nonzero count per reason, in WorstFirst order.
    /// </summary>
    public sealed class IdleCount {
        public int Total;
        public bool Orange;
        public List<KeyValuePair<IdleReason, int>> Parts = new List<KeyValuePair<IdleReason, int>>();
    }

    public static class IdleReasons {
        public const string SummaryToken = "$vc_idle_summary";
        public const string EveryoneWorkingToken = "$vc_idle_everyone_working";
        public const string TotalOnlyToken = "$vc_idle_total";
        public const string AndMoreToken = "$vc_idle_and_more";

        /// <summary>
        /// Returns parts.Count + 1 candidate lines, longest first: the full list, then lists cut
        /// from the end with andMore appended, then the total alone. For example, parts "2 stuck",
        /// "1 tool", "3 idle" give the full list, then "2 stuck, 1 tool" plus andMore, then "2
        /// stuck" plus andMore, then totalOnly. With no parts, only the last line is made. summary
        /// takes {0} as the total and {1} as the list.
        /// </summary>
        public static List<string> SummaryLines(string summary, string totalOnly, int total,
            IReadOnlyList<string> parts, string andMore) {
            var lines = new List<string>();
            for (int n = parts.Count; n >= 1; n--) {
                string list = string.Join(", ", parts.Take(n)) + (n < parts.Count ? " " + andMore : "");
                lines.Add(string.Format(summary, total, list));
            }
            lines.Add(string.Format(totalOnly, total));
            return lines;
        }

        /// <summary>
        /// Gives the rank order that both sorting and counting use.
        /// </summary>
        public static readonly IdleReason[] WorstFirst = {
            IdleReason.Stuck, IdleReason.NeedsTool, IdleReason.NeedsSomething,
            IdleReason.NothingToDo, IdleReason.StoppedEnough, IdleReason.Jobless };
        /// <summary>
        /// These arguments of "$vc_status_needs" make it NeedsTool rather than NeedsSomething.
        /// </summary>
        static readonly string[] s_tools = { "$vc_a_weapon", "$vc_a_bow" };
        static readonly Dictionary<string, IdleReason> s_reasons = new Dictionary<string, IdleReason> {
            {"$vc_status_cant_reach_hut", IdleReason.Stuck}, {"$vc_status_cant_reach_site", IdleReason.Stuck},
            {"$vc_status_dazed", IdleReason.Stuck}, {"$vc_status_in_the_way", IdleReason.Stuck},
            {"$vc_status_no_support", IdleReason.Stuck}, {"$vc_status_needs_cultivator_farm", IdleReason.NeedsTool},
            {"$vc_status_tool_broken", IdleReason.NeedsTool}, {"$vc_status_storage_full", IdleReason.NeedsSomething},
            {"$vc_status_courier_holding", IdleReason.NeedsSomething}, {"$vc_status_field_no_ground", IdleReason.NeedsSomething},
            {"$vc_status_waiting_space", IdleReason.NeedsSomething}, {"$vc_status_cook_no_station", IdleReason.NeedsSomething},
            {"$vc_status_cook_no_table", IdleReason.NeedsSomething}, {"$vc_status_cook_roof_cauldron", IdleReason.NeedsSomething},
            {"$vc_status_cook_roof_table", IdleReason.NeedsSomething}, {"$vc_status_cook_hearth_out", IdleReason.NeedsSomething},
            {"$vc_status_cook_fire_wont_burn", IdleReason.NeedsSomething}, {"$vc_status_cook_cauldron_out", IdleReason.NeedsSomething},
            {"$vc_status_cook_cauldron_wont_burn", IdleReason.NeedsSomething}, {"$vc_status_cook_hall_full", IdleReason.NeedsSomething},
            {"$vc_status_cook_no_raw", IdleReason.NeedsSomething}, {"$vc_status_cook_food_low", IdleReason.NeedsSomething},
            {"$vc_status_cook_needs", IdleReason.NeedsSomething}, {"$vc_status_waits_room", IdleReason.NeedsSomething},
            {"$vc_status_area_no_corner", IdleReason.NeedsSomething}, {"$vc_status_area_not_loaded", IdleReason.NothingToDo},
            {"$vc_status_wood_growing", IdleReason.NothingToDo}, {"$vc_status_no_trees_in_wood", IdleReason.NothingToDo},
            {"$vc_status_only_planted_trees", IdleReason.NothingToDo}, {"$vc_status_no_trees", IdleReason.NothingToDo},
            {"$vc_status_no_trees_to_fell", IdleReason.NothingToDo}, {"$vc_status_trees_by_buildings", IdleReason.NothingToDo},
            {"$vc_status_trees_by_areas", IdleReason.NothingToDo}, {"$vc_status_trees_need_axe", IdleReason.NeedsTool},
            {"$vc_status_nothing_to_pick", IdleReason.NothingToDo}, {"$vc_status_no_work", IdleReason.NothingToDo},
            {"$vc_status_nothing_to_carry", IdleReason.NothingToDo}, {"$vc_status_crops_growing", IdleReason.NothingToDo},
            {"$vc_status_enough_wood", IdleReason.StoppedEnough}, {"$vc_status_cook_ready", IdleReason.StoppedEnough},
            {"$vc_status_cook_list_ready", IdleReason.StoppedEnough}, {"$vc_status_jobless", IdleReason.Jobless},
            {"$vc_status_unemployed", IdleReason.Jobless}, {"$vc_status_no_colony", IdleReason.Jobless}
        };
        /// <summary>
        /// Holds the busy tokens. They map to None but still count as placed.
        /// </summary>
        static readonly HashSet<string> s_working = new HashSet<string> {
            "$vc_status_working", "$vc_status_felling", "$vc_status_gathering_logs", "$vc_status_keeping_clear",
            "$vc_status_heading_to_work", "$vc_status_delivering", "$vc_status_delivering_full",
            "$vc_status_delivering_hall_full", "$vc_status_planting", "$vc_status_resting",
            "$vc_status_resting_hurt", "$vc_status_knocked_out", "$vc_status_hurt_going_home",
            "$vc_status_missing", "$vc_status_fleeing", "$vc_status_fighting_off", "$vc_status_driving_off",
            "$vc_status_sleeping", "$vc_status_resting_night", "$vc_status_sheltering", "$vc_status_cook_taking_off",
            "$vc_status_cook_roasting", "$vc_status_cook_fetching", "$vc_status_cook_stirring",
            "$vc_status_cook_preparing", "$vc_status_cook_baking", "$vc_status_cook_to_hall", "$vc_status_cook_feast",
            "$vc_status_evening_feast", "$vc_status_evening_fire", "$vc_status_evening_hall",
            "$vc_status_courier_delivering", "$vc_status_courier_picking_up", "$vc_status_courier_sorting",
            "$vc_status_courier_clearing", "$vc_status_courier_putting_back", "$vc_status_loading",
            "$vc_status_harvesting", "$vc_status_cultivating", "$vc_status_picking", "$vc_status_on_watch",
            "$vc_status_patrolling", "$vc_status_fighting", "$vc_status_arriving", "$vc_status_on_way",
            "$vc_status_leaving", "$vc_status_waking", "$vc_status_eating", "$vc_status_building",
            "$vc_status_repairing", "$vc_status_repairing_their", "$vc_status_mending",
            "$vc_status_house_putback", "$vc_status_raise_work", "$vc_status_fetching",
            "$vc_status_making_way", "$vc_status_clearing", "$vc_status_taking_down",
            "$vc_status_taking_down_hut", "$vc_status_clearing_site", "$vc_status_flattening"
        };
        /// <summary>
        /// Only these exact statuses have advice tokens, and Line matches the whole status string,
        /// not just its token.
        /// </summary>
        static readonly Dictionary<string, string> s_advice = new Dictionary<string, string> {
            {"$vc_status_storage_full", "$vc_idle_storage_full"}, {"$vc_status_jobless", "$vc_idle_jobless"},
            {"$vc_status_unemployed", "$vc_idle_unemployed"}
        };

        public static IEnumerable<string> AdviceTokens => s_advice.Values;
        static string Token(string status) {
            // The token is the text before the first space; a status without a space is its own
            // token.
            int space = status.IndexOf(' ');
            return space < 0 ? status : status.Substring(0, space);
        }
        public static IdleReason Of(string status) {
            if (string.IsNullOrEmpty(status)) return IdleReason.None;
            string token = Token(status);
            if (token == "$vc_status_needs") {
                // The argument is everything after the token and one space, trimmed. For example,
                // "$vc_status_needs $vc_a_bow" gives NeedsTool, while "$vc_status_needs" alone has
                // an empty argument and so gives NeedsSomething.
                string arg = status.Length > token.Length ? status.Substring(token.Length + 1).Trim() : "";
                return Array.IndexOf(s_tools, arg) < 0 ? IdleReason.NeedsSomething : IdleReason.NeedsTool;
            }
            IdleReason reason;
            return s_reasons.TryGetValue(token, out reason) ? reason : IdleReason.None;
        }
        public static IdleReason Of(RosterEntry entry) {
            if (entry == null) return IdleReason.None;
            // A missing entry always counts as Stuck, whatever its status says.
            return entry.IsMissing ? IdleReason.Stuck : Of(entry.Status);
        }
        /// <summary>
        /// Returns true for any token that Of or the working set knows, so false marks a status
        /// that fits neither.
        /// </summary>
        public static bool IsPlaced(string token) =>
            token == "$vc_status_needs" || s_reasons.ContainsKey(token) || s_working.Contains(token);
        public static bool IsOrange(IdleReason reason) =>
            reason == IdleReason.Stuck || reason == IdleReason.NeedsTool || reason == IdleReason.NeedsSomething;
        public static string Line(string status) {
            string value;
            // Null becomes empty. A status with advice is swapped for its advice token, and any
            // other status is returned unchanged.
            return status == null ? "" : s_advice.TryGetValue(status, out value) ? value : status;
        }
        public static string CountToken(IdleReason reason) {
            switch (reason) {
                case IdleReason.Stuck: return "$vc_idle_count_stuck";
                case IdleReason.NeedsTool: return "$vc_idle_count_tool";
                case IdleReason.NeedsSomething: return "$vc_idle_count_something";
                case IdleReason.NothingToDo: return "$vc_idle_count_nothing";
                case IdleReason.StoppedEnough: return "$vc_idle_count_enough";
                // None and Jobless both fall through to the jobless token.
                default: return "$vc_idle_count_jobless";
            }
        }
        /// <summary>
        /// Drops null entries, then sorts by WorstFirst rank with None last. Ties go to whoever has
        /// been held longest, but None entries count as held 0, so they fall back to name order.
        /// The last tie-breaker is the name, ignoring case. listed may run several times for the
        /// same entry.
        /// </summary>
        public static List<RosterEntry> NeedsYouOrder(IEnumerable<RosterEntry> entries, Func<RosterEntry, IdleReason> listed, Func<RosterEntry, double> heldSeconds) {
            return entries.Where(e => e != null).OrderBy(e => Rank(listed(e)))
                .ThenByDescending(e => listed(e) == IdleReason.None ? 0.0 : heldSeconds(e))
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Reasons outside WorstFirst, such as None, rank after all of them.
        /// </summary>
        static int Rank(IdleReason reason) { int i = Array.IndexOf(WorstFirst, reason); return i < 0 ? WorstFirst.Length : i; }
        public static IdleCount Count(IEnumerable<IdleReason> listed) {
            var c = new IdleCount();
            // listed is read once into a list, so the per-reason counts below do not enumerate it
            // again.
            var everyone = listed.Where(r => r != IdleReason.None).ToList();
            c.Total = everyone.Count;
            c.Orange = everyone.Any(IsOrange);
            foreach (var r in WorstFirst) {
                int n = everyone.Count(x => x == r);
                if (n > 0) c.Parts.Add(new KeyValuePair<IdleReason, int>(r, n));
            }
            return c;
        }
    }
}
