/*
 * Describes fires as ground circles and checks whether a rescue spot lies outside all of them plus
 * a margin; the check itself is done by StandPlace.ClearOfFires.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>A fire's position on the ground and how far it reaches.</summary>
    public struct FireRing
    {
        public readonly float X;
        public readonly float Z;
        public readonly float Radius;

        public FireRing(float x, float z, float radius)
        {
            X = x;
            Z = z;
            Radius = radius;
        }
    }

    /// <summary>
    /// Passes FireMargin to the shared stand-place fire check.
    /// </summary>
    public static class RescueSpot
    {
        /// <summary>How far beyond a fire's reach a rescue spot has to be.</summary>
        public const float FireMargin = 1.5f;

        public static bool ClearOfFires(float x, float z, IEnumerable<FireRing> fires)
        {
            return StandPlace.ClearOfFires(x, z, fires, FireMargin);
        }
    }
}
