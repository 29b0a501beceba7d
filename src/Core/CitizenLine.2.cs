using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// The first line about a settler, and the detail lines shown beneath it.
    /// </summary>
    public static class CitizenLine
    {
        /// <summary>
        /// Name and what they work at when a job is set, else what they are doing or how they stand
        /// right now; then where they are.
        /// </summary>
        public static string Format(string name, string jobTitle, string status, string place)
        {
            // A job equal to the status is shown once; with neither set the text after the dash is
            // empty.
            string doing = string.IsNullOrEmpty(jobTitle) || jobTitle == status ? status
                : string.IsNullOrEmpty(status) ? jobTitle : jobTitle + ", " + status;
            string line = "<b>" + name + "</b>  —  " + doing;
            return string.IsNullOrEmpty(place) ? line : line + "  @ " + place;
        }

        /// <summary>
        /// The token for when a settler was last seen: far away unless seen on an earlier day.
        /// </summary>
        public static string SeenToken(int lastSeenDay, int today)
        {
            // A day of zero or less means never seen; a day of today or later also gives far away.
            if (lastSeenDay <= 0 || lastSeenDay >= today) return "$vc_far_away";
            return "$vc_seen_day";
        }

        public static string DaysToken(int days)
        {
            if (days <= 0) return "$vc_came_today";
            // Zero or a negative day count reads as came today.
            return days == 1 ? "$vc_here_day" : "$vc_here_days";
        }

        /// <summary>
        /// The lines a row's scroll brings besides its header: what they work at and how they came to be
        /// here, then how long they have been here and where they stay.
        /// </summary>
        public static string[] Details(string name, string calling, string trait, string origin, string daysHere, string home)
        {
            string work = string.Join(", ", new[] { calling, trait }.Where(w => !string.IsNullOrEmpty(w)));
            string about = name + (work.Length > 0 ? ": " + work + "." : ".");
            if (!string.IsNullOrEmpty(origin))
                about += " " + char.ToUpperInvariant(origin[0]) + origin.Substring(1) + ".";
            // Empty parts are dropped so no doubled spaces appear; with both empty the second line
            // is empty.
            string status = string.Join(" ", new[] { daysHere, home }.Where(w => !string.IsNullOrEmpty(w)));
            return new[] { about, status };
        }
    }
}
