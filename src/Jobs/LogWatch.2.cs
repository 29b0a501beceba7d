/*
 * Each settler's watcher samples the two ends of every log near a felling or break point, at most
 * every quarter second, and turns their travel into speeds. The fastest speed goes to a LogSettle,
 * which decides whether the wait goes on, is over, or is given up. Step drives this each tick: it
 * samples, walks to a side spot when a moving log comes within 4 units, and otherwise idles facing
 * the centre. Every watcher is kept in one static list, so a felling can pull nearby settlers who
 * aren't waiting into the same wait. PausesSwing tracks a single log being chopped, and GaveUpOn
 * lets callers skip logs that were still moving when the last wait was abandoned.
 */
namespace VikingColonies.Jobs;

using System.Collections.Generic;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;

// A settler waits, after felling or breaking a tree, until the logs around him have
// stopped moving, stepping out of the way of a moving log that comes near him. Other
// settlers standing near the stump of a felled tree wait with him.
internal sealed class LogWatch
{
    private const float SampleSeconds = 0.25f;      // how often he checks
    private const float WalkSeconds = 6f;           // how long he keeps walking to a spot aside

    private const float StaleSeconds = 2f;          // with no ticks of his for this long, he starts the wait over
    private const float BrokenRadius = 10f;         // how far around a broken tree he watches
    private const float NeighbourRadius = 25f;      // how close another settler has to be to the stump to wait too

    private readonly Citizen _citizen;
    private readonly CitizenAI _ai;

    /// <summary>
    /// Non-null exactly while a wait is on: Begin replaces it and Finish clears it.
    /// </summary>
    private LogSettle _settle;
    /// <summary>
    /// Centre, radius and label are kept so that a wait gone stale can restart over the same
    /// ground.
    /// </summary>
    private Vector3 _centre;
    private float _radius;
    private Vector3? _spot;          // where he's currently walking to, off to the side of a mover
    private float _walkUntil;
    private float _lastSample;
    /// <summary>
    /// Time of the last Step call, used to notice a gap in ticking.
    /// </summary>
    private float _lastStep;
    /// <summary>
    /// Start of the current wait, used for the log line; a stale restart resets it.
    /// </summary>
    private float _started;
    /// <summary>
    /// Number of step-asides during the current wait, used for the log line.
    /// </summary>
    private int _dodges;
    private string _what = "";
    /// <summary>
    /// Shared by every watcher, so one settler's felling can reach the others.
    /// </summary>
    private readonly static List<LogWatch> s_all = [];

    // Each log's two ends at the last sample, and at this one.
    private Dictionary<TreeLog, Ends> _seen = [];
    /// <summary>
    /// Swapped with _seen after each sample, so the two dictionaries are reused instead of
    /// reallocated.
    /// </summary>
    private Dictionary<TreeLog, Ends> _now = [];

    /// <summary>
    /// The last time each log counted as moving. Finish reads it when giving up to pick out the
    /// logs that moved in the final 1.25 seconds.
    /// </summary>
    private readonly Dictionary<TreeLog, float> _movedAt = [];
    // The logs that were still moving when he last gave up waiting.
    private readonly HashSet<TreeLog> _gaveUpOn = [];
    /// <summary>
    /// Negative infinity means no recent give-up, so GaveUpOn's 30-second window never matches.
    /// </summary>
    private float _gaveUpAt = float.NegativeInfinity;

    public LogWatch(Citizen citizen, CitizenAI ai)
    {
        _citizen = citizen;
        _ai = ai;
        // A destroyed citizen compares equal to null under Unity's equality, so its watcher is
        // dropped here. Only one watcher per citizen stays listed.
        s_all.RemoveAll(w => w._citizen == null || ReferenceEquals(w._citizen, citizen));
        s_all.Add(this);
    }

    public bool Active => _settle != null;

