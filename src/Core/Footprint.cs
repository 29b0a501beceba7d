/*
 * Models an oriented rectangle on the ground, given by a centre, a rotation and half-sizes along
 * its own X and Z. Points and segments are turned into the box's local frame by the inverse
 * rotation. There, containment, segment entry by clipping and the separating-axis overlap test
 * become plain comparisons against HalfX and HalfZ. Around builds a box from world points, Grow
 * and GridPoints derive shapes or samples, and virtual members let a room outline answer
 * differently, with Overlaps handing over to a RoomOutline.
 */
namespace VikingColonies.Core;

/// <summary>
/// A placed thing's ground: centre, box, and facing.
/// </summary>
public class Footprint
{
    public Footprint(Vec3 centre, Quat rotation, float halfX, float halfZ)
    {
        Centre = centre;
        // Normalised once here, so later Inverse and Rotate calls act as a pure turn.
        Rotation = rotation.Normalized;
        HalfX = halfX;
        HalfZ = halfZ;
    }

    public Vec3 Centre { get; }
    public Quat Rotation { get; }
    public float HalfX { get; }
    public float HalfZ { get; }

    /// <summary>
    /// The box around the given points, turned to the rotation and widened by the margin.
    /// </summary>
    /// <param name="points">World positions of the part's corners, say.</param>
    /// <param name="centre">The ghost's world position.</param>
    /// <param name="rotation">The ghost's world rotation.</param>
    /// <param name="margin">Added to every side, in metres.</param>
    public static Footprint Around(System.Collections.Generic.IReadOnlyList<Vec3> points,
                                   Vec3 centre, Quat rotation, float margin)
    {
        // Points are taken into the ghost's local frame, where a plain minimum and maximum give
        // the box.
        var inverse = rotation.Normalized.Inverse;
        var min = Vec3.Zero;
        var max = Vec3.Zero;
        // With no points, min and max stay zero, which gives a box of half-size margin at the
        // ghost's centre.
        bool any = false;

        foreach (var t in points)
        {
            var local = inverse.Rotate(t - centre);
            // The first point seeds min and max; Y is never used, because the centre is rebuilt
            // with Y 0.
            if (!any) { min = max = local; any = true; }
            else
            {
                min = new Vec3(System.Math.Min(min.X, local.X), 0, System.Math.Min(min.Z, local.Z));
                max = new Vec3(System.Math.Max(max.X, local.X), 0, System.Math.Max(max.Z, local.Z));
            }
        }

        // The box's middle may sit off the ghost's centre, so it is turned back to world; for
        // example, local X from -1 to 3 gives centre X 1 and half-size 2 plus margin.
        var centreLocal = new Vec3((min.X + max.X) / 2f, 0, (min.Z + max.Z) / 2f);
        var worldCentre = centre + rotation.Normalized.Rotate(centreLocal);

        return new Footprint(
            worldCentre,
            rotation,
            (max.X - min.X) / 2f + margin,
            (max.Z - min.Z) / 2f + margin);
    }

    public virtual bool Contains(Vec3 point)
    {
        // Y is ignored after the inverse turn, and points on an edge count as inside.
        var local = Rotation.Inverse.Rotate(point - Centre);
        return System.Math.Abs(local.X) <= HalfX && System.Math.Abs(local.Z) <= HalfZ;
    }

    /// <summary>Segment [<paramref name="from"/>, <paramref name="to"/>] meets the
    /// box.</summary>
    public bool Crosses(Vec3 from, Vec3 to)
        => !float.IsPositiveInfinity(Enters(from, to));

    /// <summary>The fraction along [<paramref name="from"/>,
    /// <paramref name="to"/>] where the segment first enters the box; infinity if
    /// it never does. Liang–Barsky clipping.</summary>
    public float Enters(Vec3 from, Vec3 to)
    {
        var f = Rotation.Inverse.Rotate(from - Centre);
        var t = Rotation.Inverse.Rotate(to - Centre);

        // enter and leave bound the inside part as fractions, from 0 at from to 1 at to, and each
        // side narrows them.
        float enter = 0, leave = 1;
        // The four calls are the -X, +X, -Z and +Z sides. Example: from at local X -4, to at 4, Z
        // 0, HalfX 2: the -X side gives -2 / -8 = 0.25 as enter, and the +X side gives 6 / 8 =
        // 0.75 as leave, so the result is 0.25.
        if (!Clip(-(t.X - f.X), f.X + HalfX, ref enter, ref leave)
            || !Clip(t.X - f.X, HalfX - f.X, ref enter, ref leave)
            || !Clip(-(t.Z - f.Z), f.Z + HalfZ, ref enter, ref leave)
            || !Clip(t.Z - f.Z, HalfZ - f.Z, ref enter, ref leave))
            return float.PositiveInfinity;

        // A segment that starts inside returns 0.
        return enter;
    }

