/*
 * Picks what a settler says: an asking status is repeated as it is, a resting status silences it,
 * and otherwise the hunger token shows when the settler is hungry. HungerShows paces the hunger
 * words to 8 of every 30 world seconds, staggered per settler id so they do not all speak
 * together.
 */
using System;

namespace VikingColonies.Core
{
    // What a settler says when spoken to: its status when that asks something of the player, nothing while it rests,
    // and otherwise that it is hungry when it is.
    public static class HelpWords
    {
        public const string HungryToken = "$vc_words_hungry";

        // How many seconds of each cycle the hunger words show.
        public const double HungerFor = 8.0;

        // The length of the hunger cycle in seconds.
        public const double HungerEvery = 30.0;

        // Statuses that ask something of the player, said as they are.
        private static readonly string[] s_asking =
        {
            "$vc_status_needs", "$vc_status_storage_full", "$vc_status_cant_reach_hut", "$vc_status_cant_reach_site",
            "$vc_status_no_support", "$vc_status_in_the_way", "$vc_status_fighting_off", "$vc_status_driving_off", "$vc_status_tool_broken"
        };

        // Statuses during which a settler says nothing.
        private static readonly string[] s_resting = { "$vc_status_sleeping", "$vc_status_resting_night", "$vc_status_sheltering", "$vc_status_fleeing" };

        // Whether the hunger words show now. Each id is offset within the cycle by a hash, so settlers do not all say
        // it together.
        public static bool HungerShows(double worldSeconds, string id)
        {
            unchecked
            {
                // FNV-1a over the id's characters gives each id a fixed offset from 0 to 29.9
                // seconds. Example: offset 12.5 at world second 20 gives 32.5 % 30 = 2.5, under 8,
                // so the words show.
                uint hash = 2166136261u;

                string key = id ?? "";
                for (int i = 0; i < key.Length; i++)
                {
                    hash = (hash ^ key[i]) * 16777619u;
                }

                double offset = (hash % 300u) / 10.0;
                return (worldSeconds + offset) % HungerEvery < HungerFor;
            }
        }

        public static bool IsResting(string status)
        {
            return status != null && Array.IndexOf(s_resting, status) >= 0;
        }

        public static string Words(string status, bool hungry)
        {
            string said = status ?? "";
            foreach (var word in s_asking)
            {
                // A status that starts with an asking token followed by a space also counts, and
                // is said in full.
                if (said == word || said.StartsWith(word + " ", StringComparison.Ordinal))
                {
                    return said;
                }
            }
            foreach (var word in s_resting)
            {
                if (said == word)
                {
                    return "";
                }
            }
            // Hunger matters only when the status neither asks nor rests.
            return hungry ? HungryToken : "";
        }
    }
}