    /// <summary>
    /// He has just felled a tree: walk clear of where it falls and wait until the logs
    /// around the stump settle. Other settlers close to the stump who aren't already
    /// waiting wait too.
    /// </summary>
    public void AfterFelling(Vector3 stump, Vector3 fallDir, string what)
    {
        // A felling watches 20 units around the stump, twice the area watched after a break.
        Begin(stump, 20f, what);
        AfterAFelling = true;
        // The retreat spot is worked out on the flat plane from the stump, the fall direction and
        // his position, then set on the ground.
        GoToSpot(RetreatSpot.FromFall(G(stump), G(fallDir), G(_citizen.transform.position), 4f));

        foreach (LogWatch w in s_all)
        {
            // Settlers already waiting keep their own wait. Idle ones within NeighbourRadius join,
            // labelled with the feller's name, but they get no retreat spot.
            if (ReferenceEquals(w, this) || w._citizen == null || w.Active) continue;
            if (Vector3.Distance(w._citizen.transform.position, stump) > NeighbourRadius) continue;
            w.Begin(stump, 20f, _citizen.CitizenName + "'s " + what);
            w.AfterAFelling = true;
        }
    }

    /// <summary>
    /// Whether this log is one he gave up waiting on, within GaveUpCounts seconds of
    /// giving up.
    /// </summary>
    public bool GaveUpOn(GameObject log)
    {
        var tree = log ? log.GetComponent<TreeLog>() : null;
        // Within GaveUpCounts seconds of the last give-up the state is GaveUp; after that, or if
        // he never gave up, it is Settled.
        SettleState state = (Time.time - _gaveUpAt <= GaveUpCounts)
            ? SettleState.GaveUp
            : SettleState.Settled;
        // LogSettle.SkipAfterWait decides from that state and from whether this log was still
        // moving. A skip clears the remembered set, so only the first such query answers true.
        if (!LogSettle.SkipAfterWait(state, tree != null && _gaveUpOn.Contains(tree)))
        {
            return false;
        }
        _gaveUpOn.Clear();
        return true;
    }

    /// <summary>He has just broken a tree: wait until the logs around it settle.</summary>
    public void AfterBreak(Vector3 at, string what)
    {
        Begin(at, 10f, what);
        AfterAFelling = false;
    }
    private const float GaveUpCounts = 30f;

    public bool AfterAFelling { get; private set; }
    /// <summary>The speed of the log measured by his last PausesSwing check.</summary>
    public float LastSeenSpeed { get; private set; }

    /// <summary>
    /// Whether a log he's about to chop is still moving enough to hold off his swing.
    /// The log's ends are compared with those of the previous check, at most every
    /// SampleSeconds; a different log starts over.
    /// </summary>
    public bool PausesSwing(GameObject log)
    {
        if (log == null) return false;
        float now = Time.time;
        // The log's pivot and bottom serve as its two ends.
        ChopShape.TryGet(log, out var pivot, out var bottom, out _);
        // A new log only has its ends recorded and reports not moving; a verdict needs a second
        // look at the same log at least SampleSeconds later.
        if (!ReferenceEquals(log, _probe))
        {
            _probe = log;
            _probeA = pivot;
            _probeB = bottom;
            _probeTime = now;
            _probeMoving = false;
            return false;
        }
        float dt = now - _probeTime;
        // Between samples the last verdict is repeated. Example: checks at 0, 0.1 and 0.3 seconds
        // compare the ends at 0.3 with those at 0, over a dt of 0.3.
        if (dt < SampleSeconds) return _probeMoving;

        var tree = log.GetComponent<TreeLog>();
        MovingNow(tree, _probeA, _probeB, pivot, bottom, dt, out float speed);
        LastSeenSpeed = speed;
        // LogSettle weighs the speed, whether the log is afloat and the SettlersSafeFromTrees
        // setting.
        _probeMoving = LogSettle.PausesSwing(speed, Afloat(tree), ColonyConfig.SettlersSafeFromTrees.Value);

        _probeA = pivot;
        _probeB = bottom;
        _probeTime = now;
        return _probeMoving;
    }

    private GameObject _probe;
    private Vector3 _probeA, _probeB;
    private float _probeTime;
    private bool _probeMoving;

    // The faster of the two ends' speeds between two samples, and whether that counts as moving.
    internal static bool MovingNow(TreeLog log, Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, float dt, out float speed)
    {
        // Speed is the larger of the two ends' displacements over dt, with dt floored at 0.01 s.
        // Example: ends moving 0.1 and 0.4 in 0.25 s give a speed of 1.6.
        speed = Mathf.Max(Vector3.Distance(a1, a0), Vector3.Distance(b1, b0)) / Mathf.Max(0.01f, dt);
        return LogSettle.IsMoving(speed, Afloat(log));
    }

