/*
 * Lists a site's doorways and finds the door leaf standing in each. A hut takes its doorway spots
 * from its record through HouseDoors.Spots, and finds each leaf by matching the spot against the
 * doorway middle of every known door. Any other site reads its doors straight from DoorClearance,
 * each counted as leading out. DoorOf and First each pick one doorway from these lists.
 */
namespace VikingColonies.Construction;

using System.Collections.Generic;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Core;
using VikingColonies.Jobs;

// The doorways of a site, and the door leaf standing in each.
internal static class HutDoors
{
    // How far across a door's doorway may lie from the point.
    private const float LeafReach = 0.2f;
    // How far up or down a door's doorway may lie from the point.
    private const float LeafHeight = 1f;

    // The door of a site: for a hut, the first doorway with a leaf in it; otherwise the first planned door piece found standing. Null when there is none.
    public static Door DoorOf(ConstructionModule site)
    {
        if (site == null) return null;
        if (site.IsHouse)
        {
            foreach (HutDoor d in Of(site))
                if (d.Leaf != null) return d.Leaf;
            return null;
        }
        foreach (PlannedPiece p in site.Plan)
        {
            GameObject prefab = p.IsValid ? PiecePlacer.Prefab(p.Prefab) : null;
            // Plan pieces that are invalid, or whose prefab has no Door component, are skipped.
            if (prefab == null || prefab.GetComponent<Door>() == null) continue;
            // The standing piece, not the blueprint.
            Piece found = PiecePlacer.FindStanding(p);
            if (found != null) return found.GetComponent<Door>();
        }
        return null;
    }

    // Every doorway of a site.
    internal static List<HutDoor> Of(ConstructionModule site)
    {
        var doors = new List<HutDoor>();
        if (site == null) return doors;
        if (!site.IsHouse)
        {
            // A site that is not a hut has its doorways read from its doors, each leading out.
            foreach (Door d in DoorClearance.DoorsOf(site))
                doors.Add(new HutDoor { At = d.transform.position, Forward = d.transform.forward, Leaf = d, IsDoor = true, LeadsOut = true });
            return doors;
        }
        foreach (HutDoorSpot s in HouseDoors.Spots(site.House))
        {
            // A negative Door marks a plain opening, which has no leaf and IsDoor false.
            Door leaf = s.Door >= 0 ? LeafAt(s.At) : null;
            doors.Add(new HutDoor { At = s.At.U(), Forward = s.Forward.U(), Leaf = leaf, IsDoor = s.Door >= 0, LeadsOut = s.LeadsOut });
        }
        return doors;
    }

    // The first doorway of a site. Null when it has none.
    internal static HutDoor? First(ConstructionModule site)
    {
        var doors = Of(site);
        return doors.Count > 0 ? doors[0] : null;
    }

    // The door whose doorway is at this point, among the known doors.
    private static Door LeafAt(Vec3 doorway)
    {
        foreach (Door door in WorldScan.Doors())
        {
            if (door == null) continue;
            Vec3 m = DoorUser.DoorwayOf(door).Middle;
            // A door matches when its doorway middle is within 1 up or down and 0.2 across the
            // ground of the point. The first match wins. Example: a middle 0.15 away across and
            // 0.5 higher matches; one 0.25 away across does not.
            if (Mathf.Abs(m.Y - doorway.Y) <= LeafHeight && Vec3.Distance(m.Flat, doorway.Flat) <= LeafReach) return door;
        }
        return null;
    }
}
