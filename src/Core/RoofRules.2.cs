namespace VikingColonies.Core
{
    /// <summary>
    /// When a settler counts as stuck up on a roof.
    /// </summary>
    public static class RoofRules
    {
        // How high above its own ground a settler counts as still on the roof,
        // and how long before it is helped down off it.
        public const float Above = 1.5f;
        public const float Seconds = 8f;

        public static bool StuckUp(bool onRoof, float aboveGround, float seconds)
        {
            // All three must hold; the seconds reaching 8 counts.
            return onRoof && aboveGround > Above && seconds >= Seconds;
        }
    }
}
