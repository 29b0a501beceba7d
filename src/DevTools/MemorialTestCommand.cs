/*
 * Registers a cheat console command that checks the world, then hands the work to a MemorialTest
 * coroutine running on the plugin instance, so the test steps run over later frames rather than
 * inside this call.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Test-world QA for the memorial stone.
    /// Admin (cheat) command, named like the other VikingColonies dev tools.
    ///
    ///   vc_memorialtest                        — camp + kill test, the settings restored afterwards
    ///   vc_memorialtest byname                 — the same test, by-name variant
    ///   vc_memorialtest show                   — the memorial-stone front, side and back
    /// </summary>
    internal sealed class MemorialTestCommand : ConsoleCommand
    {
        public override string Name => "vc_memorialtest";
        public override string Help => "VikingColonies (test worlds): a Chieftain's Camp here, two of its settlers killed; the camp's fallen list, a memorial stone's words, and the fallen return (the day skipped to morning). Puts the settings back and removes what it made. 'vc_memorialtest show': a memorial stone 6 m in front of you, pictures of its front, side and back (vc_shot memorial-runestone-0, -90, -180), and it's gone again.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // Every check must pass, or the command prints a notice and starts nothing.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            { BuildCommand.Print("vc_memorialtest: test worlds only"); return; }
            // Only the first argument is read, matched exactly and case-sensitively: "show" picks
            // Show, "byname" passes true to Run, and anything else, including "Show" or no
            // argument, runs Run with false.
            Plugin.Instance.StartCoroutine(args.Length > 0 && args[0] == "show"
                ? MemorialTest.Show(player)
                : MemorialTest.Run(player, args.Length > 0 && args[0] == "byname"));
        }
    }
}
