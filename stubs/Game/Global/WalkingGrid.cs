// The stand-in's own walking map behind Pathfinding and NavMesh (no engine navmesh here): the ground in cells of a
// quarter metre, where a cell is shut for an agent when a solid collider (a piece, a tree, a rock; not a creature, a
// loose item, a log, a crop, a pickable or a trigger) stands within the agent's radius of it between a step over its
// floor and head height, or when a Door's collider does so while the door is shut; land under the water is shut too.
// A cell's floor is the ground or a slab's top (a floor piece, a step, a rug); a walker steps between cells whose floors
// differ by a step at most. Cells are read from the colliders in chunks of 16 m, again before the next answer once a
// collider was made, gone, switched on or off or moved, and once a second of game time has gone by (a chunk whose
// pieces stand as they stood is kept); a door's state is read at each search. Paths are a plain A* over the cells,
// pulled straight where the cells between are open.
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class WalkingGrid
{
    public const float Cell = 0.25f;
    private const int ChunkCells = 64;
    private const float ChunkSize = Cell * ChunkCells;
    /// <summary>A step up or down this high is walked; what stands no higher over the floor is walked over.</summary>
    internal const float Step = 0.55f;
    /// <summary>A piece this thin is a slab (a floor, a rug, a step): its top is walked on.</summary>
    private const float Slab = 0.3f;
    /// <summary>How high over the ground a slab's top is still a floor (raised floors; not roofs).</summary>
    private const float MaxRaise = 1.5f;
    /// <summary>What stands higher than this over the floor is walked under.</summary>
    private const float Head = 1.7f;
    /// <summary>Seconds of game time the colliders read are kept before they are read again.</summary>
    private const float Refresh = 1f;
    /// <summary>How far round the two ends a search looks for a way.</summary>
    private const float Margin = 12f;
    /// <summary>How far an end standing in a shut cell is moved to the nearest open one.</summary>
    public const float SnapRange = 2f;
    private const float MaxRadius = 3f;

    private static readonly int s_walkLayers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "pathblocker");

    /// <summary>A solid collider's shape over the ground: an upright box, or a box round it.</summary>
    private struct Blocker
    {
        public Vector3 Center;
        public Vector3 Right;
        public Vector3 Forward;
        public float HalfX;
        public float HalfZ;
        public float Round;
        public float Bottom;
        public float Top;
        public Door Door;
        public Vector2 Min;
        public Vector2 Max;
    }

    private sealed class Chunk
    {
        public int Snapshot = -1;
        public int Signature;
        public readonly bool[] Solid = new bool[ChunkCells * ChunkCells];
        public readonly bool[] Water = new bool[ChunkCells * ChunkCells];
        public readonly Door[] Door = new Door[ChunkCells * ChunkCells];
        public readonly float[] Floor = new float[ChunkCells * ChunkCells];
    }

    private static readonly Dictionary<(int, int, int), Chunk> s_chunks = new Dictionary<(int, int, int), Chunk>();
    private static readonly Dictionary<(int, int), List<Blocker>> s_blockers = new Dictionary<(int, int), List<Blocker>>();
    private static readonly List<Blocker> s_none = new List<Blocker>();
    private static int s_snapshot;
    private static int s_read = -1;
    private static float s_readAt = float.NegativeInfinity;

    /// <summary>How near an agent of the type comes to a solid thing.</summary>
    public static float RadiusOf(Pathfinding.AgentType agent)
    {
        switch (agent)
        {
            case Pathfinding.AgentType.TrollSize: return 1f;
            case Pathfinding.AgentType.HorseSize:
            case Pathfinding.AgentType.GoblinBruteSize: return 0.8f;
            case Pathfinding.AgentType.HumanoidBig:
            case Pathfinding.AgentType.HumanoidBigNoSwim: return 0.5f;
            case Pathfinding.AgentType.HugeSize:
            case Pathfinding.AgentType.Abomination: return 2f;
            case Pathfinding.AgentType.SeekerQueen: return MaxRadius;
            default: return 0.3f;
        }
    }

    // ---- reading the colliders ----

    private static void ReadColliders()
    {
        float now = Time.time;
        if (Physics.Changes == s_read && now - s_readAt < Refresh && now >= s_readAt) return;
        s_readAt = now;
        s_read = Physics.Changes;
        List<Collider> colliders = Physics.Registered();
        s_snapshot++;
        foreach (List<Blocker> list in s_blockers.Values) list.Clear();
        foreach (Collider c in colliders)
        {
            if (!c.enabled || c.isTrigger || c is GroundCollider) continue;
            GameObject go = c.gameObject;
            if (go == null || go.building || !go.activeInHierarchy || (s_walkLayers & (1 << go.layer)) == 0) continue;
            if (c.attachedRigidbody != null || Passable(c)) continue;
            if (!Shape(c, out Blocker b)) continue;
            int x0 = Mathf.FloorToInt((b.Min.x - MaxRadius) / ChunkSize), x1 = Mathf.FloorToInt((b.Max.x + MaxRadius) / ChunkSize);
            int z0 = Mathf.FloorToInt((b.Min.y - MaxRadius) / ChunkSize), z1 = Mathf.FloorToInt((b.Max.y + MaxRadius) / ChunkSize);
            if ((x1 - x0 + 1) * (z1 - z0 + 1) > 64) continue;
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    if (!s_blockers.TryGetValue((x, z), out List<Blocker> list)) s_blockers[(x, z)] = list = new List<Blocker>();
                    list.Add(b);
                }
        }
    }

    /// <summary>What a chunk was read from: its blockers' shapes and the terrain's edits.</summary>
    private static int Signature(List<Blocker> blockers)
    {
        var hash = new HashCode();
        hash.Add(TerrainComp.s_edits);
        foreach (Blocker b in blockers)
        {
            hash.Add(b.Center);
            hash.Add(b.Right);
            hash.Add(b.HalfX);
            hash.Add(b.HalfZ);
            hash.Add(b.Round);
            hash.Add(b.Bottom);
            hash.Add(b.Top);
            hash.Add(b.Door != null ? b.Door.GetInstanceID() : 0);
        }
        return hash.ToHashCode();
    }

    /// <summary>What the game gives a moving body (creatures, loose items, felled logs) or lets walkers through (crops, pickables).</summary>
    private static bool Passable(Collider c)
    {
        return c.GetComponentInParent<Character>() != null || c.GetComponentInParent<ItemDrop>() != null || c.GetComponentInParent<TreeLog>() != null
            || c.GetComponentInParent<Pickable>() != null || c.GetComponentInParent<Plant>() != null;
    }

    private static bool Shape(Collider c, out Blocker b)
    {
        b = default;
        b.Door = c.GetComponentInParent<Door>();
        Transform t = c.transform;
        if (c is BoxCollider box)
        {
            Vector3 s = t.lossyScale;
            Vector3 half = Vector3.Scale(box.size * 0.5f, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            Quaternion rot = t.rotation;
            Vector3 up = rot * Vector3.up;
            if (Mathf.Abs(up.y) > 0.999f)
            {
                b.Center = t.TransformPoint(box.center);
                b.Right = rot * Vector3.right;
                b.Forward = rot * Vector3.forward;
                b.Right.y = 0f;
                b.Forward.y = 0f;
                b.Right = b.Right.normalized;
                b.Forward = b.Forward.normalized;
                b.HalfX = half.x;
                b.HalfZ = half.z;
                b.Bottom = b.Center.y - half.y;
                b.Top = b.Center.y + half.y;
                float ex = Mathf.Abs(b.Right.x) * half.x + Mathf.Abs(b.Forward.x) * half.z;
                float ez = Mathf.Abs(b.Right.z) * half.x + Mathf.Abs(b.Forward.z) * half.z;
                b.Min = new Vector2(b.Center.x - ex, b.Center.z - ez);
                b.Max = new Vector2(b.Center.x + ex, b.Center.z + ez);
                return half.x > 0f || half.z > 0f;
            }
        }
        Bounds bounds = c.bounds;
        if (bounds.size.x <= 0f && bounds.size.z <= 0f) return false;
        b.Center = bounds.center;
        b.Right = Vector3.right;
        b.Forward = Vector3.forward;
        b.HalfX = bounds.extents.x;
        b.HalfZ = bounds.extents.z;
        if (c is SphereCollider)
        {
            b.Round = bounds.extents.x;
            b.HalfX = b.HalfZ = 0f;
        }
        b.Bottom = bounds.min.y;
        b.Top = bounds.max.y;
        b.Min = new Vector2(bounds.min.x, bounds.min.z);
        b.Max = new Vector2(bounds.max.x, bounds.max.z);
        return true;
    }

    /// <summary>How far the point lies from the blocker's shape over the ground (0 inside it).</summary>
    private static float Off(in Blocker b, float x, float z)
    {
        float dx = x - b.Center.x, dz = z - b.Center.z;
        float lx = Mathf.Abs(dx * b.Right.x + dz * b.Right.z) - b.HalfX;
        float lz = Mathf.Abs(dx * b.Forward.x + dz * b.Forward.z) - b.HalfZ;
        float ox = Mathf.Max(lx, 0f), oz = Mathf.Max(lz, 0f);
        return Mathf.Max(Mathf.Sqrt(ox * ox + oz * oz) - b.Round, 0f);
    }

    private static Chunk ChunkAt(int cx, int cz, int radiusKey, float radius)
    {
        ReadColliders();
        if (!s_chunks.TryGetValue((radiusKey, cx, cz), out Chunk chunk)) s_chunks[(radiusKey, cx, cz)] = chunk = new Chunk();
        if (chunk.Snapshot == s_snapshot) return chunk;
        bool built = chunk.Snapshot >= 0;
        chunk.Snapshot = s_snapshot;
        if (!s_blockers.TryGetValue((cx, cz), out List<Blocker> blockers)) blockers = s_none;
        int signature = Signature(blockers);
        if (built && signature == chunk.Signature) return chunk;
        chunk.Signature = signature;
        ZoneSystem zones = ZoneSystem.instance;
        float water = zones != null ? zones.m_waterLevel : float.NegativeInfinity;
        int baseX = cx * ChunkCells, baseZ = cz * ChunkCells;
        bool[] solid = chunk.Solid;
        Door[] doors = chunk.Door;
        float[] floor = chunk.Floor;
        float[] ground = s_ground;
        for (int k = 0; k < ChunkCells; k++)
            for (int i = 0; i < ChunkCells; i++)
            {
                int at = k * ChunkCells + i;
                ground[at] = floor[at] = zones != null ? zones.GetGroundHeight(new Vector3(CentreOf(baseX + i), 0f, CentreOf(baseZ + k))) : 0f;
                solid[at] = false;
                chunk.Water[at] = ground[at] < water;
                doors[at] = null;
            }
        // Floors: on each cell the lowest of the ground and the tops of slabs (floors, rugs, steps) up to MaxRaise over the
        // ground that has the room a body takes clear above it (a door's leaf left out).
        List<int>[] cover = s_cover;
        for (int n = 0; n < blockers.Count; n++)
        {
            Blocker b = blockers[n];
            if (b.Door != null) continue;
            Range(b, 0f, baseX, baseZ, out int i0, out int i1, out int k0, out int k1);
            for (int k = k0; k <= k1; k++)
                for (int i = i0; i <= i1; i++)
                {
                    if (Off(b, CentreOf(baseX + i), CentreOf(baseZ + k)) > 0f) continue;
                    int at = k * ChunkCells + i;
                    if (cover[at] == null) cover[at] = new List<int>();
                    if (cover[at].Count == 0) s_covered.Add(at);
                    cover[at].Add(n);
                }
        }
        foreach (int at in s_covered)
        {
            List<int> over = cover[at];
            float g = ground[at];
            float best = Standable(blockers, over, g) ? g : float.NaN;
            foreach (int n in over)
            {
                Blocker b = blockers[n];
                if (b.Top - b.Bottom > Slab || b.Top <= g || b.Top > g + MaxRaise || b.Top >= best) continue;
                if (Standable(blockers, over, b.Top)) best = b.Top;
            }
            floor[at] = float.IsNaN(best) ? g : best;
            over.Clear();
        }
        s_covered.Clear();
        // What stands in the room a body takes over its floor shuts the cells within the radius of it.
        foreach (Blocker b in blockers)
        {
            Range(b, radius, baseX, baseZ, out int i0, out int i1, out int k0, out int k1);
            for (int k = k0; k <= k1; k++)
                for (int i = i0; i <= i1; i++)
                {
                    int at = k * ChunkCells + i;
                    if (solid[at] || b.Top <= floor[at] + Step || b.Bottom >= floor[at] + Head) continue;
                    if (Off(b, CentreOf(baseX + i), CentreOf(baseZ + k)) > radius) continue;
                    if (b.Door != null) doors[at] = b.Door;
                    else solid[at] = true;
                }
        }
        for (int at = 0; at < solid.Length; at++)
            if (solid[at]) doors[at] = null;
        return chunk;
    }

    private static readonly float[] s_ground = new float[ChunkCells * ChunkCells];
    private static readonly List<int>[] s_cover = new List<int>[ChunkCells * ChunkCells];
    private static readonly List<int> s_covered = new List<int>();

    /// <summary>Whether nothing over the cell stands in the room a body takes on that height.</summary>
    private static bool Standable(List<Blocker> blockers, List<int> over, float height)
    {
        foreach (int n in over)
        {
            Blocker b = blockers[n];
            if (b.Top > height + 0.02f && b.Bottom < height + Head) return false;
        }
        return true;
    }

    /// <summary>The chunk's cells (from its corner) that the blocker grown by the radius may cover.</summary>
    private static void Range(in Blocker b, float radius, int baseX, int baseZ, out int i0, out int i1, out int k0, out int k1)
    {
        i0 = Math.Max(0, CellOf(b.Min.x - radius) - baseX);
        i1 = Math.Min(ChunkCells - 1, CellOf(b.Max.x + radius) - baseX);
        k0 = Math.Max(0, CellOf(b.Min.y - radius) - baseZ);
        k1 = Math.Min(ChunkCells - 1, CellOf(b.Max.y + radius) - baseZ);
    }

    // ---- one search's view of the cells ----

    /// <summary>The cells of one search: a window of the map for one agent, each cell read once.</summary>
    private sealed class Window
    {
        public int X0, Z0, W, H;
        public float Radius;
        public int RadiusKey;
        public sbyte[] State = new sbyte[0];
        public float[] Floor = new float[0];

        public void Open(int x0, int z0, int w, int h, float radius)
        {
            X0 = x0;
            Z0 = z0;
            W = w;
            H = h;
            Radius = radius;
            RadiusKey = Mathf.RoundToInt(radius * 100f);
            if (State.Length < w * h)
            {
                State = new sbyte[w * h];
                Floor = new float[w * h];
            }
            else Array.Clear(State, 0, w * h);
        }

        public bool Inside(int x, int z) => x >= X0 && z >= Z0 && x < X0 + W && z < Z0 + H;

        public bool IsOpen(int x, int z)
        {
            if (!Inside(x, z)) return false;
            int at = (z - Z0) * W + (x - X0);
            if (State[at] == 0) Read(x, z, at);
            return State[at] > 0;
        }

        public float FloorAt(int x, int z)
        {
            if (!Inside(x, z)) return CellFloor(x, z, Radius);
            int at = (z - Z0) * W + (x - X0);
            if (State[at] == 0) Read(x, z, at);
            return Floor[at];
        }

        private void Read(int x, int z, int at)
        {
            int cx = FloorDiv(x, ChunkCells), cz = FloorDiv(z, ChunkCells);
            Chunk chunk = ChunkAt(cx, cz, RadiusKey, Radius);
            int i = (z - cz * ChunkCells) * ChunkCells + (x - cx * ChunkCells);
            Door door = chunk.Door[i];
            bool open = !chunk.Solid[i] && !chunk.Water[i] && (door == null || door.GetState() != 0);
            State[at] = (sbyte)(open ? 1 : -1);
            Floor[at] = chunk.Floor[i];
        }
    }

    private static readonly Window s_window = new Window();

    private static int FloorDiv(int a, int b) => a >= 0 ? a / b : (a - b + 1) / b;

    private static int CellOf(float v) => Mathf.FloorToInt(v / Cell);

    private static float CentreOf(int c) => (c + 0.5f) * Cell;

    private static float CellFloor(int x, int z, float radius)
    {
        int cx = FloorDiv(x, ChunkCells), cz = FloorDiv(z, ChunkCells);
        Chunk chunk = ChunkAt(cx, cz, Mathf.RoundToInt(radius * 100f), radius);
        return chunk.Floor[(z - cz * ChunkCells) * ChunkCells + (x - cx * ChunkCells)];
    }

    private static void OpenWindow(Vector3 a, Vector3 b, float margin, float radius)
    {
        int x0 = CellOf(Mathf.Min(a.x, b.x) - margin), x1 = CellOf(Mathf.Max(a.x, b.x) + margin);
        int z0 = CellOf(Mathf.Min(a.z, b.z) - margin), z1 = CellOf(Mathf.Max(a.z, b.z) + margin);
        s_window.Open(x0, z0, x1 - x0 + 1, z1 - z0 + 1, radius);
    }

    /// <summary>The least floor a patch of open cells holds to be walked on (2 m²); a smaller island, such as a gap closed
    /// in by chests and a wall, is no place to go to.</summary>
    private const int MinPatchCells = 32;

    private static readonly Queue<(int, int)> s_patch = new Queue<(int, int)>();
    private static readonly HashSet<(int, int)> s_patchSeen = new HashSet<(int, int)>();

    /// <summary>Whether the open cell lies in a patch of at least MinPatchCells open cells a walker steps between.</summary>
    private static bool InPatch(int x, int z)
    {
        s_patch.Clear();
        s_patchSeen.Clear();
        s_patch.Enqueue((x, z));
        s_patchSeen.Add((x, z));
        while (s_patch.Count > 0)
        {
            (int px, int pz) = s_patch.Dequeue();
            for (int n = 0; n < 4; n++)
            {
                int nx = px + (n == 0 ? 1 : n == 1 ? -1 : 0), nz = pz + (n == 2 ? 1 : n == 3 ? -1 : 0);
                if (s_patchSeen.Contains((nx, nz)) || !s_window.IsOpen(nx, nz) || !Steps(px, pz, nx, nz)) continue;
                s_patchSeen.Add((nx, nz));
                if (s_patchSeen.Count >= MinPatchCells) return true;
                s_patch.Enqueue((nx, nz));
            }
        }
        return false;
    }

    /// <summary>
    /// The open cell nearest the point within the range, or false: one on the floor the point stands on (a step from
    /// its height at most) before one on another floor, such as the ground outside a raised room's wall; either in a
    /// patch big enough to walk on.
    /// </summary>
    private static bool NearestOpen(Vector3 p, float range, out int cx, out int cz)
    {
        cx = CellOf(p.x);
        cz = CellOf(p.z);
        if (s_window.IsOpen(cx, cz)) return true;
        int reach = Mathf.CeilToInt(range / Cell);
        // The nearest found so far: [0] on the point's floor, [1] on another.
        Span<float> best = stackalloc float[] { float.MaxValue, float.MaxValue };
        Span<int> bx = stackalloc int[2], bz = stackalloc int[2];
        for (int dz = -reach; dz <= reach; dz++)
            for (int dx = -reach; dx <= reach; dx++)
            {
                float ox = CentreOf(cx + dx) - p.x, oz = CentreOf(cz + dz) - p.z;
                float d = ox * ox + oz * oz;
                if (d >= best[0] && d >= best[1] || d > range * range || !s_window.IsOpen(cx + dx, cz + dz)) continue;
                int k = Mathf.Abs(s_window.FloorAt(cx + dx, cz + dz) - p.y) <= Step ? 0 : 1;
                if (d >= best[k] || !InPatch(cx + dx, cz + dz)) continue;
                best[k] = d;
                bx[k] = cx + dx;
                bz[k] = cz + dz;
            }
        int pick = best[0] < float.MaxValue ? 0 : 1;
        if (best[pick] == float.MaxValue) return false;
        cx = bx[pick];
        cz = bz[pick];
        return true;
    }

    /// <summary>Whether a walker steps from the one cell's floor onto the other's.</summary>
    private static bool Steps(int ax, int az, int bx, int bz) => Mathf.Abs(s_window.FloorAt(ax, az) - s_window.FloorAt(bx, bz)) <= Step;

    private static Vector3 CellPoint(int x, int z) => new Vector3(CentreOf(x), s_window.FloorAt(x, z), CentreOf(z));

    // ---- the map's answers ----

    /// <summary>
    /// Whether a body of the radius standing at the one point is stopped going on to the other: a solid thing or a shut
    /// door stands within its radius there, or the floor there is more than a step above the feet. A body caught where
    /// it doesn't fit is never stopped going further out, so it can get out.
    /// </summary>
    public static bool Stops(Vector3 from, Vector3 to, float radius)
    {
        float there = Room(to, from.y, radius);
        return there < radius && there < Room(from, from.y, radius);
    }

    /// <summary>
    /// Where a body of the radius going from the one point towards the other comes to when that stops it: pushed back
    /// out of what it would press into, so it slides along it; where it stands when that doesn't fit either.
    /// </summary>
    public static Vector3 Slide(Vector3 from, Vector3 to, float radius)
    {
        for (int pass = 0; pass < 2; pass++)
        {
            float room = Room(to, from.y, radius, out Vector3 away);
            if (room < 0f || away == Vector3.zero) break;
            to += away * (radius - room + 0.001f);
            if (!Stops(from, to, radius)) return to;
        }
        return from;
    }

    /// <summary>How far the point lies from the nearest solid thing or shut door standing in the room a body takes over
    /// the floor there (the radius or more when nothing stands within it), and the flat way from that thing to the
    /// point; below zero when that floor is more than a step above the feet.</summary>
    private static float Room(Vector3 at, float feet, float radius) => Room(at, feet, radius, out _);

    private static float Room(Vector3 at, float feet, float radius, out Vector3 away)
    {
        away = Vector3.zero;
        int x = CellOf(at.x), z = CellOf(at.z);
        int cx = FloorDiv(x, ChunkCells), cz = FloorDiv(z, ChunkCells);
        float floor = CellFloor(x, z, radius);
        if (floor > feet + Step) return -1f;
        float room = float.MaxValue;
        if (!s_blockers.TryGetValue((cx, cz), out List<Blocker> blockers)) return room;
        foreach (Blocker b in blockers)
        {
            if (b.Top <= floor + Step || b.Bottom >= floor + Head || (b.Door != null && b.Door.GetState() != 0)) continue;
            if (at.x < b.Min.x - radius || at.x > b.Max.x + radius || at.z < b.Min.y - radius || at.z > b.Max.y + radius) continue;
            float off = Off(b, at.x, at.z);
            if (off >= room) continue;
            room = off;
            // From the nearest point of its outline.
            float dx = at.x - b.Center.x, dz = at.z - b.Center.z;
            float lx = Mathf.Clamp(dx * b.Right.x + dz * b.Right.z, -b.HalfX, b.HalfX);
            float lz = Mathf.Clamp(dx * b.Forward.x + dz * b.Forward.z, -b.HalfZ, b.HalfZ);
            away = new Vector3(dx - b.Right.x * lx - b.Forward.x * lz, 0f, dz - b.Right.z * lx - b.Forward.z * lz).normalized;
        }
        return room;
    }

    /// <summary>The open point nearest the centre within the range (the centre itself, on its floor, when open).</summary>
    public static bool ValidPoint(Vector3 center, float range, float radius, out Vector3 point)
    {
        point = center;
        OpenWindow(center, center, range + 2f, radius);
        if (!NearestOpen(center, range, out int x, out int z)) return false;
        point = x == CellOf(center.x) && z == CellOf(center.z) ? new Vector3(center.x, s_window.FloorAt(x, z), center.z) : CellPoint(x, z);
        return true;
    }

    /// <summary>Whether the straight line between the points runs over open cells; where it stops when not.</summary>
    public static bool Straight(Vector3 from, Vector3 to, float radius, out Vector3 stop)
    {
        OpenWindow(from, to, 1f, radius);
        return Clear(from.x, from.z, to.x, to.z, out stop);
    }

    /// <summary>Walks the cells the segment crosses; false with the last open point when one is shut.</summary>
    private static bool Clear(float ax, float az, float bx, float bz, out Vector3 stop)
    {
        int x = CellOf(ax), z = CellOf(az);
        int ex = CellOf(bx), ez = CellOf(bz);
        stop = new Vector3(ax, s_window.FloorAt(x, z), az);
        if (!s_window.IsOpen(x, z)) return false;
        float dx = bx - ax, dz = bz - az;
        int sx = dx > 0 ? 1 : -1, sz = dz > 0 ? 1 : -1;
        float tdx = dx != 0f ? Cell / Mathf.Abs(dx) : float.PositiveInfinity;
        float tdz = dz != 0f ? Cell / Mathf.Abs(dz) : float.PositiveInfinity;
        float tx = dx != 0f ? ((sx > 0 ? (x + 1) * Cell : x * Cell) - ax) / dx : float.PositiveInfinity;
        float tz = dz != 0f ? ((sz > 0 ? (z + 1) * Cell : z * Cell) - az) / dz : float.PositiveInfinity;
        int guard = Mathf.Abs(ex - x) + Mathf.Abs(ez - z) + 2;
        while ((x != ex || z != ez) && guard-- > 0)
        {
            float t;
            int px = x, pz = z;
            if (Mathf.Abs(tx - tz) < 1e-6f)
            {
                // Through a corner: both cells beside it must be open.
                t = tx;
                if (!s_window.IsOpen(x + sx, z) || !s_window.IsOpen(x, z + sz) || !Steps(x, z, x + sx, z) || !Steps(x, z, x, z + sz))
                    return Stopped(ax, az, dx, dz, t, out stop);
                x += sx;
                z += sz;
                tx += tdx;
                tz += tdz;
            }
            else if (tx < tz)
            {
                t = tx;
                x += sx;
                tx += tdx;
            }
            else
            {
                t = tz;
                z += sz;
                tz += tdz;
            }
            if (!s_window.IsOpen(x, z) || !Steps(px, pz, x, z)) return Stopped(ax, az, dx, dz, t, out stop);
        }
        stop = new Vector3(bx, s_window.FloorAt(ex, ez), bz);
        return true;
    }

    private static bool Stopped(float ax, float az, float dx, float dz, float t, out Vector3 stop)
    {
        t = Mathf.Max(0f, t - 0.01f);
        float x = ax + dx * t, z = az + dz * t;
        stop = new Vector3(x, s_window.FloorAt(CellOf(x), CellOf(z)), z);
        return false;
    }

    /// <summary>Whether the last way searched reached its goal (or the open spot nearest it), not only came nearest it.</summary>
    public static bool LastReached { get; private set; }

    // A* over the window's cells.
    private static float[] s_cost = new float[0];
    private static int[] s_from = new int[0];
    private static int[] s_seen = new int[0];
    private static int s_search;
    private static readonly PriorityQueue<int, float> s_open = new PriorityQueue<int, float>();
    private static readonly List<int> s_chain = new List<int>();

    /// <summary>
    /// A way over the open cells from one point to the other: to the goal itself (or the open cell nearest it within
    /// SnapRange) when it can be reached, else to the reached cell nearest the goal. False when the start has no
    /// open cell near it, or when the goal can't be reached and a full way was asked for.
    /// </summary>
    public static bool Path(Vector3 from, Vector3 to, float radius, bool requireFull, List<Vector3> path)
    {
        path?.Clear();
        LastReached = false;
        OpenWindow(from, to, Margin, radius);
        if (!NearestOpen(from, SnapRange, out int sx, out int sz)) return false;
        bool goalOpen = NearestOpen(to, SnapRange, out int gx, out int gz);
        int w = s_window.W, h = s_window.H, n = w * h;
        if (s_cost.Length < n)
        {
            s_cost = new float[n];
            s_from = new int[n];
            s_seen = new int[n];
        }
        if (++s_search == int.MaxValue)
        {
            Array.Clear(s_seen, 0, s_seen.Length);
            s_search = 1;
        }
        int X0 = s_window.X0, Z0 = s_window.Z0;
        if (!goalOpen)
        {
            gx = CellOf(to.x);
            gz = CellOf(to.z);
        }
        int start = (sz - Z0) * w + (sx - X0);
        int goal = goalOpen ? (gz - Z0) * w + (gx - X0) : -1;
        float Guess(int x, int z)
        {
            int ax = Math.Abs(x - gx), az = Math.Abs(z - gz);
            return Math.Max(ax, az) + 0.41421356f * Math.Min(ax, az);
        }
        s_open.Clear();
        s_seen[start] = s_search;
        s_cost[start] = 0f;
        s_from[start] = -1;
        s_open.Enqueue(start, Guess(sx, sz));
        int best = start;
        float bestOff = float.MaxValue;
        bool reached = false;
        while (s_open.TryDequeue(out int at, out float f))
        {
            int x = at % w + X0, z = at / w + Z0;
            float g = s_cost[at];
            float guess = Guess(x, z);
            if (f > g + guess + 1e-3f) continue;
            if (at == goal)
            {
                reached = true;
                best = at;
                break;
            }
            if (guess < bestOff)
            {
                bestOff = guess;
                best = at;
            }
            for (int ddz = -1; ddz <= 1; ddz++)
                for (int ddx = -1; ddx <= 1; ddx++)
                {
                    if (ddx == 0 && ddz == 0) continue;
                    int nx = x + ddx, nz = z + ddz;
                    if (!s_window.IsOpen(nx, nz) || !Steps(x, z, nx, nz)) continue;
                    bool diagonal = ddx != 0 && ddz != 0;
                    if (diagonal && (!s_window.IsOpen(x + ddx, z) || !s_window.IsOpen(x, z + ddz) || !Steps(x, z, x + ddx, z) || !Steps(x, z, x, z + ddz)))
                        continue;
                    int next = (nz - Z0) * w + (nx - X0);
                    float cost = g + (diagonal ? 1.41421356f : 1f);
                    if (s_seen[next] == s_search && s_cost[next] <= cost) continue;
                    s_seen[next] = s_search;
                    s_cost[next] = cost;
                    s_from[next] = at;
                    s_open.Enqueue(next, cost + Guess(nx, nz));
                }
        }
        LastReached = reached;
        if (!reached && requireFull) return false;
        if (path == null) return true;
        s_chain.Clear();
        for (int at = best; at >= 0; at = s_from[at]) s_chain.Add(at);
        s_chain.Reverse();
        Vector3 first = sx == CellOf(from.x) && sz == CellOf(from.z) ? new Vector3(from.x, s_window.FloorAt(sx, sz), from.z) : CellPoint(sx, sz);
        int ex = best % w + X0, ez = best / w + Z0;
        Vector3 last = reached && ex == CellOf(to.x) && ez == CellOf(to.z) ? new Vector3(to.x, s_window.FloorAt(ex, ez), to.z) : CellPoint(ex, ez);
        Vector3 PointOf(int j) => j == s_chain.Count - 1 ? last : j == 0 ? first : CellPoint(s_chain[j] % w + X0, s_chain[j] / w + Z0);
        // Pulled straight: a corner is kept only where the way from the last corner on can't be seen over open cells.
        path.Add(first);
        Vector3 corner = first;
        int anchor = 0;
        for (int j = 1; j < s_chain.Count; j++)
        {
            if (Clear(corner.x, corner.z, PointOf(j).x, PointOf(j).z, out _)) continue;
            anchor = j - 1 > anchor ? j - 1 : j;
            corner = PointOf(anchor);
            path.Add(corner);
        }
        if ((last - corner).sqrMagnitude > 1e-6f || path.Count == 1) path.Add(last);
        return true;
    }
}
