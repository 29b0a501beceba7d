/*
 * Three console commands for test worlds, plus the helpers they share. vc_place turns its
 * arguments into a spot and a turn, and sets the spot to the ground height plus the survey's
 * raise. It then clears and judges the site, and places the building unless the verdict is red and
 * 'anyway' cannot override it. vc_findflat has two modes: one walks grid rings outward and
 * teleports to each spot that passes the height checks until one is open enough; the other scans a
 * grid within a reach and teleports to the flattest passing spot. Both first copy the colony
 * positions into a static list that the distance checks read. Tidy visits and wipes every colony
 * cluster but one, and vc_where marks each colony building's ZDO as inside or outside the active
 * area for a report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// VikingColonies development commands, for test worlds only. Each one checks
    /// first and refuses anywhere else.
    /// </summary>

    /// <summary>
    /// Place a building prefab for real, at once, with its hammer site checks: its
    /// turn (0 = door to the north), where it stands (ten metres ahead, the town
    /// hall eight, when nothing is given), whether its trees fall, and who owns it.
    /// </summary>
    internal sealed class PlaceCommand : ConsoleCommand
    {
        /// <summary>
        /// Reads one coordinate: a bare number is the world's; one given with '~' is
        /// from where the player stands ('~' alone is 'there'), the way commands
        /// measure places in Minecraft.
        /// </summary>
        private static bool Coordinate(string word, float mine, out float value)
        {
            // With the player at x = 100, "~5" gives 105, "~-12" gives 88, "~" alone gives 100,
            // and a bare "12" gives 12. An unreadable word returns false with value 0, so callers
            // must check the result.
            bool relative = word.StartsWith("~");
            string digits = relative ? word.Substring(1) : word;
            if (relative && digits.Length == 0) { digits = "0"; }
            bool read = float.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            if (read && relative) { value += mine; }
            return read;
        }

        public override string Name => "vc_place";

        public override string Help => "VikingColonies (test worlds): 'vc_place townhall|builder|lumberjack|longhouse|forager [turn] [x z] [noaxe] [wild]' places it in front of you "
            + "(or at x z; ~5 ~-12 is 5 m east and 12 m south of you) with the hammer's site check (red is refused); "
            + "turn is its rotation in degrees, 0 = door to the north; the world's trees, "
            + "stumps, rocks and logs on its site go first unless 'wild'";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // The test-world refusal comes before any argument is read, so even a bare 'vc_place'
            // elsewhere gets only the refusal.
            if (DevHelpers.RefuseOutsideTestWorld(Name)) { return; }
            Player player = Player.m_localPlayer;
            // A null or empty argument list, or a word TypeByWord doesn't know, leaves type null
            // and ends in the usage message.
            BuildingType type = args != null && args.Length > 0 ? DevHelpers.TypeByWord(args[0]) : null;
            if (player == null || type == null)
            {
                BuildCommand.Print("vc_place: say what: townhall, builder, lumberjack, longhouse, forager, farm, watchtower, storehouse, meadhall, miner or smelter, and optionally "
                    + "its turn in degrees and where (x z, or ~dx ~dz); 'anyway' at the end places a storehouse, a Mead Hall, a Miner's Hut or a Smelter's Hut past its colony rules (the gallery's five; the Smelter's before the camp's level 2)");
                return;
            }

            float headed = 0f;
            // The turn is positional. If the second word isn't a number (say 'vc_place builder
            // noaxe'), the turn stays 0 and the door faces north.
            if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float turned))
            {
                headed = turned;
            }

            // The facing is flattened to the ground plane and normalized, so looking up or down
            // doesn't shorten the distance ahead.
            Vector3 ahead = player.transform.forward;
            ahead.y = 0f;
            Vector3 spot = player.transform.position + ahead.normalized
                * (type.Id == "townhall" ? 8f : 10f);

            // x z is a place in the world; '~' counts from the player.
            if (args.Length > 3
                && Coordinate(args[2], player.transform.position.x, out float placedX)
                && Coordinate(args[3], player.transform.position.z, out float placedZ))
            {
                // The spot moves only when both the third and fourth words read as coordinates, so
                // the turn slot must be filled first, and one bad word keeps the spot ahead. The 0
                // height here is overwritten from the ground just below.
                spot = new Vector3(placedX, 0f, placedZ);
            }

            // The town hall sits on the ground; the rest are raised as the survey says.
            float raise = type.Id == "townhall" ? 0f : SiteSurvey.StartRaise(type);
            // The same raise is passed to Place further down, so the placed building stands at the
            // height the survey was given.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + raise;
            Quaternion turn = Quaternion.Euler(0f, headed, 0f);
            bool wild = args.Any(a => a.Equals("wild", StringComparison.OrdinalIgnoreCase));
            // The clearing runs before the judgement, so the site check sees the ground with the
            // world's trees, stumps, rocks and logs already gone. With 'wild' it sees them as they
            // stand.
            if (!wild) { DevHelpers.ClearSite(type, spot, turn); }

            string verdict = "";
            // The town hall is neither judged nor checked against colony areas; it is placed
            // straight after the clearing.
            if (type.Id != "townhall")
            {
                SiteVerdict judged = DevHelpers.Judge(type, spot, turn);
                // A null verdict ends the command before anything is placed.
                if (judged == null) { BuildCommand.Print("vc_place: the " + type.Id + "'s design can't be read; nothing placed"); return; }
                // The verdict text starts with a comma so it can be appended straight onto either
                // message below.
                verdict = $", site {judged.Colour}: {DevHelpers.Plain(SiteText.Describe(judged, 0f, true))}";

                // 'anyway' places past these colony rules only: a second storehouse,
                // Mead Hall, Miner's Hut or Smelter's Hut, one without its builder's
                // hut, or a Smelter's Hut before the camp's level 2.
                bool anyway = args.Any(a => a.Equals("anyway", StringComparison.OrdinalIgnoreCase));
                // 'anyway' only helps when the red reason is one of these six. Any other red, such
                // as another building in the way, is refused even with it, and a verdict that
                // isn't red places with or without it.
                bool anywayOk = judged.Red == RedReason.OnlyOneStorehouse
                    || judged.Red == RedReason.NeedsBuilderHut
                    || judged.Red == RedReason.OnlyOneMeadHall
                    || judged.Red == RedReason.OnlyOneMinerHut
                    || judged.Red == RedReason.OnlyOneSmeltersHut
                    || judged.Red == RedReason.SmeltersHutNeedsCamp2;
                if (judged.Colour == SiteColour.Red && !(anyway && anywayOk))
                {
                    // The blockers are named only for a refusal for pieces in the way, and only when
                    // the survey has some listed; otherwise the reason is empty.
                    string reason = (judged.Red == RedReason.Blocked || judged.Red == RedReason.BlockedByHouse || judged.Red == RedReason.OtherBuilding) && SiteSurvey.LastBlockersForTest.Length > 0
                        ? " (in the way: " + SiteSurvey.LastBlockersForTest + ")" : "";
                    BuildCommand.Print("vc_place: not placed" + verdict + reason);
                    return;
                }

                // A spot outside every colony area is still placed; the note only warns that it
                // won't join a colony.
                if (ColonyAreas.ColonyAt(spot) == null)
                {
                    verdict += " (outside every colony's area: it won't join a colony)";
                }
            }

            bool noAxe = args.Any(a => a.Equals("noaxe", StringComparison.OrdinalIgnoreCase));
            // The player's ID goes in as owner. 'wild' passes the tag "vc_place wild", and
            // otherwise the tag is null.
            ColonyBuilding building = DevHelpers.Place(type.PrefabName, spot, turn,
                player.GetPlayerID(), raise, noAxe, wild ? "vc_place wild" : null);
            // The report reads the position from the placed building's transform rather than the
            // asked spot, so it shows where Place actually put it.
            BuildCommand.Print(building == null
                ? "vc_place: the " + type.Id + " couldn't be placed"
                : string.Format(CultureInfo.InvariantCulture,
                    "vc_place: placed a {0} at ({1:0.0}, {2:0.0}, {3:0.0}) turned {4:0}{5}",
                    type.Id,
                    building.transform.position.x,
                    building.transform.position.y,
                    building.transform.position.z,
                    headed,
                    verdict));
        }
    }

    /// <summary>
    /// Find a flat, dry meadow spot of a given size near the player: the candidates
    /// on a grid by distance from where you stand, the ground read again at each
    /// stop, and the first that passes is where you end up.
    /// </summary>
    internal sealed class FindFlatCommand : ConsoleCommand
    {
        /// <summary>
        /// The last look's colonies, for the report: the world's buildings and
        /// settlers, gathered once per look.
        /// </summary>
        private static List<Vector3> s_colonySpots = new List<Vector3>();

        /// <summary>
        /// Tidy leaves alone any colony object within 60 m of this point and leaves it out of its
        /// final count.
        /// </summary>
        private static readonly Vector3 s_keptColony = new Vector3(960f, 0f, 530f);

        // The candidates: a ring every 25 m out to 600 m, near to far, so the first
        // spot that passes is also the closest.
        private const float Step = 25f;
        private const int Rings = 24;
        /// <summary>
        /// Search stops after this many teleport visits even if candidates remain, so it makes at
        /// most six hops.
        /// </summary>
        private const int MaxVisits = 6;

        /// <summary>
        /// The settlement rule: at most this many trees on the site.
        /// </summary>
        private const int MaxTrees = 8;

        /// <summary>
        /// The grid step, in metres, of the spots 'within R' looks at.
        /// </summary>
        private const float WithinStep = 8f;

        public override string Name => "vc_findflat";

        public override string Help => "VikingColonies (test worlds): 'vc_findflat [size]' takes you to a flat, dry meadow spot of size x size metres (default 40) "
            + "with at most 8 trees, at least 50 m from any colony";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // The player-null check comes before the test-world refusal, so with no local player
            // the command returns without a message.
            if (player == null || DevHelpers.RefuseOutsideTestWorld("vc_findflat")) { return; }

            float size = 40f;
            if (args != null && args.Length > 0
                && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float asked))
            {
                // Size is clamped, so 100 becomes 80 and 5 becomes 10. An unreadable first word,
                // such as 'within', leaves the default 40.
                size = Mathf.Clamp(asked, 10f, 80f);
            }

            // '... within R' picks the flattest spot within R metres of the player
            // instead.
            int at = args == null ? -1 : Array.FindIndex(args, a => a == "within");
            // 'within' may sit anywhere in the arguments. Its reach must be the next word and lie
            // between 5 and 600 m; otherwise nothing is searched.
            if (at >= 0)
            {
                if (at + 1 >= args.Length
                    || !float.TryParse(args[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float reach)
                    || reach < 5f || reach > 600f)
                {
                    BuildCommand.Print("vc_findflat: no flat spot: 'within R' takes a reach of 5 to 600 m");
                    return;
                }
                // Both searches are coroutines started on the plugin's MonoBehaviour because they
                // wait across frames for teleports, so Run returns at once.
                Plugin.Instance.StartCoroutine(SearchWithin(player, size, reach));
                return;
            }
            Plugin.Instance.StartCoroutine(Search(player, size));
        }

        /// <summary>
        /// The flattest dry spot of roughly size within the reach that is open (at
        /// most 8 trees, no building piece on it), not at sea, not by a location and
        /// clear of the colonies; the player is taken there if its ground varies
        /// little enough for a camp.
        /// </summary>
        private static IEnumerator SearchWithin(Player p, float size, float within)
        {
            // The colony snapshot must come first, because NearestColony reads s_colonySpots for
            // every candidate below.
            s_colonySpots = ColonySpotsInWorld();
            float water = ZoneSystem.instance.m_waterLevel;
            Vector3 begin = p.transform.position;
            int looked = 0, notMeadows = 0, wet = 0, located = 0, crowded = 0, wooded = 0;
            Vector3? best = null;
            float bestSpread = float.MaxValue;
            // Trees and pieces are gathered once, from the objects loaded at the start. Wild
            // vegetation and orphan pieces aren't counted as buildings.
            List<Vector3> trees = UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                .Select(t => t.transform.position).ToList();
            List<Vector3> buildings = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Where(pc => pc != null && !PiecePlacer.IsWildVegetation(pc) && !DevHelpers.IsOrphanPiece(pc))
                .Select(pc => pc.transform.position).ToList();
            // This is the squared half-size, so the checks below compare squared horizontal
            // distances without a square root. For size 40 it is 400, a circle of radius 20 m.
            float half2 = size / 2f * (size / 2f);
            foreach (Vec3 candidate in FlatSpot.Within(CoreVectors.V(begin), WithinStep, within))
            {
                // One grid spot; whole square checks inside.
                Vector3 spot = CoreVectors.U(candidate);
                // Every 25th spot yields a frame, so a large reach doesn't stall the game.
                if (++looked % 25 == 0) { yield return null; }
                // The open-ground check runs first and is tallied as wooded. More than MaxTrees
                // trees, or a single building piece, inside the circle rejects the spot.
                if (trees.Count(t => (t.x - spot.x) * (t.x - spot.x) + (t.z - spot.z) * (t.z - spot.z) <= half2) > MaxTrees
                    || buildings.Any(b => (b.x - spot.x) * (b.x - spot.x) + (b.z - spot.z) * (b.z - spot.z) <= half2))
                {
                    wooded++;
                    continue;
                }
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(spot.x, spot.z);
                // Only sea and no biome are rejected here. Unlike Search, other land biomes pass.
                if (biome == Heightmap.Biome.Ocean || biome == Heightmap.Biome.None)
                {
                    notMeadows++;
                }
                else if (LocationNear(spot, size))
                {
                    located++;
                }
                else
                {
                    // JudgeLoose gets the 25 heights, the water level and the nearest colony
                    // distance. A reason starting "too close" is tallied as wet, and every other
                    // failure as near a colony.
                    FlatSpot.Verdict looks = FlatSpot.JudgeLoose(Heights(spot, size), water, NearestColony(spot));
                    if (!looks.Good)
                    {
                        if (looks.Reason.StartsWith("too close")) { wet++; }
                        else { crowded++; }
                    }
                    else if (looks.Spread < bestSpread)
                    {
                        // The flattest that passes: dry, free of a colony building,
                        // away from a location and open, the candidates in order.
                        bestSpread = looks.Spread;
                        // The strict comparison keeps the earlier spot on a tie.
                        best = spot;
                    }
                }
            }
            if (best == null)
            {
                BuildCommand.Print($"vc_findflat: no flat spot: none dry within {within:0} m "
                    + $"(looked at {looked} spots: {notMeadows} at sea, "
                    + $"{wet} by water, {crowded} near a colony, {located} by a location, {wooded} wooded or built on)");
                yield break;
            }
            // A best spot may still be too uneven; LooseSpotFits decides. On failure the player
            // stays put and the report gives the best spread found.
            if (!FlatSpot.LooseSpotFits(bestSpread))
            {
                BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                    "vc_findflat: no flat spot: the flattest dry spot within {0:0} m, at ({1:0}, {2:0}), has ground within {3:0.0} m over {4:0} x {4:0} m, "
                    + "more than a camp's ground may vary ({5:0.0} m) (looked at {6} spots: {7} at sea, "
                    + "{8} by water, {9} near a colony, {10} by a location, {11} wooded or built on)",
                    within, best.Value.x, best.Value.z, bestSpread, size, 10f, looked, notMeadows,
                    wet, crowded, located, wooded));
                yield break;
            }
            Vector3 at = best.Value;
            // The target is 0.3 m above the ground read at the spot, so the player lands on it
            // rather than in it.
            at.y = Height(at.x, at.z) + 0.3f;
            // A hop of more than 50 m is treated as a far teleport.
            bool far = Vector3.Distance(p.transform.position, at) > 50f;
            // TeleportTo is retried at half-second intervals, at most 20 waits, while it refuses.
            // The next loop then waits up to 30 s for the teleport to finish, and the report
            // follows 2 s later.
            for (int tries = 0; !p.TeleportTo(at, p.transform.rotation, far) && tries < 20; tries++)
            {
                yield return new WaitForSecondsRealtime(0.5f);
            }
            for (float waited = 0f; p != null && p.IsTeleporting() && waited < 30f; waited += 0.5f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return new WaitForSecondsRealtime(2f);
            BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                "vc_findflat: here ({0:0}, {1:0}): ground within {2:0.0} m over {3:0} x {3:0} m, "
                + "the flattest dry spot within {4:0} m on {11} (looked at {5} spots: "
                + "{6} at sea, {7} by water, {8} near a colony, {9} by a location, {10} wooded or built on)",
                at.x, at.z, bestSpread, size, within, looked, notMeadows, wet, crowded, located,
                wooded, WorldGenerator.instance.GetBiome(at.x, at.z)));
        }

        /// <summary>
        /// Walks the candidates outward from where the player stands until one passes:
        /// the player is taken to each flat, dry meadow spot, and the first with few
        /// enough trees and no building pieces (those left from a gone test colony
        /// are cleared) is where they stay. No colony is founded.
        /// </summary>
        private static IEnumerator Search(Player p, float size)
        {
            // As in SearchWithin, the snapshot is taken before NearestColony is used.
            s_colonySpots = ColonySpotsInWorld();
            Log.Info($"vc_findflat: {s_colonySpots.Count} colony buildings and settlers in the world to keep away from");
            float water = ZoneSystem.instance.m_waterLevel;
            int looked = 0, visits = 0, notMeadows = 0, wet = 0, uneven = 0, crowded = 0, located = 0;
            float flattest = float.MaxValue;
            Vector3? crowdedBy = null;
            // The candidates start from the player's position snapped to the grid and run ring by
            // ring outward. The list is built in full before the loop, which then yields across
            // teleports.
            foreach (Vec3 candidate in FlatSpot.Candidates(
                FlatSpot.OnGrid(CoreVectors.V(p.transform.position), Step), Step, Rings).ToList())
            {
                Vector3 spot = CoreVectors.U(candidate);
                looked++;
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(spot.x, spot.z);
                // Only meadows pass here, stricter than the 'within' search.
                if (biome != Heightmap.Biome.Meadows)
                {
                    notMeadows++;
                    continue;
                }
                if (LocationNear(spot, size))
                {
                    located++;
                    continue;
                }

                List<float> heights = Heights(spot, size);
                // The reason text sorts the failures: "too close" counts as wet, "uneven" as
                // uneven, and anything else as near a colony.
                FlatSpot.Verdict look = FlatSpot.Judge(heights, water, NearestColony(spot));
                if (!look.Good)
                {
                    if (look.Reason.StartsWith("too close")) { wet++; }
                    else if (look.Reason.StartsWith("uneven")) { uneven++; }
                    else
                    {
                        crowded++;
                        // For a near-colony failure, the closest colony spot by horizontal
                        // distance is kept, so the final message can name where the last crowding
                        // was.
                        crowdedBy = s_colonySpots.OrderBy(c => Distance2(c, spot)).FirstOrDefault();
                    }
                    // The spread of every failure except water is kept, so the reported "flattest"
                    // is the least uneven dry spot that was rejected.
                    if (!look.Reason.StartsWith("too close")) { flattest = Mathf.Min(flattest, look.Spread); }
                    continue;
                }
                // A spot is visited only when it passes the height check. Trees and pieces are
                // counted from loaded objects, so the player has to be there first.
                Vector3 at = spot;
                at.y = Height(at.x, at.z) + 0.3f;

                // A hop of more than 50 m is a far teleport.
                bool far = Vector3.Distance(p.transform.position, at) > 50f;
                for (int tries = 0; !p.TeleportTo(at, p.transform.rotation, far) && tries < 20; tries++)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                for (float waited = 0f; p != null && p.IsTeleporting() && waited < 30f; waited += 0.5f)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                yield return new WaitForSecondsRealtime(2f);
                // The player may be gone after the waits, and then the search ends quietly.
                if (p == null) { yield break; }
                visits++;

                // Trees are counted within half the size of the landing point, measured
                // horizontally: a 20 m radius for size 40.
                int trees = UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                    .Count(tr => Distance2(tr.transform.position, at) <= size / 2f);

                // The building pieces on the site, wild ones aside; in a test world
                // those left from a colony that is gone don't count and are cleared.
                List<Piece> buildings = new List<Piece>();
                Piece.GetAllPiecesInRadius(at, size / 2f, buildings);
                buildings.RemoveAll(PiecePlacer.IsWildVegetation);
                // The spread is read again at the landing point, as the highest minus the lowest
                // of the 25 heights, for the report.
                float spread = Heights(at, size).Max() - Heights(at, size).Min();
                // Outside a test world orphans stays 0, so any piece at all rejects the site.
                int orphans = VikingColonies.Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()) ? buildings.Count(DevHelpers.IsOrphanPiece) : 0;
                // The site is taken when there are at most MaxTrees trees and every remaining
                // piece is an orphan. Those orphans are removed before the report.
                if (trees <= MaxTrees && buildings.Count == orphans)
                {
                    if (orphans > 0)
                    {
                        int cleared = DevHelpers.RemoveOrphanPieces(at, size / 2f);
                        BuildCommand.Print($"vc_findflat: cleared {cleared} pieces left from a test colony that is gone");
                    }
                    BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                        "vc_findflat: here ({0:0}, {1:0}): ground within {2:0.0} m over {3:0} x {3:0} m, {4} trees, no buildings (looked at {5} spots)",
                        at.x, at.z, spread, size, trees, looked));
                    yield break;
                }
                BuildCommand.Print($"vc_findflat: ({at.x:0}, {at.z:0}) has {trees} trees and {buildings.Count} building pieces; looking further");
                // After the sixth rejected visit the loop stops and falls through to the failure
                // summary.
                if (visits >= MaxVisits) { break; }
            }
            // The summary splits the spots looked at by the first check each one failed. The
            // flattest figure shows "-" when no dry spot was judged.
            BuildCommand.Print($"vc_findflat: no flat, dry, open meadow spot found (looked at {looked} spots: "
                + $"{notMeadows} not meadows, {wet} by water, "
                + $"{uneven} uneven (flattest {(flattest < float.MaxValue ? flattest.ToString("0.0") + " m" : "-")}), "
                + $"{crowded} near a colony, "
                + $"{located} by a location"
                + (crowdedBy != null ? $", the last near ({crowdedBy.Value.x:0}, {crowdedBy.Value.z:0})" : "")
                + (visits > 0 ? ", visited " + visits : "")
                + "); try from somewhere else or a smaller size");
        }

        /// <summary>
        /// Whether a location, or a location icon, lies within 35 m plus half the
        /// site's size of the spot: no site is founded over one.
        /// </summary>
        private static bool LocationNear(Vector3 at, float size)
        {
            // For size 40, near is 35 + 20 = 55 m.
            const float Boss = 35f;
            float near = Boss + size / 2f;
            foreach (ZoneSystem.LocationInstance found in ZoneSystem.instance.m_locationInstances.Values)
            {
                // Any location instance in the zone system within that horizontal distance rejects
                // the spot.
                if (Distance2(found.m_position, at) <= near) { return true; }
            }
            // The location icons too.
            System.Collections.IDictionary pins = Traverse.Create(ZoneSystem.instance)
                .Field("m_locationIcons").GetValue<System.Collections.IDictionary>();
            if (pins != null)
            {
                foreach (object key in pins.Keys)
                {
                    if (key is Vector3 spot && Distance2(spot, at) <= near) { return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// A 5 by 5 grid of ground heights over the site.
        /// </summary>
        private static List<float> Heights(Vector3 centre, float size)
        {
            // Heights are sampled every quarter of the size, out to half the size each way. For
            // size 40 the offsets are -20, -10, 0, 10 and 20 m on each axis, giving 25 heights.
            List<float> heights = new List<float>();
            for (int i = -2; i <= 2; i++)
                for (int j = -2; j <= 2; j++)
                {
                    heights.Add(Height(centre.x + i * size / 4f, centre.z + j * size / 4f));
                }
            return heights;
        }

        private static float Height(float x, float z)
        {
            float ground;
            // The ground is probed from 1000 m up. When GetGroundHeight reports no hit, the world
            // generator's height for x and z is used instead.
            return ZoneSystem.instance.GetGroundHeight(new Vector3(x, 1000f, z), out ground)
                ? ground
                : WorldGenerator.instance.GetHeight(x, z);
        }

        /// <summary>
        /// The distance from a spot to the nearest colony building or settler.
        /// </summary>
        private static float NearestColony(Vector3 at)
        {
            // With no colonies at all the distance is float.MaxValue, so no spot counts as near
            // one.
            return s_colonySpots.Select(c => Distance2(c, at)).DefaultIfEmpty(float.MaxValue).Min();
        }

        /// <summary>
        /// Tidies the world: every place with test colony buildings or settlers is
        /// wiped, and only the colony at (960, 530) stays. The player is taken to
        /// each place and back.
        /// </summary>
        internal static IEnumerator Tidy(Player p)
        {
            // The starting position is kept so the player is brought back there after the last
            // wipe.
            Vector3 home = p.transform.position;
            List<Vector3> spots = new List<Vector3>();
            foreach (Vector3 spot in ColonySpotsInWorld())
            {
                // Objects within 60 m of the kept colony are skipped. Any within 50 m of a place
                // already chosen join that place, so each cluster is visited once.
                if (Utils.DistanceXZ(spot, s_keptColony) < 60f) { continue; }
                if (spots.Any(g => Utils.DistanceXZ(g, spot) < 50f)) { continue; }
                spots.Add(spot);
            }
            BuildCommand.Print($"vc_world: tidying {spots.Count} places with test colonies (the one at (960, 530) stays)");
            int done = 0;
            foreach (Vector3 place in spots)
            {
                Vector3 stand = place;
                // The player stands 0.5 m above the ground, and every hop is treated as far.
                stand.y = ZoneSystem.instance.GetGroundHeight(stand) + 0.5f;
                int tries = 0;
                // TeleportTo gets up to 20 half-second retries, then up to 30 s for the teleport
                // to finish, then 3 s more before wiping.
                while (p != null && !p.TeleportTo(stand, p.transform.rotation, true) && tries++ < 20)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                for (float waited = 0f; p != null && p.IsTeleporting() && waited < 30f; waited += 0.5f)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                yield return new WaitForSecondsRealtime(3f);
                // If the player is gone after the waits, the rest of the tidy is dropped,
                // including the return home.
                if (p == null) { yield break; }
                Log.Info($"vc_world: tidy at ({place.x:0}, {place.z:0}): "
                    + DevHelpers.WipeColonies(p.transform.position, 60f));
                done++;
            }
            int tries2 = 0;
            while (p != null && !p.TeleportTo(home, p.transform.rotation, true) && tries2++ < 20)
            {
                yield return new WaitForSecondsRealtime(0.5f);
            }
            for (float waited = 0f; p != null && p.IsTeleporting() && waited < 30f; waited += 0.5f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return new WaitForSecondsRealtime(3f);
            // The leftover count comes from a fresh ZDO snapshot taken after the return, counting
            // objects 60 m or more from the kept colony.
            int left = ColonySpotsInWorld().Count(s => Utils.DistanceXZ(s, s_keptColony) >= 60f);
            BuildCommand.Print($"vc_world: tidied {done} places; {left} test colony objects left");
        }

        /// <summary>
        /// Where colony buildings and settlers are in the world, for keeping
        /// 'vc_findflat' away from them. Read from the ZDO directory rather than the
        /// loaded objects, so clearing and loading chunks as you teleport doesn't
        /// change the answer.
        /// </summary>
        internal static List<Vector3> ColonySpotsInWorld()
        {
            List<Vector3> spots = new List<Vector3>();
            // Without a ZDO manager the list is empty, which NearestColony treats as no colonies.
            if (ZDOMan.instance == null) { return spots; }
            // Every building type's prefab is looked up, plus the settler prefab "vc_citizen".
            foreach (string prefab in VikingColonies.Buildings.BuildingTypes.All.Select(t => t.PrefabName).Concat(new[] { "vc_citizen" }))
            {
                List<ZDO> found = new List<ZDO>();
                int cursor = 0;
                // The iterative lookup returns false until it has walked every ZDO, and the cursor
                // carries its place between calls; the empty loop keeps calling until it is done.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref cursor)) { }
                spots.AddRange(found.Select(z => z.GetPosition()));
            }
            return spots;
        }

        private static float Distance2(Vector3 a, Vector3 b)
        {
            // This is the horizontal distance with height ignored, a plain distance rather than a
            // square.
            return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        }
    }

    /// <summary>
    /// Where the disk edge falls on colonies: for each, its buildings and settlers
    /// inside it and outside. 'vc_where live' reads the zones the game runs round
    /// the player: the edge cuts them sharp, with some huts in and some out and the
    /// settlers freezing at one end.
    /// </summary>
    internal sealed class WhereCommand : ConsoleCommand
    {
        public override string Name => "vc_where";

        public override string Help => "VikingColonies (test worlds): 'vc_where live' says which colonies the edge of the land the game runs "
            + "(the zones round you) cuts through: some huts in, some out, where settlers freeze at one end";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) { return; }
            // Only the exact word 'live' is accepted; anything else prints the usage.
            if (args == null || args.Length == 0 || args[0] != "live")
            {
                BuildCommand.Print("vc_where: 'vc_where live' is the one ask");
                return;
            }

            // The command returns without a message when the ZDO manager or scene is missing.
            if (ZDOMan.instance == null || ZNetScene.instance == null) { return; }
            List<LiveArea.Spot> spots = new List<LiveArea.Spot>();
            // Only building prefabs are gathered here, not settlers.
            foreach (BuildingType type in VikingColonies.Buildings.BuildingTypes.All)
            {
                List<ZDO> found = new List<ZDO>();
                int cursor = 0;
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(type.PrefabName, found, ref cursor)) { }
                foreach (ZDO zdo in found)
                {
                    Vector3 place = zdo.GetPosition();
                    // Each building ZDO becomes a spot with its x and z, its "vc_colony_id" string
                    // (empty when unset) and whether the scene counts it outside the active area.
                    // LiveArea.Report turns these into the printed lines.
                    spots.Add(new LiveArea.Spot(place.x, place.z, zdo.GetString("vc_colony_id", ""),
                        ZNetScene.instance.OutsideActiveArea(place)));
                }
            }
            foreach (string line in LiveArea.Report(spots))
            {
                BuildCommand.Print(line);
            }
        }
    }
}
