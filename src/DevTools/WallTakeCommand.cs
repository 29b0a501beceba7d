/*
 * Runs in a test world only and starts one of two coroutines that wall a citizen off from a store
 * and log PASS or FAIL. The hut test pens the hut's worker behind the hut's back wall with three
 * placed wall pieces. The hall test boxes the Town Hall's chest in with four walls and stands a
 * jobless settler outside. Each coroutine checks the citizen's goods every quarter second for a
 * fixed span, then destroys the walls and checks every half second for the same goods to move
 * through the open way. Placed walls are kept in a list so Clear can remove them, and Done writes
 * the closing "done" line, with a FAIL line first when given a reason.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Test-world tool: pen a hut's worker in behind the hut's back wall and check that
    /// nothing is taken or delivered through the wall. Once the pen is cleared away, the
    /// same goods must go through the open way. The Town Hall variant boxes the hall's
    /// chest in and puts a jobless settler outside it.
    /// </summary>
    internal sealed class WallTakeCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "vc_walltake";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_walltake <seed>' or " +
            "'vc_walltake load <hut type> <item>' pens the hut's worker behind its back wall; " +
            "taking or delivering through the wall is a FAIL. 'vc_walltake jobless|fuel' " +
            "boxes the Town Hall's chest in and puts a jobless settler outside, with a load " +
            "to drop off or sent to feed the camp's fire from it";

        public override bool IsCheat => true;

        /// <summary>
        /// Length of the walled-in watch in both tests: 120 s in 0.25 s steps is 480 checks.
        /// </summary>
        private const float PennedSeconds = 120f;
        private const float FreeSeconds = 180f;
        private const float HallFreeSeconds = 420f;
        /// <summary>
        /// How far along the hall's forward the settler is put, well outside the box, whose walls
        /// stand 1.1 m from the chest.
        /// </summary>
        private const float HallStandOff = 8f;

        /// <summary>
        /// Both tests need a local player, a network instance and a test world. "jobless" and
        /// "fuel" are matched after lowercasing, but "load" must be typed in lowercase and needs
        /// three arguments. Traces: no arguments gives farm, CarrotSeeds, no load; "TurnipSeeds"
        /// gives farm, TurnipSeeds; "load forager_hut X" gives forager_hut, X, with load; "load
        /// farm" has only two arguments, so it gives farm with the seed "load".
        /// </summary>
        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null || ZNet.instance == null ||
                !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_walltake: test worlds only");
                return;
            }
            var first = args is { Length: > 0 } ? args[0].ToLowerInvariant() : "";
            if (first == "jobless" || first == "fuel")
            {
                Plugin.Instance.StartCoroutine(LifeTest.Guarded(RunAtHall(first == "fuel")));
                return;
            }
            var load = args is { Length: > 2 } && args[0] == "load";
            var hutType = load ? args[1] : "farm";
            var seed = load ? args[2] : args is { Length: > 0 } ? args[0] : "CarrotSeeds";
            Plugin.Instance.StartCoroutine(LifeTest.Guarded(Run(hutType, seed, load)));
        }

        /// <summary>
        /// A null reason means the outcome was already logged or passed, and the "done" line is
        /// always written last, so every run has an end marker.
        /// </summary>
        private static void Done(string failure)
        {
            if (failure != null) Log.Event("vc_walltake: FAIL " + failure);
            Log.Event("vc_walltake: done");
        }

        /// <summary>
        /// Maps a hut type to its job class. A missing AI gives a null job, and an unknown hut type
        /// matches no citizen, so the worker search runs its full minute and the test reports
        /// nothing to test.
        /// </summary>
        private static bool Works(Citizen c, string hutType)
        {
            var job = c.GetComponent<CitizenAI>()?.JobForTest;
            return hutType switch
            {
                "farm" => job is FarmerJob,
                "lumberjack_hut" => job is LumberjackJob,
                "forager_hut" => job is ForagerJob,
                _ => false
            };
        }

        /// <summary>
        /// Skips pieces Unity already reports as destroyed, and empties the list so a second call
        /// does nothing.
        /// </summary>
        private static void Clear(System.Collections.Generic.List<GameObject> pieces)
        {
            foreach (var p in pieces.Where(x => x != null)) ZNetScene.instance.Destroy(p);
            pieces.Clear();
        }

        private static IEnumerator Run(string hutType, string seed, bool load)
        {
            var hut = ColonyBuilding.All.FirstOrDefault(h =>
                h != null && h.IsValid && h.TypeId == hutType);
            var door = hut != null ? DevHelpers.DoorOf(hut.GetComponent<ConstructionModule>()) : null;
            Citizen farmer = null;
            // Polls up to 60 times, a second apart, for a worker owned here whose job fits the hut
            // type.
            for (var waited = 0; (farmer == null) && waited < 60; waited++)
            {
                farmer = Citizen.All.FirstOrDefault(c =>
                    c != null && c.IsOwner && Works(c, hutType));
                if (farmer == null) yield return new WaitForSeconds(1f);
            }

            var wall = ZNetScene.instance.GetPrefab("woodwall");
            if (hut == null || door == null || farmer == null || wall == null)
            {
                Done($"nothing to test (hut {hut != null}, door {door != null}, " +
                     $"farmer {farmer != null}, wall {wall != null})");
                yield break;
            }
            var ai = farmer.GetComponent<CitizenAI>();

            // Wait until the worker has spent eight seconds in a row away from tending the crop.
            var awaySeconds = 0;
            // The counter resets to zero on every second spent cultivating, so the loop ends after
            // eight away seconds in a row or after 300 tries; the test goes on either way.
            for (var waited = 0; awaySeconds < 8 && waited < 300; waited++)
            {
                awaySeconds = farmer.Status == "$vc_status_cultivating" ? 0 : awaySeconds + 1;
                yield return new WaitForSeconds(1f);
            }

            // inward runs from the door through the hut, flattened and normalised, and side is
            // square to it. Example: door at (0,0,-5) and hut at (0,0,0) give inward (0,0,1), side
            // (1,0,0), and foot at (0,0.5,12).
            var chest = hut.transform.position;
            var inward = chest - door.transform.position;
            inward.y = 0;
            inward.Normalize();
            var side = Vector3.Cross(Vector3.up, inward);
            var foot = chest + inward * 12f + Vector3.up * 0.5f;
            // Aim at the building's centre from behind it, so the line meets the back wall.
            var centre = chest + Vector3.up * 0.5f;
            // Only pieces are hit and triggers are ignored, so the first hit from behind is the
            // hut's back wall; with no hit there is no spot to pen the worker.
            if (!Physics.Linecast(foot, centre, out var hit,
                    LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore))
            {
                Done("no wall found behind the Farm's chest");
                yield break;
            }
            // The pen spot is 1.1 m past the hit, on the side away from the door. A hit at z=4
            // puts it at z=5.1.
            var outside = hit.point + inward * 1.1f;
            outside.y = ZoneSystem.instance.GetGroundHeight(outside);
            var rotation = Quaternion.LookRotation(inward);

            // Three walls around the spot behind the back wall make the pen.
            var pieces = new System.Collections.Generic.List<GameObject>();
            void Place(Vector3 at, Quaternion turn)
            {
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 1f;
                var o = Object.Instantiate(wall, at, turn);
                if (o != null) pieces.Add(o);
            }
            // One wall 1.1 m further out facing inward and two turned walls 1.1 m to each side;
            // the hut's back wall closes the fourth side. In the example above they stand at z=6.2
            // and at x=±1.1.
            Place(outside + inward * 1.1f, rotation);
            Place(outside + side * 1.1f, rotation * Quaternion.Euler(0f, 90f, 0f));
            Place(outside - side * 1.1f, rotation * Quaternion.Euler(0f, 90f, 0f));
            yield return new WaitForSeconds(6f);

            // Both the transform and the rigidbody, if any, are moved to the pen spot.
            var state = farmer.GetComponent<Rigidbody>();
            farmer.transform.position = outside;
            if (state != null) state.position = outside;
            yield return new WaitForSeconds(2f);
            Log.Event($"vc_walltake: cage ready, {farmer.CitizenName} at ({outside.x:0.0}, {outside.z:0.0}), " +
                      $"{Utils.DistanceXZ(farmer.transform.position, chest):0.0} m from the chest, " +
                      $"wall between {!ai.NoWallBetween(chest)}, {pieces.Count(x => x != null)} walls");

            // With a load, delivering some of it counts; without, fetching any seed does.
            var held = 60;
            // With a load, 60 of the item are added and held is re-read, so it counts what was
            // already carried too: 5 carried plus 60 gives 65. Without a load held is unused, and
            // any of the seed in the carry counts as taken.
            if (load) { farmer.Carry.Add(seed, held); farmer.SaveCarry(); held = farmer.Carry.Count(seed); }
            bool Taken() => load
                ? farmer.Carry.Count(seed) < held
                : farmer.Carry.Count(seed) > 0;

            var sawCantReach = false;
            for (var t = 0f; t < PennedSeconds; t += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                if (farmer == null)
                {
                    Clear(pieces);
                    Done("the farmer is gone");
                    yield break;
                }
                // Latches true once the can't-reach status has been seen at any check.
                sawCantReach |= farmer.Status == "$vc_status_cant_reach_hut";
                var now = farmer.transform.position;
                // More than 2.5 m from the pen spot means the worker is out, so a take would say
                // nothing about the wall; the walls are removed and the test ends.
                if (Utils.DistanceXZ(now, outside) > 2.5f)
                {
                    Done($"{farmer.CitizenName} got out of the pen to " +
                         $"({now.x:0.0}, {now.z:0.0}) after {t:0} s: no check");
                    Clear(pieces);
                    yield break;
                }
                // A take while penned is a FAIL either way. With no wall in the way the pen itself
                // is misplaced, so the message says so. Done gets null because the FAIL line is
                // already written.
                if (Taken())
                {
                    if (!ai.NoWallBetween(chest))
                    {
                        Log.Event($"vc_walltake: FAIL {farmer.CitizenName} took {seed} through " +
                                  $"the wall after {t:0} s, {Utils.DistanceXZ(now, chest):0.0} m " +
                                  "from the chest");
                    }
                    else
                    {
                        Log.Event($"vc_walltake: FAIL {farmer.CitizenName} took {seed} from the pen " +
                                  $"after {t:0} s with no wall between: the pen isn't behind a wall");
                    }
                    Clear(pieces);
                    Done(null);
                    yield break;
                }
            }
            // Passing the penned watch gives a PASS, and a separate PASS or FAIL for whether the
            // can't-reach status ever showed.
            Log.Event($"vc_walltake: PASS no {seed} through the wall in {PennedSeconds:0} s " +
                      $"(the can't-reach sign shown: {sawCantReach})");
            Log.Event(sawCantReach
                ? "vc_walltake: PASS the can't-reach sign showed"
                : "vc_walltake: FAIL the farmer never said they can't reach the hut");
            Clear(pieces);

            // With the pen gone the same goods must go through the open way.
            for (var t = 0f; t < FreeSeconds; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                if (farmer != null && Taken())
                {
                    // Even with the pen gone, a take while the wall check still finds a wall
                    // between is a FAIL.
                    Log.Event(!ai.NoWallBetween(chest)
                        ? $"vc_walltake: FAIL {farmer.CitizenName} took {seed} through the wall " +
                          $"with the way open, after {t:0} s"
                        : $"vc_walltake: PASS with the way open {farmer.CitizenName} took {seed} " +
                          $"after {t:0} s, nothing between");
                    Done(null);
                    yield break;
                }
            }
            Done($"with the way open the farmer never fetched {seed} in {FreeSeconds:0} s");
        }

        /// <summary>
        /// The same rule against the Town Hall: its chest is boxed in by four walls and a
        /// jobless settler stands outside, either carrying resin to drop off or sent to
        /// feed the camp's fire with wood from the chest.
        /// </summary>
        private static IEnumerator RunAtHall(bool fuel)
        {
            var which = fuel ? "fuel" : "jobless";
            var hall = ColonyBuilding.All.FirstOrDefault(h =>
                h != null && h.IsValid && h.IsTownHall);
            Citizen settler = null;
            // Polls up to 60 s for an unemployed citizen owned here in the hall's colony; with no
            // hall, settler stays null and the full minute passes.
            for (var waited = 0; settler == null && waited < 60; waited++)
            {
                settler = hall != null
                    ? Citizen.All.FirstOrDefault(c =>
                        c != null && c.IsOwner && !c.Record.IsEmployed
                        && c.Record.ColonyId == hall.ColonyId)
                    : null;
                if (settler == null) yield return new WaitForSeconds(1f);
            }

            var wall = ZNetScene.instance.GetPrefab("woodwall");
            if (hall == null || hall.Storage == null || settler == null || wall == null)
            {
                Done($"nothing to test (hall {hall != null}, jobless settler {settler != null}, " +
                     $"wall {wall != null})");
                yield break;
            }
            var ai = settler.GetComponent<CitizenAI>();
            var chest = hall.transform.position;
            // The box follows the hall's own forward, not a door. With forward (0,0,1) the walls
            // stand at z=±1.1 facing forward and at x=±1.1 turned 90°.
            var inward = hall.transform.forward;
            inward.y = 0;
            inward.Normalize();
            var side = Vector3.Cross(Vector3.up, inward);
            var rotation = Quaternion.LookRotation(inward);
            var turned = rotation * Quaternion.Euler(0f, 90f, 0f);

            // Four walls close the chest in on every side.
            var pieces = new System.Collections.Generic.List<GameObject>();
            void place(Vector3 at, Quaternion turn)
            {
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 1f;
                var o = Object.Instantiate(wall, at, turn);
                if (o != null) pieces.Add(o);
            }
            place(chest + inward * 1.1f, rotation);
            place(chest - inward * 1.1f, rotation);
            place(chest + side * 1.1f, turned);
            place(chest - side * 1.1f, turned);
            yield return new WaitForSeconds(6f);

            var chestInventory = hall.GetComponent<Container>().GetInventory();
            Fireplace fire = null;
            if (fuel)
            {
                ColonyPlaces.Forget();
                // ColonyPlaces.Forget runs before this lookup. The nearest valid fire of the
                // hall's colony is taken, and it must lie within 25 m of the chest.
                fire = ColonyPlaces.Fires(hall.ColonyId)
                    .Where(f => f != null && f.Valid && f.Fire != null)
                    .OrderBy(f => Utils.DistanceXZ(f.Fire.transform.position, chest))
                    .Select(f => f.Fire).FirstOrDefault();
                if (fire == null || Utils.DistanceXZ(fire.transform.position, chest) > 25f)
                {
                    Clear(pieces);
                    Done("no camp fire by the Town Hall");
                    yield break;
                }
                // Empty the colony's stores so the only wood is what is put in the hall's chest.
                foreach (var building in ColonyBuilding.All.Where(
                             b => b != null && b.IsValid && b.ColonyId == hall.ColonyId
                                  && b.Storage != null))
                {
                    building.GetComponent<Container>()?.GetInventory()?.RemoveAll();
                }
                chestInventory.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
                // The fire's fuel value is set to 1 in its ZDO, and ColonyPlaces.Forget runs again
                // after the stores and fuel change.
                fire.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_fuel, 1f);
                ColonyPlaces.Forget();
                Log.Event("vc_walltake: (fuel) the camp's fire is the " +
                          Utils.GetPrefabName(fire.gameObject) + $" at ({fire.transform.position.x:0}," +
                          $" {fire.transform.position.z:0}), " +
                          $"{Utils.DistanceXZ(fire.transform.position, chest):0.0} m from the chest");
            }

            // The settler is grounded 8 m along the hall's forward, and the body's velocity is
            // zeroed along with its position.
            var standingAt = chest + inward * HallStandOff;
            standingAt.y = ZoneSystem.instance.GetGroundHeight(standingAt);
            var settlerBody = settler.GetComponent<Rigidbody>();
            settler.transform.position = standingAt;
            if (settlerBody != null) { settlerBody.position = standingAt; settlerBody.velocity = Vector3.zero; }
            yield return new WaitForSeconds(2f);

            Log.Event($"vc_walltake: box ready ({which}), {settler.CitizenName} at " +
                      $"({standingAt.x:0.0}, {standingAt.z:0.0}), {Utils.DistanceXZ(settler.transform.position, chest):0.0} m " +
                      $"from the Town Hall's chest outside the box, wall between " +
                      $"{!ai.NoWallBetween(chest)}, {pieces.Count(x => x != null)} walls");

            var held = 0;
            // The fuel case forces the TendFire leisure and leaves held at 0. The jobless case
            // adds 20 Resin and re-reads the count, so resin already carried is included.
            if (fuel) { ai.FreeTimeState.ForceForTest(Leisure.TendFire); }
            else
            {
                settler.Carry.Add("Resin", 20);
                settler.SaveCarry();
                held = settler.Carry.Count("Resin");
            }
            // Fuel succeeds when any Wood is in hand; jobless succeeds when the carried Resin
            // drops below held.
            bool carryGot() => fuel
                ? settler.InHand.Count("Wood") > 0
                : settler.Carry.Count("Resin") < held;

            // The start value is kept so the progress lines count only arrivals made while boxed.
            var arrivalsAtStart = ai.Arrivals;
            string everFled = null;
            for (var t = 0f; t < PennedSeconds; t += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                if (settler == null)
                {
                    Clear(pieces);
                    Done("the settler is gone");
                    yield break;
                }
                // Only the first flee or shelter status is kept, prefix stripped:
                // "$vc_status_fleeing" at 12 s becomes "fleeing at 12 s".
                if (everFled == null && (settler.Status == "$vc_status_fleeing"
                                         || settler.Status == "$vc_status_sheltering"))
                {
                    everFled = $"{settler.Status.Replace("$vc_status_", "")} at {t:0} s";
                }
                var now = settler.transform.position;
                // As in the hut test, success while boxed is a FAIL whether or not a wall is found
                // between.
                if (carryGot())
                {
                    var went = !ai.NoWallBetween(chest);
                    var what = fuel
                        ? $"took {settler.InHand.Count("Wood")} Wood for the fire"
                        : $"put {held - settler.Carry.Count("Resin")} {"Resin"} in the chest";
                    Log.Event(went
                        ? $"vc_walltake: FAIL ({which}) {settler.CitizenName} {what} through " +
                          $"the wall after {t:0} s, {Utils.DistanceXZ(now, chest):0.0} m " +
                          "from the chest"
                        : $"vc_walltake: FAIL ({which}) {settler.CitizenName} {what} after {t:0} s " +
                          $"with no wall between: the box isn't closed");
                    Clear(pieces);
                    Done(null);
                    yield break;
                }
                // t grows by exact quarters, so Repeat(t, 5) falls below 0.01 only at 0, 5, 10 and
                // so on, giving a progress line every five seconds.
                if (Mathf.Repeat(t, 5f) < 0.01f)
                {
                    var last = ai.ArrivedGoal;
                    Log.Event($"vc_walltake: ({which}) boxed {t:0} s: {settler.CitizenName} {Utils.DistanceXZ(now, chest):0.0} m " +
                              $"from the chest at ({now.x:0.0}, {now.z:0.0}), " +
                              $"arrivals {ai.Arrivals - arrivalsAtStart}" +
                              $" (the last at ({last.x:0.0}, {last.z:0.0})), status {settler.Status}; {ai.WatchState()}");
                }
                // Re-forces TendFire at 40 s and 80 s; t > 1 skips the start, where it was already
                // forced.
                if (fuel && t > 1f && Mathf.Repeat(t, 40f) < 0.01f) ai.FreeTimeState.ForceForTest(Leisure.TendFire);
            }
            // A settler who fled or sheltered never tried the errand, so an empty record is
            // reported as NO CHECK instead of PASS.
            if (everFled != null)
            {
                Log.Event($"vc_walltake: NO CHECK ({which}) {settler.CitizenName} was {everFled}" +
                          " while boxed: nothing through the wall, but nothing tried either");
                Clear(pieces);
                Done(null);
                yield break;
            }
            Log.Event($"vc_walltake: PASS ({which}) nothing through the wall in {PennedSeconds:0} s");
            Clear(pieces);

            // With the box gone the same errand must get done through the open way.
            for (var t = 0f; t < HallFreeSeconds; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                if (settler != null && carryGot())
                {
                    Log.Event($"vc_walltake: PASS ({which}) with the way open {settler.CitizenName} " + (fuel
                            ? "took the fire's wood"
                            : "put the load in")
                        + $" after {t:0} s");
                    Done(null);
                    yield break;
                }
                // Keep the fire lit and the chest stocked, and send the tender back to it.
                if (fuel && settler != null && Mathf.Repeat(t, 30f) < 0.01f)
                {
                    fire.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_fuel, 1f);
                    var wood = chestInventory.CountItems("$item_wood", -1, true);
                    if (wood < 30) chestInventory.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30 - wood);
                    ColonyPlaces.Forget();
                    ai.FreeTimeState.ForceForTest(Leisure.TendFire);
                }
            }
            // Reaching the end without the errand done gives a FAIL through Done.
            Done($"({which}) with the way open nothing was " +
                 $"{(fuel ? "taken for the fire" : "put in the chest")} in {HallFreeSeconds:0} s");
        }
    }
}
