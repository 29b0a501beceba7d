/*
 * Two coroutines of the self-test drive the live world and report each result through Check. Each
 * places a building, waits for its construction order, forces it finished and then polls until the
 * building shows the behaviour under test. Forager hires a worker and spawns wild plants, a crop
 * and dropped food around the hut. It reads his chest and hands, and switches forage list entries
 * on and off. Longhouse waits for beds and homes, then sets the clock to midnight to watch one
 * settler reach his bed. Both share fields such as hutSpot, player, origin, foragerHut, longhouse
 * and residence.
 */
using System;
using System.Collections;
using System.Linq;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using UnityEngine;

namespace VikingColonies.DevTools
{
    internal sealed partial class SelfTest
    {
        /// <summary>
        /// Every wait is capped by a counter, so a stalled step ends in a failed Check rather than
        /// a coroutine that never finishes.
        /// </summary>
        IEnumerator Forager()
        {
            EnvMan.instance.m_debugTime = 0.5f;      // daytime

            // A Forager's Hut about 20 m from the test hut.
            foragerSpot = Usable(hutSpot,
                Around(20f, 0f), Around(-20f, 0f), Around(0f, -24f), Around(24f, 24f), Around(-24f, -20f));
            foragerHut = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, foragerSpot, Quaternion.identity, player.GetPlayerID());
            ConstructionModule site = foragerHut != null ? foragerHut.GetComponent<ConstructionModule>() : null;
            float waited = 0f;
            // Up to 15 s (30 polls of 0.5 s) for the site to raise its build order, since
            // FinishNow is only called once an order exists; a null site skips every loop and the
            // later checks fail.
            while (site != null && site.Order == null && waited < 15f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
            if (site != null && site.Order != null) site.FinishNow();
            waited = 0f;
            // After forcing completion, up to 40 s more for the site to report IsBuilt.
            while (site != null && !site.IsBuilt && waited < 40f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }

            WorkerModule hut = foragerHut != null ? foragerHut.GetComponent<WorkerModule>() : null;
            Citizen forager = null;
            waited = 0f;
            while (hut != null && forager == null && waited < 20f)
            {
                yield return new WaitForSeconds(0.5f);
                // Only a Loaded result counts as hired; any other state keeps polling, for at most
                // 20 s.
                if (hut.FindWorker(out Citizen found, out _) == WorkerModule.WorkerState.Loaded) forager = found;
                waited += 0.5f;
            }
            CheckDoorways("Forager's Hut", site);
            Check($"A Forager's Hut hires a forager ({(forager != null ? forager.CitizenName + ", " + forager.Record.Job : "nobody")})",
                forager != null && forager.Record.Job == "forager");

            // ---------------------------------------------------------------------------------------
            // The forager walks to a wild raspberry bush by his hut, picks it and brings the berries
            // home. A planted crop and food dropped nearby are left alone.
            if (forager != null)
            {
                // The configured radius is saved here and written back in the cleanup at the end
                // of this block.
                float workRadius = ColonyConfig.ForagerWorkRadius.Value;
                ColonyConfig.ForagerWorkRadius.Value = 10f;      // the bushes sit under 8 m from the door
                Vector3 hutAt = foragerHut.transform.position;
                // Takes the first offset whose ground has no heightmap or isn't cultivated, so the
                // wild bush never lands on tilled soil.
                Vector3 bushAt = new[] {
                    new Vector3(4f, 0f, -5f), new Vector3(5f, 0f, 3f), new Vector3(-5f, 0f, 3f), new Vector3(0f, 0f, -6f)
                }.Select(p => hutAt + p).FirstOrDefault(p =>
                {
                    Heightmap hm = Heightmap.FindHeightmap(p);
                    return hm is null || !hm.IsCultivated(p);
                });
                // FirstOrDefault gives Vector3.zero when no offset qualifies, so the first offset
                // is used anyway.
                if (bushAt == Vector3.zero) bushAt = hutAt + new Vector3(4f, 0f, -5f);
                GameObject bush = DevHelpers.Spawn("RaspberryBush", bushAt);
                // The carrot sits at the mirror of the first bush offset, within the same 10 m
                // radius, so only its being a crop keeps it from being picked.
                GameObject planted = DevHelpers.Spawn("Pickable_Carrot", hutAt + new Vector3(-4f, 0f, -5f));
                GameObject dropped = DevHelpers.Spawn("CookedMeat", hutAt + new Vector3(5f, 0.3f, -5f));  // not forage

                waited = 0f;
                // Berries arriving in his chest are the pass signal, so this polls for up to 90 s
                // rather than waiting a fixed time.
                while (Raspberries() == 0 && waited < 90f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                Pickable bushPick = bush != null ? bush.GetComponent<Pickable>() : null;
                Pickable plantedPick = planted != null ? planted.GetComponent<Pickable>() : null;
                Check($"The forager picks a wild raspberry bush by his hut and brings the berries home " +
                    $"({Raspberries()} in his chest; bush picked: {bushPick != null && bushPick.GetPicked()}, '{Localization.instance.Localize(forager.Status)}')",
                    Raspberries() > 0);
                // Meat is counted both in his carry and in the hut's storage; TryGetValue falls
                // back to 0 when the chest holds none, and the check passes only at 0.
                int hands = forager.Carry.Count("CookedMeat")
                    + (foragerHut.Storage.Contents().TryGetValue("CookedMeat", out int hutHeld) ? hutHeld : 0);
                Check($"He leaves someone's cooked meat lying by the bush (in his hands or his chest: {hands}; still lying there: {dropped != null})",
                    hands == 0);
                // Passes when the carrot spawned and is unpicked; whether it grows back is only
                // reported.
                Check($"He leaves a planted carrot alone (spawned: {plantedPick != null}, picked: {plantedPick != null && plantedPick.GetPicked()}, " +
                    $"grows back: {plantedPick != null && plantedPick.m_respawnTimeMinutes > 0f})",
                    plantedPick != null && !plantedPick.GetPicked());

                // A dandelion is picked too.
                Vector3 dandelionAt = new[] {
                    new Vector3(3f, 0f, 5f), new Vector3(5f, 0f, -3f), new Vector3(-5f, 0f, -3f),
                    new Vector3(3f, 0f, -6f), new Vector3(6f, 0f, 2f)
                }.Select(p => hutAt + p).FirstOrDefault(p =>
                {
                    Heightmap hm = Heightmap.FindHeightmap(p);
                    return hm is null || !hm.IsCultivated(p);
                });
                // Same fallback as for the bush: with no uncultivated offset the first one is
                // used.
                if (dandelionAt == Vector3.zero) dandelionAt = hutAt + new Vector3(3f, 0f, 5f);
                GameObject dandelion = DevHelpers.Spawn("Pickable_Dandelion", dandelionAt);

                waited = 0f;
                while (Dandelions() == 0 && waited < 90f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                Check($"The forager picks a dandelion too and brings it home ({Dandelions()} in his chest; his list: " +
                    $"{string.Join(", ", ForageList.Kinds.Select(k => k.Item))})",
                    Dandelions() > 0);

                // Flint starts unticked on his list and can be ticked on.
                ForageLine flintLine = ForageList.For(foragerHut).FirstOrDefault(l => l.Kind.Item == "Flint");
                // The unticked state is captured before the request, and the line is looked up
                // again after the 1 s wait, so the check compares the list before and after.
                bool untickedAtFirst = flintLine != null && !flintLine.Ticked;
                hut.RequestSetPickTicked("Flint", true);
                yield return new WaitForSeconds(1f);
                ForageLine flintNow = ForageList.For(foragerHut).FirstOrDefault(l => l.Kind.Item == "Flint");
                Check($"Flint is on his list unticked to start, and ticks on (on the list: {flintLine != null}, unticked at first: {untickedAtFirst}, " +
                    $"ticked now: {flintNow != null && flintNow.Ticked}; saved '{string.Join(",", hut.PickUnticked)}')",
                    untickedAtFirst && flintNow != null && flintNow.Ticked);

                // Unticked on his list, a dandelion stops being forage until the list is put back.
                hut.RequestSetPickTicked("Flint", false);
                hut.RequestSetPickTicked("Dandelion", false);
                yield return new WaitForSeconds(1f);     // let the order settle before he goes looking
                Vector3 lonelyDandelion = new[] {
                    new Vector3(-3f, 0f, 5f), new Vector3(-5f, 0f, 3f), new Vector3(4f, 0f, 4f),
                    new Vector3(-3f, 0f, -6f), new Vector3(-6f, 0f, -2f)
                }.Select(p => hutAt + p).FirstOrDefault(p =>
                {
                    Heightmap hm = Heightmap.FindHeightmap(p);
                    return hm is null || !hm.IsCultivated(p);
                });
                if (lonelyDandelion == Vector3.zero) lonelyDandelion = hutAt + new Vector3(-3f, 0f, 5f);
                GameObject unticked = DevHelpers.Spawn("Pickable_Dandelion", lonelyDandelion);
                Pickable unickedPick = unticked != null ? unticked.GetComponent<Pickable>() : null;
                // A pass here is the absence of picking, so nothing can be polled; a fixed 25 s
                // gives him time to act.
                yield return new WaitForSeconds(25f);
                // Besides the dandelion staying unpicked, the saved PickUnticked list must hold
                // Dandelion.
                Check($"Unticked on his list, he leaves the next dandelion (spawned: {unickedPick != null}, picked: {unickedPick != null && unickedPick.GetPicked()}; " +
                    $"unticked: {string.Join(",", hut.PickUnticked)}; '{Localization.instance.Localize(forager.Status)}')",
                    unickedPick != null && !unickedPick.GetPicked() && hut.PickUnticked.Contains("Dandelion"));
                // Dandelion is ticked again so later steps see the default list.
                hut.RequestSetPickTicked("Dandelion", true);

                if (dandelion != null) Remove(dandelion);
                if (unticked != null) Remove(unticked);
                ColonyConfig.ForagerWorkRadius.Value = workRadius;
                if (bush != null) Remove(bush);
                if (planted != null) Remove(planted);
                if (dropped != null) Remove(dropped);
            }
        }

        // A Longhouse built at level 1 has 2 beds, and the colony's settlers get homes there.
        // At night a settler sleeps by or in his bed.
        IEnumerator Longhouse()
        {
            // Candidate offsets differ from the forager's, so the Longhouse is looked for on other
            // ground near the test hut.
            Vector3 spot = Usable(hutSpot,
                Around(-14f, 12f), Around(-14f, -12f), Around(18f, 14f), Around(18f, -14f), Around(-4f, 22f));
            longhouse = DevHelpers.Place(BuildingTypes.Longhouse.PrefabName, spot, Quaternion.identity, player.GetPlayerID());
            longhouseSite = longhouse != null ? longhouse.GetComponent<ConstructionModule>() : null;
            float waited = 0f;
            while (longhouseSite != null && longhouseSite.Order == null && waited < 15f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
            if (longhouseSite != null && longhouseSite.Order != null) longhouseSite.FinishNow();
            waited = 0f;
            while (longhouseSite != null && !longhouseSite.IsBuilt && waited < 40f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }

            residence = longhouse != null ? longhouse.GetComponent<ResidenceModule>() : null;
            waited = 0f;
            // Up to 10 s for the residence to list at least 2 beds.
            while (residence != null && residence.Beds().Count < 2 && waited < 10f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
            int beds = residence != null ? residence.Beds().Count : 0;
            // Taken before homes are handed out: usable settlers whose Home is still empty.
            int expectedHomeless = Citizen.All.Count(c => c.IsUsable && c.Record.Home == "");
            // Homes are matched by an ordinal StartsWith on the building Id followed by '#'.
            string homePrefix = longhouse != null ? $"{longhouse.Id}#" : "-";
            int homed = 0;
            waited = 0f;
            while (waited < 20f)
            {
                homed = Citizen.All.Count(c => c.Record.Home.StartsWith(homePrefix, StringComparison.Ordinal));
                // The target is the smaller of beds and homeless. For example, 2 beds and 5
                // homeless settlers stop the loop at 2 homed, and 2 beds and 1 homeless stop it at
                // 1. The homed > 0 clause keeps a zero target from passing at once.
                if (homed >= Mathf.Min(beds, expectedHomeless) && homed > 0) break;
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            CheckDoorways("Longhouse", longhouseSite);

            // Yielding the nested coroutine makes Unity run BedsMapped to its end before the
            // reachability check.
            yield return BedsMapped(residence);

            CheckBedsReachable(residence);
            // Requires exactly 2 beds and exactly the target number homed, not more.
            Check($"A Longhouse built at level 1 has 2 beds, and its colony's settlers get homes there ({beds} beds, " +
                  $"{homed} of {expectedHomeless} settlers at home)",
                beds == 2 && homed == Mathf.Min(beds, expectedHomeless) && homed > 0);

            // Only a settler homed here whose record has Sleep set is watched.
            Citizen sleeper = Citizen.All.FirstOrDefault(c =>
                c.Record.Home.StartsWith(homePrefix, StringComparison.Ordinal) && c.Record.Sleep);
            if (sleeper == null) { Check("A settler with a home for the night check", false); yield break; }

            // Midnight: he walks over to his bed.
            DevHelpers.ClearLogs(origin, 50f);
            // Day fraction 0 is midnight.
            EnvMan.instance.m_debugTime = 0f;
            Vector3 bedAt = Citizen.ToVector3(sleeper.Record.HomePos);
            // When SleepSpotOf gives no spot, the bed's own position stands in.
            Vector3 spotAt = ResidenceModule.SleepSpotOf(sleeper.Record.Home, sleeper.GetComponent<CitizenAI>()) ?? bedAt;
            waited = 0f;
            // Up to 150 s (300 polls) for the settler to walk over and become able to sleep in his
            // home.
            while (!sleeper.CanSleepInHome && waited < 150f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            bool onBed = sleeper.CanSleepInHome;
            // Both distances are only reported; the result rests on CanSleepInHome alone.
            float sleeperToBed = sleeper != null ? Utils.DistanceXZ(sleeper.transform.position, spotAt) : -1f;
            float sleeperToBedCenter = sleeper != null ? Utils.DistanceXZ(sleeper.transform.position, bedAt) : -1f;
            // Back to midday for the rest of the run.
            EnvMan.instance.m_debugTime = 0.5f;
            Check($"At night {sleeper.CitizenName} sleeps by or in his bed in the Longhouse ({sleeperToBed:0.0} m from his spot by it, {sleeperToBedCenter:0.0} m from the bed's middle, '{Localization.instance.Localize(sleeper.Status)}')", onBed);
            waited = 0f;
            // Up to 20 s for his status to leave its night state, so the next step doesn't start
            // with him still in his night routine.
            while (sleeper != null && IndoorRules.IsNightStatus(sleeper.Status) && waited < 20f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
        }
    }
}
