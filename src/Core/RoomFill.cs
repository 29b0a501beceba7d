/*
 * Grows a room breadth-first from grid cell (0,0) over a grid of unit cells. It asks IRoomProbe
 * about floors, roofs, edge steps and wide edges, and remembers every answer per cell or per edge.
 * A caller calls Step with a cell budget until it returns false, then reads Status, Why and, on
 * success, Shape. A neighbour joins only with floor and roof and when it passes Enclosed, whose
 * walks use the same cached answers; doors and wide gaps met on the way fill Doors and Openings.
 * RoomCaps limits end the search early, and any failed ending empties the queue and both edge
 * lists.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>Finds the roofed, enclosed cells around a world origin, a budget of cells at a time.</summary>
    public sealed class RoomFill
    {
        private readonly IRoomProbe _probe;
        private readonly Vec3 _origin;
        private readonly float _yaw;
        private readonly RoomCaps _caps;
        private bool _started;
        /// <summary>
        /// _queue holds CellKey values still to take; _queued records every cell ever enqueued so
        /// none is queued twice, and _taken those already dequeued.
        /// </summary>
        private readonly Queue<long> _queue = new Queue<long>();
        private readonly HashSet<long> _queued = new HashSet<long>();
        private readonly HashSet<long> _taken = new HashSet<long>();
        /// <summary>
        /// The taken cells as RoomShape keys, in the order taken; they become Shape's cells.
        /// </summary>
        private readonly List<int> _keys = new List<int>();
        private readonly Dictionary<long, bool> _floor = new Dictionary<long, bool>();
        private readonly Dictionary<long, bool> _roofed = new Dictionary<long, bool>();
        private readonly Dictionary<long, bool> _enclosed = new Dictionary<long, bool>();
        /// <summary>
        /// Edge answers are kept per axis because EdgeKey gives a cell's x edge and z edge the same
        /// key.
        /// </summary>
        private readonly Dictionary<long, StepAnswer> _stepX = new Dictionary<long, StepAnswer>();
        private readonly Dictionary<long, StepAnswer> _stepZ = new Dictionary<long, StepAnswer>();
        private readonly Dictionary<long, bool> _wideX = new Dictionary<long, bool>();
        private readonly Dictionary<long, bool> _wideZ = new Dictionary<long, bool>();
        /// <summary>
        /// The four side neighbours; the 8-entry tables add the four diagonals walked by Enclosed.
        /// </summary>
        private static readonly int[] Dx4 = { 1, -1, 0, 0 };
        private static readonly int[] Dz4 = { 0, 0, 1, -1 };
        private static readonly int[] Dx8 = { 1, -1, 0, 0, 1, -1, 1, -1 };
        private static readonly int[] Dz8 = { 0, 0, 1, -1, 1, 1, -1, -1 };
        private enum Walked { Go, Shut, Out }
        /// <summary>
        /// Door holds the probe's door index for Door steps and -1 for any other step.
        /// </summary>
        private struct StepAnswer { public RoomStep Step; public int Door; }

        /// <summary>
        /// Door edges from a taken cell whose far cell was not yet taken.
        /// </summary>
        public List<RoomEdge> Doors { get; } = new List<RoomEdge>();

        /// <summary>
        /// Wide edges from a taken cell to a floor cell that failed the roof or enclosure test.
        /// </summary>
        public List<RoomEdge> Openings { get; } = new List<RoomEdge>();

        public RoomFill(IRoomProbe probe, Vec3 origin, float yaw, RoomCaps caps)
        {
            _probe = probe ?? throw new ArgumentNullException("probe");
            _origin = origin;
            _yaw = yaw;
            // A null caps falls back to a fresh RoomCaps, so _caps is never null.
            _caps = caps ?? new RoomCaps();
        }

        public RoomStatus Status { get; private set; } = RoomStatus.Searching;

        public RoomShape Shape { get; private set; }

        public string Why { get; private set; }

        /// <summary>
        /// Still counts the cells taken before a failure, since Finish leaves _taken alone.
        /// </summary>
        public int Taken { get { return _taken.Count; } }

        public int DoorCount { get { return RoomEdges.DistinctDoors(Doors).Count; } }

        public int OpeningGaps { get { return RoomEdges.Gaps(Openings).Count; } }

        /// <summary>Takes up to budget cells from the queue. True while more work remains.</summary>
        public bool Step(int budget)
        {
            // Once the search has left Searching, further calls do nothing.
            if (Status != RoomStatus.Searching)
            {
                return false;
            }
            if (!_started)
            {
                _started = true;
                // The start cell needs only floor and roof; unlike later cells it is not tested
                // with Enclosed.
                if (!Floor(0, 0) || !Roofed(0, 0))
                {
                    return Finish(RoomStatus.NoRoom, "start");
                }
                Queue(0, 0);
            }
            for (int ran = 0; ran < budget && _queue.Count > 0; ran++)
            {
                long key = _queue.Dequeue();
                // Checked before taking: with MaxCells 100 the 101st dequeue fails with cap-area
                // and Taken stays 100.
                if (_taken.Count + 1 > _caps.MaxCells)
                {
                    return Finish(RoomStatus.TooBig, "cap-area");
                }
                int x;
                int z;
                Unpack(key, out x, out z);
                _taken.Add(key);
                // RoomShape.Key cannot give -1 here, because Look refuses out-of-range cells
                // before queueing them and (0,0) is in range.
                _keys.Add(RoomShape.Key(x, z));
                for (int i = 0; i < 4; i++)
                {
                    // Look returns false only after Finish, so the search stops at once.
                    if (!Look(x, z, Dx4[i], Dz4[i]))
                    {
                        return false;
                    }
                }
            }
            if (_queue.Count > 0)
            {
                return true;
            }
            Shape = new RoomShape(_origin, _yaw, _keys);
            Status = RoomStatus.Found;
            return false;
        }

        /// <summary>True when enough of the eight walks out of (x, z) end shut.</summary>
        public bool Enclosed(int x, int z)
        {
            long key = CellKey(x, z);
            bool tight;
            if (_enclosed.TryGetValue(key, out tight))
            {
                return tight;
            }
            int tightWalks = 0;
            int openWalks = 0;
            // openStop is the open-walk count after which Closed shut walks can no longer be
            // reached: with Closed 6 it is 3, since 3 open walks leave at most 5 shut.
            int openStop = 8 - _caps.Closed + 1;
            bool answer = false;
            for (int i = 0; i < 8; i++)
            {
                if (WalkOpens(x, z, Dx8[i], Dz8[i]))
                {
                    openWalks++;
                }
                else
                {
                    tightWalks++;
                }
                if (tightWalks >= _caps.Closed)
                {
                    answer = true;
                    break;
                }
                if (openWalks >= openStop)
                {
                    break;
                }
            }
            // Both outcomes are cached, so later walks and neighbours reuse them.
            _enclosed[key] = answer;
            return answer;
        }

        /// <summary>
        /// Handles one side of a taken cell; returns false only when a reach cap ends the search.
        /// </summary>
        private bool Look(int x, int z, int dx, int dz)
        {
            int door;
            RoomStep step = StepOf(x, z, dx, dz, out door);
            int nx = x + dx;
            int nz = z + dz;
            if (step == RoomStep.Blocked)
            {
                return true;
            }
            if (step == RoomStep.Door)
            {
                // Listed only while the far cell is untaken, so a door between two room cells is
                // listed once, from the side taken first.
                if (!_taken.Contains(CellKey(nx, nz)))
                {
                    Doors.Add(Edge(x, z, dx, dz, door));
                }
                return true;
            }
            // A neighbour reached from several cells is tested and queued only once.
            if (_queued.Contains(CellKey(nx, nz)))
            {
                return true;
            }
            if (!Floor(nx, nz))
            {
                return true;
            }
            if (Roofed(nx, nz) && Enclosed(nx, nz))
            {
                // Reach is squared distance in cells from the origin cell, in float so large
                // coordinates cannot overflow: with MaxReach 5, (3,4) at 25 stays and (4,4) at 32
                // fails. A cell RoomShape cannot key also fails as cap-reach.
                if (((float)nx * nx + (float)nz * nz) > _caps.MaxReach * _caps.MaxReach || RoomShape.Key(nx, nz) < 0)
                {
                    return Finish(RoomStatus.TooBig, "cap-reach");
                }
                Queue(nx, nz);
            }
            else if (WideOf(x, z, dx, dz))
            {
                Openings.Add(Edge(x, z, dx, dz, -1));
            }
            return true;
        }

        /// <summary>True when walking out of (x, z) in a direction reaches an unroofed, wide edge.</summary>
        private bool WalkOpens(int x, int z, int dx, int dz)
        {
            // A diagonal walk moves one x step then one z step per round, tracing a staircase; a
            // shut x move ends it. A walk that never leaves within Walk rounds counts as shut.
            int px = x;
            int pz = z;
            for (int step = 0; step < _caps.Walk; step++)
            {
                if (dx != 0)
                {
                    Walked walked = Move(ref px, ref pz, dx, 0);
                    if (walked != Walked.Go)
                    {
                        return walked == Walked.Out;
                    }
                }
                if (dz != 0)
                {
                    Walked walked = Move(ref px, ref pz, 0, dz);
                    if (walked != Walked.Go)
                    {
                        return walked == Walked.Out;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Doors and blocked steps both shut a walk. Roof is tested before floor, so an unroofed
        /// neighbour across a wide edge ends the walk as out whether or not it has floor.
        /// </summary>
        private Walked Move(ref int x, ref int z, int dx, int dz)
        {
            int door;
            if (StepOf(x, z, dx, dz, out door) != RoomStep.Open)
            {
                return Walked.Shut;
            }
            int nx = x + dx;
            int nz = z + dz;
            if (!Roofed(nx, nz))
            {
                return WideOf(x, z, dx, dz) ? Walked.Out : Walked.Shut;
            }
            if (!Floor(nx, nz))
            {
                return Walked.Shut;
            }
            // The walker's position changes only on Go.
            x = nx;
            z = nz;
            return Walked.Go;
        }

        private void Queue(int x, int z)
        {
            long key = CellKey(x, z);
            _queued.Add(key);
            _queue.Enqueue(key);
        }

        /// <summary>
        /// Ends the search as a failure: Shape stays unset, and returning false lets callers return
        /// the result directly.
        /// </summary>
        private bool Finish(RoomStatus status, string why)
        {
            Status = status;
            Why = why;
            _queue.Clear();
            Doors.Clear();
            Openings.Clear();
            return false;
        }

        /// <summary>
        /// Each cell is asked of the probe at most once, however many walks cross it.
        /// </summary>
        private bool Floor(int x, int z)
        {
            long key = CellKey(x, z);
            bool yes;
            if (!_floor.TryGetValue(key, out yes))
            {
                _floor[key] = yes = _probe.Floor(x, z);
            }
            return yes;
        }

        private bool Roofed(int x, int z)
        {
            long key = CellKey(x, z);
            bool yes;
            if (!_roofed.TryGetValue(key, out yes))
            {
                _roofed[key] = yes = _probe.Roofed(x, z);
            }
            return yes;
        }

        /// <summary>
        /// The first side's answer is reused for the reverse direction, so the probe is relied on
        /// to answer an edge the same from both sides.
        /// </summary>
        private RoomStep StepOf(int x, int z, int dx, int dz, out int door)
        {
            long key = EdgeKey(x, z, dx, dz);
            Dictionary<long, StepAnswer> memo = dx != 0 ? _stepX : _stepZ;
            StepAnswer answer;
            if (!memo.TryGetValue(key, out answer))
            {
                int found;
                answer.Step = _probe.Step(x, z, dx, dz, out found);
                answer.Door = answer.Step == RoomStep.Door ? found : -1;
                memo[key] = answer;
            }
            door = answer.Door;
            return answer.Step;
        }

        private bool WideOf(int x, int z, int dx, int dz)
        {
            long key = EdgeKey(x, z, dx, dz);
            Dictionary<long, bool> memo = dx != 0 ? _wideX : _wideZ;
            bool yes;
            if (!memo.TryGetValue(key, out yes))
            {
                memo[key] = yes = _probe.Wide(x, z, dx, dz);
            }
            return yes;
        }

        private static RoomEdge Edge(int x, int z, int dx, int dz, int door)
        {
            return new RoomEdge { X = x, Z = z, Dx = dx, Dz = dz, Door = door };
        }

        /// <summary>
        /// x fills the high 32 bits and z the low; casting z to uint keeps a negative z from
        /// sign-extending over x, so (-2,3) and (3,-2) stay distinct.
        /// </summary>
        private static long CellKey(int x, int z)
        {
            return ((long)x << 32) | (uint)z;
        }

        /// <summary>Both sides of one edge share a key.</summary>
        private static long EdgeKey(int x, int z, int dx, int dz)
        {
            // Example: (5,2) stepping -1 in x and (4,2) stepping +1 both give CellKey(4,2).
            return CellKey(dx >= 0 ? x : x + dx, dz >= 0 ? z : z + dz);
        }

        private static void Unpack(long key, out int x, out int z)
        {
            x = (int)(key >> 32);
            // Going through uint restores a negative z from its low 32 bits.
            z = (int)(uint)key;
        }
    }
}
