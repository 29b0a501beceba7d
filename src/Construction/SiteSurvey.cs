/*
 * Surveys a planned building site through the game: it turns a building's planned pieces into
 * outlines, heights and door landings, and reads the ground from the zone system, a downward
 * raycast or the world generator. It then hands these readings to the shared rule classes. Look is
 * the main path: it measures the plan's span against the chest's height, judges the ground and
 * slope, and scans for things to clear and pieces that block. On an upgrade it sorts the player's
 * own pieces; it then sums the ground ops into dig, raise and stone findings. The hit buffer,
 * layer mask and several static lists are reused across calls, so calls must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Surveys where a building's pieces would go, and what has to happen before they go there.
    /// The arithmetic lives in Footprint, GroundPlan, GroundRule, DoorLanding and RedReason;
    /// here is only what needs the game: its lists, the probe, and the Piece behind each hit.
    /// </summary>
    internal static class SiteSurvey
    {
        /// <summary>
        /// Padding passed to Footprint.Around for both the whole-site footprint and the walls-only
        /// room footprint.
        /// </summary>
        public const float SiteMargin = 0.5f;
        /// <summary>
        /// Height from which the ground queries and the downward raycast start; the raycast runs
        /// 2000 down from here, so it covers heights from 1000 to -1000.
        /// </summary>
        private const float ProbeHeight = 1000f;
        /// <summary>
        /// Graves and unbreakable things are checked against the site grown by the negative of this
        /// value, which is an inner area of the site.
        /// </summary>
        private const float KeepOffMargin = 0.5f;
        /// <summary>
        /// Layer mask built on the first SolidAt call; zero means it has not been built yet.
        /// </summary>
        private static int s_solidMask;

        // Start a build high enough that the pieces below it have ground to stand on.
        public static float StartRaise(BuildingType type)
        {
            // PlacementOffset turns the depth that the plan reaches below the chest into the
            // starting lift.
            return PlacementOffset.StartFor(type.PrefabName, ReachBelow(type));
        }

        // How far the blueprint reaches below the chest.
        public static float ReachBelow(BuildingType type)
        {
            string specSource;
            // A null type, or no blueprint found for the type, gives no file, and so a depth of 0.
            BlueprintFile file = type != null ? BlueprintLibrary.For(type, out specSource) : null;
            List<PlannedPiece> plan;
            string problem;
            // The plan is laid out at the world origin with no turn, so its heights are relative
            // to the chest.
            if (file == null || !BlueprintPlan.TryPlace(file, type.PrefabName, CoreVectors.V(Vector3.zero),
                    Quat.Identity, out plan, out problem))
            {
                // A failed placement also counts as reaching nothing below the chest.
                return 0f;
            }

            float deep, high;
            // With a floor of 0, deep is minus the lowest turned corner: a plan whose lowest
            // corner sits at -1.5 gives 1.5.
            Span(plan, 0f, out deep, out high);
            return deep;
        }

        /// <summary>
        /// Collects four corners per piece at the box's mid height, turned and moved to the piece's
        /// place; Footprint.Around then encloses these points.
        /// </summary>
        public static List<Vec3> OutlinePoints(IReadOnlyList<PlannedPiece> plan)
        {
            List<Vec3> points = new List<Vec3>();
            foreach (PlannedPiece piece in plan)
            {
                // Invalid planned pieces add no points.
                if (!piece.IsValid)
                {
                    continue;
                }

                GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                if (prefab == null)
                {
                    // Without a prefab, the piece's own position is added as a single point, so
                    // the piece still widens the outline.
                    points.Add(piece.Position);
                    continue;
                }

                 Bounds bounds = PieceShape.Of(prefab).Extents;
                Vector3 origin = CoreVectors.U(piece.Position);
                Quaternion rotation = CoreVectors.U(piece.Rotation);
                foreach (float x in new float[] { bounds.min.x, bounds.max.x })
                {
                    foreach (float z in new float[] { bounds.min.z, bounds.max.z })
                    {
                        // Only x and z matter for an outline, so y takes the box centre; the
                        // rotation turns the offset before it is added, so a piece turned 90
                        // degrees swaps its width and depth.
                        points.Add(CoreVectors.V(origin + rotation * new Vector3(x, bounds.center.y, z)));
                    }
                }
            }
            return points;
        }

        public static Footprint SiteFootprint(IReadOnlyList<PlannedPiece> plan, Vector3 chest,
                                              Quaternion rotation)
        {
            // The whole plan's outline, padded by SiteMargin, placed around the chest and turned
            // to the building's rotation.
            return Footprint.Around(OutlinePoints(plan), CoreVectors.V(chest), CoreVectors.Q(rotation), SiteMargin);
        }

        // What counts as the building from above: its walls.
        public static Footprint RoomFootprint(IReadOnlyList<PlannedPiece> plan, Vector3 chest,
                                              Quaternion rotation)
        {
            List<PlannedPiece> walls = new List<PlannedPiece>();
            foreach (PlannedPiece piece in plan)
            {
                if (!piece.IsValid)
                {
                    continue;
                }

                GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                if (prefab == null)
                {
                    // A piece whose prefab is unknown has no height, so it cannot be judged as a
                    // wall.
                    continue;
                }

                Bounds bounds = PieceShape.Of(prefab).Extents;
                // Bottom and top come from the unturned box plus the piece's height, unlike Reach,
                // which turns all eight corners.
                float bottom = piece.Position.Y + bounds.min.y;
                float top = piece.Position.Y + bounds.max.y;
                // RoomRules receives heights relative to the chest: a box spanning 0 to 2 on a
                // piece at y 10, with the chest at y 10, is passed as 0 and 2.
                if (RoomRules.IsRoomWall(piece.Prefab, bottom - chest.y, top - chest.y))
                {
                    walls.Add(piece);
                }
            }

            // No walls gives null rather than an empty footprint, so callers must check for null.
            return walls.Count == 0 ? null : Footprint.Around(OutlinePoints(walls), CoreVectors.V(chest),
                CoreVectors.Q(rotation), SiteMargin);
        }

        public static void Span(IReadOnlyList<PlannedPiece> plan, float floor,
            out float reachBelow, out float topAbove)
        {
            // The range starts at floor, so reachBelow and topAbove are never negative.
            float low = floor;
            float high = floor;
            foreach (PlannedPiece piece in plan)
            {
                if (!piece.IsValid)
                {
                    continue;
                }

                float bottom, top;
                // Pieces with unknown prefabs still count, at their own position's height.
                Reach(piece, out bottom, out top);
                low = Mathf.Min(low, bottom);
                high = Mathf.Max(high, top);
            }
            // Example: floor 10, lowest bottom 8.5 and highest top 14 give reachBelow 1.5 and
            // topAbove 4; a plan lying wholly above the floor gives reachBelow 0.
            reachBelow = floor - low;
            topAbove = high - floor;
        }

        // The lowest point of each piece whose prefab is known, by its index.
        public static Dictionary<int, float> Bottoms(IReadOnlyList<PlannedPiece> plan)
        {
            // Keyed by the piece's Index, not by its place in the list; pieces without a prefab
            // are left out, and when an Index repeats, the last piece's bottom is kept.
            Dictionary<int, float> bottoms = new Dictionary<int, float>();
            foreach (PlannedPiece piece in plan)
            {
                float bottom, top;
                if (piece.IsValid && Reach(piece, out bottom, out top))
                {
                    bottoms[piece.Index] = bottom;
                }
            }
            return bottoms;
        }

        // The lowest and highest corner of the piece's turned box; the piece's own height when its prefab is unknown.
        private static bool Reach(PlannedPiece piece, out float low, out float high)
        {
            // These fallback values stand when the prefab is unknown and false is returned.
            low = high = piece.Position.Y;
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            if (prefab == null)
            {
                return false;
            }

            Bounds bounds = PieceShape.Of(prefab).Extents;
            Vector3 origin = CoreVectors.U(piece.Position);
            Quaternion rotation = CoreVectors.U(piece.Rotation);
            // Both start beyond any real height, so the first corner sets both of them.
            low = float.MaxValue;
            high = float.MinValue;
            // Bits 0, 1 and 2 of corner pick min or max on x, y and z, covering all eight corners;
            // corner 5 (binary 101) is max x, min y, max z.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 offset = new Vector3(
                    (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                // Only the turned corner's height is kept, so a tilted piece can reach lower and
                // higher than its upright box would.
                float y = (origin + rotation * offset).y;
                low = Mathf.Min(low, y);
                high = Mathf.Max(high, y);
            }
            return true;
        }

        // Where each door opens, as footprints, facing away from the chest.
        public static List<Footprint> DoorLandings(IReadOnlyList<PlannedPiece> plan, Footprint site, Vector3 chest)
        {
            List<Footprint> landings = new List<Footprint>();
            foreach (PlannedPiece piece in plan)
            {
                if (!piece.IsValid)
                {
                    continue;
                }

                GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                // Only pieces whose prefab has a Door component get a landing.
                if (prefab == null || prefab.GetComponent<Door>() == null)
                {
                    continue;
                }

                // The door's local forward axis, turned by the piece's rotation.
                Vec3 normal = piece.Rotation.Rotate(new Vec3(0f, 0f, 1f));
                // Flat drops the height, so only the horizontal direction from the chest to the
                // door counts; a forward axis that points back toward the chest is flipped, and a
                // dot product of exactly zero keeps the axis as it is.
                Vec3 outward = Vec3.Dot(normal.Flat, (piece.Position - CoreVectors.V(chest)).Flat) >= 0f ? normal : normal * -1f;
                // DoorLanding builds the footprint from the site, the door's position and the
                // outward direction.
                landings.Add(DoorLanding.For(site, piece.Position, outward));
            }
            return landings;
        }

        // The game's ground where it has one; elsewhere what a probe from above hits, or the world's generated height.
        public static float GroundAt(float x, float z)
        {
            float height;
            // The zone system's reading wins whenever it gives one.
            if (ZoneSystem.instance.GetGroundHeight(new Vector3(x, ProbeHeight, z), out height))
            {
                return height;
            }

            float solidTop;
            bool solid = SolidAt(x, z, out solidTop);
            // The generator's height is read only when the raycast found nothing and a generator
            // exists; otherwise 0 is passed.
            float generated = !solid && WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;
            // GroundRule.Reading chooses among the readings, and is told here that there is no
            // game ground.
            return GroundRule.Reading(false, 0f, solid, solidTop, generated);
        }

        // The ground the game can shape, or NaN where it has none.
        public static float ShapeableGroundAt(float x, float z)
        {
            // NaN marks places where GroundPlan.Plan is given no ground to shape; unlike GroundAt,
            // there is no raycast or generator fallback.
            float height;
            if (!ZoneSystem.instance.GetGroundHeight(new Vector3(x, ProbeHeight, z), out height))
            {
                return float.NaN;
            }
            return height;
        }

        public static bool GroundLoaded(float x, float z)
        {
            Vector3 point = new Vector3(x, 0f, z);
            // True only when the zone system exists, the zone at x,z is loaded and a heightmap
            // covers the point; the point's y plays no part.
            return ZoneSystem.instance != null
                && ZoneSystem.instance.IsZoneLoaded(point)
                && Heightmap.FindHeightmap(point) != null;
        }

        public static bool HasGameGround(float x, float z)
        {
            float height;
            // The same probe as the first step of GroundAt, reporting only whether it gave a
            // height.
            return ZoneSystem.instance.GetGroundHeight(new Vector3(x, ProbeHeight, z), out height);
        }

        // The highest hit drawn as ground; failing that, the highest hit that is not a world thing.
        private static bool SolidAt(float x, float z, out float top)
        {
            if (s_solidMask == 0)
            {
                // Built once, over the default, static-solid and terrain layers; the loop below
                // sorts the hits.
                s_solidMask = LayerMask.GetMask("Default", "static_solid", "terrain");
            }

            // Hits go into the shared 32-entry buffer, so at most 32 colliders along the ray are
            // seen, and triggers are ignored; the hits come in no set order, so the loop searches
            // for the highest.
            int count = Physics.RaycastNonAlloc(new Vector3(x, ProbeHeight, z), Vector3.down, s_solidHits, 2000f,
                s_solidMask, QueryTriggerInteraction.Ignore);
            bool groundHit = false;
            bool otherHit = false;
            float groundTop = float.MinValue;
            float otherTop = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = s_solidHits[i];
                if (hit.collider == null)
                {
                    continue;
                }

                // A hit drawn as ground always wins over other hits, even when it is lower than
                // them.
                if (SiteScanner.DrawnAsGround(hit.collider))
                {
                    if (hit.point.y > groundTop)
                    {
                        groundTop = hit.point.y;
                    }
                    groundHit = true;
                }
                else if (hit.point.y > otherTop && !IsWorldThing(hit.collider))
                {
                    // A hit that is not ground is skipped when it belongs to a tree, rock, piece,
                    // character or similar thing, so a tree standing over a static solid reads the
                    // solid.
                    otherTop = hit.point.y;
                    otherHit = true;
                }
            }

            // Ground comes first, then other solids; with no hit at all, top is 0 and the result
            // is false.
            top = groundHit ? groundTop : otherHit ? otherTop : 0f;
            return groundHit | otherHit;
        }

        // Trees, logs, rocks, destructibles, pieces and characters are not ground.
        private static bool IsWorldThing(Collider collider)
        {
            // A collider with no networked parent object counts as solid, not as a world thing.
            ZNetView view = collider.GetComponentInParent<ZNetView>();
            if (view == null)
            {
                return false;
            }

            GameObject thing = view.gameObject;
            return thing.GetComponent<TreeBase>() != null
                || thing.GetComponent<TreeLog>() != null
                || thing.GetComponent<MineRock>() != null
                || thing.GetComponent<MineRock5>() != null
                || thing.GetComponent<Destructible>() != null
                || thing.GetComponent<Piece>() != null
                || thing.GetComponent<Character>() != null;
        }

        public static float Target(IReadOnlyList<PlannedPiece> plan, Vector3 chest)
        {
            float reachBelow, topAbove;
            Span(plan, chest.y, out reachBelow, out topAbove);
            // The ground level GroundRule aims for, from the chest's height, how far the plan
            // reaches below it, and the ground under the chest.
            return GroundRule.Target(chest.y, reachBelow, GroundAt(chest.x, chest.z));
        }

        public static float UpgradeTarget(IReadOnlyList<PlannedPiece> plan, Vector3 chest)
        {
            float reachBelow, topAbove;
            Span(plan, chest.y, out reachBelow, out topAbove);
            float natural = GroundAt(chest.x, chest.z);
            // The natural ground under the chest is passed as both of the readings that
            // GroundRule.ForUpgrade takes.
            return GroundRule.ForUpgrade(chest.y, reachBelow, natural, natural);
        }

        // What stands in the way of building here, what has to be cleared, and how the ground has to change.
        public static SiteFindings Look(IReadOnlyList<PlannedPiece> plan, Vector3 chest, Quaternion rotation,
            ConstructionModule self, GameObject ignore, Func<Piece, bool> matchesPlan, float stonePerCubicMetre,
            List<SiteThing> clear, List<Piece> blockers, bool upgrade = false, BuildingType type = null,
            List<Piece> putBacks = null)
        {
            SiteFindings findings = new SiteFindings();
            // The padded site outline, used for the slope check, the scan, the grave checks and
            // the ground ops.
            Footprint site = SiteFootprint(plan, chest, rotation);
            float floor = chest.y;
            float reachBelow, topAbove;
            Span(plan, floor, out reachBelow, out topAbove);
            float natural = GroundAt(chest.x, chest.z);
            findings.Floor = floor;
            findings.ReachBelow = reachBelow;
            findings.Natural = natural;
            float target;
            // Judge sets the target and returns a reason, which AddRed receives as it is; the
            // upgrade flag passes straight through.
            findings.AddRed(GroundRule.Judge(floor, reachBelow, natural, upgrade, out target));
            findings.Target = target;

            float lowGround, highGround;
            // The lowest and highest GroundAt readings across the site drive both the slope check
            // and the scan's height band.
            GroundPlan.Range(site, GroundAt, out lowGround, out highGround);
            if (GroundRule.TooSteep(lowGround, highGround))
            {
                findings.AddRed(RedReason.TooSteep);
            }

            // The type falls back to the module's building's type when none is given, and either
            // may be null.
            SiteScanner.CheckPlace(findings, site, chest, self,
                type ?? (self != null ? self.Building?.Type : null), upgrade);

            // The band runs from 1 below the lower of the ground and the plan's bottom, up to 1
            // above the higher of the ground and the plan's top, with the top taken as at least 2
            // above the floor. Example: floor 10, reachBelow 1, topAbove 0.5 and ground from 9 to
            // 11.5 give a bottom of 8 and a top of 13.
            float bottom = Mathf.Min(lowGround, floor - reachBelow) - 1f;
            float top = Mathf.Max(highGround, floor + Mathf.Max(topAbove, 2f)) + 1f;
            // The scan fills clear and blockers, and is passed the shared unbreakable and grave
            // collider lists, which the next two checks read.
            SiteScanner.Scan(site, bottom, top, self != null ? self.Building : null, ignore, matchesPlan, true,
                clear, blockers, s_unbreakable, s_graves, null);

            // Cleared first, so that one survey's grave names do not carry over into the next.
            s_graveNames.Clear();
            // Graves and unbreakable things count from the plan's bottom up, within the inner area
            // only.
            if (SiteScanner.ReachesIn(site.Grow(-KeepOffMargin), floor - reachBelow, top, s_graves, s_graveNames))
            {
                findings.AddRed(RedReason.Grave);
            }
            // The unbreakable things found are named into findings.Unbreakable.
            if (SiteScanner.ReachesIn(site.Grow(-KeepOffMargin), floor - reachBelow, top, s_unbreakable,
                    findings.Unbreakable))
            {
                findings.AddRed(RedReason.Unbreakable);
            }

            // Door landings are scanned as well, adding to clear; blockers are not passed to this
            // call.
            SiteScanner.AddDoorLandings(DoorLandings(plan, site, chest), bottom, top,
                self != null ? self.Building : null, matchesPlan, clear);

            // Every thing to clear except rocks counts once.
            foreach (SiteThing thing in clear.Where(t => t.Kind != ClearKind.Rock))
            {
                findings.Add(thing.Kind, thing.Tier);
            }
            // Rocks count once per root object, at the highest tier among its entries, so a rock
            // with many entries is one job.
            foreach (IGrouping<GameObject, SiteThing> rock in clear.Where(t => t.Kind == ClearKind.Rock)
                         .GroupBy(t => t.Root))
            {
                findings.Add(ClearKind.Rock, rock.Max(t => t.Tier));
            }

            // Own pieces are only handled when upgrading an existing building.
            bool ownUpgrade = upgrade && self != null && self.Building != null;
            if (ownUpgrade)
            {
                // This runs before the house test is built below, because it can add blockers.
                AddOwnPiecesOnOldParts(self, chest, rotation, bottom, top, ignore, matchesPlan, blockers);
            }

            // house stays null when there are no blockers; KeepOwnPieces only calls it once per
            // blocker, so a null house is never called.
            Func<Piece, bool> house = null;
            if (blockers.Count > 0)
            {
                Dictionary<string, List<HousePiece>> lookup = HouseGather.HouseLookup();
                List<Footprint> outlines = HouseGather.HouseOutlines();
                house = piece => HouseGather.OfAHouse(piece, lookup, outlines);
            }

            if (ownUpgrade)
            {
                // Takes the player's own non-house pieces out of blockers, so the reason chosen
                // below sees only the blockers that remain.
                KeepOwnPieces(self, plan, chest, rotation, clear, blockers, findings, putBacks, house);
            }

            if (blockers.Count > 0)
            {
                // BlockedByHouse wins when any remaining blocker belongs to a house.
                findings.AddRed(house != null && blockers.Any(house) ? RedReason.BlockedByHouse : RedReason.Blocked);
            }

            // Null blockers are skipped in this summary.
            LastBlockersForTest = string.Join(", ", blockers
                .Where(b => b != null)
                .Select(b => string.Format("{0} at {1}", Utils.GetPrefabName(b.gameObject), b.transform.position)));

            // Ground ops aim for the judged target using ShapeableGroundAt, so places with no
            // shapeable ground reach GroundPlan as NaN.
            List<GroundOp> ops = GroundPlan.Plan(site, findings.Target, ShapeableGroundAt, null, null);
            // Door landings are computed again here and planned to the same target as the site.
            foreach (Footprint landing in DoorLandings(plan, site, chest))
            {
                ops.AddRange(GroundPlan.Plan(landing, findings.Target, ShapeableGroundAt, null, null));
            }

            // Each flag is true if any op needs it.
            findings.Dig = ops.Any(o => o.Dig);
            findings.DeepDig = ops.Any(o => o.DeepDig);
            findings.Raise = ops.Any(o => o.Raise);
            findings.Stone = GroundPlan.Stone(ops, stonePerCubicMetre);
            return findings;
        }

        // The player's own pieces standing where the old level's parts are.
        private static void AddOwnPiecesOnOldParts(ConstructionModule self, Vector3 chest, Quaternion rotation,
            float bottom, float top, GameObject ignore, Func<Piece, bool> matchesPlan, List<Piece> blockers)
        {
            // During an upgrade, the module's current plan is the old level.
            IReadOnlyList<PlannedPiece> oldPlan = self.Plan;
            if (oldPlan == null || oldPlan.Count == 0)
            {
                return;
            }

            List<SiteThing> things = new List<SiteThing>();
            List<Piece> found = new List<Piece>();
            // Scans the old level's outline within the same height band; the false flag and the
            // null lists differ from the main scan, and only the pieces found are used.
            SiteScanner.Scan(SiteFootprint(oldPlan, chest, rotation), bottom, top, self.Building, ignore,
                matchesPlan, false, things, found, null, null, null);
            foreach (Piece piece in found)
            {
                // Only the player's own pieces are added, and each only once.
                if (PiecePlacer.IsPlayersOwn(piece) && !blockers.Contains(piece))
                {
                    blockers.Add(piece);
                }
            }
        }

        // Decides for each of the player's own pieces in an upgrade's way whether it blocks, waits,
        // or is taken down and put back after.
        private static void KeepOwnPieces(ConstructionModule self, IReadOnlyList<PlannedPiece> plan, Vector3 chest,
            Quaternion turn, List<SiteThing> clear, List<Piece> blockers, SiteFindings findings,
            List<Piece> putBacks, Func<Piece, bool> house)
        {
            // Own pieces are the player's own blockers that are not part of a house; Distinct
            // drops repeats.
            List<Piece> own = blockers.Where(b => PiecePlacer.IsPlayersOwn(b) && !house(b)).Distinct().ToList();
            if (own.Count == 0)
            {
                // Resetting the last report lets the same report be logged again later.
                s_lastOwnPieces = "";
                return;
            }

            // From here on, these pieces are judged by their fate instead of blocking outright.
            blockers.RemoveAll(b => own.Contains(b));

            IReadOnlyList<PlannedPiece> oldPlan = self.Plan;
            // Build and Kept index into the new plan, and TakeAway into the old plan.
            DesignDiff diff = DesignDiff.Compare(oldPlan, plan);
            List<PlannedPiece> toBuild = diff.Build.Select(i => plan[i]).Where(p => p.IsValid).ToList();
            List<PlannedPiece> kept = diff.Kept.Select(i => plan[i]).Where(p => p.IsValid).ToList();

            List<PieceBox> going = new List<PieceBox>();
            List<string> goingNames = new List<string>();
            // going gathers the boxes of everything that comes down, old parts taken away and
            // leftover pieces to clear, and goingNames keeps the same order so that a verdict's
            // Which can name them.
            foreach (PlannedPiece old in diff.TakeAway.Select(i => oldPlan[i]).Where(p => p.IsValid))
            {
                going.Add(PiecePlacer.BoxIn(old, chest, turn));
                goingNames.Add(old.Prefab);
            }
            foreach (SiteThing leftover in clear.Where(t => t.Kind == ClearKind.Leftover && t.Piece != null))
            {
                going.Add(PiecePlacer.BoxIn(leftover.Piece, chest, turn));
                goingNames.Add(Utils.GetPrefabName(leftover.Piece.gameObject));
            }

            // All boxes are in the chest's frame, so the ground test turns each box centre back
            // into the world.
            Func<PieceBox, bool> onGround = box => OnGroundIn(box, chest, turn);
            List<PieceBox> keptBoxes = kept.Select(p => PiecePlacer.BoxIn(p, chest, turn)).ToList();
            // Indices into keptBoxes of the kept parts that must come down for a while.
            HashSet<int> downForAWhile = new HashSet<int>(OwnPieceRules.KeptForAWhile(keptBoxes, going, onGround));

            List<PieceBox> standing = new List<PieceBox>();
            List<PieceBox> lifted = new List<PieceBox>();
            // Splits the kept parts into standing and lifted; each lifted part also gets a name
            // appended to goingNames.
            for (int i = 0; i < keptBoxes.Count; i++)
            {
                if (downForAWhile.Contains(i))
                {
                    lifted.Add(keptBoxes[i]);
                    goingNames.Add(kept[i].Prefab + " (kept, taken down for a while)");
                }
                else
                {
                    standing.Add(keptBoxes[i]);
                }
            }

            // The chest's own piece always counts as standing.
            Piece chestPiece = self.GetComponent<Piece>();
            if (chestPiece != null)
            {
                standing.Add(PiecePlacer.BoxIn(chestPiece, chest, turn));
            }

            List<OwnPiece> ownPieces = new List<OwnPiece>();
            List<OwnPieceWhy> whys = new List<OwnPieceWhy>();
            foreach (Piece piece in own)
            {
                PieceBox box = PiecePlacer.BoxIn(piece, chest, turn);
                OwnPieceWhy why;
                // HoldsThings also reports why, which is used to explain a wait.
                bool holds = PiecePlacer.HoldsThings(piece, out why);
                // Each own piece is described by its box, whether it rests on the ground, whether
                // it holds things, and whether it is the player's bed.
                ownPieces.Add(new OwnPiece(box, onGround(box), holds, PiecePlacer.IsPlayersBed(piece)));
                whys.Add(why);
            }

            // Fates returns one verdict per own piece in the same order, so index i matches own[i]
            // and whys[i].
            List<OwnPieceVerdict> verdicts = OwnPieceRules.Fates(ownPieces,
                toBuild.Select(p => PiecePlacer.BoxIn(p, chest, turn)).ToList(), standing, lifted, going);

            // Only the first waiting verdict is reported; a negative index means no piece waits.
            int first = OwnPieceRules.FirstWait(verdicts);
            if (first >= 0)
            {
                OwnPieceVerdict verdict = verdicts[first];
                findings.AddRed(RedReason.OwnPiece);
                findings.OwnPiece = own[first].m_name;
                findings.OwnPieceWhy = OwnPieceRules.WhyOf(verdict, whys[first]);
                // For InTheWay, Which indexes toBuild, and the new piece is named by its display
                // name.
                findings.OwnPieceNewPiece = verdict.Fate == OwnPieceFate.InTheWay
                    ? PieceName(toBuild[verdict.Which].Prefab) : "";
            }
            findings.PutBacks = OwnPieceRules.PutBackCount(verdicts);

            List<string> lines = new List<string>();
            for (int i = 0; i < own.Count; i++)
            {
                OwnPieceVerdict verdict = verdicts[i];
                if (verdict.Fate == OwnPieceFate.PutBack)
                {
                    // putBacks may be null when the caller does not want the pieces.
                    putBacks?.Add(own[i]);
                }
                if (verdict.Fate == OwnPieceFate.Stays)
                {
                    continue;
                }

                string what = string.Format("{0} {1} at {2}", PiecePlacer.Whose(own[i].GetCreator()),
                    Utils.GetPrefabName(own[i].gameObject), own[i].transform.position);
                if (verdict.Fate == OwnPieceFate.InTheWay)
                {
                    lines.Add(what + " is in the upgrade's way: the new level's " + toBuild[verdict.Which].Prefab
                        + " goes there");
                }
                else if (verdict.Fate == OwnPieceFate.PutBack)
                {
                    // For PutBack, a non-negative Which indexes goingNames; a negative one means
                    // the piece touches another of the player's pieces.
                    lines.Add(what + " is taken down and put back after ("
                        + (verdict.Which >= 0
                            ? "it touches the old " + goingNames[verdict.Which]
                            : "it touches another of their pieces")
                        + ")");
                }
                else
                {
                    // Any fate other than Stays, InTheWay or PutBack is reported with its Wait
                    // text.
                    lines.Add(string.Format("{0} makes the upgrade wait ({1})", what, verdict.Wait));
                }
            }

            string said = string.Join("; ", lines);
            // Logs only when the report has changed since the last call, so repeated surveys of
            // the same site do not repeat it; an empty report is not logged, but it still replaces
            // the last one.
            if (said.Length > 0 && said != s_lastOwnPieces)
            {
                Log.Info(self.Building.TypeId + " " + self.Building.Id + ": the player's pieces through its upgrade: "
                    + said);
            }
            s_lastOwnPieces = said;
        }

        // The piece's display name, or the prefab's name when it has none.
        private static string PieceName(string prefabName)
        {
            GameObject prefab = PiecePlacer.Prefab(prefabName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || string.IsNullOrEmpty(piece.m_name))
            {
                return prefabName;
            }
            return piece.m_name;
        }

        /// <summary>
        /// The shared raycast buffer for SolidAt, which caps each probe at 32 hits.
        /// </summary>
        private static readonly RaycastHit[] s_solidHits = new RaycastHit[32];

        // What the last survey named as blockers. A test seam only.
        internal static string LastBlockersForTest = "";

        public static bool OnGroundIn(PieceBox box, Vector3 origin, Quaternion turn)
        {
            // The box is in the frame given by origin and turn, and its x,z centre is turned into
            // the world. Its bottom counts as on the ground when within 0.3 above it: origin y 10,
            // box Min.Y -0.2 and ground 9.6 give 9.8 <= 9.9, so true.
            Vector3 mid = origin + turn * new Vector3((box.Min.X + box.Max.X) / 2f, 0f,
                (box.Min.Z + box.Max.Z) / 2f);
            // Against the ground's own top, so the answer holds wherever the ground has
            // been raised.
            return origin.y + box.Min.Y <= GroundAt(mid.x, mid.z) + 0.3f;
        }

        public static bool OnGround(PieceBox box)
        {
            // The same test for a box already in world coordinates, sampling the ground at its x,z
            // centre.
            return box.Min.Y <= GroundAt((box.Min.X + box.Max.X) / 2f, (box.Min.Z + box.Max.Z) / 2f) + 0.3f;
        }

        /// <summary>
        /// Whether a piece that keeps the ground off stands near the spot. What counts is
        /// SiteRules.KeepsGroundOff's.
        /// </summary>
        public static bool NearOtherBuilding(ConstructionModule site, float x, float z, float radius)
        {
            return OtherBuildingNear(site, x, z, radius) != null;
        }

        // A list kept between calls.
        private static readonly List<Piece> s_near = new List<Piece>();

        /// <summary>
        /// Colliders that the main scan reports as unbreakable or as graves, read by ReachesIn
        /// straight after the scan.
        /// </summary>
        private static readonly List<Collider> s_unbreakable = new List<Collider>();
        private static readonly List<Collider> s_graves = new List<Collider>();

        private static readonly List<string> s_graveNames = new List<string>();
        /// <summary>
        /// The last own-pieces report, kept so that only changes are logged.
        /// </summary>
        private static string s_lastOwnPieces = "";

        /// <summary>
        /// Returns the first nearby piece that SiteRules says keeps the ground off, or null when
        /// there is none.
        /// </summary>
        public static Piece OtherBuildingNear(ConstructionModule site, float x, float z, float radius)
        {
            s_near.Clear();
            // The search centre sits on the ground at x,z, and the radius gets 0.5 more.
            Piece.GetAllPiecesInRadius(new Vector3(x, GroundAt(x, z), z), radius + 0.5f, s_near);
            foreach (Piece p in s_near)
            {
                if (p == null)
                {
                    continue;
                }
                // A planted bed is the player's; a plant no player placed counts as wild.
                bool wild = PiecePlacer.IsWildVegetation(p)
                    || (p.GetComponent<Plant>() != null && !p.IsPlacedByPlayer());
                // Passes whether the piece is the site's own object, which site it belongs to, the
                // site's building id, whether it matches the site's plan, whether it is wild, and
                // whether it is a loose item.
                if (SiteRules.KeepsGroundOff(p.gameObject == site.gameObject,
                            PiecePlacer.SiteOf(p.gameObject), site.Building.Id,
                            site.MatchesPlan(p), wild, PiecePlacer.IsLooseItem(p)))
                {
                    return p;
                }
            }
            return null;
        }
    }
}
