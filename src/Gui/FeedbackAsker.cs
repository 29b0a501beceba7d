/*
 * Ticks every two seconds, counts time played while the local player manages a town hall, and
 * notes huts within 40 m; once the ask is due and nothing distracts the player, it opens the
 * feedback window a single time. The answer and the played seconds live in one FeedbackMemory.
 * That memory is loaded lazily from a small file in the BepInEx config folder and written back at
 * most about once a minute, and again on destroy and on quit. Asked is set and saved before the
 * window opens, and it is rolled back if either the save or the opening fails. The window reports
 * a pressed link through Answered. The state is static, so every instance shares it, and a change
 * of world resets only the per-world parts.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Gui;

/// <summary>
///     The feedback window asks once, ever: when the ask is due (a hut nearby reached level 2, or
///     enough time played with a colony of one's own), and only while nothing else is going on.
///     The memory is a file beside the mod's settings.
/// </summary>
internal sealed class FeedbackAsker : MonoBehaviour
{
    /// <summary>
    /// Update adds up frame time until this many seconds have passed, then runs one check.
    /// </summary>
    internal const float EverySeconds = 2f;
    private const float NearMetres = 40f;
    private const float SaveEverySeconds = 60f;

    /// <summary>
    /// A file larger than this is not read at all and counts as a fresh, unasked memory.
    /// </summary>
    private const long MaxFileBytes = 4096;

    /// <summary>
    /// The huts seen near the player in this world; replaced when the world changes and when a test
    /// arms or disarms.
    /// </summary>
    private static FeedbackAsk s_ask = new();

    /// <summary>
    /// Null until first read through Memory, which loads it from the file once.
    /// </summary>
    private static FeedbackMemory s_memory;
    private static string s_world;
    /// <summary>
    /// Latches: once a managed town hall has been seen in this world it stays true until the world
    /// changes.
    /// </summary>
    private static bool s_hasColony;
    private static bool s_armed;          // set by ArmForTest: lets the ask run in our test world
    private static bool s_forcedDue;      // due regardless: see ArmForTest
    private static bool s_dirty;          // the tick's been counted in since the last save
    private static bool s_broken;         // an error, or the window couldn't open: the ask stops for this game
    private static bool s_cantWrite;      // writing failed: no asking, since it couldn't be remembered

    /// <summary>
    /// Frame time since the last check; _sinceSave counts checked seconds since the last save.
    /// </summary>
    private float _elapsed;
    private float _sinceSave;

    private static string FilePath =>
        Path.Combine(BepInEx.Paths.ConfigPath, "VikingColonies-feedback.txt");

    private static FeedbackMemory Memory => s_memory ??= Load();

    private void Update()
    {
        // The whole accumulated time becomes the step, so a slow tick of, say, 2.3 s adds 2.3 s of
        // play, not 2.
        _elapsed += Time.deltaTime;
        if (_elapsed < EverySeconds) return;
        float step = _elapsed;
        _elapsed = 0f;

        // Once broken or unable to write, nothing more happens this game, periodic saves included.
        if (s_broken || s_cantWrite) return;
        try { Check(step); }
        catch (Exception e)
        {
            // Any exception from Check ends the ask for this game and skips the save timer for
            // that tick.
            s_broken = true;
            Log.Event("Feedback: the ask stopped for this game after an error: " + e);
            return;
        }

        // Saves only when play time was added and a minute of checks has gone by, so the file is
        // written about once a minute while playing.
        _sinceSave += step;
        if (s_dirty && _sinceSave >= SaveEverySeconds) Save();
    }

    private void OnDestroy()
    {
        // Pending play time is written when the component goes away, so up to a minute of counting
        // isn't lost.
        if (s_dirty) Save();
    }

    private void OnApplicationQuit()
    {
        if (s_dirty) Save();
    }

    private void Check(float step)
    {
        Player player = Player.m_localPlayer;
        // No player or no network yet: nothing counts, not even play time.
        if (player == null || ZNet.instance == null) return;

        // A new world: the per-world parts of the answer start again.
        string world = ZNet.instance.GetWorldName() ?? "";
        // Also taken on the first check, since s_world starts null. Played seconds and Asked sit
        // in the memory and are not reset, so they carry across worlds.
        if (world != s_world)
        {
            s_world = world;
            s_ask = new FeedbackAsk();
            s_hasColony = false;
            s_armed = false;
            s_forcedDue = false;
        }

        FeedbackMemory memory = Memory;
        // Already asked, or the setting is off: even play time stops counting.
        if (memory.Asked || !ColonyConfig.AskForFeedback.Value) return;

        // Our test world asks only when a test has armed it.
        if (FeedbackAsk.OurTestWorld(world) && !s_armed) return;
        Vector3 here = player.transform.position;

        // A colony: a town hall that's yours to manage.
        if (!s_hasColony) s_hasColony = ColonyBuilding.TownHalls().Any(h => ColonyPermissions.LocalMayManage(h));
        // Play time grows only on ticks where the player has a colony, by the whole step.
        if (s_hasColony)
        {
            memory.AddPlayed(step);
            s_dirty = true;
        }

        // The huts near the player.
        foreach (ColonyBuilding hut in ColonyBuilding.All)
        {
            // Invalid huts are skipped; each hut within 40 m gives SawHut its id and current
            // level.
            if (hut == null || !hut.IsValid) continue;
            if (Vector3.Distance(hut.transform.position, here) > NearMetres) continue;
            s_ask.SawHut(hut.Id, hut.Level);
        }

        // A test's forced due skips both the level-2 hut and the played-time reasons.
        bool due = s_forcedDue || FeedbackAsk.Due(s_ask.HutReachedLevel2, memory.PlayedSeconds);
        if (!due) return;

        // Due: but only while nothing else is going on.
        bool threat = EnemyNear(player);
        bool busy = Busy(player);
        bool raid = RandEventSystem.instance != null && RandEventSystem.HaveActiveEvent();
        // Held back this tick while an enemy is near, the player is busy or a raid event runs; the
        // next check tries again.
        if (!FeedbackAsk.ShowNow(due, ColonyConfig.AskForFeedback.Value, memory.Asked, threat, busy, raid)) return;

        // Remembered before shown, and saved straight away: the ask happens once.
        memory.Asked = true;
        // A failed save has already set s_cantWrite in WriteFile, so Update stops calling Check
        // after this.
        if (!Save())
        {
            memory.Asked = false;   // no record, no question
            return;
        }
        Windows.Feedback.Show(asking: true);
        // IsOpen is read back because Show gives no result, and a window that didn't open must not
        // leave the ask recorded.
        if (!Windows.Feedback.IsOpen)
        {   // the window didn't open: not asked after all
            memory.Asked = false;
            Save();
            s_broken = true;
            Log.Event("Feedback: the window couldn't open, so it didn't ask; no more tries this game");
            return;
        }
        // The reason follows the same order as Due: a forced due first, then the level-2 hut,
        // otherwise play time.
        Log.Event("Feedback: asked (" + (s_forcedDue ? "made due by a test" : s_ask.HutReachedLevel2 ? "a hut near reached level 2" : "two hours with a colony") + ", "
                  + $"{memory.PlayedSeconds / 60d:0} min played with a colony)");
    }

    private static bool EnemyNear(Player player) => ThreatNear(player) != null;

    /// <summary>
    ///     A creature that may be fighting the player: within 60 m, alive, not tamed, and a threat
    ///     by its faction, its brain and whether it has the player as its target.
    /// </summary>
    private static Character ThreatNear(Player player)
    {
        Vector3 there = player.transform.position;
        // Returns the first character that qualifies in GetAllCharacters order, not the nearest.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == player || c.IsDead()) continue;
            if (c.IsTamed()) continue;   // a pet doesn't count, whatever it's shouting at
            float d = Vector3.Distance(c.transform.position, there);
            // Anything farther than 60 m is dropped before the faction and brain checks.
            if (d > 60f) continue;
            BaseAI brain = c.GetBaseAI();
            string faction = c.GetFaction().ToString();
            // GuardRules receives the brain kind as a name; any other brain, or none, passes an
            // empty string.
            string brainName = brain is MonsterAI ? "MonsterAI" : brain is AnimalAI ? "AnimalAI" : "";
            // Only a MonsterAI can count as targeting the player.
            bool hasTarget = brain is MonsterAI && MonsterTarget.Of(c) == player;
            if (FeedbackAsk.Threat(d, BaseAI.IsEnemy(player, c), GuardRules.IsMonster(faction, brainName), GuardRules.IsAnimal(faction, brainName, brain != null && brain.m_passiveAggresive), hasTarget)) return c;
        }
        return null;
    }

    /// <summary>
    ///     Not on their feet in the world with nothing pulled up over it, nobody talking and
    ///     nothing open.
    /// </summary>
    private static bool Busy(Player player)
    {
        // A free cursor means a menu or another window has the mouse, so the ask waits.
        if (Cursor.lockState != CursorLockMode.Locked) return true;   // the game isn't in focus
        if (UnifiedPopup.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() ||
            Minimap.IsOpen() || Console.IsVisible() || TextInput.IsVisible() ||
            StoreGui.IsVisible() || Hud.IsPieceSelectionVisible() ||
            (Chat.instance != null && Chat.instance.HasFocus()) ||
            (TextViewer.instance != null && TextViewer.instance.IsVisible()) || Windows.AnyOpen()) return true;
        // The player's own state counts too: a jump leaves the ground for a moment and holds the
        // ask back for that tick.
        return GameCamera.InFreeFly() || player.IsDead() || player.InCutscene() ||
               player.IsTeleporting() || player.IsSleeping() || player.IsAttached() ||
               player.IsSwimming() || !player.IsOnGround();
    }

    private static FeedbackMemory Load()
    {
        try
        {
            var file = new FileInfo(FilePath);
            // A missing file simply means nothing has been asked yet.
            if (!file.Exists || file.Length > MaxFileBytes) return new FeedbackMemory();
            return FeedbackMemory.Read(File.ReadAllText(file.FullName));
        }
        catch (Exception e)
        {
            // Any read or parse error also counts as not asked, with an empty play time.
            Log.Event($"Feedback: couldn't read {FilePath} ({e.GetType().Name}): it counts as not asked");
            return new FeedbackMemory();
        }
    }

    /// <summary>
    ///     Saves the hours and the ask. True if the file has them: the window opens only after that's
    ///     known.
    /// </summary>
    private bool Save()
    {
        // The timer restarts even when the write fails, though a failed write ends all further
        // saving.
        _sinceSave = 0f;
        return WriteFile();
    }

    private static bool WriteFile()
    {
        // Cleared before writing, so a failed write is not retried on the next minute.
        s_dirty = false;
        if (s_cantWrite) return false;
        try
        {
            // The whole memory, play time and Asked, is written at once.
            File.WriteAllText(FilePath, Memory.Write());
            return true;
        }
        catch (Exception e)
        {
            s_cantWrite = true;
            Log.Event($"Feedback: couldn't write {FilePath} ({e.GetType().Name}), so it won't ask: it couldn't remember that it did");
            return false;
        }
    }

    /// <summary>
    ///     The window calls this when a link was opened: there is nothing left to ask.
    /// </summary>
    internal static void Answered()
    {
        FeedbackMemory memory = Memory;
        // When the ask itself opened the window, Asked is already saved and nothing is written.
        // Opened by hand, a pressed link records Asked, so the ask never comes later; a failed
        // write here sets s_cantWrite, which stops the ask as well.
        if (memory.Asked) return;
        memory.Asked = true;
        WriteFile();
    }

    /// <summary>
    ///     For tests: a fresh memory, armed in this world so the ask may run here; dueNow makes the
    ///     ask due at once.
    /// </summary>
    internal static void ArmForTest(bool dueNow)
    {
        // Replaces the memory with an empty one and writes it, so the file's earlier answer and
        // play time are wiped.
        s_memory = new FeedbackMemory();
        s_ask = new FeedbackAsk();
        // Set to the current world so the next Check doesn't take it for a world change and undo
        // the arming.
        s_world = ZNet.instance != null ? ZNet.instance.GetWorldName() ?? "" : "";
        s_hasColony = false;
        s_armed = true;
        s_forcedDue = dueNow;
        WriteFile();
    }

    internal static void DisarmForTest()
    {
        // The memory is kept; only the arming and the huts seen are undone.
        s_armed = false;
        s_forcedDue = false;
        s_ask = new FeedbackAsk();
    }

    internal static bool AskedForTest => Memory.Asked;

    internal static string StateForTest() =>
        $"asked={(Memory.Asked ? 1 : 0)} played={Memory.PlayedSeconds:0}s hutReachedLevel2={s_ask.HutReachedLevel2} colony={s_hasColony} " +
        $"armed={s_armed} forcedDue={s_forcedDue} setting={ColonyConfig.AskForFeedback.Value} file={FilePath}" + HeldForTest();

    /// <summary>
    ///     Why the ask is holding back, for the test console.
    /// </summary>
    private static string HeldForTest()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return " held=no player";
        var held = new System.Collections.Generic.List<string>();
        // Reuses ThreatNear so the console names the same creature that holds the ask back.
        Character threat = ThreatNear(player);
        if (threat != null)
            held.Add($"enemy ({Utils.GetPrefabName(threat.gameObject)}, {threat.GetFaction()}, " +
                     $"{Vector3.Distance(threat.transform.position, player.transform.position):0} m)");
        if (RandEventSystem.instance != null && RandEventSystem.HaveActiveEvent()) held.Add("raid");
        if (Cursor.lockState != CursorLockMode.Locked) held.Add("cursor free (game not in focus?)");
        if (Windows.AnyOpen()) held.Add("our window");
        if (Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible() ||
            TextInput.IsVisible() || UnifiedPopup.IsVisible() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible())
            held.Add("a game window");
        if (!player.IsOnGround() || player.IsSwimming() || player.IsAttached() || player.IsSleeping())
            held.Add("not on the ground");
        // Busy also covers the chat, the text viewer, free fly, death, cutscenes, teleporting and
        // sleep; they show up as busy (other) only when nothing else was listed.
        if (Busy(player) && held.Count == 0) held.Add("busy (other)");
        return held.Count == 0 ? " held=nothing" : " held=" + string.Join(", ", held);
    }
}
