/*
 * Runs a series of in-game checks against a live colony, each as a coroutine that waits in real
 * seconds and ends in one or more calls to Check. Check adds to the shared s_pass and s_fail
 * counters and writes each verdict to the log. The checks take no arguments; they read and change
 * shared fields such as colony, townHall, hut, builderHut, origin and player. Every wait has a
 * time limit, so a step that never finishes ends in FAIL instead of hanging. HallLost removes the
 * Town Hall and stores the newly placed one in townHall, so any code that runs after it sees the
 * new hall.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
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
    // Checks of the live colony features; every verdict goes to the log as PASS or FAIL.
    internal sealed partial class SelfTest
    {
        /// <summary>
        /// Returns the entries that Page(0, 3) yields from the Town Hall's saga, each turned into
        /// text by SagaText.Line and joined with " / ". It returns "no Town Hall" when the hall is
        /// null or has no TownHallModule.
        /// </summary>
        private static string SagaLines(ColonyBuilding hall)
        {
            var town = hall != null ? hall.GetComponent<TownHallModule>() : null;
            return town == null ? "no Town Hall"
                : string.Join(" / ", town.Saga.Page(0, 3).Select(entry => SagaText.Line(entry)));
        }

        /// <summary>
        /// Counts the verdict before logging it. A PASS goes to Log.Event and a FAIL goes to
        /// Log.Warn, so failures show up as warnings.
        /// </summary>
        private static void Check(string step, bool ok)
        {
            if (ok) { s_pass++; } else { s_fail++; }
            if (ok) { Log.Event($"vc_selftest: PASS {step}"); } else { Log.Warn($"vc_selftest: FAIL {step}"); }
        }

        /// <summary>
        /// Projects the point into viewport space, where a visible point has x and y between 0 and
        /// 1 and a positive z. A point behind the camera has z of 0 or less, so it counts as off
        /// the screen. With no main camera the method returns false, which treats the point as on
        /// screen.
        /// </summary>
        private static bool OffTheScreen(Vector3 point)
        {
            var camera = Utils.GetMainCamera();
            if (camera == null) { return false; }
            var view = camera.WorldToViewportPoint(point);
            return view.z <= 0f || view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f;
        }

        // Waits for the residence to reach every bed, then moves the doors if some stay out of reach.
        private IEnumerator BedsMapped(ResidenceModule residence)
        {
            // Polls once a second until every bed is reachable, the residence is gone or
            // WalkingMapSeconds have passed. If WalkingMapSeconds were 30, there would be at most
            // 30 polls.
            for (var waited = 0f;
                residence != null && UnreachableBeds(residence).Count > 0 && waited < WalkingMapSeconds;
                waited += 1f)
            {
                yield return new WaitForSeconds(1f);
            }
            // Always runs after the wait. DoorsMoved returns at once when no bed is unreachable
            // and does nothing when the residence is null.
            yield return DoorsMoved(residence, longhouseSite, "vc_selftest");
        }

        // While beds are unreachable, the site's doors are opened, shut and left still, then the
        // residence is asked again; at most a fixed number of rounds.
        internal static IEnumerator DoorsMoved(
            ResidenceModule residence, ConstructionModule site, string who)
        {
            // Rounds caps the loop. SettlerSeen is how long the doors stay open, and PlansSeen is
            // how long they stay shut, polled once a second. The worst case is 8 rounds of 2 + 6
            // seconds, which is 64 seconds.
            const int Rounds = 8;
            const float SettlerSeen = 2f;
            const float PlansSeen = 6f;
            var round = 1;
            while (residence != null && site != null && round <= Rounds)
            {
                var unseen = UnreachableBeds(residence);
                // Re-reads the unreachable beds each round, so the loop stops as soon as an
                // earlier round has worked.
                if (unseen.Count == 0) { yield break; }
                // Null doors are dropped so that no open or close call is made on a door that no
                // longer exists.
                var doors = DoorClearance.DoorsOf(site).Where(door => door != null).ToList();
                Log.Event(
                    $"{who}: beds short with the paths learnt ({string.Join(", ", unseen)}); the Longhouse's " +
                    $"{doors.Count} door(s) opened, shut and left still before looking again, round {round} of {Rounds}");
                // Opens only doors that are shut, and the next loop shuts only doors that are
                // open, so no door is toggled the wrong way.
                foreach (var door in doors) { if (!DoorUser.IsOpen(door)) { DoorUser.OpenForTest(door); } }
                yield return new WaitForSeconds(SettlerSeen);
                foreach (var door in doors) { if (DoorUser.IsOpen(door)) { DoorUser.CloseForTest(door); } }
                for (var still = 0f; still < PlansSeen; still += 1f)
                {
                    yield return new WaitForSeconds(1f);
                    // Leaves during the still period as soon as all beds are reachable, instead of
                    // finishing the full six seconds.
                    if (UnreachableBeds(residence).Count == 0) { yield break; }
                }
                round++;
            }
        }

        // A settler eats the plainest food from the Town Hall's chest, goes hungry without food,
        // and eats food that comes in later the same day.
        private IEnumerator Eating()
        {
            // Takes the first settler of the test colony that this client owns, so his record
            // changes are made here.
            var eater = Citizen.All.FirstOrDefault(c =>
                c != null && c.Record.ColonyId == colony && c.IsOwner);
            larder = townHall != null ? townHall.GetComponent<Container>() : null;
            if (eater == null || larder == null || townHall.GetComponent<ColonyBuilding>().Storage == null)
            {
                Check("A settler and the Town Hall's chest for the meal checks", false);
                yield break;
            }
            EnvMan.instance.m_debugTime = 0.5f;
            // Every meal check below compares LastMealDay with this day number.
            var today = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());

            var larderItems = larder.GetInventory();
            // Three raspberries and two cooked meat are added. The check that follows expects a
            // raspberry to be eaten and both cooked meat to remain.
            larderItems.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 3);
            larderItems.AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 2);

            const float MealBudget = 150f;
            const float GradesBudget = 100f;
            eater.ForgetMealsForTest();
            eater.MissMealForTest();
            // The wait ends when LastMealDay reaches today, which means he has eaten, or after
            // MealBudget seconds polled every half second, which is up to 300 polls.
            var waited = 0f;
            while (eater != null && eater.Record.LastMealDay != today && waited < MealBudget)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            // Counts are read through the Town Hall's storage, not the raw inventory. A food that
            // is missing from the contents counts as 0.
            var chest = townHall.GetComponent<ColonyBuilding>().Storage.Contents();
            var leftRaspberry = chest.TryGetValue("Raspberry", out var raspberry) ? raspberry : 0;
            var leftMeat = chest.TryGetValue("CookedMeat", out var meat) ? meat : 0;
            // Passes only if he ate today, is not hungry, his last meal was a raspberry and both
            // cooked meat are still there.
            Check($"At his meal {eater.CitizenName} eats the plainest food in the colony's chests " +
                  $"({eater.LastMeal}; {leftRaspberry} of 3 raspberries and {leftMeat} of 2 cooked meat " +
                  $"left in the Town Hall)",
                eater.Record.LastMealDay == today && !eater.Record.Hungry &&
                eater.LastMeal == "Raspberry" && leftMeat == 2);

            // GetItem returns one stack at a time, so each food is removed stack by stack until
            // none is left in the chest. This leaves him nothing to eat at the next meal.
            foreach (var food in new[] { "Raspberry", "CookedMeat" })
            {
                var item = larderItems.GetItem(food, -1, true);
                while (item != null) { larderItems.RemoveItem(item); item = larderItems.GetItem(food, -1, true); }
            }
            // The fed work speed is taken before the missed meal and serves as the baseline for
            // the hungry speed.
            var fedSpeed = eater.WorkSpeed;
            eater.MissMealForTest();
            waited = 0f;
            // With no food, LastMealDay may never reach today, so this wait normally runs out
            // after GradesBudget seconds (200 half-second polls).
            while (eater != null && eater.Record.LastMealDay != today && waited < GradesBudget)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            // Looks for the localized "$vc_hungry" text in the settler's hover text.
            var hover = eater.GetComponent<Character>().GetHoverText().Contains(Localization.instance.Localize("$vc_hungry"));
            // The expected speed is max(0.1, fedSpeed × HungryWorkSpeed), allowing 0.01 either
            // way. For example, a fed speed of 1.0 with a factor of 0.5 gives 0.5, and a factor of
            // 0.05 is floored to 0.1.
            Check($"With nothing to eat {eater.CitizenName} is hungry: he works slower and his hover says so " +
                  $"(work speed {eater.WorkSpeed:0.00}, hover {hover})",
                eater.Record.Hungry && eater.WorkSpeed < fedSpeed &&
                Mathf.Abs(eater.WorkSpeed - Mathf.Max(0.1f, fedSpeed * ColonyConfig.HungryWorkSpeed.Value)) < 0.01f &&
                hover);

            // Food that comes in after his missed meal is eaten that day.
            larderItems.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 10);
            var hungryWait = 0f;
            // Waits up to 70 s, polled every half second, for him to stop being hungry after the
            // ten raspberries arrive.
            while (eater != null && eater.Record.Hungry && hungryWait < 70f)
            {
                yield return new WaitForSeconds(0.5f);
                hungryWait += 0.5f;
            }
            // The null-conditional reads let the message still be built if the settler is gone.
            // The pass condition itself checks for null.
            Check($"Food put in after a hungry settler's meal is eaten the same day " +
                  $"({eater?.CitizenName}: hungry {eater?.Record.Hungry}, after {hungryWait:0} s, " +
                  $"last meal day {eater?.Record.LastMealDay} of {today})",
                eater != null && !eater.Record.Hungry && eater.Record.LastMealDay == today);

            // Removes any raspberries still in the chest, one stack per pass.
            while (larderItems.GetItem("Raspberry", -1, true) is { } raspberryStack)
            {
                larderItems.RemoveItem(raspberryStack);
            }
            // Records a meal on the current day so that later checks start from a settler whose
            // last meal day is today.
            eater.MarkMeal(EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()), false, null);
        }

        private IEnumerator Deaths()
        {
            // A new settler of the colony who has no job.
            var settler = Citizen.All.FirstOrDefault(c =>
                c != null && !idsBefore.Contains(c.Id) &&
                c.Record.ColonyId == colony && !c.Record.IsEmployed);
            if (settler == null)
            {
                Check("A jobless test settler for the death checks", false);
            }
            else
            {
                // DeathChecks runs as its own coroutine on the plugin, and this method waits for
                // it to finish.
                yield return Plugin.Instance.StartCoroutine(DeathChecks(settler, townHall, origin));
            }

            worker.RequestSetAutoHire(true);
            yield return new WaitForSeconds(1f);

            var hutWear = hut != null ? hut.GetComponent<WearNTear>() : null;
            var hutPiece = hut != null ? hut.GetComponent<Piece>() : null;
            if (hutWear == null || hutPiece == null)
            {
                Check("The test hut has health to test", false);
            }
            else
            {
                var hutBefore = hutWear.GetHealthPercentage();
                var hutAt = hut.transform.position;
                var boarPrefab = ZNetScene.instance.GetPrefab("Boar");
                // The boar spawns 20 m to the right of origin, lifted to the ground height there.
                var spawnAt = origin + Vector3.right * 20f;
                spawnAt.y = ZoneSystem.instance.GetGroundHeight(spawnAt);
                var boar = boarPrefab != null
                    ? Object.Instantiate(boarPrefab, spawnAt, Quaternion.identity).GetComponent<Character>()
                    : null;
                var boarHit = new HitData { m_point = hutAt };
                boarHit.m_damage.m_blunt = 20f;
                // If the Boar prefab is missing, the hit has no attacker and hadBoar stays false,
                // which fails the check.
                if (boar != null) { boarHit.SetAttacker(boar); }
                hutWear.Damage(boarHit);
                yield return new WaitForSeconds(1f);
                var afterBoar = hutWear.GetHealthPercentage();
                var hadBoar = boar != null;
                if (hadBoar) { Remove(boar.gameObject); }
                // The ZNetView check confirms the hut still exists after the boar's hit before
                // anything else is done to it.
                var standing = hut != null && hutWear != null && hutWear.GetComponent<ZNetView>().IsValid();
                var playerHit = new HitData { m_point = hutAt };
                playerHit.m_damage.m_blunt = 5f;
                playerHit.SetAttacker(player);
                if (standing) { hutWear.Damage(playerHit); }
                yield return new WaitForSeconds(1f);
                // If the hut is not standing, the player hit is skipped and afterPlayer is 0.
                var afterPlayer = standing ? hutWear.GetHealthPercentage() : 0f;
                // Passes when the hut is not a random target, is immune to ash, kept its health
                // after the boar's hit, and lost health to the player. For example, 100%, then
                // 100%, then 98%.
                Check($"A hut's chest is no monster's target, takes no ash, and only players damage it " +
                      $"(standing {standing}; a target: {hutPiece.m_randomTarget}; " +
                      $"ash-proof: {hutWear.m_ashDamageImmune}; " +
                      $"health {hutBefore:P0}, after a Boar {afterBoar:P0}, after a player {afterPlayer:P0})",
                    standing && !hutPiece.m_randomTarget && hutWear.m_ashDamageImmune &&
                    hadBoar && Mathf.Approximately(afterBoar, hutBefore) && afterPlayer < afterBoar);
            }

            Log.Event("vc_selftest: removing the test hut");
            if (hut != null) { ZNetScene.instance.Destroy(hut.gameObject); }
            // Waits a fixed 36 s after the hut is destroyed, then polls up to 20 s more for
            // rehired to lose his job. The extra time is shown in the message.
            yield return new WaitForSeconds(36f);
            var lateBy = 0f;
            while (rehired != null && rehired.Record.IsEmployed && lateBy < 20f)
            {
                yield return new WaitForSeconds(0.5f);
                lateBy += 0.5f;
            }
            Check($"Destroying the hut made its worker jobless ({lateBy:0.0} s past the {36f:0} s wait)",
                rehired != null && !rehired.Record.IsEmployed);
            Check("Town Hall still standing", townHall != null && townHall.GetComponent<ColonyBuilding>().IsValid);
        }

        private IEnumerator HallLost()
        {
            var hallWear = townHall != null ? townHall.GetComponent<WearNTear>() : null;
            if (hallWear == null)
            {
                Check("The Town Hall has health to test", false);
            }
            else
            {
                var hallBefore = hallWear.GetHealthPercentage();
                // The Greydwarf spawns 20 m to the right of origin, at ground height.
                var bruteSpawnAt = origin + Vector3.right * 20f;
                bruteSpawnAt.y = ZoneSystem.instance.GetGroundHeight(bruteSpawnAt);
                var brutePrefab = ZNetScene.instance.GetPrefab("Greydwarf");
                var brute = brutePrefab != null
                    ? Object.Instantiate(brutePrefab, bruteSpawnAt, Quaternion.identity).GetComponent<Character>()
                    : null;
                // A 200 blunt hit with the monster as attacker and a 200 fire hit with no attacker
                // must both leave the hall's health unchanged.
                var bruteHit = new HitData { m_point = townHall.transform.position };
                bruteHit.m_damage.m_blunt = 200f;
                if (brute != null) { bruteHit.SetAttacker(brute); }
                hallWear.Damage(bruteHit);
                var fireHit = new HitData { m_point = townHall.transform.position };
                fireHit.m_damage.m_fire = 200f;
                hallWear.Damage(fireHit);
                yield return new WaitForSeconds(1f);
                var afterMonster = hallWear.GetHealthPercentage();
                if (brute != null) { Remove(brute.gameObject); }
                // The player's 5 blunt hit must lower the health, which shows that the hall can
                // take damage at all.
                var playerHit = new HitData { m_point = townHall.transform.position };
                playerHit.m_damage.m_blunt = 5f;
                playerHit.SetAttacker(player);
                hallWear.Damage(playerHit);
                yield return new WaitForSeconds(1f);
                var afterPlayer = hallWear.GetHealthPercentage();
                Check($"Only players damage the Town Hall (health {hallBefore:P0}, after a monster and a fire " +
                      $"{afterMonster:P0}, after a player {afterPlayer:P0})",
                    Mathf.Approximately(afterMonster, hallBefore) && afterPlayer < afterMonster);
            }

            // The Town Hall goes: one day's grace for this check; the configured value comes back at the end.
            var graceDays = ColonyConfig.TownHallGraceDays.Value;
            ColonyConfig.TownHallGraceDays.Value = 1;
            // The keeper is the first employed settler of the colony. His record should show the
            // hall as lost while he keeps his job.
            var keeper = Citizen.All.FirstOrDefault(c =>
                c != null && c.Record.ColonyId == colony && c.Record.IsEmployed);
            // The count before the hall goes is compared with the count after the new hall takes
            // over.
            var membersBefore = Citizen.All.Count(c => c != null && c.Record.ColonyId == colony);
            // The new hall goes where the old one stood, or 8 m forward of origin if there was no
            // hall.
            var hallAt = townHall != null ? townHall.transform.position : origin + forward * 8f;
            if (townHall != null) { Remove(townHall.gameObject); }
            // Waits 38 s, then polls once a second for up to 34 s more until ColonyGrace.IsLost is
            // true for the keeper's HallLostAt.
            yield return new WaitForSeconds(38f);
            var late = 0f;
            while (keeper != null && !ColonyGrace.IsLost(keeper.Record.HallLostAt) && late < 34f)
            {
                yield return new WaitForSeconds(1f);
                late += 1f;
            }
            // Lateness is logged as information only; the verdict comes from the check below.
            if (late > 0f && keeper != null)
            {
                Log.Info($"vc_selftest: note: {keeper.CitizenName} noticed the Town Hall gone {late:0} s late " +
                         $"(gone seen {keeper.GetComponent<CitizenAI>()?.ColonyGoneForTest})");
            }
            // The Builder's Hut must keep the colony id and show one grace day left, matching the
            // value set above.
            var stillColony = builderHut != null && builderHut.ColonyId == colony && builderHut.GraceDaysLeft == 1;
            var keeperKnows = keeper != null && keeper.Record.ColonyId == colony && keeper.Record.IsEmployed &&
                              ColonyGrace.IsLost(keeper.Record.HallLostAt);
            // These two counts appear only in the message and do not affect the verdict.
            var knowing = Citizen.All.Count(c =>
                c != null && c.Record.ColonyId == colony && ColonyGrace.IsLost(c.Record.HallLostAt));
            var members = Citizen.All.Count(c => c != null && c.Record.ColonyId == colony);
            var keeperState = keeper == null
                ? "no settler"
                : $"{keeper.CitizenName}: in the colony {keeper.Record.ColonyId == colony}, employed {keeper.Record.IsEmployed}, " +
                  $"knows the hall is gone {ColonyGrace.IsLost(keeper.Record.HallLostAt)}, owned here {keeper.IsOwner}, '{keeper.Status}', " +
                  $"gone seen {keeper.GetComponent<CitizenAI>()?.ColonyGoneForTest}";
            Check($"With the Town Hall gone the colony lives on for its grace days " +
                  $"(Builder's Hut: colony kept {builderHut != null && builderHut.ColonyId == colony}, " +
                  $"days left {(builderHut != null ? builderHut.GraceDaysLeft : -1)}; {keeperState}; {knowing} of {members} settlers know the hall is gone)",
                stillColony && keeperKnows);

            // With the Town Hall gone, the settler still walks in through his hut's door.
            DevHelpers.ClearLogs(origin, 40f);
            var keeperAi = keeper != null ? keeper.GetComponent<CitizenAI>() : null;
            var keeperDoor = builderHut != null
                ? DevHelpers.DoorOf(builderHut.GetComponent<ConstructionModule>())
                : null;
            if (keeperAi == null || keeperDoor == null)
            {
                Check("A settler and a hut door for the door check while the Town Hall is gone", false);
            }
            else
            {
                // The flat vector from the hut's centre to its door points outward. For a hut at
                // (0,0,0) and a door at (3,1,0), outward is (3,0,0) and outFront is (8,1,0).
                var outward = keeperDoor.transform.position - builderHut.transform.position;
                outward.y = 0f;
                var outFront = keeperDoor.transform.position + outward.normalized * 5f;
                // The door is shut first, so the settler can only get through by opening it.
                DoorUser.CloseForTest(keeperDoor);
                yield return new WaitForSeconds(1f);
                keeperAi.TestWalk(outFront, 65f); // out in front of the door
                var waited6 = 0f;
                // Waits up to 60 s for the walk out front to finish.
                while (!keeperAi.TestWalkDone && waited6 < 60f) { yield return new WaitForSeconds(0.5f); waited6 += 0.5f; }
                yield return new WaitForSeconds(2f);
                var passesBefore = keeperAi.DoorPasses;
                // The target lies DoorwayHalfWidth inside the door, on the side opposite outFront,
                // so reaching it means crossing the doorway.
                keeperAi.TestWalk(keeperDoor.transform.position - outward.normalized * DoorwayHalfWidth, 65f);
                waited6 = 0f;
                while (!keeperAi.TestWalkDone && waited6 < 60f) { yield return new WaitForSeconds(0.5f); waited6 += 0.5f; }
                // Passes only if the walk finished and DoorPasses went up during it.
                var inThrough = keeperAi.TestWalkDone && keeperAi.DoorPasses > passesBefore;
                // Sends him back out front; this walk is not waited for.
                keeperAi.TestWalk(outFront, 0f); // back to where he was
                Check($"While the Town Hall is gone a settler still goes through his hut's door (in through it: {inThrough})",
                    inThrough);
            }

            // Town Hall built among the huts: the colony takes it over.
            var newHall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, hallAt, Quaternion.identity, player.GetPlayerID());
            DevHelpers.KeepNothing(newHall);
            yield return new WaitForSeconds(9f);
            var membersAfter = Citizen.All.Count(c => c != null && c.Record.ColonyId == colony);
            // Passes when the new hall carries the old colony id and reports TookOver, the settler
            // count is unchanged and the Builder's Hut has 0 grace days left.
            Check($"A new Town Hall among the huts takes the colony over (its colony is the old one: " +
                  $"{newHall != null && newHall.ColonyId == colony}, " +
                  $"settlers {membersBefore} -> {membersAfter}, the hut's days left {(builderHut != null ? builderHut.GraceDaysLeft : -1)})",
                newHall != null && newHall.ColonyId == colony && newHall.TookOver &&
                membersAfter == membersBefore && builderHut != null && builderHut.GraceDaysLeft == 0);
            // Stores the new hall in townHall for any later use; the old reference is kept if
            // placement failed.
            if (newHall != null) { townHall = newHall.GetComponent<TownHallModule>(); }
            ColonyConfig.TownHallGraceDays.Value = graceDays;
        }
    }
}
