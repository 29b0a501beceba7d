/*
 * Decides, from role flags alone, whether two characters ignore each other's collision.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// Settlers do not bump into one another. A settler passes through other settlers, players
    /// and ravens; players and ravens pass through settlers.
    /// </summary>
    public static class PassThrough
    {
        /// <summary>
        /// Whether two characters pass through each other: <c>a</c> is a settler and <c>b</c> is
        /// a settler, a player or a raven, or <c>b</c> is a settler and <c>a</c> is a player or a raven.
        /// </summary>
        public static bool Between(bool aIsSettler, bool bIsSettler, bool bIsPlayer, bool aIsPlayer = false, bool bIsRaven = false, bool aIsRaven = false)
        {
            // The test is not symmetric: a player a with a raven b does not pass, nor do two
            // players, while a player a with a settler b passes by the second clause.
            return (aIsSettler && (bIsSettler || bIsPlayer || bIsRaven))
                || (bIsSettler && (aIsPlayer || aIsRaven));
        }
    }
}
