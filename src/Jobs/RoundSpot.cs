/*
 * Finds where a guard stands by its hut. It first rejects huts blocked for tests and huts whose
 * zone isn't loaded. It then gathers candidate spots from the hut's room footprint, the colony
 * ground and the outward direction. Fires, bodies, doors and the guard's own position are added,
 * and StandPlace ranks the spots. A spot passes only if no piece lies overhead and it belongs to
 * the guard's colony.
 */
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;
using static VikingColonies.Core.GuardRounds;

namespace VikingColonies.Jobs;

/// <summary>
/// Finds a guard's round spot by the hut: GuardRounds holds the arithmetic,
/// this gathers its inputs from the world.
/// </summary>
internal static class RoundSpot
{
    /// <summary>
    /// This caches the layer mask on first use; 0 means it hasn't been computed yet.
    /// </summary>
    private static int s_roofMask;

    /// <returns>the spot to stand at, or null with the reason in 'why'.
    /// 'noWayYet' says whether no way to a spot was open yet.</returns>
    public static Vector3? Find(Citizen guard, CitizenAI? ai, ColonyBuilding hut, Vector3 outward, out string why, out bool noWayYet)
    {
        why = "";
        noWayYet = false;
        // Blocked huts fail before any lookup in the world.
        if (GuardJob.BlockedForTest.Contains(hut.Id))
        {
            why = "its spots are blocked (a test)";
            return null;
        }
        var hutAt = hut.transform.position;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(hutAt))
        {
            why = "its ground isn't loaded";
            return null; // nothing to read the ground or the roof from
        }
        if (s_roofMask == 0) s_roofMask = LayerMask.GetMask("piece", "piece_nonsolid");

        // This is null when the hut has no ConstructionModule, and it is passed on as it is.
        var roofFrom = hut.GetComponent<VikingColonies.Construction.ConstructionModule>()?.RoomFootprint;
        string? colony = guard.ColonyId;
        var ask = GuardRounds.SpotAsk(
            CoreVectors.V(hutAt),
            GuardRounds.SpotCandidates(roofFrom, Buildings.ColonyAreas.Ground(hutAt),
                outward.x, outward.z),
            StandWorld.Fires(colony), StandWorld.Bodies(guard),
            StandWorld.Doors(), CoreVectors.V(guard.transform.position),
            s => Open(CoreVectors.U(s), colony));
        // Without an AI, StandWorld.NoWays stands in for the guard's own Stand.
        var chosen = StandPlace.Rank(ask, ai != null ? ai.Stand : StandWorld.NoWays);
        if (chosen.Found) return CoreVectors.U(chosen.Spot);
        // When no spot is chosen, chosen.Open becomes noWayYet and WhyNone words the reason.
        noWayYet = chosen.Open;
        why = StandWorld.WhyNone(chosen);
        return null;
    }

    /// <summary>A spot with nothing built overhead that still lies in this colony.</summary>
    private static bool Open(Vector3 spot, string? colony) =>
        !Physics.Raycast(spot + Vector3.up * 0.5f, Vector3.up, 20f, s_roofMask)
        && Buildings.ColonyAreas.ColonyAt(spot) == colony;
}
