/*
 * Holds a room as packed keys on a local grid whose cell (0,0) sits at Origin, with axes turned by
 * Yaw and each cell a unit square centred on its integer point. World points are rotated into that
 * grid for containment tests, with or without a margin. Cells are rotated back out to test overlap
 * with footprints and to compare rooms for sharing a level or stacking. Encode writes the cells as
 * a bitmap over their bounds, and Decode bounds-checks and rebuilds them. Cells are fixed after
 * construction, so the bounds and sorted list never go stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>The cells of a found room, on the grid it was found on.</summary>
    public sealed class RoomShape
    {
        /// <summary>
        /// The shift by 10 and mask Span-1 in Key and Unkey both assume Span is 1024, giving
        /// coordinates -512 to 511.
        /// </summary>
        private const int Span = 1024;
        private const int Half = 512;
        /// <summary>Clamp for grid coordinates, so a far or bad point cannot overflow an int.</summary>
        private const int Far = 100000;
        private readonly HashSet<int> _cells = new HashSet<int>();
        /// <summary>
        /// These stay at their sentinels for an empty shape; Box, ContainsWithin and Encode check
        /// the count first.
        /// </summary>
        private int _minX = int.MaxValue;
        private int _maxX = int.MinValue;
        private int _minZ = int.MaxValue;
        private int _maxZ = int.MinValue;
        /// <summary>The cells above, sorted once on first use. Only the constructor adds cells.</summary>
        private List<int> _sorted;

        public RoomShape(Vec3 origin, float yawDegrees, IEnumerable<int> cells)
        {
            Origin = origin;
            Yaw = yawDegrees;
            Frame = Quat.Yaw(yawDegrees);
            if (cells == null)
            {
                return;
            }
            foreach (int key in cells)
            {
                // Out-of-range keys, including Key's -1, and duplicates are skipped, so bounds and
                // Count cover distinct valid cells only.
                if (key < 0 || key >= Span * Span || !_cells.Add(key))
                {
                    continue;
                }
                int x;
                int z;
                Unkey(key, out x, out z);
                _minX = Math.Min(_minX, x);
                _maxX = Math.Max(_maxX, x);
                _minZ = Math.Min(_minZ, z);
                _maxZ = Math.Max(_maxZ, z);
            }
        }

        /// <summary>World point of grid (0,0).</summary>
        public Vec3 Origin { get; }

        public float Yaw { get; }

        /// <summary>The yaw rotation, built once.</summary>
        private Quat Frame { get; }

        public int Count { get { return _cells.Count; } }

        /// <summary>A cell in range packed into one int; -1 when out of range.</summary>
        public static int Key(int x, int z)
        {
            // Example: (0,0) packs to 512*1024+512 = 524800, (-512,-512) to 0 and (511,511) to
            // 1048575, the highest key the constructor accepts.
            return x >= -Half && x < Half && z >= -Half && z < Half
                ? ((x + Half) << 10) | (z + Half)
                : -1;
        }

        public static void Unkey(int key, out int x, out int z)
        {
            x = (key >> 10) - Half;
            z = (key & (Span - 1)) - Half;
        }

        public bool Has(int x, int z)
        {
            int key = Key(x, z);
            return key >= 0 && _cells.Contains(key);
        }

        /// <summary>The inclusive box the cells span on the room's own grid; zeros when there are no cells.</summary>
        public void Box(out int minX, out int maxX, out int minZ, out int maxZ)
        {
            bool any = _cells.Count > 0;
            minX = any ? _minX : 0;
            maxX = any ? _maxX : 0;
            minZ = any ? _minZ : 0;
            maxZ = any ? _maxZ : 0;
        }

        /// <summary>The occupied cell whose centre is nearest a point, first in key order at ties. False when there are no cells.</summary>
        public bool NearestCell(Vec3 point, out int x, out int z)
        {
            x = 0;
            z = 0;
            float best = float.MaxValue;
            bool any = false;
            foreach (int key in Sorted())
            {
                int cx, cz;
                Unkey(key, out cx, out cz);
                Vec3 delta = (CentreOf(cx, cz) - point).Flat;
                float gap = delta.X * delta.X + delta.Z * delta.Z;
                // An equal gap does not replace the best, so ties keep the earlier cell in key
                // order.
                if (!any || !(gap >= best))
                {
                    any = true;
                    best = gap;
                    x = cx;
                    z = cz;
                }
            }
            return any;
        }

        /// <summary>Every occupied cell, in key order.</summary>
        public IEnumerable<int> Cells
        {
            get { return Sorted(); }
        }

        private List<int> Sorted()
        {
            // Built once on first use and reused.
            if (_sorted == null)
            {
                _sorted = new List<int>(_cells);
                _sorted.Sort();
            }
            return _sorted;
        }

        public void CellOf(Vec3 point, out int x, out int z)
        {
            // Rounding local+0.5 down picks the nearest integer, halves going up: 2.5 maps to 3,
            // 2.49 to 2, -0.5 to 0 and -0.51 to -1.
            Vec3 local = Frame.Inverse.Rotate(point - Origin);
            x = FloorToInt(local.X + 0.5f);
            z = FloorToInt(local.Z + 0.5f);
        }

        /// <summary>World centre of a grid cell; y stays the floor line.</summary>
        public Vec3 CentreOf(int x, int z)
        {
            return Origin + Frame.Rotate(new Vec3(x, 0f, z));
        }

        public bool Contains(Vec3 point)
        {
            int x;
            int z;
            CellOf(point, out x, out z);
            return Has(x, z);
        }

        /// <summary>Inside the cells, or within the margin of one.</summary>
        public bool ContainsWithin(Vec3 point, float margin)
        {
            if (_cells.Count == 0)
            {
                return false;
            }
            // The 0.01 lets points lying exactly at the margin count.
            margin = Math.Max(0f, margin) + 0.01f;
            Vec3 local = Frame.Inverse.Rotate(point - Origin);
            // Only cells inside the bounds whose squares could lie within the margin are scanned:
            // local.X 2.9 with margin 0.51 scans x from 2 to 3.
            int minX = Math.Max(_minX, FloorToInt(local.X - margin + 0.5f));
            int maxX = Math.Min(_maxX, FloorToInt(local.X + margin + 0.5f));
            int minZ = Math.Max(_minZ, FloorToInt(local.Z - margin + 0.5f));
            int maxZ = Math.Min(_maxZ, FloorToInt(local.Z + margin + 0.5f));
            for (int x = minX; x <= maxX; x++)
            {
                // Distance is taken per axis to the cell square, so the test region is a square
                // around each cell and a point past a corner by the margin on both axes still
                // counts.
                if (Math.Max(0f, Math.Abs(local.X - x) - 0.5f) > margin)
                {
                    continue;
                }
                for (int z = minZ; z <= maxZ; z++)
                {
                    if (Math.Max(0f, Math.Abs(local.Z - z) - 0.5f) <= margin && Has(x, z))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>True when a box lies over the room: its footprint against every occupied cell, so a shape off to the side of an empty middle still counts.</summary>
        public bool Overlaps(Footprint box)
        {
            // Each occupied cell becomes a 1 by 1 footprint turned by Yaw, so unoccupied cells
            // inside the bounds never count as overlap.
            Quat frame = Quat.Yaw(Yaw);
            foreach (int key in Sorted())
            {
                int x;
                int z;
                Unkey(key, out x, out z);
                if (new Footprint(CentreOf(x, z), frame, 0.5f, 0.5f).Overlaps(box))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The largest height gap (metres) between two rooms' origins that still counts as one level.</summary>
        public const float StoreyApart = 1.5f;

        /// <summary>True when two rooms are on one level (within StoreyApart) and most of the smaller one's cells lie in the other.</summary>
        public bool Shares(RoomShape other)
        {
            if (other == null || Count == 0 || other.Count == 0)
            {
                return false;
            }
            // Negated so that a NaN height difference fails both Shares and Stacks.
            if (!(Math.Abs(Origin.Y - other.Origin.Y) <= StoreyApart))
            {
                return false;
            }
            // Only the smaller room is tested against the larger, both ways when the counts are
            // equal.
            return (Count <= other.Count && MostOver(this, other)) || (other.Count <= Count && MostOver(other, this));
        }

        /// <summary>True when two rooms are more than StoreyApart apart in height and most of the smaller one's cells lie over the other.</summary>
        public bool Stacks(RoomShape other)
        {
            if (other == null || Count == 0 || other.Count == 0)
            {
                return false;
            }
            if (!(Math.Abs(Origin.Y - other.Origin.Y) > StoreyApart))
            {
                return false;
            }
            return (Count <= other.Count && MostOver(this, other)) || (other.Count <= Count && MostOver(other, this));
        }

        private static bool MostOver(RoomShape small, RoomShape big)
        {
            int over = 0;
            foreach (int key in small.Sorted())
            {
                int x;
                int z;
                Unkey(key, out x, out z);
                if (big.Contains(small.CentreOf(x, z)))
                {
                    over++;
                }
            }
            // A strict majority: 3 of 5 cells is enough, 2 of 5 is not.
            return over * 2 > small.Count;
        }

        public string Encode()
        {
            // Bits run row by row along z, lowest bit first: bounds 3 by 3 need 9 bits in 2 bytes,
            // and the cell at (minX+1, minZ+2) is index 7, bit 7 of byte 0.
            int w = _cells.Count == 0 ? 0 : _maxX - _minX + 1;
            int d = _cells.Count == 0 ? 0 : _maxZ - _minZ + 1;
            byte[] bits = new byte[(w * d + 7) / 8];
            foreach (int key in _cells)
            {
                int x;
                int z;
                Unkey(key, out x, out z);
                int index = (z - _minZ) * w + (x - _minX);
                bits[index >> 3] |= (byte)(1 << (index & 7));
            }
            // An empty shape writes box 0,0,0,0 and no bits, which Decode rejects, so it decodes
            // to null.
            return RecordCodec.Encode(
                new KeyValuePair<string, string>("ox", RecordCodec.FormatFloats(Origin.X)),
                new KeyValuePair<string, string>("oy", RecordCodec.FormatFloats(Origin.Y)),
                new KeyValuePair<string, string>("oz", RecordCodec.FormatFloats(Origin.Z)),
                new KeyValuePair<string, string>("yaw", RecordCodec.FormatFloats(Yaw)),
                new KeyValuePair<string, string>("box", w == 0 ? "0,0,0,0" : RecordCodec.FormatInt(_minX) + "," + RecordCodec.FormatInt(_minZ) + "," + RecordCodec.FormatInt(w) + "," + RecordCodec.FormatInt(d)),
                new KeyValuePair<string, string>("bits", Convert.ToBase64String(bits)));
        }

        public static RoomShape Decode(string text)
        {
            Dictionary<string, string> fields = RecordCodec.Decode(text);
            float[] ox = RecordCodec.ParseFloats(RecordCodec.Get(fields, "ox"), 1);
            float[] oy = RecordCodec.ParseFloats(RecordCodec.Get(fields, "oy"), 1);
            float[] oz = RecordCodec.ParseFloats(RecordCodec.Get(fields, "oz"), 1);
            float[] yaw = RecordCodec.ParseFloats(RecordCodec.Get(fields, "yaw"), 1);
            if (ox == null || oy == null || oz == null || yaw == null)
            {
                return null;
            }
            string[] box = RecordCodec.Get(fields, "box").Split(new[] { ',' });
            if (box.Length != 4)
            {
                return null;
            }
            // Unparsable numbers fall back to values that the range test below rejects.
            int minX = RecordCodec.ParseInt(box[0], int.MinValue);
            int minZ = RecordCodec.ParseInt(box[1], int.MinValue);
            int w = RecordCodec.ParseInt(box[2], 0);
            int d = RecordCodec.ParseInt(box[3], 0);
            // Keeps minX at least -512 and minX+w at most 512, the same for z, so every decoded
            // cell gets a valid Key.
            if (w < 1 || d < 1 || w > Span || d > Span || minX < -Half || minZ < -Half || minX > Half - w || minZ > Half - d)
            {
                return null;
            }
            byte[] bits;
            try
            {
                bits = Convert.FromBase64String(RecordCodec.Get(fields, "bits"));
            }
            catch (FormatException)
            {
                return null;
            }
            // The byte count must match the box exactly; padding bits after w*d are ignored.
            if (bits.Length != (w * d + 7) / 8)
            {
                return null;
            }
            List<int> cells = new List<int>();
            RoomShape shape;
            for (int i = 0; i < w * d; i++)
            {
                if ((bits[i >> 3] & (1 << (i & 7))) != 0)
                {
                    // i % w and i / w undo Encode's row-by-row layout.
                    cells.Add(Key(minX + (i % w), minZ + (i / w)));
                }
            }
            shape = new RoomShape(new Vec3(ox[0], oy[0], oz[0]), yaw[0], cells);
            // A record with no bits set gives null, as an empty shape does.
            return shape.Count == 0 ? null : shape;
        }

        /// <summary>Up to most cells, spread evenly over the sorted cells.</summary>
        public List<int> Samples(int most)
        {
            List<int> picked = new List<int>();
            if (most <= 0)
            {
                return picked;
            }
            List<int> all = Sorted();
            if (all.Count <= most)
            {
                picked.AddRange(all);
                return picked;
            }
            for (int i = 0; i < most; i++)
            {
                // Each pick is the middle of one of most equal slices, computed in double: 10
                // cells and most 4 give indices 1, 3, 6 and 8, always below the count.
                picked.Add(all[(int)((i + 0.5) * all.Count / most)]);
            }
            return picked;
        }

        public static bool ShelteredEnough(int sheltered, int sampled)
        {
            // At least half, unlike the strict majority in WhyNotSheltered: 3 of 6 is enough.
            return sampled > 0 && sheltered * 2 >= sampled;
        }

        private static int FloorToInt(float value)
        {
            // NaN maps to -Far and values past Far are clamped, so Key then returns -1 and the
            // point falls in no cell.
            return float.IsNaN(value) || value < -Far
                ? -Far
                : value > Far ? Far : (int)Math.Floor(value);
        }
    }
}
