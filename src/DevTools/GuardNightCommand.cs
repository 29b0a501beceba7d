/*
 * Runs the night trial as a coroutine started from a console command. It founds a colony under
 * held daytime, finishes a Longhouse and a Watchtower, and waits for an armed guard. It then
 * switches to night, cuts the guard's health and watches the guard's job and status as they heal.
 * A single polling loop records the retreat flag, the statuses seen, the last status below 80% and
 * the times of healing and return, and the five checks are scored from those afterwards. The
 * finally block restores the walk-in setting and time of day and wipes the colonies round the
 * starting point.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    // Sets up one trial (vc_guardnight): a founded colony near the player with a Town Hall, a
    // Longhouse (the colony's beds) and a Watchtower whose guard is armed, then night falls and
    // the guard is hurt to twenty percent with nothing about: they must go off duty and rest,
    // and once mended to eighty percent they must be back on duty within a minute. The tool
    // removes everything it made.
    internal sealed class GuardNightCommand : ConsoleCommand
    {
        public override string Name => "vc_guardnight";
        public override string Help => "VikingColonies (test worlds): a colony here with a Watchtower, its guard armed, a Longhouse; at night the guard is hurt to 20% with no monster about: once healed to 80% they must be back on duty within a minute, not hurt in bed till morning. Removes what it made.";
        public override bool IsCheat => true;

        /// <summary>
        /// Starts nothing outside test worlds; otherwise it hands the trial to the plugin's
        /// coroutine runner and returns at once.
        /// </summary>
        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_guardnight: test worlds only");
                return;
            }
            Plugin.Instance.StartCoroutine(GuardNightTest.Run(player));
        }
    }

    internal static class GuardNightTest
    {
        private const float HealedWait = 60f;   // how long the guard has to be back on the tower once healed
        private const float HurtWait = 240f;    // how long the whole thing may take
        /// <summary>
        /// Tallies for the current run, reset at its start and reported in the finally block.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        public static System.Collections.IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_guardnight: starting");

            if (!player.InGodMode()) player.SetGodMode(true);
            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            // Right comes from up crossed with the flattened forward, which gives a level unit
            // vector at right angles to it.
            Vector3 right = Vector3.Cross(Vector3.up, forward);

            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;
            var buildings = new System.Collections.Generic.List<ColonyBuilding>();
            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;   // the roster is this test's own
                EnvMan.instance.m_debugTimeOfDay = true;      // hold daytime while it founds
                EnvMan.instance.m_debugTime = 0.5f;
                DevHelpers.ClearMonsters(origin, 90f, true);

                ColonyBuilding townHall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + forward * 8f, Quaternion.LookRotation(forward), player.GetPlayerID());
                if (townHall != null) buildings.Add(townHall);
                DevHelpers.KeepNothing(townHall);
                TownHallModule hall = townHall != null ? townHall.GetComponent<TownHallModule>() : null;
                float elapsed = 0f;
                // Up to 20 s for founding; a timeout falls through without a check.
                while (hall != null && !hall.Founded && elapsed < 20f) { yield return new WaitForSeconds(0.5f); elapsed += 0.5f; }
                DevHelpers.EndFirstDays(townHall != null ? townHall.ColonyId : "");

                // A Longhouse on one side of the square (the beds) and a Watchtower on the
                // other; both are finished at once.
                ColonyBuilding longhouse = townHall == null ? null : DevHelpers.Place(BuildingTypes.Longhouse.PrefabName, townHall.transform.position - forward * 16f - right * 14f, townHall.transform.rotation, player.GetPlayerID());
                if (longhouse != null) buildings.Add(longhouse);
                ColonyBuilding watchtower = townHall == null ? null : DevHelpers.Place(BuildingTypes.Watchtower.PrefabName, townHall.transform.position + forward * 16f + right * 18f, townHall.transform.rotation, player.GetPlayerID());
                if (watchtower != null) buildings.Add(watchtower);
                // Each site in turn gets up to 15 s for an order, since FinishNow is only called
                // once one exists, then up to 40 s to report built. A null site passes through
                // with no wait.
                foreach (ColonyBuilding site in new[] { longhouse, watchtower })
                {
                    ConstructionModule construction = site != null ? site.GetComponent<ConstructionModule>() : null;
                    elapsed = 0f;
                    while (construction != null && construction.Order == null && elapsed < 15f) { yield return new WaitForSeconds(0.5f); elapsed += 0.5f; }
                    if (construction != null && construction.Order != null) construction.FinishNow();
                    elapsed = 0f;
                    while (construction != null && !construction.IsBuilt && elapsed < 40f) { yield return new WaitForSeconds(0.5f); elapsed += 0.5f; }
                }

                // The guard: whoever walks to the Watchtower, somebody with a weapon in its chest.
                WorkerModule work = watchtower != null ? watchtower.GetComponent<WorkerModule>() : null;
                // A Watchtower missing its worker module or its container ends the run at check 1.
                Inventory chest = watchtower != null ? watchtower.GetComponent<Container>()?.GetInventory() : null;
                if (work == null || chest == null)
                {
                    Check(1, "The Watchtower stands with its chest", false);
                    yield break;
                }
                chest.AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
                Citizen guard = null;
                GuardJob job = null;
                elapsed = 0f;
                // Up to 90 s. The loop leaves as soon as an armed GuardJob is found, without
                // waiting that round.
                while (job == null && elapsed < 90f)
                {
                    if (work.FindWorker(out Citizen found, out _) == WorkerModule.WorkerState.Loaded && found != null && found.Body != null)
                    {
                        guard = found;
                        job = found.GetComponent<CitizenAI>()?.JobForTest as GuardJob;
                    }
                    if (job != null && !job.Armed) job = null;   // taken before the club, read again
                    if (job == null) yield return new WaitForSeconds(0.5f);
                    elapsed += 0.5f;
                }
                Check(1, "The Watchtower has an armed guard (" + (guard != null ? guard.CitizenName : "none") + ")", job != null);
                if (job == null) yield break;

                // Night falls; then the ground round the colony is cleared of monsters.
                EnvMan.instance.m_debugTime = 0.95f;
                // The monster clearing comes after the 15 s wait, so it also catches monsters
                // present once night has set in.
                yield return new WaitForSeconds(15f);
                DevHelpers.ClearMonsters(origin, 120f, true);

                guard.Body.SetHealth(guard.Body.GetMaxHealth() * 0.20f);
                // Logs the status right after the hit, as a baseline for the statuses collected
                // below.
                Log.Event("vc_guardnight: " + guard.CitizenName + " hurt to 20% at night, status '" + guard.Status + "'");

                // Set once the job reports Retreating at any poll, and never cleared.
                bool sawHurt = false;
                var statuses = new System.Collections.Generic.HashSet<string>();
                float healedAt = -1f;       // seconds from the hurt until healed to 80%
                // Seconds from the hurt until the retreat flag clears after healing; -1 if it
                // never does.
                float backAt = -1f;
                float start = Time.time;
                // Raw status key at the last poll below 80% before healing; null if no such poll
                // happened.
                string lastHurtStatus = null;
                elapsed = 0f;
                // Ends early when the guard or job is gone, when the flag clears after healing, or
                // when HealedWait (60 s) passes after healing; otherwise it stops at HurtWait (240
                // s).
                while (elapsed < HurtWait)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (guard == null || job == null) break;
                    DevHelpers.ClearMonsters(origin, 120f, true);   // nothing pulls the guard off the beds
                    sawHurt |= job.Retreating;
                    // Statuses are stored localized, so the log reads as players see them; a null
                    // status is stored as empty.
                    statuses.Add(Localization.instance.Localize(guard.Status ?? ""));
                    float hp = guard.Body.GetHealthPercentage();
                    // The status is recorded before healedAt is set, so the poll that first reads
                    // 80% is not counted as a hurt status.
                    if (healedAt < 0f && hp < 0.8f) lastHurtStatus = guard.Status ?? "";
                    if (healedAt < 0f && hp >= 0.8f) healedAt = Time.time - start;
                    // For example, healed at 100 s with the flag clear at 130 s gives backAt 130,
                    // which passes check 4 because 130 − 100 ≤ 60.
                    if (healedAt >= 0f && !job.Retreating) { backAt = Time.time - start; break; }
                    if (healedAt >= 0f && Time.time - start - healedAt > HealedWait) break;
                    // Elapsed steps in halves from 0, so Repeat is 0 at 0, 15, 30 s and so on, and
                    // a progress line is logged then.
                    if (Mathf.Repeat((float)elapsed, 15f) < 0.01f)
                        Log.Event("vc_guardnight: at " + elapsed.ToString("0") + " s " + guard.CitizenName + " at " + (hp * 100f).ToString("0") + "%, hurt " + job.Retreating + ", status '" + guard.Status + "'");
                    elapsed += 0.5f;
                }
                Check(2, "The hurt guard went off duty (" + sawHurt + "; seen as: " + string.Join(", ", statuses) + ")", sawHurt);
                // Fails when healing never came or no poll caught the guard below 80%. The
                // comparison is on the raw key because lastHurtStatus is stored unlocalized.
                bool restedInHurt = healedAt >= 0f && lastHurtStatus != null
                    && !lastHurtStatus.StartsWith("$vc_status_resting_hurt", System.StringComparison.Ordinal);
                Check(3, "Healed while sheltering or in bed, not in the job's own rest (the last status under 80%: '" + (lastHurtStatus ?? "none") + "')", restedInHurt);
                Check(4, "Healed to 80% (after " + (healedAt < 0f ? "never" : healedAt.ToString("0") + " s") + "), the guard's hurt mark is gone within " + HealedWait.ToString("0") + " s "
                    + "(" + (backAt < 0f ? "not" : "after " + backAt.ToString("0") + " s") + "; hurt still " + (job != null && job.Retreating) + ", status '" + (guard != null ? guard.Status : "-") + "')",
                    healedAt >= 0f && backAt >= 0f && backAt - healedAt <= HealedWait);

                // Back on duty reads as a duty status other than the hurt rest; it is re-read
                // every half second for up to twenty seconds.
                bool onDuty = false;
                elapsed = 0f;
                // Runs only if the flag cleared. Between reads it clears monsters again so nothing
                // draws the guard away.
                while (backAt >= 0f && guard != null && elapsed < 20f && !onDuty)
                {
                    string status = guard.Status ?? "";
                    onDuty = GuardDuty.OnDutyStatus(status) && !status.StartsWith("$vc_status_resting_hurt", System.StringComparison.Ordinal);
                    // No wait after a passing read, so the loop exits on that pass.
                    if (!onDuty) { DevHelpers.ClearMonsters(origin, 120f, true); yield return new WaitForSeconds(0.5f); }
                    elapsed += 0.5f;
                }
                Check(5, "The healed guard is back on duty within 20 s of the mark going (status '" + (guard != null ? guard.Status : "-") + "')", onDuty);
            }
            finally
            {
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                // Releases the held time of day, so the world's clock runs again.
                EnvMan.instance.m_debugTimeOfDay = false;
                string removed = DevHelpers.WipeColonies(origin, 70f);   // the colony founded here is the test's own
                Log.Event("vc_guardnight: removed what it made: " + removed);
                Log.Event("vc_guardnight: done " + s_pass + " passed, " + s_fail + " failed");
            }
        }

        /// <summary>
        /// Counts the result and logs it with its check number as PASS or FAIL.
        /// </summary>
        private static void Check(int n, string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_guardnight: check " + n + " " + (ok ? "PASS" : "FAIL") + " " + what);
        }
    }
}
