/*
 * Keeps a citizen standing clear while felled or broken logs come to rest. Each citizen has at
 * most one watch, kept in a shared static list so that a felling can alert neighbours.
 * AfterFelling or AfterBreak starts a watch, and Step then drives it while Active. Step samples
 * both ends of every log in the watched area each quarter second, hands the fastest speed to
 * LogSettle, and walks to a retreat or dodge spot until the settle state ends. SeesMoving is a
 * separate probe that tracks a single log.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Core;

// Don't stand under a log that's still moving.
//
// After a tree falls or a log breaks, the logs nearby are sampled every quarter second; a
// citizen waits until they have settled (LogSettle), stepping out of the path of any moving
// log that comes close. Floating logs are judged by their own rule.
namespace VikingColonies.Jobs {
    internal sealed class LogWatch {
        private const float SampleSeconds = 0.25f;
        private const float WalkSeconds = 6f;
        private const float StaleSeconds = 2f;
        private const float BrokenRadius = 10f;
        private const float NeighbourRadius = 25f;

        /// <summary>
        /// Speeds are measured at both ends and the larger one is kept, so a log that swings about
        /// one end still counts as moving.
        /// </summary>
        private struct Ends {
            public Vector3 A, B;
            public float Radius;
        }

        private readonly Citizens.Citizen _citizen;
        private readonly CitizenAI _ai;
        /// <summary>
        /// Non-null while a watch runs; Active reads it and Finish clears it.
        /// </summary>
        private LogSettle _settle;
        private Vector3 _centre;
        private float _radius;
        private Vector3? _spot;
        /// <summary>
        /// _walkUntil caps how long a walk to _spot may last, _lastStep detects a gap between Step
        /// calls, and _started times the whole wait for the log message.
        /// </summary>
        private float _walkUntil, _lastSample, _lastStep, _started;
        private int _dodges;

        /// <summary>
        /// Used only by SeesMoving, which tracks one log apart from the area scan.
        /// </summary>
        private GameObject _probe;
        private Vector3 _probeA, _probeB;
        private float _probeTime;
        private bool _probeMoving;

        private TreeLog _fastestLog;
        private float _fastestSpeed;

        /// <summary>
        /// Hold the log ends from the previous sample and the current one; Sample swaps them, so no
        /// dictionary is allocated per sample.
        /// </summary>
        private Dictionary<TreeLog, Ends> _seen = new Dictionary<TreeLog, Ends>();
        private Dictionary<TreeLog, Ends> _now = new Dictionary<TreeLog, Ends>();
        private string _what = "";

        public LogWatch(Citizens.Citizen citizen, CitizenAI ai) {
            _citizen = citizen;
            _ai = ai;
            // Removes any earlier watch for the same citizen and any whose citizen is null, so
            // each citizen keeps at most one registered watch.
            s_all.RemoveAll(w => w._citizen == null || w._citizen == citizen);
            s_all.Add(this);
        }

        public bool Active => _settle != null;

        // After this one is on the ground: watch from behind it, and tell whoever is within 25 m
        // too.
        public void AfterFelling(Vector3 stump, Vector3 fallDir, string what) {
            Begin(stump, 20f, what);
            // Only the feller walks to a retreat spot; alerted neighbours watch from where they
            // stand.
            GoToSpot(RetreatSpot.FromFall(G(stump), G(fallDir), G(_citizen.transform.position), 4f));
            foreach (var w in s_all) {
                // A neighbour that is already watching keeps its own watch rather than being
                // restarted.
                if (w == this || w._citizen == null || w.Active) continue;
                if (Vector3.Distance(w._citizen.transform.position, stump) > NeighbourRadius) continue;
                w.Begin(stump, 20f, _citizen.CitizenName + "'s " + what);
            }
        }

        // After this one came apart: the pieces, wherever they landed.
        public void AfterBreak(Vector3 at, string what) => Begin(at, BrokenRadius, what);

        // Is this log still moving?
        public bool SeesMoving(UnityEngine.GameObject log) {
            if (log == null) return false;
            var now     = Time.time;
            var shape   = ChopShape.TryGet(log, out var a, out var b, out var r);
            // A log it has not seen before only has its ends recorded and reports not moving,
            // because a speed needs a second reading.
            if (log != _probe) {
                _probe      = log;
                _probeA     = a;
                _probeB     = b;
                _probeTime  = now;
                _probeMoving = false;
                return false;
            }
            var step = now - _probeTime;
            if (step < SampleSeconds) return _probeMoving;
            // Example: an end that moved 0.5 m over 0.25 s gives 2 m/s, which LogSettle.IsMoving
            // then judges together with the afloat flag.
            var speed = System.Math.Max(
                Vector3.Distance(a, _probeA),
                Vector3.Distance(b, _probeB)) / step;
            _probeA      = a;
            _probeB      = b;
            _probeTime   = now;
            _probeMoving = LogSettle.IsMoving(speed, Afloat(log.GetComponent<TreeLog>()));
            return _probeMoving;
        }

        // Floating, and actually in liquid.
        private static bool Afloat(TreeLog log) {
            var floating = log != null ? log.GetComponent<Floating>() : null;
            // Without a Floating component that has a liquid level, the log counts as dry.
            if (floating == null || !floating.HaveLiquidLevel()) return false;
            var pos  = log.transform.position;
            var s    = ChopShape.TryGet(log.gameObject, out var a, out var b, out _);
            if (s) pos  = (a + b) * 0.5f;
            return LogSettle.IsAfloat(pos.y, Floating.GetLiquidLevel(pos, 1f, LiquidType.All));
        }

        public void Step() {
            if (_settle == null) return;
            var now = Time.time;

            // Not stepped for a while: start watching afresh.
            if (now - _lastStep > StaleSeconds) Begin(_centre, _radius, _what);
            _lastStep = now;

            if (now - _lastSample >= SampleSeconds) {
                var fastest = Sample(now);
                var state = _settle.Update(fastest, now);
                // Any state other than Settling ends the watch.
                if (state != SettleState.Settling) {
                    Finish(state, now);
                    return;
                }
            }

            // The citizen keeps walking while a spot is set, the 6 s window is open and GoTo has
            // not reported arrival. After that the citizen stops and faces the watched centre.
            if (_spot.HasValue && now < _walkUntil && !_ai.GoTo(_spot.Value, 0.8f, true))
                return;
            _spot = null;
            _ai.Idle();
            _ai.Face(_centre);
        }

        private void Begin(Vector3 centre, float radius, string what) {
            var now   = Time.time;
            _settle   = new LogSettle(now);
            _centre   = centre;
            _radius   = radius;
            _what     = string.IsNullOrEmpty(what) ? "the logs" : what;
            _spot     = null;

            // A log new to the scan has no movement yet.
            _seen.Clear();
            _lastSample = now;
            Sample(now);
            _started = _lastStep = now;
            _dodges = 0;
        }

        // The fastest log within the watched area, measured at both its ends against the last
        // sample. Steps aside from the closest moving log within 4 m.
        private float Sample(float now) {
            // The 0.01 s floor keeps a zero gap from dividing by zero.
            var dt = Mathf.Max(0.01f, now - _lastSample);
            _lastSample = now;
            _now.Clear();

            var fastest   = 0f;
            var closest   = float.MaxValue;
            _fastestLog = null;
            var closestEnds = default(Ends);
            var motion    = Vector3.zero;
            var where     = _citizen.transform.position;
            foreach (var log in WorldScan.Logs()) {
                if (log == null) continue;
                ChopShape.TryGet(log.gameObject, out var a, out var b, out var radius);
                // A log counts when either of its ends lies within the radius of the centre.
                if (Mathf.Min(Vector3.Distance(a, _centre), Vector3.Distance(b, _centre)) > _radius) continue;

                var ends = new Ends { A = a, B = b, Radius = radius };
                _now[log] = ends;
                // A log missing from the previous sample, unless it is afloat, forces the fastest
                // speed to float.MaxValue. This keeps the watch Settling for that sample, and
                // Describe reports it as a log that just appeared.
                if (!_seen.TryGetValue(log, out var prev)) { if (!Afloat(log)) { fastest = float.MaxValue; _fastestLog = null; } continue; }

                var speed = Mathf.Max(
                    Vector3.Distance(a, prev.A),
                    Vector3.Distance(b, prev.B)) / dt;
                if (!LogSettle.IsMoving(speed, Afloat(log))) continue;
                if (speed > fastest) _fastestLog = log;
                fastest = Mathf.Max(fastest, speed);

                // Only a moving log whose surface is under 4 m from the citizen can trigger a
                // dodge. The nearest such log wins, and the shift of its midpoint gives the
                // direction of motion.
                var distance = LogStance.DistanceToSurface(G(a), G(b), radius, G(where));
                if (distance >= 4f || distance >= closest) continue;

                closest   = distance;
                closestEnds = ends;
                motion    = (a + b) * 0.5f - (prev.A + prev.B) * 0.5f;
            }

            var swap = _seen;
            _seen = _now;
            _now  = swap;

            if (closest < float.MaxValue) StepAside(closestEnds, motion, where, now);
            _fastestSpeed = fastest;
            return fastest;
        }

        // Start the walk once per log, not once per sample.
        private void StepAside(Ends log, Vector3 motion, Vector3 me, float now) {
            var spot = OnGround(RetreatSpot.OutOfPath(G(log.A), G(log.B), log.Radius, G(motion), G(me), 1.5f));
            if (Utils.DistanceXZ(spot, me) < 0.5f) return;
            // A spot within 1 m of the one already being walked to, while its window is open,
            // keeps the current walk. That way one log causes one dodge, not one per sample.
            if (_spot.HasValue && now < _walkUntil && Utils.DistanceXZ(spot, _spot.Value) < 1f) return;
            _spot     = spot;
            _walkUntil = now + WalkSeconds;
            _dodges++;
            Log.Info(_citizen.CitizenName + " steps out of the way of a moving log (" + _what + ")");
        }

        private void GoToSpot(GroundPoint spot) {
            _spot      = OnGround(spot);
            _walkUntil = Time.time + WalkSeconds;
        }

        private void Finish(SettleState state, float now) {
            var how = state == SettleState.GaveUp
                ? string.Format("stopped waiting for {0} after {1:0} s (still moving: {2})",
                                _what, now - _started, Describe(_fastestLog, _fastestSpeed))
                : string.Format("waited {0:0.0} s for {1} to settle",
                                now - _started, _what);
            Log.Info(_citizen.CitizenName + " " + how
                     + (_dodges > 0 ? string.Format(", stepping out of a log's way {0} times", _dodges) : ""));
            // Clearing _settle makes Active false, and Step does nothing until Begin runs again.
            _settle = null;
            _spot   = null;
        }

        // The log the number came from, and what it's doing: where it is, how fast, and whether
        // it's afloat or near water.
        private static string Describe(TreeLog log, float speed) {
            // A null log with a float.MaxValue speed is the newly appeared case from Sample.
            if (log == null) return speed >= float.MaxValue ? "a log just appeared" : "no log";
            var floating = log.GetComponent<Floating>();
            var on       = Afloat(log) ? "afloat" :
                           floating != null && floating.HaveLiquidLevel() ? "near water" : "dry";
            return string.Format("{0} at {1}, {2:0.00} m/s, {3}",
                                 Utils.GetPrefabName(log.gameObject), log.transform.position, speed, on);
        }

        /// <summary>
        /// Drops the height, since the placement helpers work on the ground plane.
        /// </summary>
        private static GroundPoint G(Vector3 v) => new GroundPoint(v.x, v.z);

        /// <summary>
        /// Puts the point back on the terrain by reading the ground height at its x and z.
        /// </summary>
        private static Vector3 OnGround(GroundPoint p) =>
            new Vector3(p.X, ZoneSystem.instance.GetGroundHeight(new Vector3(p.X, 0f, p.Z)), p.Z);

        /// <summary>
        /// Shared by every LogWatch; AfterFelling walks it to alert nearby citizens.
        /// </summary>
        private static readonly List<LogWatch> s_all = new List<LogWatch>();
    }
}
