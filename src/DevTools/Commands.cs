/*
 * Registers three cheat console commands for testing: one saves and quits, one saves and returns
 * to the main menu to reload the same world and character, and one changes the game speed. The
 * saving and leaving run as coroutines on Plugin.Instance, so they happen over later frames after
 * Run returns. Reload and speed changes check for a test world before touching any state.
 */
using System.Collections;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools;

/// <summary>
/// Closes the game neatly: saves world and character, then quits.
/// </summary>
internal sealed class QuitCommand : ConsoleCommand
{
    public override string Name => "vc_quit";
    public override string Help => "VikingColonies (test worlds): saves the world and your character, then closes the game";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        BuildCommand.Print("vc_quit: saving and closing the game");
        Plugin.Instance.StartCoroutine(SaveAndQuit());
    }

    private static IEnumerator SaveAndQuit()
    {
        // Each save is skipped when its object is missing, so the command still quits from the
        // main menu; the world is saved only when this instance is the server.
        if (Game.instance != null) Game.instance.SavePlayerProfile(true);
        if (ZNet.instance != null && ZNet.instance.IsServer()) ZNet.instance.Save(true, false, false);
        yield return new WaitForSecondsRealtime(3f); // give the server a moment to write
        UnityEngine.Application.Quit();
    }
}

/// <summary>
/// Quick test run: in a test world (you play alone) the world gets saved, the player goes back
/// to the main menu, and the same world and character load again — without restarting the game.
/// Fresh random decisions.
/// </summary>
internal sealed class ReloadCommand : ConsoleCommand
{
    public override string Name => "vc_reload";
    public override string Help => "VikingColonies (test worlds): saves, goes back to the main menu and loads the same world again";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
        // Reload goes ahead only when every condition holds: a test world, this instance is the
        // server, no peers are connected, and a game and a local player exist. The null check on
        // world also covers a missing ZNet.
        if (world == null || !TestWorlds.IsTestWorld(world) || !ZNet.instance.IsServer()
            || ZNet.instance.GetPeers().Count > 0 || Game.instance == null || Player.m_localPlayer == null)
        {
            BuildCommand.Print("vc_reload: only in a test world you play alone");
            return;
        }
        // The character filename and god mode are read now, while the player still exists, and
        // handed on to the reload.
        string character = Game.instance.GetPlayerProfile()?.GetFilename();
        bool god = Player.m_localPlayer.InGodMode();
        WatchdogRunner.On = false;
        ColonyRandom.SetSeed(null); // the next run decides by the clock again
        BuildCommand.Print($"vc_reload: saving and going back to the main menu; {world} loads again");
        Plugin.Instance.StartCoroutine(Logout(world, character, god));
    }

    private static IEnumerator Logout(string world, string character, bool god)
    {
        yield return null; // let this command finish before the player goes away
        // Checked again after the frame, because the world may have been left in between.
        if (Game.instance == null)
        {
            BuildCommand.Print("vc_reload: the game was already leaving the world; nothing reloads");
            yield break;
        }
        DevStart.ReloadInto(world, character, god); // remembered when the next game object appears in the menu
        Game.instance.Logout(true, true);
    }
}

/// <summary>
/// Fast-forwards the whole game in a single-player test world: 1 to 5 times the real speed,
/// the clock, animals, plants and the day-night light move accordingly. 'vc_speed 1' back to
/// normal (allowed anywhere); leaving the world also resets it.
/// </summary>
internal sealed class SpeedCommand : ConsoleCommand
{
    public override string Name => "vc_speed";
    public override string Help => "VikingColonies (test worlds, single player): 'vc_speed <1-5>' runs the whole game that many times faster; 'vc_speed 1' is normal (also when you leave the world)";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        // The test-world check is skipped only when the first argument is exactly 1 after
        // trimming. So 'vc_speed 1' works anywhere, while 'vc_speed 3' or a bare 'vc_speed'
        // outside a test world is refused.
        if (args == null || args.Length == 0 || args[0].Trim() != "1")
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
        // With no argument or a non-number, the command only reports the current speed. Any parsed
        // number goes to DevRunner.SetSpeed, and the text it returns is printed.
        if (args == null || args.Length == 0 || !int.TryParse(args[0], out int factor))
        {
            BuildCommand.Print($"vc_speed: the game runs {DevRunner.Speed}x; 'vc_speed <1-{5}>' changes it");
            return;
        }
        BuildCommand.Print(DevRunner.SetSpeed(factor));
    }
}
