/*
 * Runs a scripted settlement scenario and reports each outcome as PASS or FAIL in the log. The
 * console command only checks that a local player, the network object and a test world are all
 * present, then hands a coroutine to the plugin. That coroutine places a town hall and waits for
 * it to be founded, then kills the founders with a spawned monster. It then uses timed waits and
 * the game's morning skip to watch which settlers appear and what the saga records. Everything the
 * run creates is collected in one list and removed in the finally block, which also restores the
 * settings it changed, even when the run stops early with a yield break.
 */
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Core;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Test worlds only: founds a Chieftain's Camp with no Longhouse, then kills every one of its settlers and checks
    /// that nobody comes the same day, that new founders walk in the next morning (the day skipped), that no more come
    /// once the camp has its settlers again, and that a second camp set 100 m off gets none, at founding or the next
    /// morning. Puts the settings back and removes what it made.
    /// </summary>
    internal sealed class EmptyCampTestCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "vc_emptycamptest";
        public override string Help => "VikingColonies (test worlds): a Chieftain's Camp here with no Longhouse, every settler" +
                                      " of it killed; nobody comes the same day, and new founders walk in the next morning" +
                                      " (the day skipped); then a second camp 100 m off gets none, at founding or the next" +
                                      " morning. Puts the settings back and removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // The null checks come before GetWorldName, so the world name is only read once the
            // network object exists.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_emptycamptest: test worlds only");
                return;
            }
            // Run returns at once and the test continues over many frames on the plugin's
            // component, so results reach only the log and the centre-screen message, not the
            // console.
            Plugin.Instance.StartCoroutine(EmptyCampTest.Run(player));
        }
    }

    internal static class EmptyCampTest
    {
        /// <summary>
        /// These counters are static and are zeroed at the start of every run.
        /// </summary>
        private static int s_pass, s_fail;

        /// <summary>
        /// Builds a fresh list each call. A null or empty colony id gives an empty list, so an
        /// unfounded camp (id "") never matches citizens whose ColonyId is also empty.
        /// </summary>
        private static System.Collections.Generic.List<Citizen> Living(string colony) =>
            string.IsNullOrEmpty(colony) ? new System.Collections.Generic.List<Citizen>() :
            Citizen.All.Where(c => c != null && c.Record.ColonyId == colony && c.Body != null && !c.Body.IsDead()).ToList();

        /// <summary>Skips to the morning and waits till the time skip ends and a whole day has elapsed.</summary>
        private static IEnumerator SkipToMorning()
        {
            // The day number is read before the skip, so the loop below waits until the skip has
            // ended and the day has changed, giving up after 60 half-second waits.
            int day = EnvMan.instance.GetDay();
            EnvMan.instance.SkipToMorning();
            for (float t = 0f; t < 30f && (EnvMan.instance.IsTimeSkipping() || EnvMan.instance.GetDay() == day); t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            Log.Event($"vc_emptycamptest: skipped to the morning of day {EnvMan.instance.GetDay()}");
        }

        /// <summary>A blow, coming from a monster, that kills.</summary>
        private static HitData KillHit(Citizen victim, Character monster)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = 10000f;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_point = victim.transform.position;
            // Without a monster the hit has no attacker at all.
            if (monster != null) hit.SetAttacker(monster);
            return hit;
        }

        private static void Remove(GameObject go) => TestKit.Remove(go);

        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_emptycamptest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        public static IEnumerator Run(Player player)
        {
            s_fail = s_pass = 0;
            Log.Event("vc_emptycamptest: starting");
            if (!player.InGodMode()) player.SetGodMode(true);   // don't die among the monsters
            // TryGetEntry leaves the variable null when the entry is missing. The setting is then
            // neither changed nor restored, and wasFallenReturn falls back to false.
            Plugin.Instance.Config.TryGetEntry("Colony", "FallenReturn", out ConfigEntry<bool> fallenReturn);
            Plugin.Instance.Config.TryGetEntry("Colony", "StartingCitizens", out ConfigEntry<int> startingCitizens);
            bool wasFallenReturn = fallenReturn?.Value ?? false;
            Vector3 home = player.transform.position;
            // Flattened, so both halls and the second camp's offset stay level whatever way the
            // player looks.
            Vector3 facing = player.transform.forward; facing.y = 0f; facing.Normalize();
            // The same monster may be added twice (after the kills and again in finally), which is
            // why cleanup applies Distinct.
            var done = new System.Collections.Generic.List<GameObject>();   // built things and spawned monsters
            Character monster = null;
            // Stays "" if founding never happens, so the cleanup's Living call then finds no one.
            string firstColony = "";

            try
            {
                // Found and populate a camp, as a test world founds them.
                if (fallenReturn != null) fallenReturn.Value = false;   // no fallen settlers return during the test
                DevHelpers.ClearMonsters(home, 60f);
                ColonyBuilding town = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, home + facing * 8f,
                                                       Quaternion.LookRotation(facing), player.GetPlayerID());
                if (town != null) done.Add(town.gameObject);
                var townModule = town != null ? town.GetComponent<TownHallModule>() : null;
                // Waits up to 40 polls of half a second for founding. A missing module skips the
                // wait and fails the check below.
                for (float t = 0f; townModule != null && !townModule.Founded && t < 20f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                firstColony = town != null ? town.ColonyId : "";
                var founders = Living(firstColony);
                // A failed founding records one FAIL and ends the run, and the finally block still
                // cleans up.
                if (townModule == null || !townModule.Founded || founders.Count == 0)
                {
                    Check($"A Chieftain's Camp is founded with its settlers ({founders.Count})", false);
                    yield break;
                }
                int founderCount = founders.Count;

                // A monster nearby, then every one of the camp's settlers is killed by it.
                var monsterPrefab = ZNetScene.instance.GetPrefab("Greydwarf");
                // 20 m along the world's x axis, not the player's facing, then dropped to ground
                // height.
                Vector3 monsterSpot = home + Vector3.right * 20f;
                monsterSpot.y = ZoneSystem.instance.GetGroundHeight(monsterSpot);
                // If the prefab lookup fails, monster stays null and the kills below carry no
                // attacker.
                monster = monsterPrefab != null
                    ? UnityEngine.Object.Instantiate(monsterPrefab, monsterSpot, Quaternion.identity).GetComponent<Character>()
                    : null;
                DevHelpers.EndFirstDays(founders.FirstOrDefault()?.ColonyId);
                foreach (var c in founders) c.Body.Damage(KillHit(c, monster));
                yield return new WaitForSeconds(3f);   // the kills played out
                if (monster != null) done.Add(monster.gameObject);
                DevHelpers.ClearMonsters(home, 60f);
                // Polls Needs for up to 10 s until Settlers and Away both read zero. The last
                // reading is what the check reports, even after a timeout.
                var defaultNeeds = townModule.Needs();
                for (float t = 0f; (defaultNeeds.Settlers > 0 || defaultNeeds.Away > 0) && t < 10f; t += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    defaultNeeds = townModule.Needs();
                }
                // A further 25 s, so a same-day arrival would have time to show up as a living
                // settler.
                yield return new WaitForSeconds(25f);
                int livingNow = Living(firstColony).Count;
                Check($"Every settler of a camp with no Longhouse killed: nobody comes the same day (founders {founderCount}, " +
                      $"settlers then {defaultNeeds.Settlers}, away {defaultNeeds.Away}, beds {defaultNeeds.Beds}, " +
                      $"living now {livingNow}, night {EnvMan.IsNight()})",
                    defaultNeeds.Settlers == 0 && defaultNeeds.Away == 0 && defaultNeeds.Beds == 0 &&
                    livingNow == 0);

                // The next morning: the day is skipped, and new founders walk in — as a camp that has had settlers.
                yield return SkipToMorning();
                // StartingCitizens clamped to 0..10, e.g. 12 gives 10. When the entry is missing,
                // the original founder count is expected instead. A cap of 0 always fails the
                // check, since it requires cap > 0.
                int cap = startingCitizens == null ? founderCount : Mathf.Clamp(startingCitizens.Value, 0, 10);
                var settlers = new System.Collections.Generic.List<Citizen>();
                // Reads the living settlers once a second for up to 60 s, stopping once the cap is
                // reached. settlers keeps the last read.
                for (float t = 0f; settlers.Count < cap && t < 60f; t += 1f)
                {
                    yield return new WaitForSeconds(1f);
                    settlers = Living(firstColony);
                }
                // What the morning's reception told: the arrivals, then the saga's own line among the newest.
                System.Collections.Generic.IReadOnlyList<SagaEntry> entries = townModule.Saga.Page(0, 60);
                // The first "refounded" entry in page order is taken. arrivals are the indices of
                // "came" entries on that same day whose first argument names a living settler.
                var told = entries.FirstOrDefault(e => e.Kind == "refounded");
                var newNames = new System.Collections.Generic.HashSet<string>(settlers.Select(c => c.CitizenName));
                int toldAt = told == null ? -1 : entries.ToList().IndexOf(told);
                var arrivals = entries.Select((e, i) => told != null && e.Kind == "came" &&
                    e.Day == told.Day && e.Args.Count > 0 && newNames.Contains(e.Args[0]) ? i : -1).Where(i => i >= 0).ToList();
                // Every arrival must sit before the refounded line in page order. E.g. [came A,
                // came B, refounded] with two settlers gives arrivals 0 and 1 and toldAt 2, which
                // passes. A name listed in two "came" entries makes arrivals outnumber settlers
                // and fails.
                bool toldBefore = toldAt >= 0 && arrivals.Count == settlers.Count && arrivals.All(i => i < toldAt);
                Check($"The next morning new founders walk in to the empty camp, as at a new one, and the Saga tells it " +
                      $"before their arrivals (came {settlers.Count} of {cap}, day {EnvMan.instance.GetDay()}, the saga: " +
                      $"{(told == null ? "nothing" : string.Join(", ", told.Args))}, its place {toldAt}, the arrivals' " +
                      $"{string.Join(" ", arrivals)})",
                    cap > 0 && settlers.Count == cap && told != null && toldBefore);
                done.AddRange(settlers.Select(c => c.gameObject));

                yield return new WaitForSeconds(25f);
                // An equal count is required, so a settler dying in these 25 s fails this check
                // just as an extra arrival would.
                int settlersLater = Living(firstColony).Count;
                Check($"Once the camp has its settlers again, no more founders come (then {settlers.Count}, now {settlersLater})",
                    settlersLater == settlers.Count);

                // A second camp, 100 m off, with only the first camp's settlers watched for being left behind: it gets
                // no founders, at founding nor the next morning.
                LeftBehindWatch.OnInTestWorlds = true;
                // Restricted to the ids of the first camp's living settlers at this moment. Both
                // switches are cleared again in finally.
                LeftBehindWatch.OnlyForTest = new System.Collections.Generic.HashSet<string>(Living(firstColony).Select(c => c.Id));
                // Cross(up, facing) is horizontal and to the player's right: facing along +z gives
                // +x. The second hall therefore stands 100 m to the right of the first.
                Vector3 otherSpot = home + facing * 8f + Vector3.Cross(Vector3.up, facing) * 100f;
                otherSpot.y = ZoneSystem.instance.GetGroundHeight(otherSpot);
                ColonyBuilding other = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, otherSpot,
                    Quaternion.LookRotation(facing), player.GetPlayerID());
                if (other != null) done.Add(other.gameObject);
                var otherModule = other != null ? other.GetComponent<TownHallModule>() : null;
                // Lands the player 8 m in front of the second hall, on the first camp's side and 1
                // m up, retrying up to 20 times while TeleportTo returns false.
                for (int i = 0; !player.TeleportTo(otherSpot - facing * 8f + Vector3.up, Quaternion.LookRotation(facing), false) && i < 20; i++)
                    yield return new WaitForSeconds(0.5f);   // let the player get there, before founding asks
                for (float t = 0f; otherModule != null && !otherModule.Founded && t < 60f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                string otherColony = other != null ? other.ColonyId : "";
                // Counted right after founding. A null module leaves otherColony empty, so both
                // counts read zero, but the check still fails on Founded.
                int otherSettlers = Living(otherColony).Count;
                yield return SkipToMorning();
                yield return new WaitForSeconds(45f);
                int otherArrivals = Living(otherColony).Count;
                done.AddRange(Living(otherColony).Select(c => c.gameObject));
                // Only the first 60 saga entries are searched for a "refounded" line.
                bool refounded = otherModule != null && otherModule.Saga.Page(0, 60).Any(e => e.Kind == "refounded");
                Check($"A second camp, the first's settlers alive, gets no founders when placed nor the next morning " +
                      $"(founded {otherModule != null && otherModule.Founded}, at founding {otherSettlers}, " +
                      $"next morning {otherArrivals}, the first camp's {Living(firstColony).Count}, refounded {refounded})",
                    otherModule != null && otherModule.Founded && otherSettlers == 0 && otherArrivals == 0 && !refounded);
            }
            finally
            {
                if (fallenReturn != null) fallenReturn.Value = wasFallenReturn;
                LeftBehindWatch.OnInTestWorlds = false;
                LeftBehindWatch.OnlyForTest = null;
                if (monster != null) done.Add(monster.gameObject);
                DevHelpers.ClearMonsters(home, 60f);
                // Collects whoever of the first camp is alive at the end, so settlers who arrived
                // after the earlier collection are removed too.
                done.AddRange(Living(firstColony).Select(c => c.gameObject));
                foreach (var go in done.Where(g => g != null).Distinct()) Remove(go);
                Log.Event($"vc_emptycamptest: done — {s_pass} passed, {s_fail} failed");
                // The null-conditional skips the message if the player has gone by the time the
                // run ends.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"vc_emptycamptest: {s_pass} passed, {s_fail} failed");
            }
        }
    }
}
