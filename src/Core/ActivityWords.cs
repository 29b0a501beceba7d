/*
 * Maps leisure activities and pastimes to display tokens. It also packs a token with an optional
 * partner name and id into one pipe-separated string and unpacks it again, and builds the hover
 * line from a status and an activity. Decode splits on the same separator that Encode writes.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// The free-time activity a settler is doing, as a token, and how that token is saved together
    /// with the name and id of a partner.
    /// </summary>
    public static class ActivityWords
    {
        /// <summary>Shown while someone is speaking to her.</summary>
        public const string Listening = "$vc_doing_listening";

        public static string Token(Leisure leisure)
        {
            // Unknown values, including None, give an empty token.
            switch (leisure)
            {
                case Leisure.Seat: return "$vc_doing_seat";
                case Leisure.Fire: return "$vc_doing_fire";
                case Leisure.Chat: return "$vc_doing_chat";
                case Leisure.Stroll: return "$vc_doing_stroll";
                case Leisure.SitDown: return "$vc_doing_sitdown";
                case Leisure.Evening: return "$vc_doing_evening";
                case Leisure.TendFire: return "$vc_doing_tending";
                case Leisure.CarryStock: return "$vc_doing_carrying";
                default: return "";
            }
        }

        /// <summary>
        /// The token is built from the lowercased enum name, so renaming an enum value changes its
        /// token.
        /// </summary>
        public static string Token(Pastime pastime)
            => pastime != Pastime.None ? "$vc_doing_" + pastime.ToString().ToLowerInvariant() : "";

        /// <summary>The token, followed by the partner's name and id when there is a partner.</summary>
        public static string Encode(string token, string partner, string partnerId = "")
            => string.IsNullOrEmpty(partner)
                ? (token ?? "")
                : (token ?? "") + "|" + partner + (string.IsNullOrEmpty(partnerId) ? "" : "|" + partnerId);

        public static bool Decode(string saved, out string token, out string partner)
            => Decode(saved, out token, out partner, out _);

        public static bool Decode(string saved, out string token, out string partner, out string partnerId)
        {
            // All outputs start empty, and parts beyond the third are ignored. Returns true only
            // for a non-empty token, so "|p" fills partner but still returns false, while "t|p|i"
            // gives token t, partner p and id i.
            token = partner = partnerId = "";
            if (string.IsNullOrEmpty(saved))
            {
                return false;
            }
            var parts = saved.Split('|');
            token = parts[0];
            if (parts.Length > 1)
            {
                partner = parts[1];
            }
            if (parts.Length > 2)
            {
                partnerId = parts[2];
            }
            return token.Length > 0;
        }

        /// <summary>Whether the token is shown in the hover text: the evening one is not.</summary>
        public static bool InHover(string token)
            => !string.IsNullOrEmpty(token) && token != Token(Leisure.Evening);

        /// <summary>
        /// Appends the activity in brackets unless the status already mentions it. A leading "the "
        /// is dropped before the case-insensitive search, so the activity "the fire" is found in a
        /// status containing "fire", and the status is then returned alone.
        /// </summary>
        public static string Hover(string status, string activity)
        {
            if (string.IsNullOrEmpty(activity))
            {
                return status ?? "";
            }
            if (string.IsNullOrEmpty(status))
            {
                return activity;
            }
            string tail = activity.StartsWith("the ", System.StringComparison.OrdinalIgnoreCase) ? activity.Substring(4) : activity;
            if (status.IndexOf(tail, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return status;
            }
            return status + " (" + activity + ")";
        }
    }
}
