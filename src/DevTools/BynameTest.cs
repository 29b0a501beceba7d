/*
 * Tests bynames in a test world: a cheat console command checks for a local player and a test
 * world, then starts the coroutine on the plugin. The coroutine founds a Town Hall and builds two
 * Watchtowers through Tower, which hands back each tower and its guard by callback. It then drives
 * deed counts around a byname's mark, checks the Saga, messages, hover, roster and memorial, and
 * sets the second guard against a nearly dead Troll. Every check feeds shared static pass and fail
 * counts, and a finally block restores the newcomers setting and removes what was made.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    internal sealed class BynameTestCommand : ConsoleCommand
    {
        public override string Name => "vc_bynametest";
        public override string Help => "VikingColonies (test worlds): a Town Hall and two Watchtowers here; a guard earns a byname at its mark, and the other by a Troll's last blow. Removes what it made.";
        public override bool IsCheat => true;

        /// <summary>
        /// Refuses unless there is a local player, a network instance and a test world name;
        /// otherwise the test runs as a coroutine on the plugin instance, not inside this call.
        /// </summary>
        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null ||
                !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_bynametest: test worlds only");
                return;
            }
            Plugin.Instance.StartCoroutine(BynameTest.Run(player));
        }
    }

    /// <summary>
    /// Dev tool only (vc_bynametest). Bynames, proven, in a test world: a Watchtower guard earns one at
    /// its mark and the camp sees it (the Saga line, the message, the flag cleared), while a greater
    /// deed later doesn't change it; and a guard that lands the last blow on a Troll is named for it.
    ///
    /// The Troll is weakened by hand right after it is spawned beside the second guard, so that one
    /// blow finishes it.
    ///
    /// Removes what it made, and puts the newcomers setting back to what it was.
    /// </summary>
    internal static class BynameTest
    {
        /// <summary>
        /// Reset at the start of each Run, tallied by Check, and reported in Run's finally block.
        /// </summary>
        private static int s_pass, s_fail;

        /// <summary>
        /// Iterators cannot have out parameters, so the tower and guard come back through found,
        /// which is always called, with nulls for whatever was not obtained. With no hall nothing
        /// is placed and every wait is skipped.
        /// </summary>
        private static IEnumerator Tower(ColonyBuilding hall, Vector3 offset, Player player,
            List<ColonyBuilding> buildings, Action<ColonyBuilding, Citizen> found)
        {
            ColonyBuilding tower = hall == null ? null
                : DevHelpers.Place(BuildingTypes.Watchtower.PrefabName, hall.transform.position + offset,
                    hall.transform.rotation, player.GetPlayerID());
            if (tower != null) buildings.Add(tower);

            ConstructionModule site = tower != null ? tower.GetComponent<ConstructionModule>() : null;
            // Waits up to 15 s for a construction order, finishes it at once, then waits up to 40
            // s for the building to count as built, polling every 0.5 s.
            float t = 0f;
            while (site != null && site.Order == null && t < 15f)
            {
                yield return new WaitForSeconds(0.5f); t += 0.5f;
            }
            if (site != null && site.Order != null) site.FinishNow();
            t = 0f;
            while (site != null && !site.IsBuilt && t < 40f)
            {
                yield return new WaitForSeconds(0.5f); t += 0.5f;
            }

            Citizen guard = null;
            WorkerModule work = tower != null ? tower.GetComponent<WorkerModule>() : null;
            t = 0f;
            // Polls up to 30 s for a worker in the Loaded state; a tower without a WorkerModule
            // gives a null guard.
            while (work != null && guard == null && t < 30f)
            {
                yield return new WaitForSeconds(0.5f);
                if (work.FindWorker(out Citizen c, out RosterEntry _) == WorkerModule.WorkerState.Loaded) guard = c;
                t += 0.5f;
            }
            if (tower != null)
            {
                // The Club goes into the tower's container whenever the tower exists, even if no
                // guard was found.
                tower.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
            }
            found(tower, guard);
        }

        private static void Remove(GameObject go) => TestKit.Remove(go);

        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event($"vc_bynametest: {(ok ? "PASS" : "FAIL")} {what}");
        }

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_bynametest: starting");
            // God mode and the debug time of day are set for the run; the newcomers setting is put
            // back in finally and the time override switched off.
            if (!player.InGodMode()) player.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;

            var basePos = player.transform.position;
            Vector3 fwd = player.transform.forward, sd = player.transform.right;
            // Zeroing y before normalizing keeps placements level however the player looks: the
            // hall stands 8 m ahead, tower A 16 m ahead, and tower B a further 18 m to the right.
            fwd.y = sd.y = 0f; fwd.Normalize(); sd.Normalize();
            // Ids of citizens already present, so cleanup removes only those who appeared during
            // the test.
            var before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
            var buildings = new List<ColonyBuilding>();
            var spawned = new List<GameObject>();
            bool walkIn = ColonyConfig.NewcomersWalkIn.Value;
            try
            {
                // The camp, and the two towers each with its named guard.
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(basePos, 90f, true);
                var hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, basePos + fwd * 8f, Quaternion.LookRotation(fwd), player.GetPlayerID());
                if (hall != null) buildings.Add(hall);
                DevHelpers.KeepNothing(hall);
                var tm = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float t = 0f;
                // Waits up to 20 s for the hall to be founded before ending its first days and
                // placing towers.
                while (tm != null && !tm.Founded && t < 20f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                DevHelpers.EndFirstDays(hall != null ? hall.ColonyId : "");
                Citizen named = null, fighter = null;
                ColonyBuilding towerA = null, towerB = null;
                // Under Unity's coroutine runner, yielding a nested enumerator runs it to its end,
                // so towerA and named are set before the next line; yield break below still runs
                // the finally cleanup.
                yield return Tower(hall, fwd * 16f, player, buildings, (b, c) => { towerA = b; named = c; });
                yield return Tower(hall, fwd * 16f + sd * 18f, player, buildings, (b, c) => { towerB = b; fighter = c; });
                if (named == null || fighter == null)
                {
                    Check($"Two Watchtowers hire two guards (first {named != null}, second {fighter != null})", false);
                    yield break;
                }

                // Two below the mark, so earning it takes the work done two more times.
                var name = named.CitizenName + " Tree-feller";
                // The expected label is the citizen name followed by the title. With a mark of 10,
                // seeding 8 and counting one gives 9 with no byname, and the next count reaches 10
                // and should give treefeller.
                int mark = Bynames.Table.First(r => r.Id == "treefeller").Mark;
                named.SetDeedForTest("felled", mark - 2);
                named.CountDeed("felled", 1);
                Check($"One below the mark there is no byname ({named.Record.Deeds.Count("felled")} of {mark}, '{named.Record.Byname}')",
                    named.Record.Byname.Length == 0 && named.Record.Deeds.Count("felled") == mark - 1);
                named.CountDeed("felled", 1);
                Check($"At the mark a byname is earned ('{named.Record.Byname}', day {named.Record.BynameDay})",
                    named.Record.Byname == "treefeller");
                // A greater deed later: the byname doesn't move.
                fighter.Record.Deeds.Seeded = true;
                // This gives the named guard one troll deed, which is why every slayer search
                // below excludes them.
                named.CountDeed("troll", 1);
                Check($"A greater deed later doesn't change it ('{named.Record.Byname}')", named.Record.Byname == "treefeller");

                t = 0f;
                // Polls up to 15 s for the new-byname flag to clear, which the next checks treat
                // as the camp having been told.
                while (named.Record.BynameNew.Length > 0 && t < 15f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                Check($"The camp is told, and the settler's flag is cleared ('{named.Record.BynameNew}')",
                    named.Record.BynameNew.Length == 0);
                // Reads Saga page 0 with 60 entries for byname lines whose first argument is this
                // citizen; exactly one must exist and its text must contain the label.
                var line = tm.Saga.Page(0, 60).Where(e => e.Kind == "byname" && e.Args.Count > 0 && e.Args[0] == named.CitizenName).ToList();
                Check($"The Saga has one naming line ({line.Count}: {string.Join("; ", line.Select(SagaText.Line))})",
                    line.Count == 1 && SagaText.Line(line[0]).Contains(name));
                Check($"The player is told ('{DeathMessages.LastNamedShown}')", DeathMessages.LastNamedShown.Contains(name));
                // Newlines become ' / ' so the hover fits on one log line; it must open with the
                // label and show the job title followed by the dot separator.
                string hover = DevHelpers.Plain(named.Body.GetHoverText()).Replace("\n", " / ");
                Check($"The hover names them, the job beside the status ('{hover}')",
                    hover.StartsWith(name) && hover.Contains(JobDefinitions.TitleOf(named.Record.Job) + " · "));
                Check($"The name tag is the label ('{named.DisplayName}')", named.DisplayName == name);
                yield return new WaitForSeconds(0.1f);

                // Falls: the memorial keeps the byname, and the death is reported with the label.
                tm.RefreshRosterForTest();
                var row = tm.Roster.Get(named.Id);
                Check($"The roster has it, for far rows ('{row?.Byname}')", row != null && row.Byname.StartsWith("treefeller@"));
                Check($"A far row reads the label ('{Citizen.RowName(row)}')", Citizen.RowName(row) == name);
                // The name is kept in a local because the memorial is searched by it after the
                // citizen is killed at zero health.
                string who = named.CitizenName;
                named.Body.SetHealth(0f);
                t = 0f;
                while (!tm.Fallen.Lines.Any(l => l.Name == who) && t < 15f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                var entry = tm.Fallen.Lines.FirstOrDefault(l => l.Name == who);
                Check($"Their line on the memorial keeps the byname ('{entry?.By}')", entry != null && entry.By == "treefeller");
                Check($"The death message says the label ('{DeathMessages.LastShown}')", DeathMessages.LastShown.Contains(name));

                // A Troll beside the second guard, weakened by hand so that one blow finishes it.
                var around = fighter.Body.transform.position;
                // The Troll goes 3 m beyond the guard on the line out from the tower. If the guard
                // stands within 1 m of the tower's origin horizontally, it goes 3 m back toward
                // the player's side instead.
                var away = around - towerB.transform.position; away.y = 0f;
                if (away.sqrMagnitude < 1f) away = -fwd;
                var troll = DevHelpers.Spawn("Troll", around + away.normalized * 3f)?.GetComponent<Character>();
                if (troll != null) { spawned.Add(troll.gameObject); troll.SetHealth(5f); }
                t = 0f;
                // Waits up to 60 s while the Troll lives and no other citizen has a troll deed,
                // then up to 3 s more for the credit to land after its death.
                while (troll != null && !troll.IsDead() &&
                       (Citizen.All.FirstOrDefault(c => c != null && c.Record != null && c != named && c.Record.Deeds.Count("troll") == 1) == null) && t < 60f)
                { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                t = 0f;
                while (Citizen.All.FirstOrDefault(c => c != null && c.Record != null && c != named && c.Record.Deeds.Count("troll") == 1) == null && t < 3f)
                { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                var slayer = Citizen.All.FirstOrDefault(c => c != null && c.Record != null && c != named && c.Record.Deeds.Count("troll") == 1);
                string theTroll = troll == null ? "no Troll" : $"Troll health {troll.GetHealth():0.0}";
                Check($"A Troll falls to a settler's last blow and names them ('{slayer?.CitizenName}' '{slayer?.Record.Byname}', kills {slayer?.Record.Kills ?? 0}; {theTroll})",
                    slayer != null && slayer.Record.Byname == "trollbane");
            }
            finally
            {
                // Cleanup runs on success, early exit or exception: citizens not in the starting
                // set first, then spawned creatures, then buildings.
                ColonyConfig.NewcomersWalkIn.Value = walkIn;
                EnvMan.instance.m_debugTimeOfDay = false;
                foreach (var c in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList()) Remove(c.gameObject);
                foreach (var go in spawned.Where(g => g != null)) Remove(go);
                foreach (var b in buildings.Where(b => b != null)) Remove(b.gameObject);
                Log.Event($"vc_bynametest: done {s_pass} passed, {s_fail} failed");
            }
        }
    }
}
