/*
 * Wraps a RoomShape as a Footprint. The base box is the rectangle around the cells, turned by the
 * shape's yaw and widened by the margin, while point and overlap tests go back to the cells
 * themselves. The margin is clamped at zero and carried into every test, Grow returns a new
 * outline, and an optional list of ways out lets LeadsOutAt match doorways.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>The inside of a found room, set by its cells; optionally grown by a margin.</summary>
    public sealed class RoomOutline : Footprint
    {
        /// <summary>
        /// Distances tried past a door, nearer first.
        /// </summary>
        private static readonly float[] InnerLooks = { 0.75f, 1.25f };
        private const float LeadsOutReach = 0.2f;
        private readonly IReadOnlyList<Vec3> _waysOut;
        private bool _hasMiddle;
        private Vec3 _middle;

        /// <summary>
        /// Cells are unit squares centred on integer points, so the box runs from x0-0.5 to x1+0.5:
        /// cells -2 to 1 give half 2 and centre -0.5.
        /// </summary>
        public RoomOutline(RoomShape shape, float margin, IReadOnlyList<Vec3> waysOut = null)
            : base(BoxMiddle(shape), Quat.Yaw(shape.Yaw), BoxHalf(shape, true) + Math.Max(0f, margin), BoxHalf(shape, false) + Math.Max(0f, margin))
        {
            Shape = shape;
            Margin = Math.Max(0f, margin);
            _waysOut = waysOut;
        }

        public RoomShape Shape { get; }

        public float Margin { get; }

        private static Vec3 BoxMiddle(RoomShape shape)
        {
            int x0, x1, z0, z1;
            shape.Box(out x0, out x1, out z0, out z1);
            return shape.Origin + Quat.Yaw(shape.Yaw).Rotate(new Vec3((x0 + x1) / 2f, 0f, (z0 + z1) / 2f));
        }

        private static float BoxHalf(RoomShape shape, bool alongX)
        {
            int x0, x1, z0, z1;
            shape.Box(out x0, out x1, out z0, out z1);
            // An empty shape gives zero half-sizes.
            return shape.Count == 0 ? 0f : ((alongX ? x1 - x0 + 1 : z1 - z0 + 1) / 2f);
        }

        /// <summary>Inside the cells, or within the margin of one.</summary>
        public override bool Contains(Vec3 point)
        {
            // With zero margin the exact cell test is used, without the 0.01 tolerance of
            // ContainsWithin.
            return Margin > 0f ? Shape.ContainsWithin(point, Margin) : Shape.Contains(point);
        }

        public override Footprint Grow(float margin)
        {
            // A negative margin can shrink the outline only down to zero margin; the ways out
            // carry over.
            return new RoomOutline(Shape, Math.Max(0f, Margin + margin), _waysOut);
        }

        public override List<Vec3> GridPoints(float spacing)
        {
            // The base grid spans the whole box; points outside the cells are dropped.
            return base.GridPoints(spacing).Where(Contains).ToList();
        }

        public override bool Overlaps(Footprint other)
        {
            // This margin is applied by growing the other footprint, which the shape tests against
            // each cell.
            return Shape.Overlaps(other.Grow(Margin));
        }

        /// <summary>The centre of the occupied cell nearest the box centre; the box centre when there are no cells.</summary>
        public override Vec3 Middle
        {
            get
            {
                // Cached after the first read, which holds because a shape's cells never change.
                if (_hasMiddle)
                {
                    return _middle;
                }
                int x;
                int z;
                _middle = Shape.NearestCell(Centre, out x, out z) ? Shape.CentreOf(x, z) : Centre;
                _hasMiddle = true;
                return _middle;
            }
        }

        public override int InnerSide(Vec3 door, Vec3 forward)
        {
            // If both sides are in the room, 0 is returned at once; if neither is, the next
            // distance is tried, and 0 follows when none decides.
            foreach (float look in InnerLooks)
            {
                bool front = Shape.Contains(DoorRules.OnSide(door, forward, 1, look));
                bool back = Shape.Contains(DoorRules.OnSide(door, forward, -1, look));
                if (front && back)
                {
                    return 0;
                }
                if (front)
                {
                    return 1;
                }
                if (back)
                {
                    return -1;
                }
            }
            return 0;
        }

        public override bool OnInnerSide(Vec3 door, Vec3 forward, Vec3 point)
        {
            int side = InnerSide(door, forward);
            return side != 0
                && Vec3.Distance(point.Flat, DoorRules.OnSide(door, forward, side, 1f).Flat)
                    < Vec3.Distance(point.Flat, DoorRules.OnSide(door, forward, -side, 1f).Flat);
        }

        public bool LeadsOutAt(Vec3 doorway)
        {
            if (_waysOut == null)
            {
                return false;
            }
            foreach (Vec3 way in _waysOut)
            {
                // Any way out within 0.2 of the doorway, comparing Flat positions, counts; with no
                // list nothing leads out.
                if (Vec3.Distance(way.Flat, doorway.Flat) <= LeadsOutReach)
                {
                    return true;
                }
            }
            return false;
        }

    }
}
