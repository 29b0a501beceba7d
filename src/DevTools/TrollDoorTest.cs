/*
 * Runs a scripted check of how a hut's hired worker reacts to a charging Troll, as a chain of
 * Unity coroutines where each yield return waits for the step before it to finish. Run founds a
 * town and finishes a hut, then waits for its worker. It makes that worker Brave, moves the other
 * citizens away and reads the hut's door, chest and outward direction from its refuge. Each case
 * puts and holds the worker, spawns and alerts a Troll, keeps it aimed at the worker while
 * watching, and then judges what the worker's status and position showed. Pass and fail counts sit
 * in two static fields that Run zeroes, Check raises and the finally block reports, after undoing
 * the test's changes to the world.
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

namespace VikingColonies.DevTools;

/// <summary>
/// Sets a charging Troll on the worker of a fresh Lumberjack's Hut: with the door ahead
/// and the Troll behind, with the door on the Troll's side, from behind the hut, ahead of
/// a slow Troll (they go in), and inside by the chest with the Troll at the door (they
/// stay in). The worker is put in place and held before each case.
/// </summary>
internal static class TrollDoorTest
{
    /// <summary>
    /// What a case is judged on; the value picks the test in Case's ok expression, and StaysIn also
    /// shortens the watch to 5 s and counts as chased whatever the Troll does.
    /// </summary>
    private enum Expect
    {
        /// <summary>
        /// Passes when the worker took up fleeing or sheltering, the Troll chased, and no blow from
        /// within reach landed.
        /// </summary>
        Runs,
        /// <summary>
        /// As Runs, and the worker must also have been inside at some point during the watch.
        /// </summary>
        GoesIn,
        /// <summary>
        /// Passes when the worker started in the hut, fled, and never got more than 0.3 m past the
        /// door along its outward direction; blows are logged but not judged.
        /// </summary>
        StaysIn
    }

    /// <summary>
    /// Counts of Check results over one Run, zeroed when Run starts and reported in its finally
    /// block.
    /// </summary>
    private static int s_pass;
    private static int s_fail;

    /// <remarks>How far off the Troll is put.</remarks>
    private const float TrollOff = 20f;

    /// <remarks>How much nearer the Troll is put when a case it didn't chase in is run again.</remarks>
    private const float CloserBy = 0.7f;

    /// <remarks>How long a case watches the running.</remarks>
    private const float WatchSeconds = 20f;

    /// <remarks>How near to where they were put a worker has to stand for a case to run.</remarks>
    private const float PlacedWithin = 2f;

    /// <remarks>How near a slow Troll is steered at the worker before the watch starts.</remarks>
    private const float NoticedWithin = 11f;

    /// <remarks>Set by a case whose Troll didn't chase, so the case is run again nearer.</remarks>
    private static bool s_noChase;

    /// <summary>Runs one case, or the same case again against a Troll run in closer: a Troll
    /// that never came near enough is no judgement on whether the man would have run.</summary>
    private static IEnumerator CaseOrAgain(string what, Citizen who, Vector3 at, Vector3 trollWay,
        List<GameObject> made, Expect expect = Expect.Runs, float slowTo = 0, float trollOff = TrollOff)
    {
        // Cleared first so a flag left by an earlier case can't cause a retry here.
        s_noChase = false;
        // lastGo false lets this first go set s_noChase and end unjudged instead of failing.
        yield return Case(what, who, at, trollWay, made, expect, slowTo, trollOff, lastGo: false);
        if (!s_noChase) yield break;
        Log.Info($"vc_trolldoor: {what}: the Troll didn't chase; once more, put {trollOff * CloserBy:0} m off");
        // With the default 20 m the second go puts the Troll 14 m off, and with the slow case's 13
        // m it is 9.1 m; lastGo true means this go is judged whatever the Troll does.
        yield return Case(what, who, at, trollWay, made, expect, slowTo, trollOff * CloserBy, lastGo: true);
    }

    private static IEnumerator Case(string what, Citizen who, Vector3 at, Vector3 trollWay,
        List<GameObject> made, Expect expect = Expect.Runs, float slowTo = 0, float trollOff = TrollOff,
        Vector3 door = default, Vector3 outward = default, Vector3 trollAt = default, string hutId = "",
        bool lastGo = true)
    {
        // Only the height is replaced, so the worker is put on the terrain under the given spot.
        at = OnGround(at);
        // May be null if the worker has no CitizenAI; every use goes through ?., so the case still
        // runs, only without putting or holding them.
        CitizenAI held = who.GetComponent<CitizenAI>();
        held?.PlaceForTest(at);
        who.Body.SetHealth(who.Body.GetMaxHealth());
        held?.PauseForTest(30f); // let the knock settle, so the position below is where
                                 // they stand rather than where it knocked them to
        yield return new WaitForSeconds(0.5f);
        // Waits up to 5 s more, in 0.25 s steps, for the worker's speed to drop to 0.1 or less
        // before their position is read.
        for (float t = 0; t < 5f && who.Body.GetVelocity().magnitude > 0.1f; t += 0.25f)
            yield return new WaitForSeconds(0.25f);
        Vector3 start = who.transform.position;
        // More than 2 m off on the ground plane fails the case rather than running it from the
        // wrong place; the worker is released first.
        if (Utils.DistanceXZ(start, at) > PlacedWithin)
        {
            Check($"{what}: {who.CitizenName} is where they were put " +
                  $"(at ({start.x:0.0}, {start.z:0.0}), {Utils.DistanceXZ(start, at):0.0} m from it; " +
                  $"status '{who.Status}'{(held != null && held.UsingDoor ? ", at a door" : "")})", false);
            held?.PauseForTest(0);
            yield break;
        }
        // True for every expectation but StaysIn; for StaysIn the AI is asked whether the worker
        // stands in this hut, and a worker without an AI counts as not in.
        bool startedIn = expect != Expect.StaysIn || (held != null && held.StandsInForTest(hutId));
        // The Troll goes at trollAt if one is given, otherwise trollOff metres beyond the worker
        // along trollWay; in the first case the worker is 8 m out from the door and the Troll 28
        // m.
        Character troll = Spawn("Troll", OnGround(trollAt != default ? trollAt : start + trollWay * trollOff), made);
        // Facing along -trollWay turns it toward the worker.
        if (troll != null)
            troll.transform.rotation = Quaternion.LookRotation(-trollWay);
        if (troll == null)
        {
            Check($"{what}: a Troll is put there", false);
            yield break;
        }
        // All three speeds get the same value so the Troll can't outpace it by switching gait; the
        // slow case uses 1.5.
        if (slowTo > 0)
            troll.m_walkSpeed = troll.m_speed = troll.m_runSpeed = slowTo;
        // Alerted, so it charges rather than idles.
        MonsterAI brain = troll.GetComponent<MonsterAI>();
        string circling = "";
        if (brain != null)
        {
            // If SetAlerted wasn't found, the call is skipped and the Troll isn't forced alert.
            s_setAlerted?.Invoke(brain, [true]);
            // A monster circling its way in skips the straight charge this test measures. Off.
            circling = $"; it circled while charging {brain.m_circulateWhileCharging}, " +
                       $"every {brain.m_circleTargetInterval:0} s (now off)";
            brain.m_circulateWhileCharging = false;
            brain.m_circleTargetInterval = 0;
        }
        // A slow Troll is given the worker as its target until it is near, with the worker
        // held in place meanwhile.
        for (float t = 0; slowTo > 0 && t < 15f && Utils.DistanceXZ(troll.transform.position, start) > NoticedWithin; t += 0.25f)
        {
            if (brain != null)
                s_target(brain) = who.Body;
            // Held again every tick with a fresh 30 s so the worker can't start running before the
            // Troll is within 11 m; this lasts at most 15 s.
            held?.PauseForTest(30f);
            yield return new WaitForSeconds(0.25f);
        }
        // Released for the watch whether or not the slow Troll got within 11 m.
        held?.PauseForTest(0f);
        Log.Info($"vc_trolldoor: {what}: {who.CitizenName} at ({start.x:0.0}, {start.z:0.0})" +
                 $"{(expect == Expect.StaysIn ? $", in the hut {startedIn}" : "")}, the Troll at ({troll.transform.position.x:0.0}, " +
                 $"{troll.transform.position.z:0.0}); its speeds: walk {troll.m_walkSpeed}, jog {troll.m_speed}, " +
                 $"run {troll.m_runSpeed}, radius {troll.GetRadius():0.0}" + Reach(troll) + circling);
        // The counters run on across cases, so this case's blows are the difference between these
        // readings and the ones at its end.
        int blowsWere = CitizenPatches.BlowsTakenForTest;
        int farWere = CitizenPatches.BlowsFromFarForTest;
        bool fled = false;
        bool wentIn = false;
        bool steppedOut = false;
        float fledAt = -1;
        // Stays infinite, and is logged that way, if the watch ends on its first tick.
        float nearest = float.PositiveInfinity;
        Vector3 trollFrom = troll.transform.position;
        float came = 0;
        CitizenAI ai = who.GetComponent<CitizenAI>();
        string firstTarget = "";
        bool wentForPlayer = false;
        // A StaysIn case watches 20 ticks of 0.25 s; the others watch 80.
        float watch = expect == Expect.StaysIn ? 5f : WatchSeconds;
        for (float t = 0; t < watch; t += 0.25f)
        {
            // A Troll that is gone or dead ends the watch early, and what was seen up to then is
            // judged.
            if (troll == null || troll.IsDead()) break;
            // Note what it went for by itself, then keep it on the worker.
            if (brain != null)
            {
                // Read before the target is overwritten below, so the first target is the Troll's
                // own pick; on later ticks it mostly reads back the worker set here.
                Character seen = brain.GetTargetCreature();
                if (seen != null && firstTarget.Length == 0)
                    firstTarget = seen is Player ? "the player" : seen.GetHoverName();
                if (seen is Player) wentForPlayer = true;
                // The field ref writes the private target directly; the last known position and
                // its reached flag go through reflection and are skipped if those fields weren't
                // found.
                s_target(brain) = who.Body;
                s_lastKnown?.SetValue(brain, who.transform.position);
                s_beenAtLast?.SetValue(brain, false);
            }
            // The furthest the Troll got from its starting point, not the length of its path, so
            // milling about near its start doesn't count as a chase.
            came = Mathf.Max(came, Utils.DistanceXZ(troll.transform.position, trollFrom));
            float gap = Utils.DistanceXZ(troll.transform.position, who.transform.position);
            nearest = Mathf.Min(nearest, gap);
            string was = who.Status ?? "";
            // Only the first change to fleeing or sheltering is kept, with the gap at that moment
            // as fledAt.
            if (!fled && (was == "$vc_status_fleeing" || was == "$vc_status_sheltering"))
            {
                fled = true;
                fledAt = gap;
            }
            // Latches: leaving the hut later doesn't clear it.
            if (ai != null && ai.InsideForTest) wentIn = true;
            if (NearTheEdge(who))
            {
                Log.Info($"vc_trolldoor: {what}: {who.CitizenName} ran clear to the edge of the land " +
                         "the game runs; the watch ends");
                break;
            }
            // Positive means the worker is on the outward side of the door; over 0.3 m counts as
            // stepping out, and door and outward are only passed in for StaysIn.
            if (expect == Expect.StaysIn &&
                Vector3.Dot(who.transform.position - door, outward) > 0.3f) steppedOut = true;
            Vector3 at2 = who.transform.position;
            Vector3 trollAt2 = troll.transform.position;
            Log.Info($"vc_trolldoor: t {t:0.00} {who.CitizenName} ({at2.x:0.0}, {at2.z:0.0}) {was.Replace("$vc_status_", "")}" +
                     $"{(ai != null && ai.UsingDoor ? " at a door" : "")}{(ai != null && ai.InsideForTest ? " inside" : "")}" +
                     $"{(ai != null && ai.RefugeIdForTest.Length > 0 ? " for the hut" : "")}; the Troll " +
                     $"({trollAt2.x:0.0}, {trollAt2.z:0.0}) {gap:0.0} m off");
            yield return new WaitForSeconds(0.25f);
        }
        int far = CitizenPatches.BlowsFromFarForTest - farWere;
        // Blows thrown from past the Troll's reach are taken out of the total, so only near blows
        // are judged.
        int blows = CitizenPatches.BlowsTakenForTest - blowsWere - far;
        Log.Info($"vc_trolldoor: {what}: the Troll's first target {(firstTarget.Length > 0 ? firstTarget : "none of its own")}, went for the player {wentForPlayer}");
        // A Troll that got less than 6 m from its start is taken as not having chased.
        bool chased = expect == Expect.StaysIn || came >= 6f;
        // Ends unjudged on a first go, after the same clean-up as a judged case, and leaves
        // s_noChase set for CaseOrAgain to retry.
        if (!chased && !lastGo)
        {
            Log.Info($"vc_trolldoor: {what}: not judged, the Troll came {came:0.0} m");
            s_noChase = true;
            DevHelpers.ClearMonsters(who.transform.position, 90f);
            BackAndHeld(held, at);
            yield return new WaitForSeconds(17f);
            yield return Calm(who, held);
            who.Body.SetHealth(who.Body.GetMaxHealth());
            yield break;
        }
        // StaysIn leaves out the chase and blow tests; GoesIn is Runs plus having been inside.
        bool ok = expect == Expect.StaysIn
            ? startedIn && fled && !steppedOut
            : expect == Expect.GoesIn
                ? (fled && chased && wentIn && blows == 0)
                : (fled && chased && blows == 0);
        Check($"{what} ({who.CitizenName}: ran {fled} at {fledAt:0.0} m, went in {wentIn}, " +
              $"stepped out {steppedOut}, " +
              $"blows {blows}{(expect == Expect.StaysIn && blows > 0 ? " inside, not judged" : "")}" +
              $"{(far > 0 ? $" (and {far} thrown from past its reach, not judged)" : "")}, " +
              $"nearest {nearest:0.0} m; the Troll came {came:0.0} m" +
              (chased ? "" : ": it didn't chase, nothing judged") +
              (startedIn ? "" : "; not in the hut at the start, nothing judged") + ")", ok);
        DevHelpers.ClearMonsters(who.transform.position, 90f); // the next case starts out cold
        // The 17 s hold matches the wait below, so Calm releases the worker only after they have
        // stood back on the spot.
        BackAndHeld(held, at);
        yield return new WaitForSeconds(17f);
        yield return Calm(who, held);
        who.Body.SetHealth(who.Body.GetMaxHealth());
    }

    /// <remarks>Whether the worker is running out past the area the game simulates.</remarks>
    private static bool NearTheEdge(Citizen who)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return false; // no scene, nothing to know
        // Only flat motion counts, so falling or climbing doesn't move the point that is tested.
        Vector3 velocity = who.Body.GetVelocity();
        velocity.y = 0;
        // Tests a point 16 m ahead along the worker's heading; a worker standing nearly still is
        // tested where they stand.
        Vector3 ahead = who.transform.position +
                        (velocity.sqrMagnitude > 0.01f ? velocity.normalized * 16f : Vector3.zero);
        return scene.OutsideActiveArea(ahead);
    }

    /// <summary>Puts the worker back where the case had them and holds them there, for the
    /// wander away from it to have settled before the next case reads where they are.</summary>
    private static void BackAndHeld(CitizenAI held, Vector3 at)
    {
        held?.PlaceForTest(OnGround(at));
        held?.PauseForTest(17f); // and until the next case releases them
    }

    /// <summary>Releases the worker and waits a while for any fear left over from a case to
    /// wear off before the next one.</summary>
    private static IEnumerator Calm(Citizen who, CitizenAI held)
    {
        held?.PauseForTest(0);
        for (float t = 0; t < 10f && (who.Status == "$vc_status_fleeing" || who.Status == "$vc_status_sheltering"); t += 0.5f)
            yield return new WaitForSeconds(0.5f);
    }

    /// <summary>Describes the Troll's reach, heaviest blow and attacks for the log.</summary>
    private static string Reach(Character troll)
    {
        // CitizenAI's own measures of the Troll are logged beside its raw attack data, so the two
        // can be compared.
        List<string> swings = [];
        foreach (ItemDrop.ItemData.SharedData data in CitizenAI.AttacksOf(troll))
            swings.Add($"{data.m_name} ai {data.m_aiAttackRange:0.0}/{data.m_aiAttackRangeMin:0.0}, " +
                       $"swing {data.m_attack?.m_attackRange:0.0} " +
                       $"wide {data.m_attack?.m_attackRayWidth:0.0} ({data.m_attack?.m_attackType})");
        return $"; its reach counted {CitizenAI.ReachOf(troll):0.0} m, its heaviest blow " +
               $"{CitizenAI.BlowOf(troll):0}" +
               (swings.Count > 0 ? "; attacks: " + string.Join(", ", swings) : "; no attacks found");
    }

    /// <summary>
    /// Bound once by field name to MonsterAI's private target; Case writes through it to keep the
    /// Troll on the worker.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> s_target =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    /// <summary>
    /// The reflected handles are nullable, and each use skips the call or write when a lookup found
    /// nothing.
    /// </summary>
    private static readonly MethodInfo? s_setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted", [typeof(bool)]);
    private static readonly FieldInfo? s_lastKnown = AccessTools.Field(typeof(MonsterAI), "m_lastKnownTargetPos");
    private static readonly FieldInfo? s_beenAtLast = AccessTools.Field(typeof(MonsterAI), "m_beenAtLastPos");

    /// <summary>
    /// Keeps x and z from the argument and sets only the height.
    /// </summary>
    private static Vector3 OnGround(Vector3 at)
    {
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        return at;
    }

    /// <summary>
    /// Every spawned object goes into made, so Run's finally block removes it even if a case ends
    /// early.
    /// </summary>
    private static Character? Spawn(string prefabName, Vector3 at, List<GameObject> made)
    {
        GameObject? go = DevHelpers.Spawn(prefabName, at);
        if (go == null) return null;
        made.Add(go);
        return go.GetComponent<Character>();
    }

    /// <summary>
    /// Waits up to 15 s for the site to get a build order and completes it at once, then waits up
    /// to 40 s for it to report built, then 2 s more; with no building or site it goes straight to
    /// the last wait.
    /// </summary>
    private static IEnumerator Finish(ColonyBuilding? building)
    {
        ConstructionModule? site = building != null ? building.GetComponent<ConstructionModule>() : null;
        for (float t = 0; site != null && site.Order == null && t < 15f; t += 0.5f)
            yield return new WaitForSeconds(0.5f);
        if (site != null && site.Order != null) site.FinishNow();
        for (float t = 0; site != null && !site.IsBuilt && t < 40f; t += 0.5f)
            yield return new WaitForSeconds(0.5f);
        yield return new WaitForSeconds(2f);
    }

    private static void Remove(GameObject go) => TestKit.Remove(go);

    private static void Check(string what, bool ok)
    {
        if (ok) s_pass++; else s_fail++;
        Log.Event((ok ? "vc_trolldoor: PASS " : "vc_trolldoor: FAIL ") + what);
    }

    public static IEnumerator Run(Player player)
    {
        // Zeroed so each Run reports only its own cases.
        s_fail = s_pass = 0;
        Log.Event("vc_trolldoor: starting");
        bool wasGod = player.InGodMode();
        if (!player.InGodMode()) player.SetGodMode(true);
        bool wasGhost = player.InGhostMode();
        player.SetGhostMode(true);
        // Daylight, whatever the hour.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.4f;
        Vector3 origin = player.transform.position;
        Vector3 fwd = player.transform.forward;
        Vector3 right = player.transform.right;
        // Flattened so the buildings and offsets stay level even when the player is looking up or
        // down.
        fwd.y = right.y = 0f;
        fwd.Normalize();
        right.Normalize();
        Quaternion towardFwd = Quaternion.LookRotation(fwd);
        // Ids of the citizens present before the test; any others are removed at the end.
        HashSet<string> before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
        List<GameObject> made = new List<GameObject>();
        // Saved to be put back in finally, since the test sets it to false.
        bool walkIn = ColonyConfig.NewcomersWalkIn.Value;
        Citizen? lumber = null;
        string? trait = null;
        try
        {
            ColonyConfig.NewcomersWalkIn.Value = false;
            DevHelpers.ClearMonsters(origin, 90f);
            ColonyBuilding? town = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + fwd * 8f, towardFwd, player.GetPlayerID());
            if (town != null) made.Add(town.gameObject);
            DevHelpers.KeepNothing(town);
            TownHallModule? module = town != null ? town.GetComponent<TownHallModule>() : null;
            // Checks every 0.5 s for up to 20 s for the town hall to be founded.
            for (float t = 0; module != null && !module.Founded && t < 20f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            if (module == null || !module.Founded)
            {
                Check("A Town Hall is founded", false);
                yield break;
            }
            Vector3 townAt = town!.transform.position;
            string colony = town.ColonyId;
            // The hut goes 30 m behind the town hall, against the player's facing.
            ColonyBuilding? hut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, OnGround(townAt - fwd * 30f), towardFwd, player.GetPlayerID());
            if (hut != null) made.Add(hut.gameObject);
            yield return Finish(hut);
            // Puts one stone axe in the hut's chest.
            hut?.GetComponent<Container>()?.GetInventory()?.AddItem(ObjectDB.instance.GetItemPrefab("AxeStone"), 1);
            WorkerModule? loom = hut != null ? hut.GetComponent<WorkerModule>() : null;
            // Polls every 0.5 s, for up to 30 s, until the hut reports a loaded worker.
            for (float t = 0; loom != null && lumber == null && t < 30f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                if (loom.FindWorker(out Citizen worker, out RosterEntry _) == WorkerModule.WorkerState.Loaded)
                    lumber = worker;
            }
            if (lumber == null)
            {
                Check($"A Lumberjack's Hut is put up and hires a worker (hut {hut != null})", false);
                yield break;
            }
            yield return new WaitForSeconds(3f);
            // The old trait is kept here and restored in finally; Brave holds for every case.
            trait = lumber.Record.Trait;
            lumber.Record.Trait = Traits.Name(Trait.Brave);
            // The colony's other citizens are put well off and held there.
            foreach (Citizen other in Citizen.All.Where(c => c != null && c != lumber && c.ColonyId == colony).ToList())
            {
                CitizenAI otherAi = other.GetComponent<CitizenAI>();
                otherAi?.PlaceForTest(OnGround(townAt - right * 40f));
                // Held for 900 s, 40 m to the side of the town hall, which outlasts all the cases.
                otherAi?.PauseForTest(900f);
            }
            // The hut's entry among the colony's refuges, matched by its id.
            Refuge refuge = Refuges.For(colony).FirstOrDefault(r => r.Id == hut!.Id);
            if (!refuge.Usable)
            {
                Check("The Lumberjack's Hut is a refuge (built, its door standing)", false);
                yield break;
            }
            Vector3 hutDoor = OnGround(new Vector3(refuge.Door.X, 0f, refuge.Door.Z));
            Vector3 hutChest = OnGround(new Vector3(refuge.Chest.X, 0f, refuge.Chest.Z));
            // toward points out through the door, the reverse of Inward, and aside is at a right
            // angle to it on the ground plane.
            Vector3 toward = new Vector3(-refuge.Inward.X, 0f, -refuge.Inward.Z).normalized;
            Vector3 aside = new Vector3(toward.z, 0f, -toward.x);
            Log.Info($"vc_trolldoor: the hut's door at ({hutDoor.x:0.0}, {hutDoor.z:0.0}), its chest at ({hutChest.x:0.0}, {hutChest.z:0.0}), out ({toward.x:0.00}, {toward.z:0.00}); " +
                     $"{lumber.CitizenName}'s speeds: jog {lumber.Body.m_speed}, sprint {lumber.Body.m_runSpeed}");
            // From here the blow counters follow only this worker, until finally clears it.
            CitizenPatches.BlowsNotedForTest = lumber;
            yield return CaseOrAgain("The door ahead, the Troll behind", lumber, hutDoor + toward * 8f, toward, made);
            // The worker stands 8 m to the side of the door and 1 m out, and the Troll comes from
            // the door's side and outward, between it and the door.
            yield return CaseOrAgain("The door on the Troll's side", lumber, hutDoor + aside * 8f + toward, (toward * 8f - aside * 5f).normalized, made);
            // The worker is 8 m behind the chest, away from the door, with the Troll further out
            // that way.
            yield return CaseOrAgain("Behind the hut, the door round the far side", lumber, hutChest - toward * 8f, -toward, made);
            // Slowed to 1.5 and put 13 m off, so the worker has time to reach the door and go in.
            yield return CaseOrAgain("A slow Troll behind, the door ahead: they go in", lumber, hutDoor + toward * 8f, toward, made, Expect.GoesIn, 1.5f, 13f);
            // Not retried: the worker is 1.2 m from the chest toward the door, the Troll 3 m
            // outside the door.
            yield return Case("Inside by the chest, the Troll at the door: they stay in", lumber, hutChest + toward * 1.2f, toward, made, Expect.StaysIn, 0f, TrollOff, hutDoor, toward, hutDoor + toward * 3f, hut!.Id);
        }
        finally
        {
            // Clean-up runs even when a case or setup step ends Run early.
            CitizenPatches.BlowsNotedForTest = null;
            if (lumber != null && trait != null)
                lumber.Record.Trait = trait;
            DevHelpers.ClearMonsters(origin, 90f);
            // Citizens that came in during the test go too.
            foreach (Citizen item in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
                Remove(item.gameObject);
            foreach (GameObject item in made.Where(g => g != null))
                Remove(item);
            EnvMan.instance.m_debugTimeOfDay = false;
            // Puts back the setting that was saved before the test began.
            ColonyConfig.NewcomersWalkIn.Value = walkIn;
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null && localPlayer.InGodMode() != wasGod)
                localPlayer.SetGodMode(wasGod);
            if (localPlayer != null)
                localPlayer.SetGhostMode(wasGhost);
            Log.Event($"vc_trolldoor: done — {s_pass} passed, {s_fail} failed");
            localPlayer?.Message(MessageHud.MessageType.Center, $"vc_trolldoor: {s_pass} passed, {s_fail} failed");
        }
    }
}
