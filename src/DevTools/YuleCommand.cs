/*
 * Registers three cheat console commands, each of which does nothing outside a test world. vc_yule
 * sets or clears the static Yule test date on TownHallModule and bumps its YuleDecideAgain
 * counter. vc_fallen adds a fallen line to the hall of the colony the player stands in.
 * vc_yuletest starts YuleTest.Run as a coroutine: it places a hall and a Longhouse, then steers
 * the debug clock and the network time through Yule's nights, tallying checks in shared static
 * counters. Its finally block removes the citizens and objects it made and puts back the config
 * value and test date it changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;

namespace VikingColonies.DevTools
{
    internal sealed class YuleCommand : ConsoleCommand
    {
        public override string Name => "vc_yule";
        public override string Help => "VikingColonies (test worlds): vc_yule date yyyy-mm-dd (this test world keeps Yule by " +
            "that date), clear (no Yule date: no Yule here).";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld("vc_yule"))
            {
                return;
            }
            // No arguments gives an empty word, which matches neither branch and so prints the
            // usage line.
            string word = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            DateTime asked;
            if (word == "date" && args.Length > 1 && DateTime.TryParseExact(
                args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out asked))
            {
                // TryParseExact yields midnight of the given day; the stored value is noon of that
                // day, the same hour the test's own fixed date uses.
                TownHallModule.YuleTestDate = asked.AddHours(12.0);
            }
            else if (word == "clear")
            {
                TownHallModule.YuleTestDate = null;
            }
            else
            {
                BuildCommand.Print("vc_yule: date yyyy-mm-dd, or clear");
                return;
            }
            // Reached only after a valid date or a clear; the usage branch returns before it.
            // YuleTest bumps this counter the same way after every change of date and then waits
            // for YuleNow to follow.
            TownHallModule.YuleDecideAgain++;
            Log.Event("vc_yule: test date " + (TownHallModule.YuleTestDate.HasValue
                ? TownHallModule.YuleTestDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : "none"));
        }
    }

    /// <summary>
    /// vc_fallen under a camp's roof: a line on its fallen list, for the days of
    /// the Minni at Yule. Test worlds only.
    /// </summary>
    internal sealed class FallenCommand : ConsoleCommand
    {
        public override string Name => "vc_fallen";
        public override string Help => "VikingColonies (test worlds): vc_fallen add NAME [DAY], standing in a colony: a line " +
            "on its fallen list (default today).";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld("vc_fallen"))
            {
                return;
            }
            Player who = Player.m_localPlayer;
            // Null when there is no local player, when the position is in no colony, or when no
            // hall with a TownHallModule is found; all three fall through to the usage line.
            TownHallModule camp = who != null
                ? ColonyBuilding.FindTownHall(ColonyAreas.ColonyAt(who.transform.position))?.GetComponent<TownHallModule>()
                : null;
            if (camp == null || args.Length < 2 || args[0].ToLowerInvariant() != "add")
            {
                BuildCommand.Print("vc_fallen: add NAME [DAY], standing in a colony");
                return;
            }
            // A missing or unparsable DAY falls back to the current world day, so "add Bera x" is
            // stored under today rather than rejected.
            int day = args.Length > 2
                && int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int asked)
                    ? asked : EnvMan.instance.GetDay();
            // The Id combines name and day, e.g. "add Bera 12" gives "test-Bera-12".
            camp.FallenForTest(new FallenLine { Id = "test-" + args[1] + "-" + day, Name = args[1], Day = day });
            Log.Event($"vc_fallen: {args[1]} on day {day}");
        }
    }

    /// <summary>
    /// vc_yuletest: a camp and a Longhouse beside it, then Yule's three nights by a
    /// test date, taken the way the game runs them. The gathering, the raiser picked
    /// and the names frozen, the cups in order, the two nights after with no second
    /// cups, the plain fourth day, no 'Yule came' line when the cups ran. Test worlds:
    /// removes what it made.
    /// </summary>
    internal static class YuleTest
    {
        /// <summary>
        /// Shared by Check across the whole coroutine and reset only at the start of Run, so the
        /// final tally covers one run.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        internal static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_yuletest: starting");
            bool godWas = player.InGodMode();
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            Vector3 here = player.transform.position;
            Vector3 facing = player.transform.forward;
            facing.y = 0f;
            facing.Normalize();
            // Ids of the citizens that already existed; the finally block removes only the
            // citizens created after this point.
            HashSet<string> before = new HashSet<string>(
                Citizen.All.Where(c => c != null).Select(c => c.Id));
            List<GameObject> made = new List<GameObject>();
            // The config value and the test date are saved here and written back in finally.
            // VictoryOffForTest is simply set back to false there.
            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;
            DateTime? dateWas = TownHallModule.YuleTestDate;
            TownHallModule.VictoryOffForTest = true;
            TownHallModule.YuleTestDate = null;
            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(here, 70f, true);
                ColonyBuilding hall = DevHelpers.Place(
                    BuildingTypes.TownHall.PrefabName, here + facing * 8f,
                    Quaternion.LookRotation(facing), player.GetPlayerID());
                if (hall != null)
                {
                    made.Add(hall.gameObject);
                }
                // Runs even when hall is null.
                DevHelpers.KeepNothing(hall);
                TownHallModule camp = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float wait = 0f;
                // Polls every half second for up to 20 s (40 polls) for the camp to be founded.
                while (camp != null && !camp.Founded && wait < 20f)
                {
                    yield return new WaitForSeconds(0.5f);
                    wait += 0.5f;
                }
                if (camp == null || !camp.Founded)
                {
                    // Failing here ends the coroutine; yield break still runs the finally block,
                    // so cleanup and the tally message happen.
                    Check("A camp is placed and founded", false);
                    yield break;
                }
                DevHelpers.EndFirstDays(hall.ColonyId);
                yield return Longhouse(player, hall, made);

                // With the test date null, a fresh decision must give night 0 today; the 4 s wait
                // gives the camp time to decide again.
                TownHallModule.YuleDecideAgain++;
                yield return new WaitForSeconds(4f);
                Check("No Yule in a test world without a test date ('" + camp.YuleNow?.Encode() + "')",
                    Yule.NightOf(camp.YuleNow, Today()) == 0);

                // Seven died, all of them in earlier days.
                int today = Today();
                string[] names = { "Asgeir", "Bera", "Dagny", "Eyvind", "Gudrun", "Halldor", "Ingrid" };
                for (int k = 0; k < names.Length; k++)
                {
                    // Days run from today-7 for Asgeir to today-1 for Ingrid, all earlier than
                    // today. On a world younger than seven days, Math.Max clamps several of them
                    // to day 0.
                    camp.FallenForTest(new FallenLine
                    {
                        Id = "test-" + names[k], Name = names[k], Day = Math.Max(0, today - 7 + k)
                    });
                }
                // The one who came back: on the list, left out of the Minni.
                camp.FallenForTest(new FallenLine { Id = "test-Back", Name = "Kolbein", Day = today, BackDay = today });
                // The one-second wait comes before the date is set, after the fallen lines are
                // added.
                yield return new WaitForSeconds(1f);

                // 21 December, today.
                TownHallModule.YuleTestDate = new DateTime(2026, 12, 21, 12, 0, 0);
                // Bumped so the camp re-reads the new test date; the loop then waits up to 10 s
                // for night 1 to appear.
                TownHallModule.YuleDecideAgain++;
                wait = 0f;
                while (Yule.NightOf(camp.YuleNow, today) == 0 && wait < 10f)
                {
                    yield return new WaitForSeconds(0.5f);
                    wait += 0.5f;
                }
                Check("With a test date of 21 Dec, today is Yule night 1 ('"
                    + camp.YuleNow?.Encode() + "')", Yule.NightOf(camp.YuleNow, today) == 1);

                // Midwinter: everybody together around the fire.
                yield return Gather(camp);

                // The First Cup.
                EnvMan.instance.m_debugTime = Cups.At(0.24f) + 0.0005f;
                wait = 0f;
                while ((camp.YuleNow?.Raiser ?? "").Length == 0 && wait < 15f)
                {
                    yield return new WaitForSeconds(0.5f);
                    wait += 0.5f;
                }
                YuleState picked = camp.YuleNow;
                // Resolved by Id from the frozen state; null if no citizen matches, which fails
                // the check.
                Citizen raiser = Citizen.All.FirstOrDefault(c => c != null && c.Id == picked?.Raiser);
                // Seven eligible dead and six names: Asgeir, the earliest, is left over as the one
                // "other" (Others == 1), Bera leads the named list, and Kolbein is never named
                // because of his BackDay.
                Check("The camp picks one at the gathering and freezes six names, one more, the returned left out ("
                    + (raiser?.CitizenName ?? "nobody") + "; '" + picked?.Encode() + "')",
                    raiser != null && picked.Named.Count == 6 && picked.Others == 1
                    && !picked.Named.Contains("test-Back") && !picked.Named.Contains("test-Asgeir")
                    && picked.Named[0] == "test-Bera");

                // Baseline of the cup counter; across the six steps below the check expects it to
                // rise by exactly 5.
                int cups = FreeTimeRoutine.CupsForTest;
                List<string> said = new List<string>();
                for (int i = 0; i < 6; i++)
                {
                    // The clock steps through Cups.At of 0.3, 0.38, 0.46, 0.54, 0.62 and 0.70, and
                    // the raiser's current words are read 3 s after each step.
                    EnvMan.instance.m_debugTime = Cups.At(0.3f + i * 0.08f) + 0.001f;
                    yield return new WaitForSeconds(3f);
                    said.Add(raiser != null ? SettlerWords.YuleWords(raiser) : "");
                }
                Localization l = Localization.instance;
                // The expected first Minni line, built the same way for the first three named
                // (Bera, Dagny, Eyvind); the fourth line is only checked to contain Gudrun and
                // Ingrid.
                string minnel = Words.Format("$vc_yule_minni",
                    Words.Join(new string[] { "Bera", "Dagny", "Eyvind" }));
                Check("The raiser stands and raises the cups: '" + string.Join("' / '", said.ToArray())
                    + "' (" + (FreeTimeRoutine.CupsForTest - cups) + " cups)",
                    said.Count == 6
                    && said[0] == l.Localize("$vc_yule_cup_odin")
                    && said[1] == l.Localize("$vc_yule_cup_year")
                    && said[2] == minnel
                    && said[3].Contains("Gudrun") && said[3].Contains("Ingrid")
                    && said[4] == l.Localize("$vc_yule_minni_others")
                    && said[5] == l.Localize("$vc_yule_skal")
                    && FreeTimeRoutine.CupsForTest - cups == 5);

                // The cups are done and the Saga tells it.
                EnvMan.instance.m_debugTime = Cups.At(0.9f) + 0.0005f;
                wait = 0f;
                while (camp.YuleNow?.CupsDay != today && wait < 10f)
                {
                    yield return new WaitForSeconds(0.5f);
                    wait += 0.5f;
                }
                yield return new WaitForSeconds(1f);
                SagaEntry told = camp.Saga.Page(0, 5).FirstOrDefault(e => e.Kind == "yule");
                Check("The cups are done and the Saga tells it ('"
                    + camp.YuleNow?.Encode() + "'; '" + (told != null ? SagaText.Line(told) : "") + "')",
                    camp.YuleNow?.CupsDay == today && told != null);
                // Once CupsDay is set, the raiser must have no Yule words left to say.
                Check("Nobody says Yule's words once the cups are over ('"
                    + (raiser != null ? SettlerWords.YuleWords(raiser) : "") + "')",
                    raiser == null || SettlerWords.YuleWords(raiser).Length == 0);

                // Nights two and three: the gathering, no cups. Then the plain fourth day.
                for (int night = 2; night <= 4; night++)
                {
                    yield return NextDay();
                    int day = Today();
                    wait = 0f;
                    // Yule nights wait for YuleNow.Today to match the new day; the plain day waits
                    // for -1, the value the fourth-day check expects.
                    while ((night <= 3
                            ? camp.YuleNow?.Today != day
                            : camp.YuleNow?.Today != -1) && wait < 15f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        wait += 0.5f;
                    }
                    int n = Yule.NightOf(camp.YuleNow, day);
                    if (night <= 3)
                    {
                        // A second raising would move the counter or change the raiser or CupsDay;
                        // the check requires all three to stay as on night 1.
                        int cupsBefore = FreeTimeRoutine.CupsForTest;
                        yield return Gather(camp);
                        EnvMan.instance.m_debugTime = Cups.At(0.3f) + 0.001f;
                        yield return new WaitForSeconds(4f);
                        Check("Night " + night + " is a Yule night with no second cups ('"
                            + camp.YuleNow?.Encode() + "', "
                            + (FreeTimeRoutine.CupsForTest - cupsBefore) + " cups)",
                            n == night && (camp.YuleNow?.Raiser ?? "") == picked.Raiser
                            && camp.YuleNow.CupsDay == today
                            && FreeTimeRoutine.CupsForTest == cupsBefore
                            && (raiser == null || SettlerWords.YuleWords(raiser).Length == 0));
                    }
                    else
                    {
                        Check("The fourth day is plain ('" + camp.YuleNow?.Encode() + "')",
                            n == 0 && camp.YuleNow?.Today == -1);
                    }
                }
                // Looks only at the first ten Saga entries.
                Check("No 'Yule came' line when the cups ran ("
                    + camp.Saga.Page(0, 10).Count(e => e.Kind == "yulecame") + ")",
                    !camp.Saga.Page(0, 10).Any(e => e.Kind == "yulecame"));
            }
            finally
            {
                // ToList is taken before any removal, so the sequence is not enumerated while
                // citizens are being removed.
                foreach (Citizen c in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
                {
                    TestKit.Remove(c.gameObject);
                }
                foreach (GameObject g in made.Where(g => g != null))
                {
                    TestKit.Remove(g);
                }
                // Turning off the debug clock hands the time of day back to the world clock.
                EnvMan.instance.m_debugTimeOfDay = false;
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                TownHallModule.YuleTestDate = dateWas;
                TownHallModule.VictoryOffForTest = false;
                Player me = Player.m_localPlayer;
                if (me != null && me.InGodMode() != godWas)
                {
                    me.SetGodMode(godWas);
                }
                // The count goes to the log and, when there is a local player, to the centre of
                // the screen.
                Log.Event($"vc_yuletest: done {s_pass} passed, {s_fail} failed");
                me?.Message(MessageHud.MessageType.Center, $"vc_yuletest: {s_pass} passed, {s_fail} failed");
            }
        }

        /// <summary>
        /// The world's own day, not the editable test clock.
        /// </summary>
        private static int Today()
        {
            // Read from the network time, so moving m_debugTime never changes the day; only
            // NextDay does.
            return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        }

        /// <summary>
        /// Evening, until somebody on the camp's roster is at the fire, the feast or
        /// the hall.
        /// </summary>
        private static IEnumerator Gather(TownHallModule camp)
        {
            // Sets the debug clock to evening, then polls up to 60 s for any roster entry in one
            // of the three evening statuses, then allows 5 s more.
            EnvMan.instance.m_debugTime = 0.705f;
            float wait = 0f;
            while (!camp.Roster.Entries.Any(e => e.Status == "$vc_status_evening_fire"
                        || e.Status == "$vc_status_evening_feast"
                        || e.Status == "$vc_status_evening_hall") && wait < 60f)
            {
                yield return new WaitForSeconds(0.5f);
                wait += 0.5f;
            }
            yield return new WaitForSeconds(5f);
        }

        private static IEnumerator NextDay()
        {
            // Example: with a day length of 1800 s and a time of 4000 s, floor(2.22) + 1 = 3, so
            // the clock is set to 5396 s, four seconds before the day boundary.
            double day = EnvMan.instance.m_dayLengthSec;
            double now = ZNet.instance.GetTimeSeconds();
            // The debug clock is switched off so the real clock runs across the boundary; the loop
            // below then waits up to 20 s for Today to change.
            EnvMan.instance.m_debugTimeOfDay = false;
            ZNet.instance.SetNetTime((Math.Floor(now / day) + 1) * day - 4);
            int before = Today();
            for (float wait = 0f; Today() == before && wait < 20f; wait += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            // The 8 s settle passes before the debug clock is set back to its daytime value.
            yield return new WaitForSeconds(8f);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            yield return new WaitForSeconds(2f);
        }

        /// <summary>
        /// A Longhouse beside the camp, built: the night's feast seats on it.
        /// </summary>
        private static IEnumerator Longhouse(Player player, ColonyBuilding hall, List<GameObject> made)
        {
            Vector3 hallHere = hall.transform.position;
            Vector3 hallForward = hall.transform.forward;
            Vector3 hallRight = hall.transform.right;
            // Four candidate spots: 16 behind, 18 in front, 18 left and 20 right of the hall, each
            // dropped to ground height. The first one whose Judge verdict exists and is not red is
            // taken.
            Vector3 at = new[]
            {
                hallHere - hallForward * 16f, hallHere + hallForward * 18f,
                hallHere - hallRight * 18f, hallHere + hallRight * 20f
            }.Select(p => new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z))
                .FirstOrDefault(p => DevHelpers.Judge(BuildingTypes.Longhouse, p,
                    Quaternion.identity) is var v && v != null && v.Colour != SiteColour.Red);
            // FirstOrDefault yields Vector3.zero when no spot passes, and that is read as "no
            // site": nothing is placed and the check below fails.
            ColonyBuilding lodge = at != Vector3.zero
                ? DevHelpers.Place(BuildingTypes.Longhouse.PrefabName, at, Quaternion.identity, player.GetPlayerID())
                : null;
            if (lodge != null)
            {
                made.Add(lodge.gameObject);
            }
            ConstructionModule site = lodge != null
                ? lodge.GetComponent<ConstructionModule>()
                : null;
            float wait = 0f;
            // Waits up to 15 s for a construction order before finishing the site, then up to 40 s
            // for it to report built.
            while (site != null && site.Order == null && wait < 15f)
            {
                yield return new WaitForSeconds(0.5f);
                wait += 0.5f;
            }
            if (site != null && site.Order != null)
            {
                site.FinishNow();
            }
            wait = 0f;
            while (site != null && !site.IsBuilt && wait < 40f)
            {
                yield return new WaitForSeconds(0.5f);
                wait += 0.5f;
            }
            Check("A Longhouse stands for the evening (" + (site != null && site.IsBuilt ? "built" : "not built") + ")",
                site != null && site.IsBuilt);
        }

        /// <summary>
        /// Every check counts into the shared tally and logs a PASS or FAIL line.
        /// </summary>
        private static void Check(string what, bool ok)
        {
            if (ok)
            {
                s_pass++;
            }
            else
            {
                s_fail++;
            }
            Log.Event("vc_yuletest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }
    }

    internal sealed class YuleTestCommand : ConsoleCommand
    {
        public override string Name => "vc_yuletest";
        public override string Help => "VikingColonies (test worlds): a camp and a Longhouse here, seven of its dead, then " +
            "Yule's three nights by a test date, the cups and the Saga. Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || DevHelpers.RefuseOutsideTestWorld("vc_yuletest"))
            {
                return;
            }
            // Runs on the plugin as a coroutine so that the test's waits span frames instead of
            // blocking the console.
            Plugin.Instance.StartCoroutine(YuleTest.Run(player));
        }
    }
}
