using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // Where a man may stand to work on one of the pieces of a building that has to be
    // reached and cannot be reached from where it is. They are put round its own
    // footprint rather than on the pieces, because the pieces are what stood in the way:
    // a man walking from the middle of a hut's south wall to one of its raised northern
    // corners passes under every lower one on the way and never finds himself somewhere
    // the work can be done.
    public static class StandSpots
    {
        // Evenly spaced points round the outside of the footprint, at most `spacing`
        // apart, starting from the south-west corner and going round by the south, the
        // east, the north and the west. `outside` is how far clear of the walls they
        // stand; it has to cover a man and whatever carries him, or he stands where his
        // own body does not fit.
        public static List<Vec3> Ring(Footprint f, float outside, float spacing)
        {
            float a = f.HalfX + outside, b = f.HalfZ + outside;
            // The ring's full length round a rectangle of half-sizes a and b.
            float perimeter = 2f * (2f * a + 2f * b);
            spacing = Math.Max(0.5f, spacing);
            // At least four spots; the actual gap is perimeter / n, never above spacing.
            int n = Math.Max(4, (int)Math.Ceiling(perimeter / spacing));
            var spots = new List<Vec3>(n);
            for (int i = 0; i < n; i++)
            {
                float p = perimeter * i / n, x, z;
                // p walks the south side, then east, north and west, each measured from its own
                // starting corner.
                if (p < 2f * a) { x = -a + p; z = -b; }
                else if (p < 2f * a + 2f * b) { x = a; z = -b + (p - 2f * a); }
                else if (p < 4f * a + 2f * b) { x = a - (p - 2f * a - 2f * b); z = b; }
                else { x = -a; z = b - (p - 4f * a - 2f * b); }
                spots.Add(f.ToWorld(x, z));
            }
            return spots;
        }

        // The spot a man should work from, given where the piece is and how far his
        // hammer reaches. `usable` says whether a spot may be used at all.
        //
        // He keeps the spot he is on if it still reaches, rather than going to the nearest
        // one of several that all do; a man moving between two equally good spots while he
        // works is walking for no reason. Otherwise the nearest usable spot that reaches is
        // taken, or none.
        public static int Choose(IReadOnlyList<Vec3> spots, Vec3 target, float reach, Vec3 settler,
                                 Func<int, bool> usable, int current = -1)
        {
            // Reach is judged from one metre above the spot, about where the man's hands are, not
            // from his feet.
            var at = new Vec3(0f, 1f, 0f);
            if (current >= 0 && current < spots.Count && usable(current)
                && Vec3.Distance(spots[current] + at, target) <= reach) return current;
            int chosen = -1;
            float nearest = float.MaxValue;
            for (int i = 0; i < spots.Count; i++)
            {
                if (!usable(i) || Vec3.Distance(spots[i] + at, target) > reach) continue;
                // Among reaching spots the one nearest him on the ground is taken.
                float d = Vec3.Distance(spots[i].Flat, settler.Flat);
                if (d < nearest) { chosen = i; nearest = d; }
            }
            return chosen;
        }
    }
}
