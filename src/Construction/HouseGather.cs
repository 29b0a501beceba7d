/*
 * Counts what a player-built house holds and decides which standing pieces belong to recorded
 * houses, always reading the pieces on the land at that moment. Count walks the scan's piece ids,
 * while CountNow runs its own physics box overlap over the room and adds a comfort reading from
 * ComfortAt. Both keep only pieces inside the room, count a bed only when BedHasRoom finds a
 * sleeping spot inside, and gather kitchen kinds in an ordinal sorted set so the result order is
 * stable. Pieces records a scan as HousePiece entries, and Matches compares a live piece against
 * one entry; ListedStanding, InAHouse, KeeperOf, Belongs and StandsNow all rest on it. Layer masks
 * are built on first use and the collider buffers are shared statics, so the queries assume one
 * caller at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// What a ghost hut is worth, counted from pieces as they stand.
    ///
    /// The hut does not own its walls. They are loose pieces, like any other,
    /// and the bed inside is loose too. So when the ghost wants to count
    /// them, the answer is whatever is on the land at that moment, not what
    /// was there when the house was placed.
    ///
    /// The hut also carries a list of its own pieces. Whether a piece
    /// standing now is one of that list is decided by Matches.
    /// </summary>
    internal static class HouseGather
    {
        /// <summary>
        /// Used twice: InsideWalls shrinks the footprint by it, and ComfortAt lifts each probe this
        /// far above the cell centre.
        /// </summary>
        public const float UnderFloor = 0.5f;
        /// <summary>
        /// SpotClear tests a box from SpotFrom to SpotTo above the floor, reaching SpotHalf to each
        /// side; with these values the box centre is 0.775 up and its half-height is 0.425.
        /// </summary>
        public const float SpotFrom = 0.35f;
        public const float SpotTo = 1.2f;
        public const float SpotHalf = 0.4f;

        /// <summary>
        /// Both masks stay zero until first needed. s_anyPieceMask covers the piece, piece_nonsolid
        /// and vehicle layers, and s_floorMask covers Default, static_solid, terrain and piece.
        /// </summary>
        private static int s_anyPieceMask;
        private static int s_floorMask;

        // A piece standing this far from what was there is the same piece that
        // was lifted off, and one that is beyond it is somebody else's.
        private const float HoleReach = 8f;


        /// <summary>
        /// Whether a point lies outside the hut's room: off its shape, or
        /// behind a wall from the nearest cell of it.
        /// </summary>
        internal static bool OutsideRoom(ConstructionModule site, Vector3 at)
        {
            // Reads site.House.Shape without any checks, so callers must pass a site whose house
            // is set.
            return OutsideRoom(site.House.Shape, at);
        }

        private static bool OutsideRoom(RoomShape shape, Vector3 at)
        {
            // A point that lies off every cell is outside at once, and no wall test is run.
            if (!shape.Contains(at.V()))
            {
                return true;
            }

            // Inside the shape, a wall between the point and the centre of its
            // nearest cell still puts it outside the room.
            shape.NearestCell(at.V(), out int cx, out int cz);
            var within = shape.CentreOf(cx, cz);
            // The wall test runs at the point's own height, so only the horizontal gap to the cell
            // centre is checked.
            return Walls.StructureBetween(at, new Vector3(within.X, at.y, within.Z), false);
        }

        /// <summary>
        /// Whether a point is inside the site's room footprint, half a step in
        /// from its edge, and for a house also inside its walls.
        /// </summary>
        internal static bool InsideWalls(ConstructionModule site, Vector3 at)
        {
            // With no site, or a site without a footprint, the point is never inside.
            Footprint room = site != null ? site.RoomFootprint : null;
            // The footprint is grown by minus UnderFloor before the test, so a point within half a
            // unit of its edge is not inside.
            if (room == null || !room.Grow(-UnderFloor).Contains(at.V()))
            {
                return false;
            }
            // A site that is not a house, or a house with no recorded shape, passes on the
            // footprint alone. Only a house with a shape also needs the wall test.
            return !site.IsHouse || site.House == null
                || site.House.Shape == null
                || !OutsideRoom(site, at);
        }

        /// <summary>
        /// Whether a bed has at least one spot to be slept in from that lies
        /// inside the room.
        /// </summary>
        internal static bool BedHasRoom(Piece bed, RoomShape shape, Vector3 chest,
            string colonyId)
        {
            // With no bed or no shape, the bed cannot count.
            if (bed == null || shape == null)
            {
                return false;
            }

            // The bed's height is the level everything else is taken on.
            var at = new Vector3(chest.x, bed.transform.position.y, chest.z);
            // Candidates are built from the bed's position and rotation, with the chest point
            // lowered to bed height as the reference.
            var sleeping = BedSpot.Candidates(bed.transform.position.V(),
                                              bed.transform.rotation.Q(),
                                              at.V());
            var ask = BedSpot.Ask(at.V(), sleeping,
                                  StandWorld.Fires(colonyId), null);
            // Setting Want to the candidate count asks for every candidate to be ranked, so the
            // loop below can try all of them.
            ask.WallFrom = null;
            ask.Want = sleeping.Count;
            // The first ranked spot that lies inside the room settles it. If none of them is
            // inside, the bed does not count.
            foreach (Vec3 spot in StandPlace.Rank(ask, StandWorld.NoWays).Spots)
            {
                if (!OutsideRoom(shape, spot.U()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefab names of the kitchen stations. Count and CountNow report each kind found at most
        /// once.
        /// </summary>
        public static readonly string[] KitchenKinds = new string[]
        {
            "piece_cookingstation", "piece_cookingstation_iron", "piece_oven",
            "piece_cauldron", "piece_preptable"
        };

        /// <summary>
        /// Same count as the full overload below, with the stations list thrown away.
        /// </summary>
        public static void Count(RoomScanResult r, ZDOID ownChest,
            out int beds, out int chests, out bool cauldron, out bool table,
            string colonyId = null)
        {
            Count(r, ownChest, out beds, out chests, out cauldron, out table,
                  out _, colonyId);
        }

        /// <summary>
        /// Samples comfort at cells whose indices are both multiples of step, plus the cell nearest
        /// the middle of the bounding box, and returns the highest level found. A result of -1
        /// means no reading could be taken yet.
        /// </summary>
        public static int ComfortAt(RoomShape shape, int step = 4)
        {
            // Returns -1 for no reading when there is no shape, the shape has no cells, or there
            // is no scene.
            if (shape == null || shape.Count == 0 || ZNetScene.instance == null)
            {
                return -1;
            }

            var probes = new List<Vec3>();
            shape.Box(out int x0, out int x1, out int z0, out int z1);
            // Middle of the cell bounding box in cell units. For example, x running from 2 to 7
            // gives 4.5.
            float centreX = (x0 + x1) * 0.5f;
            float centreZ = (z0 + z1) * 0.5f;
            float best = float.MaxValue;
            int bestX = 0, bestZ = 0;
            foreach (int key in shape.Cells)
            {
                RoomShape.Unkey(key, out int cx, out int cz);
                // With step 4, cells at x and z of 0, 4, 8 and so on are probed. A negative index
                // such as -4 also qualifies, because -4 % 4 is 0.
                if (cx % step == 0 && cz % step == 0)
                {
                    probes.Add(shape.CentreOf(cx, cz));
                }

                // Squared distance to the box middle. On a tie the first cell met is kept, since
                // only a strictly smaller distance replaces it.
                float d = (cx - centreX) * (cx - centreX)
                        + (cz - centreZ) * (cz - centreZ);
                if (d < best)
                {
                    best = d;
                    bestX = cx;
                    bestZ = cz;
                }
            }

            // The cell nearest the room's middle is always sampled, whatever
            // the stride lands on.
            probes.Add(shape.CentreOf(bestX, bestZ));

            // If any probe's area is not loaded, the whole reading is dropped with -1 rather than
            // returning a partial maximum.
            int level = 0;
            foreach (var spot in probes)
            {
                var at = spot.U() + Vector3.up * UnderFloor;
                if (!ZNetScene.instance.IsAreaReady(at))
                {
                    return -1;
                }
                // The room's comfort is the best level seen at any probe.
                level = Mathf.Max(level, SE_Rested.CalculateComfortLevel(true, at));
            }
            return level;
        }

        /// <summary>
        /// Counts from the scan's recorded piece ids. Each loaded piece, apart from the own chest,
        /// that InRoom places in the room is tested as a bed, chest, cauldron, table and kitchen
        /// station. All outputs are reset first, so every early return leaves zeros, false and an
        /// empty array.
        /// </summary>
        public static void Count(RoomScanResult r, ZDOID ownChest,
            out int beds, out int chests, out bool cauldron, out bool table,
            out string[] stations, string colonyId = null)
        {
            // The kitchen stations found in the room, each kind once.
            var kinds = new SortedSet<string>(StringComparer.Ordinal);

            stations = Array.Empty<string>();
            beds = 0;
            chests = 0;
            cauldron = false;
            table = false;
            // The shape is needed for InRoom, the probe for floor and roof heights, and the scene
            // to find instances.
            if (r == null || r.Shape == null || r.Probe == null || ZNetScene.instance == null)
            {
                return;
            }

            foreach (var id in r.Pieces)
            {
                // The site's own chest is never counted, as a chest or as anything else.
                if (id == ownChest)
                {
                    continue;
                }

                var go = ZNetScene.instance.FindInstance(id);
                var piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    // Not built yet, or not streamed in. Assuming gone here
                    // would drop a bed the player did place.
                    continue;
                }

                // aboveFloor comes back as the piece's pivot height over the probe floor at its
                // cell, and it feeds the chest rule below.
                if (!InRoom(r, piece, out float aboveFloor))
                {
                    continue;
                }

                // A bed counts only when it has somewhere inside the room to
                // be slept in from.
                if (piece.GetComponent<Bed>() != null && !PiecePlacer.IsPlayersBed(piece)
                    && BedHasRoom(piece, r.Shape, r.Shape.Origin.U(), colonyId))
                {
                    // The player's own bed never counts. BedHasRoom is given the shape's origin as
                    // its chest point here, while CountNow gives it the site's position.
                    beds++;
                }

                // Which containers count is StorehouseRules' to say.
                var container = piece.GetComponent<Container>();
                // A wagon, or anything on a ship, is marked loose. StorehouseRules.Joins weighs
                // that together with colony ownership, the privacy setting and the height above
                // the floor.
                if (container != null)
                {
                    bool loose = container.GetComponent<Vagon>() != null
                              || container.GetComponentInParent<Ship>() != null;
                    if (StorehouseRules.Joins(
                            insideRoom: true, isPiece: true,
                            isColonyBuilding: container.GetComponent<ColonyBuilding>() != null,
                            isPersonal: container.m_privacy == Container.PrivacySetting.Private,
                            onVehicle: loose, aboveFloor: aboveFloor))
                    {
                        chests++;
                    }
                }

                // One prefab can set several results: a cauldron sets the cauldron flag and also
                // counts as a kitchen station.
                string kind = Utils.GetPrefabName(piece.gameObject);
                if (kind == "piece_cauldron")
                {
                    cauldron = true;
                }
                if (MeadHallModule.IsTable(kind))
                {
                    table = true;
                }
                if (Array.IndexOf(KitchenKinds, kind) >= 0)
                {
                    kinds.Add(kind);
                }
            }

            // The sorted set puts stations in ordinal order, so the same room always yields the
            // same array.
            stations = new string[kinds.Count];
            kinds.CopyTo(stations);
        }

        /// <summary>
        /// The same count, taken from the room as it stands at this moment
        /// rather than from the pieces the site remembered, in one pass over
        /// the room's own bounds. The site's own object is left out.
        /// `ready` is false while the room is not loaded or its comfort
        /// cannot be measured yet.
        /// </summary>
        internal static HouseRoomFacts CountNow(ConstructionModule site, out bool ready)
        {
            // ready starts false, so every early return reports the room as not ready.
            ready = false;
            // Stations starts as an empty array, so callers never see null there even when nothing
            // is counted.
            var facts = new HouseRoomFacts { Stations = Array.Empty<string>() };
            RoomShape shape = site != null && site.House != null ? site.House.Shape : null;
            if (shape == null || shape.Count == 0 || ZNetScene.instance == null)
            {
                return facts;
            }

            // Area is the house's recorded area when that is positive, and the shape's cell count
            // otherwise. It is filled before the load check, so even an unloaded room reports it.
            facts.Area = site.House.Area > 0 ? site.House.Area : shape.Count;

            // Counting an unloaded room would miss pieces that are not streamed in.
            if (!RoomLoaded(shape))
            {
                return facts;
            }

            Corners(shape, out Vector3 lo, out Vector3 hi);
            // Unlike Count, this uses one floor height for the whole room: the Y of the shape's
            // origin.
            float floorY = shape.Origin.Y;
            // The box centre sits 1.5 above the floor and its half-height is 2.5, so it spans from
            // 1 below the floor to 4 above it.
            var box = new Vector3((lo.x + hi.x) * 0.5f, floorY + 1.5f,
                                  (lo.z + hi.z) * 0.5f);
            // The room's span and a metre beyond it on every side.
            var half = new Vector3((hi.x - lo.x) * 0.5f + 1f, 2.5f,
                                   (hi.z - lo.z) * 0.5f + 1f);

            // The mask is built on the first call only.
            if (s_anyPieceMask == 0)
            {
                s_anyPieceMask = LayerMask.GetMask("piece", "piece_nonsolid",
                                                   "vehicle");
            }

            int n;
            // When the overlap fills the whole buffer there may have been more hits, so the buffer
            // doubles and the query runs again. For example, 256 hits in 256 slots retries with
            // 512. The larger buffer is kept for later calls.
            while ((n = Physics.OverlapBoxNonAlloc(box, half, s_now,
                    Quaternion.identity, s_anyPieceMask)) == s_now.Length)
            {
                s_now = new Collider[s_now.Length * 2];
            }

            // The overlap also returns the site's own colliders, so the site's object is
            // recognised by its ZDO id and skipped.
            var own = site.ZdoId;
            var seen = new HashSet<Piece>();
            var kinds = new SortedSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < n; i++)
            {
                // One piece can own several colliders; the seen set makes each piece count only
                // once.
                var piece = s_now[i] != null ? s_now[i].GetComponentInParent<Piece>() : null;
                if (piece == null || !seen.Add(piece))
                {
                    continue;
                }

                var znv = piece.GetComponent<ZNetView>();
                // A piece with no valid network view cannot be compared with the site's id, so it
                // is kept.
                if (znv != null && znv.IsValid() && znv.GetZDO().m_uid == own)
                {
                    continue;
                }

                string kind = Utils.GetPrefabName(piece.gameObject);
                var bed = piece.GetComponent<Bed>();
                var container = piece.GetComponent<Container>();
                bool station = Array.IndexOf(KitchenKinds, kind) >= 0;
                bool hall = MeadHallModule.IsTable(kind);
                // Only beds, containers, kitchen stations and tables go on. Everything else is
                // dropped before the more costly tests.
                if (bed == null && container == null && !station && !hall)
                {
                    continue;
                }

                Vector3 mid = Middle(piece);
                // A piece must have its collider middle inside the shape and rest on something
                // within 1.5 of the room floor. Pieces on an upper storey, or far below the floor,
                // are left out.
                if (!shape.Contains(mid.V())
                    || !FloorUnder(piece, mid, floorY, out float pieceFloorY))
                {
                    continue;
                }

                // Here the bed's reference point is the site's own position. A site with no
                // building passes a null colony id.
                if (bed != null && !PiecePlacer.IsPlayersBed(piece)
                    && BedHasRoom(piece, shape, site.transform.position,
                                  site.Building?.ColonyId))
                {
                    facts.Beds++;
                }
                if (container != null)
                {
                    bool loose = container.GetComponent<Vagon>() != null
                              || container.GetComponentInParent<Ship>() != null;
                    // The height above the floor is measured from whatever FloorUnder found under
                    // this piece, not from the room floor.
                    if (StorehouseRules.Joins(
                            insideRoom: true, isPiece: true,
                            isColonyBuilding: container.GetComponent<ColonyBuilding>() != null,
                            isPersonal: container.m_privacy == Container.PrivacySetting.Private,
                            onVehicle: loose,
                            aboveFloor: piece.transform.position.y - pieceFloorY))
                    {
                        facts.Chests++;
                    }
                }
                if (station)
                {
                    kinds.Add(kind);
                }
                if (hall)
                {
                    facts.Table = true;
                }
            }

            // ToArray on the ordinal set yields a sorted array.
            facts.Stations = kinds.ToArray();
            // Comfort is read last. A -1 from ComfortAt leaves ready false even though the counts
            // are already filled.
            facts.Comfort = ComfortAt(shape);
            ready = facts.Comfort >= 0;
            return facts;
        }

        /// <summary>
        /// The pieces the hut has listed as its own that stand right now,
        /// added to `into`.
        /// </summary>
        internal static void ListedStanding(ConstructionModule site, List<WearNTear> into)
        {
            // Each standing piece is compared only with the listed entries of its own prefab, and
            // it is added at most once, on its first match.
            RoomShape shape = site != null && site.House != null
                ? site.House.Shape : null;
            if (shape == null || shape.Count == 0 || into == null)
            {
                return;
            }

            // Before the room is loaded its missing pieces would read as gone.
            if (!RoomLoaded(shape))
            {
                return;
            }

            var listed = site.HousePieces;
            if (listed.Count == 0)
            {
                return;
            }

            // Groups the listed entries by prefab name so a standing piece is never compared with
            // entries of another kind.
            var byPrefab = new Dictionary<string, List<HousePiece>>();
            foreach (var keep in listed)
            {
                if (keep.Prefab == null)
                {
                    continue;
                }
                List<HousePiece> entries;
                if (!byPrefab.TryGetValue(keep.Prefab, out entries))
                {
                    byPrefab[keep.Prefab] = entries = new List<HousePiece>();
                }
                entries.Add(keep);
            }

            Corners(shape, out Vector3 lo, out Vector3 hi);
            // The search box runs from 1 below the floor to 12.3 above it, which reaches roofs,
            // and from a metre beyond the corner cell centres on each side. Its half-height is
            // therefore 6.65.
            float floorY = shape.Origin.Y - 1f;
            float roofY = shape.Origin.Y + 12.3f;
            var box = new Vector3((lo.x + hi.x) * 0.5f, (floorY + roofY) * 0.5f,
                                  (lo.z + hi.z) * 0.5f);
            var half = new Vector3((hi.x - lo.x) * 0.5f + 1f, (roofY - floorY) * 0.5f,
                                   (hi.z - lo.z) * 0.5f + 1f);

            // The same on-demand mask that CountNow and SpotClear use.
            if (s_anyPieceMask == 0)
            {
                s_anyPieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "vehicle");
            }

            int n;
            // Same doubling as in CountNow, but with its own buffer, s_listed.
            while ((n = Physics.OverlapBoxNonAlloc(box, half, s_listed,
                    Quaternion.identity, s_anyPieceMask)) == s_listed.Length)
            {
                s_listed = new Collider[s_listed.Length * 2];
            }

            var seen = new HashSet<Piece>();
            for (int i = 0; i < n; i++)
            {
                var piece = s_listed[i] != null ? s_listed[i].GetComponentInParent<Piece>() : null;
                if (piece == null || !seen.Add(piece))
                {
                    continue;
                }
                // Colony buildings are skipped. Pieces never records them, so they could not be
                // matched anyway.
                if (piece.GetComponent<ColonyBuilding>() != null)
                {
                    continue;
                }

                // Only pieces that can wear are returned, because the output list holds WearNTear.
                var wear = piece.GetComponent<WearNTear>();
                if (wear == null)
                {
                    continue;
                }

                List<HousePiece> entries;
                if (!byPrefab.TryGetValue(Utils.GetPrefabName(piece.gameObject), out entries))
                {
                    continue;
                }

                foreach (var keep in entries)
                {
                    // One match is enough. The break keeps a piece from being added twice when two
                    // entries fit it.
                    if (Matches(piece, keep))
                    {
                        into.Add(wear);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The horizontal reach of the centres of a room's corner cells.
        /// </summary>
        private static void Corners(RoomShape shape, out Vector3 lo, out Vector3 hi)
        {
            // Comparing the centres of all four corner cells keeps the result right even when the
            // shape's frame is turned. lo and hi bound cell centres, not cell edges, which is why
            // CountNow and ListedStanding add a metre of margin.
            shape.Box(out int x0, out int x1, out int z0, out int z1);
            var a = shape.CentreOf(x0, z0).U();
            var b = shape.CentreOf(x1, z1).U();
            var c = shape.CentreOf(x0, z1).U();
            var d = shape.CentreOf(x1, z0).U();
            lo = Vector3.Min(Vector3.Min(a, b), Vector3.Min(c, d));
            hi = Vector3.Max(Vector3.Max(a, b), Vector3.Max(c, d));
        }

        /// <summary>
        /// Whether the game has the room's area loaded, at its centre and at
        /// its four corners.
        /// </summary>
        internal static bool RoomLoaded(RoomShape shape)
        {
            if (shape == null || shape.Count == 0 || ZNetScene.instance == null)
            {
                return false;
            }

            Corners(shape, out Vector3 lo, out Vector3 hi);
            // The centre point is taken 1.5 above the origin floor, while the corners keep the
            // height of the corner cells.
            var centre = new Vector3((lo.x + hi.x) * 0.5f, shape.Origin.Y + 1.5f,
                                     (lo.z + hi.z) * 0.5f);
            // All five points must be ready. If any one is not loaded, the whole room counts as
            // not loaded.
            return ZNetScene.instance.IsAreaReady(centre)
                && ZNetScene.instance.IsAreaReady(lo)
                && ZNetScene.instance.IsAreaReady(hi)
                && ZNetScene.instance.IsAreaReady(new Vector3(lo.x, lo.y, hi.z))
                && ZNetScene.instance.IsAreaReady(new Vector3(hi.x, lo.y, lo.z));
        }

        /// <summary>
        /// The height of whatever the piece rests on, found by a ray down
        /// from its middle, and whether that is close enough to the room's
        /// floor to count as standing on it.
        /// </summary>
        private static bool FloorUnder(Piece piece, Vector3 middle, float roomFloor,
            out float floorY)
        {
            // floorY starts at the room floor and is replaced only by a hit or by the piece's
            // middle.
            floorY = roomFloor;
            if (s_floorMask == 0)
            {
                s_floorMask = LayerMask.GetMask("Default", "static_solid", "terrain",
                                                "piece");
            }

            // The ray runs 6 down from the middle and ignores triggers. At most 16 hits fit the
            // buffer.
            var hits = Physics.RaycastNonAlloc(middle, Vector3.down, s_down, 6f,
                                               s_floorMask, QueryTriggerInteraction.Ignore);
            var below = float.MaxValue;
            for (int h = 0; h < hits; h++)
            {
                // Hits on the piece's own colliders are skipped, so a chest does not read its own
                // base as the floor.
                if (s_down[h].collider == null
                    || s_down[h].collider.GetComponentInParent<Piece>() == piece)
                {
                    continue;
                }
                // The nearest hit below wins, because RaycastNonAlloc does not sort its results.
                if (s_down[h].distance < below)
                {
                    below = s_down[h].distance;
                    floorY = s_down[h].point.y;
                }
            }
            if (below == float.MaxValue)
            {
                // Nothing found below: the piece's middle is taken as its floor.
                floorY = middle.y;
            }

            // A floor within 1.5 of the room floor counts as standing on it. For example, with a
            // room floor of 10, a hit at 11.2 passes and a hit at 11.6 does not. A piece with
            // nothing below it is judged by the height of its middle.
            return Mathf.Abs(floorY - roomFloor) < 1.5f;
        }

        /// <summary>
        /// Whether the spot at the probe's first cell is free of pieces other
        /// than the hut's own chest and doors.
        /// </summary>
        public static bool SpotClear(RoomScanResult r, Container ownChest)
        {
            // With no scan, or no probe, the spot is never called clear.
            if (r == null || r.Probe == null)
            {
                return false;
            }

            if (s_anyPieceMask == 0)
            {
                s_anyPieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "vehicle");
            }

            var probe = r.Probe;
            // The spot is cell (0,0) of the probe, and the box is turned by the probe's frame.
            float y = probe.FloorY(0, 0);
            var centre = probe.Centre(0, 0);
            // With a floor at 20, the box centre is at 20.775 and the box spans 20.35 to 21.2, so
            // a piece lying wholly below 20.35 is not seen.
            centre.y = y + (SpotFrom + SpotTo) * 0.5f;
            var half = new Vector3(SpotHalf, (SpotTo - SpotFrom) * 0.5f, SpotHalf);

            // Hits are read from the fixed 32-slot s_spot buffer.
            int n = Physics.OverlapBoxNonAlloc(centre, half, s_spot, probe.Frame,
                                               s_anyPieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var piece = s_spot[i] != null ? s_spot[i].GetComponentInParent<Piece>() : null;
                if (piece == null)
                {
                    continue;
                }

                // The hut's own chest and any door may stand in the spot. Any other piece makes
                // the spot not clear at once.
                if (ownChest != null && piece.gameObject == ownChest.gameObject)
                {
                    continue;
                }

                if (piece.GetComponent<Door>() != null)
                {
                    continue;
                }

                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether any of the scanned pieces already belongs to a colony
        /// building's site.
        /// </summary>
        public static bool Tagged(RoomScanResult r)
        {
            if (r == null || ZNetScene.instance == null)
            {
                return false;
            }

            foreach (var id in r.Pieces)
            {
                // Ids that are not loaded are skipped, so only loaded pieces can report a site.
                var go = ZNetScene.instance.FindInstance(id);
                if (go == null)
                {
                    continue;
                }
                var site = PiecePlacer.SiteOf(go);
                // A piece counts as tagged only when its site id is non-empty and that colony
                // building can still be found.
                if (site.Length > 0 && ColonyBuilding.FindById(site) != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The loose pieces the hut is built from, for the site to keep
        /// through a save. Colony buildings themselves are left out.
        /// </summary>
        public static List<HousePiece> Pieces(RoomScanResult r)
        {
            // Always returns a list, which is empty when there is no scan or no scene.
            var pieces = new List<HousePiece>();
            if (r == null || ZNetScene.instance == null)
            {
                return pieces;
            }

            foreach (var id in r.Pieces)
            {
                var go = ZNetScene.instance.FindInstance(id);
                var piece = go != null ? go.GetComponent<Piece>() : null;
                // Pieces that are not loaded, and colony buildings, are not recorded.
                if (piece == null || piece.GetComponent<ColonyBuilding>() != null)
                {
                    continue;
                }

                var t = piece.transform;
                // Prefab, position and Euler angles are what Matches compares later; the creator
                // is kept alongside them.
                pieces.Add(new HousePiece
                {
                    Prefab = Utils.GetPrefabName(piece.gameObject),
                    Position = t.position.V(),
                    Angles = t.rotation.eulerAngles.V(),
                    Creator = piece.GetCreator()
                });
            }
            return pieces;
        }


        /// <summary>
        /// Whether a standing piece is the one the hut listed. Prefab,
        /// position and rotation are the identity.
        /// </summary>
        public static bool Matches(Piece piece, HousePiece kept)
        {
            if (piece == null || kept.Prefab == null)
            {
                return false;
            }

            float distance = Vector3.Distance(piece.transform.position, kept.Position.U());
            // A quick distance check comes first: anything more than 0.05 away is rejected before
            // the angle and prefab name are computed.
            if (distance > 0.05f)
            {
                return false;
            }

            float angle = Quaternion.Angle(piece.transform.rotation,
                                           Quaternion.Euler(kept.Angles.U()));
            // DesignDiff.SamePiece has the final say on distance and angle, and the prefab name
            // check comes last.
            return DesignDiff.SamePiece(distance, angle)
                && Utils.GetPrefabName(piece.gameObject) == kept.Prefab;
        }

        /// <summary>
        /// Whether a put-back piece fills the place of a piece the hut lists,
        /// judged from the turned boxes of both prefabs.
        /// </summary>
        public static bool InTheHole(PutBackRecord putBack, HousePiece standing)
        {
            // A missing record, or a listed entry with no prefab name, fails at once.
            if (putBack == null || string.IsNullOrEmpty(standing.Prefab))
            {
                return false;
            }

            // A piece fetched off the other end of the property is somebody
            // else's, prefab and all.
            if (Core.Vec3.Distance(putBack.Position, standing.Position) > HoleReach)
            {
                return false;
            }

            // Both prefabs must be known, and the listed one must also carry a Piece.
            var found = PiecePlacer.Prefab(putBack.Prefab);
            var floor = PiecePlacer.Prefab(standing.Prefab);
            if (found == null || floor == null || floor.GetComponent<Piece>() == null)
            {
                return false;
            }

            // Each record becomes a turned box at its own position and rotation, and
            // HouseBreakRules.InTheHole compares the two boxes.
            return HouseBreakRules.InTheHole(
                TurnedBoxOf(found, putBack.Position.U(), putBack.Rotation.U()),
                TurnedBoxOf(floor, standing.Position.U(), Quaternion.Euler(standing.Angles.U())));
        }

        /// <summary>
        /// Uses the prefab's single box when PieceShape reports one, turning its offset and local
        /// axes by the rotation. Otherwise it falls back to the prefab's extents, placed at the
        /// turned centre of its bounds.
        /// </summary>
        private static TurnedBox TurnedBoxOf(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            var shape = PieceShape.Of(prefab);
            if (shape.OneBox(out var offset, out var size, out var toLocal))
            {
                return new TurnedBox((position + rotation * offset).V(),
                                     (rotation * toLocal).Q(), size.V());
            }

            var bounds = shape.Extents;
            return new TurnedBox((position + rotation * bounds.center).V(),
                                 rotation.Q(), bounds.extents.V());
        }

        /// <summary>
        /// Whether a piece the hut listed is standing where it was listed.
        /// Distance and angle tolerances live in Matches.
        /// </summary>
        public static bool StandsNow(HousePiece listed)
        {
            // The shared s_near list is cleared before and after the search, so it holds no pieces
            // between calls.
            s_near.Clear();
            // Searching within 0.5 of the listed spot is wider than the 0.05 check in Matches, so
            // every possible match reaches Matches.
            Piece.GetAllPiecesInRadius(listed.Position.U(), 0.5f, s_near);
            bool found = s_near.Any(p => p != null && Matches(p, listed));
            s_near.Clear();
            return found;
        }

        /// <summary>
        /// Every piece any live hut lists, keyed by prefab, so many pieces
        /// can be tested against the same houses without walking them once
        /// per piece.
        /// </summary>
        public static Dictionary<string, List<HousePiece>> HouseLookup()
        {
            // Only valid house sites contribute, and entries with no prefab name are dropped. The
            // same piece listed by two huts appears as two entries.
            var lookup = new Dictionary<string, List<HousePiece>>();
            foreach (var site in ConstructionModule.All)
            {
                if (site == null || !site.IsValid || !site.IsHouse)
                {
                    continue;
                }
                foreach (var keep in site.HousePieces)
                {
                    if (keep.Prefab == null)
                    {
                        continue;
                    }
                    if (!lookup.TryGetValue(keep.Prefab, out var entries))
                    {
                        lookup[keep.Prefab] = entries = new List<HousePiece>();
                    }
                    entries.Add(keep);
                }
            }
            return lookup;
        }

        /// <summary>
        /// Whether a piece is one a live hut has listed as its own, standing
        /// where that hut's record says.
        /// </summary>
        public static bool InAHouse(Piece piece, Dictionary<string, List<HousePiece>> houses)
        {
            // A missing or empty lookup means no piece can be in a house.
            if (piece == null || houses == null || houses.Count == 0)
            {
                return false;
            }
            List<HousePiece> entries;
            if (!houses.TryGetValue(Utils.GetPrefabName(piece.gameObject), out entries))
            {
                return false;
            }
            foreach (var keep in entries)
            {
                if (Matches(piece, keep))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The live huts whose room reach holds a point.
        /// </summary>
        public static List<ConstructionModule> HutsAt(Vector3 at)
        {
            // Each valid house site with a shape is tested through HouseHuts.InRoomReach with its
            // footprint and floor height. Several huts can hold the same point.
            var huts = new List<ConstructionModule>();
            foreach (var site in ConstructionModule.All)
            {
                if (site == null || !site.IsValid)
                {
                    continue;
                }
                if (site.IsHouse && site.House != null && site.House.Shape != null
                    && HouseHuts.InRoomReach(site.SiteFootprint,
                                             site.House.Shape.Origin.Y, at.V()))
                {
                    huts.Add(site);
                }
            }
            return huts;
        }

        /// <summary>
        /// The hut whose list names this very piece, on the land it stands
        /// on now. Where more than one hut claims it, HouseBreakRules.Keeper
        /// says which one.
        /// </summary>
        public static ConstructionModule KeeperOf(Piece piece)
        {
            if (piece == null)
            {
                return null;
            }

            // The list is created only on the first claim, so the common case with no claims
            // allocates nothing.
            List<ConstructionModule> claimed = null;
            var where = piece.transform.position.V();
            foreach (var site in ConstructionModule.All)
            {
                if (site == null || !site.IsValid || !site.IsHouse || site.House == null)
                {
                    continue;
                }
                // A hut claims only a piece standing on its own land, even if its list would match
                // the piece.
                var land = site.SiteFootprint;
                if (land == null || !land.Contains(where))
                {
                    continue;
                }
                foreach (var keep in site.HousePieces)
                {
                    if (Matches(piece, keep))
                    {
                        (claimed ?? (claimed = new List<ConstructionModule>())).Add(site);
                        // One match per hut is enough.
                        break;
                    }
                }
            }

            if (claimed == null)
            {
                return null;
            }
            if (claimed.Count == 1)
            {
                return claimed[0];
            }

            // The three lists follow the order of claimed, so the index that
            // HouseBreakRules.Keeper returns picks from it. A negative index means no keeper.
            int best = HouseBreakRules.Keeper(
                claimed.Select(s => s.House.ScannedAt).ToList(),
                claimed.Select(s => s.ZdoId.UserID).ToList(),
                claimed.Select(s => s.ZdoId.ID).ToList());
            return best >= 0 ? claimed[best] : null;
        }

        public static void AskRescansAt(Vector3 at, string why)
        {
            // Every hut that holds the point is asked to rescan, and the reason is passed along.
            foreach (var site in HutsAt(at))
            {
                site.AskRescan(why);
            }
        }

        /// <summary>
        /// The land each live hut covers.
        /// </summary>
        public static List<Footprint> HouseOutlines()
        {
            var outlines = new List<Footprint>();
            foreach (var site in ConstructionModule.All)
            {
                // Only valid house sites that have a footprint give an outline.
                if (site == null || !site.IsValid || !site.IsHouse)
                {
                    continue;
                }
                var land = site.SiteFootprint;
                if (land != null)
                {
                    outlines.Add(land);
                }
            }
            return outlines;
        }

        /// <summary>
        /// Whether a piece belongs to a live house: one a hut lists, or one
        /// whose middle stands on a hut's land.
        /// </summary>
        public static bool OfAHouse(Piece piece,
            Dictionary<string, List<HousePiece>> lookup,
            List<Footprint> outlines)
        {
            if (piece == null)
            {
                return false;
            }
            // Listing is checked first and land second, so a piece on a hut's land counts even
            // when no hut lists it.
            if (InAHouse(piece, lookup))
            {
                return true;
            }
            if (outlines == null || outlines.Count == 0)
            {
                return false;
            }
            // The collider middle, not the pivot, decides which land a piece stands on.
            var at = Middle(piece).V();
            foreach (var outline in outlines)
            {
                if (outline.Contains(at))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One-off lookups build their evidence here; a loop over many pieces
        /// builds it once and calls OfAHouse.
        /// </summary>
        public static bool IsRoomPiece(Piece piece)
        {
            // Builds both the lookup and the outlines from every site on each call.
            return OfAHouse(piece, HouseLookup(), HouseOutlines());
        }

        /// <summary>
        /// The account the game stamped on each scanned piece.
        /// </summary>
        public static List<long> Creators(RoomScanResult r)
        {
            var creators = new List<long>();
            if (r == null || ZNetScene.instance == null)
            {
                return creators;
            }

            foreach (var id in r.Pieces)
            {
                var go = ZNetScene.instance.FindInstance(id);
                var piece = go != null ? go.GetComponent<Piece>() : null;
                // One creator per loaded piece that is not a colony building, in scan order, with
                // duplicates kept.
                if (piece != null && piece.GetComponent<ColonyBuilding>() == null)
                {
                    creators.Add(piece.GetCreator());
                }
            }
            return creators;
        }

        /// <summary>
        /// Reads the probe's floor and roof at the cell under the piece's middle. A middle from
        /// half a unit below the floor up to the roof is in; with no roof reading, the roof is
        /// taken as 2 above the floor. For example, with a floor of 10 and no roof, a middle at 9.6
        /// or at 12 is in and one at 12.1 is out.
        /// </summary>
        private static bool InRoom(RoomScanResult r, Piece piece, out float aboveFloor)
        {
            aboveFloor = 0f;
            var middle = Middle(piece);
            if (!r.Shape.Contains(middle.V()))
            {
                return false;
            }

            r.Shape.CellOf(middle.V(), out int cx, out int cz);
            float floor = r.Probe.FloorY(cx, cz);
            float roof = r.Probe.RoofY(cx, cz);
            if (float.IsNaN(roof))
            {
                roof = floor + 2f;
            }

            // aboveFloor is measured from the pivot, not from the middle.
            aboveFloor = piece.transform.position.y - floor;
            return middle.y >= floor - 0.5f && middle.y <= roof;
        }

        /// <summary>
        /// Whether the piece is one the hut recorded and stands inside the
        /// hut's shape.
        /// </summary>
        public static bool Belongs(ConstructionModule site, Piece piece)
        {
            if (site == null || piece == null || site.House == null)
            {
                return false;
            }
            foreach (var keep in site.HousePieces)
            {
                if (Matches(piece, keep))
                {
                    // The first matching entry decides: the piece belongs only if its middle is
                    // also inside the shape.
                    return site.House.Shape.Contains(Middle(piece).V());
                }
            }
            return false;
        }

        /// <summary>
        /// The centre of a piece's solid, enabled colliders, or its position
        /// when it has none.
        /// </summary>
        internal static Vector3 Middle(Piece piece)
        {
            // Triggers and disabled colliders are ignored. The bounds start from the first solid
            // collider, so the default empty bounds at the origin never enter the result.
            bool any = false;
            Bounds bounds = default;
            foreach (var collider in piece.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger || !collider.enabled)
                {
                    continue;
                }
                if (!any)
                {
                    bounds = collider.bounds;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
                any = true;
            }
            return any ? bounds.center : piece.transform.position;
        }

        // What SpotClear finds around the spot it tests.
        private static readonly Collider[] s_spot = new Collider[32];

        // Buffers for the room-wide overlaps; they grow when filled.
        private static Collider[] s_now = new Collider[256];
        /// <summary>
        /// Holds at most 16 hits per FloorUnder ray and never grows.
        /// </summary>
        private static readonly RaycastHit[] s_down = new RaycastHit[16];

        /// <summary>
        /// Kept separate from s_now so that ListedStanding and CountNow each keep their own grown
        /// size.
        /// </summary>
        private static Collider[] s_listed = new Collider[256];

        // Pieces standing by the spot StandsNow asks about.
        private static readonly List<Piece> s_near = new List<Piece>();
    }
}
