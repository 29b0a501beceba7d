/*
 * Runs an in-game life test as a Unity coroutine. Run saves the settings it touches, places a Town
 * Hall and then takes its settlers through a long fixed series of staged situations, waiting in
 * short steps until each expected behaviour shows or a time limit runs out. Every result goes
 * through Check, which updates the shared pass and fail counters and logs one line, so a failed
 * check never stops the run. Guarded wraps Run so that an exception becomes one more failed check
 * plus the summary line. Later steps reuse the settlers, fire and huts made by earlier ones, so
 * the order of the steps matters.
 */
namespace VikingColonies.DevTools;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;
using VikingColonies.Jobs;

/// <summary>
/// The in-game life test (<c>vc_lifetest</c>). In a test world it places a Town Hall and waits for its
/// settlers. It then checks their free time, chats, greetings, meals, homes, nights, newcomers,
/// trades and moods one after the other, and logs each result. The settings it changes are put back
/// at the end.
/// </summary>
internal static class LifeTest
{
    /// <summary>
    /// Shared tallies for Check. Run sets them to zero at its start, and both Run and Guarded read
    /// them for the summary line.
    /// </summary>
    private static int s_pass, s_fail;

    /// <summary>
    /// Unequips every equipped item that carries build pieces, which takes the player out of
    /// placing mode. It runs before the test starts, after the hammer check and in the finally
    /// block. A null player is ignored.
    /// </summary>
    private static void PutPlacingAway(Player player)
    {
        if (player == null)
        {
            return;
        }
        // The matching items are copied to a list first, so unequipping cannot disturb the query
        // while it is being enumerated.
        foreach (var item in (player as Humanoid).GetInventory().GetEquippedItems()
                     .Where(i => i.m_shared.m_buildPieces != null).ToList())
        {
            (player as Humanoid).UnequipItem(item, false);
        }
    }

    /// <summary>
    /// Puts a hammer in the player's hand and reports whether one is now equipped. It returns false
    /// when there is no network scene or player, when no hammer prefab is known, or when the
    /// inventory refuses a new hammer.
    /// </summary>
    private static bool HammerOut(Player player)
    {
        var prefab = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab("Hammer")
            : null;
        if (player == null || prefab == null)
        {
            return false;
        }
        var inventory = (player as Humanoid).GetInventory();
        // The hammer is looked up by its name token, so one the player already carries is reused
        // and a second is never added.
        var hammer = inventory.GetItem("$item_hammer");
        if (hammer == null && inventory.AddItem(prefab, 1))
        {
            hammer = inventory.GetItem("$item_hammer");
        }
        if (hammer == null)
        {
            return false;
        }
        // A true result only means the hammer was equipped. Run still waits for placing mode on
        // its own before it counts the player as placing.
        if (!(player as Humanoid).IsItemEquiped(hammer))
        {
            (player as Humanoid).EquipItem(hammer);
        }
        return true;
    }

    /// <summary>
    /// Steps through a test and, if it throws, scores that as a failed check and ends it.
    /// </summary>
    public static IEnumerator Guarded(IEnumerator test)
    {
        // Drives the wrapped iterator by hand, one step per pass, and hands each yielded value (a
        // wait or a null) on to Unity unchanged.
        for (;;)
        {
            object step = null;
            bool again;
            // MoveNext and Current are inside the try while the yield stays outside it, because C#
            // does not allow yield return inside a try block that has a catch clause.
            try
            {
                again = test.MoveNext();
                if (again)
                {
                    step = test.Current;
                }
            }
            catch (Exception e)
            {
                // An exception counts as one failed check and repeats the summary line, since
                // Run's own summary is never reached on this path. Run's finally block has already
                // restored the settings as the exception passed through it, but the removal of
                // settlers and pieces after it does not run.
                Check("The test ran to its end (it stopped: " + e.GetType().Name + ": " + e.Message + ")", false);
                Log.Event($"vc_lifetest: done — {s_pass} passed, {s_fail} failed");
                again = false;
            }
            if (!again)
            {
                yield break;
            }
            yield return step;
        }
    }

    private static void Remove(GameObject go) => TestKit.Remove(go);

    /// <summary>
    /// Every free-time question below goes through the free-time state of the settler's CitizenAI
    /// component.
    /// </summary>
    private static FreeTimeRoutine Routine(Citizen c) => c.GetComponent<CitizenAI>().FreeTimeState;

    private static bool InFreeTime(Citizen c) => Routine(c).Active;

    /// <summary>
    /// Counts as seated only while a seat pose is held. A null pose counts as not seated, so the
    /// forager's pose can be passed in before any forager has been found.
    /// </summary>
    private static bool Seated(SettlerPose pose) => pose != null && pose.Current == SettlerPose.Kind.Seat && pose.Held;

    /// <summary>
    /// Stricter than Seated: the held seat's attach point must also be one of the given chairs, so
    /// a seat anywhere else in the colony does not count. Unlike Seated, it does not accept a null
    /// pose.
    /// </summary>
    private static bool OnSeat(SettlerPose pose, Chair[] chairs) =>
        pose.Current == SettlerPose.Kind.Seat && pose.Held && chairs.Any(c => c != null && pose.Point == c.m_attachPoint);

    /// <summary>
    /// True when b lies within 35 degrees of a's forward direction on the flat. Height is dropped
    /// so slopes and body heights do not skew the angle, and two settlers less than 0.1 m apart
    /// count as not facing, since the direction between them is undefined.
    /// </summary>
    private static bool Facing(Citizen a, Citizen b)
    {
        var to = b.transform.position - a.transform.position;
        to.y = 0f;
        return to.sqrMagnitude > 0.01f && Vector3.Angle(a.transform.forward, to) <= 35f;
    }

