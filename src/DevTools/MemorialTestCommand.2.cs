/*
 * Runs a scripted check of how a colony remembers its dead, started from a cheat console command
 * that only works on test worlds. MemorialTest.Run is a coroutine that founds a camp, kills one
 * settler with the return setting off and a second with it on, and skips to morning between steps.
 * It reads results from networked object data (the hall's fallen list and the stone's words)
 * through small helpers. Check tallies passes and failures in static counters that are reset at
 * the start of each run. A finally block restores both config values and removes everything the
 * run placed or spawned, even when the run stops early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Test worlds only: a Chieftain's Camp is put up and two of its settlers are killed. The first dies with the
    /// return off and stays gone, but is remembered on the camp's fallen list and on a memorial stone. The second dies
    /// with the return on and comes back the next morning as themselves. Finally the stone is read. The settings it
    /// touches are put back, and what it made is removed.
    /// </summary>
    internal sealed class MemorialTestCommand : ConsoleCommand
    {
        public override string Name { get { return "vc_memorialtest"; } }
        public override string Help
        {
            get
            {
                return "VikingColonies (test worlds): a Chieftain's Camp here, two of its settlers killed; the camp's " +
                    "fallen list, a memorial stone's words, and the fallen return (the day skipped to morning). Puts " +
                    "the settings back and removes what it made.";
            }
        }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // The local player, a running network instance and a world name that TestWorlds
            // accepts are all required; otherwise the command prints a notice and starts nothing.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_memorialtest: test worlds only");
                return;
            }

            // Started as a coroutine on the plugin, so the test can wait through game seconds and
            // a morning skip after the console command has returned.
            Plugin.Instance.StartCoroutine(MemorialTest.Run(player));
        }
    }

    internal static class MemorialTest
    {
        private static int s_pass, s_fail;

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_memorialtest: starting");
            // God mode keeps the player alive next to the spawned greydwarf.
            if (!player.InGodMode()) player.SetGodMode(true);

            ConfigEntry<bool> fallenReturn;
            ConfigEntry<int> returnDays;
            Plugin.Instance.Config.TryGetEntry("Colony", "FallenReturn", out fallenReturn);
            Plugin.Instance.Config.TryGetEntry("Colony", "FallenReturnDays", out returnDays);
            // A missing FallenReturn entry counts as off and a missing FallenReturnDays counts as
            // 3, but the finally block only writes back entries that were found.
            var returnWasOn = fallenReturn != null && fallenReturn.Value;
            var returnDaysWas = returnDays != null ? returnDays.Value : 3;

            var origin = player.transform.position;
            var forward = player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            var made = new List<GameObject>();
            Character monster = null;
            string colony;

            try
            {
                // the first death comes with the return off; then a colony to do this in
                if (fallenReturn != null) fallenReturn.Value = false;
                DevHelpers.ClearMonsters(origin, 60f, true);
                var hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + forward * 8f,
                    Quaternion.LookRotation(forward), player.GetPlayerID());
                if (hall != null) made.Add(hall.gameObject);
                var module = hall != null ? hall.GetComponent<TownHallModule>() : null;
                // Polls every 0.5 s for up to 20 s (at most 40 polls) until the hall's module
                // reports the camp as founded.
                for (var waited = 0f; module != null && !module.Founded && waited < 20f; waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                colony = hall != null ? hall.ColonyId : "";
                // Only citizens of this colony that have a body can be killed, so those without
                // one are left out.
                var settlers = Citizen.All.Where(c => c != null && c.Record.ColonyId == colony && c.Body != null).ToList();
                // At least three settlers with bodies are required. The yield break still runs the
                // finally block, so settings are restored and the hall is removed.
                if (module == null || !module.Founded || settlers.Count < 3)
                {
                    Check("A Chieftain's Camp is founded with its settlers (" + settlers.Count + ")", false);
                    yield break;
                }

                // the first settler is killed in a fight with a greydwarf
                var greydwarf = ZNetScene.instance.GetPrefab("Greydwarf");
                var spot = origin + Vector3.right * 20f;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                monster = greydwarf != null ? UnityEngine.Object.Instantiate(greydwarf, spot, Quaternion.identity).GetComponent<Character>() : null;
                var first = settlers[0];
                var firstName = first.CitizenName;
                var job = first.Record.Job;
                // The settler dies from KillHit, with the greydwarf set as attacker when it
                // spawned, so the death happens without waiting for the fight to play out.
                first.Body.Damage(KillHit(first, monster));
                yield return new WaitForSeconds(3f);

                var entry = Fallen(hall).Lines.FirstOrDefault(l => l.Name == firstName);
                // With the return off, the line must keep the settler's job but have an empty
                // record string, since nothing is stored to bring them back.
                Check("A settler's death goes on the camp's fallen list, with no record while the return is off (line: " + (entry != null) +
                    ", job '" + (entry != null ? entry.Job : null) + "', record " + (entry != null ? entry.Record.Length : -1) + " characters)",
                    entry != null && entry.Job == job && entry.Record.Length == 0);

                // the camp's memorial stone carries the same names
                var stoneObject = ZNetScene.instance.GetPrefab("vc_memorial");
                // The stone is placed 4 m ahead and 3 m to the player's left, facing back toward
                // the player. The side vector is the cross product of up and forward, and it is
                // subtracted.
                var side = Vector3.Cross(Vector3.up, forward);
                var at = origin + forward * 4f - side * 3f;
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                var stone = stoneObject != null ? UnityEngine.Object.Instantiate(stoneObject, at, Quaternion.LookRotation(-forward)) : null;
                if (stone != null) made.Add(stone);

                var words = "";
                // Waits up to 10 s in 0.5 s steps for the stone's networked words to include the
                // dead settler's name. The words are read once more afterwards, so a stone that
                // shows them at once still passes.
                for (var waited = 0f; stone != null && waited < 10f && !Words(stone).Contains(firstName); waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    words = Words(stone);
                }
                words = stone != null ? Words(stone) : "";
                var hover = stone != null ? (stone.GetComponent<Hoverable>() != null ? stone.GetComponent<Hoverable>().GetHoverText() ?? "" : "") : "";
                var toll = Localization.instance.Localize("$vc_memorial");
                // The hover must contain the localized memorial token and the digit 1, because
                // exactly one settler has died so far.
                Check("A memorial stone in the colony names the dead, and its hover counts them (stone: " + (stone != null) +
                    ", words name them: " + words.Contains(firstName) + ", hover '" + DevHelpers.Plain(hover).Replace("\n", " / ") + "')",
                    stone != null && words.Contains(firstName) && hover.Contains(toll) && hover.Contains("1"));

                // a morning passes with the return off: the first stays gone, but remembered
                yield return SkipToMorning();
                // Fifteen extra seconds after the morning arrives give a return the chance to
                // happen, so that its absence means something.
                yield return new WaitForSeconds(15f);
                var back = Citizen.All.Any(c => c != null && c.Record.ColonyId == colony && c.CitizenName == firstName
                    && c.Body != null && !c.Body.IsDead());
                Check("With the return off nobody comes back the next morning, and the camp still remembers them (back: " + back +
                    ", on the list: " + Fallen(hall).Lines.Any(l => l.Name == firstName) + ")",
                    !back && Fallen(hall).Lines.Any(l => l.Name == firstName));

                // the return on, after a single day; the second settler is killed and should come back as themselves
                if (fallenReturn != null) fallenReturn.Value = true;
                // With one return day, a death tonight should be undone by the next morning skip.
                if (returnDays != null) returnDays.Value = 1;
                var second = settlers[1];
                var secondName = second.CitizenName;
                var secondId = second.Id;
                var secondTrait = second.Record.Trait;
                // A known skill value of 37 is saved before the death, so the returned settler can
                // be matched on carried-over data as well as on name and trait.
                second.Record.Woodcutting = 37f;
                second.Save();
                second.Body.Damage(KillHit(second, monster));
                yield return new WaitForSeconds(3f);
                // Read before the skip: with the return on, the fallen line must hold a non-empty
                // record, which is what allows the settler to be restored.
                var kept = Fallen(hall).Lines.Any(l => l.Name == secondName && l.Record.Length > 0);

                yield return SkipToMorning();

                Citizen returned = null;
                // Polls once a second for up to 30 s for a living citizen of this colony with the
                // second settler's name.
                for (var waited = 0f; returned == null && waited < 30f; waited += 1f)
                {
                    yield return new WaitForSeconds(1f);
                    returned = Citizen.All.FirstOrDefault(c => c != null && c.Record.ColonyId == colony && c.CitizenName == secondName
                        && c.Body != null && !c.Body.IsDead());
                }
                var line = Fallen(hall).Lines.FirstOrDefault(l => l.Name == secondName);
                var said = module.Saga.Page(0, 60).Any(e => e.Kind == "fallenback" && e.Args.Count > 0 && e.Args[0] == secondName);
                // StoneLine never returns null, so Returned can be read directly. The loop waits
                // up to 10 s for the stone to mark the return.
                for (var waited = 0f; stone != null && waited < 10f && !StoneLine(stone, secondName).Returned; waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                var marked = stone != null ? StoneLine(stone, secondName) : null;
                Check("With the return on, a settler killed comes back the next morning as themselves, with a new id " +
                    "(kept: " + kept + ", back: " + (returned != null) + ", " +
                    "id new: " + (returned != null && returned.Id != secondId) + ", woodcutting " +
                    (returned != null ? returned.Record.Woodcutting : -1f).ToString("0") + ", trait '" + (returned != null ? returned.Record.Trait : null) + "' (was '" + secondTrait + "'), " +
                    "returned on the list: " + (line != null ? line.Returned : (bool?)null) + ", the saga tells it: " + said +
                    ", the stone marks it: " + (marked != null ? marked.Returned : (bool?)null) + ")",
                    kept && returned != null && returned.Id != secondId && Mathf.Approximately(returned.Record.Woodcutting, 37f) && returned.Record.Trait == secondTrait && line != null && line.Returned && said
                    && marked != null && marked.Returned);
                // The returned citizen is added to the list to remove, so the colony's settlers do
                // not outlive the test.
                if (returned != null) made.Add(returned.gameObject);
                // The player is turned toward the stone before the "memorial-stone" ShotCommand
                // runs.
                if (stone != null) player.transform.rotation = Quaternion.LookRotation((stone.transform.position - player.transform.position).normalized);
                yield return new WaitForSeconds(1f);

                // the stone is read like a runestone
                new ShotCommand().Run(new[] { "memorial-stone" });
                var stoneUsed = stone != null && stone.GetComponent<Interactable>() != null
                    && stone.GetComponent<Interactable>().Interact(player, false, false);
                yield return new WaitForSeconds(2f);
                // Success also requires that the game's TextViewer is visible two seconds later.
                // It is hidden again after the second ShotCommand.
                var readingSeen = TextViewer.instance != null && TextViewer.instance.IsVisible();
                new ShotCommand().Run(new[] { "memorial-read" });
                yield return new WaitForSeconds(1f);
                if (TextViewer.instance != null) TextViewer.instance.Hide();
                Check("E on the memorial stone opens its words, like a runestone (read: " + stoneUsed + ", shown: " + readingSeen + ")",
                    stoneUsed && readingSeen);
            }
            finally
            {
                if (fallenReturn != null) fallenReturn.Value = returnWasOn;
                if (returnDays != null) returnDays.Value = returnDaysWas;
                // The greydwarf is added here rather than at spawn, so it is removed even if a
                // later step throws.
                if (monster != null) made.Add(monster.gameObject);
                DevHelpers.ClearMonsters(origin, 60f, true);
                foreach (var go in made.Where(g => g != null)) Remove(go);
                Log.Event("vc_memorialtest: done — " + s_pass + " passed, " + s_fail + " failed");
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "vc_memorialtest: " + s_pass + " passed, " + s_fail + " failed");
            }
        }

        private static ZDO Zdo(GameObject go)
        {
            // Yields null for a missing object, a missing ZNetView or a view that is no longer
            // valid. Each caller then falls back to an empty string.
            var view = go != null ? go.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        private static FallenList Fallen(ColonyBuilding hall)
        {
            // With no hall or no data, an empty string is decoded, so callers always get a list to
            // query.
            return FallenList.Decode(Zdo(hall != null ? hall.gameObject : null)?.GetString("vc_fallen", "") ?? "");
        }

        private static string Words(GameObject stone)
        {
            return Zdo(stone)?.GetString("vc_memorial_words", "") ?? "";
        }

        private static FallenLine StoneLine(GameObject stone, string name)
        {
            // Decodes the stone's words with the same FallenList format as the hall's list. An
            // unknown name gives a new FallenLine instead of null.
            return FallenList.Decode(Words(stone)).Lines.FirstOrDefault(l => l.Name == name) ?? new FallenLine();
        }

        private static IEnumerator SkipToMorning()
        {
            var day = EnvMan.instance.GetDay();
            EnvMan.instance.SkipToMorning();
            // Waits until the time skip has ended and the day number has changed, for at most 30
            // s. A timeout is only logged, and the next checks decide the outcome.
            for (var waited = 0f; waited < 30f && (EnvMan.instance.IsTimeSkipping() || EnvMan.instance.GetDay() == day); waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            Log.Event("vc_memorialtest: skipped to the morning of day " + EnvMan.instance.GetDay());
        }

        private static HitData KillHit(Citizen victim, Character monster)
        {
            var hit = new HitData();
            // A slash of 10000 is far beyond any settler's health, so one hit kills.
            hit.m_damage.m_slash = 10000f;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_point = victim.transform.position;
            if (monster != null) hit.SetAttacker(monster);
            return hit;
        }

        private static void Remove(GameObject go)
        {
            var view = go.GetComponent<ZNetView>();
            // Ownership is claimed first when another peer holds the object, before ZNetScene
            // destroys it.
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }

        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_memorialtest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }
    }
}