    static bool Clip(float towards, float room, ref float enter, ref float leave)
    {
        // Parallel to this side: inside or out for the whole way.
        if (System.Math.Abs(towards) < 1e-6f) return room >= 0;

        // A negative towards means entering through this side, so the crossing can only raise
        // enter; otherwise it can only lower leave. Enter passing leave is a miss.
        float crossing = room / towards;
        if (towards < 0) { if (crossing > leave) return false; if (crossing > enter) enter = crossing; }
        else { if (crossing < enter) return false; if (crossing < leave) leave = crossing; }
        return true;
    }

    public Vec3 ToWorld(float localX, float localZ)
        => Centre + Rotation.Rotate(new Vec3(localX, 0f, localZ));

    /// <summary>
    /// Corners in order round the edge, starting at local minimum X and Z.
    /// </summary>
    public Vec3[] Corners()
        => new[]
        {
            ToWorld(-HalfX, -HalfZ), ToWorld(HalfX, -HalfZ),
            ToWorld(HalfX, HalfZ),   ToWorld(-HalfX, HalfZ),
        };

    /// <summary>The same box, bigger by <paramref name="margin"/> on every side.</summary>
    public virtual Footprint Grow(float margin)
        => new(Centre, Rotation, HalfX + margin, HalfZ + margin);

    /// <summary>Grid points over the box at about the given spacing, corners
    /// included.</summary>
    public virtual System.Collections.Generic.List<Vec3> GridPoints(float spacing)
    {
        // Spacing under 0.5 is raised to 0.5, and counts round up, so real spacing is at most that
        // asked. Example: HalfX 1.5 with spacing 1 gives nx = 3, so four columns 1 apart.
        spacing = System.Math.Max(0.5f, spacing);
        int nx = System.Math.Max(1, (int)System.Math.Ceiling(2 * HalfX / spacing));
        int nz = System.Math.Max(1, (int)System.Math.Ceiling(2 * HalfZ / spacing));

        var points = new System.Collections.Generic.List<Vec3>((nx + 1) * (nz + 1));
        for (int i = 0; i <= nx; i++)
            for (int j = 0; j <= nz; j++)
                points.Add(ToWorld(
                    -HalfX + 2 * HalfX * i / nx,
                    -HalfZ + 2 * HalfZ * j / nz));
        return points;
    }

    /// <summary>Do these two overlap on the ground? Separating-axis test.</summary>
    public virtual bool Overlaps(Footprint other)
    {
        // A room outline answers for itself.
        if (other is RoomOutline) return other.Overlaps(this);
        // Offset between centres, flattened; the boxes are apart if, on any of the four edge axes,
        // it exceeds the two half-widths projected onto that axis.
        var d = (other.Centre - Centre).Flat;
        var axes = new[]
        {
            Axis(1, 0), Axis(0, 1),
            other.Axis(1, 0), other.Axis(0, 1),
        };

        foreach (var axis in axes)
        {
            if (System.Math.Abs(Vec3.Dot(d, axis)) > Reach(axis) + other.Reach(axis))
                return false;
        }

        return true;
    }

    /// <summary>Which side of a doorway this footprint's centre is on.</summary>
    public virtual int InnerSide(Vec3 door, Vec3 forward)
        => DoorRules.SideOf(door, forward, Centre);

    /// <summary>The middle of the room inside.</summary>
    public virtual Vec3 Middle => Centre;

    /// <summary>Whether <paramref name="point"/> is on the side of
    /// <paramref name="door"/> this footprint sits — see <see cref="InnerSide"/>.</summary>
    public virtual bool OnInnerSide(Vec3 door, Vec3 forward, Vec3 point)
        => DoorRules.SideOf(door, forward, point) == DoorRules.SideOf(door, forward, Centre);

    /// <summary>
    /// Unit ground direction, in world, of one local axis.
    /// </summary>
    Vec3 Axis(float x, float z)
        => Rotation.Rotate(new Vec3(x, 0, z)).Flat.Normalized;

    /// <summary>
    /// Half the box's width as projected onto axis.
    /// </summary>
    float Reach(Vec3 axis)
        => HalfX * System.Math.Abs(Vec3.Dot(Axis(1, 0), axis))
         + HalfZ * System.Math.Abs(Vec3.Dot(Axis(0, 1), axis));
}
