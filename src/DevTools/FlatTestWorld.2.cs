using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// In a flat test world: only the start location, no vegetation, no other locations -
    /// one flat meadow.
    /// </summary>
    internal static class FlatTestWorld
    {
        internal const float Height = 40f;

        private static volatile bool s_on;

        internal static bool On => s_on;

        /// <summary>
        /// Decided when the world generator is initialized for a world; the log says "one meadow
        /// 40 m high" when it turns on.
        /// </summary>
        [HarmonyPatch]
        private static class InitializeHook
        {
            [HarmonyPatch(typeof(WorldGenerator), "Initialize")]
            [HarmonyPostfix]
            private static void AfterInitialize(World world)
            {
                // Logged only when it turns on, not for each later Initialize of the same flat
                // world.
                bool was = s_on;
                // Decided again for every world, so leaving a flat test world for another world
                // turns it off.
                s_on = world != null && TestWorlds.IsFlatTestWorld(world.m_name);
                if (s_on && !was)
                    Log.Event($"Flat test world: '{world.m_name}' is one meadow {Height:0} m high, with no trees, rocks, rivers or ruins");
            }
        }

        /// <summary>Whole land in the meadows (every GetBiome overload).</summary>
        [HarmonyPatch]
        private static class BiomeHook
        {
            /// <summary>
            /// Every GetBiome overload that returns a Biome is patched; missing one would let a
            /// part of the land keep its normal biome.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() =>
                AccessTools.GetDeclaredMethods(typeof(WorldGenerator))
                    .Where(m => m.Name == nameof(WorldGenerator.GetBiome) &&
                                m.ReturnType == typeof(Heightmap.Biome)).Cast<MethodBase>();

            private static void Postfix(ref Heightmap.Biome __result)
            {
                if (s_on) __result = Heightmap.Biome.Meadows;
            }
        }

        /// <summary>Flat at one height everywhere.</summary>
        [HarmonyPatch]
        private static class HeightHook
        {
            [HarmonyPatch(typeof(WorldGenerator), "GetBiomeHeight")]
            [HarmonyPostfix]
            private static void Flat(ref float __result)
            {
                // Every point gets the same height, 40 m, so the ground is level.
                if (s_on) __result = Height;
            }
        }

        /// <summary>No vegetation: no trees, no rocks.</summary>
        [HarmonyPatch]
        private static class VegetationHook
        {
            [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
            [HarmonyPrefix]
            private static bool Skip() => !s_on;
        }

        /// <summary>No locations placed in the zones.</summary>
        [HarmonyPatch]
        private static class LocationsHook
        {
            [HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
            [HarmonyPrefix]
            private static bool Skip() => !s_on;
        }

        /// <summary>
        /// The locations generated for a flat test world are the start location only,
        /// registered at the middle.
        /// </summary>
        [HarmonyPatch]
        private static class GenerateLocationsHook
        {
            [HarmonyPatch(typeof(ZoneSystem), "GenerateLocationsIfNeeded")]
            [HarmonyPrefix]
            private static bool OnlyTheStart(ZoneSystem __instance)
            {
                if (!s_on) return true;   // normal generation
                var zs = Traverse.Create(__instance);
                // Returns false so the generation never runs twice in one world.
                if (zs.Property("LocationsGenerated").GetValue<bool>()) return false;  // once
                // Without a Game instance the start location is named "StartTemple".
                string start = Game.instance != null ? Game.instance.m_StartLocation : "StartTemple";
                ZoneSystem.ZoneLocation location = zs.Method("GetLocation", new Type[] { typeof(string) }).GetValue<ZoneSystem.ZoneLocation>(start);
                if (location != null)
                {
                    zs.Method("RegisterLocation",
                        new Type[] { typeof(ZoneSystem.ZoneLocation), typeof(Vector3), typeof(bool) })
                      .GetValue(location, new Vector3(0f, Height, 0f), true);
                }
                // Progress is set to 1 and the flag to true, so the world does not wait for a
                // generation that never runs.
                zs.Field("m_generateLocationsProgress").SetValue(1f);
                zs.Property("LocationsGenerated").SetValue(true);
                Log.Event($"Flat test world: no locations but the start ({(location != null ? start : "none found")}) at the middle");
                return false;
            }
        }
    }
}
