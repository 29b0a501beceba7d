/*
 * Builds a small colony camp in front of the player, has the forager's hut hire a forager, plants
 * three bushes and checks which ones the forager's rule claims and which ones get picked.
 * Everything runs as one coroutine. Each Check adds a PASS or FAIL to the static counters, and the
 * finally block reports the totals. Every spawned object goes into the `made` list, and Plant adds
 * to it too. The citizen ids recorded at the start let cleanup remove only the settlers that
 * appeared during the run.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>'vc_foragetest': the forager. <br/>A dev camp in front of the player: a
    /// Town Hall, a forager's hut, a Farm given a field, and three Raspberry bushes: one
    /// the player planted near the hut, one the player planted on the field, and a wild
    /// one. <br/>The hut is built at once and asked to hire; the forager's rule must take
    /// the planted bush and the wild one and leave the one on the field, and the forager
    /// must pick both. <br/>Removes everything it made when it finishes.</summary>
    internal static class ForageTest
    {
        /// <summary>
        /// Prefab name used both to look the bush up in ZNetScene and to spawn it in Plant.
        /// </summary>
        private const string Bush = "RaspberryBush";
        /// <summary>
        /// Upper bound of the picking wait; the loop adds one second per step.
        /// </summary>
        private const float PickSeconds = 150f;

        /// <summary>
        /// Reset at the start of Run, raised by Check and reported in the finally block.
        /// </summary>
        private static int s_pass, s_fail;

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_foragetest: starting");
            if (!player.InGodMode()) player.SetGodMode(true);
            var origin = player.transform.position;
            var forward = player.transform.forward;
            forward.y = 0f;
            // Flattens the view direction onto the ground. Looking almost straight up or down
            // leaves a vector shorter than 0.1 (squared 0.01), so world forward is used instead.
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            // Right-hand direction in Unity's left-handed axes: forward (0,0,1) gives right
            // (1,0,0), so `-right` places things to the player's left.
            var right = Vector3.Cross(Vector3.up, forward);
            var facing = Quaternion.LookRotation(forward);
            // Snapshot of existing citizen ids, so cleanup removes only settlers this run brought
            // in.
            var before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
            var made = new List<GameObject>();
            // The finally block also runs after the early yield break, so a failed setup still
            // reports its totals and clears the camp.
            try
            {
                // The camp: a Town Hall ten metres out, a forager's hut to the left and a
                // Farm to the right.
                DevHelpers.ClearMonsters(origin, 60f);
                var townHall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName,
                    origin + forward * 10f, facing, player.GetPlayerID());
                if (townHall != null) made.Add(townHall.gameObject);
                DevHelpers.KeepNothing(townHall);
                var townHallModule = townHall ? townHall.GetComponent<TownHallModule>() : null;
                // Polls every half second for up to 30 s until the hall is Founded. After a
                // timeout, or with no module, the test goes on anyway.
                for (var t = 0f; townHallModule != null && !townHallModule.Founded && t < 30f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                // The hut's spot, 12 m to the left, is the reference point for the field and all
                // three bushes.
                var hutAt = origin - right * 12f;
                var hut = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, hutAt, facing, player.GetPlayerID());
                var farm = DevHelpers.Place(BuildingTypes.Farm.PrefabName,
                    origin + right * 14f, facing, player.GetPlayerID());
                foreach (var built in new[] { hut, farm })
                    if (built != null) made.Add(built.gameObject);
                yield return Finish(hut);

                var work = hut ? hut.GetComponent<WorkerModule>() : null;
                var hutSite = hut ? hut.GetComponent<ConstructionModule>() : null;
                // A null answer from HireForTest is logged as "asked". Any other string is kept
                // for the diagnostic line.
                var hireAnswer = work != null ? work.HireForTest() ?? "asked" : "no worker module";
                Citizen forager = null;
                // Polls for up to 40 s. Only a worker in the Loaded state counts.
                for (var t = 0f; work != null && forager == null && t < 40f; t += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (work.FindWorker(out var citizen, out _) == WorkerModule.WorkerState.Loaded)
                        forager = citizen;
                    // With t stepping by 0.5, t % 10 is zero at 0, 10, 20 and 30. The `t > 0`
                    // check skips 0, so hiring is asked again at 10, 20 and 30 s.
                    if (forager == null && Mathf.Approximately(t % 10f, 0f) && t > 0f)
                        hireAnswer += $"; {t:0} s: {work.HireForTest() ?? "asked"}";
                }
                // Lists every citizen, marking those of the hut's colony as "this", so a missing
                // forager can be traced. The failure itself is recorded at the next check.
                if (forager == null)
                    Log.Event($"vc_foragetest: no forager: the hut built {hutSite != null && hutSite.IsBuilt}, its answer {hireAnswer}; the settlers "
                        + string.Join(", ", Citizen.All.Where(c => c != null).Select(c =>
                            c.CitizenName + " (colony " + (c.Record.ColonyId == hut?.ColonyId ? "this" : c.Record.ColonyId) + ", work '" + c.Record.Workplace + "', calling " + c.Record.Calling + ")")));

                // The bushes: a Raspberry bush a player can plant: the game's prefab for
                // it, which 'Plant Everything' uses. Near the hut, on the field, and wild.
                var prefab = ZNetScene.instance.GetPrefab(Bush);
                // The bush counts as player-plantable only if its prefab has a Piece component.
                var creatable = prefab != null && prefab.GetComponent<Piece>() != null;
                // Any missing prerequisite records a single FAIL and ends the run early.
                if (forager == null || farm == null || !creatable)
                {
                    Check($"A forager, a Farm, and a Raspberry bush a player can plant (forager {forager != null}, Farm {farm != null}, the bush a piece "
                        + $"{creatable}: Plant Everything loaded?)", false);
                    yield break;
                }
                var field = DevHelpers.PlaceField(farm, hutAt + forward * 9f);
                if (field != null) made.Add(field.gameObject);
                yield return new WaitForSeconds(1f);

                // The field bush goes on the plot nearest the hut by horizontal distance. Without
                // a field it goes 6 m in front of the hut.
                var onField = field != null
                    ? field.PlotPositions().OrderBy(p => Utils.DistanceXZ(p, hutAt)).First()   // the plot nearest the hut
                    : hutAt + forward * 6f;
                // Six metres behind the hut, with the player as its creator.
                var planted = Plant(hutAt - forward * 6f, player, made);          // near the hut
                var onTheField = Plant(onField, player, made);                    // on the Farm's field
                // Six metres to the hut's right, with no creator set.
                var wild = Plant(hutAt + right * 6f, null, made);                 // no owner

                // Whose: ask the forager's rule of each bush.
                var claim = new List<string>();
                // The same area list and claim list are passed to all three calls, in the order
                // planted, wild, field.
                var areas = AreaPost.Areas();
                // A bush that failed to spawn counts as not claimed.
                var planted0 = planted != null && ForagerJob.IsHis(planted, claim, hut, areas);
                var wild0 = wild != null && ForagerJob.IsHis(wild, claim, hut, areas);
                var onField0 = onTheField != null && ForagerJob.IsHis(onTheField, claim, hut, areas);
                Check($"The forager's rule takes the planted bush and the wild one, not the one on the field (planted {planted0}, wild {wild0}, "
                    + $"on the field {onField0})",
                    planted0 && wild0 && onTheField != null && !onField0);
                Log.Event($"vc_foragetest: {forager.CitizenName} forages from the hut at ({hutAt.x:0.0}, {hutAt.z:0.0}); bushes planted "
                    + Where(planted) + ", on the field " + Where(onTheField) + ", wild " + Where(wild));

                // Wait a second at a time until both are picked, or PickSeconds have passed.
                var took = 0f;
                // Stops once both bushes are picked, when either one is missing, or after 150 s.
                while (took < PickSeconds && planted != null && wild != null && !(Picked(planted) && Picked(wild)))
                {
                    yield return new WaitForSeconds(1f);
                    took += 1f;
                }
                // Ten more seconds pass before the picking checks are made.
                yield return new WaitForSeconds(10f);
                Check($"The forager picks a bush the player planted ({Says(planted)} after {took:0} s)", Picked(planted));
                Check("...and still the wild one (" + Says(wild) + ")", Picked(wild));
                // The field bush passes only if it still exists and can still be picked, meaning
                // nobody picked it.
                Check("...never one the player planted on a Farm's field (" + Says(onTheField)
                    + ")", onTheField != null && onTheField.CanBePicked());
            }
            finally
            {
                // The settlers this test brought, then everything it made.
                foreach (var citizen in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
                    Remove(citizen.gameObject);
                // Entries destroyed elsewhere compare equal to null in Unity and are skipped.
                foreach (var go in made.Where(g => g != null)) Remove(go);
                Log.Event($"vc_foragetest: done — {s_pass} passed, {s_fail} failed");
            }
        }

        /// <summary>One of the game's own Raspberry bushes, on the ground at a spot, its
        /// creator set to the player when there is one.</summary>
        private static Pickable Plant(Vector3 at, Player by, List<GameObject> made)
        {
            // Sets the spot's height to the ground height at that point before spawning.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            var go = DevHelpers.Spawn(Bush, at);
            if (go == null) return null;
            made.Add(go);
            var piece = go.GetComponent<Piece>();
            // Only a bush with a player gets a creator. The wild bush keeps none.
            if (by != null) piece?.SetCreator(by.GetPlayerID(), default);
            // Returns null if the spawned object has no Pickable.
            return go.GetComponent<Pickable>();
        }

        /// <summary>
        /// A missing bush never counts as picked.
        /// </summary>
        private static bool Picked(Pickable bush) => bush != null && !bush.CanBePicked();
        private static string Says(Pickable bush) => bush == null ? "gone" : bush.CanBePicked() ? "not picked" : "picked";
        private static string Where(Pickable bush) => bush == null ? "missing" : $"({bush.transform.position.x:0.0}, {bush.transform.position.z:0.0})";

        private static IEnumerator Finish(ColonyBuilding building)
        {
            var site = building ? building.GetComponent<ConstructionModule>() : null;
            // Waits up to 15 s for the site to get a construction order and for the building to
            // get a colony id.
            for (var t = 0f; site != null && (site.Order is null || string.IsNullOrEmpty(building.ColonyId)) && t < 15f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            // FinishNow is called only once an order exists. The loop below then waits up to 40 s
            // for IsBuilt. A null building skips all three steps.
            if (site != null && site.Order is not null) site.FinishNow();
            for (var t = 0f; site != null && !site.IsBuilt && t < 40f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
        }

        private static void Remove(GameObject go) => TestKit.Remove(go);

        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event($"vc_foragetest: {(ok ? "PASS" : "FAIL")} {what}");
        }
    }
}
