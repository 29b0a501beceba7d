/*
 * Builds the text for a settler in the lists and on his card: a rich-text line, a last-seen key, a
 * days-here phrase, and two detail lines. Missing parts are left out rather than shown as empty
 * separators. Days takes its translate and count functions from the caller.
 */
using System;
using System.Linq;
using UnityEngine;

namespace VikingColonies.Core
{
    /// <summary>
    /// One settler's line on the lists: his name, his job and status, and where
    /// he is, built here so the plugin only writes the line out.
    /// </summary>
    public static class CitizenLine
    {
        /// <summary>
        /// The name in bold, then the job title and status (only one of them when
        /// they are the same or one is missing), then the place if there is one.
        /// </summary>
        public static string Format(string name, string jobTitle, string status, string place)
        {
            // Job "Woodcutter" with status "Resting" gives "Woodcutter, Resting". An empty job, or
            // one equal to the status, gives the status alone. An empty status gives the job.
            string line = string.IsNullOrEmpty(jobTitle) || jobTitle == status ? status : string.IsNullOrEmpty(status) ? jobTitle : jobTitle + ", " + status;
            name = "<b>" + name + "</b>  ·  " + line;
            return string.IsNullOrEmpty(place) ? name : name + "  @ " + place;
        }

        /// <summary>
        /// The key for when a settler was last seen: far away where he was never
        /// seen or is seen today or later, else the day he was seen.
        /// </summary>
        public static string SeenToken(int lastSeenDay, int today)
        {
            // A day of 0 or less, or one at or after today, gives the far-away key; only a day
            // before today gives the seen-day key.
            return lastSeenDay <= 0 || lastSeenDay >= today ? "$vc_far_away" : "$vc_seen_day";
        }

        /// <summary>How long he has been here: the count of days where at least one has passed, otherwise that he came today.</summary>
        public static string Days(int days, Func<string, string> text, CampTakeDown.Counter count)
        {
            // Zero or negative days give the came-today text.
            return days > 0 ? count("$vc_here_days", days) : text("$vc_came_today");
        }

        /// <summary>The card's two lines about a settler: his name with his calling and trait and where he came from, then how long he has been here and his home.</summary>
        public static string[] Details(string name, string calling, string trait, string origin, string daysHere, string home)
        {
            // An empty calling and a trait of "Brave" give the name followed by ": Brave."; with
            // neither, just the name and a full stop.
            string words = string.Join(", ", new[] { calling, trait }.Where(w => !string.IsNullOrEmpty(w)));
            string work = name + (words.Length > 0 ? ": " + words + "." : ".");
            // The origin's first letter is capitalised, so "from the north" becomes " From the
            // north.".
            if (!string.IsNullOrEmpty(origin)) work += " " + char.ToUpperInvariant(origin[0]) + origin.Substring(1) + ".";
            // The days and home texts are joined by a space, skipping empty ones; with both empty
            // the second line is "".
            string place = string.Join(" ", new[] { daysHere, home }.Where(w => !string.IsNullOrEmpty(w)));
            return new[] { work, place };
        }
    }
}
