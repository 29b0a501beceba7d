using System;

namespace VikingColonies.Core
{
    // The mod's own point or direction in the world, free of the engine so the rules can
    // be worked out and checked on their own. Same axes as the game: Y is up, Z forward,
    // X right (left-handed); angles in degrees.
    public struct Vec3 : IEquatable<Vec3>
    {
        public float X;
        public float Y;
        public float Z;

        public Vec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vec3 Zero => new Vec3(0f, 0f, 0f);

        /// <summary>How long the vector is.</summary>
        public float Length => (float)Math.Sqrt((double)X * X + (double)Y * Y + (double)Z * Z);

        /// <summary>The same direction with length 1, or zero when there is no direction to keep.</summary>
        public Vec3 Normalized
        {
            get
            {
                float length = Length;
                return length > 1e-5f ? new Vec3(X / length, Y / length, Z / length) : Zero;
            }
        }

        /// <summary>The same point laid on the ground: the height dropped.</summary>
        public Vec3 Flat => new Vec3(X, 0f, Z);

        public static float Distance(Vec3 a, Vec3 b) => (a - b).Length;

        public static float Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>The angle between two directions, in degrees from 0 to 180; 0 when either has no length.</summary>
        public static float Angle(Vec3 from, Vec3 to)
        {
            double lengths = (double)from.Length * to.Length;
            if (lengths < 1e-15) return 0f;
            double cos = Math.Max(-1.0, Math.Min(1.0, Dot(from, to) / lengths));
            return (float)(Math.Acos(cos) * 180.0 / Math.PI);
        }

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator *(Vec3 a, float d) => new Vec3(a.X * d, a.Y * d, a.Z * d);

        public bool Equals(Vec3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vec3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);

        public override string ToString() => $"({X:F2}, {Y:F2}, {Z:F2})";
    }
}
