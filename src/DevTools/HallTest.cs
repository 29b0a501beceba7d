/*
 * Runs a scripted in-game check of Town Hall levels as a coroutine. Run places a hall and a hut in
 * front of the player and waits on their modules between steps. It then fills the hall's chest,
 * shows trophies and reads back the level, area, build range, settler room and Hall tab text. Each
 * outcome goes through Check, which bumps the static pass and fail counters that Run zeroes at its
 * start and reports in its finally block. The finally block restores the config, god mode, time of
 * day and the Yagluth global key, and removes what was placed plus any citizens not present at the
 * start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Utils;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using static VikingColonies.Gui.Windows;
using Random = UnityEngine.Random;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// The hall check (vc_halltest): a new Town Hall is level 1; a hut overdraws the ring until
    /// the hall rises; with Eikthyr's trophy and the materials in the chest the hall rises to
    /// level 2 and the ring grows; level 3 asks for the Elder's trophy and Bonemass's;
    /// the Hall tab explains what is missing; levels off restores the old behaviour. Notes are
    /// PASS/FAIL lines through Log.Event; the screen shows the short summary.
    /// </summary>
    internal static class HallTest
    {
        /// <summary>
        /// Static and shared by Check and Run, so Run zeroes both at the start of each run before
        /// any Check.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        /// <summary>
        /// The steps build on each other: the hut placed in step 2 is re-checked in step 5, and
        /// step 7 starts from the level reached in step 4. Reordering or skipping one changes what
        /// the later checks expect. A yield break inside the try still runs the finally block.
        /// </summary>
        public static IEnumerator Run(Player player)
        {
            s_pass = 0;
            s_fail = 0;
            Log.Event("vc_halltest: starting");
            // Remembered so the finally block can put god mode back exactly as it was.
            bool godWas = player.InGodMode();
            if (!godWas)
            {
                player.SetGodMode(true);
            }

            // Holds the time of day at a fixed value for the whole run; the finally block switches
            // m_debugTimeOfDay off again.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            Vector3 p = player.transform.position;
            Vector3 forward = player.transform.forward;
            Vector3 right = player.transform.right;
            // Flattening before normalising keeps placements level when the player looks up or
            // down, e.g. forward (0, 0.6, 0.8) becomes (0, 0, 0.8) and then (0, 0, 1).
            forward.y = right.y = 0f;
            forward.Normalize();
            right.Normalize();

            // Snapshot of citizen ids, so the finally block removes only citizens that appeared
            // during the run.
            HashSet<string> before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
            List<GameObject> made = new List<GameObject>();
            // Config values saved here are written back in the finally block whatever happens in
            // between.
            bool levelsWas = ColonyConfig.HallLevels.Value;
            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;
            bool beatenWas = ColonyConfig.HallBeatenBossesCount.Value;
            // Counts as false when there is no ZoneSystem, and then the key is never removed
            // later.
            bool keyWas = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_goblinking");
            try
            {
                ColonyConfig.HallLevels.Value = true;
                ColonyConfig.NewcomersWalkIn.Value = false;
                // Kept off until step 9, so an already beaten Yagluth can't count as a shown
                // trophy in the earlier steps.
                ColonyConfig.HallBeatenBossesCount.Value = false;
                DevHelpers.ClearMonsters(p, 60f, true);

                // 1) Place a Town Hall in bare ground and found it.
                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, p + forward * 6f, Quaternion.LookRotation(forward), player.GetPlayerID());
                // A null hall leaves townHall null, and the test stops below with one FAIL.
                if (hall != null)
                {
                    made.Add(hall.gameObject);
                }

                DevHelpers.KeepNothing(hall);
                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float wait = 0f;
                // Polls every 0.5 s for up to 20 s; a hall still unfounded after that is not
                // treated as an abort, and the test goes on.
                while (townHall != null && !townHall.Founded && wait < 20f)
                {
                    yield return new WaitForSeconds(0.5f);
                    wait += 0.5f;
                }

                if (townHall == null)
                {
                    Check("A Town Hall is placed", false);
                    yield break;
                }

                string colony = hall.ColonyId;
                CraftingStation station = hall.GetComponent<CraftingStation>();
                Container chestComponent = hall.GetComponent<Container>();
                Inventory chest = chestComponent.GetInventory();
                // Baseline for step 4, which expects exactly RowsPerLevel more rows after the
                // raise.
                int rowsAtOne = hall.Storage.Rows;
                // Read once and reused as the expected base area for levels 1 and 2 and for the
                // levels-off check.
                float baseRadius = ColonyConfig.ColonyRadius.Value;

                yield return new WaitForSeconds(0.5f);
                // The message carries the seen level, area, station range and room, so a FAIL line
                // shows the actual values.
                Check("A new Town Hall is level 1 with the colony's base area and room for " + ColonyConfig.SettlersAtLevel1.Value
                      + " (level " + hall.Level + ", area " + HallRules.RadiusOf(colony).ToString("0") + " m, station " + station.m_rangeBuild.ToString("0")
                      + " m, room " + townHall.NewcomerRules.HallSettlers + ")",
                    hall.Level == 1 && Mathf.Approximately(HallRules.RadiusOf(colony), baseRadius)
                    && Mathf.Approximately(station.m_rangeBuild, ColonyRules.HutBuildRange(baseRadius))
                    && townHall.NewcomerRules.HallSettlers == ColonyConfig.SettlersAtLevel1.Value);

                // 2) A second hut now overdraws the ring, so it waits for the hall to rise.
                ColonyBuilding overRing = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, hall.transform.position + right * 14f, Quaternion.LookRotation(forward), player.GetPlayerID());
                if (overRing != null)
                {
                    made.Add(overRing.gameObject);
                }

                ConstructionModule site = overRing != null ? overRing.GetComponent<ConstructionModule>() : null;
                wait = 0f;
                // Waits up to 15 s for a construction order, finishes it at once, then waits up to
                // 40 s for the hut to count as built.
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

                // A null site yields None, which fails this check rather than throwing.
                UpgradeLock lockCode = site != null ? site.UpgradeCheck() : UpgradeLock.None;
                Check("A level-1 hut waits for the Town Hall to go to level 2 (" + lockCode + ")",
                    lockCode == UpgradeLock.TownHallTooLow);

                // 3) The Hall tab asks for Eikthyr's trophy; raising waits for it.
                TownHall.Open(hall);
                // The tab is opened before the raise request so that its text reflects the
                // refusal.
                TownHall.ShowTabForTest("hall");
                townHall.RequestRaise();
                yield return new WaitForSeconds(1f);
                // "(closed)" makes the text checks fail when the window isn't open.
                string tab = TownHall.IsOpen ? DevHelpers.Plain(TownHall.TextForTest()) : "(closed)";
                string boss = Localization.instance.Localize("$enemy_eikthyr");
                Check("Without Eikthyr's trophy the hall isn't raised, and the Hall tab says why (level " + hall.Level
                      + "; '" + tab + "')",
                    hall.Level == 1
                    && tab.Contains(string.Format(Localization.instance.Localize("$vc_hall_raise_no_trophy"), boss))
                    && tab.Contains(string.Format(Localization.instance.Localize("$vc_hall_header"), 1, 5)));

                // 4) Eikthyr's trophy and the materials for level 2 in the chest: the raise happens.
                int celebrated = TownHallModule.CelebratedForTest;
                chest.AddItem(ObjectDB.instance.GetItemPrefab("TrophyEikthyr"), 1);
                foreach (KeyValuePair<string, int> cost in HallRules.Cost(2))
                {
                    chest.AddItem(ObjectDB.instance.GetItemPrefab(cost.Key), cost.Value);
                }

                wait = 0f;
                // Polls RaiseCheck for up to 5 s so the chest contents are seen before the raise
                // is requested.
                while (townHall.RaiseCheck() != RaiseLock.None && wait < 5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    wait += 0.5f;
                }

                townHall.RequestRaise();
                wait = 0f;
                while (hall.Level < 2 && wait < 5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    wait += 0.5f;
                }

                // Gives a further 2.5 s before the chest, saga and colony circles are read.
                yield return new WaitForSeconds(2.5f);
                Dictionary<string, int> left = hall.Storage.Contents();
                // Each cost item must be gone from the chest entirely, while the trophy must stay.
                bool costGone = HallRules.Cost(2).All(c => !left.ContainsKey(c.Key));
                // Looks for a "raised" entry only among the first three saga entries.
                SagaEntry raised = townHall.Saga.Page(0, 3).FirstOrDefault(e => e.Kind == "raised");
                // Takes the first circle's radius, or 0 if the colony has none, so a missing
                // circle fails the check.
                float level2Radius = ColonyAreas.CirclesOf(colony).Select(c => c.Radius).DefaultIfEmpty(0f).First();
                Check("With Eikthyr's trophy and the materials in the chest the hall rises to level 2 (level " + hall.Level
                      + ", cost gone " + costGone + ", trophy kept " + left.ContainsKey("TrophyEikthyr")
                      + ", saga '" + raised?.Kind + " " + string.Join(" ", raised?.Args ?? new string[0]) + "')",
                    hall.Level == 2 && costGone && left.ContainsKey("TrophyEikthyr")
                    && raised != null && raised.Kind == "raised");
                // The expected area is base plus one step, e.g. a base of 30 with 10 per level
                // gives 40, and the station range must match HutBuildRange of that sum.
                Check("Level 2 widens the colony and makes room for more (area " + level2Radius.ToString("0")
                      + " m, station " + station.m_rangeBuild.ToString("0")
                      + " m, room " + townHall.NewcomerRules.HallSettlers + ", chest rows " + rowsAtOne + " -> " + hall.Storage.Rows + ")",
                    Mathf.Approximately(level2Radius, baseRadius + ColonyConfig.HallRadiusPerLevel.Value)
                    && Mathf.Approximately(station.m_rangeBuild, ColonyRules.HutBuildRange(baseRadius + ColonyConfig.HallRadiusPerLevel.Value))
                    && townHall.NewcomerRules.HallSettlers == HallRules.PerksAt(2).Settlers
                    && hall.Storage.Rows == rowsAtOne + ColonyConfig.RowsPerLevel.Value);

                // 5) The lifted hut may now go to level 2 as far as the hall goes.
                UpgradeLock liftedCode = site != null ? site.UpgradeCheck() : UpgradeLock.None;
                // NoBuilderHut means the town-hall cap no longer blocks the hut and the next
                // missing requirement shows instead. A null site gives None, so the check
                // fails.
                Check("At hall level 2 the level-1 hut may go to level 2 as far as the hall goes (" + liftedCode + ")",
                    liftedCode == UpgradeLock.NoBuilderHut);

                // 6) The raise is celebrated: one level, one bang.
                Check("The raise is celebrated here once ("
                      + (TownHallModule.CelebratedForTest - celebrated) + ")",
                    TownHallModule.CelebratedForTest - celebrated == 1);
                // A further raise through the test hook; the level must still read 2 afterwards.
                townHall.RaiseForTest(1);
                yield return new WaitForSeconds(1f);
                Check("A second Raise for the level already reached does nothing (level " + hall.Level + ")",
                    hall.Level == 2);
                Check("The raise effect is one of the game's ('fx_GP_Activation')",
                    ZNetScene.instance.GetPrefab("fx_GP_Activation") != null);

                // 7) A trophy shown near the hall but not at it: the hall stays at 2 and says why.
                GameObject elder = DevHelpers.Spawn("itemstandh", hall.transform.position + right * 4f);
                if (elder != null)
                {
                    made.Add(elder);
                }

                ZNetView elderZ = elder != null ? elder.GetComponent<ZNetView>() : null;
                if (elderZ != null && elderZ.IsValid())
                {
                    elderZ.GetZDO().Set(ZDOVars.s_item, "TrophyTheElder".GetStableHashCode());
                }
                // The level-3 materials go in up front, so only the missing Bonemass trophy can
                // block this raise.
                foreach (KeyValuePair<string, int> cost in HallRules.Cost(3))
                {
                    chest.AddItem(ObjectDB.instance.GetItemPrefab(cost.Key), cost.Value);
                }
                yield return new WaitForSeconds(1f); // the elder's trophy must be seen first
                TrophyPlace whereElder = townHall.WhereShown("TrophyTheElder");
                townHall.RequestRaise();
                yield return new WaitForSeconds(1f);
                string bonemass = Localization.instance.Localize("$enemy_bonemass");
                // Reads the tab that has stayed open since step 3.
                string notYet = TownHall.IsOpen ? DevHelpers.Plain(TownHall.TextForTest()) : "(closed)";
                Check("With only the Elder's trophy shown the hall stays at level 2 and asks for Bonemass's (seen "
                      + whereElder + ", level " + hall.Level + "; '" + notYet + "')",
                    whereElder == TrophyPlace.Stand && hall.Level == 2
                    && notYet.Contains(string.Format(Localization.instance.Localize("$vc_hall_raise_no_trophy"), bonemass)));

                // 8) Both trophies shown: the hall rises to 3; the Hall tab lists them and names level 4.
                chest.AddItem(ObjectDB.instance.GetItemPrefab("TrophyBonemass"), 1);
                yield return new WaitForSeconds(1f); // the second trophy must be seen
                townHall.RequestRaise();
                wait = 0f;
                while (hall.Level < 3 && wait < 5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    wait += 0.5f;
                }

                Check("With Bonemass's trophy in the chest as well the hall rises to level 3 (level " + hall.Level + ")",
                    hall.Level == 3);
                yield return new WaitForSeconds(1f);
                // The tab text is read before ShotCommand runs.
                tab = TownHall.IsOpen ? DevHelpers.Plain(TownHall.TextForTest()) : "(closed)";
                new ShotCommand().Run(new[] { "halltab" });
                yield return new WaitForSeconds(0.5f);
                string gdking = Localization.instance.Localize("$enemy_gdking");
                // Besides the level-4 heading, the tab must name both Eikthyr and the boss behind
                // $enemy_gdking.
                Check("The Hall tab lists the trophies shown and what level 4 needs ('" + tab + "')",
                    tab.Contains(string.Format(Localization.instance.Localize("$vc_hall_needs"), 4))
                    && tab.Contains(boss) && tab.Contains(gdking));
                TownHall.Close();

                // 9) Slaying Yagluth counts for the hall as well.
                ColonyConfig.HallBeatenBossesCount.Value = true;
                if (!keyWas)
                {
                    ZoneSystem.instance?.SetGlobalKey("defeated_goblinking");
                }
                wait = 0f;
                // Polls for up to 3 s until the key reads as set.
                while (ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey("defeated_goblinking") && wait < 3f)
                {
                    yield return new WaitForSeconds(0.25f);
                    wait += 0.25f;
                }

                TrophyPlace whereYag = townHall.WhereShown("TrophyGoblinKing");
                ColonyConfig.HallBeatenBossesCount.Value = false;
                // The same query with the setting off must report None.
                TrophyPlace offYag = townHall.WhereShown("TrophyGoblinKing");
                // The key is removed only if this test set it; the finally block repeats this in
                // case the run stops before here.
                if (!keyWas)
                {
                    ZoneSystem.instance?.RemoveGlobalKey("defeated_goblinking");
                }

                Check("Yagluth beaten in this world counts for the hall, and not with BeatenBossesCount off ("
                      + whereYag + ", " + offYag + ")",
                    whereYag == TrophyPlace.Beaten && offYag == TrophyPlace.None);

                // 10) Levels off: the hall is back to the base area, and huts are no longer capped.
                ColonyConfig.HallLevels.Value = false;
                Check("With levels off the colony has its base area again and huts aren't capped (area "
                      + HallRules.RadiusOf(colony).ToString("0") + " m, cap " + HallRules.PerksOf(colony).HutCap + ")",
                    Mathf.Approximately(HallRules.RadiusOf(colony), baseRadius) && HallRules.PerksOf(colony).HutCap == 5);
                ColonyConfig.HallLevels.Value = true;
            }
            finally
            {
                // Materialised with ToList before any citizen is removed.
                foreach (Citizen c in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
                {
                    Remove(c.gameObject);
                }

                // The null filter skips objects that are already destroyed.
                foreach (GameObject go in made.Where(g => g != null))
                {
                    Remove(go);
                }

                EnvMan.instance.m_debugTimeOfDay = false;
                ColonyConfig.HallLevels.Value = levelsWas;
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                ColonyConfig.HallBeatenBossesCount.Value = beatenWas;
                if (!keyWas && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_goblinking"))
                {
                    ZoneSystem.instance.RemoveGlobalKey("defeated_goblinking");
                }
                // Uses the current local player rather than the argument, and changes god mode
                // only if it differs from the saved value.
                Player pl = Player.m_localPlayer;
                if (pl != null && pl.InGodMode() != godWas)
                {
                    pl.SetGodMode(godWas);
                }

                // The summary goes to the log and, when there is a local player, to the centre of
                // the screen.
                Log.Event("vc_halltest: done — " + s_pass + " passed, " + s_fail + " failed");
                pl?.Message(MessageHud.MessageType.Center, "vc_halltest: " + s_pass + " passed, " + s_fail + " failed");
            }
        }

        /// <summary>
        /// Takes network ownership first when another peer owns the object, then destroys it
        /// through ZNetScene.
        /// </summary>
        private static void Remove(GameObject go)
        {
            ZNetView nview = go.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && !nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Counts the outcome and logs a PASS or FAIL line with the description.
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
