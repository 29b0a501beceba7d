/*
 * Reads a room from a chest position as a coroutine. A RoomProbe caches floor and roof rays on a
 * one-metre grid turned to the chest, and RoomFill grows the room over it a batch of cells per
 * frame. Sampled interior points are then tested for cover. A room that passes is walked outward
 * by RoomWayOut from its doors and openings. For any room the fill found, the pieces in each
 * cell's column and along its outer edges are gathered by network id, and done is called once at
 * the end whatever the verdict.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    // Flood-fills the room from its chest and checks the filled cells for shelter. It then
    // follows the room's doors and openings out, and collects the built pieces. The work is
    // spread over frames.
    internal static class RoomScan
    {
        /// <summary>
        /// The same batch size paces the fill, the walk out and the piece gathering.
        /// </summary>
        public const int CellsPerFrame = 40;        // how much of the room to look at each frame
        public const int ShelterSamples = 8;       // interior positions checked for shelter
        public const float ShelterCover = 0.8f;    // cover past which a spot counts as shelter
        public const float ShelterHeight = 1f;     // sample height above the floor
        public const float ShelterRayStart = 0.1f;
        /// <summary>
        /// The walk out is capped by this cell budget and this reach, both handed to RoomWayOut.
        /// </summary>
        public const int WayOutCells = 600;
        public const float WayOutReach = 34f;

        public static IEnumerator Run(Vector3 chestPos, Quaternion chestTurn, Action<RoomScanResult> done)
        {
            return Run(chestPos, chestTurn, null, done);
        }
        // Caller-supplied doors, so the controller's persistent enumeration is reused;
        // null falls back to a fresh scan.
        public static IEnumerator Run(Vector3 chestPos, Quaternion chestTurn, List<Door> doors, Action<RoomScanResult> done)
        {
            RoomProbe probe = new RoomProbe(chestPos, chestTurn, doors);
            // The fill starts at the probe's origin, which is cell (0,0), one metre in front of
            // the chest, using the chest's yaw.
            RoomFill fill = new RoomFill(probe, CoreVectors.V(probe.Origin), probe.Yaw, new RoomCaps());
            // Step returns true while work remains, and each yield moves the next batch to the
            // next frame.
            while (fill.Step(CellsPerFrame))
                yield return null;

            // The result is built even when the fill failed, so done still receives the fill's
            // status and reason.
            var result = new RoomScanResult { Status = fill.Status, Why = fill.Why, Shape = fill.Shape, Probe = probe };
            if (fill.Status == RoomStatus.Found)
            {
                result.Doors = fill.DoorCount;
                result.OpeningGaps = fill.OpeningGaps;
                result.DoorEdges.AddRange(fill.Doors);
                result.Openings.AddRange(fill.Openings);

                int floorCover = 0;
                foreach (int s in fill.Shape.Samples(ShelterSamples))
                {
                    RoomShape.Unkey(s, out int sx, out int sz);
                    Vector3 spot = probe.Centre(sx, sz);
                    // Each sample is taken at ShelterHeight above its own cell's floor: a floor at
                    // y=10 gives a point at y=11.
                    spot.y = probe.FloorY(sx, sz) + ShelterHeight;
                    Cover.GetCoverForPoint(spot, out float cover, out bool outside, ShelterRayStart);
                    result.Sampled++;
                    result.SampleCover.Add(cover);
                    result.SampleRoof.Add(outside);
                    // A cover of exactly 0.8 passes because the test is >=, but the second out
                    // value must also be true; cover 0.9 with it false is not counted.
                    if (cover >= ShelterCover && outside)
                        result.Sheltered++;
                    // Spots that are not under a roof although a floor tile is above them
                    // are counted for the reason given.
                    Piece roof = probe.RoofPiece(sx, sz);
                    // floorCover only shapes the reason text and never decides whether the room
                    // passes.
                    if (!outside && roof != null && RoomRules.IsFloorTile(Utils.GetPrefabName(roof.gameObject)))
                        floorCover++;
                }
                // A failing room keeps its shape, doors and openings in the result but is not
                // walked out.
                if (!RoomShape.ShelteredEnough(result.Sheltered, result.Sampled))
                {
                    result.Status = RoomStatus.Unsheltered;
                    result.Why = RoomRules.WhyNotSheltered(floorCover, result.Sampled);
                }

                // This yield keeps the cover rays and the start of the walk from landing in the
                // same frame.
                yield return null;
                if (result.Status == RoomStatus.Found)
                {
                    // GroundBelow is handed to the walk as its ground test, and the walk is seeded
                    // with every door and opening edge.
                    RoomWayOut way = new RoomWayOut(probe, fill.Shape, probe.GroundBelow, WayOutCells, WayOutReach);
                    foreach (RoomEdge edge in fill.Doors) way.AddEdge(edge);
                    foreach (RoomEdge edge in fill.Openings) way.AddEdge(edge);
                    while (way.Step(CellsPerFrame))
                        yield return null;
                    result.WaysIn = way.WaysIn(fill.Doors, fill.Openings);
                    result.WayGaveUp = way.GaveUp;
                    result.Way = way;
                    result.DoorsPast = way.DoorsPast;
                }

                // Pieces are gathered for any room the fill found, even one just marked
                // Unsheltered. seen keeps each id once where columns and edges overlap.
                HashSet<ZDOID> seen = new HashSet<ZDOID>();
                int n = 0;
                foreach (int key in fill.Shape.Cells)
                {
                    RoomShape.Unkey(key, out int x, out int z);
                    Column(probe, x, z, result.Pieces, seen);
                    // The pieces blocking the way to a cell outside the room are its walls.
                    for (int i = 0; i < 4; i++)
                        if (!fill.Shape.Has(x + Dx4[i], z + Dz4[i]))
                            foreach (Piece blocker in probe.Blockers(x, z, Dx4[i], Dz4[i]))
                                Add(blocker, result.Pieces, seen);
                    // n counts cells, not pieces, so each frame covers 40 cells' columns and
                    // edges.
                    if (++n % CellsPerFrame == 0) yield return null;
                }

                // The room's own doors belong to its pieces too.
                foreach (RoomEdge e in fill.Doors)
                    if (e.Door >= 0 && e.Door < probe.Doors.Count && probe.Doors[e.Door] != null)
                        Add(probe.Doors[e.Door].GetComponent<Piece>(), result.Pieces, seen);
            }
            done(result);
        }

        // The pieces in a cell's column, from its floor up to its roof (or two metres up
        // where there is no roof), in the probe's turned frame.
        private static readonly Collider[] s_column = new Collider[128];

        /// <summary>
        /// The box is one cell square and is turned with the probe's frame, and vertically it spans
        /// floor to roof with 0.05 spare at each end. For a floor at 10 with no cached roof, roof
        /// becomes 12, the centre is at 11 and the half height is 1.05.
        /// </summary>
        private static void Column(RoomProbe probe, int x, int z, List<ZDOID> pieces, HashSet<ZDOID> seen)
        {
            float floor = probe.FloorY(x, z);
            float roof = probe.RoofY(x, z);
            if (float.IsNaN(roof)) roof = floor + 2f;
            Vector3 mid = probe.Centre(x, z);
            mid.y = (floor + roof) / 2f;
            Vector3 half = new Vector3(0.5f, (roof - floor) / 2f + 0.05f, 0.5f);
            // The 128-collider buffer is static and shared by every call.
            int n = Physics.OverlapBoxNonAlloc(mid, half, s_column, probe.Frame, RoomProbe.PieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                Add(s_column[i] != null ? s_column[i].GetComponentInParent<Piece>() : null, pieces, seen);
        }

        /// <summary>
        /// Offsets to the four side neighbours: +x, -x, +z, -z.
        /// </summary>
        private static readonly int[] Dx4 = { 1, -1, 0, 0 };
        private static readonly int[] Dz4 = { 0, 0, 1, -1 };

        /// <summary>
        /// Pieces with no creator or no valid network view are skipped, and the rest are listed
        /// once each, in the order first met.
        /// </summary>
        private static void Add(Piece piece, List<ZDOID> pieces, HashSet<ZDOID> seen)
        {
            if (piece == null || piece.GetCreator() == 0) return;
            ZNetView view = piece.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            ZDOID id = view.GetZDO().m_uid;
            if (seen.Add(id)) pieces.Add(id);
        }
    }
}
