/*
 * Runs one console command whose first argument picks a tool for test worlds. Run lowercases the
 * first two arguments and refuses any named tool outside a test world through DevHelpers. It then
 * hands off to the switch settings, the clearing tools, the levelling coroutine or the scenery
 * helpers. The four switches are game global keys set or removed on ZoneSystem, and every switch
 * path, like a bare 'vc_world', ends by reading those keys back to print the current settings.
 * Reground and dig run as a coroutine on the plugin, levelling batch by batch over up to three
 * passes with pauses, while a static flag keeps a second one from starting.
 */
using Jotunn.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;
using Object = UnityEngine.Object;

namespace VikingColonies.DevTools
{
    // 'vc_world' — switches and tools for the worlds made for testing.
    //
    // 'vc_world peace on' — monsters leave everyone alone unless attacked.
    // 'vc_world raids on' — raids happen.
    // 'vc_world build on' — every piece unlocked and free.
    // 'vc_world safe on' — no skill loss and equipped items kept on death.
    // 'vc_world defeated <boss…>' — counts the named bosses as beaten. 'vc_world clear' removes the
    // monsters within 60 m, settlers, players and tame animals kept.
    internal sealed class WorldCommand : ConsoleCommand
    {
        public override string Name => "vc_world";
        public override string Help =>
            "VikingColonies (test worlds): 'vc_world' shows the test settings; 'vc_world "
            + "peace|raids|build|safe on|off': peace = monsters leave everyone alone unless "
            + "attacked, raids = raids happen, build = every piece unlocked and free, safe = no "
            + "skill loss and equipped items kept on death; 'vc_world defeated <boss ...>' counts "
            + "those bosses as beaten (eikthyr, gdking, bonemass, dragon, goblinking, queen, fader); 'vc_world clear' removes the "
            + "monsters within 60 m (not settlers); 'vc_world rocks [radius]' removes the rocks "
            + "a test left in the flat test world; 'vc_world tidy' wipes every test colony left "
            + "in the world (not the one at (960, 530)); 'vc_world loose [radius [X Z]]' removes "
            + "the pieces no standing hut owns (not cost chests or stamps); 'vc_world reground "
            + "[radius [X Z]]' levels the flat test world's ground back to its own height (default "
            + "14 m; 'vc_world dig' a metre under it, for a test); 'vc_world groundcheck [all]' says "
            + "where the flat test world's ground is off its own height; 'vc_world wipe "
            + "[radius]' removes test colonies near you (their buildings, the builder's pieces, "
            + "settlers and cairns; default 60 m); 'vc_world plant <prefab> <count> <radius> "
            + "[mine]' puts wild trees or pickables round you (mine: the ground under each "
            + "cultivated first, so the player's own); 'vc_world trees <radius> [keep N]' removes "
            + "the trees within it but the N nearest; 'vc_world grow <radius>' grows the saplings "
            + "within it now";
        public override bool IsCheat => true;

