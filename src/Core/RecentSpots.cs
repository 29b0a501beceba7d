/*
 * Keeps points with the time each was noted and answers whether a point lies near one that still
 * counts. Add prunes stale and future-dated entries before it appends. Near checks age itself,
 * since entries can expire between calls to Add.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Spots noted with the time they were noted. A spot older than the maximum age, or noted later than now, no
    // longer counts.
    public sealed class RecentSpots
    {
        public RecentSpots(double maxAgeSeconds) { _maxAge = maxAgeSeconds; }

        public void Add(Vec3 point, double now)
        {
            _spots.RemoveAll(s => now - s.Value > _maxAge || now < s.Value);
            _spots.Add(new KeyValuePair<Vec3, double>(point, now));
        }

        public bool Near(Vec3 point, float radius, double now)
        {
            // A spot exactly the maximum age old still counts. Only the Flat form of each point is
            // compared.
            return _spots.Any(s => now - s.Value <= _maxAge && now >= s.Value
                                && Vec3.Distance(s.Key.Flat, point.Flat) <= radius);
        }

        private readonly double _maxAge;
        private readonly List<KeyValuePair<Vec3, double>> _spots = new List<KeyValuePair<Vec3, double>>();
    }
}
