/*
 * Runs a seat test in a test world for the nearest hut of a given kind. The console Run finds that
 * hut and starts a coroutine. The coroutine gathers the seats inside the hut and the settlers of
 * the hut's colony. It marks those seats in FreeTimeRoutine.SeatsHeldForTest for the whole run and
 * puts every settler into a stroll. By default it then sends a rotating settler from a spot
 * outside the door (DoorOutside) to each seat and waits for him to sit. With "benchtop" it hands
 * the settlers to FromTheBenchTop instead, which ends by running StretchOnTheBenchTop on a bench
 * it places itself. Every result is a Log.Event line, and each run ends with "done".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_seattest &lt;meadhall | sleephouse&gt; [benchtop]. Finds the seats of the nearest hut of that kind (within 40 m), sends one of
    /// that hut's colony's settlers to each of them from outside the door, and waits for him to sit down. Plain "will he sit on an empty
    /// seat within 40 seconds" is the default; "benchtop" puts him on a bench's top first and has him get up within 5 seconds once let go.
    /// One line a seat, PASS or FAIL, and a count at the end.
    /// </summary>
    internal sealed class SeatTestCommand : ConsoleCommand
    {
        public override string Name => "vc_seattest";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_seattest <hut>' sends a settler of its colony to each seat inside the nearest hut of that kind (within 40 m), from outside its door, and says which seats they sat on within 40 s each";

        public override bool IsCheat => true;

        /// <summary>
        /// Needs a local player and must not be refused by DevHelpers.RefuseOutsideTestWorld. The
        /// first word is turned into a hut type by DevHelpers.TypeByWord. A missing or unknown word
        /// stops here with a usage line.
        /// </summary>
        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (p == null || DevHelpers.RefuseOutsideTestWorld(Name)) return;
            var type = args is { Length: > 0 } ? DevHelpers.TypeByWord(args[0]) : null;
            if (type == null)
            {
                BuildCommand.Print("vc_seattest: say which hut, e.g. vc_seattest meadhall");
                return;
            }
            // Sorting by distance first makes the 40 m predicate pick the nearest hut. If the
            // nearest one is farther than 40 m, every other one is too, so the result is null.
            var hut = ColonyBuilding.All.Where(b => b != null && b.IsValid && b.TypeId == type.Id)
                .OrderBy(b => Vector3.Distance(b.transform.position, p.transform.position))
                .FirstOrDefault(b => Vector3.Distance(b.transform.position, p.transform.position) <= 40f);
            if (hut == null) { BuildCommand.Print("vc_seattest: no " + type.Id + " within 40 m"); return; }
            // If args were null the command already returned above, so args is non-null here. Only
            // an exact, lowercase "benchtop" second word switches modes; anything else runs the
            // default test.
            bool onTop = args.Length > 1 && args[1] == "benchtop";
            // The test runs as a coroutine on the plugin so that its waits of many seconds don't
            // hold up the console.
            Plugin.Instance.StartCoroutine(LifeTest.Guarded(Run(hut, onTop)));
        }

        /// <summary>
        /// Every seat inside the hut, a settler of that hut's colony sent at each one from outside the door. Says which seats they
        /// sat on within 40 s each. "benchtop" instead first puts them on the bench's top and checks that they get up again.
        /// </summary>
        private static IEnumerator Run(ColonyBuilding hut, bool benchTop)
        {
            Log.Event($"vc_seattest: starting at {hut.TypeId} {hut.Id} level {hut.Level}{(benchTop ? " (from the bench top)" : "")}");
            var site = hut.GetComponent<ConstructionModule>();
            // With no ConstructionModule or no footprint, room is null and every seat belonging to
            // the site counts.
            var room = site != null ? site.RoomFootprint : null;
            // Only the seats inside the room: a bench out on the porch shouldn't make him sit outdoors, for a test's sake. Sorted by position so the run is the same run every time.
            var chairs = UnityEngine.Object.FindObjectsByType<Chair>(FindObjectsSortMode.None)
                .Where(c => c != null && c.m_attachPoint != null
                    && c.GetComponentInParent<Piece>() != null
                    && PiecePlacer.SiteOf(c.GetComponentInParent<Piece>().gameObject) == hut.Id
                    && (room == null || room.Contains(CoreVectors.V(c.m_attachPoint.position))))
                .OrderBy(c => c.m_attachPoint.position.x).ThenBy(c => c.m_attachPoint.position.z)
                .ToList();
            // The settlers of the hut's colony that have a free-time routine.
            var settlers = Citizen.All.Where(c => c != null && c.ColonyId == hut.ColonyId && c.IsOwner && !c.Record.Arriving
                && c.GetComponent<CitizenAI>()?.FreeTimeState != null).ToList();
            // Both lists must be non-empty, and the rotation below divides by settlers.Count, so
            // an empty list has to end the run here.
            if (chairs.Count == 0 || settlers.Count == 0)
            {
                Log.Event($"vc_seattest: FAIL nothing to test ({chairs.Count} seats inside, {settlers.Count} settlers of the colony here)");
                Log.Event("vc_seattest: done");
                yield break;
            }
            // Computed once and reused as the start spot for every seat and as the place where
            // bystanders are moved to.
            var outside = DoorOutside(hut, site);
            ColonyPlaces.Forget();

            int pass = 0, n = 0;
            // Hold the seats under test for the whole run and put the lot in their free time, so the test can send them one by one.
            FreeTimeRoutine.SeatsHeldForTest = new HashSet<Chair>(chairs);
            foreach (var s in settlers) s.GetComponent<CitizenAI>()?.FreeTimeState?.ForceForTest(Leisure.Stroll);
            // Gives the forced stroll five seconds to take effect before the first sitter is
            // picked.
            yield return new WaitForSeconds(5f);
            if (benchTop)
            {
                try
                {
                    // Stepping the nested iterator here forwards each of its waits to Unity. It
                    // also keeps them inside this try, so the held seats are released once it
                    // finishes or throws.
                    var top = FromTheBenchTop(chairs, settlers, outside);
                    while (top.MoveNext()) yield return top.Current;
                }
                finally { FreeTimeRoutine.SeatsHeldForTest = null; }
                Log.Event("vc_seattest: done");
                yield break;
            }
            try
            {
            foreach (var chair in chairs)
            {
                // Seats are numbered from 1 in the log. At the end n is the number of seats tried,
                // including seats that found no settler.
                int i = ++n;
                Citizen sitter = null;
                // Tries up to 30 times, one second apart. The rotation starts at index i % count.
                // With 3 settlers, seat 1 tries them in order 1, 2, 0; seat 2 in order 2, 0, 1;
                // seat 3 in order 0, 1, 2.
                for (float w = 0; sitter == null && w < 30f; w++)
                {
                    // A different sitter each time, so nobody's free time is held up by an earlier seat.
                    sitter = settlers.Skip(i % settlers.Count).Concat(settlers.Take(i % settlers.Count))
                        .FirstOrDefault(c => c != null && c.GetComponent<CitizenAI>().FreeTimeState.Active);
                    if (sitter == null) yield return new WaitForSeconds(1f);
                }
                if (sitter == null)
                {
                    Log.Event($"vc_seattest: FAIL seat {i}: no settler in their free time");
                    continue;
                }
                var pose = sitter.GetComponent<SettlerPose>();
                var routine = sitter.GetComponent<CitizenAI>().FreeTimeState;
                // Anyone still held in a pose is first stood up at the door spot, then moved there
                // outright.
                if (pose != null && pose.Held) pose.StandAt(outside);
                sitter.transform.position = outside;
                yield return new WaitForSeconds(1f); // out from under any seat he was on
                bool sat = false;
                float waited = 0;
                try
                {
                    // The forced seat is always cleared by the finally, even if the wait loop
                    // throws.
                    routine.ForceSeatForTest(chair);
                    // sat is assigned inside the condition at each 0.5 s poll. Once waited reaches
                    // 40 the assignment is skipped, so sat keeps the false from the last poll that
                    // kept the loop going.
                    while (waited < 40f && !(sat = pose != null && pose.Current == SettlerPose.Kind.Seat && pose.Held
                        && pose.Point == chair.m_attachPoint))
                    {
                        // Clear the seat of everyone else: a seat under test that's taken gets walked to, which is a different test.
                        foreach (var other in settlers)
                            if (other != null && other != sitter
                                && Vector3.Distance(other.transform.position, chair.m_attachPoint.position) <= 1.5f)
                            {
                                Log.Event($"vc_seattest: {other.CitizenName} stood at the seat under test; out by the door");
                                // Any other settler within 1.5 m of the seat is moved to the door
                                // and set strolling again. This is re-checked at every poll.
                                other.GetComponent<CitizenAI>()?.PlaceForTest(outside);
                                other.GetComponent<CitizenAI>()?.FreeTimeState?.ForceForTest(Leisure.Stroll);
                            }
                        yield return new WaitForSeconds(0.5f);
                        waited += 0.5f;
                    }
                }
                finally { routine.ClearSeatForTest(); }
                // The horizontal offset of the seat from the hut's own position, which the log
                // calls the chest.
                var off = chair.m_attachPoint.position - hut.transform.position;
                string where = $"({off.x:0.0}, {off.z:0.0}) from the chest, on {Utils.GetPrefabName(chair.transform.root.gameObject)}";
                if (sat) pass++;
                // Only read on a FAIL. A held seat pose that is not this chair's attach point
                // means he sat somewhere else.
                string other2 = pose != null && pose.Held && pose.Current == SettlerPose.Kind.Seat
                    ? ", sat on another seat instead" : "";
                Log.Event($"vc_seattest: {(sat ? "PASS" : "FAIL")} seat {i} {where}: {sitter.CitizenName} " +
                    (sat ? $"sat down after {waited:0.0} s"
                         : $"didn't sit within 40 s (pose {pose?.Current}{other2}, " +
                           $"{Utils.DistanceXZ(sitter.transform.position, chair.m_attachPoint.position):0.0} m from it, at " +
                           $"({(sitter.transform.position - hut.transform.position).x:0.0}, {(sitter.transform.position - hut.transform.position).z:0.0}) from the chest)"));
                // Each sitter is released into a stroll and given 3 s before the next seat, so the
                // rotation can find him free again.
                routine.ForceForTest(Leisure.Stroll); // back in their day's business
                yield return new WaitForSeconds(3f);
                sitter = null;
            }
            }
            finally { FreeTimeRoutine.SeatsHeldForTest = null; }
            // Seats that had no free settler count toward n but not toward pass.
            Log.Event($"vc_seattest: {pass} of {n} seats sat on");
            Log.Event("vc_seattest: done");
        }

        /// <summary>
        /// Each seat again, with a settler put on the bench's own top first: whether he sits from there within 15 s, and whether he
        /// gets up within 5 s once let go. A sit that started from the floor isn't counted. Then the stretch and the sit-down on
        /// a bench of the test's own.
        /// </summary>
        private static IEnumerator FromTheBenchTop(List<Chair> chairs, List<Citizen> settlers, Vector3 outside)
        {
            // Rays only hit colliders on the "piece" layer, so the ground and the settlers don't
            // stop them.
            int pieceMask = LayerMask.GetMask("piece");
            int pass = 0, n = 0, skipped = 0;
            foreach (var chair in chairs)
            {
                // The top: the first hit of the seat's own piece straight down from above the seat.
                var own = chair.GetComponentInParent<Piece>();
                var point = chair.m_attachPoint.position;
                // The ray starts 1.2 m above the attach point and runs 2 m down, so it looks for a
                // top between 1.2 m above and 0.8 m below the seat. Sorting by distance makes the
                // highest hit on the seat's own piece the top.
                var hits = Physics.RaycastAll(point + Vector3.up * 1.2f, Vector3.down, 2f, pieceMask, QueryTriggerInteraction.Ignore);
                RaycastHit? onIt = null;
                foreach (var h in hits.OrderBy(h => h.distance))
                    if (h.collider != null && h.collider.GetComponentInParent<Piece>() == own) { onIt = h; break; }
                // A skipped seat gets no number, so n counts only seats that have a top.
                if (onIt == null) continue; // no top of its own above the seat, so nothing to prove on it

                int i = ++n;
                Citizen sitter = null;
                for (float w = 0; sitter == null && w < 30f; w++)
                {
                    sitter = settlers.Skip(i % settlers.Count).Concat(settlers.Take(i % settlers.Count))
                        .FirstOrDefault(c => c != null && c.GetComponent<CitizenAI>().FreeTimeState.Active);
                    if (sitter == null) yield return new WaitForSeconds(1f);
                }
                if (sitter == null)
                {
                    Log.Event($"vc_seattest: FAIL bench top {i}: no settler in their free time");
                    continue;
                }
                var pose = sitter.GetComponent<SettlerPose>();
                var routine = sitter.GetComponent<CitizenAI>().FreeTimeState;
                if (pose != null && pose.Held) pose.StandAt(outside);
                yield return new WaitForSeconds(0.5f);

                // Five centimetres above the hit point, so he starts just over the surface rather
                // than inside it.
                var top = onIt.Value.point + Vector3.up * 0.05f;
                bool sat = false;
                float waited = 0;
                var got = Vector3.zero;
                try
                {
                    routine.ForceSeatForTest(chair);
                    // Put him atop the bench once, then wait for him to sit from there.
                    sitter.transform.position = top;
                    var rb = sitter.GetComponent<Rigidbody>();
                    // The rigidbody is moved too and its velocity zeroed, so he starts at rest on
                    // the top.
                    if (rb != null) { rb.position = top; rb.linearVelocity = Vector3.zero; }
                    // Polled every 0.25 s, which is at most 60 checks. As in the default test, sat
                    // keeps the false from the last check when time runs out.
                    while (waited < 15f && !(sat = pose != null && pose.Current == SettlerPose.Kind.Seat && pose.Held
                        && pose.Point == chair.m_attachPoint))
                    {
                        yield return new WaitForSeconds(0.25f);
                        waited += 0.25f;
                    }
                    if (sat)
                    {
                        // He stays seated for 2 s before the seat is let go.
                        yield return new WaitForSeconds(2f);
                        // Let go, then see whether he gets up.
                        routine.ClearSeatForTest();
                        routine.ForceForTest(Leisure.Stroll);
                        // The deadline is the point of a regression test: a settler wedged on the top fails the run instead of hanging it.
                        waited = 0;
                        // pose is non-null here because sat needs it. Polling every 0.05 s, he has
                        // up to 5 s to leave the held pose.
                        while (waited < 5f && pose.Held) { yield return new WaitForSeconds(0.05f); waited += 0.05f; }
                        got = sitter.transform.position;
                    }
                }
                finally { routine.ClearSeatForTest(); }
                // What the seat recorded when he sat is the floor he was already on, not the bench's top, and then
                // nothing about this seat was tested at all: say so, and don't let it count for or against the hut.
                if (sat && SettlerPose.SeatPieceUnder(pose.SatDownFrom) == null)
                {
                    Log.Event($"vc_seattest: bench top {i}: {sitter.CitizenName} sat down from the floor at ({pose.SatDownFrom.x:0.0}, " +
                        $"{pose.SatDownFrom.y:0.0}, {pose.SatDownFrom.z:0.0}), not the bench top (not counted)");
                    yield return new WaitForSeconds(3f);
                    skipped++;
                    continue;
                }
                // An empty string means nothing seat-like is under where he got up. PASS needs
                // that, and also that he sat and is no longer held.
                string onWhat = sat ? WatchdogRunner.SeatUnder(got, pose) : "";
                bool ok = sat && !pose.Held && onWhat.Length == 0;
                if (ok) pass++;
                Log.Event($"vc_seattest: {(ok ? "PASS" : "FAIL")} bench top {i} on {Utils.GetPrefabName(own.gameObject)}: {sitter.CitizenName} " +
                    (!sat ? $"didn't sit from the bench top within 15 s (pose {pose?.Current})"
                        : (pose.Held ? "didn't get up within 5 s"
                            : $"sat from ({pose.SatDownFrom.x:0.0}, {pose.SatDownFrom.y:0.0}, {pose.SatDownFrom.z:0.0}) on the bench top, " +
                              $"{pose.SatDownFrom.y - point.y:0.0} m above the seat, and got up at " +
                              $"({got.x:0.0}, {got.y:0.0}, {got.z:0.0}){(onWhat.Length > 0 ? ", on the " + onWhat : ", off it")}")));
                yield return new WaitForSeconds(3f);
                sitter = null;
            }
            // For example, 4 seats tried with 1 skipped and 2 passed prints "2 of 3".
            Log.Event($"vc_seattest: {pass} of {n - skipped} got up off the bench top{(skipped > 0 ? $" ({skipped} sat from the floor, not counted)" : "")}");

            // Then the stretch and the sit-down, each started from the top of a bench of the test's own.
            var stretchRun = StretchOnTheBenchTop(chairs, settlers, outside, pieceMask);
            while (stretchRun.MoveNext()) yield return stretchRun.Current;
        }

        /// <summary>
        /// A settler put on the top of a bench of the test's own and made to stretch or to sit down there: says whether he does it,
        /// where, and what piece is under him.
        /// </summary>
        private static IEnumerator StretchOnTheBenchTop(List<Chair> chairs, List<Citizen> settlers, Vector3 outside, int pieceMask)
        {
            // 6 m beyond the door, away from the middle of the hut's seats.
            var free = chairs.Count > 0 ? chairs.Aggregate(Vector3.zero, (sum, c) => sum + c.m_attachPoint.position) / chairs.Count : outside;
            // The direction runs horizontally from the centre of the seats to the door spot. If
            // that is under 0.1 m long, world forward is used instead. With the centre at (0, 0)
            // and the door spot at (3, 4) in x and z, the bench goes to (6.6, 8.8), at the door
            // spot's ground height.
            var awayFromIt = outside - free;
            awayFromIt.y = 0;
            var spotForBench = outside + (awayFromIt.sqrMagnitude > 0.01f ? awayFromIt.normalized : Vector3.forward) * 6f;
            // The bench is always removed in the finally below, including on the early exits.
            var bench = DevHelpers.Spawn("piece_bench01", spotForBench);
            try
            {
                var chair = bench != null ? bench.GetComponentInChildren<Chair>() : null;
                if (chair == null || chair.m_attachPoint == null)
                {
                    Log.Event("vc_seattest: FAIL on the spot: no bench of the test's own could be put down");
                    yield break;
                }
                // The top is read only after the bench has had one second to settle.
                yield return new WaitForSeconds(1f); // let the bench settle before reading its top
                // Where the top is: the first hit of the bench's own piece straight down from above the seat.
                var own = chair.GetComponentInParent<Piece>();
                var point = chair.m_attachPoint.position;
                RaycastHit? onIt = null;
                foreach (var h in Physics.RaycastAll(point + Vector3.up * 1.2f, Vector3.down, 2f, pieceMask, QueryTriggerInteraction.Ignore)
                             .OrderBy(h => h.distance))
                    if (h.collider != null && h.collider.GetComponentInParent<Piece>() == own) { onIt = h; break; }
                if (onIt == null)
                {
                    Log.Event("vc_seattest: FAIL on the spot: the test's bench has no top to stand on");
                    yield break;
                }
                // The same way of finding a top as in FromTheBenchTop, including the 5 cm lift.
                var top = onIt.Value.point + Vector3.up * 0.05f;

                int n = 0;
                // Two stretches, then two sit-downs.
                var asked = new[] { true, true, false, false };
                foreach (var stretch in asked)
                {
                    // i starts at 0, so the rotation begins with the first settler. The log
                    // numbers the tries from 1 using the incremented n.
                    int i = n++;
                    var who = settlers.Skip(i % settlers.Count).Concat(settlers.Take(i % settlers.Count))
                        .FirstOrDefault(c => c != null && c.GetComponent<CitizenAI>().FreeTimeState.Active && !(c.GetComponent<SettlerPose>()?.Held ?? false));
                    // With no free, unheld settler this try is skipped without a log line, though
                    // n still counts it.
                    if (who == null) continue;
                    var routine = who.GetComponent<CitizenAI>().FreeTimeState;
                    var pose = who.GetComponent<SettlerPose>();
                    // Everyone else out by the door.
                    foreach (var o in settlers) if (o != null && o != who) o.GetComponent<CitizenAI>()?.PlaceForTest(outside);
                    if (stretch) routine.ForceForTest(Pastime.Stretch);
                    else routine.ForceForTest(Leisure.SitDown);
                    who.transform.position = top;
                    var rb = who.GetComponent<Rigidbody>();
                    if (rb != null) { rb.position = top; rb.linearVelocity = Vector3.zero; }
                    // After 0.1 s his position is recorded as where he chose from. If that is not
                    // over a seat piece, the try is logged as not counted.
                    yield return new WaitForSeconds(0.1f);
                    // Where he is once put there, before his routine moves him.
                    var chose = who.transform.position;
                    yield return new WaitForSeconds(2.5f); // time for his routine to act on it
                    var what = stretch ? "stretch" : "sit down";
                    if (SettlerPose.SeatPieceUnder(chose) == null)
                    {
                        Log.Event($"vc_seattest: on the spot {n}: {who.CitizenName} was off the bench's top before they chose to {what} (not counted)");
                    }
                    else
                    {
                        // Whether he does what he was asked, and what piece is under where he does it.
                        var spot = routine.SpotForTest;
                        var atHim = who.transform.position;
                        // A stretch is judged by the spot his routine picked (SpotForTest), a
                        // sit-down by where he is. low is the seat piece under that place, and
                        // PASS means there is none.
                        bool doing = stretch ? routine.CurrentPastime == Pastime.Stretch
                                             : routine.Doing == Leisure.SitDown;
                        var low = doing ? SettlerPose.SeatPieceUnder(stretch ? spot : atHim) : null;
                        bool okSpot = low == null;
                        string did = $"vc_seattest: {(okSpot ? "PASS" : "FAIL")} on the spot {n} ({what}): {who.CitizenName} " +
                            (!doing ? $"does something else ({routine.Doing}) at ({atHim.x:0.0}, {atHim.y:0.0}, {atHim.z:0.0})"
                                : $"does it at ({(stretch ? spot : atHim).x:0.0}, {(stretch ? spot : atHim).y:0.0}, {(stretch ? spot : atHim).z:0.0})" +
                                  (low != null ? ", on the " + Utils.GetPrefabName(low.gameObject) : ", off the bench"));
                        Log.Event(did);
                    }
                    // Stands him up and sends him strolling before the next try.
                    if (pose != null) pose.Stand();
                    routine.ForceForTest(Leisure.Stroll);
                    yield return new WaitForSeconds(2f);
                }
            }
            finally
            {
                // The test's own bench goes again.
                var z = bench != null ? bench.GetComponent<ZNetView>() : null;
                // This client claims the bench's network view before destroying it through the
                // scene. This only happens if the view is valid.
                if (z != null && z.IsValid()) { z.ClaimOwnership(); ZNetScene.instance.Destroy(bench); }
            }
        }

        /// <summary>A spot just outside the hut's door, on the ground.</summary>
        private static Vector3 DoorOutside(ColonyBuilding hut, ConstructionModule site)
        {
            var chest = hut.transform.position;
            // Of this hut's doors, the one farthest from the hut's position in the horizontal
            // plane is used. With no door, a point 8 m along the hut's forward is used instead.
            var door = UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None)
                .Where(d => d != null && PiecePlacer.SiteOf(d.gameObject) == hut.Id)
                .OrderByDescending(d => Utils.DistanceXZ(d.transform.position, chest)).FirstOrDefault();
            var doorPos = door != null ? door.transform.position : chest + hut.transform.forward * 8f;
            // The spot is 2 m past the door, along the flat line from the chest. With the chest at
            // (0, 0, 0) and the door at (0, 1, 5), the spot is at (0, 1, 7) before snapping. A
            // door straight above the chest gives a zero direction, and the spot is then the door
            // itself.
            var outward = doorPos - chest; outward.y = 0;
            var outside = doorPos + outward.normalized * 2f;
            // The height is replaced with the ground height, so the spot stands on the ground.
            outside.y = ZoneSystem.instance.GetGroundHeight(outside);
            return outside;
        }
    }
}
