/*
 * Geometry checks for a settler at work: whether it stands near enough to its target, when
 * material counts as buried, and a cap on working reach.
 */
namespace VikingColonies.Core
{
    // Where a settler stands to work, and when material counts as buried.
    public static class BuildStance
    {
        // A settler is in place when, measured from a metre above where it stands, the target is within reach.
        // A settler inside the footprint of what it builds is never in place.
        public static bool InPlace(Vec3 settler, Vec3 target, float reach, bool insideFootprint)
        {
            // Reach is measured from a point 1 m above the feet: a target 2 m up and 1 m away is
            // about 1.41 m off.
            return !insideFootprint && Vec3.Distance(settler + new Vec3(0f, 1f, 0f), target) <= reach;
        }

        // How far below the ground the top has to be to count as buried.
        public const float BuriedTolerance = 0.15f;

        public static bool Buried(float top, float ground)
        {
            // Strictly below the tolerance: with ground at 10, a top of 9.8 is buried and 9.9 is
            // not.
            return top < ground - BuriedTolerance;
        }

        // The reach a settler works at, at most eight metres.
        public static float WorkDistance(float reach)
        {
            return System.Math.Min(8f, reach);
        }
    }
}