    // Whether the log's middle is at or below the liquid level Floating has measured there.
    internal static bool Afloat(TreeLog log)
    {
        Floating floating = log ? log.GetComponent<Floating>() : null;
        if (floating == null || !floating.HaveLiquidLevel()) return false;
        Vector3 z = log.transform.position;
        // The midpoint of the chop ends is preferred; without a chop shape the transform position
        // is used.
        if (ChopShape.TryGet(log.gameObject, out var p, out var b, out _)) z = (p + b) * 0.5f;
        return LogSettle.IsAfloat(z.y, Floating.GetLiquidLevel(z, 1f, LiquidType.All));
    }

    public void Step()
    {
        if (_settle == null) return;
        float now = Time.time;
        // After a gap longer than StaleSeconds, positions from before the gap would give false
        // speeds, so the wait restarts with the same centre, radius and label.
        if (now - _lastStep > StaleSeconds)
        {
            Begin(_centre, _radius, _what);
        }
        _lastStep = now;

        // Sample updates _lastSample itself, so this gate keeps sampling to at most once per
        // SampleSeconds.
        if (now - _lastSample >= SampleSeconds)
        {
            SettleState state = _settle.Update(Sample(now), now);
            if (state != SettleState.Waiting)
            {
                // Finish clears _settle, so Active turns false and later Steps return at once.
                Finish(state, now);
                return;
            }
        }

        // He keeps walking to the side spot until he arrives or WalkSeconds run out. Either way
        // the spot is then dropped and he stands facing the centre.
        if (_spot != null && now < _walkUntil && !_ai.GoTo(_spot.Value, 0.8f, true))
        {
            return;
        }
        _spot = null;
        _ai.Idle();
        _ai.Face(_centre);
    }

    private void Begin(Vector3 centre, float radius, string what)
    {
        float now = Time.time;
        _settle = new(now);
        _centre = centre;
        _radius = radius;
        _what = string.IsNullOrEmpty(what) ? "the logs" : what;
        _spot = null;
        // Clearing _seen makes every log new to the first Sample, which only records their ends;
        // its return value is discarded.
        _seen.Clear();
        _movedAt.Clear();
        // Setting _lastSample first gives this priming sample the 0.01 floor as its dt.
        _lastSample = now;
        Sample(now);
        _started = _lastStep = now;
        _dodges = 0;
    }

    // Samples every log in radius and returns the fastest speed among the ones moving
    // (a log not seen before and not afloat counts as fastest of all). Remembers the
    // fastest log for the log line, and steps aside from the nearest moving log
    // within reach.
    private TreeLog _fastestLog;

    private float Sample(float now)
    {
        float dt = Mathf.Max(0.01f, now - _lastSample);
        _lastSample = now;
        _now.Clear();

        float fastest = 0f;
        // The nearest moving log within reach of him.
        float nearestStillDist = float.MaxValue;
        _fastestLog = null;
        Ends nearestStill = default;
        Vector3 motion = Vector3.zero; // that log's own travel since the last sample

        Vector3 me = _citizen.transform.position;
        foreach (TreeLog log in WorldScan.Logs())
        {
            if (log == null) continue;
            ChopShape.TryGet(log.gameObject, out var a, out var b, out float radius);
            // A log counts when either of its ends lies within the radius of the centre.
            if (Mathf.Min(Vector3.Distance(a, _centre), Vector3.Distance(b, _centre)) > _radius) continue;
            var ends = new Ends { A = a, B = b, Radius = radius };
            _now[log] = ends;
            if (!_seen.TryGetValue(log, out Ends prev))
            {
                // A newly seen log that is floating doesn't hold up the wait; it is only recorded.
                if (!Afloat(log))
                {
                    fastest = float.MaxValue; // a log just appeared: the wait isn't over
                }
                continue;
            }
            if (!MovingNow(log, prev.A, prev.B, a, b, dt, out float speed)) continue;

            _movedAt[log] = now;
            // Only logs that are actually moving are compared here, so a newcomer's infinite value
            // never sets _fastestLog.
            if (speed > fastest) _fastestLog = log;
            fastest = Mathf.Max(fastest, speed);

            float toSurface = LogStance.DistanceToSurface(G(a), G(b), radius, G(me));
            // Only movers whose surface is under 4 units from him can be dodged, and of those the
            // nearest wins.
            if (toSurface >= 4f || toSurface >= nearestStillDist) continue;
            nearestStillDist = toSurface;
            nearestStill = ends;
            // Travel of the log's midpoint between samples, passed to StepAside as the direction
            // the log is going.
            motion = (a + b) * 0.5f - (prev.A + prev.B) * 0.5f;
        }
        (_seen, _now) = (_now, _seen); // logs no longer in radius drop off

        if (nearestStillDist < float.MaxValue)
        {
            StepAside(nearestStill, motion, me, now);
        }

        _fastestSpeed = fastest;
        return fastest;
    }

