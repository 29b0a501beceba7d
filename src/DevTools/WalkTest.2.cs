/*
 * Founds a test colony with a Town Hall, takes one newly arrived settler as the walker and parks
 * the rest, then for each hut type levels the ground, raises the hut, and either times the walker
 * on a set of walks or probes how they shelter. Run zeroes the shared pass and fail counters and
 * hands over to Walks, which drives every other method. Each result goes through Check, which adds
 * to those counters and logs it. Try samples the walker's position into a WalkTrace and judges it
 * against WalkCheck's shortest way, while Shelter uses GoIn and Hits to put the walker in the hut
 * and feed them monster hits. Ground is reshaped only in the flat test world, and everything the
 * run added, settlers included, is destroyed at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using static VikingColonies.DevTools.DevHelpers;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_walktest. It puts up huts at a chosen level in front of the player and watches one settler walk around them: in to the
    /// hut's chest from the front, the left, the right and the back, running in to shelter from a back corner, and out to behind
    /// the back wall. With shelter set, it checks instead how a sheltering settler reacts to being hit. The ground under the huts
    /// is levelled first and levelled again afterwards, and the colony's other people are parked while the walks run.
    /// </summary>
    internal static class WalkTest
    {
        /// <summary>
        /// Walk starts sit this far from the centre of the hut's floor, in metres.
        /// </summary>
        private const float StartOut = 20f;
        /// <summary>
        /// How often, in seconds, Try samples the walker's position while a walk runs.
        /// </summary>
        private const float SampleSeconds = 0.2f;
        /// <summary>
        /// Longest a single walk may take, in seconds; Walks also uses it as its count of
        /// one-second tries for a new settler and as the radius for clearing monsters.
        /// </summary>
        private const float WalkLimit = 60f;
        /// <summary>
        /// Within this flat distance of the door, in metres, a sample counts as at the door and is
        /// left out of the open-ground speed.
        /// </summary>
        private const float NearDoor = 3f;
        /// <summary>
        /// How far past the back wall, in metres, the out walk ends.
        /// </summary>
        private const float BehindWall = 5f;
        /// <summary>
        /// A walk counts as arrived only if it ends within this flat distance of its goal.
        /// </summary>
        private const float ReachedWithin = 2.5f;
        /// <summary>
        /// Passed to PauseForTest to hold settlers still between walks; 0 is passed when a walk
        /// starts or the run ends.
        /// </summary>
        private const float RestBetween = 3600f;
        /// <summary>
        /// Interval, in seconds, between entries in the position track printed for a failed walk.
        /// </summary>
        private const float TrackSeconds = 1f;
        /// <summary>
        /// Half the side of the square that LevelGround hands to WalkCheck.LevelBatches around the
        /// test spot.
        /// </summary>
        private const float GroundHalf = 23f;
        /// <summary>
        /// Tolerance, in metres, for the ground to count as level with the 40 m target height.
        /// </summary>
        private const float GroundWithin = 0.1f;
        /// <summary>
        /// Seconds waited after each batch of levelling.
        /// </summary>
        private const float LevelSettle = 0.4f;

        /// <summary>
        /// Pass and fail tallies kept by Check for one run; Run zeroes both before the walks and
        /// reports them after.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        /// <summary>
        /// For an out walk, a walker already standing within this flat distance of its start sets
        /// off from where they are instead of being moved.
        /// </summary>
        private const float OutFromWhereTheyStand = 2.5f;

        /// <summary>
        /// Entry point, run as a coroutine: types gives the hut types to put up in turn, level is
        /// the level each is raised to, and shelter swaps the walks for the sheltering checks.
        /// </summary>
        public static IEnumerator Run(Player player, List<BuildingType> types, int level, bool shelter = false)
        {
            s_pass = s_fail = 0;
            Log.Event($"vc_walktest: starting, {types.Count} huts at level {level}{(shelter ? ", sheltering" : "")}");
            yield return Walks(player, types, level, shelter);
            Log.Event($"vc_walktest: done — {s_pass} passed, {s_fail} failed");
            player.Message(MessageHud.MessageType.Center, $"vc_walktest: {s_pass} passed, {s_fail} failed");
        }

        private static IEnumerator Walks(Player player, List<BuildingType> types, int level, bool shelter)
        {
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }
            // Everything is laid out along the player's level facing: the hall 27 m behind them
            // and the huts 15 m ahead, so the two are 42 m apart.
            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            forward.y = 0;
            // Looking nearly straight up or down leaves almost no level part, so a squared length
            // of 0.01 or less falls back to world forward.
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            Quaternion facing = Quaternion.LookRotation(forward);
            // Ids of every settler present before the run; anyone not in this set afterwards was
            // made during the run and is destroyed in cleanup, whatever colony they belong to.
            HashSet<string> before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
            Vector3 hutAt = origin + forward * 15f;
            ColonyBuilding hall = null;
            ColonyBuilding hut = null;
            List<CitizenAI> paused = new List<CitizenAI>();
            CitizenAI walker = null;

            // The walks run by day; the time of day is given back when the run's over.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            try
            {
                hall = Place(BuildingTypes.TownHall.PrefabName, origin - forward * 27, facing, player.GetPlayerID());
                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float founded = 0f;
                // Waits in half-second steps, up to 30 s or 60 checks, for the hall to found its
                // colony.
                while (townHall != null && !townHall.Founded && founded < 30f)
                {
                    yield return new WaitForSeconds(0.5f);
                    founded += 0.5f;
                }
                if (townHall == null || !townHall.Founded)
                {
                    Check("A Town Hall founded for the walks", false);
                    // goto leaves the try block, so the finally block runs before cleanup.
                    goto cleanup;
                }
                KeepNothing(hall);
                hall.SetLevel(5);

                // One new settler of its colony; wait for one to turn up.
                Citizen walking = null;
                // t counts tries, not seconds: each empty try waits one second, so the search
                // gives up after 60 tries.
                for (float t = 0f; walking == null && t < WalkLimit; t++)
                {
                    // A settler counts only if they belong to the hall's colony, have a body and
                    // weren't in the before snapshot.
                    walking = Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == hall.ColonyId
                        && c.Body != null && !before.Contains(c.Id));
                    if (walking == null)
                    {
                        yield return new WaitForSeconds(1f);
                    }
                }
                walker = walking != null ? walking.GetComponent<CitizenAI>() : null;
                if (walker == null)
                {
                    Check("A settler of the test's colony to walk", false);
                    goto cleanup;
                }
                // The walker is held where they stand, and the 3 s wait comes before the rest of
                // the colony is gathered up.
                walker.PlaceForTest(walking.transform.position);
                walker.PauseForTest(RestBetween);
                yield return new WaitForSeconds(3f);
                // The list is copied with ToList first; each other settler of the colony is moved
                // 6 m beyond the hall, away from the huts, and held still, while any without a
                // CitizenAI are left where they are.
                foreach (Citizen colonist in Citizen.All.Where(c => c != null && c != walking && c.ColonyId == hall.ColonyId).ToList())
                {
                    CitizenAI ai = colonist.GetComponent<CitizenAI>();
                    if (ai == null)
                    {
                        continue;
                    }
                    ai.PlaceForTest(hall.transform.position - forward * 6);
                    ai.PauseForTest(RestBetween);
                    paused.Add(ai);
                }
                Log.Event($"vc_walktest: {walking.CitizenName} walks (runs at {walking.Body.m_runSpeed:0.0} m/s, jogs at {walking.Body.m_speed:0.0}); "
                    + $"the walking map's tiles are {TileSize():0} m");

                foreach (BuildingType type in types)
                {
                    ClearMonsters(hutAt, WalkLimit, false);   // the spot they watch from
                    bool flat = true;
                    // A coroutine can't return a value, so LevelGround reports through the
                    // callback; ground that won't level counts as a fail and skips this type.
                    yield return LevelGround(hutAt, ok => flat = ok);
                    if (!flat)
                    {
                        Check($"The ground at the {type.Id}'s spot back at the meadow's {40f:0.0} m for the walks", false);
                        continue;
                    }
                    hut = Place(type.PrefabName, hutAt, facing, player.GetPlayerID());
                    yield return BuildRun.AtOnceToLevel(hut, level);    // the hut raised at once to the level
                    ConstructionModule site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
                    // Waits up to 10 s, 20 checks, for the placed hut to take the hall's colony
                    // id; if it never does, the check below still looks only at build state and
                    // level.
                    for (float t = 0f; hut != null && hut.ColonyId != hall.ColonyId && t < 10f; t += 0.5f)
                    {
                        yield return new WaitForSeconds(0.5f);   // the hut handed over to the hall's colony
                    }
                    // A hut that didn't finish building or didn't reach the asked level fails and
                    // is removed before the next type.
                    if (site == null || !site.IsBuilt || hut.Level != level)
                    {
                        Check($"The {type.Id} put up at level {level} for the walks (built {site != null && site.IsBuilt}, level {(hut != null ? hut.Level : 0)})", false);
                        yield return RemoveHut(hut, hutAt);
                        hut = null;
                        continue;
                    }
                    // The earth under the site is painted on demand if it isn't yet, then waited
                    // on for up to 10 s; the walks go ahead even if it never reports painted.
                    if (!site.EarthPaintedForTest)
                    {
                        site.PaintEarthNow();
                    }
                    for (float t = 0f; !site.EarthPaintedForTest && t < 10f; t += 0.5f)
                    {
                        yield return new WaitForSeconds(0.5f);
                    }
                    Door door = DoorOf(site);
                    Footprint room = site.RoomFootprint;
                    // A hut with no door or no room footprint has nothing to test and is logged as
                    // a pass, not a fail.
                    if (door == null || room == null)
                    {
                        Check($"{type.Id} level {level}: no door{(room == null ? " or walls" : "")}, nothing to walk through", true);
                        yield return RemoveHut(hut, hutAt);
                        hut = null;
                        continue;
                    }
                    // The door is shut and 12 s pass before the first walk; Try also waits for the
                    // walking map to stop going through the shut door.
                    if (door.IsOpen())
                    {
                        door.CloseForTest();
                    }
                    yield return new WaitForSeconds(12f);

                    if (shelter)
                    {
                        yield return Shelter(type.Id, level, hut, door, room, walker, walking);
                    }
                    else foreach (Walk walk in WalksFor(hut, door, room, walking.Id))
                    {
                        // The site's footprint, when it has one, is the outline the shortest way
                        // is measured around; otherwise the room's own is used.
                        yield return Try(type.Id, level, walk, walker, door, room, site.SiteFootprint ?? room);
                    }

                    yield return RemoveHut(hut, hutAt);
                    hut = null;
                }
            }
            finally
            {
                // Runs on normal end and on goto cleanup: it clears the walker's attack flag,
                // hands back the time of day, releases the parked settlers, and gives the walker
                // one TestWalk with 0 to where they stand before unpausing them.
                if (walker != null)
                {
                    walker.AttackForTest = false;
                }
                EnvMan.instance.m_debugTimeOfDay = false;
                foreach (CitizenAI ai in paused.Where(a => a != null))
                {
                    ai.PauseForTest(0f);
                }
                if (walker != null)
                {
                    walker.TestWalk(walker.transform.position, 0f, false);
                    walker.PauseForTest(0f);
                }
            }
            // Reached both after the last hut type and by goto: it removes any hut left standing,
            // levels the ground again, and destroys the run's new settlers and the hall.
            cleanup:
            if (hut != null)
            {
                yield return RemoveHut(hut, hutAt);
            }
            // The levelling result is ignored here; LevelGround itself logs when the ground ends
            // off level.
            yield return LevelGround(hutAt, ok => { });
            foreach (Citizen colonist in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
            {
                Remove(colonist.gameObject);
            }
            if (hall != null)
            {
                Remove(hall.gameObject);
            }
            Log.Event("vc_walktest: cleaned up");
        }

        /// <summary>Whether the walker made it into the hut's shelter.</summary>
        private sealed class Outcome { public bool Ok; }

        /// <summary>
        /// The shelter pass: the walker goes into the hut to shelter, then is hit at the door, through the back wall, inside by the
        /// door, and hurt with a monster at the door; each time it checks whether they stay in or give the shelter up.
        /// </summary>
        private static IEnumerator Shelter(string hutType, int level, ColonyBuilding hut, Door door, Footprint room, CitizenAI walker, Citizen who)
        {
            // The room shrunk by half a metre, so points on the walls themselves don't count as
            // inside the floor.
            Footprint floor = room.Grow(-0.5f);
            Vector3 centre = floor.Centre.U();
            // outward starts as the door's level facing and is flipped when needed so it always
            // points from the floor's centre toward the door, whichever way the door model faces.
            Vector3 outward = door.transform.forward;
            outward.y = 0;
            outward = outward.normalized;
            if (Vector3.Dot(outward, door.transform.position - centre) < 0)
            {
                outward = -outward;
            }
            // The back wall: from the centre away from the door, to the end of the floor
            float across = 0f;
            // Steps back from the centre in 0.25 m strides, up to 30 m, until the point leaves the
            // floor; with the back 3.1 m from the centre, across ends at 3.25.
            while (across < 30f && floor.Contains((centre - outward * across).V()))
            {
                across += 0.25f;
            }
            // The three hit spots: 1.5 m out from the door, 1.5 m past the back wall, and 1 m
            // inside the door.
            Vector3 atDoor = door.transform.position + outward * 1.5f;
            Vector3 behind = centre - outward * (across + 1.5f);
            Vector3 byDoorInside = door.transform.position - outward * 1f;
            string name = $"{hutType} level {level}: sheltering";
            float fullHealth = who.Body.GetMaxHealth();
            // The flag and the unpause last the whole pass; the finally block clears the flag,
            // forgets bad refuges, pauses the walker again and restores full health even when a
            // step ends early.
            walker.AttackForTest = true;
            walker.PauseForTest(0f);
            try
            {
                Outcome inside = new Outcome();
                // Hit at the door from outside: they stay in.
                yield return GoIn(walker, hut, door, outward, inside);
                // If the first entry fails, every later check is skipped; the finally block still
                // runs but the closing 2 s wait doesn't.
                if (!inside.Ok)
                {
                    Check($"{name}, a settler goes in (in hut '{walker.RefugeIdForTest}', inside {walker.InsideForTest})", false);
                    yield break;
                }
                // RefugesGivenUp is a running count, so each check compares it with a value read
                // before its hits.
                int gaveUp = walker.RefugesGivenUp;
                yield return Hits(who, walker, atDoor, gaveUp, 6f);
                Check($"{name}, hit three times by a monster outside at its door, they stay in (gave it up {walker.RefugesGivenUp - gaveUp} times, "
                    + $"inside {walker.InsideForTest})", walker.RefugesGivenUp == gaveUp && walker.RefugeIdForTest == hut.Id && walker.InsideForTest);
                // Hit through their own back wall: they leave by the door.
                yield return Hits(who, walker, behind, gaveUp, 6f);
                // This reuses the baseline from before the door hits, so if they already gave the
                // shelter up at the door, the back-wall hits stop at once and this passes on that
                // earlier count.
                Check($"{name}, hit through its back wall, they leave by the clear door (gave it up {walker.RefugesGivenUp - gaveUp} times)",
                    walker.RefugesGivenUp > gaveUp);
                // Hit inside near the door: they leave.
                yield return GoIn(walker, hut, door, outward, inside);
                // A fresh baseline after going back in, so only give-ups from these hits count.
                gaveUp = walker.RefugesGivenUp;
                if (inside.Ok)
                {
                    yield return Hits(who, walker, byDoorInside, gaveUp, 6f);
                }
                Check($"{name}, hit by a monster in there with them by the door, they leave it (in: {inside.Ok}, gave it up {walker.RefugesGivenUp - gaveUp} times)",
                    inside.Ok && walker.RefugesGivenUp > gaveUp);
                // Hurt, back in, and hit at the door: they make a run for it.
                yield return GoIn(walker, hut, door, outward, inside);
                gaveUp = walker.RefugesGivenUp;
                // Health goes to 0.4 times the maximum read before the pass, after the walker is
                // back inside and before the hits.
                who.Body.SetHealth(fullHealth * 0.4f);
                if (inside.Ok)
                {
                    yield return Hits(who, walker, atDoor, gaveUp, 6f);
                }
                Check($"{name}, hurt to 40% with a monster at its door, they make a run for it (in: {inside.Ok}, gave it up {walker.RefugesGivenUp - gaveUp} times)",
                    inside.Ok && walker.RefugesGivenUp > gaveUp);
            }
            finally
            {
                walker.AttackForTest = false;
                walker.ForgetBadRefugesForTest();
                walker.PauseForTest(RestBetween);
                if (who != null && who.Body != null)
                {
                    who.Body.SetHealth(fullHealth);
                }
            }
            yield return new WaitForSeconds(2f);
        }

        /// <summary>Puts the walker outside the door unless they already shelter in the hut, and waits up to 40 s for them to go in.</summary>
        private static IEnumerator GoIn(CitizenAI walker, ColonyBuilding hut, Door door, Vector3 outward, Outcome inside)
        {
            walker.ForgetBadRefugesForTest();
            walker.ForgetDoorsForTest();
            // A walker already inside this hut is left in place; anyone else is put on the ground
            // 4 m out from the door, which is shut first.
            if (!walker.InsideForTest || walker.RefugeIdForTest != hut.Id)
            {
                if (door.IsOpen())
                {
                    door.CloseForTest();
                }
                walker.PlaceForTest(OnGround(door.transform.position + outward * 4f));
            }
            // Waits up to 40 s, 80 checks, for the walker to be inside with this hut as their
            // refuge; both must hold.
            for (float t = 0f; (!walker.InsideForTest || walker.RefugeIdForTest != hut.Id) && t < 40f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            inside.Ok = walker.InsideForTest && walker.RefugeIdForTest == hut.Id;
            // A 3 s settle after getting in, before any hits start.
            if (inside.Ok)
            {
                yield return new WaitForSeconds(3f);
            }
        }

        /// <summary>A monster's hit from the given spot every two seconds, until the walker gives the shelter up or the time runs out.</summary>
        private static IEnumerator Hits(Citizen who, CitizenAI walker, Vector3 from, int gaveUp, float seconds)
        {
            // With half-second steps, Mathf.Repeat(t, 2) is near zero at t = 0, 2 and 4, so six
            // seconds give three hits; the loop ends early once RefugesGivenUp moves off gaveUp.
            for (float t = 0f; walker.RefugesGivenUp == gaveUp && t < seconds; t += 0.5f)
            {
                if (Mathf.Repeat(t, 2f) < 0.01f)
                {
                    who.NoteMonsterHitForTest(from);
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// One walk for Try: a name for the log, where the walker is put, and where they are sent.
        /// </summary>
        private struct Walk
        {
            public string Name;
            public Vector3 Start;
            public Vector3 Goal;
            /// <summary>
            /// Passed to TestWalk as its third argument; only the back-corner shelter walk sets it,
            /// and the log marks it as running.
            /// </summary>
            public bool Hurry;
            public bool Out;   // the walk starts where the walker already stands if they are close to its start
        }

        /// <summary>
        /// Builds up to six walks. Four go to the chest, from 20 m out in front, on each side and
        /// behind, and only when BuilderJob finds an open side by it. Then comes a hurried walk
        /// from a back corner to the walker's shelter spot, and an out walk from that spot to 5 m
        /// behind the back wall.
        /// </summary>
        private static List<Walk> WalksFor(ColonyBuilding hut, Door door, Footprint room, string walkerId)
        {
            Footprint floor = room.Grow(-0.5f);
            Vector3 centre = floor.Centre.U();
            Vector3 outward = door.transform.forward;
            outward.y = 0;
            outward = outward.normalized;
            if (Vector3.Dot(outward, door.transform.position - centre) < 0)
            {
                outward = -outward;
            }
            // sX is level and at right angles to outward, so plus and minus sX give the two side
            // starts, and sX minus outward, normalised by StartToward, gives a back corner 20 m
            // out on the diagonal.
            Vector3 sX = Vector3.Cross(Vector3.up, outward);
            List<Walk> result = new List<Walk>();

            // A start out from the hut's centre, the given way
            Vector3 StartToward(Vector3 way) => OnGround(centre + way.normalized * StartOut);

            if (BuilderJob.OpenSideOf(hut.transform, out Vector3 chest))
            {
                result.Add(new Walk { Name = "in to its chest from the front", Start = StartToward(outward), Goal = chest });
                result.Add(new Walk { Name = "in to its chest from the left", Start = StartToward(sX), Goal = chest });
                result.Add(new Walk { Name = "in to its chest from the right", Start = StartToward(-sX), Goal = chest });
                result.Add(new Walk { Name = "in to its chest from the back", Start = StartToward(-outward), Goal = chest });
            }
            else
            {
                Log.Event($"vc_walktest: {hut.TypeId}: no open side by its chest, no walks to it");
            }
            Vector3 hutPosition = hut.transform.position;
            Vector3 back = -outward;
            // The shelter spot depends on the walker's id as well as on the hut, the door and the
            // back direction, and is set at the hut's base height.
            GroundPoint spot = CitizenAI.ShelterSpot(new GroundPoint(hutPosition.x, hutPosition.z),
                new GroundPoint(door.transform.position.x, door.transform.position.z), new GroundPoint(back.x, back.z),
                walkerId, hutPosition.y);
            Vector3 shelterAt = new Vector3(spot.X, hutPosition.y, spot.Z);
            result.Add(new Walk { Name = "running in to shelter from a back corner", Start = StartToward(sX - outward),
                Goal = shelterAt, Hurry = true });
            float far = 0f;
            // The same back-wall scan as in Shelter: 0.25 m steps from the centre away from the
            // door, up to 30 m.
            while (far < 30f && floor.Contains((centre - outward * far).V()))
            {
                far += 0.25f;
            }
            // Out makes Try measure this walk door-first, and lets it start where the walker
            // stopped after the shelter walk.
            result.Add(new Walk { Name = "out to behind its back wall", Start = shelterAt,
                Goal = OnGround(centre - outward * (far + BehindWall)), Out = true });
            return result;
        }

        /// <summary>
        /// Runs one walk and records one check: it puts the walker at the start, waits for the
        /// walking map to see the shut door and a way from the start, then lets them walk and
        /// samples where they go.
        /// </summary>
        private static IEnumerator Try(string hutType, int level, Walk walk, CitizenAI walker, Door door, Footprint room, Footprint outline)
        {
            if (door.IsOpen())
            {
                door.CloseForTest();
            }
            yield return new WaitForSeconds(1.5f);
            // Within 2.5 m flat of an out walk's start the walker stays put and Start takes their
            // real position, so the path length is measured from there.
            if (walk.Out && Flat(walker.transform.position, walk.Start) <= OutFromWhereTheyStand)
            {
                walk.Start = walker.transform.position;   // already standing by the start
            }
            else
            {
                walker.PlaceForTest(walk.Start);
            }
            walker.PauseForTest(RestBetween);
            walker.ForgetDoorsForTest();
            Footprint wallsXz = room.Grow(-0.5f);
            Footprint outlineXz = outline.Grow(-0.5f);
            Vector3 doorAt = door.transform.position;
            Vector3 centre = wallsXz.Centre.U();
            // Here outward runs from the walls' centre to the door rather than along the door's
            // facing; goal and insideSpot sit on the ground 1.5 m either side of the door.
            Vector3 outward = doorAt - centre;
            outward.y = 0;
            Vector3 goal = OnGround(doorAt + outward.normalized * 1.5f);
            Vector3 insideSpot = OnGround(doorAt - outward.normalized * 1.5f);

            // The walking map must stop going through the shut door before the walk is worth anything.
            float t = 0f;
            // While a way still joins the spots on both sides of the shut door, the map hasn't
            // caught up; this waits up to 15 s and fails the walk if it never does.
            while (walker.WayReaches(goal, insideSpot) && t < 15f)
            {
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
            if (walker.WayReaches(goal, insideSpot))
            {
                Check($"{hutType} level {level}, {walk.Name}: the walking map still goes through its shut door after 15 s, nothing to test", false);
                yield break;
            }
            // A start inside the walls must reach the inner spot and one outside the outer spot;
            // that spot's side of the door is also the side whose stand-off spots are checked.
            Vector3 near = wallsXz.Contains(walk.Start.V()) ? insideSpot : goal;
            t = 0f;
            while (!walker.WayReaches(walk.Start, near) && t < 15f)
            {
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
            if (!walker.WayReaches(walk.Start, near))
            {
                Check($"{hutType} level {level}, {walk.Name}: the walking map has no way from the start to the door after 15 s, nothing to test", false);
                yield break;
            }
            int startSide = DoorRules.SideOf(doorAt.V(), door.transform.forward.V(), near.V());
            t = 0f;
            while (!ReachesStandOff(walker, walk.Start, door, startSide) && t < 15f)
            {
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
            // Missing stand-off spots only print a note; the walk still runs and isn't failed for
            // them.
            if (!ReachesStandOff(walker, walk.Start, door, startSide))
            {
                BuildCommand.Print($"vc_walktest: {hutType} level {level}, {walk.Name}: no way to the door's own spots on side {startSide} after 15 s; walking anyway");
            }
            yield return new WaitForSeconds(0.5f);

            // The shortest way bends round the outline only on the outside leg and is straight on
            // the leg through the door: for an in walk, round the outline from start to door then
            // straight to the goal, and the reverse for an out walk.
            float pathLen = walk.Out ? Flat(walk.Start, doorAt) + WalkCheck.ShortestAround(doorAt.V(), walk.Goal.V(), outlineXz)
                : WalkCheck.ShortestAround(walk.Start.V(), doorAt.V(), outlineXz) + Flat(doorAt, walk.Goal);

            // The game's planned way from the start, used only in the failure report.
            List<Vector3> gameWay = walker.WayForTest(walk.Start, near);
            WalkTrace trace = new WalkTrace();
            float awayMetres = 0f;
            float awaySeconds = 0f;
            Vector3 last = walker.transform.position;
            float started = Time.time;
            List<string> track = new List<string> { Where(last) };
            float trackAt = TrackSeconds;
            walker.PauseForTest(0f);
            walker.TestWalk(walk.Goal, 65f, walk.Hurry);
            trace.Add(0f, last.V(), Flat(last, doorAt) < NearDoor);
            // Samples every 0.2 s until TestWalkDone or 60 s; a destroyed walker ends the walk
            // with no check recorded.
            while (!walker.TestWalkDone && Time.time - started < WalkLimit)
            {
                yield return new WaitForSeconds(SampleSeconds);
                if (walker == null)
                {
                    yield break;
                }
                Vector3 at = walker.transform.position;
                bool atDoor = Flat(at, doorAt) < NearDoor;
                trace.Add(Time.time - started, at.V(), atDoor);
                // One track entry per second, each with the way they're heading along.
                if (Time.time - started >= trackAt)
                {
                    trackAt += TrackSeconds;
                    track.Add(Where(at) + Heading(walker));
                }
                // Only ground covered away from the door and outside the walls counts to the
                // open-ground speed; 12 m over 4 s out in the open reports 3.0 m/s.
                if (!atDoor && !wallsXz.Contains(at.V()))
                {
                    awayMetres += Flat(at, last);
                    awaySeconds += SampleSeconds;
                }
                last = at;
            }
            Vector3 endedWhere = walker.transform.position;
            // All three must hold: the walk reported done, the end and the goal lie on the same
            // side of the walls, and the end is within 2.5 m flat of the goal, so stopping 1 m
            // from an inside goal but outside the wall doesn't count.
            bool arrived = walker.TestWalkDone && wallsXz.Contains(endedWhere.V()) == wallsXz.Contains(walk.Goal.V())
                && Flat(endedWhere, walk.Goal) <= ReachedWithin;
            float duration = Time.time - started;
            walker.TestWalk(walk.Goal, 0f, false);
            walker.PauseForTest(RestBetween);
            track.Add(Where(endedWhere));
            // Smoothness is judged only for an arrived walk, from the distance walked, the
            // shortest way and the trace's longest stop; a walk that never arrived fails.
            bool smooth = arrived && WalkCheck.Smooth(trace.Walked, pathLen, trace.LongestStop);
            // The layout, the game's way and the per-second track are added to the log line only
            // when the walk failed.
            Check($"{hutType} level {level}, {walk.Name}{(walk.Hurry ? " (running)" : "")}: walked {trace.Walked:0.0} m, the shortest way "
                + $"{pathLen:0.0} m, stood still {trace.LongestStop:0.0} s away from the door, {duration:0.0} s, "
                + $"{(awaySeconds > 0 ? awayMetres / awaySeconds : 0f):0.0} m/s out in the open"
                + (arrived ? "" : $", never got there (stopped {Flat(endedWhere, walk.Goal):0.0} m off"
                + $"{(wallsXz.Contains(endedWhere.V()) != wallsXz.Contains(walk.Goal.V()) ? ", the walls between" : "")})")
                + (smooth ? "" : $"; the door at {Where(doorAt)}, the walls round {Where(centre)} "
                    + $"({wallsXz.HalfX * 2:0.0} by {wallsXz.HalfZ * 2:0.0} m), the goal {Where(walk.Goal)}; "
                    + $"the game's way from the start to the door {WayLength(walk.Start, gameWay):0.0} m: {string.Join(" ", gameWay.Select(Where))}; "
                    + $"where they were each second: {string.Join(" ", track)}"), smooth);
        }

        /// <summary>
        /// Formats a point's x and z to one decimal, such as (12.3; -4.0); height is left out.
        /// </summary>
        private static string Where(Vector3 at) => $"({at.x:0.0}; {at.z:0.0})";

        /// <summary>
        /// Reads Pathfinding's non-public m_tileSize through Harmony's AccessTools, for the log
        /// only; gives 0 when there's no Pathfinding instance, no such field, or the value isn't a
        /// float.
        /// </summary>
        private static float TileSize()
        {
            object boxed = Pathfinding.instance != null ? AccessTools.Field(typeof(Pathfinding), "m_tileSize")?.GetValue(Pathfinding.instance) : null;
            return boxed is float value ? value : 0f;
        }

        /// <summary>
        /// Sums the flat legs from the start through each point in turn: from (0; 0) via (3; 0) to
        /// (3; 4) gives 3 + 4 = 7 m.
        /// </summary>
        private static float WayLength(Vector3 from, List<Vector3> way)
        {
            float length = 0f;
            foreach (Vector3 next in way)
            {
                length += Flat(from, next);
                from = next;
            }
            return length;
        }

        /// <summary>
        /// Shows the walker's current way as &gt;first..last, just &gt;first for one point and
        /// nothing for none, and adds door while UsingDoor is set.
        /// </summary>
        private static string Heading(CitizenAI walker)
        {
            List<Vector3> way = walker.WayForTest();
            return (way.Count > 0 ? $">{Where(way[0])}{(way.Count > 1 ? $"..{Where(way[way.Count - 1])}" : "")}" : "")
                + (walker.UsingDoor ? " door" : "");
        }

        /// <summary>
        /// Levels the ground around the test spot to the meadow's height, in batches of raises that don't share a cell, up to three
        /// passes, and clears the items the levelling dropped. Only in the flat test world, since this reshapes ground.
        /// </summary>
        private static IEnumerator LevelGround(Vector3 at, Action<bool> done)
        {
            if (ZNet.instance == null || !TestWorlds.IsFlatTestWorld(ZNet.instance.GetWorldName()))
            {
                done(true);   // never in a world someone plays — this reshapes ground
                yield break;
            }
            // Without GroundShaper the ground can't be levelled, so the result is a fail, which
            // makes Walks skip the hut type.
            if (!GroundShaper.Ready)
            {
                Log.Event("vc_walktest: no hoe's levelling in the game, the ground at the test spot stays as it is");
                done(false);
                yield break;
            }
            // The target height is 40 m; passes stop after three or once every sample lies within
            // 0.1 m of it, so samples from 39.95 to 40.05 m need no pass at all.
            float height = 40f;
            GroundSpan(at, out float lowWas, out float highWas, out Vector3 lowAt);
            float low = lowWas;
            float high = highWas;
            for (int pass = 0; pass < 3 && (height - low > GroundWithin || high - height > GroundWithin); pass++)
            {
                // Each batch's spots are levelled together and given LevelSettle seconds before
                // the next batch.
                foreach (List<GroundPoint> batch in WalkCheck.LevelBatches(new GroundPoint(at.x, at.z), GroundHalf, 2.6f))
                {
                    foreach (GroundPoint spot in batch)
                    {
                        GroundShaper.Level(new Vector3(spot.X, height, spot.Z));
                    }
                    yield return new WaitForSeconds(LevelSettle);
                }
                yield return new WaitForSeconds(2f);   // settled before the ground is read again
                GroundSpan(at, out low, out high, out lowAt);
            }
            // Item drops within 25 m flat of the spot are destroyed, whether the levelling made
            // them or not.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop != null && Flat(drop.transform.position, at) <= 25f)
                {
                    Remove(drop.gameObject);
                }
            }
            bool ok = height - low <= GroundWithin && high - height <= GroundWithin;
            // Logged only when the ground changed or ended out of tolerance; the lowest point is
            // named only when it's still off.
            if (lowWas != low || highWas != high || !ok)
            {
                Log.Event($"vc_walktest: the ground at the test spot {(ok ? "back at" : "NOT back at")} the meadow's {height:0.0} m "
                    + $"(it was {lowWas:0.00} to {highWas:0.00} m, now {low:0.00} to {high:0.00} m{(ok ? "" : $", the lowest at {Where(lowAt)}")})");
            }
            done(ok);
        }

        /// <summary>
        /// Samples ground height on a one-metre grid from -20.4 to +19.6 m each way, 41 by 41 =
        /// 1681 points, keeping the lowest and highest and where the lowest was.
        /// </summary>
        private static void GroundSpan(Vector3 at, out float low, out float high, out Vector3 lowAt)
        {
            lowAt = at;
            low = float.MaxValue;
            high = float.MinValue;
            float half = 20.4f;
            for (float dx = -half; dx <= half; dx++)
            {
                for (float dz = -half; dz <= half; dz++)
                {
                    float h = ZoneSystem.instance.GetGroundHeight(new Vector3(at.x + dx, at.y, at.z + dz));
                    if (h < low)
                    {
                        lowAt = new Vector3(at.x + dx, h, at.z + dz);
                    }
                    low = Mathf.Min(low, h);
                    high = Mathf.Max(high, h);
                }
            }
        }

        /// <summary>
        /// Destroys the hut, then after a second clears leftover pieces within 30 m of its spot,
        /// and waits one more second.
        /// </summary>
        private static IEnumerator RemoveHut(ColonyBuilding hut, Vector3 at)
        {
            if (hut != null)
            {
                Remove(hut.gameObject);
            }
            yield return new WaitForSeconds(1f);
            RemoveOrphanPieces(at, 30f);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Distance on the ground plane, ignoring height.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Utils.DistanceXZ(a, b);

        /// <summary>
        /// True when a way from the start reaches the door's spot on the given side for any entry
        /// in DoorRules.StandOffs.
        /// </summary>
        private static bool ReachesStandOff(CitizenAI walker, Vector3 from, Door door, int side)
        {
            // A door with no side to stand off from counts as reached.
            return side == 0 || DoorRules.StandOffs.Any(d => walker.WayReaches(from, DoorUser.Spot(door, side, d)));
        }

        /// <summary>
        /// Moves a point up or down to the ground height at its x and z.
        /// </summary>
        private static Vector3 OnGround(Vector3 at)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        /// <summary>
        /// When the object has a valid network view owned by another peer, ownership is claimed
        /// before ZNetScene destroys it.
        /// </summary>
        private static void Remove(GameObject go)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Counts one pass or fail toward the run's totals and logs it marked PASS or FAIL.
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
            Log.Event($"vc_walktest: {(ok ? "PASS" : "FAIL")} {what}");
        }
    }
}
