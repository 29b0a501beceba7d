/*
 * Delays idle reasons, keyed by settler id, so a settler is reported only after the same reason
 * has lasted Seconds. See is fed each reading with the current time, HeldFor reads the same start
 * times for sorting, and Keep drops ids no longer present. Refuge and RefugeLoad describe a
 * shelter and how many settlers have taken it or are on their way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core {
    public sealed class IdleHold {
        public const double Seconds = 30.0;
        readonly Dictionary<string, KeyValuePair<IdleReason, double>> _since =
            new Dictionary<string, KeyValuePair<IdleReason, double>>();
        /// <summary>
        /// The start time resets whenever the reason changes, and atOnce backdates it by Seconds so
        /// the reason is reported at once. For example, Stuck first seen at 100 returns None at 129
        /// and Stuck from 130 on; NeedsTool at 131 starts the clock over.
        /// </summary>
        public IdleReason See(string id, IdleReason reason, double now, bool atOnce = false) {
            if (string.IsNullOrEmpty(id)) return IdleReason.None;
            if (reason == IdleReason.None) { _since.Remove(id); return IdleReason.None; }
            KeyValuePair<IdleReason, double> first;
            if (!_since.TryGetValue(id, out first) || first.Key != reason)
                _since[id] = first = new KeyValuePair<IdleReason, double>(reason, atOnce ? now - Seconds : now);
            return now - first.Value >= Seconds ? reason : IdleReason.None;
        }
        public double HeldFor(string id, double now) {
            KeyValuePair<IdleReason, double> first;
            // Unknown or null ids read as 0. After atOnce, the result includes the backdated
            // Seconds.
            return id != null && _since.TryGetValue(id, out first) ? Math.Max(0, now - first.Value) : 0;
        }
        public void Keep(IEnumerable<string> ids) {
            // A null list clears every id.
            var keep = new HashSet<string>(ids ?? Enumerable.Empty<string>());
            foreach (var id in _since.Keys.Where(k => !keep.Contains(k)).ToList()) _since.Remove(id);
        }
    }

    public struct Refuge {
        /// <summary>
        /// The shorter constructors default the door to the chest, inward to (0, 0) and room to 0.
        /// A null id becomes an empty string.
        /// </summary>
        public Refuge(string id, GroundPoint chest, bool usable) : this(id, chest, usable, chest) { }
        public Refuge(string id, GroundPoint chest, bool usable, GroundPoint door) : this(id, chest, usable, door, new GroundPoint(0, 0)) { }
        public Refuge(string id, GroundPoint chest, bool usable, GroundPoint door, GroundPoint inward) : this(id, chest, usable, door, inward, 0) { }
        public Refuge(string id, GroundPoint chest, bool usable, GroundPoint door, GroundPoint inward, int room) { Id = id ?? ""; Chest = chest; Usable = usable; Door = door; Inward = inward; Room = room; }
        public string Id { get; }
        public GroundPoint Chest { get; }
        public bool Usable { get; }
        public GroundPoint Door { get; }
        public GroundPoint Inward { get; }
        public int Room { get; }
    }
    public struct RefugeLoad {
        public RefugeLoad(int taken, int onTheWay) { Taken = taken; OnTheWay = onTheWay; }
        public int Taken { get; }
        public int OnTheWay { get; }
    }
}
