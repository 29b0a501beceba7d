/*
 * Holds mead hall timings and the rule that a colony has at most one mead hall.
 */
namespace VikingColonies.Core
{
    public static class MeadHallRules
    {
        public const float ScanSeconds = 5f;
        // How near a workstation has to be to count as at the mead hall.
        public const float StationsNear = 8f;

        // A second mead hall in a colony that already has one is refused.
        public static RedReason PlaceRed(int otherMeadHallsInColony)
        {
            // Zero or a negative count of others allows placing.
            return otherMeadHallsInColony <= 0 ? RedReason.None : RedReason.OnlyOneMeadHall;
        }
    }
}
