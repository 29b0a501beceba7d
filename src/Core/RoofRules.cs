/*
 * Decides from height and elapsed time whether a walker standing on a roof counts as stuck there.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// When a walker standing on a roof counts as stuck there.
    /// </summary>
    public static class RoofRules
    {
        /// <summary>Height above the ground past which it is no longer on a floor.</summary>
        public const float Above = 1.5f;

        /// <summary>How long it has to be standing on a roof before it counts as stuck.</summary>
        public const float Seconds = 8f;

        public static bool StuckUp(bool onRoof, float aboveGround, float seconds)
        {
            // Height must be strictly above Above, and the time must be at least Seconds. Example:
            // 2 m up for 8 s counts, while 1.5 m never does.
            return onRoof && aboveGround > Above && seconds >= Seconds;
        }
    }
}
