/*
 * Decides whether the space around a room leads to open ground, using a breadth-first flood from
 * cells just outside its boundary edges. Callers register starts with AddEdge or Add, call Step in
 * slices until it returns false, and then read Reaches, WaysIn, GaveUp and DoorsPast. Each start
 * is a region in a union-find over _parent and _reached, and bodies that meet are joined, so a way
 * out found by one counts for both. A door crossing waits for the next round, so everything
 * reachable through fewer doors is tried first. Probe answers are cached, and only roof probes
 * count toward the limit.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// The search for a way OUT of a room.  Each search starts just outside a
    /// boundary edge and walks outward breadth-first, one round at a time; a
    /// door edge starts a new search in the next round.  A cell that is not
    /// roofed and has floor or ground below is outside.  Regions whose bodies
    /// meet are joined, so a way out found by one counts for both.  Every
    /// probe answer is cached, and the number of cells asked is bounded.
    /// </summary>
    public sealed class RoomWayOut
    {
        private readonly IRoomProbe _probe;
        private readonly RoomShape _room;
        private readonly Func<int, int, bool> _groundBelow;      // ground under the cell, within reach
        /// <summary>
        /// Step answers keyed by EdgeKey are kept apart for x and z edges, because an x edge and a
        /// z edge leaving the same cell share a key.
        /// </summary>
        private readonly Dictionary<long, RoomStep> _stepX = new Dictionary<long, RoomStep>(), _stepZ = new Dictionary<long, RoomStep>();
        private readonly Dictionary<long, bool> _wideX = new Dictionary<long, bool>(), _wideZ = new Dictionary<long, bool>();
        /// <summary>
        /// The number of roof probes allowed; once that many are asked, the next cell with no
        /// cached roof answer ends the whole search as undecided.
        /// </summary>
        private readonly int _maxCells;
        /// <summary>
        /// Cells with x² + z² greater than this squared, measured from cell (0, 0), are dead
        /// without a probe.
        /// </summary>
        private readonly float _maxReach;

        /// <summary>
        /// Counts roof probes only; floor, step and width probes, and cached answers, cost nothing
        /// here.
        /// </summary>
        private int _asked;
        private bool _gaveUp;
        /// <summary>
        /// Rises each time the queues swap, so it counts the doors crossed to reach the cells now
        /// being worked.
        /// </summary>
        private int _round;
        private Queue<Queued> _queue = new Queue<Queued>();
        private Queue<Queued> _nextRound = new Queue<Queued>();
        private readonly Dictionary<long, Seen> _seen = new Dictionary<long, Seen>();
        /// <summary>
        /// Kept apart from _seen because an eaves search can stop at roofed floor without judging
        /// it, and a later visit then reuses this answer instead of spending another probe.
        /// </summary>
        private readonly Dictionary<long, bool> _roofs = new Dictionary<long, bool>();
        private readonly Dictionary<long, bool> _floors = new Dictionary<long, bool>();
        /// <summary>
        /// A region that is its own parent is a root, and only the _reached entries of roots are
        /// read.
        /// </summary>
        private readonly List<int> _parent = new List<int>();
        private readonly List<bool> _reached = new List<bool>();
        // Dx, Dz points from the inside cell to the outside cell.
        private readonly List<RoomEdge> _edges = new List<RoomEdge>();
        /// <summary>
        /// Parallel to _edges: the region started for each edge, or -1 when the cell outside that
        /// edge lies inside the room.
        /// </summary>
        private readonly List<int> _edgeRegions = new List<int>();

        /// <summary>
        /// The search round in which the first way out was reached, or -1.
        /// </summary>
        private int _doorsPast = -1;

        public RoomWayOut(IRoomProbe probe, RoomShape room,
                          Func<int, int, bool> groundBelow, int maxCells, float maxReach)
        {
            _probe = probe ?? throw new ArgumentNullException(nameof(probe));
            _room = room ?? throw new ArgumentNullException(nameof(room));
            // With no function given, no cell counts as having ground below it, so an unroofed
            // cell is outside only when the probe finds floor there.
            _groundBelow = groundBelow ?? ((x, z) => false);
            // A negative limit becomes zero, so the first cell that needs a roof probe ends the
            // search.
            _maxCells = Math.Max(0, maxCells);
            _maxReach = maxReach;
        }

        // Edge order: +x, -x, +z, -z — a fixed order.
        private static readonly int[] Dx4 = { 1, -1, 0, 0 }, Dz4 = { 0, 0, 1, -1 };

        /// <summary>
        /// What a cell was found to be the first time it was entered; the
        /// verdict is never overwritten.
        /// </summary>
        private enum Cell { Taken, Out, Dead, Eaves }

        /// <summary>
        /// A cell's verdict and the region whose body saw it.
        /// </summary>
        private struct Seen { public Cell Kind; public int Region; }

        /// <summary>
        /// A cell waiting on the queue: a start cell to be entered, or a cell
        /// of a body whose four neighbours are still to be looked at.
        /// </summary>
        private struct Queued { public int X, Z, Region; public bool Start, Eaves; }

        /// <summary>True when the walk limit was hit before the answer was in.</summary>
        public bool GaveUp => _gaveUp;

        /// <summary>
        /// The search round in which the first way out was reached
        /// (-1 when nothing was reached at all).
        /// </summary>
        public int DoorsPast => _doorsPast;

        /// <summary>
        /// Starts a new region's search at the given cell and returns the region.
        /// </summary>
        public int Add(int x, int z)
        {
            // Region numbers are handed out in order from 0, and each new region starts as its own
            // root with nothing reached.
            int region = _parent.Count;
            _parent.Add(region);
            _reached.Add(false);
            _queue.Enqueue(new Queued { X = x, Z = z, Region = region, Start = true });
            return region;
        }

        /// <summary>Whether a region (or any region joined with it) reached a way out.</summary>
        public bool Reached(int region) { return region >= 0 && region < _parent.Count && _reached[Find(region)]; }

        /// <summary>One boundary edge: starts a search at the cell outside it unless that cell is in the room (-1).</summary>
        public int AddEdge(RoomEdge edge)
        {
            int cellX = edge.X + edge.Dx;
            int cellZ = edge.Z + edge.Dz;
            // Such an edge is still recorded, with region -1, and Reaches skips it.
            int region = _room.Has(cellX, cellZ) ? -1 : Add(cellX, cellZ);
            _edges.Add(edge);
            _edgeRegions.Add(region);
            return region;
        }

        /// <summary>
        /// How many door groups and gap groups reach a way out.
        /// </summary>
        public int WaysIn(IList<RoomEdge> doors, IList<RoomEdge> openings)
        {
            int found = 0;
            // Each group counts once, however many of its edges led out; the groups are as
            // RoomEdges returns them.
            foreach (var group in RoomEdges.DistinctDoors(doors))
                if (Reaches(group)) found++;

            foreach (var group in RoomEdges.Gaps(openings))
                if (Reaches(group)) found++;
            return found;
        }

        /// <summary>A boundary group reaches a way out when any of its edges' regions reached one.</summary>
        public bool Reaches(List<RoomEdge> group)
        {
            foreach (var needle in group)
            {
                for (int index = 0; index < _edges.Count; index++)
                {
                    var edge = _edges[index];
                    // Only edges recorded by AddEdge with a region can match, and a match needs
                    // the same cell and the same direction, so the edge seen from its other side
                    // does not count.
                    if (_edgeRegions[index] >= 0 && edge.X == needle.X && edge.Z == needle.Z && edge.Dx == needle.Dx && edge.Dz == needle.Dz && Reached(_edgeRegions[index]))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Work through at most this many queued cells.  Returns true while
        /// there is a cell left to look at (so the caller keeps stepping),
        /// false once nothing is queued or the walk limit ruled it undecided.
        /// </summary>
        public bool Step(int budget)
        {
            if (_gaveUp) return false;
            // The budget counts dequeued cells, skipped ones included; a budget of zero or less
            // only reports whether work remains.
            for (int did = 0; did < budget; did++)
            {
                Queued cell;
                if (_queue.Count == 0)
                {
                    if (_nextRound.Count == 0) break;         // every cell looked at
                    // The current round is swapped out only when it is empty, so every cell
                    // reachable without another door is worked before any cell queued behind a
                    // door.
                    var held = _queue; _queue = _nextRound; _nextRound = held;
                    _round++;
                }
                cell = _queue.Dequeue();
                // Once a region, or any region joined with it, has reached a way out, its
                // remaining cells are dropped unworked.
                if (_reached[Find(cell.Region)]) continue;    // its body is already proven open

                if (cell.Start)
                {
                    // Enter returns false only at the probe limit, after it has already emptied
                    // both queues.
                    if (!Enter(cell.X, cell.Z, cell.Region, cell.Eaves)) return false;
                    continue;
                }

                for (int direction = 0; direction < 4; direction++)
                {
                    // A body already proven open need not look further.
                    if (_reached[Find(cell.Region)]) break;
                    if (!Look(cell.X, cell.Z, Dx4[direction], Dz4[direction], cell.Region, cell.Eaves)) return false;   // walk limit: undecided
                }
            }

            // This is also false after the search was given up; GaveUp tells the two cases apart.
            return _queue.Count > 0 || _nextRound.Count > 0;
        }

        /// <summary>One search step from the given cell in one direction.</summary>
        private bool Look(int x, int z, int dx, int dz, int region, bool fromEaves)
        {
            int nextX = x + dx;
            int nextZ = z + dz;
            // Room cells are never walked into, and returning true means the search goes on.
            if (_room.Has(nextX, nextZ)) return true;
            // A seen cell is passed over when it is dead, when its body is already in this
            // region's set, or when an eaves search meets another region's roofed floor; an out
            // cell or any other body goes on to the step check, so that Enter can mark it reached
            // or join the two regions.
            if (_seen.TryGetValue(CellKey(nextX, nextZ), out Seen steppedThrough) && steppedThrough.Kind != Cell.Out
                && (steppedThrough.Kind == Cell.Dead || Find(steppedThrough.Region) == Find(region) || (fromEaves && steppedThrough.Kind != Cell.Eaves))) return true;

            var step = StepOf(x, z, dx, dz);
            // The step is checked before entering even an out cell, so a blocked edge beside open
            // ground is not a way out.
            if (step == RoomStep.Blocked) return true;
            // An open step that is not wide enough to pass is no way through.
            if (step == RoomStep.Open && !WideOf(x, z, dx, dz)) return true;

            // A door starts its own search in the next round.
            if (step == RoomStep.Door) { _nextRound.Enqueue(new Queued { X = nextX, Z = nextZ, Region = region, Start = true, Eaves = fromEaves }); return true; }
            // Any step other than Blocked, Open or Door enters directly, without the width check.
            return Enter(nextX, nextZ, region, fromEaves);
        }

        /// <summary>
        /// What a body does standing on a cell.  A cell already seen is folded
        /// in or left alone; a new one is probed and remembered.  Returns false
        /// only when the walk limit is hit.
        /// </summary>
        private bool Enter(int x, int z, int region, bool fromEaves = false)
        {
            long key = CellKey(x, z);
            if (_seen.TryGetValue(key, out Seen known))
            {
                // Meeting an out cell again marks this region reached; meeting another body joins
                // the two sets, except that an eaves search is not joined to a roofed-floor body.
                if (known.Kind == Cell.Out) MarkReached(region);   // a second body meeting the way out finishes too
                else if (known.Kind == Cell.Eaves || (!fromEaves && known.Kind == Cell.Taken)) Join(region, known.Region);
                return true;
            }
            // Cells in the room, beyond reach, or with a negative RoomShape.Key are dead without
            // costing a probe.
            if (_room.Has(x, z) || (float)x * x + (float)z * z > _maxReach * _maxReach || RoomShape.Key(x, z) < 0)
            {
                _seen[key] = new Seen { Kind = Cell.Dead };
                return true;
            }

            if (!_roofs.TryGetValue(key, out bool roofed))
            {
                // The limit is checked before probing; when it is hit, both queues are emptied so
                // that Step stops.
                if (_asked >= _maxCells) { _gaveUp = true; _queue.Clear(); _nextRound.Clear(); return false; }
                _asked++;
                _roofs[key] = roofed = _probe.Roofed(x, z);
            }
            if (!roofed)
            {
                // Open sky counts as outside only with floor or ground under it, and without
                // either the cell is dead for every region; out cells are not queued, so the walk
                // ends at them.
                bool ground = FloorOf(x, z, key) || _groundBelow(x, z);
                _seen[key] = new Seen { Kind = ground ? Cell.Out : Cell.Dead };
                if (ground) MarkReached(region);
                return true;
            }

            {
                bool floor = FloorOf(x, z, key);
                // A search coming from eaves does not walk onto roofed floor.
                if (fromEaves && floor) return true;
                if (floor)
                {
                    _seen[key] = new Seen { Kind = Cell.Taken, Region = region };
                    // Roofed floor belongs to the first region that enters it, and its four
                    // neighbours are looked at when it is dequeued.
                    _queue.Enqueue(new Queued { X = x, Z = z, Region = region });
                }
                else if (_groundBelow(x, z))
                {
                    // A roof with no floor under it but ground within reach:
                    // eaves, walked from with the eaves rules.
                    _seen[key] = new Seen { Kind = Cell.Eaves, Region = region };
                    _queue.Enqueue(new Queued { X = x, Z = z, Region = region, Eaves = true });
                }
                else _seen[key] = new Seen { Kind = Cell.Dead };
                return true;
            }
        }

        /// <summary>
        /// Marks the region's body as having reached a way out, and fixes the
        /// round of the first such find.
        /// </summary>
        private void MarkReached(int region)
        {
            _reached[Find(region)] = true;
            // Only the first find sets this: a find in round 2 after one in round 0 leaves it at
            // 0.
            if (_doorsPast < 0) _doorsPast = _round;
        }

        private bool FloorOf(int x, int z, long key)
        {
            // Floor answers are cached per cell and, unlike roof probes, do not count toward the
            // limit.
            if (!_floors.TryGetValue(key, out bool ground)) _floors[key] = ground = _probe.Floor(x, z);
            return ground;
        }

        // Each edge's step is asked of the probe once.
        private RoomStep StepOf(int x, int z, int dx, int dz)
        {
            long k = EdgeKey(x, z, dx, dz);
            var map = dx != 0 ? _stepX : _stepZ;
            // The climb the probe reports is discarded, and only the kind of step is kept.
            if (!map.TryGetValue(k, out var s)) { map[k] = s = _probe.Step(x, z, dx, dz, out int climb); }
            return s;
        }

        private bool WideOf(int x, int z, int dx, int dz)
        {
            long k = EdgeKey(x, z, dx, dz);
            var map = dx != 0 ? _wideX : _wideZ;
            if (!map.TryGetValue(k, out bool wide)) map[k] = wide = _probe.Wide(x, z, dx, dz);
            return wide;
        }

        private int Find(int region)
        {
            // Path halving points each visited region at its grandparent: with parents [0, 0, 1],
            // Find(2) sets region 2's parent to 0 and returns 0.
            while (_parent[region] != region) { _parent[region] = _parent[_parent[region]]; region = _parent[region]; }
            return region;
        }

        private void Join(int a, int b)
        {
            a = Find(a); b = Find(b);
            if (a == b) return;
            // The root of b goes under the root of a, and a keeps whether either set had reached a
            // way out.
            _parent[b] = a;
            _reached[a] = _reached[a] || _reached[b];
        }

        private static long CellKey(int x, int z)
        {
            // x fills the high 32 bits, and casting z to uint stops a negative z from
            // sign-extending over them; without the cast, (1, -1) and (0, -1) would both become
            // -1.
            return ((long)x << 32) | (uint)z;
        }

        private static long EdgeKey(int x, int z, int dx, int dz)
        {
            // Both sides of an edge share one key: (5, 3) looking toward -x and (4, 3) looking
            // toward +x both use cell (4, 3), so whichever direction is asked first answers for
            // both.
            return CellKey(dx < 0 ? x + dx : x, dz < 0 ? z + dz : z);
        }
    }
}
