/*
 * Runs two in-game self-tests and a console command that starts one of them. Repair is a Unity
 * coroutine. It pauses every other unfinished site and turns off settler eating. It then damages
 * and removes pieces of the finished farm and polls once a second, within fixed time limits, for
 * the builder to mend them. Each outcome goes to Check, and the paused sites and eating setting
 * are restored at the end. WalkThroughDoor follows a walker frame by frame and records in a
 * DoorWalk where it crossed the doorway line. The settings command runs SettingsUpdateTest, which
 * writes a temporary config file as an older version would, applies SettingsUpdater and checks the
 * values in memory and after a reload, deleting the file in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal sealed partial class SelfTest
    {
        /// <summary>
        /// Does nothing unless the farm site is built and a builder exists. Every wait is a
        /// one-second WaitForSeconds inside a loop with a counter, so each stage gives up after a
        /// fixed bound (120, 150, 15 and 120 seconds). The following Check then reports a failure
        /// rather than hanging.
        /// </summary>
        private IEnumerator Repair()
        {
            if (farmSite != null && farmSite.IsBuilt && builder != null)
            {
                var state = new RepairState();
                DevHelpers.ClearMonsters(farm.transform.position, 40f);
                bool settlersEat = ColonyConfig.SettlersEat.Value;
                // ToList takes a snapshot before pausing; filtered lazily, the sites would drop
                // out once Paused became true. The resume loop at the end then unpauses exactly
                // these sites and leaves those that were already paused alone.
                var pausedSites = Enumerable.ToList(ConstructionModule.All.Where(s => s != null
                                                          && s.IsValid
                                                          && s != farmSite
                                                          && s.Order is { State: not BuildState.Done, Paused: false }));
                // The original value, saved at the start, is written back in the finally block,
                // even if a step below throws.
                try
                {
                ColonyConfig.SettlersEat.Value = false;
                foreach (var site in pausedSites) site.RequestPause(paused: true);
                builder.RequestRecallToHut();
                yield return new WaitForSeconds(2f);

                var sites = new List<Piece>(); Piece.GetAllPiecesInRadius(farm.transform.position, 15f, sites);
                // Keeps pieces whose site id is the farm's and that have a WearNTear, sorted
                // bottom to top by height. The same list is reused later for the worn pieces and
                // for the topmost piece.
                var farmPieces = Enumerable.ToList(Enumerable.OrderBy(
                           Enumerable.Where(
                           Enumerable.Select(
                           Enumerable.Where(sites, p => p != null && PiecePlacer.SiteOf(p.gameObject) == farm.Id),
                                     p => p.GetComponent<WearNTear>()), w => w != null), w => w.transform.position.y));
                // Picks the middle piece by height: with 9 pieces, index 4. With 0 or 1 piece
                // nothing is damaged and the first Check fails.
                state.hurt = farmPieces.Count > 1 ? farmPieces[farmPieces.Count / 2] : null;
                if (state.hurt != null)
                {
                    var view = state.hurt.GetComponent<ZNetView>();
                    if (!view.IsOwner()) view.ClaimOwnership();
                    // Sets health to 40% of the piece's m_health (400 gives 160) in the ZDO and
                    // announces it to everybody through RPC_HealthChanged.
                    var health = state.hurt.m_health * 0.4f;
                    view.GetZDO().Set(ZDOVars.s_health, health);
                    view.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", health);
                }
                yield return new WaitForSeconds(1f);

                var before = state.hurt != null ? state.hurt.GetHealthPercentage() : 1f;
                // Waits at most 120 one-second steps for the piece to reach 99%.
                float mendWait = 0f; while (state.hurt != null && state.hurt.GetHealthPercentage() < 0.99f && mendWait < 120f)
                {
                    yield return new WaitForSeconds(1f);
                    mendWait += 1f;
                }
                // Passes only if damage really took hold (under 75% before) and the piece ended at
                // 99% or more.
                Check($"With nothing to build, the builder mends a damaged piece of a finished hut ({(state.hurt != null ? Utils.GetPrefabName(state.hurt.gameObject) : "none")}: {before * 100f:0}% whole, then {(state.hurt != null ? state.hurt.GetHealthPercentage() * 100f : 0f):0}%; '{Localization.instance.Localize(builder.Status)}')", state.hurt != null && before < 0.75f && state.hurt.GetHealthPercentage() >= 0.99f);

                builder.RequestRecallToHut();
                yield return new WaitForSeconds(11f);
                // Takes at most ten farm pieces passing state.CanWearDown; the next Check requires exactly
                // ten.
                var worn = Enumerable.Take(Enumerable.Where(farmPieces, state.CanWearDown), 10).ToList();
                var hutPieces = new List<Piece>(); Piece.GetAllPiecesInRadius(builderHut.transform.position, 15f, hutPieces);
                var hutPiece = Enumerable.FirstOrDefault(Enumerable.Select(Enumerable.Where(hutPieces, p => p != null && PiecePlacer.SiteOf(p.gameObject) == builderHut.Id), p => p.GetComponent<WearNTear>()), w => w != null);
                // Farm pieces get SetHealthShare with 0.2 and one hut piece with 0.7. The builder was just
                // recalled to its hut, so the hut piece is the nearer one.
                foreach (var dig in worn) SetHealthShare(dig, 0.2f);
                if (hutPiece != null) SetHealthShare(hutPiece, 0.7f);
                yield return new WaitForSeconds(1f);

                var first = ""; float repairWait = 0f;
                // Records each second which side reached 99% first. The farm test runs before the
                // hut test, so if both finish in the same tick "the Farm" wins, and once first is
                // set it never changes.
                while (repairWait < 150f && Enumerable.Any(worn, w => w != null && w.GetHealthPercentage() < 0.99f))
                {
                    if (first.Length == 0 && Enumerable.Any(worn, w => w != null && w.GetHealthPercentage() >= 0.99f)) first = "the Farm";
                    if (first.Length == 0 && hutPiece != null && hutPiece.GetHealthPercentage() >= 0.99f) first = "his own hut";
                    yield return new WaitForSeconds(1f);
                    repairWait += 1f;
                }
                var left = Enumerable.Count(worn, w => w != null && w.GetHealthPercentage() < 0.99f);
                // Polls BuilderMendedInSaga for up to 15 seconds, then reads it once more for the result.
                float sagaWait = 0f; while (sagaWait < 15f && !BuilderMendedInSaga())
                {
                    yield return new WaitForSeconds(1f);
                    sagaWait += 1f;
                }
                var inSaga = BuilderMendedInSaga();
                Check($"The builder mends the worst-damaged building first, though another is nearer, and a big repair goes in the Saga (first {first}; " +
                      $"{worn.Count} of the Farm's at 20%, {left} left; in the Saga {inSaga}: {SagaLines(hall)})",
                    hutPiece != null && worn.Count == 10 && first == "the Farm" && left == 0 && inSaga);

                var clearRadius = 40f; DevHelpers.ClearMonsters(farm.transform.position, clearRadius);
                // Takes the last piece passing state.CanKnockOut; because farmPieces is sorted by height,
                // this is the highest such piece.
                var top = Enumerable.LastOrDefault(farmPieces, state.CanKnockOut);
                state.topPrefab = top != null ? Utils.GetPrefabName(top.gameObject) : "";
                state.topAt = top != null ? top.transform.position : Vector3.zero;
                if (top != null)
                {
                    // Before the top piece is removed, the hut's container is stocked with each
                    // item PiecePlacer.Needs lists for that prefab, in the listed amounts.
                    foreach (var need in PiecePlacer.Needs(state.topPrefab)) builderHut.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(need.Key), need.Value);
                    Remove(top.gameObject);
                }
                yield return new WaitForSeconds(1f);

                // Pieces still to place are Total minus done minus skipped: 30 − 29 − 0 = 1.
                farmSite.CheckForRepair();
                var order = farmSite.Order;
                var toPutBack = order != null ? order.Total - order.DoneCount - order.SkippedCount : 0;
                Check($"A finished hut with a piece knocked out has its order reopened as a repair ({state.topPrefab}; {toPutBack} to put back, " +
                      $"kind {order?.Kind}, level {order?.TargetLevel} of {farm.Level}; the hut still works: {farmSite.IsBuilt}" +
                      (toPutBack >= 1 ? ")" : "; the check reopened nothing: " + (farmSite.RepairSkipForTest.Length > 0 ? farmSite.RepairSkipForTest : "see its log line") + ")"),
                    toPutBack >= 1 && order != null && order.Kind == OrderKind.Repair && order.State != BuildState.Done && order.TargetLevel == farm.Level && farmSite.IsBuilt);

                // Loops until state.TopIsBack() holds and the order is Done, or until 120 seconds pass.
                // Mathf.Repeat(t, 5) is near zero at 0, 5, 10 and so on, so monsters are cleared
                // every fifth second.
                float putBackWait = 0f; while ((!state.TopIsBack() || farmSite.Order?.State != BuildState.Done) && putBackWait < 120f)
                {
                    if (UnityEngine.Mathf.Repeat(putBackWait, 5f) < 0.01f) DevHelpers.ClearMonsters(farm.transform.position, clearRadius);
                    yield return new WaitForSeconds(1f);
                    putBackWait += 1f;
                }
                Check($"The builder puts the piece back and the repair is done (back: {state.TopIsBack()}, order {farmSite.Order?.State}; '{Localization.instance.Localize(builder.Status)}')", state.TopIsBack() && farmSite.Order?.State == BuildState.Done);

                // Looks within 0.5 units of the removed piece's saved position for a piece passing
                // state.IsTopPrefab and removes it with WearNTear.Remove. The Check then expects the order
                // to stay Done with at least one piece skipped.
                var atTop = new List<Piece>(); Piece.GetAllPiecesInRadius(state.topAt, 0.5f, atTop);
                var piece = Enumerable.FirstOrDefault(Enumerable.Select(Enumerable.Where(atTop, state.IsTopPrefab), p => p.GetComponent<WearNTear>()), w => w != null);
                var removed = piece != null; if (removed) piece.Remove();
                yield return new WaitForSeconds(2f);

                DevHelpers.ClearMonsters(farm.transform.position, clearRadius);
                farmSite.CheckForRepair();
                Check($"A piece taken away with a hammer is left out, not put back ({state.topPrefab}; order {farmSite.Order?.State}, {farmSite.Order?.SkippedCount} left out)", removed && farmSite.Order?.State == BuildState.Done && farmSite.Order.SkippedCount >= 1);

                }
                finally
                {
                // Resumes only the sites paused at the start that are still valid.
                ColonyConfig.SettlersEat.Value = settlersEat;
                foreach (var site in pausedSites) if (site != null && site.IsValid) site.RequestPause(paused: false);
                }
            }
        }

        /// <summary>
        /// Compares the sign of Beyond for the walker's position with toSide. Each move from the
        /// opposite side onto the target side stores the sideways offset in Along, and Through is
        /// set if any such crossing lies within DoorwayHalfWidth of the door centre.
        /// </summary>
        private static IEnumerator WalkThroughDoor(CitizenAI walker, Door door, Vector3 outward, Vector3 to, DoorWalk result)
        {
            var line = new DoorLine();
            line.outward = outward; line.middle = door.transform.position;
            // Flattening and normalizing makes outward a horizontal unit vector, so across, its
            // cross product with up, is a horizontal unit vector along the doorway, and a Dot with
            // it gives the sideways distance.
            line.outward.y = 0f; line.outward.Normalize();
            var across = Vector3.Cross(Vector3.up, line.outward);
            // Mathf.Sign returns 1 for zero, so a target exactly on the plane counts as the
            // outward side.
            var toSide = Mathf.Sign(Vector3.Dot(to - line.middle, line.outward));
            var lastSide = Beyond(walker.transform.position, line.middle, line.outward);
            walker.TestWalk(to, 65f, false);
            // Allows at most 60 seconds of frame time. If the walker is destroyed, the coroutine
            // ends without setting Arrived.
            float walked = 0f; while (!walker.TestWalkDone && walked < 60f)
            {
                yield return null;
                if (walker == null) yield break;
                var at = walker.transform.position;
                var side = Beyond(at, line.middle, line.outward);
                // Counts a crossing when the previous value was strictly on the far side and the
                // current one is on or past the target side. For example, with toSide 1, lastSide
                // −0.3 and side 0.1, the products are −0.3 < 0 and 0.1 ≥ 0.
                if (lastSide * toSide < 0f && side * toSide >= 0f)
                {
                    var along = Vector3.Dot(at - line.middle, across);
                    result.Along = along;
                    // Through is OR-ed, so one crossing inside the half-width is enough, while
                    // Along keeps the latest crossing's offset.
                    result.Through |= Mathf.Abs(along) <= DoorwayHalfWidth;
                }
                lastSide = side;
                walked += Time.deltaTime;
            }
            result.Arrived = walker != null && walker.TestWalkDone;
            // Through only counts if the walk finished.
            result.Through &= result.Arrived;
        }

        /// <summary>
        /// Holds the door centre and the flattened outward direction passed to Beyond.
        /// </summary>
        private struct DoorLine
        {
            public Vector3 middle;
            public Vector3 outward;
        }

        private struct BedAndSpot
        {
            public Vector3 spotAt;
            public Vector3 bedAt;
        }

        private struct ChestSpot
        {
            public Vector3 chest;
        }

        /// <summary>
        /// The farm piece Repair damages and waits to see mended, shared with the filter that
        /// picks the pieces worn down after it.
        /// </summary>
        private sealed class RepairState
        {
            public WearNTear hurt;
            /// <summary>The prefab and spot of the top piece knocked out, to know it when it is back.</summary>
            public string topPrefab;
            public Vector3 topAt;

            // The pieces worn down next are the farm's others, never the one already mended.
            public bool CanWearDown(WearNTear w) => w != hurt;

            // The piece knocked out is one of the same others.
            public bool CanKnockOut(WearNTear w) => w != hurt;

            // Whether a piece of the knocked-out prefab stands again where it was.
            public bool TopIsBack()
            {
                var near = new List<Piece>(); Piece.GetAllPiecesInRadius(topAt, 0.5f, near);
                return near.Any(IsTopPrefab);
            }

            // A piece of the knocked-out prefab.
            public bool IsTopPrefab(Piece p) => p != null && Utils.GetPrefabName(p.gameObject) == topPrefab;
        }
    }

    // The settings update on a throwaway settings file, deleted again; no real setting is touched.
    internal sealed class SettingsUpdateCommand : ConsoleCommand
    {
        public override string Name => "vc_settingsupdate";
        public override string Help => "VikingColonies (test worlds): the settings update on a throwaway settings file: an old default moves to the new one, a chosen value stays, a value set back after the move stays. Touches no real setting.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // Refuses to run and prints a message when there is no ZNet instance or the world is
            // not a test world.
            if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_settingsupdate: test worlds only");
                return;
            }
            SettingsUpdateTest.Run();
        }
    }

    internal static class SettingsUpdateTest
    {
        /// <summary>
        /// Reset at the start of each Run and reported in the final log line.
        /// </summary>
        private static int s_pass, s_fail;

        public static void Run()
        {
            s_pass = s_fail = 0;
            Log.Event("vc_settingsupdate: starting");
            // A fresh GUID-based name in the temp folder keeps each run's file apart from real
            // configs and earlier runs.
            string path = Path.Combine(Path.GetTempPath(), "vc_settingsupdate-" + Guid.NewGuid().ToString("N") + ".cfg");
            // Each row gives a section, a key, an update number and a value. "Gone" is never bound
            // in either file, which is the row check 2 expects to be skipped; "Twice" has rows for
            // updates 1 and 2.
            var changes = new[]
            {
                new DefaultChange("Test", "Old", 1, "3"),
                new DefaultChange("Test", "Chosen", 1, "3"),
                new DefaultChange("Test", "Word", 1, "Off"),
                new DefaultChange("Test", "Gone", 1, "1"),
                new DefaultChange("Test", "Twice", 1, "1"),
                new DefaultChange("Test", "Twice", 2, "2"),
            };
            try
            {
                // The first launch: the file as an older version wrote it, with the old defaults.
                var oldFile = new ConfigFile(path, true);
                oldFile.Bind("Test", "Old", 3, "old");
                // Chosen is saved as 7 rather than its default, and Twice as 2, so both stand for
                // values a user picked.
                oldFile.Bind("Test", "Chosen", 3, "chosen").Value = 7;
                oldFile.Bind("Test", "Word", "Off", "word");
                oldFile.Bind("Test", "Twice", 1, "twice").Value = 2;
                oldFile.Save();

                // The new version comes up: today's defaults, and an update number of 0.
                var newFile = new ConfigFile(path, true);
                // BepInEx keeps values already in the file when binding with new defaults, so Old
                // still reads 3 here, not 5, as check 1 confirms.
                var oldEntry = newFile.Bind("Test", "Old", 5, "old");
                var chosenEntry = newFile.Bind("Test", "Chosen", 5, "chosen");
                var wordEntry = newFile.Bind("Test", "Word", "On", "word");
                var twiceEntry = newFile.Bind("Test", "Twice", 3, "twice");
                var updateEntry = newFile.Bind("Developer", "SettingsUpdate", 0, "update");
                Check(1, $"BepInEx kept the old file's values before the update (Old {oldEntry.Value}, Word {wordEntry.Value})",
                    oldEntry.Value == 3 && wordEntry.Value == "Off");

                // Check 2 expects the update number to rise from 0 to 2, the highest row number.
                SettingsUpdater.Apply(newFile, updateEntry, changes);

                Check(2, $"An old default moves to today's (Old {oldEntry.Value}, Word {wordEntry.Value}); a chosen value stays (Chosen {chosenEntry.Value}, " +
                         $"and Twice {twiceEntry.Value}, picked before a later update made it the default); a row for a setting that isn't there is skipped; " +
                         $"the file has had update {updateEntry.Value}",
                    oldEntry.Value == 5 && wordEntry.Value == "On" && chosenEntry.Value == 7 && twiceEntry.Value == 2 && updateEntry.Value == 2);

                // Read back from disk: the move and its number were saved.
                var reloaded = new ConfigFile(path, true);
                // A third ConfigFile on the same path reads from disk, so check 3 passes only if
                // the changes reached the file.
                var reloadedOld = reloaded.Bind("Test", "Old", 5, "old");
                var reloadedUpdate = reloaded.Bind("Developer", "SettingsUpdate", 0, "update");
                Check(3, $"The file kept the move and its number (Old {reloadedOld.Value}, update {reloadedUpdate.Value})", reloadedOld.Value == 5 && reloadedUpdate.Value == 2);

                // With the update number already at 2, applying the rows again must leave this
                // value, which was set back to 3, untouched.
                reloadedOld.Value = 3;
                SettingsUpdater.Apply(reloaded, reloadedUpdate, changes);
                Check(4, $"Set back to 3 after the move, it stays 3 ({reloadedOld.Value})", reloadedOld.Value == 3);
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed check numbered 0 and skips the remaining checks,
                // while the finally block still deletes the file and logs the totals.
                Check(0, "no error: " + ex.Message, false);
            }
            finally
            {
                // An IOException while deleting is ignored, so the totals line is still logged.
                try { File.Delete(path); } catch (IOException) { }
                Log.Event($"vc_settingsupdate: done {s_pass} passed, {s_fail} failed");
            }
        }

        private static void Check(int n, string what, bool ok)
        {
            // Counts the result, then logs one PASS or FAIL line with its number and text.
            if (ok) s_pass++; else s_fail++;
            Log.Event($"vc_settingsupdate: check {n} {(ok ? "PASS" : "FAIL")} {what}");
        }
    }
}