    /// <summary>
    /// Records one result by bumping a counter and logging PASS or FAIL with the description. It
    /// never throws and never stops the run, so the later steps still go ahead after a failure.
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
        Log.Event("vc_lifetest: " + (ok ? "PASS" : "FAIL") + " " + what);
    }

    /// <summary>Near enough to a fire to count as at it: a little farther when seated.</summary>
    private static bool NearFire(Vector3 at, Citizen c, SettlerPose pose)
    {
        // Example: a seated settler 6 m from the fire counts as at it, while the same settler
        // standing 6 m away does not.
        var distance = Utils.DistanceXZ(c.transform.position, at);
        if (pose.Current != SettlerPose.Kind.Seat)
        {
            return distance <= 5f;
        }
        return distance <= 6.5f;
    }

    /// <summary>The outfit a settler should be wearing for his trade and level.</summary>
    private static string[] ExpectedOutfit(Citizen c) =>
        Outfits.For(c.Record.IsEmployed ? c.Record.Job : "", c.OutfitLevelNow(),
                i => ObjectDB.instance.GetItemPrefab(i) != null)
            .Select(p => p.Prefab)
            .ToArray();

    /// <summary>
    /// True when every expected outfit item is among the worn items. Extra worn items are allowed,
    /// and an empty expected outfit always counts as dressed.
    /// </summary>
    private static bool Dressed(Citizen c) => ExpectedOutfit(c).All(i => c.WornItems().Contains(i));

    /// <summary>
    /// Runs every check in turn. Unless <paramref name="keep"/> is set, the settlers and pieces the
    /// test brought are removed afterwards.
    /// </summary>
    public static IEnumerator Run(Player player, bool keep)
    {
        // The counters start from zero on each run. The mood hold is released so that moods are
        // worked out normally until the mood checks set the hold again.
        s_pass = s_fail = 0;
        MoodTracker.HoldForTest = false;
        {
            // Move the clock past the coming night so the evening checks are not cut short.
            var now = ZNet.instance.GetTimeSeconds();
            // If under 900 seconds remain in the current day, the clock jumps to one second after
            // the next day begins. Example: with an 1800 s day at 5000 s, 1400 s are into the day
            // and 400 remain, so the time becomes 5000 - 1400 + 1800 + 1 = 5401 s.
            double dayLength = EnvMan.instance.m_dayLengthSec;
            var intoDay = now % dayLength;
            if (dayLength - intoDay < 900d)
            {
                ZNet.instance.SetNetTime(now - intoDay + dayLength + 1d);
            }
        }
        Log.Event("vc_lifetest: starting (flat ground in a test world)");
        // While debug time of day is on, m_debugTime fixes the fraction of the day. The evening,
        // night and morning steps move it and then set it back to 0.5, and a clear environment is
        // forced for the whole run.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        EnvMan.instance.SetForceEnvironment("Clear");
        if (!player.InGodMode()) { player.SetGodMode(true); }
        PutPlacingAway(player);
        Log.Event("vc_lifetest: placing put away (" + (player.InPlaceMode()
            ? "still placing"
            : "nothing that places in hand") + ")");
        // The player's starting position and axes are the frame for every placement, and the
        // cleanup later searches 45 m around this start point for leftover pieces.
        var start = player.transform.position;
        var forward = player.transform.forward;
        var right = player.transform.right;
        DevHelpers.ClearMonsters(start, 60f, false);
        // Ids of the settlers that existed before the test. At the end only settlers outside this
        // set are removed, so the settlers already in the world are left alone.
        var before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
        var spawned = new List<GameObject>();
        // The greeting count is taken here, before any settler has arrived, and the greeting check
        // later compares against it.
        var greetingsBefore = SettlerWords.GreetingsShown;
        // These four settings are saved before they are changed, and the finally block writes them
        // back even when a step throws or the run ends early.
        bool freeTime = ColonyConfig.FreeTime.Value,
            smallTalk = ColonyConfig.SmallTalk.Value,
            walkIn = ColonyConfig.NewcomersWalkIn.Value,
            mood = ColonyConfig.Mood.Value;
        ColonyConfig.NewcomersWalkIn.Value = true;
        // The forager work radius and the colony radius are saved as well, because the forager
        // step and the night step change them for a while.
        var foragerRadius = ColonyConfig.ForagerWorkRadius.Value;
        var colonyRadius = ColonyConfig.ColonyRadius.Value;
        ColonyConfig.FreeTime.Value = true;
        ColonyConfig.SmallTalk.Value = true;
        ColonyBuilding hall = null;
        // Ids of the huts the test builds. The cleanup after the try block reads them, and each
        // keeps its starting value when its hut is never placed.
        string foragerHutId = "", longhouseId = "", strangerHutId = "";
        try
        {
            // The Town Hall goes 8 m ahead of the player and is owned by the player's id.
            hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName,
                start + forward * 8f, Quaternion.identity, player.GetPlayerID());
            Check("Town Hall placed", hall != null);
            // This yield break and the one after the settler count leave the iterator once the
            // finally block has run, so neither the summary line nor the cleanup at the end runs
            // on these paths.
            if (hall == null) { yield break; }
            DevHelpers.KeepNothing(hall);

            var settlers = new List<Citizen>();
            // Polls every 0.25 s for up to 20 s until at least four settlers of this colony are
            // owned by this machine. Four are needed because the sit, fire and chat steps use
            // settlers[0] to settlers[3] by index.
            for (var w = 0f; w < 20f && settlers.Count < 4; w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                settlers = Citizen.All.Where(c => c != null && c.ColonyId == hall.ColonyId && c.IsOwner).ToList();
            }
            Check($"Settlers came ({settlers.Count})", settlers.Count >= 4);
            if (settlers.Count < 4) { yield break; }

            // arrival: they walk in from the colony's edge
            var farthestOut = settlers.Max(c => Utils.DistanceXZ(c.transform.position, hall.transform.position));
            // Taken before any waiting. To pass, every settler must still be arriving at this
            // point, and the farthest one must start at least 20 m from the hall.
            var allArriving = settlers.All(c => c.Record.Arriving);
            var arrivedAt = new Dictionary<Citizen, float>();
            // Each settler's distance to the hall is recorded at the first poll after his arriving
            // flag clears, for up to 90 s. Anyone still arriving when time runs out has his
            // distance recorded afterwards. The check wants every arrival within 10 m of the hall,
            // nobody still arriving, and at least one settler with the builder calling.
            for (var w = 0f; w < 90f && settlers.Any(c => c.Record.Arriving); w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                foreach (var c in settlers.Where(c => !c.Record.Arriving && !arrivedAt.ContainsKey(c)))
                {
                    arrivedAt[c] = Utils.DistanceXZ(c.transform.position, hall.transform.position);
                }
            }
            foreach (var c in settlers.Where(c => !arrivedAt.ContainsKey(c)))
            {
                arrivedAt[c] = Utils.DistanceXZ(c.transform.position, hall.transform.position);
            }
            var farthestIn = arrivedAt.Values.Max();
            Check($"The first settlers walk in from the colony's edge to the Town Hall (all arriving at first: {allArriving}, {farthestOut:0} m out; "
                  + $"still arriving: {settlers.Count(c => c.Record.Arriving)}; farthest as he came {farthestIn:0.0} m; callings: "
                  + string.Join(", ", settlers.Select(c => c.Record.Calling)) + ")",
                allArriving && farthestOut >= 20f && settlers.All(c => !c.Record.Arriving) && farthestIn <= 10f
                && settlers.Any(c => c.Record.Calling == "builder"));
            yield return new WaitForSeconds(3f);

            // Every settler in the list must be in free time, not just most of them.
            Check($"Jobless settlers have free time ({settlers.Count(InFreeTime)} of {settlers.Count}; {FreeTimeRoutine.ActiveCount} on this computer)",
                settlers.All(InFreeTime));
            // Settler bodies are refreshed before the ignore pairs are queried. Both pairs must be
            // ignored: settler with settler, and settler with player. Each result is false when
            // there are too few settlers to form the pair.
            SettlerBodies.Refresh();
            var throughEachOther = settlers.Count >= 2 && SettlerBodies.IgnoredForTest(settlers[0], settlers[1]);
            var throughYou = settlers.Count >= 1 && SettlerBodies.IgnoredForTest(settlers[0], player);
            Check($"Settlers pass through each other and through you instead of shoving (settlers {throughEachOther}, you {throughYou}; "
                + $"{SettlerBodies.PairsForTest} pairs)", throughEachOther & throughYou);

            // sit: a bench beside the Town Hall
            var hallAt = hall.transform.position;
            // The bench goes 6 m to the hall's right. A failed spawn leaves an empty chair array,
            // which keeps OnSeat false so the check fails.
            var bench = DevHelpers.Spawn("piece_bench01", hallAt + right * 6f);
            spawned.Add(bench);
            var chairs = bench != null ? bench.GetComponentsInChildren<Chair>() : new Chair[0];
            // ColonyPlaces.Forget is called after every piece this test adds, refuels, puts out or
            // removes, before a settler is sent to use it.
            ColonyPlaces.Forget();
            var sitter = settlers[0];
            // settlers[0] is the sitter. He is used again for the recall check and for the last
            // step, where free time is switched off.
            Routine(sitter).ForceForTest(Leisure.Seat);
            var sitterPose = sitter.GetComponent<SettlerPose>();
            // Waits up to 40 s, in 0.5 s steps, for him to hold a seat on this bench.
            for (var w = 0f; w < 40f && !OnSeat(sitterPose, chairs); w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            // The distance is measured from the seat's attach point, or set to -1 when the pose
            // has no point. The check needs 0 to 0.2 m, so -1 always fails, and the hover must
            // also contain the localized seat activity text.
            var seatOff = sitterPose.Point != null
                ? Vector3.Distance(sitter.transform.position, sitterPose.Point.position)
                : -1f;
            // Line breaks in the hover become ' / ' so the whole text fits on one log line.
            var sitHover = sitter.GetComponent<Character>().GetHoverText().Replace("\n", " / ");
            Check($"A settler sits on a bench by the Town Hall ({sitter.CitizenName}: pose {sitterPose.Current}, {seatOff:0.00} m from his seat; "
                + $"{chairs.Length} seats on the bench; hover '{sitHover}')",
                OnSeat(sitterPose, chairs) && seatOff >= 0f && seatOff <= 0.2f
                && sitHover.Contains(Localization.instance.Localize("$vc_doing_seat")));

            // fire: a burning fire pit
            var firePit = DevHelpers.Spawn("fire_pit", hallAt - right * 7f);
            spawned.Add(firePit);
            var fire = firePit != null ? firePit.GetComponent<Fireplace>() : null;
            if (fire != null)
            {
                // Fuel is written straight into the fire pit's network data, giving it 6 units
                // without anyone feeding it.
                fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 6f);
            }
            ColonyPlaces.Forget();
            yield return new WaitForSeconds(1f);

            // settlers[1] is the warmer, used for this step and the bonfire step.
            var warmer = settlers[1];
            Routine(warmer).ForceForTest(Leisure.Fire);
            var warmerPose = warmer.GetComponent<SettlerPose>();
            yield return new WaitForSeconds(1f);
            // Waits up to 40 s for him to be doing Fire, in the ground pose and within 3.3 m. The
            // check then wants him 1.5 to 3.3 m away, with at most 45 degrees between his facing
            // and the fire.
            for (var w = 0f; w < 40f
                 && !(fire != null && Routine(warmer).Doing == Leisure.Fire
                      && warmerPose.Current == SettlerPose.Kind.Ground
                      && Utils.DistanceXZ(warmer.transform.position, fire.transform.position) <= 3.3f); w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            var fireOff = fire != null
                ? Utils.DistanceXZ(warmer.transform.position, fire.transform.position)
                : -1f;
            var toFire = fire != null
                ? fire.transform.position - warmer.transform.position : Vector3.zero;
            toFire.y = 0f;
            // The angle is measured on the flat. With no fire, or less than 0.1 m between them, it
            // is set to 999, which fails the 45 degree limit.
            var fromFacing = toFire.sqrMagnitude > 0.01f
                ? Vector3.Angle(warmer.transform.forward, toFire) : 999f;
            Check($"A settler sits by a burning fire, facing it ({warmer.CitizenName}: {Routine(warmer).Doing}, pose {warmerPose.Current}, {fireOff:0.0} m off, "
                + $"{fromFacing:0} degrees from facing it; burning {fire != null && fire.IsBurning()})",
                warmerPose.Current == SettlerPose.Kind.Ground
                && fireOff >= 1.5f && fireOff <= 3.3f && fromFacing <= 45f);

            // reach: a bonfire alone, sat by outside its reach
            if (fire != null)
            {
                // The fire pit is emptied so it stops burning while the warmer is sent to the
                // bonfire, which is placed 7 m behind the pit.
                fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
                var bonfireObject = DevHelpers.Spawn("bonfire", hallAt - right * 7f - forward * 7f);
                spawned.Add(bonfireObject);
                var bonfire = bonfireObject != null ? bonfireObject.GetComponent<Fireplace>() : null;
                if (bonfire != null)
                {
                    bonfire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 6f);
                }
                var bonfirePiece = bonfireObject != null ? bonfireObject.GetComponent<Piece>() : null;
                // The reach is read from the bonfire's piece, and is 0 when there is no piece.
                var reach = bonfirePiece != null ? ColonyPlaces.Reach(bonfirePiece) : 0f;
                ColonyPlaces.Forget();
                yield return new WaitForSeconds(2f);

                // AtBonfire allows up to reach + 3 m, and the check also demands at least reach +
                // 0.3 m. Example: with a 2 m reach he must end up between 2.3 m and 5 m from the
                // bonfire's middle.
                bool AtBonfire() =>
                    bonfire != null
                    && Routine(warmer).Doing == Leisure.Fire
                    && Routine(warmer).Arrived
                    && Utils.DistanceXZ(warmer.transform.position, bonfire.transform.position) <= reach + 3f;

                // The warmer is sent to a fire again only after the places are forgotten and the
                // bonfire has had 2 s to settle.
                Routine(warmer).ForceForTest(Leisure.Fire);
                yield return new WaitForSeconds(1f);
                for (var w = 0f; w < 40f && !AtBonfire(); w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                var bonfireOff = bonfire != null
                    ? Utils.DistanceXZ(warmer.transform.position, bonfire.transform.position)
                    : -1f;
                Check($"By a bonfire a settler sits outside its reach ({warmer.CitizenName}: {Routine(warmer).Doing}, arrived {Routine(warmer).Arrived}, "
                    + $"{bonfireOff:0.0} m from its middle, its reach {reach:0.0} m; burning {bonfire != null && bonfire.IsBurning()})",
                    AtBonfire() && bonfireOff >= reach + 0.3f);
                // Afterwards the bonfire is destroyed and dropped from the spawned list so the
                // cleanup does not handle it again. The fire pit is refuelled to 6, because the
                // fire-feeding and evening steps use it later.
                if (bonfireObject != null)
                {
                    ZNetScene.instance.Destroy(bonfireObject);
                }
                spawned.Remove(bonfireObject);
                fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 6f);
                ColonyPlaces.Forget();
            }

            // chat: two strolling settlers talk, facing each other, with gestures
            var talker = settlers[2];
            // Gestures are summed over all the settlers before the chat, so a gesture played by
            // any of them during the chat counts.
            var gesturesBefore = settlers.Sum(c => c.GetComponent<SettlerPose>().GesturesPlayed);
            Citizen near = null;
            // Up to three tries. Each time, both settlers are sent strolling, the test waits for
            // settlers[3] to reach his stroll spot, and the talker is asked to chat with him. A
            // refused chat, meaning the talker is not chatting 3 s later, is logged and retried.
            // An accepted chat ends the loop whether or not a partner appears.
            for (var tries = 0; tries < 3 && near == null; tries++)
            {
                Routine(talker).ForceForTest(Leisure.Stroll);
                Routine(settlers[3]).ForceForTest(Leisure.Stroll);
                yield return new WaitForSeconds(1f);
                for (var w = 0f; w < 40f
                     && (Routine(settlers[3]).Doing != Leisure.Stroll
                         || !Routine(settlers[3]).Arrived); w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                Routine(talker).ChatWithForTest(Routine(settlers[3]));
                yield return new WaitForSeconds(3f);
                if (Routine(talker).Doing != Leisure.Chat)
                {
                    Log.Info($"vc_lifetest: {talker.CitizenName}'s chat with {settlers[3].CitizenName} refused where they stood (ask {tries + 1} of 3), now {Routine(talker).Doing}");
                    continue;
                }
                // Polls up to 60 s for a partner who faces the talker while the talker faces him,
                // with at least one new gesture played. If time runs out, near keeps the last
                // partner seen, and the check tests all the conditions again.
                for (var w = 0f; w < 60f; w += 0.5f)
                {
                    near = Routine(talker).Partner;
                    if (near != null && Facing(talker, near) && Facing(near, talker)
                        && settlers.Sum(c => c.GetComponent<SettlerPose>().GesturesPlayed) > gesturesBefore)
                    {
                        break;
                    }
                    yield return new WaitForSeconds(0.5f);
                }
                if (near == null)
                {
                    break;
                }
            }
            // Doing holds the activity and the partner's name in one string. Decode splits them so
            // that each side can be checked to name the other.
            ActivityWords.Decode(talker.Doing, out var talkerActivity, out var talkerWith);
            ActivityWords.Decode(near != null ? near.Doing : "", out _, out var nearWith);
            var gestures = settlers.Sum(c => c.GetComponent<SettlerPose>().GesturesPlayed) - gesturesBefore;
            var talkerPose = talker.GetComponent<SettlerPose>();
            Check("Two settlers chat, facing each other, with gestures (" + talker.CitizenName + " with '" + talkerWith + "', "
                + $"{(near != null ? near.CitizenName : "nobody")} with '{nearWith}'; {gestures} gestures; "
                + $"{talker.CitizenName} now {Routine(talker).Doing}, pose {talkerPose.Current} held {talkerPose.Held}; "
                + $"{settlers[3].CitizenName} now {Routine(settlers[3]).Doing})",
                near != null && talkerActivity == ActivityWords.Token(Leisure.Chat) && talkerWith == near.CitizenName
                && nearWith == talker.CitizenName && Facing(talker, near) && Facing(near, talker) && gestures > 0);

            // Waits up to 30 s for both to reach their chat spots, then wants them no more than
            // 1.8 m apart.
            for (var w = 0f; near != null && (!Routine(talker).Arrived || !Routine(near).Arrived) && w < 30f; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            var apart = near != null ? Utils.DistanceXZ(talker.transform.position, near.transform.position) : -1f;
            Check($"The two stand close while they talk ({apart:0.00} m apart, their spots {1.3f:0.00} m)",
                near != null && apart <= 1.8f);
            // 15 s later, each of the pair must still name the other as his partner.
            yield return new WaitForSeconds(15f);

            var chatPartner = Routine(talker).Partner;
            Check("The chat lasts (15 s on: " + talker.CitizenName + " talking with "
                + (chatPartner != null ? chatPartner.CitizenName : "nobody") + ")",
                near != null && chatPartner == near && Routine(near).Partner == talker);

            // meeting: a wall between two settlers is walked round, not through
            var wallAt = Player.m_localPlayer.transform.position + new Vector3(0f, 0f, 9f);
            // The wall site is 9 m along world +z from the local player, dropped to ground height
            // when the zone system is present.
            if (ZoneSystem.instance != null)
            {
                wallAt.y = ZoneSystem.instance.GetGroundHeight(wallAt);
            }
            var wallPrefab = ZNetScene.instance.GetPrefab("woodwall");
            // Two wall pieces are instantiated at the same spot, 1 m above the ground, and the
            // second is turned 90 degrees so they form a cross. They are not added to the spawned
            // list and are destroyed again before the check.
            var wallA = wallPrefab != null ? UnityEngine.Object.Instantiate(wallPrefab, wallAt + Vector3.up * 1f, Quaternion.identity) : null;
            var wallB = wallPrefab != null ? UnityEngine.Object.Instantiate(wallPrefab, wallAt + Vector3.up * 1f, Quaternion.identity) : null;
            if (wallB != null)
            {
                wallB.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            }
            yield return new WaitForSeconds(0.5f);

            // The two settlers' points lie 3 m either side of the wall along x. The meeting must
            // fall at the first point, within 0.05 m in both x and z, and ChooseMeeting is given
            // null as its third argument.
            var meetFrom = wallAt + new Vector3(-3f, 0f, 0f);
            var meetTo = wallAt + new Vector3(3f, 0f, 0f);
            var met = FreeTimeRoutine.ChooseMeeting(meetFrom, meetTo, null, out var meeting);
            var besideFirst = met
                && Mathf.Abs(meeting.First.X - meetFrom.x) < 0.05f
                && Mathf.Abs(meeting.First.Z - meetFrom.z) < 0.05f;
            // A line cast at 1.2 m height on the piece layer must hit the walls, showing they
            // really stand in the way. wallNote logs the colliders' height range above the ground
            // and their layer names.
            var seeThrough = wallA != null && wallB != null
                && !Physics.Linecast(meetFrom + Vector3.up * 1.2f, meetTo + Vector3.up * 1.2f, LayerMask.GetMask("piece"));
            var wallColliders = wallA != null ? wallA.GetComponentsInChildren<Collider>() : new Collider[0];
            var wallNote = wallColliders.Length == 0
                ? "no colliders"
                : $"{wallColliders.Min(c => c.bounds.min.y) - wallAt.y:0.0} to {wallColliders.Max(c => c.bounds.max.y) - wallAt.y:0.0} m up, layers "
                  + string.Join("/", wallColliders.Select(c => LayerMask.LayerToName(c.gameObject.layer)).Distinct().ToArray());
            if (wallA != null)
            {
                ZNetScene.instance.Destroy(wallA);
            }
            if (wallB != null)
            {
                ZNetScene.instance.Destroy(wallB);
            }
            Check($"With a wall halfway between two settlers they'd meet beside one of them, not through it (walls up {wallA != null && wallB != null}, "
                + $"the wall in the way {!seeThrough} ({wallNote}), met {met}, beside the first {besideFirst})",
                (wallA != null && wallB != null && !seeThrough) & besideFirst);

            // greet: a settler who meets the player says his name
            var talkBefore = SettlerWords.TalkShown;
            // The greeter is the chat partner if there is one, otherwise the talker. The player is
            // put 3 m in front of him and 0.3 m up.
            var greeter = near ?? talker;
            player.TeleportTo(greeter.transform.position + greeter.transform.forward * 3f + Vector3.up * 0.3f,
                player.transform.rotation, false);

            // Aims the player's view at a point 1.5 m above the greeter's feet. It is repeated
            // after each wait to keep the view on him as he moves.
            void LookAtGreeter() => player.SetLookDir(
                (greeter.transform.position + Vector3.up * 1.5f - player.GetEyePoint()).normalized, 0f);

            LookAtGreeter();
            // Waits up to 25 s for the greeting count to rise above the value taken at the start
            // of the run. The last greeting must contain the player's name.
            for (var w = 0f; w < 25f && SettlerWords.GreetingsShown == greetingsBefore; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                LookAtGreeter();
            }
            var greeting = SettlerWords.LastGreeting;
            Check($"A settler greets the player by name ('{greeting}', {SettlerWords.GreetingsShown - greetingsBefore} greetings)",
                SettlerWords.GreetingsShown > greetingsBefore && greeting.Contains(player.GetPlayerName()));

            // small talk above their heads
            for (var w = 0f; w < 80f && SettlerWords.TalkShown == talkBefore; w += 0.5f)
            {
                // If the chat has broken up, the talker is asked again to chat with settlers[3],
                // so talk can still appear during the 80 s wait.
                if (Routine(talker).Partner == null)
                {
                    Routine(talker).ChatWithForTest(Routine(settlers[3]));
                }
                yield return new WaitForSeconds(0.5f);
                LookAtGreeter();
            }
            // The last line must not be empty and must contain neither '$' nor '['. Tokens in this
            // code start with '$', so a '$' would mean a token shown untranslated.
            Check("Settlers make small talk above their heads ('" + SettlerWords.LastTalk + "')",
                SettlerWords.TalkShown > talkBefore && SettlerWords.LastTalk.Length > 0
                && !SettlerWords.LastTalk.Contains("$") && !SettlerWords.LastTalk.Contains("["));

            // with the hammer out the words still show; only the huts' signs hide
            var placing = HammerOut(player);
            // Waits up to 5 s for placing mode. Placing counts only when the hammer was equipped
            // and placing mode is actually on.
            for (var w = 0f; w < 5f && !player.InPlaceMode(); w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            placing = placing && player.InPlaceMode();
            var talkBeforeHammer = SettlerWords.TalkShown;
            var drawn = false;
            var signsHidden = false;
            // Runs for up to 80 s, until a new talk line has appeared and a bubble has been drawn.
            // drawn needs a new line and a settler whose bubble state is 'whole' or 'sign'.
            // signsHidden stays true once the huts' signs are seen hidden at any poll.
            for (var w = 0f; w < 80f && !(SettlerWords.TalkShown > talkBeforeHammer & drawn); w += 0.5f)
            {
                if (Routine(talker).Partner == null)
                {
                    Routine(talker).ChatWithForTest(Routine(settlers[3]));
                }
                yield return new WaitForSeconds(0.5f);
                LookAtGreeter();
                if (SettlerWords.TalkShown > talkBeforeHammer
                    && settlers.Any(c => c != null && (SpeechBubbles.StateOf(c) == "whole" || SpeechBubbles.StateOf(c) == "sign")))
                {
                    drawn = true;
                }
                if (HutSignsView.HiddenNow)
                {
                    signsHidden = true;
                }
            }
            Check($"With the hammer out the settlers' words still show, and only the huts' signs hide (placing {placing}, "
                + $"{SettlerWords.TalkShown - talkBeforeHammer} lines, drawn {drawn}, signs hidden {signsHidden}; '{SpeechBubbles.DescribeNow}')",
                (placing && SettlerWords.TalkShown > talkBeforeHammer) & drawn & signsHidden);
            // The hammer is put away so placing mode is off for the later steps.
            PutPlacingAway(player);

            // exchange: the opener is answered, with a gesture that fits the answer
            var answersBefore = SettlerWords.AnswersShown;
            // Both counters are read before the wait. The loop runs for up to 120 s, until a new
            // answer has been shown by a settler standing in the chat.
            var lineGesturesBefore = SettlerWords.LineGesturesShown;
            for (var w = 0f; w < 120f && (SettlerWords.AnswersShown <= answersBefore || !SettlerWords.LastAnswerStanding); w += 0.5f)
            {
                if (Routine(talker).Partner == null)
                {
                    Routine(talker).ChatWithForTest(Routine(settlers[3]));
                }
                yield return new WaitForSeconds(0.5f);
                LookAtGreeter();
            }
            var answered = SettlerWords.LastAnswered;
            // The answer must be the token Conversations gives for the opener's token and tone.
            // Its gesture must be the one TalkGestures gives for the same topic and tone.
            Check($"A chatting pair holds an exchange, the answer to its opener ('{(answered != null ? answered.Opener.Token : null)}' / '{SettlerWords.LastAnswer}', {SettlerWords.AnswersShown - answersBefore} answers)",
                SettlerWords.AnswersShown > answersBefore && answered != null
                && SettlerWords.LastAnswer == Conversations.AnswerToken(answered.Opener.Token, answered.Tone));
            var wantedGesture = answered != null ? TalkGestures.Answer(answered.Topic, answered.Tone) : "";
            Check($"The answer comes with a gesture that fits it ({answered?.Topic} {answered?.Tone}: wanted '{wantedGesture}', played '{SettlerWords.LastAnswerGesture}', "
                + $"{SettlerWords.LineGesturesShown - lineGesturesBefore} line gestures, standing in the chat {SettlerWords.LastAnswerStanding})",
                answered != null && SettlerWords.LastAnswerStanding && SettlerWords.LastAnswerGesture == wantedGesture);

            // True only when the talker has a partner and the last speaker is either the talker or
            // that partner.
            bool PairSpoke() =>
                SettlerWords.LastSpeaker != null
                && Routine(talker).Partner != null
                && (SettlerWords.LastSpeaker == talker
                    || SettlerWords.LastSpeaker == Routine(talker).Partner);

            var exchangesBefore = SettlerWords.ExchangesShown;
            // Waits for a new exchange spoken by this pair. If someone else's exchange appears,
            // the baseline moves up to it, so only the pair's own exchange ends the wait.
            for (var w = 0f; w < 80f && (SettlerWords.ExchangesShown <= exchangesBefore || !PairSpoke()); w += 0.5f)
            {
                if (Routine(talker).Partner == null)
                {
                    Routine(talker).ChatWithForTest(Routine(settlers[3]));
                }
                if (SettlerWords.ExchangesShown > exchangesBefore && !PairSpoke())
                {
                    exchangesBefore = SettlerWords.ExchangesShown;
                }
                yield return new WaitForSeconds(0.5f);
                LookAtGreeter();
            }
            // With an exchange open, the chat is ended on both sides before its answer comes. The
            // next loop wants the answer to appear anyway, and the partnership to change.
            var opened = SettlerWords.ExchangesShown > exchangesBefore && PairSpoke();
            answersBefore = SettlerWords.AnswersShown;
            var talkerRoutine = Routine(talker);
            var talkerPartner = talkerRoutine.Partner;
            talkerRoutine.EndChatForTest();
            if (talkerPartner != null)
            {
                Routine(talkerPartner).EndChatForTest();
            }
            var chatEnded = false;
            var answeredAfter = false;
            // In each 0.5 s window, an answer counts only if AnswersShown rose during that window
            // and the speaker is one of the pair. The chat counts as ended once the talker's
            // partner differs from the saved one. If the chat ends before the answer, the loop
            // stops at once and the check fails.
            for (var w = 0f; w < 20f && !(answeredAfter & chatEnded); w += 0.5f)
            {
                var answersNow = SettlerWords.AnswersShown;
                yield return new WaitForSeconds(0.5f);
                LookAtGreeter();
                if (SettlerWords.AnswersShown > answersNow
                    && (SettlerWords.LastSpeaker == talker || SettlerWords.LastSpeaker == talkerPartner))
                {
                    answeredAfter = true;
                }
                if (talkerRoutine.Partner != talkerPartner)
                {
                    chatEnded = true;
                }
                if (!answeredAfter & chatEnded)
                {
                    break;
                }
            }
            Check($"An exchange begun finishes before a chat whose time is up ends (opened {opened}, with {talkerPartner?.CitizenName}, "
                + $"their answer {answeredAfter} ({SettlerWords.AnswersShown - answersBefore} answers in all), then the chat ended {chatEnded})",
                opened & answeredAfter & chatEnded);

            // recall: a seated settler stands up and goes
            if (!OnSeat(sitterPose, chairs))
            {
                // If the sitter has lost his seat, anyone else sitting on this bench is sent
                // strolling to free it, and he is sent back to a seat.
                foreach (var other in settlers.Where(c => c != null && c != sitter && OnSeat(c.GetComponent<SettlerPose>(), chairs)))
                {
                    Routine(other).ForceForTest(Leisure.Stroll);
                }
                for (var w = 0f; w < 40f && !OnSeat(sitterPose, chairs); w += 0.5f)
                {
                    // He is sent to a seat again only at whole multiples of 5 s (0, 5, 10...) and
                    // only when he is not already heading for one. The 0.5 s steps add up exactly
                    // in binary floating point, so the modulo does reach zero.
                    if (w % 5f == 0f && Routine(sitter).Doing != Leisure.Seat)
                    {
                        Routine(sitter).ForceForTest(Leisure.Seat);
                    }
                    yield return new WaitForSeconds(0.5f);
                }
            }
            // His position and seat point are saved before RequestRecall, then checked eight times
            // over 2 s. He counts as gone once his pose lets go or moves to another point, and he
            // must get more than 0.3 m from where he sat.
            var wasSeated = OnSeat(sitterPose, chairs);
            var satAt = sitter.transform.position;
            var seatPoint = sitterPose.Point;
            sitter.RequestRecall();
            var leftSeat = false;
            var farthestFromSeat = 0f;
            for (var w = 0f; w < 2f; w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                if (!sitterPose.Held || sitterPose.Point != seatPoint)
                {
                    leftSeat = true;
                }
                farthestFromSeat = Mathf.Max(farthestFromSeat, Utils.DistanceXZ(sitter.transform.position, satAt));
            }
            Check($"Recalled from a seat, they stand up and go (was seated {wasSeated}; left the seat {leftSeat}, now pose {sitterPose.Current}, "
                + $"held {sitterPose.Held}; up to {farthestFromSeat:0.0} m from where they sat)",
                wasSeated & leftSeat && farthestFromSeat > 0.3f);

            // forager: nothing to pick, so he sits by his hut; work comes and he goes
            ColonyConfig.ForagerWorkRadius.Value = 10f;
            // Tries four sites, 14 m ahead of or behind the hall and 16 m to its right or left, at
            // ground height, and takes the first one not judged red. FirstOrDefault gives
            // Vector3.zero when all four are red, and zero stands for no site here.
            var foragerSite = new[] { hallAt + forward * 14f, hallAt - forward * 14f, hallAt + right * 16f, hallAt - right * 16f }
                .Select(p => new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z))
                .FirstOrDefault(p =>
                {
                    var verdict = DevHelpers.Judge(BuildingTypes.ForagerHut, p, Quaternion.identity);
                    return verdict != null && verdict.Colour != SiteColour.Red;
                });
            var foragerHut = foragerSite != Vector3.zero
                ? DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, foragerSite, Quaternion.identity, player.GetPlayerID())
                : null;
            var foragerBuild = foragerHut != null ? foragerHut.GetComponent<ConstructionModule>() : null;
            if (foragerHut != null)
            {
                foragerHutId = foragerHut.Id;
            }
            // Every hut in this test is built the same way: wait up to 15 s for a construction
            // order, finish it at once, then wait up to 40 s for the hut to count as built.
            for (var w = 0f; foragerBuild != null && foragerBuild.Order == null && w < 15f; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            if (foragerBuild != null && foragerBuild.Order != null)
            {
                foragerBuild.FinishNow();
            }
            for (var w = 0f; foragerBuild != null && !foragerBuild.IsBuilt && w < 40f; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            var workers = foragerHut != null ? foragerHut.GetComponent<WorkerModule>() : null;
            if (workers != null)
            {
                // Every forage kind is unticked so the forager has nothing to pick.
                foreach (var kind in ForageList.Kinds)
                {
                    workers.RequestSetPickTicked(kind.Item, false);
                }
            }
            Citizen forager = null;
            // The hut's loaded worker becomes the forager, found within 30 s.
            for (var w = 0f; workers != null && forager == null && w < 30f; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                if (workers.FindWorker(out var worker, out _) == WorkerModule.WorkerState.Loaded)
                {
                    forager = worker;
                }
            }
            var foragerPose = forager != null ? forager.GetComponent<SettlerPose>() : null;
            if (forager != null)
            {
                // The bench goes 5 m beyond the hut, on the side away from the hall.
                var toHut = foragerHut.transform.position - hallAt;
                toHut.y = 0f;
                var foragerBench = DevHelpers.Spawn("piece_bench01", foragerHut.transform.position + toHut.normalized * 5f);
                spawned.Add(foragerBench);
                ColonyPlaces.Forget();
                // He is sent to a seat only after his free time begins, within 30 s. The test then
                // waits up to 40 s for him to be seated with the nothing-to-pick status.
                for (var w = 0f; !Routine(forager).Active && w < 30f; w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                Routine(forager).ForceForTest(Leisure.Seat);
                for (var w = 0f; (!Seated(foragerPose) || forager.Status != "$vc_status_nothing_to_pick") && w < 40f; w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
            }
            Check("A forager with nothing to pick sits on a bench by his hut ("
                + (forager != null ? forager.CitizenName + ", '" + Localization.instance.Localize(forager.Status) + "'" : "no forager") + "; "
                + $"seated {foragerPose != null && Seated(foragerPose)})",
                forager != null && Seated(foragerPose) && forager.Status == "$vc_status_nothing_to_pick");
            // Ticking raspberries and spawning a bush 6 m in front of the hut gives him work. The
            // check wants his pose released, the picking status shown and his free time over. A
            // failed spawn adds null to the spawned list, and the cleanup skips nulls.
            if (forager != null)
            {
                workers.RequestSetPickTicked("Raspberry", true);
                spawned.Add(DevHelpers.Spawn("RaspberryBush", foragerHut.transform.position + foragerHut.transform.forward * 6f));
                for (var w = 0f; w < 30f && (foragerPose.Held || forager.Status != "$vc_status_picking"); w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
            }
            Check("Work comes: the seated forager gets up and goes to pick ("
                + (forager != null
                    ? $"pose {foragerPose.Current}, held {foragerPose.Held}, '{Localization.instance.Localize(forager.Status)}', free time {Routine(forager).Active}"
                    : "no forager") + ")",
                forager != null && !foragerPose.Held && foragerPose.Current == SettlerPose.Kind.None
                && forager.Status == "$vc_status_picking" && !Routine(forager).Active);
            // The forager radius is put back here, and the finally block writes it back again.
            ColonyConfig.ForagerWorkRadius.Value = foragerRadius;

            // the fire is kept fed from the Town Hall's wood
            var jobless = settlers.Where(c => c != null && !c.Record.IsEmployed).ToList();
            // This step uses the first jobless settler. It needs the test fire, a Town Hall chest
            // and a jobless settler, and without them it is recorded as a failure.
            if (fire != null && hall.Storage != null && jobless.Count > 0)
            {
                var fireView = fire.GetComponent<ZNetView>();
                // The fire's fuel is cut to 1 and 30 wood goes into the hall's container. The wood
                // is counted through the hall's Storage view before and after.
                fireView.GetZDO().Set(ZDOVars.s_fuel, 1f);
                hall.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
                var woodBefore = hall.Storage.Contents().TryGetValue("Wood", out var woodHeld) ? woodHeld : 0;
                ColonyPlaces.Forget();
                var keeper = jobless[0];
                Routine(keeper).ForceForTest(Leisure.TendFire);
                // Waits up to 60 s for the fuel to reach half the fire's maximum. The check needs
                // more than half, less wood than before, and at least 10 of the 30 logs still
                // left.
                for (var w = 0f; w < 60f && fireView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) < fire.m_maxFuel / 2f; w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                var fuel = fireView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                var woodAfter = hall.Storage.Contents().TryGetValue("Wood", out var woodLeft) ? woodLeft : 0;
                Check($"A settler keeps the fire fed from the Town Hall's wood ({keeper.CitizenName}: fuel 1 -> {fuel:0.0} of {fire.m_maxFuel:0}; "
                    + $"wood {woodBefore} -> {woodAfter})",
                    fuel > fire.m_maxFuel / 2f && woodAfter < woodBefore && woodAfter >= 10);
                // The fire's hover text, read as empty when null, must contain the non-empty line
                // HiddenRules gives for this fire.
                var fireHover = fire.GetHoverText() ?? "";
                Check("The fire's hover says the colony keeps it burning from its chests (1.4.2: '" + fireHover.Replace("\n", " / ") + "')",
                    HiddenRules.FireLine(fire).Length > 0 && fireHover.Contains(HiddenRules.FireLine(fire)));
            }
            else
            {
                // ReferenceEquals tells a reference that was never set apart from a destroyed
                // Unity object, which only equals null through Unity's == operator.
                Check("A settler keeps the fire fed (nothing to test with: the fire "
                    + (fire == null ? (ReferenceEquals(fire, null) ? "never made" : "gone") : "there") + ", "
                    + $"the Town Hall's chest {(hall.Storage != null ? "there" : "missing")}, {jobless.Count} jobless of {settlers.Count(c => c != null)})",
                    false);
            }

            // breakfast: eaten from a colony chest, seated by it
            var eater = jobless.Count > 1 ? jobless[1] : jobless.FirstOrDefault();
            // The eater is the second jobless settler, or the first when there is only one, so he
            // is someone other than the fire keeper whenever possible.
            if (eater != null && hall.Storage != null)
            {
                hall.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 3);
                // Raspberry counts are recorded for every valid storage building of this colony,
                // keyed by building id, because the eater may take from any of them. ToDictionary
                // throws if an id appears twice.
                var raspberriesBefore = ColonyBuilding.All
                    .Where(b => b != null && b.IsValid && b.ColonyId == hall.ColonyId && b.Storage != null)
                    .ToDictionary(b => b.Id, b => b.Storage.Contents().TryGetValue("Raspberry", out var n) ? n : 0);
                // His meal memory is cleared and free time is turned off. After a 3 s pause he is
                // made to miss the meal, and free time comes back on once the wait ends.
                eater.ForgetMealsForTest();
                var mealDay = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
                ColonyConfig.FreeTime.Value = false;
                yield return new WaitForSeconds(3f);
                eater.MissMealForTest();
                var seatedEating = false;
                var eating = false;
                var eaterPose = eater.GetComponent<SettlerPose>();
                // Polls for up to 150 s until his last meal day is today. Along the way it records
                // whether he was ever seen with the eating status, and whether he was ever seated
                // while eating.
                for (var w = 0f; w < 150f && eater.Record.LastMealDay != mealDay; w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (eater.Status == "$vc_status_eating")
                    {
                        eating = true;
                    }
                    if (eaterPose.Current == SettlerPose.Kind.Seat && eater.Doing == "$vc_doing_eating")
                    {
                        seatedEating = true;
                    }
                }
                ColonyConfig.FreeTime.Value = true;
                // The chest is taken from the breakfast routine's last chest id. With no id, or no
                // recorded count for it, the count before is -1.
                var chestId = eater.GetComponent<CitizenAI>().BreakfastForTest.LastChestForTest;
                var chest = ColonyBuilding.FindById(chestId);
                var berriesBefore = raspberriesBefore.TryGetValue(chestId ?? "", out var had) ? had : -1;
                var berriesAfter = chest != null && chest.Storage != null
                    && chest.Storage.Contents().TryGetValue("Raspberry", out var left) ? left : 0;
                // Eating from the chest normally means exactly one raspberry fewer. A forager's
                // hut only needs to have lost no more than one: 2 before and 4 after passes, but 2
                // before and 0 after does not.
                var fromChest = berriesAfter == berriesBefore - 1
                    || (chest != null && chest.TypeId == "forager_hut" && berriesAfter >= berriesBefore - 1);
                Check($"Breakfast at the table: {eater.CitizenName} eats from a colony chest, seated by it (meal day {eater.Record.LastMealDay} of {mealDay}, "
                    + $"{(chest != null ? chest.TypeId : "no chest")} raspberries {berriesBefore} -> {berriesAfter}, ate {eater.LastMeal}, eating {eating}, seated {seatedEating})",
                    (eater.Record.LastMealDay == mealDay && !eater.Record.Hungry && eater.LastMeal == "Raspberry")
                    & fromChest & eating & seatedEating);
            }
            else
            {
                Check("Breakfast at the table (no jobless settler to test with)", false);
            }

            // home: a Longhouse gives a settler a bed
            var longhouseSite = new[] { hallAt - forward * 16f, hallAt + forward * 18f, hallAt - right * 18f, hallAt + right * 20f }
                .Select(p => new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z))
                .FirstOrDefault(p =>
                {
                    // Longhouse sites are tried 16 to 20 m from the hall, farther out than the
                    // forager's sites, using the same first-not-red rule.
                    var verdict = DevHelpers.Judge(BuildingTypes.Longhouse, p, Quaternion.identity);
                    return verdict != null && verdict.Colour != SiteColour.Red;
                });
            var longhouse = longhouseSite != Vector3.zero
                ? DevHelpers.Place(BuildingTypes.Longhouse.PrefabName, longhouseSite, Quaternion.identity, player.GetPlayerID())
                : null;
            var longhouseBuild = longhouse != null ? longhouse.GetComponent<ConstructionModule>() : null;
            if (longhouse != null)
            {
                longhouseId = longhouse.Id;
            }
            for (var w = 0f; longhouseBuild != null && longhouseBuild.Order == null && w < 15f; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            if (longhouseBuild != null && longhouseBuild.Order != null)
            {
                longhouseBuild.FinishNow();
            }
            for (var w = 0f; longhouseBuild != null && !longhouseBuild.IsBuilt && w < 40f; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            Citizen sleeper = null;
            // The sleeper is the first settler whose home belongs to this Longhouse. The bed
            // number taken from his home must lie between 1 and the Longhouse's bed count.
            for (var w = 0f; longhouse != null && sleeper == null && w < 30f; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                sleeper = settlers.FirstOrDefault(c => c != null && c.Record.HasHome
                    && ResidenceModule.LonghouseOf(c.Record.Home) == longhouse.Id);
            }
            Check("A Longhouse stands and gives a settler a home ("
                + (sleeper != null ? sleeper.CitizenName + ", " + sleeper.Record.Home : "nobody") + ")",
                sleeper != null);
            var bedNumber = sleeper != null ? ResidenceModule.BedNumberOf(sleeper.Record.Home) : 0;
            var beds = longhouse != null && longhouse.GetComponent<ResidenceModule>() != null
                ? longhouse.GetComponent<ResidenceModule>().Beds().Count
                : 0;
            Check($"His home bed has its number in the Longhouse ({(sleeper != null ? sleeper.CitizenName : "nobody")}: bed {bedNumber} of {beds})",
                bedNumber >= 1 && bedNumber <= beds);

            // night inside a building the colony doesn't know: out by its door and to bed
            var strangerSite = new[] { hallAt + forward * 34f, hallAt - forward * 34f, hallAt + right * 34f, hallAt - right * 34f }
                .Select(p => new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z))
                .FirstOrDefault(p =>
                {
                    // The unknown building is a lumberjack hut about 34 m out. It is placed only
                    // when there is a sleeper to test with.
                    var verdict = DevHelpers.Judge(BuildingTypes.LumberjackHut, p, Quaternion.identity);
                    return verdict != null && verdict.Colour != SiteColour.Red;
                });
            var strangerHut = strangerSite != Vector3.zero && sleeper != null
                ? DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, strangerSite, Quaternion.identity, player.GetPlayerID())
                : null;
            var strangerBuild = strangerHut != null ? strangerHut.GetComponent<ConstructionModule>() : null;
            if (strangerHut != null)
            {
                strangerHutId = strangerHut.Id;
            }
            for (var w = 0f; strangerBuild != null && strangerBuild.Order == null && w < 15f; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            if (strangerBuild != null && strangerBuild.Order != null)
            {
                strangerBuild.FinishNow();
            }
            for (var w = 0f; strangerBuild != null && !strangerBuild.IsBuilt && w < 40f; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            var putToBed = false;
            var sleepNote = "no hut";
            if (strangerHut != null && strangerBuild != null && strangerBuild.IsBuilt && sleeper != null)
            {
                // The door used is the nearest one that carries the hut's site id. The point
                // inside lies 1.5 m from the hut's centre toward that door, or toward the hut's
                // front when no door is found, and 0.1 m above its base.
                var door = WorldScan.Doors()
                    .Where(d => d != null && PiecePlacer.SiteOf(d.gameObject) == strangerHut.Id)
                    .OrderBy(d => Utils.DistanceXZ(d.transform.position, strangerHut.transform.position))
                    .FirstOrDefault();
                var hutAt = strangerHut.transform.position;
                var insideAt = hutAt + ((door != null ? door.transform.position : hutAt + strangerHut.transform.forward) - hutAt).normalized * 1.5f;
                insideAt.y = hutAt.y + 0.1f;
                // Only the hut's own object is destroyed. The pieces carrying its site id stay
                // standing, and the cleanup at the end removes them by strangerHutId.
                strangerHut.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(strangerHut.gameObject);
                yield return new WaitForSeconds(1f);

                ColonyPlaces.Forget();
                var strangerAi = sleeper.GetComponent<CitizenAI>();
                // His AI is paused for 3 s while he is moved inside. After 1.5 s he must still be
                // within 1.5 m of that point for the rest of the step to count.
                strangerAi?.PauseForTest(3f);
                if (strangerAi != null)
                {
                    strangerAi.PlaceForTest(insideAt);
                }
                yield return new WaitForSeconds(1.5f);

                var putInside = Utils.DistanceXZ(sleeper.transform.position, insideAt) < 1.5f;
                // Door passes are counted from here only for the log message.
                var doorPassesBefore = strangerAi != null ? strangerAi.DoorPasses : 0;
                // For this step the colony radius is set to 26 m and the fixed time of day to 0,
                // for night.
                ColonyConfig.ColonyRadius.Value = 26f;
                EnvMan.instance.m_debugTime = 0f;
                var bedAt = Citizen.ToVector3(sleeper.Record.HomePos);
                // His spot is the sleep spot of his home, or his bed position when there is none.
                var spotAt = ResidenceModule.SleepSpotOf(sleeper.Record.Home, strangerAi).GetValueOrDefault(bedAt);

                // In bed means a night status and either being within 1 m of his spot, or lying
                // down within 1 m of the bed.
                bool InBed() =>
                    sleeper != null
                    && IndoorRules.IsNightStatus(sleeper.Status)
                    && (Utils.DistanceXZ(sleeper.transform.position, spotAt) < 1f
                        || (strangerAi != null && strangerAi.LyingForTest
                            && Utils.DistanceXZ(sleeper.transform.position, bedAt) < 1f));

                for (var w = 0f; !InBed() && w < 150f; w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                // Passes only if he was first placed inside and then reached his bed within 150 s.
                putToBed = putInside && InBed();
                ColonyConfig.ColonyRadius.Value = colonyRadius;
                sleepNote = $"{sleeper.CitizenName}: put inside {putInside}, {Utils.DistanceXZ(sleeper.transform.position, spotAt):0.0} m from his spot by the bed, "
                    + $"{Utils.DistanceXZ(sleeper.transform.position, insideAt):0.0} m from where he stood inside, door passes {(strangerAi != null ? strangerAi.DoorPasses - doorPassesBefore : -1)}, "
                    + "'" + Localization.instance.Localize(sleeper.Status) + "'";
                // Time goes back to 0.5, and the test waits up to 20 s for his night status to
                // clear before the evening step.
                EnvMan.instance.m_debugTime = 0.5f;
                for (var w = 0f; sleeper != null && IndoorRules.IsNightStatus(sleeper.Status) && w < 20f; w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
            }
            Check("At night a settler inside a building the colony doesn't know leaves it by its door and goes to bed (" + sleepNote + ")",
                putToBed);

            // evening: gathered round the burning fire
            if (fire != null)
            {
                // The test fire is refuelled, and every other valid colony fire that is neither at
                // the hall nor the test fire is put out. This leaves the test fire and the hall's
                // fire as the only places to gather.
                fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 6f);
            }
            if (hall != null)
            {
                foreach (var place in ColonyPlaces.Fires(hall.ColonyId))
                {
                    if (place != null && place.Valid && !place.AtHall && place.Fire != fire)
                    {
                        place.Fire.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_fuel, 0f);
                    }
                }
            }
            ColonyPlaces.Forget();
            // 0.71 is the evening time used here. Only settlers without a job are expected at the
            // fire.
            EnvMan.instance.m_debugTime = 0.71f;
            var evening = settlers.Where(c => c != null && !c.Record.IsEmployed).ToList();

            // At the evening fire means doing Evening, having arrived, and being near the test
            // fire or the first valid burning hall fire, using NearFire's seated or standing
            // distance.
            bool AtEveningFire(Citizen who)
            {
                if (fire == null || Routine(who).Doing != Leisure.Evening || !Routine(who).Arrived)
                {
                    return false;
                }
                var pose = who.GetComponent<SettlerPose>();
                var hallFire = hall != null
                    ? ColonyPlaces.Fires(hall.ColonyId).FirstOrDefault(f => f != null && f.Valid && f.AtHall && f.Burning)
                    : null;
                return NearFire(fire.transform.position, who, pose)
                    || (hallFire != null && NearFire(hallFire.Position, who, pose));
            }

            // Waits up to 60 s for all of them. The message lists everyone not counted, with his
            // activity, pose and distance from the fire.
            for (var w = 0f; w < 60f && !evening.All(AtEveningFire); w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            Check($"In the evening the settlers gather round the burning fire ({evening.Count(AtEveningFire)} of {evening.Count} there; "
                + $"at a fire: {evening.Count > 0 && Routine(evening[0]).EveningAtFire}; '{(evening.Count > 0 ? evening[0].GetComponent<Character>().GetHoverText().Replace("\n", " / ") : "")}'; "
                + "the test's fire " + (fire == null ? "gone" : fire.IsBurning() ? "burning" : "out")
                + "; not counted: " + string.Join(", ", evening.Where(c => !AtEveningFire(c)).Select(c =>
                    $"{c.CitizenName} doing {Routine(c).Doing}, arrived {Routine(c).Arrived}, "
                    + $"pose {c.GetComponent<SettlerPose>().Current}, {(fire != null ? Utils.DistanceXZ(c.transform.position, fire.transform.position) : -1f):0.0} m from the fire"))
                + ")",
                evening.Count > 0 && evening.All(AtEveningFire));

            // night: the evening ends and he lies in his own bed; in the morning he gets up
            EnvMan.instance.m_debugTime = 0.9f;
            // At 0.9, the sleeper from the Longhouse step must be lying down within 90 s, with
            // nobody left doing Evening.
            var sleeperAi = sleeper != null ? sleeper.GetComponent<CitizenAI>() : null;
            for (var w = 0f; w < 90f && (sleeperAi == null || !sleeperAi.LyingForTest); w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            var stillAtFire = settlers.Count(c => c != null && Routine(c).Doing == Leisure.Evening);
            var sleeperPose = sleeper != null ? sleeper.GetComponent<SettlerPose>() : null;
            Check($"At night the evening is over, and a settler lies in his own bed ({stillAtFire} still at the fire; "
                + (sleeper != null
                    ? $"{sleeper.CitizenName}: pose {sleeperPose.Current}, lying {sleeperAi.LyingForTest}"
                    : "no settler with a home") + ")",
                stillAtFire == 0 && sleeper != null && sleeperAi.LyingForTest
                && sleeperPose.Current == SettlerPose.Kind.Bed && sleeperPose.Held);
            // Moving the time to 0.3 must release his bed pose within 15 s, and then the time
            // returns to 0.5.
            EnvMan.instance.m_debugTime = 0.3f;
            for (var w = 0f; w < 15f && sleeperPose != null && sleeperPose.Held; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            Check("In the morning he gets up ("
                + (sleeper != null ? $"pose {sleeperPose.Current}, held {sleeperPose.Held}" : "nobody") + ")",
                sleeperPose != null && !sleeperPose.Held && sleeperPose.Current == SettlerPose.Kind.None);
            EnvMan.instance.m_debugTime = 0.5f;

            // newcomer: walks in from the colony's edge, with the saga telling it
            var townHall = hall.GetComponent<TownHallModule>();
            // The Town Hall makes a newcomer for the test. One frame passes before the test
            // measures how far from the hall he starts and whether he is arriving.
            var newcomer = townHall.NewcomerForTest();
            yield return null;
            var newcomerOut = newcomer != null ? Utils.DistanceXZ(newcomer.transform.position, hall.transform.position) : 0f;
            var newcomerArriving = newcomer != null && newcomer.Record.Arriving;
            yield return new WaitForSeconds(2f);
            var hoverOnWay = newcomer != null ? newcomer.GetComponent<Character>().GetHoverText().Replace("\n", " / ") : "";
            // Waits up to 90 s, 1 s at a time, for him to arrive. The saga's first ten entries
            // must then hold a 'came' entry naming him, and the hover taken 2 s in must show the
            // localized arriving status.
            for (var w = 0f; newcomer != null && newcomer.Record.Arriving && w < 90f; w++)
            {
                yield return new WaitForSeconds(1f);
            }
            var cameEntry = townHall.Saga.Page(0, 10).FirstOrDefault(e =>
                e.Kind == "came" && newcomer != null && e.Args.Count > 0 && e.Args[0] == newcomer.CitizenName);
            Check($"A newcomer walks in from the colony's edge ({(newcomer != null ? newcomer.CitizenName : "none")}: {newcomerOut:0} m out, arriving {newcomerArriving}; "
                + $"hover on the way '{hoverOnWay}'; arrived {newcomer != null && !newcomer.Record.Arriving}; saga '{(cameEntry != null ? SagaText.Line(cameEntry) : "")}')",
                newcomer != null && newcomerArriving && newcomerOut >= 20f && !newcomer.Record.Arriving
                && Utils.DistanceXZ(newcomer.transform.position, hall.transform.position) <= 10f
                && cameEntry != null && hoverOnWay.Contains(Localization.instance.Localize("$vc_status_arriving")));
            if (newcomer != null)
            {
                // He joins the list, so the identity, clothes, hiring and mood steps include him.
                settlers.Add(newcomer);
            }

            // boss: a boss's fall reaches the colony
            var hallZdo = townHall.GetComponent<ZNetView>().GetZDO();
            // The victory flag is saved, kept on during the boss step and restored afterwards.
            var victoryOff = TownHallModule.VictoryOffForTest;
            TownHallModule.VictoryOffForTest = true;
            // If the world already has a beaten boss, the hall must record the latest one within
            // 10 s. Otherwise the test sets a boss key itself and undoes everything that key
            // changed once the check is done.
            var anyBeaten = TownHallLevels.LatestBeaten(key => ZoneSystem.instance.GetGlobalKey(key)).Length > 0;
            var heardBefore = hallZdo.GetString("vc_boss_heard", "");
            if (anyBeaten)
            {
                var latest = TownHallLevels.LatestBeaten(key => ZoneSystem.instance.GetGlobalKey(key));
                for (var w = 0f; hallZdo.GetString("vc_boss_heard", "") != latest && w < 10f; w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                Check("A boss's fall reaches the colony: this world's latest is heard of (" + latest
                    + "; heard '" + hallZdo.GetString("vc_boss_heard", "") + "')",
                    hallZdo.GetString("vc_boss_heard", "") == latest);
            }
            else
            {
                // The saga must gain the fall entry, and small talk drawn from the saga must
                // mention the boss on the day it fell but not talkDays + 1 days later. Example: a
                // fall on day 12 is talked of on day 12 and must be absent on day 15.
                const int talkDays = 2;
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                for (var w = 0f; hallZdo.GetString("vc_boss_heard", "") != "$enemy_eikthyr" && w < 10f; w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                var bossDay = EnvMan.instance.GetDay();
                var fellEntry = townHall.Saga.Page(0, 10).FirstOrDefault(e =>
                    e.Kind == "bossfell" && e.Args.Count > 0 && e.Args[0] == "$enemy_eikthyr");
                var talkNow = SmallTalk.FromSaga(townHall.Saga, bossDay, "nobody", 0);
                var talkLater = SmallTalk.FromSaga(townHall.Saga, bossDay + talkDays + 1, "nobody", 0);
                // Fall entries are counted among the first 60 saga entries, before and after a 4 s
                // wait. An equal count shows the fall was not recorded twice.
                var fellLines = townHall.Saga.Page(0, 60).Count(e => e.Kind == "bossfell");
                yield return new WaitForSeconds(4f);
                var fellLinesAfter = townHall.Saga.Page(0, 60).Count(e => e.Kind == "bossfell");
                // The key is removed, the heard value restored, and the hall's victory data reset
                // to Victory.FirstTick's encoding.
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                hallZdo.Set("vc_boss_heard", heardBefore);
                hallZdo.Set("vc_victory", Victory.FirstTick().Encode());
                Check($"A boss's fall reaches the colony once: the saga tells it and settlers talk of it for {talkDays} days, then not "
                    + $"(saga '{(fellEntry != null ? SagaText.Line(fellEntry) : "")}', lines {fellLines} -> {fellLinesAfter}; talk '{talkNow.BossToken}' then '{talkLater.BossToken}')",
                    fellEntry != null && fellLinesAfter == fellLines && talkNow.BossToken == "$enemy_eikthyr"
                    && talkLater.BossToken == ""
                    && SagaText.Line(fellEntry).Contains(Localization.instance.Localize("$enemy_eikthyr")));
            }
            TownHallModule.VictoryOffForTest = victoryOff;

            // identity: a settler from before 0.16 gets who he is from his id
            var unknown = settlers.FirstOrDefault(c => c != null && !c.Record.IsEmployed);
            // The first jobless settler has his identity forgotten. His calling, trait and origin
            // must come back as the values computed from his id, his trait must equal the one he
            // had, and his arrival day must not be negative. His hover, in lower case, must
            // contain the localized trait text.
            if (unknown != null)
            {
                var traitBefore = unknown.Record.Trait;
                unknown.ForgetIdentityForTest();
                var record = unknown.Record;
                var idHover = unknown.GetComponent<Character>().GetHoverText().Replace("\n", " / ");
                Check($"A settler from before 0.16 gets a calling, trait and origin from his id ({record.Calling}, {record.Trait}, {record.Origin}, day {record.Arrived}); "
                    + "hover '" + idHover + "'",
                    record.Calling == Callings.FromId(record.Id, JobDefinitions.Ids)
                    && record.Trait == Traits.Name(Traits.FromId(record.Id))
                    && record.Trait == traitBefore
                    && record.Origin == Origins.FromId(record.Id)
                    && record.Arrived >= 0
                    && idHover.ToLowerInvariant().Contains(Localization.instance.Localize(Traits.Token(unknown.TraitKind))));
            }
            else
            {
                Check("A settler from before 0.16 gets who he is (no jobless settler to test with)", false);
            }

            // clothes: the trade's clothes, for looks only
            var ragged = settlers.FirstOrDefault(c => c != null && !c.Record.IsEmployed);
            // Outfits must be worn by a jobless settler and by the current forager, and the
            // forager's body armour must be 0.
            var pickerNow = settlers.FirstOrDefault(c => c != null && c.Record.Job == "forager");
            var raggedWears = ragged != null ? string.Join(",", ragged.WornItems()) : "";
            var foragerWears = pickerNow != null ? string.Join(",", pickerNow.WornItems()) : "";
            Check($"Settlers wear their trade's clothes, for looks only (jobless: {raggedWears}; forager: {foragerWears}; armour {(pickerNow != null ? pickerNow.Body.GetBodyArmor() : -1f):0})",
                ragged != null && ExpectedOutfit(ragged).All(i => ragged.WornItems().Contains(i))
                && pickerNow != null && ExpectedOutfit(pickerNow).All(i => pickerNow.WornItems().Contains(i))
                && pickerNow.Body.GetBodyArmor() == 0f);
            // Right after undressing, nothing may be worn. The full outfit must then be back
            // within 15 s.
            if (pickerNow != null)
            {
                pickerNow.UndressForTest();
                var bare = !pickerNow.WornItems().Any();
                for (var w = 0f; w < 15f && !Dressed(pickerNow); w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                Check($"Clothes that came off are put on again ({pickerNow.CitizenName}: bare {bare}, then {string.Join(",", pickerNow.WornItems())})",
                    bare && Dressed(pickerNow));
            }
            else
            {
                Check("Clothes that came off are put on again (no forager to test with)", false);
            }

            // trade: the hut hires the settler good at its trade
            if (workers != null && forager != null)
            {
                // Takes a jobless settler other than the forager, gives everyone else the
                // lumberjack calling and him the forager calling, then releases the forager. That
                // leaves him as the only settler whose calling matches the hut's open place.
                var skilled = settlers.FirstOrDefault(c => c != null && !c.Record.IsEmployed && c != forager);
                if (skilled != null)
                {
                    foreach (var other in settlers.Where(c => c != null && c != skilled))
                    {
                        other.SetCallingForTest("lumberjack");
                    }
                    skilled.SetCallingForTest("forager");
                    forager.RequestUnemploy(foragerHut.Id);
                    Citizen hired = null;
                    for (var w = 0f; w < 30f && hired == null; w += 0.5f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        if (workers.FindWorker(out var candidate, out _) == WorkerModule.WorkerState.Loaded)
                        {
                            hired = candidate;
                        }
                    }
                    // The expected pace comes from WorkPace.Factor, using the calling bonus
                    // setting, his trait and his mood's work factor. The check needs a match
                    // within 0.01, and a speed above trait times mood alone, so the calling bonus
                    // must raise it.
                    var moodFactor = MoodLevels.WorkFactor(skilled.MoodLevel);
                    var expectedPace = WorkPace.Factor(false, 1f, true, ColonyConfig.CallingBonus.Value, skilled.TraitKind, moodFactor);
                    Check("A hut hires the settler good at its trade, and he works faster in it (hired "
                        + (hired != null ? hired.CitizenName : "nobody") + ", "
                        + $"good at foraging: {skilled.CitizenName}; work speed {skilled.WorkSpeed:0.00}, expected {expectedPace:0.00})",
                        hired == skilled && Mathf.Abs(skilled.WorkSpeed - expectedPace) < 0.01f
                        && skilled.WorkSpeed > Traits.WorkFactor(skilled.TraitKind) * moodFactor);
                }
                else
                {
                    Check("A hut hires the settler good at its trade (no jobless settler to test with)", false);
                }
            }
            else
            {
                Check("A hut hires the settler good at its trade (no Forager's Hut to test with)", false);
            }

            // a newcomer hired on his way in works without the arriving words
            if (workers != null && foragerHut != null)
            {
                // Free time is off while a second newcomer is hired on his way in. Everyone else
                // gets the lumberjack calling, and whoever holds the forager's hut is released.
                ColonyConfig.FreeTime.Value = false;
                var onTheWay = townHall.NewcomerForTest();
                if (onTheWay != null)
                {
                    settlers.Add(onTheWay);
                    foreach (var other in settlers.Where(c => c != null && c != onTheWay))
                    {
                        other.SetCallingForTest("lumberjack");
                    }
                    onTheWay.SetCallingForTest("forager");
                    var holder = settlers.FirstOrDefault(c => c != null && c != onTheWay
                        && c.Record.Workplace == foragerHut.Id);
                    if (holder != null)
                    {
                        holder.RequestUnemploy(foragerHut.Id);
                    }
                }
                var hiredOnWay = false;
                var stillOut = false;
                // Allows up to 30 s for him to be hired. stillOut is sampled on the same poll and
                // needs him more than 10 m from the hall. After 3 s more he must not be arriving,
                // and neither his activity nor his hover may show his origin.
                for (var w = 0f; w < 30f && !hiredOnWay && onTheWay != null; w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    hiredOnWay = onTheWay.Record.Workplace == foragerHut.Id;
                    stillOut = Utils.DistanceXZ(onTheWay.transform.position, hall.transform.position) > 10f;
                }
                yield return new WaitForSeconds(3f);
                var wayOrigin = onTheWay != null ? onTheWay.Record.Origin : "";
                var wayDoing = onTheWay != null ? onTheWay.Doing : "";
                var wayHover = onTheWay != null ? onTheWay.GetComponent<Character>().GetHoverText().Replace("\n", " / ") : "";
                Check("A newcomer hired on his way in works without the arriving words ("
                    + (onTheWay != null ? onTheWay.CitizenName : "none") + ": "
                    + $"hired {hiredOnWay} while still out {stillOut}, arriving {onTheWay != null && onTheWay.Record.Arriving}, doing '{wayDoing}', hover '{wayHover}')",
                    onTheWay != null && hiredOnWay && stillOut && !onTheWay.Record.Arriving
                    && wayOrigin.Length > 0 && wayDoing != wayOrigin
                    && !wayHover.Contains(Localization.instance.Localize(wayOrigin)));
                ColonyConfig.FreeTime.Value = true;
            }
            else
            {
                Check("A newcomer hired on his way in (no Forager's Hut to test with)", false);
            }

            // mood: every settler has one, with its reasons
            ColonyConfig.Mood.Value = true;
            // With mood on, waits up to 80 s for every settler's mood to leave -1 and gain a
            // non-empty list of reasons.
            var everyone = settlers.Where(c => c != null).ToList();
            for (var w = 0f; w < 80f && everyone.Any(c => c.Record.Mood == -1); w++)
            {
                yield return new WaitForSeconds(1f);
            }
            Check("Every settler has a mood with its reasons ("
                + string.Join(", ", everyone.Select(c => c.CitizenName + " " + c.Record.Mood)) + ")",
                everyone.Count > 0 && everyone.All(c => c.Record.Mood != -1 && c.Record.WhyMood.Length > 0));
            // The mood hold stays on through the mood and meal checks below and is released after
            // the meals check. The finally block releases it too.
            MoodTracker.HoldForTest = true;
            var moodDay = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            // Prefers a homeless, jobless settler without the cheerful trait, then any homeless
            // settler without it, then any homeless settler at all.
            var homeless = everyone.FirstOrDefault(c => !c.Record.HasHome && !c.Record.IsEmployed && c.TraitKind != Trait.Cheerful)
                ?? everyone.FirstOrDefault(c => !c.Record.HasHome && c.TraitKind != Trait.Cheerful)
                ?? everyone.FirstOrDefault(c => !c.Record.HasHome);
            if (homeless != null)
            {
                homeless.MakeHungryForTest();
                homeless.GetComponent<CitizenAI>().WorkOutMoodForTest();
                var passing = new HashSet<string>
                {
                    "$vc_mood_cheerful", "$vc_mood_grumpy", "$vc_mood_evening",
                    "$vc_mood_company", "$vc_mood_favourite", "$vc_mood_varied_free",
                };
                // The base mood is 50 plus the changes of his reasons, leaving out those in the
                // passing set. Example: -15 for no home, -10 for hunger and +10 from a passing
                // token give 50 - 15 - 10 = 25.
                var baseMood = 50 + MoodLevels.Decode(homeless.Record.WhyMood)
                    .Where(r => !passing.Contains(r.Token))
                    .Sum(r => r.Change);
                Check($"A settler with no home who is hungry is unhappy, and his reasons say so ({homeless.CitizenName}: {homeless.MoodLevel} {homeless.Record.Mood}, "
                    + $"{baseMood} without trait and evening, '{homeless.Record.WhyMood}')",
                    MoodLevels.Of(baseMood) <= MoodLevel.Unhappy
                    && homeless.Record.WhyMood.Contains("$vc_mood_nohome")
                    && homeless.Record.WhyMood.Contains("$vc_mood_hungry"));
                // Afterwards he is marked as fed today, with no item named.
                homeless.MarkMeal(moodDay, false, null);
            }
            else
            {
                Check("A settler with no home who is hungry is unhappy (everyone has a home)", false);
            }
            var withHome = everyone.FirstOrDefault(c => c.Record.HasHome);
            if (withHome != null)
            {
                // A settler with a home gets a raspberry meal marked for today. He must then be
                // content or better, with home and meal reasons, and his hover must show the
                // localized mood level.
                withHome.MarkMeal(moodDay, false, "Raspberry");
                withHome.GetComponent<CitizenAI>().WorkOutMoodForTest();
                var homeHover = withHome.GetComponent<Character>().GetHoverText().Replace("\n", " / ");
                Check($"With a home and a meal he is content or better, and his hover says so ({withHome.CitizenName}: {withHome.MoodLevel} {withHome.Record.Mood}, "
                    + "'" + withHome.Record.WhyMood + "'; hover '" + homeHover + "')",
                    withHome.MoodLevel >= MoodLevel.Content
                    && withHome.Record.WhyMood.Contains("$vc_mood_home")
                    && withHome.Record.WhyMood.Contains("$vc_mood_ate")
                    && homeHover.Contains(Localization.instance.Localize(MoodLevels.Token(withHome.MoodLevel))));
            }
            else
            {
                Check("With a home and a meal he is content (nobody has a home)", false);
            }

            // pace: work speed follows the mood
            var paced = everyone.FirstOrDefault(c => c.Record.IsEmployed) ?? everyone.First();
            // The chosen settler's mood and reasons are saved, set to 50, 10 and 90 in turn, then
            // restored. Example: a pace of 1.2 at 50 expects 0.84 at 10 (0.7 times, but never
            // below 0.1) and 1.38 at 90 (1.15 times).
            var moodWas = paced.Record.Mood;
            var whyWas = paced.Record.WhyMood;
            paced.SetMoodForTest(50, "");
            var contentPace = paced.WorkSpeed;
            paced.SetMoodForTest(10, "");
            var miserablePace = paced.WorkSpeed;
            paced.SetMoodForTest(90, "");
            var joyfulPace = paced.WorkSpeed;
            paced.SetMoodForTest(moodWas, whyWas);
            Check($"The work pace follows the mood ({paced.CitizenName}: content {contentPace:0.00}, miserable {miserablePace:0.00}, joyful {joyfulPace:0.00})",
                Mathf.Abs(miserablePace - Mathf.Max(0.1f, contentPace * 0.7f)) < 0.01f
                && Mathf.Abs(joyfulPace - contentPace * 1.15f) < 0.01f);

            // meals vary
            var diner = everyone.FirstOrDefault(c => !c.Record.IsEmployed) ?? everyone.First();
            // Three raspberries and three mushrooms go into the hall. The diner is made to miss
            // two meals in a row, each meal must be eaten today within 150 s, and a meal is
            // recorded as empty otherwise.
            var hallInventory = hall.GetComponent<Container>().GetInventory();
            hallInventory.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 3);
            hallInventory.AddItem(ObjectDB.instance.GetItemPrefab("Mushroom"), 3);
            var meals = new List<string>();
            for (var meal = 0; meal < 2; meal++)
            {
                diner.MissMealForTest();
                for (var w = 0f; w < 150f && diner.Record.LastMealDay != moodDay; w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                // Both meals must be a raspberry or a mushroom, and the two must differ.
                meals.Add(diner.Record.LastMealDay != moodDay ? "" : diner.LastMeal ?? "");
            }
            Check("Meals vary: with raspberries and mushrooms in the Town Hall, two meals running are different ("
                + diner.CitizenName + ": " + string.Join(", ", meals) + ")",
                meals.Count == 2 && meals.All(e => e == "Raspberry" || e == "Mushroom") && meals[0] != meals[1]);
            MoodTracker.HoldForTest = false;

            // with free time off they stand and wait on their spots
            Routine(sitter).ForceForTest(Leisure.Seat);
            // The sitter is sent back to a seat and given 15 s, so someone is seated when free
            // time is switched off. The waiting check begins 10 s later.
            yield return new WaitForSeconds(15f);
            ColonyConfig.FreeTime.Value = false;
            yield return new WaitForSeconds(10f);

            // A settler's spot distance is the flat distance to the nearest of his candidate spots
            // around the hall, chosen by his id.
            float SpotDistance(Citizen who) =>
                JoblessSpot.Candidates(new GroundPoint(hallAt.x, hallAt.z), who.Id)
                    .Min(spot => Utils.DistanceXZ(who.transform.position, new Vector3(spot.X, 0f, spot.Z)));

            // Waits up to 80 s for every jobless settler to stop eating and come within 3 m of a
            // spot. Each must then be standing, with no pose, no hold and no activity.
            for (var w = 0f; w < 80f
                 && !settlers.Where(c => c != null && !c.Record.IsEmployed)
                     .All(c => c.Status != "$vc_status_eating" && SpotDistance(c) <= 3f); w++)
            {
                yield return new WaitForSeconds(1f);
            }
            var waiting = settlers.Where(c => c != null && !c.Record.IsEmployed).ToList();
            var standing = waiting.Count(c => c.GetComponent<SettlerPose>().Current == SettlerPose.Kind.None
                && !c.GetComponent<SettlerPose>().Held && c.Doing.Length == 0);
            var farthestFromSpot = waiting.Max(SpotDistance);
            var spotNote = string.Join(", ", waiting.Select(c =>
                $"{c.CitizenName} {SpotDistance(c):0.0} m '{Localization.instance.Localize(c.Status)}'"));
            Check($"With Colony.FreeTime off they stand and wait on their spots ({standing} of {waiting.Count} standing; farthest {farthestFromSpot:0.0} m from his spot: {spotNote})",
                standing == waiting.Count && farthestFromSpot <= 3f);
        }
        finally
        {
            // Runs after the last step, after an early yield break and when an exception passes
            // through. It restores the saved settings, releases the mood hold, puts the hammer
            // away, turns off the debug time of day and clears the forced weather.
            PutPlacingAway(player);
            ColonyConfig.ColonyRadius.Value = colonyRadius;
            MoodTracker.HoldForTest = false;
            ColonyConfig.Mood.Value = mood;
            ColonyConfig.FreeTime.Value = freeTime;
            ColonyConfig.SmallTalk.Value = smallTalk;
            ColonyConfig.NewcomersWalkIn.Value = walkIn;
            ColonyConfig.ForagerWorkRadius.Value = foragerRadius;
            EnvMan.instance.m_debugTimeOfDay = false;
            EnvMan.instance.SetForceEnvironment("");
        }

        // Reached only when the try block runs to its end.
        Log.Event($"vc_lifetest: done — {s_pass} passed, {s_fail} failed");
        player.Message(MessageHud.MessageType.Center, $"vc_lifetest: {s_pass} passed, {s_fail} failed");
        // With keep set, everything the test made is left in the world.
        if (keep)
        {
            yield break;
        }
        // Settlers missing from the starting set are removed, then the spawned props, the hall,
        // and the forager's hut and Longhouse found by their ids.
        foreach (var citizen in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
        {
            Remove(citizen.gameObject);
        }
        foreach (var made in spawned.Where(g => g != null))
        {
            Remove(made);
        }
        if (hall != null)
        {
            Remove(hall.gameObject);
        }
        foreach (var id in new[] { foragerHutId, longhouseId })
        {
            var building = ColonyBuilding.FindById(id);
            if (building != null)
            {
                Remove(building.gameObject);
            }
        }
        // Leftover pieces within 45 m of the start are removed when their site id matches one of
        // the three huts. Pieces whose site id is missing or empty never match.
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(start, 45f, pieces);
        foreach (var piece in pieces.Where(p =>
                 {
                     if (p == null)
                     {
                         return false;
                     }
                     var site = PiecePlacer.SiteOf(p.gameObject);
                     return site != null && site.Length > 0
                         && (site == foragerHutId || site == longhouseId || site == strangerHutId);
                 }).ToList())
        {
            Remove(piece.gameObject);
        }
        Log.Event("vc_lifetest: cleaned up");
    }
}
