/*
 * Keeps a worker waiting while nearby logs move after a felling or a break, steps them out of a
 * moving log's path, and decides whether a swing should be held back. AfterFelling or AfterBreak
 * starts a wait through Begin, and Step, called once a frame, samples the logs every quarter
 * second through Sample. Each sample's largest log speed goes to LogSettle, which decides whether
 * the wait goes on, settles or gives up. When it gives up, Finish remembers the logs still moving,
 * and GaveUpOn reports them once within 30 s. PausesSwing keeps its own two-sample check for the
 * single log being struck.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
namespace VikingColonies.Jobs
{
    /// Watches the logs around a place for one worker: waits for them to settle after a felling or a break, steps the worker
    /// out of a moving log's way, and tells whether a log is moving enough to hold back a swing. Each sample asks the world
    /// which logs are near, rather than keeping a list from before.
    internal sealed class LogWatch
    {
        /// <summary>
        /// Logs are sampled at most every 0.25 s, a dodge walk lasts up to 6 s, and a wait not
        /// stepped for over 2 s starts over.
        /// </summary>
        const float SampleSeconds = 0.25f;
        const float WalkSeconds = 6f;
        const float StaleSeconds = 2f;
        const float BrokenRadius = 10f;
        const float NeighbourRadius = 25f;

        readonly Citizen _citizen;
        readonly CitizenAI _ai;
        /// <summary>
        /// Holds one watch per citizen across all watches, so a felling can start waits for the
        /// other workers nearby.
        /// </summary>
        readonly static List<LogWatch> s_all = new List<LogWatch>();

        LogSettle _settle;
        Vector3 _centre;
        float _radius;
        Vector3? _spot;
        float _walkUntil;
        float _lastSample;
        float _lastStep;
        float _started;
        int _dodges;
        TreeLog _fastestLog;
        float _fastestSpeed;
        /// <summary>
        /// The log ends from the previous sample. Sample fills _now and then swaps the two
        /// dictionaries, so both are reused and logs that left the radius drop out.
        /// </summary>
        Dictionary<TreeLog, Ends> _seen = new Dictionary<TreeLog, Ends>();
        Dictionary<TreeLog, Ends> _now = new Dictionary<TreeLog, Ends>();
        string _what = "";
        /// <summary>
        /// The time each log last counted as moving. Finish and LastMover read it.
        /// </summary>
        readonly Dictionary<TreeLog, float> _movedAt = new Dictionary<TreeLog, float>();
        /// <summary>
        /// Where each log's middle lay when the wait began, for the last-mover report.
        /// </summary>
        readonly Dictionary<TreeLog, Vector3> _startMiddle = new Dictionary<TreeLog, Vector3>();

        struct Ends
        {
            public Vector3 A;
            public Vector3 B;
            public float Radius;
        }

        public LogWatch(Citizen citizen, CitizenAI ai)
        {
            _citizen = citizen;
            _ai = ai;
            // Drops watches whose citizen is destroyed or is this same citizen, so each citizen
            // has at most one watch in s_all.
            s_all.RemoveAll(w => w._citizen == null || w._citizen == citizen);
            s_all.Add(this);
        }

        public bool Active
        {
            get { return _settle != null; }
        }

        /// Asked after this worker fells a tree: starts a settle wait around the stump, sends the worker to a spot out of the
        /// fall line, and starts the same wait for every other worker close enough who isn't already waiting.
        public void AfterFelling(Vector3 stump, Vector3 fallDir, string what)
        {
            Begin(stump, 20f, what);
            AfterAFelling = true;

            // A tree lies along its fall direction, so the spot to wait at is chosen off the fall line.
            var spot = StandCandidates.Retreat(G(stump), G(fallDir), G(_citizen.transform.position));
            GoToSpot(RetreatBy(spot));

            // Only workers within 25 m of the stump join, and a worker already waiting keeps its
            // own wait.
            foreach (LogWatch o in s_all)
            {
                if (o != this && o._citizen != null && !o.Active && Vector3.Distance(o._citizen.transform.position, stump) <= NeighbourRadius)
                {
                    o.Begin(stump, 20f, _citizen.CitizenName + "'s " + what);
                    o.AfterAFelling = true;
                }
            }
        }

        /// How long, in seconds, after a wait gave up the logs that were still moving then are skipped.
        const float GaveUpCounts = 30f;
        float _gaveUpAt = float.NegativeInfinity;
        readonly HashSet<TreeLog> _gaveUpOn = new HashSet<TreeLog>();

        /// Whether log is to be skipped because the last wait gave up while it was still moving; once that is said, the
        /// logs given up on are forgotten.
        public bool GaveUpOn(GameObject log)
        {
            TreeLog l = log != null ? log.GetComponent<TreeLog>() : null;
            // The state passed is GaveUp only within 30 s of the last give-up. _gaveUpAt starts at
            // negative infinity, so before any give-up the difference is infinite and Settled is
            // passed.
            if (!LogSettle.SkipAfterWait(UnityEngine.Time.time - _gaveUpAt <= GaveUpCounts ? SettleState.GaveUp : SettleState.Settled, l != null && _gaveUpOn.Contains(l))) {
                return false;
            }

            // The set is cleared after the first skip, so a second ask about the same log returns
            // false.
            _gaveUpOn.Clear();

            return true;
        }

        /// Asked after a worker breaks woodwork: starts a settle wait around the place it broke.
        public void AfterBreak(Vector3 at, string what)
        {
            Begin(at, BrokenRadius, what);
            AfterAFelling = false;
        }

        public bool AfterAFelling { get; private set; }

        /// The speed of the log measured by the last PausesSwing sample, metres per second; 0 until a sample has been taken.
        public float LastSeenSpeed { get; private set; }

        GameObject _probe;
        Vector3 _probeA;
        Vector3 _probeB;
        float _probeTime;
        bool _probeMoving;

        /// Whether the log this worker is about to strike moved between two samples enough to hold back the swing. The first
        /// ask about a log only records where its ends are.
        public bool PausesSwing(GameObject log)
        {
            if (log == null)
                return false;
            float now = Time.time;
            ChopShape.TryGet(log, out var a, out var b, out _);
            // Compares as object so the test is by reference, not by Unity's overloaded equality.
            // A different log resets the probe and records its ends as the baseline.
            if ((object)log != _probe)
            {
                _probe = log;
                _probeA = a;
                _probeB = b;
                _probeTime = now;
                _probeMoving = false;
                return false;
            }
            // Example: if the ends moved 0.1 m over 0.25 s, the measured speed is 0.4 m/s.
            float dt = now - _probeTime;
            if (dt < SampleSeconds)
                return _probeMoving;    // still inside the same sample; keep what it said, and don't restart the clock

            TreeLog t = log.GetComponent<TreeLog>();
            MovingNow(t, _probeA, _probeB, a, b, dt, out float speed);
            LastSeenSpeed = speed;
            _probeMoving = LogSettle.PausesSwing(speed, Afloat(t), ColonyConfig.SettlersSafeFromTrees.Value);
            _probeA = a;
            _probeB = b;
            _probeTime = now;
            return _probeMoving;
        }

        /// One log's speed between two samples of its ends, metres per second, and whether that counts as moving. The ends,
        /// not the origin, so a log's rotation counts.
        internal static bool MovingNow(TreeLog log, Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, float dt, out float speed)
        {
            // Takes the larger of the two end displacements, so a log spinning about its middle
            // still shows speed. Example: one end moves 0.05 m and the other 0.3 m in 0.5 s,
            // giving 0.6 m/s. Clamping dt at 0.01 s keeps a zero interval from dividing by zero.
            speed = Mathf.Max(Vector3.Distance(a1, a0), Vector3.Distance(b1, b0))
                  / Mathf.Max(0.01f, dt);
            return LogSettle.IsMoving(speed, Afloat(log));
        }

        /// Whether log is afloat now, judged at the middle of its shape where that can be read, else at its position.
        internal static bool Afloat(TreeLog log)
        {
            var f = log != null ? log.GetComponent<Floating>() : null;
            // A log with no Floating component, or with no liquid level read, counts as not
            // afloat.
            if (f == null || !f.HaveLiquidLevel())
                return false;

            Vector3 mid = log.transform.position;
            if (ChopShape.TryGet(log.gameObject, out var a, out var b, out _))
                mid = (a + b) * 0.5f;

            return LogSettle.IsAfloat(mid.y, Floating.GetLiquidLevel(mid, 1f, LiquidType.All));
        }

        /// Called once a frame while waiting: samples the logs, walks to a spot out of the way while there is one, and
        /// otherwise idles facing the logs, until they settle or the wait gives up.
        public void Step()
        {
            if (_settle == null)
                return;
            float now = Time.time;

            // a wait left unstepped for a while starts over
            if (now - _lastStep > StaleSeconds)
                Begin(_centre, _radius, _what);
            _lastStep = now;

            if (now - _lastSample >= SampleSeconds)
            {
                // Sampling only every SampleSeconds gives logs time to move a measurable distance
                // between samples.
                SettleState r = _settle.Update(Sample(now), now);
                if (r != SettleState.Moving)
                {
                    Finish(r, now);
                    return;
                }
            }

            // While a spot is set and under 6 s have passed, the worker keeps heading for it as
            // long as GoTo returns false. After that the spot is dropped and the worker idles
            // facing the centre.
            if (_spot != null && now < _walkUntil && !_ai.GoTo(_spot.Value, 0.8f, true))
                return;

            _spot = null;
            _ai.Idle();
            _ai.Face(_centre);
        }

        void Begin(Vector3 centre, float radius, string what)
        {
            float now = Time.time;
            // A fresh LogSettle starts its own clock at now. Every earlier wait's bookkeeping is
            // cleared below.
            _settle = new LogSettle(now);
            _centre = centre;
            _radius = radius;
            _what = string.IsNullOrEmpty(what) ? "the logs" : what;
            _spot = null;
            _seen.Clear();
            _movedAt.Clear();
            _startMiddle.Clear();
            _lastSample = now;
            // This sample's result is discarded. With _seen empty, every log counts as new, so the
            // call only fills _seen as the baseline for the next sample.
            Sample(now);

            foreach (var e in _seen)
                _startMiddle[e.Key] = (e.Value.A + e.Value.B) * 0.5f;
            _started = _lastStep = now;
            _dodges = 0;
        }

        float Sample(float now)
        {
            // The interval since the previous sample, clamped at 0.01 s so speeds stay finite.
            float dt = Mathf.Max(0.01f, now - _lastSample);
            _lastSample = now;
            _now.Clear();
            float fastest = 0f;
            _fastestLog = null;
            float tightest = float.MaxValue;
            Ends tightestEnds = default(Ends);
            Vector3 moved = Vector3.zero;
            Vector3 me = _citizen.transform.position;

            foreach (TreeLog l in WorldScan.Logs())
            {
                if (l == null)
                    continue;

                ChopShape.TryGet(l.gameObject, out var a, out var b, out float r);
                // A log counts when either end lies within the radius of the centre, so a long log
                // reaching in from outside is still watched.
                if (Mathf.Min(Vector3.Distance(a, _centre), Vector3.Distance(b, _centre)) > _radius)
                    continue;

                var now1 = new Ends { A = a, B = b, Radius = r };
                _now[l] = now1;

                // A log missing from the previous sample has no earlier ends to measure against.
                if (!_seen.TryGetValue(l, out var was))
                {
                    // A log first seen on dry land keeps the wait going; one first seen afloat doesn't.
                    if (!Afloat(l))
                    {
                        fastest = float.MaxValue;
                        _fastestLog = null;
                    }
                    continue;
                }

                var t = l;
                if (MovingNow(t, was.A, was.B, a, b, dt, out var speed))
                {
                    _movedAt[l] = now;

                    // _fastestLog follows the running maximum, so it ends as the log that set the
                    // reported speed. A new dry log leaves it null.
                    if (speed > fastest)
                        _fastestLog = l;

                    fastest = Mathf.Max(fastest, speed);

                    // the moving log closest to the worker, if it is within 4 m, is the one to step away from
                    float gap = LogStance.DistanceToSurface(G(a), G(b), r, G(me));
                    if (gap < 4f && gap < tightest)
                    {
                        tightest = gap;
                        tightestEnds = now1;
                        // The dodge direction is the change in the log's middle between samples.
                        moved = (a + b) * 0.5f - (was.A + was.B) * 0.5f;
                    }
                }

            }

            // Swapping rather than copying leaves the old dictionary to be cleared and refilled
            // next sample.
            var swap = _seen;
            _seen = _now;
            _now = swap;

            // The worker only steps aside when some moving log's surface came within 4 m of them.
            if (tightest < float.MaxValue)
                StepAside(tightestEnds, moved, me, now);

            _fastestSpeed = fastest;
            return fastest;
        }

        void StepAside(Ends log, Vector3 motion, Vector3 me, float now)
        {
            // a spot off the moving log's path, on the ground
            Vector3 off = OnGround(RetreatBy(StandCandidates.OutOfPath(RetreatSpot.OutOfPath(G(log.A), G(log.B), log.Radius, G(motion), G(me), 1.5f), G(me))));

            // A spot under 0.5 m away in the horizontal plane is not worth a walk.
            if (Utils.DistanceXZ(off, me) < 0.5f)
                return;

            if (_spot != null && now < _walkUntil && Utils.DistanceXZ(off, _spot.Value) < 1f)
                return; // still walking to the same place, not a fresh dodge to count

            // A fresh dodge restarts the 6 s walk deadline and counts toward the dodges named in
            // the finish message.
            _spot = off;
            _walkUntil = now + WalkSeconds;
            _dodges++;
            Log.Info(_citizen.CitizenName + " steps out of the way of a moving log (" + _what + ")");
        }

        /// The spot to stand at among spots, picked by the worker's stand chooser with the first of them as the fallback.
        VikingColonies.Core.GroundPoint RetreatBy(List<GroundPoint> spots)
        {
            var alternatives = new List<VikingColonies.Core.Vec3>();
            foreach (GroundPoint s in spots)
                alternatives.Add(CoreVectors.V(OnGround(s)));

            Vector3 me = _citizen.transform.position;

            return G(_ai.Stand.Pick(new StandAsk
            {
                Anchor = CoreVectors.V(me),
                Ground = StandOn.Terrain,
                Candidates = alternatives,
                Fires = StandWorld.Fires(_citizen.ColonyId),
                WayFrom = CoreVectors.V(me),
                WayChecks = 4,
            }, OnGround(spots[0]), me));
        }

        void GoToSpot(GroundPoint spot)
        {
            _spot = OnGround(spot);
            _walkUntil = Time.time + 6f;
        }

        void Finish(SettleState state, float now)
        {
            // The give-up message names the fastest log of the last sample. The settle message
            // gives the time waited to a tenth of a second.
            string how = state == SettleState.GaveUp
                ? string.Format("stopped waiting for {0} after {1:0} s (still moving: {2})", _what, now - _started, Describe(_fastestLog, _fastestSpeed))
                : string.Format("waited {0:0.0} s for {1} to settle", now - _started, _what);
            Log.Info(_citizen.CitizenName + " " + how + (_dodges > 0 ? string.Format(", stepping out of a log's way {0} times", _dodges) : "") + LastMover(now));
            _gaveUpOn.Clear();
            // Recording the give-up time opens the 30 s window in which GaveUpOn skips these logs.
            // A settled wait closes the window.
            _gaveUpAt = state == SettleState.GaveUp ? now : float.NegativeInfinity;
            // Logs that moved just before the wait gave up are remembered, so they can be skipped for a while.
            if (state == SettleState.GaveUp) {
                foreach (var e in _movedAt) {
                    // Only logs that moved within 1.25 s of the end are kept. Example: a give-up
                    // at 11.0 s keeps a log that moved at 10.0 s but not one that moved at 9.5 s.
                    if (e.Key != null && now - e.Value <= 1.25f)
                        _gaveUpOn.Add(e.Key);
                }
            }

            // Clearing _settle makes Active false and turns Step into a no-op until the next
            // Begin.
            _settle = null;
            _spot = null;
        }

        /// The log that moved most recently, how long ago, how far its middle is from where it lay when the wait began, and
        /// how far it is from the worker; nothing for a wait shorter than 5 s.
        string LastMover(float now)
        {
            if (now - _started < 5f)
                return "";

            TreeLog newest = null;
            float when = float.NegativeInfinity;
            // Picks the log with the latest move time. Destroyed logs compare equal to null under
            // Unity equality and are skipped.
            foreach (var e in _movedAt)
            {
                if (e.Key != null && e.Value > when)
                {
                    newest = e.Key;
                    when = e.Value;
                }
            }

            if (newest == null)
                return "";

            ChopShape.TryGet(newest.gameObject, out Vector3 a, out Vector3 b, out float r);
            Vector3 middle = (a + b) * 0.5f;
            // A log first seen after Begin's baseline has no start middle and is reported as new
            // in the wait.
            string moved = _startMiddle.TryGetValue(newest, out Vector3 start)
                ? string.Format("{0:0.00} m from where it lay", Vector3.Distance(middle, start))
                : "new in the wait";

            return string.Format(" (the last to move: {0}, {1:0.0} s ago, {2}, {3:0.00} m from them)",
                Utils.GetPrefabName(newest.gameObject),
                now - when,
                moved,
                LogStance.DistanceToSurface(G(a), G(b), r, G(_citizen.transform.position)));
        }

        static string Describe(TreeLog log, float speed)
        {
            if (log == null)
                return speed >= float.MaxValue ? "a log just appeared" : "no log";

            var f = log.GetComponent<Floating>();
            // Reports afloat when Afloat says so, near water when a liquid level is read but the
            // middle is not afloat, and dry otherwise.
            string dry = Afloat(log) ? "afloat"
                : (f != null && f.HaveLiquidLevel()) ? "near water" : "dry";

            return string.Format("{0} at {1}, {2:0.00} m/s, {3}",
                Utils.GetPrefabName(log.gameObject),
                log.transform.position,
                speed,
                dry);
        }

        // Between Unity positions and ground points.
        static GroundPoint G(Vector3 v)
        {
            return new GroundPoint(v.x, v.z);
        }

        static Vector3 OnGround(GroundPoint p)
        {
            return new Vector3(p.X, ZoneSystem.instance.GetGroundHeight(new Vector3(p.X, 0f, p.Z)), p.Z);
        }
    }
}
