/*
 * Runs an in-game check of raising a town hall, started from a console command and played out as a
 * coroutine. The command needs a local player and a test world, then hands off to HallTest.Run.
 * HallTest.Run places a hall and a hut, and puts trophies and materials in the hall's chest or on
 * an item stand. It waits in short steps, each with a time limit, for the game to react, and
 * counts every outcome through Check into two static tallies. The finally block puts back the
 * config switches, the time of day and the world key it changed, and removes the objects it made
 * and any citizens who arrived during the run.
 */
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
using static VikingColonies.Gui.Windows;
using static VikingColonies.DevTools.DevHelpers;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// 'vc_halltest' (test worlds only): places a Town Hall in front of the player and raises
    /// it twice — first with Eikthyr's trophy and the materials in its chest, then with a
    /// trophy on an item stand and Bonemass's in the chest — checking the colony area, the
    /// settler room, the hut cap, the chest rows and the Hall tab along the way. It also
    /// checks that a beaten Yagluth counts only while beaten bosses count, and that with
    /// hall levels off the colony falls back to its base area. Removes what it made.
    /// </summary>
    internal sealed class HallTestCommand : ConsoleCommand
    {
        public override string Name => "vc_halltest";
        public override string Help => "VikingColonies (test worlds): place a Town Hall here and raise it twice (a trophy in its chest, then one on an item stand), checking the area, the settler limit, the hut cap, the chest and the Hall tab. Removes what it made.";
        /// <summary>
        /// Jotunn treats a cheat command as available only while the console's cheats are on.
        /// </summary>
        public override bool IsCheat => true;

        /// <summary>
        /// Prints a refusal and returns if there is no local player or network instance, or the
        /// world isn't a test world. Otherwise it starts the test as a coroutine on the plugin, so
        /// the test can wait across frames.
        /// </summary>
        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_halltest: test worlds only");
                return;
            }

            Plugin.Instance.StartCoroutine(HallTest.Run(player));
        }
    }

    internal static class HallTest
    {
        /// <summary>
        /// Shared by Check and reported in the finally block; Run sets both to zero at its start,
        /// so each run counts from nothing.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_halltest: starting");
            bool godWas = player.InGodMode();
            if (!godWas)
            {
                player.SetGodMode(true);
            }

            // While m_debugTimeOfDay is on, the environment uses m_debugTime as its fraction of
            // the day; the finally block switches it off again.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f; // a working day: the huts hire and set to

            Vector3 spot = player.transform.position;
            Vector3 forward = player.transform.forward;
            Vector3 right = player.transform.right;
            // The directions are flattened onto the ground before normalizing, so placements keep
            // their horizontal distance when the player looks up or down. For example, a forward
            // of (0, 0.6, 0.8) becomes (0, 0, 1), and the hall stands a full 6 m ahead.
            forward.y = right.y = 0f;
            forward.Normalize();
            right.Normalize();

            // Keep track of what the test makes, and who was there before — sweeping the
            // whole colony afterwards would take the player's own people as well.
            HashSet<string> before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
            List<GameObject> made = new List<GameObject>();
            // The finally block restores these snapshots. keyWas also decides whether the test may
            // set the Yagluth key and must remove it afterwards.
            bool levelsWas = ColonyConfig.HallLevels.Value;
            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;
            bool beatenWas = ColonyConfig.HallBeatenBossesCount.Value;
            bool keyWas = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_goblinking");
            try
            {
                ColonyConfig.HallLevels.Value = true;
                ColonyConfig.NewcomersWalkIn.Value = false; // no newcomers walking in during the test
                ColonyConfig.HallBeatenBossesCount.Value = false; // turned on only for the Yagluth check below
                DevHelpers.ClearMonsters(spot, 60f, true);

                // Place can return null, so every later use of the hall or its module is guarded.
                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, spot + forward * 6f, Quaternion.LookRotation(forward), player.GetPlayerID());
                if (hall != null)
                {
                    made.Add(hall.gameObject);
                }

                DevHelpers.KeepNothing(hall);
                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float waited = 0f;
                // Waits up to 20 s in half-second steps for the hall to be founded. If there is no
                // TownHallModule, the loop doesn't run at all.
                while (townHall != null && !townHall.Founded && waited < 20f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }

                // Records one failed check and ends the iterator. Because this is inside try, the
                // finally block still cleans up and restores.
                if (townHall == null)
                {
                    Check("A Town Hall is placed", false);
                    yield break;
                }

                string colony = hall.ColonyId;
                CraftingStation station = hall.GetComponent<CraftingStation>();
                Inventory chest = hall.GetComponent<Container>().GetInventory();
                // Taken at level 1 so the level-2 check can require exactly RowsPerLevel more
                // rows.
                int rowsAtOne = hall.Storage.Rows;
                float baseRadius = ColonyConfig.ColonyRadius.Value;

                yield return new WaitForSeconds(0.5f);
                // All four must hold: level 1, the base radius, a station build range of
                // HutBuildRange(base radius), and the configured level-1 settler room.
                Check($"A new Town Hall is level 1 with the colony's base area and room for {ColonyConfig.SettlersAtLevel1.Value} (level {hall.Level}, " + $"area {HallRules.RadiusOf(colony):0} m, station {station.m_rangeBuild:0} m, room {townHall.NewcomerRules.HallSettlers})",
                    hall.Level == 1 && Mathf.Approximately(HallRules.RadiusOf(colony), baseRadius) && Mathf.Approximately(station.m_rangeBuild, ColonyRules.HutBuildRange(baseRadius)) && townHall.NewcomerRules.HallSettlers == ColonyConfig.SettlersAtLevel1.Value);

                // A level-1 hut can't go to level 2 while the hall is still at level 1.
                ColonyBuilding hut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, hall.transform.position + right * 14f, Quaternion.LookRotation(forward), player.GetPlayerID());
                if (hut != null)
                {
                    made.Add(hut.gameObject);
                }

                ConstructionModule site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
                waited = 0f;
                // First waits up to 15 s for the site to get an order, then finishes it at once,
                // then waits up to 40 s for IsBuilt. If no order appears, FinishNow is skipped and
                // the hut usually stays unbuilt.
                while (site != null && site.Order == null && waited < 15f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }

                if (site != null && site.Order != null)
                {
                    site.FinishNow(); // finish the build at once
                }

                waited = 0f;
                while (site != null && !site.IsBuilt && waited < 40f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }

                // With no site the result is None, so the check fails instead of throwing.
                UpgradeLock lock1 = site != null ? site.UpgradeCheck() : UpgradeLock.None;
                Check($"A level-1 hut waits for the Town Hall to go to level 2 ({lock1})", lock1 == UpgradeLock.TownHallTooLow);

                // Without Eikthyr's trophy the raise is refused, and the Hall tab says why.
                TownHall.Open(hall);
                TownHall.ShowTabForTest("hall");
                townHall.RequestRaise();
                yield return new WaitForSeconds(1f);
                string tab = TownHall.IsOpen ? Plain(TownHall.TextForTest()) : "(closed)";
                string boss = Localization.instance.Localize("$enemy_eikthyr");
                Check($"Without Eikthyr's trophy the hall isn't raised, and the Hall tab says why (level {hall.Level}; '{tab}')",
                    hall.Level == 1 && tab.Contains(string.Format(Localization.instance.Localize("$vc_hall_raise_no_trophy"), boss)) && tab.Contains(string.Format(Localization.instance.Localize("$vc_hall_header"), 1, 5)));

                // The counter is snapshotted here; the celebration check later needs a difference
                // of exactly 1.
                int celebrated = TownHallModule.CelebratedForTest;
                chest.AddItem(ObjectDB.instance.GetItemPrefab("TrophyEikthyr"), 1);
                // Cost(2) maps item prefab names to counts, and each is added to the hall's chest.
                foreach (KeyValuePair<string, int> need in HallRules.Cost(2))
                {
                    chest.AddItem(ObjectDB.instance.GetItemPrefab(need.Key), need.Value);
                }

                waited = 0f;
                // Waits up to 5 s for RaiseCheck to report 0 before asking for the raise.
                while (townHall.RaiseCheck() != 0 && waited < 5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }

                townHall.RequestRaise();
                waited = 0f;
                while (hall.Level < 2 && waited < 5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }

                // An extra 2.5 s before the chest and the saga are read.
                yield return new WaitForSeconds(2.5f);
                Dictionary<string, int> left = hall.Storage.Contents();
                // True only if no cost item remains in the chest at all, so even a leftover
                // partial stack fails it. The trophy, in contrast, must still be there.
                bool costGone = HallRules.Cost(2).All(c => !left.ContainsKey(c.Key));
                SagaEntry raised = townHall.Saga.Page(0, 3).FirstOrDefault(e => e.Kind == "raised");
                // Takes the first colony circle's radius, or 0 if the colony has none.
                float radiusAtTwo = ColonyAreas.CirclesOf(colony).Select(c => c.Radius).DefaultIfEmpty(0f).First();
                Check($"With Eikthyr's trophy and the materials in the chest the hall rises to level 2 (level {hall.Level}, cost gone {costGone}, " + $"trophy kept {left.ContainsKey("TrophyEikthyr")}, saga '{raised?.Kind} {string.Join(" ", raised?.Args ?? new string[0])}')",
                    hall.Level == 2 && costGone && left.ContainsKey("TrophyEikthyr") && raised != null && raised.Kind == "raised");
                // For example, with a base radius of 40 and 10 per level, the area must be 50 m
                // and the station range HutBuildRange(50).
                Check($"Level 2 widens the colony and makes room for more (area {radiusAtTwo:0} m, station {station.m_rangeBuild:0} m, " + $"room {townHall.NewcomerRules.HallSettlers}, chest rows {rowsAtOne} -> {hall.Storage.Rows})",
                    Mathf.Approximately(radiusAtTwo, baseRadius + ColonyConfig.HallRadiusPerLevel.Value) && Mathf.Approximately(station.m_rangeBuild, ColonyRules.HutBuildRange(baseRadius + ColonyConfig.HallRadiusPerLevel.Value)) && townHall.NewcomerRules.HallSettlers == HallRules.PerksAt(2).Settlers && hall.Storage.Rows == rowsAtOne + ColonyConfig.RowsPerLevel.Value);

                // The hall no longer holds the level-1 hut down.
                UpgradeLock lock1b = site != null ? site.UpgradeCheck() : UpgradeLock.Full;
                Check($"At hall level 2 the level-1 hut may go to level 2 as far as the hall goes ({lock1b})", lock1b == UpgradeLock.NoBuilderHut);

                // The raise comes with its effect, once (the game's "activation" one).
                Check($"The raise is celebrated here once ({TownHallModule.CelebratedForTest - celebrated})", TownHallModule.CelebratedForTest - celebrated == 1);
                Check("The raise effect is one of the game's ('fx_GP_Activation')", ZNetScene.instance.GetPrefab("fx_GP_Activation") != null);

                // A trophy on an item stand is read where it stands.
                GameObject stand = DevHelpers.Spawn("itemstandh", hall.transform.position + right * 4f);
                if (stand != null)
                {
                    made.Add(stand);
                }

                ZNetView standView = stand != null ? stand.GetComponent<ZNetView>() : null;
                if (standView != null && standView.IsValid())
                {
                    // Writes the trophy name's stable hash into the stand's item field, so the
                    // stand holds the Elder's trophy without anyone hanging it.
                    standView.GetZDO().Set(ZDOVars.s_item, "TrophyTheElder".GetStableHashCode());
                }

                // The level-3 materials go in first, so the only thing missing is Bonemass's
                // trophy.
                foreach (KeyValuePair<string, int> need in HallRules.Cost(3))
                {
                    chest.AddItem(ObjectDB.instance.GetItemPrefab(need.Key), need.Value);
                }
                yield return new WaitForSeconds(1f);

                // Only the Elder's trophy here: level 3 asks for Bonemass's.
                TrophyPlace seen = townHall.WhereShown("TrophyTheElder");
                townHall.RequestRaise();
                yield return new WaitForSeconds(1f);
                string boss2 = Localization.instance.Localize("$enemy_bonemass");
                tab = TownHall.IsOpen ? Plain(TownHall.TextForTest()) : "(closed)";
                Check($"With only the Elder's trophy shown the hall stays at level 2 and asks for Bonemass's (seen {seen}, level {hall.Level}; '{tab}')",
                    seen == TrophyPlace.Stand && hall.Level == 2 && tab.Contains(string.Format(Localization.instance.Localize("$vc_hall_raise_no_trophy"), boss2)));
                chest.AddItem(ObjectDB.instance.GetItemPrefab("TrophyBonemass"), 1);
                yield return new WaitForSeconds(1f);

                // A second Raise for what's already done does nothing.
                townHall.RaiseForTest(1);
                yield return new WaitForSeconds(1f);
                Check($"A second Raise for the level already reached does nothing (level {hall.Level})", hall.Level == 2);

                townHall.RequestRaise();
                waited = 0f;
                while (hall.Level < 3 && waited < 5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }

                Check($"With Bonemass's trophy in the chest as well the hall rises to level 3 (level {hall.Level})", hall.Level == 3);

                yield return new WaitForSeconds(1f);

                // The Hall tab, shot so the review can read it.
                tab = TownHall.IsOpen ? Plain(TownHall.TextForTest()) : "(closed)";
                // The screenshot is taken while the tab is still open, and the tab is closed only
                // after it.
                new ShotCommand().Run(new[] {"halltab"});
                yield return new WaitForSeconds(0.5f);
                string boss3 = Localization.instance.Localize("$enemy_gdking");
                // The tab must show what level 4 needs and name both Eikthyr and the boss behind
                // $enemy_gdking.
                Check("The Hall tab lists the trophies shown and what level 4 needs ('" + tab + "')",
                    tab.Contains(string.Format(Localization.instance.Localize("$vc_hall_needs"), 4)) && tab.Contains(boss) && tab.Contains(boss3));
                TownHall.Close();

                // Yagluth beaten in this world (the key): the hall counts it only while
                // beaten bosses count.
                ColonyConfig.HallBeatenBossesCount.Value = true;
                bool victoryOffWas = TownHallModule.VictoryOffForTest;
                // The earlier value is restored right after the Yagluth check.
                TownHallModule.VictoryOffForTest = true; // no victory screen here
                if (!keyWas)
                {
                    ZoneSystem.instance?.SetGlobalKey("defeated_goblinking");
                }

                waited = 0f;
                // Waits up to 3 s, in quarter-second steps, for the key to read as set.
                while (ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey("defeated_goblinking") && waited < 3f)
                {
                    yield return new WaitForSeconds(0.25f);
                    waited += 0.25f;
                }

                // The same trophy is read twice, with only the config switch changed between the
                // reads. The result must be Beaten while beaten bosses count and None once they
                // don't.
                TrophyPlace beaten = townHall.WhereShown("TrophyGoblinKing");
                ColonyConfig.HallBeatenBossesCount.Value = false;
                TrophyPlace notCounted = townHall.WhereShown("TrophyGoblinKing");
                // The key is removed only if this test set it.
                if (!keyWas)
                {
                    ZoneSystem.instance?.RemoveGlobalKey("defeated_goblinking");
                }
                TownHallModule.VictoryOffForTest = victoryOffWas;
                Check($"Yagluth beaten in this world counts for the hall, and not with BeatenBossesCount off ({beaten}, {notCounted})", beaten == TrophyPlace.Beaten && notCounted == TrophyPlace.None);

                ColonyConfig.HallLevels.Value = false;
                // The hall's level bonuses must go away: the area returns to the base radius and
                // the hut cap is 5.
                Check($"With levels off the colony has its base area again and huts aren't capped (area {HallRules.RadiusOf(colony):0} m, " + $"cap {HallRules.PerksOf(colony).HutCap})", Mathf.Approximately(HallRules.RadiusOf(colony), baseRadius) && HallRules.PerksOf(colony).HutCap == 5);
                ColonyConfig.HallLevels.Value = true;
            }
            finally
            {
                // Anyone who turned up during the test goes with what it made.
                foreach (Citizen c in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
                {
                    Remove(c.gameObject);
                }

                // The null filter skips objects already destroyed.
                foreach (GameObject go in made.Where(go => go != null))
                {
                    Remove(go);
                }

                EnvMan.instance.m_debugTimeOfDay = false;
                ColonyConfig.HallLevels.Value = levelsWas;
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                ColonyConfig.HallBeatenBossesCount.Value = beatenWas;
                // Removes the key again in case the run ended between setting it and removing it.
                if (!keyWas && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_goblinking"))
                {
                    ZoneSystem.instance.RemoveGlobalKey("defeated_goblinking");
                }

                // Reads the local player again, since the one passed in may be gone by now.
                Player p = Player.m_localPlayer;
                if (p != null && p.InGodMode() != godWas)
                {
                    p.SetGodMode(godWas);
                }

                Log.Event($"vc_halltest: done — {s_pass} passed, {s_fail} failed");
                if (p != null)
                {
                    p.Message(MessageHud.MessageType.Center, $"vc_halltest: {s_pass} passed, {s_fail} failed");
                }
            }
        }

        private static void Remove(GameObject go) => TestKit.Remove(go);

        /// <summary>
        /// Counts one pass or fail and logs a PASS or FAIL line with the description.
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

            Log.Event("vc_halltest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }
    }
}
