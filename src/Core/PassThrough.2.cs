namespace VikingColonies.Core
{
    /// <summary>
    /// Whether two bodies may go through each other: a settler passes through other
    /// settlers and the player, and the player through settlers.
    /// </summary>
    public static class PassThrough
    {
        public static bool Between(bool aIsSettler, bool bIsSettler, bool bIsPlayer, bool aIsPlayer = false)
        {
            // The player passes through settlers from either side, but never through another
            // player.
            return aIsSettler && (bIsSettler || bIsPlayer) || (bIsSettler && aIsPlayer);
        }
    }
}
