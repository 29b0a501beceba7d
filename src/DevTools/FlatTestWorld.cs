/*
 * Turns designated test worlds into one flat meadow by patching world generation with Harmony, and
 * reports on their terrain edits. Every generation hook reads one shared flag, which the postfix
 * on WorldGenerator.Initialize sets, so the hooks only act once a world has been initialised. The
 * biome and height postfixes overwrite results, and the vegetation and location prefixes skip the
 * game's code. Location generation registers only the start location. Both diagnostics find the
 * terrain compiler ZDOs, decompress their saved data and walk its per-vertex records, and the
 * console command starts the flee-from-fire coroutine.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VC = VikingColonies.Core;
using GC = VikingColonies.Core.GroundCheck;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Makes the flat test world one meadow <see cref="Height"/> metres up and level everywhere, with no vegetation,
    /// and with the start as the only location.
    /// </summary>
    internal static class FlatTestWorld
    {
        internal const float Height = 40f;

        /// <summary>
        /// Written only by the Initialize postfix and read by every hook; volatile makes a write
        /// visible to reads on other threads.
        /// </summary>
        private static volatile bool s_on;

        /// <summary>
        /// Whether the world being played is the flat test world.
        /// </summary>
        internal static bool On => s_on;

        /// <summary>
        /// Reports the terrain compilers of the zone this spot is in: what their saved data and the loaded ones hold
        /// at the vertex under the spot, and the heightmap there.
        /// </summary>
        internal static string CompilersAt(Vector3 spot)
        {
            // Without a ZDO manager or zone system there are no compilers to find, so a short
            // message is returned instead.
            if (ZDOMan.instance == null || ZoneSystem.instance == null) { return "compilers: no world"; }
            Vector2s zone = ZoneSystem.GetZone(spot);
            Vector3 center = ZoneSystem.GetZonePos(zone);
            // The compiler prefab name comes from any loaded heightmap, with a fixed name as the
            // fallback when none is loaded yet.
            Heightmap anyHeightmap = Heightmap.GetAllHeightmaps().FirstOrDefault(h => h != null && h.m_terrainCompilerPrefab != null);
            string compilerName = anyHeightmap != null ? anyHeightmap.m_terrainCompilerPrefab.name : "_TerrainCompiler";
            List<ZDO> all = new List<ZDO>();
            int sector = 0;
            // Each call scans more sectors, advances sector and appends matches to all; it returns
            // true once the scan is complete, so the empty loop just repeats the call until then.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(compilerName, all, ref sector)) { }
            List<string> lines = new List<string>();
            // Only compilers whose own position falls in the spot's zone are reported.
            foreach (ZDO controlling in all.Where(z => ZoneSystem.GetZone(z.GetPosition()) == zone))
            {
                string ops = "never changed";
                // A null array means this compiler has never saved changes, and the "never
                // changed" text stands.
                byte[] data = controlling.GetByteArray(ZDOVars.s_TCData, null);
                if (data != null)
                {
                    try
                    {
                        // The package starts with a version, an operation count, a vector and a
                        // float (both skipped here) and the vertex count, then one record per
                        // vertex.
                        ZPackage pkg = new ZPackage(Utils.Decompress(data));
                        int opVersion = pkg.ReadInt();
                        int opCount = pkg.ReadInt();
                        pkg.ReadVector3();
                        pkg.ReadSingle();
                        int vertexCount = pkg.ReadInt();
                        // The vertices form a square grid of (width+1)² points, e.g. 4225 vertices
                        // gives sqrt 65, so width 64.
                        int width = (int)Mathf.Round(Mathf.Sqrt(vertexCount)) - 1;
                        // The spot's offset from the compiler centre, plus half the width, gives
                        // the grid column at one step per metre: 10 m east with width 64 gives
                        // gridX 42.
                        int gridX = (int)Mathf.Round(spot.x - controlling.GetPosition().x + width / 2f);
                        int gridZ = (int)Mathf.Round(spot.z - controlling.GetPosition().z + width / 2f);
                        // Row-major index: with gridZ 40 and width 64 it is 40*65+42 = 2642.
                        int index = gridZ * (width + 1) + gridX;
                        float heightAtSpot = 0f, smoothAtSpot = 0f;
                        bool changedAtSpot = false;
                        // A record is a bool, followed by two floats only when modified, so
                        // records vary in size and must all be read in order. A short package
                        // throws here and the compiler is reported unread.
                        for (int i = 0; i < vertexCount; i++)
                        {
                            bool modified = pkg.ReadBool();
                            float level = modified ? pkg.ReadSingle() : 0f;
                            float smooth = modified ? pkg.ReadSingle() : 0f;
                            if (i == index) { changedAtSpot = modified; heightAtSpot = level; smoothAtSpot = smooth; }
                        }
                        // The column is checked on its own because a column past the row end can
                        // still give an index in range. For example, gridX 66 with gridZ 0 and
                        // width 64 gives index 66, a vertex in the next row.
                        if (index < 0 || index >= vertexCount || gridX < 0 || gridX > width)
                        {
                            ops = System.FormattableString.Invariant($"v{opVersion}, {opCount} ops, vertex ({gridX}, {gridZ}) out of range");
                        }
                        else
                        {
                            ops = System.FormattableString.Invariant($"v{opVersion}, {opCount} ops, vertex ({gridX}, {gridZ}) {(changedAtSpot ? "changed" : "unchanged")} level {heightAtSpot:0.00} smooth {smoothAtSpot:0.00}");
                        }
                    }
                    catch (System.Exception exception)
                    {
                        // Only the exception type is shown, keeping each line short.
                        ops = "unread (" + exception.GetType().Name + ")";
                    }
                }
                // The compiler counts as loaded when the scene has a live instance for this ZDO.
                bool inWorldList = ZNetScene.instance != null && ZNetScene.instance.FindInstance(controlling) != null;
                lines.Add(System.FormattableString.Invariant($"ZDO {controlling.m_uid} at ({controlling.GetPosition().x:0}, {controlling.GetPosition().z:0}) owner {(controlling.IsOwner() ? "us" : controlling.GetOwner().ToString())}, {(inWorldList ? "loaded" : "not loaded")}: {ops}"));
            }
            // The loaded TerrainComp objects in the same zone are compared with the saved data
            // above, since memory can differ from what was last saved.
            List<TerrainComp> loaded = Object.FindObjectsByType<TerrainComp>(FindObjectsSortMode.None).Where(c => c != null && ZoneSystem.GetZone(c.transform.position) == zone).ToList();
            foreach (TerrainComp comp in loaded)
            {
                try
                {
                    // Width and the delta arrays are private fields, read by reflection. The same
                    // centre-plus-half-width grid mapping is used as for the saved data.
                    Traverse compTraverse = Traverse.Create(comp);
                    int loadedWidth = compTraverse.Field("m_width").GetValue<int>();
                    float[] loadedLevel = compTraverse.Field("m_levelDelta").GetValue<float[]>();
                    float[] loadedSmooth = compTraverse.Field("m_smoothDelta").GetValue<float[]>();
                    bool[] loadedModified = compTraverse.Field("m_modifiedHeight").GetValue<bool[]>();
                    int loadedX = (int)Mathf.Round(spot.x - comp.transform.position.x + loadedWidth / 2f);
                    int loadedIndex = (int)Mathf.Round(spot.z - comp.transform.position.z + loadedWidth / 2f) * (loadedWidth + 1) + loadedX;
                    // Indexing is attempted only when all three arrays were read and the index
                    // lies within the level array.
                    bool loadedInside = loadedLevel != null && loadedSmooth != null && loadedModified != null && loadedIndex >= 0 && loadedIndex < loadedLevel.Length;
                    ZNetView view = comp.GetComponent<ZNetView>();
                    lines.Add(System.FormattableString.Invariant($"loaded comp at ({comp.transform.position.x:0}, {comp.transform.position.z:0}) {(view != null && view.IsValid() ? (view.IsOwner() ? "ours" : "not ours") : "no view")}, ") + (loadedInside ? System.FormattableString.Invariant($"in memory {(loadedModified[loadedIndex] ? "changed" : "unchanged")} level {loadedLevel[loadedIndex]:0.00} smooth {loadedSmooth[loadedIndex]:0.00}") : "vertex out of range"));
                }
                catch (System.Exception exception)
                {
                    lines.Add("loaded comp unread (" + exception.GetType().Name + ")");
                }
            }
            Heightmap heights = Heightmap.FindHeightmap(spot);
            // The ZDO count is taken again with the zone filter, so it counts only this zone's
            // compilers, not every compiler in the world.
            return System.FormattableString.Invariant($"compilers of zone ({zone.x}, {zone.y}) centred ({center.x:0}, {center.z:0}): {all.Count(z => ZoneSystem.GetZone(z.GetPosition()) == zone)} ZDOs, {loaded.Count} loaded; ") + string.Join("; ", lines) + (heights != null ? System.FormattableString.Invariant($"; heightmap at ({heights.transform.position.x:0}, {heights.transform.position.z:0}) {(heights.IsDistantLod ? "distant" : "near")}") : "; no heightmap");
        }

        /// <summary>
        /// Reads the saved terrain changes of every terrain compiler in the world and checks them against <see cref="Height"/>.
        /// </summary>
        internal static string CheckGround(int shown = 5)
        {
            // A missing network instance leaves the world name as "?".
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "?";
            // With no ZDO manager the check cannot run, so the report says so.
            if (ZDOMan.instance == null) { return $"Flat test world: ground check of {world}: not read, no world loaded"; }
            Heightmap anyHeightmap = Heightmap.GetAllHeightmaps().FirstOrDefault(h => h != null && h.m_terrainCompilerPrefab != null);
            string compilerName = anyHeightmap != null ? anyHeightmap.m_terrainCompilerPrefab.name : "_TerrainCompiler";
            List<ZDO> all = new List<ZDO>();
            int sector = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(compilerName, all, ref sector)) { }
            List<GC.Zone> zones = new List<GC.Zone>();
            int unread = 0;
            foreach (ZDO controlling in all)
            {
                byte[] data = controlling.GetByteArray(ZDOVars.s_TCData, null);
                // Compilers that never saved changes add no zone to the check.
                if (data == null) { continue; }
                try
                {
                    ZPackage pkg = new ZPackage(Utils.Decompress(data));
                    pkg.ReadInt();
                    pkg.ReadInt();
                    pkg.ReadVector3();
                    pkg.ReadSingle();
                    int vertexCount = pkg.ReadInt();
                    // Vertices without a modified record keep level and smooth at zero.
                    float[] levelAt = new float[vertexCount];
                    float[] smoothAt = new float[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                    {
                        if (pkg.ReadBool()) { levelAt[i] = pkg.ReadSingle(); smoothAt[i] = pkg.ReadSingle(); }
                    }
                    Vector3 center = controlling.GetPosition();
                    // Each zone is keyed by its compiler's x and z centre, with its full
                    // per-vertex arrays.
                    zones.Add(new GC.Zone(center.x, center.z, levelAt, smoothAt));
                }
                catch (System.Exception)
                {
                    // A zone whose data fails to decompress or parse is counted, not checked, and
                    // the count goes into the report.
                    unread++;
                }
            }
            return GC.Line(world, Height, GC.Check(zones, 0.5f), unread, shown);
        }

        [HarmonyPatch]
        private static class InitializeHook
        {
            [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.Initialize))]
            [HarmonyPostfix]
            private static void AfterInitialize(World world)
            {
                // A null world or a name that is not a flat test world turns the flag off. This is
                // set on every initialisation, so loading a normal world after a flat one restores
                // normal generation.
                bool flat = world != null && VC.TestWorlds.IsFlatTestWorld(world.m_name);
                // The event is logged only when the flag turns on, not on every repeated
                // initialisation of the same flat world.
                if (flat && !s_on) { Log.Event($"Flat test world: '{world.m_name}' is one meadow {Height:0} m high, with no trees, rocks, rivers or ruins"); }
                s_on = flat;
            }
        }

        // Every GetBiome overload of the WorldGenerator that returns a biome.
        [HarmonyPatch]
        private static class BiomeHook
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Every declared GetBiome overload that returns a biome is patched, so all of them
                // agree on meadows.
                return AccessTools.GetDeclaredMethods(typeof(WorldGenerator)).Where(m => m.Name == nameof(WorldGenerator.GetBiome) && m.ReturnType == typeof(Heightmap.Biome)).Cast<MethodBase>();
            }

            private static void Postfix(ref Heightmap.Biome __result)
            {
                // The postfix runs after the original and replaces its answer, so every point
                // reports meadows.
                if (s_on) { __result = Heightmap.Biome.Meadows; }
            }
        }

        [HarmonyPatch]
        private static class HeightHook
        {
            [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeHeight))]
            [HarmonyPostfix]
            private static void Flat(ref float __result)
            {
                // Every height query gets the same value, which makes the ground level everywhere.
                if (s_on) { __result = Height; }
            }
        }

        [HarmonyPatch]
        private static class VegetationHook
        {
            [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
            [HarmonyPrefix]
            private static bool Skip()
            {
                // Returning false from a Harmony prefix skips the original method, so no
                // vegetation is placed while the flag is on.
                return !s_on;
            }
        }

        [HarmonyPatch]
        private static class LocationsHook
        {
            [HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
            [HarmonyPrefix]
            private static bool Skip()
            {
                // Location placement is skipped the same way.
                return !s_on;
            }
        }

        [HarmonyPatch]
        private static class GenerateLocationsHook
        {
            // Only the start location is registered, at the middle of the world.
            [HarmonyPatch(typeof(ZoneSystem), "GenerateLocationsIfNeeded")]
            [HarmonyPrefix]
            private static bool OnlyTheStart(ZoneSystem __instance)
            {
                // In other worlds the original runs unchanged.
                if (!s_on) { return true; }
                Traverse here = Traverse.Create(__instance);
                // Once locations are marked generated, later calls skip both the original and the
                // registration, so the start is registered only once.
                if (here.Property("LocationsGenerated").GetValue<bool>()) { return false; }
                // Without a Game instance the start location name falls back to a fixed name.
                string start = Game.instance != null ? Game.instance.m_StartLocation : "StartTemple";
                ZoneSystem.ZoneLocation at = here.Method("GetLocation", new System.Type[] { typeof(string) }).GetValue<ZoneSystem.ZoneLocation>(start);
                // The start is registered at the world origin, at the flat height. If the location
                // cannot be found, nothing is registered, but generation is still marked done.
                if (at != null) { here.Method("RegisterLocation", new System.Type[] { typeof(ZoneSystem.ZoneLocation), typeof(Vector3), typeof(bool) }).GetValue(at, new Vector3(0f, Height, 0f), true); }
                // Full progress and the generated flag tell the zone system that location
                // generation is finished.
                here.Field("m_generateLocationsProgress").SetValue(1f);
                here.Property("LocationsGenerated").SetValue(true);
                Log.Event("Flat test world: no locations but the start (" + (at != null ? start : "none found") + ") at the middle");
                return false;
            }
        }
    }

    /// <summary>
    /// vc_fleefiretest: runs the flee-from-fire test in a test world.
    /// </summary>
    internal sealed class FleeFireTestCommand : ConsoleCommand
    {
        public override string Name => "vc_fleefiretest";
        public override string Help => "VikingColonies (test worlds): a Town Hall here; its settlers put beyond the camp's fire pit with a Troll after them, six times: none of them stops in the fire or burns on the way to the hall. Removes what it made.";
        public override bool IsCheat => true;
        public override void Run(string[] args)
        {
            // The test needs a local player and a loaded test world; otherwise a message is
            // printed and nothing runs.
            Player self = Player.m_localPlayer;
            if (self == null || ZNet.instance == null || !VC.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName())) { Construction.BuildCommand.Print("vc_fleefiretest: test worlds only"); return; }
            // The test runs as a coroutine on the plugin instance, so it can wait across frames.
            Plugin.Instance.StartCoroutine(FleeFireTest.Run(self));
        }
    }
}
