using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// The grace period a colony gets, from the moment it loses its last hut until it
    /// is laid to rest.
    /// </summary>
    public static class ColonyGrace
    {
        /// <summary>An in-game day, in seconds.</summary>
        public const double DaySeconds = 1800;
        /// <summary>The cap on the grace, in days.</summary>
        public const int MaxDays = 10;
        /// <summary>The marker for "this colony has not lost its hut".</summary>
        public const double NotLost = -1;

        /// <summary>
        /// A loss time of 0 or more marks a lost colony; any negative time, NotLost among them,
        /// marks one that still has its hut.
        /// </summary>
        public static bool IsLost(double lostAt) => lostAt >= 0;

        /// <summary>Whether a colony that lost its hut at <paramref name="lostAt"/> has
        /// passed its grace by <paramref name="now"/>. With <paramref name="graceDays"/>
        /// at 0 or below the colony is over the moment its last hut is gone.</summary>
        public static bool Expired(double lostAt, double now, int graceDays, double daySeconds = DaySeconds)
            => graceDays <= 0 || now - lostAt >= graceDays * daySeconds;

        /// <summary>Whole days of grace left at <paramref name="now"/>.</summary>
        public static int DaysLeft(double lostAt, double now, int graceDays, double daySeconds = DaySeconds)
        {
            // Checked first so that a zero or negative grace, or a loss at a time after now, never
            // reports days left from the arithmetic below.
            if (Expired(lostAt, now, graceDays, daySeconds)) return 0;
            double left = graceDays * daySeconds - (now - lostAt);
            // Rounded up, so any part of a day counts as a whole one: with 10 days of grace and
            // 1.2 days gone, 8.8 days are left and 9 is shown.
            return (int)Math.Ceiling(left / daySeconds);
        }
    }

    /// <summary>A colony hut with nobody left to mind it.</summary>
    public struct OrphanHut
    {
        public OrphanHut(string colonyId, GroundPoint at, double lostAt)
        {
            // A null id becomes empty, and Choose skips empty ids, so a hut with no colony is
            // never offered for takeover.
            ColonyId = colonyId ?? "";
            At = at;
            LostAt = lostAt;
        }
        public string ColonyId { get; }
        public GroundPoint At { get; }
        public double LostAt { get; }
    }

    /// <summary>
    /// Which lost colony a town takes on when it offers itself at one of ours.
    /// </summary>
    public static class TownHallTakeover
    {
        /// <summary>
        /// The colony a town would take on: among <paramref name="huts"/> - named by
        /// the colony they were - the one with the most still inside
        /// <paramref name="radius"/> of <paramref name="hall"/>, that colony's grace
        /// still running. Ties are broken by the lower id, so every peer given the same
        /// huts breaks it the same way. Null when no colony qualifies.
        /// </summary>
        public static string Choose(System.Collections.Generic.IEnumerable<OrphanHut> huts, GroundPoint hall, float radius,
            double now, int graceDays, double daySeconds = ColonyGrace.DaySeconds)
        {
            // Counts the still-graced huts within the radius of the hall, per colony.
            var byColony = new System.Collections.Generic.Dictionary<string, int>();
            foreach (OrphanHut h in huts)
            {
                // A hut counts only while its colony is lost and its grace is still running.
                if (h.ColonyId.Length == 0 || !ColonyGrace.IsLost(h.LostAt)
                    || ColonyGrace.Expired(h.LostAt, now, graceDays, daySeconds)) continue;
                if (ColonyRules.Distance(h.At, hall) > radius) continue;
                int n;
                byColony[h.ColonyId] = byColony.TryGetValue(h.ColonyId, out n) ? n + 1 : 1;
            }

            string best = null;
            int most = 0;
            foreach (System.Collections.Generic.KeyValuePair<string, int> kv in byColony)
            {
                // CompareOrdinal ranks null below every string, so the first colony seen with the
                // top count is taken when best is null. A count equal to most then wins only with
                // the lower ordinal id, which makes the choice the same whatever order the
                // dictionary yields.
                if (kv.Value > most || (kv.Value == most && string.CompareOrdinal(kv.Key, best) < 0))
                {
                    best = kv.Key;
                    most = kv.Value;
                }
            }
            return best;
        }
    }

    /// <summary>
    /// A hut off to find a place, watched for standing in one patch, or wanting the
    /// same spot, for too long.
    /// </summary>
    public sealed class TrappedWatch
    {
        /// <summary>
        /// Distances are in metres and times in seconds, as WalkedFor and WantedFor add them.
        /// </summary>
        public const float Patch = 4f;
        public const double MoveAfter = 120;
        public const double MoveAnywayAfter = 300;
        public const float SeenFrom = 30f;
        public const double RescueWindow = 600;
        public const int MaxRescues = 2;

        /// <summary>How long a hut must have stood in its patch before it may be moved
        /// out from under a roof - see <see cref="ShouldMoveInsideHut"/>.</summary>
        public const double InsideHutAfter = 30;
        /// <summary>How long a hut may keep wanting the same spot before it is due.</summary>
        public const double BackstopAfter = 240;
        /// <summary>How far a wanted spot may shift before the wait starts over, and the
        /// least distance a move must cover to be worth making.</summary>
        public const float BackstopPatch = 10f;

        /// <summary>
        /// A tick arriving more than one second after the previous one is taken as a pause, so that
        /// time is not counted as standing still.
        /// </summary>
        private const double Gap = 1;

        private float _x, _z;
        private float _wx, _wz;
        private bool _anchored, _wantAnchored;
        private double _lastWalk = double.NegativeInfinity, _lastWant = double.NegativeInfinity;
        private readonly System.Collections.Generic.List<double> _rescues = new System.Collections.Generic.List<double>();

        public double WalkedFor { get; private set; }
        public double WantedFor { get; private set; }
        /// <summary>Whether the hut has stood in its patch, or wanted the same spot,
        /// long enough to be moved when nobody sees it.</summary>
        public bool Due => WalkedFor >= MoveAfter || WantedFor >= BackstopAfter;
        public bool Overdue => WalkedFor >= MoveAnywayAfter || WantedFor >= MoveAnywayAfter;

        /// <summary>Whether a hut still counts as trying: its way not ended and its
        /// goal at least three metres off.</summary>
        public static bool CountsAsTrying(bool wayEnded, float toGoal)
            => !wayEnded && toGoal >= 3f;

        /// <summary>Counts time spent within <see cref="Patch"/> of the last stop; a
        /// move out of the patch starts it over, and a tick more than
        /// <see cref="Gap"/> after the last one is not counted.</summary>
        public void Walking(float x, float z, double now)
        {
            // The first tick, or a step out of the patch, sets a new anchor and starts the count
            // over at zero.
            if (!_anchored || Distance(x, z) > Patch)
            {
                _x = x; _z = z; _anchored = true;
                WalkedFor = 0; _lastWalk = now;
                return;
            }
            // The time is stored before the gap test, so the tick after a pause counts again from
            // this one.
            double dt = now - _lastWalk;
            _lastWalk = now;
            // A clock that stands still or runs backwards adds nothing.
            if (dt <= 0 || dt > Gap) return;
            WalkedFor += dt;
        }

        /// <summary>Counts how long the hut has wanted the same spot; a spot more than
        /// <see cref="BackstopPatch"/> from the last starts it over.</summary>
        public void Wanting(float x, float z, double now)
        {
            // Keeps its own anchor apart from the walking one, with the wider BackstopPatch, so a
            // wanted spot that drifts a little keeps its count.
            if (!_wantAnchored || Distance(x, z, _wx, _wz) > BackstopPatch)
            {
                _wx = x; _wz = z; _wantAnchored = true;
                WantedFor = 0; _lastWant = now;
                return;
            }
            double dt = now - _lastWant;
            _lastWant = now;
            if (dt <= 0 || dt > Gap) return;
            WantedFor += dt;
        }

        /// <summary>Whether moving from one spot to the other covers more than
        /// <see cref="BackstopPatch"/>.</summary>
        public static bool WorthMoving(float fromX, float fromZ, float toX, float toZ)
            => Distance(fromX, fromZ, toX, toZ) > BackstopPatch;

        /// <summary>The hut has walked a way: at its goal, or one of its own from there.</summary>
        public void Arrived(float x, float z) => Start(x, z);

        /// <summary>The hut has been moved somewhere else - this is what
        /// <see cref="MaxRescues"/> counts.</summary>
        public void Moved(float x, float z, double now)
        {
            // The move is stamped before the counts are reset, so the rescue cap sees it on the
            // next check.
            _rescues.Add(now);
            Start(x, z);
        }

        /// <summary>
        /// Whether a hut that is not indoors is to be moved: at most
        /// <see cref="MaxRescues"/> times in <see cref="RescueWindow"/>, and only when
        /// overdue, or due with nobody within <see cref="SeenFrom"/>.
        /// </summary>
        public bool ShouldMove(float nearestPlayer, bool indoors, double now)
        {
            // A hut standing inside is not trapped.
            if (indoors) return false;

            // Go only so often.
            _rescues.RemoveAll(t => now - t >= RescueWindow);
            // After two moves within ten minutes no more are allowed until the older one is ten
            // minutes old.
            if (_rescues.Count >= MaxRescues) return false;

            // Overdue goes even with a player in sight; merely due waits until nobody is within 30
            // metres.
            return Overdue || Due && nearestPlayer > SeenFrom;
        }

        /// <summary>Whether a hut standing under a roof is to be moved out: the same cap
        /// as <see cref="ShouldMove"/>, and at least <see cref="InsideHutAfter"/> in its
        /// patch.</summary>
        public bool ShouldMoveInsideHut(double now)
        {
            // Drops the stamps that have fallen out of the window before counting, as in
            // ShouldMove.
            _rescues.RemoveAll(t => now - t >= RescueWindow);
            if (_rescues.Count >= MaxRescues) return false;
            return WalkedFor >= InsideHutAfter;
        }

        /// <summary>Whether a hut whose roof has changed may be moved again - only the
        /// cap on moves applies.</summary>
        public bool ShouldMoveOffRoof(double now)
        {
            _rescues.RemoveAll(t => now - t >= RescueWindow);
            return _rescues.Count < MaxRescues;
        }

        /// <summary>
        /// Puts both anchors on the new spot and zeroes both counts. The last-tick times stay as
        /// they are, so the next tick within a second counts at once.
        /// </summary>
        private void Start(float x, float z)
        {
            _x = _wx = x; _z = _wz = z;
            _anchored = _wantAnchored = true;
            WalkedFor = 0; WantedFor = 0;
        }

        private float Distance(float x, float z) => Distance(x, z, _x, _z);
        private static float Distance(float x, float z, float ax, float az)
        {
            float dx = x - ax, dz = z - az;
            return (float)System.Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
