/*
 * Works out where a worker stands to use a placed thing. Ring lays evenly spaced candidates on a
 * rectangle just outside a Footprint. Choose and ChooseWalkable pick from such a list by index: a
 * spot qualifies when the point one metre above it is within reach of the target, and among those
 * the nearest to the settler on the ground wins. Usability comes from callbacks by index, so the
 * spot list and any per-spot state must stay aligned.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>
/// Where a worker stands to use a placed thing, and the ring to test for it.
/// </summary>
public static class StandSpots
{
    /// <summary>Candidate standing spots just outside the footprint, walked round
    /// its perimeter at about <paramref name="spacing"/> apart.</summary>
    public static List<Vec3> Ring(Footprint f, float outside, float spacing)
    {
        float x = f.HalfX + outside;
        float z = f.HalfZ + outside;
        // Perimeter of the enlarged rectangle, whose sides are 2x and 2z, each twice.
        float length = 4 * (x + z);

        // At least four points. Example: HalfX 2, HalfZ 1, outside 0.5, spacing 1 gives x 2.5, z
        // 1.5, length 16 and count 16.
        int count = System.Math.Max(4, (int)System.Math.Ceiling(length / System.Math.Max(0.5f, spacing)));
        var points = new List<Vec3>(count);

        for (int i = 0; i < count; i++)
        {
            float d = length * i / count;
            float u, w;

            // d walks from corner (-x, -z) along the -z edge, up the +x side, back along +z and
            // down the -x side.
            if (d < 2 * x) { u = -x + d; w = -z; }
            else if (d < 2 * x + 2 * z) { u = x; w = -z + (d - 2 * x); }
            else if (d < 4 * x + 2 * z) { u = x - (d - 2 * x - 2 * z); w = z; }
            else { u = -x; w = z - (d - 4 * x - 2 * z); }

            points.Add(f.ToWorld(u, w));
        }
        return points;
    }

    /// <summary>
    /// The usable spot within reach of the target that is nearest the settler,
    /// keeping the current one while it still qualifies.
    /// </summary>
    public static int Choose(IReadOnlyList<Vec3> spots, Vec3 target, float reach,
                              Vec3 settler, System.Func<int, bool> usable, int current = -1)
    {
        // Reach is measured from a metre above the spot.
        var lift = new Vec3(0, 1, 0);

        // The current spot is kept while it is usable and in reach, even if another is nearer.
        if (current >= 0 && current < spots.Count
            && usable(current) && Vec3.Distance(spots[current] + lift, target) <= reach)
            return current;

        int best = -1;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < spots.Count; i++)
            if (usable(i) && Vec3.Distance(spots[i] + lift, target) <= reach)
            {
                // Nearness is on the ground plane only, and strict less-than keeps the lower index
                // on ties.
                float d = Vec3.Distance(spots[i].Flat, settler.Flat);
                if (d < bestDistance) { best = i; bestDistance = d; }
            }
        return best;
    }

    /// <summary>Like <see cref="Choose"/>, but asks whether the settler can walk
    /// to the point itself. The caller owns the world ray so this core does not
    /// depend on Valheim's physics layer masks or ground-height method.</summary>
    public static int ChooseWalkable(IReadOnlyList<Vec3> spots, Vec3 target,
                                     float reach, Vec3 settler,
                                     System.Func<int, bool> walkable)
    {
        var lift = new Vec3(0, 1, 0);
        var near = new List<int>();
        for (int i = 0; i < spots.Count; i++)
            if (Vec3.Distance(spots[i] + lift, target) <= reach)
                near.Add(i);

        // Sorted nearest first, so the first to pass walkable is the nearest walkable spot and
        // later ones are never asked.
        near.Sort((a, b) =>
        {
            float da = Vec3.Distance(spots[a].Flat, settler.Flat);
            return da.CompareTo(Vec3.Distance(spots[b].Flat, settler.Flat));
        });

        foreach (int candidate in near)
            if (walkable(candidate))
                return candidate;
        return -1;
    }
}
