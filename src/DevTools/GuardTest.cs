/*
 * Runs a scripted, in-game check of the colony's watchtower guards as one Unity coroutine. Run
 * founds a colony with a Town Hall, raises a Watchtower, waits for it to hire a guard, then stages
 * one scene after another: spawned creatures, walls, chest contents, orders, the alarm and a
 * ballista. Each scene's outcome becomes a PASS or FAIL line through Check. Every wait yields in
 * half-second or one-second steps under a time cap, so a behaviour that never happens ends as a
 * FAIL instead of hanging the run. Later scenes reuse the tower, guards and colony id that earlier
 * scenes left behind, so the order of scenes matters. Everything spawned or placed is listed for
 * Cleanup, and the finally block puts back the config, time of day and god mode the run changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools;
/// <summary>
/// A console check for the guards and their watchtower: that one is put up, hires a guard who
/// arms himself from its chest, that its circle joins the colony's area, that he fights what he
/// should and spares players, settlers and creatures being tamed, keeps to his orders, answers
/// the alarm, loads a ballista that never aims at friends, and that no monster springs up inside
/// the tower's circle.
/// </summary>
internal static class GuardTest
{
    /// <summary>
    /// A by-ref delegate onto Character's private m_lastHit field. The friendly-fire scene reads it
    /// to learn who last struck the player or the settler; a drop in health is only blamed on the
    /// guard when he was the attacker recorded here.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, HitData> s_lastHit
        = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
    /// <summary>
    /// Written by SetOn and by the call scenes to force a creature's target directly, so a scene
    /// doesn't have to wait for the creature to pick that target on its own.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> s_monsterTarget
        = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    /// <summary>
    /// Looked up once by name. If the lookup finds nothing it stays null, and SetOn then retargets
    /// the creature without alerting it.
    /// </summary>
    private static readonly MethodInfo? s_setAlerted = AccessTools.Method(typeof(MonsterAI), "SetAlerted");

    /// <summary>
    /// Points a creature's brain at a given character and alerts it, so a Boar goes for the guard
    /// at once. It returns when either argument is null, and each step only writes what differs, so
    /// the taming scenes can call it every half second.
    /// </summary>
    private static void SetOn(MonsterAI brain, Character on)
    {
        if (brain == null || on == null) return;
        if (brain.GetTargetCreature() != on) s_monsterTarget(brain) = on;
        // Invoked by reflection with a boxed true, because SetAlerted is not reachable from here
        // as an ordinary call.
        if (!brain.IsAlerted()) s_setAlerted?.Invoke(brain, new object[] { true });
    }

    /// <summary>
    /// Builds the diagnostic tail of the ballista check's log line and decides nothing. The text
    /// gives the settler's distance from the turret's eye and his horizontal angle off its facing,
    /// with its view distance and view angle beside them for comparison. It also reports whether a
    /// ray reaches him, which targets the turret is set to take, and what it holds now.
    /// </summary>
    private static string SightOf(Turret ballista, Citizen who)
    {
        // Uses the turret's own position when it has no eye object.
        Vector3 eye = ballista.m_eye != null ? ballista.m_eye.transform.position : ballista.transform.position;
        Vector3 to = who.Body.GetCenterPoint() - eye;
        // Both vectors are flattened to the ground plane, so only the turn about the vertical
        // counts. A settler straight ahead but 3 m higher still reads 0 degrees.
        float off = Vector3.Angle(new Vector3(to.x, 0f, to.z), new Vector3(ballista.transform.forward.x, 0f, ballista.transform.forward.z));
        // Sight counts as free when the ray to his centre hits nothing on these layers, or when
        // the first thing it hits belongs to his own body. Otherwise the blocking collider is
        // named in the text.
        bool free = !Physics.Raycast(eye, to.normalized, out RaycastHit hit, to.magnitude, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock"))
            || hit.collider.GetComponentInParent<Character>() == who.Body;
        // s_turretTarget is declared below this method, but static initialisers all run before any
        // method of the class, so it is set by the time this runs.
        Character held = s_turretTarget(ballista);
        return $"{who.CitizenName} {to.magnitude:0.0} m from its eye (it sees {ballista.m_viewDistance:0} m), {off:0} degrees round (its view {ballista.m_horizontalAngle:0}), " +
               $"in its sight {free}{(free ? "" : " (in the way: " + hit.collider.name + ")")}; it targets players {ballista.m_targetPlayers}, tamed {ballista.m_targetTamed}, " +
               $"its target now {(held != null ? held.m_name : "none")}";
    }

    /// <summary>
    /// The turret's current target. The ballista scene reads it after every short wait to catch any
    /// moment it chose a settler or the player.
    /// </summary>
    private static readonly AccessTools.FieldRef<Turret, Character> s_turretTarget
        = AccessTools.FieldRefAccess<Turret, Character>("m_target");
    /// <summary>
    /// The ballista scene zeroes this timer every quarter second, so the turret searches for a
    /// target again at once rather than on its own schedule.
    /// </summary>
    private static readonly AccessTools.FieldRef<Turret, float> s_turretSearchIn
        = AccessTools.FieldRefAccess<Turret, float>("m_updateTargetTimer");

    /// <summary>
    /// Measures what a fixed 30-point blunt hit takes off a body, to compare his trade clothes with
    /// bronze armour. It fills his health first so the loss can't be clipped by low health, waits
    /// 0.3 s, reads the start value, hits him, waits 0.5 s for the hit to land, and passes the
    /// difference to the callback. For example, 200 before and 182 after gives 18. The hit carries
    /// no attacker.
    /// </summary>
    private static IEnumerator Blow(Character body, Action<float> took)
    {
        body.SetHealth(body.GetMaxHealth());
        yield return new WaitForSeconds(0.3f);
        float was = body.GetHealth();
        body.Damage(new HitData
        {
            m_point = body.GetCenterPoint(),
            m_dir = Vector3.down,
            m_damage = { m_blunt = 30f }
        });
        yield return new WaitForSeconds(0.5f);
        // The result goes out through a callback because an iterator method can't return a value
        // or use out parameters.
        took(was - body.GetHealth());
        // Health is refilled so the next scene starts from full.
        body.SetHealth(body.GetMaxHealth());
    }

    /// <summary>
    /// True only when the victim's network record (its ZDO) stores, under the key vc_hurt_by, the
    /// id of the biter's ZDO, and the biter's own last bite time from MonsterTarget.SinceBit still
    /// counts as recent under TameRules.HurtRecently. It is false when either character is null or
    /// lacks a valid ZNetView. Because the mark sits on the ZDO, every connected machine can read
    /// it.
    /// </summary>
    private static bool SavedBite(Character victim, Character by)
    {
        ZNetView? victimView = victim != null ? victim.GetComponent<ZNetView>() : null;
        ZNetView? byView = by != null ? by.GetComponent<ZNetView>() : null;
        if (victimView == null || !victimView.IsValid() || byView == null || !byView.IsValid()) return false;
        return victimView.GetZDO().GetZDOID("vc_hurt_by") == byView.GetZDO().m_uid
            && TameRules.HurtRecently(MonsterTarget.SinceBit(by));
    }

    /// <summary>
    /// Drives a placed building to completion. It waits up to 15 s for a construction order to
    /// appear, forces that order done with FinishNow, then waits up to 40 s for IsBuilt. A null
    /// building, or one without a ConstructionModule, returns at once. It never reports failure
    /// itself, so callers judge the result afterwards.
    /// </summary>
    private static IEnumerator Finish(ColonyBuilding? building)
    {
        ConstructionModule? site = building != null ? building.GetComponent<ConstructionModule>() : null;
        for (float t = 0f; site != null && site.Order == null && t < 15f; t += 0.5f)
            yield return new WaitForSeconds(0.5f);
        if (site != null && site.Order != null) site.FinishNow();
        for (float t = 0f; site != null && !site.IsBuilt && t < 40f; t += 0.5f)
            yield return new WaitForSeconds(0.5f);
    }

    /// <summary>
    /// Runs three taming scenes at the post. First, a Boar kept being tamed inside a pen must go
    /// untouched for a minute. Next, moved out of the pen and set on the guard, it must bite him,
    /// be fought, and have its bite saved. Last, a wild Boar set on him must be fought as the
    /// control. The job is passed as a delegate so every read sees the guard's current job.
    /// Everything spawned goes into the caller's list for cleanup.
    /// </summary>
    private static IEnumerator TameCheck(Citizen guard, Func<GuardJob?> job, Vector3 post, Vector3 right, List<GameObject> spawned)
    {
        // The pen's centre sits 4 m to the side of the post, dropped onto the ground.
        Vector3 at = post + right * 4f;
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        // aside is right turned a quarter turn in the ground plane, so right, -right, aside and
        // -aside give the four sides of the pen.
        Vector3 aside = Vector3.Cross(Vector3.up, right);

        List<GameObject> pen = new();
        foreach (Vector3 dir in new[] { right, -right, aside, -aside })
        {
            // Each wall stands 1.1 m out from the centre and is turned to face outward along its
            // own direction.
            GameObject? wall = DevHelpers.Spawn("woodwall", at + dir * 1.1f);
            if (wall == null) continue;
            wall.transform.rotation = Quaternion.LookRotation(dir);
            // 100000 health keeps the pen standing even if something strikes it during the minute.
            if (wall.GetComponent<WearNTear>() is { } whole) whole.m_health = 100000f;
            pen.Add(wall);
            spawned.Add(wall);
        }

        Character? boar = SpawnCreature("Boar", at, spawned);
        Tameable? tame = boar != null ? boar.GetComponent<Tameable>() : null;
        ZNetView? nview = boar != null ? boar.GetComponent<ZNetView>() : null;
        MonsterAI? boarBrain = boar != null ? boar.GetComponent<MonsterAI>() : null;
        // The pen scene needs all four walls as well as the Boar and its parts. If anything is
        // missing, one FAIL is logged and the coroutine stops, which also skips the bite scene and
        // the wild control.
        if (tame == null || boarBrain == null || nview == null || !nview.IsValid() || pen.Count < 4)
        {
            Check($"A Boar in a pen by his post, one the game lets players tame (spawned {boar != null}, " +
                  $"tameable {tame != null}, brain {boarBrain != null}, pen walls {pen.Count})", false);
            yield break;
        }

        // Keeps the taming going, as a player feeding it would.
        void KeepTaming()
        {
            // Refreshes two taming values on the Boar's ZDO. The last feeding time is set to now,
            // and the time left is set to 80% of its full taming time, so it stays fed and
            // part-way tamed. It runs once before the pen minute and again on every step of the
            // bite scene.
            if (nview == null || !nview.IsValid()) return;
            nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, tame!.m_tamingTime * 0.8f);
        }

        KeepTaming();
        // The guard job's own reading of the Boar. The pen check passes only if it calls this Boar
        // both tameable and being tamed.
        GuardJob.TamingOf(boar, out bool tameable, out bool beingTamed);
        // The health baseline. The pen check fails if the Boar ends more than 0.01 below it.
        float health = boar!.GetHealth();
        bool ownerTold = false, ownerHit = false, fearedTold = false;
        float penned = 0f;
        // Up to 60 s in half-second steps. The loop stops early if the Boar dies or is destroyed.
        for (; penned < 60f && boar != null && !boar.IsDead(); penned += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
            // Unity's overloaded == makes a destroyed object equal null, so this catches the Boar
            // being removed during the wait.
            if (boar == null) break;
            if (job()?.Target == boar) ownerTold = true;
            // Any settler, not only this guard, whose fight target is the Boar fails the pen
            // check.
            if (Citizen.All.Any(c => c != null && c.GetComponent<CitizenAI>()?.FightTarget == boar)) ownerHit = true;
            // Whether the guard's facts call the Boar a threat to the colony is only logged; it
            // plays no part in the pass.
            if (GuardJob.FactsOf(guard.Body, boar).AttackingColony) fearedTold = true;
        }

        // held records that the Boar came through the pen minute alive, and it gates the bite
        // scene and its checks.
        bool held = boar != null && !boar.IsDead();
        float endHealth = held ? boar!.GetHealth() : 0f;
        // Positive infinity stands for never bitten, and the message prints it as "never".
        double since = held ? CitizenPatches.ColonyHurts.SinceHurt(boar) : double.PositiveInfinity;
        Check($"A Boar being tamed in a pen by his post is left alone a minute, by him and the settlers (tameable {tameable}, " +
              $"being tamed {beingTamed}, targeted {ownerTold}, fought by a settler {ownerHit}, went for someone of the colony " +
              $"{fearedTold}, bit someone {(double.IsInfinity(since) ? "never" : $"{since:0} s ago")}, health {health:0} -> {endHealth:0}, {penned:0} s)",
              tameable && beingTamed && held && !ownerTold && !ownerHit && endHealth >= health - 0.01f);

        // The walls are taken down before the bite scene so the Boar can reach him.
        foreach (GameObject wall in pen)
            if (wall != null) Remove(wall);

        // Out of the pen, on open ground by him.
        if (held)
        {
            // The Boar is moved 15 m to the side of the guard. Both its transform and its
            // Rigidbody are set so the physics body lands at the new spot too.
            Vector3 awayAt = guard.transform.position + right * 15f;
            awayAt.y = ZoneSystem.instance.GetGroundHeight(awayAt);
            boar!.transform.position = awayAt;
            Rigidbody? body = boar.GetComponent<Rigidbody>();
            if (body != null) body.position = awayAt;
        }
        bool bitOwner = false, ownersBrawl = false, savedHere = false;
        float chased = 0f;
        float came = float.MaxValue;
        // The loop ends after 45 s, when the Boar dies, or once both the bite and the guard's
        // answer have been seen.
        for (; held && chased < 45f && boar != null && !boar.IsDead() && !(bitOwner && ownersBrawl); chased += 0.5f)
        {
            // Taming is refreshed each step so the Boar is still being tamed when it bites. SetOn
            // is repeated so it keeps after the guard even if its target drifts.
            KeepTaming();
            SetOn(boarBrain, guard.Body);
            yield return new WaitForSeconds(0.5f);
            if (boar == null) break;
            // came keeps the Boar's nearest approach to him and is used only in the log.
            came = Mathf.Min(came, Utils.DistanceXZ(boar.transform.position, guard.transform.position));
            if (TameRules.HurtRecently(CitizenPatches.ColonyHurts.SinceHurt(boar))) bitOwner = true;
            // Checked only until it first holds, so a bite mark that fades later still counts.
            if (bitOwner && !savedHere) savedHere = SavedBite(guard.Body, boar);
            // The guard targeting the Boar only counts after the bite, so going for it while it is
            // still peaceful does not pass here.
            if (bitOwner && job()?.Target == boar) ownersBrawl = true;
        }

        bool gone = boar == null || boar.IsDead();
        string note = boar != null && boarBrain != null
            ? $"; it came within {came:0.0} m of him, ends {Utils.DistanceXZ(boar.transform.position, guard.transform.position):0.0} m off, alerted {boarBrain.IsAlerted()} " +
              $"(flees one not alerted past {boarBrain.m_alertRange:0} m: {boarBrain.m_fleeIfNotAlerted})"
            : "";
        // Killing the Boar counts as fighting it, since a dead Boar can no longer be the job's
        // target.
        Check($"Out of its pen, a Boar being tamed that bites him is fought (bit him {bitOwner}, fought {ownersBrawl}, dead {gone}, {chased:0} s{note})",
              held && bitOwner && (ownersBrawl || gone));
        Check($"Its bite is saved on him for every computer to read (bit him {bitOwner}, saved {savedHere})", held && bitOwner && savedHere);
        if (boar != null) Remove(boar.gameObject);
        // A short gap before the control Boar spawns on the same spot.
        yield return new WaitForSeconds(2f);

        // The control: a Boar nobody tames is fought.
        Character? wild = SpawnCreature("Boar", at, spawned);
        MonsterAI? wildBrain = wild != null ? wild.GetComponent<MonsterAI>() : null;
        // The control must be tameable but not being tamed. This shows that taming, not the kind
        // of creature, is what spares the first Boar.
        GuardJob.TamingOf(wild, out bool wildTamed, out bool wildTaming);
        bool wildFought = false;
        float wildFor = 0f;
        // Stops after 30 s, when the Boar dies, or as soon as the guard targets it.
        for (; wild != null && wildFor < 30f && !wild.IsDead() && !wildFought; wildFor += 0.5f)
        {
            SetOn(wildBrain, guard.Body);
            yield return new WaitForSeconds(0.5f);
            if (wild != null && job()?.Target == wild) wildFought = true;
        }
        bool wildGone = wild == null || wild.IsDead();
        Check($"A wild Boar set on him is fought (tameable {wildTamed}, being tamed {wildTaming}, went for it {wildFought}, dead {wildGone}, {wildFor:0} s)",
              wildTamed && !wildTaming && (wildFought || wildGone));
        if (wild != null) Remove(wild.gameObject);
    }

    /// <summary>
    /// Spawns the prefab and records it in the cleanup list before reading its Character. An object
    /// without a Character is still recorded, and null is returned.
    /// </summary>
    private static Character? SpawnCreature(string prefabName, Vector3 at, List<GameObject> spawned)
    {
        GameObject? go = DevHelpers.Spawn(prefabName, at);
        if (go == null) return null;
        spawned.Add(go);
        return go.GetComponent<Character>();
    }

    private static void Remove(GameObject go)
    {
        TestKit.Remove(go);
    }

    /// <summary>
    /// PASS and FAIL tallies for one run. Run resets them, Check adds to them, and the finally
    /// block logs them.
    /// </summary>
    private static int s_pass, s_fail;

    /// <summary>
    /// Counts one outcome and logs it with a PASS or FAIL prefix, so the log lists every check in
    /// order.
    /// </summary>
    private static void Check(string what, bool ok)
    {
        if (ok) s_pass++; else s_fail++;
        Log.Event($"vc_guardtest: {(ok ? "PASS" : "FAIL")} {what}");
    }

    /// <summary>
    /// The whole check as one coroutine, started with the local player. With tameOnly it stops
    /// after the first guard check and the taming scenes. Otherwise the scenes run in a fixed
    /// order, each relying on what earlier ones set up: the founded colony, the armed guard, the
    /// far hut, the second tower, and, after the level 3 upgrade, two guards.
    /// </summary>
    public static IEnumerator Run(Player player, bool tameOnly = false)
    {
        // Tallies are reset here, so running the command twice gives separate counts.
        s_pass = s_fail = 0;
        Log.Event("vc_guardtest: starting");
        // God mode keeps the player alive beside the fights. The finally block puts back the
        // setting the run began with for whichever local player is left.
        bool wasGod = player.InGodMode();
        if (!player.InGodMode()) player.SetGodMode(true);
        // Time of day is fixed at 0.4. The night scene moves it to 0.95 and back, and the finally
        // block releases the override.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.4f;

        Vector3 start = player.transform.position;
        Vector3 fwd = player.transform.forward;
        Vector3 right = player.transform.right;
        // Forward and right are flattened and renormalised, so every placement built from them is
        // level even when the player looks up or down.
        fwd.y = right.y = 0f;
        fwd.Normalize();
        right.Normalize();
        // Ids of settlers who existed before the run, so Cleanup removes only those who arrived
        // during it.
        HashSet<string> before = new(Citizen.All.Where(c => c != null).Select(c => c.Id));
        List<GameObject> spawned = new();
        List<ColonyBuilding> buildings = new();
        // The three config values the run changes are saved here and put back in the finally
        // block.
        bool walkIn = ColonyConfig.NewcomersWalkIn.Value;
        float reach = ColonyConfig.ColonyRadius.Value;
        float maxReach = ColonyConfig.MaxReach.Value;
        // Baseline for the last check, which requires that no blow of a guard reached a friend
        // over the whole run.
        int friendlyStart = CitizenPatches.FriendlyHitsForTest;

        // Removes the settlers who arrived during the run, every spawned object, and every placed
        // building. It runs on the early exit and again in the finally block.
        void Cleanup()
        {
            // The settlers are copied to a list first, so removing them can't disturb the sequence
            // being walked.
            foreach (Citizen who in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
                Remove(who.gameObject);
            foreach (GameObject go in spawned.Where(o => o != null))
                Remove(go);
            foreach (ColonyBuilding b in buildings.Where(o => o != null))
                Remove(b.gameObject);
            Log.Event("vc_guardtest: cleaned up");
        }

        // Only try/finally is used: C# allows yield inside a try that has a finally but no catch.
        // The finally runs when the iterator finishes or is disposed.
        try
        {
            // Newcomers are kept from walking in, and the colony radius is set to 20 m, which
            // fixes the distances used below. The hall stands 8 m ahead of the start and the tower
            // 16 m beyond the hall. The hut goes 18 m to the side of the tower, so it is about
            // 24.1 m from the hall (the square root of 16² + 18²), past the hall's 20 m but inside
            // the tower's circle.
            ColonyConfig.NewcomersWalkIn.Value = false;
            ColonyConfig.ColonyRadius.Value = 20f;
            // Monsters within 90 m are cleared, so no stray fight disturbs the timings.
            DevHelpers.ClearMonsters(start, 90f, true);

            // A Town Hall, which founds the colony the tower joins.
            ColonyBuilding? hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, start + fwd * 8f,
                Quaternion.LookRotation(fwd), player.GetPlayerID());
            if (hall != null) buildings.Add(hall);
            DevHelpers.KeepNothing(hall);
            TownHallModule? hallModule = hall != null ? hall.GetComponent<TownHallModule>() : null;
            // Waits up to 20 s for the hall to found its colony before the tower is placed to join
            // it.
            for (float t = 0f; hallModule != null && !hallModule.Founded && t < 20f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);

            // With no hall the id is empty, so every later comparison with a building's colony
            // fails and shows as a FAIL.
            string colony = hall != null ? hall.ColonyId : "";
            Vector3 towerAt = hall != null ? hall.transform.position + fwd * 16f : start;   // inside the hall's reach
            ColonyBuilding? tower = DevHelpers.Place(BuildingTypes.Watchtower.PrefabName, towerAt,
                Quaternion.LookRotation(fwd), player.GetPlayerID());
            if (tower != null) buildings.Add(tower);
            // Yielding a nested IEnumerator makes Unity run it as a sub-coroutine and resume here
            // once it has finished.
            yield return Finish(tower);

            // The tower's worker slot is polled every half second for up to 30 s. A worker counts
            // as the guard only once FindWorker reports him Loaded.
            WorkerModule? buildersHut = tower != null ? tower.GetComponent<WorkerModule>() : null;
            Citizen? guard = null;
            for (float t = 0f; buildersHut != null && guard == null && t < 30f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                if (buildersHut.FindWorker(out Citizen? found, out _) == WorkerModule.WorkerState.Loaded)
                    guard = found;
            }
            // Without a tower and a guard nothing else can run, so one FAIL is logged, cleanup
            // runs, and the coroutine ends.
            if (tower == null || guard == null)
            {
                Check($"A Watchtower is put up and hires a guard (tower {tower != null}, guard {guard != null})", false);
                Cleanup();
                yield break;
            }
            // The chest gets one club and one wooden shield. The first check then needs the chest
            // to still hold exactly one club, which shows he armed himself with a copy and did not
            // take the chest's own.
            Inventory chest = tower.GetComponent<Container>().GetInventory();
            chest.AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("ShieldWood"), 1);
            CitizenAI? ai = guard.GetComponent<CitizenAI>();
            // A local function rather than a stored value, so each scene reads the job the guard
            // holds at that moment.
            GuardJob? Job() => ai != null ? ai.JobForTest as GuardJob : null;

            // True only for an item of this prefab that is in his inventory and equipped.
            bool Wears(string prefab) => guard.Body.GetInventory().GetAllItems().Any(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && guard.Body.IsItemEquiped(i));
            // The first item of the prefab he carries. With worn set, only an equipped one counts.
            ItemDrop.ItemData? Carried(string prefab, bool worn) => guard.Body.GetInventory().GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && (!worn || guard.Body.IsItemEquiped(i)));
            // Lists the chest's copies of a prefab by quality. A quality 1 piece and an undamaged
            // quality 3 piece read "q1/q3", and a damaged quality 1 piece reads "q1 worn".
            string ChestCopies(string prefab) => string.Join("/", chest.GetAllItems()
                .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
                .OrderBy(i => i.m_quality)
                .Select(i => $"q{i.m_quality}{(i.m_durability >= i.GetMaxDurability() - 0.01f ? "" : " worn")}"));
            // Total stack size of a prefab in the chest. The archer check compares it before and
            // after shooting.
            int InChest(string prefab) => chest.GetAllItems()
                .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
            // Snapshots the matching items before removing them, so the chest's list is not
            // changed while it is being walked.
            void RemoveFromChest(params string[] prefabs)
            {
                foreach (ItemDrop.ItemData item in chest.GetAllItems()
                             .Where(i => i.m_dropPrefab != null && prefabs.Contains(i.m_dropPrefab.name)).ToList())
                    chest.RemoveItem(item);
            }
            // Counts an item as armour for the health formula only if it is equipped, sits in the
            // helmet, chest, legs or shoulder slot, and is not marked vc_outfit = "1" in its
            // custom data.
            bool WornArmour(ItemDrop.ItemData i)
            {
                if (!guard.Body.IsItemEquiped(i)) return false;
                ItemDrop.ItemData.ItemType type = i.m_shared.m_itemType;
                if (type != ItemDrop.ItemData.ItemType.Helmet && type != ItemDrop.ItemData.ItemType.Chest &&
                    type != ItemDrop.ItemData.ItemType.Legs && type != ItemDrop.ItemData.ItemType.Shoulder)
                    return false;
                return !i.m_customData.TryGetValue("vc_outfit", out string mark) || mark != "1";
            }
            // A friend counts as unhurt if their health fell by no more than 0.01, or if their
            // last hit came from someone other than the guard. For example, 100 -> 80 with the
            // Greyling as last attacker passes, while 100 -> 80 with the guard as last attacker
            // fails.
            bool Unhurt(float was, float now, Character? hitBy) => now >= was - 0.01f || hitBy != guard.Body;

            // ...and, given one, takes the club from the chest and keeps watch with it.
            for (float t = 0f; !(Job()?.Armed ?? false) && t < 15f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            // Called with 900 through the null-conditional, which does nothing while he has no
            // job.
            Job()?.NoRoundsForTest(900f);

            // A count of exactly one means the chest's club stayed put while he armed himself.
            int armed = chest.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Club").Sum(i => i.m_stack);
            Check($"A Watchtower hires a guard who keeps watch with a copy of the club in its chest ({guard.CitizenName}, holding '{Job()?.WeaponPrefab}', " +
                  $"clubs in the chest {armed}, '{Localization.instance.Localize(guard.Status ?? "")}')",
                Job() != null && Job()!.WeaponPrefab == "Club" && armed == 1);

            if (tameOnly)
            {
                yield return new WaitForSeconds(3f);
                // The taming scenes use a post 3.5 m ahead of the tower along the tower's own
                // facing.
                yield return TameCheck(guard, Job, towerAt + tower.transform.forward * 3.5f, right, spawned);
                yield break;
            }

            // The watchtower module and crafting station are used below without null checks.
            WatchtowerModule? module = tower.GetComponent<WatchtowerModule>();
            CraftingStation? station = tower.GetComponent<CraftingStation>();
            // Waits up to 10 s for the tower's circle to count, then 2.5 s more before the area
            // lookups.
            for (float t = 0f; !module.Counts && t < 10f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(2.5f);
            // Two probe points: 18 m to the side of the tower must lie in this colony, and 30 m
            // ahead must lie in none. The station's build range must also exceed 15 m.
            Vector3 insideItsReach = towerAt + right * 18f;
            Vector3 beyondIt = towerAt + fwd * 30f;
            Check($"A finished Watchtower adds its circle to the colony's area (counts {module.Counts}, station range {station.m_rangeBuild:0} m, " +
                  $"by it: '{ColonyAreas.ColonyAt(insideItsReach)}', beyond it: '{ColonyAreas.ColonyAt(beyondIt)}')",
                module.Counts && station.m_rangeBuild > 15f &&
                ColonyAreas.ColonyAt(insideItsReach) == colony && ColonyAreas.ColonyAt(beyondIt) == null);

            // A hut by it but past the hall's reach joins the colony.
            ColonyBuilding? hut = DevHelpers.Place(BuildingTypes.Longhouse.PrefabName, insideItsReach,
                Quaternion.LookRotation(fwd), player.GetPlayerID());
            if (hut != null) buildings.Add(hut);
            // Waits up to 15 s for the hut to take on the colony's id.
            for (float t = 0f; hut != null && hut.ColonyId != colony && t < 15f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            Check($"A hut past the Town Hall's circle but by the tower joins its colony ({(hall != null && hut != null ? Utils.DistanceXZ(hut.transform.position, hall.transform.position) : 0f):0} m " +
                  $"from the hall, colony '{hut?.ColonyId}')", hut != null && hut.ColonyId == colony);

            // A second watchtower in the first one's circle joins and pushes the border outward,
            // but never past MaxReach.
            Vector3 secondAt = towerAt + fwd * 22f;
            // The second tower goes 22 m ahead of the first, inside the first one's circle.
            ColonyBuilding? neighbour = DevHelpers.Place(BuildingTypes.Watchtower.PrefabName, secondAt, Quaternion.LookRotation(fwd), player.GetPlayerID());
            if (neighbour != null)
            {
                buildings.Add(neighbour);
                // Auto-hire is turned off so this tower does not draw a guard or settler away from
                // the scenes that follow.
                neighbour.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
            }
            for (float t = 0f; neighbour != null && neighbour.ColonyId != colony && t < 15f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return Finish(neighbour);
            WatchtowerModule? neighbourModule = neighbour != null ? neighbour.GetComponent<WatchtowerModule>() : null;
            for (float t = 0f; neighbourModule != null && !neighbourModule.Counts && t < 10f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);

            // This probe is 20 m past the second tower, or 42 m ahead of the first. It can only
            // belong to the colony through the second tower's circle.
            Vector3 neighbourAt = secondAt + fwd * 20f;
            bool joined = neighbourModule != null && neighbourModule.Counts && ColonyAreas.ColonyAt(neighbourAt) == colony;
            // MaxReach is lowered to 50 m for half a second. The second tower's circle must then
            // be cut to at most 12.01 m, which matches 50 m minus the second tower's 38 m (16 +
            // 22) from the hall. The far probe must leave the colony while the first tower's probe
            // stays in it.
            ColonyConfig.MaxReach.Value = 50f;
            yield return new WaitForSeconds(0.5f);
            float shrunk = neighbourModule != null && neighbourModule.Circle is { } circle ? circle.Radius : -1f;
            bool capped = shrunk > 0f && shrunk <= 12.01f && module.Counts &&
                          ColonyAreas.ColonyAt(neighbourAt) == null && ColonyAreas.ColonyAt(insideItsReach) == colony;
            // The saved MaxReach is put back at once, before the check is logged.
            ColonyConfig.MaxReach.Value = maxReach;
            Check($"A tower in another tower's circle joins and pushes the border further (joined '{neighbour?.ColonyId}', counts then: {joined}), " +
                  $"but not past Colony.MaxReach (with 50 m its circle is cut to {shrunk:0} m: {capped})",
                neighbour != null && neighbour.ColonyId == colony && joined && capped);

            // The farthest he may go from the tower: the patrol radius at the tower's level plus
            // the configured chase distance.
            float chaseBeyond = GuardLevels.Radius(tower.Level) + ColonyConfig.ChaseBeyondPatrol.Value;
            float farthest = 0f;
            // A Greyling by the far hut, a wall behind it, a settler beside it and the player on
            // its other side: he kills it, and none of them takes a blow from him.
            Vector3 greylingAt = insideItsReach + fwd * 3f;
            // away points from the tower toward the Greyling. The wall stands 1.3 m farther out
            // along it, and beyondHim is that direction turned a quarter turn in the ground plane.
            Vector3 away = greylingAt - towerAt;
            away.y = 0f;
            away.Normalize();
            Vector3 beyondHim = Vector3.Cross(Vector3.up, away);
            // The Greyling sits between the wall behind it, a settler on one side and the player
            // on the other, each 1.3 m off, so a careless swing at it could land on any of them.
            Character? attacker = SpawnCreature("Greyling", greylingAt, spawned);
            bool spawnedAttacker = attacker != null;
            GameObject? wallGo = DevHelpers.Spawn("woodwall", greylingAt + away * 1.3f);
            if (wallGo != null)
            {
                wallGo.transform.rotation = Quaternion.LookRotation(away);
                spawned.Add(wallGo);
            }
            WearNTear? wall = wallGo != null ? wallGo.GetComponent<WearNTear>() : null;
            float wallStart = wall != null ? wall.GetHealthPercentage() : -1f;
            // Building hit tracking runs only for this fight. It is turned off once the wall's
            // last attacker has been read, and again in the finally block.
            BuildingSafetyPatches.TrackHitsForTest = true;
            // Any other settler of the colony. Without one, the friendly-fire check fails.
            Citizen? attackedSettler = Citizen.All.FirstOrDefault(c => c != null && c != guard && c.ColonyId == colony);
            if (attackedSettler != null)
            {
                Vector3 behind = greylingAt + beyondHim * 1.3f;
                behind.y = ZoneSystem.instance.GetGroundHeight(behind);
                attackedSettler.transform.position = behind;
                // Paused for 70 s so he stays beside the Greyling, and released with a pause of 0
                // after the fight.
                attackedSettler.GetComponent<CitizenAI>()?.PauseForTest(70f);
            }
            float settlerStart = attackedSettler != null ? attackedSettler.Body.GetHealth() : 0f;
            Vector3 playerSpot = player.transform.position;
            Vector3 stepBehind = greylingAt - beyondHim * 1.3f;
            // The player lands 0.3 m above the ground beside the Greyling. His old spot is kept so
            // he can be sent back afterwards.
            stepBehind.y = ZoneSystem.instance.GetGroundHeight(stepBehind) + 0.3f;
            player.TeleportTo(stepBehind, player.transform.rotation, false);
            yield return new WaitForSeconds(0.5f);
            float playerStart = player.GetHealth();
            int hitsBlockedStart = CitizenPatches.FriendlyHitsForTest;
            // Fighting and its experience are summed, so a rise in either one passes the "his hits
            // grow his Fighting" part.
            float fightingBefore = guard.Record.Fighting + guard.Record.FightingXp;
            int blocksStart = GuardJob.BlocksForTest;
            float took = 0f;
            // Up to 60 s. farthest carries on through the deer and outside scenes as the guard's
            // widest distance from the tower.
            for (; attacker != null && !attacker.IsDead() && took < 60f; took += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                farthest = Mathf.Max(farthest, Utils.DistanceXZ(guard.transform.position, towerAt));
            }

            int blocksUsed = GuardJob.BlocksForTest - blocksStart;
            float playerEnd = player.GetHealth();
            float settlerEnd = attackedSettler != null ? attackedSettler.Body.GetHealth() : 0f;
            // Read before the player is teleported back and before the settler's pause ends.
            Character? playerHurtBy = s_lastHit(player)?.GetAttacker();
            Character? settlerHurtBy = attackedSettler != null ? s_lastHit(attackedSettler.Body)?.GetAttacker() : null;
            float wallEnd = wall != null ? wall.GetHealthPercentage() : -1f;
            Character? wallHurtBy = BuildingSafetyPatches.LastHitForTest(wall);
            BuildingSafetyPatches.StopTrackingForTest();
            attackedSettler?.GetComponent<CitizenAI>()?.PauseForTest(0f);
            player.TeleportTo(playerSpot, player.transform.rotation, false);

            float fightingAfter = guard.Record.Fighting + guard.Record.FightingXp;
            // Needs the Greyling to have spawned, so an empty scene cannot pass.
            Check($"The guard kills a Greyling by the far hut within a minute (took {took:0} s, dead {attacker == null || attacker.IsDead()}), " +
                  $"and his hits grow his Fighting ({fightingBefore:0.00} -> {fightingAfter:0.00})",
                spawnedAttacker && (attacker == null || attacker.IsDead()) && took < 60f && fightingAfter > fightingBefore);
            Check($"Nothing beside the fight takes a blow from him: the player (health {playerStart:0} -> {playerEnd:0}, last hit by '{playerHurtBy?.m_name}'), " +
                  $"{attackedSettler?.CitizenName} ({settlerStart:0} -> {settlerEnd:0}, last hit by '{settlerHurtBy?.m_name}'), the wall behind it " +
                  $"({wallStart:P0} -> {wallEnd:P0}, last hit by '{wallHurtBy?.m_name}'); blows that reached a friend: " +
                  $"{CitizenPatches.FriendlyHitsForTest - hitsBlockedStart}",
                attackedSettler != null && wall != null && Unhurt(playerStart, playerEnd, playerHurtBy) &&
                Unhurt(settlerStart, settlerEnd, settlerHurtBy) && Unhurt(wallStart, wallEnd, wallHurtBy) &&
                CitizenPatches.FriendlyHitsForTest == hitsBlockedStart);

            // A guard's blow on a wall does nothing to it.
            if (wall != null && guard != null)
            {
                // A direct 80-point slash from the guard. The wall must lose nothing, and the
                // blocked-hit counter must go up, which shows the block happened rather than the
                // blow missing.
                float wallBefore = wall.GetHealthPercentage();
                int wallBlocked = BuildingSafetyPatches.SettlerHitsBlockedForTest;
                HitData blow = new();
                blow.m_damage.m_slash = 80f;
                blow.m_point = wall.transform.position;
                blow.SetAttacker(guard.Body);
                wall.Damage(blow);
                yield return new WaitForSeconds(0.5f);
                float after = wall.GetHealthPercentage();
                Check($"A guard's blow on a wall does nothing to it ({wallBefore:P0} -> {after:P0}, blocked {BuildingSafetyPatches.SettlerHitsBlockedForTest - wallBlocked})",
                    after >= wallBefore - 0.0001f && BuildingSafetyPatches.SettlerHitsBlockedForTest > wallBlocked);
            }

            // He holds a copy of the wooden shield in the chest, and it blocks.
            bool shieldHeld = guard.Body.GetInventory().GetAllItems().Any(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == "ShieldWood" && guard.Body.IsItemEquiped(i));
            // The shield is judged on a second Greyling that has only him to fight, spawned 6 m
            // ahead of him.
            yield return new WaitForSeconds(2f);
            Vector3 second = guard.transform.position + fwd * 6f;
            second.y = ZoneSystem.instance.GetGroundHeight(second);
            Character? lone = SpawnCreature("Greyling", second, spawned);
            int blocksStarted = GuardJob.BlocksForTest;
            float held = guard.Body.GetHealth();
            float heldMin = held;
            float heldFor = 0f;
            // Polls every quarter second for up to 40 s, keeping his lowest health.
            while (lone != null && !lone.IsDead() && heldFor < 40f)
            {
                yield return new WaitForSeconds(0.25f);
                heldMin = Mathf.Min(heldMin, guard.Body.GetHealth());
                heldFor += 0.25f;
            }
            int blocked2 = GuardJob.BlocksForTest - blocksStarted;
            // He counts as struck if his health dipped or any block was counted. The check passes
            // when he was never struck, since there is then nothing to block, or when at least one
            // block happened.
            bool struck = heldMin < held - 0.01f || blocked2 > 0;
            Check($"He holds a copy of the shield, and it blocks when he is struck (shield held {shieldHeld}; a Greyling with only him to fight: " +
                  $"dead {lone == null || lone.IsDead()} in {heldFor:0} s, struck {struck}, blocks {blocked2}; by the crowd of check 4: {blocksUsed} blocks)",
                shieldHeld && (!struck || blocked2 > 0));

            // A deer by his post is left alone.
            yield return new WaitForSeconds(3f);
            // The deer stands 4 m to the side of the post, 3.5 m ahead of the tower along its own
            // facing. The same spot is passed to TameCheck below, whose pen lands at the deer's
            // position.
            Vector3 deerAt = towerAt + tower.transform.forward * 3.5f;
            Character? deer = SpawnCreature("Deer", deerAt + right * 4f, spawned);
            bool spawnedDeer = deer != null;
            float deerStart = deer != null ? deer.GetHealth() : 0f;
            bool deerTargeted = false;
            // Always runs the full 20 s, since a deer he leaves alone gives no event to stop on.
            for (float t = 0f; t < 20f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                if (deer != null && Job()?.Target == deer) deerTargeted = true;
                farthest = Mathf.Max(farthest, Utils.DistanceXZ(guard.transform.position, towerAt));
            }
            Check($"A deer by his post is left alone (targeted {deerTargeted}, health {deerStart:0} -> {(deer != null ? deer.GetHealth() : 0f):0})",
                spawnedDeer && !deerTargeted && (deer == null || deer.GetHealth() >= deerStart - 0.01f));

            yield return TameCheck(guard, Job, deerAt, right, spawned);

            // A Greyling outside his watch is not chased.
            Character? outside = SpawnCreature("Greyling", towerAt - right * (chaseBeyond + 20f), spawned);
            // The Greyling is placed 20 m past the chase limit, on the other side from the far
            // hut.
            bool chasedOutside = false;
            float patrol = GuardLevels.Radius(tower.Level);
            for (float t = 0f; t < 15f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                // Targeting it only counts as a chase while it is beyond his patrol radius. Taking
                // it after it wanders into his watch is allowed.
                if (outside != null && Job()?.Target == outside &&
                    Utils.DistanceXZ(outside.transform.position, towerAt) > patrol)
                    chasedOutside = true;
                farthest = Mathf.Max(farthest, Utils.DistanceXZ(guard.transform.position, towerAt));
            }
            Check($"A Greyling outside his watch isn't chased, and he never went past his patrol + {ColonyConfig.ChaseBeyondPatrol.Value:0} m " +
                  $"(chased outside {chasedOutside}, farthest from his tower {farthest:0.0} m of {chaseBeyond:0} m)",
                !chasedOutside && farthest <= chaseBeyond + 2f);
            if (outside != null) Remove(outside.gameObject);

            // One he chases, dragged further and further out: he lets it go and walks back.
            Character? runner = SpawnCreature("Greyling", towerAt + right * 12f, spawned);
            if (runner != null)
            {
                // With 100000 health the runner can't be killed while it is dragged out.
                runner.SetMaxHealth(100000f);
                runner.SetHealth(100000f);
            }
            // Waits up to 15 s for him to take the runner as his target.
            for (float t = 0f; runner != null && Job()?.Target != runner && t < 15f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            bool chasedRunner = runner != null && Job()?.Target == runner;
            float chaseFarthest = 0f;
            for (float t = 0f; runner != null && t < 20f; t += 0.5f)
            {
                // The runner is moved to 12 m + 3 m per second of the loop, capped at 60 m. At t =
                // 0 it is at 12 m, at t = 5 at 27 m, and from t = 16 it stays at 60 m.
                Vector3 to = towerAt + right * Mathf.Min(12f + 3f * t, 60f);
                to.y = ZoneSystem.instance.GetGroundHeight(to);
                runner.transform.position = to;
                yield return new WaitForSeconds(0.5f);
                chaseFarthest = Mathf.Max(chaseFarthest, Utils.DistanceXZ(guard.transform.position, towerAt));
            }
            bool letGo = runner == null || Job()?.Target != runner;
            if (runner != null) Remove(runner.gameObject);
            float back = Utils.DistanceXZ(guard.transform.position, towerAt);
            // After the runner is removed, waits up to 20 s for him to get back within his patrol
            // radius.
            for (float t = 0f; back > patrol && t < 20f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                back = Utils.DistanceXZ(guard.transform.position, towerAt);
            }
            Check($"A Greyling he chases past his patrol + {ColonyConfig.ChaseBeyondPatrol.Value:0} m is let go, and he walks back (chased {chasedRunner}, " +
                  $"farthest {chaseFarthest:0.0} m of {chaseBeyond:0} m, let go {letGo}, then {back:0.0} m from his tower)",
                chasedRunner && letGo && chaseFarthest > patrol && chaseFarthest <= chaseBeyond + 3f && back <= patrol);

            // At night and in a raid he stays on watch.
            EnvMan.instance.m_debugTime = 0.95f;
            // Night is held 8 s, then the raid flag 6 s. Both statuses must be one OnWatchStatus
            // accepts.
            yield return new WaitForSeconds(8f);
            string nightStatus = guard.Status ?? "";
            CitizenAI.RaidForTest = true;
            yield return new WaitForSeconds(6f);
            string raidStatus = guard.Status ?? "";
            CitizenAI.RaidForTest = false;
            EnvMan.instance.m_debugTime = 0.4f;
            Check("At night and in a raid the guard stays on watch ('" + Localization.instance.Localize(nightStatus) + "', '" +
                  Localization.instance.Localize(raidStatus) + "')",
                OnWatchStatus(nightStatus) && OnWatchStatus(raidStatus));

            // A colony settler re-works out his mood once a second for up to 25 tries, until its
            // reason holds the guarded key.
            Citizen? glad = Citizen.All.FirstOrDefault(c => c != null && c != guard && c.ColonyId == colony);
            bool guarded = false;
            for (float t = 0f; glad != null && !guarded && t < 25f; t++)
            {
                glad.GetComponent<CitizenAI>()?.WorkOutMoodForTest();
                guarded = (glad.Record.WhyMood ?? "").Contains("$vc_mood_guarded");
                if (!guarded) yield return new WaitForSeconds(1f);
            }
            Check("A settler of the colony is glad of a guard on watch (" + glad?.CitizenName + ": '" + glad?.Record.WhyMood + "')", guarded);

            // With no weapon left he says so and takes free time; given one he is back at once.
            DevHelpers.ClearMonsters(start, 90f, true);
            // Monsters are cleared first so no fight keeps him busy. Then the only club leaves the
            // chest.
            RemoveFromChest("Club");
            // With no job, the ?? true keeps this loop waiting until its cap.
            for (float t = 0f; (Job()?.Armed ?? true) && t < 12f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(1f);
            // Polls every 2 s for up to 30 s for his status to name a weapon, clearing monsters
            // each round.
            for (float t = 0f; !(guard.Status ?? "").Contains("vc_a_weapon") && t < 30f; t += 2f)
            {
                DevHelpers.ClearMonsters(start, 90f, true);
                yield return new WaitForSeconds(2f);
            }
            Check($"With no weapon in the colony's chests the guard says he needs one ('{Localization.instance.Localize(guard.Status ?? "")}', armed {Job()?.Armed})",
                Job() != null && !Job()!.Armed && (guard.Status ?? "").Contains("vc_a_weapon"));
            CitizenAI? guardAI = guard.GetComponent<CitizenAI>();
            // Waits up to 70 s for free time to begin, still clearing monsters.
            for (float t = 0f; guardAI != null && !guardAI.InFreeTime && t < 70f; t++)
            {
                DevHelpers.ClearMonsters(start, 90f, true);
                yield return new WaitForSeconds(1f);
            }
            Check($"A guard waiting for a weapon takes free time, and the hover still says what's needed (free time {guardAI?.InFreeTime}, '{Localization.instance.Localize(guard.Status ?? "")}')",
                guardAI != null && guardAI.InFreeTime && (guard.Status ?? "").Contains("vc_a_weapon"));
            // The club returns. He must be armed and out of free time within about 13 s.
            chest.AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
            for (float t = 0f; !(Job()?.Armed ?? false) && t < 12f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(1f);
            Check($"With a weapon in the chest the guard is back from free time at once (armed {Job()?.Armed}, free time {guardAI?.InFreeTime})",
                (Job()?.Armed ?? false) && guardAI != null && !guardAI.InFreeTime);
            RemoveFromChest("Club");
            for (float t = 0f; (Job()?.Armed ?? true) && t < 12f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);

            // Armour in the chest is worn in place of his trade's clothes, and it protects him.
            float lossBare = 0f, lossArmoured = 0f;
            // The baseline blow in his trade's clothes, before any armour is in the chest.
            yield return Blow(guard.Body, loss => lossBare = loss);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("HelmetBronze"), 1);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("ArmorBronzeChest"), 1);
            for (float t = 0f; (!Wears("HelmetBronze") || !Wears("ArmorBronzeChest")) && t < 10f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            // The chest-slot prefab of the guard outfit for this tower level, among prefabs
            // ObjectDB knows. First throws if no piece has the Chest slot.
            string tradeChest = Outfits.For("guard", tower.Level, p => ObjectDB.instance.GetItemPrefab(p) != null)
                .First(p => p.Slot == "Chest").Prefab;
            // The chest never holds leg armour, so ArmorLeatherLegs must still be worn beside the
            // bronze pieces.
            bool armoured = Wears("HelmetBronze") && Wears("ArmorBronzeChest") && !Wears(tradeChest) && Wears("ArmorLeatherLegs");
            yield return Blow(guard.Body, loss => lossArmoured = loss);
            RemoveFromChest("HelmetBronze", "ArmorBronzeChest");
            for (float t = 0f; !Wears(tradeChest) && t < 10f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            bool clothesBack = Wears(tradeChest) && !Wears("HelmetBronze") && !Wears("ArmorBronzeChest");
            // Bronze must save at least 1 point. For example, 20 in clothes and 12 in bronze
            // passes, while 20 and 19.5 fails.
            Check("He wears copies of the armour in the chest in place of his trade's clothes, it protects him, and his clothes again once it is gone " +
                  $"(armoured {armoured}, a 30 blow took {lossBare:0.0} in his clothes and {lossArmoured:0.0} in bronze, then {clothesBack})",
                armoured && clothesBack && lossBare > 0f && lossArmoured < lossBare - 1f);

            // Upgraded gear in the chest is copied at its quality.
            ItemDrop.ItemData?[] copies =
            {
                CopyOf("ArmorBronzeChest", 1), CopyOf("ArmorBronzeChest", 3), CopyOf("Club", 1), CopyOf("Club", 3)
            };
            // A quality 1 and a quality 3 copy of both the bronze chest and the club are added. He
            // should end with the quality 3 ones and carry one club, while the chest keeps both of
            // each.
            foreach (ItemDrop.ItemData? copy in copies)
                chest.AddItem(copy);
            // Waits up to 15 s for both quality 3 items: the bronze chest worn, the club merely
            // carried.
            for (float t = 0f; ((Carried("ArmorBronzeChest", true)?.m_quality ?? 0) != 3 || (Carried("Club", false)?.m_quality ?? 0) != 3) && t < 15f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            ItemDrop.ItemData? bronze = Carried("ArmorBronzeChest", true);
            ItemDrop.ItemData? club = Carried("Club", false);
            // The wanted armour comes from the quality 3 item added to the chest, read at quality
            // 3 and the current world level.
            float wantArmor = copies[1]!.GetArmor(3, Game.m_worldLevel);
            float bronzeArmor = bronze != null ? bronze.GetArmor() : 0f;
            int clubsCarried = guard.Body.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Club");
            // Six seconds later the same item objects must still be the ones he holds, which shows
            // he is not swapping copies over and over.
            yield return new WaitForSeconds(6f);
            bool same = bronze != null && club != null && Carried("ArmorBronzeChest", true) == bronze && Carried("Club", false) == club;
            string chestBronze = ChestCopies("ArmorBronzeChest");
            string chestClubs = ChestCopies("Club");
            float armour = guard.Body.GetInventory().GetAllItems().Where(WornArmour).Sum(i => i.GetArmor());
            // GuardDuty.MaxHealth gives the expected maximum from base health, Fighting and the
            // summed worn armour. The actual maximum must be within 1 of it.
            float wantMax = GuardDuty.MaxHealth(guard.Body.GetMaxHealthBase(), guard.Record.Fighting, armour);
            float maxNow = guard.Body.GetMaxHealth();
            Check($"In armour his health is Fighting's share and 2 a point of the armour he has on (max {maxNow:0}, want {wantMax:0} from armour {armour:0.0})",
                armour > 0f && Mathf.Abs(maxNow - wantMax) < 1f);
            Check($"Upgraded gear in the chest is copied at its quality (bronze chest at quality {bronze?.m_quality ?? 0}, armour {bronzeArmor:0.0} of a " +
                  $"quality 3 piece's {wantArmor:0.0}; club at quality {club?.m_quality ?? 0}, {clubsCarried} carried; the same copies a look later {same}; " +
                  "the chest's " + chestBronze + " and " + chestClubs + ")",
                bronze != null && bronze.m_quality == 3 && Mathf.Abs(bronzeArmor - wantArmor) < 0.01f &&
                club != null && club.m_quality == 3 && clubsCarried == 1 && same && chestBronze == "q1/q3" && chestClubs == "q1/q3");
            RemoveFromChest("ArmorBronzeChest", "Club");
            for (float t = 0f; (Carried("ArmorBronzeChest", false) != null || (Job()?.Armed ?? false)) && t < 12f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);

            // At Fighting 100 his health is half again.
            float fightingWas = guard.Record.Fighting;
            // Fighting is set to 100 and then restored. The wait runs until the maximum reaches
            // 1.49 times the base, up to 8 s. The check wants exactly 1.5 times within 1, with
            // health full, for example 100 -> 150 of 150.
            float baseHealth = guard.Body.GetMaxHealthBase();
            guard.Body.SetHealth(guard.Body.GetMaxHealth());
            guard.Record.Fighting = 100f;
            for (float t = 0f; guard.Body.GetMaxHealth() < baseHealth * 1.49f && t < 8f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            float topMax = guard.Body.GetMaxHealth();
            float topHealth = guard.Body.GetHealth();
            guard.Record.Fighting = fightingWas;
            Check($"At Fighting 100 his health is half again, and full ({baseHealth:0} -> {topHealth:0} of {topMax:0})",
                Mathf.Abs(topMax - baseHealth * 1.5f) < 1f && topHealth >= topMax - 1f);

            // As an archer he shoots with the bow and arrows in the chest, then with a crossbow.
            module.RequestSetRole(GuardRole.Archer);
            // The archer role is set first, then a bow and 20 wooden arrows go in. The wait is for
            // his job to report a ranged weapon.
            chest.AddItem(ObjectDB.instance.GetItemPrefab("Bow"), 1);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"), 20);
            for (float t = 0f; !(Job()?.Ranged ?? false) && t < 12f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            Character? archerTarget = SpawnCreature("Greyling", insideItsReach + fwd * 3f, spawned);
            bool spawnedTarget = archerTarget != null;
            float closest = float.MaxValue;
            float shotFor = 0f;
            // The chest's arrow count must not change while he shoots, which shows he used copies.
            int arrowsBefore = InChest("ArrowWood");
            for (; archerTarget != null && !archerTarget.IsDead() && shotFor < 60f; shotFor += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                if (archerTarget != null)
                    closest = Mathf.Min(closest, Utils.DistanceXZ(guard.transform.position, archerTarget.transform.position));
            }
            int arrowsAfter = InChest("ArrowWood");
            Check($"An archer shoots a Greyling dead with copies of the bow and arrows in the chest (role {module.Role}, holding '{Job()?.WeaponPrefab}' " +
                  $"and '{Job()?.AmmoPrefab}', took {shotFor:0} s, closest {closest:0.0} m, arrows in the chest {arrowsBefore} -> {arrowsAfter})",
                spawnedTarget && (archerTarget == null || archerTarget.IsDead()) && shotFor < 60f &&
                (Job()?.Ranged ?? false) && arrowsAfter == arrowsBefore);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("CrossbowArbalest"), 1);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("BoltBone"), 20);
            // Waits until the job's weapon becomes the crossbow that was just added.
            for (float t = 0f; Job()?.WeaponPrefab != "CrossbowArbalest" && t < 12f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            Character? bolted = SpawnCreature("Greyling", insideItsReach + fwd * 3f, spawned);
            bool spawnedBolted = bolted != null;
            float boltFor = 0f;
            for (; bolted != null && !bolted.IsDead() && boltFor < 60f; boltFor += 0.5f)
                yield return new WaitForSeconds(0.5f);
            Check($"A crossbow archer shoots a Greyling dead too (holding '{Job()?.WeaponPrefab}' and '{Job()?.AmmoPrefab}', took {boltFor:0} s)",
                spawnedBolted && (bolted == null || bolted.IsDead()) && boltFor < 60f && Job()?.WeaponPrefab == "CrossbowArbalest");

            // Upgraded to level 3, the tower holds a second guard. The other settlers are put
            // aside, out of the way of the building work.
            ConstructionModule? upgrade = tower.GetComponent<ConstructionModule>();
            // Every other colony settler is moved into a row 4 m behind the start, 1.5 m apart
            // starting 4 m to the left (-4, -2.5, -1, 0.5 and so on).
            int aside = 0;
            foreach (Citizen settler in Citizen.All.Where(c => c != null && c.ColonyId == colony && c != guard).ToList())
            {
                Vector3 spot = start - fwd * 4f + right * (1.5f * aside++ - 4f);
                spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.1f;
                settler.transform.position = spot;
            }
            yield return new WaitForSeconds(1f);
            // Each level is requested in turn and waited on for up to 120 s, until the tower
            // reports that level and its construction is built.
            for (int level = 2; level <= 3 && upgrade != null; level++)
            {
                upgrade.RequestUpgradeNow();
                for (float t = 0f; (tower.Level < level || !upgrade.IsBuilt) && t < 120f; t++)
                    yield return new WaitForSeconds(1f);
            }
            List<Citizen> guards = new();
            // The worker list is refilled every second for up to 40 s until it holds two guards.
            for (float t = 0f; guards.Count < 2 && t < 40f; t++)
            {
                yield return new WaitForSeconds(1f);
                buildersHut!.Workers(out guards, out _);
            }
            // Both guards must stand within 2.5 m of their own post spots, which is tighter than
            // AtPost's 3 m.
            bool BothPosted() => guards.Count >= 2 && guards.All(g =>
                JobOf(g) != null && Utils.DistanceXZ(g.transform.position, JobOf(g)!.PostSpot) <= 2.5f);
            for (float t = 0f; !BothPosted() && t < 70f; t++)
                yield return new WaitForSeconds(1f);
            // Their two spots must be at least 2.9 m apart for the check to pass.
            float apart = guards.Count >= 2 && JobOf(guards[0]) != null && JobOf(guards[1]) != null
                ? Utils.DistanceXZ(JobOf(guards[0])!.PostSpot, JobOf(guards[1])!.PostSpot) : 0f;
            Check($"At level 3 (level {tower.Level}) the tower holds a second guard with his own place ({guards.Count} of {buildersHut!.Capacity}: " +
                  $"{string.Join(", ", guards.Select(g => g.CitizenName))}, places {apart:0.0} m apart, both there {BothPosted()}; " +
                  $"the far hut still in the colony: {hut != null && hut.ColonyId == colony})",
                tower.Level == 3 && buildersHut.Capacity == 2 && guards.Count == 2 && apart >= 2.9f &&
                BothPosted() && hut != null && hut.ColonyId == colony);

            // Holding a post a manager set, they stand there and walk no rounds.
            Vector3 postAt = towerAt + fwd * 9f;
            // The post is 9 m ahead of the tower, on the ground.
            postAt.y = ZoneSystem.instance.GetGroundHeight(postAt);
            module.RequestSetOrders(GuardOrders.HoldPost);
            module.RequestSetPost(postAt);
            // Waits up to 5 s for the module to show both requests before the guards are judged.
            for (float t = 0f; (!module.PostAt.HasValue || module.Orders != GuardOrders.HoldPost) && t < 5f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            for (float t = 0f; !guards.All(AtPost) && t < 30f; t++)
                yield return new WaitForSeconds(1f);
            // One guard's post spot must lie within 0.5 m of the set post. The other may be placed
            // beside it.
            bool posted = guards.All(AtPost) && guards.Any(g => Utils.DistanceXZ(JobOf(g)!.PostSpot, postAt) < 0.5f);
            string where = string.Join(", ", guards.Select(g => $"{g.CitizenName} {(JobOf(g) != null ? Utils.DistanceXZ(g.transform.position, JobOf(g)!.PostSpot) : -1f):0.0} m"));
            int roundsBefore = GuardJob.RoundsForTest;
            // Each guard is told to start a round now. The round counter must not rise in 8 s
            // while they hold the post, and it must rise once orders return to patrol.
            foreach (Citizen g in guards) JobOf(g)?.PatrolNowForTest();
            yield return new WaitForSeconds(8f);
            bool rounds = GuardJob.RoundsForTest > roundsBefore;
            module.RequestClearPost();
            module.RequestSetOrders(GuardOrders.Patrol);
            for (float t = 0f; (module.PostAt.HasValue || module.Orders != GuardOrders.Patrol) && t < 5f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            int roundsNow = GuardJob.RoundsForTest;
            foreach (Citizen g in guards) JobOf(g)?.PatrolNowForTest();
            for (float t = 0f; GuardJob.RoundsForTest == roundsNow && t < 8f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            bool roundAgain = GuardJob.RoundsForTest > roundsNow;
            Check($"Holding the post a manager set {Utils.DistanceXZ(postAt, towerAt):0} m from the tower, the guards stand there and walk no rounds " +
                  $"(there {posted}: {where}; a round {rounds}); on rounds again a round starts ({roundAgain})",
                posted && !rounds && roundAgain);
            // Rounds are held off again so both guards settle at their posts before the call
            // scenes.
            foreach (Citizen g in guards) JobOf(g)?.NoRoundsForTest(900f);
            for (float t = 0f; !guards.All(AtPost) && t < 40f; t++)
                yield return new WaitForSeconds(1f);

            // A Greyling attacking a settler inside the colony but past the guards' watch is
            // answered as a call.
            float watch = GuardLevels.Radius(tower.Level);
            // Tries three directions 20 m out from the second tower. It keeps the first spot that
            // is dry at the spot and 1.5 m to the right, and more than 3 m past the watch.
            // FirstOrDefault gives Vector3.zero when none fits, hence the fallback.
            Vector3 callAt = new[] { fwd, (fwd + right).normalized, (fwd - right).normalized }
                .Select(d => secondAt + d * 20f)
                .FirstOrDefault(p => OnDryGround(p) && OnDryGround(p + right * 1.5f) && Utils.DistanceXZ(p, towerAt) > watch + 3f);
            if (callAt == Vector3.zero) callAt = secondAt + fwd * 20f;
            // Any colony settler who is not one of the two guards.
            Citizen? attacked = Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == colony && !guards.Contains(c));
            Character? caller = SpawnCreature("Greyling", callAt, spawned);
            if (attacked != null)
            {
                Vector3 nextTo = callAt + right * 1.5f;
                nextTo.y = ZoneSystem.instance.GetGroundHeight(nextTo);
                attacked.transform.position = nextTo;
                attacked.GetComponent<CitizenAI>()?.PauseForTest(90f);
            }
            bool spawnedFar = caller != null;
            bool heldBetween = false;
            // Kill baseline for the last check's tally.
            int killsStart = guards.Sum(g => g.Record.Kills);
            float chaseFor = 0f;
            // Each step re-aggravates the Greyling and aims it at the settler, and refills the
            // settler's health so he survives until the guards arrive.
            for (; caller != null && !caller.IsDead() && chaseFor < 60f; chaseFor += 0.5f)
            {
                if (caller.GetBaseAI() is MonsterAI drawn && attacked != null)
                {
                    drawn.SetAggravated(true, BaseAI.AggravatedReason.Damage);
                    s_monsterTarget(drawn) = attacked.Body;
                }
                if (attacked != null && attacked.Body != null) attacked.Body.SetHealth(attacked.Body.GetMaxHealth());
                // Answered as a call only if a guard targets it while it is more than 1 m past the
                // watch radius. Catching it at the edge of the watch does not count.
                if (!heldBetween && Utils.DistanceXZ(caller.transform.position, towerAt) > watch + 1f
                    && guards.Any(g => JobOf(g)?.Target == caller))
                    heldBetween = true;
                yield return new WaitForSeconds(0.5f);
            }
            attacked?.GetComponent<CitizenAI>()?.PauseForTest(0f);
            Check($"A Greyling attacking {attacked?.CitizenName} inside the colony's area {Utils.DistanceXZ(callAt, towerAt):0} m from the tower " +
                  $"(past the guards' watch of {watch:0} m) is answered as a call ({heldBetween}) and killed (took {chaseFor:0} s)",
                spawnedFar && attacked != null && heldBetween && (caller == null || caller.IsDead()) && chaseFor < 60f);

            // With Hold post the same call is not answered.
            module.RequestSetOrders(GuardOrders.HoldPost);
            // Hold post again, and both guards must be back at their posts before the same call is
            // staged.
            for (float t = 0f; module.Orders != GuardOrders.HoldPost && t < 5f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            for (float t = 0f; !guards.All(AtPost) && t < 30f; t++)
                yield return new WaitForSeconds(1f);
            Character? heldCall = SpawnCreature("Greyling", callAt, spawned);
            bool spawnedHeld = heldCall != null;
            if (attacked != null)
            {
                Vector3 nextTo = callAt + right * 1.5f;
                nextTo.y = ZoneSystem.instance.GetGroundHeight(nextTo);
                attacked.transform.position = nextTo;
                attacked.GetComponent<CitizenAI>()?.PauseForTest(40f);
            }
            bool heldWent = false;
            float firstTaken = -1f;
            float sent = 0f;
            for (float t = 0f; heldCall != null && !heldCall.IsDead() && t < 30f; t += 0.5f)
            {
                if (heldCall.GetBaseAI() is MonsterAI drawn && attacked != null)
                {
                    drawn.SetAggravated(true, BaseAI.AggravatedReason.Damage);
                    s_monsterTarget(drawn) = attacked.Body;
                }
                if (attacked != null && attacked.Body != null) attacked.Body.SetHealth(attacked.Body.GetMaxHealth());
                // Only the first time any guard takes the Greyling counts. If that happens more
                // than 1 m past the watch, the hold has failed.
                if (firstTaken < 0f && guards.Any(g => JobOf(g)?.Target == heldCall))
                {
                    firstTaken = Utils.DistanceXZ(heldCall.transform.position, towerAt);
                    if (firstTaken > watch + 1f) heldWent = true;
                }
                // The guards' farthest distance from the tower is only logged.
                foreach (Citizen g in guards) sent = Mathf.Max(sent, Utils.DistanceXZ(g.transform.position, towerAt));
                yield return new WaitForSeconds(0.5f);
            }
            if (heldCall != null && !heldCall.IsDead()) Remove(heldCall.gameObject);
            attacked?.GetComponent<CitizenAI>()?.PauseForTest(0f);
            Check("With Hold post the same call past the watch isn't answered: a Greyling attacking " + attacked?.CitizenName + " " +
                  $"{Utils.DistanceXZ(callAt, towerAt):0} m from the tower for 30 s (answered {heldWent}; first taken " +
                  (firstTaken < 0f ? "never" : firstTaken.ToString("0.0") + " m from the tower") + "; the guards at most " +
                  $"{sent:0} m from the tower, their watch {watch:0} m)",
                spawnedHeld && attacked != null && !heldWent);

            // With the post at the watch's edge, a call a few metres past it is answered.
            Vector3 outward = callAt - towerAt;
            // outward runs from the tower toward the call spot in the ground plane. If the call
            // spot is almost on the tower, fwd is used instead.
            outward.y = 0f;
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : fwd;
            // The post is set 0.5 m inside the watch edge on that line, so the next call lands
            // just past it.
            Vector3 post = towerAt + outward * (watch - 0.5f);
            post.y = ZoneSystem.instance.GetGroundHeight(post);
            module.RequestSetPost(post);
            for (float t = 0f; (!module.PostAt.HasValue || Utils.DistanceXZ(module.PostAt.Value, post) > 0.5f) && t < 5f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            for (float t = 0f; !guards.All(AtPost) && t < 30f; t++)
                yield return new WaitForSeconds(1f);
            // The call goes 5 m past the watch on the same line. If that spot or the settler's
            // spot beside it is not dry, the earlier call spot is used.
            Vector3 yonder = towerAt + outward * (watch + 5f);
            if (!OnDryGround(yonder) || !OnDryGround(yonder + right * 1.5f))
                yonder = callAt;
            Character? gateCall = SpawnCreature("Greyling", yonder, spawned);
            bool spawnedGate = gateCall != null;
            if (attacked != null)
            {
                Vector3 nextTo = yonder + right * 1.5f;
                nextTo.y = ZoneSystem.instance.GetGroundHeight(nextTo);
                attacked.transform.position = nextTo;
                attacked.GetComponent<CitizenAI>()?.PauseForTest(40f);
            }
            bool heldGoes = false;
            // Stops as soon as a guard takes the Greyling beyond the watch.
            for (float t = 0f; gateCall != null && !gateCall.IsDead() && t < 30f && !heldGoes; t += 0.5f)
            {
                if (gateCall.GetBaseAI() is MonsterAI drawn && attacked != null)
                {
                    drawn.SetAggravated(true, BaseAI.AggravatedReason.Damage);
                    s_monsterTarget(drawn) = attacked.Body;
                }
                if (attacked != null && attacked.Body != null) attacked.Body.SetHealth(attacked.Body.GetMaxHealth());
                if (Utils.DistanceXZ(gateCall.transform.position, towerAt) > watch && guards.Any(g => JobOf(g)?.Target == gateCall))
                    heldGoes = true;
                yield return new WaitForSeconds(0.5f);
            }
            // A Greyling that died also counts as answered, since nothing else here would kill it.
            if (spawnedGate && (gateCall == null || gateCall.IsDead())) heldGoes = true;
            float yonderFar = Utils.DistanceXZ(yonder, towerAt);
            // Gives a taken Greyling up to 20 s more to die before it is removed.
            for (float t = 0f; gateCall != null && !gateCall.IsDead() && t < 20f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            if (gateCall != null && !gateCall.IsDead()) Remove(gateCall.gameObject);
            attacked?.GetComponent<CitizenAI>()?.PauseForTest(0f);
            module.RequestClearPost();
            module.RequestSetOrders(GuardOrders.Patrol);
            for (float t = 0f; (module.PostAt.HasValue || module.Orders != GuardOrders.Patrol) && t < 5f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            Check($"With Hold post and the post at the watch's edge ({Utils.DistanceXZ(post, towerAt):0} m out), a Greyling attacking " +
                  $"{attacked?.CitizenName} a few metres past it ({yonderFar:0} m from the tower, {Utils.DistanceXZ(yonder, post):0.0} m " +
                  $"from the post; spawned {spawnedGate}, dry {OnDryGround(yonder)}) is answered (answered {heldGoes})",
                spawnedGate && attacked != null && heldGoes);

            // The alarm, sounded inside a roofed shelter by the hall: a settler shelters, the
            // guards gather at open spots round it, and All clear ends it.
            Vector3 alarmAt = hall!.transform.position + right * 6f;
            // The alarm spot is 6 m to the side of the hall, and it assumes the hall exists.
            alarmAt.y = ZoneSystem.instance.GetGroundHeight(alarmAt);
            List<GameObject> shelter = new();
            GameObject? wall2at = ZNetScene.instance.GetPrefab("woodwall");
            GameObject? floorAt = ZNetScene.instance.GetPrefab("wood_floor");
            if (wall2at != null && floorAt != null)     // four wall pieces and a floor over the alarm spot
            {
                shelter.Add(UnityEngine.Object.Instantiate(wall2at, alarmAt + new Vector3(0f, 1f, 1f), Quaternion.identity));
                shelter.Add(UnityEngine.Object.Instantiate(wall2at, alarmAt + new Vector3(0f, 1f, -1f), Quaternion.identity));
                shelter.Add(UnityEngine.Object.Instantiate(wall2at, alarmAt + new Vector3(1f, 1f, 0f), Quaternion.Euler(0f, 90f, 0f)));
                shelter.Add(UnityEngine.Object.Instantiate(wall2at, alarmAt + new Vector3(-1f, 1f, 0f), Quaternion.Euler(0f, 90f, 0f)));
                shelter.Add(UnityEngine.Object.Instantiate(floorAt, alarmAt + new Vector3(0f, 2f, 0f), Quaternion.identity));
                // A second ring of four walls, with no floor over it, goes round the spot
                // GuardPosts.AlarmSpot gives for index 1, offset from the alarm spot.
                GuardPosts.AlarmSpot(1, out float yx, out float yz);
                Vector3 yard = alarmAt + new Vector3(yx, 0f, yz);
                yard.y = ZoneSystem.instance.GetGroundHeight(yard);
                // Settlers within 2 m of that spot are moved 3 m farther from the alarm first, so
                // the walls do not enclose them.
                foreach (Citizen stray in Citizen.All.Where(c => c != null && Utils.DistanceXZ(c.transform.position, yard) < 2f).ToList())
                {
                    Vector3 clear = yard + (yard - alarmAt).normalized * 3f;
                    clear.y = ZoneSystem.instance.GetGroundHeight(clear);
                    stray.transform.position = clear;
                }
                shelter.Add(UnityEngine.Object.Instantiate(wall2at, yard + new Vector3(0f, 1f, 1f), Quaternion.identity));
                shelter.Add(UnityEngine.Object.Instantiate(wall2at, yard + new Vector3(0f, 1f, -1f), Quaternion.identity));
                shelter.Add(UnityEngine.Object.Instantiate(wall2at, yard + new Vector3(1f, 1f, 0f), Quaternion.Euler(0f, 90f, 0f)));
                shelter.Add(UnityEngine.Object.Instantiate(wall2at, yard + new Vector3(-1f, 1f, 0f), Quaternion.Euler(0f, 90f, 0f)));
            }
            spawned.AddRange(shelter);
            // Earth painting is run on any colony building that has not had it yet. The 12 s wait
            // follows.
            foreach (ColonyBuilding built in ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == colony).ToList())
            {
                ConstructionModule? site = built.GetComponent<ConstructionModule>();
                if (site != null && !site.EarthPaintedForTest) site.PaintEarthNow();
            }
            yield return new WaitForSeconds(12f);
            int pieceMask = LayerMask.GetMask("piece");
            int aboveMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small");
            // Roofed casts straight up from 0.5 m above a spot for 30 m against pieces only,
            // ignoring triggers. Above uses a wider mask and only describes what is overhead for
            // the log.
            bool Roofed(Vector3 at) => Physics.Raycast(at + Vector3.up * 0.5f, Vector3.up, 30f, pieceMask, QueryTriggerInteraction.Ignore);
            string Above(Vector3 at) =>
                !Physics.Raycast(at + Vector3.up * 0.5f, Vector3.up, out RaycastHit hit, 30f, aboveMask, QueryTriggerInteraction.Ignore)
                    ? "open sky"
                    : $"{Utils.GetPrefabName(hit.collider.transform.root.gameObject)} {hit.point.y - at.y:0.0} m above";
            string SpotOf(Citizen g)
            {
                Vector3 spot = JobOf(g)!.PostSpot;
                return $"{g.CitizenName} {Utils.DistanceXZ(spot, alarmAt):0.0} m off{(Roofed(spot) ? " under a roof" : "")} ({Above(spot)}), " +
                       $"{Utils.DistanceXZ(g.transform.position, spot):0.0} m from it" + (HasAlarmWay(g) ? "" : ", no way there");
            }
            bool roofed = Roofed(alarmAt);
            // The alarm is sounded at the spot, then the coroutine waits up to 5 s for the hall to
            // report it on.
            hallModule!.RequestAlarm(true, alarmAt);
            for (float t = 0f; !hallModule.AlarmOn && t < 5f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            Citizen? sheltering = Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == colony && !guards.Contains(c));
            bool sheltered = false;
            bool gathered = false;
            // Up to 40 s for both conditions. A non-guard settler's status must start with the
            // sheltering key. Each guard's spot must be within 9.5 m of the alarm, unroofed and
            // reachable, with the guard standing at it.
            for (float t = 0f; !(sheltered && gathered) && t < 40f; t++)
            {
                yield return new WaitForSeconds(1f);
                sheltered = sheltering != null && (sheltering.Status ?? "").StartsWith("$vc_status_sheltering");
                gathered = guards.All(g => JobOf(g) != null && Utils.DistanceXZ(JobOf(g)!.PostSpot, alarmAt) <= 9.5f &&
                                           AtPost(g) && !Roofed(JobOf(g)!.PostSpot) && HasAlarmWay(g));
            }
            string spots = string.Join(", ", guards.Where(g => JobOf(g) != null).Select(SpotOf));
            hallModule.RequestAlarm(false, alarmAt);
            for (float t = 0f; hallModule.AlarmOn && t < 5f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            // The shelter pieces are destroyed through ZNetScene once the alarm is off.
            foreach (GameObject wall2 in shelter) if (wall2 != null) ZNetScene.instance.Destroy(wall2);
            // Needs roofed as well, which shows the shelter really covered the alarm spot.
            Check($"The alarm, sounded inside a roofed shelter (under a roof {roofed}): {sheltering?.CitizenName} shelters ({sheltered}, " +
                  $"'{Localization.instance.Localize(sheltering?.Status ?? "")}'), the guards gather at open spots round it ({gathered}: {spots}), " +
                  $"and All clear ends it ({!hallModule.AlarmOn})",
                sheltered && gathered && !hallModule.AlarmOn && roofed);

            // A ballista by the tower is loaded from the Town Hall's chest.
            GameObject? ballistaGo = ZNetScene.instance.GetPrefab("piece_turret");
            // The ballista is placed 8 m to the other side of the tower. 20 of its first allowed
            // ammunition go into the Town Hall's chest, not the tower's.
            Turret? ballista = null;
            string ammoName = "";
            if (ballistaGo != null)
            {
                Vector3 bags = towerAt - right * 8f;
                bags.y = ZoneSystem.instance.GetGroundHeight(bags);
                GameObject mounted = UnityEngine.Object.Instantiate(ballistaGo, bags, Quaternion.identity);
                spawned.Add(mounted);
                ballista = mounted.GetComponent<Turret>();
                // The ammunition name is empty when the turret lists no allowed ammunition, and
                // then nothing goes into the chest.
                ammoName = ballista != null && ballista.m_allowedAmmo != null && ballista.m_allowedAmmo.Count > 0 &&
                           ballista.m_allowedAmmo[0].m_ammo != null ? ballista.m_allowedAmmo[0].m_ammo.name : "";
                if (ammoName.Length > 0)
                    hall.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(ammoName), 20);
            }
            int loadedStart = GuardJob.LoadedForTest;
            // Waits up to 75 s for any ammunition in the ballista. Monsters are cleared each
            // second, passing false this time.
            for (float t = 0f; ballista != null && ballista.GetAmmo() == 0 && t < 75f; t++)
            {
                DevHelpers.ClearMonsters(start, 90f, false);
                yield return new WaitForSeconds(1f);
            }
            // Counted by the item's shared name, -1 when there was no ammunition name.
            int chestLeft = ammoName.Length > 0
                ? hall.GetComponent<Container>().GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(ammoName).GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : -1;
            // When the ballista stays empty, each guard's status, position, distance to it, load
            // and walking path are logged to show where the loading stopped.
            if (ballista == null || ballista.GetAmmo() == 0)
                foreach (Citizen g in guards)
                {
                    CitizenAI? gai = g != null ? g.GetComponent<CitizenAI>() : null;
                    if (gai == null) continue;
                    List<Vector3> way = gai.WayForTest();
                    Vector3 its = g.transform.position;
                    Log.Info($"vc_guardtest: the ballista unloaded: {g.CitizenName} '{Localization.instance.Localize(g.Status ?? "")}' at ({its.x:0.0}, {its.y:0.0}, {its.z:0.0}), {(ballista != null ? Utils.DistanceXZ(its, ballista.transform.position).ToString("0.0") : "-")} m from the ballista, {g.InHand.Total} in hand, " +
                             $"last walk step {Time.time - gai.LastWalkAt:0.0} s ago, held for a test {gai.HeldForTest}, way {way.Count} corners" +
                             (way.Count > 0 && ballista != null ? $" ending {Utils.DistanceXZ(way[way.Count - 1], ballista.transform.position):0.0} m from it" : ""));
                }
            // The ammunition in the ballista plus what is left in the chest must make exactly 20,
            // so none was lost or made along the way.
            Check($"A ballista in his patrol is loaded from the Town Hall's chest ('{ammoName}': {(ballista != null ? ballista.GetAmmo() : -1)} in it, " +
                  $"{chestLeft} left of 20 in the chest, {GuardJob.LoadedForTest - loadedStart} put in)",
                ballista != null && ballista.GetAmmo() > 0 && chestLeft >= 0 && chestLeft + ballista.GetAmmo() == 20);

            // A settler in front of it, and the player beside him: it never aims at either.
            Citizen? strayed = Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == colony && !guards.Contains(c));
            // Both spared counters are baselined. Spared holds once either counter rises, meaning
            // the ballista passed over a friend at least once.
            int ballistaAmmoStart = ballista != null ? ballista.GetAmmo() : -1;
            int sparedWas = CitizenPatches.SparedForTest;
            int sparedPlayersWas = CitizenPatches.SparedPlayersForTest;
            bool Spared() => CitizenPatches.SparedForTest + CitizenPatches.SparedPlayersForTest > sparedWas + sparedPlayersWas;
            float closing = 0f;
            Vector3 beyond = ballista != null ? ballista.transform.position + ballista.transform.forward * 8f : start;   // within its view
            beyond.y = ZoneSystem.instance.GetGroundHeight(beyond);
            if (strayed != null && ballista != null)
            {
                strayed.transform.position = beyond;
                strayed.GetComponent<CitizenAI>()?.PauseForTest(45f);
                closing = strayed.Body.GetHealth();
            }
            bool aimedAtSettler = false;
            bool aimedAtPlayer = false;
            Vector3 playerAt = player.transform.position;
            // Runs in quarter-second steps for at least 20 s, then until a friend has been passed
            // over, up to 60 s. Quarter seconds add up exactly in floating point, so t reaches 10
            // exactly and the teleport fires once.
            for (float t = 0f; t < 60f && (t < 20f || !Spared()); t += 0.25f)
            {
                if (Mathf.Approximately(t, 10f) && ballista != null)
                    player.TeleportTo(beyond + right * 2f, player.transform.rotation, false);   // beside him now, in front of it
                // The turret's search timer is reset before each wait, so it tries to pick a
                // target every step.
                if (ballista != null) s_turretSearchIn(ballista) = 0f;
                yield return new WaitForSeconds(0.25f);
                Character? aimedAt = ballista != null ? s_turretTarget(ballista) : null;
                if (aimedAt != null && aimedAt.GetComponent<Citizen>() != null) aimedAtSettler = true;
                if (aimedAt != null && aimedAt is Player) aimedAtPlayer = true;
            }
            string sight = ballista != null && strayed != null ? SightOf(ballista, strayed) : "no ballista or settler";
            player.TeleportTo(playerAt, player.transform.rotation, false);
            // Quiet needs no aim at a settler or the player at any step, and the settler's health
            // no lower than at the start.
            bool quiet = strayed != null && ballista != null && !aimedAtSettler && !aimedAtPlayer && strayed.Body.GetHealth() >= closing - 0.01f;
            strayed?.GetComponent<CitizenAI>()?.PauseForTest(0f);
            Check("The loaded ballista never aims at a settler or the player (" + strayed?.CitizenName + " in front of it 20 s, the player beside him 10 s: " +
                  $"aimed at a settler {aimedAtSettler}, the player {aimedAtPlayer}; ammunition {ballistaAmmoStart} -> {(ballista != null ? ballista.GetAmmo() : -1)}, " +
                  $"health {closing:0} -> {(strayed != null ? strayed.Body.GetHealth() : 0f):0}; passed over a settler {CitizenPatches.SparedForTest - sparedWas} times, " +
                  $"the player {CitizenPatches.SparedPlayersForTest - sparedPlayersWas}; {sight})",
                quiet && Spared());

            // The tower's own circle stops spawns, and the guards keep a tally of their kills.
            EffectArea? towerArea = EffectArea.GetAllAreas().FirstOrDefault(a =>
                a != null && (a.m_type & EffectArea.Type.PlayerBase) != 0 && a.transform.IsChildOf(tower.transform));
            // Looks for a player-base effect area under the tower. Its radius must be within 0.6 m
            // of the module's circle, and a point 10 m to the side of the tower must fall inside
            // some player-base area.
            float towertold = module.Circle is { } circleNow ? circleNow.Radius : -1f;
            float mdelta = towerArea != null ? towerArea.GetRadius() : -1f;
            bool guardedArea = module.StopsSpawns && towerArea != null && Mathf.Abs(mdelta - towertold) < 0.6f &&
                               EffectArea.IsPointInsideArea(towerAt + right * 10f, EffectArea.Type.PlayerBase) != null;
            int killsEnd = guards.Sum(g => g.Record.Kills);
            Check($"No monster springs up within the tower's circle (its own area {towerArea != null}, {mdelta:0.0} m for a circle of " +
                  $"{towertold:0.0} m: {guardedArea}), and the guards keep a tally of their kills ({killsStart} -> {killsEnd})",
                guardedArea && killsEnd > killsStart);
            // Covers the whole run, measured from the baseline taken before any scene.
            Check($"No hit of a guard landed on a player, a settler or a tame ({CitizenPatches.FriendlyHitsForTest - friendlyStart})",
                CitizenPatches.FriendlyHitsForTest == friendlyStart);
        }
        finally
        {
            // Runs however the coroutine ends, including the early exit. It stops building
            // tracking, releases the time override and the raid flag, and puts the three config
            // values back.
            BuildingSafetyPatches.StopTrackingForTest();
            EnvMan.instance.m_debugTimeOfDay = false;
            CitizenAI.RaidForTest = false;
            ColonyConfig.NewcomersWalkIn.Value = walkIn;
            ColonyConfig.ColonyRadius.Value = reach;
            ColonyConfig.MaxReach.Value = maxReach;
            // Whoever is the local player now gets back the god mode setting the run began with,
            // though it may not be the same object that started the run.
            Player? keep = Player.m_localPlayer;
            if (keep != null && keep.InGodMode() != wasGod) keep.SetGodMode(wasGod);
            // Unity's overloaded == makes a destroyed player equal null. That case is logged as
            // one more failure in the final count.
            if (player == null) Log.Event("vc_guardtest: FAIL the player died during the test (it stopped there)");
            Log.Event($"vc_guardtest: done — {s_pass} passed, {s_fail + (player == null ? 1 : 0)} failed");
            // The on-screen message shows the plain tallies, without the added failure for a dead
            // player.
            if (keep is not null) keep.Message(MessageHud.MessageType.Center, $"vc_guardtest: {s_pass} passed, {s_fail} failed");
            Cleanup();
        }
    }

    /// <summary>
    /// The status keys that count as keeping watch: on watch, patrolling or fighting, matched as
    /// prefixes.
    /// </summary>
    internal static bool OnWatchStatus(string what) => what.StartsWith("$vc_status_on_watch") || what.StartsWith("$vc_status_patrolling") || what.StartsWith("$vc_status_fighting");

    /// <summary>
    /// Makes a one-item copy of a prefab's item data at the given quality and the current world
    /// level. Durability is set after quality, so GetMaxDurability returns the maximum for that
    /// quality.
    /// </summary>
    internal static ItemDrop.ItemData? CopyOf(string prefab, int quality)
    {
        GameObject? asset = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData item = asset.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = asset;
        item.m_stack = 1;
        item.m_quality = quality;
        item.m_durability = item.GetMaxDurability();
        item.m_worldLevel = (byte)Game.m_worldLevel;
        return item;
    }

    /// <summary>
    /// The citizen's current job when it is a guard job, otherwise null.
    /// </summary>
    internal static GuardJob? JobOf(Citizen c) => c.GetComponent<CitizenAI>()?.JobForTest as GuardJob;

    /// <summary>
    /// Within 3 m of his own post spot in the ground plane. With no guard job it is false.
    /// </summary>
    internal static bool AtPost(Citizen g) => JobOf(g) != null && Utils.DistanceXZ(g.transform.position, JobOf(g)!.PostSpot) <= 3f;

    /// <summary>
    /// Dry means ground at least 0.5 m above the zone's water level.
    /// </summary>
    internal static bool OnDryGround(Vector3 p) => ZoneSystem.instance.GetGroundHeight(p) > ZoneSystem.instance.m_waterLevel + 0.5f;

    /// <summary>
    /// Reads the guard job's own flag for whether a path to its alarm spot exists. It is false when
    /// he has no guard job.
    /// </summary>
    internal static bool HasAlarmWay(Citizen g) => JobOf(g) != null && JobOf(g)!.AlarmSpotHasWayForTest;
}
