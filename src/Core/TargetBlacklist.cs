/*
 * Keeps, for each target id, the clock time until which that target is skipped. Callers Add a
 * target that failed and ask IsBlocked before choosing one, and each entry lapses on its own.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // Targets that cannot be reached are shunned for a while, and after that tried once again.
    public sealed class TargetBlacklist
    {
        private readonly double _durationSeconds;
        private readonly Dictionary<string, double> _blockedUntil = new Dictionary<string, double>();

        public TargetBlacklist(double durationSeconds)
        {
            _durationSeconds = durationSeconds;
        }

        public void Add(string id, double now)
        {
            // Adding an id again restarts its window from now rather than extending the old one.
            _blockedUntil[id] = now + _durationSeconds;
        }

        public void Clear()
        {
            _blockedUntil.Clear();
        }

        public bool IsBlocked(string id, double now)
        {
            // A null id, or one never added, is never blocked.
            if (id == null || !_blockedUntil.TryGetValue(id, out double until))
            {
                return false;
            }
            if (now < until)
            {
                return true;
            }
            // From the moment now equals the end time, the id is free again. Its entry is removed
            // then, so lapsed ids that are checked do not linger in the map.
            _blockedUntil.Remove(id);
            return false;
        }
    }
}
