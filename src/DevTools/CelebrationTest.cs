/*
 * Drives a scripted run in a live world as a Unity coroutine. Run founds a camp in front of the
 * player, then hands off to Home, RaiseEvery or Pictures depending on the part name, and each of
 * those yields nested coroutines such as Built and OpenWindow. All results go through Check, which
 * tallies them in two static counters that Run resets at its start and reports in its finally
 * block. That finally block removes the citizens and buildings the run created, removes any boss
 * key that was set, and restores the two config flags it changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using VikingColonies.Core;
using gui = VikingColonies.Gui;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Checks, in a running world, a camp's party for a fallen boss and the list that raises every hut a level.
    /// </summary>
    static class CelebrationTest
    {
        /// <summary>
        /// Pass and fail tallies shared by every Check call of one run; Run zeroes them, so
        /// overlapping runs would mix their counts.
        /// </summary>
        static int s_pass, s_fail;

        /// <summary>Parts: all, home, raise, pictures.</summary>
        public static IEnumerator Run(Player player, string part)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_celebrationtest: starting (" + part + ")");
            bool godWas = player.InGodMode();
            if (!godWas) player.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;

            Vector3 at = player.transform.position;
            Vector3 forward = player.transform.forward; forward.y = 0f; forward.Normalize();
            Vector3 right = player.transform.right; right.y = 0f; right.Normalize();
            // Snapshot of the citizen ids before anything is placed, so that cleanup removes only
            // settlers that appeared during this run.
            var before = new HashSet<string>(Citizens.Citizen.All.Where(c => c != null).Select(c => c.Id));
            var made = new List<GameObject>();
            // The original config values, put back in the finally block whatever path the run
            // takes.
            bool levelsWas = Config.ColonyConfig.HallLevels.Value, walkInWas = Config.ColonyConfig.NewcomersWalkIn.Value;
            // Filled by Home through a callback, because an iterator method cannot take out or ref
            // parameters; cleanup only removes a key when this is non-empty.
            var keySet = "";
            Buildings.TownHallModule.VictoryOffForTest = false;
            try
            {
                Config.ColonyConfig.HallLevels.Value = true;
                Config.ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(at, 70f, true);

                Buildings.ColonyBuilding hall = DevHelpers.Place(Buildings.BuildingTypes.TownHall.PrefabName,
                    at + forward * 8f, Quaternion.LookRotation(forward), player.GetPlayerID());
                if (hall != null) made.Add(hall.gameObject);
                DevHelpers.KeepNothing(hall);
                Buildings.TownHallModule camp = hall != null ? hall.GetComponent<Buildings.TownHallModule>() : null;
                float t = 0f;
                // Polls every 0.5 s for up to 20 s (40 polls); a missing hall or module skips the
                // wait and fails the check below.
                while (camp != null && !camp.Founded && t < 20f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                // The yield break still runs the finally block, so a failed founding is cleaned up
                // like a finished run.
                if (camp == null || !camp.Founded) { Check("A camp is placed and founded", false); yield break; }
                string colony = hall.ColonyId;
                DevHelpers.EndFirstDays(colony);
                t = 0f;
                // Waits up to 10 s for the camp to publish a victory state; the check then
                // requires Phase None, so a boss key already set in this world must not start a
                // party.
                while (camp.VictoryNow == null && t < 10f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                Check("A new camp starts no party for a boss beaten before it ('" + camp.VictoryNow?.Encode() + "')",
                    camp.VictoryNow != null && camp.VictoryNow.Phase == VictoryPhase.None);

                // "all" runs Home and then RaiseEvery on the same camp, and "pictures" runs only
                // Pictures; any other part name stops after the founding checks.
                if (part == "all" || part == "home")
                    yield return Home(player, camp, hall, colony, made, key => keySet = key);
                if (part == "all" || part == "raise")
                    yield return RaiseEvery(player, camp, hall, colony, forward, right, made);
                if (part == "pictures")
                    yield return Pictures(player, camp, hall, forward, right, made);
            }
            finally
            {
                // Runs before the pictures branch, so settlers are removed even when the buildings
                // are left standing.
                foreach (Citizens.Citizen c in Citizens.Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
                    Remove(c.gameObject);
                // For pictures the placed buildings are kept in the world by emptying the list
                // before the removal loop.
                if (part == "pictures") made.Clear();
                foreach (GameObject go in made.Where(g => g != null)) Remove(go);
                if (keySet.Length > 0 && ZoneSystem.instance != null) ZoneSystem.instance.RemoveGlobalKey(keySet);
                EnvMan.instance.m_debugTimeOfDay = false;
                Config.ColonyConfig.HallLevels.Value = levelsWas;
                Config.ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                Player p = Player.m_localPlayer;
                if (p != null && p.InGodMode() != godWas) p.SetGodMode(godWas);
                Log.Event("vc_celebrationtest: done " + s_pass + " passed, " + s_fail + " failed");
                // The pictures part gets no centre message, only the log line above.
                if (part != "pictures" && p != null)
                    p.Message(MessageHud.MessageType.Center, "vc_celebrationtest: " + s_pass + " passed, " + s_fail + " failed");
            }
        }

        static IEnumerator Home(Player player, Buildings.TownHallModule camp, Buildings.ColonyBuilding hall, string colony, List<GameObject> made, Action<string> keySet)
        {
            Vector3 hallAt = hall.transform.position, f = hall.transform.forward, s = hall.transform.right;
            // Tries four spots around the hall on the ground and keeps the first where the
            // Longhouse verdict is not red; FirstOrDefault yields Vector3.zero when none fits,
            // which is why the next lines test against zero.
            Vector3 spot = new[] { hallAt - f * 16f, hallAt + f * 18f, hallAt - s * 18f, hallAt + s * 20f }
                .Select(p => new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z))
                .FirstOrDefault(p => { SiteVerdict verdict = DevHelpers.Judge(Buildings.BuildingTypes.Longhouse, p, Quaternion.identity);
                    return verdict != null && verdict.Colour != SiteColour.Red; });
            Buildings.ColonyBuilding longhouse = spot != Vector3.zero ? DevHelpers.Place(Buildings.BuildingTypes.Longhouse.PrefabName, spot, Quaternion.identity, player.GetPlayerID()) : null;
            if (longhouse != null) made.Add(longhouse.gameObject);
            yield return Built(longhouse);
            // Picks the first trophy in list order whose boss key is not yet set, or "" when every
            // key is set; for example, with the first two keys set it picks the third.
            string boss = TownHallLevels.Trophies.SkipWhile(k => ZoneSystem.instance.GetGlobalKey(TownHallLevels.BossKey(k))).FirstOrDefault(l => !ZoneSystem.instance.GetGlobalKey(TownHallLevels.BossKey(l))) ?? "";
            string latest = TownHallLevels.LatestBeaten(m => ZoneSystem.instance.GetGlobalKey(m));
            // Gives up when no boss is left or the pick comes earlier in the trophy order than the
            // latest one already beaten. If the latest matches no trophy, FindIndex returns -1 and
            // any pick passes.
            if (boss.Length == 0 || TownHallLevels.Trophies.ToList().IndexOf(boss) < TownHallLevels.Trophies.ToList().FindIndex(n => TownHallLevels.BossToken(n) == latest))
            { Check("A boss further along than this world's latest (" + latest + ") to fall", false); yield break; }
            string key = TownHallLevels.BossKey(boss), bossToken = TownHallLevels.BossToken(boss);
            // The player is sent 90 m away before the key is set, because the check below expects
            // the Waiting phase while the hero is away; moving back to 6 m later is what should
            // bring the Home phase.
            player.transform.position = hallAt + f * 90f;
            yield return new WaitForSeconds(1f);
            ZoneSystem.instance.SetGlobalKey(key);
            // Hands the key back to Run so the finally block removes it even if a later step
            // fails.
            keySet(key);
            float t = 0f;
            // Polls every 0.25 s for up to 12 s (48 polls); the null-conditional treats a missing
            // state as not yet waiting.
            while (camp.VictoryNow?.Phase != VictoryPhase.Waiting && t < 12f) { yield return new WaitForSeconds(0.25f); t += 0.25f; }
            Check("A boss's fall makes the camp wait for the hero (" + bossToken + ": '" + camp.VictoryNow?.Encode() + "')",
                camp.VictoryNow != null && camp.VictoryNow.Phase == VictoryPhase.Waiting && camp.VictoryNow.Boss == bossToken);

            // Counter values before the homecoming; the checks measure the differences, so counts
            // from earlier activity do not matter.
            int heard = Buildings.TownHallModule.VictoryHeardForTest, cheers = AI.CitizenAI.CheersForTest;
            player.transform.position = hallAt + f * 6f;
            t = 0f;
            while (camp.VictoryNow?.Phase != VictoryPhase.Home && t < 15f) { yield return new WaitForSeconds(0.25f); t += 0.25f; }
            VictoryState home = camp.VictoryNow;
            // Only the first five Saga entries are searched for a victory line.
            SagaEntry line = camp.Saga.Page(0, 5).FirstOrDefault(e => e.Kind == "victory");
            Check("Coming home names the hero, writes the Saga and shows the message ('" + home?.Encode() + "'; saga '" + (line != null ? gui.SagaText.Line(line) : "") + "'; " +
                "message " + (Buildings.TownHallModule.VictoryHeardForTest - heard) + ")",
                home != null && home.Phase == VictoryPhase.Home && home.Name == VictoryState.Clean(player.GetPlayerName()) && line != null && (Buildings.TownHallModule.VictoryHeardForTest - heard) == 1);

            yield return new WaitForSeconds(1.5f);
            // Counts settlers of this colony whose victory words are non-empty; the check accepts
            // 1 to 3 inclusive.
            int callers = Citizens.Citizen.All.Count(c => c != null && c.ColonyId == colony && gui.SettlerWords.VictoryWords(c).Length > 0);
            Check("Up to three settlers call out over their heads (" + callers + ")", callers >= 1 && callers <= 3);

            yield return new WaitForSeconds(6f);
            Check("Settlers near the hero cheer (" + (AI.CitizenAI.CheersForTest - cheers) + ")", AI.CitizenAI.CheersForTest - cheers >= 1);

            // A second homecoming says nothing again.
            int lines = camp.Saga.Page(0, 60).Count(e => e.Kind == "victory");
            // Replays a homecoming for the same boss; the check compares the victory-line count in
            // the first 60 Saga entries and the encoded state with the values before the replay.
            camp.HomeAgainForTest(bossToken);
            yield return new WaitForSeconds(1f);
            Check("A second homecoming for the same boss changes nothing (lines " + lines + " -> " + camp.Saga.Page(0, 60).Count(e => e.Kind == "victory") + ")",
                camp.Saga.Page(0, 60).Count(e => e.Kind == "victory") == lines && camp.VictoryNow?.Encode() == home?.Encode());

            // The evening gathers the settlers; then the cups.
            camp.VictoryForTest("toast");
            int cups = AI.FreeTimeRoutine.CupsForTest;
            EnvMan.instance.m_debugTime = 0.705f;
            t = 0f;
            // Waits up to 60 s (120 polls) until any roster entry shows one of the three evening
            // statuses.
            while (!camp.Roster.Entries.Any(e => e.Status == "$vc_status_evening_fire" || e.Status == "$vc_status_evening_feast" || e.Status == "$vc_status_evening_hall") && t < 60f)
            { yield return new WaitForSeconds(0.5f); t += 0.5f; }
            yield return new WaitForSeconds(5f);
            // Each of the following clock moves sets the debug time a small step past a point
            // taken from Cups.At and then waits a few seconds, so the cup steps are reached one
            // after another.
            EnvMan.instance.m_debugTime = Cups.At(0.24f) + 0.0005f;
            t = 0f;
            // Waits up to 15 s for the state to name a raiser; a null state counts as an empty
            // name.
            while ((camp.VictoryNow?.Raiser ?? "").Length == 0 && t < 15f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
            string raiserId = camp.VictoryNow?.Raiser ?? "";
            Citizens.Citizen raiser = Citizens.Citizen.All.FirstOrDefault(c => c != null && c.Id == raiserId);
            yield return new WaitForSeconds(2f);
            Check("The camp picks one at the gathering to raise the cups (" + (raiser?.CitizenName ?? "nobody") + ", there " + (raiser != null && raiser.GetComponent<AI.CitizenAI>().FreeTimeState.Arrived) + ")",
                raiser != null && raiser.GetComponent<AI.CitizenAI>().FreeTimeState.Arrived);
            EnvMan.instance.m_debugTime = Cups.At(0.30f) + 0.001f;
            yield return new WaitForSeconds(3f);   // Odin's cup
            string first = raiser != null ? gui.SettlerWords.VictoryWords(raiser) : "";
            // Read right after the first cup, while the raiser should still be standing with no
            // pose.
            bool standing = raiser != null && raiser.GetComponent<Citizens.SettlerPose>().Current == Citizens.SettlerPose.Kind.None;
            EnvMan.instance.m_debugTime = Cups.At(0.5f) + 0.001f;
            yield return new WaitForSeconds(3f);   // the gesture, then the hero's cup
            string second = raiser != null ? gui.SettlerWords.VictoryWords(raiser) : "";
            EnvMan.instance.m_debugTime = Cups.At(0.6f) + 0.001f;
            yield return new WaitForSeconds(3f);
            EnvMan.instance.m_debugTime = 0.74f;
            t = 0f;
            while (camp.VictoryNow?.Phase != VictoryPhase.Toasted && t < 10f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
            // Exactly two cups must be counted since the snapshot taken before the evening. The
            // first words must equal the localized Odin toast, and the second words must contain
            // the cleaned player name.
            Check("The raiser stands and raises two cups, Odin's then the hero's (" + (AI.FreeTimeRoutine.CupsForTest - cups) + " cups; standing " + standing + "; '" + first + "', '"
                + second + "')", AI.FreeTimeRoutine.CupsForTest - cups == 2 && standing
                && first == Localization.instance.Localize("$vc_toast_odin") && second.Contains(VictoryState.Clean(player.GetPlayerName())));
            Check("After the cups the camp has toasted ('" + camp.VictoryNow?.Encode() + "')", camp.VictoryNow?.Phase == VictoryPhase.Toasted);
            // Puts the debug clock back to the value Run set at the start.
            EnvMan.instance.m_debugTime = 0.4f;
        }

        // A Builder's Hut beside the hall and two Lumberjack huts on the other side, one near and one far.
        static IEnumerator ThreeHuts(Player player, Buildings.TownHallModule camp, Buildings.ColonyBuilding hall, Vector3 forward, Vector3 right, List<GameObject> made, Buildings.ColonyBuilding[] huts)
        {
            // Sets the camp to level 2 before the huts go down and logs what the call returns.
            Log.Event("vc_celebrationtest: " + camp.SetLevelForTest(2));
            Vector3 hallAt = hall.transform.position;
            // The Builder's Hut stands 16 m to one side. The near Lumberjack hut stands 16 m to
            // the other side. The far one is a further 18 m back, about 24.1 m from the hall (the
            // square root of 16 squared plus 18 squared), which sets the nearest-first order that
            // RaiseEvery checks.
            huts[0] = DevHelpers.Place(Buildings.BuildingTypes.BuilderHut.PrefabName, hallAt + right * 16f, Quaternion.LookRotation(forward), player.GetPlayerID());
            huts[1] = DevHelpers.Place(Buildings.BuildingTypes.LumberjackHut.PrefabName, hallAt - right * 16f, Quaternion.LookRotation(forward), player.GetPlayerID());
            huts[2] = DevHelpers.Place(Buildings.BuildingTypes.LumberjackHut.PrefabName, hallAt - right * 16f - forward * 18f, Quaternion.LookRotation(forward), player.GetPlayerID());
            // Placed objects are recorded first, so cleanup still finds them if a later wait is
            // cut short.
            foreach (Buildings.ColonyBuilding hut in huts)
                if (hut != null) made.Add(hut.gameObject);
            // The huts are finished one after another; Built returns at once for a null hut.
            foreach (Buildings.ColonyBuilding hut in huts)
                yield return Built(hut);
        }

        static IEnumerator OpenWindow(Player player, Buildings.ColonyBuilding hall, Vector3 forward, string tab)
        {
            // Only walks when the player is more than 6 m from the hall. The target is 3 m behind
            // it on the ground plus 0.3 m, with up to 5 s (20 polls) to arrive; the window is
            // opened even if the player is still far, and the log line shows the distance.
            if (Vector3.Distance(player.transform.position, hall.transform.position) > 6f)
            {
                Vector3 to = hall.transform.position - forward * 3f;
                to.y = ZoneSystem.instance.GetGroundHeight(to) + 0.3f;
                GotoCommand.Go(player, to, hall.transform.position);
                for (float t = 0f; Vector3.Distance(player.transform.position, hall.transform.position) > 6f && t < 5f; t += 0.25f)
                    yield return new WaitForSeconds(0.25f);
            }
            // Opens the window only when it is closed, so repeated calls just switch tabs.
            if (!gui.Windows.TownHall.IsOpen) gui.Windows.TownHall.Open(hall);
            gui.Windows.TownHall.ShowTabForTest(tab);
            yield return new WaitForSeconds(1.5f);
            Log.Info(string.Format("vc_celebrationtest: the camp window on {0}: open {1}, the player {2:0.0} m from the camp",
                tab, gui.Windows.TownHall.IsOpen, Vector3.Distance(player.transform.position, hall.transform.position)));
        }

        // The camp at level 3 with its three huts and the Hall tab's Raise every hut clicked once, left standing for the pictures.
        static IEnumerator Pictures(Player player, Buildings.TownHallModule camp, Buildings.ColonyBuilding hall, Vector3 forward, Vector3 right, List<GameObject> made)
        {
            var huts = new Buildings.ColonyBuilding[3];
            yield return ThreeHuts(player, camp, hall, forward, right, made, huts);
            // Raised to level 3 after the huts are built at level 2, so the button below offers to
            // raise each hut.
            Log.Event("vc_celebrationtest: " + camp.SetLevelForTest(3));
            yield return OpenWindow(player, hall, forward, "hall");
            // One click only, so the window is left showing the cost rather than a running list.
            gui.Windows.TownHall.RaiseAllForTest("hall").ClickForTest();
            yield return new WaitForSeconds(1f);
            // Newlines in the hover text are replaced with '|' so the whole tip stays on one log
            // line.
            Log.Event("vc_celebrationtest: pictures ready ('" + gui.Windows.TownHall.RaiseAllLineForTest("hall") + "'; hover '"
                + gui.Windows.TownHall.RaiseAllForTest("hall").TipForTest.Replace('\n', '|') + "')");
        }

        static IEnumerator RaiseEvery(Player player, Buildings.TownHallModule camp, Buildings.ColonyBuilding hall, string colony, Vector3 forward, Vector3 right, List<GameObject> made)
        {
            var huts = new Buildings.ColonyBuilding[3];
            yield return ThreeHuts(player, camp, hall, forward, right, made, huts);
            Buildings.ColonyBuilding builders = huts[0], near = huts[1], far = huts[2];
            // Any hut missing ends this part with one failure; Run's finally block still removes
            // what was placed.
            if (builders == null || near == null || far == null) { Check("A Builder's Hut and two huts stand", false); yield break; }
            Construction.ConstructionModule buildersSite = builders.GetComponent<Construction.ConstructionModule>();
            Construction.ConstructionModule nearSite = near.GetComponent<Construction.ConstructionModule>();
            Construction.ConstructionModule farSite = far.GetComponent<Construction.ConstructionModule>();

            // Work orders: the first click only shows the cost.
            yield return OpenWindow(player, hall, forward, "work");
            // On the Work orders tab the first click must not start a list, so RaiseListNow stays
            // null.
            gui.Windows.TownHall.RaiseAllForTest("work").ClickForTest();
            yield return new WaitForSeconds(1f);
            string workLine = gui.Windows.TownHall.RaiseAllLineForTest("work");
            string workFit = gui.Windows.TownHall.RaiseAllLineFitForTest("work", out bool workFits);
            Check("On Work orders the first click shows the whole cost and it fits its line ('" + workLine + "'; " + workFit + ")",
                camp.RaiseListNow == null && workLine.StartsWith(Config.Words.Pick("$vc_raiseall_cost", 3L, new object[] { 3, 2, "|" }).Split('|')[0]) && workFits);
            yield return new WaitForSeconds(5f);

            // The Hall tab: the first click shows the cost, the second starts the list.
            yield return OpenWindow(player, hall, forward, "hall");
            gui.RaiseAllControl button = gui.Windows.TownHall.RaiseAllForTest("hall");
            // The button must offer Start before any click.
            Check(string.Format("The Hall tab offers Raise every hut to level 2 ({0})", button.ShownForTest), button.ShownForTest == RaiseAllButton.Start);
            button.ClickForTest();
            yield return new WaitForSeconds(1f);
            string line = gui.Windows.TownHall.RaiseAllLineForTest("hall");
            string fit = gui.Windows.TownHall.RaiseAllLineFitForTest("hall", out bool fits);
            Check("The first click shows the whole cost, all of it on the line, and starts nothing ('" + line + "'; " + fit + "; list '" + camp.RaiseListNow?.Encode() + "')",
                camp.RaiseListNow == null && line.StartsWith(Config.Words.Pick("$vc_raiseall_cost", 3L, new object[] { 3, 2, "|" }).Split('|')[0]) && fits
                && !line.Contains(Config.Words.L("$vc_raiseall_free")) && button.LabelForTest == Config.Words.L("$vc_raiseall_sure"));
            string tip = button.TipForTest;
            string[] tipLines = tip.Split('\n');
            // The first tip line is the header and every other line is one material; a header plus
            // 5 lines gives 5 materials.
            int materials = tipLines.Length - 1;
            string costPart = CostPart(line, 3, 2, out bool twoLists);
            // The line names 2 materials when CostPart matched the find wording and 3 otherwise,
            // so rest is the count left for the "more" wording. With 5 materials and no find
            // wording, rest is 2, and the cost part must contain the "more" text for 2.
            int rest = materials - (twoLists ? 2 : 3);
            // With nothing left over, none of the "more" texts for 1 to 20 may appear; an
            // unmatched line (null cost part) fails outright.
            bool counted = costPart != null && (rest > 0
                ? costPart.Contains(Config.Words.Pick("$vc_raiseall_more", rest, new object[] { rest }))
                : !Enumerable.Range(1, 20).Any(k => costPart.Contains(Config.Words.Pick("$vc_raiseall_more", k, new object[] { k }))));
            Check("The button's hover lists the whole cost, a material a line, and the line counts the rest as materials ('" + tip.Replace('\n', '|') + "')",
                materials >= 1 && tipLines[0] == Config.Words.Pick("$vc_raiseall_tip_head", 3L, new object[] { 3, 2 }) && counted);
            button.ClickForTest();
            yield return new WaitForSeconds(1.5f);
            RaiseList list = camp.RaiseListNow;
            string started = gui.Windows.TownHall.RaiseAllLineForTest("hall");
            Check("The second click starts the list and the camp answers on the Hall tab ('" + started + "')",
                list != null && started == Config.Words.Format("$vc_raiseall_started", new object[] { 2 }));
            Check("Raise every hut lists the Builder's Hut first, then the nearest ('" + list?.Encode() + "')",
                list != null && list.Level == 2 && list.Huts.Select(h => h.Id).SequenceEqual(new[] { builders.Id, near.Id, far.Id }));

            // The Builder's Hut first, the others after it.
            float t = 0f;
            // Waits up to 15 s for the Builder's Hut to start. The extra 6 s give the other huts
            // time to start too early, which the check would catch.
            while (!buildersSite.IsUpgrading && t < 15f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
            yield return new WaitForSeconds(6f);
            Check(string.Format("The Builder's Hut is ordered first and the others wait for it (builders {0}, near {1}, far {2})",
                buildersSite.IsUpgrading, nearSite.IsUpgrading, farSite.IsUpgrading),
                buildersSite.IsUpgrading && !nearSite.IsUpgrading && !farSite.IsUpgrading);
            // Finishing the Builder's Hut at once, then waiting up to 60 s for level 2, is what
            // should release the other two huts; they get up to 20 s to start.
            buildersSite.FinishNow();
            t = 0f;
            while (builders.Level < 2 && t < 60f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
            t = 0f;
            while ((!nearSite.IsUpgrading || !farSite.IsUpgrading) && t < 20f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
            Check(string.Format("Then the others, nearest first (near {0} at {1:0.0}, far {2} at {3:0.0})",
                nearSite.IsUpgrading, nearSite.Order?.Created, farSite.IsUpgrading, farSite.Order?.Created),
                nearSite.IsUpgrading && farSite.IsUpgrading && nearSite.Order.Created < farSite.Order.Created);

            // A cancelled hut leaves the list.
            farSite.RequestCancelUpgrade();
            // Twelve seconds give the list time to drop the cancelled hut and to show that it is
            // not ordered again.
            yield return new WaitForSeconds(12f);
            list = camp.RaiseListNow;
            Check(string.Format("A hut you cancel leaves the list and isn't ordered again (far upgrading {0}; '{1}')", farSite.IsUpgrading, list?.Encode()),
                !farSite.IsUpgrading && (list == null || !list.Huts.Exists(h => h.Id == far.Id)));

            // Stop on Work orders.
            yield return OpenWindow(player, hall, forward, "work");
            gui.RaiseAllControl stop = gui.Windows.TownHall.RaiseAllForTest("work");
            Check(string.Format("Work orders shows Stop while the list runs ({0})", stop.ShownForTest), stop.ShownForTest == RaiseAllButton.Stop);
            stop.ClickForTest();
            yield return new WaitForSeconds(1.5f);
            string stopped = gui.Windows.TownHall.RaiseAllLineForTest("work");
            Check(string.Format("Stop ends the list, the order placed stays, the answer on Work orders (list '{0}', near upgrading {1}, '{2}')",
                camp.RaiseListNow?.Encode(), nearSite.IsUpgrading, stopped),
                camp.RaiseListNow == null && nearSite.IsUpgrading && stopped == Config.Words.L("$vc_raiseall_stopped"));
            gui.Windows.TownHall.Close();
        }

        static IEnumerator Built(Buildings.ColonyBuilding b)
        {
            // A null building or one without a construction module skips every wait.
            Construction.ConstructionModule site = b != null ? b.GetComponent<Construction.ConstructionModule>() : null;
            float t = 0f;
            // Waits up to 15 s for an order to appear and completes it at once. Without an order
            // it still waits up to 40 s for the site to report built.
            while (site != null && site.Order == null && t < 15f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
            if (site != null && site.Order != null) site.FinishNow();
            t = 0f;
            while (site != null && !site.IsBuilt && t < 40f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
        }

        // The cost list out of the Raise every hut line, matched against each wording the line may have.
        static string CostPart(string line, int huts, int level, out bool twoLists)
        {
            // Tries the wordings in this order and returns the first that matches the whole line;
            // only the find wording sets twoLists.
            foreach (string key in new[] { "$vc_raiseall_cost_find", "$vc_raiseall_cost_some", "$vc_raiseall_cost_none", "$vc_raiseall_cost" })
            {
                // Formats the wording for the given hut count with the level and two control
                // characters as the third and fourth arguments. A wording that does not use the
                // third argument is skipped below.
                string shown = Config.Words.Pick(key, huts, new object[] { huts, level, "\u0001", "\u0002" });
                if (shown.IndexOf('\u0001') < 0) continue;
                // Regex.Escape leaves the two control characters as they are. Replacing them turns
                // the third argument's place into a capturing group and the fourth's into a
                // wildcard, and the anchors make the match cover the whole line.
                string pattern = "^" + Regex.Escape(shown).Replace("\u0001", "(.*)").Replace("\u0002", ".*") + "$";
                // A null line is matched as empty text, which only a wording made of its arguments
                // alone could match.
                Match match = Regex.Match(line ?? "", pattern);
                if (match.Success)
                {
                    twoLists = key == "$vc_raiseall_cost_find";
                    // Group 1 is the text at the third argument's place, that is the cost list.
                    return match.Groups[1].Value;
                }
            }
            twoLists = false;
            return null;
        }

        static void Remove(GameObject go)
        {
            TestKit.Remove(go);
        }

        static void Check(string what, bool ok)
        {
            // Every check adds to one of the two counters that Run reports at the end, and leaves
            // a PASS or FAIL line in the log.
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_celebrationtest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }
    }
}
