using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Gui;

/// <summary>
/// Asks a player for feedback once the game has earned the question (<see cref="Windows.Feedback"/>): one
/// time, in a safe moment. The decision is Core's; what lives here is the game-facing end — polling, the
/// persistent memory, and opening the window.
///
/// The checks run every two seconds. The memory is a plain file in BepInEx's config folder, apart from the
/// mod's own config file.
/// </summary>
internal sealed class FeedbackAsker : MonoBehaviour
{
    internal const float EverySeconds = 2f;

    /// <summary>How near a hut must be to count as seen.</summary>
    private const float NearMetres = 40f;

    /// <summary>How often the played time is saved while it grows.</summary>
    private const float SaveEverySeconds = 60f;

    /// <summary>
    /// A larger file is treated as absent, so Load never reads a large file into memory.
    /// </summary>
    private const long MaxFileBytes = 4096L;

    private static FeedbackMemory s_memory;
    private static string s_world;
    private static bool s_hasColony;
    private static bool s_armed; // a test armed this world
    private static bool s_forcedDue; // an armed test made it due right away

    /// <summary>True once the memory changed and the file hasn't got it yet.</summary>
    private static bool s_dirty;

    /// <summary>Set after an error: no more asking this run.</summary>
    private static bool s_broken;

    /// <summary>Set when the file can't be written: a memory that can't be saved can't keep the promise not to ask again.</summary>
    private static bool s_cantWrite;

    private static FeedbackAsk s_ask = new FeedbackAsk();
    private float _elapsed;
    private float _sinceSave;

    /// <summary>A plain file in BepInEx's config folder, apart from the mod's own config file.</summary>
    private static string FilePath => Path.Combine(Paths.ConfigPath, "VikingColonies-feedback.txt");

    /// <summary>
    /// Loaded on first use, then kept for the rest of the run.
    /// </summary>
    private static FeedbackMemory Memory => s_memory ?? (s_memory = Load());

    private void Update()
    {
        _elapsed += Time.deltaTime;
        if (_elapsed < EverySeconds)
        {
            return;
        }
        // The whole time since the last check is counted, so played time stays right at low frame
        // rates.
        float step = _elapsed;
        _elapsed = 0f;
        // Once broken or unwritable, it stops until the game restarts; nothing clears these flags.
        if (s_broken || s_cantWrite)
        {
            return;
        }
        try
        {
            Check(step);
        }
        catch (Exception ex)
        {
            // A feedback question is never worth an error spammed every two seconds.
            s_broken = true;
            Log.Event($"Feedback: the ask stopped for this game after an error: {ex}");
            return;
        }

        // Saved once a minute rather than every tick; a crash loses at most that much played time.
        _sinceSave += step;
        if (s_dirty && _sinceSave >= SaveEverySeconds)
        {
            Save();
        }
    }

    private void OnDestroy()
    {
        if (s_dirty)
        {
            Save();
        }
    }

    private void OnApplicationQuit()
    {
        if (s_dirty)
        {
            Save();
        }
    }

