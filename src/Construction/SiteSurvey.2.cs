using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
  // What the world around a site holds, and how its ground has to be made to fit.
  internal static class SiteSurvey
  {
    public const float SiteMargin = 0.5f;

    // Stops just shy of the planted outline when looking for what reaches in.
    private const float KeepOffMargin = 0.5f;

    /// <summary>
    /// Reused on every call to save allocations; only one search may use it at a time.
    /// </summary>
    readonly static List<Piece> s_near = new();

    readonly static List<UnityEngine.Collider> s_unbreakable = new();
    readonly static List<UnityEngine.Collider> s_graves = new();
    readonly static List<string> s_graveNames = new();

    // Where every part of the plan reaches, and the footprint they form.
    public static List<VikingColonies.Core.Vec3> OutlinePoints(IReadOnlyList<PlannedPiece> plan)
    {
      var points = new List<VikingColonies.Core.Vec3>();
      foreach (var p in plan)
      {
        if (!p.IsValid) continue;
        var prefab = PiecePlacer.Prefab(p.Prefab);
        // A part whose prefab cannot be found still counts, as its own position.
        if (prefab == null) { points.Add(p.Position); continue; }
        var e = PieceShape.Of(prefab).Extents;
        var mid = CoreVectors.U(p.Position);
        var q = CoreVectors.U(p.Rotation);
        // Only the four horizontal corners at the box's mid height are kept; the footprint is
        // flat, so height does not matter.
        foreach (var x in new[] { e.min.x, e.max.x })
          foreach (var z in new[] { e.min.z, e.max.z })
            points.Add(CoreVectors.V(mid + q * new Vector3(x, e.center.y, z)));
      }
      return points;
    }

    public static Footprint SiteFootprint(IReadOnlyList<PlannedPiece> plan, Vector3 chest, Quaternion rotation) =>
      Footprint.Around(OutlinePoints(plan), CoreVectors.V(chest), CoreVectors.Q(rotation), SiteMargin);

    // The walls the room stands inside. No walls, no outline.
    public static Footprint RoomFootprint(IReadOnlyList<PlannedPiece> plan, Vector3 chest, Quaternion rotation)
    {
      var walls = new List<PlannedPiece>();
      foreach (var p in plan)
      {
        if (!p.IsValid) continue;
        var prefab = PiecePlacer.Prefab(p.Prefab);
        if (prefab == null) continue;
        var e = PieceShape.Of(prefab).Extents;
        var bottom = p.Position.Y + e.min.y;
        var top = p.Position.Y + e.max.y;
        if (RoomRules.IsRoomWall(p.Prefab, bottom - chest.y, top - chest.y)) walls.Add(p);
      }
      // Returns null, not an empty footprint, when no piece counts as a room wall; callers must
      // check for it.
      return walls.Count == 0 ? null : Footprint.Around(OutlinePoints(walls), CoreVectors.V(chest), CoreVectors.Q(rotation), SiteMargin);
    }

    // Where a door leaves the building, once the building stands there.
    public static List<Footprint> DoorLandings(IReadOnlyList<PlannedPiece> plan, Footprint site, Vector3 chest)
    {
      var landings = new List<Footprint>();
      foreach (var p in plan)
      {
        if (!p.IsValid) continue;
        var prefab = PiecePlacer.Prefab(p.Prefab);
        if (prefab == null || prefab.GetComponent<Door>() == null) continue;
        var normal = p.Rotation.Rotate(new Vec3(0f, 0f, 1f));
        var outward = (p.Position - CoreVectors.V(chest)).Flat;
        // Turns the door's normal so it points away from the chest, so the landing falls outside
        // the building whichever way the door was placed.
        if (Vec3.Dot(normal.Flat, outward) < 0f) normal = normal * -1f;
        landings.Add(DoorLanding.For(site, p.Position, normal));
      }
      return landings;
    }

    // How far the plan reaches down from the chest and up above it, at its
    // lowest and highest.
    public static void Span(IReadOnlyList<PlannedPiece> plan, float floor, out float reachBelow, out float topAbove)
    {
      // Starting both ends at the floor means an empty plan gives zero for both, and neither value
      // can be below zero.
      float lowest = floor, highest = floor;
      foreach (var p in plan)
      {
        if (!p.IsValid) continue;
        var prefab = PiecePlacer.Prefab(p.Prefab);
        if (prefab == null) { lowest = Mathf.Min(lowest, p.Position.Y); highest = Mathf.Max(highest, p.Position.Y); continue; }

        // Every corner of the piece's own box, turned and placed as the game
        // would.
        var e = PieceShape.Of(prefab).Extents;
        var mid = CoreVectors.U(p.Position);
        var q = CoreVectors.U(p.Rotation);
        // The bits of i pick min or max on each axis, so the eight values cover every corner of
        // the box.
        for (int i = 0; i < 8; i++)
        {
          var corner = new Vector3(
            (i & 1) == 0 ? e.min.x : e.max.x,
            (i & 2) == 0 ? e.min.y : e.max.y,
            (i & 4) == 0 ? e.min.z : e.max.z);
          var world = mid + q * corner;
          lowest = Mathf.Min(lowest, world.y);
          highest = Mathf.Max(highest, world.y);
        }
      }
      reachBelow = floor - lowest;
      topAbove = highest - floor;
    }

    public static float GroundAt(float x, float z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z));

    public static float Target(IReadOnlyList<PlannedPiece> plan, Vector3 chest)
    {
      Span(plan, chest.y, out var reachBelow, out _);
      return GroundRule.Target(chest.y, reachBelow, GroundAt(chest.x, chest.z));
    }

    // The ground level a site whose building already stands is graded to.
    public static float UpgradeTarget(IReadOnlyList<PlannedPiece> plan, Vector3 chest)
    {
      Span(plan, chest.y, out var reachBelow, out var topAbove);
      // The same ground height is passed twice, as both the natural and the grown ground level.
      var grown = GroundAt(chest.x, chest.z);
      return GroundRule.ForUpgrade(chest.y, reachBelow, grown, grown);
    }

    // Everything the ground under the plan needs doing, and what doing it costs.
    public static SiteFindings Look(IReadOnlyList<PlannedPiece> plan, Vector3 chest, Quaternion rotation, ConstructionModule self, GameObject ignore, System.Func<Piece, bool> matchesPlan, float stonePerCubicMetre, List<SiteThing> clear, List<Piece> blockers, bool upgrade = false, BuildingType type = null)
    {
      var findings = new SiteFindings();
      var footprint = SiteFootprint(plan, chest, rotation);

      var floor = chest.y;
      Span(plan, floor, out var reachBelow, out var topAbove);
      var natural = GroundAt(chest.x, chest.z);

      findings.Floor = floor;
      findings.ReachBelow = reachBelow;
      findings.Natural = natural;
      findings.AddRed(GroundRule.Judge(floor, reachBelow, natural, upgrade, out var target));
      findings.Target = target;

      // A plot over too steep a break to grade at all.
      GroundPlan.Range(footprint, GroundAt, out var lowest, out var highest);
      if (GroundRule.TooSteep(lowest, highest)) findings.AddRed(RedReason.TooSteep);

      SiteScanner.CheckPlace(findings, footprint, chest, self, type ?? (self != null ? self.Building?.Type : null));

      // The scan reaches one metre below both the lowest ground under the outline and the plan's
      // deepest point, so nothing buried under either is missed.
      var reach = Mathf.Min(lowest, floor - reachBelow) - 1f;
      // The top reaches one metre above the higher of the ground and the plan's top, taking at
      // least two metres of plan height, so a flat plan still sees what stands on it.
      var high = Mathf.Max(highest, floor + Mathf.Max(topAbove, 2f)) + 1f;
      SiteScanner.Scan(footprint, reach, high, self != null ? self.Building : null, ignore, matchesPlan, aboveLevel: true, clear, blockers, s_unbreakable, s_graves);

      // Graves and what cannot be broken, reaching in past the outline's edge.
      s_graveNames.Clear();
      // Shrinking the outline by KeepOffMargin means a grave or unbreakable thing that only grazes
      // the edge does not turn the site red.
      if (SiteScanner.ReachesIn(footprint.Grow(-KeepOffMargin), floor - reachBelow, high, s_graves, s_graveNames))
        findings.AddRed(RedReason.Grave);
      if (SiteScanner.ReachesIn(footprint.Grow(-KeepOffMargin), floor - reachBelow, high, s_unbreakable, findings.Unbreakable))
        findings.AddRed(RedReason.Unbreakable);

      SiteScanner.AddDoorLandings(DoorLandings(plan, footprint, chest), reach, high, self != null ? self.Building : null, matchesPlan, clear);

      // Rocks are left out here and counted per root below, so a rock made of several colliders is
      // counted once.
      foreach (var thing in clear.Where(t => t.Kind != ClearKind.Rock))
        findings.Add(thing.Kind, thing.Tier);

      // A shaped rock's collider is several blobs under one object, laid by the
      // same rule as every other rock on the site.
      foreach (var r in clear.Where(t => t.Kind == ClearKind.Rock).GroupBy(t => t.Root))
        findings.Add(ClearKind.Rock, r.Max(t => t.Tier));

      // A storehouse being replaced keeps the chests it holds: one the new level
      // leaves standing is no blocker, one it would be built into refuses the
      // upgrade.
      if (upgrade && self != null && self.Building != null && self.Building.Storehouse != null)
        KeepStoreChests(plan, self.Building.Storehouse, blockers);

      if (blockers.Count > 0) findings.AddRed(RedReason.OtherBuilding);
      // Null blockers are skipped, since a piece can be destroyed between the scan and this line.
      LastBlockersForTest = string.Join(", ", blockers.Where(b => b != null).Select(b => $"{Utils.GetPrefabName(b.gameObject)} at {b.transform.position}"));

      // Every dug drop and raised pillar the grade needs: once over the plan,
      // and once at every door.
      var grading = GroundPlan.Plan(footprint, target, GroundAt);
      foreach (var landing in DoorLandings(plan, footprint, chest))
        grading.AddRange(GroundPlan.Plan(landing, target, GroundAt));
      findings.Dig = grading.Any(o => o.Dig);
      findings.DeepDig = grading.Any(o => o.DeepDig);
      findings.Raise = grading.Any(o => o.Raise);
      findings.Stone = GroundPlan.Stone(grading, stonePerCubicMetre);

      return findings;
    }

    static void KeepStoreChests(IReadOnlyList<PlannedPiece> plan, StorehouseModule store, List<Piece> blockers)
    {
      // Chests that have been destroyed are dropped before the lookup is built.
      var chests = new HashSet<GameObject>(store.StandingInside.Where(c => c != null).Select(c => c.gameObject));
      if (chests.Count == 0) return;

      // placed and newPieces stay in the same order, so an index from InTheWayOf points to the
      // same part in both.
      var placed = plan.Where(p => p.IsValid && PiecePlacer.Prefab(p.Prefab) != null).ToList();
      var newPieces = placed.Select(PiecePlacer.PlannedBox).ToList();

      blockers.RemoveAll(b =>
      {
        if (b == null || !chests.Contains(b.gameObject)) return false;
        var box = PiecePlacer.BoxOf(b);
        // A chest the new level leaves standing is removed from the blockers.
        if (StorehouseRules.ChestStaysThroughUpgrade(box, newPieces, OnGround(box))) return true;

        var hers = StorehouseRules.InTheWayOf(box, newPieces);
        // A negative index means no new part overlaps the chest, so the cause is that it would be
        // left without support.
        var why = hers >= 0 ? $"the new level's {placed[hers].Prefab} goes there ({Describe(newPieces[hers])})" : "nothing of the new level holds it up";
        var line = $"a chest inside the storehouse ({Describe(box)}) is in its upgrade's way: {why}";
        // The same message is logged only once in a row, since this check repeats while the site
        // is looked at.
        if (line != s_lastChestWay) Log.Info(line);
        s_lastChestWay = line;
        return false;
      });
    }

    /// <summary>
    /// Starts empty so the first message is always logged.
    /// </summary>
    static string s_lastChestWay = "";

    static string Describe(PieceBox box) => $"{box.Min.X:0.00},{box.Min.Y:0.00},{box.Min.Z:0.00} to {box.Max.X:0.00},{box.Max.Y:0.00},{box.Max.Z:0.00}";

    /// <summary>
    /// Counts a box as on the ground when its bottom is no more than 0.3 above the ground at its
    /// centre.
    /// </summary>
    public static bool OnGround(PieceBox box) => box.Min.Y <= GroundAt((box.Min.X + box.Max.X) / 2, (box.Min.Z + box.Max.Z) / 2) + 0.3f;

    // Whether something else stands within reach of where this site would be built.
    public static bool NearOtherBuilding(ConstructionModule site, float x, float z, float radius) =>
      OtherBuildingNear(site, x, z, radius) != null;

    internal static string LastBlockersForTest = "";

    // What stands too close for the plan, if anything.
    public static Piece OtherBuildingNear(ConstructionModule site, float x, float z, float radius)
    {
      s_near.Clear();
      // The half-metre added to the radius catches pieces whose centre sits just outside the
      // radius.
      Piece.GetAllPiecesInRadius(new Vector3(x, GroundAt(x, z), z), radius + 0.5f, s_near);
      foreach (var b in s_near)
      {
        if (b == null) continue;
        // Wild growth and plants the player did not place are treated as growing things, not
        // buildings.
        bool growing = PiecePlacer.IsWildVegetation(b) ||
          (b.GetComponent<Plant>() != null && !b.IsPlacedByPlayer());
        if (SiteRules.KeepsGroundOff(b.gameObject == site.gameObject, PiecePlacer.SiteOf(b.gameObject), site.Building.Id, site.MatchesPlan(b), growing, PiecePlacer.IsLooseItem(b))) return b;
      }
      return null;
    }
  }
}
