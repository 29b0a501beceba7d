/*
 * Checks snapshots of settlers and huts, and checks handovers of goods, turning whatever looks
 * wrong into log lines under named rules. Look is called again and again with the current time. It
 * first drops any per-id state for settlers and huts that are gone. It then checks each settler's
 * position, depth under the ground, whether he is inside a solid piece, whether he is on a seat,
 * and whether he is stuck on his way. Last come duplicate ids and over-full huts. Conditions pass
 * through one shared RuleWatch, keyed by id, before they are emitted. Stuck keeps its own anchor
 * per settler across looks, and Reset clears both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TestKit;

namespace VikingColonies.Core
{
    /// <summary>
    /// A snapshot of one settler that the caller fills. A NaN Ground turns the under-ground check
    /// off for him.
    /// </summary>
    public sealed class SettlerFacts
    {
        public string Id = "";
        public string Name = "";
        public float X, Y, Z;
        public float Ground = float.NaN;
        public bool Paused, Resting, InsideSolid;
        public string Status = "";
        public string OnSeat = "";
        /// <summary>Who holds the settler out of his own work, where someone does.</summary>
        public string HeldBy = "";
    }

    public sealed class HutFacts
    {
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// The number of workers a hut takes before it counts as over-full.
        /// </summary>
        public int Places = 1;
        public List<string> Workers = new List<string>();
    }

    /// <summary>The game-state watchdog: checks the settlers, the huts and the goods handed over, and logs what looks wrong.</summary>
    public sealed class Watchdog
    {
        /// <summary>How often the watchdog looks.</summary>
        public const float LookSeconds = 5f;

        /// <summary>A settler on his way who has not moved <see cref="StuckMetres"/> in this long is stuck.</summary>
        public const float StuckSeconds = 120f;
        public const float StuckMetres = 1f;

        /// <summary>How far under the ground a settler may stand.</summary>
        public const float UnderGround = 1.5f;

        /// <summary>
        /// A flat distance from the world origin beyond which a settler is reported as outside the
        /// world.
        /// </summary>
        public const float WorldRadius = 10500f;

        public const float RepeatSeconds = 60f;

        /// <summary>The statuses of a settler on his way somewhere.</summary>
        public static readonly HashSet<string> OnTheWay = new HashSet<string>(StringComparer.Ordinal)
        {
            "$vc_status_heading_to_work", "$vc_status_fetching", "$vc_status_delivering",
            "$vc_status_delivering_full", "$vc_status_delivering_hall_full", "$vc_status_courier_picking_up",
            "$vc_status_courier_delivering", "$vc_status_courier_putting_back", "$vc_status_cook_fetching",
            "$vc_status_on_way", "$vc_status_patrolling", "$vc_status_cant_reach_hut",
        };

        /// <summary>
        /// The rule names used in log lines. The watch keys "under", "twins" and "over" report
        /// under "position" and "jobs".
        /// </summary>
        public static readonly IReadOnlyList<string> Rules = new[] { "items", "position", "stuck", "wall", "jobs", "seat" };

        public static string Line(string rule, string details)
        {
            return "vc_watchdog: FAIL " + rule + " (" + details + ")";
        }

        /// <summary>The line logged once for a settler who would be stuck but is held by someone.</summary>
        public static string HeldLine(string name, string status, string why)
        {
            return "vc_watchdog: stuck passes over " + name + " (" + status + "): " + why;
        }

        /// <summary>What each rule has surfaced since the watch began.</summary>
        public Dictionary<string, int> Seen { get { return _watch.Seen; } }

        public bool IsOn(string rule)
        {
            return _watch.IsOn(rule);
        }

        public bool SetRule(string rule, bool on)
        {
            return _watch.SetRule(rule, on);
        }

        /// <summary>Forget anything still being watched, so a New Game does not inherit the last one's.</summary>
        public void Reset()
        {
            _watch.Reset();
            _anchors.Clear();
        }

        public List<string> Look(double now, IList<SettlerFacts> settlers, IList<HutFacts> huts)
        {
            var lines = new List<string>();
            // Null lists act as empty, and null entries are dropped.
            var people = (settlers ?? new SettlerFacts[0]).Where(s => s != null).ToList();
            var buildings = (huts ?? new HutFacts[0]).Where(h => h != null).ToList();

            var present = new HashSet<string>(people.Select(s => s.Id ?? ""), StringComparer.Ordinal);
            // The ids to drop are copied out first, because removing from the dictionary while it
            // is being enumerated would throw.
            foreach (var gone in _anchors.Keys.Where(k => !present.Contains(k)).ToList())
            {
                _anchors.Remove(gone);
            }
            _watch.Forget("under", present);
            _watch.Forget("wall", present);
            _watch.Forget("seat", present);
            _watch.Forget("twins", present);
            _watch.Forget("over", new HashSet<string>(buildings.Select(h => h.Id ?? ""), StringComparer.Ordinal));

            foreach (var s in people)
            {
                var id = s.Id ?? "";
                var name = string.IsNullOrEmpty(s.Name) ? id : s.Name;
                // A position that is not a number is reported and its anchor is dropped. The
                // remaining checks are skipped, since every distance would be NaN.
                if (!Finite(s.X) || !Finite(s.Y) || !Finite(s.Z))
                {
                    _watch.Emit(lines, now, "position", id, string.Format("{0}: not a position ({1}, {2}, {3})", name, F(s.X), F(s.Y), F(s.Z)));
                    _anchors.Remove(id);
                    continue;
                }
                if (Distance(0, 0, s.X, s.Z) > WorldRadius)
                {
                    _watch.Emit(lines, now, "position", id, string.Format("{0}: outside the world at ({1}, {2})", name, F(s.X), F(s.Z)));
                }

                // Positive when the feet are below the ground. Example: Ground 10 and Y 8 give 2.0
                // m, which is over 1.5 m.
                float under = Finite(s.Ground) ? s.Ground - s.Y : 0f;
                if (_watch.Held("under", id, under > UnderGround, 2))
                {
                    _watch.Emit(lines, now, "position", id, string.Format("{0}: {1} m under the ground at ({2}, {3}, {4})", name, under.ToString("0.0", CultureInfo.InvariantCulture), F(s.X), F(s.Y), F(s.Z)));
                }

                // Settlers who are resting or paused inside a solid piece are not counted.
                if (_watch.Held("wall", id, s.InsideSolid && !s.Resting && !s.Paused, 2))
                {
                    _watch.Emit(lines, now, "wall", id, string.Format("{0}: inside a solid piece at ({1}, {2}, {3}), status {4}", name, F(s.X), F(s.Y), F(s.Z), Key(s.Status)));
                }

                if (_watch.Held("seat", id, !string.IsNullOrEmpty(s.OnSeat) && !s.Paused, 2))
                {
                    _watch.Emit(lines, now, "seat", id, string.Format("{0}: on the {1} at ({2}, {3}, {4}) without sitting in it, {5}, status {6}", name, s.OnSeat, F(s.X), F(s.Y), F(s.Z), s.Resting ? "sitting or lying" : "standing", Key(s.Status)));
                }

                Stuck(lines, now, s, id, name);
            }

            // Settlers with an empty id are left out of the duplicate check, which is reported
            // under "jobs" with the key "id X".
            foreach (var twins in people.Where(s => !string.IsNullOrEmpty(s.Id)).GroupBy(s => s.Id))
            {
                if (_watch.Held("twins", twins.Key, twins.Count() > 1, 2))
                {
                    _watch.Emit(lines, now, "jobs", "id " + twins.Key, "two settlers with the id " + twins.Key + ": " + string.Join(" and ", twins.Select(v => v.Name)));
                }
            }
            foreach (var b in buildings)
            {
                int n = b.Workers == null ? 0 : b.Workers.Count;
                if (_watch.Held("over", b.Id ?? "", n > b.Places, 2))
                {
                    // The last place is pluralised. Example: "Mill has 3 workers for 2 places: …".
                    _watch.Emit(lines, now, "jobs", "hut " + b.Id, string.Format("{0} has {1} workers for {2} place{3}: {4}", b.Name, n, b.Places, b.Places == 1 ? "" : "s", string.Join(", ", b.Workers)));
                }
            }

            return lines;
        }

        /// <summary>Goods before and after a handover, matched by item and summed over the chest and what the settler was carrying at each end. An increase is always logged; a shortage only where there is no <paramref name="known"/> or it knows the item.</summary>
        public List<string> Handover(double now, string what, IDictionary<string, int> chestBefore, IDictionary<string, int> loadBefore, IDictionary<string, int> chestAfter, IDictionary<string, int> loadAfter, Func<string, bool> known)
        {
            var lines = new List<string>();
            // Chest and load are summed per item, so moving goods between the chest and the
            // settler's pack nets to no change.
            var before = Sum(chestBefore, loadBefore);
            var after = Sum(chestAfter, loadAfter);
            var changes = new List<string>();
            // Items are sorted ordinally so the change list always comes out in the same order.
            foreach (var item in before.Keys.Union(after.Keys).OrderBy(i => i, StringComparer.Ordinal))
            {
                // An item missing on one side counts as 0.
                before.TryGetValue(item, out int was);
                after.TryGetValue(item, out int now2);
                if (now2 == was)
                {
                    continue;
                }
                // Example: wood going from 10 to 12 is always logged. Wood going from 10 to 8 is
                // logged only if known is null or known("wood") is true.
                if (now2 >= was || known == null || known(item))
                {
                    changes.Add(string.Format("{0} {1} before, {2} after", item, was, now2));
                }
            }
            if (changes.Count > 0)
            {
                // All changes go out in one line keyed by the handover's name.
                _watch.Emit(lines, now, "items", what ?? "", what + ": " + string.Join("; ", changes));
            }
            return lines;
        }

        /// <summary>
        /// Since is when the watch on him began. Held means someone held him at some point in it,
        /// and Noted means the held line has already been logged.
        /// </summary>
        private sealed class Anchor
        {
            public float X, Z;
            public double Since;
            public string Status;
            public bool Held, Noted;
        }

        /// <summary>Where each settler on his way was when the watch on him began, and whether someone held him for any of it.</summary>
        private readonly Dictionary<string, Anchor> _anchors = new Dictionary<string, Anchor>(StringComparer.Ordinal);

        private readonly RuleWatch _watch = new RuleWatch("vc_watchdog", Rules, 60);

        private void Stuck(List<string> lines, double now, SettlerFacts s, string id, string name)
        {
            string status = Key(s.Status);
            // Key strips the leading "$", so it is added back to match OnTheWay. A paused settler,
            // or one not on his way, loses his anchor.
            if (s.Paused || !OnTheWay.Contains("$" + status))
            {
                _anchors.Remove(id);
                return;
            }
            bool held = !string.IsNullOrEmpty(s.HeldBy);
            // The watch restarts when there is no anchor, the status changed, he moved at least 1
            // m, or he was held before but is free now. Time spent held therefore never counts
            // toward being stuck.
            if (!_anchors.TryGetValue(id, out var a) || a.Status != status || Distance(a.X, a.Z, s.X, s.Z) >= StuckMetres || (a.Held && !held))
            {
                _anchors[id] = new Anchor { X = s.X, Z = s.Z, Since = now, Status = status, Held = held };
                return;
            }
            a.Held |= held;
            // Example: an anchor set at 100 s is first judged at 220 s.
            if (now - a.Since < StuckSeconds)
            {
                return;
            }
            // The held line is added straight to the lines without the RuleWatch, and only once
            // per anchor.
            if (held)
            {
                // Said once, not every sweep.
                if (!a.Noted)
                {
                    lines.Add(HeldLine(name, status, s.HeldBy));
                }
                a.Noted = true;
                return;
            }
            string details = string.Format("{0}: {1}, not {2:0} m from ({3}, {4}) in {5:0} s", name, status, StuckMetres, F(a.X), F(a.Z), now - a.Since);
            _watch.Emit(lines, now, "stuck", id, details);
        }

        private static string Key(string status)
        {
            // Example: "$vc_status_fetching wood" becomes "vc_status_fetching", so text after the
            // first space does not change the status.
            string k = (status ?? "").Trim();
            int space = k.IndexOf(' ');
            if (space >= 0)
            {
                k = k.Substring(0, space);
            }
            return k.TrimStart('$');
        }

        private static Dictionary<string, int> Sum(IDictionary<string, int> a, IDictionary<string, int> b)
        {
            var sum = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var part in new[] { a, b })
            {
                // Null dictionaries add nothing.
                if (part == null)
                {
                    continue;
                }
                foreach (var pair in part)
                {
                    sum[pair.Key] = (sum.TryGetValue(pair.Key, out int v) ? v : 0) + pair.Value;
                }
            }
            return sum;
        }

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        private static float Distance(float x1, float z1, float x2, float z2)
        {
            return (float)Math.Sqrt((x1 - x2) * (x1 - x2) + (z1 - z2) * (z1 - z2));
        }

        private static string F(float v)
        {
            // Whole metres in the invariant culture; non-finite values print as their names.
            return Finite(v) ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString(CultureInfo.InvariantCulture);
        }
    }
}
