/*
 * Runs a scripted in-game check of the early knock-out rules and logs a PASS or FAIL line for each
 * step. Run and TryFinds are coroutines that set up a camp next to the player and stage falls.
 * They then poll game state on timers and finish by destroying everything they spawned. Run goes
 * through recovery, help up, fire, water, a session with a second player through TwoComputers, and
 * the Longhouse that ends the first days. Both entry points share the pass and fail counters
 * through Check and use the same helpers for placing, spawning and striking.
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
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools.Peers;

namespace VikingColonies.DevTools;

/// <summary>
/// 'vc_firstdaystest'. A settler falls in the first days and is knocked out, can be helped up, gets
/// up only once calm, is put clear of the fire, or ashore if they fall in the water, goes home rested
/// and back to work, a line in the Saga once; two computers see the same; after the first days, which
/// a built Longhouse ends, a fall is a death.
/// </summary>
internal static class FirstDaysTest
{
    /// <summary>
    /// Shared by Run and TryFinds. Each run zeroes both at its start and logs the totals in its
    /// finally block.
    /// </summary>
    private static int s_pass;
    private static int s_fail;

    /// <summary>
    /// The smallest XZ distance in metres that TryFinds accepts between any two founders' first
    /// sightings.
    /// </summary>
    private const float FoundersApart = 6f;

    /// <summary>
    /// Every wait is a yield inside the try, so the finally block also runs on an early yield break
    /// and restores the time of day and spawned objects.
    /// </summary>
    public static IEnumerator Run(Player player)
    {
        s_pass = s_fail = 0;
        Log.Event("vc_firstdaystest: starting");
        if (!player.InGodMode())
        {
            player.SetGodMode(true);
        }

        // The time of day is frozen at 0.4 for the whole run so it cannot change between steps.
        // The finally block switches the override off again.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.4f;

        Vector3 origin = player.transform.position;
        Vector3 forward = player.transform.forward;
        Vector3 right = player.transform.right;
        // The directions are flattened and normalised so every offset below stays horizontal.
        // OnGround then sets the height.
        forward.y = right.y = 0f;
        forward.Normalize();
        right.Normalize();
        var facing = Quaternion.LookRotation(forward);

        // Everything spawned goes into this list so the finally block can destroy it. An object
        // removed earlier by hand must be taken out of the list first.
        var made = new List<GameObject>();
        try
        {
            DevHelpers.ClearMonsters(origin, 90f, true);

            ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName,
                OnGround(origin + (forward * 8f)), facing, player.GetPlayerID(), 0f);
            if (hall != null)
            {
                made.Add(hall.gameObject);
            }

            DevHelpers.KeepNothing(hall);
            TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
            // Polls every 0.5 s for up to 20 s. The test goes on even if the camp is never marked
            // founded, and the founder count below decides.
            float waited = 0f;
            while (townHall != null && !townHall.Founded && waited < 20f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }

            var founders = new List<Citizen>();
            waited = 0f;
            // The list is rebuilt on every poll, for up to 40 s, from citizens of this colony that
            // have a body. Fewer than two founders ends the run with one failed check.
            while (townHall != null && founders.Count < 2 && waited < 40f)
            {
                yield return new WaitForSeconds(0.5f);
                founders = Citizen.All.Where(c => c != null && c.ColonyId == hall.ColonyId
                    && c.Body != null).ToList();
                waited += 0.5f;
            }

            if (founders.Count < 2)
            {
                Check($"A camp is founded with two founders or more ({founders.Count})", false);
                yield break;
            }

            yield return new WaitForSeconds(3f);
            string colony = hall.ColonyId;
            // The roster counts every citizen of the colony, with or without a body, so the later
            // check can show that a knock-out removes no one.
            int roster = Citizen.All.Count(c => c != null && c.ColonyId == colony);

            Citizen astrid = founders[0];
            Citizen other = founders[1];
            // Put the others well away from the arena.
            foreach (Citizen extra in founders.Skip(1))
            {
                // Skip(1) includes the second founder, so that founder is also sent 25 m to the
                // hall's left until the fire step needs them.
                extra.GetComponent<CitizenAI>()?.PlaceForTest(OnGround(hall.transform.position - (right * 25f)));
            }

            // The first founder goes to the arena, the player a little way off.
            Vector3 arena = OnGround(origin + (right * 14f));
            astrid.GetComponent<CitizenAI>()?.PlaceForTest(arena);
            player.transform.position = OnGround(arena - (right * 12f));
            yield return new WaitForSeconds(1f);

            // The monster is spawned 3 m in front of the arena. Its private target field is set to
            // the founder and it is alerted, so it goes for the founder at once. If the SetAlerted
            // method was not found, that call is skipped.
            Character dwarf = Spawn("Greydwarf", OnGround(arena + (forward * 3f)), made);
            var brain = dwarf != null ? dwarf.GetComponent<MonsterAI>() : null;
            if (brain != null)
            {
                s_target(brain) = astrid.Body;
                s_setAlerted?.Invoke(brain, new object[] { true });
            }

            // The last death report is kept here. The knock-out counts as a death only if this
            // text changes.
            string deathBefore = SettlerDeaths.LastReport;
            yield return new WaitForSeconds(0.5f);
            astrid.Body.Damage(Blow(astrid, dwarf));
            // The recovery time further down is measured from this moment, so it includes the
            // waits that come between.
            float knockedAt = Time.time;
            yield return new WaitForSeconds(2f);

            // Alive means knocked out here, and the check also needs the Downed flag and the
            // knocked-out status key. If the founder died, every later step would use a dead body,
            // so the run stops.
            bool down = astrid != null && astrid.Body != null && !astrid.Body.IsDead();
            Check($"A founder's fall in the first days is a knock-out ({astrid.CitizenName}: alive {down}, " +
                  $"down {down && astrid.Downed}, " +
                  $"status {(down ? astrid.Status : "-")}, no death line {SettlerDeaths.LastReport == deathBefore})",
                down && astrid.Downed && astrid.Status == "$vc_status_knocked_out"
                    && SettlerDeaths.LastReport == deathBefore);
            if (!down)
            {
                yield break;
            }

            Check($"The roster is unchanged ({roster} then {Citizen.All.Count(c => c != null && c.ColonyId == colony)})",
                Citizen.All.Count(c => c != null && c.ColonyId == colony) == roster);

            // While down, the Greydwarf forgets the downed one, soon.
            float left = -1f;
            // Polls every 0.5 s for up to 6 s. left keeps the time at which the target field first
            // stops pointing at the founder, and stays -1 if it never does. Example: a change seen
            // on the third poll gives 1.0 s.
            waited = 0f;
            while (brain != null && waited < 6f)
            {
                if (s_target(brain) != astrid.Body)
                {
                    left = waited;
                    break;
                }
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            Check($"The Greydwarf leaves a downed settler within a few seconds (left at {left:0.0} s)",
                brain != null && left >= 0f);

            // Down, the blows do nothing.
            float half = astrid.Body.GetMaxHealth() * 0.5f;
            astrid.Body.SetHealth(half);
            astrid.Body.Damage(Blow(astrid, dwarf, 5f));
            yield return new WaitForSeconds(1f);
            Check($"Nothing hurts them while down (health {astrid.Body.GetHealth():0.0} of {half:0.0})",
                astrid.Downed && astrid.Body.GetHealth() >= half - 0.01f);

            // The knocked entries that name this founder must number exactly one after the first
            // fall.
            Check($"The Saga says it once ({SagaCount(hall, "knocked", astrid.CitizenName)})",
                SagaCount(hall, "knocked", astrid.CitizenName) == 1);

            // Calm again: up after thirty seconds or more, then home, rested and back at work.
            Remove(dwarf);
            // Waits up to 60 s after the monster is gone. upAt is time since knockedAt, and the
            // pass bound of 29 s leaves one second of slack under thirty. Health must also be back
            // to a quarter or more.
            float upAt = -1f;
            waited = 0f;
            while (waited < 60f)
            {
                yield return new WaitForSeconds(0.5f);
                if (!astrid.Downed)
                {
                    upAt = Time.time - knockedAt;
                    break;
                }
                waited += 0.5f;
            }
            Check($"Up once calm, after 30 s and more (at about {upAt:0} s, " +
                  $"health {astrid.Body.GetHealthPercentage():0.00})",
                upAt >= 29f && astrid.Body.GetHealthPercentage() >= 0.24f);

            var ai = astrid.GetComponent<CitizenAI>();
            bool home = false;
            bool rested = false;
            // down is reused here to mean the founder is back in the Up phase. rested and home
            // latch true once seen, and the loop ends when Up is reached or after 240 s.
            down = false;
            waited = 0f;
            while (waited < 240f && !down)
            {
                yield return new WaitForSeconds(1f);
                if (ai.KnockPhaseNow == KnockPhase.Resting)
                {
                    rested = true;
                }
                // Within 9 m of the hall counts as home.
                if (Vector3.Distance(astrid.transform.position, hall.transform.position) < 9f)
                {
                    home = true;
                }
                down = ai.KnockPhaseNow == KnockPhase.Up;
                waited += 1f;
            }
            Check($"Home, rested and back at work (home {home}, rested {rested}, at work {down}, " +
                  $"health {astrid.Body.GetHealthPercentage():0.00})",
                home && rested && down && astrid.Body.GetHealthPercentage() >= 0.74f);

            // A second fall the same first day: one knock-out line all day, and they can be helped up.
            astrid.Body.Damage(Blow(astrid, null));
            yield return new WaitForSeconds(1.5f);
            // Still the same first day, so the knocked count stays at one after the second fall.
            Check($"Down again the same day: the Saga still once ({SagaCount(hall, "knocked", astrid.CitizenName)})",
                astrid.Downed && SagaCount(hall, "knocked", astrid.CitizenName) == 1);

            astrid.AskHelpUp();
            yield return new WaitForSeconds(1.5f);
            Check($"E helps them up at once (down {astrid.Downed}, phase {ai.KnockPhaseNow})",
                !astrid.Downed && ai.KnockPhaseNow != KnockPhase.Down);

            // Knocked out beside a fire pit: put clear of it.
            var otherAi = other.GetComponent<CitizenAI>();
            // The fire pit sits 6 m in front of the arena and the second founder stands 0.6 m to
            // its right. After the fall they must lie more than 1.5 m away, measured in XZ only.
            Vector3 fireAt = OnGround(arena + (forward * 6f));
            GameObject fire = DevHelpers.Spawn("fire_pit", fireAt);
            if (fire != null)
            {
                made.Add(fire);
            }
            otherAi?.PlaceForTest(fireAt + (right * 0.6f));
            yield return new WaitForSeconds(1.5f);
            other.Body.Damage(Blow(other, null));
            yield return new WaitForSeconds(1.5f);
            float fromFire = Utils.DistanceXZ(other.transform.position, fireAt);
            Check($"Down by a fire, put clear of it ({other.CitizenName}: down {other.Downed}, " +
                  $"{fromFire:0.0} m from the fire)",
                other.Downed && fromFire > 1.5f);
            // Helped up again so that the next step starts with the settler standing.
            other.AskHelpUp();
            yield return new WaitForSeconds(1.5f);

            // Knocked out in the water: carried ashore. Only when there is water near enough to test.
            Vector3? water = FindWater(origin, 150f);
            if (water.HasValue)
            {
                otherAi?.PlaceForTest(water.Value);
                yield return new WaitForSeconds(1f);
                other.Body.Damage(Blow(other, null));
                yield return new WaitForSeconds(1.5f);
                Vector3 at = other.transform.position;
                // The point counts as dry when the ground under it is at or above the water level.
                // OnGround and FindWater both use ground height, so a point in water has ground
                // below the surface.
                bool dry = ZoneSystem.instance.GetGroundHeight(at) >= ZoneSystem.instance.m_waterLevel;
                Check($"Down in water, put on dry ground ({other.CitizenName}: down {other.Downed}, " +
                      $"ground {ZoneSystem.instance.GetGroundHeight(at) - ZoneSystem.instance.m_waterLevel:0.0} m " +
                      $"over the water)", other.Downed && dry);
                other.AskHelpUp();
                yield return new WaitForSeconds(1.5f);
            }
            else
            {
                Log.Event("vc_firstdaystest: no water within 150 m, the water check skipped");
            }

            // Two computers: a fall on the other computer's side, helped up from here and taken over
            // again.
            otherAi?.PlaceForTest(OnGround(hall.transform.position - (right * 25f)));
            yield return TwoComputers(player, hall, other,
                OnGround(arena - (forward * 6f)));

            // The first days end when a Longhouse is built.
            otherAi?.PlaceForTest(OnGround(hall.transform.position - (right * 25f)));
            // The Longhouse goes 14 m behind the start point. The test waits up to 15 s for a
            // construction order, finishes it at once, and then waits up to 40 s for IsBuilt.
            ColonyBuilding longhouse = DevHelpers.Place(BuildingTypes.Longhouse.PrefabName,
                OnGround(origin - (forward * 14f)), facing, player.GetPlayerID(), 0f);
            if (longhouse != null)
            {
                made.Add(longhouse.gameObject);
            }
            ConstructionModule site = longhouse != null ? longhouse.GetComponent<ConstructionModule>() : null;
            waited = 0f;
            while (site != null && site.Order == null && waited < 15f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            if (site != null && site.Order != null)
            {
                site.FinishNow();
            }
            waited = 0f;
            while (site != null && !site.IsBuilt && waited < 40f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            bool over = false;
            waited = 0f;
            // The end of the first days is read from a long on the hall's ZDO. Any value above
            // zero counts, polled for up to 15 s.
            while (waited < 15f && !over)
            {
                yield return new WaitForSeconds(0.5f);
                over = hall.GetComponent<ZNetView>().GetZDO().GetLong("vc_first_days_over") > 0L;
                waited += 0.5f;
            }
            Check("A built Longhouse ends the first days", over);

            // It stays over, even if the Longhouse is taken down again.
            if (longhouse != null)
            {
                // Taken out of the made list before it is destroyed, so the finally block does not
                // destroy it a second time.
                made.Remove(longhouse.gameObject);
                ZNetScene.instance.Destroy(longhouse.gameObject);
            }
            yield return new WaitForSeconds(4f);
            Check("Its Longhouse taken down, the first days stay over",
                hall.GetComponent<ZNetView>().GetZDO().GetLong("vc_first_days_over") > 0L);

            // After the first days a fall is a death: the death line comes back.
            waited = 0f;
            while (other.Downed && waited < 10f)
            {
                other.AskHelpUp();
                yield return new WaitForSeconds(1f);
                waited += 1f;
            }
            // The name is read before the fatal blow, so the message and the death-report match do
            // not need the settler to survive.
            string name = other.CitizenName;
            other.Body.Damage(Blow(other, null));
            yield return new WaitForSeconds(2f);
            // Passes only if the settler is dead or gone and the latest death report names them.
            Check($"After the first days a fall is a death ({name}: death line {SettlerDeaths.LastReport.Contains(name)})",
                (other == null || other.Body == null || other.Body.IsDead())
                    && SettlerDeaths.LastReport.Contains(name));
        }
        finally
        {
            // Runs on success, on an early yield break and when the coroutine is stopped, so
            // spawned objects and the time override never stay behind.
            foreach (GameObject g in made)
            {
                if (g != null)
                {
                    ZNetScene.instance.Destroy(g);
                }
            }
            EnvMan.instance.m_debugTimeOfDay = false;
            Log.Event($"vc_firstdaystest: done, {s_pass} passed, {s_fail} failed");
        }
    }

    /// <summary>The founders walk in from spots spread round the camp, and a Greydwarf that knocks a
    /// founder out by the camp leaves the camp's chests alone.</summary>
    public static IEnumerator TryFinds(Player player)
    {
        // Uses the same setup as Run: counters, god mode, frozen time and a hall placed 8 m ahead.
        s_pass = s_fail = 0;
        Log.Event("vc_firstdaystest: starting the try's finds");
        if (!player.InGodMode())
        {
            player.SetGodMode(true);
        }

        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.4f;

        Vector3 origin = player.transform.position;
        Vector3 forward = player.transform.forward;
        Vector3 right = player.transform.right;
        forward.y = right.y = 0f;
        forward.Normalize();
        right.Normalize();

        var made = new List<GameObject>();
        try
        {
            DevHelpers.ClearMonsters(origin, 90f, true);

            ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName,
                OnGround(origin + (forward * 8f)), Quaternion.LookRotation(forward), player.GetPlayerID(), 0f);
            if (hall != null)
            {
                made.Add(hall.gameObject);
            }

            DevHelpers.KeepNothing(hall);
            TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
            float waited = 0f;
            while (townHall != null && !townHall.Founded && waited < 20f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }

            // Where the founders first show up, watched for a few seconds.
            var firstAt = new Dictionary<Citizen, Vector3>();
            waited = 0f;
            while (hall != null && waited < 10f)
            {
                foreach (Citizen c in Citizen.All.Where(c => c != null && c.ColonyId == hall.ColonyId
                             && c.Body != null))
                {
                    if (!firstAt.ContainsKey(c))
                    {
                        firstAt[c] = c.transform.position;
                    }
                }

                if (firstAt.Count >= 4)
                {
                    break;
                }

                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
            }

            var spots = firstAt.Values.ToList();
            // The closest pair is found in XZ. With fewer than two spots it stays at
            // float.MaxValue, so the check relies on the count. Example: spots (0,0), (5,0) and
            // (0,12) give 5 m, which is under FoundersApart and fails.
            float spread = float.MaxValue;
            for (int i = 0; i < spots.Count; i++)
            {
                for (int j = i + 1; j < spots.Count; j++)
                {
                    spread = Mathf.Min(spread, Utils.DistanceXZ(spots[i], spots[j]));
                }
            }
            Check($"The founders walk in from spots spread round the camp ({spots.Count} founders, the " +
                  $"closest two {spread:0.0} m apart, {string.Join(", ", spots.Select(s => $"({s.x:0}, {s.z:0})"))})",
                spots.Count >= 2 && spread >= FoundersApart);

            var founders = firstAt.Keys.ToList();
            if (founders.Count < 2)
            {
                yield break;
            }

            waited = 0f;
            // Waits up to 90 s until no founder is still arriving, so the placements below are not
            // undone by the walk-in.
            while (waited < 90f && founders.Any(c => c != null && c.Record.Arriving))
            {
                yield return new WaitForSeconds(1f);
                waited += 1f;
            }

            // One founder beside the hall, the others well away, the player out of the way.
            Citizen downed = founders[0];
            // The downed founder stands 3 m right of the hall. The others are 30 m to its left and
            // the player 30 m behind it, so the monster has no other target near the camp.
            Vector3 side = hall.transform.position + (right * 3f);
            foreach (Citizen extra in founders.Skip(1))
            {
                extra.GetComponent<CitizenAI>()?.PlaceForTest(OnGround(hall.transform.position - (right * 30f)));
            }
            downed.GetComponent<CitizenAI>()?.PlaceForTest(OnGround(side));
            player.transform.position = OnGround(hall.transform.position - (forward * 30f));
            yield return new WaitForSeconds(1f);

            Character dwarf = Spawn("Greydwarf", OnGround(side + (forward * 2.5f)), made);
            var brain = dwarf != null ? dwarf.GetComponent<MonsterAI>() : null;
            if (brain != null)
            {
                s_target(brain) = downed.Body;
                s_setAlerted?.Invoke(brain, new object[] { true });
            }

            yield return new WaitForSeconds(0.5f);
            downed.Body.Damage(Blow(downed, dwarf));
            yield return new WaitForSeconds(1f);

            // With the founder down, the Greydwarf should not turn on the camp's chests.
            int hitsBefore = BuildingSafetyPatches.MonsterChestHitsForTest;
            string chestTarget = "";
            float closestToChest = float.MaxValue;
            waited = 0f;
            // Polls every 0.5 s for up to 40 s while the monster lives. Any static target under a
            // ColonyBuilding is recorded by name. The nearest distance to the hall is only
            // reported and is not part of the pass rule.
            while (brain != null && dwarf != null && !dwarf.IsDead() && waited < 40f)
            {
                yield return new WaitForSeconds(0.5f);
                StaticTarget aim = s_targetStatic(brain);
                if (aim != null && aim.GetComponentInParent<ColonyBuilding>() != null)
                {
                    chestTarget = aim.name;
                }
                closestToChest = Mathf.Min(closestToChest,
                    Utils.DistanceXZ(dwarf.transform.position, hall.transform.position));
                waited += 0.5f;
            }
            int chestHits = BuildingSafetyPatches.MonsterChestHitsForTest - hitsBefore;
            Check("After knocking a founder out by the camp, the Greydwarf leaves the camp's chest alone " +
                  $"(down {downed.Downed}, its target '{chestTarget}', blows on colony chests {chestHits}, " +
                  $"nearest the camp {closestToChest:0.0} m, 40 s)",
                downed.Downed && chestTarget.Length == 0 && chestHits == 0);

            Remove(dwarf);
            downed.AskHelpUp();
            yield return new WaitForSeconds(1f);
        }
        finally
        {
            foreach (GameObject g in made)
            {
                if (g != null)
                {
                    ZNetScene.instance.Destroy(g);
                }
            }
            EnvMan.instance.m_debugTimeOfDay = false;
            Log.Event($"vc_firstdaystest: done, {s_pass} passed, {s_fail} failed");
        }
    }

    /// <summary>
    /// Harmony field refs give read and write access to the private target fields of MonsterAI. The
    /// MethodInfo fields are invoked by reflection.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> s_target =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

    private static readonly MethodInfo s_setAlerted =
        AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });

    private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> s_targetStatic =
        AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");

    private static readonly MethodInfo s_checkDeath =
        AccessTools.Method(typeof(Character), "CheckDeath");

    /// <summary>Two computers: a fall on the other computer's side is a knock-out there, once, seen
    /// down here with the hover offering help up and no death line; a blow while down does nothing;
    /// E from here helps them up on theirs; taken over here while down, they lie on where they
    /// are.</summary>
    private static IEnumerator TwoComputers(Player player, ColonyBuilding hall, Citizen settler, Vector3 at)
    {
        // Back up on their feet and here.
        float waited = 0f;
        // Helps the settler up for up to 10 s, so that this step starts with them standing, and
        // then moves them and the player to the given spot.
        while (settler.Downed && waited < 10f)
        {
            settler.AskHelpUp();
            yield return new WaitForSeconds(1f);
            waited += 1f;
        }
        settler.GetComponent<CitizenAI>()?.PlaceForTest(at);
        player.transform.position = OnGround(at - (player.transform.right * 6f));
        yield return new WaitForSeconds(1.5f);

        string status;
        // Join returns null and a status text when no second player can be made. That gives one
        // failed check and ends the step.
        VirtualPeer peer = VirtualPeer.Join("Hild",
            OnGround(at + (player.transform.forward * 4f)), out status);
        if (peer == null)
        {
            Check($"Two computers: a second player joined ({status})", false);
            yield break;
        }

        var zdo = settler.GetComponent<ZNetView>().GetZDO();
        // The ZDO and this session's id are kept so the finally block can return ownership here.
        long mine = ZDOMan.GetSessionID();
        try
        {
            yield return new WaitForSeconds(2f);

            // The other computer owns the settler.
            zdo.SetOwner(peer.Uid);
            yield return new WaitForSeconds(0.5f);

            int sagaBefore = SagaCount(hall, "knocked", settler.CitizenName);
            int knocksBefore = KnockOutHooks.KnockOutsForTest;
            string deathBefore = SettlerDeaths.LastReport;
            settler.Body.Damage(Blow(settler, null));
            waited = 0f;
            // Waits frame by frame, up to 3 s, until health reaches zero or the settler is downed.
            while (waited < 3f && settler.Body.GetHealth() > 0f && !settler.Downed)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            // The death check runs on the other computer, as its owner.
            if (settler.Body != null && !settler.Body.IsDead())
            {
                peer.AsPeer(() => s_checkDeath.Invoke(settler.Body, null));
            }
            yield return new WaitForSeconds(2f);

            bool down = settler != null && settler.Body != null && !settler.Body.IsDead();
            // The hover text is read while the settler is still down, for the help-up check below.
            string heard = down ? settler.Body.GetHoverText() : "";
            // The knock-out hook must have counted exactly one new knock-out. There must be no new
            // death report, and ownership must still be with the peer.
            Check($"Two computers: down on theirs, seen down here ({settler.CitizenName}: alive {down}, " +
                  $"down {down && settler.Downed}, knocked out there {KnockOutHooks.KnockOutsForTest - knocksBefore}, " +
                  $"no death line {SettlerDeaths.LastReport == deathBefore}, owner theirs {zdo.GetOwner() == peer.Uid})",
                down && settler.Downed && KnockOutHooks.KnockOutsForTest - knocksBefore == 1
                    && SettlerDeaths.LastReport == deathBefore && zdo.GetOwner() == peer.Uid);
            if (!down)
            {
                yield break;
            }

            // The delta may be 0 or 1 because the same first day may already have its line.
            // Example: 1 before and 1 after passes, provided the total is at least one.
            Check("Two computers: the hover here offers help up, and the Saga says it once " +
                  $"({SagaCount(hall, "knocked", settler.CitizenName) - sagaBefore} new)",
                heard.Contains(Localization.instance.Localize("$vc_help_up"))
                    && SagaCount(hall, "knocked", settler.CitizenName) - sagaBefore <= 1
                    && SagaCount(hall, "knocked", settler.CitizenName) >= 1);

            // Down, the blows do nothing, here the same as there.
            float half = settler.Body.GetMaxHealth() * 0.5f;
            // Health is set on the owner's side and given 0.5 s to sync before the 5-point blow
            // from this side.
            peer.AsPeer(() => settler.Body.SetHealth(half));
            yield return new WaitForSeconds(0.5f);
            settler.Body.Damage(Blow(settler, null, 5f));
            yield return new WaitForSeconds(1f);
            Check($"Two computers: a blow from here while down does nothing (health {settler.Body.GetHealth():0.0} " +
                  $"of {half:0.0})",
                settler.Downed && settler.Body.GetHealth() >= half - 0.01f);

            // E from here helps them up on theirs.
            settler.AskHelpUp();
            yield return new WaitForSeconds(2f);
            Check($"Two computers: E from here helps them up on theirs (down {settler.Downed}, " +
                  $"owner theirs {zdo.GetOwner() == peer.Uid})",
                !settler.Downed && zdo.GetOwner() == peer.Uid);

            // Down again on theirs.
            settler.Body.Damage(Blow(settler, null));
            waited = 0f;
            while (waited < 3f && settler.Body.GetHealth() > 0f && !settler.Downed)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            if (settler.Body != null && !settler.Body.IsDead())
            {
                peer.AsPeer(() => s_checkDeath.Invoke(settler.Body, null));
            }
            yield return new WaitForSeconds(1.5f);

            // This computer takes the settler over while they lie there.
            Vector3 lay = settler.transform.position;
            // AsFreshCopyForTest is called before ownership moves here, and the component is
            // fetched again after the wait to read its phase.
            settler.GetComponent<CitizenAI>()?.AsFreshCopyForTest();
            zdo.SetOwner(mine);
            yield return new WaitForSeconds(2f);
            var taken = settler.GetComponent<CitizenAI>();
            Check($"Two computers: taken over here while down, they lie on where they are (down {settler.Downed}, " +
                  $"phase {taken?.KnockPhaseNow}, moved {Utils.DistanceXZ(lay, settler.transform.position):0.0} m)",
                settler.Downed && taken != null && taken.KnockPhaseNow == KnockPhase.Down);
            settler.AskHelpUp();
            yield return new WaitForSeconds(1.5f);
        }
        finally
        {
            // Ownership is returned only while the ZDO is still valid. The peer always leaves,
            // even after an early yield break.
            if (zdo.IsValid())
            {
                zdo.SetOwner(mine);
            }
            peer.Leave();
        }
        yield return new WaitForSeconds(2f);
    }

    /// <summary>
    /// The default of 10000 slash is used for falls. The 5-point variant tests that blows while
    /// down do nothing. With a monster the hit is an EnemyHit with that attacker; without one it is
    /// Undefined and has no attacker.
    /// </summary>
    private static HitData Blow(Citizen victim, Character monster, float damage = 10000f)
    {
        var hit = new HitData();
        hit.m_damage.m_slash = damage;
        hit.m_hitType = monster != null ? HitData.HitType.EnemyHit : HitData.HitType.Undefined;
        hit.m_point = victim.transform.position;
        if (monster != null)
        {
            hit.SetAttacker(monster);
        }
        return hit;
    }

    /// <summary>
    /// Counts the entries from Page(0, 60) whose Kind matches and whose Args include the name.
    /// Returns 0 when the hall or its TownHallModule is missing.
    /// </summary>
    private static int SagaCount(ColonyBuilding hall, string kind, string name)
    {
        var module = hall != null ? hall.GetComponent<TownHallModule>() : null;
        return module == null ? 0
            : module.Saga.Page(0, 60).Count(e => e.Kind == kind && e.Args.Contains(name));
    }

    /// <summary>Shallow water, 0.6 to 1.6 m deep, in rings out to the given distance. Null when there
    /// is no water near enough.</summary>
    private static Vector3? FindWater(Vector3 from, float within)
    {
        // Rings every 10 m from 10 m out to within, with 16 samples 22.5 degrees apart on each
        // ring. For 150 m that is 15 rings and 240 samples, nearest ring first.
        for (float dist = 10f; dist <= within; dist += 10f)
        {
            for (int i = 0; i < 16; i++)
            {
                float angle = (i * Mathf.PI) / 8f;
                var c = new Vector3(from.x + (Mathf.Sin(angle) * dist), 0f,
                    from.z + (Mathf.Cos(angle) * dist));
                float h = ZoneSystem.instance.GetGroundHeight(c);
                // Ground between 0.6 and 1.6 m below the water level passes. Example: ground 1 m
                // under the surface passes and the point returned is 0.5 m under the surface;
                // ground 0.3 m under fails.
                if (h < ZoneSystem.instance.m_waterLevel - 0.6f && h > ZoneSystem.instance.m_waterLevel - 1.6f)
                {
                    return new Vector3(c.x, ZoneSystem.instance.m_waterLevel - 0.5f, c.z);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Spawned objects go into made so the caller's finally block destroys them. Returns null if
    /// the spawn failed, and the callers guard the monster with null checks.
    /// </summary>
    private static Character Spawn(string prefab, Vector3 at, List<GameObject> made)
    {
        GameObject g = DevHelpers.Spawn(prefab, at);
        if (g == null)
        {
            return null;
        }
        made.Add(g);
        return g.GetComponent<Character>();
    }

    /// <summary>
    /// Destroys through ZNetScene so the removal goes through the network scene. A null character
    /// is ignored.
    /// </summary>
    private static void Remove(Character c)
    {
        if (c != null)
        {
            ZNetScene.instance.Destroy(c.gameObject);
        }
    }

    /// <summary>
    /// Only y changes, to the ground height at that XZ point. Over water this can be below the
    /// surface.
    /// </summary>
    private static Vector3 OnGround(Vector3 at)
    {
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        return at;
    }

    /// <summary>
    /// Adds to the shared counters and logs one PASS or FAIL line with the message, which the final
    /// summary then totals.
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
        Log.Event($"vc_firstdaystest: {(ok ? "PASS" : "FAIL")} {what}");
    }
}
