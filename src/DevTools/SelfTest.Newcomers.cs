/*
 * Runs the newcomer-economy part of the self-test as one Unity coroutine that moves a live colony
 * through its stages and records each outcome with Check. First it grows the Longhouse until the
 * Town Hall counts two free beds. It then shows that nobody arrives without food or while the
 * colony is unhappy. Next it delivers food and follows the newcomer as he is housed, recalled,
 * lost and brought back, and as his hunger words appear and go. Last, it confirms that a second
 * delivery on the same day brings nobody, and it takes the leftover raspberries out of the larder
 * after each delivery it makes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Gui;

namespace VikingColonies.DevTools
{
    internal sealed partial class SelfTest
    {
        /// <summary>
        /// The newcomer economy: a new settler arrives while food and a free
        /// bed wait, at most one a day, the Town Hall says what it is waiting for,
        /// and a colony that is not content gets nobody.
        /// </summary>
        private IEnumerator NewcomersCome()
        {
            // The checks below need the hall's module, the larder, the Longhouse and its site, so
            // without any of them the run ends at once.
            Buildings.TownHallModule hallModule = hall != null ? hall.GetComponent<Buildings.TownHallModule>() : null;
            if (hallModule == null || larder == null || longhouse == null || longhouseSite == null)
            {
                // The failure is recorded under a named check so the report shows why the rest of
                // the newcomer checks never ran.
                Check("The Town Hall and the Longhouse for the newcomer checks", false);
                yield break;
            }

            // Sets EnvMan's debug time before the long waits below.
            EnvMan.instance.m_debugTime = 0.5f;

            // Up to three times: the Builder's Hut goes a level ahead when the Longhouse
            // would catch it up, then the Longhouse grows for more beds, until two
            // stand free.
            for (int attempt = 0; hallModule.Needs().FreeBeds < 2 && attempt < 3; attempt++)
            {
                // The hut upgrade is awaited by polling every half second, giving up after 45 s
                // (90 polls). The loop goes on to the Longhouse either way.
                if (longhouse.Level >= builderHut.Level)
                {
                    int hutLevel = builderHut.Level;
                    builderSite.RequestUpgradeNow();
                    float waitedHut = 0f;
                    while (builderHut.Level == hutLevel && waitedHut < 45f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        waitedHut += 0.5f;
                    }
                }

                // The level and bed count are taken before the upgrade request so the wait can
                // tell when both have grown.
                int longhouseLevel = longhouse.Level;
                int bedsBefore = residence != null ? residence.Beds().Count : 0;
                longhouseSite.RequestUpgradeNow();
                float waitedUpgrade = 0f;
                // The wait ends only when the level has changed, a residence exists and it has
                // more beds than before, or after 45 s. If the level rises but the beds are not
                // yet built, the loop keeps waiting.
                while ((longhouse.Level == longhouseLevel || residence == null || residence.Beds().Count <= bedsBefore) && waitedUpgrade < 45f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waitedUpgrade += 0.5f;
                }

                // Gives Needs up to 5 s to count the new beds before the outer loop tests FreeBeds
                // < 2 again.
                float waitedFree = 0f;
                while (hallModule.Needs().FreeBeds < 2 && waitedFree < 5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waitedFree += 0.5f;
                }
            }

            // The beds of the colony's houses only count once their ZDOs are mapped.
            yield return BedsMapped(residence);
            // Runs after BedsMapped so the reachability check sees the mapped beds.
            CheckBedsReachable(residence);

            // No food and free beds: nobody comes, and the Town Hall says what it is
            // waiting for.
            Core.ColonyNeeds held = hallModule.Needs();
            // The count is taken before a 12 s wait, and the check passes only if it is unchanged
            // afterwards.
            int kept = Colonists();
            yield return new WaitForSeconds(12f);
            // WaitsFor is asked with fresh Needs after the wait, while the free-bed figure in the
            // check comes from the snapshot held before it.
            Core.NewcomerWait waiting = Newcomers.WaitsFor(hallModule.Needs(), hallModule.NewcomerRules);
            string window = TownHallWindow.Summary(hallModule);
            // Builds the exact line the window should show by filling the localized template with
            // the configured food amount, so a change to NewcomerFood changes the expected text
            // too.
            string waitsForFood = string.Format(Localization.instance.Localize("$vc_newcomer_needs_food"), ColonyConfig.NewcomerFood.Value);
            Check("With free beds but no food in the Town Hall nobody comes, and the Town Hall says so (" +
                  $"{held.FreeBeds} free beds of {held.Beds}, " +
                  $"{kept} -> {Colonists()} settlers, waits for {waiting}; window: '{window.Replace('\n', ' ')}')",
                held.FreeBeds >= 2 && Colonists() == kept && waiting == Core.NewcomerWait.Food && window.Contains(waitsForFood));

            // What the Town Hall keeps back for newcomers is in its summary. With none
            // set aside, it doesn't show at all.
            string keepTemplate = Localization.instance.Localize("$vc_food_kept_newcomers");
            // Keeps only the text after the "{0}" placeholder (3 characters long). For a template
            // like "Kept {0} for newcomers", keeping would be " for newcomers", and that fragment
            // must be absent from the summary taken with nothing set aside.
            string keeping = keepTemplate.Substring(keepTemplate.IndexOf("{0}", StringComparison.Ordinal) + 3);
            // The keep list lives in the hall's ZDO under "vc_keep", so the current value is saved
            // first and written back right after the summary is read.
            ZDO hallZdo = hallModule.GetComponent<ZNetView>()?.GetZDO();
            string savedKeep = hallZdo != null ? hallZdo.GetString("vc_keep", "") : "";
            string setAside = "";
            // Only the ZDO owner writes the value. On any other client setAside stays empty, and
            // the check below fails.
            if (hallZdo != null && hallModule.GetComponent<ZNetView>().IsOwner())
            {
                // The summary is read between the two writes, so it shows the temporary keep list
                // and the colony's own setting is restored before anything else runs.
                hallZdo.Set("vc_keep", Core.StockList.Decode("", true).Encode());
                setAside = TownHallWindow.Summary(hallModule);
                hallZdo.Set("vc_keep", savedKeep);
            }
            // The expected text is the template filled with 10, and setAside must contain it.
            string keepingFive = string.Format(keepTemplate, 10);
            Check("The Town Hall's summary says how much food it keeps for newcomers, and nothing when it keeps none " +
                  $"(keeping {10}: '{setAside.Replace('\n', ' ')}'; keeping none: '{window.Replace('\n', ' ')}')",
                setAside.Contains(keepingFive) && !window.Contains(keeping));

            // The same configured amount is used for every delivery that follows, so each one just
            // covers what a newcomer needs.
            int food = ColonyConfig.NewcomerFood.Value;

            // Mood counts for what newcomers come: an unhappy colony gets nobody.
            if (ColonyConfig.Mood.Value)
            {
                // The settler list is copied once so the same citizens can be reset to mood 50
                // after the check, even if the colony changes meanwhile.
                List<Citizens.Citizen> settlers = Citizens.Citizen.All
                    .Where(c => c != null && c.Record.ColonyId == colony).ToList();
                foreach (Citizens.Citizen citizen in settlers)
                {
                    // Each settler is forced to mood 25 with two listed reasons, and the loop
                    // below waits up to WalkingMapSeconds for the colony's mood to read Unhappy.
                    citizen.SetMoodForTest(25, "$vc_mood_nohome:-15,$vc_mood_hungry:-20");
                }
                float waitedMood = 0f;
                while (hallModule.Needs().Mood != Core.MoodLevel.Unhappy && waitedMood < WalkingMapSeconds)
                {
                    yield return new WaitForSeconds(0.5f);
                    waitedMood += 0.5f;
                }

                // Food goes in only once the colony is unhappy, so after the 12 s wait mood is the
                // only thing that can be holding the newcomer back.
                larder.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), food);
                int keptMood = Colonists();
                yield return new WaitForSeconds(12f);
                Core.ColonyNeeds heldMood = hallModule.Needs();
                Core.NewcomerWait waitingMood = Newcomers.WaitsFor(heldMood, hallModule.NewcomerRules);
                string windowMood = TownHallWindow.Summary(hallModule);
                Check($"An unhappy colony gets no newcomer, and the Town Hall says why ({keptMood} -> {Colonists()} settlers, colony {heldMood.Mood}, " +
                      $"waits for {waitingMood}; window: '{windowMood.Replace('\n', ' ')}')",
                    Colonists() == keptMood && heldMood.Mood == Core.MoodLevel.Unhappy &&
                    waitingMood == Core.NewcomerWait.Mood && windowMood.Contains(Localization.instance.Localize("$vc_newcomer_unhappy")));

                // They get back to the settlers once the colony is content again, so the
                // rest of the economy check stands on its own.
                foreach (Citizens.Citizen citizen in settlers.Where(c => c != null)) citizen.SetMoodForTest(50, "");
                float waitedContent = 0f;
                while (hallModule.Needs().Mood == Core.MoodLevel.Unhappy && waitedContent < WalkingMapSeconds)
                {
                    yield return new WaitForSeconds(0.5f);
                    waitedContent += 0.5f;
                }

                // Take the leftovers back out.
                Inventory leftover = larder.GetInventory();
                // GetItem is asked again after every removal and the loop stops when it returns
                // null, so every raspberry stack leaves the larder.
                for (ItemDrop.ItemData item = leftover.GetItem("Raspberry", -1, true); item != null; item = leftover.GetItem("Raspberry", -1, true))
                    leftover.RemoveItem(item);
            }

            // A newcomer is whoever wasn't among the settlers before the food came.
            HashSet<string> alreadyHere = new HashSet<string>(Citizens.Citizen.All.Where(c => c != null).Select(c => c.Id));
            larder.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), food);
            // The day he arrives, for the one-a-day check at the end.
            int dayArrival = EnvMan.instance.GetDay();
            Citizens.Citizen newcomer = null;
            float waited = 0f;
            // Polls every half second for up to 15 s (30 polls). If nobody appears, newcomer stays
            // null and the later steps that need him are skipped or fail.
            while (newcomer == null && waited < 15f)
            {
                yield return new WaitForSeconds(0.5f);
                newcomer = Citizens.Citizen.All.FirstOrDefault(c => c != null && !alreadyHere.Contains(c.Id));
                waited += 0.5f;
            }

            // An absent raspberry entry reads as 0. The check wants 0, since the newcomer is
            // expected to eat the whole delivery.
            int still = hall.Storage.Contents().TryGetValue("Raspberry", out int left) ? left : 0;
            Check($"With a free bed and {food} food in the Town Hall a newcomer comes and eats it " +
                  $"({(newcomer != null ? newcomer.CitizenName : "nobody")}, " +
                  $"{still} raspberries left, message '{Citizens.NewcomerMessages.LastShown}')",
                newcomer != null && still == 0 && Citizens.NewcomerMessages.LastShown.Contains(newcomer.Record.Name));

            // A newcomer writes into the Longhouse; his arrival joins the saga.
            float waitedBed = 0f;
            // Bed assignment is awaited separately from arrival, for up to 15 s, because HasHome
            // can come later than the settler himself.
            while (newcomer != null && !newcomer.Record.HasHome && waitedBed < 15f)
            {
                yield return new WaitForSeconds(0.5f);
                waitedBed += 0.5f;
            }
            // A home is the Longhouse's id followed by "#" and a bed part, so the prefix test ties
            // the bed to that building.
            Check("The newcomer gets a bed in the Longhouse (" +
                  $"{(newcomer != null ? newcomer.Record.Home : "-")})",
                newcomer != null && newcomer.Record.Home.StartsWith(longhouse.Id + "#"));
            Check($"The saga tells of the newcomer's arrival ({SagaLines(hallModule.GetComponent<Buildings.ColonyBuilding>())})",
                newcomer != null && SagaHas(hallModule.GetComponent<Buildings.ColonyBuilding>(), "came", newcomer.Record.Name));

            // Calling a settler back to the Town Hall: he walks 25 m off first.
            CitizenAI call = newcomer != null ? newcomer.GetComponent<CitizenAI>() : null;
            // Without the newcomer's CitizenAI, the recall, bring-back and words checks are all
            // skipped and a single failed check is recorded.
            if (call == null) Check("A settler to call back", false);
            else
            {
                Vector3 doorway = hallModule.transform.position;
                // The target lies 25 m along +x from the hall, with y put on the ground height so
                // the walk target is on the terrain.
                Vector3 away = doorway + Vector3.right * 25f;
                away.y = ZoneSystem.instance.GetGroundHeight(away);
                call.TestWalk(away, 25f);
                float waitedOut = 0f;
                // The walk runs until he is 15 m out on the XZ plane or 25 s have passed. The
                // later checks need at least 10 m.
                while (Utils.DistanceXZ(newcomer.transform.position, doorway) < 15f && waitedOut < 25f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waitedOut += 0.5f;
                }
                float distanceOut = Utils.DistanceXZ(newcomer.transform.position, doorway);
                // TestWalk is called again with 0 once he is out, before the recall requests are
                // made.
                call.TestWalk(away, 0f);

                ColonyBuilding building = hallModule.GetComponent<ColonyBuilding>();
                // First asked for by a player who may not manage the colony.
                newcomer.RecallAsForTest(987654321L);
                yield return new WaitForSeconds(1f);
                float distanceStill = Utils.DistanceXZ(newcomer.transform.position, doorway);
                Check($"A player who may not manage the colony can't call a settler back (still {distanceStill:0} m away, saga: {SagaLines(building)})",
                    distanceStill >= 10f && !SagaHas(building, "recalled", newcomer.CitizenName));
                // Only one second passes before the distance is read, and the check expects him
                // within 6.5 m of the hall and a "recalled" saga line.
                newcomer.RequestRecall();
                yield return new WaitForSeconds(1f);

                float distanceHome = Utils.DistanceXZ(newcomer.transform.position, doorway);
                ColonyBuilding enquiry = hallModule.GetComponent<ColonyBuilding>();
                Check($"Recall brings {newcomer.CitizenName} back to the Town Hall " +
                      $"({distanceOut:0} m -> {distanceHome:0.0} m away; saga: {SagaLines(enquiry)})",
                    distanceOut >= 10f && distanceHome <= 6.5f && SagaHas(enquiry, "recalled", newcomer.CitizenName));

                // Bring back: a settler whose body was lost shows as missing, and once
                // his day is over the player can have him again - as himself.
                string lostId = newcomer.Id;
                // Name and job are kept before the body goes, so the settler who is brought back
                // can be compared with who he was.
                string lostName = newcomer.CitizenName;
                string lostJob = newcomer.Record.Job;
                float waitedGone = 0f;
                // Bring back needs the settler's keepsake in the hall, so the test waits up to 10
                // s for it to be stored.
                while (hallModule.Keepsakes.Get(lostId) == null && waitedGone < 10f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waitedGone += 0.5f;
                }
                // While he still lives, asking for him back makes no second one.
                hallModule.RequestBringBack(lostId);
                yield return new WaitForSeconds(0.5f);
                // offered is true only if exactly one citizen with this id exists after a
                // bring-back request made while he lives.
                bool offered = Citizens.Citizen.All.Count(y => y != null && y.Id == lostId) == 1;
                // The body is removed here, and the roster is then polled for up to 15 s until it
                // marks him missing. A missing roster entry reads as not missing.
                Remove(newcomer.gameObject);

                float waitedMissing = 0f;
                while (!(hallModule.Roster.Get(lostId)?.IsMissing ?? false) && waitedMissing < 15f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waitedMissing += 0.5f;
                }
                bool missing = hallModule.Roster.Get(lostId)?.IsMissing ?? false;
                // Same day: nothing happens.
                hallModule.RequestBringBack(lostId);
                yield return new WaitForSeconds(1f);
                // The request made on the same day he went missing must not make him again, so no
                // citizen with his id may exist a second later.
                bool notOnTheSameDay = !Citizens.Citizen.All.Any(y => y != null && y.Id == lostId);
                // Next day: he is made again, as himself.
                hallModule.BackdateMissingForTest(lostId, 1);
                hallModule.RequestBringBack(lostId);

                Citizens.Citizen brought = null;
                float waitedBack = 0f;
                while (brought == null && waitedBack < 5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    brought = Citizens.Citizen.All.FirstOrDefault(y => y != null && y.Id == lostId);
                    waitedBack += 0.5f;
                }
                // Passing needs every stage: one copy while alive, missing, refused on the same
                // day, then back with the same name and job, Life 1, within 6 m of the hall and a
                // "returned" saga line.
                Check($"A settler whose body was lost shows as missing and, after a day, Bring back makes him again as himself " +
                      $"(kept: {hallModule.Keepsakes.Get(lostId) != null}, " +
                      $"missing: {missing}, not on the same day: {notOnTheSameDay}, back: {(brought != null ? brought.CitizenName + " the " + brought.Record.Job + ", life " + brought.Record.Life : "no")}, " +
                      $"never two of him: {offered}; saga: {SagaLines(enquiry)})",
                    offered && missing && notOnTheSameDay && brought != null &&
                    brought.CitizenName == lostName && brought.Record.Job == lostJob && brought.Record.Life == 1 &&
                    Utils.DistanceXZ(brought.transform.position, doorway) <= 6f &&
                    SagaHas(enquiry, "returned", lostName));

                // The brought-back settler replaces the old reference, since the old game object
                // was removed.
                if (brought != null) newcomer = brought;

                // Words above a hungry settler's head: shown while he is near you and
                // hungry, gone once he is fed.
                call = newcomer != null ? newcomer.GetComponent<CitizenAI>() : null;
                // Words show only near the player, so beyond 14 m the words checks are recorded as
                // skipped with a pass.
                if (newcomer != null && Vector3.Distance(newcomer.transform.position, player.transform.position) <= 14f)
                {
                    int dayHungry = EnvMan.instance.GetDay();
                    // He stays put for the look around.
                    call?.TestWalk(newcomer.transform.position, 40f);
                    // The meal flag set true here is what the check treats as hungry. It is set
                    // false later for fed.
                    newcomer.MarkMeal(dayHungry, true);
                    newcomer.Touch();
                    SettlerWords.RefreshForTest();
                    float waitedWords = 0f;
                    // Touch and RefreshForTest are repeated on every poll, for up to 32 s, so the
                    // words can be picked up as soon as they apply.
                    while (SettlerWords.ShownForTest(newcomer) != "$vc_words_hungry" && waitedWords < 32f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        newcomer.Touch();
                        SettlerWords.RefreshForTest();
                        waitedWords += 0.5f;
                    }
                    int hungryShown = SettlerWords.ShownCount;
                    string hungryWords = SettlerWords.ShownForTest(newcomer);
                    // Also records whether the game's own Chat holds NPC texts at that moment,
                    // which the hunger check requires.
                    bool inNpcTexts = Chat.instance != null && Chat.instance.CurrentNpcTexts() > 0;

                    // Words show only for a settler on the screen: turning your back
                    // on him must make the words go. The camera turns round the player
                    // until he is off the screen.
                    Vector3 toHim = newcomer.transform.position - player.GetEyePoint();
                    // The direction is kept flat so the turns below only swing the view round the
                    // vertical axis.
                    toHim.y = 0f;
                    bool gone = false;
                    int turned = 0;
                    // Turns alternate sides and grow wider, and each is held for 4 × 0.2 s. The
                    // loop stops at the first one that puts a point 2 m above the settler off the
                    // screen.
                    int[] turns = { 90, -90, 120, -120, 150, -150 };
                    for (int i = 0; i < turns.Length; i++)
                    {
                        int angle = turns[i];
                        Vector3 lean = Quaternion.AngleAxis(angle, Vector3.up) * toHim.normalized;
                        for (int k = 0; k < 4; k++)
                        {
                            player.SetLookDir(lean);
                            yield return new WaitForSeconds(0.2f);
                        }
                        // turned holds the last angle tried, so if no turn worked it reads -150
                        // and gone stays false.
                        turned = angle;
                        if (OffTheScreen(newcomer.transform.position + Vector3.up * 2f)) { gone = true; break; }
                    }
                    SettlerWords.RefreshForTest();
                    string wordsWithYourBackOn = SettlerWords.ShownForTest(newcomer);
                    float distanceTurned = Utils.DistanceXZ(newcomer.transform.position, player.transform.position);
                    Check($"Words show only for a settler on the screen: with your back to him his words go " +
                          $"('{hungryWords}' -> '{wordsWithYourBackOn}', turned {turned} deg, {distanceTurned:0.0} m away" +
                          $"{(gone ? ")" : "; never off the camera's screen at any turn, so nothing was asked)")}",
                        gone && hungryWords == "$vc_words_hungry" && string.IsNullOrEmpty(wordsWithYourBackOn));

                    // Touch and a 0.3 s wait come before the fed state is set.
                    newcomer.Touch();
                    yield return new WaitForSeconds(0.3f);

                    newcomer.Touch();
                    // Marks the meal as eaten for the same day, then refreshes at once so the
                    // words are read without waiting.
                    newcomer.MarkMeal(dayHungry, false);
                    SettlerWords.RefreshForTest();
                    string fedWords = SettlerWords.ShownForTest(newcomer);
                    // Clears the hunger tip that this staged hunger may have queued, and calls
                    // TestWalk with 0 afterwards.
                    HuginTips.Unqueue("vc_tip_hunger");
                    call?.TestWalk(newcomer.transform.position, 0f);
                    Check($"A hungry settler near you says so above his head, and the words go once he's fed (shown: {hungryShown}, in the game's NPC texts: {inNpcTexts}, " +
                          $"his words '{hungryWords}' -> '{fedWords}')",
                        hungryShown >= 1 && inNpcTexts && hungryWords == "$vc_words_hungry" && fedWords != "$vc_words_hungry");
                }
                else Check($"Words above heads skipped: the newcomer stands {(newcomer != null ? Vector3.Distance(newcomer.transform.position, player.transform.position) : -1f):0} m from you", true);
            }

            // One newcomer a day: with food and a free bed again, nobody more comes
            // before the next day.
            larder.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), food);
            // Food and a free bed are ready again, so only the one-a-day rule can keep the count
            // unchanged after 12 s.
            int settlersBefore = Colonists();
            yield return new WaitForSeconds(12f);
            Core.NewcomerWait next = Newcomers.WaitsFor(hallModule.Needs(), hallModule.NewcomerRules);
            // If the day rolled over during the wait, a new arrival is allowed and the check
            // passes on that alone.
            bool newDay = EnvMan.instance.GetDay() != dayArrival;
            Check($"One newcomer a day ({settlersBefore} -> {Colonists()} settlers with food and a free bed, waits for {next}" +
                  (newDay ? "; a new day began meanwhile" : "") + ")",
                newDay || Colonists() == settlersBefore && next == Core.NewcomerWait.Tomorrow);

            // Take the leftovers back out.
            Inventory inventory = larder.GetInventory();
            // Same cleanup as after the mood check: raspberry stacks are removed until GetItem
            // finds none.
            for (ItemDrop.ItemData item = inventory.GetItem("Raspberry", -1, true); item != null; item = inventory.GetItem("Raspberry", -1, true))
                inventory.RemoveItem(item);
        }
    }
}
