/*
 * Sets up a small settlement next to the player and has settlers walk through hut doors using the
 * game's own walking. Each check adds to shared pass/fail counters, and the totals are reported at
 * the end. Run and Crowd are the two entry points: each resets those counters, yields to a body
 * coroutine, then logs and shows the totals. The Run body founds a Town Hall, picks a newly added
 * settler as the walker and pauses everyone else. For each building type it then levels the
 * ground, builds a hut, shuts its door and runs one scenario. Try waits until the walking map,
 * read through reflection on Pathfinding, has settled, then samples the walk into a WalkTrace that
 * WalkCheck judges. Because the counters are static, only one run can go at a time, and finally
 * blocks release paused settlers and the fixed time of day however a run ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.DevTools;

/// <summary>
/// Walks a settler through a building's door with the game's own walking and checks that
/// going in and coming out never stops at the door and keeps close to the shortest way.
/// Other runs shelter a settler from monster hits, rescue one started through a burning
/// door, walk one past Hugin, send two through the door at once from its two sides, walk
/// one past another standing in the doorway, walk past a burning fire, and send a crowd
/// of eight to shelter in three huts. Everything put up is removed afterwards.
/// </summary>
internal static class WalkTest
{
    /// <summary>
    /// Start points in WalksFor lie this many metres from the room's inner centre, so every inward
    /// walk begins well clear of the walls.
    /// </summary>
    private const float StartOut = 20f;
    /// <summary>
    /// Interval between position samples in Try and Fire; Try also adds this much to the time
    /// counted as walked in the open for each open-ground sample.
    /// </summary>
    private const float SampleSeconds = 0.2f;
    /// <summary>
    /// Doubles as the time cap in seconds for a walk or a search and as the radius in metres for
    /// clearing monsters.
    /// </summary>
    private const float WalkLimit = 60f;
    /// <summary>
    /// Samples closer than this to the door are flagged as by the door in the trace and are left
    /// out of the open-ground speed.
    /// </summary>
    private const float NearDoor = 3f;
    private const float BehindWall = 5f;
    /// <summary>
    /// A walk counts as arriving only if it ends within this flat distance of its goal.
    /// </summary>
    private const float ReachedWithin = 2.5f;
    /// <summary>
    /// A pause this long holds a settler in place between walks; PauseForTest(0f) is what releases
    /// them.
    /// </summary>
    private const float RestBetween = 3600f;
    /// <summary>
    /// Try logs a breadcrumb of the walker's position once per this many seconds, for the failure
    /// message.
    /// </summary>
    private const float TrackSeconds = 1f;
    /// <summary>
    /// LevelGround levels a square this many metres either side of the spot, wider than the 20.4 m
    /// that GroundSpan measures.
    /// </summary>
    private const float GroundHalf = 23f;
    /// <summary>
    /// Levelling stops once every measured height is within this of the target. Fire also uses it
    /// as the threshold for a way length that counts as zero.
    /// </summary>
    private const float GroundWithin = 0.1f;
    private const float LevelSettle = 0.4f;
    /// <summary>
    /// An outward walk starts from wherever the walker already stands if that is this close to the
    /// planned start, so no teleport is needed.
    /// </summary>
    private const float OutFromWhereTheyStand = 2.5f;
    /// <summary>
    /// The walking map must look settled on this many seconds of consecutive 0.5 s samples, which
    /// is four in a row.
    /// </summary>
    private const float MapSettledFor = 2f;
    /// <summary>
    /// The room outline is shrunk by this many metres, so points on the walls count as outside.
    /// </summary>
    private const float ThroughTheWalls = 0.5f;
    /// <summary>
    /// Key of the temporary raven text that PastHugin adds and removes again in its finally block.
    /// </summary>
    private const string HuginWayKey = "vc_test_hugin_way";
    private const float HuginOut = 2.5f;
    /// <summary>
    /// The crowd run tops the colony up to this many settlers and then takes exactly this many.
    /// </summary>
    private const int CrowdSize = 8;
    /// <summary>
    /// The first crowd row stands this many metres out from the near hut's door, and each further
    /// row stands 1.5 m farther.
    /// </summary>
    private const float CrowdOut = 7f;
    private const float NextHutSide = 14f;
    /// <summary>
    /// The far hut is placed on the side away from the Town Hall, so a spreading pick should never
    /// choose it.
    /// </summary>
    private const float FarHutSide = 50f;
    private const float CrowdInSeconds = 90f;
    private const float FireWalk = 8f;
    private const float FireKeepOff = 0.5f;

    /// <summary>
    /// Shared by every scenario through Check. They are reset only in Run and Crowd, so overlapping
    /// runs would mix their totals.
    /// </summary>
    private static int s_pass, s_fail;

    /// <summary>
    /// Private Pathfinding fields read by reflection. Each must expose Count, and a field that is
    /// missing or has no Count never holds a map back as unsettled. MapQueues drops the first two
    /// characters of each name when it prints them.
    /// </summary>
    private static readonly string[] s_mapQueues = { "m_queuedAreas", "m_edgeBuildQueue", "m_linkRemoveQueue", "m_tileRemoveQueue" };
    /// <summary>
    /// Set to true on Hugin in PastHugin's finally block, after his walk is over.
    /// </summary>
    private static readonly AccessTools.FieldRef<Raven, bool> s_ravenTalked = AccessTools.FieldRefAccess<Raven, bool>("m_hasTalked");
    /// <summary>
    /// Invoked by reflection to poll whether Hugin has landed, both before the walk and after it.
    /// </summary>
    private static readonly MethodInfo s_ravenSpawned = AccessTools.Method(typeof(Raven), "IsSpawned");

    /// <summary>
    /// One planned walk. It is a struct, so when Try moves Start to where the walker stands, only
    /// Try's own copy changes. Out marks a walk from inside the room, and Hurry is passed to
    /// TestWalk.
    /// </summary>
    internal struct Walk
    {
        public string Name;
        public Vector3 Start;
        public Vector3 Goal;
        public bool Hurry;
        public bool Out;
    }

    /// <summary>
    /// One settler's half of a Pair round. goesOut decides which side of the door plane counts as
    /// through.
    /// </summary>
    private sealed class PairWalk
    {
        public readonly CitizenAI ai;
        public readonly Citizen who;
        public readonly Vector3 from;
        public readonly Vector3 to;
        public readonly bool goesOut;

        public PairWalk(CitizenAI ai, Citizen who, Vector3 from, Vector3 to, bool goesOut)
        {
            this.ai = ai;
            this.who = who;
            this.from = from;
            this.to = to;
            this.goesOut = goesOut;
        }
    }

    /// <summary>
    /// A class so that GoIn, an iterator that cannot take out or ref parameters, can hand its
    /// result back to Shelter. Shelter reuses one instance, and each GoIn overwrites Ok.
    /// </summary>
    private sealed class Outcome
    {
        public bool Ok;
    }

    /// <summary>
    /// Returns a horizontal unit heading. A set facing goes through WalkFacing.Direction. Otherwise
    /// it uses the player's forward with its height dropped, falling back to world forward when
    /// that is nearly vertical (squared length 0.01 or less). The heading is logged with the start
    /// spot so a run can be repeated with facing= set.
    /// </summary>
    private static Vector3 Forward(Player player, float? facingSet)
    {
        Vector3 forward;
        if (facingSet.HasValue)
        {
            WalkFacing.Direction(facingSet.Value, out float x, out float z);
            forward = new Vector3(x, 0f, z);
        }
        else
        {
            forward = player.transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
        }
        Vector3 at = player.transform.position;
        float heading = WalkFacing.HeadingOf(forward.x, forward.z);
        Log.Event(FormattableString.Invariant($"vc_walktest: facing {heading:0.00} degrees{(facingSet.HasValue ? " (set)" : "")} from ({at.x:0.00}, {at.z:0.00}); replay: facing={heading:0.00} from the same spot"));
        return forward;
    }

    /// <summary>
    /// Only one scenario flag takes effect: Walks checks shelter, rescue, hugin, pair and stand in
    /// that order, and no flag runs every walk from WalksFor. fire adds the fire walks before the
    /// huts.
    /// </summary>
    public static IEnumerator Run(Player player, List<BuildingType> types, int level, bool shelter = false, bool rescue = false, bool fire = false, bool hugin = false, bool pair = false, bool stand = false, float? facingSet = null)
    {
        s_pass = s_fail = 0;
        Log.Event(fire
            ? "vc_walktest: starting, walks by a burning fire"
            : $"vc_walktest: starting, {types.Count} huts at level {level}{(shelter ? ", sheltering" : rescue ? ", rescued at the door" : hugin ? ", Hugin on the way" : pair ? ", two at the door from its two sides" : stand ? ", one standing in its doorway" : "")}");
        // The nested coroutine runs to its end before the totals below are read.
        yield return Walks(player, types, level, shelter, rescue, fire, hugin, pair, stand, facingSet);
        Log.Event($"vc_walktest: done — {s_pass} passed, {s_fail} failed");
        player.Message(MessageHud.MessageType.Center, $"vc_walktest: {s_pass} passed, {s_fail} failed", 0, null, false);
    }

    /// <summary>
    /// Lays the Town Hall 27 m behind the player and each hut 15 m ahead, 42 m apart along the
    /// facing. The hall is raised to level 5 and the hut is built to the requested level.
    /// </summary>
    private static IEnumerator Walks(Player player, List<BuildingType> types, int level, bool shelter, bool rescue, bool fire, bool hugin, bool pair, bool stand, float? facingSet)
    {
        // God mode is turned on here and never turned off.
        if (!player.InGodMode())
            player.SetGodMode(true);
        Vector3 from = player.transform.position;
        Vector3 forward = Forward(player, facingSet);
        Quaternion facing = Quaternion.LookRotation(forward);
        // Ids of every settler present before the run. Only settlers added since then can become
        // the walker, and only those are removed afterwards.
        var before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
        Vector3 hutAt = from + forward * 15f;
        ColonyBuilding hall = null;
        ColonyBuilding hut = null;
        var paused = new List<CitizenAI>();
        CitizenAI walker = null;
        // Pins the time of day to a fixed value for the whole run; the finally block switches it
        // back.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        try
        {
            hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, from - forward * 27f, facing, player.GetPlayerID(), 0f, false, null);
            TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
            float t = 0f;
            // Founding the Town Hall may take up to 30 s, polled every 0.5 s.
            while (townHall != null && !townHall.Founded && t < 30f)
            {
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
            if (townHall == null || !townHall.Founded)
            {
                Check("A Town Hall founded for the walks", false);
                goto cleanup;
            }
            DevHelpers.KeepNothing(hall);
            hall.SetLevel(5);

            Citizen walking = null;
            t = 0f;
            // Polls once a second, for up to WalkLimit seconds, for a new settler of the hall's
            // colony that already has a body.
            while (walking == null && t < WalkLimit)
            {
                walking = Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == hall.ColonyId && c.Body != null && !before.Contains(c.Id));
                if (walking == null)
                    yield return new WaitForSeconds(1f);
                t += 1f;
            }
            walker = walking != null ? walking.GetComponent<CitizenAI>() : null;
            if (walker == null)
            {
                Check("A settler of the test's colony to walk", false);
                goto cleanup;
            }
            // Placing the walker where it stands and pausing it freezes it there until a scenario
            // releases it.
            walker.PlaceForTest(walking.transform.position);
            walker.PauseForTest(RestBetween);
            yield return new WaitForSeconds(3f);
            // Every other settler of the colony is parked 6 m behind the hall and paused. They are
            // kept in paused so the finally block can release them, and Pair and Stand borrow the
            // first as their second settler.
            foreach (Citizen rest in Citizen.All.Where(c => c != null && c != walking && c.ColonyId == hall.ColonyId).ToList())
            {
                CitizenAI ai = rest.GetComponent<CitizenAI>();
                if (ai == null)
                    continue;
                ai.PlaceForTest(hall.transform.position - forward * 6f);
                ai.PauseForTest(RestBetween);
                paused.Add(ai);
            }
            Log.Event($"vc_walktest: {walking.CitizenName} walks (runs at {walking.Body.m_runSpeed:0.0} m/s, jogs at {walking.Body.m_speed:0.0}); " + $"the walking map's tiles are {TileSize():0} m");

            // The fire walks run once, on the first hut's spot, and their pit is removed before
            // any hut goes up.
            if (fire)
                yield return Fire(hutAt, forward, walker, walking);

            foreach (BuildingType type in types)
            {
                DevHelpers.ClearMonsters(hutAt, WalkLimit, false);
                bool flat = true;
                // An iterator cannot return a value, so LevelGround reports through the callback;
                // flat starts true and is always overwritten.
                yield return LevelGround(hutAt, ok => flat = ok);
                if (!flat)
                {
                    Check($"The ground at the {type.Id}'s spot back at the meadow's {40f:0.0} m for the walks", false);
                    continue;
                }
                hut = DevHelpers.Place(type.PrefabName, hutAt, facing, player.GetPlayerID(), 0f, false, null);
                yield return BuildRun.AtOnceToLevel(hut, level);
                ConstructionModule site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
                t = 0f;
                // Gives the new hut up to 10 s to join the hall's colony. The check below looks
                // only at built state and level, not at the colony.
                while (hut != null && hut.ColonyId != hall.ColonyId && t < 10f)
                {
                    yield return new WaitForSeconds(0.5f);
                    t += 0.5f;
                }
                if (site == null || !site.IsBuilt || hut.Level != level)
                {
                    Check($"The {type.Id} put up at level {level} for the walks (built {site != null && site.IsBuilt}, level {(hut != null ? hut.Level : 0)})", false);
                    yield return RemoveHut(hut, hutAt);
                    hut = null;
                    continue;
                }
                // The scenario waits up to 10 s for the earth under the hut to be painted, asking
                // for it at once if it is not painted yet.
                if (!site.EarthPaintedForTest)
                    site.PaintEarthNow();
                t = 0f;
                while (!site.EarthPaintedForTest && t < 10f)
                {
                    yield return new WaitForSeconds(0.5f);
                    t += 0.5f;
                }
                Door door = DevHelpers.DoorOf(site);
                Footprint room = site.RoomFootprint;
                // A hut with no door or no room outline is logged as a pass, since there is
                // nothing to walk.
                if (door == null || room == null)
                {
                    Check($"{type.Id} level {level}: no door{(room == null ? " or walls" : "")}, nothing to walk through", true);
                    yield return RemoveHut(hut, hutAt);
                    hut = null;
                    continue;
                }
                // Every scenario starts with the door shut. Try later checks that the walking map
                // no longer passes through it.
                if (DoorUser.IsOpen(door))
                    DoorUser.CloseForTest(door);
                yield return new WaitForSeconds(12f);

                if (shelter)
                    yield return Shelter(type.Id, level, hut, door, room, walker, walking);
                else if (rescue)
                    yield return Rescue(type.Id, level, hut, door, room, walker, walking.Id);
                else if (hugin)
                    yield return PastHugin(type.Id, level, hut, door, room, walker, walking, player, site.SiteFootprint ?? room);
                else if (pair)
                    yield return Pair(type.Id, level, hut, door, walker, paused.FirstOrDefault(a => a != null), hall.transform.position - forward * 6f);
                else if (stand)
                    yield return Stand(type.Id, level, hut, door, walker, paused.FirstOrDefault(a => a != null), hall.transform.position - forward * 6f);
                else
                {
                    // Each walk starts from what the previous walk left, because out walks may
                    // begin where the walker stands.
                    foreach (Walk walk in WalksFor(hut, door, room, walking.Id))
                        yield return Try(type.Id, level, walk, walker, door, room, site.SiteFootprint ?? room);
                }
                yield return RemoveHut(hut, hutAt);
                hut = null;
            }
        }
        finally
        {
            // Runs however the try ends, including an early yield break. A TestWalk with a zero
            // limit to the walker's own spot ends its test walk before PauseForTest(0f) frees it.
            if (walker != null)
                walker.AttackForTest = false;
            EnvMan.instance.m_debugTimeOfDay = false;
            foreach (CitizenAI ai in paused.Where(a => a != null))
                ai.PauseForTest(0f);
            if (walker != null)
            {
                walker.TestWalk(walker.transform.position, 0f, false);
                walker.PauseForTest(0f);
            }
        }
        // Removes the hut left over from an interrupted loop, restores the ground and removes
        // every settler added since the run began, those born during it included.
        cleanup:
        if (hut != null)
            yield return RemoveHut(hut, hutAt);
        yield return LevelGround(hutAt, ok => { });
        foreach (Citizen added in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
            Remove(added.gameObject);
        if (hall != null)
            Remove(hall.gameObject);
        Log.Event("vc_walktest: cleaned up");
    }

    /// <summary>
    /// Plans the default walks around one hut. outward starts as the door's forward and is flipped
    /// when it points toward the room's centre, so it always leads out of the hut. side is
    /// perpendicular to it on the ground. Chest walks are added only when BuilderJob.OpenSideOf
    /// finds a spot by the chest. Rescue and PastHugin take the first walk that is not Out, which
    /// is the walk to the chest from the front when that exists and otherwise the shelter run.
    /// </summary>
    internal static List<Walk> WalksFor(ColonyBuilding hut, Door door, Footprint room, string walkerId)
    {
        Footprint inner = room.Grow(-ThroughTheWalls);
        Vector3 centre = CoreVectors.U(inner.Centre);
        Vector3 outward = door.transform.forward;
        outward.y = 0f;
        outward = outward.normalized;
        if (Vector3.Dot(outward, door.transform.position - centre) < 0f)
            outward = -outward;
        Vector3 side = Vector3.Cross(Vector3.up, outward);

        // StartFrom normalises its direction, so the back corner direction side - outward also
        // starts exactly 20 m from the centre.
        Vector3 StartFrom(Vector3 way) => OnGround(centre + way.normalized * StartOut);

        var walks = new List<Walk>();
        if (BuilderJob.OpenSideOf(hut.transform, out Vector3 chest))
        {
            walks.Add(new Walk { Name = "in to its chest from the front", Start = StartFrom(outward), Goal = chest });
            walks.Add(new Walk { Name = "in to its chest from the left", Start = StartFrom(side), Goal = chest });
            walks.Add(new Walk { Name = "in to its chest from the right", Start = StartFrom(-side), Goal = chest });
            walks.Add(new Walk { Name = "in to its chest from the back", Start = StartFrom(-outward), Goal = chest });
        }
        else
        {
            Log.Event("vc_walktest: " + hut.TypeId + ": no open side by its chest, no walks to it");
        }

        Vector3 middle = hut.transform.position;
        Vector3 inward = -outward;
        // The shelter goal is where ShelterSpot puts this settler inside this hut, or the hut's
        // middle if it gives no spot.
        GroundPoint? spot = CitizenAI.ShelterSpot(new GroundPoint(middle.x, middle.z), new GroundPoint(door.transform.position.x, door.transform.position.z), new GroundPoint(inward.x, inward.z), walkerId, middle.y, hut.ColonyId);
        GroundPoint shelterPoint = spot ?? new GroundPoint(middle.x, middle.z);
        Vector3 shelterAt = new Vector3(shelterPoint.X, middle.y, shelterPoint.Z);
        walks.Add(new Walk { Name = "running in to shelter from a back corner", Start = StartFrom(side - outward), Goal = shelterAt, Hurry = true });

        // Steps back from the centre in 0.25 m steps until leaving the shrunk room, capped at 30
        // m. For example, with an inner half-depth of 3 m the walk stops near 3.25 m, and the out
        // goal lands about 8.25 m behind the centre.
        float depth = 0f;
        while (depth < 30f && inner.Contains(CoreVectors.V(centre - outward * depth)))
            depth += 0.25f;
        walks.Add(new Walk { Name = "out to behind its back wall", Start = shelterAt, Goal = OnGround(centre - outward * (depth + BehindWall)), Out = true });
        return walks;
    }

    /// <summary>
    /// Describes the current map for a log line: the queue sizes, the length of the game's way, and
    /// how far its last point stops from the goal. It also lists any way points that sit at a tile
    /// corner. With no way at all it reports none.
    /// </summary>
    private static string MapNow(CitizenAI walker, Vector3 from, Vector3 goal)
    {
        List<Vector3> way = walker.WayForTest(from, goal);
        float shortBy = way.Count > 0 ? Flat(way[way.Count - 1], goal) : float.MaxValue;
        string corners = string.Join(" ", way.Where(AtTileCorner).Select(Where));
        return MapQueues() + "; the way to the goal " + (way.Count == 0 ? "none" : $"{WayLength(from, way):0.0} m, ending {shortBy:0.0} m short") + (corners.Length > 0 ? ", through a tile's corner at " + corners : "");
    }

    /// <summary>
    /// The map counts as settled only when every queue is empty and no tile is being built. For a
    /// walk that crosses the walls (start and goal on different sides), WayEndGap must also report
    /// more than 0.5 m. Without Pathfinding it never counts as settled.
    /// </summary>
    private static bool MapSettled(CitizenAI walker, Vector3 from, Vector3 goal, bool across)
    {
        Pathfinding map = Pathfinding.instance;
        if (map == null)
            return false;
        foreach (string queue in s_mapQueues)
        {
            object list = AccessTools.Field(typeof(Pathfinding), queue)?.GetValue(map);
            if (list?.GetType().GetProperty("Count")?.GetValue(list) is int count && count > 0)
                return false;
        }
        if (TileBeingBuilt())
            return false;
        return !across || walker.WayEndGap(from, goal) > 0.5f;
    }

    /// <summary>
    /// A tile counts as being built while Pathfinding's m_buildOperation field holds anything at
    /// all.
    /// </summary>
    private static bool TileBeingBuilt()
    {
        if (Pathfinding.instance != null)
            return AccessTools.Field(typeof(Pathfinding), "m_buildOperation")?.GetValue(Pathfinding.instance) != null;
        return false;
    }

    /// <summary>
    /// Prints each queue's size, or ? when it cannot be read, and notes a tile being built.
    /// </summary>
    private static string MapQueues()
    {
        Pathfinding map = Pathfinding.instance;
        if (map == null)
            return "no walking map";
        var queues = new List<string>();
        foreach (string queue in s_mapQueues)
        {
            object list = AccessTools.Field(typeof(Pathfinding), queue)?.GetValue(map);
            object count = list?.GetType().GetProperty("Count")?.GetValue(list);
            queues.Add($"{queue.Substring(2)} {count ?? "?"}");
        }
        return string.Join(", ", queues) + (TileBeingBuilt() ? ", a tile being built" : "");
    }

    /// <summary>
    /// For each axis it takes the tile edge nearest the centre and probes across it once per metre
    /// along one tile's length. Each probe walks from 0.6 m one side to 0.6 m the other. A probe
    /// joins when the way ends within 0.3 m of the far point and is under 3 m long, and runs of
    /// failed probes are merged into cut ranges. For example, with 32 m tiles and x = 100, EdgeNear
    /// gives (round(2.625) + 0.5) × 32 = 112.
    /// </summary>
    private static string SeamsNear(CitizenAI walker, Vector3 centre)
    {
        float size = TileSize();
        // Tile edges are taken to lie at odd multiples of half the tile size. EdgeNear is declared
        // before the size check but is only called after it.
        float EdgeNear(float v) => (Mathf.Round(v / size - 0.5f) + 0.5f) * size;
        if (size <= 0f)
            return "no tiles";
        float half = size / 2f;
        var edges = new List<string>();
        for (int axis = 0; axis < 2; axis++)
        {
            float edge = EdgeNear(axis == 0 ? centre.x : centre.z);
            var cuts = new List<string>();
            int joined = 0;
            int tried = 0;
            float cutFrom = float.NaN;
            float cutTo = 0f;
            for (float along = -half; along <= half; along++)
            {
                float at = (axis == 0 ? centre.z : centre.x) + along;
                Vector3 near = axis == 0 ? new Vector3(edge - 0.6f, centre.y, at) : new Vector3(at, centre.y, edge - 0.6f);
                Vector3 far = axis == 0 ? new Vector3(edge + 0.6f, centre.y, at) : new Vector3(at, centre.y, edge + 0.6f);
                near = OnGround(near);
                far = OnGround(far);
                List<Vector3> way = walker.WayForTest(near, far);
                bool through = way.Count > 0 && Flat(way[way.Count - 1], far) < 0.3f && WayLength(near, way) < 3f;
                tried++;
                if (through)
                {
                    joined++;
                    // A joined probe closes any open cut run, and a lone failed probe prints as a
                    // single coordinate.
                    if (!float.IsNaN(cutFrom))
                        cuts.Add(cutFrom == cutTo ? $"{cutFrom:0}" : $"{cutFrom:0} to {cutTo:0}");
                    cutFrom = float.NaN;
                }
                else
                {
                    if (float.IsNaN(cutFrom))
                        cutFrom = at;
                    cutTo = at;
                }
            }
            if (!float.IsNaN(cutFrom))
                cuts.Add(cutFrom == cutTo ? $"{cutFrom:0}" : $"{cutFrom:0} to {cutTo:0}");
            edges.Add($"the edge {(axis == 0 ? "x" : "z")} = {edge:0} joined at {joined} of {tried}" + (cuts.Count > 0 ? ", cut at " + (axis == 0 ? "z" : "x") + " " + string.Join(", ", cuts) : ""));
        }
        return string.Join("; ", edges);
    }

    /// <summary>
    /// Off is the distance from a coordinate to its nearest tile edge, on the same grid as
    /// SeamsNear. For example, with 32 m tiles, x = 112.2 gives |3.00625 - 3| × 32 = 0.2, which is
    /// under 0.3. A point counts only when both axes are that close. A tile size of zero means no
    /// corners.
    /// </summary>
    private static bool AtTileCorner(Vector3 at)
    {
        float size = TileSize();
        float Off(float v) => Mathf.Abs(v / size - 0.5f - Mathf.Round(v / size - 0.5f)) * size;
        if (size <= 0f)
            return false;
        return Off(at.x) < 0.3f && Off(at.z) < 0.3f;
    }

    /// <summary>
    /// Runs two walks past or out of a crowded or shut doorway. In the first, the other settler
    /// stands 0.8 m inside the shut door and the walker comes in from 5 m out; it passes once the
    /// walk is done more than 0.5 m inside the door plane. In the second, the walker starts in the
    /// doorway with the door shut and walks 4 m beyond the far side. It passes if it arrives and
    /// never stays still by the door for 3 s.
    /// </summary>
    private static IEnumerator Stand(string hutType, int level, ColonyBuilding hut, Door door, CitizenAI walker, CitizenAI other, Vector3 restAt)
    {
        Citizen who = walker != null ? walker.GetComponent<Citizen>() : null;
        Citizen standing = other != null ? other.GetComponent<Citizen>() : null;
        if (who == null || standing == null)
        {
            Check($"{hutType} level {level}: two settlers, one to stand in the doorway", false);
            yield break;
        }
        Vector3 middle = hut.transform.position;
        Vector3 doorAt = door.transform.position;
        Vector3 outward = doorAt - middle;
        outward.y = 0f;
        outward.Normalize();
        Vector3 inward = -outward;
        Vector3 inDoorway = new Vector3(doorAt.x, middle.y, doorAt.z) + inward * 0.8f;
        if (DoorUser.IsOpen(door))
            DoorUser.CloseForTest(door);
        other.PlaceForTest(inDoorway);
        other.PauseForTest(0f);
        // A test walk to its own spot with a 90 s limit keeps the standing settler in the doorway
        // while the walker comes in.
        other.TestWalk(inDoorway, 90f, false);
        walker.PlaceForTest(OnGround(doorAt + outward * 5f));
        walker.ForgetDoorsForTest();
        yield return new WaitForSeconds(3f);

        string name = $"{hutType} level {level}, in from 5 m out to its middle past {standing.CitizenName} standing " + $"{Utils.DistanceXZ(standing.transform.position, doorAt):0.0} m inside its door";
        Log.Event("vc_walktest: " + name);
        walker.PauseForTest(0f);
        walker.TestWalk(middle, WalkLimit, false);
        float took = 0f;
        while (!walker.TestWalkDone && took < WalkLimit)
        {
            yield return new WaitForSeconds(0.5f);
            took += 0.5f;
        }
        // The depth past the door plane, measured along the inward direction, decides whether the
        // walker got in.
        float inBy = Vector3.Dot(who.transform.position - doorAt, inward);
        Check($"{name}: they get in (walk done {walker.TestWalkDone} in {took:0} s, {inBy:0.0} m inside the door, " + $"{Utils.DistanceXZ(who.transform.position, middle):0.0} m from the middle; {standing.CitizenName} now " + $"{Utils.DistanceXZ(standing.transform.position, doorAt):0.0} m from the door)", walker.TestWalkDone && inBy > 0.5f);
        walker.TestWalk(who.transform.position, 0f, false);
        other.TestWalk(standing.transform.position, 0f, false);
        other.PlaceForTest(restAt);
        other.PauseForTest(RestBetween);
        walker.PauseForTest(RestBetween);
        yield return new WaitForSeconds(2f);

        // The door is opened and left for 12 s before the walker is placed in the doorway and the
        // door is shut again.
        if (!DoorUser.IsOpen(door))
            DoorUser.OpenForTest(door);
        yield return new WaitForSeconds(12f);
        walker.PlaceForTest(inDoorway);
        walker.ForgetDoorsForTest();
        DoorUser.CloseForTest(door);
        // This point is as far beyond the middle as the door is in front of it, plus 4 m, on the
        // inward side.
        Vector3 behind = OnGround(middle + inward * (Utils.DistanceXZ(middle, doorAt) + 4f));
        // Whether the map still passes through the shut door is only logged; it does not affect
        // the check.
        bool mapThrough = walker.WayReaches(inDoorway, OnGround(doorAt + outward * 1.5f));
        name = $"{hutType} level {level}, out from 0.8 m inside its shut door to 4 m behind the hut";
        Log.Event($"vc_walktest: {name} (the walking map goes through the door: {mapThrough})");
        walker.PauseForTest(0f);
        walker.TestWalk(behind, WalkLimit, false);
        took = 0f;
        float stillFor = 0f;
        float longestStill = 0f;
        Vector3 last = who.transform.position;
        while (!walker.TestWalkDone && took < WalkLimit)
        {
            yield return new WaitForSeconds(0.5f);
            Vector3 now = who.transform.position;
            bool byDoor = Utils.DistanceXZ(now, doorAt) <= 1.5f;
            // Counts consecutive 0.5 s samples within 1.5 m of the door that moved less than 0.2
            // m. Any other sample resets the count, and the longest run must stay under 3 s.
            stillFor = byDoor && Utils.DistanceXZ(now, last) < 0.2f ? stillFor + 0.5f : 0f;
            longestStill = Mathf.Max(longestStill, stillFor);
            last = now;
            took += 0.5f;
        }
        Check($"{name}: they go out and round, never standing 3 s at the shut door (walk done {walker.TestWalkDone} in {took:0} s, " + $"{Utils.DistanceXZ(who.transform.position, behind):0.0} m from the end; longest still by the door {longestStill:0.0} s; " + $"the map went through the door {mapThrough})", walker.TestWalkDone && Utils.DistanceXZ(who.transform.position, behind) <= ReachedWithin && longestStill < 3f);
        walker.TestWalk(who.transform.position, 0f, false);
        walker.PauseForTest(RestBetween);
        yield return new WaitForSeconds(2f);
    }

    /// <summary>
    /// Starts the first inward walk and waits frame by frame until the walker begins using the
    /// door, finishes, or runs out of time. BurnForTest is then tried only if it was at the door.
    /// The check passes only if BurnForTest reports a rescue and the walker is no longer going
    /// through the door afterwards.
    /// </summary>
    private static IEnumerator Rescue(string hutType, int level, ColonyBuilding hut, Door door, Footprint room, CitizenAI walker, string walkerId)
    {
        Walk walk = WalksFor(hut, door, room, walkerId).First(w => !w.Out);
        if (DoorUser.IsOpen(door))
            DoorUser.CloseForTest(door);
        yield return new WaitForSeconds(1.5f);
        walker.PlaceForTest(walk.Start);
        walker.ForgetDoorsForTest();
        walker.PauseForTest(0f);
        walker.TestWalk(walk.Goal, 65f, walk.Hurry);
        float started = Time.time;
        while (walker != null && !walker.UsingDoor && !walker.TestWalkDone && Time.time - started < WalkLimit)
            yield return null;
        if (walker == null)
            yield break;
        bool atDoor = walker.UsingDoor;
        float off = Flat(walker.transform.position, door.transform.position);
        bool rescued = atDoor && walker.BurnForTest();
        bool stillAtDoor = walker.UsingDoor;
        walker.TestWalk(walk.Goal, 0f, false);
        walker.PauseForTest(RestBetween);
        Check($"{hutType} level {level}, {walk.Name}: started through its door {atDoor} ({off:0.0} m from it, {Time.time - started:0.0} s in), " + $"rescued from burning by the Town Hall {rescued}, still going through the door after {stillAtDoor}", atDoor && rescued && !stillAtDoor);
        yield return new WaitForSeconds(2f);
    }

    /// <summary>
    /// Gets Hugin down onto the inward walk's path 2.5 m out from the door, then runs that walk
    /// with Try. Hints are switched on and a temporary text is added so he lands. The player is
    /// moved 6 m to the side of his spot, and his landing is polled for up to 30 s. Whether the
    /// settler's body passes through him is read before the walk. Whether he is still spawned
    /// within 0.5 m of his spot is read after it.
    /// </summary>
    private static IEnumerator PastHugin(string hutType, int level, ColonyBuilding hut, Door door, Footprint room, CitizenAI walker, Citizen walking, Player player, Footprint outline)
    {
        Walk walk = WalksFor(hut, door, room, walking.Id).First(w => !w.Out);
        Raven hugin = UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsSortMode.None).FirstOrDefault(r => r != null && !r.m_isMunin);
        if (hugin == null)
        {
            Check($"{hutType} level {level}: Hugin found for the walk past him", false);
            yield break;
        }
        bool hintsWas = Raven.m_tutorialsEnabled;
        Vector3 playerWas = player.transform.position;
        Raven.m_tutorialsEnabled = true;
        try
        {
            Vector3 doorAt = door.transform.position;
            Vector3 away = walk.Start - doorAt;
            away.y = 0f;
            Vector3 spot = doorAt + away.normalized * HuginOut;
            // His height comes from a downward ray over 3 m, starting 1.2 m above door height,
            // onto pieces, terrain or solid ground, or from the ground height if the ray hits
            // nothing. A spot more than 1.2 m from the door's height is not on the way, and that
            // case is checked as a failure.
            spot.y = Physics.Raycast(new Vector3(spot.x, doorAt.y + 1.2f, spot.z), Vector3.down, out RaycastHit hit, 3f, LayerMask.GetMask("piece", "terrain", "Default", "static_solid"), QueryTriggerInteraction.Ignore)
                ? hit.point.y
                : ZoneSystem.instance.GetGroundHeight(spot);
            if (Mathf.Abs(spot.y - doorAt.y) > 1.2f)
            {
                Check($"{hutType} level {level}: the walk past Hugin has his spot 2.5 m out from its door at {spot.y:0.00} m, the door's {doorAt.y:0.00}: not on the way, nothing to test", false);
                yield break;
            }
            Vector3 across = Vector3.Cross(Vector3.up, away.normalized);
            player.transform.position = OnGround(spot + across * 6f) + Vector3.up * 0.1f;
            Raven.AddTempText(HuginWayKey, "Walk test", "A settler walks past.", "", false);
            bool landed = false;
            for (float t = 0f; !landed && t < 30f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                landed = (bool)s_ravenSpawned.Invoke(hugin, null);
            }
            if (!landed)
            {
                Check($"{hutType} level {level}: Hugin landed for the walk past him within 30 s", false);
                yield break;
            }
            hugin.transform.position = spot;
            yield return new WaitForSeconds(2.5f);
            bool passes = SettlerBodies.PassesRavenForTest(walking, hugin);
            Log.Event($"vc_walktest: Hugin set down at ({spot.x:0.0}, {spot.y:0.00}, {spot.z:0.0}), the ground there {ZoneSystem.instance.GetGroundHeight(spot):0.00}, the door's {doorAt.y:0.00}");
            yield return Try(hutType, level, walk, walker, door, room, outline);
            bool stayed = (bool)s_ravenSpawned.Invoke(hugin, null) && Flat(hugin.transform.position, spot) < 0.5f;
            Check($"{hutType} level {level}, {walk.Name}, Hugin {HuginOut:0.0} m out from its door on the way in: still there after the walk {stayed}, " + $"the settler's body passes through his {passes}", passes && stayed);
        }
        finally
        {
            Raven.m_tutorialsEnabled = hintsWas;
            Traverse.Create(typeof(Raven)).Field("m_tempTexts").GetValue<List<Raven.RavenText>>()?.RemoveAll(t => t != null && t.m_key == HuginWayKey);
            if (hugin != null)
                s_ravenTalked(hugin) = true;
            if (player != null)
                player.transform.position = playerWas;
        }
    }

    /// <summary>
    /// Runs four shelter checks in order, each depending on the last. A settler in the hut, hit at
    /// its door, must stay. Hit through the back wall, it must give the hut up. After going back
    /// in, it is hit from inside by the door and must leave. After going in once more at 40% health
    /// with a monster at the door, it must run. Giving up is measured as a rise in RefugesGivenUp
    /// over a baseline taken after each GoIn. The first two checks share one baseline, since the
    /// first expects no change.
    /// </summary>
    private static IEnumerator Shelter(string hutType, int level, ColonyBuilding hut, Door door, Footprint room, CitizenAI walker, Citizen who)
    {
        Footprint inner = room.Grow(-0.5f);
        Vector3 middle = CoreVectors.U(inner.Centre);
        Vector3 outward = door.transform.forward;
        outward.y = 0f;
        outward = outward.normalized;
        if (Vector3.Dot(outward, door.transform.position - middle) < 0f)
            outward = -outward;
        float depth = 0f;
        while (depth < 30f && inner.Contains(CoreVectors.V(middle - outward * depth)))
            depth += 0.25f;
        // The hit sources are 1.5 m out from the door, 1.5 m past the back wall and 1 m inside the
        // door.
        Vector3 atDoor = door.transform.position + outward * 1.5f;
        Vector3 behind = middle - outward * (depth + 1.5f);
        Vector3 byDoorInside = door.transform.position - outward * 1f;
        string name = $"{hutType} level {level}: sheltering";
        float fullHealth = who.Body.GetMaxHealth();
        walker.AttackForTest = true;
        walker.PauseForTest(0f);
        try
        {
            var inside = new Outcome();
            yield return GoIn(walker, hut, door, outward, inside);
            if (!inside.Ok)
            {
                Check($"{name}, a settler goes in (in hut '{walker.RefugeIdForTest}', inside {walker.InsideForTest})", false);
                yield break;
            }
            int gaveUp = walker.RefugesGivenUp;
            yield return Hits(who, walker, atDoor, gaveUp, 6f);
            Check($"{name}, hit three times by a monster outside at its door, they stay in (gave it up {walker.RefugesGivenUp - gaveUp} times, " + $"inside {walker.InsideForTest})", walker.RefugesGivenUp == gaveUp && walker.RefugeIdForTest == hut.Id && walker.InsideForTest);
            yield return Hits(who, walker, behind, gaveUp, 6f);
            Check($"{name}, hit through its back wall, they leave by the clear door (gave it up {walker.RefugesGivenUp - gaveUp} times)", walker.RefugesGivenUp > gaveUp);

            yield return GoIn(walker, hut, door, outward, inside);
            gaveUp = walker.RefugesGivenUp;
            if (inside.Ok)
                yield return Hits(who, walker, byDoorInside, gaveUp, 6f);
            Check($"{name}, hit by a monster in there with them by the door, they leave it (in: {inside.Ok}, gave it up {walker.RefugesGivenUp - gaveUp} times)", inside.Ok && walker.RefugesGivenUp > gaveUp);

            yield return GoIn(walker, hut, door, outward, inside);
            gaveUp = walker.RefugesGivenUp;
            who.Body.SetHealth(fullHealth * 0.4f);
            if (inside.Ok)
                yield return Hits(who, walker, atDoor, gaveUp, 6f);
            Check($"{name}, hurt to 40% with a monster at its door, they make a run for it (in: {inside.Ok}, gave it up {walker.RefugesGivenUp - gaveUp} times)", inside.Ok && walker.RefugesGivenUp > gaveUp);
        }
        finally
        {
            walker.AttackForTest = false;
            walker.ForgetBadRefugesForTest();
            walker.PauseForTest(RestBetween);
            if (who != null && who.Body != null)
                who.Body.SetHealth(fullHealth);
        }
        yield return new WaitForSeconds(2f);
    }

    /// <summary>
    /// Does not steer the walker; it waits up to 40 s for the walker to end up inside this hut. If
    /// it is not already inside, the door is shut and the walker is placed 4 m out from it.
    /// Remembered refuges and doors are forgotten first, so earlier give-ups do not steer it away.
    /// A 3 s wait after getting in lets it settle before the hits.
    /// </summary>
    private static IEnumerator GoIn(CitizenAI walker, ColonyBuilding hut, Door door, Vector3 outward, Outcome inside)
    {
        walker.ForgetBadRefugesForTest();
        walker.ForgetDoorsForTest();
        if (!walker.InsideForTest || walker.RefugeIdForTest != hut.Id)
        {
            if (DoorUser.IsOpen(door))
                DoorUser.CloseForTest(door);
            walker.PlaceForTest(OnGround(door.transform.position + outward * 4f));
        }
        for (float t = 0f; (!walker.InsideForTest || walker.RefugeIdForTest != hut.Id) && t < 40f; t += 0.5f)
            yield return new WaitForSeconds(0.5f);
        inside.Ok = walker.InsideForTest && walker.RefugeIdForTest == hut.Id;
        if (inside.Ok)
            yield return new WaitForSeconds(3f);
    }

    /// <summary>
    /// With t rising by 0.5 s, Mathf.Repeat(t, 2f) is zero at 0, 2 and 4 s, giving three hits in 6
    /// s. The loop stops early once the settler gives up a refuge.
    /// </summary>
    private static IEnumerator Hits(Citizen who, CitizenAI walker, Vector3 from, int gaveUp, float seconds)
    {
        float t = 0f;
        while (walker.RefugesGivenUp == gaveUp && t < seconds)
        {
            if (Mathf.Repeat(t, 2f) < 0.01f)
                who.NoteMonsterHitForTest(from);
            yield return new WaitForSeconds(0.5f);
            t += 0.5f;
        }
    }

    public static IEnumerator Crowd(Player player, float? facingSet = null)
    {
        s_pass = s_fail = 0;
        Log.Event("vc_walktest: starting, a crowd sheltering");
        yield return CrowdRuns(player, facingSet);
        Log.Event($"vc_walktest: done — {s_pass} passed, {s_fail} failed");
        player.Message(MessageHud.MessageType.Center, $"vc_walktest: {s_pass} passed, {s_fail} failed", 0, null, false);
    }

    /// <summary>
    /// The Town Hall sits 35 m behind the player and a Builder's Hut 15 m ahead, then a
    /// Lumberjack's Hut and a Forager's Hut to either side. The colony is filled to eight settlers.
    /// Three crowd runs follow: with spreading off, with it on, and with one settler alone.
    /// </summary>
    private static IEnumerator CrowdRuns(Player player, float? facingSet)
    {
        if (!player.InGodMode())
            player.SetGodMode(true);
        Vector3 from = player.transform.position;
        Vector3 forward = Forward(player, facingSet);
        Quaternion facing = Quaternion.LookRotation(forward);
        var before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
        Vector3 nearAt = from + forward * 15f;
        var spots = new List<Vector3>();
        var huts = new List<ColonyBuilding>();
        ColonyBuilding hall = null;
        var crowd = new List<CitizenAI>();
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        try
        {
            hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, from - forward * 35f, facing, player.GetPlayerID(), 0f, false, null);
            TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
            float t = 0f;
            while (townHall != null && !townHall.Founded && t < 30f)
            {
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
            if (townHall == null || !townHall.Founded)
            {
                Check("A Town Hall founded for the crowd", false);
                goto cleanup;
            }
            DevHelpers.KeepNothing(hall);
            hall.SetLevel(5);

            var built = new List<ColonyBuilding>();
            spots.Add(nearAt);
            yield return PutUp(player, BuildingTypes.BuilderHut, nearAt, facing, hall, built);
            ColonyBuilding near = built.Count > 0 ? built[0] : null;
            Door nearDoor = near != null ? DevHelpers.DoorOf(near.GetComponent<ConstructionModule>()) : null;
            if (near != null)
                huts.Add(near);
            if (nearDoor == null)
            {
                Check("The near hut (a Builder's Hut, level 1) put up with a door for the crowd", false);
                goto cleanup;
            }
            Vector3 outward = nearDoor.transform.position - near.transform.position;
            outward.y = 0f;
            outward = outward.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, outward);
            // Flips side so that +side faces the Town Hall. The next hut then goes 14 m toward it
            // and the far hut 50 m away from it. For example, if the hall lies to the left, side
            // points left, next is 14 m left and far is 50 m right.
            if (Flat(nearAt + side * FarHutSide, hall.transform.position) > Flat(nearAt - side * FarHutSide, hall.transform.position))
                side = -side;
            Vector3 nextAt = nearAt + side * NextHutSide;
            Vector3 farAt = nearAt - side * FarHutSide;
            spots.Add(nextAt);
            spots.Add(farAt);
            built.Clear();
            yield return PutUp(player, BuildingTypes.LumberjackHut, nextAt, facing, hall, built);
            yield return PutUp(player, BuildingTypes.ForagerHut, farAt, facing, hall, built);
            huts.AddRange(built);
            if (built.Count < 2)
            {
                Check($"The next and far huts put up for the crowd ({built.Count} of 2)", false);
                goto cleanup;
            }
            ColonyBuilding next = built[0];
            ColonyBuilding far = built[1];

            System.Random random = ColonyRandom.For("vc_walktest", "crowd");
            // Counting starts at the colony's current size, so only the missing settlers are
            // spawned. They go on a ring 5 m round the hall at 45° steps, 0.5 m above the ground.
            for (int n = Citizen.All.Count(c => c != null && c.ColonyId == hall.ColonyId); n < CrowdSize; n++)
            {
                Citizen spawned = CitizenPrefab.Spawn(OnGround(hall.transform.position + Quaternion.Euler(0f, n * 45f, 0f) * Vector3.forward * 5f) + Vector3.up * 0.5f, Quaternion.identity);
                if (spawned != null)
                    spawned.InitNew(hall.ColonyId, hall.transform.position, random, null);
            }
            t = 0f;
            while (t < 30f)
            {
                // Polls for up to 30 s until eight settlers with bodies and walking AI exist. All
                // of them are paused, even if there are too few.
                crowd = Citizen.All
                    .Where(c => c != null && c.ColonyId == hall.ColonyId && c.Body != null)
                    .Select(c => c.GetComponent<CitizenAI>())
                    .Where(a => a != null)
                    .Take(CrowdSize)
                    .ToList();
                if (crowd.Count >= CrowdSize)
                    break;
                yield return new WaitForSeconds(1f);
                t += 1f;
            }
            foreach (CitizenAI ai in crowd)
                ai.PauseForTest(RestBetween);
            if (crowd.Count < CrowdSize)
            {
                Check($"{CrowdSize} settlers for the crowd ({crowd.Count})", false);
                goto cleanup;
            }
            foreach (Citizen member in crowd.Select(a => a.GetComponent<Citizen>()))
                Log.Event("vc_walktest: " + member.CitizenName + " in the crowd, work '" + member.Record.Workplace + "', home '" + member.Record.Home + "'");
            Log.Event("vc_walktest: the huts: near " + near.Id + ", next " + next.Id + ", far " + far.Id + "; the Town Hall " + hall.Id);

            string[] ids = { near.Id, next.Id, far.Id };
            var picks = new Dictionary<CitizenAI, string>();
            // Free holds those of the crowd not employed at any of the three huts; PutUp turns
            // auto-hire off, so this set should not change.
            List<CitizenAI> free = Free(crowd, ids);
            yield return CrowdRun(crowd, nearDoor, outward, side, huts, true, picks);
            // With spreading off, this passes only if at least four free settlers all pick the
            // near hut and no one was hired in the meantime.
            Check($"The pick before (spread off): the {free.Count} with no hut of their own here all go to the nearest " + "(" + Split(free, picks, ids) + "): the check sees the bug", free.Count >= 4 && free.All(a => picks[a] == near.Id) && Free(crowd, ids).Count == free.Count);

            picks.Clear();
            yield return CrowdRun(crowd, nearDoor, outward, side, huts, false, picks);
            Check($"Nobody of the crowd hired by the test's huts meanwhile ({Free(crowd, ids).Count} of {free.Count} free still)", Free(crowd, ids).Count == free.Count);
            int toNear = free.Count(a => picks[a] == near.Id);
            int toNext = free.Count(a => picks[a] == next.Id);
            int toFar = free.Count(a => picks[a] == far.Id);
            // With spreading on, every free settler must pick the near or the next hut, at least
            // one each, and none the far hut.
            Check("The spreading pick: the crowd splits over the two near huts, none to the far one (" + Split(free, picks, ids) + ")", toNear >= 1 && toNext >= 1 && toFar == 0 && toNear + toNext == free.Count);
            Check($"The spreading pick: everyone gets in ({crowd.Count(a => a.InsideForTest)} of {crowd.Count})", crowd.All(a => a.InsideForTest));

            // For the lone run, everyone else is parked 12 m to the side of the hall, away from
            // the huts, with their refuges forgotten. The one free settler left must then choose
            // the near hut.
            CitizenAI lone = free.FirstOrDefault();
            if (lone != null)
            {
                foreach (CitizenAI other in crowd.Where(a => a != lone))
                {
                    other.AttackForTest = false;
                    other.PauseForTest(RestBetween);
                    other.ForgetRefugeForTest();
                    other.PlaceForTest(OnGround(hall.transform.position - side * 12f));
                }
                picks.Clear();
                yield return CrowdRun(new List<CitizenAI> { lone }, nearDoor, outward, side, huts, false, picks);
                Check($"One alone takes the nearest (went into '{picks[lone]}', inside {lone.InsideForTest})", picks[lone] == near.Id && lone.InsideForTest);
            }
        }
        finally
        {
            CitizenAI.SpreadOffForTest = false;
            EnvMan.instance.m_debugTimeOfDay = false;
            foreach (CitizenAI ai in crowd.Where(a => a != null))
            {
                ai.AttackForTest = false;
                ai.PauseForTest(0f);
            }
        }
        cleanup:
        foreach (ColonyBuilding hut in huts.Where(h => h != null).ToList())
            yield return RemoveHut(hut, hut.transform.position);
        foreach (Vector3 spot in spots)
            yield return LevelGround(spot, ok => { });
        foreach (Citizen added in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
            Remove(added.gameObject);
        if (hall != null)
            Remove(hall.gameObject);
        Log.Event("vc_walktest: cleaned up");
    }

    /// <summary>
    /// Builds one hut to level 1 for the crowd and adds it to built only once it stands with a door
    /// and painted earth, so callers judge success by counting built. Auto-hire is switched off so
    /// that no one in the crowd gets work at it.
    /// </summary>
    private static IEnumerator PutUp(Player player, BuildingType type, Vector3 at, Quaternion facing, ColonyBuilding hall, List<ColonyBuilding> built)
    {
        DevHelpers.ClearMonsters(at, 40f, false);
        bool flat = true;
        yield return LevelGround(at, ok => flat = ok);
        if (!flat)
        {
            Check($"The ground at the {type.Id}'s spot back at the meadow's {40f:0.0} m for the crowd", false);
            yield break;
        }
        ColonyBuilding hut = DevHelpers.Place(type.PrefabName, at, facing, player.GetPlayerID(), 0f, false, null);
        hut?.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
        yield return BuildRun.AtOnceToLevel(hut, 1);
        float t = 0f;
        while (hut != null && hut.ColonyId != hall.ColonyId && t < 10f)
        {
            yield return new WaitForSeconds(0.5f);
            t += 0.5f;
        }
        ConstructionModule site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
        Door door = site != null && site.IsBuilt ? DevHelpers.DoorOf(site) : null;
        if (door == null)
        {
            Check("The " + type.Id + " put up at level 1 with a door for the crowd", false);
            yield return RemoveHut(hut, at);
            yield break;
        }
        if (!site.EarthPaintedForTest)
            site.PaintEarthNow();
        t = 0f;
        while (!site.EarthPaintedForTest && t < 10f)
        {
            yield return new WaitForSeconds(0.5f);
            t += 0.5f;
        }
        if (DoorUser.IsOpen(door))
            DoorUser.CloseForTest(door);
        built.Add(hut);
    }

    /// <summary>
    /// Lines the crowd up in rows of four in front of the near door, then shuts every door and
    /// waits 12 s. It then turns on attack mode, releases them and polls every 0.5 s for up to 90
    /// s. For example, i = 5 stands in row 1, 8.5 m out, and in column 1, -0.75 m along side.
    /// </summary>
    private static IEnumerator CrowdRun(List<CitizenAI> crowd, Door nearDoor, Vector3 outward, Vector3 side, List<ColonyBuilding> huts, bool spreadOff, Dictionary<CitizenAI, string> picks)
    {
        foreach (CitizenAI ai in crowd)
        {
            ai.AttackForTest = false;
            ai.PauseForTest(RestBetween);
        }
        yield return new WaitForSeconds(2f);
        CitizenAI.SpreadOffForTest = spreadOff;
        for (int i = 0; i < crowd.Count; i++)
        {
            CitizenAI ai = crowd[i];
            ai.ForgetBadRefugesForTest();
            ai.ForgetRefugeForTest();
            ai.ForgetDoorsForTest();
            ai.PlaceForTest(OnGround(nearDoor.transform.position + outward * (CrowdOut + i / 4 * 1.5f) + side * ((i % 4 - 1.5f) * 1.5f)));
        }
        foreach (ColonyBuilding hut in huts)
        {
            Door door = hut != null ? DevHelpers.DoorOf(hut.GetComponent<ConstructionModule>()) : null;
            if (door != null && DoorUser.IsOpen(door))
                DoorUser.CloseForTest(door);
        }
        yield return new WaitForSeconds(12f);
        float started = Time.time;
        foreach (CitizenAI ai in crowd)
        {
            ai.AttackForTest = true;
            ai.PauseForTest(0f);
        }
        float allIn = -1f;
        while (Time.time - started < CrowdInSeconds)
        {
            yield return new WaitForSeconds(0.5f);
            foreach (CitizenAI ai in crowd)
            {
                // Only the first refuge a settler names is recorded, so changing its mind later
                // does not change its pick.
                if (ai != null && !picks.ContainsKey(ai) && ai.RefugeIdForTest.Length > 0)
                    picks[ai] = ai.RefugeIdForTest;
            }
            if (crowd.All(a => a != null && a.InsideForTest))
            {
                allIn = Time.time - started;
                break;
            }
        }
        // Anyone who never picked gets an empty pick, so later picks[a] lookups cannot miss. Split
        // counts that as other.
        foreach (CitizenAI ai in crowd.Where(a => a != null && !picks.ContainsKey(a)).ToList())
            picks[ai] = "";
        Log.Event($"vc_walktest: the crowd of {crowd.Count}{(spreadOff ? " on the pick before" : "")}: "
            + (allIn >= 0f ? $"all in after {allIn:0.0} s" : $"{crowd.Count(a => a.InsideForTest)} in after {CrowdInSeconds:0} s")
            + "; " + string.Join(", ", crowd.Select(a => a.GetComponent<Citizen>().CitizenName + " > " + picks[a] + (a.InsideForTest ? "" : " (not in)"))));
        CitizenAI.SpreadOffForTest = false;
    }

    private static List<CitizenAI> Free(List<CitizenAI> crowd, string[] ids)
    {
        // Workplace is compared with the hut ids, and anyone whose workplace is none of them
        // counts as free.
        return crowd.Where(a => a != null && Array.IndexOf(ids, a.GetComponent<Citizen>().Record.Workplace) < 0).ToList();
    }

    private static string Split(List<CitizenAI> free, Dictionary<CitizenAI, string> picks, string[] ids)
    {
        return $"near {free.Count(a => picks[a] == ids[0])}, next {free.Count(a => picks[a] == ids[1])}, far {free.Count(a => picks[a] == ids[2])}, "
            + $"other {free.Count(a => Array.IndexOf(ids, picks[a]) < 0)}";
    }

    private static string Where(Vector3 at)
    {
        return $"({at.x:0.0}; {at.z:0.0})";
    }

    /// <summary>
    /// Read from Pathfinding's private m_tileSize field. It is 0 when there is no map or no such
    /// float, and every caller treats 0 or less as no tiles.
    /// </summary>
    private static float TileSize()
    {
        object size = Pathfinding.instance != null ? AccessTools.Field(typeof(Pathfinding), "m_tileSize")?.GetValue(Pathfinding.instance) : null;
        return size is float tile ? tile : 0f;
    }

    /// <summary>
    /// Sums flat distances from the start through each way point, so an empty way has length 0.
    /// </summary>
    private static float WayLength(Vector3 from, List<Vector3> way)
    {
        float length = 0f;
        foreach (Vector3 point in way)
        {
            length += Flat(from, point);
            from = point;
        }
        return length;
    }

    /// <summary>
    /// Shows the walker's current way as its first and last points, then whether it is using a
    /// door.
    /// </summary>
    private static string Heading(CitizenAI walker)
    {
        List<Vector3> way = walker.WayForTest();
        return (way.Count > 0 ? ">" + Where(way[0]) + (way.Count > 1 ? ".." + Where(way[way.Count - 1]) : "") : "") + (walker.UsingDoor ? " door" : "");
    }

    /// <summary>
    /// Levelling happens only on the flat test world; elsewhere it reports true without touching
    /// the ground. It aims for 40 m across the square, in up to three passes. Each pass levels in
    /// batches, waits 0.4 s per batch and 2 s at the end, then measures again. It reports false if
    /// the hoe's levelling is unavailable or the ground is still off by more than 0.1 m. Dropped
    /// items within 25 m are removed afterwards.
    /// </summary>
    private static IEnumerator LevelGround(Vector3 at, Action<bool> done)
    {
        if (ZNet.instance == null || !TestWorlds.IsFlatTestWorld(ZNet.instance.GetWorldName()))
        {
            done(true);
            yield break;
        }
        if (!GroundShaper.Ready)
        {
            Log.Event("vc_walktest: no hoe's levelling in the game, the ground at the test spot stays as it is");
            done(false);
            yield break;
        }
        float height = 40f;
        GroundSpan(at, out float lowWas, out float highWas, out Vector3 lowestAt);
        float low = lowWas;
        float high = highWas;
        int pass = 0;
        while (pass < 3 && (height - low > GroundWithin || high - height > GroundWithin))
        {
            foreach (var batch in WalkCheck.LevelBatches(new GroundPoint(at.x, at.z), GroundHalf, 2.6f))
            {
                foreach (GroundPoint point in batch)
                    GroundShaper.Level(new Vector3(point.X, height, point.Z));
                yield return new WaitForSeconds(LevelSettle);
            }
            yield return new WaitForSeconds(2f);
            GroundSpan(at, out low, out high, out lowestAt);
            pass++;
        }
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (drop != null && Flat(drop.transform.position, at) <= 25f)
                Remove(drop.gameObject);
        }
        bool flat = height - low <= GroundWithin && high - height <= GroundWithin;
        // The ground is logged only when levelling changed it or left it uneven.
        if (lowWas != low || highWas != high || !flat)
            Log.Event($"vc_walktest: the ground at the test spot {(flat ? "back at" : "NOT back at")} the meadow's {height:0.0} m " + $"(it was {lowWas:0.00} to {highWas:0.00} m, now {low:0.00} to {high:0.00} m{(flat ? "" : ", the lowest at " + Where(lowestAt))})");
        done(flat);
    }

    /// <summary>
    /// Samples the ground on a 1 m grid from -20.4 to 19.6 m on each axis, 41 by 41 points. It
    /// returns the lowest and highest heights and where the lowest lies.
    /// </summary>
    private static void GroundSpan(Vector3 at, out float low, out float high, out Vector3 lowAt)
    {
        lowAt = at;
        low = float.MaxValue;
        high = float.MinValue;
        float reach = 20.4f;
        for (float x = -reach; x <= reach; x++)
        {
            for (float z = -reach; z <= reach; z++)
            {
                float ground = ZoneSystem.instance.GetGroundHeight(new Vector3(at.x + x, at.y, at.z + z));
                if (ground < low)
                    lowAt = new Vector3(at.x + x, ground, at.z + z);
                low = Mathf.Min(low, ground);
                high = Mathf.Max(high, ground);
            }
        }
    }

    /// <summary>
    /// The waits let the removal go through before leftover pieces within 30 m are cleared.
    /// </summary>
    private static IEnumerator RemoveHut(ColonyBuilding hut, Vector3 at)
    {
        if (hut != null)
            Remove(hut.gameObject);
        yield return new WaitForSeconds(1f);
        DevHelpers.RemoveOrphanPieces(at, 30f);
        yield return new WaitForSeconds(1f);
    }

    private static float Flat(Vector3 a, Vector3 b)
    {
        return Utils.DistanceXZ(a, b);
    }

    /// <summary>
    /// Lights a fire pit at the hut spot by filling it to full fuel, after claiming ownership so
    /// the write takes. After 12 s it must be burning. The walker then crosses it twice, straight
    /// and running back, and once passes 0.5 m to its side, each time 8 m either side of it.
    /// Burning is cleared before and after each walk so it reflects only that walk.
    /// </summary>
    private static IEnumerator Fire(Vector3 at, Vector3 forward, CitizenAI walker, Citizen walking)
    {
        DevHelpers.ClearMonsters(at, WalkLimit, false);
        bool flat = true;
        yield return LevelGround(at, ok => flat = ok);
        if (!flat)
        {
            Check($"The ground at the fire's spot back at the meadow's {40f:0.0} m for the walks", false);
            yield break;
        }
        at = OnGround(at);
        GameObject pit = DevHelpers.Spawn("fire_pit", at);
        Fireplace fire = pit != null ? pit.GetComponent<Fireplace>() : null;
        ZNetView view = fire != null ? fire.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid())
        {
            if (!view.IsOwner())
                view.ClaimOwnership();
            view.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
        }
        yield return new WaitForSeconds(12f);
        if (fire == null || !fire.IsBurning())
        {
            Check($"A burning fire pit for the walks (spawned {pit != null}, burning {fire != null && fire.IsBurning()})", false);
            if (pit != null)
                Remove(pit);
            yield break;
        }
        // The fire pit's effect areas within 6 m are logged with their reach, taken from the
        // collider's larger flat extent or from the area's radius.
        Log.Event("vc_walktest: the fire pit's areas: " + string.Join("; ", EffectArea.GetAllAreas()
            .Where(a => a != null && Flat(a.transform.position, at) < 6f)
            .Select(a =>
            {
                Collider reach = a.GetComponent<Collider>();
                return $"{a.name} {a.m_type} active {a.isActiveAndEnabled} reach {(reach != null ? Mathf.Max(reach.bounds.extents.x, reach.bounds.extents.z) : a.GetRadius()):0.0} m";
            })));
        Piece piece = pit.GetComponent<Piece>();
        // The closest allowed approach is the pit's own reach plus 0.5 m.
        float keepOff = (piece != null ? ColonyPlaces.Reach(piece) : 0f) + FireKeepOff;
        Vector3 side = Vector3.Cross(Vector3.up, forward);
        var walks = new List<Walk>
        {
            new Walk { Name = "straight across it", Start = OnGround(at - side * FireWalk), Goal = OnGround(at + side * FireWalk) },
            new Walk { Name = "back across it", Start = OnGround(at + side * FireWalk), Goal = OnGround(at - side * FireWalk), Hurry = true },
            new Walk { Name = "past it half a metre off", Start = OnGround(at - side * FireWalk + forward * 0.5f), Goal = OnGround(at + side * FireWalk + forward * 0.5f) },
        };
        SEMan seman = walking.Body != null ? walking.Body.GetSEMan() : null;
        foreach (Walk walk in walks)
        {
            if (walker == null)
            {
                Check("By a burning fire, " + walk.Name + ": the walker is gone", false);
                break;
            }
            walker.PlaceForTest(walk.Start);
            walker.PauseForTest(RestBetween);
            yield return new WaitForSeconds(1.5f);
            seman?.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            bool burned = false;
            float nearest = float.MaxValue;
            float walked = 0f;
            float started = Time.time;
            Vector3 last = walker.transform.position;
            walker.PauseForTest(0f);
            walker.TestWalk(walk.Goal, 65f, walk.Hurry);
            // The fire-look counter is read before the walk, and its rise is reported.
            // FireWaysForTest collects the paths made during this walk and is cleared afterwards.
            int looks = CitizenAI.FireLooksForTest;
            float gameWay = WayLength(walk.Start, walker.WayForTest(walk.Start, walk.Goal));
            CitizenAI.FireWaysForTest = new List<string>();
            var trace = new List<string>();
            while (!walker.TestWalkDone && Time.time - started < 30f)
            {
                yield return new WaitForSeconds(SampleSeconds);
                if (walker == null)
                    break;
                Vector3 now = walker.transform.position;
                trace.Add($"({now.x:0.0}, {now.z:0.0})");
                walked += Flat(now, last);
                last = now;
                nearest = Mathf.Min(nearest, Flat(now, at));
                if (seman != null && seman.HaveStatusEffect(SEMan.s_statusEffectBurning))
                    burned = true;
            }
            Log.Event($"vc_walktest: {walk.Name}, the fire at ({at.x:0.0}, {at.z:0.0}): walked {string.Join(" ", trace)}");
            foreach (string way in CitizenAI.FireWaysForTest)
                Log.Event("vc_walktest: " + walk.Name + ", a fresh path " + way);
            CitizenAI.FireWaysForTest = null;
            if (walker == null)
                break;
            Vector3 end = walker.transform.position;
            bool there = walker.TestWalkDone && Flat(end, walk.Goal) <= ReachedWithin;
            float straight = Flat(walk.Start, walk.Goal);
            float took = Time.time - started;
            // A game way of almost zero length right at the start is asked for again after the
            // walk.
            bool askedAfter = gameWay < GroundWithin;
            if (askedAfter)
                gameWay = WayLength(walk.Start, walker.WayForTest(walk.Start, walk.Goal));
            walker.TestWalk(walk.Goal, 0f, false);
            walker.PauseForTest(RestBetween);
            // Passes only if the walker arrives, never catches fire, keeps at least keepOff from
            // the middle and walks at most 4 m more than the longer of the straight line and the
            // game's way. For example, with a 16 m straight line and an 18 m way, it may walk at
            // most 22 m.
            Check($"By a burning fire, {walk.Name}{(walk.Hurry ? " (running)" : "")}: caught fire {burned}, came within {nearest:0.0} m of its middle "
                + $"(at least {keepOff:0.0} m: its stones {keepOff - FireKeepOff:0.0} m), "
                + $"walked {walked:0.0} m of {straight:0.0} m straight ({gameWay:0.0} m the game's own way{(askedAfter ? ", asked after the walk" : "")}), {took:0.0} s, "
                + $"fresh paths looked at for fires {CitizenAI.FireLooksForTest - looks}"
                + (there ? "" : $", never got there (stopped {Flat(end, walk.Goal):0.0} m off)"),
                there && !burned && nearest >= keepOff && walked <= Mathf.Max(straight, gameWay) + 4f);
            seman?.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
        }
        if (pit != null)
            Remove(pit);
    }

    /// <summary>
    /// Side 0 always counts as reachable. Otherwise at least one stand-off spot on that side of the
    /// door must be reachable.
    /// </summary>
    private static bool ReachesStandOff(CitizenAI walker, Vector3 from, Door door, int side)
    {
        return side == 0 || DoorRules.StandOffs.Any(d => walker.WayReaches(from, DoorUser.Spot(door, side, d)));
    }

    private static Vector3 OnGround(Vector3 at)
    {
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        return at;
    }

    private static void Remove(GameObject go)
    {
        TestKit.Remove(go);
    }

    private static void Check(string what, bool ok)
    {
        if (ok)
            s_pass++;
        else
            s_fail++;
        Log.Event("vc_walktest: " + (ok ? "PASS" : "FAIL") + " " + what);
    }

    /// <summary>
    /// Sends two settlers through one door at once. Four rounds cross it, one going out while the
    /// other comes in: starting 5 m out and then 3 m out, each time swapping who goes which way.
    /// Two more rounds send both out together to spots 1.5 m either side, 5 m out. Each settler's
    /// shelter point comes from ShelterSpot for its own id.
    /// </summary>
    private static IEnumerator Pair(string hutType, int level, ColonyBuilding hut, Door door, CitizenAI first, CitizenAI second, Vector3 restAt)
    {
        Citizen one = first != null ? first.GetComponent<Citizen>() : null;
        Citizen two = second != null ? second.GetComponent<Citizen>() : null;
        if (one == null || two == null)
        {
            Check($"{hutType} level {level}: two settlers for the walks from the door's two sides", false);
            yield break;
        }
        Vector3 chest = hut.transform.position;
        Vector3 outward = door.transform.position - chest;
        outward.y = 0f;
        outward.Normalize();
        Vector3 inward = -outward;
        Vector3 side = Vector3.Cross(Vector3.up, outward);
        var doorPoint = new GroundPoint(door.transform.position.x, door.transform.position.z);

        Vector3 ShelterOf(Citizen c)
        {
            GroundPoint? spot = CitizenAI.ShelterSpot(new GroundPoint(chest.x, chest.z), doorPoint, new GroundPoint(inward.x, inward.z), c.Id, chest.y, c.ColonyId);
            GroundPoint at = spot ?? new GroundPoint(chest.x, chest.z);
            return new Vector3(at.X, chest.y, at.Z);
        }

        // Being through means more than 0.5 m past the door plane, on the outer side when going
        // out and the inner side when coming in.
        bool PastDoor(Citizen c, bool outside) =>
            Vector3.Dot(c.transform.position - door.transform.position, outward) * (outside ? 1f : -1f) > 0.5f;

        string Named(PairWalk w) =>
            w.who.CitizenName + " (" + w.who.Id.Substring(0, 6) + ") " + (w.goesOut ? "out from inside" : $"in from {Utils.DistanceXZ(w.from, door.transform.position):0} m out");

        string Ended(PairWalk w) =>
            $"{w.who.CitizenName} {Utils.DistanceXZ(w.who.transform.position, w.to):0.0} m from the end, there {w.ai.TestWalkDone}, past the door {PastDoor(w.who, w.goesOut)}";

        bool GotThrough(PairWalk w) =>
            w.ai.TestWalkDone && Utils.DistanceXZ(w.who.transform.position, w.to) <= ReachedWithin && PastDoor(w.who, w.goesOut);

        var rounds = new List<PairWalk[]>();
        foreach (float outBy in new[] { 5f, 3f })
        {
            for (int j = 0; j < 2; j++)
            {
                CitizenAI goingOut = j == 0 ? first : second;
                CitizenAI comingIn = j == 0 ? second : first;
                Citizen outWho = j == 0 ? one : two;
                Citizen inWho = j == 0 ? two : one;
                rounds.Add(new[]
                {
                    new PairWalk(goingOut, outWho, ShelterOf(outWho), OnGround(door.transform.position + outward * outBy), true),
                    new PairWalk(comingIn, inWho, OnGround(door.transform.position + outward * outBy), ShelterOf(inWho), false),
                });
            }
        }
        for (int o = 0; o < 2; o++)
        {
            rounds.Add(new[]
            {
                new PairWalk(first, one, ShelterOf(one), OnGround(door.transform.position + outward * 5f + side * 1.5f), true),
                new PairWalk(second, two, ShelterOf(two), OnGround(door.transform.position + outward * 5f - side * 1.5f), true),
            });
        }

        foreach (PairWalk[] round in rounds)
        {
            // Every round starts with the door shut and both settlers paused at their starts for 2
            // s. They are then released together and given up to 60 s until both walks are done.
            if (DoorUser.IsOpen(door))
                DoorUser.CloseForTest(door);
            foreach (PairWalk w in round)
            {
                w.ai.PlaceForTest(w.from);
                w.ai.PauseForTest(RestBetween);
            }
            yield return new WaitForSeconds(2f);
            string name = $"{hutType} level {level}: " + string.Join(" and ", round.Select(Named)) + ", at once";
            Log.Event("vc_walktest: " + name);
            foreach (PairWalk w in round)
            {
                w.ai.PauseForTest(0f);
                w.ai.TestWalk(w.to, WalkLimit, false);
            }
            float took = 0f;
            while (!round.All(w => w.ai.TestWalkDone) && took < WalkLimit)
            {
                yield return new WaitForSeconds(0.5f);
                took += 0.5f;
            }
            Check(name + ": each gets through (" + string.Join(", ", round.Select(Ended)) + $"; {took:0} s)", round.All(GotThrough));
            foreach (PairWalk w in round)
                w.ai.TestWalk(w.who.transform.position, 0f, false);
        }
        second.PlaceForTest(restAt);
        second.PauseForTest(RestBetween);
        first.PauseForTest(RestBetween);
    }

    /// <summary>
    /// Runs and judges one walk. Before walking it shuts the door and waits up to 15 s for three
    /// things: the map must stop going through the shut door, there must be a way from the start to
    /// the door, and the door's stand-off spots should be reachable. It then waits up to 20 s for
    /// the map to settle. Only the first two waits end the run with a failure. It passes if the
    /// walker ends on the goal's side of the walls, within 2.5 m of the goal, and WalkCheck.Smooth
    /// accepts the distance walked and the longest stop.
    /// </summary>
    private static IEnumerator Try(string hutType, int level, Walk walk, CitizenAI walker, Door door, Footprint room, Footprint outline)
    {
        if (DoorUser.IsOpen(door))
            DoorUser.CloseForTest(door);
        yield return new WaitForSeconds(1.5f);
        // walk is Try's own copy, so moving its start here does not alter the caller's list.
        if (walk.Out && Flat(walker.transform.position, walk.Start) <= OutFromWhereTheyStand)
            walk.Start = walker.transform.position;
        else
            walker.PlaceForTest(walk.Start);
        walker.PauseForTest(RestBetween);
        walker.ForgetDoorsForTest();
        Footprint inner = room.Grow(-0.5f);
        Footprint around = outline.Grow(-0.5f);
        Vector3 doorAt = door.transform.position;
        Vector3 middle = CoreVectors.U(inner.Centre);
        Vector3 outward = doorAt - middle;
        outward.y = 0f;
        // These points lie 1.5 m either side of the door, along the line from the room's centre
        // through the door.
        Vector3 outside = OnGround(doorAt + outward.normalized * 1.5f);
        Vector3 inside = OnGround(doorAt - outward.normalized * 1.5f);

        float waited = 0f;
        while (walker.WayReaches(outside, inside) && waited < 15f)
        {
            yield return new WaitForSeconds(0.5f);
            waited += 0.5f;
        }
        if (walker.WayReaches(outside, inside))
        {
            Check($"{hutType} level {level}, {walk.Name}: the walking map still goes through its shut door after 15 s, nothing to test", false);
            yield break;
        }

        // The door-side target is the point on the same side of the walls as the start.
        Vector3 toDoor = inner.Contains(CoreVectors.V(walk.Start)) ? inside : outside;
        waited = 0f;
        while (!walker.WayReaches(walk.Start, toDoor) && waited < 15f)
        {
            yield return new WaitForSeconds(0.5f);
            waited += 0.5f;
        }
        if (!walker.WayReaches(walk.Start, toDoor))
        {
            Check($"{hutType} level {level}, {walk.Name}: the walking map has no way from the start to the door after 15 s, nothing to test", false);
            Log.Event($"vc_walktest: the map on {hutType} level {level}, {walk.Name}: no way; {MapNow(walker, walk.Start, toDoor)}; {SeamsNear(walker, middle)}");
            yield break;
        }

        // A side of 0 skips the stand-off wait. A missing way only prints a warning and the walk
        // goes ahead.
        int doorSide = DoorRules.SideOf(CoreVectors.V(doorAt), CoreVectors.V(door.transform.forward), CoreVectors.V(toDoor));
        waited = 0f;
        while (!ReachesStandOff(walker, walk.Start, door, doorSide) && waited < 15f)
        {
            yield return new WaitForSeconds(0.5f);
            waited += 0.5f;
        }
        if (!ReachesStandOff(walker, walk.Start, door, doorSide))
            BuildCommand.Print($"vc_walktest: {hutType} level {level}, {walk.Name}: no way to the door's own spots on side {doorSide} after 15 s; walking anyway");

        bool across = inner.Contains(CoreVectors.V(walk.Start)) != inner.Contains(CoreVectors.V(walk.Goal));
        float settledFor = 0f;
        waited = 0f;
        while (settledFor < MapSettledFor && waited < 20f)
        {
            yield return new WaitForSeconds(0.5f);
            settledFor = MapSettled(walker, walk.Start, walk.Goal, across) ? settledFor + 0.5f : 0f;
            waited += 0.5f;
        }
        if (settledFor < MapSettledFor)
            BuildCommand.Print($"vc_walktest: {hutType} level {level}, {walk.Name}: the walking map not settled after 20 s ({MapNow(walker, walk.Start, walk.Goal)}); walking anyway");
        else if (waited > 2f)
            Log.Event($"vc_walktest: {hutType} level {level}, {walk.Name}: waited {waited:0.0} s for the walking map to settle");

        // The shortest way goes straight between the door and the point inside, and around the
        // outline between the door and the point outside. Out walks therefore take the straight
        // part first and in walks take it last.
        float shortest = walk.Out
            ? Flat(walk.Start, doorAt) + WalkCheck.ShortestAround(CoreVectors.V(doorAt), CoreVectors.V(walk.Goal), around)
            : WalkCheck.ShortestAround(CoreVectors.V(walk.Start), CoreVectors.V(doorAt), around) + Flat(doorAt, walk.Goal);
        List<Vector3> wayToDoor = walker.WayForTest(walk.Start, toDoor);
        string mapAtStart = MapNow(walker, walk.Start, walk.Goal);
        var corners = new HashSet<string>();
        var tileBuilds = new List<string>();
        var doorTakes = new List<string>();
        bool building = TileBeingBuilt();
        bool usingDoor = false;
        bool buildingAtStart = building;
        var trace = new WalkTrace();
        float openWalked = 0f;
        float openTime = 0f;
        Vector3 last = walker.transform.position;
        float started = Time.time;
        var seconds = new List<string> { Where(last) };
        float nextSecond = TrackSeconds;
        walker.PauseForTest(0f);
        walker.TestWalk(walk.Goal, 65f, walk.Hurry);
        // The trace starts with the position before the first sample, flagged if it is within
        // NearDoor of the door.
        trace.Add(0f, CoreVectors.V(last), Flat(last, doorAt) < NearDoor);

        while (!walker.TestWalkDone && Time.time - started < WalkLimit)
        {
            yield return new WaitForSeconds(SampleSeconds);
            if (walker == null)
                yield break;
            Vector3 now = walker.transform.position;
            bool byDoor = Flat(now, doorAt) < NearDoor;
            trace.Add(Time.time - started, CoreVectors.V(now), byDoor);
            if (Time.time - started >= nextSecond)
            {
                nextSecond++;
                seconds.Add(Where(now) + Heading(walker));
            }
            foreach (Vector3 point in walker.WayForTest())
            {
                if (AtTileCorner(point))
                    corners.Add(Where(point));
            }
            bool buildingNow = TileBeingBuilt();
            bool usingDoorNow = walker.UsingDoor;
            // Tile builds and door use are logged only when they start, with the time since
            // setting off.
            if (buildingNow && !building)
                tileBuilds.Add($"{Time.time - started:0.0}");
            if (usingDoorNow && !usingDoor)
                doorTakes.Add($"{Time.time - started:0.0}");
            building = buildingNow;
            usingDoor = usingDoorNow;
            // Speed in the open counts only samples that are neither by the door nor inside the
            // room.
            if (!byDoor && !inner.Contains(CoreVectors.V(now)))
            {
                openWalked += Flat(now, last);
                openTime += SampleSeconds;
            }
            last = now;
        }

        Vector3 end = walker.transform.position;
        // Arriving needs the walk to be done, the end on the same side of the walls as the goal,
        // and the end within ReachedWithin of it.
        bool there = walker.TestWalkDone && inner.Contains(CoreVectors.V(end)) == inner.Contains(CoreVectors.V(walk.Goal)) && Flat(end, walk.Goal) <= ReachedWithin;
        float took = Time.time - started;
        walker.TestWalk(walk.Goal, 0f, false);
        walker.PauseForTest(RestBetween);
        seconds.Add(Where(end));
        bool ok = there && WalkCheck.Smooth(trace.Walked, shortest, trace.LongestStop);
        Check($"{hutType} level {level}, {walk.Name}{(walk.Hurry ? " (running)" : "")}: walked {trace.Walked:0.0} m, the shortest way {shortest:0.0} m, "
            + $"stood still {trace.LongestStop:0.0} s away from the door, {took:0.0} s, {(openTime > 0f ? openWalked / openTime : 0f):0.0} m/s out in the open"
            + (there ? "" : $", never got there (stopped {Flat(end, walk.Goal):0.0} m off{(inner.Contains(CoreVectors.V(end)) != inner.Contains(CoreVectors.V(walk.Goal)) ? ", the walls between" : "")})")
            + (ok ? "" : $"; the door at {Where(doorAt)}, the walls round {Where(middle)} ({inner.HalfX * 2f:0.0} by {inner.HalfZ * 2f:0.0} m), the goal {Where(walk.Goal)}; "
                + $"the game's way from the start to the door {WayLength(walk.Start, wayToDoor):0.0} m: {string.Join(" ", wayToDoor.Select(Where))}; "
                + "where they were each second: " + string.Join(" ", seconds)),
            ok);
        Log.Event($"vc_walktest: the map on {hutType} level {level}, {walk.Name}: {(ok ? "passed" : "failed")}; at the start {mapAtStart}; "
            + "their way through a tile's corner " + (corners.Count > 0 ? string.Join(" ", corners) : "never")
            + "; a tile began building at " + (tileBuilds.Count > 0 ? string.Join(" ", tileBuilds) + " s" : "no time")
            + (buildingAtStart ? " (one building as they set off)" : "")
            + ", they took the door at " + (doorTakes.Count > 0 ? string.Join(" ", doorTakes) + " s" : "no time")
            + (ok ? "" : "; " + SeamsNear(walker, middle)));
    }
}