        // 'vc_world plant|trees|grow': scenery for a testing world. Plant scatters a prefab round
        // the player, cultivating the ground under each first if asked; Trees removes the trees
        // within a radius but the N nearest; Grow makes the saplings within a radius grow now and
        // logs, for each one that wouldn't, what is in its way.
        internal static string Growing(string what, string[] args, Vector3 at)
        {
            // Reads args[i] as an invariant-culture float, so '2.5' parses the same whatever the
            // machine's locale; a missing or unparsable argument gives the fallback. args[0] is
            // the subcommand itself, so the first number sits at index 1 for trees and grow but at
            // index 2 for plant.
            float Number(int i, float fallback) => args.Length > i
                && float.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
            if (what == "plant")
            {
                string prefab = args.Length > 1 ? args[1] : "";
                var prefabObject = ZNetScene.instance.GetPrefab(prefab);
                // An unknown prefab name stops here, before anything is placed.
                if (prefabObject == null) return "vc_world plant: no prefab '" + prefab + "'";
                // The count is truncated to a whole number and then clamped, so '0' or '-3' plants
                // one and '500' plants 200; the radius is held to 1–60 m, with 6 m by default.
                int count = Mathf.Clamp((int)Number(2, 1), 1, 200);
                float radius = Mathf.Clamp(Number(3, 6), 1f, 60f);
                // Only a fifth argument of 'mine', in any case, asks for cultivation.
                bool onCultivated = args.Length > 4 && args[4].ToLowerInvariant() == "mine";
                int onPlots = 0;
                for (int i = 0; i < count; i++)
                {
                    // spread over the disc, from two metres out to the radius
                    float along = Mathf.Lerp(2f, radius, count == 1 ? 0f : Mathf.Sqrt(i / (float)(count - 1)));
                    // Each spot turns a further 137.508° round the player, so successive spots
                    // don't line up along a few spokes.
                    float angle = i * 137.508f * Mathf.Deg2Rad;
                    var spot = at + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * along;
                    // Each spot is dropped onto the ground height there, so plants sit on the
                    // surface and not at the player's height.
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                    // Cultivation is tried before the prefab is placed. onPlots counts only the
                    // spots where Cultivate reports success, so the log can show fewer cultivated
                    // spots than plants.
                    if (onCultivated && GroundShaper.Cultivate(spot)) onPlots++;
                    // Each copy gets a yaw of i·53 mod 360, so the plants don't all face the same
                    // way; for example, i = 7 gives 371 mod 360 = 11°.
                    Object.Instantiate(prefabObject, spot, Quaternion.Euler(0f, i * 53 % 360, 0f));
                }
                Log.Event($"vc_world: planted {count} {prefab} within {radius:0} m"
                    + (onCultivated ? $", {onPlots} on cultivated ground" : ""));
                return $"vc_world: planted {count} {prefab}";
            }
            if (what == "trees")
            {
                // Radius is 1–150 m, with 20 m by default.
                var radius = Mathf.Clamp(Number(1, 20), 1f, 150f);
                // 'keep N' counts only when both words are given: 'vc_world trees 30 keep 5' gives
                // keep = 5. A negative N becomes 0, and a lone 'keep' with no number keeps none.
                var keep = args.Length > 3 && args[2].ToLowerInvariant() == "keep" ? Mathf.Max(0, (int)Number(3, 0)) : 0;
                // Trees are sorted nearest first on the ground plane, so skipping the first keep
                // of them spares the nearest ones.
                var around = Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).Where(t => t != null
                    && Utils.DistanceXZ(t.transform.position, at) <= radius)
                    .OrderBy(t => Utils.DistanceXZ(t.transform.position, at)).ToList();
                int removed = 0;
                foreach (var tree in around.Skip(keep))
                {
                    // Trees without a valid network view are left standing and aren't counted as
                    // removed.
                    var zNet = tree.GetComponent<ZNetView>();
                    if (zNet != null && zNet.IsValid())
                    {
                        // Ownership is taken before the destroy call, as for every removal in this
                        // file.
                        zNet.ClaimOwnership();
                        ZNetScene.instance.Destroy(tree.gameObject);
                        removed++;
                    }
                }
                // The kept figure is capped by how many trees were in range, so 'keep 5' with
                // three trees near logs kept 3.
                Log.Event($"vc_world: removed {removed} trees within {radius:0} m, kept {Mathf.Min(keep, around.Count)}");
                return $"vc_world: removed {removed} trees";
            }
            // 'grow': every plant within the radius; one that could not grow is logged with what
            // is in its way
            float growRadius = Mathf.Clamp(Number(1, 20), 1f, 150f);
            int grew = 0, blocked = 0;
            var toGrow = new List<Plant>();
            // The found plants are copied to a list before the loop, and each is checked against
            // the radius on the ground plane only.
            foreach (var plant in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
                .Where(pl => pl != null && Utils.DistanceXZ(pl.transform.position, at) <= growRadius).ToList())
            {
                var plantZNet = plant.GetComponent<ZNetView>();
                if (plantZNet == null || !plantZNet.IsValid()) continue;
                plantZNet.ClaimOwnership();
                // Ownership is claimed and the health update run before the status is read. Any
                // status other than Healthy counts as blocked and is logged with WhyNot's reason,
                // and such a plant never reaches Grow.
                plant.UpdateHealth(1000);
                Plant.Status status = plant.GetStatus();
                if (status != Plant.Status.Healthy)
                {
                    blocked++;
                    Log.Event($"vc_world: {Utils.GetPrefabName(plant.gameObject)} at ({plant.transform.position.x:0.0}, {plant.transform.position.y:0.0}, {plant.transform.position.z:0.0}) couldn't grow: {status}{WhyNot(plant, status)}");
                    continue;
                }
                toGrow.Add(plant);
            }
            // Growing is set off once every plant's status has been read
            foreach (var plant in toGrow)
            {
                // Unity's null check is also true for a plant destroyed since its status was read.
                // That case and a Grow that returns null both count as blocked, so grew plus
                // blocked always equals the number of plants found with a valid network view.
                if (plant != null && plant.Grow() != null) grew++;
                else
                {
                    blocked++;
                    if (plant != null)
                    {
                        Log.Event($"vc_world: {Utils.GetPrefabName(plant.gameObject)} at ({plant.transform.position.x:0.0}, {plant.transform.position.y:0.0}, {plant.transform.position.z:0.0}) couldn't grow: the game's Grow gave nothing");
                    }
                }
            }
            Log.Event($"vc_world: grew {grew} plants within {growRadius:0} m, {blocked} couldn't grow");
            return $"vc_world: grew {grew}, {blocked} couldn't";
        }

