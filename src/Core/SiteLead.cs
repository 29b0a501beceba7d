/*
 * Picks the localisation token that leads a site message by colour: empty for Green or when the
 * text already says it. With joins a lead to a text using ": " and returns the text alone when the
 * lead is empty.
 */
namespace VikingColonies.Core
{
    // The lead word for a site's colour. No leading space.
    public static class SiteLead
    {
        public static string Token(SiteColour colour, bool saysItAlready = false)
        {
            if (saysItAlready) return "";
            switch (colour)
            {
                case SiteColour.Yellow: return "$vc_site_lead_work";
                case SiteColour.Red: return "$vc_site_lead_cant";
                default: return "";
            }
        }

        public static string With(string lead, string text)
        {
            return string.IsNullOrEmpty(lead) ? text : lead + ": " + text;
        }
    }
}