    private float _fastestSpeed;

    private void StepAside(Ends log, Vector3 motion, Vector3 me, float now)
    {
        // A spot out of the log's path.
        Vector3 target = OnGround(RetreatSpot.OutOfPath(G(log.A), G(log.B), log.Radius, G(motion), G(me), 1.5f));
        if (Utils.DistanceXZ(target, me) < 0.5f) return; // nowhere better to be
        // A new target within 1 unit of the spot he is still walking to is ignored, so small
        // shifts of the log neither restart the walk nor add to the dodge count.
        if (_spot != null && now < _walkUntil && Utils.DistanceXZ(target, _spot.Value) < 1f)
        {
            return;
        }

        _spot = target;
        _walkUntil = now + WalkSeconds;
        _dodges++;
        Log.Info(_citizen.CitizenName + " steps out of the way of a moving log (" + _what + ")");
    }

    private void GoToSpot(GroundPoint spot)
    {
        _spot = OnGround(spot);
        _walkUntil = Time.time + WalkSeconds;
    }

    private void Finish(SettleState state, float now)
    {
        // _fastestLog and _fastestSpeed come from the sample that ended the wait.
        string verdict = state == SettleState.GaveUp
            ? $"stopped waiting for {_what} after {now - _started:0} s (still moving: {Describe(_fastestLog, _fastestSpeed)})"
            : $"waited {now - _started:0.0} s for {_what} to settle";
        Log.Info(_citizen.CitizenName + " " + verdict + (_dodges > 0 ? $", stepping out of a log's way {_dodges} times" : ""));
        _gaveUpOn.Clear();
        _gaveUpAt = state == SettleState.GaveUp ? now : float.NegativeInfinity;
        if (state == SettleState.GaveUp)
        {
            foreach (KeyValuePair<TreeLog, float> entry in _movedAt)
            {
                // Only logs seen moving in the last 1.25 seconds before giving up are remembered
                // for GaveUpOn.
                if (entry.Key != null && now - entry.Value <= 1.25f)
                {
                    _gaveUpOn.Add(entry.Key);
                }
            }
        }
        _settle = null;
        _spot = null;
    }

    private static string Describe(TreeLog log, float speed)
    {
        // A null log with a speed of float.MaxValue means that sample's fastest value came from a
        // newly seen log.
        if (log == null) return speed >= float.MaxValue ? "a log just appeared" : "no log";
        Floating floating = log.GetComponent<Floating>();
        string medium = Afloat(log) ? "afloat" : floating != null && floating.HaveLiquidLevel() ? "near water" : "dry";
        return $"{Utils.GetPrefabName(log.gameObject)} at {log.transform.position}, {speed:0.00} m/s, {medium}";
    }

    // Between world positions and flat ground points:
    private static GroundPoint G(Vector3 v) => new(v.x, v.z);
    /// <summary>
    /// Height comes from GetGroundHeight at the flat point; the 0 y of the query point plays no
    /// part.
    /// </summary>
    private static Vector3 OnGround(GroundPoint p) =>
        new(p.X, ZoneSystem.instance.GetGroundHeight(new Vector3(p.X, 0f, p.Z)), p.Z);

    /// <summary>
    /// A log's two end points and its radius, as ChopShape reports them.
    /// </summary>
    private struct Ends { public Vector3 A, B; public float Radius; }
}
