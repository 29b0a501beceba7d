/*
 * The vc_stepstest command checks for a test world, then starts StepsTest.Run as a coroutine on
 * the plugin, so the checks take several seconds of game time. Run saves the tutorial and Hugin
 * settings, forces both on, and forgets the step lines and the colony tip. It then places a camp
 * in front of the player and a Builder's Hut behind, polling until each is ready before checking
 * which lines Hugin queued. Every Check adds to static pass and fail counters that Run resets at
 * its start. The finally block restores the settings and removes everything placed, even when a
 * failed founding ends the run early.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Gui;
using static VikingColonies.Gui.Windows;

namespace VikingColonies.DevTools
{
    // Hugin's first steps, checked on the spot (vc_stepstest, test worlds only). It founds a
    // camp with Hugin on. Hugin must give the colony tip, not the builder's hut step line. Then
    // a Builder's Hut goes up: Hugin must give the worker step's line and not repeat the hut's.
    // The camp's Overview must show the next step. With the tutorials off, Hugin must show
    // nothing at all.
    internal sealed class StepsTestCommand : ConsoleCommand
    {
        public override string Name { get { return "vc_stepstest"; } }
        public override string Help
        {
            get { return "VikingColonies (test worlds): a Chieftain's Camp here; Hugin's first steps: the next step's line queued once as it opens, the Overview's next step, nothing with the tutorials off. Removes what it made."; }
        }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null ||
                !Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_stepstest: test worlds only");
                return;
            }
            Plugin.Instance.StartCoroutine(StepsTest.Run(player));
        }
    }

    internal static class StepsTest
    {
        // The steps whose lines Hugin may say in this test.
        private static readonly string[] s_lines =
        {
            "vc_step_builder_hut_line", "vc_step_worker_line",
            "vc_step_longhouse_line", "vc_step_food_line", "vc_step_watchtower_line",
            "vc_step_camp_level_2_line", "vc_step_done_line"
        };
        /// <summary>
        /// Static counters shared by Check and the closing report.
        /// </summary>
        private static int s_pass, s_fail;
        /// <summary>
        /// Polls every 0.5 s and stops once the line is queued or `seconds` have passed, e.g. at
        /// most 30 polls for 15 s. It reports neither outcome, so callers check HuginTips.Queued
        /// themselves.
        /// </summary>
        private static IEnumerator WaitQueued(string line, float seconds)
        {
            for (float t = 0f; t < seconds && !HuginTips.Queued(line); t += 0.5f)
                yield return new WaitForSeconds(0.5f);
        }

        // Waits up to 15 s for the site's order and finishes it at once. Then waits up to 40 s
        // for the hut to be built.
        private static IEnumerator Finish(ColonyBuilding building)
        {
            // A null building leaves site null, so both waits are skipped and Finish ends at once.
            ConstructionModule site = building != null
                ? building.GetComponent<ConstructionModule>() : null;
            float t = 0f;
            while (site != null && site.Order == null && t < 15f)
            {
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
            // With no order after 15 s nothing is finished, yet the second loop still waits the
            // full 40 s for IsBuilt.
            if (site != null && site.Order != null)
                site.FinishNow();
            t = 0f;
            while (site != null && !site.IsBuilt && t < 40f)
            {
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
        }

        private static void Remove(GameObject go)
        {
            TestKit.Remove(go);
        }

        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_stepstest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_stepstest: starting");
            // Run never turns god mode back off; the finally restores only the tutorial and Hugin
            // settings.
            if (!player.InGodMode()) player.SetGodMode(true);
            // These two settings are saved before they are forced on, and the finally writes them
            // back.
            bool saved = Raven.m_tutorialsEnabled;
            bool savedHugin = Config.ColonyConfig.HuginTips.Value;
            Vector3 origin = player.transform.position;
            Vector3 face = player.transform.forward;
            // Flattening the facing keeps both placements level even when the player looks up or
            // down.
            face.y = 0f;
            face.Normalize();
            List<GameObject> made = new List<GameObject>();
            ColonyBuilding camp = null;
            TownHallModule hall = null;
            try
            {
                Raven.m_tutorialsEnabled = true;
                Config.ColonyConfig.HuginTips.Value = true;
                // Forgetting the lines and the colony tip lets them be queued again on this run.
                foreach (string l in s_lines) SelfTest.ForgetTipForTest(player, l);
                SelfTest.ForgetTipForTest(player, "vc_tip_colony");
                HuginTips.Unqueue(null);
                // A fresh camp: Hugin's first words are the colony tip.
                DevHelpers.ClearMonsters(origin);
                camp = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + face * 8f,
                    Quaternion.LookRotation(face), player.GetPlayerID());
                if (camp != null) made.Add(camp.gameObject);
                hall = camp != null ? camp.GetComponent<TownHallModule>() : null;
                // Waits up to 20 s for the camp to be founded.
                for (float t = 0f; hall != null && !hall.Founded && t < 20f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                // yield break inside the try still runs the finally, so the settings are restored
                // and the camp is removed.
                if (hall == null || !hall.Founded) { Check("A Chieftain's Camp is founded", false); yield break; }
                yield return WaitQueued("vc_tip_colony", 15f);
                // The extra 6 s gives a wrongly queued builder's hut line time to appear before
                // the check.
                yield return new WaitForSeconds(6f);
                bool home = HuginTips.Queued("vc_tip_colony");
                bool homeStep = HuginTips.Queued("vc_step_builder_hut_line");
                Check("A fresh colony: Hugin's colony tip says to build a Builder's Hut, and the step's line doesn't say it again (tip: " +
                      home + ", step line: " + homeStep + ")", home && !homeStep);
                // The queue is cleared here so the next check sees only what the Builder's Hut
                // brings about.
                HuginTips.Unqueue(null);
                // The hut goes 10 m behind the start, 18 m from the camp 8 m ahead.
                ColonyBuilding builderHut = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName,
                    origin - face * 10f, Quaternion.LookRotation(face), player.GetPlayerID());
                if (builderHut != null) made.Add(builderHut.gameObject);
                // Hugin must say the builder's hut step only once.
                yield return Finish(builderHut);
                yield return WaitQueued("vc_step_worker_line", 15f);
                bool worker = HuginTips.Queued("vc_step_worker_line");
                bool again = HuginTips.Queued("vc_step_builder_hut_line");
                Check("With a Builder's Hut up, Hugin says to give a settler a job, and not the hut again (job: " +
                      worker + ", hut again: " + again + ")", worker && !again);
                // The window is opened only long enough to read its text, then closed.
                TownHall.Open(camp);
                string overview = DevHelpers.Plain(TownHall.TextForTest());
                TownHall.Close();
                string homeName = Localization.instance.Localize("$vc_step_worker");
                string header = Localization.instance.Localize("$vc_overview_steps");
                string hutStep = Localization.instance.Localize("$vc_step_builder_hut");
                // All three must appear: the steps header, the worker step's name and the
                // builder's hut step.
                Check("The camp's Overview shows Hugin's next step (" + overview + ")",
                    overview.Contains(header) && overview.Contains(homeName) && overview.Contains(hutStep));
                HuginTips.Unqueue(null);
                foreach (string l in s_lines) SelfTest.ForgetTipForTest(player, l);
                // With the tutorials off the same line queues nothing.
                Raven.m_tutorialsEnabled = false;
                yield return new WaitForSeconds(8f);
                bool any = s_lines.Any(HuginTips.Queued);
                Check("With the tutorials off Hugin says nothing of the steps (queued: " + any + ")", !any);
            }
            finally
            {
                Raven.m_tutorialsEnabled = saved;
                Config.ColonyConfig.HuginTips.Value = savedHugin;
                HuginTips.Unqueue(null);
                foreach (string l in s_lines) SelfTest.ForgetTipForTest(player, l);
                SelfTest.ForgetTipForTest(player, "vc_tip_colony");
                DevHelpers.ClearMonsters(origin);
                // Destroyed objects compare equal to null in Unity, so anything already gone is
                // skipped.
                foreach (GameObject g in made.Where(g => g != null)) Remove(g);
                Log.Event("vc_stepstest: done — " + s_pass + " passed, " + s_fail + " failed");
                // ?. skips the centre message if the local player is gone by the end.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "vc_stepstest: " + s_pass + " passed, " + s_fail + " failed");
            }
        }
    }
}
