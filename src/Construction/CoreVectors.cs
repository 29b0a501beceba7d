/*
 * Converts between Unity's Vector3 and Quaternion and the Core Vec3 and Quat types, copying each
 * component as it is with no normalisation. The two U overloads are picked by argument type.
 */
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
	/// <summary>The one place a Unity vector becomes a Core vector and back.</summary>
	internal static class CoreVectors
	{
		public static Vec3 V(this Vector3 v)
		{
			return new Vec3(v.x, v.y, v.z);
		}

		public static Vector3 U(this Vec3 v)
		{
			return new Vector3(v.X, v.Y, v.Z);
		}

		public static Quat Q(this Quaternion q)
		{
			return new Quat(q.x, q.y, q.z, q.w);
		}

		public static Quaternion U(this Quat q)
		{
			return new Quaternion(q.X, q.Y, q.Z, q.W);
		}
	}
}
