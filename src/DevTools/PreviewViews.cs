/*
 * The set angles vc_preview takes its pictures from: each a named eye and a point looked at, in
 * the design's own axes round its origin, far enough out that the whole box is in the picture.
 */
using System;
using System.Collections.Generic;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal static class PreviewViews
    {
        /// <summary>A picture's name, where the camera stands and what it looks at.</summary>
        internal sealed class View
        {
            public string Name;
            public Vec3 Eye;
            public Vec3 Look;
        }

        /// <summary>The views that also get a picture in the Hammer's support colours.</summary>
        public static readonly string[] LoadViews = { "front", "side" };

        // Which way each eye lies from the box's middle, the design's front being +z.
        private static readonly (string Name, Vec3 Way)[] Ways =
        {
            ("front", new Vec3(0f, 0.35f, 1f)),
            ("back", new Vec3(0f, 0.35f, -1f)),
            ("side", new Vec3(1f, 0.35f, 0f)),
            ("corner", new Vec3(-1f, 0.6f, 1f)),
            ("top", new Vec3(0f, 1f, 0.05f)),
        };

        /// <summary>
        /// The views of a box from min to max, for a camera of this vertical field of view (degrees)
        /// and width over height; each eye stands back until the box's bounding sphere fits the
        /// narrower of the two angles.
        /// </summary>
        public static List<View> For(Vec3 min, Vec3 max, float fov, float aspect)
        {
            Vec3 middle = (min + max) * 0.5f;
            float radius = Math.Max(1f, (max - min).Length * 0.5f);
            double vertical = fov * Math.PI / 180.0;
            double horizontal = 2.0 * Math.Atan(Math.Tan(vertical / 2.0) * aspect);
            double half = Math.Min(vertical, horizontal) / 2.0;
            float distance = (float)(radius / Math.Sin(half));
            var views = new List<View>();
            foreach (var (name, way) in Ways)
            {
                views.Add(new View { Name = name, Eye = middle + way.Normalized * distance, Look = middle });
            }
            return views;
        }
    }
}
