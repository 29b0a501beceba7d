/*
 * A test-world console command that runs a coroutine checking Hugin's first-step hints. The
 * coroutine turns tutorials and Hugin tips on, forgets the step and colony tips, places a camp
 * ahead of the player and waits for it to be founded. It then checks which tips get queued,
 * finishes a Builder's Hut, and checks the next step's line and the camp's Overview text. Last, it
 * checks that no step line is queued with tutorials off. Each check bumps a pass or fail counter
 * and is logged; the finally block restores the saved settings, forgets the tips again, clears
 * monsters, removes each placed object and reports the totals.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Content;
using VikingColonies.Core;
using VikingColonies.Gui;
using static VikingColonies.Gui.Windows;

namespace VikingColonies.DevTools;

internal sealed class StepsTestCommand : ConsoleCommand
{
    public override string Name => "vc_stepstest";

    public override string Help => "VikingColonies (test worlds): a Chieftain's Camp here; Hugin's first steps: the next step's line queued once as it opens, the Overview's next step, nothing with the tutorials off. Removes what it made.";

    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player localPlayer = Player.m_localPlayer;
        // Needs a local player and a network instance whose world is a test world.
        if ((Object)localPlayer == (Object)null || (Object)ZNet.instance == (Object)null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
        {
            BuildCommand.Print("vc_stepstest: test worlds only");
        }
        else
        {
            ((MonoBehaviour)Plugin.Instance).StartCoroutine(StepsTest.Run(localPlayer));
        }
    }
}
internal static class StepsTest
{
    /// <summary>
    /// The step line keys in order. Each is forgotten before and after the run, and the
    /// tutorials-off check looks for any of them in the queue.
    /// </summary>
    private static readonly string[] s_lines = new string[7] { "vc_step_builder_hut_line", "vc_step_worker_line", "vc_step_longhouse_line", "vc_step_food_line", "vc_step_watchtower_line", "vc_step_camp_level_2_line", "vc_step_done_line" };

    /// <summary>
    /// Pass and fail totals for the current run, reset to zero when Run starts.
    /// </summary>
    private static int s_pass;

    private static int s_fail;

    public static IEnumerator Run(Player player)
    {
        s_pass = (s_fail = 0);
        Log.Event("vc_stepstest: starting");
        if (!((Character)player).InGodMode())
        {
            player.SetGodMode(true);
        }
        // The tutorials flag and the tips setting are kept here so the finally block can restore
        // them however the run ends.
        bool tutorials = Raven.m_tutorialsEnabled;
        bool hint = ColonyConfig.HuginTips.Value;
        UnityEngine.Vector3 ground = ((Component)player).transform.position;
        UnityEngine.Vector3 forward = ((Component)player).transform.forward;
        // Flattened and normalized so buildings are placed level along the player's facing: the
        // camp 8 units ahead and the Builder's Hut 10 units behind.
        forward.y = 0f;
        forward.Normalize();
        List<UnityEngine.GameObject> made = new List<UnityEngine.GameObject>();
        // The finally block runs when the coroutine ends, including the early yield break.
        try
        {
            Raven.m_tutorialsEnabled = true;
            ColonyConfig.HuginTips.Value = true;
            string[] array = s_lines;
            foreach (string line in array)
            {
                SelfTest.ForgetTipForTest(player, line);
            }
            SelfTest.ForgetTipForTest(player, "vc_tip_colony");
            // Clears anything already queued, so the later Queued checks see only tips raised
            // during the test.
            HuginTips.Unqueue();
            DevHelpers.ClearMonsters(ground, 60f);
            ColonyBuilding camp = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, ground + forward * 8f, Quaternion.LookRotation(forward), player.GetPlayerID());
            if ((Object)camp != (Object)null)
            {
                made.Add(((Component)camp).gameObject);
            }
            TownHallModule hall = ((!((Object)camp != (Object)null)) ? null : ((Component)camp).GetComponent<TownHallModule>());
            float waited = 0f;
            // Polls every half second, for up to 20 seconds, until the hall reports founded.
            while ((Object)hall != (Object)null && !hall.Founded && waited < 20f)
            {
                yield return (object)new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            // Without a founded camp, the run stops after one failed check; the finally block
            // still cleans up.
            if ((Object)hall == (Object)null || !hall.Founded)
            {
                Check("A Chieftain's Camp is founded", ok: false);
                yield break;
            }
            // Waits up to 15 seconds for the colony tip, then 6 more seconds so that a step line
            // queued after it would also show.
            yield return (object)WaitQueued("vc_tip_colony");
            yield return (object)new WaitForSeconds(6f);
            bool colony = HuginTips.Queued("vc_tip_colony");
            bool overBuilderHut = HuginTips.Queued("vc_step_builder_hut_line");
            // Passes only if the colony tip is queued and the Builder's Hut step line is not.
            Check($"A fresh colony: Hugin's colony tip says to build a Builder's Hut, and the step's line doesn't say it again (tip: {colony}, step line: {overBuilderHut})", colony && !overBuilderHut);
            // Emptied so the next checks see only what finishing the hut queues.
            HuginTips.Unqueue();
            ColonyBuilding builderHut = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName, ground - forward * 10f, Quaternion.LookRotation(forward), player.GetPlayerID());
            if ((Object)builderHut != (Object)null)
            {
                made.Add(((Component)builderHut).gameObject);
            }
            // Runs the hut's construction to the end so that the next step opens.
            yield return (object)Finish(builderHut);
            yield return (object)WaitQueued("vc_step_worker_line");
            bool worker = HuginTips.Queued("vc_step_worker_line");
            bool stillOverHut = HuginTips.Queued("vc_step_builder_hut_line");
            Check($"With a Builder's Hut up, Hugin says to give a settler a job, and not the hut again (job: {worker}, hut again: {stillOverHut})", worker && !stillOverHut);
            // The Overview text is read between Open and Close, and passed through Plain before
            // matching.
            TownHall.Open(camp);
            string text = DevHelpers.Plain(TownHall.TextForTest());
            TownHall.Close();
            string nextWord = Localization.instance.Localize("$vc_overview_steps");
            string jobWord = Localization.instance.Localize("$vc_step_worker");
            string hutWord = Localization.instance.Localize("$vc_step_builder_hut");
            // Passes when the text holds the localized next-steps heading, the worker step word
            // and the builder hut step word.
            Check("The camp's Overview shows Hugin's next step (" + text + ")", text.Contains(nextWord) && text.Contains(jobWord) && text.Contains(hutWord));
            HuginTips.Unqueue();
            array = s_lines;
            foreach (string line2 in array)
            {
                SelfTest.ForgetTipForTest(player, line2);
            }
            // Tips are forgotten and the queue is emptied first. Any step line queued in the next
            // 8 seconds can then only come from the step logic with tutorials off.
            Raven.m_tutorialsEnabled = false;
            yield return (object)new WaitForSeconds(8f);
            bool queued = s_lines.Any(HuginTips.Queued);
            Check($"With the tutorials off Hugin says nothing of the steps (queued: {queued})", !queued);
            // Drops the references before the finally block, which removes the objects themselves
            // through made.
            hall = null;
            camp = null;
        }
        finally
        {
            Raven.m_tutorialsEnabled = tutorials;
            ColonyConfig.HuginTips.Value = hint;
            HuginTips.Unqueue();
            string[] array = s_lines;
            foreach (string line3 in array)
            {
                SelfTest.ForgetTipForTest(player, line3);
            }
            SelfTest.ForgetTipForTest(player, "vc_tip_colony");
            DevHelpers.ClearMonsters(ground, 60f);
            // Skips entries already destroyed, since Unity's overloaded null check treats
            // destroyed objects as null.
            foreach (UnityEngine.GameObject item in from g in made
                where (Object)g != (Object)null
                select g)
            {
                Remove(item);
            }
            Log.Event($"vc_stepstest: done — {s_pass} passed, {s_fail} failed");
            ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, $"vc_stepstest: {s_pass} passed, {s_fail} failed");
        }
    }

    private static IEnumerator WaitQueued(string line, float seconds = 15f)
    {
        // Polls every half second and stops once the line is queued or the time runs out. It
        // doesn't say which happened, so callers query Queued afterwards.
        for (float t = 0f; t < seconds && !HuginTips.Queued(line); t += 0.5f)
        {
            yield return (object)new WaitForSeconds(0.5f);
        }
    }

    /// <summary>
    /// Waits up to 15 seconds for the site to get a build order, finishes it at once if one
    /// appeared, then waits up to 40 seconds for IsBuilt. A null building, or one without a
    /// ConstructionModule, returns at once.
    /// </summary>
    private static IEnumerator Finish(ColonyBuilding building)
    {
        ConstructionModule site = (((Object)building != (Object)null) ? ((Component)building).GetComponent<ConstructionModule>() : null);
        float waited = 0f;
        while ((Object)site != (Object)null && site.Order == null && waited < 15f)
        {
            yield return (object)new WaitForSeconds(0.5f);
            waited += 0.5f;
        }
        if ((Object)site != (Object)null && site.Order != null)
        {
            site.FinishNow();
        }
        waited = 0f;
        while ((Object)site != (Object)null && !site.IsBuilt && waited < 40f)
        {
            yield return (object)new WaitForSeconds(0.5f);
            waited += 0.5f;
        }
    }

    private static void Remove(UnityEngine.GameObject go)
    {
        // Ownership is claimed first when another peer holds it, so the destroy is done as owner.
        ZNetView component = go.GetComponent<ZNetView>();
        if ((Object)component != (Object)null && component.IsValid() && !component.IsOwner())
        {
            component.ClaimOwnership();
        }
        ZNetScene.instance.Destroy(go);
    }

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
        Log.Event("vc_stepstest: " + (ok ? "PASS" : "FAIL") + " " + what);
    }
}
