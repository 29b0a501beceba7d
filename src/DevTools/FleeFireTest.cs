/*
 * Runs a coroutine test: it places a town hall in front of the player, finishes building it and
 * finds the hall's fire, then freezes a troll beyond that fire. Over six rounds it sets the
 * colony's settlers down between the fire and the troll. Every tenth of a second it records who
 * flees, who stands inside the fire's radius and who burns, and after each round it checks that
 * those who fled came to rest near the hall and clear of the fire. A finally block removes what
 * was placed and restores the walk-in setting and the time of day.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // A settler running to the hall can walk through the camp's fire to get there. It
    // should stop on the way: the hall is the thing the settlers run to, not the thing
    // under these flames.
    //
    // Removes what it makes and restores what it changes. Test worlds only.
    internal static class FleeFireTest
    {
        /// <summary>
        /// Each round moves the settlers, watches them for RoundSeconds and then heals them; every
        /// round adds into one pass or fail.
        /// </summary>
        private const int Rounds = 6;
        private const float RoundSeconds = 12f;

        // Past where the settler would stop, so a miss shows as failing to flee rather
        // than failing to start running.
        private const float TrollOut = 13.5f;

        /// <summary>
        /// Writes the troll's target field by hand on every tick, because its MonsterAI component
        /// is disabled below.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> s_target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        /// <summary>
        /// Found by reflection; if the lookup returns null, the ?.Invoke below skips the alert
        /// instead of throwing.
        /// </summary>
        private static readonly MethodInfo s_setAlerted =
            AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });

        /// <summary>
        /// Keeps x and z and takes the terrain height, so placed things neither float nor sink.
        /// </summary>
        private static Vector3 OnGround(Vector3 at)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        /// <summary>
        /// Returns null and records nothing when the spawn fails; otherwise the object goes into
        /// made before the Character lookup, so the finally block removes it even if that lookup
        /// gives null.
        /// </summary>
        private static Character Spawn(string prefabName, Vector3 at, List<GameObject> made)
        {
            var go = DevHelpers.Spawn(prefabName, at);
            if (go == null)
                return null;
            made.Add(go);
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// Waits up to 15 s for the site to get an Order, finishes it at once, then waits up to 40
        /// s for IsBuilt. A null building or a missing ConstructionModule ends it at once, and
        /// timeouts end it quietly, leaving the caller's setup check to report.
        /// </summary>
        private static IEnumerator Finish(ColonyBuilding building)
        {
            ConstructionModule site = building != null ? building.GetComponent<ConstructionModule>() : null;
            float t = 0f;
            while (site != null && site.Order == null && t < 15f)
            {
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }

            if (site != null && site.Order != null)
                site.FinishNow();

            t = 0f;
            while (site != null && !site.IsBuilt && t < 40f)
            {
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
        }

        private static void Remove(GameObject go)
        {
            TestKit.Remove(go);
        }

        public static IEnumerator Run(Player player)
        {
            Log.Event("vc_fleefiretest: starting");
            bool godWas = player.InGodMode();
            if (player.InGodMode() == false)
                player.SetGodMode(true);
            // Time of day is pinned at 0.4 so every run sees the same light; the finally block
            // switches the override off.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;

            Vector3 origin = player.transform.position;
            // Only the flat heading is kept; the hall goes RoundSeconds (12) metres ahead of the
            // player along it.
            Vector3 hallAt = player.transform.forward;
            hallAt.y = 0f;
            hallAt.Normalize();

            var placed = new List<GameObject>();
            // Saved before the try so the finally block can put the setting back.
            bool wasWalkIn = ColonyConfig.NewcomersWalkIn.Value;
            // Totals over all rounds; the run passes only if all four stay zero.
            int inFire = 0;
            int burnedTotal = 0;
            int didntRun = 0;
            int notStopped = 0;

            try
            {
                // Walk-in newcomers off, so only what this puts here arrives.
                ColonyConfig.NewcomersWalkIn.Value = false;
                // Clears monsters within 90 m so the troll spawned below is the only threat
                // nearby.
                DevHelpers.ClearMonsters(origin, 90f);

                ColonyBuilding townHall = DevHelpers.Place(
                    BuildingTypes.TownHall.PrefabName, OnGround(origin + hallAt * RoundSeconds),
                    Quaternion.LookRotation(hallAt), player.GetPlayerID(), 0f, false);
                if (townHall != null)
                    placed.Add(townHall.gameObject);
                DevHelpers.KeepNothing(townHall);

                var hallModule = townHall != null ? townHall.GetComponent<TownHallModule>() : null;
                float wait = 0f;

                // Gives the hall up to 20 s to found its colony before the build is finished.
                while (hallModule != null && !hallModule.Founded && wait < 20f)
                {
                    yield return new WaitForSeconds(0.5f);
                    wait += 0.5f;
                }
                yield return Finish(townHall);

                // The empty id occurs only with no hall, and that case fails the setup check
                // below.
                string colony = townHall != null ? townHall.ColonyId : "";
                FirePlace pit = null;
                wait = 0f;
                // Polls every half second for up to 15 s, calling Forget before each lookup, and
                // takes the first valid fire of this colony marked AtHall.
                while (pit == null && wait < 15f)
                {
                    yield return new WaitForSeconds(0.5f);
                    ColonyPlaces.Forget();
                    pit = ColonyPlaces.Fires(colony).FirstOrDefault(f => f != null && f.Valid && f.AtHall);
                    wait += 0.5f;
                }

                List<Citizen> settlers = Citizen.All.Where(c => c != null && c.ColonyId == colony).ToList();
                // Any missing piece ends the run with one FAIL line saying what was found; yield
                // break still runs the finally block, so the hall is removed.
                if (hallModule == null || hallModule.Founded == false || pit == null || settlers.Count == 0)
                {
                    var site = townHall != null ? townHall.GetComponent<ConstructionModule>() : null;
                    Log.Event(
                        $"vc_fleefiretest: FAIL setup (founded {hallModule != null && hallModule.Founded}, built {site != null && site.IsBuilt}, " +
                        $"order {(site != null && site.Order != null ? "yes" : "no")}, the camp's fire {pit != null} of {ColonyPlaces.Fires(colony).Count} fires, {settlers.Count} settlers)");
                    yield break;
                }

                Vector3 hall = townHall.transform.position;
                // outward runs from the hall through the fire on the ground plane, and sideways
                // lies across it for spreading the settlers.
                Vector3 outward = pit.Position - hall;
                outward.y = 0f;
                outward.Normalize();
                Vector3 sideways = Vector3.Cross(Vector3.up, outward);
                Log.Info($"vc_fleefiretest: the hall at {hall}, its fire at {pit.Position} reaching {pit.Radius:0.0} m, {settlers.Count} settlers");

                // The troll stands 13.5 m out from the fire, on the side away from the hall, so
                // settlers fleeing it head back across the fire toward the hall.
                Character troll = FleeFireTest.Spawn("Troll", OnGround(pit.Position + outward * TrollOut), placed);
                MonsterAI ai = troll != null ? troll.GetComponent<MonsterAI>() : null;
                // Alerted first and then disabled, so it stays alerted without moving or picking
                // its own target.
                if (ai != null)
                {
                    s_setAlerted?.Invoke(ai, new object[] { true });
                    ai.enabled = false;
                }

                Rigidbody trollBody = troll != null ? troll.GetComponent<Rigidbody>() : null;
                if (trollBody != null)
                    trollBody.isKinematic = true; // stays put, a shove would prove nothing

                for (int i = 1; i <= Rounds; i++)
                {
                    // Facing the fire, a spread across it, past the ring.
                    for (int j = 0; j < settlers.Count; j++)
                    {
                        if (settlers[j] == null)
                            continue;
                        // Spreads settlers 1.2 m apart around the centre line and shifts the row
                        // by -0.5, 0 or +0.5 m by round; with 3 settlers, j=0 gives -1.2 m in
                        // round 1, -0.7 m in round 2 and -1.7 m in round 3.
                        float across = (j - (settlers.Count - 1) / 2f) * 1.2f + (((i % 3) - 1) * 0.5f);
                        var citizen = settlers[j].GetComponent<CitizenAI>();
                        if (citizen == null)
                            continue;
                        // Settlers start 6 m out from the fire's centre in odd rounds and 5 m in
                        // even ones, between the fire and the troll.
                        citizen.PlaceForTest(OnGround(pit.Position + outward * (5f + (i % 2)) + sideways * across));
                    }

                    // Keyed by name, so a settler counts once per round however many ticks it
                    // spends in the fire.
                    var sawFire = new HashSet<string>();
                    var burned = new HashSet<string>();
                    var fled = new HashSet<string>();
                    wait = 0f;
                    while (wait < RoundSeconds)
                    {
                        foreach (Citizen c in settlers)
                        {
                            if (c == null || c.Body == null)
                                continue;
                            if (troll != null && ai != null)
                                FleeFireTest.s_target(ai) = c.Body;

                            // Once seen fleeing, a settler stays in fled for the round, so the
                            // fire and burning checks go on after its status changes.
                            if (c.Status == "$vc_status_fleeing")
                                fled.Add(c.CitizenName);
                            if (fled.Contains(c.CitizenName))
                            {
                                // "In the fire" means within the fire's radius on the XZ plane,
                                // heights ignored.
                                if (Utils.DistanceXZ(c.transform.position, pit.Position) <= pit.Radius)
                                    sawFire.Add(c.CitizenName);
                                var sem = c.Body.GetSEMan();
                                if (sem != null && sem.HaveStatusEffect(SEMan.s_statusEffectBurning))
                                    burned.Add(c.CitizenName);
                            }
                        }

                        yield return new WaitForSeconds(0.1f);
                        wait += 0.1f;
                    }

                    inFire += sawFire.Count;
                    burnedTotal += burned.Count;
                    var ranOff = new List<string>();
                    foreach (Citizen c in settlers)
                    {
                        if (c == null || c.Body == null)
                            continue;

                        // A settler never seen fleeing counts as didn't run and skips the stopping
                        // checks.
                        if (fled.Contains(c.CitizenName) == false)
                        {
                            didntRun++;
                            ranOff.Add(c.CitizenName + " didn't run");
                            continue;
                        }

                        Vector3 at = c.transform.position;
                        // Stopped means slower than 0.3 m/s, within 10.5 m of the hall's centre on
                        // XZ, and clear of this one fire ring by RescueSpot.ClearOfFires.
                        bool still = c.Body.GetVelocity().magnitude < 0.3f;
                        bool inHall = Utils.DistanceXZ(at, hall) <= 10.5f;
                        bool clear = RescueSpot.ClearOfFires(at.x, at.z, new[] { new FireRing(pit.Position.x, pit.Position.z, pit.Radius) });
                        if (still == false || inHall == false || clear == false)
                        {
                            notStopped++;
                            ranOff.Add((c.CitizenName + " " +
                                (still == false ? "still moving, " : "") +
                                (inHall == false ? "far from the hall, " : "") +
                                (clear == false ? "by the fire, " : "")).TrimEnd(' ', ','));
                        }
                    }

                    string stopped = string.Join(", ", settlers.Where(s => s != null).Select(s =>
                        $"{s.CitizenName} {Utils.DistanceXZ(s.transform.position, hall):0.0} m from the hall, {Utils.DistanceXZ(s.transform.position, pit.Position):0.0} m from the fire"));
                    Log.Info($"vc_fleefiretest: round {i}: ran {fled.Count} of {settlers.Count}, in the fire {sawFire.Count} ({string.Join(", ", sawFire)}), " +
                        $"burned {burned.Count} ({string.Join(", ", burned)}), not stopped by the hall {string.Join("; ", ranOff)}; they stopped: {stopped}");

                    // Burning is removed and health refilled after each round, so one round's
                    // burns and damage don't carry into the next.
                    foreach (Citizen c in settlers)
                    {
                        SEMan sem = c != null && c.Body != null ? c.Body.GetSEMan() : null;
                        if (sem != null)
                            sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                        if (c != null && c.Body != null)
                            c.Body.SetHealth(c.Body.GetMaxHealth());
                    }
                }

                bool ok = didntRun == 0 && inFire == 0 && burnedTotal == 0 && notStopped == 0;
                Log.Event($"vc_fleefiretest: {(ok ? "PASS" : "FAIL")} settlers running to the hall from beyond its fire stop clear of it " +
                    $"({Rounds} rounds of {settlers.Count}: in the fire {inFire}, burned {burnedTotal}, didn't run {didntRun}, not stopped by the hall {notStopped})");
            }
            finally
            {
                // Removes the hall and the troll whether the run passed, failed setup or threw.
                foreach (GameObject go in placed)
                {
                    if (go != null)
                        FleeFireTest.Remove(go);
                }

                ColonyConfig.NewcomersWalkIn.Value = wasWalkIn;
                // Turns the time override off only while EnvMan still exists; the debug time value
                // is left as set.
                if (EnvMan.instance != null)
                    EnvMan.instance.m_debugTimeOfDay = false;
                var lp = Player.m_localPlayer;
                if (lp != null && lp.InGodMode() != godWas)
                    lp.SetGodMode(godWas);
                Log.Event("vc_fleefiretest: done");
            }
        }
    }
}
