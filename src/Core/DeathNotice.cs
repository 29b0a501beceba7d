namespace VikingColonies.Core
{
    // Where a death is worth telling the player.
    public static class DeathNotice
    {
        /// <summary>
        /// Measured with ColonyRules.Distance, the same as the colony radius test below.
        /// </summary>
        public const float NearDeathMeters = 50f;

        // Told if the player is near the death, or within the colony's radius of
        // its hall.
        public static bool ShouldTell(GroundPoint player, GroundPoint death, bool hallKnown, GroundPoint hall,
            float colonyRadius)
        {
            // The hall test counts only when hallKnown is true, so the hall point is ignored
            // otherwise.
            return ColonyRules.Distance(player, death) <= NearDeathMeters
                || (hallKnown && ColonyRules.Distance(player, hall) <= colonyRadius);
        }

        // Whether the message style shows the message in the centre of the screen.
        public static bool ShowsCentre(DeathMessageStyle style)
        {
            return style == DeathMessageStyle.CentreAndChat;
        }
    }
}
