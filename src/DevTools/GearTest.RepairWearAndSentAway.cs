/*
 * Runs live colony citizens through axe repair, wear and dismissal scenarios and records each
 * result through Check under a numbered check. Every method is a Unity coroutine that polls in 0.5
 * s steps with a time limit, so each must run under a coroutine runner. Spawned objects go into
 * the caller's made list. RepairWalk passes the workbench it spawns out through benchOut so
 * WearSetting can measure distance to it. Config values, recipe levels, world keys and chest flags
 * changed for a check are put back in finally blocks, which also run when the coroutine is stopped
 * early.
 */
using System;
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
using VikingColonies.DevTools.Peers;
using VikingColonies.Gui;

namespace VikingColonies.DevTools
{
    internal static partial class GearTest
    {
        private static IEnumerator RepairWalk(
            ColonyBuilding hall, ColonyBuilding hutB, Citizen a, Citizen b, string colony,
            Vector3 hallAt, Vector3 forward, Vector3 right,
            List<GameObject> made, GameObject[] benchOut)
        {
            // The forge's localized name is read once; the worn and low-level hover texts and the
            // stop-status check below are matched against text built from it.
            string forgeName = Localization.instance.Localize("$piece_forge");
            // The bench is placed on the ground 2 m forward of the hall and 18 m to its left. A
            // failed spawn leaves it null, which skips the repair loop entirely and fails check 5.
            GameObject bench = DevHelpers.Spawn("piece_workbench", OnGround(hallAt + forward * 2f - right * 18f));
            if (bench != null) made.Add(bench);
            // benchOut is a one-slot array standing in for an out parameter, since iterator
            // methods cannot take out or ref parameters; the caller reads slot 0 once this
            // coroutine has finished.
            benchOut[0] = bench;

            // The tag is taken once and passed with the item to every DurabilityOf read below.
            ItemDrop.ItemData flint = a?.Gear.Held(GearKind.Axe);
            string flintId = GearItems.TagOf(flint);
            SetShare(a, flint, 0.2f);
            float nearest = float.MaxValue;
            bool repaired = false;
            // Polls every 0.5 s for up to 150 s (300 polls), ending once durability reads within
            // 0.01 of the maximum. nearest is taken only on the poll that first sees the axe
            // whole, so it is the worker's distance to the closest workbench at that moment.
            for (float t = 0f; a != null && bench != null && !repaired && t < 150f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                repaired = flint != null && DurabilityOf(a, flintId, flint) >= flint.GetMaxDurability() - 0.01f;
                if (repaired) nearest = NearestStation(a.transform.position, colony, "$piece_workbench");
            }
            // Passes only when the axe is whole and the worker stood within 3.5 m of a workbench
            // when that was seen. For example, whole at 2.8 m passes, while whole at 5 m fails.
            Check(5, $"A lumberjack whose flint axe is at 20% takes it to the colony's workbench and comes back " +
                     $"with it as new ({a?.CitizenName ?? "no lumberjack"}, " +
                     $"{(flint?.m_dropPrefab != null ? flint.m_dropPrefab.name : "no axe")}: " +
                     $"{(repaired ? "whole again" : $"{(flint != null ? DurabilityOf(a, flintId, flint) : 0f):0.0} of {flint?.GetMaxDurability() ?? 0f:0.0}")}, " +
                     $"a workbench {(repaired ? $"{nearest:0.0} m away then" : "never reached")})",
                bench != null && flint != null && repaired && nearest <= 3.5f);
            // This runs after check 5 whatever its outcome, before the second worker's scenario
            // starts.
            hutB?.SetLevel(2);

            // The bronze axe next, with no forge in the colony: the work goes on
            // at worn and the hover says what repair needs.
            if (b != null)
                foreach (ItemDrop.ItemData keep in b.Gear.Owned(GearKind.Axe))
                    b.Gear.PutBack(keep, null, out _, false);
            // b's owned axes are put back before RemoveAxes runs over the colony, and only then is
            // the 20% Axe put in hutB's chest.
            RemoveAxes(colony);
            // Any link in this chain can be null; the logged Put result shows whether the axe
            // actually went in.
            Inventory chest = hutB?.Storage?.GetComponent<Container>()?.GetInventory();
            Log.Event($"vc_geartest: a {Axe} at 20% put in the {hutB?.TypeId ?? "missing hut"}'s chest: " +
                      $"{Put(chest, Axe, 0.2f)}");
            // Waits up to 30 s for b to hold an Axe. bronze is read whatever happened, and a null
            // bronze fails checks 5 to 7 below.
            for (float t = 0f; HeldPrefab(b) != Axe && t < 30f; t += 0.5f) yield return new WaitForSeconds(0.5f);
            ItemDrop.ItemData bronze = b?.Gear.Held(GearKind.Axe);

            // The forge count only appears in the check text; it is not part of the pass
            // condition.
            int forges = Stations(colony, "$piece_forge");
            string worn = "Axe worn: needs a " + forgeName;
            string hover = "";
            for (float t = 0f; b != null && !hover.Contains(worn) && t < 25f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                hover = Hover(b);
            }
            // A null Status is read as "", so it counts as not stopped. b.Status is reached only
            // after bronze != null has already proved b non-null.
            Check(5, $"A bronze axe at 20% and no forge in the colony: the hover says '{worn}' and the work goes on " +
                     $"({b?.CitizenName ?? "no lumberjack"}: {HeldPrefab(b) ?? "no axe"}, '{hover}'; forges in the colony {forges})",
                bronze != null && HeldPrefab(b) == Axe && hover.Contains(worn) && !(b.Status ?? "").StartsWith(StopStatus));

            // A forge of too low a level for the recipe: no repair there, and the
            // hover names the level needed.
            GameObject forge = DevHelpers.Spawn("forge", OnGround(hallAt - forward * 4f + right * 16f));
            if (forge != null) made.Add(forge);
            // The recipe's minimum station level is raised to at least 2. A recipe needing level 1
            // now needs 2, and one needing 3 keeps 3. The old value is kept in was, or 1 when
            // there is no recipe.
            Recipe bronzeRecipe = bronze != null ? ObjectDB.instance.GetRecipe(bronze) : null;
            int was = bronzeRecipe != null ? bronzeRecipe.m_minStationLevel : 1;
            int needs = Mathf.Max(2, was);
            string low = $"Axe worn: needs a {forgeName} of level {needs}";
            try
            {
                // The recipe object comes from ObjectDB, so the raised level applies game-wide
                // until the finally block puts it back.
                if (bronzeRecipe != null) bronzeRecipe.m_minStationLevel = needs;
                hover = "";
                for (float t = 0f; b != null && !hover.Contains(low) && t < 25f; t += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    hover = Hover(b);
                }
                CraftingStation forgeStation = forge != null ? forge.GetComponent<CraftingStation>() : null;
                // Besides the hover text, the check needs the bronze axe still under a quarter of
                // its maximum durability, which shows the forge did not repair it. For example,
                // with a maximum of 200 the axe must stay below 50; it started at 40.
                Check(5, $"A forge of level {(forgeStation != null ? forgeStation.GetLevel() : 0)} where the bronze axe's recipe needs level {needs}: no " +
                         $"repair there, and the hover says '{low}' ({b?.CitizenName ?? "no lumberjack"}: '{hover}'; {bronze?.m_durability ?? 0f:0.0} durability)",
                    bronzeRecipe != null && forgeStation != null && hover.Contains(low) &&
                    bronze != null && bronze.m_durability < bronze.GetMaxDurability() * 0.25f);
            }
            finally
            {
                // Restores the recipe level even when the coroutine is stopped during the wait
                // above.
                if (bronzeRecipe != null) bronzeRecipe.m_minStationLevel = was;
            }
            // The forge is removed after the recipe is restored, so the broken-axe step below runs
            // with no forge.
            if (forge != null) Remove(forge);

            // A broken bronze axe and no forge: the lumberjack stops, the status
            // names the forge, and Hugin is to say why.
            VikingColonies.Gui.HuginTips.ForgetOffersForTest();
            // Calm is given b and a 65 m figure. Every AI it returns is handed to Release straight
            // after the wait.
            List<CitizenAI> calmed = Calm(colony, b, 65f);
            if (hutB != null) Tidy(hutB.transform.position, 60f, null);
            // A share of 0 leaves the bronze axe broken.
            SetShare(b, bronze, 0f);
            // Waits up to 60 s for b's status to start with StopStatus.
            for (float t = 0f; b != null && !(b.Status ?? "").StartsWith(StopStatus) && t < 60f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            Release(calmed);
            // The status is localized before the forge name is searched for in it.
            string stopped = b != null ? Localization.instance.Localize(b.Status ?? "") : "";
            bool offered = VikingColonies.Gui.HuginTips.OfferedForTest.Contains("vc_hugin_gear_broken");
            Check(5, $"A broken bronze axe and no forge: the " +
                     $"lumberjack stops, the status names the Forge and Hugin is to say why " +
                     $"({b?.CitizenName ?? "no lumberjack"}: '{stopped}'; Hugin {(offered ? "offered" : "not offered")} " +
                     $"vc_hugin_gear_broken)",
                b != null && (b.Status ?? "").StartsWith(StopStatus) && stopped.Contains(forgeName)
                          && offered);
        }

        private static IEnumerator WearSetting(ColonyBuilding hutA, Citizen a,
            Vector3 forward, Vector3 right, GameObject bench, List<GameObject> made)
        {
            // With no hut or no held axe, all four checks this method owns are recorded as failed
            // with the reason, then the coroutine ends.
            ItemDrop.ItemData axe = a?.Gear.Held(GearKind.Axe);
            if (hutA == null || axe == null)
            {
                foreach (string label in new[]
                    { "At Colony.GearWear 0", "In creative mode", "At Colony.GearWear 200" })
                    Check(6, $"{label}: no lumberjack with an axe to measure", false);
                Check(11, "With the world's DurabilityRate at 0: " +
                          "no lumberjack with an axe to measure", false);
                yield break;
            }
            // Six beeches stand in two rows of three: i/3 picks the row at 14 or 18 m behind the
            // hut, and i%3 gives offsets of -4, 0 and 4 m sideways. For example, i=4 lands 18 m
            // back at 0 m sideways.
            for (int i = 0; i < 6; i++)
            {
                GameObject tree = DevHelpers.Spawn(Beech,
                    OnGround(hutA.transform.position - forward * (14f + 4f * (i / 3)) + right * (4f * (i % 3) - 4f)));
                if (tree != null) made.Add(tree);
            }

            string tagged = GearItems.TagOf(axe);
            // perHit is the base wear per landed hit, taken at the current world rate before any
            // setting changes below. The last check doubles it for GearWear 200. For example, a
            // drain of 1 at rate 1 gives 0.1 per hit.
            float perHit = axe.m_shared.m_useDurabilityDrain * 0.1f * Game.m_durabilityRate;
            // The GearWear value and the creative-mode state are saved here. The finally block
            // restores GearWear and removes NoBuildCost only if it was off at the start.
            int wearWas = ColonyConfig.GearWear.Value;
            bool freeWas = Creative.WorldNoBuildCost();
            try
            {
                DevHelpers.SetUnsaved(ColonyConfig.GearWear, 0);
                SetShare(a, axe, 0.2f);
                WearMeasure wearLevel = new WearMeasure();
                // Yielding an IEnumerator runs Measure as a nested coroutine to completion. Its
                // results come back in the WearMeasure object because an iterator cannot return a
                // value.
                yield return Measure(a, tagged, axe, bench, wearLevel);
                string levelHover = Hover(a);
                // Passes with at least 20 hits, less than 0.001 durability change, no repair walk,
                // and no " worn:" in the hover, even though the axe sits at 20%.
                Check(6, $"At Colony.GearWear 0, {wearLevel.Hits} landed hits wear nothing " +
                         $"and an axe at 20% isn't taken for repairs ({a.CitizenName}: " +
                         $"{wearLevel.Before:0.000} to {wearLevel.After:0.000}; " +
                         $"{(wearLevel.Repairing ? "went to repair it" : "no repair walk")}, " +
                         $"nearest the workbench {wearLevel.NearestBench:0.0} m; '{levelHover}')",
                    wearLevel.Hits >= 20 && Mathf.Abs(wearLevel.Before - wearLevel.After) < 0.001f &&
                    !wearLevel.Repairing && !levelHover.Contains(" worn:"));

                // In creative mode the axe wear is exempt.
                DevHelpers.SetUnsaved(ColonyConfig.GearWear, 100);
                // The axe is reset to full at GearWear 100, so any wear seen in creative mode
                // would show as a drop.
                SetShare(a, axe, 1f);
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
                WearMeasure free = new WearMeasure();
                yield return Measure(a, tagged, axe, bench, free);
                // NoBuildCost is taken off straight after the measurement only if it was off
                // before; the finally block repeats this test.
                if (!freeWas) ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
                Check(6, $"In creative mode {free.Hits} landed hits wear nothing " +
                         $"({a.CitizenName}: {free.Before:0.000} to {free.After:0.000})",
                    free.Hits >= 20 && Mathf.Abs(free.Before - free.After) < 0.001f);

                // With the world's DurabilityRate zeroed the axe wears nothing: the
                // world key, re-read through the game's own UpdateWorldRates.
                bool rateWas = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DurabilityRate,
                    out float rateValue);
                // The old key state is saved in rateWas and rateValue. UpdateWorldRates is what
                // carries the key into Game.m_durabilityRate, and worldRate is read after it so
                // the check confirms the game rate really became 0.
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.DurabilityRate, 0f);
                ZoneSystem.instance.UpdateWorldRates();
                WearMeasure noWorldWear = new WearMeasure();
                float worldRate = Game.m_durabilityRate;
                yield return Measure(a, tagged, axe, bench, noWorldWear);
                // The key is set back to its old value if it existed, or removed if not;
                // UpdateWorldRates then re-reads it.
                if (rateWas)
                    ZoneSystem.instance.SetGlobalKey(GlobalKeys.DurabilityRate, rateValue);
                else
                    ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.DurabilityRate);
                ZoneSystem.instance.UpdateWorldRates();
                Check(11, $"With the world's DurabilityRate at 0, {noWorldWear.Hits} landed " +
                          $"hits wear nothing ({a.CitizenName}: {noWorldWear.Before:0.000} " +
                          $"to {noWorldWear.After:0.000}; the world's rate {worldRate}, back to {Game.m_durabilityRate})",
                    noWorldWear.Hits >= 20 && worldRate == 0f &&
                    Mathf.Abs(noWorldWear.Before - noWorldWear.After) < 0.001f);

