/*
 * Drives the game's start menu so testing needs no clicks: Harmony hooks replace the intro
 * cinematic, and on each menu Start choose between a pending vc_reload, an auto-join from VC_JOIN,
 * or an auto-start into a test world. The chosen coroutine presses the menu's own private methods
 * through Traverse, with fixed realtime waits between steps. Static fields carry state across
 * scene loads: ReloadInto arms the next menu Start, s_autoStarted lets the configured start run
 * once per process, and s_joined and s_godWorld are read when the local player spawns. The spawn
 * hook enforces test worlds for joins and restores god mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.DevTools;

/// <summary>
/// Skips the intro and, from the start menu, either starts a test world with the configured character
/// or joins the server named in VC_JOIN, so that testing does not require going through the menu.
/// </summary>
internal static class DevStart
{
    /// <summary>
    /// Set once auto-join or auto-start has begun, so later returns to the menu (after a logout)
    /// don't start again; a pending vc_reload is checked before it and ignores it.
    /// </summary>
    private static bool s_autoStarted;
    /// <summary>
    /// World set by ReloadInto, read and cleared by the next menu Start, which hands it to
    /// AutoStart as the reload target.
    /// </summary>
    private static string s_reloadInto;
    /// <summary>
    /// Character for the reload; null or empty makes AutoStart fall back to the configured
    /// character.
    /// </summary>
    private static string s_reloadCharacter;
    /// <summary>
    /// World in which god mode is restored; the next local spawn clears it whichever world that is,
    /// so it acts at most once.
    /// </summary>
    private static string s_godWorld;
    /// <summary>
    /// Set just before JoinServer and not cleared here, so every later local spawn in this process
    /// gets the test-world check and god mode.
    /// </summary>
    private static bool s_joined;

    /// <summary>The server address to join on the way to the menu: the environment variable VC_JOIN ("x.y.z:port" / "x.y.z").</summary>
    private static string JoinWanted =>
        Environment.GetEnvironmentVariable("VC_JOIN") is { Length: > 0 } env ? env : null;

    /// <summary>The world and the character for the character on the way out (the console's vc_reload).</summary>
    internal static void ReloadInto(string world, string character, bool god)
    {
        s_reloadInto = world;
        s_reloadCharacter = character;
        // Stored as the world name rather than a flag, so god mode returns only if the next spawn
        // lands in that same world.
        s_godWorld = god ? world : null;
    }

    /// <summary>
    /// Whitespace-only values count as unset; AutoStart uses the same trimmed values.
    /// </summary>
    private static bool AutoStartWanted =>
        ColonyConfig.AutoStartWorld.Value.Trim().Length > 0 &&
        ColonyConfig.AutoStartCharacter.Value.Trim().Length > 0;

    /// <summary>Nothing to do: the cinematic is not started (only when a way of skipping it is on).</summary>
    private static IEnumerator Nothing()
    {
        // Ends on its first step, so the coroutine returned in place of the cinematic completes
        // immediately.
        yield break;
    }

    /// <summary>After a while, takes the god mode again on: something of the world switching can clear it.</summary>
    private static IEnumerator GodModeHeld(Player player)
    {
        // Realtime wait, unaffected by Time.timeScale; the god mode set at spawn is checked again
        // two seconds later.
        yield return new WaitForSecondsRealtime(2.0f);
        // Unity's == also treats a destroyed player as null, so a logout during the wait ends this
        // quietly.
        if (player == null) yield break;
        if (!player.InGodMode()) player.SetGodMode(true);
        // Logs the state read back after setting, showing whether the set held.
        Log.Event($"vc_reload: god mode on again ({player.InGodMode()})");
    }

    /// <summary>The index of the world called that: by name and folder first, then by name alone.</summary>
    private static int ByName(List<World> worlds, string world)
    {
        // Matching is exact and case-sensitive; returns -1 for a null list or no match.
        if (worlds == null) return -1;
        // Prefers an entry whose display name and folder both equal the target, so a renamed copy
        // in its own folder beats a same-named world stored elsewhere.
        int i = worlds.FindIndex(w => w != null && w.m_name == world && w.m_worldName == world);
        if (i < 0) i = worlds.FindIndex(w => w != null && w.m_name == world);
        return i;
    }

    /// <summary>
    /// Log on to the server at that address, as the character called that: on the way out of
    /// the menu, with the menu's own methods (what the Join button does).
    /// </summary>
    private static IEnumerator AutoJoin(FejdStartup menu, string target)
    {
        // On failure the third out value is what gets logged as the reason.
        if (!TestJoin.TryParse(target, out string host, out ushort port, out string parameter))
        {
            Log.Warn($"Auto-join: not joined: {parameter}");
            yield break;
        }
        // The menu hook only starts a join when this trimmed value is non-blank.
        string character = ColonyConfig.AutoStartCharacter.Value.Trim();

        // Fixed delays stand in for readiness checks: wait, press start, wait again, as a user
        // would.
        yield return new WaitForSecondsRealtime(1.5f);
        var menuT = Traverse.Create(menu);
        menuT.Method("OnStartGame").GetValue();
        yield return new WaitForSecondsRealtime(0.5f);

        var profiles = menuT.Field("m_profiles").GetValue<List<PlayerProfile>>();
        // Filename match first, then display name, both case-insensitive; the first hit of each
        // wins.
        var profile = profiles?.Find(p => string.Equals(p.GetFilename(), character, StringComparison.OrdinalIgnoreCase))
            ?? profiles?.Find(p => string.Equals(p.GetName(), character, StringComparison.OrdinalIgnoreCase));
        if (profile == null)
        {
            Log.Warn($"Auto-join: not joined: no character called '{character}'");
            yield break;
        }

        // VC_JOIN_AS renames the character and gives it a new player id before joining.
        string playerName = Environment.GetEnvironmentVariable("VC_JOIN_AS");
        // Renames only when VC_JOIN_AS is set and differs case-sensitively from the current name,
        // so the same name keeps the existing player id.
        if (!string.IsNullOrEmpty(playerName) && playerName != profile.GetName())
        {
            if (!TestJoin.ValidName(playerName))
            {
                Log.Warn($"Auto-join: not joined: '{playerName}' isn't a player's name (letters only, 3 to 15)");
                yield break;
            }
            // The id goes into a private field by reflection; the read-back after saving is the
            // only check that the write landed, and a mismatch stops the join.
            long id = Utils.GenerateUID();
            Traverse.Create(profile).Field("m_playerID").SetValue(id);
            profile.SetName(playerName);
            if (!profile.Save())
            {
                Log.Warn($"Auto-join: not joined: the new player {playerName} couldn't be saved");
                yield break;
            }
            if (profile.GetPlayerID() != id)
            {
                Log.Warn($"Auto-join: not joined: the new player {playerName} kept the old id (the game's field moved?)");
                yield break;
            }
            Log.Event($"Auto-join: a new player {profile.GetName()} (id {profile.GetPlayerID()}) in {profile.GetFilename()}");
        }

        // The menu selects by filename, the key the profile was found under.
        menuT.Method("SetSelectedProfile", new[] { typeof(string) }).GetValue(profile.GetFilename());
        menuT.Method("OnCharacterStart").GetValue();
        yield return new WaitForSecondsRealtime(0.5f);

        // Set before joining so the spawn hook treats this session as an auto-join.
        s_joined = true;
        Log.Event($"Auto-join: {profile.GetName()} joins the server at {host}:{port}");
        // Runs on Plugin.Instance rather than the menu, so its lifetime doesn't depend on the
        // menu's object.
        Plugin.Instance.StartCoroutine(AnswerPassword(Environment.GetEnvironmentVariable("VC_JOIN_PASSWORD")));
        menuT.Method("SetServerToJoin", new[] { typeof(ServerJoinData) }).GetValue(new ServerJoinData(new ServerJoinDataDedicated(host, port)));
        menuT.Method("JoinServer").GetValue();
    }

    /// <summary>
    /// Watch the attempt: the destination's password, when it asks one, gives the password; the connection
    /// failing, not getting itself made, or still not because of time, says so.
    /// </summary>
    private static IEnumerator AnswerPassword(string password)
    {
        // Deadline of 300 realtime seconds; with the half-second poll that is about 600 checks.
        float end = Time.realtimeSinceStartup + 300f;
        bool given = false;
        while (Time.realtimeSinceStartup < end)
        {
            // A local player means the spawn happened, so the watch ends silently.
            if (Player.m_localPlayer != null) yield break; // the login was made

            var status = ZNet.GetConnectionStatus();
            // TestJoin.Failed judges the status by its enum name; a non-null result is the reason
            // logged.
            string failed = TestJoin.Failed(status.ToString());
            if (failed != null)
            {
                Log.Warn($"Auto-join: not joined: {failed} ({status})");
                yield break;
            }

            var net = ZNet.instance;
            // given allows one answer only: if the box appears again after a wrong password, it is
            // left open until a failure status or the deadline.
            if (!given && net != null && Traverse.Create(net).Method("IsPasswordDialogShowing").GetValue<bool>())
            {
                // An empty VC_JOIN_PASSWORD counts as none.
                if (string.IsNullOrEmpty(password))
                {
                    Log.Warn("Auto-join: not joined: the server asks a password and this game was given none");
                    yield break;
                }
                Traverse.Create(net).Method("OnPasswordEntered", new[] { typeof(string) }).GetValue(password);
                Log.Event("Auto-join: the password given");
                given = true;
            }
            yield return new WaitForSecondsRealtime(0.5f);
        }

        var last = ZNet.GetConnectionStatus();
        // After the deadline, Connected is reported separately; otherwise ", no password box" is
        // added when no password was ever entered.
        if (last == ZNet.ConnectionStatus.Connected) Log.Warn("Auto-join: connected, but no player after 5 minutes");
        else Log.Warn($"Auto-join: not joined: no player after 5 minutes ({last}" + (given ? ")" : ", no password box)"));
    }

    /// <summary>
    /// again non-null marks a vc_reload; the world comes from it or from config, and AutoStart
    /// refuses any world TestWorlds.IsTestWorld rejects.
    /// </summary>
    private static IEnumerator AutoStart(FejdStartup menu, string again = null, string againCharacter = null)
    {
        string world = again ?? ColonyConfig.AutoStartWorld.Value.Trim();
        // againCharacter is used only on a reload and only when non-empty; otherwise the
        // configured character.
        string character = again != null && !string.IsNullOrEmpty(againCharacter)
            ? againCharacter : ColonyConfig.AutoStartCharacter.Value.Trim();
        if (!TestWorlds.IsTestWorld(world))
        {
            Log.Warn($"Auto-start: '{world}' isn't a test world (its name must start with VCTest); not started");
            yield break;
        }

        // Let the menu set itself up first.
        yield return new WaitForSecondsRealtime(1.5f);
        var menuT = Traverse.Create(menu);
        menuT.Method("OnStartGame").GetValue();
        yield return new WaitForSecondsRealtime(0.5f);

        var profiles = menuT.Field("m_profiles").GetValue<List<PlayerProfile>>();
        var profile = profiles?.Find(p => string.Equals(p.GetFilename(), character, StringComparison.OrdinalIgnoreCase))
            ?? profiles?.Find(p => string.Equals(p.GetName(), character, StringComparison.OrdinalIgnoreCase));
        if (profile == null)
        {
            Log.Warn($"Auto-start: no character called '{character}'; pick one yourself");
            yield break;
        }
        menuT.Method("SetSelectedProfile", new[] { typeof(string) }).GetValue(profile.GetFilename());
        menuT.Method("OnCharacterStart").GetValue();
        yield return new WaitForSecondsRealtime(0.5f);

        // Refreshes the menu's list so m_worlds reflects worlds on disk before the lookup.
        menuT.Method("UpdateWorldList", new[] { typeof(bool) }).GetValue(true);
        var worlds = menuT.Field("m_worlds").GetValue<List<World>>();
        // Three stages follow: an existing world by name, else a copy found by WorldCopy and
        // renamed, else a newly created world.
        int index = ByName(worlds, world);
        if (index < 0 && worlds != null)
        {
            // A world that WorldCopy picks is renamed to the test world's name.
            var entries = worlds.Select(w => w == null ? null : new WorldCopy.Entry(w.m_name, w.m_worldName,
                w.m_fileSource == FileHelpers.FileSource.Local)).ToList();
            int original = WorldCopy.CopyFor(world, entries);
            if (original >= 0)
            {
                var copy = worlds[original];
                string from = copy.m_name;
                // Renames the copy in place, sets the save number from that world, and writes its
                // metadata, then reloads the list so index refers to the fresh entries.
                copy.m_name = world;
                SaveSystem.SetSaveNumber(copy.SaveNumber());
                copy.SaveWorldFWLData(DateTime.Now);
                Log.Event($"Auto-start: the world copy '{world}' (a copy of '{from}') named as its folder");
                menuT.Method("UpdateWorldList", new[] { typeof(bool) }).GetValue(true);
                worlds = menuT.Field("m_worlds").GetValue<List<World>>();
                index = ByName(worlds, world);
            }
            else
            {
                // A folder of that name that holds a world of another name is not touched.
                var other = worlds.FirstOrDefault(w => w != null && w.m_worldName == world);
                if (other != null)
                {
                    Log.Warn($"Auto-start: the folder '{world}' holds the world '{other.m_name}', not a local test world named for it; not started");
                    yield break;
                }
            }
        }
        if (index < 0)
        {
            // A new test world, with the seed of an existing test world where there is one.
            var reference = worlds?.FirstOrDefault(w => w != null && w.m_name == "VCTest")
                ?? worlds?.FirstOrDefault(w => w != null && TestWorlds.IsTestWorld(w.m_name));
            // made may be null; the save and log are null-conditional, and the lookup after
            // refreshing decides whether to go on.
            var made = World.GetCreateWorld(world, FileHelpers.FileSource.Local);
            if (made != null && reference != null)
            {
                made.m_seedName = reference.m_seedName;
                made.m_seed = reference.m_seed;
            }
            made?.SaveWorldFWLData(DateTime.Now);
            Log.Event($"Auto-start: made the test world '{world}' (seed {made?.m_seedName}" + (reference != null ? $", the land of {reference.m_name}" : "") + ")");
            menuT.Method("UpdateWorldList", new[] { typeof(bool) }).GetValue(true);
            worlds = menuT.Field("m_worlds").GetValue<List<World>>();
            index = ByName(worlds, world);
        }
        if (index < 0)
        {
            Log.Warn($"Auto-start: no world called '{world}'; pick one yourself");
            yield break;
        }
        // Selects by the index from the latest refresh, then starts as the Start button would.
        menuT.Method("SetSelectedWorld", new[] { typeof(int), typeof(bool) }).GetValue(index, false);
        Log.Event($"Auto-start: {profile.GetName()} into {world}" + (again != null ? " again (vc_reload)" : ""));
        menuT.Method("OnWorldStart").GetValue();
    }

    [HarmonyPatch]
    private static class SkipIntroHook
    {
        [HarmonyPatch(typeof(FejdStartup), "TryPlayIntroCinematic")]
        [HarmonyPrefix]
        private static bool SkipIntro(ref IEnumerator __result)
        {
            // VC_JOIN alone skips the intro, even when a blank character keeps the join from
            // starting.
            bool wanted = ColonyConfig.SkipIntro.Value || AutoStartWanted || JoinWanted != null;
            if (!wanted) return true;

            // The intro is replaced by a coroutine that ends at once.
            __result = Nothing();
            // Returning false skips the original method, so the menu receives Nothing() as its
            // result.
            return false;
        }
    }

    [HarmonyPatch]
    private static class SpawnedHook
    {
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void AfterSpawned(Player __instance)
        {
            // Spawns of other players are ignored.
            if (__instance != Player.m_localPlayer) return;

            // If auto join is enabled, the player leaves a world that isn't a test world, and gets god mode in one that is.
            string worldName = ZNet.instance != null ? ZNet.instance.GetWorldName() : "?";
            if (s_joined)
            {
                // When TestJoin.MayStay rejects the world, the player logs out at once and the
                // god-mode steps are skipped.
                if (!TestJoin.MayStay(worldName))
                {
                    Log.Warn($"Auto-join: not joined: the server's world '{worldName}' isn't a test world; leaving it");
                    Game.instance?.Logout(true, true);
                    return;
                }

                // Set immediately, then re-applied after two seconds by GodModeHeld.
                if (!__instance.InGodMode()) __instance.SetGodMode(true);
                __instance.StartCoroutine(GodModeHeld(__instance));
            }

            // After a vc_reload with god mode: god mode on again once in that world.
            if (s_godWorld != null)
            {
                bool keep = s_godWorld == worldName;
                // Cleared before acting, so a spawn in another world discards the request.
                s_godWorld = null;
                if (keep)
                {
                    __instance.SetGodMode(true);
                    __instance.StartCoroutine(GodModeHeld(__instance));
                }
            }

            // The ground check of a flat test world never stops the player entering the world.
            if (TestWorlds.IsFlatTestWorld(worldName))
            {
                // CheckGround(5) exceptions are logged and swallowed, so nothing is thrown out of
                // this postfix.
                try { Log.Event(FlatTestWorld.CheckGround(5)); }
                catch (Exception exception) { Log.Event($"Flat test world: ground check of {worldName}: not read ({exception.GetType().Name}: {exception.Message})"); }
            }

            Log.Event($"The player is in the world ({worldName})");
        }
    }

    [HarmonyPatch]
    private static class AfterMenuStartHook
    {
        [HarmonyPatch(typeof(FejdStartup), "Start")]
        [HarmonyPostfix]
        private static void AfterMenuStart(FejdStartup __instance)
        {
            // After the console's vc_reload: back into that world with that character.
            if (s_reloadInto != null)
            {
                // Copied and cleared before starting, so a later menu Start won't repeat the
                // reload; the return skips auto-join and auto-start.
                string world = s_reloadInto; string character = s_reloadCharacter;
                s_reloadCharacter = null;
                s_reloadInto = null;
                __instance.StartCoroutine(AutoStart(__instance, world, character));
                return;
            }
            // Reached only without a pending reload; the configured start runs once per process.
            if (s_autoStarted) return;
            // Join needs VC_JOIN and a configured character, and takes precedence over auto-start.
            if (JoinWanted != null && ColonyConfig.AutoStartCharacter.Value.Trim().Length > 0)
            {
                s_autoStarted = true;
                __instance.StartCoroutine(AutoJoin(__instance, JoinWanted));
                return;
            }
            if (!AutoStartWanted) return;
            s_autoStarted = true;
            __instance.StartCoroutine(AutoStart(__instance));
        }
    }
}
