/*
 * Builds a list of colony areas once per Unity frame and answers position queries from it. Each
 * area holds one hall circle per colony id plus the circles of that colony's watchtowers. Current
 * rebuilds through Work whenever the frame count changes, so every call in one frame shares one
 * list, and building changes show up on the next frame. Hall circles come from the live town hall
 * where one is loaded, else from buildings' recorded colony spots until ColonyGrace reports the
 * hall lost. Positions pass through Ground before any area test, so height is ignored.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Buildings;

/// <summary>
/// Live colony geometry: each colony's hall circle plus its registered watchtowers, assembled from
/// live building registries. Pure lookups live in <see cref="ColonyArea"/>;
/// this static owns the live read and caches it for the current frame
/// so patches and overlays can all call it without thrash.
/// </summary>
internal static class ColonyAreas {
    private static int s_frame = -1;
    private static List<ColonyAreaInfo> s_current;

    public static List<ColonyAreaInfo> Current() {
        // The cached list itself is returned, so a caller that changes it changes what every other
        // caller sees for the rest of the frame.
        if (s_current != null && s_frame == Time.frameCount) return s_current;
        s_current = Work();
        s_frame = Time.frameCount;
        return s_current;
    }

    private static List<ColonyAreaInfo> Work() {
        var infos = new Dictionary<string, ColonyAreaInfo>();
        foreach (var hall in ColonyBuilding.All) {
            // Invalid buildings and buildings without a colony id add nothing.
            if (hall == null || !hall.IsValid) continue;
            var id = hall.ColonyId;
            if (id.Length == 0) continue;
            // Without a live hall, a building's recorded colony spot counts until the hall is lost.
            if (!hall.IsTownHall && (!hall.HasColonyPos || ColonyGrace.IsLost(hall.HallLostAt))) continue;
            var pos = hall.IsTownHall ? hall.transform.position : hall.ColonyPos;
            // The radius comes from HallRules at the hall's own level, or at the colony level that
            // the building recorded.
            var radius = HallRules.PerksAt(hall.IsTownHall ? hall.Level : hall.ColonyLevel).Radius;
            // The first building seen creates the entry. For example, recorded radii of 20 then 30
            // give 30, but once the hall has set HallLoaded, later recorded circles are ignored.
            if (!infos.TryGetValue(id, out var info))
                infos[id] = new ColonyAreaInfo { ColonyId = id, Hall = new AreaCircle(Ground(pos), radius) };
            // The live hall defines the circle; otherwise the largest recorded one wins.
            else if (hall.IsTownHall || (!info.HallLoaded && radius > info.Hall.Radius))
                info.Hall = new AreaCircle(Ground(pos), radius);
            // The flag is set after the circle check, so the hall's own circle always gets in
            // regardless of what came before.
            if (hall.IsTownHall) infos[id].HallLoaded = true;
        }
        foreach (var tower in WatchtowerModule.All) {
            // A null tower gives no circle, so its Building is never read. Towers whose colony has
            // no entry are dropped.
            var circle = tower != null ? tower.Circle : null;
            if (circle.HasValue && infos.TryGetValue(tower.Building.ColonyId, out var info))
                info.Towers.Add(circle.Value);
        }
        return infos.Values.ToList();
    }

    /// <summary>Colony covering <paramref name="at"/> as chosen by <see cref="ColonyArea"/>, or null in the wild.</summary>
    public static string ColonyAt(Vector3 at) => ColonyArea.ChooseColony(Ground(at), Current());

    /// <summary>Like the one-arg form, but first narrowed to colonies the caller may interact with.</summary>
    public static string ColonyAt(Vector3 at, System.Func<string, bool> allowed)
        => ColonyArea.ChooseColony(Ground(at), Current().Where(c => allowed == null || allowed(c.ColonyId)));

    /// <summary>Tower preview at the ground point, only where the local player may build.</summary>
    public static TowerPreview TowerAt(Vector3 at) {
        var colony = ColonyAt(at);
        var info = colony == null ? null : Current().FirstOrDefault(c => c.ColonyId == colony);
        // Both a covering colony and build permission, checked against SiteScanner's colony for
        // the point, are needed; otherwise the result is null.
        if (info == null || !ColonyPermissions.LocalMayBuildAt(SiteScanner.ColonyFor(at), at)) return null;
        return TowerPreview.Of(Ground(at), info, ColonyConfig.MaxReach.Value, CreativePlacing.Level);
    }

    public static List<AreaCircle> CirclesOf(string colonyId) {
        var circles = new List<AreaCircle>();
        // The hall circle comes first, then the towers; an unknown colony gives an empty list.
        var info = Current().FirstOrDefault(c => c.ColonyId == colonyId);
        if (info == null) return circles;
        circles.Add(info.Hall);
        circles.AddRange(info.Towers);
        return circles;
    }

    /// <summary>Where a hall sits: the live hall, else a building's recorded colony spot
    /// (the <see cref="ColonyGrace"/> hold), and never a lost hall's spot.</summary>
    public static Vector3? HallPosition(string colonyId) {
        if (string.IsNullOrEmpty(colonyId)) return null;
        var live = ColonyBuilding.FindTownHall(colonyId);
        if (live != null) return live.transform.position;
        // Takes the first matching building in registry order.
        var lost = ColonyBuilding.All.FirstOrDefault(b => b != null && b.IsValid && b.ColonyId == colonyId
                                                                   && b.HasColonyPos && !ColonyGrace.IsLost(b.HallLostAt));
        return lost == null ? null : lost.ColonyPos;
    }

    /// <summary>Building whose colony covers <paramref name="at"/>: the hall first,
    /// else the closest of that colony's buildings.</summary>
    public static ColonyBuilding BuildingAt(Vector3 at) {
        var colony = ColonyAt(at);
        if (colony == null) return null;
        // With no hall loaded, this picks the colony building nearest by XZ distance, or null if
        // the colony has none.
        return ColonyBuilding.FindTownHall(colony) ??
               ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == colony)
                   .OrderBy(b => Utils.DistanceXZ(b.transform.position, at)).FirstOrDefault();
    }

    /// <summary>
    /// Keeps x and z and drops y, so height never affects an area test.
    /// </summary>
    public static GroundPoint Ground(Vector3 v) => new GroundPoint(v.x, v.z);
}
