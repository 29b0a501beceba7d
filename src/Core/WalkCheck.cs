/*
 * Judges how directly settlers walk, using flat (X, Z) distances only. WalkCheck finds the
 * shortest way round a rotated rectangular footprint by running Dijkstra over the two end points
 * and the footprint's corners, and compares a walked length against such a bound. It also lays out
 * ground-levelling points in batches. WalkWatch gets one sample a frame and keeps a fresh
 * WalkTrace for each walk; the trace adds up metres and the longest still spell. WalkWatch hands
 * back a WalkEnd once, on the sample that ends the walk, and LongWay then weighs that walk against
 * a fair way the caller supplies.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>How straight a settler walked to a hut's door. Pure geometry: no game types.</summary>
    public static class WalkCheck
    {
        /// <summary>"Straight" allows 25% and 3 m of slack for a dodge round a rock or a bend round a piece of wall.</summary>
        public const float DetourFactor = 1.25f;
        public const float DetourSlack = 3f;

        /// <summary>A settler who stands this long while he still wants to walk has given up on the run.</summary>
        public const float StopAllowed = 1.5f;

        /// <summary>Whether a walk stayed close enough to the shortest way and never stood still too long.</summary>
        public static bool Smooth(float walked, float shortest, float longestStop)
        {
            // Example: a shortest way of 20 m gives a bound of 20 * 1.25 + 3 = 28 m, so a 27 m
            // walk is smooth if it never stood still for more than 1.5 s.
            return walked <= shortest * DetourFactor + DetourSlack && longestStop <= StopAllowed;
        }

        /// <summary>Shortest flat length of a way from <paramref name="from"/> to <paramref name="to"/> that never goes inside <paramref name="box"/>'s footprint, walked along its corners.</summary>
        public static float ShortestAround(Vec3 from, Vec3 to, Footprint box)
        {
            // Gathers the metres both end points are pushed out of the footprint, so a start or
            // goal inside it still costs the step out.
            float extra = 0;
            // A point inside the footprint is first moved onto its nearest edge, and that step counts toward the length.
            from = OntoEdge(from, box, ref extra);
            to = OntoEdge(to, box, ref extra);
            // Node 0 is the start and node 1 the goal; the corners follow. Two nodes are joined
            // only by a straight leg that does not pass through the footprint.
            var nodes = new List<Vec3> { from, to };
            nodes.AddRange(box.Corners());
            int n = nodes.Count;
            var dist = new float[n];
            var done = new bool[n];
            for (int i = 0; i < n; i++)
            {
                dist[i] = float.MaxValue;
            }
            dist[0] = 0;
            // Plain O(n²) Dijkstra: each pass settles the nearest unsettled node, which is cheap
            // here because there are only a few nodes.
            for (int step = 0; step < n; step++)
            {
                int best = -1;
                for (int i = 0; i < n; i++)
                {
                    if (!done[i] && (best < 0 || dist[i] < dist[best]))
                    {
                        best = i;
                    }
                }
                // Stops once every node is settled, or once the nearest unsettled node cannot be
                // reached at all.
                if (best < 0 || dist[best] == float.MaxValue)
                {
                    break;
                }
                done[best] = true;
                if (best == 1)
                {
                    // `to` is settled; nothing further can shorten it.
                    break;
                }
                for (int j = 0; j < n; j++)
                {
                    // Legs that run along an edge are allowed, because Crosses tests a footprint
                    // shrunk by 1 mm. Corner-to-corner moves along a side therefore stay open.
                    if (done[j] || Crosses(nodes[best], nodes[j], box))
                    {
                        continue;
                    }
                    float d = dist[best] + Flat(nodes[best], nodes[j]);
                    if (d < dist[j])
                    {
                        dist[j] = d;
                    }
                }
            }
            // Example: a 4 × 4 unrotated footprint at the origin, from (-5, 0) to (5, 0). The
            // straight leg and the leg to the far corner both cut through, so the way goes via
            // (-2, 2) and (2, 2): 3.61 + 4 + 3.61 = 11.21 m.
            return dist[1] + extra;
        }

        /// <summary>The length of a fair way between two points, going round the hut each one lies in by way of its door. A point of no hut is just a point.</summary>
        public static float FairWay(Vec3 from, Vec3 to, Footprint fromHut, Vec3 fromDoor, Footprint toHut, Vec3 toDoor)
        {
            // Two nulls are also the same reference, so a walk between two points in no hut is a
            // straight flat line.
            if (ReferenceEquals(fromHut, toHut))
            {
                return Flat(from, to);
            }
            if (fromHut == null)
            {
                return ShortestAround(from, toDoor, toHut) + Flat(toDoor, to);
            }
            if (toHut == null)
            {
                return Flat(from, fromDoor) + ShortestAround(fromDoor, to, fromHut);
            }
            // Between two different huts, the leg from door to door is walked round the
            // destination hut only.
            return Flat(from, fromDoor) + ShortestAround(fromDoor, toDoor, toHut) + Flat(toDoor, to);
        }

        private static float Flat(Vec3 a, Vec3 b)
        {
            // Height (Y) is ignored, so stairs and slopes count only by their plan distance.
            return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        }

        /// <summary>Points for flattening the ground under a square of half-size <paramref name="half"/> round <paramref name="centre"/>: a grid across it no more than <paramref name="radius"/> apart, split into batches whose points are more than twice <paramref name="radius"/> apart. With no size or no radius, one batch holding only the centre.</summary>
        public static List<List<GroundPoint>> LevelBatches(GroundPoint centre, float half, float radius)
        {
            var groups = new List<List<GroundPoint>>();
            if (half <= 0 || radius <= 0)
            {
                groups.Add(new List<GroundPoint> { centre });
                return groups;
            }
            // Example: half 5 m and radius 2 m give a grid of 6 points a side, a step of 2 m, and
            // a fold of 3. That makes 9 batches of 4 points each, and points in one batch are 6 m
            // apart, which is more than 4 m.
            int grid = (int)Math.Ceiling(2 * half / radius) + 1;
            float step = 2 * half / (grid - 1);
            // The fold is the smallest stride in grid steps that puts same-batch points more than
            // twice the radius apart.
            int fold = (int)Math.Floor(2 * radius / step) + 1;
            for (int i = 0; i < fold; i++)
            {
                for (int j = 0; j < fold; j++)
                {
                    var group = new List<GroundPoint>();
                    for (int a = i; a < grid; a += fold)
                    {
                        for (int c = j; c < grid; c += fold)
                        {
                            group.Add(new GroundPoint(centre.X - half + a * step, centre.Z - half + c * step));
                        }
                    }
                    // When the fold is larger than the grid, some starting offsets take no points,
                    // and those empty batches are dropped.
                    if (group.Count > 0)
                    {
                        groups.Add(group);
                    }
                }
            }
            return groups;
        }

        /// <summary>Moves a point inside the footprint onto its nearest edge and adds the distance moved to <paramref name="extra"/>; a point outside is left where it is.</summary>
        private static Vec3 OntoEdge(Vec3 point, Footprint box, ref float extra)
        {
            // Works in the footprint's own frame, so HalfX and HalfZ are axis-aligned there; the
            // overIn and overOut values are the distances to the X and Z edges.
            var local = box.Rotation.Inverse.Rotate(point - box.Centre);
            float overIn = box.HalfX - Math.Abs(local.X);
            float overOut = box.HalfZ - Math.Abs(local.Z);
            // A point on an edge or outside either pair of edges is left unchanged and adds
            // nothing.
            if (overIn <= 0 || overOut <= 0)
            {
                return point;
            }
            // The point goes out across the nearer edge. Example: with HalfX 4 and HalfZ 2, local
            // (1, 1.5) has 3 and 0.5 to spare, so it moves to z = 2 and adds 0.5 m.
            extra += overIn < overOut ? overIn : overOut;
            return overIn < overOut
                ? box.ToWorld(Math.Sign(local.X == 0 ? 1 : local.X) * box.HalfX, local.Z)
                : box.ToWorld(local.X, Math.Sign(local.Z == 0 ? 1 : local.Z) * box.HalfZ);
        }

        /// <summary>Whether a straight leg from one point to another passes through the footprint. Running along its edge is not going inside it.</summary>
        private static bool Crosses(Vec3 a, Vec3 b, Footprint box)
        {
            // Liang–Barsky clipping in the footprint's frame against a box 1 mm smaller on each
            // side, with the leg written as la + t(lb - la) for t in 0..1.
            var la = box.Rotation.Inverse.Rotate(a - box.Centre);
            var lb = box.Rotation.Inverse.Rotate(b - box.Centre);
            float t0 = 0, t1 = 1;
            // Each Clip trims [t0, t1] to the part inside one slab. The leg counts as going in
            // only if a span longer than 0.0001 of it is left.
            return Clip(-(lb.X - la.X), la.X + box.HalfX - 0.001f, ref t0, ref t1)
                && Clip(lb.X - la.X, box.HalfX - 0.001f - la.X, ref t0, ref t1)
                && Clip(-(lb.Z - la.Z), la.Z + box.HalfZ - 0.001f, ref t0, ref t1)
                && Clip(lb.Z - la.Z, box.HalfZ - 0.001f - la.Z, ref t0, ref t1)
                && t1 - t0 > 0.0001f;
        }

        private static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            // A leg parallel to this edge stays in the slab only if its start lies strictly inside
            // it.
            if (Math.Abs(p) < 1e-9f)
            {
                return q > 0;
            }
            float t = q / p;
            // With p below zero the leg enters across this edge, which may raise t0; otherwise it
            // leaves, which may lower t1. The result is false once the interval would empty.
            if (p < 0)
            {
                if (t > t1)
                {
                    return false;
                }
                if (t > t0)
                {
                    t0 = t;
                }
                return true;
            }
            if (t < t0)
            {
                return false;
            }
            if (t < t1)
            {
                t1 = t;
            }
            return true;
        }
    }

    /// <summary>How far a settler's walk actually went, fed one sample at a time: flat metres walked, and the longest spell he stood still while walking. Standing near a door is not counted as standing still.</summary>
    public sealed class WalkTrace
    {
        /// <summary>The speed under which a settler is taken to have stood still.</summary>
        public const float StillSpeed = 0.3f;

        /// <summary>
        /// False until the first sample; the first sample only sets the starting point and time.
        /// </summary>
        private bool _any;
        private Vec3 _last;
        private float _lastTime;
        /// <summary>
        /// NaN means no still spell is running.
        /// </summary>
        private float _stillSince = float.NaN;

        public float Walked { get; private set; }
        public float LongestStop { get; private set; }

        public void Add(float time, Vec3 at, bool nearDoor)
        {
            if (_any)
            {
                float gone = (float)Math.Sqrt((at.X - _last.X) * (at.X - _last.X) + (at.Z - _last.Z) * (at.Z - _last.Z));
                Walked += gone;
                // Speed over the last interval. The 1 ms floor keeps a zero or backward time step
                // from dividing by zero.
                if (gone / Math.Max(0.001f, time - _lastTime) < StillSpeed && !nearDoor)
                {
                    if (float.IsNaN(_stillSince))
                    {
                        // A spell starts at the previous sample's time. Samples at 0, 0.5 and 1.0
                        // s with no movement therefore give a 1.0 s stop.
                        _stillSince = _lastTime;
                    }
                    // Updated on every still sample, so a spell that is still running already
                    // shows in LongestStop.
                    LongestStop = Math.Max(LongestStop, time - _stillSince);
                }
                else
                {
                    // Moving again, or slowing near a door, ends the spell.
                    _stillSince = float.NaN;
                }
            }
            _any = true;
            _last = at;
            _lastTime = time;
        }
    }

    /// <summary>How one walk ended, for logging: where it started, the goal it went to, where it stopped, how far it was walked, how straight it was, the longest it stood still on the way, how long it took and whether it reached where it was headed.</summary>
    public struct WalkEnd
    {
        public Vec3 From;
        public Vec3 Goal;
        public Vec3 At;
        public float Walked;
        /// <summary>
        /// The flat distance from the start to the goal, not the length actually walked.
        /// </summary>
        public float Straight;
        public float LongestStop;
        public float Seconds;
        public bool Reached;

        /// <summary>Whether the walk stood still for longer than <see cref="WalkWatch.StillAllowed"/>.</summary>
        public bool StoodStill;

        /// <summary>Whether a walk that reached its goal went much further than the fair way: a quarter and 3 m over through a door, half and 8 m over otherwise. Fair ways under 5 m are not judged.</summary>
        public bool LongWay(float fairWay, bool throughDoor)
        {
            // Example: for a 10 m fair way the bound is 15.5 m through a door and 23 m otherwise.
            // Walks that did not reach, or fair ways under 5 m, are never long.
            if (Reached && fairWay >= 5)
            {
                return throughDoor ? Walked > fairWay * 1.25f + 3f : Walked > fairWay * 1.5f + 8f;
            }
            return false;
        }
    }

    /// <summary>One walk being watched, fed one sample a frame: hands back how the walk ended on the sample it ended.</summary>
    public sealed class WalkWatch
    {
        /// <summary>Shorter ways get no entry of their own.</summary>
        public const float MinStraight = 5f;

        /// <summary>The bound a walk that reached is held to.</summary>
        public const float LongWayFactor = 1.5f;
        public const float LongWaySlack = 8f;

        /// <summary>Standing still longer than this marks a walk as stood still.</summary>
        public const float StillAllowed = 2f;

        /// <summary>How far the goal may move before it is a new walk, and the longest gap between samples the watch goes on over.</summary>
        public const float NewGoal = 1f;
        public const float MaxGap = 1f;

        /// <summary>A step longer than this between samples is a jump, not walking, and ends the watch.</summary>
        public const float MaxStep = 3f;

        private bool _open;
        private Vec3 _from;
        private Vec3 _goal;
        private Vec3 _last;
        private float _started;
        private float _lastTime;
        private WalkTrace _trace;

        /// <summary>One sample: the time, where the settler is, whether he is walking, where to, whether he is near a door, and where he arrived if the job says he did.</summary>
        public WalkEnd? Sample(float time, Vec3 at, bool walking, Vec3 goal, bool nearDoor, Vec3? arrivedAt = null)
        {
            // A gap over 1 s or a jump over 3 m closes the open walk without handing back a
            // WalkEnd.
            if (_open)
            {
                if (time - _lastTime > MaxGap || WalkWatch.Flat(at, _last) > MaxStep)
                {
                    _open = false;
                }
            }
            WalkEnd? ended = null;
            // An arrival ends the walk as reached only if it lies within 1 m of the goal the walk
            // started with.
            if (_open && arrivedAt.HasValue && WalkWatch.Flat(arrivedAt.Value, _goal) <= NewGoal)
            {
                // The arrival sample counts toward the walk that reached.
                _trace.Add(time, at, nearDoor);
                // Seconds come from the previous sample's time, because _lastTime is only moved on
                // further down.
                ended = End(at, true);
                _open = false;
            }
            else if (_open)
            {
                // Stopping, or a goal that moved more than 1 m, ends the walk unreached, with the
                // last walking sample as where it stopped.
                if (!walking || WalkWatch.Flat(goal, _goal) > NewGoal)
                {
                    ended = End(_last, false);
                    _open = false;
                }
            }
            // A sample that is not walking never opens a walk.
            if (!walking)
            {
                return ended;
            }
            // On a new goal, the old walk's end is returned and a new walk opens from this same
            // sample. A settler still walking after an arrival likewise starts a fresh walk here.
            if (!_open)
            {
                _open = true;
                _from = at;
                _goal = goal;
                _started = time;
                _trace = new WalkTrace();
            }
            _trace.Add(time, at, nearDoor);
            _last = at;
            _lastTime = time;
            return ended;
        }

        private WalkEnd End(Vec3 at, bool reached)
        {
            return new WalkEnd
            {
                From = _from,
                Goal = _goal,
                At = at,
                Walked = _trace.Walked,
                Straight = Flat(_from, _goal),
                LongestStop = _trace.LongestStop,
                Seconds = _lastTime - _started,
                Reached = reached,
                StoodStill = _trace.LongestStop > StillAllowed,
            };
        }

        internal static float Flat(Vec3 a, Vec3 b)
        {
            return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        }
    }
}
