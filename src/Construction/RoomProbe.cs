/*
 * Answers RoomScan's questions about the ground around a chest. It tells whether a cell has floor
 * near the chest's height, whether built structure roofs it, whether a crossing between cells is
 * wide enough, and which doorway a crossing passes through. Cells are one-metre squares on a grid
 * whose axes follow the chest's yaw. Floor and roof answers are cached per cell, misses included,
 * so each cell is cast once per probe. Ray and overlap hits go through static buffers shared by
 * every probe, so each query reads its hits before the next cast.
 */
using System;
using System.Collections.Generic;
using VikingColonies.AI;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.Construction
{
    // The room's look at its ground and ceiling, cached per cell. The grid is turned to the
    // chest's yaw.
    internal sealed class RoomProbe : IRoomProbe
    {
        /// <summary>
        /// Floor rays start 1.2 above the chest's height, and a hit is floor only within 0.6 of
        /// that height. Roof rays start 0.3 above the cell's floor and reach 12 up.
        /// </summary>
        public const float FloorFrom = 1.2f;
        public const float FloorReach = 0.6f;
        public const float RoofFrom = 0.3f;
        public const float RoofReach = 12f;
        /// <summary>
        /// StepRadius is the radius of the capsules that probe crossings.
        /// </summary>
        public const float StepRadius = 0.05f;
        public const float StepRise = 0.4f;
        // Heights above the floor at which a crossing is probed for blocking pieces.
        public static readonly float[] StepHeights = { 0.3f, 1f, 1.7f };
        /// <summary>
        /// WideAcross is half the length of each test line through a crossing. WideSweep and
        /// WideReach are handed to RoomEdges.GapWidth.
        /// </summary>
        public const float WideAcross = 0.3f;
        public const float WideSweep = 0.1f;
        public const float WideReach = 1f;
        /// <summary>
        /// Doors beyond 36 horizontally from the chest are dropped. A doorway matches a crossing
        /// only if its floor lies within 1 of one side's floor.
        /// </summary>
        public const float DoorReach = 36f;
        public const float DoorFloorReach = 1f;
        private static readonly RaycastHit[] s_hits = new RaycastHit[32];
        private static readonly Collider[] s_touching = new Collider[64];
        private static readonly List<Piece> s_met = new List<Piece>();
        private static readonly List<Piece> s_none = new List<Piece>();
        /// <summary>
        /// RaycastNonAlloc fills its buffer in no set order, so hits are sorted nearest-first
        /// before any is judged.
        /// </summary>
        private static readonly IComparer<RaycastHit> ByDistance =
            Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
        /// <summary>
        /// The masks are looked up once and kept for all probes, and zero means not yet looked up.
        /// </summary>
        private static int s_floorMask;
        private static int s_pieceMask;

        public const float GroundReach = 2f;
        private readonly Vector3 _origin;
        private readonly Quaternion _frame;
        /// <summary>
        /// The chest's height, which every floor test is measured against.
        /// </summary>
        private readonly float _floorY;

        public RoomProbe(Vector3 chestPos, Quaternion chestTurn)
            : this(chestPos, chestTurn, null) { }

        /// <summary>
        /// Doors and _doorLines are filled together, so index d names the same door in both.
        /// </summary>
        public List<Door> Doors { get; } = new List<Door>();

        // A doorway's line, as the room sees it.
        private struct DoorLine { public Vec3 Middle, Forward; public float Half; public float FloorY; }

        private readonly List<DoorLine> _doorLines = new List<DoorLine>();
        /// <summary>
        /// Keys come from Key(x, z). A NaN value marks a cell already probed that had no floor or
        /// no roof.
        /// </summary>
        private readonly Dictionary<long, float> _floors = new Dictionary<long, float>();
        private readonly Dictionary<long, float> _roofs = new Dictionary<long, float>();
        private readonly Dictionary<long, Piece> _roofPieces = new Dictionary<long, Piece>();
        private readonly Dictionary<long, List<Piece>>[] _blockers = new Dictionary<long, List<Piece>>[] {
            new Dictionary<long, List<Piece>>(), new Dictionary<long, List<Piece>>() };

        public RoomProbe(Vector3 chestPos, Quaternion chestTurn, IEnumerable<Door> doors)
        {
            // Only the chest's yaw turns the grid.
            Yaw = chestTurn.eulerAngles.y;
            _frame = Quaternion.Euler(0f, Yaw, 0f);
            _floorY = chestPos.y;
            // With yaw 90 the origin lies one metre along +x from the chest, at the chest's
            // height.
            _origin = chestPos + _frame * Vector3.forward;
            _origin.y = _floorY;
            if (s_floorMask == 0)
                s_floorMask = LayerMask.GetMask("piece", "terrain", "static_solid");
            if (s_pieceMask == 0)
                s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            foreach (Door door in doors ?? FindDoors())
            {
                // Destroyed doors, distant doors and doors without a valid network view are left
                // out of both lists, which keeps them in step.
                if (door == null || Utils.DistanceXZ(door.transform.position, chestPos) > DoorReach) continue;
                ZNetView view = door.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // The doorway's line comes from the door; its half-width from the prefab's
                // extents where the prefab is known.
                Doorway doorway = DoorUser.DoorwayOf(door);
                GameObject source = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(door.gameObject)) : null;
                Bounds extents = PieceShape.Of(source != null ? source : door.gameObject).Extents;
                // The prefab's x extent is taken as the doorway's width, so a width of 2 gives a
                // half-width of 1.
                float half = extents.size.x / 2f;
                Doors.Add(door);
                _doorLines.Add(new DoorLine
                {
                    Middle = doorway.Middle,
                    Forward = doorway.Forward,
                    Half = half,
                    FloorY = doorway.FloorY,
                });
            }
        }

        /// <summary>
        /// Collects every loaded Door, in no particular order.
        /// </summary>
        public static List<Door> FindDoors()
        {
            var doors = new List<Door>();
            foreach (Door door in UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
                doors.Add(door);
            return doors;
        }

        /// <summary>
        /// This check is not cached and does not see the cell's own floor. The ray starts 0.6 below
        /// the chest's height and reaches 2 down, so it only finds ground from 0.6 to 2.6 below the
        /// chest.
        /// </summary>
        public bool GroundBelow(int x, int z)
        {
            Vector3 start = Centre(x, z);
            start.y = _floorY - FloorReach;
            int n = Physics.RaycastNonAlloc(start, Vector3.down, s_hits, GroundReach, s_floorMask, QueryTriggerInteraction.Ignore);
            Array.Sort(s_hits, 0, n, ByDistance);
            for (int i = 0; i < n; i++)
            {
                // Terrain and structure are ground; other pieces are looked past.
                Collider collider = s_hits[i].collider;
                if (collider.GetComponentInParent<Piece>() == null || Structure(collider) != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The mask is filled lazily here too, so Column can use it before any probe has been
        /// built.
        /// </summary>
        public static int PieceMask
        {
            get => s_pieceMask != 0 ? s_pieceMask
                : s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
        }

        public float Yaw { get; }
        public Vector3 Origin => _origin;
        public Quaternion Frame => _frame;

        // The centre of a cell in the chest-turned grid.
        public Vector3 Centre(int x, int z)
        {
            // With yaw 0, cell (2, -1) lies two metres to the right of the origin and one metre
            // back.
            return _origin + _frame * new Vector3(x, 0f, z);
        }

        public float FloorY(int x, int z)
        {
            float y = FloorAt(x, z);
            // A cell without floor falls back to the chest's height, so callers always get a
            // number.
            return float.IsNaN(y) ? _floorY : y;
        }
        /// <summary>
        /// RoofY and RoofPiece only read what Roofed cached. For a cell Roofed has not probed, or
        /// found open, they give NaN and null.
        /// </summary>
        public float RoofY(int x, int z) => _roofs.TryGetValue(Key(x, z), out float y) ? y : float.NaN;
        public Piece RoofPiece(int x, int z) => _roofPieces.TryGetValue(Key(x, z), out Piece p) ? p : null;

        public bool Floor(int x, int z) => !float.IsNaN(FloorAt(x, z));
        public bool Roofed(int x, int z)
        {
            long key = Key(x, z);
            if (_roofs.TryGetValue(key, out float found)) return !float.IsNaN(found);
            found = float.NaN;
            Vector3 start = Centre(x, z);
            // FloorY runs before the roof ray because it may cast into the same s_hits buffer.
            start.y = FloorY(x, z) + RoofFrom;
            int n = Physics.RaycastNonAlloc(start, Vector3.up, s_hits, RoofReach, s_pieceMask, QueryTriggerInteraction.Ignore);
            Array.Sort(s_hits, 0, n, ByDistance);
            for (int i = 0; i < n; i++)
            {
                // Only built structure counts as a roof.
                Piece piece = Structure(s_hits[i].collider);
                // Doors, non-structure pieces and structure without a creator are passed over, and
                // the next hit up is tried.
                if (piece == null || piece.GetCreator() == 0) continue;
                found = s_hits[i].point.y;
                _roofPieces[key] = piece;
                break;
            }
            // A miss is cached as NaN, so a later call returns it without casting again.
            _roofs[key] = found;
            return !float.IsNaN(found);
        }
        // Whether the free gap across a crossing between two cells is wide enough to pass.
        public bool Wide(int x, int z, int dx, int dz)
        {
            // Each end takes its own side's floor height, so a step or slope tilts the test lines
            // with the floor.
            Heights(x, z, dx, dz, out float fromY, out float toY);
            Vector3 crossing = (Centre(x, z) + Centre(x + dx, z + dz)) / 2f;
            // across points the way of the crossing, and along lies perpendicular to it in the
            // turned grid. For a crossing in x, each test line spans 0.3 either side of the
            // crossing in x and is shifted along z.
            Vector3 across = _frame * new Vector3(dx, 0f, dz) * WideAcross;
            Vector3 along = _frame * (dx != 0 ? Vector3.forward : Vector3.right);
            // GapWidth receives a test of whether the line shifted by t is free of structure, and
            // IsWide judges the width it returns.
            return RoomEdges.IsWide(RoomEdges.GapWidth(t =>
                !Meets(crossing + along * t - across, crossing + along * t + across, fromY, toY, null),
                WideSweep, WideReach, StepRadius));
        }

        // What lies across the edge from one cell to its neighbour: a door when the crossing
        // passes a doorway (door is its index, else -1), a wall when structure stands in it or
        // the floor rises more than StepRise, else open floor. Same answer from either side.
        public RoomStep Step(int x, int z, int dx, int dz, out int door)
        {
            Heights(x, z, dx, dz, out float fromY, out float toY);
            door = DoorOver(x, z, dx, dz, FloorAt(x, z), FloorAt(x + dx, z + dz));
            if (door >= 0) return RoomStep.Door;
            if (Mathf.Abs(toY - fromY) > StepRise) return RoomStep.Blocked;
            return Meets(Centre(x, z), Centre(x + dx, z + dz), fromY, toY, null) ? RoomStep.Blocked : RoomStep.Open;
        }

        // The structural pieces standing across the edge from one cell to its neighbour. The
        // list is shared and refilled by the next call.
        public List<Piece> Blockers(int x, int z, int dx, int dz)
        {
            Heights(x, z, dx, dz, out float fromY, out float toY);
            s_met.Clear();
            return Meets(Centre(x, z), Centre(x + dx, z + dz), fromY, toY, s_met) ? s_met : s_none;
        }

        // The floor heights on both sides of a crossing; a side without floor takes the
        // other side's, or the chest's where neither has one.
        private void Heights(int x, int z, int dx, int dz, out float fromY, out float toY)
        {
            fromY = FloorAt(x, z);
            toY = FloorAt(x + dx, z + dz);
            if (float.IsNaN(fromY)) fromY = float.IsNaN(toY) ? _floorY : toY;
            if (float.IsNaN(toY)) toY = fromY;
        }

        // Whether structure touches the line from a to b at any of the step heights. Without
        // a list the first touch answers; with one, every touching piece is collected.
        private static bool Meets(Vector3 a, Vector3 b, float fromY, float toY, List<Piece> met)
        {
            bool touched = false;
            // Each line is tested at 0.3, 1 and 1.7 above the floors, and a piece in any of those
            // bands counts.
            foreach (float height in StepHeights)
            {
                a.y = fromY + height;
                b.y = toY + height;
                int n = Physics.OverlapCapsuleNonAlloc(a, b, StepRadius, s_touching, s_pieceMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    // Doors are not structure, so a door in the gap never makes a crossing narrow
                    // or count as blocking.
                    Piece piece = Structure(s_touching[i]);
                    if (piece == null) continue;
                    if (met == null) return true;
                    touched = true;
                    if (!met.Contains(piece)) met.Add(piece);
                }
            }
            return touched;
        }

        // The index of the door whose doorway a crossing passes through, or -1.
        private int DoorOver(int x, int z, int dx, int dz, float fromY, float toY)
        {
            if (_doorLines.Count == 0) return -1;
            Vec3 a = CoreVectors.V(Centre(x, z)), b = CoreVectors.V(Centre(x + dx, z + dz));
            // from and to take the same fallbacks as Heights.
            float from = float.IsNaN(fromY) ? float.IsNaN(toY) ? _floorY : toY : fromY;
            float to = float.IsNaN(toY) ? from : toY;
            for (int d = 0; d < _doorLines.Count; d++)
            {
                DoorLine line = _doorLines[d];
                // With sides at 10 and 10.4 and a doorway floor at 11.2, the nearer gap is 0.8, so
                // the doorway is kept.
                if (Mathf.Min(Mathf.Abs(line.FloorY - from), Mathf.Abs(line.FloorY - to)) > DoorFloorReach) continue;
                // Doors[d] is rechecked because a door can be destroyed after the probe was built.
                if (d >= Doors.Count || Doors[d] == null) continue;
                if (RoomEdges.CrossesDoorway(a, b, line.Middle, line.Forward, line.Half)) return d;
            }
            return -1;
        }

        private float FloorAt(int x, int z)
        {
            long key = Key(x, z);
            if (_floors.TryGetValue(key, out float found)) return found;
            found = float.NaN;
            Vector3 start = Centre(x, z);
            start.y = _floorY + FloorFrom;
            // With the chest at y=10 the ray runs from 11.2 down 1.85 to 9.35.
            int n = Physics.RaycastNonAlloc(start, Vector3.down, s_hits,
                FloorFrom + FloorReach + 0.05f, s_floorMask, QueryTriggerInteraction.Ignore);
            Array.Sort(s_hits, 0, n, ByDistance);
            for (int i = 0; i < n; i++)
            {
                // Pieces that are not structure are looked past; the first terrain or
                // structure hit is the floor if it lies near the chest's height.
                Collider collider = s_hits[i].collider;
                if (collider.GetComponentInParent<Piece>() != null && Structure(collider) == null) continue;
                // The first terrain or structure hit decides. A hit at 10.3 is the floor, but one
                // at 10.7 ends the search with no floor even if a lower surface lies in range.
                if (Mathf.Abs(s_hits[i].point.y - _floorY) > FloorReach) break;
                found = s_hits[i].point.y;
                break;
            }
            _floors[key] = found;
            return found;
        }

        // The structural piece a collider belongs to, or null; doors are not structure here.
        private static Piece Structure(Collider collider)
        {
            Piece piece = collider != null ? collider.GetComponentInParent<Piece>() : null;
            return piece == null || !Walls.IsStructure(piece)
                || piece.GetComponent<Door>() != null ? null : piece;
        }

        /// <summary>
        /// x fills the upper 32 bits and z the lower. The uint cast stops a negative z from
        /// sign-extending over x, so (0, -1) and (-1, -1) get distinct keys.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << 32) | (uint)z;
    }
}
