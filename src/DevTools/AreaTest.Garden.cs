/*
 * Runs as a Unity coroutine that builds a live scene, waits on it between steps and reports each
 * probe through Check. It clears plants left by an earlier run, places two Forager's Huts and a
 * Farm, and waits until each hut has a worker. It then turns on Raspberry and Thistle picking,
 * places a garden for each hut and hands it over. Plants go inside A's garden, on a field's plot,
 * outside both gardens and inside B's garden. The picking rule is probed at once; then hut A's
 * chest is polled until the expected yield arrives or time runs out. Every object created is
 * appended to the caller's made list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools;

/// Manual check that each forager tends its own garden only: two Forager's Huts, each given its own
/// garden, with plants inside and outside the gardens, a sown crop and a bush on a field's plot.
/// Every probe prints its result.
internal static partial class AreaTest
{
    /// <summary>
    /// f and r are the two ground directions every position is built from; o is the hall's
    /// position.
    /// </summary>
    private static IEnumerator Garden(Player player, ColonyBuilding hall, Vector3 f, Vector3 r,
        Quaternion facing, List<GameObject> made)
    {
        long owner = player.GetPlayerID();
        Vector3 o = hall.transform.position;
        // Sets the forager work radius to 20 for this run, which the reach checks below measure
        // against.
        DevHelpers.SetUnsaved(ColonyConfig.ForagerWorkRadius, 20f);

        // The test's own plants from an earlier run are cleared first.
        int cleared = 0;
        foreach (Pickable p in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)
                                     .Where(Spawned).ToList())
        {
            ZNetView nv = p.GetComponent<ZNetView>();
            // Plants whose network view is missing or no longer valid cannot be destroyed through
            // the network, so they are skipped.
            if (nv == null || !nv.IsValid())
                continue;
            // Ownership is taken before the destroy call so that this peer is the one allowed to
            // remove the networked object.
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(p.gameObject);
            cleared++;
        }

        // Two Forager's Huts and a Farm.
        ColonyBuilding hutA = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, o + (-20f) * r + (-10f) * f,
            facing, owner, 0f, false, null);
        ColonyBuilding hutB = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, o + 30f * r + (-8f) * f,
            facing, owner, 0f, false, null);
        ColonyBuilding farm = DevHelpers.Place(BuildingTypes.Farm.PrefabName, o + 18f * r + (-32f) * f, facing,
            owner, 0f, false, null);
        // Place can return null; only real buildings are recorded in made.
        foreach (ColonyBuilding building in new[] { hutA, hutB, farm })
        {
            if (building != null)
                made.Add(building.gameObject);
        }

        yield return Finish(hutA);
        yield return Finish(hutB);
        Citizen a = null, b = null;
        // Polls every 0.5 s for at most 60 s, that is 120 tries, until both huts report a worker.
        for (float waited = 0f; (a == null || b == null) && waited < 60f; waited += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
            a = WorkerOf(hutA);
            b = WorkerOf(hutB);
        }
        // Any missing building or worker ends the run with one failed probe that names what was
        // found.
        if (hutA == null || hutB == null || farm == null || a == null || b == null)
        {
            Check("2", $"Two built Forager's Huts with their foragers and a Farm " +
                       $"(A's {a?.CitizenName ?? "none"}, B's {b?.CitizenName ?? "none"}, " +
                       $"the Farm {farm != null}; {cleared} wild plants cleared)", false);
            yield break;
        }

        // Both foragers pick raspberries and thistles.
        WorkerModule wmA = hutA.GetComponent<WorkerModule>();
        WorkerModule wmB = hutB.GetComponent<WorkerModule>();
        foreach (WorkerModule w in new[] { wmA, wmB })
        {
            w.RequestSetPickTicked("Raspberry", true);
            w.RequestSetPickTicked("Thistle", true);
        }

        // The gardens: one for each hut, each with a corner post, then given to its hut.
        AreaPost gardenA = AreaTools.Place(o + 6f * r + (-8f) * f, facing, owner, out _);
        // A corner is placed only if its garden post exists, so a failed post leaves its corner
        // null and fails the check below.
        AreaPost cornerA = gardenA != null ? AreaTools.Place(AreaTools.CornerSpot(gardenA, 8f, -8f), facing, owner, out _) : null;
        AreaPost gardenB = AreaTools.Place(o + (-8f) * r + (-22f) * f, facing, owner, out _);
        AreaPost cornerB = gardenB != null ? AreaTools.Place(AreaTools.CornerSpot(gardenB, 5f, -5f), facing, owner, out _) : null;
        // The pause before RequestGive, and the longer one before HutId is read, give the requests
        // time to take effect.
        yield return new WaitForSeconds(1f);
        gardenA?.RequestGive(hutA.Id);
        gardenB?.RequestGive(hutB.Id);
        yield return new WaitForSeconds(1.5f);
        if (gardenA == null || cornerA == null || gardenB == null || cornerB == null
            || gardenA.HutId != hutA.Id || gardenB.HutId != hutB.Id)
        {
            Check("2", $"Two gardens given: A's ({Says(gardenA)}, its hut '{gardenA?.HutId}'), " +
                       $"B's ({Says(gardenB)}, its hut '{gardenB?.HutId}')", false);
            yield break;
        }

        // A's own, inside its garden.
        List<Pickable> srA = new List<Pickable>();
        // Eight plants on a grid: i % 4 gives x offsets of 1.5, 3.5, 5.5 and 7.5, and i / 4 gives
        // y offsets of -1.5 and -4.0. Entries 0 to 5 are raspberry bushes and 6 and 7 are
        // thistles, so srA[0] is a bush and srA[6] a thistle.
        for (int i = 0; i < 8; i++)
            srA.Add(PlantMine(i < 6 ? "RaspberryBush" : "Pickable_Thistle",
                AreaTools.CornerSpot(gardenA, 1.5f + 2f * (i % 4), -1.5f - 2.5f * (i / 4)), owner, made));

        // A sown crop in A's garden and a bush on a field's plot: both must be left.
        Pickable myCrop = PlantMine("Pickable_Carrot", AreaTools.CornerSpot(gardenA, 6.5f, -6.5f), owner, made);
        FieldMarker field = DevHelpers.PlaceField(farm, AreaTools.CornerSpot(gardenA, 2f, -9f), 5, "");
        if (field != null)
            made.Add(field.gameObject);
        yield return new WaitForSeconds(1f);
        Core.Footprint cornersA = gardenA.Shape;
        bool Fits(Vector3 plot) => cornersA != null && cornersA.Contains(Construction.CoreVectors.V(plot));
        // Vector3.zero stands for no plot: FirstOrDefault returns it when no plot passes Fits.
        // Otherwise the plot nearest garden A's post is used.
        Vector3 plotBush = field != null
            ? field.PlotPositions().Where(Fits).OrderBy(p => (p - gardenA.transform.position).sqrMagnitude).FirstOrDefault()
            : Vector3.zero;
        // With no plot, theirBush stays null, and both checks that use it fail.
        Pickable theirBush = plotBush != Vector3.zero ? PlantMine("RaspberryBush", plotBush, owner, made) : null;

        // Outside both gardens, and inside B's garden.
        List<Pickable> srFar = new List<Pickable>
        {
            PlantMine("RaspberryBush", o + 5f * r + 16f * f, owner, made),
            PlantMine("RaspberryBush", o + 7f * r + 16f * f, owner, made),
        };
        List<Pickable> srB = new List<Pickable>
        {
            PlantMine("RaspberryBush", AreaTools.CornerSpot(gardenB, 1.5f, -1.5f), owner, made),
            PlantMine("RaspberryBush", AreaTools.CornerSpot(gardenB, 3.5f, -3.5f), owner, made),
        };
        yield return new WaitForSeconds(1f);
        // All the rule probes read this one snapshot of the areas, taken after the plants have had
        // a second to settle.
        var areas = AreaPost.Areas();
        HashSet<string> none = new HashSet<string>();

        bool aGot = srA.All(p => ForagerJob.IsHis(p, none, hutA, areas));
        bool farGot = srFar.All(p => ForagerJob.IsHis(p, none, hutA, areas));
        bool bGotFromA = srB.All(p => ForagerJob.IsHis(p, none, hutA, areas));
        // The crop counts as left only if it exists and IsHis rejects it for hut A.
        bool mineStands = myCrop != null && !ForagerJob.IsHis(myCrop, none, hutA, areas);
        bool theirStands = theirBush != null && !ForagerJob.IsHis(theirBush, none, hutA, areas);
        bool bFromB = srA.All(p => ForagerJob.IsHis(p, none, hutB, areas));
        // If f and r are unit length and at right angles, hut A at -20r-10f and this point at
        // 6r-12f are about 26 m apart, beyond the 20 m radius.
        float dA = Utils.DistanceXZ(hutA.transform.position, o + 6f * r + (-12f) * f);
        Check("2", $"The rule: A's forager takes its garden's eight {dA:0} m out ({aGot}), not the two past its " +
                   $"reach ({farGot}) nor B's " + $"garden's ({bGotFromA}); {cleared} wild plants cleared first",
            aGot & farGot & bGotFromA);
        Check("3", $"The rule: the sown carrot ({mineStands}) and the bush on the field's plot " +
                   $"({theirStands}, {(theirBush != null ? "planted" : "no plot inside")}) are left",
            mineStands && theirStands);
        Check("4", $"The rule: B's forager leaves A's garden though it's in B's reach ({bFromB})", bFromB);
        // Each pick is counted as at least one item, and a null plant counts as one. If m_amount
        // is 3, wantMullein is 6 × 3 = 18.
        int mullein = srA[0] != null ? Mathf.Max(1, srA[0].m_amount) : 1;
        int stinging = srA[6] != null ? Mathf.Max(1, srA[6].m_amount) : 1;
        int wantMullein = 6 * mullein;
        int wantStinging = 2 * stinging;

        // A's forager picks its garden and brings the plants to its hut's chest.
        float t = 0f;
        // Polls every 2 s for up to 300 s; t holds the elapsed time shown in the report.
        while (t < 300f && (!srA.All(Picked) || Count(hutA, "Raspberry") < wantMullein
            || Count(hutA, "Thistle") < wantStinging))
        {
            yield return new WaitForSeconds(2f);
            t += 2f;
        }

        // A further 15 s lets any late deliveries land before the chest counts are compared for
        // exact equality.
        yield return new WaitForSeconds(15f);
        Check("2", $"A's garden past its reach: {srA.Count(Picked)} of 8 picked in {t:0} s, its hut's chest " +
                   $"{Count(hutA, "Raspberry")} Raspberry (want {wantMullein}) and {Count(hutA, "Thistle")} " +
                   $"Thistle (want {wantStinging})",
            srA.All(Picked) && Count(hutA, "Raspberry") == wantMullein && Count(hutA, "Thistle") == wantStinging);
        Check("2", "The two planted past its reach outside any garden are left (" +
                   string.Join(", ", srFar.Select(SaysBush)) + ")",
            srFar.All(x => x != null && !Picked(x)));
        Check("3", $"The sown carrot ({SaysBush(myCrop)}) and the field's plot's bush ({SaysBush(theirBush)}) " +
                   $"are left", myCrop != null && !Picked(myCrop) && theirBush != null && !Picked(theirBush));
        // B's chest must hold no Thistle and at most one yield per picked bush of its own garden.
        // With 2 bushes picked and a yield of 1, that is at most 2.
        Check("4", $"B's forager picked only its own garden: its chest {Count(hutB, "Raspberry")} Raspberry " +
                   $"(its garden's {srB.Count(Picked)} picked), {Count(hutB, "Thistle")} Thistle",
            Count(hutB, "Thistle") == 0 && Count(hutB, "Raspberry") <= srB.Count(Picked) * mullein);
        // a and b are never null here, because the early exit above covers that case.
        Log.Event($"vc_areatest: {a.CitizenName} is '{L(a.Status)}', {b.CitizenName} '{L(b.Status)}'");
    }

    // A plant a player put down, as the test's own are (PlantMine gives each its creator); the wild ones have none.
    private static bool Spawned(Pickable plant)
    {
        var piece = plant != null ? plant.GetComponent<Piece>() : null;
        return piece != null && piece.GetCreator() != 0;
    }
}