    private void Check(float step)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null)
        {
            return;
        }

        // A different world is a different game: its colony, its huts, and any test's arming.
        string world = ZNet.instance.GetWorldName() ?? "";
        // Switching world drops the per-world state; the file's memory of the ask and played time
        // carries over.
        if (world != s_world)
        {
            s_world = world;
            s_ask = new FeedbackAsk();
            s_hasColony = false;
            s_armed = false;
            s_forcedDue = false;
        }

        FeedbackMemory memory = Memory;
        if (memory.Asked || !ColonyConfig.AskForFeedback.Value)
        {
            return;
        }

        // Our own test worlds are only asked once a test arms them.
        if (FeedbackAsk.OurTestWorld(world) && !s_armed)
        {
            return;
        }

        Vector3 at = player.transform.position;
        if (!s_hasColony)
        {
            // Once a manageable town hall is found, it is not looked for again in this world.
            s_hasColony = ColonyBuilding.TownHalls().Any(ColonyPermissions.LocalMayManage);
        }
        // Played time counts only while the player has a colony they may manage.
        if (s_hasColony)
        {
            // The file is marked dirty every tick played, so the minute save below fires whenever
            // time grows.
            memory.AddPlayed(step);
            s_dirty = true;
        }
        foreach (ColonyBuilding building in ColonyBuilding.All)
        {
            if (building != null && building.IsValid
                                 && Vector3.Distance(building.transform.position, at) <= NearMetres)
            {
                // Huts within 40 metres are seen; the ask remembers whether any of them reached
                // level 2.
                s_ask.SawHut(building.Id, building.Level);
            }
        }

        bool due = s_forcedDue || FeedbackAsk.Due(s_ask.HutReachedLevel2, memory.PlayedSeconds);
        if (!due)
        {
            return;
        }
        // Even when due, it waits for a moment with no enemy near, no busy player and no active
        // raid.
        if (!FeedbackAsk.ShowNow(due, ColonyConfig.AskForFeedback.Value, memory.Asked,
                                 EnemyNear(player), Busy(player),
                                 RandEventSystem.instance != null && RandEventSystem.HaveActiveEvent()))
        {
            return;
        }

        // The answer is recorded first: a player restarting the game rather than answering is not asked again.
        memory.Asked = true;
        // If the ask can't be saved it isn't shown, so the window is never shown without being
        // remembered.
        if (!Save())
        {
            memory.Asked = false; // Not remembered, so not asked
            return;
        }
        Windows.Feedback.Show(asking: true);
        // The ask is set back to not asked and saved, so a later run may try again.
        if (!Windows.Feedback.IsOpen)
        {
            // The ask waits for another run.
            memory.Asked = false;
            Save();
            // No more tries this run, so a window that fails is not retried every two seconds.
            s_broken = true;
            Log.Event("Feedback: the window couldn't open, so it didn't ask; no more tries this game");
            return;
        }

        Log.Event("Feedback: asked (" + (s_forcedDue ? "made due by a test"
                                         : s_ask.HutReachedLevel2 ? "a hut near reached level 2"
                                                                  : "two hours with a colony") + ", " +
                  $"{memory.PlayedSeconds / 60d:0} min played with a colony)");
    }

    /// <summary>Whether a monster or a hostile animal near the player makes this an unsafe moment.</summary>
    private static bool EnemyNear(Player player)
    {
        Vector3 at = player.transform.position;
        foreach (Character around in Character.GetAllCharacters())
        {
            if (around == null || around == player || around.IsDead() || around.IsTamed())
            {
                continue;
            }
            float distance = Vector3.Distance(around.transform.position, at);
            if (distance > 60f)
            {
                continue;
            }
            BaseAI ai = around.GetBaseAI();
            string faction = around.GetFaction().ToString();
            string kind = ai is MonsterAI ? "MonsterAI" : ai is AnimalAI ? "AnimalAI" : "";
            // A monster already targeting the player counts too.
            bool fighting = ai as MonsterAI is MonsterAI monster && monster.GetTargetCreature() == player;
            // Only characters within 60 metres who aren't dead or tamed are judged here.
            if (FeedbackAsk.Threat(distance, BaseAI.IsEnemy(player, around),
                                   GuardRules.IsMonster(faction, kind),
                                   GuardRules.IsAnimal(faction, kind, ai != null && ai.m_passiveAggresive), fighting))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether the player is busy: a menu or window open, or the player not standing free on the ground.</summary>
    private static bool Busy(Player player)
    {
        // A cursor not locked means some UI has it, which counts as busy too.
        return Cursor.lockState != CursorLockMode.Locked
               || UnifiedPopup.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
               || Minimap.IsOpen() || Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible()
               || Hud.IsPieceSelectionVisible() || Chat.instance != null && Chat.instance.HasFocus()
               || TextViewer.instance != null && TextViewer.instance.IsVisible()
               || Windows.AnyOpen() || GameCamera.InFreeFly() || player.IsDead() || player.InCutscene()
               || player.IsTeleporting() || player.IsSleeping() || player.IsAttached()
               || player.IsSwimming() || !player.IsOnGround();
    }

    /// <summary>The memory, or a fresh one when the file doesn't exist yet or is too large.</summary>
    private static FeedbackMemory Load()
    {
        try
        {
            var file = new FileInfo(FilePath);
            // A missing or too large file gives a fresh memory.
            return file.Exists && file.Length <= MaxFileBytes
                       ? FeedbackMemory.Read(File.ReadAllText(file.FullName))
                       : new FeedbackMemory();
        }
        catch (Exception ex)
        {
            Log.Event($"Feedback: couldn't read {FilePath} ({ex.GetType().Name}): it counts as not asked");
            return new FeedbackMemory();
        }
    }

    /// <summary>Writes the memory and restarts the time since the last save.</summary>
    private bool Save()
    {
        _sinceSave = 0f;
        return WriteFile();
    }

    private static bool WriteFile()
    {
        // Cleared before the write; after a failure, s_cantWrite stops all later checks, so it is
        // not retried.
        s_dirty = false;
        if (s_cantWrite)
        {
            return false;
        }
        try
        {
            File.WriteAllText(FilePath, Memory.Write());
            return true;
        }
        catch (Exception ex)
        {
            // A game that can't remember can't honour "never asks again", so it doesn't ask at all.
            s_cantWrite = true;
            Log.Event($"Feedback: couldn't write {FilePath} ({ex.GetType().Name}), so it won't ask: "
                      + "it couldn't remember that it did");
            return false;
        }
    }

    /// <summary>
    /// Records the ask as answered, so it is never asked again; the feedback window's buttons call this.
    /// </summary>
    internal static void Answered()
    {
        // Repeated calls don't write the file again.
        if (Memory.Asked)
        {
            return; // Already recorded.
        }
        Memory.Asked = true;
        WriteFile();
    }

    /// <summary>Arms the ask for a test with a fresh memory; <paramref name="dueNow"/> makes it due right away.</summary>
    internal static void ArmForTest(bool dueNow)
    {
        // Replaces the memory and writes it, so the file on disk is also reset.
        s_memory = new FeedbackMemory();
        s_ask = new FeedbackAsk();
        // Matches the current world, so the next Check keeps the arming instead of resetting it.
        s_world = ZNet.instance != null ? ZNet.instance.GetWorldName() ?? "" : "";
        s_hasColony = false;
        s_armed = true;
        s_forcedDue = dueNow;
        WriteFile();
    }

    internal static void DisarmForTest()
    {
        s_armed = false;
        s_forcedDue = false;
        s_ask = new FeedbackAsk();
    }

    /// <summary>Read by tests.</summary>
    internal static bool AskedForTest => Memory.Asked;
    internal static string StateForTest() =>
        $"asked={(Memory.Asked ? 1 : 0)} played={Memory.PlayedSeconds:0}s hutReachedLevel2={s_ask.HutReachedLevel2} colony={s_hasColony} " +
        $"armed={s_armed} forcedDue={s_forcedDue} setting={ColonyConfig.AskForFeedback.Value} file={FilePath}";
}
