/*
 * Runs two scripted, self-checking scenarios as coroutines, logging one PASS or FAIL line per
 * check and a tally at the end. Danger founds a Town Hall, spawns frozen creatures at fixed
 * offsets and reads the window's danger text after each change, then destroys everything it
 * spawned. Quick runs OneCamp twice: first where the player stands, with 60 Wood and three
 * placements expected, then after a teleport 200 m east, with 30 Wood and one placement expected.
 * Begin must run before any Check, because it resets the shared pass and fail counters that Check
 * increments and End reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Two test runs, each started by a console command on the local player's
    /// spot (test worlds only):
    /// <c>vc_quickstarttest</c> places a camp with a little wood, waits for
    /// the three suggestions, checks them and places them, then does it again
    /// on a second camp 200 m away with less wood, where one is placed;
    /// <c>vc_dangertest</c> brings enemies in and checks what the Danger box
    /// of the camp says, then removes them.
    /// </summary>
    internal static class FirstHourTests
    {
        /// <summary>
        /// Global key that is removed for the length of Quick and set back in its finally block if
        /// it was set when the run started.
        /// </summary>
        private const GlobalKeys ClearedKey = (GlobalKeys)24;

        /// <summary>
        /// Shared by both runs: Begin resets these and sets the run name, Check counts into them
        /// and End reports them, so each tally covers the checks made since the last Begin.
        /// </summary>
        private static string s_name = string.Empty;
        private static int s_pass;
        private static int s_fail;

        /// <summary>
        /// Each step spawns or kills something, waits one second (three after the kills) and then
        /// reads TownHallWindow.DangerLine again. The hall and every spawn go into made, which the
        /// finally block destroys. Because the body is an iterator, that block also runs after
        /// yield break, so End still logs the tally when founding fails.
        /// </summary>
        public static IEnumerator Danger(Player player)
        {
            Begin("vc_dangertest");
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }
            Vector3 ppos = player.transform.position;
            List<GameObject> made = new List<GameObject>();
            try
            {
                // Monsters within 120 m are cleared first so that only the creatures spawned below
                // can appear in the Danger line, which the first check expects to be empty.
                DevHelpers.ClearMonsters(ppos, 120f, true);
                // The hall is placed on the ground 6 m north of the player and is owned by the
                // local player's id.
                ColonyBuilding hall = DevHelpers.Place(
                    BuildingTypes.TownHall.PrefabName,
                    Ground(ppos + Vector3.forward * 6f),
                    Quaternion.identity,
                    player.GetPlayerID(),
                    0f,
                    false,
                    null);
                if (hall != null)
                {
                    made.Add(hall.gameObject);
                }
                TownHallModule module = hall != null
                    ? hall.GetComponent<TownHallModule>()
                    : null;
                // Polls every 0.5 s for up to 20 s (40 polls) until the camp is founded. A null
                // module skips the wait and fails the check below.
                for (float t = 0f; module != null && !module.Founded && t < 20f; t += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                if (module == null || !module.Founded)
                {
                    Check("A camp is founded", false);
                    yield break;
                }
                string colony = hall.ColonyId;
                Vector3 at = hall.transform.position;

                // An empty DangerLine means no Danger box. The line is read once for the message
                // and again for the test itself.
                Check(
                    "Nothing near: no Danger box (\"" +
                    TownHallWindow.DangerLine(hall, colony) + "\")",
                    TownHallWindow.DangerLine(hall, colony).Length == 0);

                // A Deer never shows.
                Character deer = Spawn("Deer", Ground(
                    at + Vector3.right * 30f), made, true);
                // The Deer stays for the rest of the run, so every later check also shows that it
                // adds nothing to the line.
                yield return new WaitForSeconds(1f);
                Check(
                    "A Deer never shows it (\"" +
                    TownHallWindow.DangerLine(hall, colony) + "\")",
                    deer != null && TownHallWindow.DangerLine(hall, colony).Length == 0);

                // A Greydwarf 30 m to the east, with the way named and the
                // rule on the box. Two of them: the count goes up.
                Character g1 = Spawn("Greydwarf", Ground(
                    at + Vector3.right * 30f + Vector3.forward * 2f), made, true);
                yield return new WaitForSeconds(1f);
                // g1 sits 30 m east and 2 m north of the hall, so the line must contain the east
                // way, "30 m", the Greydwarf name and the rule text. These strings are localized
                // here, so the check follows whatever language is active.
                string line = TownHallWindow.DangerLine(hall, colony);
                string east = Localization.instance.Localize("$vc_way_e");
                string grey = Localization.instance.Localize("$enemy_greydwarf");
                string linger = Localization.instance.Localize("$vc_danger_rule");
                Check(
                    "A Greydwarf 30 m east shows it (\"" + line + "\")",
                    line.Contains(grey) && line.Contains(east) &&
                    line.Contains("30 m") && line.Contains(linger));
                // g2 is 34 m east and 2 m south and is the same kind, so the line must group both
                // Greydwarfs as the name followed by x2. Their AI was disabled in Spawn, so they
                // stay where they were put.
                Character g2 = Spawn("Greydwarf", Ground(
                    at + Vector3.right * 34f - Vector3.forward * 2f), made, true);
                yield return new WaitForSeconds(1f);
                line = TownHallWindow.DangerLine(hall, colony);
                Check(
                    "A second makes it two (\"" + line + "\")",
                    line.Contains(grey + " x2"));

                // Both killed: the box forgets them.
                foreach (Character c in new[] { g1, g2 })
                {
                    if (c != null)
                    {
                        // Setting health to zero kills them. The 3 s wait that follows comes
                        // before the line must be empty again.
                        c.SetHealth(0f);
                    }
                }
                yield return new WaitForSeconds(3f);
                line = TownHallWindow.DangerLine(hall, colony);
                Check("Killed, they're gone from it (\"" + line + "\")", line.Length == 0);
            }
            finally
            {
                // Destroys through ZNetScene every object this run made, including the hall, and
                // skips any that are already destroyed.
                foreach (GameObject g in made)
                {
                    if (g != null)
                    {
                        ZNetScene.instance.Destroy(g);
                    }
                }
                End();
            }
        }

        /// <summary>
        /// A founding failure in the first camp ends only that OneCamp call, and the run still goes
        /// on to the second camp. The finally block puts ClearedKey back, cancels the planner and
        /// logs the tally.
        /// </summary>
        public static IEnumerator Quick(Player player)
        {
            Begin("vc_quickstarttest");
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }
            Vector3 origin = player.transform.position;
            // Recorded so that the key is set back only if it existed before the run.
            bool freeWas = ZoneSystem.instance.GetGlobalKey(ClearedKey);
            if (freeWas)
            {
                ZoneSystem.instance.RemoveGlobalKey(ClearedKey);
            }
            try
            {
                // A camp here with a little wood: three suggestions, placed;
                // then one 200 m east with less wood, where one is placed.
                yield return OneCamp(player, origin, 60, 3);

                // The target is the ground height 200 m east plus 1 m, so the player arrives above
                // the terrain.
                Vector3 east = Ground(origin + Vector3.right * 200f) + Vector3.up;
                // TeleportTo is retried every 0.5 s of real time, up to 20 times, until it accepts
                // the request. The loop also stops if the player is gone.
                for (int tries = 0;
                    player != null && !player.TeleportTo(east, player.transform.rotation, true) &&
                        tries < 20;
                    tries++)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                float waited = 0f;
                // Waits up to 30 s for the teleport to finish, then up to 15 s for ZNetScene to
                // report the area at the new position ready, then a further 3 s before the second
                // camp.
                while (player != null && player.IsTeleporting() && waited < 30f)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    waited += 0.5f;
                }
                waited = 0f;
                while (waited < 15f && !ZNetScene.instance.IsAreaReady(
                    player.transform.position))
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                yield return new WaitForSeconds(3f);
                // The second camp is founded where the player actually ended up, not at the
                // computed target.
                yield return OneCamp(
                    player, player.transform.position, 30, 1);
            }
            finally
            {
                if (freeWas)
                {
                    ZoneSystem.instance.SetGlobalKey(ClearedKey);
                }
                // Cancel runs even when the run stops early, so planner state from this test does
                // not outlive it.
                QuickStartPlanner.Cancel();
                End();
            }
        }

        /// <summary>
        /// Founds a camp at the given spot and takes it through Quick start. It waits for the
        /// planner's picks and checks their count, spacing, site verdicts and order, then checks
        /// the Lumberjack ring. It then gives exactly the given amount of Wood, places the picks
        /// and checks what was built and what was spent. When placesExpected is 3, every pick must
        /// fit; any other value means some pick must be reported missing.
        /// </summary>
        private static IEnumerator OneCamp(
            Player player, Vector3 at, int wood, int placesExpected)
        {
            // Monsters are cleared within 80 m of the spot, and the hall goes 4 m north of it.
            DevHelpers.ClearMonsters(at, 80f, true);
            ColonyBuilding hall = DevHelpers.Place(
                BuildingTypes.TownHall.PrefabName,
                Ground(at + Vector3.forward * 4f),
                Quaternion.identity,
                player.GetPlayerID(),
                0f,
                false,
                null);
            TownHallModule module = hall != null
                ? hall.GetComponent<TownHallModule>()
                : null;
            for (float t = 0f; module != null && !module.Founded && t < 20f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            if (module == null || !module.Founded)
            {
                Check("A camp is founded", false);
                yield break;
            }
            string colony = hall.ColonyId;
            // The third argument is true if the colony already has any valid building besides its
            // Town Hall. A fresh camp has none.
            Check(
                "A fresh camp has no hut, so Quick start shows",
                QuickStart.Shows(
                    true,
                    ColonyPermissions.LocalMayManage(hall),
                    ColonyBuilding.All.Any(b => b != null && b.IsValid && !b.IsTownHall &&
                        b.ColonyId == colony),
                    false,
                    false,
                    false));

            // Starts the planner for this hall, then polls its stage every 0.5 s for up to 120 s.
            // waited ends as the time taken, which the next message reports.
            QuickStartPlanner.Start(hall);
            float waited = 0f;
            while (waited < 120f &&
                QuickStartPlanner.StageFor(colony) != QuickStartPlanner.Stage.Ready)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            IReadOnlyList<QuickStartPlanner.Pick> picks = QuickStartPlanner.Picks;
            // Every pair of picks must be at least the sum of their radii apart on the flat. With
            // radii of 5 and 6, 10.9 m fails and 11 m passes.
            bool apart = picks.All(a => picks.Where(b => !ReferenceEquals(b, a))
                .All(b => Utils.DistanceXZ(a.At, b.At) >= a.Radius + b.Radius));
            // Every pick must also pass QuickStartPlanner.Judge at its own spot and rotation. The
            // out values are not used.
            bool green = picks.All(p =>
            {
                float range;
                float cap;
                SiteVerdict verdict;
                return QuickStartPlanner.Judge(
                    p.Type, p.At, p.Rotation, out range, out cap, out verdict);
            });
            Check(
                $"Three green spots apart from each other in {waited:0} s " +
                $"({string.Join(", ", picks.Select(p =>
                    $"{p.Type.Id} {Utils.DistanceXZ(p.At, hall.transform.position):0} m"))})",
                picks.Count == 3 && apart && green);
            QuickStartPlanner.Pick q = picks.FirstOrDefault(p =>
                p.Hut == QuickHut.Builder);
            QuickStartPlanner.Pick l = picks.FirstOrDefault(p =>
                p.Hut == QuickHut.Longhouse);
            // Passes if the Builder's Hut is at most 3 m farther from the hall than the Longhouse,
            // or if there is no Longhouse pick. A missing Builder's Hut fails.
            Check(
                "The Builder's Hut goes nearest the camp",
                q != null && (l == null || Utils.DistanceXZ(q.At, hall.transform.position) <=
                    Utils.DistanceXZ(l.At, hall.transform.position) + 3f));
            QuickStartPlanner.Pick lumber = picks.FirstOrDefault(p =>
                p.Hut == QuickHut.Lumberjack);
            // Stand by the camp: the Lumberjack's suggestion shows its work
            // area as a ring around the spot.
            player.transform.position =
                Ground(hall.transform.position + Vector3.right * 3f) + Vector3.up * 0.5f;
            yield return new WaitForSeconds(0.5f);
            // The expected ring radius is the Lumberjack type's base work area, or 0 when there is
            // no Lumberjack pick or no base area.
            float area = lumber != null
                ? WorkAreas.Base(lumber.Type.Id) ?? 0f
                : 0f;
            // A matching ring is any active CircleProjector whose radius is within 0.5 m of that
            // area and whose centre is within 1 m of the pick on the flat.
            bool ringNearby = lumber != null && UnityEngine.Object
                .FindObjectsByType<CircleProjector>(
                    UnityEngine.FindObjectsSortMode.None)
                .Any(ring =>
                    ring.gameObject.activeInHierarchy &&
                    Mathf.Abs(ring.m_radius - area) < 0.5f &&
                    Utils.DistanceXZ(ring.transform.position, lumber.At) < 1f);
            // When three placements are expected the ring is required. Otherwise a missing
            // Lumberjack pick also passes.
            Check(
                $"The Lumberjack's suggestion shows its {area:0} m work area's " +
                $"ring (suggested {lumber != null})",
                placesExpected == 3
                    ? ringNearby
                    : lumber == null || ringNearby);

            // All Wood is removed before the given amount is added, so the count after placing
            // shows exactly what placing took.
            Inventory bag = player.GetInventory();
            bag.RemoveItem(
                "$item_wood", bag.CountItems("$item_wood", -1, true), -1, true);
            GiveWood(bag, wood);
            player.transform.position =
                Ground(hall.transform.position + Vector3.right * 3f) + Vector3.up * 0.5f;
            yield return new WaitForSeconds(1f);
            List<QuickStartPlanner.Pick> laidOut = picks.ToList();
            // laidOut is copied first because the checks below expect PlaceAll to change the
            // planner's Picks. The returned list counts as missing in the checks.
            List<string[]> missing = QuickStartPlanner.PlaceAll(player, hall);
            yield return new WaitForSeconds(3f);
            List<ColonyBuilding> huts = ColonyBuilding.All
                .Where(b => b != null && b.IsValid && !b.IsTownHall &&
                    b.ColonyId == colony)
                .ToList();
            // A new building with no ConstructionModule, or one with no Order, makes ordered
            // false.
            bool ordered = huts.All(h =>
                h.GetComponent<ConstructionModule>()?.Order != null);
            int left = bag.CountItems("$item_wood", -1, true);
            // Each placement is expected to take 20 Wood. With 60 Wood and three placed, 0 is
            // left; with 30 Wood and one placed, 10 is left. Missing entries are required only in
            // the second case.
            Check(
                $"With {wood} Wood, {placesExpected} placed with their orders " +
                $"({huts.Count}: {string.Join(", ", huts.Select(h => h.TypeId))}; " +
                $"{left} Wood left; missing {missing.Count})",
                huts.Count == placesExpected && ordered &&
                left == wood - 20 * placesExpected &&
                (placesExpected == 3 ? missing.Count == 0 : missing.Count > 0));
            // True while the planner is Ready with picks still listed, or when PlaceAll reported
            // something missing.
            bool keptTheList =
                (QuickStartPlanner.StageFor(colony) == QuickStartPlanner.Stage.Ready &&
                    QuickStartPlanner.Picks.Count > 0) || missing.Count > 0;
            bool shows = QuickStart.Shows(
                true, true, huts.Count > 0, false, false, keptTheList);
            // Placing all three must hide the box. Placing one must keep the box up with 3 - 1 = 2
            // suggestions left.
            Check(
                $"After Place them: the box {(shows ? "stays" : "is gone")} " +
                $"({QuickStartPlanner.Picks.Count} suggestions left)",
                placesExpected == 3
                    ? !shows
                    : shows && QuickStartPlanner.Picks.Count == 3 - placesExpected);

            // A second player's suggestion from the same older list (stood by
            // the camp, 60 Wood more): places nothing.
            if (placesExpected == 3)
            {
                // Only after a full placement: 60 more Wood is given, the old list is stood up
                // again with StandAgainForTest, and PlaceAll runs a second time. The hut count
                // must not change and no picks may remain.
                GiveWood(bag, 60);
                QuickStartPlanner.StandAgainForTest(colony, laidOut);
                List<string[]> second = QuickStartPlanner.PlaceAll(player, hall);
                yield return new WaitForSeconds(3f);
                int huts2 = ColonyBuilding.All.Count(b =>
                    b != null && b.IsValid && !b.IsTownHall && b.ColonyId == colony);
                Check(
                    $"A second player's suggestion from before places nothing twice " +
                    $"({huts2} huts; {QuickStartPlanner.Picks.Count} suggestions " +
                    $"left, {second.Count} lines)",
                    laidOut.Count > 0 && huts2 == huts.Count &&
                    QuickStartPlanner.Picks.Count == 0);
            }
            // Reached only when founding succeeded. Quick's finally block cancels again in either
            // case.
            QuickStartPlanner.Cancel();
        }

        /// <summary>
        /// Returns null when the prefab fails to spawn. Otherwise it records the object in made for
        /// later destruction and, when freeze is set, disables its BaseAI so it stays where placed.
        /// The result can still be null if the object has no Character.
        /// </summary>
        private static Character Spawn(
            string prefab, Vector3 at, List<GameObject> made, bool freeze)
        {
            GameObject g = DevHelpers.Spawn(prefab, at);
            if (g == null)
            {
                return null;
            }
            made.Add(g);
            if (freeze)
            {
                BaseAI ai = g.GetComponent<BaseAI>();
                if (ai != null)
                {
                    ai.enabled = false;
                }
            }
            return g.GetComponent<Character>();
        }

        /// <summary>
        /// Keeps x and z and replaces y with the ZoneSystem ground height at that point.
        /// </summary>
        private static Vector3 Ground(Vector3 at)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        private static void Begin(string name)
        {
            s_name = name;
            s_pass = 0;
            s_fail = 0;
            Log.Event(name + ": starting");
        }

        private static void End()
        {
            Log.Event($"{s_name}: done, {s_pass} passed, {s_fail} failed");
        }

        /// <summary>
        /// Adds Wood in stacks no larger than the item's max stack size. With a stack size of 50,
        /// 60 Wood goes in as 50 and then 10. An amount of zero or less adds nothing.
        /// </summary>
        private static void GiveWood(Inventory bag, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Wood");
            int stack = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
            int left = amount;
            while (left > 0)
            {
                bag.AddItem(prefab, Mathf.Min(stack, left));
                left -= stack;
            }
        }

        /// <summary>
        /// Counts the result and logs one line under the current run's name, so every expectation
        /// appears in the log whether it passes or fails.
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
            Log.Event($"{s_name}: {(ok ? "PASS" : "FAIL")} {what}");
        }
    }
}
