/*
 * Computes four standing spots around a bed, one beyond each side and one beyond each end, all at
 * the chest's height and sorted by flat distance to the chest.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Where something can stand beside a bed: the four sides of the bed, with room to spare,
    // closest to the chest first.
    public static class BedSpot
    {
        // The bed's footprint, in metres.
        public const float HalfWidth = 0.6f;
        public const float HalfLength = 1.4f;
        public const float Clearance = 0.6f; // empty floor the bed needs around itself

        // Every place worth trying, closest to the chest first: either side of the bed, then
        // either end.
        public static IReadOnlyList<Vec3> Candidates(Vec3 bed, Quat rotation, Vec3 chest)
        {
            // HalfWidth across the bed's own width, HalfLength along its length
            Vec3 right = rotation.Rotate(new Vec3(1f, 0f, 0f)).Flat.Normalized;
            Vec3 forward = rotation.Rotate(new Vec3(0f, 0f, 1f)).Flat.Normalized;
            // With the constants as set, the side spots lie 0.6 + 0.6 = 1.2 m from the bed's
            // centre and the end spots 1.4 + 0.6 = 2.0 m.
            float clearWidth = HalfWidth + Clearance;
            float clearLength = HalfLength + Clearance;

            var spots = new[]
            {
                bed + right * clearWidth,
                bed + right * -clearWidth,
                bed + forward * clearLength,
                bed + forward * -clearLength,
            };
            // Every spot takes the chest's height, not the bed's. OrderBy is stable, so spots at
            // equal distance keep the order right, left, front, back.
            return spots.Select(spot => new Vec3(spot.X, chest.Y, spot.Z))
                .OrderBy(spot => Vec3.Distance(spot.Flat, chest.Flat))
                .ToList();
        }
    }
}
