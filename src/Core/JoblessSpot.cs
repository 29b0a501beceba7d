/*
 * Gives each idle settler a fixed place near the hall. His id is hashed into a bearing and a
 * radius of 5 to 10 m, and Candidates fans five points around that bearing. Ask lifts the points
 * to the hall's height for the stand check.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // Where a man with nothing to do is parked — standing near the hall, a few metres off it, a
    // different way round for each settler, so they aren't standing in a row.
    public static class JoblessSpot
    {
        public const float MinRadius = 5f;
        public const float MaxRadius = 10f;
        // Turns either side of his own bearing, in degrees, best first.
        static readonly double[] Turns = { 0, 20, -20, 40, -40 };

        public static GroundPoint For(GroundPoint hall, string settlerId)
        {
            return Candidates(hall, settlerId)[0];
        }

        // The whole fan he could stand on, best first.
        public static List<GroundPoint> Candidates(GroundPoint hall, string settlerId)
        {
            uint h = StableHash(settlerId);
            // Example: a hash whose remainder by 3600 is 900 gives 90 degrees, and a quotient
            // whose remainder by 1000 is 500 gives a radius of 7.5 m.
            double bearing = (h % 3600u) / 3600.0 * 2 * Math.PI;
            float radius = MinRadius + (h / 3600u % 1000u) / 1000f * (MaxRadius - MinRadius);
            var all = new List<GroundPoint>(Turns.Length);
            foreach (double turn in Turns)
            {
                double a = bearing + turn * Math.PI / 180.0;
                all.Add(new GroundPoint(hall.X + (float)(Math.Cos(a) * radius), hall.Z + (float)(Math.Sin(a) * radius)));
            }
            return all;
        }

        public static StandAsk Ask(Vec3 hall, float groundY, IList<GroundPoint> spots,
                                   IEnumerable<FireRing> fires, IEnumerable<Vec3> doors)
        {
            var candidates = new List<Vec3>(spots.Count);
            foreach (var p in spots) candidates.Add(new Vec3(p.X, hall.Y, p.Z));
            // The spots take the hall's Y, while groundY sets BandY. Fire rings and doors are
            // passed on, with a 2 m door gap.
            return new StandAsk { Anchor = hall, BandY = groundY, Ground = StandOn.GroundOrFloor,
                                  Candidates = candidates, Fires = fires, Doors = doors, DoorGap = 2f };
        }

        static uint StableHash(string text)
        {
            unchecked
            {
                uint h = 2166136261;   // FNV-1a
                foreach (char c in text ?? "") { h ^= c; h *= 16777619; }
                return h;
            }
        }
    }
}
