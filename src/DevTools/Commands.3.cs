/*
 * Console commands for test worlds. They place a colony building after a site check, teleport the
 * player to a flat open meadow, switch world keys and clean up test leftovers, save and quit, and
 * change game speed. The search for a flat spot and the tidy of old colonies run as coroutines on
 * Plugin.Instance, so they can wait in real time for teleports and loading between steps.
 * ColonySpotsInWorld reads colony building and settler positions from the ZDO index and feeds both
 * of them. vc_world tidy starts FindFlatCommand.Tidy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // Places a colony building with the hammer's site check; a red site is refused.
    internal sealed class PlaceCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name { get { return "vc_place"; } }
        public override string Help
        {
            get
            {
                return "VikingColonies (test worlds): 'vc_place townhall|builder|lumberjack|longhouse|forager [turn] [x z]' " +
                       "places it in front of you (or at x z; ~5 ~-12 is 5 m east and 12 m south of you) with the " +
                       "hammer's site check (red is refused); turn is its rotation in degrees, 0 = door to the north";
            }
        }
        public override bool IsCheat { get { return true; } }

        /// <summary>
        /// Reads one x or z word, absolute or relative to the player's own coordinate in mine. With
        /// mine 100, "~5" gives 105, "~" alone gives 100 and "12" gives 12. A word that doesn't
        /// parse returns false, and the caller then keeps the default spot.
        /// </summary>
        private static bool Coordinate(string word, float mine, out float value)
        {
            bool relative = word.StartsWith("~");
            string digits = relative ? word.Substring(1) : word;
            if (relative && digits.Length == 0) digits = "0";
            bool parsed = float.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            if (parsed && relative) value += mine;
            return parsed;
        }

        /// <summary>
        /// Builds the spot and rotation, runs the site check for every type but the town hall, then
        /// places the building and prints where it landed together with the verdict line.
        /// </summary>
        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            Player player = Player.m_localPlayer;
            // TypeByWord yields null for an unknown word, which leads to the usage message below.
            var type = args != null && args.Length > 0 ? DevHelpers.TypeByWord(args[0]) : null;
            if (player == null || type == null)
            {
                BuildCommand.Print("vc_place: say what: townhall, builder, lumberjack, longhouse, forager, farm, watchtower or storehouse, " +
                                   "and optionally its turn in degrees and where (x z, or ~dx ~dz); " +
                                   "'anyway' at the end places a storehouse past its colony rules (the gallery's five)");
                return;
            }
            // The turn must be the second word, so coordinates can only be given after a turn. A
            // second word that isn't a number, such as "anyway", leaves the turn at 0.
            float degrees = 0f;
            if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float turn))
            {
                degrees = turn;
            }
            // Forward is flattened so the offset stays horizontal. If the player looks straight up
            // or down, the flattened vector is near zero and the spot falls at the player's own
            // position.
            Vector3 ahead = player.transform.forward; ahead.y = 0;
            // A town hall goes 8 m ahead and everything else 10 m. Example: standing at (100, 200)
            // facing east, a lumberjack lands at (110, 200).
            Vector3 at = player.transform.position + ahead.normalized * (type.Id == "townhall" ? 8f : 10f);
            // Both coordinates must parse, or the spot stays in front of the player. Example:
            // "vc_place builder 90 ~5 ~-12" from (100, 200) puts it at (105, 188).
            if (args.Length > 3 && Coordinate(args[2], player.transform.position.x, out float x)
                                && Coordinate(args[3], player.transform.position.z, out float z))
            {
                at = new Vector3(x, 0f, z);
            }
            // The prefab's start offset lifts the building above the sampled ground height. The
            // same lift is handed to Place below.
            float lift = PlacementOffset.StartFor(type.PrefabName);
            at.y = ZoneSystem.instance.GetGroundHeight(at) + lift;
            Quaternion rotation = Quaternion.Euler(0f, degrees, 0f);
            string siteLine = "";
            // The town hall skips the site check, so it is never refused and gets no site line.
            if (type.Id != "townhall")
            {
                SiteVerdict verdict = DevHelpers.Judge(type, at, rotation);
                // A null verdict stops the command before anything is placed.
                if (verdict == null) { BuildCommand.Print("vc_place: the " + type.Id + "'s design can't be read; nothing placed"); return; }
                siteLine = string.Format(" — site {0}: {1}", verdict.Colour, DevHelpers.Plain(SiteText.Describe(verdict, 0f)));
                bool anyway = args.Any(a => a.Equals("anyway", StringComparison.OrdinalIgnoreCase));
                // "anyway" overrides only these two red reasons. A site that is red for any other
                // reason is still refused even when "anyway" is given.
                bool storehouseFault = verdict.Red == RedReason.OnlyOneStorehouse || verdict.Red == RedReason.NeedsBuilderHut;
                if (verdict.Colour == SiteColour.Red && !(anyway && storehouseFault))
                {
                    BuildCommand.Print("vc_place: not placed" + siteLine);
                    return;
                }
                // Being outside every colony area doesn't stop placement; it only adds a note to
                // the message.
                bool inTown = ColonyAreas.ColonyAt(at) != null;
                if (!inTown) siteLine += " (outside every colony's area: it won't join a colony)";
            }
            ColonyBuilding placed = DevHelpers.Place(type.PrefabName, at, rotation, player.GetPlayerID(), lift);
            // A null result from Place is reported as a failure. Otherwise the building's actual
            // position is printed, which can differ from the requested spot.
            BuildCommand.Print(placed == null
                ? "vc_place: the " + type.Id + " couldn't be placed"
                : string.Format(CultureInfo.InvariantCulture,
                    "vc_place: placed a {0} at ({1:0.0}, {2:0.0}, {3:0.0}) turned {4:0}{5}",
                    type.Id, placed.transform.position.x, placed.transform.position.y, placed.transform.position.z, degrees, siteLine));
        }
    }

    // Takes the player to a flat, dry meadow spot with nothing on it.
    internal sealed class FindFlatCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name { get { return "vc_findflat"; } }
        public override string Help
        {
            get { return "VikingColonies (test worlds): 'vc_findflat [size]' takes you to a flat, dry meadow " +
                "spot of size x size metres (default 40) with at most 8 trees, at least 50 m from any colony"; }
        }
        public override bool IsCheat { get { return true; } }

        /// <summary>
        /// Step and Rings shape the candidate pattern that FlatSpot.Candidates produces around the
        /// player.
        /// </summary>
        private const float Step = 25f;
        private const int Rings = 24;
        /// <summary>
        /// Only spots actually teleported to count here; candidates rejected by the checks before
        /// teleporting don't.
        /// </summary>
        private const int MaxVisits = 6;       // spots visited before giving up
        private const int MaxTrees = 8;        // a couple of trees to cut is fine; a wood is not
        /// <summary>
        /// Added to half the spot's size. Example: for size 40, any world location within 55 m
        /// horizontally rules the spot out.
        /// </summary>
        private const float LocationMargin = 35f;

        /// <summary>
        /// Filled at the start of each search and read by NearestColony while the candidates are
        /// judged.
        /// </summary>
        private static List<Vector3> s_colonySpots = new List<Vector3>();

        /// <summary>
        /// Clamps the size to 10 to 80 m, so 100 becomes 80 and 5 becomes 10. A missing or
        /// unreadable size stays 40. The search runs as a coroutine so it can wait through
        /// teleports.
        /// </summary>
        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || DevHelpers.RefuseOutsideTestWorld("vc_findflat")) return;
            float size = 40f;
            if (args != null && args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float asked))
            {
                size = Mathf.Clamp(asked, 10f, 80f);
            }
            Plugin.Instance.StartCoroutine(Search(player, size));
        }

        /// <summary>
        /// Filters candidates in order: the biome, then nearby world locations, then FlatSpot's
        /// judgment of the 5 x 5 heights. Each rejection is tallied for the final message. A spot
        /// that passes is visited, and its trees and pieces are counted there, because those only
        /// exist once the area has loaded.
        /// </summary>
        private static IEnumerator Search(Player p, float size)
        {
            s_colonySpots = ColonySpotsInWorld();
            Log.Info("vc_findflat: " + s_colonySpots.Count + " colony buildings and settlers in the world to keep away from");
            float water = ZoneSystem.instance.m_waterLevel;
            int looked = 0, visits = 0, notMeadows = 0, wet = 0, uneven = 0, crowded = 0, located = 0;
            float flattest = float.MaxValue;
            // The candidate list is built once, from where the player stood when the search
            // started.
            foreach (Vec3 candidate in FlatSpot.Candidates(CoreVectors.V(p.transform.position), Step, Rings).ToList())
            {
                Vector3 at = CoreVectors.U(candidate);
                looked++;
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false);
                if (biome != Heightmap.Biome.Meadows) { notMeadows++; continue; }
                if (LocationNear(at, size)) { located++; continue; }
                FlatSpot.Verdict verdict = FlatSpot.Judge(Heights(at, size), water, NearestColony(at));
                if (!verdict.Good)
                {
                    // Rejections are sorted by the start of FlatSpot's reason: "too close" counts
                    // as water, "uneven" as uneven, and anything else as near a colony.
                    if (verdict.Reason.StartsWith("too close")) wet++;
                    else if (verdict.Reason.StartsWith("uneven")) uneven++;
                    else crowded++;
                    // The smallest height spread among non-water rejections is printed as
                    // "flattest". If none were recorded it shows as "-".
                    if (!verdict.Reason.StartsWith("too close")) flattest = Mathf.Min(flattest, verdict.Spread);
                    continue;
                }
                // The player is set 0.3 m above the ground there.
                at.y = Height(at.x, at.z) + 0.3f;
                bool far = Vector3.Distance(p.transform.position, at) > 50f;
                // TeleportTo is retried up to 20 times, half a second apart. The loop stops as
                // soon as a call returns true.
                for (int tries = 0; !p.TeleportTo(at, p.transform.rotation, far) && tries < 20; tries++)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // Waits up to 30 s for the teleport to finish, then 2 s more before counting what
                // is around the spot.
                for (float waited = 0f; p != null && p.IsTeleporting() && waited < 30f; waited += 0.5f)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                yield return new WaitForSecondsRealtime(2f);
                if (p == null) yield break;
                visits++;
                float half = size / 2f;
                // Trees are counted within a circle of half the size on the XZ plane, not within
                // the full square.
                int trees = UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                    .Count(tr => Distance2(tr.transform.position, at) <= half);
                List<Piece> pieces = new List<Piece>(); Piece.GetAllPiecesInRadius(at, half, pieces);
                pieces.RemoveAll(PiecePlacer.IsWildVegetation);    // wild cloudberries and the like aren't ours
                // The spread is the highest minus the lowest of the 25 ground samples, now that
                // the area has loaded.
                float spread = Heights(at, size).Max() - Heights(at, size).Min();
                // Pieces count as leftovers only in a test world. Elsewhere own is 0, so any
                // remaining piece rejects the spot.
                int own = TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()) ? pieces.Count(DevHelpers.IsOrphanPiece) : 0;
                // Accepted when there are at most 8 trees and every non-vegetation piece is a
                // leftover, which includes the case of no pieces at all. Leftovers are removed
                // before the success message.
                if (trees <= MaxTrees && pieces.Count == own)
                {
                    if (own > 0)
                    {
                        int cleared = DevHelpers.RemoveOrphanPieces(at, half);
                        BuildCommand.Print("vc_findflat: cleared " + cleared + " pieces left from a test colony that is gone");
                    }
                    BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                        "vc_findflat: here ({0:0}, {1:0}): ground within {2:0.0} m over {3:0} x {3:0} m, {4} trees, no buildings (looked at {5} spots)",
                        at.x, at.z, spread, size, trees, looked));
                    yield break;
                }
                BuildCommand.Print(string.Format(
                    "vc_findflat: ({0:0}, {1:0}) has {2} trees and {3} building pieces; looking further", at.x, at.z, trees, pieces.Count));
                // After six visits the search gives up, even if candidates remain.
                if (visits >= MaxVisits) break;
            }
            BuildCommand.Print(string.Format(
                "vc_findflat: no flat, dry, open meadow spot found (looked at {0} spots: {1} not meadows, {2} by water, " +
                "{3} uneven (flattest {4}), {5} near a colony, {6} by a location{7}); try from somewhere else or a smaller size",
                looked, notMeadows, wet, uneven, flattest < float.MaxValue ? flattest.ToString("0.0") + " m" : "-",
                crowded, located, visits > 0 ? ", visited " + visits : ""));
        }

        // Whether one of the world's locations (a rune stone, say) lies on or near the spot.
        private static bool LocationNear(Vector3 at, float size)
        {
            // Measured on the XZ plane against every registered location instance, loaded or not.
            float min = LocationMargin + size / 2f;
            foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (Distance2(loc.m_position, at) <= min) return true;
            }
            return false;
        }

        // The heights a site check reads: a 5 x 5 grid over the footprint.
        private static List<float> Heights(Vector3 centre, float size)
        {
            // The grid spacing is size/4, so the samples run from -size/2 to +size/2 on each axis.
            // Example: for size 40 the offsets are -20, -10, 0, 10 and 20 m, 25 samples in all.
            var heights = new List<float>();
            for (int i = -2; i <= 2; i++)
                for (int j = -2; j <= 2; j++)
                    heights.Add(Height(centre.x + i * size / 4f, centre.z + j * size / 4f));
            return heights;
        }

        private static float Height(float x, float z)
        {
            // Asks for the ground below a point 1000 m up. When GetGroundHeight returns false, the
            // world generator's height at that point is used instead.
            return ZoneSystem.instance.GetGroundHeight(new Vector3(x, 1000f, z), out float height) ? height : WorldGenerator.instance.GetHeight(x, z);
        }

        private static float NearestColony(Vector3 at)
        {
            // Gives float.MaxValue when no colony spots were found, so FlatSpot sees no colony
            // nearby.
            return s_colonySpots.Select(c => Distance2(c, at)).DefaultIfEmpty(float.MaxValue).Min();
        }

        // The one colony at (960, 530) is the test map's keep; every other test colony gets wiped.
        private static readonly Vector3 s_keptColony = new Vector3(960f, 0f, 530f);

        // Goes place to place, wiping the test colonies at each, then brings you back.
        internal static IEnumerator Tidy(Player p)
        {
            // The starting position is remembered so the player can be sent back there after the
            // last spot.
            Vector3 home = p.transform.position;
            var spots = new List<Vector3>();
            foreach (Vector3 s in ColonySpotsInWorld())
            {
                // Spots within 60 m of the kept colony are skipped. A spot within 50 m of one
                // already chosen is dropped, so each cluster is visited once, at its first-listed
                // spot.
                if (Utils.DistanceXZ(s, s_keptColony) < 60f) continue;
                if (spots.Any(g => Utils.DistanceXZ(g, s) < 50f)) continue;
                spots.Add(s);
            }
            BuildCommand.Print("vc_world: tidying " + spots.Count + " places with test colonies (the one at (960, 530) stays)");
            int done = 0;
            foreach (Vector3 spot in spots)
            {
                // The player stands 0.5 m above the ground at each spot. Each stop uses the same
                // retry, wait and 3 s settle as the flat search before wiping within 60 m of where
                // the player landed.
                Vector3 stand = spot; stand.y = ZoneSystem.instance.GetGroundHeight(stand) + 0.5f;
                for (int tries = 0; p != null && !p.TeleportTo(stand, p.transform.rotation, true) && tries < 20; tries++)
                    yield return new WaitForSecondsRealtime(0.5f);
                for (float waited = 0f; p != null && p.IsTeleporting() && waited < 30f; waited += 0.5f)
                    yield return new WaitForSecondsRealtime(0.5f);
                yield return new WaitForSecondsRealtime(3f);
                if (p == null) yield break;
                Log.Info("vc_world: tidy at (" + spot.x.ToString("0") + ", " + spot.z.ToString("0") + "): " + DevHelpers.WipeColonies(p.transform.position, 60f));
                done++;
            }
            // Goes home the same way. The final count re-reads the ZDO index and counts only
            // objects 60 m or more from the kept colony.
            for (int tries = 0; p != null && !p.TeleportTo(home, p.transform.rotation, true) && tries < 20; tries++)
                yield return new WaitForSecondsRealtime(0.5f);
            for (float waited = 0f; p != null && p.IsTeleporting() && waited < 30f; waited += 0.5f)
                yield return new WaitForSecondsRealtime(0.5f);
            yield return new WaitForSecondsRealtime(3f);
            BuildCommand.Print("vc_world: tidied " + done + " places; " + ColonySpotsInWorld().Count(s => Utils.DistanceXZ(s, s_keptColony) >= 60f) + " test colony objects left");
        }

        // The world's colony buildings and settlers, from the ZDO index.
        internal static List<Vector3> ColonySpotsInWorld()
        {
            var spots = new List<Vector3>();
            // Returns an empty list when there is no ZDO manager, such as outside a loaded world.
            if (ZDOMan.instance == null) return spots;
            // Covers every building type's prefab plus the settler prefab "vc_citizen".
            foreach (string name in Buildings.BuildingTypes.All.Select(t => t.PrefabName).Concat(new[] { "vc_citizen" }))
            {
                var zdos = new List<ZDO>();
                int next = 0;
                // The iterative call advances next and appends to zdos on each pass. It is called
                // until it reports true, so the list is complete before positions are read.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, zdos, ref next)) { }
                spots.AddRange(zdos.Select(z => z.GetPosition()));
            }
            return spots;
        }

        /// <summary>
        /// Horizontal distance only; height is ignored.
        /// </summary>
        private static float Distance2(Vector3 a, Vector3 b) { return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z)); }
    }

    // Test-world settings and clean-up.
    internal sealed class WorldCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name { get { return "vc_world"; } }
        public override string Help
        {
            get
            {
                return "VikingColonies (test worlds): 'vc_world' shows the test settings; " +
                    "'vc_world peace|raids|build|safe on|off': peace = monsters leave everyone alone unless attacked, " +
                    "raids = raids happen, build = every piece unlocked and free, safe = no skill loss and equipped items kept on death; " +
                    "'vc_world clear' removes the monsters within 60 m (not settlers); " +
                    "'vc_world rocks [radius]' removes the rocks a test left in the flat test world; " +
                    "'vc_world tidy' wipes every test colony left in the world (not the one at (960, 530)); " +
                    "'vc_world wipe [radius]' removes test colonies near you (their buildings, the builder's pieces, settlers and cairns; default 60 m)";
            }
        }
        public override bool IsCheat { get { return true; } }

        /// <summary>
        /// Sub-commands are matched in order: tidy, wipe, rocks, clear, then the on/off settings. A
        /// bare 'vc_world', or a setting change that succeeds, ends by printing the current state
        /// of all four settings.
        /// </summary>
        public override void Run(string[] args)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || ZNet.instance == null) return;
            // Both words are lowercased, so "Peace ON" works like "peace on".
            string what = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";
            string setting = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";
            // With no arguments the command only reports settings, which is allowed in any world.
            // Any sub-command is refused outside a test world.
            if (what.Length > 0 && DevHelpers.RefuseOutsideTestWorld("vc_world")) return;   // peace and build change the world's keys
            if (what == "tidy")
            {
                Player player = Player.m_localPlayer;
                if (player != null) Plugin.Instance.StartCoroutine(FindFlatCommand.Tidy(player));
                return;
            }
            if (what == "wipe")
            {
                Player player = Player.m_localPlayer;
                // A radius is clamped to 5 to 150 m, and a missing or unreadable one gives 60 m.
                float radius = float.TryParse(setting, NumberStyles.Float, CultureInfo.InvariantCulture, out float asked) ? Mathf.Clamp(asked, 5f, 150f) : 60f;
                if (player == null) return;
                BuildCommand.Print("vc_world: wiped within " + radius.ToString("0") + " m: " + DevHelpers.WipeColonies(player.transform.position, radius));
                return;
            }
            if (what == "rocks")
            {
                Player player = Player.m_localPlayer;
                if (player == null) return;
                if (!TestWorlds.IsFlatTestWorld(ZNet.instance.GetWorldName()))
                {
                    BuildCommand.Print("vc_world rocks: only in the flat test world (VCTestFlat), which has no rocks of its own");
                    return;
                }
                // A radius is clamped to 5 to 300 m here, with a default of 150 m.
                float radius = float.TryParse(setting, NumberStyles.Float, CultureInfo.InvariantCulture, out float asked) ? Mathf.Clamp(asked, 5f, 300f) : 150f;
                int removed = 0;
                var rocks = new List<GameObject>();
                rocks.AddRange(UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None).Where(m => m != null).Select(m => m.gameObject));
                rocks.AddRange(UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None).Where(m => m != null).Select(m => m.gameObject));
                // Distinct keeps a GameObject from being handled twice if it was found through
                // both rock types.
                foreach (GameObject rock in rocks.Distinct())
                {
                    if (Utils.DistanceXZ(rock.transform.position, player.transform.position) > radius) continue;
                    ZNetView view = rock.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) continue;
                    // Ownership is claimed before destroying, and rocks without a valid network
                    // view are skipped.
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(rock);
                    removed++;
                }
                BuildCommand.Print("vc_world: " + removed + " rocks within " + radius.ToString("0") + " m removed (the flat test world has none of its own)");
                return;
            }
            if (what == "clear")
            {
                Player player = Player.m_localPlayer;
                int removed = player != null ? DevHelpers.ClearMonsters(player.transform.position, 60f, false) : 0;
                BuildCommand.Print("vc_world: " + removed + " monsters within 60 m removed (settlers, players and tame animals stay)");
                return;
            }
            if (what.Length > 0)
            {
                // Any other word needs "on" or "off" as its second word. The word itself is
                // checked later, in the switch.
                if (setting != "on" && setting != "off")
                {
                    BuildCommand.Print("vc_world: say on or off, e.g. 'vc_world peace on'");
                    return;
                }
                if (!TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
                {
                    BuildCommand.Print("vc_world: only in a test world (its name must start with VCTest); this is " + ZNet.instance.GetWorldName());
                    return;
                }
                bool on = setting == "on";
                switch (what)
                {
                    case "peace": Key(zones, GlobalKeys.PassiveMobs, on); break;
                    // The raids switch is inverted compared with the others. On removes the
                    // event-rate key and off sets it to 0.
                    case "raids": if (on) zones.RemoveGlobalKey(GlobalKeys.EventRate); else zones.SetGlobalKey(GlobalKeys.EventRate, 0f); break;
                    case "build": Key(zones, GlobalKeys.AllPiecesUnlocked, on); Key(zones, GlobalKeys.NoBuildCost, on); break;
                    // Safe pairs the keep-equipment key with a skill reduction rate of 0. Off
                    // removes both.
                    case "safe":
                        Key(zones, GlobalKeys.DeathKeepEquip, on);
                        if (on) zones.SetGlobalKey(GlobalKeys.SkillReductionRate, 0f);
                        else zones.RemoveGlobalKey(GlobalKeys.SkillReductionRate);
                        break;
                    // An unknown setting returns here, so no status line is printed.
                    default:
                        BuildCommand.Print("vc_world: no setting called '" + what + "' (peace, raids, build, safe)");
                        return;
                }
            }
            float raidChance;
            // Raids count as on when the event-rate key is missing or above 0. Safe needs both the
            // keep-equipment key and a skill loss rate present and at or below 0.
            bool raids = !zones.GetGlobalKey(GlobalKeys.EventRate, out raidChance) || raidChance > 0f;
            bool safe = zones.GetGlobalKey(GlobalKeys.SkillReductionRate, out float skillLoss) && skillLoss <= 0f;
            BuildCommand.Print("vc_world: peace " + OnOff(zones.GetGlobalKey(GlobalKeys.PassiveMobs)) + ", raids " + OnOff(raids) +
                ", build " + OnOff(zones.GetGlobalKey(GlobalKeys.AllPiecesUnlocked) && zones.GetGlobalKey(GlobalKeys.NoBuildCost)) +
                ", safe " + OnOff(zones.GetGlobalKey(GlobalKeys.DeathKeepEquip) && safe));
        }

        /// <summary>
        /// Sets or removes a key that has no value.
        /// </summary>
        private static void Key(ZoneSystem zones, GlobalKeys key, bool on)
        {
            if (on) zones.SetGlobalKey(key); else zones.RemoveGlobalKey(key);
        }

        private static string OnOff(bool on) { return on ? "on" : "off"; }
    }

    // Quits the game on demand, after saving the world and the character.
    internal sealed class QuitCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name { get { return "vc_quit"; } }
        public override string Help
        {
            get { return "VikingColonies (test worlds): saves the world and your character, then closes the game"; }
        }
        public override bool IsCheat { get { return true; } }

        /// <summary>
        /// Saving and quitting run in a coroutine so the wait before quitting doesn't block the
        /// frame.
        /// </summary>
        public override void Run(string[] args)
        {
            BuildCommand.Print("vc_quit: saving and closing the game");
            Plugin.Instance.StartCoroutine(SaveAndQuit());
        }

        private static IEnumerator SaveAndQuit()
        {
            // The character profile is saved first, and the world only when this instance is the
            // server. Three real-time seconds then pass before Application.Quit.
            if (Game.instance != null) Game.instance.SavePlayerProfile(true, false);
            if (ZNet.instance != null && ZNet.instance.IsServer()) ZNet.instance.Save(true, false, false);
            yield return new WaitForSecondsRealtime(3f);
            Application.Quit();
        }
    }

    // Runs the whole game faster, for testing.
    internal sealed class SpeedCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name { get { return "vc_speed"; } }
        public override string Help
        {
            get { return "VikingColonies (test worlds, single player): 'vc_speed <1-5>' runs the whole game that many times faster; " +
                "'vc_speed 1' is normal (also when you leave the world)"; }
        }
        public override bool IsCheat { get { return true; } }

        /// <summary>
        /// With no argument, or one that isn't an integer, the current speed is printed. Otherwise
        /// the message printed is whatever DevRunner.SetSpeed returns for the asked value.
        /// </summary>
        public override void Run(string[] args)
        {
            if (args == null || args.Length == 0 || !int.TryParse(args[0], out int asked))
            {
                BuildCommand.Print("vc_speed: the game runs " + DevRunner.Speed + "x; 'vc_speed <1-5>' changes it");
                return;
            }
            BuildCommand.Print(DevRunner.SetSpeed(asked));
        }
    }
}
