using System;

namespace VikingColonies.Core
{
    // The small words over a man's head, decided where the game can be left out.
    //
    // A thought bubble is for when the man wants something, and only of those. A man
    // with nothing to do does not want help, he is asleep or sheltering or running from
    // something. Those are his status line's own words, so this asks the status rather
    // than second-guessing it: a status that names something he needs is shown as it
    // is, every resting one shows nothing, and any other only says he is hungry.
    public static class HelpWords
    {
        // Shown for a hungry man whose status says nothing else.
        public const string HungryToken = "$vc_words_hungry";

        public const double HungerFor = 8.0;      // seconds the words stay up
        public const double HungerEvery = 30.0;   // one cycle, words then quiet

        // Sleeping, sheltering and fleeing are resting, and show no words.
        public static bool IsResting(string status)
        {
            // Exact match only, unlike the asking words in Words.
            return status != null && Array.IndexOf(s_resting, status) >= 0;
        }

        // The hunger words blink, up for HungerFor seconds in every HungerEvery, each man
        // offset by his id so they do not all show at once.
        public static bool HungerShows(double worldSeconds, string id)
        {
            // FNV-1a over the id's characters, so the same id always gets the same offset.
            uint hash = 2166136261u;
            string key = id ?? "";
            for (int i = 0; i < key.Length; i++)
                hash = (hash ^ key[i]) * 16777619u;
            // The offset is 0 to 29.9 seconds in steps of 0.1, e.g. hash 1234 gives 1234 % 300 =
            // 34, 3.4 s; words show for the first 8 s of each 30.
            return (worldSeconds + hash % 300u / 10.0) % HungerEvery < HungerFor;
        }

        public static string Words(string status, bool hungry)
        {
            string text = status ?? "";
            foreach (var said in s_asking)
                if (text == said || text.StartsWith(said + " ", StringComparison.Ordinal)) return text;
            foreach (var said in s_resting)
                if (text == said) return "";
            // A status in neither list shows only hunger, never its own text.
            return hungry ? HungryToken : "";
        }

        private static readonly string[] s_asking =
        {
            "$vc_status_needs", "$vc_status_storage_full", "$vc_status_cant_reach_hut",
            "$vc_status_cant_reach_site", "$vc_status_no_support", "$vc_status_in_the_way",
            "$vc_status_fighting_off", "$vc_status_driving_off"
        };

        private static readonly string[] s_resting =
        {
            "$vc_status_sleeping", "$vc_status_sheltering", "$vc_status_fleeing"
        };
    }
}