        // What is in the way of a plant's growing, for its log line
        private static string WhyNot(Plant plant, Plant.Status status)
        {
            // Each reason is either empty or starts with a space, so it can be appended straight
            // after the status in the log line.
            var pos = plant.transform.position;
            switch (status)
            {
                case Plant.Status.NoSun:
                    // whatever stands overhead, shading it
                    if (!Physics.Raycast(pos, Vector3.up, out var hit, 100f, LayerMask.GetMask("Default", "static_solid", "piece")))
                    {
                        return "";
                    }
                    // The blocker is named by its root object, so a hit on a child collider
                    // reports the whole object that collider belongs to.
                    return $" under {Utils.GetPrefabName(hit.collider.transform.root.gameObject)} {hit.distance:0.0} m up (layer {LayerMask.LayerToName(hit.collider.gameObject.layer)}; "
                        + $"it stands at ({hit.collider.transform.root.position.x:0.0}, {hit.collider.transform.root.position.z:0.0}))";
                case Plant.Status.NoSpace:
                    var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
                    // Collects every collider within the plant's own grow radius on the solid and
                    // piece layers, leaving out the plant's own colliders. Distinct folds several
                    // colliders of one object on one layer into a single name, and if nothing is
                    // found the reason reads ' beside ' with an empty list.
                    var around = Physics.OverlapSphere(pos, plant.m_growRadius, mask)
                        .Where(c => c != null && c.GetComponentInParent<Plant>() != plant)
                        .Select(c => $"{Utils.GetPrefabName(c.transform.root.gameObject)} ({LayerMask.LayerToName(c.gameObject.layer)})").Distinct();
                    return " beside " + string.Join(", ", around);
                case Plant.Status.WrongBiome:
                    // No heightmap is found where the zone isn't loaded, and then no biome is
                    // given.
                    var hm = Heightmap.FindHeightmap(pos);
                    return hm == null ? "" : $" on {hm.GetBiome(pos)}";
                default: return "";
            }
        }

