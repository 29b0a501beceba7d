/*
 * Runs one long scripted scenario against a freshly placed Lumberjack's Hut as a Unity coroutine,
 * recording each outcome through Check instead of stopping at the first failure. The stages are
 * strictly ordered: the hut is finished and inspected, then its worker is hired, fired and
 * rehired, and the rehired settler is reused by the door, work-error, night, shelter, raid and
 * blocked-door stages. Most waits poll a condition every half second with a timeout, so a broken
 * behaviour costs time but the run still ends. Global test switches (debug time of day, the eating
 * setting, the raid flag, bad-refuge memory) are flipped for a stage and reset afterwards, so
 * later stages start from normal behaviour.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools;

internal sealed partial class SelfTest
{
    /// <summary>
    /// Each check reads the live game state when it runs, so a failed step usually makes later
    /// checks fail too; read the first failing message.
    /// </summary>
    private IEnumerator LumberjackHut()
    {
        GameObject doorBeech = null;
        yield return new WaitForSeconds(12); // let the colony UI find the player and the new hut

        // These checks run before anything is built, so they see the hut as placed, with its build
        // order and ground level saved and no worker yet.
        Check("Hut joined the colony", hut.ColonyId == colony);
        Check($"The Town Hall's builder may manage the colony; another player may not (owner {ColonyPermissions.OwnerOf(hut)})",
            ColonyPermissions.MayManage(hut, player.GetPlayerID()) &&
            !ColonyPermissions.MayManage(hut, player.GetPlayerID() + 1L));
        Check("Lumberjack's Hut has a build order", site != null && site.Order != null && site.Plan.Count > 0);
        Check("Lumberjack's Hut saved its ground level", site != null && site.Order != null && !float.IsNaN(site.Order.Ground));
        Check("Lumberjack's Hut doesn't hire before its building stands",
            worker.FindWorker(out _, out _) == WorkerModule.WorkerState.None);

        // Only valid plan entries count, both here and after finishing, so invalid entries never
        // make the totals disagree.
        var total = site.Plan.Count(p => p.IsValid);
        var placed = site.Plan.Count(p => p.IsValid && PiecePlacer.FindStanding(p) != null);

        // A small tree where the hut's door will be, which clearing the site should take away.
        doorBeech = site.DoorLandings.Count > 0
            ? DevHelpers.Spawn("Beech_small1", site.DoorLandings[0].Centre.U())
            : null;
        // The half-second pause gives the spawned tree time to register before the site lists what
        // it must clear.
        yield return new WaitForSeconds(0.5f);
        // The prefix match lets a spawned object whose name adds a suffix to its prefab name still
        // match an entry in the clear list.
        var clearsTrees = doorBeech != null && site.ThingsToClear().Any(thing => doorBeech.name.StartsWith(Utils.GetPrefabName(thing.Root)));
        // The equality below assumes FinishNow returns only the pieces it raised, so with 40 valid
        // pieces and 12 already standing it must report 28.
        var raised = site.FinishNow();
        Check($"Finish put up the Lumberjack's Hut ({raised + placed} of {total} pieces)", raised + placed == total);

        // This waits for the site to report itself built, up to WalkingMapSeconds.
        for (float passed = 0; !site.IsBuilt && passed < WalkingMapSeconds; passed += 0.5f)
            yield return new WaitForSeconds(0.5f);

        // The extra ten seconds let physics settle, so any piece that collapses or was placed on
        // bad ground shows up in the count that follows.
        yield return new WaitForSeconds(10);
        var standing = site.Plan.Count(p => p.IsValid && PiecePlacer.FindStanding(p) != null);
        // At most three missing pieces are listed, each with the ground height at its spot, to
        // keep the message short.
        var left = string.Join(", ", site.Plan.Where(p => p.IsValid && PiecePlacer.FindStanding(p) == null).Take(3)
            .Select(p => $"{p.Prefab} at {p.Position.U()}, the ground there {SiteSurvey.GroundAt(p.Position.X, p.Position.Z):0.00}"));
        Check($"Nothing fell within 10 s ({standing} of {total} standing{(left.Length > 0 ? $"; gone: {left}" : "")})", standing == total);

        // Unity's overloaded null test is true once the tree is destroyed, so "spawned" falls back
        // on clearsTrees, which was recorded while the tree still existed.
        Check($"A small tree in front of the hut's door is cleared with the site (spawned: {doorBeech != null || clearsTrees}, listed: {clearsTrees}, gone: {doorBeech == null})", clearsTrees && doorBeech == null);

        Check("Lumberjack's Hut counts as built", site.IsBuilt);
        Check($"The saga tells the Lumberjack's Hut was built ({SagaLines(hall)})",
            SagaHas(hall, "built", BuildingTypes.LumberjackHut.NameToken));

        // Every hut needs a doorway a settler can walk out of and back into.
        CheckDoorways("Lumberjack's Hut", site);
        CheckDoorways("Builder's Hut", builderSite);

        // Auto-hire runs on its own after the building counts as built; six seconds is the time
        // allowed for it.
        yield return new WaitForSeconds(6);
        Check("Auto-hire employed a citizen", worker.FindWorker(out var citizen, out _) == WorkerModule.WorkerState.Loaded);

        // Switch auto-hire off, then fire the citizen.
        worker.RequestSetAutoHire(false);
        yield return new WaitForSeconds(1);
        Check("Auto-hire switched off", !worker.AutoHire);
        worker.RequestFire();
        yield return new WaitForSeconds(2);
        Check("Fire left the hut without a worker", worker.FindWorker(out _, out _) == WorkerModule.WorkerState.None);
        // The citizen captured by the auto-hire check is kept so the carry test below can follow
        // him after he is fired.
        Check("Fired citizen is jobless", citizen != null && !citizen.Record.IsEmployed);

        // A fired citizen carrying what he fetched keeps carrying it: he brings it to the Town Hall's
        // chest rather than dropping it where he stands.
        if (citizen != null)
        {
            // A chest with no resin counts as zero. The later check asks for at least three more,
            // not exactly three, so other resin arriving does not fail it.
            var resinBefore = hall.Storage.Contents().TryGetValue("Resin", out var amount) ? amount : 0;
            citizen.Carry.Add("Resin", 3);
            // The added load is saved before the wait so that it is treated as real carried goods.
            citizen.SaveCarry();
            // The loop ends once his load is empty, or after 40 seconds in half-second steps. The
            // null test also ends it if the citizen object is destroyed.
            for (float passed = 0; citizen != null && citizen.Carry.Total > 0 && passed < 40f; passed += 0.5f)
                yield return new WaitForSeconds(0.5f);
            var resinAfter = hall.Storage.Contents().TryGetValue("Resin", out var a2) ? a2 : 0;
            Check($"A settler let go with a load takes it to the Town Hall's chest (carrying {citizen?.Carry.Total ?? -1}, resin there {resinBefore} -> {resinAfter})",
                citizen != null && citizen.Carry.Total == 0 && resinAfter >= resinBefore + 3);
        }

        // and hire again, so the rest of the checks run against a staffed hut
        worker.RequestHire();
        yield return new WaitForSeconds(2);
        // The out argument fills the shared rehired field, which every later stage uses.
        Check("Hire employed a citizen", worker.FindWorker(out rehired, out _) == WorkerModule.WorkerState.Loaded);

        var door = DevHelpers.DoorOf(site);
        var walker = rehired != null ? rehired.GetComponent<CitizenAI>() : null;
        if (door == null)
            Check("The Lumberjack's Hut has a door to try (every design has one): none found", false);
        else if (walker == null)
            Check("A hired settler to try the hut's door", false);
        else
        {
            // walk straight out through the doorway
            var center = hut.transform.position;
            // Flattening to the horizontal plane keeps the walk target at ground level even if the
            // door's pivot sits higher or lower than the hut's.
            var outward = door.transform.position - center;
            outward.y = 0f;
            var far = door.transform.position + outward.normalized * 6f;
            // Monsters and loose logs near the hut are removed so that neither a fight nor an
            // obstacle changes his route through the door.
            DevHelpers.ClearMonsters(origin, 60f);
            DevHelpers.ClearLogs(origin, 40f);

            // The earth under the site is painted before walking, waiting up to ten seconds, and
            // then five more seconds are allowed before the walk.
            if (!site.EarthPaintedForTest) site.PaintEarthNow();
            for (float passed = 0; !site.EarthPaintedForTest && passed < 10f; passed += 0.5f) yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(5);

            // He is first walked out to a point six metres beyond the door, so that the inward
            // pass starts from outside.
            walker.TestWalk(far, 65f);
            for (float passed = 0; !walker.TestWalkDone && passed < 60f; passed += 0.5f) yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(2);

            // The door-open counter is read before the passes so that the message can report only
            // the doors he opened during them.
            var doorPasses = walker.DoorPasses;
            var passedIn = new DoorWalk();
            // The inward target lies DoorwayHalfWidth behind the door, measured along the inward
            // direction, so it is inside the hut.
            yield return WalkThroughDoor(walker, door, outward, door.transform.position - outward.normalized * DoorwayHalfWidth, passedIn);
            // The outward pass waits until the door has shut again, or five seconds have passed,
            // so it must open the door itself.
            for (float passed = 0; DoorUser.IsOpen(door) && passed < 5f; passed += 0.5f) yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(DoorwayHalfWidth);
            var passedOut = new DoorWalk();
            yield return WalkThroughDoor(walker, door, outward, far, passedOut);

            // and shut it behind him
            yield return new WaitForSeconds(2);
            // The door is read as closed two seconds after he walks out, which gives his own
            // closing time to happen.
            var closed = !DoorUser.IsOpen(door);

            // put him down clear of the hut again
            walker.TestWalk(far, 0f);
            Check("A settler went in and out through the hut's door and closed it behind him " +
                $"(in: {passedIn}, out: {passedOut}, doors he opened {walker.DoorPasses - doorPasses}, door {(closed ? "closed" : "open")})",
                passedIn.Through && passedOut.Through && closed);
            passedIn = passedOut = null;
        }
        // This stage needs only a hired settler, so it still runs when the door stage above had no
        // door to use.
        var resilient = rehired != null ? rehired.GetComponent<CitizenAI>() : null;
        if (resilient == null)
            Check("A hired settler for the work-error check", false);
        else
        {
            // Hunger stays off while the errors are tested.
            var eatsFor = ColonyConfig.SettlersEat.Value;
            ColonyConfig.SettlersEat.Value = false;
            resilient.FailWorkOnceForTest();
            yield return new WaitForSeconds(1);
            // "Dazed" is checked one second after the injected failure. The first case then allows
            // a fixed six seconds for recovery, while the second polls for up to 61 seconds.
            var fellFirst = rehired.Status == "$vc_status_dazed";
            yield return new WaitForSeconds(6);
            Check($"An error in a settler's work makes him Dazed, then he works again (dazed: {fellFirst}, now '{Localization.instance.Localize(rehired.Status)}')",
                fellFirst && rehired.Status != "$vc_status_dazed" && rehired.Record.IsEmployed);

            // And an error outside his work takes the same recovery.
            resilient.FailTickOnceForTest();
            yield return new WaitForSeconds(1);
            var fellToo = rehired.Status == "$vc_status_dazed";
            for (float passed = 0; rehired.Status == "$vc_status_dazed" && passed < 61f; passed += 0.5f)
                yield return new WaitForSeconds(0.5f);
            Check($"An error outside a settler's work makes him Dazed, then he works again (dazed: {fellToo}, now '{Localization.instance.Localize(rehired.Status)}')",
                fellToo && rehired.Status != "$vc_status_dazed" && rehired.Record.IsEmployed);

            // The recorded errors are cleared so that the two injected failures do not affect how
            // he is handled later in the run.
            resilient.ForgetErrorsForTest();
            ColonyConfig.SettlersEat.Value = eatsFor;
        }

        if (door == null || walker == null || rehired == null)
            Check($"The indoors checks have a hut door and a hired settler (door {door != null}, settler {rehired != null}, walker {walker != null})", false);
        else
        {
            var chest = hut.transform.position;
            // "Inside" means within four metres of the hut's position, measured horizontally only.
            bool InsideHut() => Utils.DistanceXZ(walker.transform.position, chest) < 4f;
            bool StatusIs(string key) => rehired.Status == key;

            var woodBefore = Count(hut.Storage.Contents(), "Wood");
            // He is given five wood so the night stage can confirm he delivers his load before he
            // sleeps.
            rehired.Carry.Add("Wood", 5);
            rehired.SaveCarry();

            // the clock runs night from dusk (state changes need no walking)
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0f;
            // The loop waits until he has both the night status and a position inside the hut, up
            // to 60 seconds.
            for (float passed = 0; !(IndoorRules.IsNightStatus(rehired.Status) && InsideHut()) && passed < 60f; passed += 0.5f)
                yield return new WaitForSeconds(0.5f);
            var heWasIn = IndoorRules.IsNightStatus(rehired.Status) && InsideHut();
            var woodAfter = Count(hut.Storage.Contents(), "Wood");
            // The wood counts as delivered only if he carries none of it and the chest gained at
            // least five.
            var delivered = rehired.Carry.Count("Wood") == 0 && woodAfter >= woodBefore + 5;

            yield return new WaitForSeconds(3);
            // After three seconds, the loop allows up to twelve more for the door to close behind
            // him.
            for (float passed = 0; DoorUser.IsOpen(door) && passed < 12f; passed += 0.5f)
                yield return new WaitForSeconds(0.5f);
            var closedForWork = !DoorUser.IsOpen(door);

            // day back again (time only, as above)
            EnvMan.instance.m_debugTime = 0.5f;
            // The day check reads his status once it has left the night states, or after 20
            // seconds.
            for (float passed = 0; IndoorRules.IsNightStatus(rehired.Status) && passed < 20f; passed += 0.5f)
                yield return new WaitForSeconds(0.5f);

            Check($"At night the lumberjack delivers his wood, sleeps in his hut with the door shut, and works again by day (wood in the chest {woodBefore} -> {woodAfter}, " +
                $"carried {rehired.Carry.Count("Wood")}; asleep inside: {heWasIn}, door {(closedForWork ? "shut" : "open")}, by day: '{Localization.instance.Localize(rehired.Status)}')",
                delivered && heWasIn && closedForWork && !IndoorRules.IsNightStatus(rehired.Status));

            // And when something attacks him, he shelters in his hut and comes out once it's calm.
            DevHelpers.ClearMonsters(origin, 60f);
            rehired.NoteMonsterHitForTest();
            // The loop waits until he is sheltering and inside, up to WalkingMapSeconds, since he
            // may have to walk back to the hut first.
            for (float passed = 0; !(StatusIs("$vc_status_sheltering") && InsideHut()) && passed < WalkingMapSeconds; passed += 0.5f)
                yield return new WaitForSeconds(0.5f);
            var sheltered = StatusIs("$vc_status_sheltering") && InsideHut();
            for (float passed = 0; StatusIs("$vc_status_sheltering") && passed < 40f; passed += 0.5f)
            {
                // Steps are exact halves, so Mathf.Repeat hits zero at 0, 5, 10 seconds and so on,
                // clearing monsters every five seconds while he waits for calm.
                if (Mathf.Repeat(passed, 5f) < 0.01f) DevHelpers.ClearMonsters(origin, 60f);
                yield return new WaitForSeconds(0.5f);
            }
            Check($"When attacked he shelters in his hut and comes out once it's calm (sheltered: {sheltered}, after: '{Localization.instance.Localize(rehired.Status)}')",
                sheltered && !StatusIs("$vc_status_sheltering"));

            // and the same during a raid
            DevHelpers.ClearMonsters(origin, 60f);
            // The raid flag is kept on only until he is sheltering inside; clearing it is what
            // should end the shelter.
            CitizenAI.RaidForTest = true;
            for (float passed = 0; !(StatusIs("$vc_status_sheltering") && InsideHut()) && passed < WalkingMapSeconds; passed += 0.5f)
                yield return new WaitForSeconds(0.5f);
            var atWork = StatusIs("$vc_status_sheltering") && InsideHut();
            CitizenAI.RaidForTest = false;
            for (float passed = 0; StatusIs("$vc_status_sheltering") && passed < 50f; passed += 0.5f)
            {
                if (Mathf.Repeat(passed, 5f) < 0.01f) DevHelpers.ClearMonsters(origin, 60f);
                yield return new WaitForSeconds(0.5f);
            }
            Check($"During a raid he shelters in his hut and comes out when it ends (sheltered: {atWork}, after: '{Localization.instance.Localize(rehired.Status)}')",
                atWork && !StatusIs("$vc_status_sheltering"));

            // A monster that keeps reaching him inside his hut makes him give it up.
            var refuges = walker.RefugesGivenUp;
            var wentDown = false;
            // A hit is injected every two seconds (at 0, 2, 4 seconds and so on with
            // quarter-second steps) until his given-up count rises, up to 40 seconds.
            for (float passed = 0; walker.RefugesGivenUp == refuges && passed < 40f; passed += 0.25f)
            {
                if (Mathf.Repeat(passed, 2f) < 0.01f) rehired.NoteMonsterHitForTest();
                yield return new WaitForSeconds(0.25f);
                // The OR keeps any moment spent sheltering inside, even if he has already fled
                // when the loop ends.
                wentDown |= StatusIs("$vc_status_sheltering") && InsideHut();
            }
            var pickedAgain = walker.RefugesGivenUp > refuges;
            // Before going on, this waits for the sheltering or fleeing to end, so the
            // blocked-door stage starts from his normal state.
            for (float passed = 0; (StatusIs("$vc_status_sheltering") || StatusIs("$vc_status_fleeing")) && passed < WalkingMapSeconds; passed += 0.5f)
                yield return new WaitForSeconds(0.5f);
            // Forgetting bad refuges makes the hut usable as a refuge again for the next stage.
            walker.ForgetBadRefugesForTest();
            Check($"A monster that reaches him inside his hut makes him leave it (sheltered inside: {wentDown}, left it: {pickedAgain})",
                wentDown && pickedAgain);

            // And a hut whose door is blocked: he comes up, can't get in, and gives the hut up.
            var away = door.transform.position - chest;
            away.y = 0f;
            var far = door.transform.position + away.normalized * 6f;
            // He is first walked six metres out from the door, so the blocking objects are placed
            // with him outside the hut.
            walker.TestWalk(far, 65f);
            for (float passed = 0; !walker.TestWalkDone && passed < 60f; passed += 0.5f) yield return new WaitForSeconds(0.5f);
            walker.TestWalk(far, 0f);
            // The blocking objects are kept in a list so they can be destroyed after the check.
            var rails = DevHelpers.BlockDoor(door, chest);
            yield return new WaitForSeconds(3);

            var before = walker.RefugesGivenUp;
            // Setting the time to night sends him back toward the hut, which the blocked door now
            // keeps him out of.
            EnvMan.instance.m_debugTime = 0f;
            // First he is given up to 60 seconds to choose this hut as his refuge, unless he has
            // given it up already. Then up to 65 more are allowed for the give-up count to rise.
            for (float passed = 0; walker.RefugeForTest != hut.Id && walker.RefugesGivenUp == before && passed < 60f; passed += 0.5f)
                yield return new WaitForSeconds(0.5f);
            for (float passed = 0; walker.RefugesGivenUp == before && passed < 65f; passed += 0.5f)
                yield return new WaitForSeconds(0.5f);
            var gaveUp = walker.RefugesGivenUp > before;
            // His distance from the hut and the inside test are only reported in the message; they
            // show how close he came to the door.
            var walkedThere = Utils.DistanceXZ(rehired.transform.position, chest);
            var insideThen = InsideHut();

            // The blocks are destroyed, day is restored and bad refuges are forgotten, so the hut
            // is left usable.
            foreach (var rail in rails) if (rail != null) ZNetScene.instance.Destroy(rail);
            EnvMan.instance.m_debugTime = 0.5f;
            walker.ForgetBadRefugesForTest();
            for (float passed = 0; IndoorRules.IsNightStatus(rehired.Status) && passed < 20f; passed += 0.5f)
                yield return new WaitForSeconds(0.5f);
            Check($"A hut whose door is blocked is passed over within 45 s (block put up: {rails.Count > 0}, passed over: {gaveUp}, " +
                $"he stood {walkedThere:0.0} m from its chest, inside: {insideThen})",
                rails.Count > 0 && gaveUp);
        }
    }
}
