/*
 * Runs two coroutine tests in the live game, each building a camp and a Mead Hall near the player
 * and polling the world every half second or second until a condition holds or a time limit
 * passes. Run follows one cook through cooking, the held and burned piece, fuel, breakfast, the
 * evening fire and free time. Crowd lines up nine settlers at the hall's chest three times. Both
 * record results through Check into the shared pass and fail counters. Their finally blocks
 * restore settings and remove what was built, including after an early yield break.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using ColonyAI = VikingColonies.AI.CitizenAI;

namespace VikingColonies.DevTools;

/// In-game test of the Mead Hall's cooking. Raw meat from the camp's chest is
/// cooked at the hall's station and goes into the hall's chest. A piece that
/// finishes while the cook is away waits there. The cook feeds the hearth.
/// Breakfast comes from the hall's chest or the camp's, the hall's hearth is
/// kept off the evening's, and the cook gets free time. `Crowd` checks that a
/// whole colony at breakfast keeps apart at the chest and clear of a fire.
internal static class CookTest
{
    /// <summary>
    /// Reflection handle to the station's non-public GetSlot, looked up once. Slots returns an
    /// empty list if it is not found, so the slot-based checks fail rather than throw.
    /// </summary>
    private static readonly System.Reflection.MethodInfo s_getSlot =
        AccessTools.Method(typeof(CookingStation), "GetSlot");

    /// <summary>
    /// Shared by Run and Crowd. Each run zeroes them at its start and reports them in its finally
    /// block, so the totals mean something only when one run goes at a time.
    /// </summary>
    private static int s_pass, s_fail;

    public static IEnumerator Run(Player player)
    {
        // Zeroed before anything can fail, so the early exits below still report only this run's
        // checks.
        s_pass = s_fail = 0;
        Log.Event("vc_cooktest: starting");
        if (!player.InGodMode()) player.SetGodMode(true);
        Vector3 base0 = player.transform.position;
        // Flattening and normalizing keeps every placement level even when the player looks up or
        // down.
        Vector3 fwd = player.transform.forward; fwd.y = 0f; fwd.Normalize();
        // Unity is left-handed, so up crossed with forward points to the player's right. The Mead
        // Hall is put 14 m that way from the camp.
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        Quaternion face = Quaternion.LookRotation(fwd);
        var made = new List<GameObject>();
        // Saved before the try so the finally block can always put the setting back, even after an
        // early exit.
        bool tendWas = ColonyConfig.TendFires.Value;
        try
        {
            // Day for this.
            if (EnvMan.IsNight() || EnvMan.instance.GetDayFraction() > 0.45f)
            {
                // Breakfast and free time are morning routines. At night, or past 0.45 of the day,
                // the clock moves on to a fresh morning first.
                yield return SkipToMorning();
            }

            // A camp for the hall's colony.
            DevHelpers.ClearMonsters(base0, 60f, true);
            // The town hall goes 8 m in front of the player. Every placed or spawned object goes
            // into made so the finally block can remove it.
            var camp = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, base0 + fwd * 8f, face, player.GetPlayerID(), 0f, false, null);
            if (camp) made.Add(camp.gameObject);
            DevHelpers.KeepNothing(camp);
            var hall = camp ? camp.GetComponent<TownHallModule>() : null;
            // Polls every 0.5 s for up to 20 s. The step added to t matches each wait, so t counts
            // the seconds waited.
            for (float t = 0; t < 20f && hall && !hall.Founded; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            if (!camp || !hall || !hall.Founded)
            {
                // Check 0 appears only on failure. A yield break inside the try still runs the
                // finally cleanup.
                Check(0, $"A Chieftain's Camp is founded (camp {camp != null})", false);
                yield break;
            }
            // Kept so later steps can tell this colony's buildings and settlers from any others
            // nearby.
            string colony = camp.ColonyId;

            // A Mead Hall of one's own.
            var meadAt = OnGround(camp.transform.position + right * 14f);
            var mead = DevHelpers.Place("vc_hut_meadhall", meadAt, face, player.GetPlayerID(), 0f, false, null);
            if (mead) made.Add(mead.gameObject);
            // First waits until the hall has joined the camp's colony, then until it has a build
            // order, and finishes the order at once instead of waiting for builders.
            for (float t = 0; t < 15f && mead && mead.ColonyId != colony; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            var meadSite = mead ? mead.GetComponent<ConstructionModule>() : null;
            for (float t = 0; t < 15f && meadSite && meadSite.Order == null && !meadSite.IsBuilt; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            if (meadSite != null && meadSite.Order != null)
                meadSite.FinishNow();
            // Allows up to 40 s after the order is finished for the site to report itself built.
            for (float t = 0; t < 40f && meadSite && !meadSite.IsBuilt; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            var built = mead ? mead.GetComponent<MeadHallModule>() : null;
            // A built hall was given its own stations and fires; this hall's are
            // the test's, so what the game built on it goes, and one fire and one
            // station stand in their place.
            if (built != null)
            {
                int took = 0;
                // Gathers every cooking station and fireplace in the scene whose position the
                // built hall holds. ToList takes a copy before the loop starts destroying them.
                foreach (var other in Object.FindObjectsOfType<CookingStation>().Cast<Component>()
                             .Concat(Object.FindObjectsOfType<Fireplace>())
                             .Where(c => c && built.Holds(c.transform.position)).ToList())
                {
                    var zo = other.GetComponent<ZNetView>();
                    if (zo != null && zo.IsValid())
                    {
                        // Ownership is claimed first so the object is destroyed by its owner.
                        // Objects with no valid network view are left alone and not counted.
                        zo.ClaimOwnership();
                        ZNetScene.instance.Destroy(other.gameObject);
                        took++;
                    }
                }
                Log.Event($"vc_cooktest: the Mead Hall built (its own {took} stations and fires taken away)");
            }
            DevHelpers.KeepNothing(mead);

            // The fire and the station share one point 3 m forward of the hall, so the station
            // sits over the fire. Spawn records both in made.
            var hearthPos = OnGround(meadAt + fwd * 3f);
            var fireGo = Spawn("fire_pit", hearthPos, face, made);
            var gearGo = Spawn("piece_cookingstation", hearthPos, face, made);
            var fire = fireGo ? fireGo.GetComponent<Fireplace>() : null;
            var station = gearGo ? gearGo.GetComponent<CookingStation>() : null;
            // A full fire lets the station cook from the first moment.
            SetFuel(fire, fire ? fire.m_maxFuel : 0f);
            var module = mead ? mead.GetComponent<MeadHallModule>() : null;
            // Called after the spawns so the hall sees the fire and station just placed.
            if (module != null) module.Rescan();

            // Any missing piece ends the run with check 0 failed. This includes a hall that never
            // joined the colony.
            if (mead == null || module == null || station == null || fire == null || mead.ColonyId != colony)
            {
                Check(0, $"A Mead Hall stands in the colony with a cooking station over a fire "
                         + $"(hall {mead != null}, module {module != null}, station {station != null}, fire {fire != null})",
                    false);
                yield break;
            }

            // Emptied, and the cook hired.
            foreach (var b in ColonyBuilding.All)
                if (b && b.IsValid && b.ColonyId == colony)
                    foreach (var store in b.Stores) store.GetComponent<Container>().GetInventory().RemoveAll();
            var camp_inv = camp.Storage.GetComponent<Container>().GetInventory();
            camp_inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
            camp_inv.AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 6);

            var workerMod = mead.GetComponent<WorkerModule>();
            workerMod.RequestHire();
            Citizen cook = null;
            for (float t = 0; t < 20f && cook == null; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                // A worker counts as hired only once FindWorker reports it Loaded.
                if (workerMod.FindWorker(out var w, out _) == WorkerModule.WorkerState.Loaded) cook = w;
            }
            if (cook == null)
            {
                Check(0, "The Mead Hall hires a cook", false);
                yield break;
            }
            Log.Event($"vc_cooktest: {cook.CitizenName} is the cook; {hall.Roster.Entries.Count} settlers");

            int cooked = 0, raw = 6;
            // Polls once a second for up to 240 s. It stops early only when all 6 pieces are
            // cooked in the hall's chest and none is left raw in the camp's.
            for (float t = 0; t < 240f && (cooked < 6 || raw != 0); t += 1f)
            {
                yield return new WaitForSeconds(1f);
                cooked = In(mead, "CookedMeat");
                raw = In(camp, "RawMeat");
            }
            Check(1, $"6 raw meat in the camp's chest become cooked meat in the Mead Hall's chest "
                     + $"(cooked {cooked}, raw left in the camp {raw}, on the station {string.Join(",", Slots(station))}, "
                     + $"the cook '{Localization.instance.Localize(cook.Status)}')",
                cooked == 6 && raw == 0);

            // A minute passes before the checks on leftovers, so anything dropped on the way has
            // time to show.
            yield return new WaitForSeconds(60f);

            // Nothing cooked left lying about the hall.
            var hot = MeadHallModule.Cooked;
            // Cooked items and coal lying on the ground within 10 m of the hall are collected by
            // prefab name. Built pieces are skipped.
            var lying = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d && !d.IsPiece() && Vector3.Distance(d.transform.position, meadAt) <= 10f
                            && (hot.Contains(Utils.GetPrefabName(d.gameObject)) || Utils.GetPrefabName(d.gameObject) == "Coal"))
                .Select(d => Utils.GetPrefabName(d.gameObject)).ToList();
            Check(2, "Nothing cooked lies within 10 m of the hall a minute after (lying: " + string.Join(",", lying) + ")",
                lying.Count == 0);

            int onStation = Slots(station).Count(s => s.Length > 0);
            // Every place a piece can be: the hall's chest, the camp's chest, filled station slots
            // and the cook's hands, raw and cooked. Example: 4 in the chest, 1 on the station and
            // 1 in hand add up to 6 and pass.
            int counted = In(mead, "CookedMeat") + In(camp, "RawMeat") + onStation
                          + cook.Carry.Count("RawMeat") + cook.Carry.Count("CookedMeat");
            Check(3, $"The station and the hall's chest agree: 6 in, {counted} counted (chest {In(mead, "CookedMeat")}, station {onStation}, "
                     + $"in hand {cook.Carry.Total})",
                counted == 6);

            // A piece put on while the cook is held away.
            var colonist = cook.GetComponent<ColonyAI>();
            // The cook is held for 400 s, which outlasts the wait below unless cooking takes
            // longer than 140 s.
            colonist?.PauseForTest(400f);
            // Places raw meat straight on the station over the network call, without the cook.
            gearGo.GetComponent<ZNetView>().InvokeRPC("RPC_AddItem", "RawMeat", false);
            // The cook time comes from the station's own conversion for RawMeat. First throws if
            // the station has none.
            float cookTime = station.m_conversion.First(c => c.m_from.gameObject.name == "RawMeat").m_cookTime;
            // Twice the cook time plus two minutes. Example: a 25 s cook time gives 170 s. The
            // piece is done well before then, and in the plain game it would burn in that time.
            yield return new WaitForSeconds(cookTime * 2f + 120f);

            var waited = Slots(station);
            Check(4, $"A piece done while the cook is away waits done for 2 minutes, no coal (cook time {cookTime:0} s, on the station "
                     + $"{string.Join(",", waited)}, coal in the chest {In(mead, "Coal")})",
                waited.Contains("CookedMeat") && !waited.Contains("Coal") && In(mead, "Coal") == 0);

            // Auto-hire is switched off before firing, so no new cook takes the place and tends
            // the piece.
            workerMod.RequestSetAutoHire(false);
            workerMod.RequestFire();
            var before = waited;
            // Waits up to 20 s for the unattended piece to turn to Coal.
            for (float t = 0; t < 20f && !before.Contains("Coal"); t += 1f)
            {
                yield return new WaitForSeconds(1f);
                before = Slots(station);
            }
            Check(4, $"With the cook fired, the game burns it as usual (on the station {string.Join(",", before)})",
                before.Contains("Coal"));

            // Free of fuel again, so the next check watches the cook feed it.
            ClearStation(station);
            colonist?.PauseForTest(0f);
            // The setting is saved again just before it is changed. Fires are left untended for
            // check 5, so any fuel that arrives must come from the cook.
            tendWas = ColonyConfig.TendFires.Value;
            ColonyConfig.TendFires.Value = false;
            workerMod.RequestHire();
            // The out parameter overwrites cook each poll. If no worker loads within 20 s, cook
            // may be null, which the status line below allows for.
            for (float t = 0; t < 20f && workerMod.FindWorker(out cook, out _) != WorkerModule.WorkerState.Loaded; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            foreach (var id in ColonyBuilding.All)
                if (id && id.IsValid && id.ColonyId == colony)
                    foreach (var store in id.Stores) store.GetComponent<Container>().GetInventory().RemoveAll();
            // Empties the hearth after the stores are cleared, so the camp holds 4 raw meat and no
            // wood at all.
            SetFuel(fire, 0f);
            camp_inv.AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 4);
            string status = "";
            // A fixed 45 s wait, keeping the last status seen. The check wants an empty station
            // and the exact localized hearth-out status.
            for (float t = 0; t < 45f; t += 1f)
            {
                yield return new WaitForSeconds(1f);
                status = cook != null ? Localization.instance.Localize(cook.Status) : "";
            }
            var noFuel = Slots(station);
            Check(5,
                $"The hearth out and no wood: nothing goes on the station, and the cook says so (station {string.Join(",", noFuel)}, the cook '{status}')",
                noFuel.All(s => s.Length == 0) && status == Localization.instance.Localize("$vc_status_cook_hearth_out"));

            camp_inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
            float fuel = 0f;
            List<string> now = noFuel;
            // With 30 wood back in the camp's chest, polls for up to 90 s until the fire has fuel
            // and something is on the station. Fuel is read from the networked fire record.
            for (float t = 0; t < 90f && !(fuel > 0f && now.Any(s => s.Length > 0)); t += 1f)
            {
                yield return new WaitForSeconds(1f);
                fuel = fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                now = Slots(station);
            }
            Check(5,
                $"With wood in the camp's chest the cook feeds the hearth and the meat goes on (fuel {fuel:0.0}, station {string.Join(",", now)})",
                fuel > 0f && now.Any(s => s.Length > 0));

            // Restored as soon as check 5 is done. The finally block restores it again in case of
            // an early exit.
            ColonyConfig.TendFires.Value = tendWas;
            if (cook == null)
            {
                Check(5, "The Mead Hall hires a cook again", false);
                yield break;
            }

            // Breakfast
            cook.GetComponent<ColonyAI>()?.PauseForTest(600f);
            ClearStation(station);
            var mead_inv = mead.Storage.GetComponent<Container>().GetInventory();
            mead_inv.RemoveAll();
            // Both chests hold 10 cooked meat. Check 6 then depends on which chest the eater
            // chooses, not on which has food.
            mead_inv.AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 10);
            camp_inv.AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 10);

            // The eater is the first living settler of this colony other than the cook.
            var eater = Citizen.All.FirstOrDefault(c => c && c != cook && c.Record.ColonyId == colony
                                                        && c.Body != null && !c.Body.IsDead());
            if (eater == null)
            {
                Check(6, "A settler other than the cook for breakfast", false);
                yield break;
            }
            // The eater is moved 2 m behind the camp, next to the camp's chest. A choice of the
            // hall's chest is then not simply the nearer one.
            eater.transform.position = OnGround(camp.transform.position - fwd * 2f);
            yield return Breakfast(eater);
            string chestHall = eater.GetComponent<ColonyAI>().BreakfastForTest.LastChestForTest;
            string whyMood = eater.Record.WhyMood ?? "";
            // Waits up to 75 s more for the hot-meal reason to show up in the eater's mood text.
            for (float t = 0; t < 75f && !whyMood.Contains("$vc_mood_hotmeal"); t += 1f)
            {
                yield return new WaitForSeconds(1f);
                whyMood = eater.Record.WhyMood ?? "";
            }
            Check(6,
                $"{eater.CitizenName} eats breakfast from the Mead Hall's chest, and their mood has a hot meal "
                + $"(chest {chestHall} — the hall's {mead.Id}, ate {eater.LastMeal}, mood '{whyMood}')",
                chestHall == mead.Id && eater.LastMeal == "CookedMeat" && whyMood.Contains("$vc_mood_hotmeal"));

            // The hall's own store empty — breakfast from the camp's.
            mead_inv.RemoveAll();
            // Empties both chests and leaves only raspberries in the camp. The camp's chest is the
            // sole source, and the eaten item shows where the meal came from.
            camp_inv.RemoveAll();
            camp_inv.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 10);
            yield return Breakfast(eater);
            string chestCamp = eater.GetComponent<ColonyAI>().BreakfastForTest.LastChestForTest;
            Check(7,
                $"With nothing in the hall's chest, breakfast comes from the camp's chest as before "
                + $"(chest {chestCamp} — the camp's {camp.Id}, ate {eater.LastMeal})",
                chestCamp == camp.Id && eater.LastMeal == "Raspberry");

            // The hall's hearth is the cook's, not the colony's evening fire.
            SetFuel(fire, fire.m_maxFuel);
            // The hearth is refuelled and given two seconds, so it counts as burning when the
            // colony's fires are listed again.
            yield return new WaitForSeconds(2f);
            // Clears the cached places so Fires lists the fire as it is now.
            VikingColonies.Colony.ColonyPlaces.Forget();
            var hearths = VikingColonies.Colony.ColonyPlaces.Fires(colony)
                .Where(f => f.Valid).ToList();
            var mine = hearths.FirstOrDefault(f => f.Fire == fire);
            // EveningFire returns an index into hearths, or a negative number when the evening is
            // spent at the camp. The check reads it both ways.
            int evening = AI.FreeTimeRoutine.EveningFire(colony, hearths, ((UnityEngine.Component)camp).transform.position);
            Check(8, $"The hall's hearth is the cook's fire and not the evening's (found {mine != null}, cook's {mine != null && mine.Cooks}, "
                     + $"burning {mine != null && mine.Burning}, the evening at {(evening >= 0 ? hearths[evening].Id : "the camp")}, of {hearths.Count} fires)",
                mine != null && mine.Cooks && (evening < 0 || hearths[evening].Fire != fire));

            // Free time for the cook once the meals are done.
            if (EnvMan.IsNight() || EnvMan.instance.GetDayFraction() > 0.45f)
            {
                yield return CookTest.SkipToMorning();
            }
            ClearStation(station);
            mead_inv.RemoveAll();
            mead_inv.AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 20);
            // Marks the cook as fed for today. With meals done and the station cleared, nothing
            // should keep the cook at work.
            cook.MarkMeal(EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()), false, null);
            var heart = cook.GetComponent<ColonyAI>();
            // Releases the pause set for breakfast.
            heart?.PauseForTest(0f);
            bool free = false;
            for (float t = 0; t < 60f && !free; t += 1f)
            {
                yield return new WaitForSeconds(1f);
                free = heart != null && heart.FreeTimeState.Active;
            }
            Check(9, $"With the meals done and nothing on the fire the cook has free time (the cook '{Localization.instance.Localize(cook.Status)}')", free);

            // ...and raw meat again, and the cook leaves free time and has the
            // food on.
            mead_inv.RemoveAll();
            // Raw meat arrives in the camp's chest while the hall's chest is empty. Something must
            // go on the station within 90 s, and the cook must have left free time.
            camp_inv.AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 4);
            List<string> againOn = Slots(station);
            for (float t = 0; t < 90f && againOn.All(s => s.Length == 0); t += 1f)
            {
                yield return new WaitForSeconds(1f);
                againOn = Slots(station);
            }
            Check(9,
                $"Raw food again: the cook leaves free time and it goes on the fire (station {string.Join(",", againOn)}, free time {heart != null && heart.FreeTimeState.Active})",
                againOn.Any(s => s.Length > 0) && heart != null && !heart.FreeTimeState.Active);
        }
        finally
        {
            // Runs on success, failure and early exit. It restores the setting, clears monsters,
            // removes each object still alive, wipes colonies within 60 m and reports the totals.
            ColonyConfig.TendFires.Value = tendWas;
            DevHelpers.ClearMonsters(base0, 60f, true);
            foreach (var g in made.Where(g => g)) Remove(g);
            Log.Event("vc_cooktest: removed what it made: " + DevHelpers.WipeColonies(base0, 60f));
            Log.Event($"vc_cooktest: done — {s_pass} passed, {s_fail} failed");
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                $"vc_cooktest: {s_pass} passed, {s_fail} failed");
        }
    }

    /// A colony of nine at breakfast in front of the Mead Hall's chest: first
    /// all at once with no places, then with a place each, then with a fire
    /// pit beside the chest.
    public static IEnumerator Crowd(Player player)
    {
        // Shares the pass and fail counters with Run. They are reset here for this run alone.
        s_pass = s_fail = 0;
        Log.Event("vc_cooktest: starting (crowd)");
        if (!player.InGodMode()) player.SetGodMode(true);
        Vector3 base0 = player.transform.position;
        Vector3 fwd = player.transform.forward; fwd.y = 0f; fwd.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        Quaternion face = Quaternion.LookRotation(fwd);
        var made = new List<GameObject>();
        int citizensWas = ColonyConfig.StartingCitizens.Value;
        var held = new List<SeatPlace>();
        try
        {
            if (EnvMan.IsNight() || EnvMan.instance.GetDayFraction() > 0.45f)
            {
                yield return SkipToMorning();
            }

            DevHelpers.ClearMonsters(base0, 60f, true);
            // Nine starting settlers are set without saving, only until the camp is founded. The
            // setting is restored right after and again in finally.
            DevHelpers.SetUnsaved(ColonyConfig.StartingCitizens, 9);
            var camp = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, base0 + fwd * 8f, face, player.GetPlayerID(), 0f, false, null);
            if (camp) made.Add(camp.gameObject);
            DevHelpers.KeepNothing(camp);
            var hall = camp ? camp.GetComponent<TownHallModule>() : null;
            for (float t = 0; t < 20f && hall && !hall.Founded; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            DevHelpers.SetUnsaved(ColonyConfig.StartingCitizens, citizensWas);
            if (!camp || !hall || !hall.Founded)
            {
                Check(0, $"A Chieftain's Camp is founded (camp {camp != null})", false);
                yield break;
            }
            string colony = camp.ColonyId;

            var meadAt = OnGround(camp.transform.position + right * 14f);
            var mead = DevHelpers.Place("vc_hut_meadhall", meadAt, face, player.GetPlayerID(), 0f, false, null);
            if (mead) made.Add(mead.gameObject);
            for (float t = 0; t < 15f && mead && mead.ColonyId != colony; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            var meadSite = mead ? mead.GetComponent<ConstructionModule>() : null;
            for (float t = 0; t < 15f && meadSite && meadSite.Order == null && !meadSite.IsBuilt; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            if (meadSite != null && meadSite.Order != null)
                meadSite.FinishNow();
            for (float t = 0; t < 40f && meadSite && !meadSite.IsBuilt; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            DevHelpers.KeepNothing(mead);

            var settlers = new List<Citizen>();
            // Only settlers this client owns and simulates are counted, since the test moves and
            // reads them. Waits up to 40 s for nine.
            for (float t = 0; t < 40f && settlers.Count < 9; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                settlers = Citizen.All.Where(c => c && c.Record.ColonyId == colony && c.IsOwner
                                                  && c.Body != null && !c.Body.IsDead()).ToList();
            }
            // Then waits up to 90 s for all of them to finish arriving.
            for (float t = 0; t < 90f && settlers.Any(c => c.Record.Arriving); t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            if (mead == null || meadSite == null || !meadSite.IsBuilt || mead.Storage == null || settlers.Count < 9)
            {
                Check(0, $"A Mead Hall built in a colony of nine (hall {mead != null}, built {meadSite != null && meadSite.IsBuilt}, {settlers.Count} settlers)",
                    false);
                yield break;
            }

            // Empties every store in the colony and puts 30 cooked meat in the hall's chest. That
            // is more than nine breakfasts per round, so the hall's chest is the only source.
            foreach (var b in ColonyBuilding.All)
                if (b && b.IsValid && b.ColonyId == colony)
                    foreach (var store in b.Stores) store.GetComponent<Container>().GetInventory().RemoveAll();
            mead.Storage.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 30);

            // The seats near the chest held, so everyone eats standing.
            var chestAt = mead.transform.position;
            // Clears the cached places before listing seats, so a seat just built is included.
            ColonyPlaces.Forget();
            // Seats within 10 m of the hall's position. They are claimed under the test's holder
            // name in CrowdAt and released in finally.
            held = ColonyPlaces.Seats(colony).Where(s => s.Valid && Vector3.Distance(s.Point, chestAt) <= 10f).ToList();
            Log.Event($"vc_cooktest: the Mead Hall's chest at ({chestAt.x:0.0}, {chestAt.z:0.0}); {held.Count} seats near it held, so all eat standing");

            // Both flags are static and affect every settler. The finally block always clears
            // them.
            BreakfastRoutine.AllAtOnceForTest = true;
            BreakfastRoutine.PlacesOffForTest = true;
            var crowded = new Crowding();
            yield return CrowdAt(settlers, mead, held, "vc_cooktest crowd", crowded);
            // A control round. With everyone sent at once and no places, the measure is expected
            // to find at least one close pair, which shows it can detect crowding.
            Check(1, "As before 1.6.1, everyone due at once crowds the chest (so the check sees it): " + crowded.Say(),
                crowded.Pairs > 0);

            BreakfastRoutine.PlacesOffForTest = false;
            var placed = new Crowding();
            yield return CrowdAt(settlers, mead, held, "vc_cooktest crowd", placed);
            // Passes only with no close pair in any look, and with every settler having eaten and
            // eaten from the hall's chest.
            Check(2, "With a place each, nobody eats within 0.6 m of another at the chest: " + placed.Say(),
                placed.Pairs == 0 && placed.Ate == settlers.Count && placed.FromHall == settlers.Count);

            // A fire pit beside the chest, on the side of the hall's footprint.
            Vector3 away = (meadSite.SiteFootprint != null ? CoreVectors.U(meadSite.SiteFootprint.Centre) : chestAt + fwd) - chestAt;
            away.y = 0f;
            // If the footprint centre is within 0.1 m of the chest, the direction is too short to
            // normalize reliably, so forward is used.
            if (away.sqrMagnitude < 0.01f) away = fwd;
            // Put 1.3 m from the chest in that direction.
            var pit = DevHelpers.Spawn("fire_pit", chestAt + away.normalized * 1.3f);
            if (pit) made.Add(pit);
            float reach = pit && pit.GetComponent<Piece>() ? ColonyPlaces.Reach(pit.GetComponent<Piece>()) : 0f;
            ColonyPlaces.Forget();
            var byFire = new Crowding();
            if (pit && reach > 0f)
                yield return CrowdAt(settlers, mead, held, "vc_cooktest crowd", byFire, pit.transform.position, reach + 0.8f);
            Check(3, $"With a fire pit by the chest (reaching {reach:0.0} m), nobody eats within its reach and gap, and all eat: {byFire.Say()}",
                pit && reach > 0f && byFire.InFire == 0 && byFire.FireLooks > 0 && byFire.Ate == settlers.Count);
        }
        finally
        {
            BreakfastRoutine.PlacesOffForTest = false;
            BreakfastRoutine.AllAtOnceForTest = false;
            DevHelpers.SetUnsaved(ColonyConfig.StartingCitizens, citizensWas);
            // Releases each held seat under the same holder name used to claim it.
            foreach (var p in held) FreeTimeClaims.Release(p.Id, "vc_cooktest crowd");
            DevHelpers.ClearMonsters(base0, 60f, true);
            foreach (var g in made.Where(g => g)) Remove(g);
            Log.Event("vc_cooktest: removed what it made: " + DevHelpers.WipeColonies(base0, 60f));
            Log.Event($"vc_cooktest: done — {s_pass} passed, {s_fail} failed");
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                $"vc_cooktest: {s_pass} passed, {s_fail} failed");
        }
    }

    private static IEnumerator Breakfast(Citizen eater)
    {
        // The meals are cleared, one second passes, then the meal is marked missed. That makes the
        // eater due for breakfast again.
        eater.ForgetMealsForTest();
        yield return new WaitForSeconds(1f);
        eater.MissMealForTest();
        int today = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        // Returns once the record shows a meal for today, or after 150 s. The caller then reads
        // where it came from.
        for (float t = 0; t < 150f && eater.Record.LastMealDay != today; t += 0.5f)
            yield return new WaitForSeconds(0.5f);
    }

    private static IEnumerator SkipToMorning()
    {
        int day = EnvMan.instance.GetDay();
        EnvMan.instance.SkipToMorning();
        // Returns once the skip is over and the day number has changed, or after 30 s.
        for (float t = 0; t < 30f && (EnvMan.instance.IsTimeSkipping() || EnvMan.instance.GetDay() == day); t += 0.5f)
            yield return new WaitForSeconds(0.5f);
        Log.Event($"vc_cooktest: skipped to the morning of day {EnvMan.instance.GetDay()}");
    }

    private static int In(ColonyBuilding b, string item)
    {
        // Returns 0 for a missing building, a building without storage or an item not in the
        // chest.
        return b && b.Storage
            ? (b.Storage.Contents().TryGetValue(item, out int c) ? c : 0) : 0;
    }

    private static void Check(int n, string what, bool ok)
    {
        // Every check adds to exactly one of the two counters, and each result is logged with its
        // number.
        if (ok) s_pass++;
        else s_fail++;
        Log.Event($"vc_cooktest: check {n} {(ok ? "PASS" : "FAIL")} {what}");
    }

    /// <summary>
    /// Tallies for one CrowdAt round. The float minimums start at MaxValue so the first distance
    /// replaces them.
    /// </summary>
    private sealed class Crowding
    {
        /// <summary>
        /// Counts looks that had at least one close pair, not the pairs themselves.
        /// </summary>
        public int Pairs;
        public float Closest = float.MaxValue;
        public int MostAtOnce;
        public int Ate;
        public int FromHall;
        public int Queued;
        public int FireLooks;
        public float NearestFire = float.MaxValue;
        public int InFire;
        /// <summary>
        /// A set, so the same message repeated across looks counts once. Say prints only the first
        /// five.
        /// </summary>
        public readonly HashSet<string> Who = new();

        public string Say() =>
            $"{Pairs} looks with two eating within 0.6 m{(Who.Count > 0 ? " (" + string.Join("; ", Who.Take(5)) + ")" : "")}, closest "
            + $"{(Closest == float.MaxValue ? "-" : Closest.ToString("0.00"))} m, at most {MostAtOnce} eating at the chest at once, {Queued} waited "
            + $"in the queue, {Ate} ate, {FromHall} from the hall's chest"
            + (FireLooks > 0 ? $"; by the fire {InFire} of {FireLooks} looks inside, the nearest {NearestFire:0.00} m" : "");
    }

    /// Breakfast again with everyone at it: each look counts who eats within
    /// 3.5 m of the chest and which two of them stand within 0.6 m of each
    /// other. `fireAt`/`fireClear` also counts who eats nearer the fire than
    /// `fireClear`.
    private static IEnumerator CrowdAt(List<Citizen> settlers, ColonyBuilding mead,
        List<SeatPlace> held, string holder, Crowding seen,
        Vector3? fireAt = null, float fireClear = 0f)
    {
        int today = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        foreach (var c in settlers)
        {
            c.ForgetMealsForTest();
            // Settlers who gave up on breakfast earlier are reset too, so every one of them tries
            // again.
            c.GetComponent<AI.CitizenAI>()?.BreakfastForTest.ForgetGaveUpForTest();
        }
        yield return new WaitForSeconds(1f);
        foreach (var c in settlers) c.MissMealForTest();

        var chestAt = mead.transform.position;
        var queued = new HashSet<Citizen>();
        // Polls every 0.25 s, up to 720 looks in 180 s, until every settler shows a meal for
        // today.
        for (float t = 0; t < 180f && settlers.Any(c => c != null && c.Record.LastMealDay != today); t += 0.25f)
        {
            // The held seats are claimed again each look, so nobody takes them.
            foreach (var p in held) FreeTimeClaims.TryClaim(p.Id, p.Point, holder);

            yield return new WaitForSeconds(0.25f);
            // Counts only settlers in a running breakfast routine, at the eating stage and within
            // 3.5 m of the chest. Distance is measured on the ground plane.
            var eating = settlers.Where(c => c != null && c.Body != null && Breakfasting(c)
                    && c.GetComponent<ColonyAI>().BreakfastForTest.EatingForTest
                    && Utils.DistanceXZ(c.transform.position, chestAt) < 3.5f).ToList();
            // Anyone seen even once in the outer ring of places is counted as queued.
            foreach (var c in settlers.Where(c => c != null
                        && c.GetComponent<ColonyAI>()?.BreakfastForTest.PlaceRingForTest == 1))
                queued.Add(c);
            seen.MostAtOnce = Mathf.Max(seen.MostAtOnce, eating.Count);
            if (fireAt != null)
                foreach (var c in settlers.Where(c => c != null && c.Body != null && Breakfasting(c)
                        && c.GetComponent<ColonyAI>().BreakfastForTest.EatingForTest))
                {
                    float d = Utils.DistanceXZ(c.transform.position, fireAt.Value);
                    seen.FireLooks++;
                    seen.NearestFire = Mathf.Min(seen.NearestFire, d);
                    if (d < fireClear) { seen.InFire++; seen.Who.Add($"{c.CitizenName} eats {d:0.00} m from the fire"); }
                }
            bool any = false;
            // Each pair is compared once. Nine eaters give 36 pairs per look.
            for (int i = 0; i < eating.Count; i++)
                for (int j = i + 1; j < eating.Count; j++)
                {
                    float d = Utils.DistanceXZ(eating[i].transform.position, eating[j].transform.position);
                    seen.Closest = Mathf.Min(seen.Closest, d);
                    if (d < 0.6f) { any = true; seen.Who.Add($"{Where(eating[i])} and {Where(eating[j])} {d:0.00} m"); }
                }
            if (any) seen.Pairs++;
        }
        seen.Ate = settlers.Count(c => c != null && c.Record.LastMealDay == today);
        // Counts eaters whose last meal came from the hall's chest and who did not give up today.
        seen.FromHall = settlers.Count(c => c != null && c.Record.LastMealDay == today
            && c.GetComponent<ColonyAI>() is var a && a != null && a.BreakfastForTest.LastChestForTest == mead.Id
            && !a.BreakfastForTest.GaveUpTodayForTest);
        seen.Queued = queued.Count;

        // Two seconds pass before the next round or the checks begin.
        yield return new WaitForSeconds(2f);
    }

    private static string Where(Citizen c)
    {
        var ai = c.GetComponent<ColonyAI>()?.BreakfastForTest;
        // A ring of 0 means at hand and any other ring means the queue. Without a routine the ring
        // is -1, shown as no place.
        int ring = ai?.PlaceRingForTest ?? -1;
        return ring >= 0
            ? $"{c.CitizenName} ({(ring == 0 ? "at hand" : "queue")}, {Utils.DistanceXZ(c.transform.position, ai.PlaceForTest):0.0} m off it)"
            : c.CitizenName + " (no place)";
    }

    private static bool Breakfasting(Citizen c)
    {
        var routine = c.GetComponent<ColonyAI>()?.BreakfastForTest;
        return routine != null && routine.Running;
    }

    private static void ClearStation(CookingStation station)
    {
        // Looked up on every call. If it cannot be found, nothing is cleared.
        var setSlot = AccessTools.Method(typeof(CookingStation), "SetSlot");
        if (station == null || setSlot == null) return;
        var zone = station.GetComponent<ZNetView>();
        // Ownership is claimed before the non-public slot writes.
        if (zone != null && zone.IsValid() && !zone.IsOwner()) zone.ClaimOwnership();
        // The first value of the station's non-public Status enum, used here as the empty state.
        var empty = System.Enum.ToObject(AccessTools.Inner(typeof(CookingStation), "Status"), 0);
        int n = setSlot.GetParameters().Length;
        for (int i = 0; i < station.m_slots.Length; i++)
        {
            // Each slot gets an empty item name and zero time. The array is cut to SetSlot's
            // parameter count, dropping trailing values it does not take.
            var args = new object[] { i, "", 0f, empty, false, 0L };
            if (n < args.Length) System.Array.Resize(ref args, n);
            setSlot.Invoke(station, args);
        }
    }

    private static List<string> Slots(CookingStation station)
    {
        var item = new List<string>();
        if (station == null || station.m_slots == null || s_getSlot == null) return item;
        for (int i = 0; i < station.m_slots.Length; i++)
        {
            // Five values match GetSlot's parameters. The out values are read back from the array,
            // and the second holds the item name.
            var args = new object[] { i, null, null, null, null };
            s_getSlot.Invoke(station, args);
            // A slot with no item name is recorded as an empty string. Callers treat length 0 as
            // an empty slot.
            item.Add(args[1] as string ?? "");
        }
        return item;
    }

    internal static GameObject Spawn(string prefab, Vector3 at, Quaternion facing, List<GameObject> made)
    {
        var pf = ZNetScene.instance.GetPrefab(prefab);
        // An unknown prefab name returns null, and nothing is added to made.
        var go = pf != null ? Object.Instantiate(pf, at, facing) : null;
        if (go != null) made.Add(go);
        return go;
    }

    internal static Vector3 OnGround(Vector3 at)
    {
        // Sets the height to the terrain at that point, so placed and spawned objects start on the
        // ground.
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        return at;
    }

    internal static void SetFuel(Fireplace fire, float fuel)
    {
        var zone = fire ? fire.GetComponent<ZNetView>() : null;
        if (zone == null || !zone.IsValid()) return;
        if (!zone.IsOwner()) zone.ClaimOwnership();
        // Fuel is written straight to the fire's networked record, with no wood added. This is how
        // the tests fill or empty the hearth at will.
        zone.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }

    private static void Remove(GameObject go) => TestKit.Remove(go);
}
