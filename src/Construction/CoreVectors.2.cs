using UnityEngine;

// Bridges between Unity geometry and the pure value types the site check works in. The
// conversion is ours on purpose: the pure types carry no UnityEngine.Vector3, so the
// check stays testable without the engine in the process.
namespace VikingColonies.Construction
{
    internal static class CoreVectors
    {
        /// <summary>
        /// Each pair converts component by component, so a round trip through the pure types gives
        /// back the same x, y, z (and w) values.
        /// </summary>
        public static Core.Vec3 V(Vector3 v) { return new Core.Vec3(v.x, v.y, v.z); }
        public static Vector3 U(Core.Vec3 v) { return new Vector3(v.X, v.Y, v.Z); }
        /// <summary>
        /// Quaternion components keep Unity's x, y, z, w order on both sides; only the field names
        /// change case.
        /// </summary>
        public static Core.Quat Q(Quaternion q) { return new Core.Quat(q.x, q.y, q.z, q.w); }
        public static Quaternion U(Core.Quat q) { return new Quaternion(q.X, q.Y, q.Z, q.W); }
    }
}
