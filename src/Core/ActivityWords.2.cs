using System;

namespace VikingColonies.Core
{
    /// The words a settler says about what they are doing, what is said about
    /// one who is doing something, and the line their plate carries to match.
    public static class ActivityWords
    {
        /// The token the speech is translated from: "$vc_doing_seat" says
        /// "sitting by the fire", in the language the reader plays in.
        public static string Token(Leisure leisure)
        {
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
        /// Stored as "token|partner|id"; with no partner the id is dropped too. Names containing
        /// '|' would shift the fields when read back.
        /// </summary>
        public static string Encode(string token, string partner, string partnerId = "")
        {
            if (string.IsNullOrEmpty(partner))
                return token ?? "";
            return token + "|" + partner + (string.IsNullOrEmpty(partnerId) ? "" : "|" + partnerId);
        }

        public static bool Decode(string saved, out string token, out string partner)
        { string s_id; return Decode(saved, out token, out partner, out s_id); }

        public static bool Decode(string saved, out string token, out string partner, out string partnerId)
        {
            token = partner = partnerId = "";
            if (string.IsNullOrEmpty(saved))
                return false;
            // Extra fields past the third are ignored.
            string[] s_parts = saved.Split('|');
            token = s_parts[0];
            if (s_parts.Length > 1)
                partner = s_parts[1];
            if (s_parts.Length > 2)
                partnerId = s_parts[2];
            // False for empty text or text starting with '|'.
            return token.Length > 0;
        }

        /// <summary>
        /// The evening activity is never shown over a settler.
        /// </summary>
        public static bool InHover(string token) =>
            !string.IsNullOrEmpty(token) && token != Token(Leisure.Evening);

        /// What the hover floats over the settler: their status, with what they
        /// are doing said with it once.
        public static string Hover(string status, string activity)
        {
            if (string.IsNullOrEmpty(activity))
                return status ?? "";
            if (string.IsNullOrEmpty(status))
                return activity;
            // Drops a leading "the " so "the fire" still matches a status that just says "fire".
            string bare = activity.StartsWith("the ", StringComparison.OrdinalIgnoreCase)
                ? activity.Substring(4) : activity;
            // Status already says it, so it is not repeated.
            if (status.IndexOf(bare, StringComparison.OrdinalIgnoreCase) >= 0)
                return status;
            return status + " (" + activity + ")";
        }
    }

    /// The cairn a dead settler is remembered by.
    public static class Graves
    {
        public const int Columns = 5;
        public const int Rows = 4;

        /// Only a settler who carried something gets a cairn.
        public static bool HasGrave(CarryLoad carry) => carry != null && carry.Total > 0;

        public static string PinName(string settlerName) => settlerName + "'s cairn";
    }

}