        /// <summary>
        /// Returns without a word until both the zone system and the network are up. A bare
        /// 'vc_world' skips the test-world refusal and every branch, and only prints the current
        /// settings.
        /// </summary>
        public override void Run(string[] args)
        {
            var zones = ZoneSystem.instance;
            if (zones == null || ZNet.instance == null) return;
            string command = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";
            string setting = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";
            // Every named subcommand, the switches included, must pass RefuseOutsideTestWorld
            // first; when it refuses, Run stops.
            if (command.Length > 0 && DevHelpers.RefuseOutsideTestWorld("vc_world")) return;
            if (command == "tidy")
            {
                var there = Player.m_localPlayer;
                // Tidy runs as a coroutine on the plugin, so Run returns at once and the result
                // comes later.
                if (there != null) Plugin.Instance.StartCoroutine(FindFlatCommand.Tidy(there));
                return;
            }
            if (command == "wipe")
            {
                var player = Player.m_localPlayer;
                // A given radius is clamped to 5–150 m; a missing or unparsable one gives 60 m.
                float radius = float.TryParse(setting, NumberStyles.Float, CultureInfo.InvariantCulture, out float r)
                    ? Mathf.Clamp(r, 5f, 150f) : 60f;
                if (player == null) return;
                BuildCommand.Print($"vc_world: wiped within {radius:0} m: {DevHelpers.WipeColonies(player.transform.position, radius)}");
                return;
            }
            if (command == "loose")
            {
                var player = Player.m_localPlayer;
                if (player == null) return;
                // Radius is 2–60 m, with 10 m by default.
                float radius = float.TryParse(setting, NumberStyles.Float, CultureInfo.InvariantCulture, out float r)
                    ? Mathf.Clamp(r, 2f, 60f) : 10f;
                // where to wipe: the player's place by default, or the X Z given
                var at = player.transform.position;
                // X and Z replace the centre only when both parse, and the player's height is kept
                // for y. For example, 'vc_world loose 10 960 530' works round (960, 530).
                if (args.Length > 3 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float lx)
                    && float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float lz))
                    at = new Vector3(lx, at.y, lz);
                BuildCommand.Print($"vc_world: {DevHelpers.RemoveLoosePieces(at, radius)} loose pieces within {radius:0} m of "
                    + $"({at.x:0}, {at.z:0}) removed");
                return;
            }
            if (command == "groundcheck")
            {
                if (!TestWorlds.IsFlatTestWorld(ZNet.instance.GetWorldName()))
                {
                    BuildCommand.Print("vc_world groundcheck: only in the flat test world (VCTestFlat), whose own "
                        + "ground is level");
                    return;
                }
                BuildCommand.Print("vc_world: " + FlatTestWorld.CheckGround(setting == "all" ? int.MaxValue : 5));
                return;
            }
            if (command == "reground" || command == "dig")
            {
                var player = Player.m_localPlayer;
                if (player == null) return;
                if (!TestWorlds.IsFlatTestWorld(ZNet.instance.GetWorldName()))
                {
                    BuildCommand.Print($"vc_world {command}: only in the flat test world (VCTestFlat), whose own "
                        + "ground is level");
                    return;
                }
                // Checked before anything is set up; the flag is cleared only when the running
                // Reground ends.
                if (s_regrounding)
                {
                    BuildCommand.Print($"vc_world {command}: the last one is still levelling (two at once would reach the same ground in a frame): wait for its line");
                    return;
                }
                if (!GroundShaper.Ready)
                {
                    BuildCommand.Print($"vc_world {command}: nothing levelled, there is no hoe's levelling in the game");
                    return;
                }
                // Radius is 2–150 m, with 14 m by default.
                float radius = float.TryParse(setting, NumberStyles.Float, CultureInfo.InvariantCulture, out float r)
                    ? Mathf.Clamp(r, 2f, 150f) : 14f;
                var at = player.transform.position;
                if (args.Length > 3 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float lx)
                    && float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float lz))
                    at = new Vector3(lx, at.y, lz);
                // The centre is rounded to whole metres, so the 1 m grid that MaxOff and
                // WorstSpots walk from it lands on whole-metre world coordinates; for example,
                // (960.4, 529.6) becomes (960, 530).
                at = new Vector3(Mathf.Round(at.x), at.y, Mathf.Round(at.z));
                // A dig leaves the ground 1 m under the world's own height, while a reground
                // leaves it at that height.
                float radius0 = radius, depth = command == "dig" ? 1f : 0f;
                Plugin.Instance.StartCoroutine(Reground(at, radius0, depth));
                return;
            }
            if (command == "rocks")
            {
                var player = Player.m_localPlayer;
                if (player == null) return;
                if (!TestWorlds.IsFlatTestWorld(ZNet.instance.GetWorldName()))
                {
                    BuildCommand.Print("vc_world rocks: only in the flat test world (VCTestFlat), which has no rocks of its own");
                    return;
                }
                // Radius is 5–300 m, with 150 m by default, measured on the ground plane from the
                // player.
                float around = float.TryParse(setting, NumberStyles.Float, CultureInfo.InvariantCulture, out float r)
                    ? Mathf.Clamp(r, 5f, 300f) : 150f;
                int removed = 0;
                // both kinds of rock, the unbreakable ones included
                var rocks = new List<GameObject>();
                rocks.AddRange(Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None).Where(m => m != null).Select(m => m.gameObject));
                rocks.AddRange(Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None).Where(m => m != null).Select(m => m.gameObject));
                // Distinct drops an object listed under both rock kinds, so it isn't destroyed or
                // counted twice.
                foreach (var rock in rocks.Distinct())
                {
                    if (Utils.DistanceXZ(rock.transform.position, player.transform.position) > around) continue;
                    var zn = rock.GetComponent<ZNetView>();
                    if (zn == null || !zn.IsValid()) continue;
                    zn.ClaimOwnership();
                    ZNetScene.instance.Destroy(rock);
                    removed++;
                }
                BuildCommand.Print($"vc_world: {removed} rocks within {around:0} m removed (the flat test world has none of its own)");
                return;
            }
            if (command == "plant" || command == "trees" || command == "grow")
            {
                var there = Player.m_localPlayer;
                if (there != null) BuildCommand.Print(Growing(command, args, there.transform.position));
                return;
            }
            if (command == "clear")
            {
                var player = Player.m_localPlayer;
                // With no local player nothing is cleared, and the line still prints with a count
                // of 0.
                int cleared = player != null ? DevHelpers.ClearMonsters(player.transform.position, 60f, false) : 0;
                BuildCommand.Print($"vc_world: {cleared} monsters within 60 m removed (settlers, players and tame animals stay)");
                return;
            }
            if (command == "defeated")
            {
                // each boss's key is 'defeated_' and its name as given
                var keys = args.Skip(1).Select(a => "defeated_" + a.ToLowerInvariant()).ToList();
                foreach (string key in keys) zones.SetGlobalKey(key);
                BuildCommand.Print("vc_world: bosses beaten now: " + string.Join(", ",
                    keys.Where(k => zones.GetGlobalKey(k)).Select(k => k.Substring(9))));
                return;
            }
            if (command.Length > 0)
            {
                // Any value other than on or off, a missing one included, stops here before a key
                // is touched.
                if (setting != "on" && setting != "off")
                {
                    BuildCommand.Print("vc_world: say on or off, e.g. 'vc_world peace on'");
                    return;
                }
                // not a test world: on and off are both refused — this is a game's own world, and these
                // switches are for the worlds that are thrown out afterwards
                if (!TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
                {
                    BuildCommand.Print("vc_world: only in a test world (its name must start with VCTest); this is " + ZNet.instance.GetWorldName());
                    return;
                }
                bool on = setting == "on";
                switch (command)
                {
                    // Peace is a single key: present means on.
                    case "peace": Key(zones, GlobalKeys.PassiveMobs, on); break;
                    case "raids":
                        // Raids on removes the EventRate key, while off stores a rate of 0. The
                        // status line below reads raids as on unless that key holds 0 or less.
                        if (on) zones.RemoveGlobalKey(GlobalKeys.EventRate);
                        else zones.SetGlobalKey(GlobalKeys.EventRate, 0f);
                        break;
                    case "build":
                        // Build sets or removes both keys together, and the status line calls it
                        // on only when both are present.
                        Key(zones, GlobalKeys.AllPiecesUnlocked, on);
                        Key(zones, GlobalKeys.NoBuildCost, on);
                        break;
                    case "safe":
                        // Safe pairs keeping equipment on death with a skill reduction rate of 0,
                        // and turning it off removes both keys.
                        Key(zones, GlobalKeys.DeathKeepEquip, on);
                        if (on) zones.SetGlobalKey(GlobalKeys.SkillReductionRate, 0f);
                        else zones.RemoveGlobalKey(GlobalKeys.SkillReductionRate);
                        break;
                    // An unknown setting name returns here, without the status line.
                    default:
                        BuildCommand.Print($"vc_world: no setting called '{command}' (peace, raids, build, safe)");
                        return;
                }
            }
            // The status is read back from the keys themselves, so it also shows settings made
            // some other way.
            bool peace = zones.GetGlobalKey(GlobalKeys.PassiveMobs);
            bool raids = !(zones.GetGlobalKey(GlobalKeys.EventRate, out float r1) && r1 <= 0f);
            bool build = zones.GetGlobalKey(GlobalKeys.AllPiecesUnlocked) && zones.GetGlobalKey(GlobalKeys.NoBuildCost);
            bool safe = zones.GetGlobalKey(GlobalKeys.DeathKeepEquip)
                & (zones.GetGlobalKey(GlobalKeys.SkillReductionRate, out float r2) && r2 <= 0f);
            BuildCommand.Print($"vc_world: peace {OnOff(peace)}, raids {OnOff(raids)}, build {OnOff(build)}, safe {OnOff(safe)}");
        }

        private static void Key(ZoneSystem zones, GlobalKeys key, bool on)
        {
            // Sets the key when on and removes it when off, so an off switch leaves no key behind.
            if (on) zones.SetGlobalKey(key);
            else zones.RemoveGlobalKey(key);
        }

        private static string OnOff(bool on) => on ? "on" : "off";

        // Set while a reground or dig is running, so a second one waits for it
        private static bool s_regrounding;

        /// <summary>
        /// Levels a disc round at to the generator's height there, less depth, and then reports. It
        /// refuses outright when any spot of the disc isn't loaded, and only after that check does
        /// it set s_regrounding, so a refused run leaves the flag untouched.
        /// </summary>
        private static IEnumerator Reground(Vector3 at, float radius, float depth)
        {
            string verb = depth > 0f ? "dig" : "reground";
            // The target comes from the world generator's height at the centre, not from the
            // current ground, so earlier digs or levelling don't shift it.
            float ownGround = WorldGenerator.instance.GetHeight(at.x, at.z);
            float height = ownGround - depth; // where the ground is left; a dig's is a metre under it
            var centre = new GroundPoint(at.x, at.z);
            // This first measure gives the 'before' figure and the unloaded count; its still-off
            // count is discarded.
            float before = MaxOff(at, radius, height, out int unmeasured, out _);
            if (unmeasured > 0)
            {
                BuildCommand.Print($"vc_world: {verb} within {radius:0} m of ({at.x:0}, {at.z:0}): nothing levelled, {unmeasured} spots not loaded here: come nearer");
                yield break;
            }
            s_regrounding = true; // 'vc_world reground', again or at another spot, had better wait until this one is done
            int passes = 0, levelled = 0, stuck = 0;
            int stones = 0;
            // terrain with no owner, claimed while levelling
            var claimed = new HashSet<ZDOID>();
            // If the ground is already within 5 cm, the loop never runs: passes stays 0, nothing
            // is levelled, and the passes check below removes no item.
            float lastOff = before;
            try
            {
                // at most three passes; a pass is done once nothing measured is off by more than 5 cm
                while (lastOff > 0.05f && passes < 3)
                {
                    // the spots are levelled batch by batch, with a pause after each
                    passes++;
                    // Each batch is levelled within one frame, and the coroutine then waits 0.4 s.
                    // After the whole pass it waits 2 s and measures again, which also refreshes
                    // unmeasured and stuck for the report.
                    foreach (var batch in WalkCheck.LevelBatches(centre, radius, 2.6f))
                    {
                        // Ownerless terrain is claimed before every batch, out to the radius plus
                        // 4.6 m. The HashSet counts each zone once across all batches and passes.
                        ClaimGround(at, radius + 2.6f + 2f, claimed);
                        foreach (var p in batch)
                        {
                            // Batch points farther than radius + 1.9 m from the centre are
                            // skipped, compared as squares so no square root is taken; at radius
                            // 14 the limit is 15.9 m.
                            if ((p.X - at.x) * (p.X - at.x) + (p.Z - at.z) * (p.Z - at.z) > (radius + 1.9f) * (radius + 1.9f)) continue;
                            GroundShaper.Level(new Vector3(p.X, height, p.Z));
                            levelled++;
                        }
                        yield return new WaitForSeconds(0.4f);
                    }
                    yield return new WaitForSeconds(2f);
                    lastOff = MaxOff(at, radius, height, out unmeasured, out stuck);
                }
                // every stone the levelling turned up within a margin past the radius is taken away
                var margin = radius + 2.6f + 2f;
                // Every ItemDrop within the margin is destroyed, whatever item it is, and counted
                // as a stone.
                foreach (var item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    if (item == null || passes == 0) continue;
                    if (Utils.DistanceXZ(item.transform.position, at) > margin) continue;
                    var zn = item.GetComponent<ZNetView>();
                    if (zn == null || !zn.IsValid()) continue;
                    zn.ClaimOwnership();
                    ZNetScene.instance.Destroy(item.gameObject);
                    stones++;
                }
            }
            finally
            {
                // Cleared when the run ends or throws, so one failed run doesn't block later
                // regrounds.
                s_regrounding = false;
            }
            // Invariant formatting keeps the decimal point a dot in the report, whatever the
            // locale.
            string ground = depth > 0f ? FormattableString.Invariant($"to {depth:0.00} m under the world's own ({height:0.00})") : FormattableString.Invariant($"to the world's own {height:0.00}");
            // Each optional part appears only when its count is above zero; HeldBy and WorstSpots
            // run only if spots are still off after the last pass.
            BuildCommand.Print(FormattableString.Invariant($"vc_world: {verb} within {radius:0} m of ({at.x:0}, {at.z:0}): {ground} in {passes} passes ")
                + FormattableString.Invariant($"({levelled} levellings; off by up to {before:0.00} m before, {lastOff:0.00} m after; {stuck} spots still off by more than 5 cm)")
                + (stones > 0 ? $", {stones} stones it turned up taken away" : "")
                + (claimed.Count > 0 ? $", {claimed.Count} zones' ground with no owner taken while levelling" : "")
                + (unmeasured > 0 ? $", {unmeasured} spots not loaded here: come nearer" : "")
                + (stuck > 0 ? HeldBy(at, radius + 2.6f) + WorstSpots(at, radius, height) : ""));
        }

        // the terrain around with no owner is claimed, so the levelling is saved with it
        private static void ClaimGround(Vector3 at, float reach, HashSet<ZDOID> claimed)
        {
            foreach (var terrain in Object.FindObjectsByType<TerrainComp>(FindObjectsSortMode.None))
            {
                // Only terrain whose position lies within reach plus 46 m on the ground plane is
                // looked at.
                if (terrain == null || Utils.DistanceXZ(terrain.transform.position, at) > reach + 46f) continue;
                var zn = terrain.GetComponent<ZNetView>();
                // Terrain this client already owns, or that has any owner, is skipped, so only
                // ownerless terrain is claimed and has its id recorded.
                if (zn == null || !zn.IsValid() || zn.IsOwner() || zn.GetZDO().HasOwner()) continue;
                zn.ClaimOwnership();
                claimed.Add(zn.GetZDO().m_uid);
            }
        }

        // the spots still off after the passes: their extent and the three worst
        private static string WorstSpots(Vector3 at, float radius, float height)
        {
            // Walks the same 1 m grid over the disc as MaxOff and keeps the spots more than 5 cm
            // off the target, with the ground height found stored in y.
            var bad = new List<Vector3>(); // (x, ground height, z)
            for (float dx = -radius; dx <= radius + 0.01f; dx++)
            {
                for (float dz = -radius; dz <= radius + 0.01f; dz++)
                {
                    if (dx * dx + dz * dz > radius * radius + 0.01f) continue;
                    var spot = new Vector3(at.x + dx, height + 50f, at.z + dz);
                    // Unloaded spots are skipped here instead of counted, so the extent covers
                    // loaded ground only.
                    if (Heightmap.FindHeightmap(spot) == null) continue;
                    if (!ZoneSystem.instance.GetGroundHeight(spot, out float h) || Mathf.Abs(h - height) <= 0.05f) continue;
                    bad.Add(new Vector3(spot.x, h, spot.z));
                }
            }
            if (bad.Count == 0) return "";
            // onWorld counts the off spots where the generator's own height also differs from the
            // target by more than 5 cm.
            int onWorld = bad.Count(p => Mathf.Abs(WorldGenerator.instance.GetHeight(p.x, p.z) - height) > 0.05f);
            // The extent is the bounding box of the off spots, and the worst three are ranked by
            // how far their ground lies from the target.
            var sample = FormattableString.Invariant($"({bad.Min(p => p.x):0}, {bad.Min(p => p.z):0}) to ({bad.Max(p => p.x):0}, {bad.Max(p => p.z):0}), {onWorld} of {bad.Count} where the world's own ground is off too; worst: ")
                + string.Join(", ", bad.OrderByDescending(p => Mathf.Abs(p.y - height)).Take(3)
                    .Select(p => FormattableString.Invariant($"({p.x:0}, {p.z:0}) at {p.y:0.00}, the world's own {WorldGenerator.instance.GetHeight(p.x, p.z):0.00}")));
            var worst = bad.OrderByDescending(p => Mathf.Abs(p.y - height)).First();
            return "; off spots from " + sample + $"; at the worst, {FlatTestWorld.CompilersAt(worst)}";
        }

        // the ground-shaping pieces within reach, by kind, with the nearest of each
        private static string HeldBy(Vector3 at, float reach)
        {
            // Modifiers are sorted nearest first before grouping, and GroupBy keeps that order, so
            // each group's first entry is its nearest.
            var near = TerrainModifier.GetAllInstances().Where(m => m != null && Utils.DistanceXZ(m.transform.position, at) <= reach).OrderBy(m => Utils.DistanceXZ(m.transform.position, at)).ToList();
            if (near.Count == 0) return "; no ground-shaping piece within reach";
            var names = near.GroupBy(m => Utils.GetPrefabName(m.gameObject)).Select(g => FormattableString.Invariant($"{g.Key} x{g.Count()} (nearest at {g.First().transform.position.x:0}, {g.First().transform.position.z:0})"));
            return "; ground-shaping pieces within reach: " + string.Join(", ", names);
        }

        // how far the ground within the radius is off the height at worst; off by more than 5 cm counts as still off
        private static float MaxOff(Vector3 at, float radius, float height, out int unloaded, out int stillOff)
        {
            float worst = 0f;
            unloaded = stillOff = 0;
            for (float dx = -radius; dx <= radius + 0.01f; dx++)
            {
                for (float dz = -radius; dz <= radius + 0.01f; dz++)
                {
                    if (dx * dx + dz * dz > radius * radius + 0.01f) continue;
                    // Ground is probed from 50 m above the target height at each spot.
                    var spot = new Vector3(at.x + dx, height + 50f, at.z + dz);
                    // A spot with no heightmap or no ground height counts as unloaded and takes no
                    // part in the worst figure.
                    if (Heightmap.FindHeightmap(spot) == null || !ZoneSystem.instance.GetGroundHeight(spot, out float h))
                    {
                        unloaded++;
                        continue;
                    }
                    float off = Mathf.Abs(h - height);
                    worst = Mathf.Max(worst, off);
                    if (off > 0.05f) stillOff++;
                }
            }
            // With every spot unloaded the result is 0, which is why Reground checks the unloaded
            // count before trusting it.
            return worst;
        }
    }
}
