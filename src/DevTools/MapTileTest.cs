/*
 * Runs three coroutine tests against the game's walking map, reaching its private tile dictionary,
 * tile lookup, build-in-progress field and tile size through reflection gathered once by TheMap.
 * Retile stays at the player's tile, watches two ways across its west and east edges every frame,
 * and forces tiles to rebuild partway through. ByHut and ByWall found a Town Hall colony, park its
 * settlers, and put up a hut or a wooden wall. They then log the game's ways, reworked versions of
 * them, a character map of the ground and one settler's real walk. s_traceDoor is the only shared
 * state: it is set just around ByHut's outward walk so that SettlerWalk also reports that door.
 * Each test removes its colonies and new citizens only when it runs to its end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // Tests of the game's walking map: how its tiles are rebuilt, and how the ways across a
    // tile edge come out for the game and for a settler, near a hut's door or past a wall.
    internal static class MapTileTest
    {
        /// <summary>
        /// Every GetPath and GetTile call uses this agent type, so all ways and tile ids come from
        /// the same grid.
        /// </summary>
        private const Pathfinding.AgentType Agent = Pathfinding.AgentType.Humanoid;
        /// <summary>
        /// Measure watches for this long, and ByWall gives its settler's walk this as its time
        /// limit.
        /// </summary>
        private const float Seconds = 40f;
        /// <summary>
        /// Half the side of the drawn ground map in metres: 14 gives a 29 by 29 grid, 841 points in
        /// all.
        /// </summary>
        private const int GroundHalf = 14;

        private static readonly float[] DoorTimes = { 4f, 18f, 26f, 27.5f };
        private static readonly Vector3 LongWaySpot = new Vector3(-2410.7f, 0f, -2423.3f);

        private const float RoomBehindSite = 2.3f;

        // The door whose state is written out while a settler walks past it; null otherwise.
        private static Door s_traceDoor;

        /// <summary>
        /// Settings that Ground hands by ref to CrossesEdge and GroundAt: the tile size, the centre
        /// drawn round, the walking map's query filter, and the x of the tile edge that soundings
        /// are measured from.
        /// </summary>
        private struct ground
        {
            public float size;
            public Vector3 centre;
            public NavMeshQueryFilter filter;
            public float edgeX;
        }

        /// <summary>
        /// One way from From to To, watched by Measure or walked by SettlerWalk, together with its
        /// running tallies.
        /// </summary>
        private sealed class Way
        {
            internal string Name;
            internal Vector3 From;
            internal Vector3 To;
            /// <summary>
            /// The length the way is judged against: the straight XZ distance, or 0 until Measure's
            /// first reached length when FromFirst is set.
            /// </summary>
            internal float Straight;
            /// <summary>
            /// Greatest reached length seen; ways that are not reached never raise it.
            /// </summary>
            internal float Longest;
            /// <summary>
            /// Total seconds spent long, closed each time the way turns short again and once more
            /// at the end of Measure.
            /// </summary>
            internal float LongFor;
            internal int LongTimes;
            internal bool Seen;
            /// <summary>
            /// When set, Straight is taken from the first reached length instead of the straight
            /// line, and that first way is logged in full.
            /// </summary>
            internal bool FromFirst;
            /// <summary>
            /// The last length checked, with -1 standing for no way, so a way is logged again when
            /// it moves by more than 1 m between two checks.
            /// </summary>
            internal float Last = -1f;
            /// <summary>
            /// Measure time at which the way last turned long, or -1 while it is not long.
            /// </summary>
            internal float LongSince = -1f;
        }

        /// <summary>
        /// Reflection handles into the game's Pathfinding singleton, all needed together; TheMap
        /// hands out none unless every one was found.
        /// </summary>
        private sealed class Map
        {
            internal Pathfinding Paths;
            /// <summary>
            /// The private tile table, keyed by Vector3Int tile id, which Force and Ground look
            /// tiles up in.
            /// </summary>
            internal IDictionary Tiles;
            internal System.Reflection.MethodInfo GetTile;
            /// <summary>
            /// Field that holds the tile being built at the moment; Measure and SettlerWalk count
            /// one build each time its value changes away from a non-null object.
            /// </summary>
            internal System.Reflection.FieldInfo BuildTile;
            internal float TileSize;
        }

        /// <summary>
        /// Returns null when the Pathfinding instance, the tile table, either member or a float
        /// tile size is missing, so every caller stops before measuring anything.
        /// </summary>
        private static Map TheMap()
        {
            Pathfinding paths = Pathfinding.instance;
            Map map = new Map
            {
                Paths = paths,
                Tiles = paths != null ? AccessTools.Field(typeof(Pathfinding), "m_tiles")?.GetValue(paths) as IDictionary : null,
                GetTile = AccessTools.Method(typeof(Pathfinding), "GetTile"),
                BuildTile = AccessTools.Field(typeof(Pathfinding), "m_buildTile"),
            };
            // Read as object, so a missing field or a tile size of another type leads to the null
            // return instead of a failed cast.
            object size = paths != null ? AccessTools.Field(typeof(Pathfinding), "m_tileSize")?.GetValue(paths) : null;
            if (map.Tiles == null || map.GetTile == null || map.BuildTile == null || !(size is float))
            {
                return null;
            }
            map.TileSize = (float)size;
            return map;
        }

        /// <summary>
        /// Asks the private GetTile for the tile holding a point; x and y of the id are the
        /// horizontal tile indices printed as "x,y", and z must match for TileAges to list a tile.
        /// </summary>
        private static Vector3Int TileAt(Map map, Vector3 at)
        {
            return (Vector3Int)map.GetTile.Invoke(map.Paths, new object[] { at, Agent });
        }

        /// <summary>
        /// Watches two 16 m ways across the edges of the player's tile for Seconds, forcing this
        /// tile to rebuild at 10 s and its west neighbour at 25 s, and logs the number of builds
        /// seen.
        /// </summary>
        public static IEnumerator Retile(Player player)
        {
            Log.Event("vc_maptest: starting");
            // God mode is switched on if it is off, and it stays on after the run.
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }
            Map map = TheMap();
            if (map == null)
            {
                Log.Event("vc_maptest: done — the game's walking map has changed its parts; nothing measured");
                yield break;
            }
            float size = map.TileSize;
            Vector3 at = player.transform.position;
            Vector3Int here = TileAt(map, at);
            Vector3Int west = new Vector3Int(here.x - 1, here.y, here.z);
            // Tile centres sit at index times size, with edges halfway between; for example, tile
            // 3,-2 with 64 m tiles has its middle at (192, 0, -128).
            Vector3 middle = new Vector3(here.x * size, 0f, here.y * size);
            // Each way runs from 8 m on one side of an edge to 8 m on the other, 3 m north of the
            // middle, so its Straight is 16 m.
            List<Way> ways = new List<Way>
            {
                MakeWay("across its west edge (its west neighbour joins it)", middle + new Vector3(-size / 2f - 8f, 0f, 3f), middle + new Vector3(-size / 2f + 8f, 0f, 3f)),
                MakeWay("across its east edge (it joins it itself)", middle + new Vector3(size / 2f - 8f, 0f, 3f), middle + new Vector3(size / 2f + 8f, 0f, 3f)),
            };
            Log.Event($"vc_maptest: the tile here {here.x},{here.y} (middle {middle.x:0}, {middle.z:0}, {size:0} m); ways "
                + string.Join("; ", ways.ConvertAll(w => $"{w.Name} from ({w.From.x:0.0}, {w.From.z:0.0}) to ({w.To.x:0.0}, {w.To.z:0.0}), {w.Straight:0.0} m straight")));
            // Force is tried again each frame until the tile is found in the table; once it
            // succeeds, the flag stops further forcing.
            bool forcedHere = false;
            bool forcedWest = false;
            int builds = 0;
            // The callback returns an empty note, so Measure counts builds without logging each
            // one; builds receives the final count only after Measure finishes.
            yield return Measure(map, ways, here, west, now =>
            {
                if (!forcedHere && now >= 10f)
                {
                    forcedHere = Force(map.Tiles, here, "here");
                }
                if (!forcedWest && now >= 25f)
                {
                    forcedWest = Force(map.Tiles, west, "west");
                }
                return "";
            }, n => builds = n);
            Log.Event($"vc_maptest: done — {builds} tiles built in {Seconds:0} s");
        }

        /// <summary>
        /// Founds a colony with its Town Hall 42 m behind the given site, puts up the hut at once
        /// to the asked level, parks every settler, shuts the door, and then logs the ways near the
        /// door, the ground map and two settler walks.
        /// </summary>
        public static IEnumerator ByHut(Player player, BuildingType type, int level, float x, float z, float yaw)
        {
            Log.Event($"vc_maptest: starting, a {type.Id} level {level} at ({x:0.0}, {z:0.0}) facing {yaw:0.0} degrees");
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }
            Map map = TheMap();
            if (map == null)
            {
                Log.Event("vc_maptest: done — the game's walking map has changed its parts; nothing measured");
                yield break;
            }
            // Turns yaw degrees about the vertical axis; yaw 90 gives forward (1, 0, 0), and the
            // hut and hall both face that way.
            Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Quaternion facing = Quaternion.LookRotation(forward);
            Vector3 hutAt = new Vector3(x, player.transform.position.y, z);
            hutAt.y = ZoneSystem.instance.GetGroundHeight(hutAt);
            // 15 m behind the hut; the hall stands a further 27 m back, and cleanup wipes colonies
            // within 60 m of this point.
            Vector3 origin = hutAt - forward * 15f;
            // Ids of the citizens already alive, so the cleanup at the end destroys only those
            // that appeared during the run.
            HashSet<string> before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
            // Fixes the time of day at 0.5 for the run; the finally block turns the override off
            // again.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            // The finally block runs on every exit, including each early yield break, but the
            // colony wipe and citizen removal after it run only when the try block reaches its
            // end.
            try
            {
                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin - forward * 27f, facing, player.GetPlayerID(), 0f, false, null);
                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float t = 0f;
                // Polls every half second, for up to 30 s, for the hall to become founded.
                while (townHall != null && !townHall.Founded && t < 30f)
                {
                    yield return new WaitForSeconds(0.5f);
                    t += 0.5f;
                }
                if (townHall == null || !townHall.Founded)
                {
                    Log.Event("vc_maptest: done — no Town Hall founded; nothing measured");
                    yield break;
                }
                DevHelpers.KeepNothing(hall);
                hall.SetLevel(5);
                ColonyBuilding hut = DevHelpers.Place(type.PrefabName, hutAt, facing, player.GetPlayerID(), 0f, false, null);
                hut?.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
                yield return BuildRun.AtOnceToLevel(hut, level);
                ConstructionModule site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
                // A null hut also ends the run here, because site is then null, so hut.Level is
                // never read on a null hut.
                if (site == null || !site.IsBuilt || hut.Level != level)
                {
                    Log.Event($"vc_maptest: done — the {type.Id} not put up at level {level} (level {(hut != null ? hut.Level : 0)}); nothing measured");
                    yield break;
                }
                // Earth painting is started only when it has not already happened; the loop below
                // then waits up to 10 s for the flag to show.
                if (!site.EarthPaintedForTest)
                {
                    site.PaintEarthNow();
                }
                t = 0f;
                while (!site.EarthPaintedForTest && t < 10f)
                {
                    yield return new WaitForSeconds(0.5f);
                    t += 0.5f;
                }
                Citizen walker = null;
                t = 0f;
                // Polls once a second for a colony settler with a body; t counts tries rather than
                // seconds, so the search gives up after 60 of them.
                while (walker == null && t < 60f)
                {
                    walker = Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == hall.ColonyId && c.Body != null);
                    if (walker == null)
                    {
                        yield return new WaitForSeconds(1f);
                    }
                    t++;
                }
                // Every settler of the colony, not only the walker, is moved 8 m behind the hall
                // and paused for 3600 s; they stay there until SettlerWalk releases one with
                // PauseForTest(0).
                foreach (Citizen settler in Citizen.All.Where(c => c != null && c.ColonyId == hall.ColonyId).ToList())
                {
                    CitizenAI settlerAi = settler.GetComponent<CitizenAI>();
                    if (settlerAi == null) continue;
                    settlerAi.PlaceForTest(hall.transform.position - forward * 8f);
                    settlerAi.PauseForTest(3600f);
                }
                Door door = DevHelpers.DoorOf(site);
                Footprint room = site.RoomFootprint;
                if (door == null || room == null || walker == null)
                {
                    Log.Event("vc_maptest: done — the " + type.Id + " has no door or walls, or no settler; nothing measured");
                    yield break;
                }
                // The door starts shut, and 12 s pass before the first way is asked for.
                if (DoorUser.IsOpen(door))
                {
                    DoorUser.CloseForTest(door);
                }
                yield return new WaitForSeconds(12f);
                // The door's outward direction runs flat from the middle of the slightly shrunk
                // room footprint to the door, so outside lies 1.5 m beyond the door on the ground.
                Vector3 walls = CoreVectors.U(room.Grow(-0.5f).Centre);
                Vector3 doorAt = door.transform.position;
                Vector3 outward = doorAt - walls;
                outward.y = 0f;
                outward = outward.normalized;
                Vector3 outside = doorAt + outward * 1.5f;
                outside.y = ZoneSystem.instance.GetGroundHeight(outside);
                float size = map.TileSize;
                // Edges lie at odd multiples of half a tile; with 64 m tiles and a door at x 100,
                // 100/64 - 0.5 = 1.0625 rounds to 1, so the nearest edge is at 1.5 * 64 = 96, 4 m
                // away.
                float edgeX = (Mathf.Round(doorAt.x / size - 0.5f) + 0.5f) * size;
                float edgeZ = (Mathf.Round(doorAt.z / size - 0.5f) + 0.5f) * size;
                Log.Event($"vc_maptest: the {type.Id} level {level}, its site at ({hutAt.x:0.0}, {hutAt.z:0.0}), its walls round ({walls.x:0.0}, {walls.z:0.0}), "
                    + $"its door at ({doorAt.x:0.0}, {doorAt.z:0.0}) facing ({outward.x:0.00}, {outward.z:0.00}), outside it ({outside.x:0.0}, {outside.z:0.0}); "
                    + "the door in the tile " + Tile(map, doorAt) + ", outside it " + Tile(map, outside) + "; the tile edges nearest the door "
                    + $"x {edgeX:0} ({Mathf.Abs(doorAt.x - edgeX):0.0} m), z {edgeZ:0} ({Mathf.Abs(doorAt.z - edgeZ):0.0} m)");
                // One buffer is reused for every GetPath in this method, and it is read only
                // straight after a call that reported a way.
                List<Vector3> path = new List<Vector3>();
                List<WalkTest.Walk> walks = WalkTest.WalksFor(hut, door, room, walker.Id);
                foreach (WalkTest.Walk walk in walks)
                {
                    Vector3 from = walk.Start;
                    from.y = ZoneSystem.instance.GetGroundHeight(from);
                    KeyValuePair<string, Vector3>[] goals =
                    {
                        new KeyValuePair<string, Vector3>("to its goal", walk.Goal),
                        new KeyValuePair<string, Vector3>("to its door's outside", outside),
                    };
                    // Each walk is asked twice: once to its own goal and once to the door's
                    // outside.
                    foreach (KeyValuePair<string, Vector3> goal in goals)
                    {
                        if (!map.Paths.GetPath(from, goal.Value, path, Agent, false, true, false) || path.Count == 0)
                        {
                            Log.Event("vc_maptest: the way " + walk.Name + ", " + goal.Key + ": none");
                            continue;
                        }
                        // The last corner shows how far short of its goal the game's way stops,
                        // and in which tile.
                        Vector3 end = path[path.Count - 1];
                        Log.Event($"vc_maptest: the way {walk.Name}, {goal.Key}: {Length(from, path):0.0} m, {Utils.DistanceXZ(from, goal.Value):0.0} straight, "
                            + $"ending {Utils.DistanceXZ(end, goal.Value):0.0} m short at ({end.x:0.0}, {end.z:0.0}) in the tile {Tile(map, end)} "
                            + "(its goal in " + Tile(map, goal.Value) + "); tiles " + Tiles(map, from, path) + "; by " + Corners(path));
                        Log.Event("vc_maptest: the way " + walk.Name + ", " + goal.Key + ", straightened: " + Straightened(map, from, path));
                        Log.Event("vc_maptest: the way " + walk.Name + ", " + goal.Key + ", in two legs: " + Legs(map, from, end, new List<Vector3>(path)));
                        Log.Event("vc_maptest: the way " + walk.Name + ", " + goal.Key + ", split at each tile crossing: " + Crossings(map, from, end, path));
                        // Waits one frame after each pair of goals to spread the asking over
                        // frames.
                        yield return null;
                    }
                }
                // When no walk is marked Out, FirstOrDefault gives a default Walk whose Name is
                // null, and the Name checks below treat that as no such walk.
                WalkTest.Walk outWalk = walks.FirstOrDefault(w => w.Out);
                if (outWalk.Name != null && map.Paths.GetPath(outside, outWalk.Goal, path, Agent, false, true, false) && path.Count > 0)
                {
                    Log.Event($"vc_maptest: the way from its door's outside to behind its back wall: {Length(outside, path):0.0} m, {Utils.DistanceXZ(outside, outWalk.Goal):0.0} straight, "
                        + "tiles " + Tiles(map, outside, path) + "; split at each tile crossing: " + Crossings(map, outside, path[path.Count - 1], path) + "; by " + Corners(path));
                }
                if (outWalk.Name != null)
                {
                    // Eight starts spaced 45 degrees apart on a 1 m circle round the outside; for
                    // example, i = 2 gives the point 1 m north of it.
                    for (int i = 0; i < 8; i++)
                    {
                        float angle = i * Mathf.PI / 4f;
                        Vector3 near = outside + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                        near.y = ZoneSystem.instance.GetGroundHeight(near);
                        if (!map.Paths.GetPath(near, outWalk.Goal, path, Agent, false, true, false) || path.Count == 0)
                        {
                            Log.Event($"vc_maptest: the way out from a metre round the door's outside, ({near.x:0.0}, {near.z:0.0}) in the tile {Tile(map, near)}: none");
                            continue;
                        }
                        Log.Event($"vc_maptest: the way out from a metre round the door's outside, ({near.x:0.0}, {near.z:0.0}) in the tile {Tile(map, near)}: "
                            + $"{Length(near, path):0.0} m, {Utils.DistanceXZ(near, outWalk.Goal):0.0} straight, tiles {Tiles(map, near, path)}; "
                            + "split at each tile crossing: " + Crossings(map, near, path[path.Count - 1], path) + "; by " + Corners(path));
                    }
                }
                // Draws the ground round the outside, with the outside as goal. The x edge is
                // passed only when the door is no farther from it than from the z edge; otherwise
                // NaN lets Ground use its own tile's west edge.
                yield return Ground(map, outside, outside, doorAt, Mathf.Abs(doorAt.x - edgeX) <= Mathf.Abs(doorAt.z - edgeZ) ? edgeX : float.NaN);
                // Only a walk with exactly this name is walked; its shortest way is judged through
                // the door's outside.
                WalkTest.Walk back = walks.FirstOrDefault(w => w.Name == "in to its chest from the back");
                if (back.Name != null)
                {
                    yield return SettlerWalk(map, hall, MakeWay(back.Name, back.Start, back.Goal, true), outside);
                }
                // The door is shut again and checked every quarter second for up to 5 s; then 8 s
                // pass before the traced walk starts, and s_traceDoor is set only for that walk.
                if (outWalk.Name != null)
                {
                    if (DoorUser.IsOpen(door))
                    {
                        DoorUser.CloseForTest(door);
                    }
                    t = 0f;
                    while (DoorUser.IsOpen(door) && t < 5f)
                    {
                        yield return new WaitForSeconds(0.25f);
                        t += 0.25f;
                    }
                    yield return new WaitForSeconds(8f);
                    s_traceDoor = door;
                    yield return SettlerWalk(map, hall, MakeWay(outWalk.Name, outWalk.Start, outWalk.Goal, true), outside);
                    s_traceDoor = null;
                }
                Log.Event("vc_maptest: done — the hut where it was told");
            }
            finally
            {
                EnvMan.instance.m_debugTimeOfDay = false;
            }
            // Colonies within 60 m of origin are wiped first; any citizen not in the earlier set
            // is then destroyed.
            Log.Event("vc_maptest: cleaned up (" + DevHelpers.WipeColonies(origin, 60f) + ")");
            foreach (Citizen added in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
            {
                ZNetScene.instance.Destroy(added.gameObject);
            }
        }

        /// <summary>
        /// Founds a colony behind a level-5 Forager's Hut put up 15 m ahead (with 'mid', in the
        /// middle of the walking map's tile there), then watches the ways by it for Seconds while
        /// its door is used at each of DoorTimes: from inside out to behind its back wall, from
        /// before its door and from just outside it round to behind it, and from its side in.
        /// </summary>
        public static IEnumerator ByDoor(Player player, bool mid)
        {
            Log.Event("vc_maptest: starting, a Forager's Hut's door" + (mid ? " in the middle of its tile" : ""));
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }
            Map map = TheMap();
            if (map == null)
            {
                Log.Event("vc_maptest: done — the game's walking map has changed its parts; nothing measured");
                yield break;
            }
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            Quaternion facing = Quaternion.LookRotation(forward);
            Vector3 hutAt = player.transform.position + forward * 15f;
            if (mid)
            {
                // Tile centres sit at index times size, as in Retile.
                Vector3Int tile = TileAt(map, hutAt);
                hutAt = new Vector3(tile.x * map.TileSize, 0f, tile.y * map.TileSize);
            }
            hutAt.y = ZoneSystem.instance.GetGroundHeight(hutAt);
            Vector3 origin = hutAt - forward * 15f;
            HashSet<string> before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            try
            {
                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin - forward * 27f, facing, player.GetPlayerID(), 0f, false, null);
                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float t = 0f;
                while (townHall != null && !townHall.Founded && t < 30f)
                {
                    yield return new WaitForSeconds(0.5f);
                    t += 0.5f;
                }
                if (townHall == null || !townHall.Founded)
                {
                    Log.Event("vc_maptest: done — no Town Hall founded; nothing measured");
                    yield break;
                }
                DevHelpers.KeepNothing(hall);
                hall.SetLevel(5);
                ColonyBuilding hut = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, hutAt, facing, player.GetPlayerID(), 0f, false, null);
                hut?.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
                yield return BuildRun.AtOnceToLevel(hut, 5);
                ConstructionModule site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
                Door door = site != null && site.IsBuilt ? DevHelpers.DoorOf(site) : null;
                Footprint room = site != null ? site.RoomFootprint : null;
                if (door == null || room == null)
                {
                    Log.Event("vc_maptest: done — the Forager's Hut not put up at level 5 with a door and walls; nothing measured");
                    yield break;
                }
                if (DoorUser.IsOpen(door))
                {
                    DoorUser.CloseForTest(door);
                }
                yield return new WaitForSeconds(12f);
                // Outward and across are flat unit directions from the middle of the walls, as in
                // ByHut; the back wall stands RoomBehindSite behind the site.
                Vector3 walls = CoreVectors.U(room.Grow(-0.5f).Centre);
                Vector3 doorAt = door.transform.position;
                Vector3 outward = doorAt - walls;
                outward.y = 0f;
                outward = outward.normalized;
                Vector3 across = Vector3.Cross(Vector3.up, outward);
                Vector3 behind = hutAt - outward * (RoomBehindSite + 4f);
                List<Way> ways = new List<Way>
                {
                    MakeWay("inside out to behind its back wall", walls, behind, true),
                    MakeWay("from before its door round to behind it", doorAt + outward * 5f, behind, true),
                    MakeWay("from just outside it round to behind it", doorAt + outward * 1.5f, behind, true),
                    MakeWay("from its side in", walls + across * 8f, walls, true),
                };
                Vector3Int here = TileAt(map, doorAt);
                Vector3Int west = new Vector3Int(here.x - 1, here.y, here.z);
                Log.Event($"vc_maptest: its door at ({doorAt.x:0.0}, {doorAt.z:0.0}) facing ({outward.x:0.00}, {outward.z:0.00}) in the tile {Tile(map, doorAt)}");
                int used = 0;
                int builds = 0;
                // The door is used once at each of DoorTimes, and every note says whether it
                // stands open.
                yield return Measure(map, ways, here, west, now =>
                {
                    if (used < DoorTimes.Length && now >= DoorTimes[used])
                    {
                        used++;
                        Use(door);
                    }
                    return DoorUser.IsOpen(door) ? "the door open" : "the door shut";
                }, n => builds = n);
                Log.Event($"vc_maptest: done — {builds} tiles built in {Seconds:0} s, the door used {used} times");
            }
            finally
            {
                EnvMan.instance.m_debugTimeOfDay = false;
            }
            Log.Event("vc_maptest: cleaned up (" + DevHelpers.WipeColonies(origin, 60f) + ")");
            foreach (Citizen added in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
            {
                ZNetScene.instance.Destroy(added.gameObject);
            }
        }

        public static IEnumerator ByWall(Player player)
        {
            Log.Event("vc_maptest: starting, a wall past a tile edge");
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }
            Map map = TheMap();
            GameObject source = ZNetScene.instance.GetPrefab("woodwall");
            if (map == null || source == null)
            {
                Log.Event("vc_maptest: done — the game's walking map or its woodwall has changed; nothing measured");
                yield break;
            }
            float size = map.TileSize;
            Vector3 at = player.transform.position;
            // The nearest x tile edge, worked out the same way as in ByHut.
            float edgeX = (Mathf.Round(at.x / size - 0.5f) + 0.5f) * size;
            float z0 = at.z;
            HashSet<string> before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
            List<GameObject> pieces = new List<GameObject>();
            // The hall stands 20 m west of the edge and 20 m north of the player, facing +x.
            Vector3 hallAt = new Vector3(edgeX - 20f, at.y, z0 + 20f);
            hallAt.y = ZoneSystem.instance.GetGroundHeight(hallAt);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            try
            {
                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, hallAt, Quaternion.LookRotation(Vector3.right), player.GetPlayerID(), 0f, false, null);
                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float t = 0f;
                while (townHall != null && !townHall.Founded && t < 30f)
                {
                    yield return new WaitForSeconds(0.5f);
                    t += 0.5f;
                }
                if (townHall == null || !townHall.Founded)
                {
                    Log.Event("vc_maptest: done — no Town Hall founded; nothing measured");
                    yield break;
                }
                DevHelpers.KeepNothing(hall);
                Citizen who = null;
                t = 0f;
                while (who == null && t < 60f)
                {
                    who = Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == hall.ColonyId && c.Body != null);
                    if (who == null)
                    {
                        yield return new WaitForSeconds(1f);
                    }
                    t++;
                }
                foreach (Citizen settler in Citizen.All.Where(c => c != null && c.ColonyId == hall.ColonyId).ToList())
                {
                    CitizenAI settlerAi = settler.GetComponent<CitizenAI>();
                    if (settlerAi == null) continue;
                    // Settlers are parked 8 m north of the hall and held there for 3600 s.
                    settlerAi.PlaceForTest(hall.transform.position + Vector3.forward * 8f);
                    settlerAi.PauseForTest(3600f);
                }
                CitizenAI ai = who != null ? who.GetComponent<CitizenAI>() : null;
                if (ai == null)
                {
                    Log.Event("vc_maptest: done — no settler to walk; nothing measured");
                    yield break;
                }
                Quaternion across = Quaternion.Euler(0f, 90f, 0f);
                // dz runs -8, -6, …, 8, which gives nine pieces, each turned 90 degrees about the
                // vertical axis and raised 1 m above the ground.
                for (float dz = -8f; dz <= 8f; dz += 2f)
                {
                    Vector3 spot = new Vector3(edgeX + 2.5f, 0f, z0 + dz);
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 1f;
                    GameObject piece = Object.Instantiate(source, spot, across);
                    if (piece == null) continue;
                    // Only pieces that were actually created are listed, and the finally block
                    // destroys exactly those.
                    pieces.Add(piece);
                    WearNTear wear = piece.GetComponent<WearNTear>();
                    if (wear != null)
                    {
                        wear.m_noSupportWear = false;
                    }
                }
                // 12 s pass between placing the wall and the first ask.
                yield return new WaitForSeconds(12f);
                Vector3 from = new Vector3(edgeX - 1.5f, 0f, z0);
                Vector3 to = new Vector3(edgeX + 5f, 0f, z0);
                from.y = ZoneSystem.instance.GetGroundHeight(from);
                to.y = ZoneSystem.instance.GetGroundHeight(to);
                List<Vector3> path = new List<Vector3>();
                // The straight line from from to to is 6.5 m and passes through the wall's line.
                bool found = map.Paths.GetPath(from, to, path, Agent, false, true, false) && path.Count > 0;
                float gameWay = found ? Length(from, path) : -1f;
                Log.Event($"vc_maptest: the wall: {pieces.Count} pieces along x {edgeX + 2.5f:0.0}, z {z0 - 9f:0} to {z0 + 9f:0}; the game's way from ({from.x:0.0}, {from.z:0.0}) "
                    + $"to ({to.x:0.0}, {to.z:0.0}) {(found ? $"{gameWay:0.0} m, tiles {Tiles(map, from, path)}, by {Corners(path)}" : "none")}; "
                    + "in two legs: " + (found ? Legs(map, from, path[path.Count - 1], new List<Vector3>(path)) : "-"));
                ai.PlaceForTest(from);
                ai.ForgetDoorsForTest();
                yield return new WaitForSeconds(1f);
                // Counter values before the walk; subtracting them afterwards gives the counts for
                // this walk alone, and a missing counter reads as -1.
                int mended = TileLoopsCount("TileLoopsMendedForTest");
                int tried = TileLoopsCount("TileLoopsTriedForTest");
                // The baseline for the walk: the game's way, or the shorter split at its goal
                // tile's edge, from ShortWay.
                float shortest = ShortWay(map, from, to);
                // A fresh list is started, and Trace later logs whatever it holds and clears it.
                CitizenAI.TileLoopsForTest = new List<string>();
                ai.PauseForTest(0f);
                ai.TestWalk(to, Seconds, false);
                float started = Time.time;
                float walked = 0f;
                Vector3 lastAt = ai.transform.position;
                // walked sums the flat moves between quarter-second samples; the loop stops when
                // the walk reports done, after 35 s, or if the settler is gone.
                while (ai != null && !ai.TestWalkDone && Time.time - started < 35f)
                {
                    yield return new WaitForSeconds(0.25f);
                    if (ai == null)
                    {
                        yield break;
                    }
                    walked += Utils.DistanceXZ(lastAt, ai.transform.position);
                    lastAt = ai.transform.position;
                }
                float took = Time.time - started;
                bool there = ai.TestWalkDone;
                int taken = TileLoopsCount("TileLoopsMendedForTest") - mended;
                int asked = TileLoopsCount("TileLoopsTriedForTest") - tried;
                // Judged left alone only when the settler arrived, the game had a way, walked is
                // at least 13 m and at most 1.25 times the short way plus 2 m, and there were no
                // more asks than one plus one per full 10 s. For example, a 10 m short way allows
                // 14.5 m, and 23 s allows 3 asks.
                bool leftAlone = there && found && shortest > 0f && walked <= shortest * 1.25f + 2f && walked >= 13f && asked <= 1 + Mathf.FloorToInt(took / 10f);
                Log.Event($"vc_maptest: the wall: {who.CitizenName} walked {walked:0.0} m in {took:0.0} s, there {there}; the game's way {gameWay:0.0} m, the short way {shortest:0.0}; "
                    + $"the legs asked {asked} times, taken {taken}: {(leftAlone ? "left alone" : "not left alone")}");
                Trace();
                // Gives the settler a walk to where it stands with no time, then pauses it again
                // for 3600 s.
                ai.TestWalk(ai.transform.position, 0f, false);
                ai.PauseForTest(3600f);
                Log.Event("vc_maptest: done — the wall");
            }
            finally
            {
                EnvMan.instance.m_debugTimeOfDay = false;
                // Wall pieces are destroyed on every exit, even when the run ends early.
                foreach (GameObject piece in pieces.Where(p => p != null))
                {
                    ZNetScene.instance.Destroy(piece);
                }
            }
            Log.Event("vc_maptest: cleaned up (" + DevHelpers.WipeColonies(hallAt, 60f) + ")");
            foreach (Citizen added in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
            {
                ZNetScene.instance.Destroy(added.gameObject);
            }
        }

        /// <summary>
        /// Takes the collected lines and clears the static list before logging; the count includes
        /// repeats, but each distinct line is printed only once.
        /// </summary>
        private static void Trace()
        {
            List<string> lines = CitizenAI.TileLoopsForTest;
            CitizenAI.TileLoopsForTest = null;
            if (lines == null) return;
            Log.Event($"vc_maptest: the mend's answers, {lines.Count}: {string.Join("; ", lines.Distinct())}");
        }

        /// <summary>
        /// Reads a static int counter on CitizenAI by name, giving -1 when the field is missing or
        /// is not an int.
        /// </summary>
        private static int TileLoopsCount(string field) => AccessTools.Field(typeof(CitizenAI), field)?.GetValue(null) is int v ? v : -1;

        /// <summary>
        /// The same reading as TileLoopsCount for the mended counter.
        /// </summary>
        private static int Mended() => AccessTools.Field(typeof(CitizenAI), "TileLoopsMendedForTest")?.GetValue(null) is int v ? v : -1;

        // Where a way changes tile (at most six times): the game's ways from its start to just
        // past the crossing and from there to its end.
        private static string Crossings(Map map, Vector3 from, Vector3 to, List<Vector3> path)
        {
            List<Vector3> points = new List<Vector3> { from };
            points.AddRange(path);
            List<string> crossings = new List<string>();
            List<Vector3> before = new List<Vector3>();
            List<Vector3> after = new List<Vector3>();
            // The loop runs to the last point, whose next point is taken as itself, and it lists
            // at most six crossings.
            for (int i = 1; i < points.Count && crossings.Count < 6; i++)
            {
                if (TileAt(map, points[i]) == TileAt(map, points[i - 1])) continue;
                // A point 0.5 m past the crossing along the next segment, or at the next point if
                // that segment is shorter; for a crossing at (96, 10) heading to (100, 10), this
                // gives (96.5, 10).
                Vector3 past = points[i] + (points[Mathf.Min(i + 1, points.Count - 1)] - points[i]).normalized * Mathf.Min(0.5f, Utils.DistanceXZ(points[i], points[Mathf.Min(i + 1, points.Count - 1)]));
                past.y = ZoneSystem.instance.GetGroundHeight(past);
                // A leg counts only when the game's way ends within 0.5 m of the point it was
                // asked for; otherwise it is printed as none.
                bool firstLeg = map.Paths.GetPath(from, past, before, Agent, false, true, false) && before.Count > 0 && Utils.DistanceXZ(before[before.Count - 1], past) < 0.5f;
                bool secondLeg = map.Paths.GetPath(past, to, after, Agent, false, true, false) && after.Count > 0 && Utils.DistanceXZ(after[after.Count - 1], to) < 0.5f;
                crossings.Add($"into {Tile(map, points[i])} at ({points[i].x:0.0}, {points[i].z:0.0}): "
                    + (firstLeg ? $"{Length(from, before):0.0}" : "none") + " + " + (secondLeg ? $"{Length(past, after):0.0}" : "none") + " m");
            }
            return crossings.Count > 0 ? string.Join("; ", crossings) : "never changes tile";
        }

        private static string Tile(Map map, Vector3 at)
        {
            Vector3Int id = TileAt(map, at);
            return $"{id.x},{id.y}";
        }

        /// <summary>
        /// Lists the tiles a way passes through, collapsing only repeats that follow each other, so
        /// points in tiles A, A, B, A print as "A &gt; B &gt; A".
        /// </summary>
        private static string Tiles(Map map, Vector3 from, List<Vector3> path)
        {
            List<string> tiles = new List<string> { Tile(map, from) };
            foreach (Vector3 point in path)
            {
                string tile = Tile(map, point);
                if (tiles[tiles.Count - 1] != tile)
                {
                    tiles.Add(tile);
                }
            }
            return string.Join(" > ", tiles);
        }

        /// <summary>
        /// Builds a NavMesh query filter from the private per-agent settings, using the agent type
        /// id from m_build and the area mask from m_areaMask, and reports false when the settings
        /// cannot be got.
        /// </summary>
        private static bool Filter(Map map, out NavMeshQueryFilter filter)
        {
            filter = default(NavMeshQueryFilter);
            object settings = AccessTools.Method(typeof(Pathfinding), "GetSettings")?.Invoke(map.Paths, new object[] { Agent });
            if (settings == null)
            {
                return false;
            }
            Traverse read = Traverse.Create(settings);
            filter = new NavMeshQueryFilter
            {
                agentTypeID = read.Field("m_build").GetValue<NavMeshBuildSettings>().agentTypeID,
                areaMask = read.Field("m_areaMask").GetValue<int>(),
            };
            return true;
        }

        // Asks the game for each way every frame for Seconds, noting each tile built and each time
        // a way turns long or comes back.
        private static IEnumerator Measure(Map map, List<Way> ways, Vector3Int here, Vector3Int west, System.Func<float, string> each, System.Action<int> built)
        {
            // Holds the build-tile object seen on the previous frame; a build is counted only when
            // a non-null object gives way to another value, so the run must start as null or on a
            // tile under construction.
            object building = null;
            string lastBuilt = "none yet";
            float lastBuiltAt = -1f;
            float start = Time.time;
            int builds = 0;
            List<Vector3> path = new List<Vector3>();
            while (Time.time - start < Seconds)
            {
                float now = Time.time - start;
                // The callback runs first each frame, so any forcing it does comes before this
                // frame's reads.
                string note = each(now);
                object current = map.BuildTile.GetValue(map.Paths);
                if (building != null && current != building)
                {
                    // The finished tile's id is read from the previous object, and it is marked
                    // when it is this tile or the west one.
                    lastBuilt = AccessTools.Field(building.GetType(), "m_tile")?.GetValue(building) is Vector3Int id
                        ? $"{id.x},{id.y}" + (id == here ? " (here)" : id == west ? " (west)" : "")
                        : "?";
                    lastBuiltAt = now;
                    builds++;
                    if (note.Length > 0)
                    {
                        Log.Event($"vc_maptest: {now:0.00} s, the tile {lastBuilt} built, {note}");
                    }
                }
                building = current;
                foreach (Way way in ways)
                {
                    // Reached only when the way ends within 0.5 m of its goal; in every other case
                    // the length is taken as -1.
                    bool reached = map.Paths.GetPath(way.From, way.To, path, Agent, false, true, false) && path.Count > 0 && Utils.DistanceXZ(path[path.Count - 1], way.To) < 0.5f;
                    float length = reached ? Length(way.From, path) : -1f;
                    // A short-stopping way is reported only on its first check, when Seen is still
                    // false.
                    if (!reached && !way.Seen && path.Count > 0)
                    {
                        Log.Event($"vc_maptest: the way {way.Name} stops short, {Utils.DistanceXZ(path[path.Count - 1], way.To):0.0} m from its goal");
                    }
                    // For a FromFirst way, the first reached length becomes its Straight; its
                    // corners, straightened form and two legs are then logged once.
                    if (way.FromFirst && way.Straight <= 0f && reached)
                    {
                        way.Straight = length;
                        Log.Event($"vc_maptest: the way {way.Name} first {length:0.0} m, by {Corners(path)}");
                        Log.Event("vc_maptest: the way " + way.Name + " straightened: " + Straightened(map, way.From, path));
                        Log.Event("vc_maptest: the way " + way.Name + " in two legs: " + Legs(map, way.From, way.To, path));
                    }
                    // Long means no way at all, or a length over 1.3 times Straight plus 1 m; with
                    // Straight 16, anything over 21.8 m counts. Before a FromFirst way first
                    // reaches its goal, any reached length over 1 m counts as long.
                    bool isLong = !reached || length > way.Straight * 1.3f + 1f;
                    // Logs on the first check and whenever the length moves by more than 1 m,
                    // including a change between none (-1) and a real length.
                    if (!way.Seen || Mathf.Abs(length - way.Last) > 1f)
                    {
                        Log.Event($"vc_maptest: {now:0.00} s, the way {way.Name}: {(reached ? $"{length:0.0} m" : "none")}"
                            + (isLong ? " (long)" : "") + "; the tile built last " + lastBuilt + ", "
                            + (lastBuiltAt < 0f ? "-" : $"{now - lastBuiltAt:0.00} s ago")
                            + (current != null ? ", one building now" : "")
                            + (note.Length > 0 ? ", " + note : "")
                            + (isLong && reached ? "; by " + Corners(path) : ""));
                    }
                    // Turning long starts a spell and counts it once; turning short adds the
                    // spell's seconds to LongFor.
                    if (isLong && way.LongSince < 0f)
                    {
                        way.LongSince = now;
                        way.LongTimes++;
                    }
                    else if (!isLong && way.LongSince >= 0f)
                    {
                        way.LongFor += now - way.LongSince;
                        way.LongSince = -1f;
                    }
                    if (reached && length > way.Longest)
                    {
                        way.Longest = length;
                    }
                    way.Last = length;
                    way.Seen = true;
                }
                yield return null;
            }
            // A spell still open when the watch ends is closed at the current time, so LongFor
            // covers it.
            foreach (Way way in ways)
            {
                if (way.LongSince >= 0f)
                {
                    way.LongFor += Time.time - start - way.LongSince;
                }
                Log.Event($"vc_maptest: the way {way.Name}: long {way.LongTimes} times, {way.LongFor:0.0} s in all; longest {way.Longest:0.0} m "
                    + $"for {way.Straight:0.0} {(way.FromFirst ? "first" : "straight")}");
            }
            built(builds);
        }

        /// <summary>
        /// Both ends are dropped to the ground height; a FromFirst way leaves Straight at 0 for
        /// Measure to fill in later.
        /// </summary>
        private static Way MakeWay(string name, Vector3 from, Vector3 to, bool fromFirst = false)
        {
            from.y = ZoneSystem.instance.GetGroundHeight(from);
            to.y = ZoneSystem.instance.GetGroundHeight(to);
            return new Way
            {
                Name = name,
                From = from,
                To = to,
                Straight = fromFirst ? 0f : Utils.DistanceXZ(from, to),
                FromFirst = fromFirst,
            };
        }

        /// <summary>
        /// Sends a "UseDoor" call with true through the door's network view, and does nothing when
        /// the door has no valid view.
        /// </summary>
        private static void Use(Door door)
        {
            ZNetView view = door != null ? door.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return;
            }
            view.InvokeRPC("UseDoor", true);
        }

        // The way with every corner left out that the walking map can see past in a straight line.
        private static string Straightened(Map map, Vector3 from, List<Vector3> path)
        {
            if (!Filter(map, out NavMeshQueryFilter filter))
            {
                return "no filter";
            }
            List<Vector3> points = new List<Vector3> { from };
            points.AddRange(path);
            // Greedy pass: from each kept point, the farthest later point that is visible is taken
            // first, and the search moves down to two steps ahead; the very next point is kept
            // when none is visible.
            List<Vector3> kept = new List<Vector3> { points[0] };
            List<string> cuts = new List<string>();
            int i = 0;
            while (i < points.Count - 1)
            {
                int next = i + 1;
                for (int j = points.Count - 1; j > i + 1; j--)
                {
                    // A point is visible when both ends snap to the walking map within 0.5 m and
                    // NavMesh.Raycast finds nothing between the snapped points. For example, if
                    // from point 0 the first visible point is 3, the cut reads "past 2" and the
                    // search goes on from 3.
                    if (NavMesh.SamplePosition(points[i], out NavMeshHit fromHit, 0.5f, filter)
                        && NavMesh.SamplePosition(points[j], out NavMeshHit toHit, 0.5f, filter)
                        && !NavMesh.Raycast(fromHit.position, toHit.position, out _, filter))
                    {
                        next = j;
                        break;
                    }
                }
                if (next > i + 1)
                {
                    cuts.Add($"({points[i].x:0.0}, {points[i].z:0.0}) to ({points[next].x:0.0}, {points[next].z:0.0}) past {next - i - 1}");
                }
                kept.Add(points[next]);
                i = next;
            }
            float length = 0f;
            for (int k = 1; k < kept.Count; k++)
            {
                length += Utils.DistanceXZ(kept[k - 1], kept[k]);
            }
            return $"{length:0.0} m, {kept.Count} points; cuts: {(cuts.Count > 0 ? string.Join("; ", cuts) : "none")}";
        }

        // The way split where it first comes into its goal's tile: the game's way to just inside
        // it and from there on.
        private static string Legs(Map map, Vector3 from, Vector3 to, List<Vector3> path)
        {
            Vector3Int goalTile = TileAt(map, to);
            List<Vector3> points = new List<Vector3> { from };
            points.AddRange(path);
            // first is the index of the first step that enters the goal's tile from another tile;
            // entries counts every such step, so a way that leaves and comes back counts 2.
            int first = -1;
            for (int i = 1; i < points.Count; i++)
            {
                if (TileAt(map, points[i]) == goalTile && TileAt(map, points[i - 1]) != goalTile)
                {
                    first = i;
                    break;
                }
            }
            int entries = 0;
            for (int i = 1; i < points.Count; i++)
            {
                if (TileAt(map, points[i]) == goalTile && TileAt(map, points[i - 1]) != goalTile)
                {
                    entries++;
                }
            }
            // This also covers a way that never reaches its goal's tile.
            if (first < 0)
            {
                return $"never comes into its goal's tile from another (it starts there); tiles entered {entries}";
            }
            // Half a metre past the entry toward the next point; when the entry is the last point,
            // the direction is zero and inside is the entry itself.
            Vector3 inside = points[first] + (points[Mathf.Min(first + 1, points.Count - 1)] - points[first]).normalized * 0.5f;
            inside.y = ZoneSystem.instance.GetGroundHeight(inside);
            List<Vector3> before = new List<Vector3>();
            List<Vector3> after = new List<Vector3>();
            bool firstLeg = map.Paths.GetPath(from, inside, before, Agent, false, true, false) && before.Count > 0;
            // Only the second leg must end within 0.5 m of the goal; the first counts as soon as
            // the game gives any way.
            bool secondLeg = map.Paths.GetPath(inside, to, after, Agent, false, true, false) && after.Count > 0 && Utils.DistanceXZ(after[after.Count - 1], to) < 0.5f;
            return $"comes into its goal's tile {entries} times, first at ({points[first].x:0.0}, {points[first].z:0.0}); "
                + "legs " + (firstLeg ? $"{Length(from, before):0.0}" : "none") + " + " + (secondLeg ? $"{Length(inside, after):0.0}" : "none") + " m"
                + (secondLeg ? ", the second by " + Corners(after) : "");
        }

        /// <summary>
        /// The game's way length, or the sum of two legs split 0.5 m inside the first entry into
        /// its end tile when that sum is shorter; returns -1 when the game has no way.
        /// </summary>
        private static float ShortWay(Map map, Vector3 from, Vector3 to)
        {
            List<Vector3> path = new List<Vector3>();
            if (!map.Paths.GetPath(from, to, path, Agent, false, true, false) || path.Count == 0)
            {
                return -1f;
            }
            float shortest = Length(from, path);
            Vector3Int endTile = TileAt(map, path[path.Count - 1]);
            Vector3 previous = from;
            for (int i = 0; i < path.Count; i++)
            {
                if (TileAt(map, path[i]) == endTile && TileAt(map, previous) != endTile)
                {
                    Vector3 inside = path[i] + (path[Mathf.Min(i + 1, path.Count - 1)] - path[i]).normalized * 0.5f;
                    inside.y = ZoneSystem.instance.GetGroundHeight(inside);
                    List<Vector3> before = new List<Vector3>();
                    List<Vector3> after = new List<Vector3>();
                    if (map.Paths.GetPath(from, inside, before, Agent, false, true, false) && before.Count > 0
                        && map.Paths.GetPath(inside, to, after, Agent, false, true, false) && after.Count > 0)
                    {
                        shortest = Mathf.Min(shortest, Length(from, before) + Length(inside, after));
                    }
                    // Only the first entry into the end tile is tried; a failed split keeps the
                    // whole way's length.
                    break;
                }
                previous = path[i];
            }
            return shortest;
        }

        /// <summary>
        /// Lists the tile holding a point and its eight neighbours on the same z layer, with the
        /// seconds since each one's recorded build time, or "?" when that is not a float.
        /// </summary>
        private static string TileAges(Map map, Vector3 at)
        {
            Vector3Int here = TileAt(map, at);
            List<string> ages = new List<string>();
            foreach (object tile in map.Tiles.Values)
            {
                if (tile == null) continue;
                if (!(AccessTools.Field(tile.GetType(), "m_tile")?.GetValue(tile) is Vector3Int id)) continue;
                if (Mathf.Abs(id.x - here.x) > 1 || Mathf.Abs(id.y - here.y) > 1 || id.z != here.z) continue;
                object builtAt = AccessTools.Field(tile.GetType(), "m_buildTime")?.GetValue(tile);
                ages.Add($"{id.x},{id.y} {(builtAt is float time ? $"{Time.time - time:0.0} s ago" : "?")}");
            }
            return ages.Count > 0 ? string.Join(", ", ages) : "none known";
        }

        // A settler of the hall's colony walks the way; what he plans and what the game's map
        // does meanwhile is written out as it changes.
        private static IEnumerator SettlerWalk(Map map, ColonyBuilding hall, Way way, Vector3? door = null)
        {
            // The first colony settler with a body walks; the same choice as in ByHut gives the
            // same settler there.
            Citizen who = Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == hall.ColonyId && c.Body != null);
            CitizenAI ai = who != null ? who.GetComponent<CitizenAI>() : null;
            if (ai == null)
            {
                Log.Event("vc_maptest: a settler's walk: no settler to walk");
                yield break;
            }
            ai.PlaceForTest(way.From);
            ai.ForgetDoorsForTest();
            yield return new WaitForSeconds(1f);
            List<Vector3> path = new List<Vector3>();
            bool found = map.Paths.GetPath(way.From, way.To, path, Agent, false, true, false) && path.Count > 0;
            float mapLength = found ? Length(way.From, path) : -1f;
            // With a door given, the short way runs to the door, and the straight distance on to
            // the goal is added; for example, 12 m to the outside plus 4 m straight gives 16 m.
            float shortest = ShortWay(map, way.From, door ?? way.To);
            if (door.HasValue && shortest >= 0f)
            {
                shortest += Utils.DistanceXZ(door.Value, way.To);
            }
            int mendedBefore = Mended();
            // Counters that cannot be read give -1, and the summary then prints "-" for them.
            int asksBefore = TileLoopsCount("TileLoopsLegAsksForTest");
            CitizenAI.TileLoopsForTest = new List<string>();
            ai.PauseForTest(0f);
            // The walk is allowed 65 s, while the loop below stops watching after 60 s.
            ai.TestWalk(way.To, 65f, false);
            float started = Time.time;
            float walked = 0f;
            Vector3 lastAt = ai.transform.position;
            object building = map.BuildTile.GetValue(map.Paths);
            float wayLength = -1f;
            bool leftHut = false;
            // For the traced door, its open state, the ages of the tiles round it and each
            // NavMeshObstacle under it are logged before the walk starts.
            if (s_traceDoor != null)
            {
                Log.Event("vc_maptest: the walk at 0.00 s: the door " + (DoorUser.IsOpen(s_traceDoor) ? "open" : "shut") + "; the tiles round it built " + TileAges(map, s_traceDoor.transform.position));
                NavMeshObstacle[] obstacles = s_traceDoor.GetComponentsInChildren<NavMeshObstacle>(true);
                Log.Event("vc_maptest: the door's NavMeshObstacles: " + (obstacles.Length == 0 ? "none" : string.Join("; ", obstacles.Select(o =>
                    $"{o.name} carve {o.carving} enabled {o.enabled} active {o.gameObject.activeInHierarchy} size {o.size}"))));
            }
            while (ai != null && !ai.TestWalkDone && Time.time - started < 60f)
            {
                yield return null;
                if (ai == null)
                {
                    yield break;
                }
                walked += Utils.DistanceXZ(lastAt, ai.transform.position);
                lastAt = ai.transform.position;
                float now = Time.time - started;
                object current = map.BuildTile.GetValue(map.Paths);
                // The same build detection as in Measure, reported with where the settler stands.
                if (building != null && current != building)
                {
                    string builtTile = AccessTools.Field(building.GetType(), "m_tile")?.GetValue(building) is Vector3Int id ? $"{id.x},{id.y}" : "?";
                    Log.Event($"vc_maptest: the walk at {now:0.00} s: the tile {builtTile} built, {who.CitizenName} at "
                        + $"({lastAt.x:0.0}, {lastAt.z:0.0}) in the tile {Tile(map, lastAt)}"
                        + (s_traceDoor != null ? ", the door " + (DoorUser.IsOpen(s_traceDoor) ? "open" : "shut") : ""));
                }
                building = current;
                if (ai.LeftHutForTest != leftHut)
                {
                    leftHut = ai.LeftHutForTest;
                    Log.Event($"vc_maptest: the walk at {now:0.00} s: {who.CitizenName} {(leftHut ? "walks round the hut just left (LeftHut)" : "no longer walks round the hut")}, at ({lastAt.x:0.0}, {lastAt.z:0.0})");
                }
                // Logs the settler's planned way whenever its length changes by more than 3 m.
                // Because wayLength starts at -1, an empty plan (length 0) is not logged, but a 5
                // m one is.
                List<Vector3> planned = ai.WayForTest();
                float length = planned.Count > 0 ? Length(lastAt, planned) : 0f;
                if (Mathf.Abs(length - wayLength) > 3f)
                {
                    Log.Event($"vc_maptest: the walk at {now:0.00} s: {who.CitizenName}'s way {length:0.0} m from ({lastAt.x:0.0}, {lastAt.z:0.0}) in the tile "
                        + $"{Tile(map, lastAt)}, door {(ai.UsingDoor != false ? 1 : 0)}{(planned.Count > 0 ? ", tiles " + Tiles(map, lastAt, planned) : "")}");
                    List<Vector3> probe = new List<Vector3>();
                    // A fresh ask from where the settler stands now, to set beside its own plan.
                    bool asked = map.Paths.GetPath(ai.transform.position, way.To, probe, Agent, false, true, false) && probe.Count > 0;
                    Log.Event($"vc_maptest: the walk at {now:0.00} s: the probe's own ask from there now: {(asked ? $"{Length(ai.transform.position, probe):0.0} m, by {Corners(probe)}" : "none")}"
                        + (s_traceDoor != null ? "; the door " + (DoorUser.IsOpen(s_traceDoor) ? "open" : "shut") : "")
                        + (planned.Count > 0 ? "; the settler's way by " + Corners(planned) : ""));
                    wayLength = length;
                }
            }
            bool there = ai.TestWalkDone;
            // The walk is long when the settler did not arrive, no short way exists, or it walked
            // over 1.25 times the short way plus 2 m. The game's way is marked a loop over 1.5
            // times plus 3 m: with a 16 m short way, these limits are 22 m and 27 m.
            bool isLong = !there || shortest < 0f || walked > shortest * 1.25f + 2f;
            Log.Event($"vc_maptest: a settler's walk, {who.CitizenName} {way.Name}: {walked:0.0} m in {Time.time - started:0.0} s, "
                + $"there {there}; the game's way as it set out {mapLength:0.0} m{(mapLength > shortest * 1.5f + 3f ? " (a loop)" : "")}, "
                + $"the short way {shortest:0.0} m, ways mended on it {(mendedBefore < 0 ? "- (no mending in this build)" : (Mended() - mendedBefore).ToString())}, "
                + $"legs asked {(asksBefore < 0 ? "-" : (TileLoopsCount("TileLoopsLegAsksForTest") - asksBefore).ToString())}: walk {(isLong ? "long" : "short")}");
            Trace();
            // The settler's walk is reset to where it stands with no time, and it is paused for
            // 3600 s.
            ai.TestWalk(ai.transform.position, 0f, false);
            ai.PauseForTest(3600f);
        }

        private static string Corners(List<Vector3> path)
        {
            return string.Join(" ", path.Select(p => $"({p.x:0.0}, {p.z:0.0})"));
        }

        /// <summary>
        /// Returns false when the tile is not in the table, so the caller tries again later.
        /// Otherwise it sets the tile's build time to -1000 and its poke time to now, and logs that
        /// the tile is set to build again.
        /// </summary>
        private static bool Force(IDictionary tiles, Vector3Int id, string which)
        {
            object tile = tiles.Contains(id) ? tiles[id] : null;
            if (tile == null)
            {
                return false;
            }
            AccessTools.Field(tile.GetType(), "m_buildTime")?.SetValue(tile, -1000f);
            AccessTools.Field(tile.GetType(), "m_pokeTime")?.SetValue(tile, Time.time);
            Log.Event($"vc_maptest: the tile {which} ({id.x},{id.y}) set to build again");
            return true;
        }

        /// <summary>
        /// Flat length from from through every corner in order; an empty path gives 0.
        /// </summary>
        private static float Length(Vector3 from, List<Vector3> path)
        {
            float length = 0f;
            Vector3 previous = from;
            foreach (Vector3 point in path)
            {
                length += Utils.DistanceXZ(previous, point);
                previous = point;
            }
            return length;
        }

        // Whether a whole metre lies within half a metre of a tile edge.
        private static bool CrossesEdge(float v, ref ground g)
        {
            // With 64 m tiles, v = 96 gives 96/64 - 0.5 = 1, an exact edge, so it returns true; v
            // = 97 is off by 0.015625 * 64 = 1 m, so it returns false.
            return Mathf.Abs(v / g.size - 0.5f - Mathf.Round(v / g.size - 0.5f)) * g.size < 0.5f;
        }

        // The walking map's ground near x at z, measured from the edge.
        private static string GroundAt(float x, float z, ref ground g)
        {
            // Snaps to the walking map within 0.6 m, then reports the snapped x relative to the
            // edge with its sign, along with the snapped height.
            Vector3 at = new Vector3(x, g.centre.y, z);
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            if (!NavMesh.SamplePosition(at, out NavMeshHit hit, 0.6f, g.filter))
            {
                return "none";
            }
            return $"at {hit.position.x - g.edgeX:+0.00;-0.00} m ({hit.position.y:0.00})";
        }

        // The ground round the centre, a character a metre: '#' off the walking map, 'x' where no
        // way reaches the goal, 'L' where the way is well longer than the straight line, '.'
        // otherwise; the goal and the door are lettered. Then the links of the tiles round it,
        // the ground either side of the tile edge, and straight looks to the goal.
        private static IEnumerator Ground(Map map, Vector3 centre, Vector3 goal, Vector3 doorAt, float edgeAt = float.NaN)
        {
            ground g = new ground { centre = centre };
            if (!Filter(map, out g.filter))
            {
                Log.Event("vc_maptest: the ground map: the game's walking map settings have changed; nothing drawn");
                yield break;
            }
            g.size = map.TileSize;
            const int span = GroundHalf * 2 + 1;
            // The grid's lower-left corner in whole metres; grid cell (dx, dz) covers the point
            // (x0 + dx, z0 + dz).
            int x0 = Mathf.RoundToInt(g.centre.x) - GroundHalf;
            int z0 = Mathf.RoundToInt(g.centre.z) - GroundHalf;
            char[,] pts = new char[span, span];
            List<Vector3> line = new List<Vector3>();
            int known = 0;
            for (int dx = 0; dx < span; dx++)
            {
                for (int dz = 0; dz < span; dz++)
                {
                    Vector3 at = new Vector3(x0 + dx, g.centre.y, z0 + dz);
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    char ch;
                    // The goal and door letters take priority over sampling, and any point within
                    // 0.7 m of them gets the letter.
                    if (Utils.DistanceXZ(at, goal) < 0.7f)
                    {
                        ch = 'G';
                    }
                    else if (Utils.DistanceXZ(at, doorAt) < 0.7f)
                    {
                        ch = 'D';
                    }
                    else if (!NavMesh.SamplePosition(at, out NavMeshHit hit, 0.3f, g.filter))
                    {
                        ch = '#';
                    }
                    else
                    {
                        bool reaches = map.Paths.GetPath(at, goal, line, Agent, false, true, false)
                            && line.Count > 0 && Utils.DistanceXZ(line[line.Count - 1], goal) < 0.5f;
                        // '.' when the way is at most 1.5 times the straight line plus 3 m; at 10
                        // m straight, a way over 18 m gives 'L'.
                        ch = !reaches ? 'x' : Length(at, line) <= Utils.DistanceXZ(at, goal) * 1.5f + 3f ? '.' : 'L';
                    }
                    pts[dx, dz] = ch;
                    if ((++known) % 40 == 0)
                    {
                        yield return null;   // 841 reads — do not make everyone wait on them at once
                    }
                }
            }
            System.Text.StringBuilder header = new System.Text.StringBuilder();
            // Columns whose x lies within half a metre of a tile edge are marked '|' above the
            // grid, and rows with such a z are marked '-'.
            for (int dx = 0; dx < span; dx++)
            {
                header.Append(CrossesEdge(x0 + dx, ref g) ? '|' : ' ');
            }
            Log.Event($"vc_maptest: the ground map, x {x0} to {x0 + span - 1} left to right, z {z0 + span - 1} (top) to {z0} (bottom); the goal ({goal.x:0.0}, {goal.z:0.0})");
            Log.Event($"vc_maptest: ground      {header}");
            // Rows are printed from the highest z down, so north is at the top.
            for (int dz = span - 1; dz >= 0; dz--)
            {
                System.Text.StringBuilder row = new System.Text.StringBuilder();
                for (int dx = 0; dx < span; dx++) row.Append(pts[dx, dz]);
                Log.Event($"vc_maptest: ground {z0 + dz,5}{(CrossesEdge(z0 + dz, ref g) ? '-' : ' ')}{row}");
            }
            // The links the game keeps along the edges of the tile here and of three round it.
            Vector3Int here = TileAt(map, g.centre);
            // The tiles west, north-west and south of this one, plus this tile itself; for each,
            // both link tables are read when present.
            Vector3Int[] around = { new Vector3Int(here.x - 1, here.y, here.z), new Vector3Int(here.x - 1, here.y + 1, here.z), here, new Vector3Int(here.x, here.y - 1, here.z) };
            for (int i = 0; i < around.Length; i++)
            {
                Vector3Int id = around[i];
                object tile = map.Tiles.Contains(id) ? map.Tiles[id] : null;
                if (tile == null) continue;
                foreach (string field in new[] { "m_links1", "m_links2" })
                {
                    IList links = AccessTools.Field(tile.GetType(), field)?.GetValue(tile) as IList;
                    if (links == null) continue;
                    List<string> near = new List<string>();
                    int live = 0;
                    foreach (object entry in links)
                    {
                        // Entries are read as key/value pairs through reflection: Key is the
                        // link's start point and Value its NavMeshLinkInstance. Links within 16 m
                        // of the centre are listed, and any that are no longer valid are marked
                        // "gone".
                        Vector3 from = (Vector3)AccessTools.Property(entry.GetType(), "Key").GetValue(entry, null);
                        NavMeshLinkInstance link = (NavMeshLinkInstance)AccessTools.Property(entry.GetType(), "Value").GetValue(entry, null);
                        if (link.valid) live++;
                        if (Utils.DistanceXZ(from, g.centre) < 16f)
                        {
                            near.Add($"({from.x:0.0}, {from.y:0.00}, {from.z:0.0}){(link.valid ? "" : " gone")}");
                        }
                    }
                    Log.Event($"vc_maptest: links of the tile {id.x},{id.y} along its {(field == "m_links1" ? "east" : "north")} edge: {links.Count} ({live} live); near the hut {near.Count}: {string.Join(" ", near)}");
                }
            }
            // When no edge is passed in, this tile's west edge is used: (here.x - 0.5) times the
            // size.
            g.edgeX = float.IsNaN(edgeAt) ? (here.x - 0.5f) * g.size : edgeAt;
            for (float z = g.centre.z - GroundHalf + 0.5f; z <= g.centre.z + GroundHalf; z += 1f)
            {
                // Each sounding asks for a way from 0.6 m east of the edge to 0.6 m west of it,
                // and samples the ground 0.15 m either side.
                Vector3 east = new Vector3(g.edgeX + 0.6f, g.centre.y, z);
                Vector3 west = new Vector3(g.edgeX - 0.6f, g.centre.y, z);
                east.y = ZoneSystem.instance.GetGroundHeight(east);
                west.y = ZoneSystem.instance.GetGroundHeight(west);
                bool across = map.Paths.GetPath(east, west, line, Agent, false, true, false)
                    && line.Count > 0 && Utils.DistanceXZ(line[line.Count - 1], west) < 0.5f;
                Log.Event($"vc_maptest: the edge x {g.edgeX:0} at z {z:0.0}: east ground {GroundAt(g.edgeX + 0.15f, z, ref g)}, west ground {GroundAt(g.edgeX - 0.15f, z, ref g)}; a way across {(across ? $"{Length(east, line):0.0} m" : "none")}");
                if ((z % 4f) < 1f) yield return null;   // 29 soundings — spread them out
            }
            for (int dz = -6; dz <= 6; dz += 3)
            {
                // Five looks at z offsets -6 to 6 in 3 m steps, each starting 2 m from the goal on
                // the centre's side and rounded to whole metres; when the goal is the centre, they
                // start 2 m west of it.
                Vector3 look = new Vector3(goal.x + (goal.x < g.centre.x ? 2f : -2f), goal.y, goal.z + dz);
                look = new Vector3(Mathf.Round(look.x), goal.y, Mathf.Round(look.z));
                if (NavMesh.SamplePosition(look, out NavMeshHit lookHit, 1f, g.filter) && NavMesh.SamplePosition(goal, out NavMeshHit goalHit, 1f, g.filter))
                {
                    // When the straight look is blocked, the log gives the point where the walking
                    // map stops it.
                    bool stopped = NavMesh.Raycast(lookHit.position, goalHit.position, out NavMeshHit stop, g.filter);
                    Log.Event($"vc_maptest: the map's straight look from ({lookHit.position.x:0.0}, {lookHit.position.z:0.0}) to the goal: "
                        + (stopped ? $"stops at ({stop.position.x:0.0}, {stop.position.y:0.00}, {stop.position.z:0.0})" : "clear"));
                }
            }
        }
    }
}
