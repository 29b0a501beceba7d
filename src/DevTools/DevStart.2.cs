using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using VikingColonies.Config;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Runtime test helpers behind config (optional): skip the splash screen and auto-start a test world.
    /// Manual launch is unchanged.
    /// </summary>
    internal static class DevStart
    {
        private static bool s_autoStarted;

        /// <summary>
        /// Auto-start needs both a world and a character name; whitespace alone counts as empty.
        /// </summary>
        private static bool AutoStartWanted =>
            ColonyConfig.AutoStartWorld.Value.Trim().Length > 0 &&
            ColonyConfig.AutoStartCharacter.Value.Trim().Length > 0;

        /// Replacement for TryPlayIntroCinematic when the intro is skipped (empty coroutine).
        private static IEnumerator Nothing()
        {
            // An empty coroutine, so the menu waits on nothing.
            yield break;
        }

        /// Logs in and starts the configured world, once the main menu is up.
        private static IEnumerator AutoStart(FejdStartup menu)
        {
            string world = ColonyConfig.AutoStartWorld.Value.Trim();
            string character = ColonyConfig.AutoStartCharacter.Value.Trim();
            // Only a test world is started (or made); anywhere else, not started.
            if (!TestWorlds.IsTestWorld(world))
            {
                Log.Warn("Auto-start: '" + world + "' isn't a test world (its name must start with VCTest); not started");
                yield break;
            }
            // Let the menu settle before driving it.
            yield return new WaitForSecondsRealtime(1.5f);

            // Log in: the same steps the menu uses.
            Traverse menuT = Traverse.Create(menu);
            // The menu's own handlers are called in the order a player clicks them, with short
            // real-time waits so each screen can come up.
            menuT.Method("OnStartGame").GetValue();
            yield return new WaitForSecondsRealtime(0.5f);

            var profiles = menuT.Field("m_profiles").GetValue<List<PlayerProfile>>();
            // The character is matched by shown name or file name, ignoring case.
            PlayerProfile profile = profiles?.Find(p =>
                string.Equals(p.GetName(), character, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.GetFilename(), character, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
            {
                Log.Warn($"Auto-start: no character called '{character}'; pick one yourself");
                yield break;
            }
            // Selection is by file name, since two profiles can share a shown name.
            menuT.Method("SetSelectedProfile", new Type[] { typeof(string) })
                .GetValue(new object[] { profile.GetFilename() });
            menuT.Method("OnCharacterStart").GetValue();
            yield return new WaitForSecondsRealtime(0.5f);

            // Choose the world, then start it.
            menuT.Method("UpdateWorldList", new Type[] { typeof(bool) }).GetValue(new object[] { true });
            var worlds = menuT.Field("m_worlds").GetValue<List<World>>();
            // World names are matched exactly, case included.
            int index = worlds?.FindIndex(w => w.m_name == world) ?? -1;
            if (index < 0)
            {
                // Unknown name: a fresh world of that name (of the same land as the VCTest world,
                // or else another test world) is made for it.
                World likeVcTest = worlds?.FirstOrDefault(w => w != null && w.m_name == "VCTest") ??
                              worlds?.FirstOrDefault(w => w != null && TestWorlds.IsTestWorld(w.m_name));
                World made = World.GetCreateWorld(world, FileHelpers.FileSource.Legacy);
                if (made != null && likeVcTest != null)
                {
                    made.m_seedName = likeVcTest.m_seedName;
                    made.m_seed = likeVcTest.m_seed;
                }
                // Saved to disk before the list is refreshed; without the save the new world would
                // not be listed and the start would stop below.
                made?.SaveWorldFWLData(DateTime.Now);
                Log.Event($"Auto-start: made the test world '{world}' (seed {made?.m_seedName}" +
                          $"{(likeVcTest != null ? $", the land of {likeVcTest.m_name}" : "")})");

                // The index is looked up again, since the list now holds the new world.
                menuT.Method("UpdateWorldList", new Type[] { typeof(bool) }).GetValue(new object[] { true });
                worlds = menuT.Field("m_worlds").GetValue<List<World>>();
                index = worlds?.FindIndex(w => w.m_name == world) ?? -1;
            }
            // Reached when the world could not be made or saved.
            if (index < 0)
            {
                Log.Warn($"Auto-start: no world called '{world}'; pick one yourself");
                yield break;
            }
            // The second argument is passed as false.
            menuT.Method("SetSelectedWorld", new Type[] { typeof(int), typeof(bool) })
                .GetValue(new object[] { index, false });

            Log.Event($"Auto-start: {profile.GetName()} into {world}");
            menuT.Method("OnWorldStart").GetValue();
        }

        /// <summary>Skips the intro cinematic when skipIntro is true or an auto-start is wanted.</summary>
        [HarmonyPatch]
        private static class SkipIntroHook
        {
            [HarmonyPatch(typeof(FejdStartup), "TryPlayIntroCinematic")]
            [HarmonyPrefix]
            private static bool SkipIntro(ref IEnumerator __result)
            {
                // Returning true lets the game play its intro as usual.
                if (!ColonyConfig.SkipIntro.Value && !AutoStartWanted) return true; // normal run
                __result = Nothing();
                // __result replaces the cinematic coroutine with one that ends at once.
                return false; // skip original
            }
        }

        /// <summary>Logs with certainty that the player is in the world (OnSpawned has run).</summary>
        [HarmonyPatch]
        private static class SpawnedHook
        {
            [HarmonyPatch(typeof(Player), "OnSpawned")]
            [HarmonyPostfix]
            private static void AfterSpawned(Player __instance)
            {
                // OnSpawned also runs for other players; only the local one is logged.
                if (__instance == Player.m_localPlayer)
                {
                    Log.Event("The player is in the world (" + (ZNet.instance != null ? ZNet.instance.GetWorldName() : "?") + ")");
                }
            }
        }
        /// <summary>Starts the auto-start once, when the main menu is up.</summary>
        [HarmonyPatch]
        private static class AfterMenuStartHook
        {
            [HarmonyPatch(typeof(FejdStartup), "Start")]
            [HarmonyPostfix]
            private static void AfterMenuStart(FejdStartup __instance)
            {
                // Start runs again each time the main menu is shown, as after a logout; the flag
                // makes the auto-start happen only once per game run.
                if (s_autoStarted || !AutoStartWanted) return;
                s_autoStarted = true;

                __instance.StartCoroutine(AutoStart(__instance));
            }
        }
    }

    /// <summary>
    /// 'vc_spawninfo': says what a player waiting to appear waits for (the start location's
    /// temple, Game.FindSpawnPoint): the marker the game placed itself, whether the locations
    /// were generated, each location's own flags, and whether the area is ready at the
    /// marker. Reads only, and runs in the menu too.
    /// </summary>
    internal sealed class SpawnInfoCommand : ConsoleCommand
    {
        public override string Name => "vc_spawninfo";
        public override string Help => "VikingColonies (test tools): 'vc_spawninfo' says what a player waiting to appear waits for";
        /// <summary>
        /// Not a cheat, so it runs in the menu and in worlds without cheats.
        /// </summary>
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            var lines = new List<string>();

            ZoneSystem zoneSystem = ZoneSystem.instance;
            string start = Game.instance != null ? Game.instance.m_StartLocation : "?";
            if (zoneSystem == null)
            {
                lines.Add("no ZoneSystem");
            }
            else
            {
                // The locations, their flags, and where the game says the area to spawn is.
                Traverse zoneT = Traverse.Create(zoneSystem);
                // The marker is the start location's icon; without it the game has no spot to
                // spawn at.
                bool hasMarker = zoneSystem.GetLocationIcon(start, out Vector3 spawnArea);
                lines.Add($"start '{start}': marker {(hasMarker ? spawnArea.ToString() : "none")}; " +
                          $"locations generated {zoneT.Property("LocationsGenerated").GetValue<bool>()}; " +
                          $"instances {zoneT.Field("m_locationInstances").GetValue<System.Collections.IDictionary>()?.Count}; " +
                          $"icons {zoneT.Field("m_locationIcons").GetValue<System.Collections.IDictionary>()?.Count}");
                // With no instance table, no location line is written.
                foreach (object instance in zoneT.Field("m_locationInstances").GetValue<System.Collections.IDictionary>()?.Values
                         ?? new object[0])
                {
                    Traverse instanceT = Traverse.Create(instance);
                    ZoneSystem.ZoneLocation location = instanceT.Field("m_location").GetValue<ZoneSystem.ZoneLocation>();
                    lines.Add($"  {location?.m_prefabName} at {instanceT.Field("m_position").GetValue<Vector3>()}, " +
                              $"placed {instanceT.Field("m_placed").GetValue<bool>()}, " +
                              $"icon always {location?.m_iconAlways}, icon when placed {location?.m_iconPlaced}");
                }
                if (hasMarker && ZNetScene.instance != null)
                {
                    // Checked two metres above the marker.
                    lines.Add($"area ready at the marker: {ZNetScene.instance.IsAreaReady(spawnArea + Vector3.up * 2f)}; " +
                              $"zone loaded: {zoneSystem.IsZoneLoaded(spawnArea)}");
                }
            }

            // The respawn machinery of Game.UpdateRespawn.
            if (Game.instance != null)
            {
                Traverse gameT = Traverse.Create(Game.instance);
                PlayerProfile profile = gameT.Field("m_playerProfile").GetValue<PlayerProfile>();
                lines.Add($"request respawn {gameT.Field("m_requestRespawn").GetValue<bool>()}, " +
                          $"waited {gameT.Field("m_respawnWait").GetValue<float>():0} s, " +
                          $"logout point {profile?.HaveLogoutPoint()}, custom spawn {profile?.HaveCustomSpawnPoint()}, " +
                          $"player {Player.m_localPlayer != null}");
            }

            foreach (string line in lines) Construction.BuildCommand.Print("vc_spawninfo: " + line);
        }
    }
}
