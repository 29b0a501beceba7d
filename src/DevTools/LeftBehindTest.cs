/*
 * Runs a long Unity coroutine in the live world that steps through lost-camp scenarios and logs a
 * PASS or FAIL for each through Check, which counts into two static tallies. Run moves the player
 * with Go, raises town halls with Found, breaks them with Remove and drives LeftBehindWatch
 * through its test hooks (LookNow, ClockForTest, HurryForTest), so results come in seconds rather
 * than game hours. Every settler id and colony id it creates goes into two sets. The finally block
 * restores the watch's settings and hands both sets to CleanUp, which removes the matching halls
 * and settlers. A failed precondition ends the run early with a FAIL, but cleanup still runs.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using static VikingColonies.Gui.Windows;

namespace VikingColonies.DevTools
{
    // Walks through what becomes of a lost camp's settlers. They set out for their builder's next
    // camp, and go on foot where someone can see them. With no camp of their owner's anywhere they
    // stay without a colony. A camp raised again in place takes its colony over, and another
    // player's camp never does. The test raises and breaks down its own camps and removes them
    // afterwards. The settler watch looks only at the settlers it made.
    internal static class LeftBehindTest
    {
        /// <summary>
        /// Pass and fail tallies shared by every Check call; Run resets them at its start, so they
        /// describe only the latest run.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        /// <summary>
        /// Builder ids for other players. Stranger builds camps E and F and the camp raised over H,
        /// StrangerG builds only camp G and its rebuild, and StrangerH builds only camp H and its
        /// hut. Each scenario therefore controls which camps its settlers' owner has.
        /// </summary>
        private const long Stranger = 4242424242424242L;
        private const long StrangerG = 4242424242424243L;
        private const long StrangerH = 4242424242424244L;

        public static IEnumerator Run(Player player)
        {
            // Reset first so the totals logged in the finally block count only this run.
            s_pass = s_fail = 0;
            Log.Event("vc_leftbehindtest: starting");
            // God mode keeps the player from harm during the many teleports; the finally block
            // does not touch this setting.
            if (!player.InGodMode()) player.SetGodMode(true);

            // The watch's settings are saved here so the finally block can put them back, however
            // the run ends.
            bool onWas = LeftBehindWatch.OnInTestWorlds;
            HashSet<string> onlyWas = LeftBehindWatch.OnlyForTest;
            var ids = new HashSet<string>();       // the settlers this test is about
            var colonies = new HashSet<string>();  // the camps it raised
            LeftBehindWatch.OnInTestWorlds = true;
            // The watch is handed this exact set object, not a copy, so every later ids.Add or
            // ids.Remove changes which settlers it looks at without assigning again.
            LeftBehindWatch.OnlyForTest = ids;

            Vector3 home = player.transform.position;
            long me = player.GetPlayerID();

            try
            {
                // camp A stands near the player and is broken down; camp B is founded 600 m away
                ColonyBuilding a = null;
                // Coroutines can't return a value, so Found hands the camp back through this
                // callback; a stays null when the hall never reports itself founded.
                yield return Found(player, home + Forward(player) * 8f, me, got => a = got);
                List<Citizen> fromA = Members(a);
                // Members returns an empty list for a null camp, so fromA.Count is safe before the
                // null test. At least two settlers are needed, one to carry goods and one to hire.
                if (a == null || fromA.Count < 2) { Check($"Camp A is founded with its settlers ({fromA.Count})", false); yield break; }
                colonies.Add(a.ColonyId);
                foreach (Citizen c in fromA) ids.Add(c.Id);
                yield return new WaitForSeconds(4f);
                // The pass needs every founder's record to name the local player as owner; any
                // other owner is printed by id in the message.
                Check("Settlers remember whose they are while their camp stands (owners: " + string.Join(", ", fromA.Select(c => c.Record.Owner == me ? "the builder" : c.Record.Owner.ToString())) + ")", fromA.All(c => c.Record.Owner == me));

                // one carries wood and ore and another is given a job: the wood goes along, the job
                // is lost, and the ore stays at the old camp in a cairn of theirs
                LeftBehindWatch.LookNow();
                // Both indices are in range because the guard above needs at least two settlers.
                Citizen carrier = fromA[0], hired = fromA[1];
                // Ids and the name are kept as plain strings, because later steps find these
                // settlers again through records, the roster and cairns rather than through these
                // Citizen objects.
                string carrierId = carrier.Id, hiredId = hired.Id;
                string carrierName = carrier.CitizenName;
                carrier.Carry.Add("Wood", 12);
                carrier.Carry.Add("CopperOre", 10);
                // SaveCarry writes the load into the settler's record; the checks after the move
                // read carry from the record, so an unsaved load would not show there.
                carrier.SaveCarry();
                // The job sits 10 m from camp A. After the move the hired settler's record must
                // report not employed.
                hired.SetWorkForTest("test-hut", a.transform.position + Vector3.right * 10f, "lumberjack");

                // The position is kept before the hall is removed, because it later anchors the
                // walk distance and the search for the ore cairn.
                Vector3 aPos = a.transform.position;
                Remove(a.gameObject);

                // Looks 600 m away so that A's settlers are far from the player when camp B is
                // founded.
                Vector3? spot = DrySpot(aPos, 600f);
                if (spot == null) { Check("A dry meadow 600 m from camp A to raise camp B", false); yield break; }
                yield return Go(player, spot.Value);

                // with nobody near A's settlers, founding camp B sets them all out for it at once
                bool unloaded = !Citizen.All.Any(c => c != null && ids.Contains(c.Id));
                ColonyBuilding b = null;
                // SetOutCount is a running total, so each check uses its difference from this
                // baseline.
                int setOutAt = LeftBehindWatch.SetOutCount;
                // Pushes the watch's own periodic look an hour away, as the check message says, so
                // any setting out within the next seconds must come from camp B's founding.
                LeftBehindWatch.ClockForTest = 60 * 60;
                float foundAt = Time.time;
                yield return Found(player, player.transform.position + Forward(player) * 8f, me, got => b = got);
                if (b == null) { Check("Camp B is founded 600 m away", false); yield break; }
                colonies.Add(b.ColonyId);
                // Passes a copy of ids so that ids growing later can't change what this check
                // counts as the builder's own settlers.
                FoundersOnlyMakeUp(b, new HashSet<string>(ids), "B, 600 m from A with nobody near A's settlers");

                // each one's arrival is due after the walk from camp A to camp B
                float sawAt = Time.time;
                while (LeftBehindWatch.SetOutCount - setOutAt < ids.Count && Time.time - sawAt < 10f) yield return new WaitForSeconds(0.5f);
                // The poll just above stops once all have set out or after 10 s, whichever comes
                // first. A shortfall then shows as a count below ids.Count rather than as a hang.
                Check($"Camp B's founding makes the host look for them at once ({LeftBehindWatch.SetOutCount - setOutAt} of {ids.Count} set out " +
                      $"by {Time.time - foundAt:0} s after it was placed, its founding took up to {sawAt - foundAt:0} s of that; the watch's own " +
                      "look an hour off)", LeftBehindWatch.SetOutCount - setOutAt == ids.Count);
                LeftBehindWatch.ClockForTest = 60; // a steady rate again, for the walks below
                LeftBehindWatch.LookNow();         // and nothing pending from the earlier look over
                // Network time in seconds; subtracting it from a record's Arrives gives the
                // seconds left on the way.
                double now = ZNet.instance.GetTimeSeconds();
                // Records are read from each settler's ZDO, because their bodies may not be loaded
                // this far away. RecordOf can return null, and every use below checks for that.
                List<CitizenRecord> due = ids.Select(id => LeftBehindWatch.RecordOf(LeftBehindWatch.SettlerZdo(id))).ToList();
                // The expected walk time for the ground distance between the two halls. Each
                // record's Arrives must be within 30 s of now plus this value.
                double due0 = LeftBehind.TravelSeconds(Utils.DistanceXZ(aPos, b.transform.position), 30 * 60);
                CitizenRecord carrierRec = due.FirstOrDefault(r => r != null && r.Id == carrierId);
                CitizenRecord hiredRec = due.FirstOrDefault(r => r != null && r.Id == hiredId);
                Check($"With camp B founded since camp A was lost, all {ids.Count} of A's settlers set out for it at once, nobody near them " +
                      $"(unloaded: {unloaded}; set out {LeftBehindWatch.SetOutCount - setOutAt}; of colony B: {due.Count(r => r != null && r.ColonyId == b.ColonyId)}; " +
                      $"due in {string.Join(", ", due.Where(r => r != null).Select(r => LeftBehind.OnTheWay(r.Arrives) ? (r.Arrives - now).ToString("0") : "-"))} s " +
                      $"(-: not on the way), the walk's time {due0:0} s; owners {string.Join(", ", due.Where(r => r != null).Select(r => r.Owner == me ? "the builder" : r.Owner.ToString()))})",
                      unloaded && LeftBehindWatch.SetOutCount - setOutAt == ids.Count && due.All(r => r != null && r.ColonyId == b.ColonyId &&
                          Math.Abs(r.Arrives - now - due0) < 30 && r.Status == "$vc_status_on_way"));
                // The carrier's load is deserialized from its record string, so the 12 wood must
                // have come through the move. The hired settler passes only if no longer employed.
                Check("They keep what they carry and lose the old job (carrier: '" + carrierRec?.Carry + "'; the hired one's job '" + hiredRec?.Job +
                      "', workplace '" + hiredRec?.Workplace + "')", carrierRec != null && CarryLoad.Deserialize(carrierRec.Carry).Count("Wood") == 12 &&
                      hiredRec != null && !hiredRec.IsEmployed);
                // LeftOre also removes every cairn it counts, so it must be called exactly once
                // per camp.
                int oreLeft = LeftOre(aPos, carrierName);
                // The pass needs all 10 copper ore out of the carry and exactly 10 in the
                // settler's cairn by camp A.
                Check("...but what the game won't let through a portal stays at the old camp (copper ore still carried: " +
                      $"{(carrierRec != null ? CarryLoad.Deserialize(carrierRec.Carry).Count("CopperOre") : -1)}; in a cairn of theirs by camp A: {oreLeft})",
                      carrierRec != null && CarryLoad.Deserialize(carrierRec.Carry).Count("CopperOre") == 0 && oreLeft == 10);
                TownHallModule hallB = b.GetComponent<TownHallModule>();
                // A moment for camp B's roster to take in the settlers on the way before it is
                // read.
                yield return new WaitForSeconds(1f);

                // camp B's People tab lists them on the way
                List<RosterEntry> listed = ids.Select(id => hallB.Roster.Get(id)).ToList();
                // Each roster entry must exist, be marked on the way and not be marked missing.
                Check($"Camp B's People tab lists them on the way at once ({listed.Count(e => e != null && LeftBehind.OnTheWay(e.Arrives) && !e.IsMissing)} of {ids.Count})",
                      listed.All(e => e != null && LeftBehind.OnTheWay(e.Arrives) && !e.IsMissing));

                // their time up, the host moves them to camp B's edge, but not while the player is by the camp
                int movedBefore = LeftBehindWatch.MovedCount;
                // Makes their arrival due, as this step's heading says. The LookNow after the wait
                // runs with the player still by camp B, so nobody should be moved then.
                LeftBehindWatch.HurryForTest();
                yield return new WaitForSeconds(6f);
                LeftBehindWatch.LookNow();
                // Counted from the same baseline as movedFar, so a move made while near would also
                // raise the far count.
                int movedNear = LeftBehindWatch.MovedCount - movedBefore;
                Vector3 byCamp = player.transform.position;
                // Falls back to a point straight ahead when no dry meadow is found 160 m away.
                yield return Go(player, DrySpot(byCamp, 160f) ?? byCamp + Forward(player) * 160f);
                LeftBehindWatch.LookNow();
                int movedFar = LeftBehindWatch.MovedCount - movedBefore;
                // Back by camp B so the moved settlers load around the player for the next check.
                yield return Go(player, byCamp);
                Check("Their time up and nobody near them, the host moves them to camp B's edge, but only out of every player's sight " +
                      $"(moved with the player by the camp: {movedNear}; with the player 160 m off: {movedFar} of {ids.Count})",
                      movedNear == 0 && movedFar == ids.Count);

                // by now they're on the ground at camp B's edge
                List<Citizen> atB = new List<Citizen>();
                // Polls once a second for up to 60 s until every test settler has a loaded Citizen
                // nearby.
                float waited = 0f;
                while (waited < 60f && atB.Count < ids.Count)
                {
                    yield return new WaitForSeconds(1f);
                    waited += 1f;
                    atB = Citizen.All.Where(c => c != null && ids.Contains(c.Id)).ToList();
                }
                Citizen onGround = atB.FirstOrDefault(c => c.Id == carrierId);
                // Ground distance from camp B's hall to the farthest settler. The pass needs it at
                // most 43 m, and -1 when nobody is loaded.
                float farthest = atB.Count > 0 ? atB.Max(c => Utils.DistanceXZ(c.transform.position, b.transform.position)) : -1f;
                // Reads only the first settler's words, for the log message.
                string doingOrigin = atB.Count > 0 ? ZdoDoing(atB[0]) : "";
                Check($"They appear at camp B's edge and walk in (here {atB.Count} of {ids.Count}, farthest {farthest:0} m from the camp, " +
                      $"arriving: {atB.Count(c => c.Record.Arriving)}, from the old camp: {atB.Count(c => c.Record.FromOldCamp)}, the first's words '{doingOrigin}', " +
                      $"the carrier's wood {onGround?.Carry.Count("Wood") ?? -1})",
                      atB.Count == ids.Count && farthest <= 43f && onGround != null);

                // camp B's Saga says each one came from the old camp, then the carrier is sent away
                int camefrom = hallB.Saga.Page(0, 60).Count(e => e.Kind == "camefrom");
                Check($"Camp B's Saga tells each one came from the old camp ({camefrom} of {ids.Count})", camefrom >= ids.Count);
                // SendAway takes the carrier out of ids when it is done, so later snapshots and
                // cleanup no longer count them.
                yield return SendAway(player, b, carrierId, carrierName, ids);

                // camps C and D, 100 m apart with the player between: settlers someone can see walk over
                Vector3? spotCD = DrySpot(player.transform.position, 300f);
                // Each scenario looks for a fresh meadow 300 m on, so camps from earlier steps
                // stay out of the way.
                if (spotCD == null) { Check("A dry meadow 300 m away for camps C and D", false); yield break; }
                yield return Go(player, spotCD.Value);
                // A horizontal unit vector at right angles to the player's facing. C goes 50 m to
                // one side and D 50 m to the other, which puts them 100 m apart with the player
                // halfway between.
                Vector3 side = Vector3.Cross(Vector3.up, Forward(player)).normalized;
                ColonyBuilding campC = null;
                // A snapshot of the builder's settlers before C is founded: A's founders minus the
                // carrier sent away.
                HashSet<string> beforeC = new HashSet<string>(ids);
                yield return Found(player, player.transform.position + side * 50f, me, got => campC = got);
                List<Citizen> fromC = Members(campC);
                if (campC == null || fromC.Count == 0) { Check("Camp C is founded with its settlers", false); yield break; }
                FoundersOnlyMakeUp(campC, beforeC, "C, while camp B stands");
                colonies.Add(campC.ColonyId);
                foreach (Citizen c in fromC) ids.Add(c.Id);
                yield return new WaitForSeconds(3f);

                LeftBehindWatch.LookNow();
                // Index 0 is in range because the guard above needs at least one settler.
                Citizen oreCarrier = fromC[0];
                string oreCarrierName = oreCarrier.CitizenName;
                oreCarrier.Carry.Add("CopperOre", 5);
                oreCarrier.SaveCarry();
                Vector3 cPos = campC.transform.position;
                Remove(campC.gameObject);
                yield return new WaitForSeconds(2f);

                ColonyBuilding campD = null;
                // The player hasn't moved since camp C was placed, so D lands mirrored across the
                // player from C.
                yield return Found(player, player.transform.position - side * 50f, me, got => campD = got);
                if (campD == null) { Check("Camp D is founded 100 m from camp C", false); yield break; }
                colonies.Add(campD.ColonyId);
                // Here ids holds A's remaining settlers and C's, all the builder's, so D should
                // spawn only the shortfall.
                FoundersOnlyMakeUp(campD, new HashSet<string>(ids), "D, 100 m from C with the player between");
                // Baseline for the on-foot arrival counter, which the arrival check needs to rise
                // by at least one.
                int onFootBefore = LeftBehindWatch.ArrivedOnFootCount;
                LeftBehindWatch.LookNow();
                yield return new WaitForSeconds(2f);
                // C's settlers are within about 50 m of the player and stay loaded, so their
                // Citizen objects are read directly instead of their ZDOs.
                Check($"Settlers someone can see set out on foot (asked on the computer that runs them: of colony D {fromC.Count(c => c != null && c.Record.ColonyId == campD.ColonyId)} " +
                      $"of {fromC.Count}, walking: {fromC.Count(c => c != null && c.Status == "$vc_status_on_way")})",
                      fromC.All(c => c != null && c.Record.ColonyId == campD.ColonyId && LeftBehind.OnTheWay(c.Record.Arrives)));
                // The ore carrier is in sight, yet the pass still needs all 5 ore out of the carry
                // and exactly 5 in their cairn by camp C.
                int oreLeftC = LeftOre(cPos, oreCarrierName);
                Check($"...and one in sight leaves their ore at the old camp too (still carried: {(oreCarrier != null ? oreCarrier.Carry.Count("CopperOre") : -1)}; " +
                      $"in a cairn of theirs by camp C: {oreLeftC})",
                      oreCarrier != null && oreCarrier.Carry.Count("CopperOre") == 0 && oreLeftC == 5);
                // Gives the walk up to 150 s before the arrival check runs, whatever the outcome.
                yield return TestKit.WaitUntil(() => !fromC.Any(c => c != null && LeftBehind.OnTheWay(c.Record.Arrives)), 150f,
                    "the settlers from camp C to reach camp D", "vc_leftbehindtest");
                // All must have arrived, and at least one arrival must have been counted as on
                // foot.
                Check($"They get to camp D (there: {fromC.Count(c => c != null && !LeftBehind.OnTheWay(c.Record.Arrives))} of {fromC.Count}; on foot " +
                      $"{LeftBehindWatch.ArrivedOnFootCount - onFootBefore})",
                      fromC.All(c => c != null && !LeftBehind.OnTheWay(c.Record.Arrives)) && LeftBehindWatch.ArrivedOnFootCount - onFootBefore >= 1);

                // camp E, another builder's: with no camp of theirs anywhere its settlers stay without a colony
                Vector3? spotE = DrySpot(player.transform.position, 300f);
                if (spotE == null) { Check("A dry meadow 300 m away for camp E", false); yield break; }
                yield return Go(player, spotE.Value);
                ColonyBuilding campE = null;
                // Stranger has no camp yet, so once E is lost its settlers have no camp of their
                // owner's anywhere.
                yield return Found(player, player.transform.position + Forward(player) * 8f, Stranger, got => campE = got);
                List<Citizen> fromE = Members(campE);
                if (campE == null || fromE.Count == 0) { Check("Camp E is founded with its settlers", false); yield break; }
                colonies.Add(campE.ColonyId);
                foreach (Citizen c in fromE) ids.Add(c.Id);
                yield return new WaitForSeconds(4f);

                LeftBehindWatch.LookNow();
                Vector3 ePos = campE.transform.position;
                // Baseline for the stays counter; the pass needs exactly one stays line per
                // settler of E.
                int staysBefore = LeftBehindWatch.StaysCount;
                Remove(campE.gameObject);
                // Waits until every settler's record carries a HallLostAt that ColonyGrace counts
                // as lost, because the grace period runs from that mark.
                yield return TestKit.WaitUntil(() => !fromE.Any(c => c != null && !ColonyGrace.IsLost(c.Record.HallLostAt)), 120f,
                    "camp E's settlers to see their hall gone", "vc_leftbehindtest");
                int graceDays = ColonyConfig.TownHallGraceDays.Value;
                // Jumps the network clock past the whole grace period with 120 s to spare. With 3
                // grace days, the clock moves 3 × GraceDaySeconds + 120 s ahead.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + graceDays * ColonyBuilding.GraceDaySeconds + 120d);
                Log.Event($"vc_leftbehindtest: skipped the {graceDays} grace days");
                yield return TestKit.WaitUntil(() => !fromE.Any(c => c != null && c.Record.HasColony), 120f,
                    "camp E's settlers to leave their colony", "vc_leftbehindtest");
                yield return new WaitForSeconds(3f);
                LeftBehindWatch.LookNow();
                // The pass needs every settler without a colony, showing the no-colony status, and
                // exactly one stays line for each.
                Check($"With no camp of their owner's anywhere, after the grace days they stay \"No colony\" (no colony: {fromE.Count(c => c != null && !c.Record.HasColony)} " +
                      $"of {fromE.Count}, hover '{string.Join(", ", fromE.Where(c => c != null).Select(c => Localization.instance.Localize(c.Status)).Distinct())}', " +
                      $"stays lines {LeftBehindWatch.StaysCount - staysBefore})",
                      fromE.All(c => c != null && !c.Record.HasColony && c.Status == "$vc_status_no_colony") && LeftBehindWatch.StaysCount - staysBefore == fromE.Count);

                // ...until their owner founds camp F, which they set out for
                Vector3 fAt = ePos + Forward(player) * 100f;
                // Camp F goes 100 m past where E stood, and the player waits 8 m short of it.
                Vector3 nearF = fAt - Forward(player) * 8f;
                // Puts the player 0.3 m above the ground so the teleport doesn't land inside the
                // terrain.
                nearF.y = ZoneSystem.instance.GetGroundHeight(nearF) + 0.3f;
                yield return Go(player, nearF);
                int setOutBeforeF = LeftBehindWatch.SetOutCount;
                ColonyBuilding campF = null;
                // Built by Stranger, the same owner as camp E, so E's settlers now have a camp of
                // their owner's.
                yield return Found(player, fAt, Stranger, got => campF = got);
                if (campF == null) { Check("Camp F is founded by camp E's builder", false); yield break; }
                colonies.Add(campF.ColonyId);
                LeftBehindWatch.LookNow();
                yield return new WaitForSeconds(2f);
                // Every settler must now belong to colony F, but at least one set-out count is
                // enough for the pass.
                Check($"The day their owner founds a camp, they set out for it (of colony F: {fromE.Count(c => c != null && c.Record.ColonyId == campF.ColonyId)} of {fromE.Count}; " +
                      $"set out {LeftBehindWatch.SetOutCount - setOutBeforeF}, on the way {fromE.Count(c => c != null && LeftBehind.OnTheWay(c.Record.Arrives))})",
                      fromE.All(c => c != null && c.Record.ColonyId == campF.ColonyId) && LeftBehindWatch.SetOutCount - setOutBeforeF >= 1);

                // camp G is lost and raised again in place by its builder: it takes its colony over
                Vector3? spotG = DrySpot(player.transform.position, 300f);
                if (spotG == null) { Check("A dry meadow 300 m away for camp G", false); yield break; }
                yield return Go(player, spotG.Value);
                ColonyBuilding campG = null;
                // The spot is kept so the rebuild below lands exactly where camp G stood.
                Vector3 gAt = player.transform.position + Forward(player) * 8f;
                // StrangerG builds nothing else in this run, so G's settlers have no other camp of
                // their owner's to set out for.
                yield return Found(player, gAt, StrangerG, got => campG = got);
                List<Citizen> fromG = Members(campG);
                if (campG == null || fromG.Count == 0) { Check("Camp G is founded with its settlers", false); yield break; }
                string gColony = campG.ColonyId;
                colonies.Add(gColony);
                foreach (Citizen c in fromG) ids.Add(c.Id);
                yield return new WaitForSeconds(3f);

                LeftBehindWatch.LookNow();
                // The rotation is kept and passed to Found for the rebuild, so the new hall
                // matches the lost one in position and turn.
                Quaternion gTurn = campG.transform.rotation;
                // Any set out after this point fails the check, since the rebuilt camp should keep
                // its settlers in place.
                int setOutBeforeG = LeftBehindWatch.SetOutCount;
                Remove(campG.gameObject);
                yield return TestKit.WaitUntil(() => !fromG.Any(c => c != null && !ColonyGrace.IsLost(c.Record.HallLostAt)), 60f,
                    "camp G's settlers to see their hall gone", "vc_leftbehindtest");
                yield return new WaitForSeconds(1f);
                ColonyBuilding again = null;
                // Same builder, same point, same rotation as camp G.
                yield return Found(player, gAt, StrangerG, got => again = got, gTurn);
                LeftBehindWatch.LookNow();
                // TookOver is logged but not required. The pass rests on the colony id being the
                // same, nobody setting out and every settler still in that colony.
                Check($"A camp raised again in place takes the colony over and nobody sets out (the same colony: {again != null && again.ColonyId == gColony}, " +
                      $"took over: {again != null && again.TookOver}, set out {LeftBehindWatch.SetOutCount - setOutBeforeG})",
                      again != null && again.ColonyId == gColony && LeftBehindWatch.SetOutCount - setOutBeforeG == 0 &&
                      fromG.All(c => c != null && c.Record.ColonyId == gColony));

                // camp H is lost and another player raises a camp in its place: it never takes camp H's colony over
                Vector3? spotH = DrySpot(player.transform.position, 300f);
                if (spotH == null) { Check("A dry meadow 300 m away for camp H", false); yield break; }
                yield return Go(player, spotH.Value);
                ColonyBuilding campH = null;
                Vector3 hAt = player.transform.position + Forward(player) * 8f;
                yield return Found(player, hAt, StrangerH, got => campH = got);
                List<Citizen> fromH = Members(campH);
                if (campH == null || fromH.Count == 0) { Check("Camp H is founded with its settlers", false); yield break; }
                string hColony = campH.ColonyId;
                colonies.Add(hColony);
                foreach (Citizen c in fromH) ids.Add(c.Id);
                // A hut of camp H's owner placed 12 m to the side, to show what becomes of a lost
                // colony's building. CleanUp only removes halls and settlers, so the hut is
                // removed by hand further on.
                ColonyBuilding hHut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, hAt + Vector3.Cross(Vector3.up, Forward(player)) * 12f, Quaternion.identity, StrangerH);
                yield return new WaitForSeconds(12f);

                LeftBehindWatch.LookNow();
                // The rotation is kept so the other player's hall is raised in exactly the lost
                // hall's pose.
                Quaternion hTurn = campH.transform.rotation;
                Remove(campH.gameObject);
                yield return TestKit.WaitUntil(() => !fromH.Any(c => c != null && !ColonyGrace.IsLost(c.Record.HallLostAt)), 60f,
                    "camp H's settlers to see their hall gone", "vc_leftbehindtest");
                yield return new WaitForSeconds(1f);
                ColonyBuilding theirs = null;
                // Stranger, not StrangerH, raises this camp, so it is another player's camp on the
                // lost camp's spot.
                yield return Found(player, hAt, Stranger, got => theirs = got, hTurn);
                // The new camp's colony is added before the check so cleanup removes it even if
                // the check fails.
                if (theirs != null) colonies.Add(theirs.ColonyId);
                Check($"Another player's camp raised where my lost camp stood founds a colony of its own, never takes mine over (founded: {theirs != null}, " +
                      $"took over: {theirs != null && theirs.TookOver}, my colony's id: {theirs != null && theirs.ColonyId == hColony}, my settlers still of my " +
                      $"colony: {fromH.Count(c => c != null && c.Record.ColonyId == hColony)} of {fromH.Count})",
                      theirs != null && !theirs.TookOver && theirs.ColonyId != hColony && fromH.All(c => c != null && c.Record.ColonyId == hColony));
                // Stops waiting once the hut has marked camp H lost, or once the hut no longer
                // exists.
                yield return TestKit.WaitUntil(() => hHut == null || ColonyGrace.IsLost(hHut.HallLostAt), 90f,
                    "the hut to see camp H gone", "vc_leftbehindtest");
                int graceDaysH = ColonyConfig.TownHallGraceDays.Value;
                // The same clock jump as for camp E, this time to end camp H's grace period.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + graceDaysH * ColonyBuilding.GraceDaySeconds + 120d);
                Log.Event($"vc_leftbehindtest: skipped the {graceDaysH} grace days of camp H");
                // Waits until no settler of H still has colony H.
                yield return TestKit.WaitUntil(() => !fromH.Any(c => c != null && c.Record.HasColony && c.Record.ColonyId == hColony), 120f,
                    "camp H's settlers to leave it", "vc_leftbehindtest");
                // Leaves time for any settler or the hut to join the other player's colony wrongly
                // before the check looks.
                yield return new WaitForSeconds(15f);
                string theirsId = theirs != null ? theirs.ColonyId : "";
                // Describes the hut's colony as gone, theirs, none or another. The pass needs the
                // hut to exist with no colony, a founded camp for the other player, and none of
                // H's settlers in that camp's colony.
                Check("After the grace days the lost colony's hut and settlers wait for their owner, never joining the other player's camp (the hut's colony: " +
                      (hHut == null ? "gone" : hHut.ColonyId == theirsId ? "theirs" : hHut.ColonyId.Length == 0 ? "none" : "another") + "; " +
                      $"settlers of theirs: {fromH.Count(c => c != null && c.Record.ColonyId == theirsId)} of {fromH.Count})",
                      hHut != null && theirsId.Length > 0 && hHut.ColonyId.Length == 0 && fromH.All(c => c != null && c.Record.ColonyId != theirsId));
                // The hut is removed here because CleanUp doesn't look for huts.
                if (hHut != null) Remove(hHut.gameObject);
            }
            finally
            {
                // The watch gets back the settings saved at the start; ClockForTest is set to 60
                // rather than to a saved value.
                LeftBehindWatch.OnInTestWorlds = onWas;
                LeftBehindWatch.OnlyForTest = onlyWas;
                LeftBehindWatch.ClockForTest = 60;
                // Closes the hall window in case a failing step left it open.
                TownHall.Close();
                // Runs whether the test ended normally or broke off, so camps and settlers from a
                // partial run are removed too.
                int removed = CleanUp(colonies, ids);
                Log.Event($"vc_leftbehindtest: removed {removed} camps and settlers it made");
                Log.Event($"vc_leftbehindtest: done — {s_pass} passed, {s_fail} failed");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"vc_leftbehindtest: {s_pass} passed, {s_fail} failed");
            }
            // Reached only when the try block runs to its end; an early yield break leaves the
            // player where the failing step was.
            yield return Go(player, home);
        }

        // Sending a settler away from camp B: refused while the camp's chest has no room for what
        // they carry; once there is room their carry goes into the chest, a Saga line is written,
        // they are off the People tab, and a while later they are gone from the world.
        private static IEnumerator SendAway(Player player, ColonyBuilding b, string id, string name, HashSet<string> ids)
        {
            // The roster and Saga are read from camp B's hall module before and after each
            // send-away.
            TownHallModule hall = b.GetComponent<TownHallModule>();
            Citizen leaver = Citizen.All.FirstOrDefault(c => c != null && c.Id == id);
            // The chest is camp B's storage container inventory, or null when the camp has no
            // storage.
            Inventory chest = b.Storage != null ? b.Storage.GetComponent<Container>()?.GetInventory() : null;
            GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");
            // Without the settler, the chest or the stone prefab the refusal test can't be set up,
            // so it logs one FAIL and returns.
            if (leaver == null || chest == null || stone == null) { Check($"Send away: the settler at camp B and its chest (settler: {leaver != null}, chest: {chest != null})", false); yield break; }

            // stand a step from camp B's hall
            Vector3 at = b.transform.position + Forward(player) * 3f;
            // Stands 3 m from the hall, 0.3 m above the ground, near enough to open its window.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
            yield return Go(player, at);

            // The window is opened and given a second before the People tab is chosen, because the
            // send-away calls below act through the open window.
            TownHall.Open(b);
            yield return new WaitForSeconds(1f);
            TownHall.ShowTabForTest("people");

            chest.RemoveAll();
            // Fills every free slot with stacks of 50 stone so 12 wood has nowhere to go. The cap
            // of 200 stops the loop if AddItem never fills a slot.
            for (int i = 0; chest.HaveEmptySlot() && i < 200; i++) chest.AddItem(stone, 50);
            leaver.Carry.Clear();
            leaver.Carry.Add("Wood", 12);
            // The carry is set to exactly 12 wood and saved, so the refusal check can compare
            // against a known amount.
            leaver.SaveCarry();
            TownHall.ChooseIdForTest(id);
            // Records whether the settler was on the roster and the window was open when chosen,
            // since a refusal means nothing if the choice never happened.
            bool chose = hall.Roster.Get(id) != null && TownHall.IsOpen;
            TownHall.SendAwayForTest();
            TownHall.SendAwayForTest();
            yield return new WaitForSeconds(2f);
            // Refusal passes only if the settler stays in colony B, isn't leaving and still
            // carries all 12 wood.
            Check("Send away is refused while the camp's chest has no room for what they carry (chosen in the open window: " + chose +
                  "; still of colony B: " + (leaver != null && leaver.Record.ColonyId == b.ColonyId) + "; " +
                  $"wood still carried: {(leaver != null ? leaver.Carry.Count("Wood") : -1)})",
                  chose && leaver != null && leaver.Record.ColonyId == b.ColonyId && !leaver.Leaving && leaver.Carry.Count("Wood") == 12);

            // ToList copies the stone items first, because removing from the inventory while
            // enumerating it would change the collection being walked.
            foreach (ItemDrop.ItemData junk in chest.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Stone").ToList()) chest.RemoveItem(junk);
            // Wood already in the chest is the baseline; the pass needs it to rise by at least 12.
            int woodBefore = b.Storage.Contents().TryGetValue("Wood", out int atOldChest) ? atOldChest : 0;
            // Restores the 12 wood if the refused attempt changed the carry, so the delivered
            // amount can be checked.
            if (leaver != null && leaver.Carry.Count("Wood") != 12) { leaver.Carry.Clear(); leaver.Carry.Add("Wood", 12); leaver.SaveCarry(); }
            TownHall.ChooseIdForTest(id);
            TownHall.SendAwayForTest();
            TownHall.SendAwayForTest();
            yield return new WaitForSeconds(3f);
            int woodAfter = b.Storage.Contents().TryGetValue("Wood", out int atNewChest) ? atNewChest : 0;
            bool gone = hall.Roster.Get(id) == null;
            bool aSaga = hall.Saga.Page(0, 60).Any(e => e.Kind == "sentaway" && e.Args.Count > 0 && e.Args[0] == name);
            // Passes only when the wood arrived, the Saga has a sentaway line whose first argument
            // is the settler's name, the roster no longer lists them and they are leaving.
            Check($"Sent away: what they carried is in the camp's chest, a Saga line, off the People tab (wood {woodBefore} -> {woodAfter}; Saga: {aSaga}; " +
                  $"on the roster: {!gone}; leaving: {leaver != null && leaver.Leaving})",
                  woodAfter - woodBefore >= 12 && aSaga && gone && leaver != null && leaver.Leaving);

            // ...and a while later they are gone for good: no body carries that id anywhere in the world
            TownHall.Close();
            // Kept so the player can come back here once the settler has gone.
            Vector3 back = player.transform.position;
            // The player moves 120 m off before waiting for the settler to vanish.
            yield return Go(player, back + Forward(player) * 120f);
            // Waits up to 70 s for no loaded Citizen to carry this id.
            yield return TestKit.WaitUntil(() => !Citizen.All.Any(c => c != null && c.Id == id), 70f,
                "the settler left behind to be gone", "vc_leftbehindtest");
            yield return new WaitForSeconds(2f); // the host's own ZDO leaves a beat after its object
            LeftBehindWatch.LookNow();
            yield return new WaitForSeconds(1f);
            // Checks the world's ZDOs, not just loaded bodies, so a settler that is only unloaded
            // still counts as known.
            bool stillKnown = LeftBehindWatch.SettlerZdo(id) != null;
            Check($"They're gone for good: no body anywhere in the world (known: {stillKnown})", !stillKnown);
            // Taken out of the shared set, so the watch, later snapshots and CleanUp no longer
            // treat this settler as the test's own.
            ids.Remove(id);
            yield return Go(player, back);
        }

        // founding a camp brings only enough new settlers to make up the starting count together
        // with the builder's settlers already there
        private static void FoundersOnlyMakeUp(ColonyBuilding camp, HashSet<string> builders, string which)
        {
            // The number of settlers a founding spawns when no settlers are there yet. The
            // expected new count is that number minus the builder's settlers, floored at 0. With 4
            // and 2 settlers there, 2 new ones are due; with 4 and 6 there, none.
            int made = ColonyRules.CitizensToSpawn(ColonyConfig.StartingCitizens.Value, 0);
            // Counts members of the camp's colony that aren't in the builders snapshot, so these
            // are the settlers the founding brought.
            int arrived = Citizen.All.Count(c => c != null && c.Record.ColonyId == camp.ColonyId && !builders.Contains(c.Id));
            int due = Math.Max(0, made - builders.Count);
            Check($"Founding camp {which} brings only the founders that make up {made} with the builder's {builders.Count} settlers " +
                  $"(new settlers {arrived}, expected {due})", arrived == due);
        }

        /// <summary>
        /// Adds up the copper ore in every settler cairn within 50 m on the ground plane of camp
        /// whose stored name equals name. It removes each cairn it counts, loaded or not, while
        /// cairns that don't match stay.
        /// </summary>
        private static int LeftOre(Vector3 camp, string name)
        {
            int n = 0;
            List<ZDO> cairns = new List<ZDO>();
            int next = 0;
            // GetAllZDOsWithPrefabIterative resumes from next and returns true only once it has
            // walked all ZDOs, so the empty loop runs until the list is complete.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("vc_settler_cairn", cairns, ref next)) { }
            foreach (ZDO z in cairns)
            {
                if (Utils.DistanceXZ(z.GetPosition(), camp) > 50f || z.GetString("vc_cairn_name", "") != name) continue;
                // An 8 by 4 inventory is used only to unpack the cairn's saved items, which are
                // loaded only when the byte array holds anything.
                Inventory inv = new Inventory("", null, 8, 4);
                byte[] items = z.GetByteArray(ZDOVars.s_items, null);
                if (items != null && items.Length > 0) inv.Load(new ZPackage(items));
                n += inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "CopperOre").Sum(i => i.m_stack);
                // A loaded cairn is removed through its object; an unloaded one is destroyed as
                // host straight from its ZDO.
                ZNetView view = ZNetScene.instance.FindInstance(z);
                if (view != null) Remove(view.gameObject);
                else LeftBehindWatch.DestroyAsHost(z);
            }
            return n;
        }

        /// <summary>
        /// The player's facing flattened onto the ground. When the player looks almost straight up
        /// or down, the flat part is shorter than 0.1 and world forward is used instead.
        /// </summary>
        private static Vector3 Forward(Player p)
        {
            Vector3 f = p.transform.forward;
            f.y = 0;
            return f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
        }

        /// <summary>
        /// Clears monsters within 60 m, places a town hall for the given builder and waits up to 60
        /// s for its hall to report founded, then 2 s more. The callback gets the camp only if it
        /// was founded, otherwise null. With no turn given, the hall faces back toward the player.
        /// </summary>
        private static IEnumerator Found(Player player, Vector3 at, long builder, Action<ColonyBuilding> got, Quaternion? turn = null)
        {
            DevHelpers.ClearMonsters(at, 60);
            Quaternion rot = turn ?? Quaternion.LookRotation(-Forward(player));
            ColonyBuilding camp = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, at, rot, builder);
            if (camp != null) DevHelpers.KeepNothing(camp);
            TownHallModule hall = camp != null ? camp.GetComponent<TownHallModule>() : null;
            yield return TestKit.WaitUntil(() => hall == null || hall.Founded, 60f, "the camp's hall to be founded", "vc_leftbehindtest", near: at);
            yield return new WaitForSeconds(2f);
            got(hall != null && hall.Founded ? camp : null);
        }

        /// <summary>
        /// Reads the settler's vc_doing string from its ZDO and localizes it; returns an empty
        /// string without a valid network view.
        /// </summary>
        private static string ZdoDoing(Citizen c)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? Localization.instance.Localize(view.GetZDO().GetString("vc_doing", "")) : "";
        }

        /// <summary>
        /// Only colony members with a loaded Body are listed, so settlers that are unloaded or only
        /// on record are left out.
        /// </summary>
        private static List<Citizen> Members(ColonyBuilding camp) => camp == null ? new List<Citizen>() :
            Citizen.All.Where(c => c != null && c.Body != null && c.Record.ColonyId == camp.ColonyId).ToList();

        /// <summary>
        /// Tries 16 bearings 22.5° apart, starting along +X, at the given distance. A spot
        /// qualifies if it is in Meadows and the terrain there and 40 m out in all four axis
        /// directions lies more than 2 m above sea level. The first such spot is returned 0.5 m
        /// above the ground; with none, the result is null.
        /// </summary>
        private static Vector3? DrySpot(Vector3 from, float distance)
        {
            float sea = ZoneSystem.instance.m_waterLevel;
            for (int i = 0; i < 16; i++)
            {
                float bearing = i * 22.5f * Mathf.Deg2Rad;
                Vector3 spot = from + new Vector3(Mathf.Cos(bearing), 0, Mathf.Sin(bearing)) * distance;
                if (WorldGenerator.instance.GetBiome(spot.x, spot.z) != Heightmap.Biome.Meadows) continue;
                bool clear = true;
                foreach (Vector3 o in new[] { Vector3.zero, Vector3.right * 40, -Vector3.right * 40, Vector3.forward * 40, -Vector3.forward * 40 })
                    clear &= WorldGenerator.instance.GetHeight(spot.x + o.x, spot.z + o.z) > sea + 2f;
                if (clear) { spot.y = WorldGenerator.instance.GetHeight(spot.x, spot.z) + 0.5f; return spot; }
            }
            return null;
        }

        /// <summary>
        /// Retries TeleportTo every 0.5 s up to 20 times, waits up to 30 s for the teleport to
        /// finish, then waits 3 s more. All waits use real time, so they don't depend on the game's
        /// time scale.
        /// </summary>
        private static IEnumerator Go(Player p, Vector3 at)
        {
            for (int tries = 0; p != null && !p.TeleportTo(at, p.transform.rotation, true) && tries < 20; tries++)
                yield return new WaitForSecondsRealtime(0.5f);
            // let the move finish before anything else happens there
            for (float waited = 0; p != null && p.IsTeleporting() && waited < 30f; waited += 0.5f) yield return new WaitForSecondsRealtime(0.5f);
            yield return new WaitForSecondsRealtime(3f);
        }

        private static void Remove(GameObject go) => TestKit.Remove(go);

        /// <summary>
        /// Walks every town hall and settler ZDO. A settler is removed if its id or its colony
        /// belongs to the test, and a hall if its vc_colony_id is one of the test's colonies.
        /// Loaded objects go through Remove and unloaded ZDOs are destroyed as host. Returns how
        /// many were removed.
        /// </summary>
        private static int CleanUp(HashSet<string> colonies, HashSet<string> ids)
        {
            int n = 0;
            List<ZDO> found = new List<ZDO>();
            foreach (string prefab in new[] { BuildingTypes.TownHall.PrefabName, "vc_citizen" })
            {
                found.Clear();
                int next = 0;
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref next)) { }
                // Iterates a copy, because removing objects may change the list being walked.
                foreach (ZDO z in found.ToList())
                {
                    // Only settler ZDOs have a record. When RecordOf gives null, the test below
                    // falls back to the ZDO's colony id string.
                    CitizenRecord cr = prefab == "vc_citizen" ? LeftBehindWatch.RecordOf(z) : null;
                    if (cr != null ? !ids.Contains(cr.Id) && !colonies.Contains(cr.ColonyId) : !colonies.Contains(z.GetString("vc_colony_id", ""))) continue;
                    ZNetView view = ZNetScene.instance.FindInstance(z);
                    if (view != null) Remove(view.gameObject);
                    else LeftBehindWatch.DestroyAsHost(z);
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Every check, passing or failing, is logged with its message, so a run's log reads as a
        /// full report.
        /// </summary>
        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_leftbehindtest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }
    }
}
