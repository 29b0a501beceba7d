using System;

namespace VikingColonies.Core
{
    // The mod's own rotation, free of the engine: a quaternion with the game's conventions
    // (left-handed, Y up, angles in degrees, Euler angles applied Z first, then X, then Y).
    public struct Quat : IEquatable<Quat>
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Quat(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public static Quat Identity => new Quat(0f, 0f, 0f, 1f);

        /// <summary>A turn about the up axis by so many degrees (positive turns forward toward right).</summary>
        public static Quat Yaw(float degrees) => Euler(0f, degrees, 0f);

        /// <summary>The rotation for Euler angles in degrees: about Z, then X, then Y.</summary>
        public static Quat Euler(float x, float y, float z)
        {
            Quat qx = Axis(1f, 0f, 0f, x);
            Quat qy = Axis(0f, 1f, 0f, y);
            Quat qz = Axis(0f, 0f, 1f, z);
            return qy * qx * qz;
        }

        public static Quat Euler(Vec3 angles) => Euler(angles.X, angles.Y, angles.Z);

        private static Quat Axis(float x, float y, float z, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quat(x * s, y * s, z * s, (float)Math.Cos(half));
        }

        /// <summary>The same rotation with length 1; the identity when there is nothing to keep.</summary>
        public Quat Normalized
        {
            get
            {
                double length = Math.Sqrt((double)X * X + (double)Y * Y + (double)Z * Z + (double)W * W);
                if (length < 1e-6) return Identity;
                return new Quat((float)(X / length), (float)(Y / length), (float)(Z / length), (float)(W / length));
            }
        }

        /// <summary>The rotation that undoes this one.</summary>
        public Quat Inverse
        {
            get
            {
                float norm = X * X + Y * Y + Z * Z + W * W;
                if (norm < 1e-12f) return Identity;
                return new Quat(-X / norm, -Y / norm, -Z / norm, W / norm);
            }
        }

        /// <summary>The vector turned by this rotation.</summary>
        public Vec3 Rotate(Vec3 v)
        {
            // v' = v + 2w(q x v) + 2 q x (q x v), for a unit quaternion q = (x, y, z, w).
            float tx = 2f * (Y * v.Z - Z * v.Y);
            float ty = 2f * (Z * v.X - X * v.Z);
            float tz = 2f * (X * v.Y - Y * v.X);
            return new Vec3(
                v.X + W * tx + (Y * tz - Z * ty),
                v.Y + W * ty + (Z * tx - X * tz),
                v.Z + W * tz + (X * ty - Y * tx));
        }

        public static float Dot(Quat a, Quat b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;

        /// <summary>The angle in degrees (0 to 180) of the turn that takes one rotation to the other.</summary>
        public static float Angle(Quat a, Quat b)
        {
            double dot = Math.Min(Math.Abs((double)Dot(a.Normalized, b.Normalized)), 1.0);
            return dot > 1.0 - 1e-6 ? 0f : (float)(2.0 * Math.Acos(dot) * 180.0 / Math.PI);
        }

        /// <summary>The rotation b followed by a (a * b turns by b first).</summary>
        public static Quat operator *(Quat a, Quat b)
            => new Quat(
                a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
                a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
                a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

        public bool Equals(Quat other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
        public override bool Equals(object obj) => obj is Quat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);

        public override string ToString() => $"({X:F4}, {Y:F4}, {Z:F4}, {W:F4})";
    }
}
