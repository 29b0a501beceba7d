/*
 * Tells a cook's gathering trip which dropped food is his. Call NewLook when a job starts and
 * TakingOffAt at each station before taking food off; IsOwed then counts an item within 4 m of
 * those stations unless it was already lying there.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Which food lying on the ground a trip is owed: what lies near the stations the cook took
    // food off, less what was already lying there before the station was first looked at.
    public sealed class CookDrops
    {
        public const float Radius = 4f;

        // A new look at the floor: the old stations stop counting.
        public void NewLook() { _stations.Clear(); _before.Clear(); }

        // The first time at a station, what already lies near it (and near no station before it)
        // is noted as not owed.
        public void TakingOffAt(Vec3 at, IEnumerable<KeyValuePair<string, Vec3>> lying)
        {
            // Stations within 1 cm count as the same, so a second call adds nothing.
            if (HasLookedAt(at)) return;
            if (lying != null)
                foreach (var e in lying)
                    if (Vec3.Distance(e.Value, at) <= Radius && !NearTakenOff(e.Value))
                        _before.Add(e.Key);
            _stations.Add(at);
        }

        public bool HasLookedAt(Vec3 at)
        {
            return _stations.Any(s => Vec3.Distance(s, at) < 0.01f);
        }

        public bool IsOwed(string id, Vec3 at)
        {
            // A null id counts as an empty one.
            return !_before.Contains(id ?? "") && NearTakenOff(at);
        }

        // Beside one of the stations the job was started at.
        bool NearTakenOff(Vec3 at)
        {
            return _stations.Any(s => Vec3.Distance(s, at) <= Radius);
        }

        readonly List<Vec3> _stations = new List<Vec3>();
        readonly HashSet<string> _before = new HashSet<string>();
    }
}
