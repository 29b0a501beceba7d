/*
 * A Unity coroutine drives an in-game test of the colony's lumberjack gear and tallies each Check
 * into shared pass and fail counters. Run first founds a Town Hall, builds two level-2
 * Lumberjack's Huts, spawns beeches and waits for both huts to hire a worker. It then runs the
 * sections picked by part, with null running them all in order. Each later section receives the
 * same huts, workers, colony id and spawned list, so every section must run after this shared
 * setup. A finally block restores the changed settings and removes everything the test spawned or
 * hired.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    // vc_geartest: lumberjack gear. Axes come from the chests, chopping wears them, and the tool, repair and update-day parts follow.
    internal static partial class GearTest
    {
        // Watches a worker's tool for the durability spent while the blows land, for at most 20 blows or three minutes.
        private static IEnumerator Measure(Citizen c, string id, ItemDrop.ItemData item, GameObject bench, WearMeasure into)
        {
            // Before and After are read through DurabilityOf, so the caller's WearMeasure holds
            // the wear over exactly this watching window.
            into.Before = DurabilityOf(c, id, item);
            // Blows only ever count up, so landed hits are measured against this starting value
            // rather than read as an absolute number.
            int blows = SwingLog.LandedFor(c).Blows;
            List<CitizenAI> calm = Calm(c.Record.ColonyId, c, 180f);
            // It polls every 0.5 s, so the 180 s limit allows at most 360 polls; whichever comes
            // first, 20 hits or the time limit, ends the loop.
            for (float t = 0; into.Hits < 20 && t < 180f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                into.Hits = SwingLog.LandedFor(c).Blows - blows;
                // NearestBench only shrinks, keeping the closest XZ distance to the bench seen at
                // any poll; with no bench it stays at its starting value.
                if (bench != null) into.NearestBench = Mathf.Min(into.NearestBench, Utils.DistanceXZ(c.transform.position, bench.transform.position));
                // Repairing is or-ed in, so one poll that sees the worker repairing marks the
                // whole window; a citizen without a CitizenAI counts as not repairing.
                into.Repairing |= c.GetComponent<CitizenAI>()?.RepairingForTest ?? false;
            }
            // The list that Calm returned is handed back to Release before the final durability
            // reading.
            Release(calm);
            into.After = DurabilityOf(c, id, item);
        }

        /// <summary>
        /// With part null every section runs; "axes", "tools", "repair" or "update" runs the shared
        /// setup and then only that section.
        /// </summary>
        public static IEnumerator Run(Player player, string part = null)
        {
            // The counters are static and shared by every section, so each run starts them from
            // zero.
            s_pass = s_fail = 0;
            bool full = part == null;
            Log.Event("vc_geartest: starting" + (full ? "" : $" (part {part})"));
            if (!player.InGodMode()) player.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward; forward.y = 0; forward.Normalize();
            Vector3 right = player.transform.right; right.y = 0; right.Normalize();
            Quaternion rot = Quaternion.LookRotation(forward);
            List<GameObject> spawned = new();
            // The two settings are saved here and put back in finally, even when a check ends the
            // run early.
            bool walkIn = ColonyConfig.NewcomersWalkIn.Value;
            float learning = ColonyConfig.LearningRate.Value;
            string colony = "";
            List<GameObject> trees = new();
            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.SetUnsaved(ColonyConfig.LearningRate, 0f);
                DevHelpers.ClearMonsters(origin, 90);

                // A null Town Hall leaves thModule null, which skips the wait and fails the
                // founding check below.
                var th = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + forward * 8, rot, player.GetPlayerID()); if (th != null) spawned.Add(th.gameObject);
                DevHelpers.KeepNothing(th);
                var thModule = th != null ? th.GetComponent<TownHallModule>() : null;
                float waited = 0;
                // This polls every 0.5 s for up to 20 s, which is 40 polls.
                while (thModule != null && !thModule.Founded && waited < 20) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                // A yield break inside the try still runs the finally block, so the cleanup
                // happens on this early exit too.
                if (thModule == null || !thModule.Founded) { Check(1, "A Town Hall is founded", false); yield break; }
                // colony stays empty until this point, and finally only gathers the colony's
                // citizens when it is set.
                colony = th.ColonyId;
                Vector3 hut = th.transform.position;

                // The two huts stand 16 m behind the Town Hall and 9 m to either side of it.
                var hut1 = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, OnGround(hut - forward * 16 - right * 9), rot, player.GetPlayerID());
                var hut2 = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, OnGround(hut - forward * 16 + right * 9), rot, player.GetPlayerID());
                if (hut1 != null) spawned.Add(hut1.gameObject);
                if (hut2 != null) spawned.Add(hut2.gameObject);
                // Axes are cleared after the huts are placed, again after they are finished and
                // levelled, and once more after hiring, so check 1 starts with no axes in the
                // colony's chests.
                RemoveAxes(colony);
                yield return Finish(hut1);
                yield return Finish(hut2);
                hut1?.SetLevel(2);
                hut2?.SetLevel(2);
                RemoveAxes(colony);

                // Six beeches behind the huts for the lumberjacks to fell.
                for (int i = 0; i < 6; i++)
                {
                    // Trees alternate 26 m and 29 m behind the hall and step 3 m sideways from 15
                    // m left to 0. For example, i = 1 gives 29 m back and 12 m left.
                    GameObject g = DevHelpers.Spawn(Beech, OnGround(hut - forward * (26f + 3f * (i % 2)) - right * (15f - 3f * i)));
                    if (g != null) trees.Add(g);
                }

                Citizen w1 = null, w2 = null;
                waited = 0;
                // The ?? keeps a worker once found, so each hut is only polled until it hires
                // someone, within 40 s in total.
                while ((w1 == null || w2 == null) && waited < 40) { yield return new WaitForSeconds(0.5f); w1 = w1 ?? WorkerOf(hut1); w2 = w2 ?? WorkerOf(hut2); waited += 0.5f; }
                if (w1 == null || w2 == null) { Check(1, $"Two Lumberjack's Huts are put up and each hires a lumberjack ({w1 != null}, {w2 != null})", false); yield break; }

                RemoveAxes(colony);
                yield return new WaitForSeconds(3);

                if (full || part == "axes")
                {
                    // 1: the bronze axe put in the Town Hall's chest goes to one lumberjack, the other needs an axe.
                    Inventory thInv = th.GetComponent<Container>()?.GetInventory();
                    PutAxe(thInv, 2, 150f);
                    Citizen withAxe = null;
                    float t = 0;
                    while (withAxe == null && t < 30) { yield return new WaitForSeconds(0.5f); withAxe = new[] { w1, w2 }.FirstOrDefault(c => OwnAxe(c) != null); t += 0.5f; }
                    // When neither worker got the axe, other becomes w2, and the null own1 then
                    // fails the check.
                    Citizen other = withAxe == w2 ? w1 : w2;
                    GearItem own1 = withAxe != null ? OwnAxe(withAxe) : null;
                    t = 0;
                    // This waits at most 15 s; a timeout leaves the status unchanged, and the
                    // status test below then fails.
                    while (other.Status != NeedsAxe && t < 15) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                    int shared = CountIn(colony, Axe);
                    // The axe was put in with quality 2 and durability 150, so the check allows at
                    // most one point of loss and requires the chests to be empty.
                    Check(1, "One bronze axe in the camp's chest becomes one lumberjack's own within 30 s, as it was in the chest " +
                        $"(owner {withAxe?.CitizenName ?? "nobody"}, quality {own1?.Quality ?? 0}, durability {own1?.Durability ?? 0:0.0}, left in the chests {shared}); " +
                        $"the other needs an axe ({other.CitizenName}: {Localization.instance.Localize(other.Status ?? "")})",
                        own1 != null && own1.Quality == 2 && own1.Durability <= 150 && own1.Durability >= 149 && shared == 0 && other.Status == NeedsAxe);

                    // A second axe in the chest becomes the other worker's.
                    PutAxe(thInv, 1, -1f);
                    GearItem own2 = null;
                    t = 0;
                    while (own2 == null && t < 30) { yield return new WaitForSeconds(0.5f); own2 = OwnAxe(other); t += 0.5f; }
                    shared = CountIn(colony, Axe);
                    Check(1, $"A second bronze axe in a chest becomes the other lumberjack's own within 30 s ({other.CitizenName}: " +
                        $"{(own2 != null ? $"quality {own2.Quality}" : "none")}, left in the chests {shared}, status {Localization.instance.Localize(other.Status ?? "")})",
                        own2 != null && shared == 0);

                    // 2: the wear while chopping follows the rule (landed hits x drain x 0.1 x the colony's gear-wear percentage x the world's durability rate).
                    Citizen worker = withAxe ?? w1;
                    // A missing axe gives −1 here, which fails the durBefore > 0 condition.
                    float durBefore = OwnAxe(worker)?.Durability ?? -1;
                    int blowsBefore = SwingLog.LandedFor(worker).Blows;
                    int targetBefore = SwingLog.TallyFor(worker).HitTarget;
                    int hits = 0;
                    List<CitizenAI> calm = Calm(colony, worker, 180f);
                    // This uses the same 0.5 s, 20-hit, 180 s window as Measure.
                    for (t = 0; hits < 20 && t < 180; t += 0.5f) { yield return new WaitForSeconds(0.5f); hits = SwingLog.LandedFor(worker).Blows - blowsBefore; }
                    Release(calm);
                    // The swing tally is only reported in the message and plays no part in
                    // passing.
                    int tallied = SwingLog.TallyFor(worker).HitTarget - targetBefore;
                    GearItem axeAfter = OwnAxe(worker);
                    float durAfter = axeAfter != null ? axeAfter.Durability : -1f;
                    GameObject axePrefab = ObjectDB.instance.GetItemPrefab(Axe);
                    float drain = axePrefab != null ? axePrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_useDurabilityDrain : 0f;
                    int wearPct = Creative.GearWearPercent(colony);
                    // For example, drain 1, 10% of it, 100% wear and a world rate of 1 give 0.1
                    // per hit, so 20 hits should cost 2.0.
                    float perHit = drain * 0.1f * wearPct / 100f * Game.m_durabilityRate;
                    float expected = hits * perHit;
                    // The measured loss may differ from the expected value by up to one hit's wear
                    // plus 0.001, which allows for one hit landing between readings.
                    Check(2, $"{hits} landed hits wear {worker.CitizenName}'s axe by {durBefore - durAfter:0.000} (the rule: {expected:0.000} = {hits} x drain {drain} x rate " +
                        $"{0.1f} x {wearPct}% x world {Game.m_durabilityRate}; from {durBefore:0.000} to {durAfter:0.000}; the swing tally's {tallied})",
                        axeAfter != null && durBefore > 0 && hits >= 20 && perHit > 0 && Mathf.Abs(durBefore - durAfter - expected) <= perHit + 0.001f);

                    ItemDrop.ItemData low = MakeAxe(1, -1f);
                    ItemDrop.ItemData high = MakeAxe(3, -1f);
                    // If MakeAxe returns null, both chops are 0 and the check fails.
                    float chopLow = low != null ? Chopper.DirectChop(low) : 0f;
                    float chopHigh = high != null ? Chopper.DirectChop(high) : 0f;
                    Check(2, $"A quality-3 bronze axe's direct chop is larger than a quality-1's ({chopHigh:0.0} against {chopLow:0.0})", chopHigh > chopLow);
                    Tidy(hut - forward * 28, 20, trees);
                    yield return EveryLevelWorthIt(hut1, hut2, w1, w2, colony, hut, forward, right, spawned);
                }
                else
                {
                    // Sections other than "axes" start from the axe layout this call leaves
                    // behind; the log line below records it.
                    yield return AxesAsLevelsLeaveThem(hut1, hut2, w1, w2, colony);
                    Log.Event($"vc_geartest: part {part} starts with {w1.CitizenName} holding {InHand(w1) ?? "nothing"} at a level-{hut1?.Level ?? 0} hut and " +
                        $"{w2.CitizenName} holding {InHand(w2) ?? "nothing"} at a level-{hut2?.Level ?? 0} hut (check 12 leaves AxeFlint at 1 and its best axe at 3)");
                }

                if (full || part == "tools")
                {
                    yield return BuilderKeepsTheirPickaxe(th, colony, hut, forward, right, rot, player, spawned);
                    yield return OneCultivatorForTwoFarms(th, colony, hut, forward, right, rot, player, w1, spawned);
                }

                if (full || part == "repair")
                {
                    GameObject[] repairTree = new GameObject[1];
                    yield return RepairWalk(th, hut2, w1, w2, colony, hut, forward, right, spawned, repairTree);
                    yield return WearSetting(hut1, w1, forward, right, repairTree[0], spawned);
                    yield return LosingGear(hut1, hut2, w1, w2, colony, spawned);
                }

                // When part names none of the sections above, the run ends here after the setup.
                if (!full && part != "update") yield break;
                // Only the update-only run adds two settlers and two Farms and calls HiringOff
                // here; in a full run this block is skipped.
                if (!full)
                {
                    AddSettlers(th, 2);
                    List<ColonyBuilding> farms = new();
                    yield return TwoFarms(hut, forward, right, rot, player, spawned, farms);
                    HiringOff(colony);
                    Log.Event($"vc_geartest: part update starts with {farms.Count(f => WorkerOf(f) != null)} of {farms.Count} Farms with a farmer");
                }
                yield return UpdateDay(th, hut1, colony, hut, forward, right, rot, player, spawned);
                yield return SentAway(th, hut1, colony, spawned);
                yield return SentAwayChestsOpen(th, hut2, colony, spawned);
                yield return SentAwayFar(th, hut1, colony, forward, spawned);
                Citizen spareFor = null;
                // The callback stores a citizen for EqualSpare; if it is never called, spareFor
                // stays null.
                yield return TowerKeepsItsAxe(hut2, colony, c => spareFor = c);
                yield return EqualSpare(hut2, spareFor, colony, spawned);
                yield return NoUpdateDayForANewJob(hut1, colony);
                yield return UnreachableBench(th, hut1, colony, hut, forward, right, rot, spawned);
                yield return StoppedPutsAxeAway(hut1, colony, spawned);
            }
            finally
            {
                ColonyConfig.NewcomersWalkIn.Value = walkIn;
                DevHelpers.SetUnsaved(ColonyConfig.LearningRate, learning);
                // This flag is cleared on every exit, whichever section set it.
                SwingLog.AllInFullForTest = false;
                spawned.AddRange(trees);
                EnvMan.instance.m_debugTimeOfDay = false;
                DevHelpers.ClearLogs(origin);
                // Every citizen of the test colony is removed, including ones hired during the
                // run.
                if (colony.Length > 0) spawned.AddRange(Citizen.All.Where(c => c.Record.ColonyId == colony).Select(c => c.gameObject));
                // Destroyed objects are skipped, and Distinct stops an object listed twice from
                // being removed twice.
                foreach (GameObject left in spawned.Where(g => g != null).Distinct()) Remove(left);
                Log.Event($"vc_geartest: done — {s_pass} passed, {s_fail} failed" + (full ? "" : $" ({part})"));
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"vc_geartest: {s_pass} passed, {s_fail} failed");
            }
        }
    }
}
