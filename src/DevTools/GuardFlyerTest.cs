/*
 * Builds a colony beside the player and waits until its Watchtower has an armed warrior on watch.
 * It then puts a flying Deathsquito by his post and logs whether he targets it within TakeSeconds
 * and whether it dies within FellSeconds. Every step polls each half second up to a cap, so a
 * stalled step ends in a failed check instead of hanging. The finally block restores the walk-in
 * setting and removes every citizen, creature and building made during the run. Citizens are
 * judged against those present before it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using Jotunn.Entities;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// <c>vc_guardflyer</c>: does the Watchtower's guard fight a flyer at his post?
    /// A Town Hall, the tower founded a short way off, its warrior taken on there; then a
    /// Deathsquito is put down on his post's side of the tower. The warrior should go for it
    /// within forty seconds, and it should fall within ninety. What the test made is removed.
    /// </summary>
    internal sealed class GuardFlyerCommand : ConsoleCommand
    {
        public override string Name => "vc_guardflyer";
        public override string Help => "VikingColonies (test worlds): a Town Hall, a Watchtower with a warrior and a Deathsquito by its post; does the guard fight it? Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                Construction.BuildCommand.Print("vc_guardflyer: test worlds only");
                return;
            }
            Plugin.Instance.StartCoroutine(GuardFlyerTest.Run(player));
        }
    }

    internal static class GuardFlyerTest
    {
        private const float SquitoOut = 6f;
        private const float TakeSeconds = 40f;
        private const float FellSeconds = 90f;
        /// <summary>
        /// This Harmony field reference reaches MonsterAI's private target field, so KeepOn can
        /// write it directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> s_target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// If no such method is found this is null, and KeepOn then skips the alerting.
        /// </summary>
        private static readonly MethodInfo s_setAlerted = AccessTools.Method(typeof(MonsterAI), "SetAlerted");
        /// <summary>
        /// These are static tallies, zeroed at each run's start and logged when it ends.
        /// </summary>
        private static int s_pass, s_fail;

        /// Set the warrior back as its target and on edge (it maintains neither reliably while a
        /// citizen), once a second.
        private static void KeepOn(Character squito, Character guard)
        {
            // Nothing is set unless the Deathsquito's AI is a MonsterAI and a guard is given.
            var ai = squito != null ? squito.GetBaseAI() as MonsterAI : null;
            if (ai == null || guard == null) return;
            // The target is written only when it differs, so a target already held is left alone.
            if (ai.GetTargetCreature() != guard) s_target(ai) = guard;
            if (!ai.IsAlerted()) s_setAlerted?.Invoke(ai, new object[] { true });
        }

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_guardflyer: starting");
            if (!player.InGodMode()) player.SetGodMode(true);
            // Pins the time of day to a fixed debug value for the whole run.
            bool debugTimeWas = EnvMan.instance.m_debugTimeOfDay;
            float debugTimeValueWas = EnvMan.instance.m_debugTime;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;

            Vector3 origin = player.transform.position;
            // Both directions are flattened to the ground plane, so placements do not depend on
            // where the player looks up or down.
            Vector3 forward = player.transform.forward; forward.y = 0f; forward.Normalize();
            Vector3 right = player.transform.right; right.y = 0f; right.Normalize();
            // These are the Ids of citizens already present; the finally removes only citizens not
            // in this set.
            var before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
            var spawned = new List<GameObject>();
            var buildings = new List<ColonyBuilding>();
            // The setting is saved so the finally can restore it; during the run newcomers do not
            // walk in.
            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;
            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(origin, 90f);

                // The Town Hall goes 8 m ahead, facing the player's flattened direction, and is
                // owned by the player.
                var hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + forward * 8f,
                    Quaternion.LookRotation(forward), player.GetPlayerID());
                if (hall != null) buildings.Add(hall);
                DevHelpers.KeepNothing(hall);
                var townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float w = 0f;
                // The hall gets up to 20 s to be founded; on a timeout the run carries on, and
                // later waits fail on their own.
                while (townHall != null && !townHall.Founded && w < 20f) { yield return new WaitForSeconds(0.5f); w += 0.5f; }
                // An empty colony id is passed when no hall was placed.
                DevHelpers.EndFirstDays(hall != null ? hall.ColonyId : "");
                var tower = hall == null ? null : DevHelpers.Place(BuildingTypes.Watchtower.PrefabName,
                    hall.transform.position + forward * 16f + right * 18f, hall.transform.rotation, player.GetPlayerID());
                if (tower != null) buildings.Add(tower);
                var site = tower != null ? tower.GetComponent<ConstructionModule>() : null;
                w = 0f;
                // FinishNow is called only once the build order exists; the site then has up to
                // TakeSeconds to report itself built.
                while (site != null && site.Order == null && w < 15f) { yield return new WaitForSeconds(0.5f); w += 0.5f; }
                if (site != null && site.Order != null) site.FinishNow();
                w = 0f;
                while (site != null && !site.IsBuilt && w < TakeSeconds) { yield return new WaitForSeconds(0.5f); w += 0.5f; }

                // A warrior, weapon at the door, brought out.
                Citizen guard = null; GuardJob job = null;
                var work = tower != null ? tower.GetComponent<WorkerModule>() : null;
                // What he turns out with: a club in the tower's chest.
                if (tower != null) tower.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
                w = 0f;
                while (work != null && job == null && w < FellSeconds)
                {
                    // A worker counts only once he is loaded and has a body; his job is read
                    // through the test hook.
                    if (work.FindWorker(out var c, out _) == WorkerModule.WorkerState.Loaded && c != null && c.Body != null)
                    { guard = c; job = guard.GetComponent<AI.CitizenAI>()?.JobForTest as GuardJob; }
                    // Only an armed guard counts; keep waiting until he is.
                    if (job == null || !job.Armed) job = null;
                    // Once an armed guard is found there is no wait, so the loop ends; otherwise
                    // it polls every half second up to FellSeconds.
                    if (job == null) yield return new WaitForSeconds(0.5f);
                    w += 0.5f;
                }
                // Guard can be set while job is null when the warrior never became armed; his name
                // then appears in the failure.
                if (guard == null || job == null)
                {
                    Check(1, "The Watchtower has an armed warrior (" + (guard != null ? guard.CitizenName : "none") + ")", false);
                    yield break;
                }
                // And the warrior is kept well: no rounds for a long while, on watch at his post,
                // and back on his feet.
                job.NoRoundsForTest(900f);
                w = 0f;
                while (!job.OnWatchForTest && w < TakeSeconds) { yield return new WaitForSeconds(0.5f); w += 0.5f; }
                yield return new WaitForSeconds(2f);   // the post check behind the shot
                // Max health is raised to at least 500 and filled; the loop below refills it
                // whenever it drops under 100.
                guard.Body.SetMaxHealth(Mathf.Max(guard.Body.GetMaxHealth(), 500f));
                guard.Body.SetHealth(guard.Body.GetMaxHealth());

                // Which side his post is on: the Deathsquito is put down out on that side,
                // a metre and a half over the ground.
                Vector3 at = guard.Body.transform.position;
                // This is the horizontal direction from the tower to the guard. With the guard 3 m
                // east of the tower, the Deathsquito goes 6 m further east, 9 m from the tower. If
                // the guard is under 0.5 m away (0.25 squared), the tower's forward is used.
                Vector3 outside = at - tower.transform.position; outside.y = 0f;
                outside = outside.sqrMagnitude > 0.25f ? outside.normalized : tower.transform.forward;
                // Clear the spot of monsters first, keeping the citizens.
                DevHelpers.ClearMonsters(tower.transform.position, 60f);
                Vector3 over = at + outside * 6f;
                // The height is 1.5 m above the ground at that spot, not above the guard's height.
                over.y = ZoneSystem.instance.GetGroundHeight(over) + 1.5f;
                var squito = DevHelpers.Spawn("Deathsquito", over)?.GetComponent<Character>();
                if (squito != null) spawned.Add(squito.gameObject);
                // The Deathsquito is aimed at the guard at once, before the first check, and again
                // every half second below.
                KeepOn(squito, guard.Body);
                Check(1, "A Deathsquito by the post of an armed warrior (" + guard.CitizenName + ", " + (squito != null ? (squito.IsFlying() ? "flying" : "not flying") : "none") + ")",
                    squito != null && squito.IsFlying());
                // Without a Deathsquito nothing is left to test; the finally still cleans up.
                if (squito == null) yield break;

                float takenAt = -1f;
                float lastUp = -1f;
                float start = Time.time;
                bool fell = false;
                w = 0f;
                while (w < FellSeconds && !fell)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (guard == null || guard.Body == null) break;
                    if (guard.Body.GetHealth() < 100f) guard.Body.SetHealth(guard.Body.GetMaxHealth());
                    // A destroyed object compares equal to null in Unity, so a removed body also
                    // counts as fallen.
                    fell = squito == null || squito.IsDead();
                    if (!fell) KeepOn(squito, guard.Body);
                    // The height is measured only while the Deathsquito is alive, so the report
                    // gives its height at the last look before it fell.
                    if (!fell) lastUp = squito.transform.position.y - ZoneSystem.instance.GetGroundHeight(squito.transform.position);
                    // This is recorded once, in Time.time seconds since the start, the first time
                    // the guard's job targets the Deathsquito.
                    if (!fell && takenAt < 0f && job.TargetForTest == squito) takenAt = Time.time - start;
                    // w times 2 counts half-second ticks; every twentieth tick, 10 s apart from 0,
                    // logs a status line.
                    if ((int)(w * 2f) % 20 == 0 && !fell)
                    {
                        Vector3 pos = squito.transform.position;
                        var after = squito.GetBaseAI()?.GetTargetCreature();
                        Log.Event($"vc_guardflyer: t={w:0} target {(job.TargetForTest == squito ? "the Deathsquito" : job.TargetForTest == null ? "none" : job.TargetForTest.m_name)}, " +
                            $"Deathsquito {Utils.DistanceXZ(pos, guard.Body.transform.position):0.0} m off, {pos.y - ZoneSystem.instance.GetGroundHeight(pos):0.0} m up, after {(after == null ? "nobody" : after.m_name)}, health {squito.GetHealth():0}");
                    }
                    w += 0.5f;
                }
                // This fails if the guard never targeted the Deathsquito or did so after
                // TakeSeconds.
                Check(2, $"The warrior goes for the Deathsquito within {TakeSeconds:0} s ({(takenAt < 0f ? "never" : $"after {takenAt:0} s")})",
                    takenAt >= 0f && takenAt <= TakeSeconds);
                Check(3, $"The Deathsquito falls within {FellSeconds:0} s ({(fell ? $"fell, {lastUp:0.0} m up at the last look" : $"still flying, health {squito.GetHealth():0}")})", fell);
            }
            finally
            {
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                EnvMan.instance.m_debugTimeOfDay = debugTimeWas;
                EnvMan.instance.m_debugTime = debugTimeValueWas;
                // Only citizens whose Id was absent before the run are removed.
                foreach (var c in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList()) Remove(c.gameObject);
                foreach (var go in spawned.Where(g => g != null)) Remove(go);
                foreach (var b in buildings.Where(b => b != null)) Remove(b.gameObject);
                Log.Event($"vc_guardflyer: done {s_pass} passed, {s_fail} failed");
            }
        }

        private static void Remove(GameObject go) => TestKit.Remove(go);

        private static void Check(int n, string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event($"vc_guardflyer: {(ok ? "PASS" : "FAIL")} {n}. {what}");
        }
    }
}
