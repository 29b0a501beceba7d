using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Where a citizen without work stands during the day: a spot around the hall, with a bearing
    /// and a distance hashed from their id alone, so it stays the same as long as the hall and the
    /// citizen stand.
    /// </summary>
    public static class JoblessSpot
    {
        /// <summary>The distance band around the hall.</summary>
        public const float MinRadius = 5f;
        public const float MaxRadius = 10f;

        public static GroundPoint For(GroundPoint hall, string settlerId)
        {
            uint hash = 2166136261u;
            string text = settlerId ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                hash ^= c;
                hash *= 16777619u;
            }
            // 3600 bearings of 0.1°, 1000 distances across the band.
            double angle = hash % 3600u / 3600.0 * 2.0 * Math.PI;
            // The hash is divided by 3600 so the distance does not follow the bearing digits; 0 to
            // 999 spans 5 to 10 metres.
            float radius = MinRadius + (float)(hash / 3600u % 1000u) / 1000f * (MaxRadius - MinRadius);
            return new GroundPoint(hall.X + (float)(Math.Cos(angle) * radius),
                hall.Z + (float)(Math.Sin(angle) * radius));
        }
    }
}
