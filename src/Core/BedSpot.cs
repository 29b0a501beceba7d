/*
 * Chooses where a thrall stands beside his own bed. Candidates builds four spots around the bed
 * from its rotation and sorts them by flat distance to his chest. Ask then wraps those spots,
 * together with the fire and wall rules, into a StandAsk for whatever resolves standing spots.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Where a thrall stands while he wakes or goes to sleep: beside his own bed.
    public static class BedSpot
    {
        public const float HalfWidth = 0.6f;
        public const float HalfLength = 1.4f;
        public const float Clearance = 0.6f;

        // The spots to test, each at the height of `chest`: off either end of the bed and
        // off either side, nearest to the chest first.
        public static IReadOnlyList<Vec3> Candidates(Vec3 bed, Quat rotation, Vec3 chest)
        {
            // Flat drops the height before normalizing, so a tilted bed still gives level
            // directions along its length and across it.
            var along = rotation.Rotate(new Vec3(1, 0, 0)).Flat.Normalized;
            var side = rotation.Rotate(new Vec3(0, 0, 1)).Flat.Normalized;
            // The end spots sit 1.2 from the bed's centre and the side spots 2; every spot takes
            // the chest's height, not the bed's.
            float end = 1.2F;   // off either end
            float reach = 2F;   // off either side

            // Nearer his chest first. OrderBy is stable, so ties keep the order above.
            return new[] {
                bed + along * end, bed - along * end, bed + side * reach, bed - side * reach
            }.Select(s => new Vec3(s.X, chest.Y, s.Z)).OrderBy(s => Vec3.Distance(s.Flat, chest.Flat)).ToList();
        }

        // The question of where to stand, among `spots`, kept off the fires and not across
        // a wall from the chest. `reached` is whether he can get there.
        public static StandAsk Ask(Vec3 chest, IReadOnlyList<Vec3> spots,
            IEnumerable<FireRing> fires, Func<Vec3, bool> reached)
        {
            // Both the anchor and the wall test start at the chest, so a spot is accepted only if
            // it is not across a wall from there; Candidates is copied into a new list.
            return new StandAsk
            {
                Anchor = chest,
                Ground = StandOn.AsGiven,
                Candidates = spots.ToList(),
                Fires = fires,
                FireGap = 0.8f,
                Body = StandBody.AmongFurniture,
                WallFrom = chest,
                Own = reached
            };
        }
    }
}
