/*
 * Finds where a guard stands outside his hut by walking candidate ground points from
 * GuardRounds.SpotCandidates (built from the hut's room footprint, the colony ground and the
 * outward direction) and returning the first that passes every check. The checks are, in order:
 * loaded zone, dry ground, floor within Band of the hut, no roof overhead, inside the guard's own
 * colony, away from doors, fires and other people, room for a body, and a path there. When nothing
 * passes it returns null and sets why, while noWayYet reports that some spot failed on the path
 * test alone. Both layer masks are looked up on first use and cached in static fields shared by
 * every call.
 */
namespace VikingColonies.Jobs;

using System.Collections.Generic;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;

/// <summary>
/// Where a guard on his rounds stands outside his hut: open ground in his own colony,
/// near the hut's height, not under a roof, clear of doorways, fires and other people,
/// and with a way there.
/// </summary>
internal static class RoundSpot
{
    // The roof test looks for pieces only; the standing test for anything solid.
    private static int s_roofMask;
    private static int s_standMask;
    private const float Band = 2f;       // how far above the hut's ground a spot may sit
    private const float DoorClear = 2f;  // how close to a doorway a spot may stand
    private const float OthersClear = 1f; // how close another colonist or a player may already stand

    /// <summary>
    /// Candidate order from SpotCandidates decides which spot wins. Both out values are reset
    /// before any check, so a found spot comes back with an empty why.
    /// </summary>
    internal static Vector3? Find(Citizen guard, CitizenAI ai, ColonyBuilding hut, Vector3 outward,
        List<FireRing> fires, out string why, out bool noWayYet)
    {
        why = "";
        noWayYet = false;
        // A hut listed in GuardJob.BlockedForTest gets no spot at all, before any world query is
        // made.
        if (GuardJob.BlockedForTest.Contains(hut.Id))
        {
            why = "its spots are blocked (a test)";
            return null;
        }
        Vector3 center = hut.transform.position;
        ZoneSystem zones = ZoneSystem.instance;
        // Without the hut's own zone loaded the height queries can't be used, so the search gives
        // up before trying any candidate.
        if (zones == null || !zones.IsZoneLoaded(center))
        {
            why = "its ground isn't loaded";
            return null;
        }
        // Zero means not yet looked up; after the first call both masks are reused by every later
        // call.
        if (s_roofMask == 0)
        {
            s_roofMask = LayerMask.GetMask("piece", "piece_nonsolid");
        }
        if (s_standMask == 0)
        {
            s_standMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "vehicle");
        }
        // A hut without a ConstructionModule passes a null footprint to SpotCandidates.
        Footprint footprint = hut.GetComponent<Construction.ConstructionModule>()?.RoomFootprint;
        string colonyId = guard.ColonyId;
        Vector3 here = guard.transform.position;
        foreach (GroundPoint spot in GuardRounds.SpotCandidates(footprint, ColonyAreas.Ground(center), outward.x, outward.z))
        {
            // The candidate starts at the hut's height; y is replaced with the measured floor once
            // that is known.
            Vector3 point = new(spot.X, center.y, spot.Z);
            if (!zones.IsZoneLoaded(point))
            {
                continue;
            }
            float ground = zones.GetGroundHeight(point);
            float solid = zones.GetSolidHeight(point);
            if (ground < zones.m_waterLevel)
            {
                continue; // out in the water
            }
            // Solid surface at most 0.3 above the terrain counts as terrain; higher, he stands on
            // what is built there. Example: hut at 10.0, ground 10.0, solid 10.2 gives floor 10.0
            // and passes; solid 12.5 gives 12.5, more than Band away, and the spot is skipped.
            float floor = solid - ground <= 0.3f ? ground : solid;
            if (Mathf.Abs(floor - center.y) > Band)
            {
                continue; // a cliff edge, or the roof of a building
            }
            point.y = floor;
            // Casts 20 units up from half a unit above the floor against pieces only, so terrain
            // or trees overhead don't count as a roof.
            if (Physics.Raycast(point + Vector3.up * 0.5f, Vector3.up, 20f, s_roofMask))
            {
                continue; // under a roof
            }
            if (ColonyAreas.ColonyAt(point) != colonyId)
            {
                continue; // outside every claim, or in another colony's own
            }
            if (FreeTimeRoutine.NearDoor(point, DoorClear))
            {
                continue;
            }
            if (!RescueSpot.ClearOfFires(point.x, point.z, fires))
            {
                continue;
            }
            if (Others(point, guard))
            {
                continue; // someone is already standing there
            }
            // The body stands above this spot, so it must fit there.
            if (Physics.CheckCapsule(point + Vector3.up * 0.5f, point + Vector3.up * 1.6f, 0.4f, s_standMask, QueryTriggerInteraction.Ignore))
            {
                continue; // a piece built into the ground, the stair beside a door
            }
            // If no path runs there, the spot isn't taken.
            if (ai != null)
            {
                if (!ai.WayReaches(here, point))
                {
                    // Set when a spot passed every other check; the search moves on to the next
                    // candidate either way.
                    noWayYet = true;
                    continue;
                }
            }
            return point;
        }
        why = "no open spot outside it with a way there";
        return null;
    }

    /// <summary>
    /// Distance is measured on the flat plane only, so anyone within OthersClear blocks the spot
    /// even on a floor above or below it. The guard himself never counts.
    /// </summary>
    private static bool Others(Vector3 spot, Citizen guard)
    {
        foreach (Citizen colonist in Citizen.All)
        {
            if (colonist != null && colonist != guard && Utils.DistanceXZ(colonist.transform.position, spot) < OthersClear)
            {
                return true;
            }
        }
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player != null && Utils.DistanceXZ(player.transform.position, spot) < OthersClear)
            {
                return true;
            }
        }
        return false;
    }
}