                // Twice the per-hit wear at twice the setting: hits and wear
                // measured together against the axe's own per-hit drain.
                DevHelpers.SetUnsaved(ColonyConfig.GearWear, 200);
                WearMeasure twice = new WearMeasure();
                yield return Measure(a, tagged, axe, bench, twice);
                // Expected wear is hits × perHit × 2. For example, 30 hits at 0.1 gives 6.0. The
                // allowed gap is 2 × perHit + 0.001, which is 0.201 here: one doubled hit either
                // way.
                float expectedWear = twice.Hits * perHit * 2f;
                Check(6, $"At Colony.GearWear 200, {twice.Hits} " +
                         $"landed hits wear the axe by {twice.Before - twice.After:0.000}, " +
                         $"twice check 2's rule (" +
                         $"{expectedWear:0.000} = {twice.Hits} x {perHit:0.000} x 2)",
                    twice.Hits >= 20 && perHit > 0f &&
                    Mathf.Abs(twice.Before - twice.After - expectedWear) <= 2f * perHit + 0.001f);
            }
            finally
            {
                // Runs even when the coroutine is stopped mid-measurement.
                DevHelpers.SetUnsaved(ColonyConfig.GearWear, wearWas);
                if (!freeWas && Creative.WorldNoBuildCost())
                    ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
            }
        }

        private static IEnumerator SentAway(ColonyBuilding hall, ColonyBuilding hutA, string colony,
            List<GameObject> made)
        {
            // Polls up to 15 s for hutA's worker to appear.
            Citizen lumberjack = WorkerOf(hutA);
            for (float t = 0f; lumberjack == null && t < 15f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                lumberjack = WorkerOf(hutA);
            }
            TownHallModule camp = hall != null ? hall.GetComponent<TownHallModule>() : null;
            if (lumberjack == null || camp == null)
            {
                Check(13, $"{"A lumberjack sent away hands their axe back: it's in a colony chest, none lost"} (lumberjack " +
                         $"{lumberjack != null}, camp {camp != null})", false);
                yield break;
            }
            // With no axe owned, an AxeFlint is put in hutA and the check waits up to 30 s. If
            // none arrives, owned stays empty and back is false.
            if (lumberjack.Gear.Owned(GearKind.Axe).Count == 0)
            {
                RemoveAxes(colony);
                PutIn(hutA, "AxeFlint");
                for (float t = 0f; lumberjack.Gear.Owned(GearKind.Axe).Count == 0 && t < 30f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
            }
            // owned keeps duplicates, while before has one count per distinct prefab. For example,
            // two AxeFlint owned with 3 already in chests means after must read 5.
            List<string> owned = lumberjack.Record.Gear.Where(g => IsAxe(g.Prefab)).Select(g => g.Prefab).ToList();
            Dictionary<string, int> before = owned.Distinct().ToDictionary(p => p, p => CountIn(colony, p));
            string name = lumberjack.CitizenName;
            // The citizen is added to made, so it is in the cleanup list even if it never leaves.
            made.Add(lumberjack.gameObject);
            camp.RequestSendAway(lumberjack.Id);
            // Waits up to 10 s for Leaving, then a fixed 2 s more before counting.
            for (float t = 0f; lumberjack != null && !lumberjack.Leaving && t < 10f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(2f);
            bool gone = lumberjack != null && lumberjack.Leaving;
            // Left is -1 when the citizen object is gone, which fails the left == 0 condition.
            int left = lumberjack != null
                ? lumberjack.Record.Gear.Count(g => IsAxe(g.Prefab))
                : -1;
            Dictionary<string, int> after = before.Keys.ToDictionary(p => p, p => CountIn(colony, p));
            // Needs at least one owned axe, and every prefab's chest count must have grown by
            // exactly the number of that prefab the worker owned.
            bool back = owned.Count > 0 &&
                        before.Keys.All(p => after[p] == before[p] + owned.Count(o => o == p));
            Check(13, $"{"A lumberjack sent away hands their axe back: it's in a colony chest, none lost"} ({name}, sent away {gone}: owned " +
                     $"{(owned.Count > 0 ? string.Join(", ", owned) : "no axe")}; in the colony's chests " +
                     $"{string.Join(", ", before.Keys.Select(p => $"{p} {before[p]} before, {after[p]} after"))}; still theirs {left})",
                gone && back && left == 0);
        }

        // A second player's computer owns every colony chest and has them open
        // while the lumberjack is sent away; the axe must still come back.
        private static IEnumerator SentAwayChestsOpen(ColonyBuilding hall, ColonyBuilding hut, string colony,
            List<GameObject> made)
        {
            // WithAnAxe hands the worker back through the callback, since an iterator cannot
            // return it.
            Citizen lumberjack = null;
            yield return WithAnAxe(hut, colony, c => lumberjack = c);
            TownHallModule camp = hall != null ? hall.GetComponent<TownHallModule>() : null;
            if (lumberjack == null || camp == null)
            {
                Check(14, $"{"A lumberjack sent away while every colony chest is open still hands their axe back: none lost"} (lumberjack with an axe " +
                          $"{lumberjack != null}, camp {camp != null})", false);
                yield break;
            }
            List<string> owned = lumberjack.Record.Gear.Where(g => IsAxe(g.Prefab)).Select(g => g.Prefab).ToList();
            // Counts include axes dropped near the hall as well as those in chests. An axe left
            // beside the camp instead of stored therefore still counts as not lost.
            Dictionary<string, int> before = owned.Distinct().ToDictionary(p => p, p =>
                CountIn(colony, p) + DroppedNear(hall, p));
            string name = lumberjack.CitizenName;
            made.Add(lumberjack.gameObject);
            PeerLog.Speak();
            string already;
            // The virtual peer joins on the ground 4 m to the hall's right. When it cannot join,
            // already carries the reason into check 14.
            VirtualPeer peer = VirtualPeer.Join("Gudrun",
                PeerHelpers.OnGround(hall.transform.position + hall.transform.right * 4f), out already);
            if (peer == null)
            {
                Check(14, $"{"A lumberjack sent away while every colony chest is open still hands their axe back: none lost"} (the second player didn't join: " +
                          $"{already})", false);
                yield break;
            }
            // Every valid colony building in this colony that has a Container and a valid
            // ZNetView.
            List<ZNetView> chests = VikingColonies.Buildings.ColonyBuilding.All
                .Where(b => b != null && b.IsValid && b.ColonyId == colony && b.GetComponent<Container>() != null)
                .Select(b => b.GetComponent<ZNetView>())
                .Where(v => v != null && v.IsValid())
                .ToList();
            int stillTheirsThere = 0;
            int asked;
            int theirs;
            bool leaving;
            // vc_HandOver requests are set to be refused by the peer. Got later reports how many
            // times it was asked, and the check needs at least one.
            peer.Refuse(new[] { "vc_HandOver" });
            try
            {
                // The second computer takes every colony chest and has them open.
                peer.AsPeer(() =>
                {
                    foreach (ZNetView v in chests)
                    {
                        // Done inside AsPeer, each chest's ZDO gets the peer as owner and its
                        // in-use flag set to 1.
                        v.ClaimOwnership();
                        v.GetZDO().Set(ZDOVars.s_inUse, 1, false);
                    }
                });
                // Counts the chests both owned by the peer and flagged in use; the check requires
                // this to be every chest.
                theirs = chests.Count(v => v.GetZDO().GetOwner() == peer.Uid
                                           && v.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1);
                Log.Event($"vc_geartest: {peer.Name}'s computer owns {theirs} of the colony's {chests.Count} chests " +
                          $"and has them open");
                // Diagnostic logging only; none of these values feed the pass condition.
                ZDO hallZdo = hall.GetComponent<ZNetView>()?.GetZDO();
                ZNetPeer owner = hallZdo != null ? ZNet.instance.GetPeer(hallZdo.GetOwner()) : null;
                ZDO lumberjackZdo = lumberjack.GetComponent<ZNetView>()?.GetZDO();
                Log.Info($"vc_geartest: the camp's owner {hallZdo?.GetOwner()}, " +
                         $"Gudrun's computer {peer.Uid}; among the computers {owner != null}" +
                         (owner != null ? $", their player {Utils.DistanceXZ(owner.GetRefPos(), hall.transform.position):0.0} m from the camp, " +
                             $"in its area {ZNetScene.InActiveArea(hallZdo.GetPosition(), owner.GetRefPos())}" : "") +
                         $"; run by someone {LeftBehindWatch.RunBySomeone(hallZdo)}; the lumberjack's owner {lumberjackZdo?.GetOwner()} " +
                         $"(this computer {ZDOMan.GetSessionID()}), run by someone {LeftBehindWatch.RunBySomeone(lumberjackZdo)}");

                camp.RequestSendAway(lumberjack.Id);
                for (float t = 0f; lumberjack != null && !lumberjack.Leaving && t < 10f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                // leaving is taken before the 2 s wait. stillTheirsThere, counted after it, must
                // equal every chest, showing the chests stayed the peer's throughout the
                // dismissal.
                leaving = lumberjack != null && lumberjack.Leaving;
                yield return new WaitForSeconds(2f);
                stillTheirsThere = chests.Count(v => v != null && v.IsValid() && v.GetZDO().GetOwner() == peer.Uid);
            }
            finally
            {
                // Clears the in-use flags as the peer and makes it leave, even when the coroutine
                // is stopped during the waits above.
                peer.AsPeer(() => { foreach (ZNetView v in chests.Where(v => v != null && v.IsValid()))
                    v.GetZDO().Set(ZDOVars.s_inUse, 0, false); });
                peer.Leave();
            }
            // Read after the peer has left, so it covers every vc_HandOver request made during the
            // whole dismissal.
            asked = peer.Got("vc_HandOver");
            // A 10 s wait after the peer leaves, before axes are counted.
            yield return new WaitForSeconds(10f);
            int ownedAfter = lumberjack != null
                ? lumberjack.Record.Gear.Count(g => IsAxe(g.Prefab))
                : 0;
            Dictionary<string, int> after = before.Keys.ToDictionary(p => p, p =>
                CountIn(colony, p) + DroppedNear(hall, p));
            bool back = owned.Count > 0 &&
                        before.Keys.All(p => after[p] == before[p] + owned.Count(o => o == p));
            // Passes only if the worker left, every owned axe is back in chests or beside the
            // camp, and the worker holds none. The peer must also have had every chest open, been
            // asked at least once, and kept all chests to the end.
            Check(14, $"{"A lumberjack sent away while every colony chest is open still hands their axe back: none lost"} ({name}, sent away {leaving}: owned " +
                      $"{(owned.Count > 0 ? string.Join(", ", owned) : "no axe")}; in the colony's chests " +
                      $"and beside the camp's {string.Join(", ", before.Keys.Select(p => $"{p} {before[p]} before, {after[p]} after"))}; " +
                      $"still theirs {ownedAfter}; the other computer had {theirs} of {chests.Count} chests open, " +
                      $"was asked for them {asked} time(s), still had {stillTheirsThere} as they left)",
                leaving && back && ownedAfter == 0 && chests.Count > 0 && theirs == chests.Count
                        && asked > 0 && stillTheirsThere == chests.Count);
        }
    }
}
